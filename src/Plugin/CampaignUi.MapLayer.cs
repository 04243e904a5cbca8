/*
 * Draws the campaign map layer each frame in immediate mode. It decides where each party appears:
 * player-owned parties at their true position, others at their last sighting, with a siege-camp
 * override applied last. UpdateMapParties feeds the 3D map view with the hero figure, party
 * figures or plain parties. The overlay passes then draw settlement and party markers with hover
 * tooltips, the planned route, a resource bar rebuilt only when needed, notifications, the title
 * and compass, the report log and the captivity panel. The _heroOnMap flag set by the latest
 * UpdateMapParties decides how DrawParties draws the player's own marker, and Focus moves _pan and
 * _selected for clicked notifications and log links.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// A party the player has never sighted falls back to its true position. For example, a
        /// foreign party at (10,5) last seen at (8,4) is placed at (8,4).
        /// </summary>
        internal Vec2 PartyDisplayPosition(Party p)
        {
            // The player's own parties are drawn at their true position, and
            // everyone else is drawn where the player thinks they are - the
            // last sighting.
            Vec2 shown = p.Id == C.State.PlayerPartyId || C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p)
                ? p.Position
                : (C.State.PlayerSightings.TryGetValue(p.Id, out Sighting seen) ? seen.Position : p.Position);
            // The siege-camp override is checked after the sighting choice and applies to every
            // party, the player's own included.
            return SiegeCampDisplay(p, shown, out Vec2 camp) ? camp : shown;
        }

        /// <summary>
        /// Each visible party ends up as exactly one of three things: the hero figure, a party
        /// figure, or a plain map party. The shown counter starts at zero and is passed by ref, so
        /// ShowPartyFigure sees how many figures were placed before it in this frame.
        /// </summary>
        private void UpdateMapParties()
        {
            _mapView.BeginParties();
            _heroOnMap = false;
            HashSet<string> figures = ChoosePartyFigures();
            int shown = 0;
            // Cleared here so the set lists only the figures placed in this frame.
            _partyFiguresShown.Clear();
            foreach (Party p in C.State.Parties)
            {
                // The same exclusion list is used by DrawParties: siege defenders, destroyed or
                // disbanded parties, parties inside a settlement, and parties the player doesn't
                // know or that are hidden on the map.
                if (p.Kind == PartyKind.SiegeDefender || p.State == PartyState.Destroyed
                    || p.State == PartyState.Disbanded || p.State == PartyState.InSettlement
                    || !C.IsKnownToPlayer(p) || C.HiddenOnMap(p)) continue;
                bool own = p.Id == C.State.PlayerPartyId;
                if (own && C.State.PlayerHero != null)
                {
                    // Created lazily the first time it is needed, then reused across frames.
                    _mapHero ??= new MapHeroFigure();
                    // While time is paused the hero is passed as not moving, even if a path is
                    // set.
                    bool moving = C.IsTimeFlowing && p.State == PartyState.Active && p.Order.HasPath;
                    SiegeState onSiege = C.PlayerSiege;
                    Settlement besiegeSettlement =
                        onSiege == null ? null : C.State.Settlements.Get(onSiege.SettlementId);
                    Vec2 idle = PartyDisplayPosition(p);
                    // The hero counts as chasing only while a siege is on and the shown position
                    // differs from the true one by more than 0.01. For example, a camp point at
                    // (12,7) against a true position of (12.5,7) gives a distance of 0.5, so
                    // chasing is true.
                    bool chasing = besiegeSettlement != null && Vec2.Distance(idle, p.Position) > 0.01;
                    // The mounted point is the current waypoint at PathIndex when a path exists,
                    // otherwise the besieged settlement while chasing, otherwise the party's own
                    // position.
                    Vec2 mounted = p.Order.HasPath
                        ? p.Order.Path[p.Order.PathIndex]
                        : chasing ? besiegeSettlement.Position : p.Position;
                    _heroOnMap = _mapHero.Show(_mapView, C, C.State.PlayerHero, idle, moving, mounted,
                        _mapYaw, Time.unscaledDeltaTime, chasing);
                    // When Show returns false, the player's party falls through to the plain
                    // ShowParty call below.
                    if (_heroOnMap) continue;
                }
                // The player's own party never becomes a party figure. Other parties need to be in
                // the chosen set and also need ShowPartyFigure to succeed; otherwise they get a
                // plain marker.
                if (!own && figures.Contains(p.Id) && ShowPartyFigure(p, ref shown))
                {
                    _partyFiguresShown.Add(p.Id);
                    continue;
                }
                bool playerOwned = C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p);
                C.State.PlayerSightings.TryGetValue(p.Id, out Sighting seen);
                Clan clan = C.State.Clans.Get(p.ClanId);
                // In the last argument, && binds tighter than ||, so a foreign party counts as
                // visible only through a sighting that is currently visible.
                _mapView.ShowParty(p.Id, PartyDisplayPosition(p), clan == null ? Color.gray : CachedHex(clan.Color),
                    own, own || playerOwned || seen != null && seen.CurrentlyVisible);
            }
            // The hero figure is hidden when it wasn't placed this frame, for example because the
            // player's party was filtered out or Show declined.
            if (!_heroOnMap) _mapHero?.Hide();
            SettlePartyFigures();
            _mapView.EndParties();
        }

        /// <summary>
        /// The route is drawn as dots from the current position through each remaining waypoint,
        /// starting at PathIndex. Each segment gets max(1, min(400, distance × _zoom / 8)) dots: a
        /// distance of 20 at zoom 4 gives 10 dots, and a distance of 2000 at zoom 4 is capped at
        /// 400.
        /// </summary>
        private void DrawPlayerPath()
        {
            Party player = C.State.PlayerParty;
            if (player == null || !player.Order.HasPath) return;
            Vec2 from = player.Position;
            Color line = new Color(1f, 0.95f, 0.55f, 0.9f);
            for (int i = player.Order.PathIndex; i < player.Order.Path.Count; i++)
            {
                Vec2 to = player.Order.Path[i];
                double screenLength = Vec2.Distance(from, to);
                int steps = System.Math.Max(1, System.Math.Min(400,
                    (int)(screenLength * _zoom / 8d)));
                // The loop starts at s = 1, so a segment's starting point is not redrawn; it was
                // the previous segment's last dot.
                for (int s = 1; s <= steps; s++)
                {
                    Vector2 dot = WorldToScreen(Vec2.Lerp(from, to, (double)s / steps));
                    // Dots more than 4 px outside the map rectangle are skipped, but the loop
                    // still runs through every step.
                    if (dot.x < -4 || dot.y < -4 || dot.x > _mapRect.width + 4 || dot.y > _mapRect.height + 4) continue;
                    Fill(new Rect(dot.x - 1.5f, dot.y - 1.5f, 3, 3), line);
                }
                from = to;
            }
            // The goal square is drawn with no on-screen check.
            Vector2 destination = WorldToScreen(player.Order.PathGoal);
            Fill(new Rect(destination.x - 4, destination.y - 4, 8, 8), new Color(1f, 0.85f, 0.2f));
        }

        /// <summary>
        /// Towns, castles and any other type always show their markers.
        /// </summary>
        private bool SettlementMarkerShown(Settlement s) => s.Type switch
        {
            // Hideouts are secret until discovered.
            SettlementType.Hideout => C.HideoutKnown(s),
            // Villages are too close together for their markers to all show at once.
            SettlementType.Village => _zoom >= VillageMarkerZoom
                || _selected == s.Id || PlayerIsIn(s),
            _ => true
        };

        /// <summary>
        /// IMGUI paints later calls over earlier ones, so this order sets the layering: glow and
        /// enemy frame go under the token, and the badges, marks, selection ring and siege marker
        /// go over the glyph.
        /// </summary>
        private void DrawSettlements()
        {
            foreach (Settlement s in C.State.Settlements)
            {
                if (!SettlementMarkerShown(s)) continue;
                Vector2 center = WorldToScreen(s.Position);
                if (!MapPointVisible(center)) continue;
                Clan owner = C.State.Clans.Get(s.OwnerClanId);
                // A settlement with no owner clan gets a fixed color whose red channel is
                // 0.45.
                Color color = owner != null ? CachedHex(owner.Color) : new Color(0.45f, 0.3f, 0.15f);
                // Towns and castles are 28 px and the other types 24 px; the token behind the
                // glyph is 8 px larger, leaving a 4 px border on each side.
                float size = s.Type == SettlementType.Town || s.Type == SettlementType.Castle ? 28 : 24;
                bool enemy = SettlementAtWar(s, owner);
                bool here = PlayerIsIn(s);
                if (here) DrawHereGlow(center, size);
                if (enemy) DrawEnemySettlementFrame(center, size);
                Rect icon = new Rect(center.x - size / 2 - 4, center.y - size / 2 - 4,
                    size + 8, size + 8);
                _skin.Token(icon, here ? HereGold : color);
                UiIcon glyph = s.Type == SettlementType.Town ? UiIcon.Town
                    : s.Type == SettlementType.Castle ? UiIcon.Castle
                    : s.Type == SettlementType.Hideout ? UiIcon.Hideout : UiIcon.Village;
                string kind = s.Type == SettlementType.Town ? "Town" : s.Type == SettlementType.Castle ? "Castle"
                    : s.Type == SettlementType.Hideout ? "Hideout" : "Village";
                string tags = (enemy ? "\nAt war with you" : "") + (here ? "\nYou are here" : "");
                Rect glyphSlot = new Rect(center.x - size / 2, center.y - size / 2, size, size);
                // The tooltip text is built only while the glyph is hovered and the pointer is not
                // over other UI; otherwise null is passed.
                bool glyphHovered = !_mapPointerOverUi && glyphSlot.Contains(Event.current.mousePosition);
                Icon(glyphSlot, glyph, here ? HereLight : Color.Lerp(color, Paper, 0.45f),
                    glyphHovered ? s.Name + " · " + kind + "\n" + (owner?.Name ?? "Independent") + tags : null);
                if (enemy) DrawEnemySettlementBadge(center, size);
                if (here) DrawHereMarks(center, size);
                if (s.Type == SettlementType.Village) DrawVillageProduct(s, center, size);
                if (_selected == s.Id)
                    _skin.Ring(new Rect(center.x - 21, center.y - 21, 42, 42), Brass);
                DrawSiegeMapMarker(s, center, size);

                // Labels only show when zoomed in; towns, enemy castles, the
                // selected place and the one the player is in keep theirs.
                bool namedAtZoom = _zoom >= 10f || s.Type == SettlementType.Town
                    || enemy && s.Type == SettlementType.Castle || _selected == s.Id;
                if (namedAtZoom || here)
                {
                    float width = MapLabelWidth(s.Name);
                    // The label is centered under the icon, 5 px below its lower edge.
                    Rect label = new Rect(center.x - width / 2, center.y + size / 2 + 5, width, 24);
                    bool labelHovered = !_mapPointerOverUi && label.Contains(Event.current.mousePosition);
                    GUI.Label(label, labelHovered
                        ? new GUIContent(s.Name, kind + " · " + (owner?.Name ?? "Independent") + tags)
                        : new GUIContent(s.Name), enemy ? _mapEnemyTag : _mapTag);
                }
            }
        }

        /// <summary>
        /// Draws one marker per visible party with the same filter as UpdateMapParties. The
        /// player's hero gets a flag over its head, parties shown as figures get a smaller marker
        /// lifted above the figure, and every other party is drawn at its display position.
        /// </summary>
        private void DrawParties()
        {
            foreach (Party p in C.State.Parties)
            {
                if (p.Kind == PartyKind.SiegeDefender || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded || p.State == PartyState.InSettlement || !C.IsKnownToPlayer(p) || C.HiddenOnMap(p))
                    continue;
                bool own = p.Id == C.State.PlayerPartyId;
                bool army = C.ShownAsArmy(p);
                Sighting seen = null; // the player's own parties need no sighting
                if (!own) C.State.PlayerSightings.TryGetValue(p.Id, out seen);
                bool playerOwned = C.IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p);
                // Only a sighting that is currently visible counts as known; an older sighting
                // dims the marker and adds " ?" to its label.
                bool known = own || playerOwned || seen != null && seen.CurrentlyVisible;
                Vector2 screen = WorldToScreen(PartyDisplayPosition(p));
                if (!MapPointVisible(screen)) continue;
                Clan clan = C.State.Clans.Get(p.ClanId);
                // Hostility is never checked for the player's own party.
                bool hostile = !own && C.State.AreHostile(C.State.PlayerParty, p);
                Color color = clan != null ? CachedHex(clan.Color) : Color.gray;
                if (!known) color.a = BeyondSightShade; // last sighting only
                // The hero standing on the map carries his own marker.
                if (own && _heroOnMap && _mapHero != null)
                {
                    DrawPlayerHeroMarker(p, screen, clan, color);
                    continue;
                }
                // A party shown as a figure has its marker above the figure's head.
                Vector2 head = default;
                bool figured = !own && PartyFigureHead(p, out head);
                if (figured)
                    screen = head - new Vector2(0, 12);
                // Sizes are 26 px for the player, 18 px above a figure and 22 px otherwise.
                float size = own ? 26f : figured ? 18f : 22f;
                if (_selected == p.Id || own)
                    _skin.Ring(new Rect(screen.x - 19, screen.y - 19, 38, 38), own ? Brass : Paper);
                _skin.Token(new Rect(screen.x - size / 2 - 3, screen.y - size / 2 - 3, size + 6, size + 6),
                    hostile ? new Color(0.85f, 0.3f, 0.2f) : color);
                UiIcon glyph = own ? UiIcon.Flag
                    : p.Kind == PartyKind.Bandit ? UiIcon.Bandit
                    : p.Kind == PartyKind.Villager || p.Kind == PartyKind.Caravan ? UiIcon.Caravan : UiIcon.Shield;
                Rect itemRect = new Rect(screen.x - size / 2, screen.y - size / 2, size, size);
                // The player's clan uses its creation banner when creation data exists.
                // Shield-glyph parties of a known clan use the clan banner, faded by the marker's
                // alpha, and all others use a plain icon.
                if (clan != null && clan.IsPlayerClan && C.State.PlayerHero.Creation != null)
                    DrawCreationBanner(itemRect, clan.Color, clan.Symbol, clan.EmblemColor);
                else if (glyph == UiIcon.Shield && clan != null)
                    DrawClanBanner(itemRect, clan.Color, clan.Symbol, clan.EmblemColor, color.a);
                else
                    Icon(itemRect, glyph, color, null);
                // Exact fit combatants are shown for the player, player-owned parties and armies.
                // Other parties show "~" plus the sighting's estimated strength, for example
                // "~40", or "~0" when there is no sighting.
                string count = own || playerOwned || army ? C.MapPartyCount(p).ToString() : "~" + (seen != null ? seen.EstimatedStrength : 0);
                // Produces "Army · You · ", "You · ", "Army · " or an empty tag.
                string tag = own ? army ? "Army · You · " : "You · " : army ? "Army · " : "";
                Rect labelRect = new Rect(screen.x - 48, screen.y - size / 2 - 29, 96, 24);
                // Named while the pointer is over the marker or its label.
                Vector2 pointer = Event.current.mousePosition;
                // The tooltip is built only while the pointer is over the marker or its label. The
                // same string feeds both Hint and the label content, so both areas show the same
                // text.
                string tip = !_mapPointerOverUi && (itemRect.Contains(pointer) || labelRect.Contains(pointer))
                    ? (army ? "Army of " : "") + p.Name + (hostile ? " · Hostile" : "")
                    + "\n" + (own || playerOwned || army ? "Fit combatants" : "Estimated strength") + ": " + count
                    + (army ? "\n" + ArmyMarkerDetail(p) : "") + (known ? "" : "\nLast sighting; current position unknown.")
                    : "";
                Hint(itemRect, tip);
                GUI.Label(labelRect, new GUIContent(tag + count + (known ? "" : " ?"), tip), _mapTag);
            }
        }

        // The player's own marker: a small flag above the hero's head.
        private void DrawPlayerHeroMarker(Party p, Vector2 feet, Clan clan, Color color)
        {
            // The emblem is projected HeadLift + 0.12 above the display position, and the 15 px
            // badge is centered on it with its bottom 3 px above that point.
            Vector2 emblemFoot = _mapView.Project(PartyDisplayPosition(p), _mapHero.HeadLift + 0.12f);
            Rect badge = new Rect(emblemFoot.x - 7.5f, emblemFoot.y - 15f - 3f, 15f, 15f);
            // The 18 px backing frame turns Brass when the player's party is selected and is Night
            // otherwise.
            Fill(new Rect(badge.x - 1.5f, badge.y - 1.5f, 18f, 18f), _selected == p.Id ? Brass : Night);
            if (clan != null && clan.IsPlayerClan && C.State.PlayerHero.Creation != null)
                DrawCreationBanner(badge, clan.Color, clan.Symbol, clan.EmblemColor);
            else
            {
                Fill(badge, Night);
                Icon(badge, UiIcon.Flag, color, null);
            }
            bool army = C.ShownAsArmy(p);
            string mine = C.MapPartyCount(p).ToString();
            // The tooltip stays empty while the pointer is over other UI.
            string tip = _mapPointerOverUi ? ""
                : (army ? "Army · " : "") + p.Name + "\nFit combatants: " + mine + (army ? "\n" + ArmyMarkerDetail(p) : "");
            // The hint reaches from the flag down to the hero's feet.
            float top = badge.y;
            // Taking the larger of the two keeps the badge covered even when the feet project
            // above its bottom; the hint height is bottom − top + 4.
            float bottom = System.Math.Max(feet.y, badge.yMax);
            Hint(new Rect(emblemFoot.x - 12f, top, 28f, bottom - top + 4f), tip);
            GUI.Label(new Rect(emblemFoot.x - 60, badge.y - 26, 120, 23),
                new GUIContent((army ? "Army · " : "You · ") + mine, tip), _mapTag);
        }

        /// <summary>
        /// Display strings are cached in _resourceValues, _resourceDetails and _resourceWarnings
        /// and rebuilt only on a new campaign revision, after half a second, or when unscaled time
        /// has gone backwards. Index 0 is gold, 1 food, 2 troops, 3 prisoners, 4 morale, 5 speed
        /// and 6 renown, across all three arrays.
        /// </summary>
        private void DrawResourceBar(float w)
        {
            Rect bar = MapResourcesRect;
            Board(bar, true);
            CampaignState state = C.State;
            Party party = state.PlayerParty;
            Clan clan = state.PlayerClan;
            // This check comes after the board is drawn, so an empty board still shows without a
            // party or clan.
            if (party == null || clan == null) return;
            // Rebuilt when the campaign changes, and at least every half second.
            if (_resourceRevision != state.Revision || Time.unscaledTime - _resourceTime > 0.5f || Time.unscaledTime < _resourceTime)
            {
                // The stamps are taken before anything is computed, so the next rebuild waits for
                // the next revision or another half second.
                _resourceRevision = state.Revision;
                _resourceTime = Time.unscaledTime;
                double income = C.DailyIncome(clan.Id), expenses = C.DailyExpenses(clan.Id);
                double balance = income - expenses;
                double food = C.DailyFoodNeed(party), supply = C.FoodSupply(party);
                // A daily need of zero or less avoids dividing by zero. For example, a supply of
                // 30 with a need of 12 reads "2.5 days of food".
                string foodDays = food <= 0 ? "No daily consumption"
                    : string.Format("{0:0.0} days of food", supply / food);
                TabsBannerlord.Core.Campaign.SpeedBreakdown breakdown = C.ComputeSpeed(party);
                // The order here must match ResourceIcons and the details array, since all are
                // read by the same index in the loop below.
                string[] values =
                {
                    string.Format("{0:N0}", clan.Gold), string.Format("{0:0.0}", supply),
                    string.Format("{0}/{1}", party.Troops.TotalTroops, C.PartySizeLimit(party)),
                    string.Format("{0}/{1}", party.Prisoners.TotalTroops, C.PrisonerLimit(party)),
                    string.Format("{0:0}", party.Morale), string.Format("{0:0.0}", breakdown.Speed), clan.Renown.ToString("N0")
                };
                string[] details =
                {
                    string.Format("Treasury: {0:N0} denars. Balance {1}{2:0}/day. Income {3:0}; expenses {4:0}.", clan.Gold, balance >= 0 ? "+" : "", balance, income, expenses),
                    string.Format("Food: {0:0.0}. {1}. Eaten per day: {2:0.0}.\n{3}\nBuy more (grain, fish, meat, olives, grapes, dates) at village and town markets. It counts as cargo.", supply, foodDays, food, C.FoodSupplyBreakdown(party)),
                    string.Format("Troops: {0}/{1}. {2} ready / {3} wounded. Heroes have separate companion places.", party.Troops.TotalTroops, C.PartySizeLimit(party), party.Troops.TotalHealthy, party.Troops.TotalWounded),
                    string.Format("Prisoners: {0}/{1}, plus {2} named captives. Deal with them in Party > Prisoners.", party.Prisoners.TotalTroops, C.PrisonerLimit(party), party.Prisoners.Heroes.Count),
                    string.Format("Morale: {0:0}. Hunger and unpaid wages lower morale.", party.Morale),
                    string.Format("Travel speed: {0:0.0} km/h. ", breakdown.Speed)
                        + string.Join(", ", breakdown.Factors.Select(f => string.Format("{0} x{1:0.00}", f.Label, f.Multiplier))),
                    "Renown: " + TabsBannerlord.Core.Campaign.Campaign.RenownStanding(clan) + ".\nWon in battles, tournaments, hideouts and quests. "
                        + "It raises your party size (+5 per 100) and companion places (+1 per 100), lets you swear "
                        + "to a ruler (100) or found a kingdom (200), and sets your clan tier."
                };
                // The values are copied into arrays that persist across frames, so they must hold
                // at least seven entries.
                values.CopyTo(_resourceValues, 0); details.CopyTo(_resourceDetails, 0);
                for (int i = 0; i < _resourceWarnings.Length; i++) _resourceWarnings[i] = false;
                // Food warns under two days of supply: a supply of 15 against a need of 10 is 1.5
                // days, which triggers it.
                _resourceWarnings[1] = food > 0 && supply / food < 2;
                // Gold warns when the daily deficit would empty the treasury within two days. With
                // a balance of −300, 500 gold is under 600 and warns, while 700 gold does not.
                _resourceWarnings[0] = balance < 0 && clan.Gold < -balance * 2;
            }
            // The bar width minus 16 px of padding is shared equally. For example, a 736 px bar
            // with 7 icons gives slots of about 102.9 px.
            float slot = (bar.width - 16) / ResourceIcons.Length;
            EnsureIconStyles();
            // Bold is set on the shared icon style only for this loop and restored afterwards, so
            // other users of the style keep their weight.
            FontStyle saved = _iconText.fontStyle;
            _iconText.fontStyle = FontStyle.Bold;
            for (int i = 0; i < ResourceIcons.Length; i++)
            {
                // Straps go between slots, never before the first one.
                if (i > 0)
                    _skin.IronStrap(new Rect(bar.x + 8 + i * slot - 6, bar.y + 3, 5,
                        bar.height - 6));
                Rect r = new Rect(bar.x + 12 + i * slot, bar.y + 6, slot - 18, 28);
                IconValue(r, ResourceIcons[i], _resourceValues[i], _resourceDetails[i],
                    _resourceWarnings[i] ? Loss : default(Color?));
                // A value past its warning line is underlined.
                if (_resourceWarnings[i])
                    Fill(new Rect(r.x, r.yMax - 1, r.width - 6, 2), new Color(Loss.r, Loss.g, Loss.b, 0.9f));
            }
            _iconText.fontStyle = saved;
        }

        /// <summary>
        /// Each toast tuple holds text, expiry time in unscaled seconds, and an optional link. The
        /// area is 720 px wide and centered, 56 px per row for up to three toasts plus the notice.
        /// For example, two toasts and a notice give 168 px; with nothing to show the area is an
        /// empty Rect.
        /// </summary>
        private void UpdateToastArea(float w)
        {
            _toasts.RemoveAll(t => t.Item2 < Time.unscaledTime);
            int count = Mathf.Min(3, _toasts.Count) + (string.IsNullOrEmpty(_p.Notice) ? 0 : 1);
            _toastArea = count == 0 ? default(Rect) : new Rect(w / 2 - 360, 76, 720, count * 56f);
        }

        private void DrawToasts(float w)
        {
            UpdateToastArea(w);
            float y = _toastArea.y;
            // Only the last three entries are drawn. The list is copied first so that removing a
            // clicked toast inside the loop doesn't break enumeration.
            foreach ((string, float, string) toast in _toasts.Skip(Mathf.Max(0, _toasts.Count - 3)).ToList())
            {
                Rect row = new Rect(_toastArea.x, y, _toastArea.width, 50);
                if (Notice(row, toast.Item1, toast.Item3 != null)) // acknowledged with a click
                {
                    // A clicked toast is always removed, but it moves the map only when it has a
                    // link and no modal is taking input.
                    if (!IsModalOpenForInput() && toast.Item3 != null) Focus(toast.Item3);
                    _toasts.Remove(toast);
                }
                y += 56;
            }
            if (!string.IsNullOrEmpty(_p.Notice))
            {
                Rect row = new Rect(_toastArea.x, y, _toastArea.width, 50);
                // The notice is dismissed by setting it to an empty string.
                if (Notice(row, _p.Notice, false))
                    _p.Notice = "";
            }
        }

        /// <summary>
        /// The whole row acts as one button; the close icon is drawn over it and has no click
        /// handling of its own. The method returns whether the row was clicked.
        /// </summary>
        private bool Notice(Rect r, string text, bool linked)
        {
            _skin.Document(r, PaperKind.Note, Color.white);
            bool go = UiButton(r, new GUIContent(text, linked ? text + "\n(Click to find it on the map.)" : text), _toastText);
            Icon(new Rect(r.xMax - 25, r.y + 18, 13, 13), UiIcon.Close,
                new Color(UiSkin.Sepia.r, UiSkin.Sepia.g, UiSkin.Sepia.b, 0.8f), null);
            return go;
        }

        private void DrawMapTitle()
        {
            string name = C.World.Name ?? "";
            // The title width is the measured name plus 36 px, clamped to 160–360 px. The Gothic
            // measure is used when the skin can title the name, and the small style otherwise.
            float width = Mathf.Clamp((_skin.CanTitle(name) ? _skin.Gothic.Measure(name, 24f) : _small.CalcSize(new GUIContent(name)).x) + 36, 160, 360);
            Rect title = new Rect(12, 12, width, 34);
            _skin.Board(title, false, 1);
            Title(new Rect(title.x + 12, title.y + 4, title.width - 24, title.height - 8), name, false);
            Rect knob = new Rect(title.xMax + 8, 12, 74, 30);
            _skin.Board(knob, false, 1);
            // The compass style is created the first time it is drawn and cached in _mapCompass;
            // the label shows the map yaw rounded to whole degrees.
            GUI.Label(knob, new GUIContent("N " + Mathf.RoundToInt(_mapYaw) + "°", "Q / E: rotate the map"), _mapCompass ?? (_mapCompass = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false }));
        }

        /// <summary>
        /// Links are tried as settlements first, then as parties. A settlement is centered whether
        /// or not it is known; a party is used only if the player knows it, and the map centers on
        /// its display position rather than its true one.
        /// </summary>
        internal void Focus(string link)
        {
            if (C == null || string.IsNullOrEmpty(link)) return;
            Settlement targetStead = C.State.Settlements.Get(link);
            // Returning here means a party with the same id is never considered.
            if (targetStead != null) { _pan = new Vector2((float)targetStead.Position.X, (float)targetStead.Position.Y); _selected = targetStead.Id; return; }
            Party target = C.State.Parties.Get(link);
            if (target != null && C.IsKnownToPlayer(target)) // unknown parties stay hidden
            {
                Vec2 p = PartyDisplayPosition(target);
                _pan = new Vector2((float)p.X, (float)p.Y); _selected = target.Id;
            }
        }

        private void DrawHistory(float w, float h)
        {
            Dim(w, h);
            Rect r = Center(w, h, 1040, 690); Document(r, PaperKind.Codex);
            PanelHeading(r, "Reports & events", "Campaign chronicle", "Select a linked report to find its location on the map.");
            // The scroll position returns to the top whenever the log length changes, which keeps
            // the newest entry in view.
            if (_lastLogCount != C.State.Log.Count) { _logScroll = Vector2.zero; _lastLogCount = C.State.Log.Count; }
            // The log is reversed so the most recently appended entry is listed first; the copy is
            // rebuilt every frame.
            List<LogEntry> entries = C.State.Log.AsEnumerable().Reverse().ToList();
            // Each row is 66 px and the content is at least 480 px tall; for example, 10 entries
            // give 660 px.
            _logScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 124, 992, 480), _logScroll, new Rect(0, 0, 966, Mathf.Max(480, entries.Count * 66)));
            for (int i = 0; i < entries.Count; i++)
            {
                LogEntry entry = entries[i];
                GUI.Label(new Rect(0, i * 66 + 8, 154, 42), C.FormatTime(entry.Minute), _small);
                bool can = entry.Links.Count > 0;
                // Clicking an entry without links does nothing. A linked entry uses only its first
                // link and closes the log.
                if (GUI.Button(new Rect(170, i * 66 + 8, 780, 48), new GUIContent(entry.Text, can ? "Locate on map" : "Campaign report"), _label) && can)
                {
                    PlayUi(UiSound.Click);
                    Focus(entry.Links[0]);
                    _historyOpen = false;
                }
                Divider(0, i * 66 + 64, 960);
            }
            if (entries.Count == 0) GUI.Label(new Rect(0, 20, 950, 60), "Nothing to report yet.", _muted);
            GUI.EndScrollView();
            if (Button(new Rect(r.xMax - 244, r.yMax - 64, 220, 42), "Back to map", true, true)) _historyOpen = false;
        }

        private void DrawCaptivity(float w)
        {
            // The panel is drawn only while the player is captive.
            if (C.State.Player.Activity != PlayerActivity.Captive) return;
            Party captors = C.State.Parties.Get(C.State.Player.CaptorPartyId);
            Settlement prison = C.State.Settlements.Get(C.State.Player.CaptorSettlementId);
            // Minutes are divided by 1440 to get days: 2160 minutes read as 1.5 days.
            double days = (C.State.Clock.Minute - C.State.Player.CaptiveSinceMinute) / 1440d;
            Rect c = _captivityArea;
            Document(c, PaperKind.Missive);
            Title(new Rect(c.x + 20, c.y + 12, c.width - 40, 36), "You are a prisoner", false);
            // The captor name falls back from the party to the prison settlement to "unknown
            // captors".
            GUI.Label(new Rect(c.x + 20, c.y + 52, c.width - 40, 40), string.Format("Held by {0} for {1:0.0} days. Time passes while you wait for a chance to escape or be released.", captors?.Name ?? prison?.Name ?? "unknown captors", days), _label);
            TimeSpeed speed = C.State.Clock.Speed;
            // Three 196 px buttons with 10 px gaps take 608 px, so starting 306 px left of center
            // keeps the row roughly centered. The button for the current speed is highlighted.
            float startX = c.x + c.width / 2 - 306;
            if (Button(new Rect(startX, c.y + 92, 196, 30), "Wait", true, speed == TimeSpeed.Normal)) C.SetSpeed(TimeSpeed.Normal);
            if (Button(new Rect(startX + 206, c.y + 92, 196, 30), "Wait (fast)", true, speed == TimeSpeed.Fast)) C.SetSpeed(TimeSpeed.Fast);
            if (Button(new Rect(startX + 412, c.y + 92, 196, 30), "Pass the days (3)", true, speed == TimeSpeed.Rapid)) C.SetSpeed(TimeSpeed.Rapid);
            // An empty reason means a ransom may be offered. Otherwise the button is disabled and
            // the reason becomes its hint; the condition is checked again on click.
            string refusal = C.BarterReason(BarterKind.Ransom, "", "");
            Rect ransom = new Rect(c.x + c.width / 2 - 160, c.y + 132, 320, 32);
            if (Button(ransom, "Offer a ransom", refusal.Length == 0, false) && refusal.Length == 0)
            {
                // Time is paused before the ransom talk starts.
                C.SetSpeed(TimeSpeed.Paused);
                _talk = C.StartRansomTalk();
            }
            Hint(ransom, refusal.Length == 0 ? "Bargain with your captors for your freedom." : refusal);
        }

        internal void UpdateMapEffects()
        {
            MapEffectsPanel.UpdateMapEffects();
        }

        internal bool SiegeCampDisplay(Party p, Vec2 shown, out Vec2 camp)
        {
            return MapEffectsPanel.SiegeCampDisplay(p, shown, out camp);
        }

        /// <summary>
        /// Returns "" for null or empty input and otherwise uppercases only the first character
        /// with invariant rules, so "siege camp" becomes "Siege camp".
        /// </summary>
        internal static string CapitalFirst(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        // The next step above (dir > 0) or below the value, clamped to the ends.
        private static int StepInt(int[] steps, int value, int dir)
        {
            // The steps are read as ascending and must not be empty. With {1,2,5,10}: value 3
            // going up gives 5, value 10 going up gives 10, value 3 going down gives 2, and value
            // 1 going down gives 1. A dir of zero or less steps downward.
            if (dir > 0)
            {
                foreach (int step in steps)
                    if (step > value) return step;
                return steps.Last();
            }
            for (int i = steps.Length - 1; i >= 0; i--)
                if (steps[i] < value) return steps[i];
            return steps[0];
        }
    }
}
