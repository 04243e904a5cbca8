/*
 * Draws the prisoners panel, which can show either the warband's own captives or those held in the
 * local dungeon, and turns its buttons into campaign commands. OpenPrisoners picks the starting
 * roster. On each draw, DrawPrisonerSummary and DrawPrisonerRoster first check that the dungeon
 * still exists and fall back to the warband roster if it does not. The roster then draws one
 * DrawPrisonerRow per troop stack and one DrawNamedPrisonerRow per named captive. Which roster is
 * showing, the two scroll positions and the ransom quantity live in the host CampaignUi, so they
 * are shared with it and outlast this object.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The prisoners panel: the warband's own roster and the local dungeon. Owns the panel state
    /// and all of its drawing. The campaign's strings, command feedback, notices and the shared
    /// component library stay in the host and are reached through <see cref="Ui"/>.
    /// </summary>
    internal sealed class PrisonersPanel
    {
        /// <summary>
        /// Host that owns all panel state, the campaign and the shared widgets. The properties
        /// below read through it, so a change made by the host shows up here on the next read.
        /// </summary>
        private readonly CampaignUi Ui;
        internal PrisonersPanel(CampaignUi host) => Ui = host;

        private Campaign C => Ui.C;
        private GUIStyle _heading => Ui._heading;
        private bool _prisonerDungeon => Ui._prisonerDungeon;
        private int _prisonerRansomQuantity => Ui._prisonerRansomQuantity;

        /// <summary>Prisoner views use the warband roster until a dungeon is actually opened.
        /// Forgets which roster was showing, so the next open starts on the warband's own.</summary>
        internal void ResetPrisonerView()
        {
            // Also clears _partyPrisoners, so the party panel stops showing the prisoner view
            // until OpenPrisoners sets it again.
            Ui._partyPrisoners = Ui._prisonerDungeon = false;
            Ui._prisonerPartyScroll = Ui._prisonerDungeonScroll = Vector2.zero;
            Ui._prisonerRansomQuantity = 1;
        }

        internal void OpenPrisoners()
        {
            // The assignments on this line and the next close every other side panel, so the
            // prisoner view is the only one open.
            Ui._partyOpen = Ui._partyPrisoners = true;
            Ui._charactersOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._economyOpen = Ui._realmOpen = false;
            var party = C.State.PlayerParty;
            // Show the dungeon only when it's actually locked up; the bench stays on your own prisoners.
            Ui._prisonerDungeon = party.Prisoners.TotalTroops + party.Prisoners.Heroes.Count == 0 && C.PrisonerDungeon() != null;
            // Clears any feedback left over from an earlier command so it does not show in the
            // freshly opened panel.
            Ui._panelFeedback = "";
            Ui._panelFeedbackUntil = 0f;
        }

        internal void DrawPrisonerSummary(Rect r, Party party)
        {
            // The dungeon can be gone while the view still points at it; fall back to the warband's roster then.
            var dungeon = C.PrisonerDungeon();
            if (dungeon == null) Ui._prisonerDungeon = false;
            // Because the line above cleared the flag when the dungeon is null, the dungeon roster
            // is never read without a dungeon.
            var roster = _prisonerDungeon ? dungeon.Prisoners : party.Prisoners;
            var limit = _prisonerDungeon ? C.Rules.DungeonPrisonerLimit : C.PrisonerLimit(party);
            Ui.IconStatCard(new Rect(r.x + 24, r.y + 126, 271, 88), _prisonerDungeon ? UiIcon.Settlements : UiIcon.Party,
                $"{roster.TotalTroops} / {limit}", "Capacity", "Prisoners / capacity. Named captives don't count.");
            Ui.IconStatCard(new Rect(r.x + 311, r.y + 126, 271, 88), UiIcon.Health, $"{roster.TotalHealthy} / {roster.TotalWounded}", "Healthy / wounded", "Healthy / wounded prisoners.");
            // On the warband view, this card adds up PrisonerReadyCount over every stack. On the
            // dungeon view, it counts named captives instead.
            Ui.IconStatCard(new Rect(r.x + 598, r.y + 126, 271, 88), _prisonerDungeon ? UiIcon.Hero : UiIcon.Prisoners,
                _prisonerDungeon ? roster.Heroes.Count.ToString() : roster.Stacks.Sum(stack => C.PrisonerReadyCount(stack)).ToString(),
                _prisonerDungeon ? "Named captives" : "Ready to join",
                _prisonerDungeon ? "Named captives held here; deal with each one below. They take no prisoner space." : "Healthy prisoners ready to join you. You need a free place and enough morale.");
            Ui.IconStatCard(new Rect(r.x + 885, r.y + 126, 271, 88), UiIcon.Morale, $"{party.Morale:0}", "Morale", $"Each prisoner recruited costs {C.Rules.PrisonerRecruitmentMoraleCost:0.#} morale. You can't drop below {C.Rules.PrisonerRecruitmentMinMorale:0.#}.");
        }

        internal void DrawPrisonerRoster(Rect r, Party party)
        {
            var dungeon = C.PrisonerDungeon();
            if (dungeon == null) Ui._prisonerDungeon = false;
            if (Ui.TabButton(new Rect(r.x + 410, r.y + 234, 160, 38), UiIcon.Party, "Warband", "Prisoners travelling with your party.", active: !_prisonerDungeon))
                Ui._prisonerDungeon = false;
            // The Dungeon tab is drawn only when a dungeon exists, so the dungeon view can only be
            // entered while one is available.
            if (dungeon != null && Ui.TabButton(new Rect(r.x + 580, r.y + 234, 218, 38), UiIcon.Castle, "Dungeon", $"{dungeon.Name} · Prisoners rest here without gaining willingness to join.", active: _prisonerDungeon))
                Ui._prisonerDungeon = true;

            if (!_prisonerDungeon)
            {
                // This quote only enables the button and fills its tooltip. The actual sale comes
                // from SellPrisoners, which is called only when the button is clicked.
                var total = C.QuoteAllPrisonerRansom();
                var why = total.Ok ? $"Sell all your ordinary prisoners to the town for {total.Total:N0} denars. Named captives stay with you." : total.Reason;
                if (Ui.IconButton(new Rect(r.xMax - 210, r.y + 234, 186, 38), UiIcon.Gold, "Ransom all", why, total.Ok)) Ui.CommandFeedback(C.SellPrisoners());
            }
            var roster = _prisonerDungeon ? dungeon.Prisoners : party.Prisoners;
            // Empty stacks are skipped, so every row drawn has a Total of at least 1.
            var stacks = roster.Stacks.Where(stack => stack.Total > 0).ToList();
            var heroes = roster.Heroes.ToList();
            // Each stack row takes 106 units, the captives heading 38, and each captive row 108.
            // For example, 3 stacks and 2 captives give 318 + 38 + 216 = 572. The Math.Max below
            // keeps the content at least as tall as the 346-unit view.
            var contentHeight = stacks.Count * 106 + (heroes.Count > 0 ? 38 + heroes.Count * 108 : 0);
            // Each roster keeps its own scroll position, so switching tabs returns to where that
            // list was left.
            var scroll = _prisonerDungeon ? Ui._prisonerDungeonScroll : Ui._prisonerPartyScroll;
            scroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 290, 1132, 346), scroll, new Rect(0, 0, 1108, Math.Max(346, contentHeight)));
            if (stacks.Count == 0 && heroes.Count == 0)
            {
                Ui.Icon(new Rect(510, 76, 64, 64), _prisonerDungeon ? UiIcon.Settlements : UiIcon.Party, Ui.Muted);
                GUI.Label(new Rect(360, 162, 388, 34), _prisonerDungeon ? "Dungeon empty" : "No prisoners", _heading);
            }
            // Rows are drawn in scroll-view coordinates, so offset starts at 0 and grows by each
            // row's height plus its gap.
            var offset = 0f;
            foreach (var stack in stacks) { DrawPrisonerRow(new Rect(0, offset, 1108, 98), stack, party, dungeon, _prisonerDungeon); offset += 106; }
            // Named captives ride in their own block beneath the ordinaries.
            if (heroes.Count > 0)
            {
                Ui.SectionLabel(new Rect(16, offset + 6, 1076, 24), "NAMED CAPTIVES");
                offset += 38;
                foreach (var heroId in heroes) { DrawNamedPrisonerRow(new Rect(0, offset, 1108, 100), heroId, dungeon, _prisonerDungeon); offset += 108; }
            }
            GUI.EndScrollView();
            // The new scroll position is written back to whichever roster was drawn, after
            // EndScrollView closes the group opened above.
            if (_prisonerDungeon) Ui._prisonerDungeonScroll = scroll; else Ui._prisonerPartyScroll = scroll;
        }

        /// <summary>A person of standing taken alive: freedom or a ransom, up to a dungeon or back to the party.</summary>
        internal void DrawNamedPrisonerRow(Rect r, string heroId, Settlement dungeon, bool inDungeon)
        {
            // The hero may be missing from the state. In that case the raw id is shown as the name
            // and as the tooltip, and the health readout is skipped.
            var hero = C.State.Heroes.Get(heroId);
            Ui.Surface(r);
            Ui.Icon(new Rect(r.x + 16, r.y + 12, 28, 28), UiIcon.Hero, Ui.Brass);
            GUI.Label(new Rect(r.x + 62, r.y + 10, 780, 28), new GUIContent(hero?.Name ?? heroId, hero == null ? heroId : "Named captive. Can't be recruited as a troop."), _heading);
            if (hero != null) Ui.IconValue(new Rect(r.x + 904, r.y + 12, 188, 26), UiIcon.Health, hero.Health.ToString("P0"), "Captive health");
            var y = r.y + 50;
            // An empty reason means the action is allowed. Any other text disables the button and
            // becomes its tooltip.
            var why = C.NamedPrisonerActionReason(heroId, inDungeon);
            if (Ui.IconButton(new Rect(r.x + 16, y, 160, 38), UiIcon.Retreat, "Release", why.Length > 0 ? why : "Let them go for nothing. They head back to their refuge.", why.Length == 0)) Ui.CommandFeedback(C.ReleasePrisonerHero(heroId, inDungeon));
            // The quote is made with false as its second argument, and the same inDungeon flag the
            // command uses.
            var quote = C.HeroRansomQuote(heroId, false, inDungeon);
            var ransomWhy = quote.Ok ? $"Release them for {quote.Total:N0} denars from their clan, through a friendly town." : quote.Reason;
            if (Ui.IconButton(new Rect(r.x + 188, y, 220, 38), UiIcon.Gold, $"Ransom {quote.Total:N0}", ransomWhy, quote.Ok)) Ui.CommandFeedback(C.RansomPrisonerHero(heroId, inDungeon));
            if (dungeon != null)
            {
                // !inDungeon gives the destination: a captive in the warband goes to the dungeon,
                // and one in the dungeon comes back to the warband.
                var transferWhy = C.PrisonerHeroTransferReason(heroId, !inDungeon);
                var where = transferWhy.Length > 0 ? transferWhy : $"Move this captive to {(inDungeon ? "your warband" : $"{dungeon.Name}'s dungeon")}. They take no prisoner space.";
                if (Ui.IconButton(new Rect(r.x + 420, y, 238, 38), inDungeon ? UiIcon.Party : UiIcon.Settlements, inDungeon ? "Take" : "To dungeon", where, transferWhy.Length == 0)) Ui.CommandFeedback(C.TransferPrisonerHero(heroId, !inDungeon));
            }
            Ui.DrawExecuteButton(new Rect(r.x + 670, y, 210, 38), heroId, inDungeon);
        }

        internal void DrawPrisonerRow(Rect r, TroopStack stack, Party party, Settlement dungeon, bool inDungeon)
        {
            Ui.Surface(r);
            // The unit definition may be missing. The name then falls back to the raw unit id, and
            // the tier is shown as 0.
            var unit = C.UnitDef(stack.UnitId);
            var ready = C.PrisonerReadyCount(stack);
            Ui.Icon(new Rect(r.x + 16, r.y + 12, 30, 30), Ui.UnitIcon(stack.UnitId), Ui.Brass, "Tier " + (unit?.Tier ?? 0));
            GUI.Label(new Rect(r.x + 62, r.y + 10, 354, 28), unit?.Name ?? stack.UnitId, _heading);
            Ui.IconValue(new Rect(r.x + 438, r.y + 12, 100, 26), UiIcon.Shield, stack.Healthy.ToString(), "Healthy prisoners");
            Ui.IconValue(new Rect(r.x + 558, r.y + 12, 100, 26), UiIcon.Health, stack.Wounded.ToString(), "Wounded. They have to heal before they can join.");
            Ui.IconValue(new Rect(r.x + 678, r.y + 12, 130, 26), inDungeon ? UiIcon.Abandon : UiIcon.Prisoners, inDungeon ? stack.Total.ToString() : ready.ToString(), inDungeon ? "Prisoners held. Their willingness holds but doesn't grow here." : "Healthy prisoners ready to join");
            // Willingness shows how far along converting them is.
            var barRect = new Rect(r.x + 844, r.y + 22, 248, 7);
            // The fill is willingness divided by prisoner count, so 3.5 willingness over 7
            // prisoners fills half the bar. Math.Max(1, …) avoids dividing by zero.
            Ui.ProgressBar(barRect, (float)(stack.PrisonerRecruitment / Math.Max(1, stack.Total)), Ui.Brass);
            Ui.Hint(new Rect(barRect.x, barRect.y - 9, barRect.width, 26), $"Willingness: {stack.PrisonerRecruitment:0.##} / {stack.Total}. " + (inDungeon ? "Take them with you to keep winning them over." : $"Each healthy prisoner gains 1 / {C.PrisonerRecruitmentDays(stack.UnitId):0.#} willingness a day while your party is fed. One willingness, one recruit. The wounded keep their progress while they heal."));
            var y = r.y + 50;
            // Recruiting and releasing are offered only for the warband's own prisoners, not for
            // those in the dungeon.
            if (!inDungeon)
            {
                var why = C.PrisonerRecruitmentReason(stack.UnitId, 1);
                if (Ui.IconButton(new Rect(r.x + 16, y, 174, 36), UiIcon.Recruit, "Recruit 1", why.Length > 0 ? why : $"Recruit one healthy prisoner. Costs {C.Rules.PrisonerRecruitmentMoraleCost:0.#} morale.", why.Length == 0)) Ui.CommandFeedback(C.RecruitPrisoners(stack.UnitId, 1));
                var releaseWhy = C.PrisonerReleaseReason(stack.UnitId, 1);
                if (Ui.IconButton(new Rect(r.x + 200, y, 174, 36), UiIcon.Retreat, "Release 1", releaseWhy.Length > 0 ? releaseWhy : "Release one prisoner without ransom.", releaseWhy.Length == 0)) Ui.CommandFeedback(C.ReleasePrisoners(stack.UnitId, 1));
            }
            if (dungeon != null)
            {
                // Don't offer to move more than will fit.
                var holdLimit = inDungeon ? C.PrisonerLimit(party) : C.Rules.DungeonPrisonerLimit;
                // Room is the free space at the destination, floored at 0. For example, with a
                // warband limit of 20 holding 18 troops, room is 2, so a dungeon stack of 7 can
                // move min(5, 7, 2) = 2.
                var room = inDungeon ? Math.Max(0, holdLimit - party.Prisoners.TotalTroops) : Math.Max(0, C.Rules.DungeonPrisonerLimit - dungeon.Prisoners.TotalTroops);
                // At most 5 prisoners move per click.
                var moveable = Math.Min(5, Math.Min(stack.Total, room));
                // When nothing fits, the reason is still asked for 1 prisoner so that a meaningful
                // tooltip exists. The button itself stays disabled because moveable is 0.
                var transferWhy = C.PrisonerTransferReason(stack.UnitId, Math.Max(1, moveable), !inDungeon);
                var where = transferWhy.Length > 0 ? transferWhy : $"Move {moveable} prisoners to {(inDungeon ? "your warband" : $"{dungeon.Name}'s dungeon")}. They keep their wounds and their progress.";
                if (Ui.IconButton(new Rect(r.x + (inDungeon ? 16 : 384), y, 196, 36), inDungeon ? UiIcon.Party : UiIcon.Settlements, $"{(inDungeon ? "Take " : "Send ")}{(moveable > 0 ? moveable.ToString() : "—")}", where, moveable > 0 && transferWhy.Length == 0)) Ui.CommandFeedback(C.TransferPrisoners(stack.UnitId, moveable, !inDungeon));
            }
            if (!inDungeon && ready > 0) Ui.IconValue(new Rect(r.x + 900, y + 5, 190, 25), UiIcon.Morale, "−" + C.Rules.PrisonerRecruitmentMoraleCost.ToString("0.#"), "Morale lost for each prisoner recruited", Ui.Muted);
            if (!inDungeon)
            {
                if (Ui.IconButton(new Rect(r.x + 600, y, 96, 36), UiIcon.Prisoners, "×" + _prisonerRansomQuantity, "How many to ransom. Click to cycle 1 / 5 / 10.", true))
                    Ui._prisonerRansomQuantity = _prisonerRansomQuantity == 1 ? 5 : _prisonerRansomQuantity == 5 ? 10 : 1;
                // The quote is made for the selected quantity. The click sends that same quantity
                // to RansomPrisoners.
                var quote = C.QuotePrisonerRansom(stack.UnitId, _prisonerRansomQuantity);
                var why = quote.Ok ? $"Sell {_prisonerRansomQuantity} {unit?.Name ?? stack.UnitId} to the town for {quote.Total:N0} denars." : quote.Reason;
                if (Ui.IconButton(new Rect(r.x + 706, y, 184, 36), UiIcon.Gold, "Ransom", why, quote.Ok)) Ui.CommandFeedback(C.RansomPrisoners(stack.UnitId, _prisonerRansomQuantity));
            }
        }
    }
}
