/*
 * Rounds amounts to the nearest ten, with ties going to even tens (25 becomes 20), and forwards
 * quest log text to the campaign.
 */
using System;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal static class QuestsNotableSystem
    {
        internal static long Round10(double v){return (long)Math.Round(v/10.0)*10;}
        internal static void QuestLog(Campaign c,QuestState q,string text){c.QuestLog(q,text);}
    }
}
