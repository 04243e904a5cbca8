using System;
using System.Linq;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The player's kingdom and clan: allegiance, wars and councils.
    internal sealed class RealmPanel
    {
        private readonly CampaignUi Ui;
        internal RealmPanel(CampaignUi host) { Ui = host; }

        private Core.Campaign.Campaign C => Ui.C;

        // Every style, flag and action the realm panel uses lives on CampaignUi; these read the
        // shared object directly, and writes go through Ui.
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private CampaignUi.RealmAction _realmAction => Ui._realmAction;
        private bool _realmFoundingOpen => Ui._realmFoundingOpen;
        private string _realmKingdomName => Ui._realmKingdomName;
        private bool _realmLeaveConfirmation => Ui._realmLeaveConfirmation;
        private int _realmTab => Ui._realmTab;

        internal void ResetRealmView()
        {
            Ui._realmOpen = Ui._realmLeaveConfirmation = false;
            Ui._realmTab = 0;
            Ui._realmScroll = Ui._realmHoldingsScroll = Vector2.zero;
            Ui.ResetRealmDiplomacyView(); Ui.ResetCouncilView();
            Ui.ResetMilitaryPartyView(); Ui.ResetClanArmyView();
        }

        internal void OpenRealm()
        {
            if (C == null) return;
            Ui._kingdomArmyReview = null;
            Ui._realmOpen = true; Ui._realmLeaveConfirmation = false;
            // Clear any nested diplomacy or council review left over from the last visit.
            Ui.ResetRealmDiplomacyView();
            Ui.ResetCouncilView();
            // Only one panel is open at a time. Opening the realm closes every other one.
            Ui._partyOpen = Ui._charactersOpen = Ui._economyOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = false;
            // Feedback left from another panel must not show here.
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0;
        }

        internal void DrawRealm(float w, float h)
        {
            var clan = C.State.PlayerClan;
            // Without a player clan there is nothing to show, so the panel closes itself.
            if (clan == null) { ResetRealmView(); return; }
            // Name prompt input is handled before the panel's own controls, and the prompt is
            // drawn last so it sits on top. The Family and Ledger exits return early and skip
            // drawing it.
            Ui.HandleNamePromptInput(w, h);
            Ui.Dim(w, h);
            var r = Ui.Center(w, h, 1180, 740);
            Ui.Document(r, PaperKind.Charter, Ui.CachedHex(clan.Color));
            Ui.DocTitle(new Rect(r.x + 76, r.y + 18, 720, 40), CampaignUi.Trim(clan.Name, 52), UiIcon.Flag, clan.Name, 54f);
            // The link is capped at 666 so it ends where the title rect does: 76 + 720 - 130 =
            // 666. It is measured on the same 52-character trimmed name the title shows.
            Ui.NameLink(new Rect(r.x + 130, r.y + 18, Mathf.Min(666f, Ui._title.CalcSize(new GUIContent(CampaignUi.Trim(clan.Name, 52))).x), 40), clan.Name, NameLinksPanel.ClanLink(clan.Id));
            Ui.IconValue(new Rect(r.x + 24, r.y + 76, 194, 28), UiIcon.Gold, clan.Gold.ToString("N0"), "Your clan treasury.");
            Ui.IconValue(new Rect(r.x + 228, r.y + 76, 180, 28), UiIcon.Leadership, clan.Renown.ToString("0.#"), "Clan renown. Swearing vassalage requires 100.");
            Ui.IconValue(new Rect(r.x + 420, r.y + 76, 174, 28), UiIcon.Diplomacy, clan.Influence.ToString("0.#"), "Influence pays for council proposals, weighted ballots, calling and keeping kingdom warbands, and army rallies. Full council members earn 1 a day plus a share of battle wins, up to 1000. Leave the kingdom and you lose it.");
            Ui.IconValue(new Rect(r.x + 606, r.y + 76, 252, 28), UiIcon.Plus, C.DailyIncome(clan.Id).ToString("0") + " / day", "Expected taxes and mercenary pay, if the ruler can afford it. Leaves out business income, and can change before dawn.");
            Ui.IconValue(new Rect(r.x + 872, r.y + 76, 278, 28), UiIcon.Minus, C.DailyExpenses(clan.Id).ToString("0") + " / day", "Expected wages for parties, garrisons and governors, plus food at the usual price. Real spending varies.");
            // One row, five tabs.
            if (Ui.TabButton(new Rect(r.x + 24, r.y + 122, 194, 32), UiIcon.Crown, "Kingdoms", "Allegiance, kingdom service and holdings.", true, _realmTab == 0)) Ui.SelectRealmTab(0);
            if (Ui.TabButton(new Rect(r.x + 230, r.y + 122, 194, 32), UiIcon.Party, "Parties", "Send out companions and run your clan's field parties.", true, _realmTab == 1)) Ui.SelectRealmTab(1);
            if (Ui.TabButton(new Rect(r.x + 436, r.y + 122, 194, 32), UiIcon.Flag, "Army", "Gather companion parties and kingdom warbands, pay their support, share supplies and rally cohesion.", true, _realmTab == 2)) Ui.SelectRealmTab(2);
            if (Ui.TabButton(new Rect(r.x + 642, r.y + 122, 194, 32), UiIcon.Diplomacy, "Diplomacy", "Kingdom wars, peace agreements and truces.", true, _realmTab == 3)) Ui.SelectRealmTab(3);
            if (Ui.TabButton(new Rect(r.x + 848, r.y + 122, 194, 32), UiIcon.Chronicle, "Council", "Vote on fiefs, policies, expulsion, war and peace; build relations with other clans.", true, _realmTab == 4)) Ui.SelectRealmTab(4);

            // Tabs 1 to 4 get the full 428-high area. Tab 0 splits it into a 94-high service strip
            // and a 318-high body starting at y+278, and 278 + 318 = 596 = 168 + 428.
            if (_realmTab == 1) { Ui.DrawMilitaryParties(new Rect(r.x + 24, r.y + 168, 1132, 428)); }
            else if (_realmTab == 2) { Ui.DrawClanArmy(new Rect(r.x + 24, r.y + 168, 1132, 428)); }
            else if (_realmTab == 3) { Ui.DrawRealmDiplomacy(new Rect(r.x + 24, r.y + 168, 1132, 428)); }
            else if (_realmTab == 4) { Ui.DrawCouncil(new Rect(r.x + 24, r.y + 168, 1132, 428)); }
            else
            {
                DrawRealmService(new Rect(r.x + 24, r.y + 168, 1132, 94));
                Rect body = new Rect(r.x + 24, r.y + 278, 1132, 318);
                // A pending action outranks the founding form, which outranks the leave screen,
                // which outranks the kingdom list. Choosing to secede on the leave screen
                // therefore replaces it with the action confirmation on the next frame.
                if (_realmAction != CampaignUi.RealmAction.None) Ui.DrawRealmActionConfirmation(body);
                else if (_realmFoundingOpen) Ui.DrawRealmFounding(body);
                else if (_realmLeaveConfirmation) DrawRealmDeparture(body);
                else DrawRealmKingdoms(body);
            }
            // The shared panel-feedback strip sits between the tab content and the footer.
            Ui.PanelFeedback(new Rect(r.x + 24, r.y + 610, 1132, 26));
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 190, 44), UiIcon.Back, "Campaign", "Return to the campaign map. [K / Escape]")) ResetRealmView();
            if (Ui.IconButton(new Rect(r.x + 228, r.yMax - 64, 190, 44), UiIcon.Family, "Family", "Your spouse, children, heir, upbringing and courtships. [F]"))
            {
                ResetRealmView();
                Ui.OpenFamily(CampaignUi.FamilyOrigin.Realm);
                // The view was just reset and another panel opened, so nothing more of this one is
                // drawn this frame.
                return;
            }
            if (Ui.IconButton(new Rect(r.x + 928, r.yMax - 64, 228, 44), UiIcon.Gold, "Ledger", "Inspect treasury transactions.")) { ResetRealmView(); Ui.OpenEconomy(3); return; }
            Ui.DrawNamePrompt(w, h);
        }

        internal void DrawRealmService(Rect r)
        {
            Ui.Surface(r, false);
            ClanServiceState service = C.State.ClanService;
            Kingdom kingdom = C.State.Kingdoms.Get(service.KingdomId);
            // A free clan can never be on the leave screen. Dropping the flag here keeps a stale
            // confirmation from showing after the clan has left service.
            bool serving = service.Kind != ClanServiceKind.None; if (!serving) Ui._realmLeaveConfirmation = false;
            Ui.Icon(new Rect(r.x + 16, r.y + 18, 32, 32), serving ? UiIcon.Heraldry : UiIcon.Shield, serving ? CampaignUi.Hex(kingdom?.Color ?? "#c9a361") : Ui.Brass);
            string serviceName = serving ? ((kingdom != null ? kingdom.Name : null) ?? "Kingdom service") : "Independent";
            // A mercenary's name is narrowed to 252 wide and 22 characters so it ends before the
            // days-left value at x+330.
            Ui.LabelLink(new Rect(r.x + 62, r.y + 12, service.Kind == ClanServiceKind.Mercenary ? 252f : 502f, 28), new GUIContent(CampaignUi.Trim(serviceName, service.Kind == ClanServiceKind.Mercenary ? 22 : 42), serviceName), _heading, serviceName, serving && kingdom != null ? NameLinksPanel.KingdomLink(kingdom.Id) : "");
            string status = service.Kind == ClanServiceKind.Ruler ? "Ruler" : service.Kind == ClanServiceKind.Mercenary ? "Mercenary" : service.Kind == ClanServiceKind.Vassal ? "Vassal" : "Free clan";
            Ui.IconValue(new Rect(r.x + 62, r.y + 54, 242, 26), UiIcon.Flag, status, "Who you're sworn to. You share their wars and allies.", Ui.Muted);
            if (service.Kind == ClanServiceKind.Mercenary)
            {
                // Clamped so a contract past its end day reads 0 days, not a negative count.
                long daysLeft = Math.Max(0L, service.EndsDay - C.State.Clock.Day);
                Ui.IconValue(new Rect(r.x + 330, r.y + 19, 250, 26), UiIcon.Clock, daysLeft + " days", "Ends after the last daily payment. It doesn't renew itself.");
                Ui.IconValue(new Rect(r.x + 610, r.y + 19, 256, 26), UiIcon.Gold, "50 / day", "Paid by the ruler when they can afford it. Missed pay is just lost.");
                Ui.IconValue(new Rect(r.x + 610, r.y + 54, 256, 26), UiIcon.Chronicle, service.LastPayment.ToString("N0"), "Most recent retainer payment.", Ui.Muted);
            }
            else if (serving)
            {
                var holdings = C.ServiceHoldings().ToList();
                Ui.IconValue(new Rect(r.x + 610, r.y + 20, 256, 26), UiIcon.Castle, holdings.Count.ToString(), service.Kind == ClanServiceKind.Ruler ? "Your clan\'s holdings. Manage wars and peace in Diplomacy." : "Your holdings. Leaving, you can hand them back peacefully or keep them and break away.");
            }
            else
            {
                Ui.IconValue(new Rect(r.x + 610, r.y + 34, 282, 28), UiIcon.Castle, C.ServiceHoldings().Count().ToString(), "Your holdings. Go to a kingdom\'s court to serve, or found a kingdom from a town or castle of your own.", Ui.Muted);
                // A blank name is checked as "New Kingdom", so the tooltip still reports other
                // blockers before a name is typed.
                string founding = C.FoundKingdomReason(string.IsNullOrWhiteSpace(_realmKingdomName) ? "New Kingdom" : _realmKingdomName);
                // This only opens the founding form. Whether it is enabled depends solely on no
                // action being pending, so a blocking reason shows as the tooltip.
                if (Ui.IconButton(new Rect(r.x + 916, r.y + 24, 198, 42), UiIcon.Crown, "Found kingdom", founding.Length > 0 ? founding : "Name your kingdom and review the founding charter.", _realmAction == CampaignUi.RealmAction.None)) { Ui._realmFoundingOpen = true; Ui._realmLeaveConfirmation = false; }
            }
            // A ruler has no service to leave. The same button slot becomes a shortcut to the
            // Diplomacy tab.
            if (!serving) return;
            if (service.Kind == ClanServiceKind.Ruler)
            {
                if (Ui.IconButton(new Rect(r.x + 916, r.y + 24, 198, 42), UiIcon.Diplomacy, "Diplomacy", "Manage your kingdom\'s wars and peace agreements.")) Ui.SelectRealmTab(3);
                return;
            }
            bool hasHoldings = C.ServiceHoldings().Any();
            // An empty reason means the action is allowed. Any other text blocks the button and
            // doubles as its tooltip.
            string leaveReason = C.LeaveServiceReason(hasHoldings), leaveTip = hasHoldings ? "Leave peacefully, or break away with your holdings." : "Leave service. You lose your influence.";
            if (Ui.IconButton(new Rect(r.x + 916, r.y + 24, 198, 42), UiIcon.Back, "Leave service", leaveReason.Length > 0 ? leaveReason : leaveTip, leaveReason.Length == 0 && _realmAction == CampaignUi.RealmAction.None ))
            {
                // With holdings, the player must choose between returning them and breaking away,
                // so only the confirmation opens. Its holdings list starts at the top. Without
                // holdings, leaving happens at once with nothing returned.
                if (hasHoldings) { Ui._realmLeaveConfirmation = true; Ui._realmHoldingsScroll = Vector2.zero; }
                else Ui.CommandFeedback(C.LeaveService(false));
            }
        }

        internal void DrawRealmKingdoms(Rect r)
        {
            // Ordering by name, then id, keeps the card order stable between frames when names
            // repeat.
            var kingdoms = C.State.Kingdoms.Where(k => !k.IsEliminated).OrderBy(k => k.Name).ThenBy(k => k.Id).ToList();
            // Two columns with a 14 gap after a 24 scrollbar margin. For a 1132-wide body, each
            // card is (1132 - 38) / 2 = 547.
            float cardWidth = (r.width - 24 - 14) / 2;
            // Content height is the number of two-card rows times 174, and never less than the
            // view. For example, 5 kingdoms give 3 rows, so 522. The 24 taken from the width
            // leaves room for the scrollbar.
            Ui._realmScroll = GUI.BeginScrollView(r, Ui._realmScroll, new Rect(0, 0, r.width - 24, Math.Max(r.height, ((kingdoms.Count + 1) / 2) * 174f)));
            if (kingdoms.Count == 0) Ui.EconomyEmpty(r.width - 24, UiIcon.Crown, "No active kingdoms");
            for (int index=0;index<kingdoms.Count;index++)
            {
                var kingdom = kingdoms[index]; var ruler = C.ServiceRuler(kingdom.Id); var leader = C.State.Heroes.Get(ruler?.LeaderHeroId ?? "");
                // Only kingdoms that are not eliminated are counted as enemies.
                var enemies = kingdoms.Where(other => C.State.AtWar(kingdom.Id, other.Id)).ToList();
                bool joined = C.State.PlayerClan.KingdomId == kingdom.Id, hostile = C.State.AreHostile(C.State.PlayerClan, ruler);
                // Integer division lays cards out two per row. Index 3 lands in column 1, row 1.
                float cardX = index % 2 * (cardWidth + 14), cardY = index / 2 * 174;
                Ui.Surface(new Rect(cardX, cardY, cardWidth, 162), false); if (joined) Ui.Outline(new Rect(cardX, cardY, cardWidth, 162), Ui.Brass);
                Ui.Icon(new Rect(cardX + 14, cardY + 14, 30, 30), UiIcon.Crown, CampaignUi.Hex(kingdom.Color));
                Ui.LabelLink(new Rect(cardX + 56, cardY + 10, cardWidth - 108, 30), new GUIContent(CampaignUi.Trim(kingdom.Name, 33), kingdom.Name), _heading, kingdom.Name, NameLinksPanel.KingdomLink(kingdom.Id));
                Ui.Icon(new Rect(cardX + cardWidth - 38, cardY + 15, 24, 24), joined ? UiIcon.VassalLatin : hostile ? UiIcon.Warning : UiIcon.Peace, hostile ? Ui.Muted : Ui.Brass, joined ? "Your kingdom" : hostile ? "At war with your clan" : "At peace with your clan");
                // With no leader hero, the link falls back to the ruling clan.
                Ui.IconValueLink(new Rect(cardX + 16, cardY + 49, cardWidth - 32, 25), UiIcon.Leader, CampaignUi.Trim(leader?.Name ?? ruler?.Name ?? "No ruler", 41), "Ruler: " + (leader?.Name ?? "Unavailable") + "\nRuling clan: " + (ruler?.Name ?? "Unavailable"), Ui.Muted, leader?.Name ?? ruler?.Name ?? "", leader != null ? NameLinksPanel.HeroLink(leader.Id) : NameLinksPanel.ClanLink(ruler?.Id));
                Ui.IconValue(new Rect(cardX + 16, cardY + 81, cardWidth - 32, 25), enemies.Count > 0 ? UiIcon.Warning : UiIcon.Peace, enemies.Count == 0 ? "At peace" : enemies.Count + (enemies.Count == 1 ? " war" : " wars"), enemies.Count == 0 ? "No active wars with other kingdoms." : "At war with:\n" + string.Join("\n", enemies.Select(enemy => enemy.Name)), Ui.Muted);
                string mercenaryBlocked = C.ServiceJoinReason(kingdom.Id, false), vassalageBlocked = C.ServiceJoinReason(kingdom.Id, true);
                // Margins of 14 on both sides and between the buttons: 14 + w + 14 + w + 14 =
                // cardWidth.
                float buttonWidth = (cardWidth - 42) / 2;
                if (Ui.IconButton(new Rect(cardX + 14, cardY + 117, buttonWidth, 32), UiIcon.Sword, "Mercenary", mercenaryBlocked.Length > 0 ? mercenaryBlocked : "Sign on for 7 days at 50 denars per day, funded by the ruler. Join this kingdom's wars.", mercenaryBlocked.Length == 0 )) Ui.CommandFeedback(C.JoinKingdomService(kingdom.Id, false));
                if (Ui.IconButton(new Rect(cardX + 28 + buttonWidth, cardY + 117, buttonWidth, 32), UiIcon.Flag, "Swear vassalage", vassalageBlocked.Length > 0 ? vassalageBlocked : "Swear allegiance and join this kingdom's wars. Renown required: 100.", vassalageBlocked.Length == 0 )) Ui.CommandFeedback(C.JoinKingdomService(kingdom.Id, true));
            }
            GUI.EndScrollView();
        }

        internal void DrawRealmDeparture(Rect r)
        {
            // Type, name and id give a fixed order, so the list doesn't reshuffle while scrolling.
            var holdings = C.ServiceHoldings().OrderBy(s => s.Type).ThenBy(s => s.Name).ThenBy(s => s.Id).ToList();
            Clan oldRuler = C.ServiceRuler(C.State.ClanService.KingdomId);
            Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), UiIcon.Warning, Ui.Brass);
            GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 28), "Leave kingdom", _heading);
            GUI.Label(new Rect(r.x + 4, r.y + 39, r.width - 16, 42), "Return holdings to " + (oldRuler?.Name ?? "the ruler") + ", or keep them and declare independence. Either way you lose your influence.", _label);
            // The list leaves 86 at the top for the heading and text, and 58 at the bottom for the
            // 42-high buttons. Each row is 54, a 48-high surface plus a 6 gap.
            Rect listing = new Rect(r.x, r.y + 86, r.width, r.height - 144), rows = new Rect(0, 0, r.width - 24, Math.Max(listing.height, holdings.Count * 54f));
            Ui._realmHoldingsScroll = GUI.BeginScrollView(listing, Ui._realmHoldingsScroll, rows);
            for (int index=0;index<holdings.Count;index++)
            {
                var holding = holdings[index]; float rowY = index * 54f;
                Ui.Surface(new Rect(0, rowY, rows.width, 48), false);
                string effects = holding.Name;
                if (!string.IsNullOrEmpty(holding.Management?.ProjectId)) effects += "\nIf returned: " + C.ProjectName(holding.Management.ProjectId) + " is cancelled, no refund. Breaking away keeps it.";
                if (C.SettlementGovernor(holding) != null) effects += "\nHand it back and your governor leaves for a friendly refuge. Break away and they stay.";
                Ui.IconValueLink(new Rect(14, rowY + 11, rows.width - 380, 26), CampaignUi.SelectionSettlementIcon(holding.Type), CampaignUi.Trim(holding.Name, 47), effects, default, holding.Name, NameLinksPanel.SettlementLink(holding.Id));
                Ui.IconValue(new Rect(rows.width - 342, rowY + 11, 150, 26), UiIcon.Shield, (holding.Garrison.TotalTroops + holding.Garrison.Heroes.Count).ToString(), "Garrison troops and heroes stay with this holding.");
                Ui.IconValue(new Rect(rows.width - 168, rowY + 11, 150, 26), UiIcon.Prisoners, (holding.Prisoners.TotalTroops + holding.Prisoners.Heroes.Count).ToString(), "Dungeon prisoners stay with this holding.");
            }
            GUI.EndScrollView();
            if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Stay in service", "Keep your allegiance and holdings.")) Ui._realmLeaveConfirmation = false;
            string returnReason = C.LeaveServiceReason(true);
            // The confirmation closes whatever the command returns. Its feedback reports the
            // result.
            if (Ui.IconButton(new Rect(r.x + 240, r.yMax - 42, 422, 42), UiIcon.Flag, "Return " + holdings.Count + " holdings & leave", returnReason.Length > 0 ? returnReason : "Leave. Every listed settlement goes back to the ruler with its garrison, dungeon and finished buildings. Unfinished projects are lost, governors leave, and so does all your influence.", returnReason.Length == 0 )) { Ui.CommandFeedback(C.LeaveService(true)); Ui._realmLeaveConfirmation = false; }
            string secedeReason = C.SecedeKingdomReason();
            // This only starts the confirmation for seceding, tied to the current kingdom. Nothing
            // changes until that confirmation is accepted, and the leave screen stays flagged
            // behind it.
            if (Ui.IconButton(new Rect(r.x + 678, r.yMax - 42, r.width - 678, 42), UiIcon.Sword, "Keep fiefs & secede", secedeReason.Length > 0 ? secedeReason : "Look at breaking away: keep everything, lose your influence, and go to war with your old kingdom.", secedeReason.Length == 0 )) Ui.BeginRealmAction(CampaignUi.RealmAction.Secede, C.State.ClanService.KingdomId);
        }
    }
}
