/*
 * The laws a kingdom's council can enact or repeal, with what each does. The rules that read a
 * law ask the campaign whether it stands where they apply (Campaign.LawAt).
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    public sealed class KingdomLawDef
    {
        public KingdomLaw Law;
        public string Name = "", Group = "", Summary = "", Effects = "";
        /// <summary>A law that can't stand beside this one, or None.</summary>
        public KingdomLaw Excludes;
    }

    public static class KingdomLaws
    {
        public static readonly IReadOnlyList<KingdomLawDef> All = new[]
        {
            new KingdomLawDef { Law = KingdomLaw.Bailiffs, Name = "Bailiffs", Group = "Order",
                Summary = "Royal bailiffs keep the peace in every town and castle of the realm.",
                Effects = "Unrest in a disloyal town or castle builds at half the pace, so it takes twice as long to rise." }
        };

        public static KingdomLawDef Get(KingdomLaw law) { return All.FirstOrDefault(d => d.Law == law); }
        public static string Name(KingdomLaw law) { return Get(law)?.Name ?? law.ToString(); }
    }
}
