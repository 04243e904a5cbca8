using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    // The herd, horse markets, ranches and stud farms. It holds no state of its own: the host UI keeps
    // the open flag, the tab and the selection.
    internal sealed class StablePanel
    {
        private readonly CampaignUi Ui;

        internal StablePanel(CampaignUi host) { Ui = host; }

        private Campaign C => Ui.C;

        private GUIStyle _field => Ui._field;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _muted => Ui._muted;
        private GUIStyle _small => Ui._small;
        private string _stableHeroId => Ui._stableHeroId;
        private string _stableHorseId => Ui._stableHorseId;
        private string _stableRename => Ui._stableRename;
        private string _stableRenameFor => Ui._stableRenameFor;
        private CampaignUi.StableTab _stableTab => Ui._stableTab;

        internal void OpenStable(string heroId = "")
        {
            Ui._stableOpen = true;
            Ui._stableTab = CampaignUi.StableTab.Herd;
            Ui._stableHeroId = heroId ?? "";
            // Preselects the hero's current mount. An unknown or empty hero id, or a missing
            // campaign, gives "" (no selection).
            Ui._stableHorseId = C?.State.Heroes.Get(_stableHeroId)?.MountId ?? "";
            Ui._stableListScroll = Ui._stableDetailScroll = Vector2.zero;
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0;
        }

        internal void ResetStableView()
        {
            Ui._stableOpen = false;
            Ui._stableTab = CampaignUi.StableTab.Herd;
            // Clears selection, hero and rename buffer together so the next opening starts fresh.
            Ui._stableHorseId = Ui._stableHeroId = Ui._stableRename = Ui._stableRenameFor = "";
            Ui._stableListScroll = Ui._stableDetailScroll = Vector2.zero;
        }

        // The player's settlement when the party is in one.
        internal Settlement StableSettlement()
        {
            var party = C.State.PlayerParty;
            // Null unless the player party exists and is inside a settlement.
            return party == null || party.State != PartyState.InSettlement ? null : C.State.Settlements.Get(party.CurrentSettlementId);
        }

        internal static Color CoatColor(int coat)
        {
            // An out-of-range coat index or an unparsable colour string falls back to GoldLeaf.
            return coat >= 0 && coat < Horses.Coats.Length && ColorUtility.TryParseHtmlString(Horses.Coats[coat].Color, out Color c) ? c : UiSkin.GoldLeaf;
        }

        internal static string TemperName(int temperament)
        {
            // Bands: below 25 Calm, 25–49 Steady, 50–74 Spirited, 75 and up Fiery. Negative values
            // read as Calm.
            return temperament < 25 ? "Calm" : temperament < 50 ? "Steady" : temperament < 75 ? "Spirited" : "Fiery";
        }

        internal static string SexName(HorseSex sex)
        {
            switch (sex)
            {
                case HorseSex.Mare: return "Mare";
                case HorseSex.Stallion: return "Stallion";
                // Covers Gelding and any other value.
                default: return "Gelding";
            }
        }

        internal void DrawStablePanel(float w, float h)
        {
            Ui.Dim(w, h);
            var panel = Ui.Center(w, h, 1180, 820);
            Ui.Document(panel, PaperKind.Ledger);
            var place = StableSettlement();
            bool market = place != null && Campaign.HasHorseMarket(place) && C.HorseMarketReason().Length == 0;
            // A ranch counts only where the market test already passed.
            bool ranch = market && Campaign.IsHorseRanch(place);
            // Market and Stud tabs fall back to Herd whenever the party leaves the settlement or
            // its market closes. Code below reads place.Name and place.Id on those tabs without a
            // null check, so this rests on market implying place != null and ranch implying
            // market.
            if (_stableTab == CampaignUi.StableTab.Market && !market) Ui._stableTab = CampaignUi.StableTab.Herd;
            if (_stableTab == CampaignUi.StableTab.Stud && !ranch) Ui._stableTab = CampaignUi.StableTab.Herd;

            string sub = _stableTab == CampaignUi.StableTab.Market ? (place.Type == SettlementType.Town ? "Horse market · " : "Ranch · ") + place.Name
                : _stableTab == CampaignUi.StableTab.Stud ? "Stud farm · " + place.Name : "Your herd";
            Ui.PanelHeading(panel, "Stable", sub);
            // Returns straight after closing so nothing more is drawn for a panel that is no
            // longer open.
            if (Ui.IconButton(new Rect(panel.xMax - 56, panel.y + 14, 36, 36), UiIcon.Close, "", "Close the stable. [Escape / J]", true)) { ResetStableView(); return; }
            Ui.IconValue(new Rect(panel.xMax - 250, panel.y + 52, 180, 26), UiIcon.Gold, C.State.PlayerClan.Gold.ToString("N0"), "Your clan treasury.");

            // ---- Tabs ----
            float tx = panel.x + 24, ty = panel.y + 88;
            // Each tab switch clears the selection and list scroll. The auto-select below then
            // picks the new list's first row.
            if (Ui.TabButton(new Rect(tx, ty, 170, 34), UiIcon.Horse, "Herd", "Horses travelling with you.", true, _stableTab == CampaignUi.StableTab.Herd))
            { Ui._stableTab = CampaignUi.StableTab.Herd; Ui._stableListScroll = Vector2.zero; Ui._stableHorseId = ""; }
            string marketTip = market ? "Horses for sale this week at " + place.Name + "." : "Buy and sell horses in a friendly town or horse-ranch village.";
            if (Ui.TabButton(new Rect(tx + 180, ty, 170, 34), UiIcon.Trade, "Market", marketTip, market, _stableTab == CampaignUi.StableTab.Market))
            { Ui._stableTab = CampaignUi.StableTab.Market; Ui._stableListScroll = Vector2.zero; Ui._stableHorseId = ""; }
            string studTip = ranch ? (C.StudFarm(place.Id) != null ? "Your stud farm here: rest, train and breed horses." : "Buy a stud farm here to rest, train and breed horses.")
                : "Stud farms are kept at horse-ranch villages.";
            if (Ui.TabButton(new Rect(tx + 360, ty, 170, 34), UiIcon.Village, "Stud farm", studTip, ranch, _stableTab == CampaignUi.StableTab.Stud))
            { Ui._stableTab = CampaignUi.StableTab.Stud; Ui._stableListScroll = Vector2.zero; Ui._stableHorseId = ""; }

            // ---- List and detail ----
            var content = new Rect(panel.x + 24, panel.y + 134, panel.width - 48, panel.height - 134 - 100);
            // The list is a fixed 470 px wide and the detail takes the rest. The content area
            // stops 100 px short of the panel bottom, leaving room for the summary and feedback
            // lines.
            var list = new Rect(content.x, content.y, 470, content.height);
            var detail = new Rect(list.xMax + 16, content.y, content.xMax - list.xMax - 16, content.height);

            var shown = _stableTab == CampaignUi.StableTab.Market ? C.MarketHorses(place.Id)
                : _stableTab == CampaignUi.StableTab.Stud ? C.StudHorses(place.Id).OrderBy(x => x.Name, StringComparer.Ordinal).ToList()
                : C.PartyHorses(C.State.PlayerParty).OrderBy(x => C.HorseRider(x) == null).ThenBy(x => x.Name, StringComparer.Ordinal).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();

            if (_stableTab == CampaignUi.StableTab.Stud && C.StudFarm(place.Id) == null) DrawStudPurchase(list, place);
            else DrawStableList(list, shown);

            var selected = shown.FirstOrDefault(x => x.Id == _stableHorseId);
            // Falls back to the first row when the stored id is not in this list, for example
            // after a tab switch or a sale. The id is written back so the choice holds on later
            // frames. Nothing is picked on a stud tab without a farm, because that list shows the
            // purchase pane instead.
            if (selected == null && shown.Count > 0 && (_stableTab != CampaignUi.StableTab.Stud || C.StudFarm(place.Id) != null)) { selected = shown[0]; Ui._stableHorseId = selected.Id; }
            if (selected != null) DrawHorseDetail(detail, selected, place);
            else
            {
                Ui.Surface(detail, false);
                Ui.Icon(new Rect(detail.center.x - 30, detail.center.y - 60, 60, 60), UiIcon.Horse, Ui.Muted);
                GUI.Label(new Rect(detail.x + 30, detail.center.y + 10, detail.width - 60, 60),
                    _stableTab == CampaignUi.StableTab.Market ? "Nothing for sale this week."
                    : _stableTab == CampaignUi.StableTab.Stud ? "Leave horses here from your herd."
                    : "You have no horses yet. Buy one at a town's horse market or a horse ranch.", _muted);
            }
            DrawHerdSummary(new Rect(panel.x + 24, panel.yMax - 92, panel.width - 48, 30));
            Ui.PanelFeedback(new Rect(panel.x + 24, panel.yMax - 52, panel.width - 48, 30));
        }

        // ---- The horse list ------------------------------------------------------------------

        internal void DrawStableList(Rect r, List<HorseState> horses)
        {
            Ui.Surface(r, false);
            var view = new Rect(r.x + 6, r.y + 6, r.width - 12, r.height - 12);
            const float rowH = 70;
            float width = view.width - 20;
            // Content is at least the view height, so a short list does not scroll. The 20 px
            // taken from the width leaves room for the scrollbar.
            Ui._stableListScroll = GUI.BeginScrollView(view, Ui._stableListScroll, new Rect(0, 0, width, Math.Max(view.height, horses.Count * rowH)));
            for (int i = 0; i < horses.Count; i++)
            {
                var horse = horses[i];
                var row = new Rect(0, i * rowH, width, rowH - 6);
                bool selected = horse.Id == _stableHorseId;
                Ui.Surface(row, false);
                // An invisible button covers the whole row, so a click anywhere selects the horse.
                // The detail scroll resets so the new horse is read from the top.
                if (Ui.UiButton(row, GUIContent.none, GUIStyle.none)) { Ui._stableHorseId = horse.Id; Ui._stableDetailScroll = Vector2.zero; }
                if (selected) Ui.Outline(row, Ui.Brass, 1);
                Ui.Icon(new Rect(10, row.y + 14, 34, 34), UiIcon.Horse, CoatColor(horse.Coat));
                var breed = Campaign.BreedOf(horse);
                GUI.Label(new Rect(54, row.y + 6, width - 200, 24), horse.Name, _label);
                GUI.Label(new Rect(54, row.y + 33, width - 170, 22), C.BreedName(horse) + " · " + SexName(horse.Sex).ToLowerInvariant() + " · " + C.HorseAge(horse).ToString("0", CultureInfo.InvariantCulture) + " yrs · " + Campaign.HorseQuality(horse), _small);
                string status;
                if (horse.Place == HorsePlace.Market) status = C.HorseBuyPrice(horse).ToString("N0") + " d";
                else
                {
                    var rider = C.HorseRider(horse);
                    // Status precedence runs lame or grave injury, then pregnancy, then rider,
                    // then pack or spare. A bruised horse is still listed by its rider or role.
                    status = horse.Injury == HorseInjury.Lame || horse.Injury == HorseInjury.Grave ? Horses.InjuryName(horse.Injury)
                        : horse.PregnantSinceDay >= 0 ? "In foal"
                        : rider != null ? rider.Name + (rider.Dismounted ? " (walks)" : "")
                        : breed != null && breed.Kind == HorseKind.Pack ? "Pack" : "Spare";
                }
                GUI.Label(new Rect(width - 140, row.y + 6, 130, 24), status, _small);
                Ui.Hint(row, horse.Name + " · " + C.BreedName(horse) + "\n" + (breed != null ? breed.Description : ""));
            }
            // The empty-list text depends on the tab: the herd gets its own wording, markets and
            // farms share "None here."
            if (horses.Count == 0) GUI.Label(new Rect(16, 20, width - 32, 60), _stableTab == CampaignUi.StableTab.Herd ? "No horses in your herd." : "None here.", _small);
            GUI.EndScrollView();
        }

        // The stud farm not yet owned: what it costs and what it does.
        internal void DrawStudPurchase(Rect r, Settlement place)
        {
            Ui.Surface(r, false);
            float cx = r.x + 18, cw = r.width - 36, y = r.y + 18;
            GUI.Label(new Rect(cx, y, cw, 28), "Stud farm", _heading); y += 36;
            GUI.Label(new Rect(cx, y, cw, 150), "Keep up to " + C.StudCapacity() + " horses at " + place.Name + ". Horses here rest, recover from injuries twice as fast and train every day. Put a mare and a stallion together to breed: the foal is born after about " + C.GestationDays() + " days and inherits from both parents.\n\nCosts " + 4000L.ToString("N0") + " denars, then 15 a day plus 2 per horse. Raiders may drive off horses when the village is raided.", _small);
            y += 170;
            string why = C.BuyStudFarmReason();
            // The reason string doubles as the tooltip. The button is enabled only when it is
            // empty.
            if (Ui.IconButton(new Rect(cx, y, 260, 40), UiIcon.Gold, "Buy the stud farm", why.Length > 0 ? why : "Pay " + 4000L.ToString("N0") + " denars.", why.Length == 0, true))
                Ui.CommandFeedback(C.BuyStudFarm());
            if (why.Length > 0) GUI.Label(new Rect(cx, y + 48, cw, 40), why, _small);
        }

        internal void StatBar(Rect r, string label, double now, double potential, double scale, string tip)
        {
            GUI.Label(new Rect(r.x, r.y, 110, r.height), label, _small);
            var bar = new Rect(r.x + 112, r.y + r.height / 2 - 5, r.width - 112 - 110, 10);
            Ui.Fill(bar, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.25f));
            Ui.Outline(bar, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.5f), 1);
            // The faded potential bar goes first and today's value is painted over it. Clamp01
            // caps an overflowing stat at full width. For example, speed 49 on scale 70 fills 0.7
            // of the bar.
            Ui.Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01((float)(potential / scale)), bar.height), new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.35f));
            Ui.Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01((float)(now / scale)), bar.height), Ui.Brass);
            GUI.Label(new Rect(r.xMax - 104, r.y, 104, r.height), now.ToString("0", CultureInfo.InvariantCulture) + " / " + potential.ToString("0", CultureInfo.InvariantCulture), _label);
            Ui.Hint(r, tip);
        }

        // ---- The detail panel ----------------------------------------------------------------

        internal void DrawHorseDetail(Rect r, HorseState horse, Settlement place)
        {
            Ui.Surface(r, false);
            var breed = Campaign.BreedOf(horse);
            float x = r.x + 18, w = r.width - 36;
            bool fit = horse.Place != HorsePlace.Market;

            // Scrollable body first (actions stay put at the bottom).
            var view = new Rect(r.x, r.y + 4, r.width, r.height - 64);
            // Sizes the scroll area for what DrawHorseRiders (28 px header, 34 per rider) and
            // DrawBreedingChoices (28 px header, 40 per stallion) draw further down. Keep these
            // figures in step with those methods, or the last rows get clipped.
            float bodyH = 640 + (fit && horse.Place == HorsePlace.Herd ? PresentRiders().Count * 34 + 40 : 0)
                + (horse.Place == HorsePlace.Stud && horse.Sex == HorseSex.Mare ? C.StudHorses(horse.PlaceId).Count(h => h.Sex == HorseSex.Stallion) * 40 + 40 : 0);
            Ui._stableDetailScroll = GUI.BeginScrollView(view, Ui._stableDetailScroll, new Rect(0, 0, r.width - 20, Math.Max(view.height, bodyH)));
            // Inside the scroll view, coordinates are relative to the view. x restarts at 18, and
            // the width loses a further 20 px for the vertical scrollbar.
            x = 18; w = r.width - 56;

            float sy = 10;
            Ui.Icon(new Rect(x, sy + 2, 40, 40), UiIcon.Horse, CoatColor(horse.Coat));
            Ui.Title(new Rect(x + 52, sy, w - 52, 34), horse.Name);
            sy += 40;
            GUI.Label(new Rect(x + 52, sy, w - 52, 22), C.BreedName(horse) + " · " + SexName(horse.Sex) + " · " + Horses.CoatName(horse.Coat) + " · " + Campaign.HorseQuality(horse) + " · " + (breed != null && breed.Kind == HorseKind.Pack ? "pack animal" : breed != null && breed.Kind == HorseKind.War ? "war horse" : "riding horse"), _small);
            sy += 30;
            if (breed != null) { GUI.Label(new Rect(x, sy, w, 40), breed.Description, _small); sy += 44; }

            var cur = C.HorseCurrentStats(horse);
            Ui.SectionLabel(new Rect(x, sy, w, 18), "Today / potential"); sy += 24;
            StatBar(new Rect(x, sy, w, 24), "Speed", cur.Speed, horse.Speed, 70, "How fast it carries a rider, in battle and on the march.");
            StatBar(new Rect(x, sy + 28, w, 24), "Manoeuvre", cur.Manoeuvre, horse.Manoeuvre, 80, "How quickly it turns in battle.");
            StatBar(new Rect(x, sy + 56, w, 24), "Charge", cur.Charge, horse.Charge, 45, "Weight and drive behind a charge: how hard it knocks enemies aside.");
            StatBar(new Rect(x, sy + 84, w, 24), "Hit points", cur.HitPoints, horse.HitPoints, 400, "How much punishment it takes in battle.");
            StatBar(new Rect(x, sy + 112, w, 24), "Stamina", cur.Stamina, horse.Stamina, 100, "How slowly it tires on the march.");
            sy += 146;

            double age = C.HorseAge(horse);
            int level = C.HorseLevel(horse);
            float hw = w / 2;
            Ui.IconValue(new Rect(x, sy, hw - 8, 24), UiIcon.Clock, age.ToString("0.#", CultureInfo.InvariantCulture) + " years · " + Horses.AgeStage(age), "A horse year is 84 days. Horses mature by four, are at their best until twelve and decline after.");
            Ui.IconValue(new Rect(x + hw, sy, hw, 24), UiIcon.Morale, TemperName(horse.Temperament) + " (" + horse.Temperament + ")", "Temper: fiery horses are harder to ride. Training, a close bond and the Steady Seat perk make any horse easier.");
            sy += 30;
            // The next threshold appears only while a higher level exists. At the top level only
            // the level name is shown.
            string next = level + 1 < Horses.TrainingThresholds.Length ? " · " + horse.Experience.ToString("0", CultureInfo.InvariantCulture) + " / " + Horses.TrainingThresholds[level + 1] : "";
            Ui.IconValue(new Rect(x, sy, hw - 8, 24), UiIcon.Upgrade, Horses.TrainingNames[level] + next, "Training: +3% speed, manoeuvre and charge per level and 6 points easier to ride. Horses learn from the march, from battle and at stud farms.");
            // The day count is shown only while it is above zero.
            Ui.IconValue(new Rect(x + hw, sy, hw, 24), UiIcon.Health, Horses.InjuryName(horse.Injury) + (horse.InjuryDays > 0 ? " (" + horse.InjuryDays + " days)" : ""), "Bruised horses can be ridden at reduced strength. Lame and gravely hurt horses cannot be ridden, and grave wounds can kill.");
            sy += 30;
            // Condition and fatigue are fractions shown as percentages, so 0.85 reads "85%".
            Ui.IconValue(new Rect(x, sy, hw - 8, 24), UiIcon.Food, "Condition " + (horse.Condition * 100).ToString("0", CultureInfo.InvariantCulture) + "%", "Feeding and care. Hungry horses lose condition and get it back when fed or rested at a stud farm.");
            Ui.IconValue(new Rect(x + hw, sy, hw, 24), UiIcon.Speed, "Fatigue " + (horse.Fatigue * 100).ToString("0", CultureInfo.InvariantCulture) + "%", "Tired from carrying a rider (up to 30% slower). Rest brings it back.");
            sy += 30;
            Ui.IconValue(new Rect(x, sy, hw - 8, 24), UiIcon.Sword, horse.Battles + " battle" + (horse.Battles == 1 ? "" : "s"), "Battles this horse has carried a hero through.");
            Ui.IconValue(new Rect(x + hw, sy, hw, 24), UiIcon.Gold, "Worth " + C.HorseValue(horse).ToString("N0"), "Its value, before a trader's margin.");
            sy += 30;
            // A missing parent shows as "?" only when the other parent is known. Days due never
            // drop below zero. For example, a 330-day gestation started on day 100 and read on day
            // 250 gives 180.
            string pedigree = (horse.SireName.Length > 0 || horse.DamName.Length > 0 ? "By " + (horse.SireName.Length > 0 ? horse.SireName : "?") + " out of " + (horse.DamName.Length > 0 ? horse.DamName : "?") + ". " : "")
                + horse.Origin + (horse.PregnantSinceDay >= 0 ? ". In foal to " + horse.FoalSireName + " (due in " + Math.Max(0, C.GestationDays() - (C.State.Clock.Day - horse.PregnantSinceDay)) + " days)." : "");
            if (pedigree.Length > 0) { GUI.Label(new Rect(x, sy, w, 40), pedigree, _small); sy += 44; }

            if (fit && horse.Place == HorsePlace.Herd) sy = DrawHorseRiders(x, sy, w, horse);
            if (horse.Place == HorsePlace.Stud && horse.Sex == HorseSex.Mare) sy = DrawBreedingChoices(x, sy, w, horse);

            GUI.EndScrollView();

            // Actions are drawn outside the scroll view, in the 64 px kept free under it, so they
            // stay in place while the body scrolls.
            DrawHorseActions(new Rect(r.x + 18, r.yMax - 54, r.width - 36, 40), horse, place);
        }

        // The active heroes of the player's clan with the party: the player and companions.
        internal List<Hero> PresentRiders()
        {
            var party = C.State.PlayerParty;
            return party == null ? new List<Hero>()
                : party.Troops.Heroes.Select(id => C.State.Heroes.Get(id)).Where(h => h != null && h.State == HeroState.Active && h.ClanId == C.State.PlayerClanId && (h.IsPlayer || h.Occupation == HeroOccupation.Companion)).ToList();
        }

        internal float DrawHorseRiders(float x, float y, float width, HorseState horse)
        {
            Ui.SectionLabel(new Rect(x, y + 4, width, 18), "Riders");
            y += 28;
            foreach (var hero in PresentRiders())
            {
                bool rides = hero.MountId == horse.Id;
                int difficulty = C.HorseDifficulty(horse, hero);
                // A hero can handle the horse on skill alone or through the perk. An inadequate
                // rider's numbers use the stronger _label style to stand out.
                bool adequate = hero.Skill("riding") >= difficulty || C.HasHeroPerk(hero, "perk.riding.born_in_the_saddle");
                var row = new Rect(x, y, width, 30);
                // Highlights the hero the stable was opened for.
                if (hero.Id == _stableHeroId) Ui.Fill(row, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.12f));
                GUI.Label(new Rect(row.x + 6, row.y + 4, 220, 24), hero.Name + (rides ? (hero.Dismounted ? " · walks" : " · rides") : ""), rides ? _label : _small);
                GUI.Label(new Rect(row.x + 230, row.y + 4, 170, 24), "Riding " + hero.Skill("riding") + " / " + difficulty, adequate ? _small : _label);
                Ui.Hint(new Rect(row.x + 230, row.y + 4, 170, 24), "This hero's Riding / the Riding needed for " + horse.Name + ". Training, bond and Steady Seat lower it.");
                if (rides)
                {
                    // The new riding value passed is the current Dismounted flag, so the button
                    // toggles: a walking hero is set to ride, and a rider is set to walk.
                    string why = C.SetRidingReason(hero.Id, hero.Dismounted);
                    if (Ui.IconButton(new Rect(row.xMax - 214, row.y, 100, 30), hero.Dismounted ? UiIcon.Horse : UiIcon.Shield, hero.Dismounted ? "Ride" : "Walk",
                        why.Length > 0 ? why : hero.Name + (hero.Dismounted ? " rides " + horse.Name + " in battle and on the march." : " keeps " + horse.Name + " but fights and travels on foot."), why.Length == 0))
                        Ui.CommandFeedback(C.SetHeroRiding(hero.Id, hero.Dismounted));
                    string unwhy = C.UnassignMountReason(hero.Id);
                    if (Ui.IconButton(new Rect(row.xMax - 106, row.y, 106, 30), UiIcon.Back, "Unseat", unwhy.Length > 0 ? unwhy : "Return " + horse.Name + " to the herd.", unwhy.Length == 0))
                        Ui.CommandFeedback(C.UnassignMount(hero.Id));
                }
                else
                {
                    string why = C.AssignMountReason(hero.Id, horse.Id);
                    // The hero's current mount, if any, so the button reads "instead" and the tip
                    // names the horse being replaced.
                    var other = C.Horse(hero.MountId);
                    if (Ui.IconButton(new Rect(row.xMax - 140, row.y, 140, 30), UiIcon.Horse, "Give " + (other == null ? "horse" : "instead"),
                        why.Length > 0 ? why : hero.Name + " will ride " + horse.Name + (other != null ? " instead of " + other.Name : "") + ".", why.Length == 0))
                        Ui.CommandFeedback(C.AssignMount(hero.Id, horse.Id));
                }
                y += 34;
            }
            return y + 6;
        }

        internal float DrawBreedingChoices(float x, float y, float width, HorseState mare)
        {
            Ui.SectionLabel(new Rect(x, y + 4, width, 18), "Breed " + mare.Name);
            y += 28;
            var stallions = C.StudHorses(mare.PlaceId).Where(h => h.Sex == HorseSex.Stallion).ToList();
            // Without a stallion at this farm, a hint replaces the breeding buttons.
            if (stallions.Count == 0) { GUI.Label(new Rect(x, y, width, 24), "Leave a stallion at this stud farm to breed her.", _small); return y + 30; }
            foreach (var stallion in stallions)
            {
                string why = C.BreedReason(mare.Id, stallion.Id);
                GUI.Label(new Rect(x + 6, y + 6, width - 200, 24), stallion.Name + " · " + C.BreedName(stallion) + " · " + Campaign.HorseQuality(stallion), _small);
                if (Ui.IconButton(new Rect(x + width - 180, y, 180, 34), UiIcon.Horse, "Breed", why.Length > 0 ? why : "Put " + mare.Name + " in foal to " + stallion.Name + ". The foal is born here in about " + C.GestationDays() + " days.", why.Length == 0, primary: true))
                    Ui.CommandFeedback(C.BreedHorses(mare.Id, stallion.Id));
                y += 40;
            }
            return y;
        }

        internal void DrawHorseActions(Rect r, HorseState horse, Settlement place)
        {
            float ax = r.x;
            if (horse.Place == HorsePlace.Market)
            {
                var q = C.QuoteHorsePurchase(horse.Id);
                // The quoted total shows even when the purchase is refused, so the player sees the
                // price.
                if (Ui.IconButton(new Rect(ax, r.y, 260, r.height), UiIcon.Gold, "Buy for " + q.Total.ToString("N0"), q.Ok ? "Buy " + horse.Name + " for your herd." : q.Reason, q.Ok, primary: true))
                    Ui.CommandFeedback(C.BuyHorse(horse.Id));
                return;
            }

            // Naming and gelding apply anywhere.
            if (_stableRenameFor != horse.Id) { Ui._stableRenameFor = horse.Id; Ui._stableRename = horse.Name; }
            // The edit buffer reloads from the horse only when the selection moves to another
            // horse. Typed text therefore survives frames. ResetStableView clears _stableRenameFor
            // so the next opening starts from the stored name.
            GUI.SetNextControlName("StableHorseName");
            Ui._stableRename = GUI.TextField(new Rect(ax, r.y + 4, 170, r.height - 8), _stableRename ?? "", 24, _field);
            string renameWhy = C.RenameHorseReason(horse.Id, _stableRename);
            if (Ui.IconButton(new Rect(ax + 176, r.y, 106, r.height), UiIcon.Chronicle, "Rename", renameWhy.Length > 0 ? renameWhy : "Rename " + horse.Name + ".", renameWhy.Length == 0))
                Ui.CommandFeedback(C.RenameHorse(horse.Id, _stableRename));
            ax += 290;

            // Only stallions can be gelded. The remaining buttons shift right only when this one
            // is drawn.
            if (horse.Sex == HorseSex.Stallion)
            {
                string whyG = C.GeldReason(horse.Id);
                if (Ui.IconButton(new Rect(ax, r.y, 96, r.height), UiIcon.Health, "Geld", whyG.Length > 0 ? whyG : "A gelding is calmer (temper −15) but can no longer sire foals.", whyG.Length == 0))
                    Ui.CommandFeedback(C.GeldHorse(horse.Id));
                ax += 104;
            }

            if (horse.Place == HorsePlace.Herd)
            {
                // The sell button appears at any settlement with a horse market. Whether the sale
                // is allowed comes from the quote's Ok and Reason.
                if (place != null && Campaign.HasHorseMarket(place))
                {
                    var q = C.QuoteHorseSale(horse.Id);
                    if (Ui.IconButton(new Rect(ax, r.y, 170, r.height), UiIcon.Gold, "Sell " + q.Total.ToString("N0"), q.Ok ? "Sell " + horse.Name + " here." : q.Reason, q.Ok))
                        Ui.CommandFeedback(C.SellHorse(horse.Id));
                    ax += 178;
                }
                if (place != null && C.StudFarm(place.Id) != null)
                {
                    string whyS = C.StableAtStudReason(horse.Id);
                    if (Ui.IconButton(new Rect(ax, r.y, 140, r.height), UiIcon.Village, "To stud", whyS.Length > 0 ? whyS : "Leave " + horse.Name + " at your stud farm here.", whyS.Length == 0))
                    { Ui.CommandFeedback(C.StableAtStud(horse.Id)); return; }
                }
            }
            else if (horse.Place == HorsePlace.Stud)
            {
                string whyT = C.TakeFromStudReason(horse.Id);
                if (Ui.IconButton(new Rect(ax, r.y, 160, r.height), UiIcon.Party, "Take along", whyT.Length > 0 ? whyT : horse.Name + " joins your party's herd.", whyT.Length == 0))
                    Ui.CommandFeedback(C.TakeFromStud(horse.Id));
                ax += 168;
                // The farm is the one holding this horse, found through its PlaceId.
                string whyF = C.SellStudFarmReason(horse.PlaceId);
                if (Ui.IconButton(new Rect(ax, r.y, 150, r.height), UiIcon.Gold, "Sell farm", whyF.Length > 0 ? whyF : "Sell the stud farm back for half its price.", whyF.Length == 0))
                    Ui.CommandFeedback(C.SellStudFarm(horse.PlaceId));
            }
        }

        // ---- The herd's effect on the party --------------------------------------------------

        internal void DrawHerdSummary(Rect r)
        {
            var party = C.State.PlayerParty;
            var herd = C.Herd(party);
            float x = r.x;
            // Six equal columns with an 8 px gap between them.
            float w = r.width / 6;
            Ui.IconValue(new Rect(x, r.y, w - 8, r.height), UiIcon.Horse, herd.Horses + " horses", "Horses with you, pack animals included.");
            Ui.IconValue(new Rect(x + w, r.y, w - 8, r.height), UiIcon.Hero, herd.Riders + " riding · " + herd.Remounted + " remounted", "Heroes riding their own horses, and footmen carried by spare riding horses (fastest first). Both speed the party up.");
            // The herding factor is listed only when it actually slows the party.
            Ui.IconValue(new Rect(x + w * 2, r.y, w - 8, r.height), UiIcon.Speed, "Speed ×" + herd.SpeedFactor.ToString("0.00", CultureInfo.InvariantCulture) + (herd.HerdingFactor < 1 ? " · herding ×" + herd.HerdingFactor.ToString("0.00", CultureInfo.InvariantCulture) : ""),
                "Map speed from riders and remounts. A herd with more loose animals than people slows the party (up to 20%).");
            Ui.IconValue(new Rect(x + w * 3, r.y, w - 8, r.height), UiIcon.Quartermaster, "+" + herd.PackCapacity.ToString("0", CultureInfo.InvariantCulture) + " capacity", "Cargo capacity from sound pack animals (and a little from each spare riding horse).");
            Ui.IconValue(new Rect(x + w * 4, r.y, w - 8, r.height), UiIcon.Food, herd.FeedFromFood.ToString("0.00", CultureInfo.InvariantCulture) + " food / day", "Feed the herd needs: " + herd.FeedNeed.ToString("0.00", CultureInfo.InvariantCulture) + " a day, " + (herd.Grazing * 100).ToString("0", CultureInfo.InvariantCulture) + "% from grazing here; the rest comes out of your party's food after the soldiers eat.");
            // A farm whose settlement cannot be found is labelled by its settlement id.
            Ui.IconValue(new Rect(x + w * 5, r.y, w - 8, r.height), UiIcon.Village, C.State.Horses.StudFarms.Count + " stud farm" + (C.State.Horses.StudFarms.Count == 1 ? "" : "s"),
                string.Join("\n", C.State.Horses.StudFarms.Select(f => (C.State.Settlements.Get(f.SettlementId)?.Name ?? f.SettlementId) + ": " + C.StudHorses(f.SettlementId).Count() + " / " + C.StudCapacity() + " horses").ToArray()));
        }
    }
}
