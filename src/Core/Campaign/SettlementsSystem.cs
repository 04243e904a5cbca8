/*
 * Running a settlement: its holder's tax policy and the daily tax, the garrison's wage limit,
 * target and recruiting, construction (granary, watchtower, walls) started with materials or
 * queued to be paid as it starts, militia growing towards their target, and the daily drift of
 * prosperity, security and loyalty. The player manages the place their party is in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Holds the per-settlement rules for the campaign host: the pure formulas (militia target,
    /// tax, hardship, project constants), the player's commands for the place their party stands
    /// in, and the daily pass that applies all of them. Every player command first calls Managed,
    /// which checks ManageReason and resets stale settings with SyncOwner before anything is
    /// changed.
    /// </summary>
    internal sealed class SettlementsSystem
    {
        /// <summary>
        /// The only ids that can be built; ProjectMaxLevel gives 3 for these and 0 for anything
        /// else, so other ids are always refused.
        /// </summary>
        public static readonly string[] Projects = { "project.granary", "project.watchtower", "project.walls" };
        /// <summary>A garrison recruits at most this many volunteers a day; the queue holds this many projects.</summary>
        public const int DailyVolunteers = 4, QueueLimit = 3;

        /// <summary>
        /// The campaign host that supplies state, content, rules and the helpers for food, walls,
        /// sieges and raids.
        /// </summary>
        private Campaign C { get; }
        private CampaignState State => C.State;
        internal SettlementsSystem(Campaign host) => C = host;

        // ----- militia --------------------------------------------------------------------

        /// <summary>A new place's militia: its share of the target, a little more or less by place.</summary>
        internal static int StartingMilitia(SettlementType type, string id, double prosperity)
        {
            // Example: a town at prosperity 4000 has a target of 40; three quarters is 30, and the
            // hash of its id adds a fixed offset from -2 to +2, so it starts with 28 to 32 and
            // always gets the same value for the same id.
            double target = MilitiaTargetFor(type, prosperity);
            // A target of zero (hideouts and other types) gives no militia at all, with no offset.
            return target <= 0 ? 0 : (int)Math.Round(target * 0.75) + (int)(StableHash.Fnv1a64(id ?? "") % 5) - 2;
        }

        /// <summary>Towns 20 and one per 200 prosperity, castles 15 and one per 400, villages 6 and one per 200 hearths.</summary>
        internal static double MilitiaTargetFor(SettlementType type, double prosperity)
        {
            // Negative prosperity counts as zero, so a target never falls below its base.
            double p = Math.Max(0, prosperity);
            // Any type that is not a town, castle or village gets a target of 0.
            return type == SettlementType.Town ? 20 + p / 200 : type == SettlementType.Castle ? 15 + p / 400 : type == SettlementType.Village ? 6 + p / 200 : 0;
        }

        /// <summary>
        /// Floored, so a town at prosperity 4100 (40.5) aims for 40.
        /// </summary>
        internal double MilitiaTarget(Settlement s) { return s == null ? 0 : Math.Floor(MilitiaTargetFor(s.Type, s.Prosperity)); }

        /// <summary>One a day towards the target; one less a day while a town's or castle's stores are empty.</summary>
        internal StatForecast MilitiaForecast(Settlement s)
        {
            var f = new StatForecast();
            // Hideouts and a null settlement get an empty forecast, which has a Change of 0.
            if (s == null || s.Type == SettlementType.Hideout) return f;
            // Only towns and castles have stores; villages never starve here.
            bool starving = (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) && C.SettlementFood(s) <= 0;
            // With no militia left the entry is zero, and Add drops it, so militia never goes
            // below zero from hunger.
            if (starving) f.Add("Empty stores", s.Militia > 0 ? -1 : 0);
            else f.Add(s.Militia < MilitiaTarget(s) ? "Volunteers" : "Above the target", Math.Sign(MilitiaTarget(s) - s.Militia));
            // The sign gives +1 below the target, -1 above it and 0 at it; a zero is dropped by
            // Add, so a settlement at its target shows no line.
            return f;
        }

        // ----- prosperity, security, loyalty, tax -----------------------------------------------

        internal StatForecast ProsperityForecast(Settlement s)
        {
            var f = new StatForecast();
            if (s == null || s.Type == SettlementType.Hideout) return f;
            // Towns grow by 2 a day, castles and villages by 1; the entries below add up, so a
            // besieged town under a levy comes to 2 - 3 - 1 = -2.
            f.Add("Growth", s.Type == SettlementType.Town ? 2 : 1);
            if (C.IsSettlementBesieged(s)) f.Add("Siege", -3);
            if (C.IsVillageBeingRaided(s)) f.Add("Raid", -3);
            if (s.Management.Policy == TaxPolicy.Levy) f.Add("Levy", -1);
            if (s.Management.Policy == TaxPolicy.Relief) f.Add("Relief", 1);
            // Hunger weighs heaviest on prosperity, 4 a day, and only for places with stores.
            if ((s.Type == SettlementType.Town || s.Type == SettlementType.Castle) && C.SettlementFood(s) <= 0) f.Add("Hunger", -4);
            // Below 25 security each day costs prosperity; the same threshold also lowers loyalty
            // and raises hardship.
            if (s.Security < 25) f.Add("Lawlessness", -1);
            return f;
        }

        /// <summary>Watchtowers and the garrison keep order; sieges and raids shake it; it slips otherwise.</summary>
        internal double SecurityChange(Settlement s)
        {
            // Returns a delta rather than a new value; Daily adds it to the stored security.
            if (s == null || s.Type == SettlementType.Hideout) return 0;
            // Example: watchtower level 2 and 75 healthy soldiers give -0.5 + 1 + 1.5 = +2 a day;
            // the garrison's part stops at 2, reached with 100 healthy soldiers.
            double change = -0.5 + 0.5 * ProjectLevel(s, "project.watchtower") + Math.Min(2, s.Garrison.TotalHealthy / 50.0);
            if (C.IsSettlementBesieged(s) || C.IsVillageBeingRaided(s)) change -= 2;
            // Clamping the new value and returning the difference keeps security within 0 to 100
            // without Daily having to clamp it.
            return Clamp(s.Security + change) - s.Security;
        }

        /// <summary>Folk of the holder's culture warm to them; others cool; the tax policy weighs on both.</summary>
        internal double LoyaltyChange(Settlement s)
        {
            // The empty-string fallback means a null settlement reaches the null check below
            // instead of failing on the lookup.
            var owner = State.Clans.Get(s?.OwnerClanId ?? "");
            if (s == null || owner == null) return 0;
            double change = owner.CultureId == s.CultureId ? 0.5 : -0.5;
            if (s.Management.Policy == TaxPolicy.Levy) change -= 1;
            if (s.Management.Policy == TaxPolicy.Relief) change += 1;
            if (s.Security < 25) change -= 0.5;
            // Hardship 50 costs one loyalty a day, matching the figure HardshipEffects shows.
            change -= s.Management.Hardship / 50;
            // Only a paid, able governor counts; see GovernorActive.
            if (GovernorActive(s)) change += GovernorLoyalty;
            // Same clamp-and-difference as SecurityChange, so loyalty stays within 0 to 100.
            return Clamp(s.Loyalty + change) - s.Loyalty;
        }

        /// <summary>
        /// Shared by security and loyalty; both are kept on a 0 to 100 scale.
        /// </summary>
        static double Clamp(double v) { return Math.Max(0, Math.Min(100, v)); }

        /// <summary>Towns pay a twentieth of their prosperity a day, castles and villages a fortieth (villages by their output); relief takes a quarter, a levy adds a quarter; the realm's war levy adds 15 %, its local charters take 10 %.</summary>
        internal double DailyTax(Settlement s)
        {
            // Unowned places and hideouts yield nothing.
            if (s == null || s.Type == SettlementType.Hideout || string.IsNullOrEmpty(s.OwnerClanId)) return 0;
            // A town at prosperity 4000 gives 200 before modifiers; a castle at the same
            // prosperity gives 100.
            double tax = Math.Max(0, s.Prosperity) / (s.Type == SettlementType.Town ? 20 : 40);
            if (s.Type == SettlementType.Village) tax *= C.VillageOutputFactor(s);
            // A clan without a kingdom is passed an empty id, and that realm's policy decides
            // which multiplier applies.
            RealmPolicy realm = C.RealmPolicyFor(State.Clans.Get(s.OwnerClanId)?.KingdomId ?? "");
            // Both factors multiply, so a levy under a war levy is 1.25 × 1.15 = 1.4375, and
            // relief under local charters is 0.75 × 0.9 = 0.675.
            double policy = (s.Management.Policy == TaxPolicy.Relief ? 0.75 : s.Management.Policy == TaxPolicy.Levy ? 1.25 : 1) * (realm == RealmPolicy.WarLevy ? 1.15 : realm == RealmPolicy.LocalCharters ? 0.9 : 1);
            // Continuing the example: loyalty 60 gives 0.5 + 0.3 = 0.8, so 200 × 1.4375 × 0.8 =
            // 230 with no hardship or governor; Daily floors the result before paying it.
            return tax * policy * (0.5 + Math.Max(0, s.Loyalty) / 200) * HardshipTaxFactor(s) * (GovernorActive(s) ? 1 + GovernorTaxBonus : 1);
        }

        // ----- the garrison ----------------------------------------------------------------

        internal double GarrisonDailyWages(Settlement s) { return s == null ? 0 : s.Garrison.Stacks.Sum(x => (double)(C.UnitDef(x.UnitId)?.DailyWage ?? 0) * x.Total); }

        /// <summary>Why the player can't give orders for the place they are in: it must be their clan's.</summary>
        internal string ManageReason()
        {
            // An empty string means the player may manage; every caller tests its length.
            var s = C.CurrentSettlement();
            if (s == null) return "You have to be inside one of your holdings.";
            if (s.OwnerClanId != State.PlayerClanId) return s.Name + " isn't yours to manage.";
            if (s.Type == SettlementType.Hideout) return "Hideouts can't be managed.";
            if (C.IsSettlementBesieged(s)) return s.Name + " is under siege.";
            return "";
        }

        /// <summary>The holder's settings, started afresh for a new holder.</summary>
        internal void SyncOwner(Settlement s)
        {
            // Management remembers which clan it was set up for; when that no longer matches the
            // holder, the old settings are discarded.
            if (s == null || s.Management.OwnerClanId == s.OwnerClanId) return;
            var governor = State.Heroes.Get(s.Management.GovernorHeroId);
            // A governor still in place is sent away before the settings that name them are
            // replaced.
            if (governor != null && governor.SettlementId == s.Id) C.ShelterCompanion(governor, s.Position, "their holding changed hands");
            // The new state starts with none of the old policy, queue, project, budget or
            // governor.
            s.Management = new SettlementManagementState { OwnerClanId = s.OwnerClanId };
            s.GarrisonOrders = new GarrisonOrderState();
        }

        /// <summary>
        /// Returns null with the reason when the player can't manage; otherwise the settings of the
        /// place they are in, already synced to its holder.
        /// </summary>
        internal SettlementManagementState Managed(out Settlement s, out string why)
        {
            why = ManageReason();
            s = why.Length > 0 ? null : C.CurrentSettlement();
            if (s == null) return null;
            SyncOwner(s);
            return s.Management;
        }

        internal CommandResult SetWageLimit(long limit)
        {
            var m = Managed(out var s, out string why);
            if (m == null) return CommandResult.Fail(why);
            // Only values from the campaign's list are accepted; a limit of 0 means no limit, as
            // the success message says.
            if (limit < 0 || !Campaign.GarrisonWageLimitSteps.Contains(limit)) return CommandResult.Fail("Pick one of the offered limits.");
            m.GarrisonWageLimit = limit;
            State.Touch();
            return CommandResult.Success(limit == 0 ? "No wage limit for the garrison of " + s.Name + "." : "The garrison of " + s.Name + " is paid at most " + limit + " a day.");
        }

        internal CommandResult SetTarget(int target)
        {
            var m = Managed(out var s, out string why);
            if (m == null) return CommandResult.Fail(why);
            // A target of 0 means the garrison recruits without a cap, which both recruitment
            // loops check for.
            if (!Campaign.GarrisonTargetSteps.Contains(target)) return CommandResult.Fail("Pick one of the offered sizes.");
            s.GarrisonOrders.Target = target;
            State.Touch();
            return CommandResult.Success(target == 0 ? "The garrison recruits without a target." : "The garrison recruits up to " + target + ".");
        }

        internal string AutoRecruitReason(bool on)
        {
            string why = ManageReason();
            // Switching recruitment off needs only the right to manage; switching it on also needs
            // a culture that offers a basic troop.
            if (why.Length > 0 || !on) return why;
            var s = C.CurrentSettlement();
            // Without a known basic troop, DailyGarrison would never recruit, so the request is
            // refused up front.
            return C.UnitDef(C.Content.Cultures.Get(s.CultureId)?.BasicTroop ?? "") == null ? "Nobody here volunteers for the garrison." : "";
        }

        internal CommandResult SetAutoRecruit(bool on)
        {
            string why = AutoRecruitReason(on);
            if (why.Length > 0) return CommandResult.Fail(why);
            // Managed can't return null here because AutoRecruitReason already ran ManageReason.
            Managed(out var s, out _).GarrisonAutoRecruit = on;
            State.Touch();
            return CommandResult.Success(on ? "The garrison of " + s.Name + " takes on volunteers at dawn." : "The garrison of " + s.Name + " stops recruiting.");
        }

        /// <summary>Moves up to n healthy troops of a kind between the player's party and the garrison.</summary>
        internal CommandResult Transfer(string unitId, int n, bool toGarrison)
        {
            var m = Managed(out var s, out string why);
            if (m == null) return CommandResult.Fail(why);
            var p = State.PlayerParty;
            var from = toGarrison ? p.Troops : s.Garrison;
            var to = toGarrison ? s.Garrison : p.Troops;
            // Sending troops to the garrison has no cap; taking them back is limited to the
            // party's free places, and never goes below zero.
            int room = toGarrison ? int.MaxValue : Math.Max(0, C.PartySizeLimit(p) - p.Troops.TotalTroops);
            // The requested count is clamped to 0 through room, so a negative count moves nothing.
            int moved = SiegeSortiesSystem.MoveHealthy(from, to, unitId ?? "", Math.Min(Math.Max(0, n), room));
            // A full party is reported first, since room 0 makes any move impossible.
            if (moved == 0) return CommandResult.Fail(room == 0 ? "Your party is full." : "No healthy troops of that kind to move.");
            State.Touch();
            string name = C.UnitDef(unitId)?.Name ?? unitId;
            return CommandResult.Success(toGarrison ? moved + " " + name + " joined the garrison." : moved + " " + name + " left the garrison with you.");
        }

        /// <summary>Experience a drilling soldier gains a day: five, and one more with a watchtower.</summary>
        internal int DrillXp(Settlement s) { return 5 + (ProjectLevel(s, "project.watchtower") > 0 ? 1 : 0); }

        /// <summary>
        /// The caller supplies the change as a setter on the garrison orders and the message to
        /// show; this method only checks the right to manage and records the change.
        /// </summary>
        internal CommandResult SetOrder(Action<GarrisonOrderState> set, string done)
        {
            var m = Managed(out var s, out string why);
            if (m == null) return CommandResult.Fail(why);
            set(s.GarrisonOrders);
            State.Touch();
            return CommandResult.Success(done);
        }

        /// <summary>
        /// Drilling soldiers gain experience; dungeon prisoners come round to serving at half the
        /// party's pace and join the garrison within its target and wage limit. Other lords'
        /// garrisons do both when the campaign's rule says so.
        /// </summary>
        void DailyGarrisonOrders(Settlement s)
        {
            // Player garrisons follow their orders; other lords' garrisons ignore them and follow
            // the campaign setting for AI garrisons.
            var o = s.GarrisonOrders;
            bool ai = s.OwnerClanId != State.PlayerClanId;
            // Each stack gains its healthy count times the day's drill experience; wounded
            // soldiers gain nothing.
            if (ai ? C.Settings.AiGarrisonsImprove : o.Training) foreach (var st in s.Garrison.Stacks) st.Xp += st.Healthy * DrillXp(s);
            if (!(ai ? C.Settings.AiGarrisonsImprove : o.RecruitPrisoners)) return;
            double pace = 1 / (2 * Math.Max(1, C.Rules.PrisonerRecruitmentBaseDays));
            // Only stacks with healthy prisoners take part; the list is a copy, so removing
            // prisoners inside the loop leaves the enumeration intact.
            foreach (var st in s.Prisoners.Stacks.Where(x => x.Healthy > 0).ToList())
            {
                // Progress builds up per stack across days; one whole point converts one prisoner.
                st.PrisonerRecruitment += pace;
                var unit = C.UnitDef(st.UnitId);
                // Wages are recalculated on each pass because every convert joins the garrison and
                // adds their wage to the total.
                while (st.PrisonerRecruitment >= 1 && st.Healthy > 0 && (o.Target == 0 || s.Garrison.TotalTroops < o.Target)
                    && (s.Management.GarrisonWageLimit == 0 || GarrisonDailyWages(s) + (unit?.DailyWage ?? 0) <= s.Management.GarrisonWageLimit))
                {
                    // Only a whole point is spent, so any remainder carries into the next day.
                    st.PrisonerRecruitment -= 1;
                    s.Prisoners.RemoveHealthy(st.UnitId, 1);
                    s.Garrison.Add(st.UnitId, 1);
                }
            }
        }

        /// <summary>
        /// At dawn a recruiting garrison takes on volunteers (the culture's basic troop) paid from the
        /// treasury, up to its target and wage limit; then the holder pays the garrison's wages.
        /// </summary>
        void DailyGarrison(Settlement s, Clan owner)
        {
            var m = s.Management;
            // The volunteer is always the basic troop of the settlement's own culture.
            var unit = C.UnitDef(C.Content.Cultures.Get(s.CultureId)?.BasicTroop ?? "");
            // No volunteers arrive during a siege, but wages below are still paid.
            if (m.GarrisonAutoRecruit && unit != null && !C.IsSettlementBesieged(s))
            {
                // n grows while the garrison can take one more: e.g. target 50 with 48 troops
                // stops at 2; 50 gold with a recruit cost of 20 stops at 2 (40 fits, 60 doesn't).
                int n = 0;
                while (n < DailyVolunteers && (s.GarrisonOrders.Target == 0 || s.Garrison.TotalTroops + n < s.GarrisonOrders.Target)
                    && (m.GarrisonWageLimit == 0 || GarrisonDailyWages(s) + unit.DailyWage * (n + 1) <= m.GarrisonWageLimit)
                    && owner.Gold >= (long)unit.RecruitCost * (n + 1)) n++;
                if (n > 0)
                {
                    s.Garrison.Add(unit.Id, n);
                    // All of the day's volunteers are paid in one transaction at their recruit
                    // cost.
                    State.Transact(owner, -(long)unit.RecruitCost * n, LedgerAccount.Recruitment, n + " volunteers for the garrison of " + s.Name);
                }
            }
            // Wages are taken after recruiting, so new volunteers are paid on the day they join.
            long wages = (long)Math.Ceiling(GarrisonDailyWages(s));
            if (wages > 0) State.Transact(owner, -wages, LedgerAccount.Wages, "Garrison of " + s.Name);
        }

        // ----- construction ------------------------------------------------------------------

        internal static string ProjectName(string id) { return id == "project.granary" ? "Granary" : id == "project.watchtower" ? "Watchtower" : id == "project.walls" ? "Walls" : "Unknown work"; }
        /// <summary>
        /// Days of work for one level; an unknown id would take 1 day.
        /// </summary>
        internal static int ProjectDays(string id) { return id == "project.granary" ? 5 : id == "project.watchtower" ? 4 : id == "project.walls" ? 10 : 1; }
        internal static int ProjectMaxLevel(string id) { return Projects.Contains(id) ? 3 : 0; }
        /// <summary>
        /// Gold paid at the start; QueuedCost adds the materials for queued work.
        /// </summary>
        internal static long ProjectCost(string id) { return id == "project.granary" ? 1500 : id == "project.watchtower" ? 2000 : id == "project.walls" ? 4000 : 0; }
        /// <summary>
        /// Timber and tools must be in the party's cargo for a direct start.
        /// </summary>
        internal static int ProjectTimber(string id) { return id == "project.granary" ? 10 : id == "project.watchtower" ? 8 : id == "project.walls" ? 20 : 0; }
        internal static int ProjectTools(string id) { return id == "project.granary" ? 2 : id == "project.watchtower" ? 3 : id == "project.walls" ? 6 : 0; }

        internal int ProjectLevel(Settlement s, string id)
        {
            if (s == null) return 0;
            // Walls keep their level on the settlement itself through the host; the other works
            // keep it in the holder's project levels.
            if (id == "project.walls") return C.WallLevel(s);
            // A work never built counts as level 0.
            return s.Management.ProjectLevels.TryGetValue(id ?? "", out int level) ? level : 0;
        }

        /// <summary>The level once the work under way and the queue are done.</summary>
        internal int PlannedLevel(Settlement s, string id)
        {
            if (s == null) return 0;
            var m = s.Management;
            // Work started under another holder doesn't count. Example: granary at level 1, one
            // level under way and one queued gives 3, the maximum, so no further granary can be
            // started or queued.
            return ProjectLevel(s, id) + (m.ProjectId == id && m.ProjectOwnerClanId == s.OwnerClanId ? 1 : 0) + m.ProjectQueue.Count(x => x == id);
        }

        /// <summary>Queued work buys its materials at their base price as it starts.</summary>
        internal static long QueuedCost(string id)
        {
            // With timber at 40 and tools at 100, a queued granary would cost 1500 + 400 + 200 =
            // 2100; a missing trade good counts as free.
            return ProjectCost(id) + ProjectTimber(id) * (TradeGoods.Get("good.timber")?.BasePrice ?? 0) + ProjectTools(id) * (TradeGoods.Get("good.tools")?.BasePrice ?? 0);
        }

        /// <summary>
        /// Checks shared by Start and Queue; the planned level stops the queue from going past the
        /// maximum.
        /// </summary>
        string ProjectReason(Settlement s, string id)
        {
            if (!Projects.Contains(id ?? "")) return "Unknown construction.";
            if (s.Type == SettlementType.Village) return "Villages have no such works.";
            if (PlannedLevel(s, id) >= ProjectMaxLevel(id)) return ProjectName(id) + " can't be built any higher.";
            return "";
        }

        internal string StartReason(string id)
        {
            var m = Managed(out var s, out string why);
            if (m == null) return why;
            why = ProjectReason(s, id);
            if (why.Length > 0) return why;
            // Only one work can be under way; further work must go through the queue.
            if (!string.IsNullOrEmpty(m.ProjectId)) return "Something is already being built.";
            if (State.PlayerClan.Gold < ProjectCost(id)) return "You need " + ProjectCost(id) + " denars.";
            // Both the timber and the tools must be present in full in the player's cargo.
            if (C.CargoCount(State.PlayerParty, "good.timber") < ProjectTimber(id) || C.CargoCount(State.PlayerParty, "good.tools") < ProjectTools(id))
                return "You need " + ProjectTimber(id) + " timber and " + ProjectTools(id) + " tools in your cargo.";
            return "";
        }

        internal CommandResult Start(string id)
        {
            string why = StartReason(id);
            if (why.Length > 0) return CommandResult.Fail(why);
            var s = C.CurrentSettlement();
            var p = State.PlayerParty;
            // StartReason has already checked there is enough of each good, so a good is only
            // removed when its stack reaches zero.
            foreach (var (good, n) in new[] { ("good.timber", ProjectTimber(id)), ("good.tools", ProjectTools(id)) })
                if ((p.Cargo[good] -= n) <= 0) p.Cargo.Remove(good);
            // The gold is taken from the player's clan treasury; nothing is returned if the work
            // is later cancelled.
            State.Transact(State.PlayerClan, -ProjectCost(id), LedgerAccount.Construction, ProjectName(id) + " at " + s.Name);
            Begin(s, id);
            return CommandResult.Success("Work on the " + ProjectName(id).ToLowerInvariant() + " of " + s.Name + " begins.");
        }

        void Begin(Settlement s, string id)
        {
            var m = s.Management;
            // The holder is recorded so only that clan's work progresses; a waiting day of -1
            // means no queued work is waiting for gold.
            m.ProjectId = id; m.ProjectOwnerClanId = s.OwnerClanId; m.ProjectRemainingDays = ProjectDays(id); m.QueueWaitingDay = -1;
            State.Touch();
        }

        internal string QueueReason(string id)
        {
            var m = Managed(out var s, out string why);
            if (m == null) return why;
            why = ProjectReason(s, id);
            if (why.Length > 0) return why;
            // Queuing costs nothing now; the gold is taken by DailyConstruction when the work
            // begins.
            return m.ProjectQueue.Count >= QueueLimit ? "The queue is full." : "";
        }

        internal CommandResult Queue(string id)
        {
            string why = QueueReason(id);
            if (why.Length > 0) return CommandResult.Fail(why);
            var s = C.CurrentSettlement();
            s.Management.ProjectQueue.Add(id);
            State.Touch();
            return CommandResult.Success(ProjectName(id) + " queued at " + s.Name + ": " + QueuedCost(id) + " denars when it starts.");
        }

        internal string RemoveQueuedReason(int index)
        {
            var m = Managed(out _, out string why);
            if (m == null) return why;
            return index < 0 || index >= m.ProjectQueue.Count ? "There's nothing queued there." : "";
        }

        internal CommandResult RemoveQueued(int index)
        {
            string why = RemoveQueuedReason(index);
            if (why.Length > 0) return CommandResult.Fail(why);
            var m = C.CurrentSettlement().Management;
            string id = m.ProjectQueue[index];
            m.ProjectQueue.RemoveAt(index);
            // The waiting day belongs to the head of the queue, so removing the head clears it for
            // whichever work comes next.
            if (index == 0) m.QueueWaitingDay = -1;
            State.Touch();
            return CommandResult.Success(ProjectName(id) + " taken out of the queue.");
        }

        internal string CancelReason()
        {
            var m = Managed(out _, out string why);
            if (m == null) return why;
            return string.IsNullOrEmpty(m.ProjectId) ? "Nothing is being built." : "";
        }

        internal CommandResult Cancel()
        {
            string why = CancelReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            var m = C.CurrentSettlement().Management;
            string name = ProjectName(m.ProjectId);
            // The remaining days are dropped; the gold and materials already spent stay spent.
            m.ProjectId = m.ProjectOwnerClanId = ""; m.ProjectRemainingDays = 0;
            State.Touch();
            return CommandResult.Success("Work on the " + name.ToLowerInvariant() + " stopped.");
        }

        /// <summary>A day's work on the project; a finished level starts the queue's next, paid if the treasury allows.</summary>
        void DailyConstruction(Settlement s, Clan owner)
        {
            var m = s.Management;
            // The day is only counted while the work is the holder's own and the place isn't
            // besieged; && stops the decrement otherwise, so a siege pauses the work.
            if (!string.IsNullOrEmpty(m.ProjectId) && m.ProjectOwnerClanId == s.OwnerClanId && !C.IsSettlementBesieged(s) && --m.ProjectRemainingDays <= 0)
            {
                string id = m.ProjectId;
                // Walls are raised through the settlement's wall level; other works through the
                // project levels.
                if (id == "project.walls") s.WallLevel = C.WallLevel(s) + 1;
                else m.ProjectLevels[id] = ProjectLevel(s, id) + 1;
                m.ProjectId = m.ProjectOwnerClanId = ""; m.ProjectRemainingDays = 0;
                State.AddLog(LogCategory.Economy, ProjectName(id) + " of " + s.Name + " raised to level " + ProjectLevel(s, id) + ".", s.Id);
                // The holder's player is told as well; other holders' works only reach the log.
                if (s.OwnerClanId == State.PlayerClanId) C.Raise(CampaignEventKind.Info, ProjectName(id) + " of " + s.Name + " raised to level " + ProjectLevel(s, id) + ".", false, s.Id);
            }
            // The queue only moves when nothing is under way, so a work that finished above can
            // hand over to the next on the same day.
            if (!string.IsNullOrEmpty(m.ProjectId) || m.ProjectQueue.Count == 0) return;
            string next = m.ProjectQueue[0];
            // A queued work already at its maximum is dropped without charge and the next is tried
            // the following day.
            if (ProjectLevel(s, next) >= ProjectMaxLevel(next)) { m.ProjectQueue.RemoveAt(0); return; }
            long cost = QueuedCost(next);
            // Without enough gold, the head stays queued and retries each day; the first day of
            // waiting is kept rather than overwritten.
            if (owner.Gold < cost) { if (m.QueueWaitingDay < 0) m.QueueWaitingDay = State.Clock.Day; return; }
            m.ProjectQueue.RemoveAt(0);
            State.Transact(owner, -cost, LedgerAccount.Construction, ProjectName(next) + " at " + s.Name);
            Begin(s, next);
        }

        // ----- tax policy -----------------------------------------------------------------

        internal string PolicyReason(TaxPolicy p)
        {
            var m = Managed(out _, out string why);
            if (m == null) return why;
            // Rejects numbers cast to TaxPolicy that name no policy.
            if (!Enum.IsDefined(typeof(TaxPolicy), p)) return "Unknown policy.";
            return m.Policy == p ? "That is already the policy." : "";
        }

        internal CommandResult SetPolicy(TaxPolicy p)
        {
            string why = PolicyReason(p);
            if (why.Length > 0) return CommandResult.Fail(why);
            var s = C.CurrentSettlement();
            s.Management.Policy = p;
            State.Touch();
            return CommandResult.Success(s.Name + " is now taxed under " + p + ".");
        }

        // ----- hardship -------------------------------------------------------------------------

        /// <summary>A governor's tax bonus and daily loyalty; relief eases a point of hardship for this much.</summary>
        public const double GovernorTaxBonus = 0.1, GovernorLoyalty = 0.5;
        /// <summary>
        /// Each point of hardship eased costs the relief budget 4 denars.
        /// </summary>
        public const long ReliefPerPoint = 4;

        /// <summary>What presses on a town: the level its hardship moves towards, by cause.</summary>
        internal StatForecast HardshipPressure(Settlement s)
        {
            var f = new StatForecast();
            // Only towns feel hardship; other types get an empty forecast.
            if (s == null || s.Type != SettlementType.Town) return f;
            if (s.Management.Policy == TaxPolicy.Levy) f.Add("Levy", 15);
            if (C.IsSettlementBesieged(s)) f.Add("Siege", 30);
            var food = C.SettlementFoodForecast(s);
            // Hunger and being short of food exclude each other: an empty store adds 40, under ten
            // days left adds 10.
            if (food != null && food.Stock <= 0) f.Add("Hunger", 40);
            else if (food != null && food.DaysLeft < 10) f.Add("Short of food", 10);
            // A bound village counts while it is being raided or still has damage to recover from.
            int raided = C.State.Settlements.Count(v => v.Type == SettlementType.Village && v.BoundTo == s.Id && (C.IsVillageBeingRaided(v) || (v.VillageRecovery?.Damage ?? 0) > 0));
            if (raided > 0) f.Add("Villages in ruins", 10 * raided);
            if (s.Security < 25) f.Add("Lawlessness", 10);
            // Example: a besieged, starving town under a levy reaches 15 + 30 + 40 = 85; two
            // ruined villages add 20, and the total is held at 100 while the lines keep their full
            // values.
            f.Change = Math.Min(100, f.Change);
            return f;
        }

        /// <summary>Tomorrow's step: a fifth of the way towards the pressure.</summary>
        internal double HardshipChange(Settlement s)
        {
            if (s == null || s.Type != SettlementType.Town) return 0;
            // Example: pressure 55 with hardship 30 gives +5 tomorrow; with no pressure, hardship
            // 30 falls by 6; rounded to one decimal.
            return Math.Round((HardshipPressure(s).Change - s.Management.Hardship) * 0.2, 1);
        }

        internal static string HardshipTier(double h) { return h < 25 ? "Calm" : h < 50 ? "Strained" : h < 75 ? "Hard" : "Desperate"; }
        internal static string HardshipEffects(double h)
        {
            // Hardship 50 reads as tax -25 % and loyalty -1 a day, the same figures
            // HardshipTaxFactor and LoyaltyChange use.
            return h <= 0 ? "No effect on tax or loyalty." : "Tax " + (-h / 200).ToString("P0") + ", loyalty " + (-h / 50).ToString("0.#") + " a day.";
        }
        /// <summary>
        /// Hardship is clamped to 0 to 100, so the factor runs from 1 down to 0.5.
        /// </summary>
        internal double HardshipTaxFactor(Settlement s) { return s == null ? 1 : 1 - Math.Max(0, Math.Min(100, s.Management.Hardship)) / 200; }

        // ----- the governor -------------------------------------------------------------------

        internal Hero Governor(Settlement s)
        {
            var h = State.Heroes.Get(s?.Management.GovernorHeroId ?? "");
            // The governor counts only if the settings belong to the current holder, the hero is
            // at this settlement and not dead.
            return h != null && s.Management.OwnerClanId == s.OwnerClanId && h.SettlementId == s.Id && h.State != HeroState.Dead ? h : null;
        }

        internal Settlement GovernorOf(string heroId)
        {
            // An empty hero id finds nothing; otherwise the first settlement whose current
            // settings name the hero.
            return State.Settlements.FirstOrDefault(s => !string.IsNullOrEmpty(heroId) && s.Management.GovernorHeroId == heroId && s.Management.OwnerClanId == s.OwnerClanId);
        }

        /// <summary>A governor acts while healthy, free and paid.</summary>
        internal bool GovernorActive(Settlement s) { var h = Governor(s); return h != null && h.CanFight && s.Management.GovernorPaid; }
        /// <summary>
        /// A level 5 hero costs 20 a day.
        /// </summary>
        internal static long GovernorWage(Hero h) { return h == null ? 0 : 10 + 2 * h.Level; }

        internal IEnumerable<Hero> GovernorCandidates()
        {
            var p = State.PlayerParty;
            // Only able heroes travelling with the player who are the player's companions; no
            // party gives none.
            return p == null ? Enumerable.Empty<Hero>() : p.Troops.Heroes.Select(State.Heroes.Get).Where(h => h != null && C.IsOwnedCompanion(h) && h.CanFight).ToList();
        }

        internal string AssignReason(string heroId)
        {
            var m = Managed(out var s, out string why);
            if (m == null) return why;
            if (s.Type == SettlementType.Village) return "Villages have no governor.";
            if (Governor(s) != null) return s.Name + " already has a governor.";
            var h = State.Heroes.Get(heroId ?? "");
            // Candidates are checked against the live list, so a wounded companion or one away
            // from the party is refused.
            return h == null || !GovernorCandidates().Contains(h) ? "Only a healthy companion with you can govern." : "";
        }

        internal CommandResult Assign(string heroId)
        {
            string why = AssignReason(heroId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var s = C.CurrentSettlement();
            var h = State.Heroes.Require(heroId);
            // The hero leaves every role and the player's party before taking the post, so they
            // hold only one place.
            C.ClearHeroRoleAssignments(h.Id);
            State.PlayerParty.Troops.Heroes.Remove(h.Id);
            h.PartyId = ""; h.SettlementId = s.Id;
            // A new governor starts unpaid and does nothing until DailyGovernor pays them at dawn.
            s.Management.GovernorHeroId = h.Id; s.Management.GovernorPaid = false;
            State.Touch();
            return CommandResult.Success(h.Name + " now governs " + s.Name + ".");
        }

        internal string RecallReason()
        {
            var m = Managed(out var s, out string why);
            if (m == null) return why;
            return Governor(s) == null ? s.Name + " has no governor." : "";
        }

        internal CommandResult Recall()
        {
            string why = RecallReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            var s = C.CurrentSettlement();
            // Read before Release, which clears the stored governor id.
            var h = Governor(s);
            Release(s);
            C.JoinCompanionToPlayerParty(h);
            State.Touch();
            return CommandResult.Success(h.Name + " rejoins your party.");
        }

        internal void Release(Settlement s)
        {
            // Only the settlement side is cleared; where the hero goes is left to the caller.
            s.Management.GovernorHeroId = ""; s.Management.GovernorPaid = false;
        }

        internal CommandResult SetBudget(long budget)
        {
            var m = Managed(out var s, out string why);
            if (m == null) return CommandResult.Fail(why);
            if (!Campaign.GovernorBudgetSteps.Contains(budget)) return CommandResult.Fail("Pick one of the offered budgets.");
            m.GovernorBudget = budget;
            State.Touch();
            return CommandResult.Success(budget == 0 ? "No relief budget at " + s.Name + "." : "The governor of " + s.Name + " may spend " + budget + " a day.");
        }

        /// <summary>Grain carted in costs twice the food price.</summary>
        internal long ImportedFoodPrice() { return 2 * (long)Math.Ceiling(C.Rules.FoodPrice); }

        /// <summary>
        /// The governor is paid at dawn (unpaid, they do nothing); an active one spends the relief
        /// budget on grain while the stores hold under ten days, then on easing hardship. Hardship
        /// then takes its step.
        /// </summary>
        void DailyGovernor(Settlement s, Clan owner)
        {
            var m = s.Management;
            var h = Governor(s);
            if (h != null)
            {
                long wage = GovernorWage(h);
                // A holder who can't pay the wage leaves the governor idle for the day; no partial
                // payment is made.
                m.GovernorPaid = owner.Gold >= wage;
                if (m.GovernorPaid) State.Transact(owner, -wage, LedgerAccount.Wages, "Governor of " + s.Name);
            }
            else m.GovernorPaid = false;
            // The day's spending total restarts on the first call of each day.
            if (m.GovernorSpendDay != State.Clock.Day) { m.GovernorSpendDay = State.Clock.Day; m.GovernorSpentToday = 0; }
            if (GovernorActive(s) && m.GovernorBudget > 0)
            {
                // Spending is limited by both the budget and what the holder has.
                long left = Math.Min(m.GovernorBudget, owner.Gold);
                var food = C.SettlementFoodForecast(s);
                if (food != null && food.DaysLeft < 10)
                {
                    // Grain is limited by free storage. Example: budget 100, grain at 8, capacity
                    // 200 and stock 190 buy min(12, 10) = 10 units, spending 80.
                    long units = Math.Min(left / ImportedFoodPrice(), (long)Math.Max(0, Math.Floor(food.Capacity - food.Stock)));
                    if (units > 0) { C.AddSettlementFood(s, "good.grain", units); left -= units * ImportedFoodPrice(); m.GovernorSpentToday += units * ImportedFoodPrice(); }
                }
                // What is left eases hardship at 4 a point, up to the hardship rounded up: 20 left
                // with hardship 3.4 buys 4 points for 16, and hardship falls to 0.
                long points = Math.Min(left / ReliefPerPoint, (long)Math.Ceiling(m.Hardship));
                if (points > 0) { m.Hardship = Math.Max(0, m.Hardship - points); m.GovernorSpentToday += points * ReliefPerPoint; }
                // Grain and relief are charged together as a single transaction for the day.
                if (m.GovernorSpentToday > 0) State.Transact(owner, -m.GovernorSpentToday, LedgerAccount.Other, "Relief at " + s.Name);
            }
            // The daily step comes after relief, so HardshipChange measures from the eased level.
            if (s.Type == SettlementType.Town) m.Hardship = Math.Max(0, Math.Min(100, m.Hardship + HardshipChange(s)));
        }

        // ----- the day ------------------------------------------------------------------------

        internal void Daily()
        {
            // Hideouts take no part in the daily pass.
            foreach (var s in State.Settlements.Where(x => x.Type != SettlementType.Hideout))
            {
                // Settings left by a former holder are cleared before anything reads them.
                SyncOwner(s);
                if (C.TryBeginRecruitPoolRecovery(s)) CampaignFactory.FillRecruits(C.Content, s, State.Random.Get("recruitment"));
                // All three changes are worked out from the morning's values before any of them is
                // applied.
                double prosperity = ProsperityForecast(s).Change, security = SecurityChange(s), loyalty = LoyaltyChange(s);
                // The forecast is whole steps of -1, 0 or +1, and the result is kept at zero or
                // above.
                s.Militia = Math.Max(0, s.Militia + (int)MilitiaForecast(s).Change);
                s.Prosperity = Math.Max(0, s.Prosperity + prosperity);
                // Security and loyalty deltas are already clamped by their methods, so they are
                // added directly.
                s.Security += security;
                s.Loyalty += loyalty;
                var owner = State.Clans.Get(s.OwnerClanId);
                // Unowned places still drift but pay no tax and run no garrison, works or
                // governor.
                if (owner == null) continue;
                // Fractions of a denar are dropped each day.
                long tax = (long)Math.Floor(DailyTax(s));
                if (tax > 0) State.Transact(owner, tax, LedgerAccount.Tax, "Taxes of " + s.Name);
                // Villages stop after tax; garrison, construction and governor steps apply only to
                // towns and castles.
                if (s.Type == SettlementType.Village) continue;
                // Order matters: prisoners join and drill before promotions, volunteers and wages,
                // then construction spends gold before the governor is paid and hardship moves.
                DailyGarrisonOrders(s);
                C.DailyGarrisonPromotions(s, owner);
                DailyGarrison(s, owner);
                DailyConstruction(s, owner);
                DailyGovernor(s, owner);
            }
        }
    }

    /// <summary>Tomorrow's change of a settlement's figure, by cause.</summary>
    public sealed class StatForecast
    {
        /// <summary>
        /// The sum of all added values; HardshipPressure can cap it below the sum of its lines.
        /// </summary>
        public double Change;
        public List<StatLine> Lines = new List<StatLine>();
        /// <summary>
        /// Zero values are skipped, so a forecast lists only causes that change something.
        /// </summary>
        internal void Add(string label, double value) { if (value == 0) return; Lines.Add(new StatLine { Label = label, Value = value }); Change += value; }
    }
}
