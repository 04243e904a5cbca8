/*
 * Draws a four-column IMGUI panel: the tavern's scouts for the town the player is in, a scrolling
 * list of towns and castles to send one to with a send button, the missions out and reports kept,
 * and the chosen report in full. What is selected lives in three fields: an offer index, a target
 * settlement id and a report settlement id. Each draw pass clears a selection that the core no
 * longer lists. Open resets all three and sets the host's open flag. Concealed and the Report
 * helpers let other screens show a hostile place's figures as the last scout's ranges, or "?" if
 * none.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using C = TabsBannerlord.Core.Campaign.Campaign;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Scouts: hire a tavern scout, send them to a foreign town or castle, read
    /// the report. This class only reads the core's answers and forwards the
    /// player's intent.
    /// </summary>
    internal sealed class ScoutsPanel
    {
        /// <summary>
        /// Host UI that supplies the campaign, the styles and widgets, and the shared open and
        /// feedback fields this panel writes.
        /// </summary>
        private readonly CampaignUi Ui;
        private Vector2 _targetScroll, _reportScroll;
        /// <summary>
        /// Selected tavern offer, matched against ScoutOffer.Index rather than its position in the
        /// list; -1 means none.
        /// </summary>
        private int _offer = -1;
        /// <summary>
        /// Id of the chosen target settlement; empty means none.
        /// </summary>
        private string _target = "";
        /// <summary>
        /// Settlement id whose report fills the right column; empty lets DrawReports pick the
        /// newest.
        /// </summary>
        private string _report = "";

        internal ScoutsPanel(CampaignUi host) { Ui = host; }

        private Campaign C => Ui.C;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _small => Ui._small;

        /// <summary>
        /// A given reportId opens that settlement's report at once; null is treated as empty.
        /// </summary>
        internal void Open(string reportId = "")
        {
            Ui._scoutsOpen = true;
            _offer = -1;
            _target = "";
            _report = reportId ?? "";
            _targetScroll = _reportScroll = Vector2.zero;
            // Clears the host's shared feedback so a message left from elsewhere does not show on
            // this panel.
            Ui._panelFeedback = "";
            Ui._panelFeedbackUntil = 0f;
        }

        internal void Close() { Ui._scoutsOpen = false; }

        /// <summary>Whether a hostile town or castle keeps its figures hidden from
        /// the player: true unless the player's own party is besieging it.</summary>
        internal bool Concealed(Settlement s)
        {
            // Only towns and castles can be hidden; null and any other settlement type always show
            // their figures.
            if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return false;
            Clan holder = C.State.Clans.Get(s.OwnerClanId);
            // A place with no known owner, or one whose owner is not hostile to the player's clan,
            // is shown openly.
            if (holder == null || !C.State.AreHostile(C.State.PlayerClan, holder)) return false;
            SiegeState siege = C.SiegeForSettlement(s.Id);
            // Stays hidden when nobody besieges it, or when the besieger is any party but the
            // player's.
            return siege == null || siege.BesiegerPartyId != C.State.PlayerPartyId;
        }

        /// <summary>
        /// Needs a non-null settlement; gives the latest report's food range as ScoutRange formats
        /// it, or "?" if it was never scouted.
        /// </summary>
        internal string ReportFood(Settlement s)
        {
            ScoutReportState r = C.ScoutReport(s.Id);
            return r != null ? C.ScoutRange(r.FoodLow, r.FoodHigh) : "?";
        }

        internal string ReportDefenders(Settlement s)
        {
            ScoutReportState r = C.ScoutReport(s.Id);
            return r != null ? C.ScoutRange(r.DefendersLow, r.DefendersHigh) : "?";
        }

        internal string ReportNote(Settlement s)
        {
            ScoutReportState r = C.ScoutReport(s.Id);
            // Age is the clock minute less the observed minute; with a three-star report seen 150
            // minutes ago this reads "As (name) (3 stars) saw it 2 hours ago."
            return r != null ? "As " + r.ScoutName + " (" + Stars(r.Rating) + ") saw it " + Ago(C.State.Clock.Minute - r.ObservedMinute) + "."
                             : "Unknown while " + s.Name + " is hostile. Hire a scout in a town's tavern to find out.";
        }

        // --- Formatting ---------------------------------------------------------

        internal static string Ago(long minutes)
        {
            // Rounds down to whole hours and clamps negative values to zero: 59 minutes gives
            // "just now", 150 gives "2 hours ago", and 2999 (49 hours) gives "2 days ago", days
            // also rounded down.
            long hours = Math.Max(0L, minutes / 60L);
            if (hours < 1L) return "just now";
            if (hours >= 24L) return (hours / 24L) + (hours / 24L == 1L ? " day ago" : " days ago");
            return hours + (hours == 1L ? " hour ago" : " hours ago");
        }

        internal static string Within(long minutes)
        {
            // Rounds up to whole hours, never below one, so 61 minutes reads "2 hours" and zero or
            // negative reads "1 hour". From 24 hours on, days are rounded to the nearest, halves
            // up: 35 hours gives "1 day", 36 gives "2 days".
            long hours = Math.Max(1L, (minutes + 59L) / 60L);
            if (hours >= 24L) return ((hours + 12L) / 24L) + ((hours + 12L) / 24L == 1L ? " day" : " days");
            return hours + (hours == 1L ? " hour" : " hours");
        }

        // --- The panel ----------------------------------------------------------

        internal void Draw(float w, float h)
        {
            Ui.Dim(w, h);
            Rect panel = Ui.Center(w, h, 1520f, 800f);
            Ui.Document(panel, PaperKind.Missive);

            // Counts as a town only while the player's party is inside a Town; a castle or the
            // open road leaves town null, which blocks hiring but still lists targets and reports.
            Settlement town = C.State.PlayerParty?.State == PartyState.InSettlement
                ? C.State.Settlements.Get(C.State.PlayerParty.CurrentSettlementId) : null;
            if (town == null || town.Type != SettlementType.Town) town = null;
            Ui.PanelHeading(panel, "Tavern", "Scouts", town != null
                ? "Hire a scout in " + town.Name + " to look over a foreign town or castle."
                : "Scouts are hired in a town's tavern. Their reports are kept here.");
            Ui.IconValue(new Rect(panel.xMax - 254f, panel.y + 44f, 230f, 28f), UiIcon.Gold,
                C.State.PlayerClan.Gold.ToString("N0"), "Your clan treasury.");
            Ui.Icon(new Rect(panel.xMax - 46f, panel.y + 84f, 22f, 22f), UiIcon.Help, Ui.Muted,
                "A scout rides to the town or castle you choose, watches it for a few hours and rides back with what they saw: its food, its defenders and what troops they are, and its walls.\n" +
                "The more stars, the closer their figures are to the truth and the more kinds of troop they tell apart. A one-star scout can be well off the mark.\n" +
                "Each tavern has new faces every week. A report is what the scout saw that day; things change.");

            // The body sits between a 128-pixel heading band and a 96-pixel footer; the four
            // columns are fixed widths with 16-pixel gaps.
            float top = panel.y + 128f, bodyH = panel.height - 128f - 96f;
            Rect colTavern = new Rect(panel.x + 24f, top, 330f, bodyH);
            Rect colTargets = new Rect(panel.x + 370f, top, 400f, bodyH);
            Rect colReports = new Rect(panel.x + 786f, top, 300f, bodyH);
            Rect colReport = new Rect(panel.x + 1102f, top, 394f, bodyH);
            DrawTavern(colTavern, town);
            DrawTargets(colTargets, town);
            DrawReports(colReports);
            // Runs after DrawReports, which fills an empty _report with the newest report in the
            // same pass, so the right column is not blank on first open.
            DrawReport(colReport, C.ScoutReport(_report));

            Ui.PanelFooter(panel);
            // Closing only clears the flag; the selections stay until the next Open resets them.
            if (Ui.IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 190f, 44f), UiIcon.Back,
                    "Close", "Back. [Escape]", true)) Close();
            Ui.PanelFeedback(new Rect(panel.x + 232f, panel.yMax - 52f, panel.width - 256f, 26f));
        }

        // Who is in the tavern this week, and what each costs.
        private void DrawTavern(Rect r, Settlement town)
        {
            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 18f), town != null ? "In the tavern" : "No tavern here");
            if (town == null) { GUI.Label(new Rect(r.x, r.y + 30f, r.width, 60f), "Visit a town to hire a scout. Each tavern has a few, from one star to five.", _small); return; }

            var offers = C.ScoutOffers(town);
            if (offers.Count == 0) GUI.Label(new Rect(r.x, r.y + 30f, r.width, 60f), "Every scout here has been hired this week. New faces come in next week.", _small);
            // Drops a selected offer that is no longer in the tavern, for instance once that scout
            // has been hired or the week's faces change.
            if (_offer >= 0 && offers.All(o => o.Index != _offer)) _offer = -1;

            for (int i = 0; i < offers.Count; i++)
            {
                ScoutOffer o = offers[i];
                // Offers are stacked 92 pixels apart with no scroll view, each row 82 pixels high.
                Rect row = new Rect(r.x, r.y + 28f + i * 92f, r.width, 82f);
                Ui.Surface(row);
                if (_offer == o.Index) Ui.Outline(row, Ui.Brass, 2f);
                // An invisible button over the whole row toggles the selection: clicking the
                // selected offer again clears it.
                if (Ui.UiButton(row, GUIContent.none, GUIStyle.none)) _offer = _offer == o.Index ? -1 : o.Index;
                Ui.Icon(new Rect(row.x + 12f, row.y + 12f, 28f, 28f), UiIcon.Scout, Ui.Brass);
                GUI.Label(new Rect(row.x + 52f, row.y + 8f, row.width - 64f, 28f), o.Name, _heading);
                DrawStars(new Rect(row.x + 52f, row.y + 46f, 110f, 20f), o.Rating);
                Ui.IconValue(new Rect(row.xMax - 120f, row.y + 44f, 110f, 26f), UiIcon.Gold, o.Price.ToString("N0"), "Their fee, paid when they set out.");
                // The hint covers the row except the price on the right, which has its own tip.
                Ui.Hint(new Rect(row.x, row.y, row.width - 124f, row.height),
                    o.Name + " · " + o.Rating + (o.Rating == 1 ? " star" : " stars") + "\n" + Skill(o.Rating) + "\nSelect, then choose where to send them.");
            }
        }

        internal static string Stars(int rating) { return rating + (rating == 1 ? " star" : " stars"); }

        internal void DrawStars(Rect r, int rating)
        {
            // Each star is as tall as the rect but no wider than a fifth of it: 110 by 20 gives
            // 20-pixel stars, 70 by 14 gives 14.
            float s = Math.Min(r.height, r.width / 5f);
            for (int i = 0; i < 5; i++)
                Ui.Icon(new Rect(r.x + i * s, r.y, s, s), UiIcon.Star, i < rating ? Ui.Brass : new Color(Ui.Muted.r, Ui.Muted.g, Ui.Muted.b, 0.45f));
        }

        internal static string Skill(int rating)
        {
            // Ratings 1 to 4 have their own text; any other value, including 0 or above 5, gets
            // the five-star line.
            switch (rating)
            {
                case 1: return "A tavern loafer with sharp eyes, sometimes. Rough guesses that can miss.";
                case 2: return "Has done this before. Rough guesses, and the walls can fool them.";
                case 3: return "A steady hand. Fair figures and the main troops.";
                case 4: return "A seasoned scout. Close figures and most of the garrison by name.";
                default: return "One of the best. Figures you can almost count on, and every kind of troop.";
            }
        }

        // Every town or castle a scout could be sent to, and where it lies.
        private void DrawTargets(Rect r, Settlement town)
        {
            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 18f), "Where to");
            // Listed once per pass so the count, the row positions and the check below all see the
            // same targets.
            var targets = C.ScoutTargets().ToList();
            // Clears a target the core no longer offers.
            if (_target.Length > 0 && targets.All(t => t.Id != _target)) _target = "";

            Rect listRect = new Rect(r.x, r.y + 28f, r.width, r.height - 28f - 104f);
            float contentW = listRect.width - 20f;
            // Rows are 54 pixels apart, so content height is rows times 54, but never less than
            // the view so short lists do not scroll.
            _targetScroll = GUI.BeginScrollView(listRect, _targetScroll, new Rect(0f, 0f, contentW, Math.Max(listRect.height, targets.Count * 54f)));
            for (int i = 0; i < targets.Count; i++)
            {
                Settlement s = targets[i];
                Rect row = new Rect(0f, i * 54f, contentW, 48f);
                Ui.Surface(row);
                if (_target == s.Id) Ui.Outline(row, Ui.Brass, 2f);
                if (Ui.UiButton(row, GUIContent.none, GUIStyle.none)) _target = _target == s.Id ? "" : s.Id;

                Clan holder = C.State.Clans.Get(s.OwnerClanId);
                bool enemy = holder != null && C.State.AreHostile(C.State.PlayerClan, holder);
                Ui.Icon(new Rect(row.x + 10f, row.y + 12f, 24f, 24f),
                    s.Type == SettlementType.Castle ? UiIcon.Castle : UiIcon.Settlement,
                    enemy ? new Color(0.85f, 0.3f, 0.2f) : Ui.Muted);
                GUI.Label(new Rect(row.x + 44f, row.y + 2f, contentW - 150f, 24f), s.Name, _heading);
                Kingdom k = holder == null ? null : C.State.Kingdoms.Get(holder.KingdomId);
                ScoutReportState seen = C.ScoutReport(s.Id);
                // A scout on the way takes precedence over an older report in the row's status
                // text.
                bool out_ = C.ScoutMissions.Any(m => m.TargetId == s.Id);
                GUI.Label(new Rect(row.x + 44f, row.y + 26f, contentW - 150f, 20f),
                    (k?.Name ?? holder?.Name ?? "Independent") + (enemy ? " · at war" : "") +
                    (out_ ? " · scout on the way" : seen != null ? " · scouted " + Ago(C.State.Clock.Minute - seen.ObservedMinute) : ""), _small);
                // Straight-line distance from the player's party to the settlement, shown rounded
                // to a whole number.
                double km = Vec2.Distance(C.State.PlayerParty.Position, s.Position);
                GUI.Label(new Rect(row.xMax - 100f, row.y + 12f, 92f, 24f), km.ToString("0") + " km", _small);
            }
            GUI.EndScrollView();

            float footerY = r.yMax - 96f;
            Ui.Divider(r.x, footerY - 6f, r.width);
            // The chosen offer is looked up again by its index from the tavern's current offers;
            // it is null whenever the player is not in a town.
            ScoutOffer chosen = town == null ? null : C.ScoutOffers(town).FirstOrDefault(o => o.Index == _offer);
            Settlement dest = C.State.Settlements.Get(_target);
            string who = chosen == null ? "Choose a scout" : chosen.Name + " (" + Stars(chosen.Rating) + ")";
            who = who + " → " + (dest?.Name ?? "choose a town or castle");
            GUI.Label(new Rect(r.x, footerY, r.width, 26f), who, _small);

            // The first missing piece gives the message; with both scout and target chosen, the
            // core's ScoutHireReason decides, and an empty string means the hire may go ahead.
            string reason = town == null ? "Scouts are hired in a town's tavern."
                : chosen == null ? "Choose a scout."
                : dest == null ? "Choose where to send them."
                : C.ScoutHireReason(chosen.Index, dest.Id);
            // Estimated return is twice the one-way travel time plus a fixed 360 minutes: 300
            // minutes each way gives 960, which Within shows as "16 hours".
            long eta = chosen != null && dest != null ? C.ScoutTravelMinutes(town, dest) * 2L + 360L : 0L;
            // chosen and dest are read only when reason is empty, which the checks above allow
            // only when both are set.
            string tip = reason.Length > 0 ? reason : "Pay " + chosen.Name + " " + chosen.Price.ToString("N0") + " denars to scout " + dest.Name + ". Word comes back in about " + Within(eta) + ".";
            if (Ui.IconButton(new Rect(r.x, footerY + 32f, r.width, 44f), UiIcon.Scout,
                    reason.Length == 0 ? "Send · " + chosen.Price.ToString("N0") + " · back in " + Within(eta) : "Send", tip, reason.Length == 0, true))
            {
                CommandResult result = C.HireScout(chosen.Index, dest.Id);
                Ui.CommandFeedback(result);
                // On success the selection is cleared, since the hired scout leaves the tavern's
                // offers.
                if (result.Ok) { _offer = -1; _target = ""; }
            }
        }

        // Missions out, then the reports kept.
        private void DrawReports(Rect r)
        {
            // Missions soonest back first; reports newest first.
            var out_ = C.ScoutMissions.OrderBy(m => m.ReturnMinute).ToList();
            var reports = C.State.Scouting.Reports.Values.OrderByDescending(x => x.ObservedMinute).ToList();
            if (_report.Length == 0 && reports.Count > 0) _report = reports[0].SettlementId;

            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 18f), "Scouts out · " + out_.Count);
            float y = r.y + 26f;
            // At most four missions get a line; the rest are counted in one "and N more" line.
            foreach (ScoutMissionState m in out_.Take(4))
            {
                Settlement t = C.State.Settlements.Get(m.TargetId);
                Ui.IconValue(new Rect(r.x, y, r.width, 24f), UiIcon.Scout,
                    m.ScoutName + " · " + (t?.Name ?? "?"),
                    m.ScoutName + " (" + Stars(m.Rating) + ") is scouting " + (t?.Name ?? "a settlement") + ". Back in about " + Within(m.ReturnMinute - C.State.Clock.Minute) + ".", Ui.Muted);
                y += 28f;
            }
            if (out_.Count == 0) { GUI.Label(new Rect(r.x, y, r.width, 24f), "Nobody out.", _small); y += 28f; }
            else if (out_.Count > 4) { GUI.Label(new Rect(r.x, y, r.width, 24f), "and " + (out_.Count - 4) + " more", _small); y += 28f; }

            y += 8f;
            Ui.SectionLabel(new Rect(r.x, y, r.width, 18f), "Reports · " + reports.Count);
            y += 26f;
            Rect listRect = new Rect(r.x, y, r.width, r.yMax - y);
            float contentW = listRect.width - 20f;
            _reportScroll = GUI.BeginScrollView(listRect, _reportScroll, new Rect(0f, 0f, contentW, Math.Max(listRect.height, reports.Count * 54f)));
            if (reports.Count == 0) GUI.Label(new Rect(0f, 0f, contentW, 60f), "No reports yet.", _small);
            for (int i = 0; i < reports.Count; i++)
            {
                ScoutReportState report = reports[i];
                Rect row = new Rect(0f, i * 54f, contentW, 48f);
                Ui.Surface(row);
                if (_report == report.SettlementId) Ui.Outline(row, Ui.Brass, 2f);
                // Clicking selects without toggling, so some report always stays shown once one is
                // picked.
                if (Ui.UiButton(row, GUIContent.none, GUIStyle.none)) _report = report.SettlementId;
                Settlement t = C.State.Settlements.Get(report.SettlementId);
                // Falls back to the raw id when the settlement is not found.
                GUI.Label(new Rect(row.x + 10f, row.y + 2f, contentW - 20f, 24f), t?.Name ?? report.SettlementId, _heading);
                DrawStars(new Rect(row.x + 10f, row.y + 29f, 70f, 14f), report.Rating);
                GUI.Label(new Rect(row.x + 88f, row.y + 26f, contentW - 98f, 20f), Ago(C.State.Clock.Minute - report.ObservedMinute), _small);
            }
            GUI.EndScrollView();
        }

        internal void DrawReport(Rect r, ScoutReportState report)
        {
            Ui.Surface(r);
            float x = r.x + 14f, w = r.width - 28f;
            float y = r.y + 12f;
            // Null when no report is selected or no report exists for the selected id.
            if (report == null)
            {
                Ui.SectionLabel(new Rect(x, y, w, 18f), "Report");
                GUI.Label(new Rect(x, y + 28f, w, 60f), "Pick a report to read it.", _small);
                return;
            }
            Settlement s = C.State.Settlements.Get(report.SettlementId);
            // Anything that is not a known castle is labelled a town, including an unknown
            // settlement.
            Ui.SectionLabel(new Rect(x, y, w, 18f), "Report · " + (s != null && s.Type == SettlementType.Castle ? "castle" : "town"));
            y += 24f;
            GUI.Label(new Rect(x, y, w, 30f), s?.Name ?? report.SettlementId, _heading);
            y += 32f;
            DrawStars(new Rect(x, y + 3f, 80f, 16f), report.Rating);
            GUI.Label(new Rect(x + 88f, y, w - 88f, 22f), report.ScoutName + " · seen " + Ago(C.State.Clock.Minute - report.ObservedMinute), _small);
            Ui.Hint(new Rect(x, y, w, 22f), Skill(report.Rating));
            y += 32f;

            float half = (w - 8f) / 2f;
            Ui.IconStatCard(new Rect(x, y, half, 76f), UiIcon.Shield, C.ScoutRange(report.DefendersLow, report.DefendersHigh),
                "Defenders", "Garrison, militia and parties inside, as the scout counted them.");
            Ui.IconStatCard(new Rect(x + half + 8f, y, half, 76f), UiIcon.Food, C.ScoutRange(report.FoodLow, report.FoodHigh),
                "Food stores", "What the defenders would live on in a siege.");
            y += 86f;
            Ui.IconValue(new Rect(x, y, w, 26f), UiIcon.Castle, "Walls level " + report.WallLevel,
                "Wall level " + report.WallLevel + " of 3." +
                (report.Rating <= 2 ? "\nA scout this green can misjudge the walls." : ""));
            y += 36f;

            Ui.SectionLabel(new Rect(x, y, w, 18f), "Troops seen");
            y += 24f;
            foreach (ScoutedUnitState unit in report.Units)
            {
                // Troops are not scrolled; listing stops once a row would start within 30 pixels
                // of the bottom.
                if (y > r.yMax - 30f) break;
                UnitDef def = C.UnitDef(unit.UnitId);
                Ui.IconValue(new Rect(x, y, w - 90f, 24f), Ui.UnitIcon(unit.UnitId),
                    def?.Name ?? unit.UnitId, def?.Name ?? unit.UnitId);
                GUI.Label(new Rect(x + w - 86f, y, 86f, 24f), C.ScoutRange(unit.Low, unit.High), _small);
                y += 28f;
            }
            // The catch-all row shows only when its upper bound is positive and there is still
            // room.
            if (report.OthersHigh > 0 && y <= r.yMax - 30f)
            {
                Ui.IconValue(new Rect(x, y, w - 90f, 24f), UiIcon.Party, "Others", "Troops the scout couldn't tell apart.", Ui.Muted);
                GUI.Label(new Rect(x + w - 86f, y, 86f, 24f), C.ScoutRange(report.OthersLow, report.OthersHigh), _small);
            }
            // Shown only when the report names no troop kinds and has no others.
            if (report.Units.Count == 0 && report.OthersHigh == 0) GUI.Label(new Rect(x, y, w, 24f), "No troops to be seen.", _small);
        }
    }
}
