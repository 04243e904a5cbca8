/*
 * Draws one scrollable trade column: a title, right-aligned headers for quantity, weight and unit
 * value, then the rows from TradeRows under group headings. Rows are sorted by group and then by
 * ordinal name. Each row is drawn by DrawTradeRow with the same column positions as the headers.
 * The scroll position is kept in Ui._shopScroll or Ui._bagScroll, so the shop and bag columns
 * scroll independently from frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class EconomyPanel
    {
        /// <summary>One trade column: the market and outfitter (shop), or the party's cargo and bag, in groups under headings.</summary>
        private void DrawTradeList(Rect r, bool shop, Party party, Settlement settlement, bool local)
        {
            EnsureTradeStyles();
            Ui.Surface(r);
            GUI.Label(new Rect(r.x + 12f, r.y + 6f, r.width - 24f, 22f), shop ? (local ? settlement.Name + " · market and outfitter" : "No market here") : "Your cargo and bag", _rowHead);
            // Columns are laid out right to left from the inner width w, with the shop keeping a
            // wider right margin; for r.width 418 in the shop, w is 400, valueX 232, weightX 178
            // and countX 128.
            float w = r.width - 18f, valueW = 70f, valueX = w - (shop ? 92f : 30f) - valueW - 6f, weightW = 50f, weightX = valueX - weightW - 4f, countW = 46f, countX = weightX - countW - 4f;
            float nameX = shop ? 36f : 74f;
            GUI.Label(new Rect(r.x + countX, r.y + 30f, countW, 20f), "Qty", _rowHeadRight);
            GUI.Label(new Rect(r.x + weightX, r.y + 30f, weightW, 20f), "Weight", _rowHeadRight);
            GUI.Label(new Rect(r.x + valueX, r.y + 30f, valueW, 20f), "Each", _rowHeadRight);
            List<TradeRow> rows = TradeRows(shop, party, settlement, local).OrderBy(x => x.Group).ThenBy(x => x.Name, StringComparer.Ordinal).ToList();
            int groups = rows.Select(x => x.Group).Distinct().Count();
            Rect view = new Rect(r.x, r.y + 54f, r.width, r.height - 54f);
            // The content height is one row height per row plus one heading per distinct group,
            // never less than the view, so it matches what the loop below draws.
            Vector2 scroll = GUI.BeginScrollView(view, shop ? Ui._shopScroll : Ui._bagScroll, new Rect(0f, 0f, w, Math.Max(view.height, rows.Count * TradeRowHeight + groups * TradeGroupHeight)));
            if (shop) Ui._shopScroll = scroll; else Ui._bagScroll = scroll;
            float y = 0f;
            int group = -1, index = 0;
            foreach (TradeRow row in rows)
            {
                // Because rows are sorted by group, each group's rows are contiguous and its
                // heading is drawn exactly once.
                if (row.Group != group) { group = row.Group; GUI.Label(new Rect(8f, y, w - 16f, TradeGroupHeight), TradeGroups[group], _rowHead); y += TradeGroupHeight; }
                // The stripe index runs across groups, so alternation continues past headings.
                DrawTradeRow(new Rect(0f, y, w, TradeRowHeight - 2f), row, shop, local, nameX, countX, countW, weightX, weightW, valueX, valueW, index++ % 2 == 1);
                y += TradeRowHeight;
            }
            if (rows.Count == 0) GUI.Label(new Rect(8f, 0f, w - 16f, TradeRowHeight), shop ? "Nothing for sale here." : "You carry nothing to trade.", _row);
            GUI.EndScrollView();
        }
    }
}
