using System;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Draws the field-party tab. It keeps no state of its own: every selection and amount lives on the
/// host CampaignUi. The aliases below only read those values, so any write must go through Ui.
/// </summary>
internal sealed class MilitaryPartiesPanel
{
    private readonly CampaignUi Ui;
    internal MilitaryPartiesPanel(CampaignUi host) { Ui = host; }

    private Core.Campaign.Campaign C => Ui.C;
    private GUIStyle _heading => Ui._heading;
    private string _militaryBudgetPartyId => Ui._militaryBudgetPartyId;
    private int _militaryFoodAmount => Ui._militaryFoodAmount;
    private string _militaryGuardId => Ui._militaryGuardId;
    private string _militaryLeaderId => Ui._militaryLeaderId;
    private string _militaryTransferPartyId => Ui._militaryTransferPartyId;
    private string _militaryTransferUnitId => Ui._militaryTransferUnitId;
    private int _militaryTroopAmount => Ui._militaryTroopAmount;

    internal void ResetMilitaryPartyView()
    {
        // Amounts reset to 1, the first step of each cycle, and empty ids make the next draw pick
        // the first available entry.
        Ui._militaryLeaderId = Ui._militaryGuardId = "";
        Ui._militaryTransferPartyId = Ui._militaryTransferUnitId = Ui._militaryBudgetPartyId = "";
        Ui._militaryTroopAmount = Ui._militaryFoodAmount = 1;
        Ui._militaryPartyScroll = Vector2.zero;
    }

    internal void OpenMilitaryParties()
    {
        Ui.OpenRealm();
        Ui._realmTab = 1;
    }

    internal void DrawMilitaryParties(Rect r)
    {
        var player = C.State.PlayerParty;
        var w = r.width - 24f;
        // Sorted by name, then Id, so the click-to-cycle order is the same every frame.
        var companions = C.State.Heroes
            .Where(hero => hero.Occupation == HeroOccupation.Companion
                && hero.ClanId == C.State.PlayerClanId && hero.CanFight
                && hero.PartyId == player.Id && player.Troops.Heroes.Contains(hero.Id))
            .OrderBy(hero => hero.Name).ThenBy(hero => hero.Id).ToList();
        // Only stacks with at least 10 healthy soldiers are listed, because a dispatch takes
        // exactly 10 of one type.
        var soldiers = player.Troops.Stacks.Where(stack => stack.Healthy >= 10)
            .OrderBy(stack => C.UnitDef(stack.UnitId)?.Name ?? stack.UnitId).ThenBy(stack => stack.UnitId).ToList();
        var leaderIndex = companions.FindIndex(hero => hero.Id == _militaryLeaderId);
        var guardIndex = soldiers.FindIndex(stack => stack.UnitId == _militaryGuardId);
        // If the stored selection no longer exists, fall back to the first entry, or -1 when the
        // list is empty.
        if (leaderIndex < 0) leaderIndex = companions.Count > 0 ? 0 : -1;
        if (guardIndex < 0) guardIndex = soldiers.Count > 0 ? 0 : -1;
        var chosenLeader = leaderIndex < 0 ? null : companions[leaderIndex];
        var chosenGuard = guardIndex < 0 ? null : soldiers[guardIndex];
        // Write the normalised ids back so the launch check and the dispatch use the same leader
        // and troop the buttons show.
        Ui._militaryLeaderId = chosenLeader?.Id ?? "";
        Ui._militaryGuardId = chosenGuard?.UnitId ?? "";
        Ui.Surface(new Rect(r.x, r.y, w, 90f), false);
        var leaderHint = chosenLeader == null ? "You need a healthy, free companion in a friendly town or castle to lead a field party."
            : chosenLeader.Name + " will leave your warband to lead this party. Click to cycle companions (" + (leaderIndex + 1) + " / " + companions.Count + ").";
        if (chosenLeader != null && player.RoleAssignments.Values.Contains(chosenLeader.Id))
            leaderHint += " Their current party role will be cleared.";
        if (Ui.IconButton(new Rect(r.x + 14f, r.y + 12f, 360f, 38f), UiIcon.Hero,
            chosenLeader == null ? "No companion" : CampaignUi.Trim(chosenLeader.Name, 28) + (companions.Count > 1 ? " ›" : ""),
            leaderHint, companions.Count > 0))
            Ui._militaryLeaderId = companions[(leaderIndex + 1) % companions.Count].Id;
        var unit = chosenGuard == null ? null : C.UnitDef(chosenGuard.UnitId);
        var unitName = unit?.Name ?? chosenGuard?.UnitId ?? "";
        var guardHint = chosenGuard == null
            ? "Bring " + 10 + " healthy soldiers of one type."
            : "Transfer " + 10 + " " + unitName + " from your warband; " + chosenGuard.Healthy
              + " healthy available. Click to cycle troop types (" + (guardIndex + 1) + " / " + soldiers.Count + ").";
        if (Ui.IconButton(new Rect(r.x + 388f, r.y + 12f, 380f, 38f), UiIcon.Shield,
            chosenGuard == null ? "Need " + 10 + " soldiers" : 10 + " " + CampaignUi.Trim(unitName, 25) + (soldiers.Count > 1 ? " ›" : ""),
            guardHint, soldiers.Count > 0))
            Ui._militaryGuardId = soldiers[(guardIndex + 1) % soldiers.Count].UnitId;
        // An empty reason means the launch is allowed. Otherwise the reason replaces the hint as
        // the tooltip.
        var reason = C.LaunchMilitaryPartyReason(_militaryLeaderId, _militaryGuardId);
        var dispatchHint = "Transfer the selected companion, " + 10 + " soldiers and "
                           + 2d.ToString("0.#") + " food to a new field party here. No fee. You pay its wages and food; it can be attacked.";
        if (Ui.IconButton(new Rect(r.x + 784f, r.y + 12f, 308f, 38f), UiIcon.Flag, "Dispatch", reason.Length == 0 ? dispatchHint : reason, reason.Length == 0))
        {
            Ui.CommandFeedback(C.LaunchMilitaryParty(_militaryLeaderId, _militaryGuardId));
            // Clear both selections after dispatching. The leader has left the warband and the
            // stack may now have fewer than 10, so the next frame chooses again.
            Ui._militaryLeaderId = Ui._militaryGuardId = "";
        }
        var activeCount = C.State.MilitaryParties.Count(record => record.OwnerClanId == C.State.PlayerClanId && record.IsActive);
        Ui.IconValue(new Rect(r.x + 16f, r.y + 59f, 220f, 24f), UiIcon.Party, activeCount + " / " + 2,
            "Field parties out / limit. Caravans are separate.");
        Ui.IconValue(new Rect(r.x + 248f, r.y + 59f, 176f, 24f), UiIcon.Food,
            2d.ToString("0.#"), "Food it takes from your warband.");
        Ui.IconValue(new Rect(r.x + 432f, r.y + 59f, 216f, 24f), UiIcon.Shield, 10.ToString(),
            "Healthy soldiers it takes from your warband.");
        Ui.IconValue(new Rect(r.x + 666f, r.y + 59f, 426f, 24f), reason.Length == 0 ? UiIcon.Check : UiIcon.Warning,
            reason.Length == 0 ? "Ready" : CampaignUi.Trim(reason.TrimEnd('.'), 45), reason.Length == 0 ? dispatchHint : reason,
            Ui.Muted);
        // Active parties first, then the newest, with Id as a tiebreak so the order stays stable
        // between frames. At most 30 cards are drawn.
        var records = C.State.MilitaryParties.Where(record => record.OwnerClanId == C.State.PlayerClanId)
            .OrderByDescending(record => record.IsActive).ThenByDescending(record => record.StartedMinute)
            .ThenBy(record => record.Id).Take(30).ToList();
        var viewport = new Rect(r.x, r.y + 100f, r.width, r.height - 100f);
        // Clear a transfer or budget selection whose party has ended or fallen outside the 30
        // shown, so no hidden card still counts as expanded.
        if (!records.Any(record => record.Id == _militaryTransferPartyId && record.IsActive))
            Ui._militaryTransferPartyId = "";
        if (!records.Any(record => record.Id == _militaryBudgetPartyId && record.IsActive))
            Ui._militaryBudgetPartyId = "";
        // Each card's height plus its 8px gap (256+8, 156+8). This must match the loop below, or
        // the scroll area will be the wrong size. For example, one expanded and one collapsed card
        // give 264 + 164 = 428.
        var contentHeight = records.Sum(record => MilitaryPartyCardExpanded(record) ? 264f : 164f);
        // Math.Max keeps the content at least as tall as the viewport.
        Ui._militaryPartyScroll = GUI.BeginScrollView(viewport, Ui._militaryPartyScroll, new Rect(0f, 0f, w, Math.Max(viewport.height, contentHeight)));
        if (records.Count == 0) Ui.EconomyEmpty(w, UiIcon.Party, "No field parties");
        float cardY = 0f;
        foreach (var record in records)
        {
            // These heights must agree with the sums above and with the r.height > 156 test in
            // DrawMilitaryPartyCard, which decides whether the expanded panel is drawn.
            var height = MilitaryPartyCardExpanded(record) ? 256 : 156;
            DrawMilitaryPartyCard(new Rect(0f, cardY, w, height), record);
            cardY += height + 8f;
        }
        GUI.EndScrollView();
    }

    internal void DrawMilitaryPartyCard(Rect r, MilitaryPartyState record)
    {
        var party = C.State.Parties.Get(record.PartyId);
        var hero = C.State.Heroes.Get(record.LeaderHeroId);
        var home = C.State.Settlements.Get(record.HomeSettlementId);
        // A card counts as active only if the record is active and its party still exists.
        var active = record.IsActive && party != null;
        Ui.Surface(r, false);
        Ui.Icon(new Rect(r.x + 14f, r.y + 10f, 30f, 30f), record.IsActive ? UiIcon.Party : record.Status == "Lost" ? UiIcon.Prisoners : UiIcon.Back, active ? Ui.Brass : Ui.Muted);
        Ui.LabelLink(new Rect(r.x + 58f, r.y + 10f, 510f, 28f), new GUIContent(CampaignUi.Trim(party?.Name ?? (hero?.Name ?? "Companion") + "'s party", 43),
            "Captain: " + (hero?.Name ?? "Unavailable") + "\nDispatched: " + CampaignUi.EconomyDate(record.StartedMinute)),
            _heading, hero?.Name ?? "", NameLinksPanel.HeroLink(hero?.Id));
        var clanArmyMember = C.ClanArmyContains(record.PartyId);
        // Status priority: the ended status, then battle, then clan-army membership, then the
        // party's own directive.
        var statusLabel = !record.IsActive ? record.Status
            : party != null && party.State == PartyState.Engaged ? "In battle"
            : clanArmyMember ? "Clan army"
            : record.Directive.ToString();
        if (clanArmyMember)
        {
            // Clan-army members follow the commander's order, not the party-level directive. Routing
            // the row to the army screen makes that visible instead of leaving a stale directive label.
            if (Ui.IconButton(new Rect(r.x + 588f, r.y + 8f, 300f, 34f), UiIcon.Flag, statusLabel,
                "Army membership and cohesion. Release it before giving it its own orders.", true, false))
                Ui.OpenClanArmy();
        }
        else
            Ui.IconValue(new Rect(r.x + 588f, r.y + 12f, 432f, 26f), !record.IsActive ? UiIcon.Back : record.Directive == MilitaryPartyDirective.Recall ? UiIcon.Gate : record.Directive == MilitaryPartyDirective.Follow ? UiIcon.Party : UiIcon.Move,
                statusLabel, "What it's doing, or how it ended.", active ? Ui.Paper : Ui.Muted);
        if (Ui.IconButton(new Rect(r.xMax - 52f, r.y + 8f, 36f, 34f), UiIcon.Center, "",
            "Centre the map on this field party.", active && Ui.CanFocusEconomyTarget(record.PartyId)))
            Ui.FocusEconomyTarget(record.PartyId);
        Ui.IconValueLink(new Rect(r.x + 16f, r.y + 45f, 496f, 24f), UiIcon.Home, CampaignUi.Trim(home?.Name ?? "No home", 41),
            "Home: " + (home?.Name ?? "Unavailable") + ". Patrol orders defend this area.", Ui.Muted, home?.Name ?? "",
            NameLinksPanel.SettlementLink(home?.Id));
        var at = C.State.Settlements.Get(party?.CurrentSettlementId ?? "");
        var heading = C.State.Settlements.Get(party?.Order?.Kind == OrderKind.GoToSettlement
            ? party.Order.TargetId : "");
        var rendezvous = active && record.Directive == MilitaryPartyDirective.Recall
            ? C.MilitaryRecallSettlement(party, record) : null;
        // Activity falls back from current settlement to destination, recall rendezvous, then
        // directive. Battle or fleeing overrides this, and an ended record overrides everything.
        var activity = at?.Name ?? heading?.Name ?? rendezvous?.Name
            ?? (record.Directive == MilitaryPartyDirective.Follow ? "With your warband" : "Patrolling");
        if (party != null && party.State == PartyState.Engaged) activity = "In battle";
        else if (party?.Order?.Kind == OrderKind.Flee) activity = "Evading danger";
        if (!record.IsActive)
            activity = hero?.State == HeroState.Captive ? "Captain captured" : hero?.State == HeroState.Dead ? "Captain fallen" : record.Status;
        Ui.IconValue(new Rect(r.x + 534f, r.y + 45f, r.width - 550f, 24f), UiIcon.Map, CampaignUi.Trim(activity, 44),
            "Current settlement, destination or task.\n" + party?.Order?.Reason
            + (rendezvous == null ? "" : "\nRecall rendezvous: " + rendezvous.Name), Ui.Muted);
        Ui.IconValue(new Rect(r.x + 16f, r.y + 78f, 156f, 24f), UiIcon.Shield,
            party == null ? "—" : party.Troops.TotalHealthy + " / " + party.Troops.TotalWounded,
            "Healthy / wounded soldiers. The captain is counted separately.");
        Ui.IconValue(new Rect(r.x + 186f, r.y + 78f, 140f, 24f), UiIcon.Health,
            hero == null ? "—" : hero.Health.ToString("P0"), "Captain: " + (hero?.Name ?? "Unavailable") + "\nHealth and status: " + (hero?.State.ToString() ?? "Unavailable"));
        var foodNeed = party == null ? 0d : C.DailyFoodNeed(party);
        Ui.IconValue(new Rect(r.x + 340f, r.y + 78f, 166f, 24f), UiIcon.Food,
            party == null || foodNeed <= 0d ? "—" : (party.Food / foodNeed).ToString("0.#") + "d",
            party == null ? "Food unavailable" : $"{party.Food:0.#} food carried; {foodNeed:0.#} eaten a day. You pay for any food it buys.");
        Ui.IconValue(new Rect(r.x + 520f, r.y + 78f, 158f, 24f), UiIcon.Gold,
            party == null ? "—" : Math.Ceiling(C.DailyWages(party)).ToString("0") + " / day", "Daily wages, out of your treasury.");
        // The tooltip lists only positive entries. A cargo with only zero entries gives an empty
        // list rather than "No cargo".
        var cargo = party?.Cargo == null || party.Cargo.Count == 0
            ? "No cargo"
            : string.Join("\n", party.Cargo.Where(item => item.Value > 0).Select(item =>
                (TradeGoods.All.FirstOrDefault(good => good.Id == item.Key)?.Name ?? item.Key) + ": " + item.Value));
        // Negative entries count as zero. The sum is a long, so large stacks cannot overflow.
        var cargoUnits = party?.Cargo == null ? 0
            : party.Cargo.Sum(item => (long)Math.Max(0, item.Value));
        Ui.IconValue(new Rect(r.x + 692f, r.y + 78f, 154f, 24f), UiIcon.Quartermaster,
            cargoUnits.ToString(), "Cargo units\n" + cargo);
        Ui.IconValue(new Rect(r.x + 860f, r.y + 78f, r.width - 876f, 24f), UiIcon.Prisoners,
            party == null ? "—" : ((long)party.Prisoners.TotalTroops + party.Prisoners.Heroes.Count).ToString(),
            "Prisoners. They come back with the party when you meet up and disband it.");

        // Ended parties show their summary but take no orders.
        if (!record.IsActive) return;
        // Six buttons share the row. The 14px margin and five 12px gaps on the left, plus 14px on
        // the right, take 88px, so the last button ends 14px from the edge.
        var width = (r.width - 88f) / 6f;
        MilitaryDirectiveButton(new Rect(r.x + 14f, r.y + 112f, width, 32f), record, MilitaryPartyDirective.Patrol,
            UiIcon.Shield, "Patrol", "patrol", "Patrol round home, go after enemies nearby, and resupply when needed.");
        MilitaryDirectiveButton(new Rect(r.x + 26f + width, r.y + 112f, width, 32f), record, MilitaryPartyDirective.Follow,
            UiIcon.Party, "Follow", "follow", "Follow you. It still has its own captain, men and supplies.");
        MilitaryDirectiveButton(new Rect(r.x + 38f + width * 2f, r.y + 112f, width, 32f), record, MilitaryPartyDirective.Recall,
            UiIcon.Back, "Recall", "recall", "Go home and wait (or at a friendly town or castle if home's closed). It may stop at a market for food on the way.");
        var supplyReason = C.MilitaryPartyActionReason(record.Id, "transfer");
        if (Ui.IconButton(new Rect(r.x + 50f + width * 3f, r.y + 112f, width, 32f), UiIcon.Quartermaster, "Supply",
            supplyReason.Length == 0 ? "Transfer healthy soldiers and carried food here. Click to expand." : supplyReason, supplyReason.Length == 0 || record.Id == _militaryTransferPartyId, record.Id == _militaryTransferPartyId))
        {
            // Toggles this party's transfer panel. Transfer and budget are mutually exclusive, and
            // the unit choice resets for each party.
            Ui._militaryTransferPartyId = record.Id == _militaryTransferPartyId ? "" : record.Id;
            Ui._militaryTransferUnitId = "";
            Ui._militaryBudgetPartyId = "";
        }
        if (Ui.IconButton(new Rect(r.x + 62f + width * 4f, r.y + 112f, width, 32f), UiIcon.Gold, "Budget",
            "Recruiting, daily spending and a treasury reserve. You can change these from afar when both parties are free.", true, record.Id == _militaryBudgetPartyId))
        {
            // Opening the budget closes any transfer panel and clears its unit choice.
            Ui._militaryBudgetPartyId = record.Id == _militaryBudgetPartyId ? "" : record.Id;
            Ui._militaryTransferPartyId = Ui._militaryTransferUnitId = "";
        }
        var disbandReason = C.MilitaryPartyActionReason(record.Id, "disband");
        if (Ui.IconButton(new Rect(r.x + 74f + width * 5f, r.y + 112f, width, 32f), UiIcon.Party, "Disband",
            disbandReason.Length == 0 ? "Meet up here and take back the captain, survivors, prisoners, food and cargo. You need room for all of it." : disbandReason,
            disbandReason.Length == 0))
            Ui.CommandFeedback(C.DisbandMilitaryParty(record.Id));
        // Draw the expansion only when the card was given the taller height.
        if (active && record.Id == _militaryTransferPartyId && r.height > 156f)
            DrawMilitaryTransfers(new Rect(r.x + 14f, r.y + 160f, r.width - 28f, 84f), record, party);
        else if (record.IsActive && record.Id == _militaryBudgetPartyId && r.height > 156f)
            Ui.DrawMilitaryBudget(new Rect(r.x + 14f, r.y + 160f, r.width - 28f, 84f), record);
    }

    internal bool MilitaryPartyCardExpanded(MilitaryPartyState record)
    {
        return record.Id == _militaryTransferPartyId || record.Id == _militaryBudgetPartyId;
    }

    /// <summary>
    /// Moves soldiers or carried food between the player's warband and one active field party.
    /// </summary>
    internal void DrawMilitaryTransfers(Rect r, MilitaryPartyState record, Party party)
    {
        var player = C.State.PlayerParty;
        // Troop types that are healthy in either party. Distinct lists each type once, so the
        // player can both give and take it.
        var units = player.Troops.Stacks.Concat(party.Troops.Stacks).Where(stack => stack.Healthy > 0)
            .Select(stack => stack.UnitId).Distinct()
            .OrderBy(id => C.UnitDef(id)?.Name ?? id).ThenBy(id => id).ToList();
        var index = units.IndexOf(_militaryTransferUnitId);
        if (index < 0) index = units.Count > 0 ? 0 : -1;
        Ui._militaryTransferUnitId = index < 0 ? "" : units[index];
        var unitId = _militaryTransferUnitId;
        var unit = C.UnitDef(unitId)?.Name ?? "No healthy soldiers";
        if (Ui.IconButton(new Rect(r.x, r.y, 330f, 36f), UiIcon.Shield, CampaignUi.Trim(unit, 25) + (units.Count > 1 ? " ›" : ""),
            "Pick a troop type. Only healthy soldiers move, and they take their share of experience.", units.Count > 0))
            Ui._militaryTransferUnitId = units[(index + 1) % units.Count];
        Ui.IconValue(new Rect(r.x + 346f, r.y + 5f, 142f, 26f), UiIcon.Hero, player.Troops.Healthy(unitId).ToString(), "Healthy ones of this type in your warband.");
        Ui.IconValue(new Rect(r.x + 504f, r.y + 5f, 142f, 26f), UiIcon.Party, party.Troops.Healthy(unitId).ToString(), "Healthy selected soldiers in " + party.Name + ".");
        if (Ui.IconButton(new Rect(r.x + 662f, r.y, 90f, 36f), UiIcon.Recruit, _militaryTroopAmount.ToString(), "Soldiers per transfer. Click to cycle 1 / 5 / 10.", true))
            Ui._militaryTroopAmount = _militaryTroopAmount == 1 ? 5 : _militaryTroopAmount == 5 ? 10 : 1;
        var give = C.MilitaryTroopTransferReason(record.Id, unitId, _militaryTroopAmount, true);
        var take = C.MilitaryTroopTransferReason(record.Id, unitId, _militaryTroopAmount, false);
        if (Ui.IconButton(new Rect(r.x + 768f, r.y, 142f, 36f), UiIcon.Plus, "Give", give.Length == 0 ? "Send selected soldiers from your warband to " + party.Name + "." : give, give.Length == 0))
            Ui.CommandFeedback(C.TransferMilitaryTroops(record.Id, unitId, _militaryTroopAmount, true));
        if (Ui.IconButton(new Rect(r.x + 926f, r.y, r.width - 926f, 36f), UiIcon.Minus, "Take", take.Length == 0 ? "Return selected soldiers to your warband." : take, take.Length == 0))
            Ui.CommandFeedback(C.TransferMilitaryTroops(record.Id, unitId, _militaryTroopAmount, false));
        var y = r.y + 48f;
        Ui.IconValue(new Rect(r.x, y + 5f, 330f, 26f), UiIcon.Food, "Food", "Hand over food you're carrying. Nothing is bought.");
        Ui.IconValue(new Rect(r.x + 346f, y + 5f, 142f, 26f), UiIcon.Hero, player.Food.ToString("0.#"), "Food carried by your warband.");
        Ui.IconValue(new Rect(r.x + 504f, y + 5f, 142f, 26f), UiIcon.Party, party.Food.ToString("0.#"), "Food carried by " + party.Name + ".");
        if (Ui.IconButton(new Rect(r.x + 662f, y, 90f, 36f), UiIcon.Food, _militaryFoodAmount.ToString(), "Food per transfer. Click to cycle 1 / 5.", true))
            Ui._militaryFoodAmount = _militaryFoodAmount == 1 ? 5 : 1;
        give = C.MilitaryFoodTransferReason(record.Id, _militaryFoodAmount, true);
        take = C.MilitaryFoodTransferReason(record.Id, _militaryFoodAmount, false);
        if (Ui.IconButton(new Rect(r.x + 768f, y, 142f, 36f), UiIcon.Plus, "Give", give.Length == 0 ? "Send carried food to " + party.Name + "." : give, give.Length == 0))
            Ui.CommandFeedback(C.TransferMilitaryFood(record.Id, _militaryFoodAmount, true));
        if (Ui.IconButton(new Rect(r.x + 926f, y, r.width - 926f, 36f), UiIcon.Minus, "Take", take.Length == 0 ? "Return carried food to your warband." : take, take.Length == 0))
            Ui.CommandFeedback(C.TransferMilitaryFood(record.Id, _militaryFoodAmount, false));
    }

    /// <summary>
    /// One directive button. It is highlighted when it matches the party's current directive and
    /// enabled only when the action check returns no reason.
    /// </summary>
    internal void MilitaryDirectiveButton(Rect r, MilitaryPartyState record, MilitaryPartyDirective directive, UiIcon icon, string label, string action, string tooltip)
    {
        var reason = C.MilitaryPartyActionReason(record.Id, action);
        if (Ui.IconButton(r, icon, label, reason.Length == 0 ? tooltip : reason, reason.Length == 0, record.Directive == directive))
            Ui.CommandFeedback(C.SetMilitaryPartyDirective(record.Id, directive));
    }
}
