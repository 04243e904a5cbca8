/*
 * Gives the campaign UI one entry point: most members only pass the call on to the panel object of
 * the same name, and that panel keeps its own state. This file does its own work in two areas. For
 * map party figures, ChoosePartyFigures picks the visible parties nearest the view's centre,
 * ShowPartyFigure builds or moves a figure for each one (with at most one new build per frame,
 * counted through a shared counter), and SettlePartyFigures hides or destroys every figure not in
 * _partyFiguresShown, so that set must hold the current frame's ids before it runs. For culture, a
 * strip opens a panel where taking up a culture takes two presses and bringing one into the
 * campaign takes one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameMap;

namespace TabsBannerlord.Plugin;

internal sealed partial class CampaignUi
{
	/// <summary>
	/// The hideout, war, council, siege and village members below only forward to their panels,
	/// which decide what is drawn and what happens on a click.
	/// </summary>
	internal void DrawClanExpulsionConsequence(Rect r, float y, string clanId)
	{
		ClanAllegiancePanel.DrawClanExpulsionConsequence(r, y, clanId);
	}

	internal void DrawClanAllegianceConfirmation(Rect r)
	{
		ClanAllegiancePanel.DrawClanAllegianceConfirmation(r);
	}

	internal bool HideoutAssaultOpen => HideoutsPanel.HideoutAssaultOpen;

	internal float DrawHideoutSelection(Settlement s, float x, float y, float bw)
	{
		return HideoutsPanel.DrawHideoutSelection(s, x, y, bw);
	}

	internal void CloseHideoutAssault()
	{
		HideoutsPanel.CloseHideoutAssault();
	}

	internal void DrawHideoutAssault(float w, float h)
	{
		HideoutsPanel.DrawHideoutAssault(w, h);
	}

	internal void ShowHideoutChief()
	{
		HideoutsPanel.ShowHideoutChief();
	}

	internal bool SettlementAtWar(Settlement s, Clan owner)
	{
		return WarPanel.SettlementAtWar(s, owner);
	}

	internal void DrawEnemySettlementFrame(Vector2 pos, float size)
	{
		WarPanel.DrawEnemySettlementFrame(pos, size);
	}

	internal void DrawEnemySettlementBadge(Vector2 pos, float size)
	{
		WarPanel.DrawEnemySettlementBadge(pos, size);
	}

	/// <summary>
	/// Created on first access and reused after that; the panel is given this CampaignUi so it can
	/// draw with its helpers.
	/// </summary>
	internal MeetingPanel MeetingPanel => _meetingPanel ??= new MeetingPanel(this);

	internal bool MeetingOpen => MeetingPanel.MeetingOpen;

	internal void UpdateMeeting()
	{
		MeetingPanel.UpdateMeeting();
	}

	internal void CloseMeeting()
	{
		MeetingPanel.CloseMeeting();
	}

	internal void DrawMeeting(float w, float h)
	{
		MeetingPanel.DrawMeeting(w, h);
	}

	internal bool CouncilDiplomacyDecision(KingdomDecision decision) => CouncilDiplomacyPanel.CouncilDiplomacyDecision(decision);

	internal UiIcon CouncilDecisionIcon(KingdomDecision decision) => CouncilDiplomacyPanel.CouncilDecisionIcon(decision);

	internal string CouncilDiplomacySnapshot(string kingdomId, string targetId, long payment) => CouncilDiplomacyPanel.CouncilDiplomacySnapshot(kingdomId, targetId, payment);

	internal string CouncilDiplomacyConsequenceTooltip(KingdomDecision decision) => CouncilDiplomacyPanel.CouncilDiplomacyConsequenceTooltip(decision);

	internal void DrawCouncilDiplomacy(Rect r, string kingdomId)
	{
		CouncilDiplomacyPanel.DrawCouncilDiplomacy(r, kingdomId);
	}

	internal void DrawCouncilDiplomacyConfirmation(Rect r, KingdomDecision decision)
	{
		CouncilDiplomacyPanel.DrawCouncilDiplomacyConfirmation(r, decision);
	}

	internal bool SiegeConfirmationOpen => SiegesPanel.SiegeConfirmationOpen;

	internal bool SiegeHudVisible => SiegesPanel.SiegeHudVisible;

	internal Rect SiegeHudRect => SiegesPanel.SiegeHudRect;

	internal void ResetSiegeView()
	{
		SiegesPanel.ResetSiegeView();
	}

	internal bool DismissSiegeConfirmation()
	{
		return SiegesPanel.DismissSiegeConfirmation();
	}

	internal string SiegeStakes(Settlement settlement)
	{
		return SiegesPanel.SiegeStakes(settlement);
	}

	internal void DrawSiegeMapMarker(Settlement settlement, Vector2 position, float settlementSize)
	{
		SiegesPanel.DrawSiegeMapMarker(settlement, position, settlementSize);
	}

	internal void DrawSiegeHud()
	{
		SiegesPanel.DrawSiegeHud();
	}

	internal void DrawSiegeConfirmation(float w, float h)
	{
		SiegesPanel.DrawSiegeConfirmation(w, h);
	}

	internal void DrawVillageProduct(Settlement village, Vector2 pos, float markerSize)
	{
		VillageProductsPanel.DrawVillageProduct(village, pos, markerSize);
	}

	// The parties drawn as real figures: this frame's on-screen map parties nearest the
	// middle of the view, capped at the configured amount.
	private HashSet<string> ChoosePartyFigures()
	{
		Vector2 middle = new(_mapRect.width / 2f, _mapRect.height / 2f);
		List<(string id, float dist)> candidates = new();
		foreach (Party other in C.State.Parties)
		{
			// The player's own party, siege defenders and parties neither Moving nor Engaged are
			// skipped. So are parties the player does not know of or that are hidden on the map,
			// so a figure never shows a party the markers would not.
			if (other.Id == C.State.PlayerPartyId) continue;
			if (other.Kind == PartyKind.SiegeDefender) continue;
			if (other.State != PartyState.Moving && other.State != PartyState.Engaged) continue;
			if (!C.IsKnownToPlayer(other) || C.HiddenOnMap(other)) continue;
			Vector2 s = WorldToScreen(PartyDisplayPosition(other));
			if (!MapPointVisible(s)) continue;
			candidates.Add((other.Id, Vector2.Distance(s, middle)));
		}
		// The configured amount is used, or MaxPartyFigures if there is no config entry, clamped
		// to 0..40: a setting of 0 turns figures off, and 100 gives 40.
		int cap = Mathf.Clamp(_p.CfgPartyFigures?.Value ?? MaxPartyFigures, 0, 40);
		// Ties in distance are broken by ordinal id, so the same parties win from frame to frame.
		// For example, with distances 10, 10 and 30 and a cap of 2, the two parties at 10 are kept
		// in id order and the one at 30 is dropped.
		var chosen = candidates.OrderBy(x => x.dist).ThenBy(x => x.id, StringComparer.Ordinal).Take(cap).Select(x => x.id);
		return new HashSet<string>(chosen, StringComparer.Ordinal);
	}

	// Which unit's troops this party's figure wears: its most-numerous ordinary line troop,
	// else the basic troop of its clan's culture.
	private UnitDef FigureUnit(Party p)
	{
		// Only stacks with healthy troops count, largest first; ties go by ordinal unit id, so the
		// same unit is picked each time.
		foreach (TroopStack stack in p.Troops.Stacks.Where(s => s.Healthy > 0).OrderByDescending(s => s.Healthy).ThenBy(s => s.UnitId, StringComparer.Ordinal))
		{
			UnitDef unit = C.UnitDef(stack.UnitId);
			// Stacks whose unit is unknown, has no TABS unit id, takes more than one slot, is
			// mounted or has a Workload above 2.0 are passed over in favour of the next stack.
			if (unit == null || string.IsNullOrEmpty(unit.TabsUnitId) || unit.Slots != 1 || unit.Mounted || unit.Workload > 2.0) continue;
			// A unit whose TABS blueprint cannot be found is passed over as well.
			if (TabsAdapter.Blueprint(unit.TabsUnitId) == null) continue;
			return unit;
		}
		// A missing clan gives an empty culture id, so the lookups come back null rather than
		// throwing; no culture or an empty basic troop returns null, and then the caller draws no
		// figure.
		string basicTroop = C.Content.Cultures.Get(C.State.Clans.Get(p.ClanId)?.CultureId ?? "")?.BasicTroop;
		return string.IsNullOrEmpty(basicTroop) ? null : C.UnitDef(basicTroop);
	}

	// Shows a party's figure on the map, walking along its path while time flows; building
	// a new figure uses up the frame's single build.
	private bool ShowPartyFigure(Party p, ref int builds)
	{
		// Until the TABS database is ready, no figure is created and the party counts as not
		// shown.
		if (!TabsAdapter.DatabaseReady) return false;
		// The figure object is made once per party id and cached. Making it is not counted against
		// builds; only a NeedsBuild check is.
		if (!_partyFigures.TryGetValue(p.Id, out MapHeroFigure fig)) _partyFigures[p.Id] = fig = new MapHeroFigure("Party " + p.Id, 0.06666667f);
		Vec2 centre = PartyDisplayPosition(p);
		MovementOrder order = p.Order;
		// The figure walks only while time flows, the party is Moving with a path, and its wait
		// minute has passed; otherwise it stands.
		bool walking = C.IsTimeFlowing && p.State == PartyState.Moving && order.HasPath && p.WaitUntilMinute <= C.State.Clock.Minute;
		// The facing point is the current waypoint. PathIndex is clamped to the last index, so an
		// index past the end still gives the final point; with no path the party's own position is
		// used.
		Vec2 forward = order.HasPath ? order.Path[Math.Min(order.PathIndex, order.Path.Count - 1)] : centre;
		// A living leader with a unit of his own is drawn as that hero; any other party
		// shows its troop unit.
		Hero leader = C.State.Heroes.Get(p.LeaderHeroId);
		bool ok;
		if (leader is { State: HeroState.Alive } && !string.IsNullOrEmpty(leader.UnitId))
		{
			// builds is shared by reference across every party in the frame. The first figure that
			// needs building raises it to 1, and any later one that also needs building returns
			// false and waits for a following frame.
			if (fig.NeedsBuild(C, leader))
			{
				// The return here skips the update of _partyFigureSeen, so a figure waiting for
				// its build ages just like an unseen one.
				if (builds > 0) return false;
				builds++;
			}
			// A hero figure is placed with followTerrain off.
			ok = fig.Show(_mapView, C, leader, centre, walking, forward, _mapYaw, Time.unscaledDeltaTime, followTerrain: false);
		}
		else
		{
			UnitDef unit = FigureUnit(p);
			if (unit == null) return false;
			// Troop figures are always built and shown for Team.Blue.
			if (fig.NeedsBuild(unit, Team.Blue))
			{
				if (builds > 0) return false;
				builds++;
			}
			ok = fig.ShowUnit(_mapView, C, unit, Team.Blue, centre, walking, forward, _mapYaw, Time.unscaledDeltaTime);
		}
		// The seen time changes only on a successful show; SettlePartyFigures measures how long a
		// figure has gone unseen from this stamp.
		if (ok) _partyFigureSeen[p.Id] = Time.unscaledTime;
		return ok;
	}

	// A figure not shown this frame is hidden, and destroyed once it has gone unseen
	// for longer than PartyFigureForget.
	private void SettlePartyFigures()
	{
		// The entries are copied first because the loop removes from _partyFigures while it runs.
		foreach (var kv in _partyFigures.ToList())
		{
			if (_partyFiguresShown.Contains(kv.Key)) continue;
			kv.Value.Hide();
			// A figure with no seen stamp is destroyed the first time it is not shown. Otherwise,
			// with a stamp at time 100, it stays hidden but kept until unscaled time passes 100
			// plus PartyFigureForget.
			if (!_partyFigureSeen.TryGetValue(kv.Key, out float seen) || Time.unscaledTime - seen > PartyFigureForget)
			{
				kv.Value.Dispose();
				_partyFigures.Remove(kv.Key);
				_partyFigureSeen.Remove(kv.Key);
			}
		}
	}

	/// <summary>
	/// Gives true and a screen point only when the party was shown this frame and its figure
	/// reports Shown. The point is projected HeadLift plus 0.12 above the party's display position;
	/// on false, head is left at default.
	/// </summary>
	internal bool PartyFigureHead(Party p, out Vector2 head)
	{
		head = default;
		if (p == null || _mapView == null || !_partyFiguresShown.Contains(p.Id) || !_partyFigures.TryGetValue(p.Id, out MapHeroFigure fig) || !fig.Shown) return false;
		head = _mapView.Project(PartyDisplayPosition(p), fig.HeadLift + 0.12f);
		return true;
	}

	/// <summary>
	/// Every figure is disposed and all three collections are cleared, so the next frame starts
	/// from nothing and makes its figures anew.
	/// </summary>
	internal void DisposePartyFigures()
	{
		foreach (MapHeroFigure fig in _partyFigures.Values) fig.Dispose();
		_partyFigures.Clear();
		_partyFigureSeen.Clear();
		_partyFiguresShown.Clear();
	}

	internal void ResetCaravanView()
	{
		CaravansPanel.ResetCaravanView();
	}

	internal void DrawEconomyCaravans(Rect r)
	{
		CaravansPanel.DrawEconomyCaravans(r);
	}

	internal string ArmyMarkerDetail(Party p)
	{
		return PactsPanel.ArmyMarkerDetail(p);
	}

	internal string ArmyDistanceLabel(Party party, out string tip)
	{
		return PactsPanel.ArmyDistanceLabel(party, out tip);
	}

	internal static string WarBalanceLabel(double advantage) => TabsBannerlord.Plugin.PactsPanel.WarBalanceLabel(advantage);

	internal string PactSummary(string faction, string other)
	{
		return PactsPanel.PactSummary(faction, other);
	}

	internal void DrawPendingCall(Rect r, CallToWarRequest call)
	{
		PactsPanel.DrawPendingCall(r, call);
	}

	internal void DrawPeaceNegotiation(Rect r)
	{
		PactsPanel.DrawPeaceNegotiation(r);
	}

	internal void DrawCallToWar(Rect r)
	{
		PactsPanel.DrawCallToWar(r);
	}

	internal Rect DrawArmyViewSwitch(Rect r)
	{
		return PactsPanel.DrawArmyViewSwitch(r);
	}

	internal void DrawRealmArmies(Rect r)
	{
		PactsPanel.DrawRealmArmies(r);
	}

	/// <summary>
	/// Created lazily on first use and kept, like MeetingPanel.
	/// </summary>
	internal CreationRealmsPanel CreationRealmsPanel => _creationRealmsPanel ??= new CreationRealmsPanel(this);

	internal void DrawCreationRealms(Rect left, Rect side)
	{
		CreationRealmsPanel.DrawCreationRealms(left, side);
	}

	internal void RefreshCreationFactions()
	{
		CreationRealmsPanel.RefreshCreationFactions();
	}

	internal List<string> CreationRealmIds()
	{
		return CreationRealmsPanel.RealmIds();
	}

	internal RealmPlan CreationRealmPlan()
	{
		return CreationRealmsPanel.Plan();
	}

	internal bool CreationCultureAllowed(string cultureId)
	{
		return CreationRealmsPanel.CultureAllowed(cultureId);
	}

	internal void AddCreationRealms(NewCampaignOptions options)
	{
		CreationRealmsPanel.AddToOptions(options);
	}

	internal void UpdateMapLighting()
	{
		DayNightPanel.UpdateMapLighting();
	}

	internal void DrawNightSight()
	{
		DayNightPanel.DrawNightSight();
	}

	internal UiIcon ClockIcon()
	{
		return DayNightPanel.ClockIcon();
	}

	internal string DayNightLine()
	{
		return DayNightPanel.DayNightLine();
	}

	internal void DrawCreationBanner(Rect r, string color, string symbol, string emblemColor = "")
	{
		CharacterBannerPanel.DrawCreationBanner(r, color, symbol, emblemColor);
	}

	internal void DrawClanBanner(Rect r, string color, string symbol, string emblemColor = "", float alpha = 1f)
	{
		CharacterBannerPanel.DrawClanBanner(r, color, symbol, emblemColor, alpha);
	}

	internal string DrawColourBars(Rect r, int slot, string hex, Color shown)
	{
		return CharacterBannerPanel.DrawColourBars(r, slot, hex, shown);
	}

	internal static string CreationEmblemName(string symbol) => TabsBannerlord.Plugin.CharacterBannerPanel.CreationEmblemName(symbol);

	internal void DrawCreationEmblem(Rect r, string symbol, Color color)
	{
		CharacterBannerPanel.DrawCreationEmblem(r, symbol, color);
	}

	// Opens the culture panel and reloads the custom factions on offer; taking up a culture needs a second press.
	internal void OpenCulture()
	{
		// Opening always resets the scroll, clears any choice waiting for its second press and
		// clears old feedback.
		_cultureOpen = true;
		_cultureScroll = Vector2.zero;
		_cultureConfirm = "";
		_panelFeedback = "";
		_panelFeedbackUntil = 0f;
		// If reading the catalogue throws, the panel still opens with an empty list, and the
		// exception message is kept to explain why nothing custom is offered.
		try { _cultureFactions = FactionCatalogue.Read(out _cultureFactionProblem); }
		catch (Exception e) { _cultureFactions = new List<CustomFactionDef>(); _cultureFactionProblem = e.Message; }
	}

	internal void CloseCulture()
	{
		// Clearing the pending choice here means a reopened panel never starts with a button
		// already set to pay.
		_cultureOpen = false;
		_cultureConfirm = "";
	}

	internal void DrawCultureStrip(Rect r, Settlement s)
	{
		Surface(r);
		string own = C.CultureName(C.State.PlayerClan?.CultureId);
		Icon(new Rect(r.x + 14f, r.y + 10f, 26f, 26f), UiIcon.Flag, Brass);
		// The longer explanation goes into the label's tooltip, so the strip stays one line.
		string says = $"Its people: {C.SettlementCultureText(s)}.   Your clan: {own}.";
		string tell = "A town or castle you hold slowly takes on your clan's culture, up to 25% over about 60 days, and that share of its new recruits are your culture's troops. Lose it and what it took on fades away.";
		GUI.Label(new Rect(r.x + 50f, r.y + 6f, r.width - 280f, 34f), new GUIContent(says, tell), _label);
		if (IconButton(new Rect(r.xMax - 214f, r.y + 3f, 206f, 40f), UiIcon.Flag, "Culture", "Take up another culture for your clan (in any town), or bring a culture into this campaign."))
			OpenCulture();
	}

	internal void DrawCulturePanel(float w, float h)
	{
		// Without a campaign controller there is nothing to show, so the panel closes itself.
		if (C == null) { _cultureOpen = false; return; }
		Dim(w, h);
		Rect panel = Center(w, h, 1000, 720);
		Document(panel, PaperKind.Charter, CachedHex(C.Content.Cultures.Get(C.State.PlayerClan.CultureId ?? "")?.Color ?? "#888888"));
		long cost = C.CultureChangeCost();
		PanelHeading(panel, "Culture", "Your clan is " + C.CultureName(C.State.PlayerClan.CultureId), $"Take up another culture for {cost:N0} denars in any town. Your towns and castles slowly become up to a quarter of it.");

		List<string> cultures = C.CampaignCultureIds();
		List<string> addable = C.AddableBuiltInCultures();
		HashSet<string> have = new(cultures, StringComparer.Ordinal);
		// Custom factions whose culture id is already in the campaign are left out, so each
		// culture is offered only once.
		List<CustomFactionDef> modded = _cultureFactions.Where(f => !have.Contains(CustomFactions.CultureId(f))).ToList();

		float innerW = 928f, rowH = 56f;
		// Estimated scroll height: a 30 header, one row per campaign culture, 60 for the second
		// heading and note, at least one row (the empty message) and a 40 margin. With 3 cultures,
		// 2 addable and 0 modded this is 30+168+60+112+40 = 410, below the view's 468
		// (720-132-120), so nothing scrolls.
		float contentH = 30f + cultures.Count * rowH + 60f + System.Math.Max(1, addable.Count + modded.Count) * rowH + 40f;
		Rect view = new(panel.x + 24f, panel.y + 132f, 952f, panel.height - 132f - 120f);
		_cultureScroll = GUI.BeginScrollView(view, _cultureScroll, new Rect(0f, 0f, innerW, System.Math.Max(view.height, contentH)));

		float y = 0f;
		SectionLabel(new Rect(0f, y, innerW, 22f), "CULTURES IN THIS CAMPAIGN");
		y += 30f;
		foreach (string id in cultures)
		{
			CultureDef def = C.Content.Cultures.Get(id);
			// Counts only towns and castles of this culture; villages do not show in the note.
			int held = C.State.Settlements.Count(s => s.CultureId == id && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle));
			string note = id == C.State.PlayerClan.CultureId ? "Your clan's culture"
				: held > 0 ? held + (held == 1 ? " town or castle" : " towns and castles")
				: "Brought in: no towns or lords of its own";
			CultureRow(new Rect(0f, y, innerW, rowH - 8f), def, note);
			string why = C.CultureChangeReason(id);
			// A row is armed only while it is the pending choice and no reason blocks the change.
			// If a reason appears after the first press, the row falls back to unarmed.
			bool armed = _cultureConfirm == id && why.Length == 0;
			string label = id == C.State.PlayerClan.CultureId ? "Yours" : armed ? "Pay " + cost.ToString("N0") : "Take it up";
			string tip = why.Length > 0 ? why
				: armed ? "Click again to pay " + cost.ToString("N0") + " denars and become " + def?.Name + "."
				: "Make your clan " + def?.Name + " for " + cost.ToString("N0") + " denars. The troops you have stay; your fiefs start taking on the new culture.";
			// The button is enabled only when CultureChangeReason gives an empty string, and the
			// reason becomes its tooltip.
			if (IconButton(new Rect(innerW - 214f, y + 4f, 206f, 40f), id == C.State.PlayerClan.CultureId ? UiIcon.Person : UiIcon.Flag, label, tip, why.Length == 0, armed))
			{
				// The first press arms this row; since only one id is stored, any other armed row
				// is disarmed. The second press clears the choice before calling
				// ChangePlayerCulture and shows the result through CommandFeedback.
				if (!armed) _cultureConfirm = id;
				else { _cultureConfirm = ""; CommandFeedback(C.ChangePlayerCulture(id)); }
			}
			y += rowH;
		}

		y += 14f;
		SectionLabel(new Rect(0f, y, innerW, 22f), "BRING A CULTURE INTO THIS CAMPAIGN");
		y += 24f;
		GUI.Label(new Rect(0f, y, innerW, 22f), "Free, and it stays for the rest of the campaign. It gets no towns or lords, but your clan can take it up and spread it to your fiefs.", _small);
		y += 30f;
		// When there is nothing to bring in, a catalogue read problem is shown in place of the
		// note about custom factions.
		if (addable.Count + modded.Count == 0)
		{
			GUI.Label(new Rect(0f, y + 8f, innerW, 40f), "Every realm's culture is already here" + (_cultureFactionProblem.Length > 0 ? ". " + _cultureFactionProblem : ", and TABS has no custom factions to offer (make one in TABS's faction creator, or install a mod that adds one)."), _muted);
			y += rowH;
		}
		foreach (string id in addable)
		{
			CultureDef def = C.Content.Cultures.Get(id);
			CultureRow(new Rect(0f, y, innerW, rowH - 8f), def, "A realm left out when this campaign began");
			// Built-in cultures have no reason check here, so their button is always enabled;
			// CommandFeedback reports whatever AddBuiltInCulture returns.
			if (IconButton(new Rect(innerW - 214f, y + 4f, 206f, 40f), UiIcon.Plus, "Bring in", "Bring the " + def?.Name + " culture into this campaign."))
				CommandFeedback(C.AddBuiltInCulture(id));
			y += rowH;
		}
		foreach (CustomFactionDef f in modded)
		{
			string why = C.AddCustomCultureReason(f);
			// A temporary CultureDef carries only the faction's name and colour so CultureRow can
			// draw it like any other culture; a source of "creator" chooses the faction-creator
			// note.
			CultureRow(new Rect(0f, y, innerW, rowH - 8f), new CultureDef { Name = f.Name, Color = f.Color }, (f.Source == "creator" ? "From TABS's faction creator" : "From a mod") + " · " + f.Units.Count + (f.Units.Count == 1 ? " unit" : " units"));
			// The button is disabled whenever AddCustomCultureReason gives a reason, and that
			// reason becomes the tooltip.
			if (IconButton(new Rect(innerW - 214f, y + 4f, 206f, 40f), UiIcon.Plus, "Bring in", why.Length > 0 ? why : "Bring " + f.Name + " into this campaign as a culture, its units as its troops.", why.Length == 0))
				CommandFeedback(C.AddCustomCulture(f));
			y += rowH;
		}
		// This must pair with BeginScrollView before the feedback, footer and buttons below are
		// drawn in panel coordinates.
		GUI.EndScrollView();

		PanelFeedback(new Rect(panel.x + 24f, panel.yMax - 110f, 952f, 36f));
		PanelFooter(panel);
		if (IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 190f, 44f), UiIcon.Back, "Close", "Close. [Escape]"))
			CloseCulture();
		IconValue(new Rect(panel.xMax - 300f, panel.yMax - 58f, 276f, 30f), UiIcon.Gold, C.State.PlayerClan.Gold.ToString("N0"), "Your clan treasury");
	}

	/// <summary>
	/// A null def is drawn with a grey swatch and "?" as its name.
	/// </summary>
	private void CultureRow(Rect r, CultureDef def, string note)
	{
		Surface(r);
		Rect swatch = new(r.x + 12f, r.y + 10f, 8f, r.height - 20f);
		Fill(swatch, CachedHex(def?.Color ?? "#888888"));
		GUI.Label(new Rect(r.x + 34f, r.y + 2f, r.width - 280f, 26f), def?.Name ?? "?", _label);
		GUI.Label(new Rect(r.x + 34f, r.y + 24f, r.width - 280f, 22f), note, _small);
	}

	/// <summary>
	/// The crime, name-link, story, town-visit and developer members below only forward to their
	/// panels.
	/// </summary>
	internal void Announce(string text)
	{
		CrimePanel.Announce(text);
	}

	internal bool CrimeGateOpen => CrimePanel.CrimeGateOpen;

	internal void DrawCrimeGate(float w, float h)
	{
		CrimePanel.DrawCrimeGate(w, h);
	}

	internal void DrawSettlementUnderworld(Rect body, Settlement s)
	{
		CrimePanel.DrawSettlementUnderworld(body, s);
	}

	internal void DrawExecuteButton(Rect r, string heroId, bool inDungeon)
	{
		CrimePanel.DrawExecuteButton(r, heroId, inDungeon);
	}

	internal void DrawExecutionHud(BattleSession b, float w, float h)
	{
		CrimePanel.DrawExecutionHud(b, w, h);
	}

	internal void DrawCrimeMissionHud(BattleSession b, Rect bar, float w, float h)
	{
		CrimePanel.DrawCrimeMissionHud(b, bar, w, h);
	}

	internal bool NamePromptOpen => NameLinksPanel.NamePromptOpen;

	internal void CloseNamePrompt()
	{
		NameLinksPanel.CloseNamePrompt();
	}

	internal void EncyclopediaName(Rect r, string name, GUIStyle style, string personId)
	{
		NameLinksPanel.EncyclopediaName(r, name, style, personId);
	}

	internal void DrawEncyclopediaName(Rect r, string name, GUIStyle style)
	{
		NameLinksPanel.DrawEncyclopediaName(r, name, style);
	}

	internal void EncyclopediaNameInput(Rect r, string name, GUIStyle style, string personId)
	{
		NameLinksPanel.EncyclopediaNameInput(r, name, style, personId);
	}

	internal void HandleNamePromptInput(float w, float h)
	{
		NameLinksPanel.HandleNamePromptInput(w, h);
	}

	internal void NameLink(Rect hit, string name, string link)
	{
		NameLinksPanel.NameLink(hit, name, link, -1f);
	}

	internal void LabelLink(Rect r, GUIContent content, GUIStyle style, string name, string link)
	{
		NameLinksPanel.LabelLink(r, content, style, name, link);
	}

	internal void IconValueLink(Rect r, UiIcon icon, string value, string tooltip, Color? tint, string name, string link)
	{
		NameLinksPanel.IconValueLink(r, icon, value, tooltip, tint, name, link);
	}

	internal void CloseEncyclopedia()
	{
		NameLinksPanel.CloseEncyclopedia();
	}

	internal void DrawNamePrompt(float w, float h)
	{
		NameLinksPanel.DrawNamePrompt(w, h);
	}

	internal bool StoryOpen => StoryPanel.StoryOpen;

	internal void OpenStory(string kind, string id)
	{
		StoryPanel.OpenStory(kind, id);
	}

	internal void CloseStory()
	{
		StoryPanel.CloseStory();
	}

	internal void ShowPendingEvent()
	{
		StoryPanel.ShowPendingEvent();
	}

	internal void DrawStory(float w, float h)
	{
		StoryPanel.DrawStory(w, h);
	}

	internal bool DismissStory()
	{
		return StoryPanel.DismissStory();
	}

	internal void DrawTownVisitButton(Rect panel, Settlement s)
	{
		TownVisitPanel.DrawTownVisitButton(panel, s);
	}

	internal void DrawTownVisitHud(BattleSession b, float w, float h)
	{
		TownVisitPanel.DrawTownVisitHud(b, w, h);
	}

	internal bool DrawDeveloperSiegeTab(Rect r)
	{
		return DeveloperSiegePanel.DrawDeveloperSiegeTab(r);
	}

	/// <summary>
	/// Theme colours are read from ThemePanel on every access, so a theme change shows at once
	/// wherever these are used.
	/// </summary>
	internal Color Paper => ThemePanel.Paper;

	internal Color Muted => ThemePanel.Muted;

	internal Color Brass => ThemePanel.Brass;

	internal Color Ink => ThemePanel.Ink;

	internal Color Edge => ThemePanel.Edge;

	internal Color Rubric => ThemePanel.Rubric;

	internal Color Loss => ThemePanel.Loss;

	internal void InitializeTheme()
	{
		ThemePanel.InitializeTheme();
	}

	internal void OnWood()
	{
		ThemePanel.OnWood();
	}

	internal void OnPaper()
	{
		ThemePanel.OnPaper();
	}

	/// <summary>
	/// Draws a paper background of the given kind, with a ribbon only when a colour is given.
	/// </summary>
	internal void Document(Rect r, PaperKind kind, Color? ribbon = null)
	{
		ThemePanel.Document(r, kind, ribbon);
	}
}
