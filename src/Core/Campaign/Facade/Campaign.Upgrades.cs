/*
 * Troop upgrades: the player's party spends a stack's shared experience and denars to upgrade
 * or releases troops; a garrison promotes its soldiers at dawn by its chosen paths, within the
 * tier cap, the wage limit and its holder's treasury.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>An upgrade's denars per troop after the party's perks (at most half off).</summary>
        public long UpgradePrice(Party party, long gold) => (long)Math.Round(Math.Max(0, gold) * (1 - Math.Min(0.5, Math.Max(0, PartyPerk(party, PerkEffect.UpgradeCost)))));

        string PartyTroopsReason() =>
            State.Player.Activity == PlayerActivity.Captive ? "You are a prisoner." :
            State.Player.Activity == PlayerActivity.InEncounter || State.Player.Activity == PlayerActivity.InBattle ? "Resolve the encounter first." : "";

        /// <summary>Upgrades count healthy troops of the player's party, paid from the stack's experience and the treasury.</summary>
        public CommandResult UpgradeTroops(string unitId, string toId, int count)
        {
            Party party = State.PlayerParty;
            TroopStack stack = party?.Troops.Find(unitId ?? "");
            UpgradeDef up = UnitDef(unitId)?.Upgrades.FirstOrDefault(u => u.To == toId);
            Settlement here = State.Settlements.Get(party?.CurrentSettlementId ?? "");
            long price = UpgradePrice(party, up?.Gold ?? 0) * count;
            string why = PartyTroopsReason();
            if (why.Length == 0) why = stack == null || up == null || UnitDef(toId) == null ? "No such upgrade."
                : count < 1 || stack.Healthy < count ? "Needs " + Math.Max(1, count) + " healthy troops."
                : stack.Xp < (long)up.Xp * count ? "Needs " + ((long)up.Xp * count - stack.Xp) + " more XP."
                : State.PlayerClan.Gold < price ? "Needs " + price + " denars."
                : !string.IsNullOrEmpty(up.RequiresSettlement) && (party.State != PartyState.InSettlement || here == null || here.Type.ToString() != up.RequiresSettlement) ? "Visit a " + up.RequiresSettlement + "." : "";
            if (why.Length > 0) return CommandResult.Fail(why);
            stack.Xp -= up.Xp * count;
            party.Troops.RemoveHealthy(unitId, count);
            party.Troops.Add(toId, count);
            if (price > 0) State.Transact(State.PlayerClan, -price, LedgerAccount.Recruitment, count + " upgraded to " + UnitDef(toId).Name);
            State.Touch();
            return CommandResult.Success(count + " " + UnitDef(unitId).Name + " upgraded to " + UnitDef(toId).Name + ".");
        }

        public string TroopReleaseReason(string unitId, int count)
        {
            string why = PartyTroopsReason();
            TroopStack stack = State.PlayerParty?.Troops.Find(unitId ?? "");
            return why.Length > 0 ? why : stack == null ? "No such troops in your party." : count < 1 || count > stack.Total ? "You have " + stack.Total + " of them." : "";
        }

        /// <summary>Sends count troops home, the wounded first.</summary>
        public CommandResult ReleaseTroops(string unitId, int count)
        {
            string why = TroopReleaseReason(unitId, count);
            if (why.Length > 0) return CommandResult.Fail(why);
            State.PlayerParty.Troops.Remove(unitId, count);
            State.Touch();
            return CommandResult.Success(count + " " + (UnitDef(unitId)?.Name ?? unitId) + " sent home.");
        }

        // ----- garrison promotions --------------------------------------------------------------

        /// <summary>The paths a garrison's unit may be promoted by: to a known unit within the tier cap and the settlement's type.</summary>
        public List<UpgradeDef> GarrisonPromotions(Settlement s, string unitId)
        {
            int cap = s?.GarrisonOrders.TierCap ?? 0;
            return (UnitDef(unitId)?.Upgrades ?? new List<UpgradeDef>()).Where(u => UnitDef(u.To) is UnitDef to && (cap == 0 || to.Tier <= cap)
                && (string.IsNullOrEmpty(u.RequiresSettlement) || s?.Type.ToString() == u.RequiresSettlement)).ToList();
        }

        /// <summary>The chosen path if it is open, else the open path to the unit the garrison has fewest of; null if none.</summary>
        public UpgradeDef GarrisonPromotion(Settlement s, string unitId)
        {
            var paths = GarrisonPromotions(s, unitId);
            return s != null && s.GarrisonOrders.UpgradePaths.TryGetValue(unitId ?? "", out string chosen) && paths.FirstOrDefault(u => u.To == chosen) is UpgradeDef pick
                ? pick : paths.OrderBy(u => s?.Garrison.Find(u.To)?.Total ?? 0).FirstOrDefault();
        }

        public CommandResult SetGarrisonAutoUpgrade(bool on) =>
            SettlementsSystem.SetOrder(o => o.AutoUpgrade = on, on ? "The garrison promotes its soldiers at dawn." : "The garrison stops promoting its soldiers.");

        /// <summary>0 is any tier; tiers run 1 to 6.</summary>
        public CommandResult SetGarrisonTierCap(int cap) => cap < 0 || cap > 6 ? CommandResult.Fail("No such tier.")
            : SettlementsSystem.SetOrder(o => o.TierCap = cap, cap == 0 ? "Soldiers are promoted to any tier." : "Soldiers are promoted up to tier " + cap + ".");

        /// <summary>An empty path lets the garrison choose.</summary>
        public CommandResult SetGarrisonUpgradePath(string unitId, string toId)
        {
            bool auto = string.IsNullOrEmpty(toId);
            if (UnitDef(unitId) == null || !auto && !UnitDef(unitId).Upgrades.Any(u => u.To == toId)) return CommandResult.Fail("No such promotion.");
            return SettlementsSystem.SetOrder(o => { if (auto) o.UpgradePaths.Remove(unitId); else o.UpgradePaths[unitId] = toId; },
                auto ? "The garrison chooses how " + UnitDef(unitId).Name + " are promoted." : UnitDef(unitId).Name + " are promoted to " + UnitDef(toId).Name + ".");
        }

        /// <summary>
        /// At dawn a promoting garrison (other lords' when the campaign's rule says so) promotes the
        /// healthy soldiers whose stack has the experience, paid from its holder's treasury, within
        /// the wage limit.
        /// </summary>
        internal void DailyGarrisonPromotions(Settlement s, Clan owner)
        {
            if (!(s.OwnerClanId != State.PlayerClanId ? Settings.AiGarrisonsImprove : s.GarrisonOrders.AutoUpgrade)) return;
            long limit = s.Management.GarrisonWageLimit;
            foreach (TroopStack st in s.Garrison.Stacks.ToList())
            {
                UpgradeDef up = GarrisonPromotion(s, st.UnitId);
                UnitDef from = UnitDef(st.UnitId), to = up == null ? null : UnitDef(up.To);
                if (to == null) continue;
                long price = UpgradePrice(null, up.Gold);
                int n = 0;
                while (n < st.Healthy && (long)up.Xp * (n + 1) <= st.Xp && owner.Gold >= price * (n + 1)
                    && (limit == 0 || SettlementsSystem.GarrisonDailyWages(s) + (to.DailyWage - from.DailyWage) * (n + 1) <= limit)) n++;
                if (n == 0) continue;
                st.Xp -= up.Xp * n;
                s.Garrison.RemoveHealthy(st.UnitId, n);
                s.Garrison.Add(up.To, n);
                if (price > 0) State.Transact(owner, -price * n, LedgerAccount.Recruitment, n + " promotions in the garrison of " + s.Name);
            }
        }
    }
}
