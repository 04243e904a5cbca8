using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using Random = System.Random;

namespace TabsBannerlord.Plugin
{
    // The campaign start's looks step: archetype clothing per slot, size,
    // colours.
    internal sealed class CreationLooksPanel
    {
        const double MinSize = 0.8;
        const double MaxSize = 1.25;
        const double Range = MaxSize - MinSize;

        readonly CampaignUi Ui;

        internal CreationLooksPanel(CampaignUi host) { Ui = host; }

        BannerlordPlugin _p => Ui._p;
        TabsBannerlord.Core.State.HeroEquipmentState _creationLooks => Ui._creationLooks;
        string _creationArchetype => Ui._creationArchetype;
        double _creationSizeDrag => Ui._creationSizeDrag;
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<TabsBannerlord.Core.Content.WardrobeCatalogue.Piece>> _creationPieces => Ui._creationPieces;
        GUIStyle _eyebrow => Ui._eyebrow;
        GUIStyle _heading => Ui._heading;
        string _creationCulture => Ui._creationCulture;
        string _creationLooksCulture => Ui._creationLooksCulture;
        int _creationLooksChannel => Ui._creationLooksChannel;
        TabsBannerlord.Core.Content.ClothingSlot _creationLooksSlot => Ui._creationLooksSlot;
        GUIStyle _iconText => Ui._iconText;
        GUIStyle _small => Ui._small;

        // A fresh start does not inherit the previous one's pieces or colours.
        internal void ResetCreationLooks()
        {
            Ui._creationLooks = new TabsBannerlord.Core.State.HeroEquipmentState();
            Ui._creationLooksSlot = TabsBannerlord.Core.Content.ClothingSlot.Torso;
            // -1 means no colour channel is selected.
            Ui._creationLooksChannel = -1;
            // -1 means no size drag is in progress.
            Ui._creationSizeDrag = -1;
            Ui._creationLooksScroll = Ui._creationPaletteScroll = UnityEngine.Vector2.zero; Ui._creationLooksCulture = "";
        }

        /// <summary>
        /// An invalid stored size, such as the one in a fresh state, reads as 100%.
        /// </summary>
        internal double CreationSize() => Wardrobe.ValidSize(_creationLooks.Size) ? _creationLooks.Size : 1.0;

        internal static WardrobeCatalogue CreationCatalogue()
        {
            // Reading is only tried once the game database is ready. Any failure gives null, which
            // callers show as "still loading".
            if (!TabsAdapter.DatabaseReady) return null;
            try { return WardrobeCatalogueReader.Read(BannerlordPlugin.Instance.Content); }
            catch (Exception) { return null; }
        }

        internal List<WardrobeCatalogue.Piece> CreationCulturePieces()
        {
            // A null culture shares the cache entry under "".
            if (_creationPieces.TryGetValue(_creationCulture ?? "", out var cached)) return cached;
            var catalog = CreationCatalogue();
            // A failed read is not cached, so the next call tries again once the catalogue loads.
            if (catalog == null) return new List<WardrobeCatalogue.Piece>();
            var allowed = CharacterCreation.CultureClothing(_p.Content, catalog.UnitPieces, _creationCulture);
            // Only the culture's pieces up to tier 3 are offered. They are sorted by tier, then
            // name, then id, so pieces that share a name keep a fixed order.
            cached = catalog.Pieces.Where(piece => allowed.Contains(piece.Id) && Wardrobe.TierForCost(piece.WearerCost) <= 3)
                .OrderBy(piece => Wardrobe.TierForCost(piece.WearerCost)).ThenBy(piece => piece.Name, StringComparer.Ordinal).ThenBy(piece => piece.Id, StringComparer.Ordinal).ToList();
            _creationPieces[_creationCulture ?? ""] = cached;
            return cached;
        }

        // A piece that no longer belongs to the archetype's culture (the
        // archetype changed) is dropped on the archetype page, once.
        internal void PruneCreationLooks()
        {
            // Skipped while the catalogue is unavailable, because the allowed set would then be
            // empty and every chosen piece would be dropped. The culture is not recorded in that
            // case, so pruning runs again on a later call.
            if (_creationLooksCulture == _creationCulture || CreationCatalogue() == null) return;
            Ui._creationLooksCulture = _creationCulture;
            var allowed = new HashSet<string>(CreationCulturePieces().Select(piece => piece.Id), StringComparer.Ordinal);
            // The keys are copied first so that entries can be removed while looping.
            foreach (var key in _creationLooks.Clothing.Keys.ToList())
            {
                var slot = _creationLooks.Clothing[key];
                // Bare slots and null entries are kept whatever the culture, and only chosen
                // pieces outside the culture's list are removed.
                if (slot != null && !slot.Bare && !allowed.Contains(slot.PieceId ?? "")) _creationLooks.Clothing.Remove(key);
            }
            // The selected channel may belong to a piece that was just removed.
            Ui._creationLooksChannel = -1;
        }

        internal TabsBannerlord.Core.State.HeroEquipmentState CreationLooksForOptions()
        {
            PruneCreationLooks();
            // Null when nothing is overridden. Otherwise a copy is returned, so later edits on
            // this page do not reach the returned state.
            return _creationLooks.HasOverrides ? _creationLooks.Copy() : null;
        }

        internal TabsBannerlord.Core.State.WornClothingState CreationWorn(TabsBannerlord.Core.Content.ClothingSlot slot)
            => _creationLooks.Clothing.TryGetValue(Wardrobe.SlotKey(slot), out var worn) ? worn : null;

        internal TabsBannerlord.Core.Content.WardrobeCatalogue.Piece CreationPiece(string id)
            => CreationCulturePieces().FirstOrDefault(piece => piece.Id == id);

        internal List<string> CreationDefaults(TabsBannerlord.Core.Content.ClothingSlot slot)
        {
            var catalog = CreationCatalogue();
            // An archetype missing from the catalogue has no defaults and shows "Default (none)".
            if (catalog == null || !catalog.UnitPieces.TryGetValue(_creationArchetype ?? "", out var defaults) || defaults == null) return new List<string>();
            // Only the archetype's defaults that exist in the catalogue for this slot are kept.
            return defaults.Where(id => catalog.Pieces.Any(piece => piece.Id == id && piece.Slot == slot)).ToList();
        }

        internal string CreationPieceName(string id)
            => CreationCatalogue()?.Pieces.FirstOrDefault(piece => piece.Id == id)?.Name ?? "Unknown piece";

        /// <summary>
        /// Three defaults show as "First piece +2".
        /// </summary>
        internal string CreationDefaultName(List<string> defaults)
            => defaults.Count == 0 ? "Default (none)" : CreationPieceName(defaults[0]) + (defaults.Count == 1 ? "" : " +" + (defaults.Count - 1));

        // The figure gets its own middle card, and the side cards open at the
        // same height as the figure.
        internal void DrawCreationLooks(UnityEngine.Rect r)
        {
            PruneCreationLooks();
            float top = r.y, h = r.height;
            // Fixed columns of 260, 380 and 430 px with 12 px gaps. The detail card gets what is
            // left past 1106 px.
            DrawCreationLooksSlots(new UnityEngine.Rect(r.x, top, 260, h));
            var mannequin = new UnityEngine.Rect(r.x + 272, top, 380, h);
            Ui.Surface(mannequin, false);
            Ui.SectionLabel(new UnityEngine.Rect(mannequin.x + 14, mannequin.y + 10, mannequin.width - 28, 18), "Preview");
            Ui.DrawCreationFigure(new UnityEngine.Rect(mannequin.x + 10, mannequin.y + 34, mannequin.width - 20, mannequin.height - 44), true);
            DrawCreationLooksPieces(new UnityEngine.Rect(r.x + 664, top, 430, h));
            DrawCreationLooksDetail(new UnityEngine.Rect(r.x + 1106, top, r.width - 1106, h));
        }

        internal void DrawCreationLooksSlots(UnityEngine.Rect r)
        {
            float height = r.height / Wardrobe.Slots.Length;
            foreach (var slot in Wardrobe.Slots)
            {
                // The card's row comes from the slot's enum value, so the values of Slots must run
                // from 0 to Length-1 for the cards to fill the column without gaps or overlap.
                var card = new UnityEngine.Rect(r.x, r.y + (int)slot * height, r.width, height - 6);
                Ui.Surface(card, false);
                // Clicking the open slot again does nothing. Switching clears the channel and both
                // scroll positions.
                if (Ui.UiButton(card, GUIContent.none, GUIStyle.none) && _creationLooksSlot != slot) { Ui._creationLooksSlot = slot; Ui._creationLooksChannel = -1; Ui._creationLooksScroll = Ui._creationPaletteScroll = UnityEngine.Vector2.zero; }
                if (_creationLooksSlot == slot) Ui.Outline(card, Ui.Brass, 2);
                var worn = CreationWorn(slot);
                var defaults = CreationDefaults(slot);
                // The icon uses the first default when nothing is chosen, and nothing when the
                // slot is bare.
                var piece = worn == null ? defaults.FirstOrDefault() ?? "" : worn.Bare ? "" : worn.PieceId ?? "";
                const float iconKeep = 4f;
                float icon = card.height - 2 * iconKeep;
                Ui.PieceIcon(new UnityEngine.Rect(card.x + iconKeep, card.y + iconKeep, icon, icon), piece, slot);
                float tx = card.x + icon + 14, tw = card.xMax - tx - 8;
                Ui.SectionLabel(new UnityEngine.Rect(tx, card.y + iconKeep, tw - 70, 16), Wardrobe.SlotName(slot));
                GUI.Label(new UnityEngine.Rect(card.xMax - 76, card.y + iconKeep - 1, 70, 16), worn == null ? "Default" : worn.Bare ? "Bare" : "Chosen", _eyebrow); var pieceName = worn == null ? CreationDefaultName(defaults) : worn.Bare ? "Nothing worn" : CreationPieceName(worn.PieceId);
                Ui.EnsureIconStyles();
                GUI.Label(new UnityEngine.Rect(tx, card.y + iconKeep + 16, tw, card.height - 22), pieceName, _iconText);
                Ui.Hint(card, Wardrobe.SlotName(slot) + ": " + pieceName + (worn == null ? "\nYour archetype's own clothing." : worn.Bare ? "\nThis slot shows nothing." : "\nYour chosen piece."));
            }
        }

        internal void DrawCreationLooksPieces(UnityEngine.Rect r)
        {
            var slot = _creationLooksSlot;
            var worn = CreationWorn(slot);
            Ui.SectionLabel(new UnityEngine.Rect(r.x, r.y + 4, r.width - 40, 18), Wardrobe.SlotName(slot) + " · your culture's clothing");
            Ui.Icon(new UnityEngine.Rect(r.xMax - 24, r.y, 22, 22), UiIcon.Help, Ui.Muted, "Everyday wear your culture's troops use, up to tier " + 3 + ". You start in them; swap them later and they go in the party's bag. Town outfitters sell finer.\nClothes, colours and size are just looks. Health, attack, defence and ranged stay the same.");
            float half = (r.width - 8) / 2;
            // Enabled only while the slot has an override. Removing it returns the slot to the
            // archetype's clothing.
            if (Ui.IconButton(new UnityEngine.Rect(r.x, r.y + 30, half, 34), UiIcon.Back, "Default", "Show your archetype's own clothing in this slot.", worn != null, worn == null))
            { _creationLooks.Clothing.Remove(Wardrobe.SlotKey(slot)); Ui._creationLooksChannel = -1; }
            if (Ui.IconButton(new UnityEngine.Rect(r.x + half + 8, r.y + 30, half, 34), UiIcon.Minus, "Bare", "Nothing in this slot, not even the archetype's own.", worn == null || !worn.Bare, worn != null && worn.Bare))
            { _creationLooks.Clothing[Wardrobe.SlotKey(slot)] = new WornClothingState { Bare = true }; Ui._creationLooksChannel = -1; }
            var archetype = _p.Content.Units.Get(_creationArchetype ?? "");
            bool splitGender = TabsBannerlord.Core.Campaign.Campaign.SupportsWardrobe(archetype);
            // When the archetype fails this check, no pieces are listed and the message below
            // explains why.
            var pieces = splitGender
                ? CreationCulturePieces().Where(piece => piece.Slot == slot).ToList()
                : new List<WardrobeCatalogue.Piece>();
            // The scroll starts below the default/bare row, so scrolling the
            // pieces does not move that row or steal its clicks.
            var listArea = new UnityEngine.Rect(r.x, r.y + 76, r.width, r.height - 76);
            float W = listArea.width - 20;
            // The content is at least as tall as the view. Each row is a 58 px card plus an 8 px
            // gap.
            Ui._creationLooksScroll = GUI.BeginScrollView(listArea, Ui._creationLooksScroll, new UnityEngine.Rect(0, 0, W, Math.Max(listArea.height, pieces.Count * 66)));
            if (pieces.Count == 0)
            {
                Ui.Icon(new UnityEngine.Rect(W / 2 - 22, 30, 44, 44), UiIcon.Outfit, Ui.Muted, null);
                // The messages are checked in this order: archetype, then catalogue loading, then
                // no pieces for this slot.
                GUI.Label(new UnityEngine.Rect(0, 92, W, 26),
                    !splitGender ? "This archetype keeps its own clothing" : CreationCatalogue() == null ? "The game's clothing is still loading" : "No " + Wardrobe.SlotName(slot).ToLowerInvariant() + " pieces for your culture", _heading);
                GUI.Label(new UnityEngine.Rect(0, 124, W, 48),
                    !splitGender ? "Pick another archetype on the Identity page to change clothes. Size still works."
                    : CreationCatalogue() == null ? "It shows once the game's units load." : "Keep the default, go bare, or buy something at a town outfitter later.", _small);
            }
            for (int row = 0; row < pieces.Count; row++)
            {
                var piece = pieces[row];
                var rr = new UnityEngine.Rect(0, row * 66, W, 58);
                bool worn2 = worn != null && !worn.Bare && worn.PieceId == piece.Id;
                Ui.Surface(rr, false);
                // Clicking the worn piece does nothing. Choosing another piece creates a fresh
                // state, so colours set for the old piece do not carry over.
                if (Ui.UiButton(rr, GUIContent.none, GUIStyle.none) && !worn2)
                { _creationLooks.Clothing[Wardrobe.SlotKey(slot)] = new WornClothingState { PieceId = piece.Id }; Ui._creationLooksChannel = -1; }
                if (worn2) Ui.Outline(rr, Ui.Brass, 2);
                Ui.PieceIcon(new UnityEngine.Rect(rr.x + 5, rr.y + 5, rr.height - 10, rr.height - 10), piece.Id, slot);
                float tx = rr.x + rr.height + 4;
                Ui.EnsureIconStyles();
                GUI.Label(new UnityEngine.Rect(tx, rr.y + 4, rr.width - tx - 40, 26), piece.Name, _iconText);
                int tier = Wardrobe.TierForCost(piece.WearerCost);
                GUI.Label(new UnityEngine.Rect(tx, rr.y + 30, rr.width - tx - 40, 22), "Tier " + tier + (piece.ColorChannels > 0 ? "  ·  " + piece.ColorChannels + " colour" + (piece.ColorChannels == 1 ? "" : "s") : ""), _small);
                if (worn2) Ui.Icon(new UnityEngine.Rect(rr.xMax - 30, rr.y + 18, 20, 20), UiIcon.Check, Ui.Brass, null);
                Ui.Hint(rr, piece.Name + "\n" + Wardrobe.SlotName(slot) + " · tier " + tier + (worn2 ? "\nWorn." : "\nSelect to wear it."));
            }
            GUI.EndScrollView();
        }

        internal void DrawCreationLooksDetail(UnityEngine.Rect r)
        {
            Ui.Surface(r, false);
            float x = r.x + 14, w = r.width - 28;
            float y = r.y + 12;
            var slot = _creationLooksSlot;
            var worn = CreationWorn(slot);
            // The piece is looked up only among the culture's pieces. One outside that list shows
            // as "Unknown piece", with no colour controls.
            var piece = worn == null || worn.Bare ? null : CreationPiece(worn.PieceId);
            Ui.SectionLabel(new UnityEngine.Rect(x, y, w, 18), "Worn · " + Wardrobe.SlotName(slot));
            y += 26;
            var defaults = CreationDefaults(slot);
            // Thumb and title start at the same y.
            Ui.PieceIcon(new UnityEngine.Rect(x, y, 76, 76), worn == null ? defaults.FirstOrDefault() ?? "" : worn.Bare ? "" : worn.PieceId ?? "", slot);
            GUI.Label(new UnityEngine.Rect(x + 88, y, w - 88, 50), worn == null ? CreationDefaultName(defaults) : worn.Bare ? "Nothing worn" : piece?.Name ?? "Unknown piece", _heading);
            GUI.Label(new UnityEngine.Rect(x + 88, y + 52, w - 88, 24), worn == null ? "Archetype's clothing" : worn.Bare ? "Bare slot" : "Tier " + Wardrobe.TierForCost(piece?.WearerCost ?? 0), _small);
            y += 92;
            // The bottom 128 px are reserved for the size block: the divider sits at gap-6 and the
            // 112 px size area at gap+4.
            float gap = r.yMax - 128f;
            DrawCreationColours(new UnityEngine.Rect(x, y, w, gap - y - 12), worn, piece);
            Ui.Divider(x, gap - 6, w);
            DrawCreationSize(new UnityEngine.Rect(x, gap + 4, w, 112));
        }

        internal void DrawCreationColours(UnityEngine.Rect r, TabsBannerlord.Core.State.WornClothingState worn, TabsBannerlord.Core.Content.WardrobeCatalogue.Piece piece)
        {
            Ui.SectionLabel(new UnityEngine.Rect(r.x, r.y, r.width - 110, 18), "Colours"); if (piece == null || piece.ColorChannels <= 0)
            {
                // With nothing to recolour, any channel selection is cleared.
                Ui._creationLooksChannel = -1; GUI.Label(new UnityEngine.Rect(r.x, r.y + 24, r.width, 44), piece == null ? "Pick a piece to recolour it." : "This piece has no colours to change.", _small); return;
            }
            var palette = WardrobeCatalogueReader.Palette();
            var values = Wardrobe.NormalizeColors(worn.Colors);
            // Enabled only when a colour is stored. An empty list means every channel uses its own
            // colour.
            if (Ui.IconButton(new UnityEngine.Rect(r.xMax - 104, r.y - 6, 104, 28), UiIcon.Back, "Own", "Back to this piece's own colours.", values.Count > 0, false)) { worn.Colors = new List<int>(); Ui._creationLooksChannel = -1; }
            // At most 12 channels are shown.
            int channels = Math.Min(piece.ColorChannels, 12);
            // Swatches are 34 px on a 40 px pitch, and the last one needs no gap. A width of 274
            // gives (280/40) = 7 per row.
            int per = Math.Max(1, (int)((r.width + 6) / 40));
            // A channel left over from a piece with more channels is cleared.
            if (_creationLooksChannel >= channels) Ui._creationLooksChannel = -1;
            for (int c = 0; c < channels; c++)
            {
                var swatch = new UnityEngine.Rect(r.x + c % per * 40, r.y + 28 + c / per * 40, 34, 34);
                // Channels past the end of the stored list, and indexes outside the palette, fall
                // back to the piece's own colour.
                int index = c < values.Count ? values[c] : -1;
                var own = index >= 0 && index < palette.Length ? palette[index] : WardrobeCatalogueReader.OwnColor(piece.Id, c);
                Ui.DrawSwatch(swatch, own, index < 0);
                if (_creationLooksChannel == c) Ui.Outline(swatch, Ui.Brass, 2);
                if (Ui.UiButton(swatch, GUIContent.none, GUIStyle.none)) { Ui._creationLooksChannel = _creationLooksChannel == c ? -1 : c; Ui._creationPaletteScroll = UnityEngine.Vector2.zero; }
                Ui.Hint(swatch, "Colour " + (c + 1) + (index < 0 ? ": the piece's own colour." : ": palette colour " + index + ".") + "\nSelect to choose a new colour.");
            }
            // The swatch block takes ceil(channels/per) rows. With 5 channels at 7 per row that is
            // one row, so y = r.y + 72.
            float y = r.y + 28 + (channels + per - 1) / per * 40 + 4;

            if (_creationLooksChannel < 0 || palette.Length == 0) { GUI.Label(new UnityEngine.Rect(r.x, y, r.width, 40), palette.Length == 0 ? "The colour palette is not loaded yet." : "Select a colour to change it.", _small); return; }
            int selected = _creationLooksChannel;
            // Cells are 22 px on a 25 px pitch, with 20 px kept for the scrollbar.
            int cols = Math.Max(1, (int)((r.width - 20 + 3) / 25));
            // The extra first cell stands for "own colour" and maps to index -1. Cell i shows
            // palette[i-1].
            int count = palette.Length + 1;
            var painted = new UnityEngine.Rect(r.x, y, r.width, Math.Max(40, r.yMax - y));
            float W = painted.width - 20;
            Ui._creationPaletteScroll = GUI.BeginScrollView(painted, Ui._creationPaletteScroll, new UnityEngine.Rect(0, 0, W, Math.Max(painted.height, (count + cols - 1) / cols * 25)));
            // With nothing stored for this channel, chosen is -1, so the own-colour cell is the
            // one outlined.
            int chosen = selected < values.Count ? values[selected] : -1;
            for (int i = 0; i < count; i++)
            {
                int index = i - 1;
                var rr = new UnityEngine.Rect(i % cols * 25, i / cols * 25, 22, 22);
                Ui.DrawSwatch(rr, index < 0 ? WardrobeCatalogueReader.OwnColor(piece.Id, selected) : palette[index], index < 0);
                if (index == chosen) Ui.Outline(rr, Ui.Paper, 2);
                // The current choice is drawn but is not clickable.
                if (index != chosen && Ui.UiButton(rr, new GUIContent("", index < 0 ? "Keep this channel's own colour." : "Palette colour " + index), GUIStyle.none))
                {
                    // Earlier channels are padded with -1 so they keep their own colour. For
                    // example, with no colours set and channel 2 selected, the list becomes [-1,
                    // -1, pick].
                    var next = values.ToList(); while (next.Count <= selected) next.Add(-1);
                    // Stored indexes are capped at 255.
                    next[selected] = Math.Min(index, 255); worn.Colors = Wardrobe.NormalizeColors(next);
                }
            }
            GUI.EndScrollView();
        }

        internal void DrawCreationSize(UnityEngine.Rect r)
        {
            double current = CreationSize();
            // While dragging, the drag value is shown. The stored size only changes on mouse-up.
            double value = _creationSizeDrag >= 0 ? _creationSizeDrag : current;
            Ui.SectionLabel(new UnityEngine.Rect(r.x, r.y, r.width - 90, 18), "Size");
            GUI.Label(new UnityEngine.Rect(r.xMax - 84, r.y - 6, 84, 30), Math.Round(value * 100) + "%", _heading);
            string meaning = "Body size in battle, " + Math.Round(MinSize * 100) + "–" + Math.Round(MaxSize * 100) + "%. Looks only: your weight is compensated, and health, attack, defence and ranged strength stay the same."; Ui.Hint(new UnityEngine.Rect(r.x, r.y - 6, r.width, 30), meaning);
            var track = new UnityEngine.Rect(r.x + 8, r.y + 30, r.width - 16, 24);
            // The position is a fraction of the 0.45 range, so 100% sits at 0.2/0.45 ≈ 0.444. It
            // is clamped only when drawn.
            float filled = (float)((value - MinSize) / Range);
            float markX = (float)((1.0 - MinSize) / Range);
            Ui.Fill(new UnityEngine.Rect(track.x, track.center.y - 2f, track.width, 4), Ui.Edge);
            Ui.Fill(new UnityEngine.Rect(track.x, track.center.y - 2f, track.width * Mathf.Clamp01(filled), 4), Ui.Brass);
            Ui.Fill(new UnityEngine.Rect(track.x + track.width * markX - 1, track.y + 4, 2, track.height - 8), Ui.Muted);
            Ui.Fill(new UnityEngine.Rect(track.x + track.width * Mathf.Clamp01(filled) - 6, track.y, 12, track.height), Ui.Paper);
            Ui.Hint(track, meaning + "\nDrag to resize. The mark shows 100%.");
            // Taking hotControl on press keeps the drag following the mouse even after it leaves
            // the track.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // The hit area reaches 8 px past each end so the extremes are easy to grab.
                    if (e.button == 0 && new UnityEngine.Rect(track.x - 8, track.y, track.width + 16, track.height).Contains(e.mousePosition))
                    { GUIUtility.hotControl = id; Ui._creationSizeDrag = CampaignUi.SizeAt(track, e.mousePosition.x); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { Ui._creationSizeDrag = CampaignUi.SizeAt(track, e.mousePosition.x); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    { GUIUtility.hotControl = 0; if (_creationSizeDrag >= 0) _creationLooks.Size = _creationSizeDrag; Ui._creationSizeDrag = -1; e.Use(); }
                    break;
            }
            double[] steps = { -0.05, -0.01, 0, 0.01, 0.05 };
            string[] labels = { "-5", "-1", "100%", "+1", "+5" };
            float width = (r.width - 24) / steps.Length;
            for (int i = 0; i < steps.Length; i++)
            {
                // The middle button sets exactly 1.0. The others round and then clamp, so 1.23 +
                // 0.05 gives 1.28, which becomes 1.25.
                double target = steps[i] == 0 ? 1.0 : Math.Max(MinSize, Math.Min(MaxSize, Wardrobe.RoundSize(current + steps[i])));
                // A step is disabled while dragging, or when it would leave the size unchanged.
                if (Ui.Button(new UnityEngine.Rect(r.x + i * (width + 6), r.y + 66, width, 32), labels[i], Math.Abs(target - current) > 1e-9 && _creationSizeDrag < 0, false)) _creationLooks.Size = target;
                Ui.Hint(new UnityEngine.Rect(r.x + i * (width + 6), r.y + 66, width, 32), "Set size to " + Math.Round(target * 100) + "%.");
            }
        }
    }
}
