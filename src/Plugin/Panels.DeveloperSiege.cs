/*
 * Draws the siege-test tab with Unity IMGUI and keeps all of its lasting state on the host
 * CampaignUi, because the whole tab is redrawn from those fields every frame.
 * DrawDeveloperSiegeTab gets the setup through SiegeSetup, which creates it lazily and syncs the
 * mode flags. It then draws the mode buttons, the fortress line, the two side pickers and the unit
 * browser, followed by the size, hour, status and start controls. Adjust is the one path that
 * changes troop counts, for both the roster counters and the browser's +5 buttons, and it caps
 * each side at 200. Starting hands StartDeveloperSiege setup.Copy() rather than the setup that is
 * still being edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
	/// <summary>
	/// The siege setup developer tool. Lets the developer pick the test mode, a clan and the units of each side,
	/// the mix size and the hour, and starts the test.
	/// </summary>
	internal sealed class DeveloperSiegePanel
	{
		/// <summary>
		/// The host that owns every piece of state the panel reads or writes.
		/// </summary>
		private readonly CampaignUi Ui;

		internal DeveloperSiegePanel(CampaignUi host)
		{
			Ui = host;
		}
		/// <summary>
		/// These shortcuts only have getters, so every write below goes through Ui directly. The
		/// two scroll arrays are reference types, so writing an element through the shortcut still
		/// changes the host's array.
		/// </summary>
		private int _developerTroops => Ui._developerTroops;
		private GUIStyle _heading => Ui._heading;
		private GUIStyle _iconText => Ui._iconText;
		private GUIStyle _label => Ui._label;
		private GUIStyle _muted => Ui._muted;
		private BannerlordPlugin _p => Ui._p;
		private string _siegeBrowserCulture => Ui._siegeBrowserCulture;
		private Vector2[] _siegeClanScroll => Ui._siegeClanScroll;
		private GUIStyle _siegeCount => Ui._siegeCount;
		private CampaignUi.SiegeTestMode _siegeMode => Ui._siegeMode;
		private Vector2[] _siegeRosterScroll => Ui._siegeRosterScroll;
		private DeveloperSiegeSetup _siegeSetup => Ui._siegeSetup;
		private GUIStyle _small => Ui._small;

		internal DeveloperSiegeSetup SiegeSetup
		{
			get
			{
				// Created on first read and stored on the host, since the _siegeSetup shortcut
				// cannot be assigned.
				if (_siegeSetup == null)
					Ui._siegeSetup = DeveloperSiegeScenario.DefaultSetup(_p.Content);
				// The mode this tab fights is whatever its buttons say now, so re-read it on every read: no second
				// copy of the flags to keep in step with the buttons.
				_siegeSetup.Defend = _siegeMode == CampaignUi.SiegeTestMode.Defend;
				_siegeSetup.CampOnly = _siegeMode == CampaignUi.SiegeTestMode.Camp;
				return _siegeSetup;
			}
		}

		/// <summary>
		/// Returns true only when the start button was pressed and StartDeveloperSiege reported
		/// success. Every other path returns false, including an empty clan list.
		/// </summary>
		internal bool DrawDeveloperSiegeTab(Rect r)
		{
			var setup = SiegeSetup;
			var clans = DeveloperSiegeScenario.Clans(_p.Content);
			// With no clans, the fortress line and the pickers would have nothing to look up, so
			// the tab shows only a message.
			if (clans.Count == 0)
			{
				GUI.Label(new Rect(r.x, r.y, r.width, 40), "The continent scenario is unavailable, so there are no clans to test with.", _muted);
				return false;
			}

			// modes, icons and notes are parallel arrays indexed by the SiegeTestMode value.
			// Button i sets (SiegeTestMode)i, so their order must follow the enum's order.
			var modes = new[] { "Attack fortress", "Defend fortress", "Construction camp" };
			var icons = new[] { UiIcon.Sword, UiIcon.Shield, UiIcon.Engineering };
			var notes = new[]
			{
				"You attack the enemy clan's fortress: a prepared assault with one breach, one deployed tower and a ram.",
				"The enemy clan besieges your clan's fortress. You start positioning in the courtyard; their infantry work the ram.",
				"A prepared camp before the enemy clan's fortress with intact walls. Build engines, advance the map clock, then assault. F8 returns here."
			};
			// Buttons are 204 px wide and 214 px apart, so the three end at 632 px, before the
			// fortress line at 660.
			for (var i = 0; i < modes.Length; i++)
				if (Ui.TabButton(new Rect(r.x + i * 214, r.y, 204, 36), icons[i], modes[i], notes[i], true, (int)_siegeMode == i))
					Ui._siegeMode = (CampaignUi.SiegeTestMode)i;

			DrawSiegeFortressLine(new Rect(r.x + 660, r.y + 6, r.width - 660, 26), setup, clans);

			// The team panels sit 50 px below the top and leave 76 px for the footer. The columns
			// start at 0, 384 and 768, and the browser takes whatever width is left.
			var teamTop = r.y + 50;
			var teamHeight = r.height - 50 - 76;
			DrawSiegeTestSide(new Rect(r.x, teamTop, 372, teamHeight), 0, setup.Player, clans);
			DrawSiegeTestSide(new Rect(r.x + 384, teamTop, 372, teamHeight), 1, setup.Enemy, clans);
			DrawSiegeUnitBrowser(new Rect(r.x + 768, teamTop, r.width - 768, teamHeight), setup);

			// Bottom strip: the battle's size and clock choices, and the one button that starts it.
			var footY = r.yMax - 64;
			Ui.SectionLabel(new Rect(r.x, footY - 2, 120, 18), "Mix size");
			// The selected size is the one equal to _developerTroops, which is also the count the
			// Mix button passes to FactionMix.
			var sizes = new[] { 20, 50, 100 };
			for (var i = 0; i < sizes.Length; i++)
				if (Ui.Button(new Rect(r.x + i * 66, footY + 20, 60, 34), sizes[i].ToString(), true, _developerTroops == sizes[i]))
					Ui._developerTroops = sizes[i];
			Ui.Hint(new Rect(r.x, footY + 20, 192, 34), "How many troops a faction mix puts on a side: three quarters infantry and a quarter archers.");
			GUI.Label(new Rect(r.x + 212, footY + 18, 220, 40), "F8 · Camp tools\nF9 · End battle test", _muted);
			var hours = new[] { "Dawn", "Day", "Dusk", "Night" };
			// Parallel to hours. _siegeHour is compared exactly, so an hour not in this list
			// leaves no button highlighted.
			var hourValues = new[] { 6, 12, 19, 23 };
			Ui.SectionLabel(new Rect(r.x + 440, footY - 2, 160, 18), "Time of day");
			for (var t = 0; t < hours.Length; t++)
				if (Ui.Button(new Rect(r.x + 440 + t * 66, footY + 20, 60, 34), hours[t], true, Ui._siegeHour == hourValues[t]))
					Ui._siegeHour = hourValues[t];
			Ui.Hint(new Rect(r.x + 440, footY + 20, 258, 34), "The hour the test is fought at: dawn (06:00) and dusk (19:00) have a low, warm sun; night (23:00) is moonlit, with torches on the gate, towers and stairs. Campaign sieges use the campaign clock.");
			// Starting needs all four conditions. Separately, any non-empty reason from
			// SetupReason blocks the setup.
			var ready = _p.CfgDeveloperTools.Value && _p.Enabled && TabsAdapter.DatabaseReady && _p.DeveloperSceneReady;
			var blocked = DeveloperSiegeScenario.SetupReason(_p.Content, setup);
			// Shows the first thing that stops a start: tools disabled, then the database, then
			// the scene, then the setup reason. If nothing blocks, it shows the plugin's notice or
			// nothing.
			var status = _p.CfgDeveloperTools.Value
				? (TabsAdapter.DatabaseReady ? (_p.DeveloperSceneReady ? (blocked.Length > 0 ? blocked : (_p.Notice ?? "")) : "Waiting for TABS to return to the main menu…") : "Waiting for the TABS unit database…")
				: "Developer tools are disabled in the plugin settings.";
			GUI.Label(new Rect(r.x + 716, footY + 14, r.width - 716 - 300, 48), status, _small);
			// The tooltip shows the blocking reason instead of the mode's note. The label is built
			// from the mode name, giving for example "Start defend fortress".
			if (Ui.IconButton(new Rect(r.xMax - 290, footY + 12, 290, 46), icons[(int)_siegeMode], "Start " + modes[(int)_siegeMode].ToLowerInvariant(), blocked.Length > 0 ? blocked : notes[(int)_siegeMode], ready && blocked.Length == 0))
				if (_p.StartDeveloperSiege(setup.Copy(), Ui._siegeHour, false))
					return true;
			return false;
		}

		internal void DrawSiegeFortressLine(Rect r, DeveloperSiegeSetup setup, List<ClanStartDef> clans)
		{
			// The fortress the battle is fought over: the holding clan's fortress, whose culture decides what kind
			// of fortress it is.
			var holderId = setup.Defend ? setup.Player.ClanId : setup.Enemy.ClanId;
			var holder = clans.FirstOrDefault(c => c.Id == holderId);
			var fortId = DeveloperSiegeScenario.FortressOf(_p.Content, holderId);
			var fortress = _p.Content.Worlds.Values.SelectMany(w => w.Locations).FirstOrDefault(l => l.Id == fortId);
			// An unknown holder clan or fortress id draws nothing at all.
			if (holder == null || fortress == null)
				return;
			// The fortress's own culture wins, and the clan's culture is used only when it is
			// empty. "viking" gives a log fort in snow, "tribal" a log fort, and any other culture
			// a stone castle.
			var culture = string.IsNullOrEmpty(fortress.Culture) ? holder.Culture : fortress.Culture;
			var fortKind = culture == "viking" ? "log fort in snow" : culture == "tribal" ? "log fort" : "stone castle";
			Ui.IconValue(r, fortress.Type == SettlementType.Town ? UiIcon.Town : UiIcon.Castle, fortress.Name + " · " + fortKind,
				(setup.Defend ? "Your clan holds " : holder.Name + " holds ") + fortress.Name + " (" + fortress.Type.ToString().ToLowerInvariant() + ").\n"
				+ "The fortress's culture sets the battle's fortress: Viking and Tribal clans hold log forts, Viking in snow; everyone else holds a stone castle.", Ui.Muted);
		}

		/// <summary>
		/// field changes only texts: it gives the enemy the lord suffix and uses the warband hints
		/// instead of the siege ones. Every call here leaves it false.
		/// </summary>
		internal void DrawSiegeTestSide(Rect r, int index, DeveloperSiegeSide side, List<ClanStartDef> clans, bool field = false)
		{
			// One team's picker: its clan, then its troops with per-unit counters, and a way to fill in one faction's mix.
			Ui.Surface(r, false);
			var pad = r.x + 12;
			var width = r.width - 24;
			// No clan matching ClanId gives a muted swatch, "Choose a clan", no culture line and a
			// disabled Mix button.
			var clan = clans.FirstOrDefault(c => c.Id == side.ClanId);
			Ui.SectionLabel(new Rect(pad, r.y + 10, width, 18), index == 0 ? "Your side" : "Enemy side");
			Ui.Fill(new Rect(pad, r.y + 34, 22, 22), clan == null ? Ui.Muted : Ui.CachedHex(clan.Color));
			GUI.Label(new Rect(pad + 30, r.y + 30, width - 30, 28), clan?.Name ?? "Choose a clan", _heading);
			var culture = clan == null ? null : _p.Content.Cultures.Get(clan.Culture);
			GUI.Label(new Rect(pad + 30, r.y + 56, width - 30, 20), culture?.Name ?? "", _small);
			// Clan picker: a scrollable list of every clan, grouped by realm.
			var clanListRect = new Rect(pad, r.y + 82, width, 132);
			// Each realm takes one 22 px header row plus one 22 px row per clan. For example,
			// realms of 3 and 4 clans give (4 + 5) * 22 = 198 px.
			var realms = clans.GroupBy(c => c.Kingdom).ToList();
			var clanListHeight = realms.Sum(g => g.Count() + 1) * 22f;
			// Leaves 18 px for the vertical scrollbar.
			var clanContentWidth = clanListRect.width - 18;
			// Each side keeps its own scroll position, at index 0 or 1.
			_siegeClanScroll[index] = GUI.BeginScrollView(clanListRect, _siegeClanScroll[index], new Rect(0, 0, clanContentWidth, clanListHeight));
			var clanRowY = 0f;
			var realmTexts = _p.Content.Scenarios.Get("scenario.continent");
			foreach (var realm in realms)
			{
				// The realm name comes from the continent scenario, falling back to the kingdom
				// key when the scenario or the kingdom is missing.
				var realmName = realmTexts?.Kingdoms.FirstOrDefault(k => k.Id == realm.Key)?.Name ?? realm.Key;
				Ui.SectionLabel(new Rect(2, clanRowY + 3, clanContentWidth, 18), realmName);
				clanRowY += 22;
				foreach (var c in realm)
				{
					var row = new Rect(0, clanRowY, clanContentWidth, 22);
					var selected = c.Id == side.ClanId;
					if (selected)
						Ui.Fill(row, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.20f));
					// An invisible button covers the whole row. It is drawn after the highlight
					// and before the swatch and name, which stay visible on top. Clicking the clan
					// already chosen does nothing.
					if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && !selected)
						side.ClanId = c.Id;
					Ui.Fill(new Rect(8, clanRowY + 5, 12, 12), Ui.CachedHex(c.Color));
					GUI.Label(new Rect(28, clanRowY + 1, clanContentWidth - 30, 20), c.Name, selected ? _label : _small);
					clanRowY += 22;
				}
			}
			GUI.EndScrollView();

			var listTop = r.y + 224;
			Ui.Divider(pad, listTop - 4, width);
			// The player's side always adds " + you". The enemy side adds " + their lord" only in
			// field or defend mode, where a lord leads it.
			var playerSuffix = index == 0 ? " + you" : (field || _siegeMode == CampaignUi.SiegeTestMode.Defend ? " + their lord" : "");
			Ui.SectionLabel(new Rect(pad, listTop + 4, width - 150, 18), "Troops · " + side.Total + playerSuffix);
			if (field)
				Ui.Hint(new Rect(pad, listTop + 4, width - 150, 18), index == 0 ? "Your warband. Your character fights with them." : "The enemy lord's warband. The lord fights with them.");
			else
				Ui.Hint(new Rect(pad, listTop + 4, width - 150, 18), index == 0
					? "Your troops. Your character fights with them." + (_siegeMode == CampaignUi.SiegeTestMode.Defend ? " Defending, half of them garrison the fortress and half are your warband inside." : "")
					: _siegeMode == CampaignUi.SiegeTestMode.Defend ? "The besieging lord's troops. The lord fights with them." : "The fortress's garrison.");
			var cultureId = clan?.Culture ?? "";
			var cultureLabel = culture == null ? "the faction" : SiegeCultureLabel(culture);
			// Replaces the whole list with the culture's mix at the chosen size. It is disabled
			// without a clan, so the empty cultureId is never passed.
			if (Ui.IconButton(new Rect(r.xMax - 12 - 140, listTop - 2, 80, 28), UiIcon.Recruit, "Mix", "Fill this side with " + cultureLabel + "'s usual mix of " + _developerTroops + " troops (three quarters infantry, a quarter archers), replacing the list.", clan != null))
				side.Troops = DeveloperSiegeScenario.FactionMix(_p.Content, cultureId, _developerTroops);
			if (Ui.IconButton(new Rect(r.xMax - 12 - 54, listTop - 2, 54, 28), UiIcon.Close, "", "Remove every troop from this side.", side.Troops.Count > 0))
				side.Troops.Clear();
			var rosterRect = new Rect(pad, listTop + 30, width, r.yMax - listTop - 40);
			// Only positive counts are listed. The ids are copied to a list so that Remove and
			// Adjust can change side.Troops during the loop below.
			var troopIds = side.Troops.Where(t => t.Value > 0).Select(t => t.Key).ToList();
			var contentWidth = rosterRect.width - 18;
			// The content is at least as tall as the viewport, with 34 px per row.
			_siegeRosterScroll[index] = GUI.BeginScrollView(rosterRect, _siegeRosterScroll[index], new Rect(0, 0, contentWidth, Math.Max(rosterRect.height, troopIds.Count * 34)));
			if (troopIds.Count == 0)
				GUI.Label(new Rect(4, 8, contentWidth - 8, 60), "No troops yet. Add units from the browser on the right, or fill with the clan's mix.", _small);
			for (var i = 0; i < troopIds.Count; i++)
			{
				var id = troopIds[i];
				var unit = _p.Content.Units.Get(id);
				var rowRect = new Rect(0, i * 34, contentWidth, 30);
				Ui.Fill(rowRect, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, i % 2 == 0 ? 0.07f : 0f));
				// An id missing from the content falls back to the Party icon here and to the raw
				// id as its name.
				Ui.Icon(new Rect(4, rowRect.y + 6, 18, 18), unit == null ? UiIcon.Party : CampaignUi.CreationUnitIcon(unit), Ui.Muted);
				Ui.EnsureIconStyles();
				// The right-hand 172 px hold the counter: -5 at countWidth, then -, the count, +,
				// +5 and remove, ending at countWidth + 170.
				var countWidth = contentWidth - 172;
				GUI.Label(new Rect(28, rowRect.y + 4, countWidth - 32, 22), unit?.Name ?? id, _iconText);
				Ui.Hint(new Rect(0, rowRect.y, countWidth - 4, rowRect.height), SiegeUnitTip(unit, id));
				// Read before the buttons, so the number drawn this frame is the count from before
				// any click in this row.
				var have = side.Troops[id];
				if (Ui.Button(new Rect(countWidth, rowRect.y + 2, 28, 26), "-5", true))
					Adjust(side, id, -5);
				if (Ui.Button(new Rect(countWidth + 30, rowRect.y + 2, 22, 26), "-", true))
					Adjust(side, id, -1);
				// Built once on first use and kept on the host.
				if (_siegeCount == null)
					Ui._siegeCount = new GUIStyle(_iconText) { alignment = TextAnchor.MiddleCenter };
				GUI.Label(new Rect(countWidth + 54, rowRect.y + 2, 34, 26), have.ToString(), _siegeCount);
				if (Ui.Button(new Rect(countWidth + 88, rowRect.y + 2, 22, 26), "+", true))
					Adjust(side, id, 1);
				if (Ui.Button(new Rect(countWidth + 112, rowRect.y + 2, 28, 26), "+5", true))
					Adjust(side, id, 5);
				if (Ui.IconButton(new Rect(countWidth + 144, rowRect.y + 2, 26, 26), UiIcon.Close, "", "Remove " + (unit?.Name ?? id) + " from this side.", true))
					side.Troops.Remove(id);
			}
			GUI.EndScrollView();
		}

		/// <summary>
		/// Keeps every count between 0 and the room left under 200 on the side, and removes the
		/// entry at 0. A missing id counts as 0. Example: Total 198 with 10 of this unit and delta
		/// +5 gives spare = 200 - 188 = 12 and next = min(12, 15) = 12. A count of 3 with delta -5
		/// gives 0, so the entry is removed.
		/// </summary>
		internal static void Adjust(DeveloperSiegeSide side, string unitId, int delta)
		{
			side.Troops.TryGetValue(unitId, out var count);
			var spare = 200 - (side.Total - count);
			var next = Math.Max(0, Math.Min(spare, count + delta));
			if (next == 0)
				side.Troops.Remove(unitId);
			else
				side.Troops[unitId] = next;
		}

		/// <summary>
		/// Any one of the three conditions marks the unit as unable to climb. It is used both for
		/// the browser's "no ladders" note and for the tooltip line.
		/// </summary>
		internal static bool SiegeClimbs(UnitDef unit)
		{
			// Mounted units, cavalry and units with a workload of three or more cannot climb ladders or siege towers.
			return !unit.Mounted && unit.Role != TroopRole.Cavalry && unit.Workload < 3;
		}

		/// <summary>
		/// A null unit shows its id and a not-in-content line. A known unit shows name, role, tier,
		/// a mounted tag, any notes and the climbing warning.
		/// </summary>
		internal static string SiegeUnitTip(UnitDef unit, string id)
		{
			return unit == null
				? id + "\nNot in this mod's content."
				: unit.Name + " · " + unit.Role + " · tier " + unit.Tier + (unit.Mounted ? " · mounted" : "") + (string.IsNullOrEmpty(unit.Notes) ? "" : "\n" + unit.Notes)
					+ (SiegeClimbs(unit) ? "" : "\nCannot climb ladders or siege towers: attacking, it waits for a breach or the gate; defending, it holds the ground openings.");
		}

		/// <summary>
		/// For example, "Ab (Cd)" has length 7 and open at 2, and Substring(4, 2) gives "Cd". open
		/// &gt; 0 skips a name that starts with " (".
		/// </summary>
		internal static string SiegeCultureLabel(CultureDef culture)
		{
			// A name ending in a parenthesised part is labelled by that part; otherwise the TABS faction string is,
			// falling back to the name.
			var name = culture.Name ?? "";
			var open = name.IndexOf(" (", StringComparison.Ordinal);
			if (open > 0 && name.EndsWith(")", StringComparison.Ordinal))
				return name.Substring(open + 2, name.Length - open - 3);
			return string.IsNullOrEmpty(culture.TabsFaction) ? name : culture.TabsFaction;
		}

		internal void DrawSiegeUnitBrowser(Rect r, DeveloperSiegeSetup setup)
		{
			// The catalogue as an inspector: a faction per filter button and every unit they field, by tier, role
			// and name, with buttons to put five of a unit in either team.
			Ui.Surface(r, false);
			var pad = r.x + 12;
			var width = r.width - 24;
			Ui.SectionLabel(new Rect(pad, r.y + 10, width, 18), "Units");
			// Only cultures with at least one unit carrying a TabsUnitId become filter buttons.
			// Units without one never appear in the browser.
			var factions = _p.Content.Cultures.Where(c => _p.Content.Units.Any(u => u.Culture == c.Id && !string.IsNullOrEmpty(u.TabsUnitId))).ToList();
			// A stale or unset selection falls back to the first faction. With no factions it is
			// left as it is, and the list stays empty.
			if (factions.All(c => c.Id != _siegeBrowserCulture) && factions.Count > 0)
				Ui._siegeBrowserCulture = factions[0].Id;
			var columns = 3;
			// Three equal columns with 6 px gaps between them.
			var buttonWidth = (width - (columns - 1) * 6f) / columns;
			for (var i = 0; i < factions.Count; i++)
			{
				var culture = factions[i];
				var label = SiegeCultureLabel(culture);
				// Fills the buttons row by row: index i goes to column i % 3 and row i / 3, 30 px
				// apart.
				var bRect = new Rect(pad + (i % columns) * (buttonWidth + 6), r.y + 34 + (i / columns) * 30, buttonWidth, 26);
				var selected = culture.Id == _siegeBrowserCulture;
				if (Ui.Button(bRect, label, true, selected) && !selected)
				{
					Ui._siegeBrowserCulture = culture.Id;
					// Switching faction scrolls the unit list back to the top.
					Ui._siegeUnitScroll = Vector2.zero;
				}
				Ui.Hint(bRect, culture.Name);
			}
			// Starts below the button rows, which number ceil(count / 3). For example, 7 factions
			// make 3 rows, taking 90 px plus an 8 px gap.
			var listTop = r.y + 34 + (((factions.Count + columns - 1) / columns) * 30) + 8f;
			// Sorted by tier, then role, then name with ordinal comparison, so the order does not
			// depend on locale.
			var units = _p.Content.Units.Where(u => u.Culture == _siegeBrowserCulture && !string.IsNullOrEmpty(u.TabsUnitId)).OrderBy(u => u.Tier).ThenBy(u => u.Role).ThenBy(u => u.Name, StringComparer.Ordinal).ToList();
			var listRect = new Rect(pad, listTop, width, r.yMax - listTop - 10);
			var contentWidth = listRect.width - 18;
			Ui._siegeUnitScroll = GUI.BeginScrollView(listRect, Ui._siegeUnitScroll, new Rect(0, 0, contentWidth, Math.Max(listRect.height, units.Count * 44)));
			for (var i = 0; i < units.Count; i++)
			{
				var unit = units[i];
				var row = new Rect(0, i * 44, contentWidth, 40);
				Ui.Surface(row, false);
				Ui.Icon(new Rect(6, row.y + 10, 20, 20), CampaignUi.CreationUnitIcon(unit));
				Ui.EnsureIconStyles();
				var labelWidth = contentWidth - 32 - 132;
				GUI.Label(new Rect(32, row.y + 2, labelWidth, 20), unit.Name, _iconText);
				GUI.Label(new Rect(32, row.y + 20, labelWidth, 18), "Tier " + unit.Tier + " · " + unit.Role + (SiegeClimbs(unit) ? "" : " · no ladders"), _small);
				Ui.Hint(new Rect(0, row.y, contentWidth - 132, row.height), SiegeUnitTip(unit, unit.Id));
				// Disabled once a side reaches 200. Below that, Adjust clamps the add, so a side
				// at 198 gains only 2.
				if (Ui.Button(new Rect(contentWidth - 130, row.y + 7, 62, 26), "+5 you", setup.Player.Total < 200))
					Adjust(setup.Player, unit.Id, 5);
				if (Ui.Button(new Rect(contentWidth - 66, row.y + 7, 62, 26), "+5 foe", setup.Enemy.Total < 200))
					Adjust(setup.Enemy, unit.Id, 5);
			}
			GUI.EndScrollView();
		}
	}
}
