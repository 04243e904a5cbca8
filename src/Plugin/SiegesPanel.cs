using System;
using UnityEngine;
using COM = TabsBannerlord.Core.Common;
using Camp = TabsBannerlord.Core.Campaign.Campaign;
using Types = TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin {
	/// <summary>Siege HUD and capture review. Own file; holds CampaignUi.</summary>
	internal sealed class SiegesPanel {
		private readonly CampaignUi Ui;
		internal SiegesPanel(CampaignUi host) { Ui = host; }
		// ---- Host contract -----------------------------------------
		private Camp C => Ui.C;
		/// <summary>
		/// These getters only read host state. Every write goes to the Ui fields directly, so
		/// CampaignUi keeps ownership.
		/// </summary>
		private GUIStyle _heading => Ui._heading;
		private bool _mapPointerOverUi => Ui._mapPointerOverUi;
		private GUIStyle _muted => Ui._muted;
		private int _siegeBuildSlot => Ui._siegeBuildSlot;
		private CampaignUi.SiegeReviewAction _siegeReviewAction => Ui._siegeReviewAction;
		private string _siegeReviewId => Ui._siegeReviewId;
		private string _siegeReviewOwner => Ui._siegeReviewOwner;
		private Types.SiegeCapturePolicy _siegeReviewPolicy => Ui._siegeReviewPolicy;
		private string _siegeReviewSettlement => Ui._siegeReviewSettlement;
		private bool _siegeWorksExpanded => Ui._siegeWorksExpanded;
		private string _siegeWorksId => Ui._siegeWorksId;
		private UiSkin _skin => Ui._skin;
		internal bool SiegeConfirmationOpen => _siegeReviewAction != CampaignUi.SiegeReviewAction.None;
		internal bool SiegeHudVisible => (C?.PlayerSiege is not null) && (C.PlayerSiege.Stage != Types.SiegeStage.Ended);
		internal Rect SiegeHudRect {
			get {
				var clock = Ui.MapClockRect;
				// Collapsed: 330 wide, centred on the clock. Its bottom is 8 px above the clock,
				// since 146 − 138 = 8.
				if (!Ui.SiegeWorksExpanded) return new Rect(clock.center.x - 165f, clock.y - 146f, 330f, 138f);
				var map = Ui._mapRect;
				const float left = 24f, right = 338f, bottom = 8f, preferred = 420f, minimumArrivalHeight = 640f;
				// Never narrower than 640, even if that crosses the 338 px right margin.
				float x = map.x + left, width = Mathf.Max(minimumArrivalHeight, (map.xMax - right) - x);
				// HUD panel sits above the map clock.
				float arrivalsBottom = clock.y - bottom;
				// Expanded height stays between 420 and 900, with the bottom 8 px above the clock.
				// With map.y 0 and clock.y 800: 792 − 96 = 696, so the top sits at 96. If only 300
				// is available, 420 is used and the panel reaches past map.y + 96.
				float h = Mathf.Clamp(arrivalsBottom - (map.y + 96f), preferred, 900f);
				return new Rect(x, arrivalsBottom - h, width, h);
			}
		}
		internal void ResetSiegeView() {
			Ui._siegeReviewAction = CampaignUi.SiegeReviewAction.None;
			Ui._siegeReviewPolicy = Types.SiegeCapturePolicy.Occupy;
			Ui._siegeReviewId = Ui._siegeReviewSettlement = Ui._siegeReviewOwner = "";
			Ui.ResetSiegeWorksView();
		}
		/// <summary>
		/// Returns false when nothing was open, so the caller can still use the input, for example
		/// Escape.
		/// </summary>
		internal bool DismissSiegeConfirmation() {
			if (!SiegeConfirmationOpen) return false;
			ResetSiegeView();
			return true;
		}
		/// <summary>
		/// The 360 here must stay in step with the 360-minute preparation used in the HUD.
		/// </summary>
		internal string SiegeStakes(Types.Settlement settlement)
			=> $"Besiege {settlement.Name}. Prepare a camp for {CampaignUi.RaidTime(360L)} after you arrive. Queue artillery, two towers and a ram; engineering speeds them up once camp is made. Knock out their engines, then the walls, before you storm or demand surrender. You still eat, and can be attacked. Win and it's yours, with its villages under the same owner. Choose to occupy or pillage before you commit. Pull out and you lose the camp and engines.";
		internal void BeginSiegeReview(CampaignUi.SiegeReviewAction action) {
			var s = C.PlayerSiege;
			if (s is null || s.Stage != Types.SiegeStage.Ready) return;
			// Repeats the checks that enable the Assault and Surrender buttons, so a review opens
			// only for a ready siege with an empty reason.
			if ((action == CampaignUi.SiegeReviewAction.Assault ? C.SiegeAssaultReason() : C.SiegeSurrenderReason()).Length > 0) return;
			Ui._siegeReviewAction = action;
			// Every new review starts on Occupy, whatever was picked last time.
			Ui._siegeReviewPolicy = Types.SiegeCapturePolicy.Occupy;
			// Saved so DrawSiegeConfirmation can tell if the siege changed under the open review.
			Ui._siegeReviewId = s.Id; Ui._siegeReviewSettlement = s.SettlementId; Ui._siegeReviewOwner = s.OwnerClanId;
		}
		internal void DrawSiegeMapMarker(Types.Settlement settlement, Vector2 position, float settlementSize) {
			var siege = C.SiegeForSettlement(settlement.Id);
			if (siege is null || siege.Stage == Types.SiegeStage.Ended) return;
			// Leaves out the tooltip while the pointer is over UI.
			var r = new Rect(position.x + settlementSize / 2 + 5, position.y - 12, 24, 24); _skin.Token(new Rect(r.x - 2, r.y - 2, 28, 28), UiSkin.Vermilion); Ui.Icon(new Rect(r.x + 2, r.y + 2, 20, 20), UiIcon.Siege, Ui.Brass, _mapPointerOverUi ? null : (siege.Stage == Types.SiegeStage.Marching ? "Siege army approaching " : "Siege of ") + settlement.Name);
		}
		internal void DrawSiegeHud() {
			// Releases the camp view whenever the works panel is not on screen. This runs before
			// the early return, so it also happens when no siege is left.
			if (!SiegeHudVisible || !Ui.SiegeWorksExpanded) Ui.SiegeWorksPanel.DisposeCampView();
			if (!SiegeHudVisible) return;
			var s = C.PlayerSiege; var town = C.State.Settlements.Get(s.SettlementId); var sp = C.State.PlayerParty; if (town is null || sp is null) return;
			bool marching = s.Stage == Types.SiegeStage.Marching, ready = s.Stage == Types.SiegeStage.Ready, assault = s.Stage == Types.SiegeStage.Assault;
			// A different siege id means a new siege. The build slot goes back to -1 so a
			// selection from the previous siege never carries over.
			if (_siegeWorksId != s.Id) { Ui._siegeWorksId = s.Id; Ui._siegeBuildSlot = -1; }
			// Reads the expanded flag and build slot once, before the buttons below can toggle
			// them. Rect b was sized for that state, so a toggle this frame only shows up next
			// frame.
			bool expanded = Ui.SiegeWorksExpanded; int buildSlot = _siegeBuildSlot; var b = SiegeHudRect; Ui.Board(b, true);
			Ui.Icon(new Rect(b.x + 12, b.y + 10, 24, 24), marching ? UiIcon.Travel : UiIcon.Siege, Ui.Brass);
			GUI.Label(new Rect(b.x + 46, b.y + 9, b.width - 134, 26), new GUIContent(CampaignUi.Trim(town.Name, expanded ? 29 : 20), "Siege of " + town.Name), _heading);
			// Expanding is disabled while marching or assaulting.
			if (Ui.IconButton(new Rect(b.xMax - 80, b.y + 7, 30, 30), expanded ? UiIcon.Collapse : UiIcon.Expand, "", expanded ? "Collapse siege works." : "Show siege construction and bombardment.", !marching && !assault, false)) Ui._siegeWorksExpanded = !_siegeWorksExpanded;
			// Returns straight after lifting the siege, so the rest of this frame never draws from
			// the siege that was just abandoned.
			if (Ui.IconButton(new Rect(b.xMax - 44, b.y + 7, 34, 30), UiIcon.Stop, "", "Lift the siege. The camp and engines are lost.", !assault, false)) { Ui.NotifyCommand(C.AbandonSiege()); return; }
			// Camp preparation takes 360 minutes, clamped to 0..1. For example, 90 minutes gives
			// 0.25, shown as "25%".
			float prep = Mathf.Clamp01((float)s.PreparationMinutes / 360f);
			string progress = marching ? "Marching" : ready ? "Ready" : assault ? "Assault" : prep.ToString("P0");
			// Rounds the remaining camp time up and never goes below zero. Once ready, the next
			// volley is 30 minutes after the last one: 12 minutes elapsed shows 18.
			string distance = marching ? (COM.Vec2.Distance(sp.Position, town.Position)).ToString("0.0") + " km" : ready ? s.Works is null ? "Camp ready" : CampaignUi.SiegeWorkTime(30d - s.Works.BombardmentMinutes) : assault ? "In battle" : CampaignUi.RaidTime((long)Math.Ceiling(Math.Max(0, 360d - s.PreparationMinutes)));
			float width = (b.width - 34) / 2, right = b.x + b.width / 2 + 5;
			Ui.IconValue(new Rect(b.x + 12, b.y + 39, width, 24), marching ? UiIcon.Clock : ready ? UiIcon.Done : UiIcon.Warning, progress, marching ? "On the way to make camp." : ready ? "Camp ready. Let time pass to build and bombard, or plan an assault below." : assault ? "The assault is under way." : "Making camp. Queue engines now; building starts once camp is up. Let time pass.");
			Ui.IconValue(new Rect(right, b.y + 39, width, 24), marching ? UiIcon.Travel : ready && s.Works is not null ? UiIcon.Repair : UiIcon.Heart, distance, marching ? "As the crow flies." : ready && s.Works is not null ? "Next volley in. Finished engines fire every " + 30d.ToString("0") + " campaign minutes while time passes." : "Time left to make camp. You have to stay put.");
			Ui.IconValue(new Rect(b.x + 12, b.y + 67, width, 24), UiIcon.Shield, C.SiegeDefenders(town).ToString(), "Fit garrison, militia and defending parties inside.");
			Ui.IconValue(new Rect(right, b.y + 67, width, 24), UiIcon.Food, C.FoodSupply(sp).ToString("0.#") + " / " + C.SettlementFood(town).ToString("0.#"), "Food: your warband (" + C.FoodSupplyBreakdown(sp) + ") / food in the market. Wages and food keep going during the siege. They'll surrender once the camp has stood a day, their food is gone and you're at least twice their strength. An empty holding gives up as soon as camp is made.");
			Ui.ProgressBar(new Rect(b.x + 12, b.y + 95, b.width - 24, 4), marching ? 0 : prep);
			if (expanded) Ui.DrawSiegeWorks(b, s, buildSlot);
			string assaultReason = C.SiegeAssaultReason(), surrenderReason = C.SiegeSurrenderReason();
			if (Ui.IconButton(new Rect(b.x + 12, b.yMax - 33, width, 27), UiIcon.Sword, "Assault", assaultReason.Length > 0 ? assaultReason : "Settle what happens to the place and how you'll go in, then fight.", ready && assaultReason.Length == 0)) BeginSiegeReview(CampaignUi.SiegeReviewAction.Assault);
			if (Ui.IconButton(new Rect(right, b.yMax - 33, width, 27), UiIcon.Flag, "Surrender", surrenderReason.Length > 0 ? surrenderReason : "Settle what happens to the place, then demand surrender.", ready && surrenderReason.Length == 0)) BeginSiegeReview(CampaignUi.SiegeReviewAction.Surrender);
		}
		internal void DrawSiegeConfirmation(float w, float h) {
			if (!SiegeConfirmationOpen) return;
			var s = C.PlayerSiege;
			var town = C.State.Settlements.Get(_siegeReviewSettlement);
			bool surrender = _siegeReviewAction == CampaignUi.SiegeReviewAction.Surrender;
			// Compares the siege against the id, settlement and owner saved when the review
			// opened. If the siege was replaced, moved, or the town changed hands, confirming
			// stays blocked. Otherwise the live assault or surrender reason is checked again every
			// frame.
			string invalid = s is null || s.Id != _siegeReviewId || s.SettlementId != _siegeReviewSettlement || s.OwnerClanId != _siegeReviewOwner || town is null || town.OwnerClanId != _siegeReviewOwner
				? "The siege changed. Go back to the map and check again." : surrender ? C.SiegeSurrenderReason() : C.SiegeAssaultReason();
			Ui.Dim(w, h); var r = Ui.Center(w, h, 650, 430); Ui.Document(r, PaperKind.Charter, UiSkin.Vermilion);
			string title = (surrender ? "Demand surrender" : "Assault") + " · " + (town?.Name ?? "Unavailable holding");
			Ui.DocTitle(new Rect(r.x + 74, r.y + 20, r.width - 134, 36), CampaignUi.Trim(title, 45), surrender ? UiIcon.Flag : UiIcon.Siege, title, 52);
			if (Ui.IconButton(new Rect(r.xMax - 50, r.y + 17, 32, 32), UiIcon.Close, "", "Cancel this review. [Escape]")) { ResetSiegeView(); return; }
			// Shows 0 defenders when the town can no longer be found.
			Ui.IconValue(new Rect(r.x + 24, r.y + 70, 288, 28), UiIcon.Shield, (town is null ? 0 : C.SiegeDefenders(town)).ToString(), "Fit garrison, militia and defenders inside.");
			Ui.IconValue(new Rect(r.x + 338, r.y + 70, 288, 28), surrender ? UiIcon.Basket : UiIcon.Sword, surrender ? "Negotiated capture" : "Battlefield assault", surrender ? "An empty holding surrenders once camp is made. Otherwise they need to have gone a day without food, with you at twice their strength. Checked again when you confirm." : Ui.SiegeAssaultPreparationHint(s), Ui.Muted);
			Ui.SectionLabel(new Rect(r.x + 24, r.y + 112, r.width - 48, 20), "On capture");
			DrawSiegePolicy(new Rect(r.x + 24, r.y + 141, 294, 110), Types.SiegeCapturePolicy.Occupy);
			DrawSiegePolicy(new Rect(r.x + 332, r.y + 141, 294, 110), Types.SiegeCapturePolicy.Pillage);
			Ui.IconValue(new Rect(r.x + 24, r.y + 267, r.width - 48, 28), UiIcon.Castle, "Your clan gains the holding", "You get the fort and its villages under the same owner. Buildings and dungeons stay; your people held there go free, governors leave and unfinished projects are lost. This only applies if you win or they surrender.", Ui.Muted);
			if (invalid.Length > 0) Ui.IconValue(new Rect(r.x + 24, r.y + 305, r.width - 48, 28), UiIcon.Warning, CampaignUi.Trim(invalid, 65), invalid, Ui.Muted);
			Ui.Divider(r.x + 24, r.yMax - 78, r.width - 48);
			if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 60, 184, 38), UiIcon.Back, "Back", "Back to camp without an order.")) ResetSiegeView();
			if (Ui.IconButton(new Rect(r.xMax - 330, r.yMax - 60, 306, 38), surrender ? UiIcon.Flag : UiIcon.Sword, surrender ? "Demand surrender" : "Begin assault", invalid.Length > 0 ? invalid : "Confirm " + (_siegeReviewPolicy == Types.SiegeCapturePolicy.Occupy ? "occupation" : "pillage") + " on capture.", invalid.Length == 0, true)) {
				var result = surrender ? C.DemandSiegeSurrender(_siegeReviewPolicy) : C.AssaultSettlement(_siegeReviewPolicy);
				Ui.CommandFeedback(result);
				// Closes only on success. A failed order leaves the review and the chosen policy
				// open, with the feedback shown.
				if (result.Ok) ResetSiegeView();
			}
		}
		internal void DrawSiegePolicy(Rect r, Types.SiegeCapturePolicy policy) {
			bool occupy = policy == Types.SiegeCapturePolicy.Occupy, selected = _siegeReviewPolicy == policy;
			Ui.Surface(r);
			if (selected) Ui.Outline(r, Ui.Brass);
		string consequence = occupy
			? "No looting. Loyalty −10 and security −5 (not below zero). Markets and prosperity untouched."
			: "Take up to 300 denars (no more than a quarter of the market's money, or what your treasury can hold). Prosperity −15%, loyalty −30, security −20 (not below zero). Market stock stays.";
		// Clicking a card selects its policy. The selected card gets the brass outline above.
		if (Ui.IconButton(new Rect(r.x + 10, r.y + 10, r.width - 20, 34), occupy ? UiIcon.Castle : UiIcon.Gold, occupy ? "Occupy" : "Pillage", consequence, true, selected)) Ui._siegeReviewPolicy = policy;
		GUI.Label(new Rect(r.x + 14, r.y + 55, r.width - 28, 46), occupy ? "No treasury loot\nLoyalty −10 · Security −5" : "Up to 300 gold · Prosperity −15%\nLoyalty −30 · Security −20", _muted);
		Ui.Hint(new Rect(r.x + 10, r.y + 51, r.width - 20, 52), consequence);
		}
	}
}
