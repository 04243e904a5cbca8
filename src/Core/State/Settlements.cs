/*
 * Saved state of running a settlement: its holder's management (tax policy, wage limit, relief
 * budget, construction and its queue), the garrison's standing orders, and the settlement's
 * security, loyalty and unrest.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.State
{
    public enum TaxPolicy { Balanced, Relief, Levy }

    public sealed class SettlementManagementState
    {
        /// <summary>The clan these settings belong to; a new holder starts afresh.</summary>
        public string OwnerClanId = "";
        public double Hardship;
        public TaxPolicy Policy;
        public long GarrisonWageLimit, GovernorBudget, GovernorSpentToday, GovernorSpendDay = -1;
        public bool GarrisonAutoRecruit;
        /// <summary>The governor, and whether their pay was met at the last dawn.</summary>
        public string GovernorHeroId = "";
        public bool GovernorPaid;
        public string ProjectId = "", ProjectOwnerClanId = "";
        public int ProjectRemainingDays;
        public List<string> ProjectQueue = new List<string>();
        /// <summary>The day the queue's next project began waiting for gold, or -1.</summary>
        public long QueueWaitingDay = -1;
        /// <summary>Levels built of each project but the walls (the settlement's wall level).</summary>
        public SortedDictionary<string, int> ProjectLevels = new SortedDictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>The garrison's standing orders. Target 0 is no target; tier cap 0 is any tier; a unit with no chosen path takes the one the garrison has fewer of.</summary>
    public sealed class GarrisonOrderState
    {
        public bool Training, AutoUpgrade, RecruitPrisoners; public int TierCap, Target;
        public SortedDictionary<string, string> UpgradePaths = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed partial class Settlement
    {
        public double Security = 50, Loyalty = 50, Unrest;
        public SettlementManagementState Management = new SettlementManagementState();
        public GarrisonOrderState GarrisonOrders = new GarrisonOrderState();
    }

    public enum GarrisonPartyRole { Guard, Recruits, Transfer }
    public enum GarrisonPartyOrder { Patrol, Follow, Return, Guard, Escort }

    /// <summary>Soldiers out of a garrison: guards under orders, or a transfer marching to another garrison.</summary>
    public sealed class GarrisonPartyState
    {
        public string Id = "", PartyId = "", SettlementId = "", OwnerClanId = "", TargetId = "";
        public GarrisonPartyRole Role;
        public GarrisonPartyOrder Order;
    }

    public sealed partial class CampaignState { public List<GarrisonPartyState> GarrisonParties = new List<GarrisonPartyState>(); }
}
