/*
 * Plain result and option types shared by campaign commands, encounters, battle setup and
 * difficulty settings. Commands report success or failure with a message. Encounters list which
 * actions are allowed and why not. Battle plans hold budgets, per-side shares and initial slot
 * picks. Difficulty options map a setting to a fixed list of values through Get and Set delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Storage;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Message defaults to an empty string, so callers can test its length without a null check.
    /// </summary>
    public sealed class CommandResult
    {
        public bool Ok; public string Message = "";
        public static CommandResult Success(string msg = "") { return new CommandResult { Ok = true, Message = msg }; }
        public static CommandResult Fail(string msg) { return new CommandResult { Ok = false, Message = msg }; }
    }

    /// <summary>Possible actions at the current encounter.</summary>
    public sealed class EncounterOptions
    {
        public bool CanFight, CanSimulate, CanLeave, CanSacrifice, CanSurrender;
        public int SacrificeCount;
        public double WinEstimate;
        public int FriendlyTroops, EnemyEstimate;
        public string FightReason = "", LeaveReason = "";
    }

    /// <summary>Reduced swarm and who fills the initial slots when either side is overfull.</summary>
    public sealed class BattlePlan
    {
        public Encounter Encounter;
        public BattleManifest Manifest;
        public int Budget;
        public BattleSide PlayerSide;
        public int PlayerSideAllowance, EnemySideAllowance;
        public Dictionary<string, int> PlayerSideShares = new Dictionary<string, int>(), EnemySideShares = new Dictionary<string, int>();
        public int Eligible(BattleSide side) { return Manifest.OnSide(side).Count(); }
        /// <summary>
        /// Reserves are the side's eligible entries minus those chosen to start, so 12 eligible
        /// with 8 initial leaves 4.
        /// </summary>
        public int Reserves(BattleSide side, IEnumerable<int> initial) { return Eligible(side) - initial.Count(); }
        public List<int> SuggestedInitial = new List<int>(), EnemyInitial = new List<int>();
        public BattleMapDef Map;
        public bool MapIsStandIn;
        public ReinforcementConfig Config;
    }

    /// <summary>One difficulty control.</summary>
    public sealed class DifficultyOption
    {
        public string Id = "", Name = "", Help = "";
        public double[] Values = new double[0];
        public string[] Labels = new string[0];
        public Func<CampaignSettings, double> Get;
        public Action<CampaignSettings, double> Set;
        /// <summary>
        /// Returns the index of the value nearest the current setting, keeping the earlier index on
        /// a tie. With Values {0.5, 1, 1.5} and current 1.2 it returns 1. An empty Values array
        /// returns 0.
        /// </summary>
        public int IndexOf(CampaignSettings s)
        {
            var current = Get(s); var best = 0;
            for (var i = 1; i < Values.Length; i++) if (Math.Abs(Values[i] - current) < Math.Abs(Values[best] - current)) best = i;
            return best;
        }
    }
}
