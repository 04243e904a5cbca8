using System;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class ClanArmyPanel {
    private readonly CampaignUi Ui;

    internal ClanArmyPanel(CampaignUi host) {
        Ui = host;
    }

    Campaign C => Ui.C;
    int _clanArmyTab => Ui._clanArmyTab;
    GUIStyle _heading => Ui._heading;
    KingdomArmyCallQuote _kingdomArmyReview => Ui._kingdomArmyReview;
    bool _realmArmiesView => Ui._realmArmiesView;

    /// <summary>
    /// Returns to the Companions tab with both lists scrolled to the top, and drops any pending
    /// kingdom call confirmation.
    /// </summary>
    internal void ResetClanArmyView() {
        Ui._clanArmyScroll = Ui._kingdomArmyScroll = Vector2.zero;
        Ui._clanArmyTab    = 0;
        Ui._kingdomArmyReview = null;
    }

    internal void OpenClanArmy() {
        Ui.OpenRealm();
        Ui._realmTab = 2;
    }

    // The player's own clan army: the companion parties gathered under Tabs, and the kingdom warbands called to them.
    internal void DrawClanArmy(Rect r) {
        // A pending kingdom call confirmation takes over the whole panel until it is cleared.
        if (_kingdomArmyReview != null) {
            Ui.DrawKingdomArmyCallConfirmation(r);
            return;
        }
        // The switch takes its space from the top. The rest of the panel draws into the returned
        // rectangle.
        r = Ui.DrawArmyViewSwitch(r);
        if (_realmArmiesView) {
            Ui.DrawRealmArmies(r);
            return;
        }
        var ca   = C.State.ClanArmy;
        var on   = ca.Active;
        // comp is every party in the army; here is only the gathered ones. The food readout uses
        // here, because only gathered parties share food.
        var comp = C.ClanArmyParties().ToList();
        var here = C.AssembledArmyParties().ToList();
        // 24 px are kept free for the vertical scrollbar.
        var w    = r.width - 24;

        // ---- the army's own numbers ---------------------------------------
        Ui.Surface(new Rect(r.x, r.y, w, 104));
        var cohesionTip =
            "Army cohesion. At dawn: +15 if every party rests together in a friendly town or castle, " +
            "fed and paid; otherwise -10, and -5 more for each straggler and each party short of food " +
            "or pay. At zero the army breaks up. With no army out, resting in a friendly town or castle " +
            "restores 15 a dawn. Re-forming needs 20 and doesn't reset it.";
        Ui.IconValue(new Rect(r.x + 16, r.y + 12, 220, 28), UiIcon.Leadership, ca.Cohesion.ToString("0") + "%",
                     cohesionTip, ca.Cohesion >= 20 ? Ui.Brass : Ui.Muted);
        var bar = new Rect(r.x + 16, r.y + 48, 220, 5);
        // Cohesion runs 0–100 and the bar takes 0–1, so 45 fills 0.45 of it.
        Ui.ProgressBar(bar, (float)(ca.Cohesion / 100.0), ca.Cohesion >= 20 ? Ui.Brass : Ui.Muted);
        Ui.Hint(bar, cohesionTip);
        Ui.IconValue(new Rect(r.x + 250, r.y + 12, 138, 28), UiIcon.Party,
                     on ? here.Count + " / " + comp.Count : "—",
                     "Parties gathered / in the army, yours included. Only parties together can share food.");
        var men = comp.Sum(p => p.Troops.TotalHealthy);
        var men_wounded = comp.Sum(p => p.Troops.TotalWounded);
        Ui.IconValue(new Rect(r.x + 400, r.y + 12, 176, 28), UiIcon.Shield,
                     on ? men + " / " + men_wounded : "—",
                     "Healthy / wounded soldiers in the whole army, stragglers included. " +
                     "Heroes are counted separately.");
        var food    = here.Sum(p => p.Food);
        var need    = here.Sum(p => C.DailyFoodNeed(p));
        var foodTip = "Gathered provisions: " + food.ToString("0.#") + " food; " + need.ToString("0.#") +
                      " needed a day. At dawn, parties close by share food, hungriest first; givers keep a " +
                      "day's ration. Parties further off live on their own.";
        Ui.IconValue(new Rect(r.x + 586, r.y + 12, 188, 28), UiIcon.Food,
                     on && need > 0 ? (food / need).ToString("0.#") + "d here" : "—", foodTip);
        // An empty reason means the action is allowed. Otherwise the reason becomes the tooltip
        // and the button is disabled. The disband and per-party buttons follow the same rule.
        var rallyReason = C.RallyArmyReason();
        if (Ui.IconButton(new Rect(r.x + w - 316, r.y + 12, 140, 38), UiIcon.Morale, "Rally",
                          rallyReason.Length > 0 ? rallyReason
                              : "Spend 10 influence to restore up to " +
                                "20 cohesion. Once a day, even if you disband and re-form.",
                          rallyReason.Length == 0))
            Ui.CommandFeedback(C.RallyArmy());
        // The party id is empty because disbanding acts on the whole army.
        var dreason = C.ClanArmyActionReason("", "disband");
        if (Ui.IconButton(new Rect(r.x + w - 164, r.y + 12, 148, 38), UiIcon.Stop, "Disband",
                          dreason.Length > 0 ? dreason
                              : "Break up the army. Companion parties go back to their old orders, " +
                                "kingdom warbands to their own business. Everyone keeps their men and supplies.",
                          dreason.Length == 0))
            Ui.CommandFeedback(C.DisbandClanArmy());

        Ui.IconValue(new Rect(r.x + 16, r.y + 69, 220, 24),
                     on ? UiIcon.Army : UiIcon.Party, on ? "Army" : "No army",
                     on ? "You lead this army. Each captain still commands their own party."
                        : "Free with a companion party. In a war you can spend influence to call a kingdom warband.",
                     Ui.Muted);
        Ui.IconValue(new Rect(r.x + 250, r.y + 69, 218, 24), UiIcon.Quartermaster,
                     on ? comp.Sum(p => p.Food).ToString("0.#") + " total food" : "—",
                     "Food carried by every party in the army, near or far. It isn't pooled.", Ui.Muted);
        Ui.IconValue(new Rect(r.x + 486, r.y + 69, 200, 24), UiIcon.Speed,
                     on ? C.ComputeSpeed(C.State.PlayerParty).Speed.ToString("0.0") + " km/h" : "—",
                     on ? "Your warband's speed, held back by the fit parties marching with it. " +
                          "Parties that are gathering, resupplying, fleeing or tending a wounded captain " +
                          "move on their own."
                        : "Gather companion parties or call kingdom warbands below.", Ui.Muted);
        var guests = ca.Members.Count(m => m.KingdomCall);
        // Shows the sum of the daily influence each kingdom-called member costs.
        Ui.IconValue(new Rect(r.x + 704, r.y + 69, w - 720, 24), UiIcon.Diplomacy,
                     ca.Members.Where(m => m.KingdomCall)
                          .Sum(m => C.KingdomArmyGuestInfluence(C.State.Parties.Get(m.PartyId))) +
                     " / day",
                     "Each called warband costs 2 influence at dawn, or 1 per " +
                     "25 fit men if it's bigger. " +
                     "Lords stay as long as you pay and cohesion holds. If you can't pay for all of them, " +
                     "they all leave and you pay nothing. Companions are free.", Ui.Muted);

        // ---- the roster ---------------------------------------------------
        if (Ui.TabButton(new Rect(r.x, r.y + 116, 180, 32), UiIcon.Party, "Companions",
                         "Gather your companion parties. Free.", true, _clanArmyTab == 0)) {
            Ui._clanArmyTab = 0;
            Ui._clanArmyScroll = Vector2.zero;
        }
        if (Ui.TabButton(new Rect(r.x + 192, r.y + 116, 180, 32), UiIcon.Crown, "Kingdom",
                         "Call allied lords during a war. They keep their own men and money.", true,
                         _clanArmyTab == 1)) {
            Ui._clanArmyTab = 1;
            Ui._kingdomArmyScroll = Vector2.zero;
        }
        Ui.IconValue(new Rect(r.x + 392, r.y + 118, w - 408, 28), UiIcon.Flag,
                     guests + " / 3",
                     "Kingdom warbands called / slots. Companion parties have their own slots.",
                     Ui.Muted);

        var list = new Rect(r.x, r.y + 160, r.width, r.height - 160);
        if (_clanArmyTab == 1) {
            Ui.DrawKingdomArmy(list);
            return;
        }

        // Army members come first, since true sorts before false when descending. The rest go by
        // start time, with Id breaking ties so rows keep their order from frame to frame.
        var recs = C.State.MilitaryParties
            .Where(m => m.IsActive && m.OwnerClanId == C.State.PlayerClanId)
            .OrderByDescending(m => C.ClanArmyContains(m.PartyId))
            .ThenBy(m => m.StartedMinute).ThenBy(m => m.Id).ToList();
        // Each row takes 144 px (a 134 px card and a 10 px gap). The content is at least the
        // view's height, or 300 px when empty so the note and the button at y 246 fit. Five
        // parties need 720 px.
        Ui._clanArmyScroll = GUI.BeginScrollView(list, Ui._clanArmyScroll,
                                                 new Rect(0, 0, w, Math.Max(recs.Count == 0 ? 300 : list.height,
                                                                            recs.Count * 144)));
        if (recs.Count == 0) {
            Ui.EconomyEmpty(w, UiIcon.Party, "No companion parties");
            if (Ui.IconButton(new Rect(w / 2 - 120, 246, 240, 38), UiIcon.Recruit, "Dispatch a party",
                              "Pick a companion and soldiers under Parties."))
                Ui.OpenMilitaryParties();
        }

        for (var i = 0; i < recs.Count; i++) DrawClanArmyParty(new Rect(0, i * 144, w, 134), recs[i]);
        GUI.EndScrollView();
    }

    /// <summary>
    /// The party or hero can be missing. Each field then falls back to a dash or "Unavailable"
    /// instead of failing.
    /// </summary>
    internal void DrawClanArmyParty(Rect r, MilitaryPartyState rec) {
        var p  = C.State.Parties.Get(rec.PartyId);
        var h  = C.State.Heroes.Get(rec.LeaderHeroId);
        var on = C.ClanArmyContains(rec.PartyId);
        var here = p != null && C.ArmyPartyGathered(p);
        var fighting = p != null &&
                       (p.State == PartyState.Engaged || !string.IsNullOrEmpty(p.EncounterId));
        Ui.Surface(r);
        if (on) Ui.Outline(r, Ui.Brass);

        Ui.Icon(new Rect(r.x + 14, r.y + 10, 30, 30),
                on ? UiIcon.Army : UiIcon.Companion, on ? Ui.Brass : Ui.Muted);
        Ui.LabelLink(new Rect(r.x + 58, r.y + 10, 562, 28),
                     new GUIContent(CampaignUi.Trim(p?.Name ?? (h?.Name ?? "Companion") + "'s party", 43),
                                    "Captain: " + (h?.Name ?? "Unavailable") +
                                    ". The captain and soldiers remain in their own party."),
                     _heading, h?.Name ?? "", NameLinksPanel.HeroLink(h?.Id));
        string status;
        string statusTooltip;
        // Battle is checked first, so a fighting party shows "In battle" even when it belongs to
        // the army.
        if (fighting) {
            status = "In battle";
            statusTooltip = "This party is reserved for a battle.";
        } else if (on && C.IsMergedIntoArmy(p)) {
            status = "In your army";
            statusTooltip = here
                                ? "Close enough to march together and share food at dawn."
                                : "On its way to you. Its men and supplies aren't with you yet.";
        } else if (on && here) {
            status = "With you";
            statusTooltip = "Close enough to march together and share food at dawn.";
        } else if (on) {
            // The distance out-parameter isn't needed here, only the label.
            status = "Gathering · " + Ui.ArmyDistanceLabel(p, out _);
            statusTooltip = "On its way to you. Its men and supplies aren't with you yet.";
        } else {
            status = rec.Directive.ToString();
            statusTooltip = "What it's doing now. Add it and it follows you; release it and it goes back to this.";
        }
        Ui.IconValue(new Rect(r.x + 644, r.y + 12, r.width - 716, 26),
                     fighting ? UiIcon.Battle : on ? (here ? UiIcon.Camp : UiIcon.Travel) : UiIcon.EncounterArmy,
                     status, statusTooltip, on ? Ui.Brass : Ui.Muted);
        if (Ui.IconButton(new Rect(r.xMax - 52, r.y + 8, 36, 34), UiIcon.Center, "",
                          "Centre the map on this party.", Ui.CanFocusEconomyTarget(rec.PartyId)))
            Ui.FocusEconomyTarget(rec.PartyId);

        Ui.IconValue(new Rect(r.x + 16, r.y + 49, 248, 24), UiIcon.Shield,
                     p == null ? "—" : p.Troops.TotalHealthy + " / " + p.Troops.TotalWounded,
                     "Healthy / wounded soldiers; the captain is counted separately.");
        Ui.IconValue(new Rect(r.x + 278, r.y + 49, 222, 24), UiIcon.Hero,
                     h == null ? "—" : h.Health.ToString("P0"),
                     "Captain: " + (h?.Name ?? "Unavailable") + "\n" + (h?.State.ToString() ?? "Unavailable"));
        var need = p == null ? 0 : C.DailyFoodNeed(p);
        Ui.IconValue(new Rect(r.x + 514, r.y + 49, 248, 24), UiIcon.Food,
                     p == null || need <= 0 ? "—" : (p.Food / need).ToString("0.#") + "d",
                     p == null ? "Food unavailable"
                               : p.Food.ToString("0.#") + " food carried; " + need.ToString("0.#") +
                                 " eaten a day. Shared at dawn, only with parties close by.");
        Ui.IconValue(new Rect(r.x + 776, r.y + 49, r.width - 792, 24), UiIcon.Gold,
                     p == null ? "—" : Math.Ceiling(C.DailyWages(p)).ToString("0") + " / day",
                     "You still pay the captain and soldiers from the clan treasury.");

        // The settlement the party is in wins. The order's target is used only when it isn't in
        // one and its order is GoToSettlement.
        var dest = C.State.Settlements.Get(p?.CurrentSettlementId ?? "") ??
                   C.State.Settlements.Get(p?.Order?.Kind == OrderKind.GoToSettlement
                                               ? p.Order.TargetId
                                               : "");
        var km = "";
        var path = p == null ? "" : Ui.ArmyDistanceLabel(p, out km);
        // Without a settlement: an army member reads "With your warband" or "On the march"
        // depending on whether it has gathered; a non-member shows its directive.
        var line = dest?.Name ?? (on ? here ? "With your warband" : "On the march" : rec.Directive.ToString());
        Ui.IconValue(new Rect(r.x + 16, r.y + 98, 598, 24), UiIcon.Map,
                     CampaignUi.Trim(line + (p != null ? " · " + path : ""), 60),
                     "Current settlement, destination or task.\n" + p?.Order?.Reason + (p != null ? "\n" + km : ""),
                     Ui.Muted);
        if (Ui.IconButton(new Rect(r.x + 644, r.y + 88, 200, 34), UiIcon.Party, "Manage party",
                          "Look at this party, supply it here, or give it its own orders once released."))
            Ui.OpenMilitaryParties();
        // These three cases must match the three commands below: release a member, add to an
        // active army, or form a new army with this party.
        var action = on ? "release" : C.State.ClanArmy.Active ? "add" : "form";
        var reason = C.ClanArmyActionReason(rec.Id, action);
        var tip    = on
                         ? "Let this party go. It goes back to its old orders, with its men and supplies."
                         : "Call this companion party in. It marches to you, keeps its own men, and only shares "
                           + "supplies once it's close. Free.";
        if (Ui.IconButton(new Rect(r.x + 860, r.y + 88, r.width - 876, 34), on ? UiIcon.Stop : UiIcon.Army,
                          on ? "Release" : C.State.ClanArmy.Active ? "Add to army" : "Form army",
                          reason.Length == 0 ? tip : reason, reason.Length == 0, reason.Length == 0 && !on)) {
            if (on) Ui.CommandFeedback(C.ReleaseClanArmyParty(rec.Id));
            else if (C.State.ClanArmy.Active) Ui.CommandFeedback(C.AddClanArmyParty(rec.Id));
            else Ui.CommandFeedback(C.FormClanArmy(rec.Id));
        }
    }
}
