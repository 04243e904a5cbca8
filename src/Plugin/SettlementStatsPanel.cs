using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The settlement statistics panel -- one screen per settlement -- together with the settlement readouts on the
    // selection card that open it.
    internal sealed class SettlementStatsPanel
    {
        private readonly CampaignUi Ui;
        internal SettlementStatsPanel(CampaignUi host) { Ui = host; }
        private Campaign C => Ui.C;

        // Styles shared with the rest of the UI. They belong to CampaignUi; the right-aligned style is built lazily
        // here but stored on the host.
        private GUIStyle _eyebrow => Ui._eyebrow;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _italic => Ui._italic;
        private GUIStyle _muted => Ui._muted;
        private GUIStyle _small => Ui._small;
        private GUIStyle _statRight => Ui._statRight;
        private GUIStyle _statRightSource => Ui._statRightSource;
        private string _statsSettlementId => Ui._statsSettlementId;

        /// <summary>
        /// The panel counts as open while the id is non-empty. Closing always writes "", never
        /// null.
        /// </summary>
        internal bool SettlementStatsOpen => !string.IsNullOrEmpty(_statsSettlementId);

        internal void OpenSettlementStats(string id)
        {
            // A null id becomes "", which leaves the panel closed. The scroll resets so each
            // settlement opens at the top.
            Ui._statsSettlementId = id ?? ""; Ui._statsPanelScroll = Vector2.zero;
        }

        // Right-aligned count style -- smaller than the body so a number reads as a measure, not a sentence.
        internal GUIStyle StatRight
        {
            get
            {
                // Rebuilt whenever the host's small style is a different object from the one it
                // was derived from, so a replaced base style carries through to the right-aligned
                // one.
                if (_statRight == null || _statRightSource != _small)
                {
                    Ui._statRightSource = _small;
                    Ui._statRight = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight, wordWrap = false };
                }
                return _statRight;
            }
        }

        // A figure with an explicit sign: "+3" / "−2". "0" carries no sign.
        internal static string StatSigned(double value, string format = "0.##")
            => Math.Abs(value) < 0.005 ? "0" : (value > 0 ? "+" : "\u2212") + Math.Abs(value).ToString(format);

        // A figure's tooltip: its heading, one row per breakdown line, and tomorrow's total.
        internal static string StatBreakdown(string heading, IEnumerable<StatLine> lines, double total)
        {
            // Row order is the heading, then the breakdown lines, then the total, one per text
            // line.
            var content = new List<string> { heading };
            content.AddRange(lines.Select(l => l.Label + ": " + StatSigned(l.Value)));
            content.Add("Tomorrow: " + StatSigned(total));
            return string.Join("\n", content);
        }

        // What a village is doing for its town or castle: raided, recovering, cut off by a siege, hostile, or working.
        internal string VillageStatus(Settlement village, Settlement fief)
        {
            // The first matching state wins, so a raided village never reads as recovering, and a
            // siege outranks hostility. With no fief, only the raid and recovery states can show.
            if (C.IsVillageBeingRaided(village)) return "Being raided";
            int recovery = C.VillageRecoveryDays(village);
            if (recovery > 0) return "Recovering · " + recovery + (recovery == 1 ? " day" : " days");
            if (fief != null && C.IsSettlementBesieged(fief)) return "Cut off by the siege";
            if (fief != null && !C.VillageSuppliesFief(village, fief)) return "Hostile to its town";
            return "Working";
        }

        // ------------------------------------------------------------- settlement statistics panel -----

        // One screen per settlement: what it produces, what it eats per day and where that comes from, its security
        // and loyalty, its militia and walls, and what is happening there tomorrow.
        internal void DrawSettlementStatsPanel(float w, float h)
        {
            Settlement s = C.State.Settlements.Get(_statsSettlementId);
            // If the settlement has gone or is a hideout, the panel closes itself and draws
            // nothing this frame.
            if (s == null || s.Type == SettlementType.Hideout) { Ui._statsSettlementId = ""; return; }

            Ui.Dim(w, h);
            Rect r = Ui.Center(w, h, 1100f, 760f);
            Ui.Document(r, PaperKind.Ledger);
            Clan owner = C.State.Clans.Get(s.OwnerClanId);
            UiIcon settlementIcon = s.Type == SettlementType.Town ? UiIcon.Town : s.Type == SettlementType.Castle ? UiIcon.Castle : UiIcon.Village;
            Ui.DocTitle(new Rect(r.x + 74f, r.y + 16f, 820f, 40f), s.Name, settlementIcon);
            GUI.Label(new Rect(r.x + 74f, r.y + 57f, 820f, 24f), s.Type + " · " + (owner?.Name ?? "Independent"), _italic);

            // This panel scrolls with its own position, separate from the one the two-argument
            // overload uses.
            DrawSettlementStats(new Rect(r.x + 24f, r.y + 96f, r.width - 48f, r.height - 196f), s, ref Ui._statsPanelScroll);

            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 190f, 44f), UiIcon.Back, "Close", "Close the settlement statistics. [Escape]")) Ui._statsSettlementId = "";
            // The button is enabled only when the map can focus the settlement. Focusing also
            // closes the panel.
            if (Ui.IconButton(new Rect(r.x + 226f, r.yMax - 64f, 190f, 44f), UiIcon.Center, "Show on map", "Centre the map on " + s.Name + ".", Ui.CanFocusEconomyTarget(s.Id)))
            {
                Ui.FocusEconomyTarget(s.Id); Ui._statsSettlementId = "";
            }
        }

        // The body of the settlement statistics view, drawn (and scrolled) inside r. It is as tall as its content,
        // and scrolls itself when that is more than r.
        internal void DrawSettlementStats(Rect r, Settlement s) => DrawSettlementStats(r, s, ref Ui._statsScroll);

        internal void DrawSettlementStats(Rect r, Settlement s, ref Vector2 scroll)
        {
            float iw = r.width - 24f;
            bool isVillage = s.Type == SettlementType.Village;
            Settlement fief = isVillage ? C.BoundFief(s) : null;
            // A village has no bound villages. It gets an empty list, so the count below is 0.
            var villages = isVillage ? new List<Settlement>() : C.BoundVillages(s).ToList();

            var forecast = C.SettlementProsperityForecast(s);
            var militia = C.SettlementMilitiaForecast(s);
            // Only towns and castles have a market food forecast. For a village this stays null,
            // and every later food use checks for that.
            var food = isVillage ? null : C.SettlementFoodForecast(s);
            // This height estimate has to cover every section drawn below, or the bottom is
            // clipped. For a village, 150 is reserved for the "Bound to" block in place of a food
            // section. The village list reserves at least one 70-high row for its empty message.
            // For example, a town with 4 prosperity lines, 2 militia lines, 5 food lines and 3
            // villages gives 220 + 168 + 116 + 224 + 286 = 1014.
            float h = 220f + LinesHeight(forecast.Lines.Count) + LinesHeight(militia.Lines.Count)
                + (food == null ? 150f : LinesHeight(food.Lines.Count) + 30f)
                + (isVillage ? 0 : 76 + Math.Max(1, villages.Count) * 70);

            // The content is never shorter than the view, so the scroll bar appears only when the
            // estimate exceeds r.
            scroll = GUI.BeginScrollView(r, scroll, new Rect(0, 0, iw, Math.Max(r.height, h)));

            // --- the headline figures, in the cards their floating labels name ------------------------------
            float q = (iw - 36f) / 4f;
            float py = 0f;
            string growthLabel = isVillage ? "Hearths" : "Prosperity";
            string hearthsTip = StatBreakdown(isVillage
                    ? "Hearths: the village's households. More hearths produce more and pay more tax."
                    : "Prosperity: the town's wealth and population. It raises taxes and militia, and townsfolk eat more.",
                forecast.Lines, forecast.Change);
            Ui.IconStatCard(new Rect(0, py, q, 76f), isVillage ? UiIcon.Village : UiIcon.Town, s.Prosperity.ToString("N0"),
                growthLabel + " " + StatSigned(forecast.Change, "0.#"), hearthsTip);

            if (isVillage)
            {
                var product = C.VillageProduct(s);
                var good = product == null ? null : TradeGoods.Get(product.GoodId);
                Ui.IconStatCard(new Rect((q + 12f), py, q, 76f), CampaignUi.EconomyGoodIcon(product?.GoodId), good?.Name ?? "—", product?.Name ?? "Produce",
                    product == null ? "This village has no specialised product."
                                    : product.Name + ": " + product.GoodsPerDay + " " + (good?.Name.ToLowerInvariant()) + " a day at full output, sold in its market and carried by villagers to " + (fief?.Name ?? "its town") + ".");
                // Shows 0 when there is no fief or the village is not currently supplying it.
                double toFief = fief != null && C.VillageSuppliesFief(s, fief) ? C.VillageFoodToFief(s) : 0;
                Ui.IconStatCard(new Rect(2 * (q + 12f), py, q, 76f), UiIcon.Food, StatSigned(toFief, "0.#"),
                    "Food to " + CampaignUi.Trim(fief?.Name ?? "fief", 14),
                    "Food this village sends to " + (fief?.Name ?? "its town or castle") + " each day. It grows with hearths and stops while the village is raided, recovering, cut off by a siege or hostile.");
            }
            else
            {
                // The days-left line is left out when the forecast reports infinity, meaning the
                // stores are not falling.
                string foodTip = StatBreakdown("Food: the food goods in the market (" + C.SettlementFoodBreakdown(s) + "). Townsfolk, the garrison and the militia eat them every day, cheapest first; the fields and villages bring more, up to the stores' capacity.",
                    food.Lines, food.Change) + (double.IsInfinity(food.DaysLeft) ? "" : "\nDays of food left: " + food.DaysLeft.ToString("0"));
                Ui.IconStatCard(new Rect(q + 12f, py, q, 76f), UiIcon.Food, food.Stock.ToString("0") + " / " + food.Capacity.ToString("0"),
                    "Food " + StatSigned(food.Change, "0.#") + " / day", foodTip);
                double wallHealth = SiegeWorksRules.WallMaxHealthFor(C.WallLevel(s));
                Ui.IconStatCard(new Rect(2 * (q + 12f), py, q, 76f), UiIcon.Castle, "Level " + C.WallLevel(s), "Walls",
                    "Wall level " + C.WallLevel(s) + " of 3. Each siege wall section has " + wallHealth.ToString("N0")
                    + " health; higher walls take longer to breach. The owner can raise them with a Walls project.");
            }

            Ui.IconStatCard(new Rect(3 * (q + 12f), py, q, 76f), UiIcon.Recruit, s.Militia.ToString(), "Militia " + StatSigned(militia.Change, "0"),
                "Militia defend the settlement in sieges and raids. They grow by one a day towards " + C.MilitiaTarget(s).ToString("0") + " (set by " + (isVillage ? "hearths" : "prosperity") + ") and fall while the stores are empty."
                    + (s.WoundedMilitia > 0 ? "\nWounded: " + s.WoundedMilitia : ""));
            // 76 for the cards plus a 12 gap.
            py += 88f;

            float m = (iw - 36f) / 4f;
            Ui.IconValue(new Rect(4, py, m, 28f), UiIcon.Shield, s.Security.ToString("0.#") + "  " + StatSigned(C.SettlementSecurityChange(s), "0.#"), "Security / 100 and tomorrow's change");
            Ui.IconValue(new Rect(m + 16, py, m, 28f), UiIcon.Morale, s.Loyalty.ToString("0.#") + "  " + StatSigned(C.SettlementLoyaltyChange(s), "0.#"), "Loyalty / 100 and tomorrow's change");
            if (isVillage)
            {
                Ui.IconValue(new Rect(2 * (m + 12f) + 4, py, m, 28f), UiIcon.Castle, CampaignUi.Trim(fief?.Name ?? "No town", 20), "The town or castle this village belongs to and feeds");
                Ui.IconValue(new Rect(3 * (m + 12f) + 4, py, m, 28f), s.VillageRecovery?.Damage > 0 || C.IsVillageBeingRaided(s) ? UiIcon.Swords : UiIcon.Check, VillageStatus(s, fief), "Raids stop production; the village recovers over a few days.");
            }
            else
            {
                Ui.IconValue(new Rect(2 * (m + 12f) + 4, py, m, 28f), UiIcon.Party, s.Garrison.TotalTroops.ToString(), "Garrison troops");
                Ui.IconValue(new Rect(3 * (m + 12f) + 4, py, m, 28f), UiIcon.Gold, C.SettlementDailyTax(s).ToString("0") + " / day", "Daily tax income for the owner");
                py += 36f;
                string riskReason = C.RebellionRiskReason(s);
                // An empty risk reason means nothing holds the people back. That state and any
                // unrest both show the warning icon and brass colour.
                bool restless = s.Unrest > 0 || riskReason.Length == 0;
                Ui.IconValue(new Rect(4, py, 2 * m + 12f, 28f), restless ? UiIcon.Swords : UiIcon.Check,
                    "Unrest " + s.Unrest.ToString("0.#") + " / 7 days", "Unrest builds by a day for each day loyalty stays below 25 (half as fast under Bailiffs) and calms by two a day above it. After 7 days of it the people may rise: unless a lord of the realm is inside, or the garrison is a match for the militia.", restless ? Ui.Brass : Ui.Muted);
                // A rebellion is looked up through the owner clan, so a fort held by rebels is
                // found through its rebel owner.
                var uprising = C.RebellionOf(s.OwnerClanId);
                // An unresolved rebellion takes precedence, then the may-rise warning, then the
                // reason, which is trimmed here and shown in full in the tooltip.
                Ui.IconValue(new Rect(2 * (m + 12f) + 4, py, 2 * m + 12f, 28f),
                    uprising != null ? UiIcon.Recruit : riskReason.Length == 0 ? UiIcon.Swords : UiIcon.Info,
                    uprising != null && uprising.Outcome == RebellionOutcome.Unresolved
                        ? "Held by rebels since day " + (uprising.RoseDay + 1)
                        : riskReason.Length == 0 ? "May rise at dawn"
                        : CampaignUi.Trim(riskReason, 34),
                    uprising != null && uprising.Outcome == RebellionOutcome.Unresolved
                        ? "The rebels rose on day " + (uprising.RoseDay + 1) + ". Hold out 30"
                          + " days and they may join a kingdom of their own people; 60"
                          + " and their old realm may recognise them. Retake the fort and the rebellion is crushed."
                        : riskReason.Length == 0 ? "Disloyal, restless and unguarded: it may rise at any dawn." : riskReason,
                    riskReason.Length == 0 ? Ui.Brass : Ui.Muted);
            }
            py += 44f;

            // --- tomorrow: what changes, and why -------------------------------------------------------------
            if (food != null)
                py = DrawStatLines(py, iw, "Food · tomorrow", food.Lines, food.Change,
                    double.IsInfinity(food.DaysLeft) ? (food.Besieged ? "No supplies during the siege" : "Stores are not falling") : food.DaysLeft.ToString("0") + " days of food left",
                    food.Starving ? "The people are starving." : "");
            py = DrawStatLines(py, iw, (isVillage ? "Hearths" : "Prosperity") + " · tomorrow", forecast.Lines, forecast.Change, note: "", warning: "");
            // This is the target militia drifts towards, the same value named in the militia
            // card's tooltip.
            py = DrawStatLines(py, iw, "Militia · tomorrow", militia.Lines, militia.Change, "Settles towards " + C.MilitiaTarget(s).ToString("0"), "");

            // a village shows its fief's storehouse
            if (isVillage && fief != null)
            {
                var fiefFood = C.SettlementFoodForecast(fief);
                Ui.SectionLabel(new Rect(0, py, iw, 22f), "Bound to"); py += 28f;
                Ui.Surface(new Rect(0, py, iw, 60f), false);
                Ui.Icon(new Rect(14, py + 16f, 28f, 28f), fief.Type == SettlementType.Town ? UiIcon.Town : UiIcon.Castle, Ui.Brass);
                GUI.Label(new Rect(56, py + 8f, 420f, 26f), fief.Name, _heading);
                GUI.Label(new Rect(56, py + 34f, 420f, 22f), fief.Type + " · prosperity " + fief.Prosperity.ToString("N0"), _small);
                // A concealed fief shows the scouts' report instead of its own food figures, and
                // the Scouts button takes the place of Details.
                bool fiefConcealed = Ui.ScoutsPanel.Concealed(fief);
                Ui.IconValue(new Rect(500, py + 16f, 260f, 28f), UiIcon.Food, fiefConcealed ? Ui.ScoutsPanel.ReportFood(fief) : (fiefFood.Stock.ToString("0") + " / " + fiefFood.Capacity.ToString("0") + "  " + StatSigned(fiefFood.Change, "0.#")),
                    fiefConcealed ? "Food stores\n" + Ui.ScoutsPanel.ReportNote(fief) : "The food in the town's market and tomorrow's change");
                if (fiefConcealed)
                {
                    if (Ui.IconButton(new Rect(iw - 176f, py + 10f, 162f, 40f), UiIcon.Scout, "Scouts", "Scouts' reports on " + fief.Name + ". Its own figures are hidden while it's hostile."))
                    {
                        // This panel is closed before the scouts' panel opens, so only one of them
                        // is active.
                        Ui._statsSettlementId = ""; Ui.ScoutsPanel.Open(fief.Id);
                    }
                }
                else if (Ui.IconButton(new Rect(iw - 176f, py + 10f, 162f, 40f), UiIcon.Info, "Details", "Open " + fief.Name + "'s statistics"))
                {
                    // Reopens this same panel on the fief, with its scroll reset to the top.
                    OpenSettlementStats(fief.Id);
                }
                py += 72f;
            }

            // a castle or town lists the villages that supply it
            if (!isVillage)
            {
                Ui.SectionLabel(new Rect(0, py, iw, 22f), "Bound villages"); py += 28f;
                // The empty message fills the single row the height estimate reserves.
                if (villages.Count == 0)
                {
                    Ui.Surface(new Rect(0, py, iw, 60f), false);
                    GUI.Label(new Rect(16, py + 18f, iw - 32f, 26f), "No villages are bound to this " + s.Type.ToString().ToLowerInvariant() + ".", _muted);
                }
                foreach (Settlement v in villages)
                {
                    var product = C.VillageProduct(v);
                    // A village counts as supplying only if it both supplies the town and has
                    // positive output. Otherwise its food shows 0 and its row is muted.
                    bool suppliesFief = C.VillageSuppliesFief(v, s) && C.VillageOutputFactor(v) > 0;
                    Ui.Surface(new Rect(0, py, iw, 60f), false);
                    Ui.Icon(new Rect(14, py + 16f, 28f, 28f), CampaignUi.EconomyGoodIcon(product?.GoodId), suppliesFief ? Ui.Brass : Ui.Muted, product?.Name);
                    // The tooltip carries the full name when the label is trimmed.
                    GUI.Label(new Rect(56, py + 8f, 330f, 26f), new GUIContent(CampaignUi.Trim(v.Name, 30), v.Name), _heading);
                    // With no product, "" is looked up and the good column falls back to "—".
                    GUI.Label(new Rect(56, py + 34f, 330f, 22f), (product?.Name ?? "Village") + " · " + (TradeGoods.Get(product?.GoodId ?? "")?.Name ?? "—"), _small);
                    Ui.IconValue(new Rect(400f, py + 16f, 150f, 28f), UiIcon.Village, v.Prosperity.ToString("N0"), "Hearths");
                    Ui.IconValue(new Rect(560f, py + 16f, 150f, 28f), UiIcon.Food, StatSigned(suppliesFief ? C.VillageFoodToFief(v) : 0, "0.#") + " / day", "Food sent to " + s.Name + " each day");
                    Ui.IconValue(new Rect(720f, py + 16f, 210f, 28f), suppliesFief ? UiIcon.Check : UiIcon.Swords, VillageStatus(v, s), "Raided, recovering or cut-off villages send nothing.", suppliesFief ? Ui.Brass : Ui.Muted);
                    if (Ui.IconButton(new Rect(iw - 74f, py + 12f, 60f, 36f), UiIcon.Info, "", "Open " + v.Name + "'s statistics"))
                    {
                        OpenSettlementStats(v.Id);
                    }
                    py += 70f;
                }
            }

            // Must pair with BeginScrollView above, so no early return belongs between them.
            GUI.EndScrollView();
        }

        // A forecast panel: its own section of the detail view, with one row per additive line and the total.
        internal static float LinesHeight(int lines) => 64 + Math.Max(1, lines) * 26;

        /// <summary>
        /// Draws a titled panel at least one row tall and returns the y just below it plus a 14
        /// gap. For example, 3 lines make a 108-high panel, and y advances by 28 + 108 + 14 = 150.
        /// </summary>
        internal float DrawStatLines(float y, float width, string title, List<StatLine> lines, double total, string note, string warning)
        {
            Ui.SectionLabel(new Rect(0, y, width, 22f), title); y += 28f;
            float ph = 30 + Math.Max(1, lines.Count) * 26;
            Ui.Surface(new Rect(0, y, width, ph), false);
            float ly = y + 8f;
            if (lines.Count == 0) { GUI.Label(new Rect(16, ly, width - 220f, 24f), "No change", _small); ly += 26f; }
            foreach (StatLine line in lines)
            {
                GUI.Label(new Rect(16, ly, width - 220f, 24f), line.Label, _small);
                // A zero-valued line shows its label only.
                if (Math.Abs(line.Value) > 1e-9) GUI.Label(new Rect(width - 196f, ly, 180f, 24f), StatSigned(line.Value), StatRight);
                ly += 26f;
            }
            Ui.Divider(16, ly, width - 32f);
            // A warning replaces the note and uses the eyebrow style to stand out.
            GUI.Label(new Rect(16, ly + 2f, width - 220f, 22f), warning.Length > 0 ? warning : note, warning.Length > 0 ? _eyebrow : _small);
            GUI.Label(new Rect(width - 196f, ly + 2f, 180f, 22f), "Total " + StatSigned(total), StatRight);
            return y + ph + 14f;
        }

        // ------------------------------------------------------------ readouts on the selection card -----

        // Two readouts under a settlement name -- its prosperity-or-hearths next to its food forecast -- each with
        // its own breakdown in the tooltip; info opens the full settlement statistics view.
        internal float DrawSelectionStats(Settlement s, float x, float y, float bw)
        {
            // Two readouts share the width left after the 36-wide info button and two 8 gaps. For
            // example, a width of 300 gives two readouts of 124.
            float fw = (bw - 52f) / 2f;
            bool isVillage = s.Type == SettlementType.Village;

            var forecast = C.SettlementProsperityForecast(s);
            Ui.IconValue(new Rect(x, y, fw, 28f), isVillage ? UiIcon.Village : UiIcon.Town, s.Prosperity.ToString("N0"),
                StatBreakdown(isVillage ? "Hearths" : "Prosperity", forecast.Lines, forecast.Change));

            if (isVillage)
            {
                var product = C.VillageProduct(s);
                Ui.IconValue(new Rect(x + fw + 8f, y, fw, 28f), CampaignUi.EconomyGoodIcon(product?.GoodId), TradeGoods.Get(product?.GoodId ?? "")?.Name ?? "—",
                    (product?.Name ?? "Village") + " bound to " + (C.BoundFief(s)?.Name ?? "no town"));
            }
            else if (Ui.ScoutsPanel.Concealed(s))
            {
                Ui.IconValue(new Rect(x + fw + 8f, y, fw, 28f), UiIcon.Food, Ui.ScoutsPanel.ReportFood(s), "Food stores\n" + Ui.ScoutsPanel.ReportNote(s));
            }
            else
            {
                var food = C.SettlementFoodForecast(s);
                Ui.IconValue(new Rect(x + fw + 8f, y, fw, 28f), UiIcon.Food, food.Stock.ToString("0") + " " + StatSigned(food.Change, "0.#"),
                    StatBreakdown("Food in the market " + food.Stock.ToString("0") + " / " + food.Capacity.ToString("0"), food.Lines, food.Change));
            }

            // For a concealed settlement, the button opens the scouts' reports instead of the
            // statistics.
            if (Ui.ScoutsPanel.Concealed(s))
            {
                if (Ui.IconButton(new Rect(x + bw - 36f, y - 2f, 36f, 32f), UiIcon.Scout, "", "Scouts' reports on " + s.Name + ". Its own figures are hidden while it's hostile."))
                {
                    Ui.ScoutsPanel.Open(s.Id);
                }
            }
            else if (Ui.IconButton(new Rect(x + bw - 36f, y - 2f, 36f, 32f), UiIcon.Info, "", "Settlement statistics: food, prosperity, militia, walls and bound villages"))
            {
                OpenSettlementStats(s.Id);
            }
            // The row is 28 high plus a 6 gap.
            return y + 34f;
        }

    }
}
