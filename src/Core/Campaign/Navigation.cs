/*
 * Holds a travel speed alongside the labelled multipliers listed with it; a new factor starts with
 * an empty label and a neutral multiplier.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class SpeedFactor
    {
        public string Label = "";
        // 1.0 is a neutral factor.
        public double Multiplier = 1.0;
    }

    public sealed class SpeedBreakdown
    {
        public double Speed;
        public List<SpeedFactor> Factors = new List<SpeedFactor>();
    }
}
