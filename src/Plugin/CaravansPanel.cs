using System;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Campaign;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // ---------------------------------------------------------- Caravans panel
    // The left-menu Caravans sub-page: everything the player needs to send a
    // companion out to trade — pick one of your healthy companions, choose a guard troop type,
    // and dispatch — alongside the running caravans with their routes, cargo, and
    // recall / fund / withdraw / disband controls. Dispatch takes a healthy companion who is
    // travelling in your party.
    internal sealed class CaravansPanel
    {
        private readonly CampaignUi Ui;
        internal CaravansPanel(CampaignUi host) => Ui = host;

        // Shorthands for host state this panel reads and writes.
        private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        private string _caravanCompanionId { get => Ui._caravanCompanionId; }
        private string _caravanGuardId { get => Ui._caravanGuardId; }
        private GUIStyle _heading => Ui._heading;

        /// <summary>Clears the dispatch form and resets the caravan list scroll.</summary>
        internal void ResetCaravanView()
        {
            Ui._caravanCompanionId = Ui._caravanGuardId = "";
            Ui._caravanScroll = Vector2.zero;
        }

        /// <summary>The caravans view: the dispatch form plus the running caravans.</summary>
        internal void DrawEconomyCaravans(Rect r)
        {
            var player = C.State.PlayerParty;
            // Two membership checks are required: the hero's PartyId must be the player's party,
            // and the hero must also be listed among that party's troop heroes.
            var dispatchCompanions = C.State.Heroes
                .Where(hero => hero.Occupation == HeroOccupation.Companion
                    && hero.ClanId == C.State.PlayerClanId && hero.CanFight
                    && hero.PartyId == player.Id && player.Troops.Heroes.Contains(hero.Id))
                .OrderBy(hero => hero.Name).ThenBy(hero => hero.Id).ToList();
            // Only stacks with at least 5 healthy troops qualify, which matches the 5-guard escort
            // quoted in the texts below.
            var guards = player.Troops.Stacks.Where(stack => stack.Healthy >= 5)
                .OrderBy(stack => C.UnitDef(stack.UnitId)?.Name ?? stack.UnitId)
                .ThenBy(stack => stack.UnitId).ToList();
            // The selection is kept as ids rather than indexes because both lists are rebuilt
            // every frame. A companion who is wounded or leaves the party drops out, and the
            // choice then falls back to the first entry, or to -1 when the list is empty.
            int companionIndex = dispatchCompanions.FindIndex(hero => hero.Id == _caravanCompanionId);
            int guardIndex = guards.FindIndex(stack => stack.UnitId == _caravanGuardId);
            if (companionIndex < 0) companionIndex = dispatchCompanions.Count > 0 ? 0 : -1;
            if (guardIndex < 0) guardIndex = guards.Count > 0 ? 0 : -1;
            var companion = companionIndex >= 0 ? dispatchCompanions[companionIndex] : null;
            var guard = guardIndex >= 0 ? guards[guardIndex] : null;
            // The resolved ids are written back so that the dispatch check and the launch below
            // use exactly the pair the buttons show. An empty string stands for no selection.
            Ui._caravanCompanionId = companion?.Id ?? "";
            Ui._caravanGuardId = guard?.UnitId ?? "";

            Ui.Surface(new Rect(r.x, r.y, r.width - 24, 104));
            string companionNote = companion == null ? "You need a healthy, free companion here to lead a caravan." :
                companion.Name + " will leave your party to lead this caravan. Click to cycle available companions (" + (companionIndex + 1) + " / " + dispatchCompanions.Count + ").";
            if (companion != null && player.RoleAssignments.Values.Contains(companion.Id)) companionNote += " Their current party role will be cleared.";
            if (Ui.IconButton(new Rect(r.x + 14, r.y + 12, 360, 40), UiIcon.Hero, companion == null ? "No companion" : CampaignUi.Trim(companion.Name, 28) + (dispatchCompanions.Count > 1 ? " ›" : ""),
                companionNote, dispatchCompanions.Count > 0))
                Ui._caravanCompanionId = dispatchCompanions[(companionIndex + 1) % dispatchCompanions.Count].Id;
            string guardType = guard == null ? "" : C.UnitDef(guard.UnitId)?.Name ?? guard.UnitId;
            string guardNote = guard == null ? "Bring at least " + 5 + " healthy troops of one type to escort the caravan." :
                "Send " + 5 + " " + guardType + "; " + guard.Healthy + " healthy available. Click to cycle guard types (" + (guardIndex + 1) + " / " + guards.Count + ").";
            if (Ui.IconButton(new Rect(r.x + 388, r.y + 12, 380, 40), UiIcon.Shield, guard == null ? "Need " + 5 + " guards" :
                5 + " " + CampaignUi.Trim(guardType, 25) + (guards.Count > 1 ? " ›" : ""), guardNote, guards.Count > 0))
                Ui._caravanGuardId = guards[(guardIndex + 1) % guards.Count].UnitId;
            // An empty reason means dispatch is allowed. The same string drives the button's
            // enabled state, its tooltip and the status line below, so all three always agree.
            string dispatchReason = C.LaunchCaravanReason(_caravanCompanionId, _caravanGuardId);
            if (Ui.IconButton(new Rect(r.x + 784, r.y + 12, 308, 40), UiIcon.Horse, "Dispatch", dispatchReason.Length > 0 ? dispatchReason :
                "Send them off to trade between towns. The caravan carries its own capital and can be attacked on the road.", dispatchReason.Length == 0))
            {
                Ui.CommandFeedback(C.LaunchCaravan(_caravanCompanionId, _caravanGuardId));
                // The form is cleared after a launch, so the next frame picks the first remaining
                // companion and guard type.
                Ui._caravanCompanionId = Ui._caravanGuardId = "";
            }
            Ui.IconValue(new Rect(r.x + 16, r.y + 64, 736, 26), dispatchReason.Length > 0 ? UiIcon.Lock : UiIcon.Gold, dispatchReason.Length > 0 ? CampaignUi.Trim(dispatchReason.TrimEnd('.'), 62) : "Ready to depart",
                dispatchReason.Length > 0 ? dispatchReason : "It trades real market goods, and pays its guards and food out of its own capital.", Ui.Muted);
            Ui.IconValue(new Rect(r.x + 800, r.y + 64, 292, 26), UiIcon.Gold, 1000L.ToString("N0"), "Operating capital transferred from your treasury. The companion and " + 5 + " guards also leave your party.", null);

            // Only the player clan's own caravans are listed, and merchant caravans are excluded.
            // Active ones come first, then the newest, with Id as a stable tie-break so rows don't
            // reorder between frames.
            var caravans = C.State.Caravans.Where(caravan => caravan.OwnerClanId == C.State.PlayerClanId && !caravan.Merchant)
                .OrderByDescending(caravan => caravan.IsActive).ThenByDescending(caravan => caravan.StartedMinute).ThenBy(caravan => caravan.Id).ToList();
            var listRect = new Rect(r.x, r.y + 120, r.width, r.height - 120);
            float w = r.width - 24;
            // Each card takes a 170-unit slot: a 158-unit surface plus a 12-unit gap. Three
            // caravans therefore need 510 units of height. The Max keeps the content at least as
            // tall as the view when the list is short or empty.
            Ui._caravanScroll = GUI.BeginScrollView(listRect, Ui._caravanScroll, new Rect(0, 0, w, Math.Max(listRect.height, caravans.Count * 170)));
            if (caravans.Count == 0) Ui.EconomyEmpty(w, UiIcon.Horse, "No caravans dispatched");
            for (int i = 0; i < caravans.Count; i++)
            {
                var caravan = caravans[i];
                var party = C.State.Parties.Get(caravan.PartyId);
                var captain = C.State.Heroes.Get(party?.LeaderHeroId ?? "");
                var home = C.State.Settlements.Get(caravan.HomeSettlementId);
                var current = C.State.Settlements.Get(party?.CurrentSettlementId ?? "");
                var target = C.State.Settlements.Get(party?.Order?.Kind == OrderKind.GoToSettlement ? party.Order.TargetId : "");
                float y = i * 170;
                Ui.Surface(new Rect(0, y, w, 158));
                Ui.Icon(new Rect(14, y + 10, 30, 30), caravan.IsActive ? UiIcon.Caravan :
                    (caravan.Status == "Lost" ? UiIcon.Lost : UiIcon.Center), caravan.IsActive ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(58, y + 10, 518, 28), new GUIContent(CampaignUi.Trim(party?.Name ?? "Caravan", 43),
                    "Captain: " + (captain?.Name ?? "Unavailable") + CaravanTradeLine(party) + "\nHome: " + (home?.Name ?? "Unknown") + "\nDispatched: " + CampaignUi.EconomyDate(caravan.StartedMinute)), _heading);
                Ui.IconValue(new Rect(592, y + 12, 438, 26), caravan.RecallRequested ? UiIcon.Back :
                    (caravan.IsActive ? UiIcon.Travel : UiIcon.Flag), caravan.Status, "Current caravan status",
                    caravan.IsActive ? Ui.Paper : (Color?)Ui.Muted);
                if (Ui.IconButton(new Rect(1056, y + 8, 36, 34), UiIcon.Center, "", "Show where this caravan was last seen.", caravan.IsActive && Ui.CanFocusEconomyTarget(caravan.PartyId)))
                    Ui.FocusEconomyTarget(caravan.PartyId);
                string location = caravan.IsActive ? (current?.Name ?? "On the road") : (home?.Name ?? "Unknown home");
                // Precedence: an explicit go-to-settlement target wins. Without one, status text
                // is shown unless the party is engaged or fleeing, in which case the battle or
                // evasion state is shown instead. A missing party always falls to the status text.
                string destination = target?.Name ?? ((party == null || (party.State != PartyState.Engaged && party.Order?.Kind != OrderKind.Flee)) ? (caravan.Status == "Recalled" ? "Waiting for you" + (current != null ? " at " + current.Name : "") :
                    (caravan.Status == "Waiting" ? "Awaiting trade" : "Choosing route")) : (party.State == PartyState.Engaged ? "In battle" : "Evading danger"));
                Ui.IconValue(new Rect(16, y + 46, 494, 24), UiIcon.Town, CampaignUi.Trim(location, 41), caravan.IsActive ? "Where it is now" : "Caravan's home town", Ui.Muted);
                Ui.IconValue(new Rect(534, y + 46, 558, 24), UiIcon.Map, caravan.IsActive ? CampaignUi.Trim(destination, 44) : caravan.Status, "Destination. Routes change with market stock and danger.", Ui.Muted);
                string capitalNote = "Capital. Wages and food come out of this.";
                // Daily wages are rounded up before display.
                if (party != null) capitalNote += $"\nWages: {Math.Ceiling(C.DailyWages(party)):N0} / day\nFood: {party.Food:0.#} carried; {C.DailyFoodNeed(party):0.#} / day";
                Ui.IconValue(new Rect(16, y + 80, 192, 24), UiIcon.Gold, (party?.Gold ?? 0).ToString("N0"), capitalNote);
                // Cargo entries with a count of zero or less are omitted. Goods missing from the
                // trade-goods table are listed by their raw id.
                string cargoNote = party == null || party.Cargo.Count == 0 ? "No cargo" : string.Join("\n", party.Cargo.Where(item => item.Value > 0).Select(item => (TabsBannerlord.Core.Content.TradeGoods.All.FirstOrDefault(good => good.Id == item.Key)?.Name ?? item.Key) + ": " + item.Value));
                Ui.IconValue(new Rect(228, y + 80, 192, 24), UiIcon.Quartermaster, party == null ? "—" : $"{C.CargoWeight(party):0.#} / {C.CargoCapacity(party):0.#}", "Cargo weight / capacity\n" + cargoNote);
                Ui.IconValue(new Rect(440, y + 80, 192, 24), UiIcon.Shield, party == null ? "—" : party.Troops.TotalHealthy + " / " + party.Troops.TotalWounded, "Healthy / wounded guards; the captain is counted separately.");
                Ui.IconValue(new Rect(652, y + 80, 206, 24), UiIcon.Trade, CampaignUi.EconomySigned(caravan.LastTradeProfit), "Margin at the last market, before wages and food.");
                Ui.IconValue(new Rect(878, y + 80, 214, 24), UiIcon.Chronicle, CampaignUi.EconomySigned(caravan.TotalTradeProfit), "Lifetime trade margin, before wages and food.");
                if (caravan.IsActive)
                {
                    // The amount of 100 passed to these checks must match the amounts sent by the
                    // Fund and Withdraw buttons below. Otherwise the enabled state could disagree
                    // with the action.
                    string recallReason = C.CaravanActionReason(caravan.Id, "recall"), fundReason = C.CaravanActionReason(caravan.Id, "fund", 100), withdrawReason = C.CaravanActionReason(caravan.Id, "withdraw", 100), disbandReason = C.CaravanActionReason(caravan.Id, "disband");
                    if (Ui.IconButton(new Rect(14, y + 114, 242, 34), UiIcon.Back, "Recall", recallReason.Length > 0 ? recallReason : "Send it to wait at its home town (or another friendly town if home is closed to it).", recallReason.Length == 0)) Ui.CommandFeedback(C.RecallCaravan(caravan.Id));
                    if (Ui.IconButton(new Rect(270, y + 114, 242, 34), UiIcon.Plus, "Fund 100", fundReason.Length > 0 ? fundReason : "Transfer 100 denars from your treasury to this caravan.", fundReason.Length == 0)) Ui.CommandFeedback(C.FundCaravan(caravan.Id, 100));
                    if (Ui.IconButton(new Rect(526, y + 114, 242, 34), UiIcon.Gold, "Withdraw 100", withdrawReason.Length > 0 ? withdrawReason : "Transfer 100 denars from this caravan to your treasury.", withdrawReason.Length == 0)) Ui.CommandFeedback(C.WithdrawCaravan(caravan.Id, 100));
                    var losses = C.CaravanDisbandLosses(caravan.Id);
                    // The caravan's current town is appended only to reasons starting with "Meet",
                    // and only when it is in a settlement.
                    string disbandNote = disbandReason.Length > 0 ? disbandReason + (current != null && disbandReason.StartsWith("Meet", StringComparison.Ordinal) ? " It is at " + current.Name + "." : "") :
                        "Take back " + (captain?.Name ?? "the captain") + ", the guards, cargo and whatever capital is left." +
                        (losses.Item1 > 0 ? "\n" + losses.Item1 + (losses.Item1 == 1 ? " guard doesn't" : " guards don't") + " fit in your party and will go home." : "") +
                        (losses.Item2 > 0 ? $"\n{losses.Item2} prisoners you have no room for will be set free." : "");
                    // A recalled caravan that can be disbanded gets the "take back" label.
                    if (Ui.IconButton(new Rect(782, y + 114, 310, 34), UiIcon.Taken, caravan.Status == "Recalled" ? "Disband: take " + CampaignUi.Trim(captain?.Name ?? "captain", 12) + " back" : "Disband", disbandNote, disbandReason.Length == 0, caravan.Status == "Recalled" && disbandReason.Length == 0)) Ui.CommandFeedback(C.DisbandCaravan(caravan.Id));
                }
            }
            // Must pair with BeginScrollView above. No early return may happen between them.
            GUI.EndScrollView();
        }

        /// <summary>The trade-skill line for a caravan tooltip: the captain's level and the buy/sell rates it earns.</summary>
        internal string CaravanTradeLine(Party party)
        {
            if (party == null) return "";
            int level = C.CaravanTradeSkill(party);
            // P1 prints one decimal place, so a rate of 0.925 shows as 92.5%.
            return $"\nCaptain's Trade {level}: buys at {Campaign.TradeRate(true, level):P1}, sells at {Campaign.TradeRate(false, level):P1} of market value. The captain learns Trade from the caravan's margins.";
        }
    }
}
