/*
 * Runs the hero wardrobe page inside the campaign screen. The page has four columns: a slot list,
 * a turntable preview, a list of pieces or outfits, and a detail column with colours and size.
 * DrawWardrobe runs once per IMGUI event. In each pass it reads the campaign through C and draws
 * through the host Ui. Every change is sent as a campaign command, and its result is shown as
 * feedback. Page state lives on the host and is written through Ui: the chosen slot and layer, the
 * base-look mode, the bag/outfitter tab, the open colour channel, the in-progress size drag and
 * the scroll positions. OpenWardrobe must run before the page is drawn, and CloseWardrobe clears
 * that state and frees the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The hero wardrobe page. It is about appearance only, and everything here
/// dresses the model's own skeleton: clothes for the dressable slots,
/// colours, a nudge of size, and a base look. The base look is the hero's
/// archetype, with or without an outfit over it (a Kilted infantryman
/// wearing a Tower Knights kit, say). None of it changes what the hero is
/// for the AI. The kit's <c>SourceUnitId</c> only decides which troop is
/// drawn.
///
/// A class with <b>no base</b>. It reads and draws through its host
/// <see cref="CampaignUi"/> (<see cref="Ui"/>) instead of inheriting it, so
/// its members can't collide with the host's <c>_scale</c>, <c>Rect</c>,
/// <c>Edge</c>… The host's <b>drawing API</b> and <b>shared state</b> are
/// reached by explicit delegation through <see cref="Ui"/>.
/// </summary>
internal sealed class WardrobePanel
{
    // The host's state and drawing API: reached through Ui (not inherited).
    private readonly CampaignUi Ui;

    internal WardrobePanel(CampaignUi host) { Ui = host; }

    // Host members this class reads, forwarded so the bodies read the same.
    private Campaign C => Ui.C;
    /// <summary>
    /// These forwarders are get-only and read the host's current value on every access. Every write
    /// in this class therefore goes explicitly through Ui, as in Ui._wardrobeBase = true.
    /// </summary>
    private float _scale => Ui._scale;
    private static UiIcon[] SlotIcons => CampaignUi.SlotIcons;
    private GUIStyle _eyebrow => Ui._eyebrow;
    private GUIStyle _heading => Ui._heading;
    private HeroPreview _heroPreview => Ui._heroPreview;
    private GUIStyle _iconText => Ui._iconText;
    private GUIStyle _small => Ui._small;
    private int _wardrobeChannel => Ui._wardrobeChannel;
    private string _wardrobeHeroId => Ui._wardrobeHeroId;
    private bool _wardrobeShop => Ui._wardrobeShop;
    private double _wardrobeSizeDrag => Ui._wardrobeSizeDrag;
    private ClothingSlot _wardrobeSlot => Ui._wardrobeSlot;
    private bool _wardrobeBase => Ui._wardrobeBase;

    /// <summary>
    /// An empty hero id is the closed state. OpenWardrobe(null) stores "" and so leaves the page
    /// closed.
    /// </summary>
    internal bool WardrobeOpen => _wardrobeHeroId.Length > 0;

    /// <summary>
    /// Resets the per-visit UI state for a new hero. It leaves _wardrobeShop and _wardrobeSlot as
    /// they were, so the tab and slot from the last visit carry over.
    /// </summary>
    internal void OpenWardrobe(Hero hero)
    {
        // Clears the host's hero retraining review before the hero id is swapped.
        Ui.ClearHeroRetrainingReview();
        Ui._wardrobeHeroId = hero?.Id ?? "";
        // An archetype the campaign says can't use the wardrobe is forced into base-look mode, so
        // only outfits and size are offered. Otherwise the previous base/slot choice stands.
        if (hero != null && !Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId))) Ui._wardrobeBase = true;
        // -1 is the sentinel for "no colour channel open" and "no size drag in progress"; both are
        // checked with >= 0 elsewhere.
        Ui._wardrobeChannel = -1;
        Ui._wardrobeSizeDrag = -1;
        Ui._wardrobeListScroll = Ui._wardrobePaletteScroll = Vector2.zero;
        WardrobeCatalogueReader.RetryMissingIcons();   // icons may have finished loading in the background
        // Clears any feedback line left over from another panel so it doesn't show on the fresh
        // page.
        Ui._panelFeedback = "";
        Ui._panelFeedbackUntil = 0f;
    }

    /// <summary>
    /// Clearing the hero id is what makes WardrobeOpen false. The rest returns the tab, colour and
    /// drag state to their defaults, and the preview's resources are released.
    /// </summary>
    internal void CloseWardrobe()
    {
        Ui._wardrobeHeroId = "";
        Ui._wardrobeShop = false;
        Ui._wardrobeChannel = -1;
        Ui._wardrobeSizeDrag = -1;
        Ui._wardrobeListScroll = Ui._wardrobePaletteScroll = Vector2.zero;
        DisposeHeroPreview();
    }

    /// <summary>
    /// The preview is created lazily in DrawWardrobePreview, so after this the next open builds a
    /// new one.
    /// </summary>
    internal void DisposeHeroPreview()
    {
        _heroPreview?.Dispose();
        Ui._heroPreview = null;
    }

    // The page. A grid of slots across the left, the model turning over it,
    // and the clothing to put on the slot you picked. Every change here is
    // looks only, and the page says so.
    internal void DrawWardrobe(float w, float h, Hero hero)
    {
        // Fixed 1560×840 page. Columns at x offsets 24, 340, 736 and 1192 with widths 300, 380,
        // 440 and 344 fill it with 16-pixel gaps and 24-pixel margins.
        Ui.Dim(w, h);
        var r = Ui.Center(w, h, 1560f, 840f);
        Ui.Document(r, PaperKind.Muster);
        var culture = C.Content.Cultures.Get(hero.CultureId)?.Name ?? "Unknown culture";
        Ui.PanelHeading(r, "Wardrobe", hero.Name);
        // The outfit lookup goes through ItemInfo, so an empty or unknown OutfitId reads as "no
        // outfit" and the archetype's name is shown instead.
        var outfit = C.ItemInfo(hero.Loadout?.OutfitId);
        var kitName = outfit != null ? "Outfit: " + outfit.Name : "Archetype: " + (C.UnitDef(hero.UnitId)?.Name ?? "Unknown");
        GUI.Label(new Rect(r.x + 24f, r.y + 78f, 560f, 22f), culture + " · " + kitName, _small);
        Ui.Hint(new Rect(r.x + 24f, r.y + 78f, 560f, 22f), "Slots you leave on Default show this " + (outfit != null ? "outfit's" : "archetype's") + " own clothing. Change it under Base look.");
        var party = C.State.PlayerParty;
        Ui.IconValue(new Rect(r.xMax - 470f, r.y + 44f, 200f, 28f), UiIcon.Gold, C.State.PlayerClan.Gold.ToString("N0"), "Your clan treasury.");
        // Shows carried weight against capacity. The tooltip adds how much of that the bag
        // accounts for.
        Ui.IconValue(new Rect(r.xMax - 254f, r.y + 44f, 230f, 28f), UiIcon.Quartermaster, $"{C.CargoWeight(party):0.#} / {C.CargoCapacity(party):0.#}", $"Weight carried / capacity. The bag holds {C.EquipmentWeight(party):0.#} of it; what's worn doesn't count.");
        Ui.Icon(new Rect(r.xMax - 46f, r.y + 18f, 22f, 22f), UiIcon.Help, Ui.Muted, "Base look: the archetype's own clothes, or an outfit that dresses the hero as another troop. Every slot left on Default shows it.\nPick a slot, then wear something from the bag or buy from a town outfitter. Beaten enemies sometimes leave clothes behind.\nDefault: the archetype's or outfit's own clothes. Bare: nothing. Add: wear a piece on top of the slot's own (up to two), such as a helmet over hair.\nClothes, colours and size are just looks. Health, attack, defence and ranged stay the same.");
        // Two separate gates: reason blocks clothing changes, and sizeReason, from the equipment
        // check, is what this method passes to the outfit list. An empty string means allowed.
        var reason = C.WardrobeHeroReason(hero.Id);
        var sizeReason = C.EquipmentHeroReason(hero.Id) ?? "";
        // Content runs from 108 below the top to 96 above the bottom, which leaves room for the
        // footer buttons and feedback. On this page that is 840 − 204 = 636 pixels tall.
        var top = r.y + 108f; var height = r.height - 108f - 96f;
        DrawWardrobeSlots(new Rect(r.x + 24f, top, 300f, height), hero);
        DrawWardrobePreview(new Rect(r.x + 340f, top, 380f, height), hero);
        // Base-look mode swaps the two right-hand columns for the outfit list and its detail. The
        // slot list and preview stay the same in both modes.
        if (_wardrobeBase)
        {
            DrawOutfits(new Rect(r.x + 736f, top, 440f, height), hero, sizeReason);
            DrawBaseLookDetail(new Rect(r.x + 1192f, top, 344f, height), hero, sizeReason, reason);
        }
        else
        {
            DrawWardrobePieces(new Rect(r.x + 736f, top, 440f, height), hero, reason);
            DrawWardrobeDetail(new Rect(r.x + 1192f, top, 344f, height), hero, reason);
        }
        Ui.PanelFooter(r);
        if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 190f, 44f), UiIcon.Back, "Gear", "Return to this hero's gear. [Escape]"))
            CloseWardrobe();
        // The footer shows the gate that applies to the columns on display, prefixed "Read only".
        var whyNot = _wardrobeBase ? sizeReason : reason;
        if (whyNot.Length > 0)
            Ui.IconValue(new Rect(r.x + 232f, r.yMax - 64f, r.width - 256f, 22f), UiIcon.Info, "Read only · " + whyNot, whyNot, Ui.Muted);
        Ui.PanelFeedback(new Rect(r.x + 232f, r.yMax - 38f, r.width - 256f, 26f));
    }

    // ===== Wardrobe =====

    // The hero on a turntable: clothes, colours and size, without weapons.
    internal void DrawWardrobePreview(Rect r, Hero hero)
    {
        // The view leaves 34 pixels at the top for the label and 56 at the bottom for the three
        // turn buttons.
        Ui.Surface(r); Ui.SectionLabel(new Rect(r.x + 14f, r.y + 10f, r.width - 28f, 18f), "Preview");
        var view = new Rect(r.x + 10f, r.y + 34f, r.width - 20f, r.height - 34f - 56f);
        Ui.ViewBackdrop(view);
        // Created on first draw after open or after DisposeHeroPreview.
        if (_heroPreview == null) Ui._heroPreview = new HeroPreview();
        var e = Event.current;
        // Show and Render run only on Repaint, so layout and input events don't re-render. The
        // render size is the view size times _scale, which keeps the texture sharp at UI scaling.
        if (e.type == EventType.Repaint)
        {
            // During a size drag the preview shows the dragged size rather than the saved one.
            // Either is multiplied by the growth factor so a child is drawn smaller.
            _heroPreview.Show(C, hero, (_wardrobeSizeDrag >= 0 ? _wardrobeSizeDrag : C.HeroSize(hero)) * C.HeroGrowth(hero));
            _heroPreview.Render(Mathf.RoundToInt(view.width * _scale), Mathf.RoundToInt(view.height * _scale));
            if (_heroPreview.Ready) GUI.DrawTexture(view, _heroPreview.Texture, ScaleMode.StretchToFill, false);
        }
        // Until Ready, the preview's Error text is shown if it has any, otherwise a waiting
        // message. This check runs on every event, not only Repaint.
        if (!_heroPreview.Ready)
        {
            GUI.Label(new Rect(view.x + 16f, view.center.y - 30f, view.width - 32f, 60f), _heroPreview.Error.Length > 0 ? _heroPreview.Error : "Preparing the preview…", _small);
        }
        // Drag to turn. IMGUI repaints only on input, so each turn renders at
        // Repaint while the drag continues: a short burst, then still.
        var id = GUIUtility.GetControlID(FocusType.Passive);
        // Standard IMGUI hot-control drag: MouseDown inside the view claims the control, drags
        // rotate only while it is held, and MouseUp releases it. Each handled event is Used so
        // other controls don't also react.
        switch (e.GetTypeForControl(id))
        {
            case EventType.MouseDown when e.button == 0 && view.Contains(e.mousePosition):
                GUIUtility.hotControl = id; e.Use(); break;
            case EventType.MouseDrag when GUIUtility.hotControl == id:
                // 0.6 degrees per pixel, with the sign inverted. A 100-pixel drag to the right
                // calls Rotate(−60).
                _heroPreview.Rotate(-e.delta.x * 0.6f); e.Use(); break;
            case EventType.MouseUp when GUIUtility.hotControl == id:
                GUIUtility.hotControl = 0; e.Use(); break;
        }
        Ui.Hint(view, "Drag to turn " + hero.Name + ". Shows clothes, colours and size, but no weapons.");
        // Three equal buttons with 6-pixel gaps in the width minus 20 margin. For the 380-wide
        // column each button is (380 − 32) / 3 = 116.
        var spin = (r.width - 20f - 12f) / 3f; var spinY = r.yMax - 46f;
        if (Ui.Button(new Rect(r.x + 10f, spinY, spin, 36f), "Turn left")) _heroPreview.Rotate(45f);
        if (Ui.Button(new Rect(r.x + 16f + spin, spinY, spin, 36f), "Front")) _heroPreview.ResetView();
        if (Ui.Button(new Rect(r.x + 22f + spin * 2f, spinY, spin, 36f), "Turn right")) _heroPreview.Rotate(-45f);
    }

    internal void DrawWardrobeSlots(Rect r, Hero hero)
    {
        // One row per slot plus one for the base look. If there were five slots on the 636-tall
        // column, each row would be 106 tall, with 6 pixels cut off as a gap.
        var rowH = r.height / (Wardrobe.Slots.Length + 1);
        // The base look at the top, the same one as the gear page's Wardrobe
        // button, so the two places agree.
        DrawBaseLookRow(new Rect(r.x, r.y, r.width, rowH - 6f), hero);
        foreach (var slot in Wardrobe.Slots)
        {
            // Row position comes from the slot's enum value plus one (row 0 is the base look).
            // This assumes Wardrobe.Slots' values run from 0 without gaps.
            var row = new Rect(r.x, r.y + ((int)slot + 1) * rowH, r.width, rowH - 6f);
            Ui.Surface(row);
            if (Ui.UiButton(row, GUIContent.none, GUIStyle.none))
            {
                // Picking another slot, or any slot while in base-look mode, leaves base-look mode
                // and goes back to layer 1. It also closes the colour channel and resets both
                // scrolls. Clicking the slot that is already selected changes nothing.
                if (_wardrobeSlot != slot || _wardrobeBase) { Ui._wardrobeBase = false; Ui._wardrobeSlot = slot; Ui._wardrobeLayer = 1; Ui._wardrobeChannel = -1; Ui._wardrobeListScroll = Ui._wardrobePaletteScroll = Vector2.zero; }
            }
            if (_wardrobeSlot == slot && !_wardrobeBase) Ui.Outline(row, Ui.Brass, 2f);
            // Layer 1 is the slot's base piece. A null result means the slot is on Default.
            // Otherwise the state is either Bare or a worn piece.
            var v = C.WornClothing(hero, slot, 1);
            var worn = C.ClothingPiece(v?.PieceId);
            var defaults = DefaultClothing(hero, slot);
            // What the icon shows: nothing for Bare, the worn piece, or else the first default
            // piece. An empty id draws the minus placeholder in PieceIcon.
            var pieceId = v != null ? (v.Bare ? "" : worn?.Id ?? "")
                                    : (defaults.FirstOrDefault() ?? "");
            var iconSide = row.height - 8f;
            PieceIcon(new Rect(row.x + 4f, row.y + 4f, iconSide, iconSide), pieceId, slot);
            var textX = row.x + iconSide + 14f; var textW = row.xMax - textX - 8f;
            Ui.SectionLabel(new Rect(textX, row.y + 4f, textW - 70f, 16f), Wardrobe.SlotName(slot));
            GUI.Label(new Rect(row.xMax - 76f, row.y + 3f, 70f, 16f), v == null ? "Default" : v.Bare ? "Bare" : "Owned", _eyebrow);
            var value = v != null ? (v.Bare ? "Nothing worn" : worn?.Name ?? "Unknown piece") : DefaultClothingName(defaults);
            // Extra layers are listed after the main value with " + ". An extra whose piece can't
            // be resolved reads as "Unknown piece".
            var layers = C.ExtraClothingLayers(hero, slot);
            var extra = layers.Select(layer => C.ClothingPiece(C.WornClothing(hero, slot, layer)?.PieceId)?.Name ?? "Unknown piece").ToList();
            Ui.EnsureIconStyles();
            GUI.Label(new Rect(textX, row.y + 20f, textW, row.height - 22f), value + (extra.Count > 0 ? " + " + string.Join(" + ", extra.ToArray()) : ""), _iconText);
            Ui.Hint(row, Wardrobe.SlotName(slot) + ": " + value + (extra.Count > 0 ? "\nWorn on top: " + string.Join(", ", extra.ToArray()) + "." : "") + (v == null ? "\nThe " + (C.ItemInfo(hero.Loadout?.OutfitId) != null ? "outfit's" : "archetype's") + " own clothing." : v.Bare ? "\nNothing shown here, not even the archetype's own." : "\nYours. Default puts it back in the bag."));
        }
    }

    /// <summary>
    /// The top row of the slot list. Clicking it enters base-look mode, where the right columns
    /// show outfits instead of clothing.
    /// </summary>
    private void DrawBaseLookRow(Rect row, Hero hero)
    {
        Ui.Surface(row);
        // The click only acts when not already in base mode, so a repeat click doesn't reset the
        // channel or scroll.
        if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && !_wardrobeBase) { Ui._wardrobeBase = true; Ui._wardrobeChannel = -1; Ui._wardrobeListScroll = Vector2.zero; }
        if (_wardrobeBase) Ui.Outline(row, Ui.Brass, 2f);
        var outfit = C.ItemInfo(hero.Loadout?.OutfitId);
        var iconSide = row.height - 8f;
        var iconRect = new Rect(row.x + 4f, row.y + 4f, iconSide, iconSide);
        Ui.Fill(iconRect, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.14f));
        Ui.Outline(iconRect, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.45f), 1f);
        var inset = iconSide * 0.22f;
        // The hero icon is brass when an outfit is worn and muted for the archetype's own look,
        // which flags the override at a glance.
        Ui.Icon(new Rect(iconRect.x + inset, iconRect.y + inset, iconSide - inset * 2f, iconSide - inset * 2f), UiIcon.Hero, outfit != null ? Ui.Brass : Ui.Muted);

        var textX = row.x + iconSide + 14f; var textW = row.xMax - textX - 8f;
        Ui.SectionLabel(new Rect(textX, row.y + 4f, textW - 70f, 16f), "Base look");
        GUI.Label(new Rect(row.xMax - 76f, row.y + 3f, 70f, 16f), outfit != null ? "Outfit" : "Default", _eyebrow);
        var value = outfit?.Name ?? C.UnitDef(hero.UnitId)?.Name ?? "Archetype";
        Ui.EnsureIconStyles();
        GUI.Label(new Rect(textX, row.y + 20f, textW, row.height - 22f), value, _iconText);
        Ui.Hint(row, "Base look: " + value + "\n" + (outfit != null ? "An outfit dresses the hero as another troop." : "The archetype's own clothes.") + " Every slot left on Default shows it.");
    }

    // Outfits only: what's in the party bag (an outfit the player bought but
    // hasn't put on) or, in a town, what the outfitter has for sale.
    List<OwnedItemInfo> Outfits(Settlement settlement, bool local)
    {
        var party = C.State.PlayerParty;
        return [.. EquipmentCatalog.All
            .Where(item => item.Slot == EquipmentSlot.Outfit &&
                           (_wardrobeShop ? local && C.EquipmentStock(settlement, item.Id) > 0 : C.EquipmentCount(party, item.Id) > 0))
            .Select(item => C.ItemInfo(item.Id))
            .Where(info => info != null)
            .OrderBy(info => info.Name, StringComparer.Ordinal)
            .ThenBy(info => info.Id, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Draws the Bag/Outfitter tabs and a scrolling list of outfits for the current tab. Switching
    /// tab resets the list scroll.
    /// </summary>
    internal void DrawOutfits(Rect r, Hero hero, string reason)
    {
        var party = C.State.PlayerParty;
        var settlement = C.State.Settlements.Get(party?.CurrentSettlementId);
        // local needs all of these: the party in a settlement, the settlement a town, and its
        // market having an equipment stock. Outside a town the outfitter tab only shows "visit a
        // town".
        var local = party is { State: PartyState.InSettlement } && settlement?.Type == SettlementType.Town && settlement.Market?.EquipmentStock != null;
        if (Ui.TabButton(new Rect(r.x, r.y, 140f, 34f), UiIcon.Quartermaster, "Bag", "Outfits carried in your party's shared bag.", enabled: true, selected: !_wardrobeShop)) { Ui._wardrobeShop = false; Ui._wardrobeListScroll = Vector2.zero; }
        if (Ui.TabButton(new Rect(r.x + 150f, r.y, 160f, 34f), UiIcon.Town, "Outfitter", "Outfits sold here.", enabled: true, selected: _wardrobeShop)) { Ui._wardrobeShop = true; Ui._wardrobeListScroll = Vector2.zero; }
        if (_wardrobeShop)
            Ui.IconValue(new Rect(r.x + 324f, r.y + 4f, r.width - 324f, 26f), UiIcon.Gold, local && settlement.Market != null ? settlement.Market.Gold.ToString("N0") : "—", "What the merchant has to buy your outfits with.", Ui.Muted);
        Ui.SectionLabel(new Rect(r.x, r.y + 46f, r.width, 18f), "Outfits" + (_wardrobeShop ? (local ? " · " + settlement!.Name : " · visit a town") : " · in the bag"));
        var items = Outfits(settlement!, local);
        var viewport = new Rect(r.x, r.y + 72f, r.width, r.height - 72f);
        var width = viewport.width - 20f;
        // Each row takes 74 pixels (66 row plus 8 gap). The content is at least the viewport
        // height, so a short list doesn't collapse the scroll area.
        Ui._wardrobeListScroll = GUI.BeginScrollView(viewport, Ui._wardrobeListScroll, new Rect(0f, 0f, width, Math.Max(viewport.height, items.Count * 74)));
        // The empty state is drawn inside the scroll view, with text that depends on which tab is
        // open and whether a town is near.
        if (items.Count == 0)
        {
            Ui.Icon(new Rect(width / 2f - 22f, 30f, 44f, 44f), UiIcon.Hero, Ui.Muted);
            GUI.Label(new Rect(0f, 92f, width, 26f), _wardrobeShop ? (local ? "No outfits sold here" : "No outfitter nearby") : "No outfits in the bag", _heading);
            GUI.Label(new Rect(0f, 124f, width, 48f), _wardrobeShop ? "Each town sells outfits of its own culture's troops. Try another town." : "Buy one from a town outfitter.", _small);
        }
        for (var i = 0; i < items.Count; i++)
            DrawOutfit(new Rect(0f, i * 74, width, 66f), hero, items[i], reason);
        GUI.EndScrollView();
    }

    /// <summary>
    /// One outfit row. In Outfitter mode it has a single Buy button. In Bag mode it has Wear and
    /// Sell. priceW reserves 112 or 168 pixels on the right for those buttons.
    /// </summary>
    private void DrawOutfit(Rect r, Hero hero, OwnedItemInfo item, string reason)
    {
        Ui.Surface(r);
        var icon = new Rect(r.x + 6f, r.y + 6f, r.height - 12f, r.height - 12f);
        Ui.Fill(icon, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.14f));
        Ui.Icon(new Rect(icon.x + 12f, icon.y + 12f, icon.width - 24f, icon.height - 24f), UiIcon.Hero, Ui.Muted);   // no per-item art for outfits; the troop's icon would read as the troop, not the look

        var textX = r.x + r.height + 4f; var priceW = _wardrobeShop ? 112f : 168f;
        Ui.EnsureIconStyles();
        GUI.Label(new Rect(textX, r.y + 6f, r.width - textX - priceW, 26f), item.Name, _iconText);
        var party = C.State.PlayerParty;
        var settlement = C.State.Settlements.Get(party?.CurrentSettlementId);
        // The count is the town's stock on the Outfitter tab and the party's bag count on the Bag
        // tab.
        var count = _wardrobeShop ? C.EquipmentStock(settlement, item.Id) : C.EquipmentCount(party, item.Id);
        GUI.Label(new Rect(textX, r.y + 36f, r.width - textX - priceW, 22f), $"{item.Weight:0.##} wt  ·  ×{count}", _small);
        // The availability reason, if any, is shown in the hover text and blocks both buying and
        // wearing.
        var whyNot = HeroEquipmentBlueprints.AvailabilityReason(C, item.Id) ?? "";
        // The rest of the row is not a button (the icon above shows the kit,
        // not the troop), so the hover card is the only place this page can
        // say what the troop behind the look is.
        Ui.Hint(new Rect(r.x, r.y, r.width - priceW, r.height),
            item.Name + "\nDresses the hero as " + (C.UnitDef(item.Kit?.SourceUnitId ?? "")?.Name ?? "another troop") + ". Appearance only." + (whyNot.Length > 0 ? "\n" + whyNot : ""));
        var gx = r.xMax - priceW + 4f;
        if (_wardrobeShop)
        {
            var quote = C.QuoteEquipmentTrade(item.Id, buying: true);
            // Blocking precedence: the availability reason first, then the quote's own reason,
            // then a generic "Not for sale." when the quote failed with no reason.
            var noStock = whyNot.Length > 0 ? whyNot : quote.Ok ? "" : quote.Reason ?? "Not for sale.";
            if (Ui.IconButton(new Rect(gx, r.y + 14f, 102f, 38f), UiIcon.Plus, quote.Total > 0 ? quote.Total.ToString("N0") : "—", noStock.Length == 0 ? "Buy " + item.Name + " for " + quote.Total.ToString("N0") + " denars. Adds it to the party bag." : noStock, noStock.Length == 0))
                Ui.CommandFeedback(C.TradeEquipment(item.Id, buying: true));
            // Shop rows stop here, so Wear and Sell are only drawn for bag items.
            return;
        }
        // Wear is blocked first by the page-wide gate, then by availability, then by the
        // hero-specific equip check.
        var equipReason = reason.Length > 0 ? reason : whyNot.Length > 0 ? whyNot : C.EquipmentEquipReason(hero.Id, item.Id) ?? "";
        if (Ui.IconButton(new Rect(gx, r.y + 14f, 74f, 38f), UiIcon.Check, "Wear", equipReason.Length == 0 ? "Wear " + item.Name + " as the base look. Any outfit worn now goes back to the bag." : equipReason, equipReason.Length == 0))
            Ui.CommandFeedback(C.EquipHeroItem(hero.Id, item.Id));
        // Selling uses its own quote. The button shows the price when the total is positive and
        // reads "Sell" otherwise.
        var quote2 = C.QuoteEquipmentTrade(item.Id, buying: false);
        if (Ui.IconButton(new Rect(gx + 78f, r.y + 14f, 80f, 38f), UiIcon.Gold, quote2.Total > 0 ? quote2.Total.ToString("N0") : "Sell", quote2.Ok ? "Sell one " + item.Name + " from the bag for " + quote2.Total.ToString("N0") + " denars." : quote2.Reason, quote2.Ok))
            Ui.CommandFeedback(C.TradeEquipment(item.Id, buying: false));
    }

    /// <summary>
    /// The detail column in base-look mode. It shows the current base look, a button to go back to
    /// the archetype's own clothes, and the size control. The first string gates the take-off
    /// button and the second is passed to the size control.
    /// </summary>
    internal void DrawBaseLookDetail(Rect r, Hero hero, string reason, string sizeReason)
    {
        Ui.Surface(r);
        var x = r.x + 14f; var w = r.width - 28f; var y = r.y + 12f;
        var outfit = C.ItemInfo(hero.Loadout?.OutfitId);
        Ui.SectionLabel(new Rect(x, y, w, 18f), "Worn · Base look"); y += 26f;
        var icon = new Rect(x, y, w, 52f);
        var value = outfit?.Name ?? C.UnitDef(hero.UnitId)?.Name ?? "Archetype";
        GUI.Label(icon, value, _heading);
        GUI.Label(new Rect(x, y + 52f, w, 70f), outfit != null ? "An outfit. Slots left on Default show its clothes; your own pieces go over it." : "The archetype's own clothes. Wear an outfit from the bag to look like another troop.", _small);
        y += 128f;
        // With no outfit the text is a fixed, non-empty message, so the button is always disabled.
        // That is also why outfit! below is only reached when an outfit exists.
        var takeOff = outfit != null
            ? (reason.Length > 0 ? reason : C.EquipmentUnequipReason(hero.Id, EquipmentSlot.Outfit) ?? "")
            : "Already the archetype's own look.";
        if (Ui.IconButton(new Rect(x, y, w, 34f), UiIcon.Back, "Archetype's own", takeOff.Length == 0 ? "Take off " + outfit!.Name + ". It goes back to the bag." : takeOff, takeOff.Length == 0))
            Ui.CommandFeedback(C.UnequipHeroItem(hero.Id, EquipmentSlot.Outfit));
        // The bottom 128 pixels are kept for the size control, the same split DrawWardrobeDetail
        // uses.
        var split = r.yMax - 128f;
        Ui.Divider(x, split - 6f, w);
        DrawWardrobeSize(new Rect(x, split + 4f, w, 112f), hero, sizeReason);
    }

    /// <summary>
    /// Returns the default pieces for one slot. They are taken from the worn outfit's source troop
    /// if there is one, otherwise from the hero's own unit. The result is an empty list when there
    /// is no wardrobe state or no entry for that troop. Order follows the stored list.
    /// </summary>
    internal List<string> DefaultClothing(Hero hero, ClothingSlot slot)
    {
        // A kit without a SourceUnitId falls back to the hero's unit, and a hero with no unit
        // becomes "", which finds nothing.
        var kin = C.ItemInfo(hero.Loadout?.OutfitId)?.Kit?.SourceUnitId ?? hero.UnitId ?? "";
        return C.State.Wardrobe?.UnitPieces != null && C.State.Wardrobe.UnitPieces.TryGetValue(kin, out var pieces) && pieces != null
            ? [.. pieces.Where(id => C.ClothingPiece(id)?.Slot == slot)]
            : [];
    }

    /// <summary>
    /// For three defaults, the text is the first piece's name followed by " +2". A single default
    /// shows its name alone, and none shows "Default (none)".
    /// </summary>
    internal string DefaultClothingName(List<string> defaults) =>
        defaults.Count == 0 ? "Default (none)" : (C.ClothingPiece(defaults[0])?.Name ?? "Default") + (defaults.Count == 1 ? "" : " +" + (defaults.Count - 1));

    /// <summary>
    /// Draws the catalogue art for a piece when there is any and it draws. Otherwise it draws a
    /// fallback: a minus for an empty id (bare or nothing) or the slot's icon.
    /// </summary>
    internal void PieceIcon(Rect r, string pieceId, ClothingSlot slot)
    {
        Ui.Fill(r, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.14f));
        Ui.Outline(r, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.45f), 1f);
        var art = WardrobeCatalogueReader.Icon(pieceId);
        // DrawSprite returns false for sprites it can't draw, so a broken sprite still gets the
        // fallback icon.
        if (art != null && DrawSprite(r, art)) return;
        var inset = r.width * 0.22f;
        Ui.Icon(new Rect(r.x + inset, r.y + inset, r.width - inset * 2f, r.height - inset * 2f), string.IsNullOrEmpty(pieceId) ? UiIcon.Minus : SlotIcons[(int)slot], Ui.Muted);
    }

    /// <summary>
    /// Draws only the sprite's part of its texture, fitted inside r at its own aspect ratio. It
    /// returns false instead of throwing when the sprite can't be drawn.
    /// </summary>
    internal static bool DrawSprite(Rect r, Sprite sprite)
    {
        try
        {
            var texture = sprite.texture;
            if (texture == null) return false;
            Rect uv;
            // If textureRect throws, sprite.rect is used instead.
            try { uv = sprite.textureRect; } catch (Exception) { uv = sprite.rect; }
            if (uv.width <= 0f || uv.height <= 0f) return false;
            // UVs are normalised to the texture. A 64×32 sprite at (128, 0) on a 256×256 texture
            // gives (0.5, 0, 0.25, 0.125).
            var texCoords = new Rect(uv.x / texture.width, uv.y / texture.height, uv.width / texture.width, uv.height / texture.height);
            var ratio = uv.width / uv.height;     // the sprite's own shape, so non-square icons stay unstretched
            // Letterbox fitting. That 64×32 sprite has a ratio of 2, so in an 80×80 rect it is
            // drawn 80×40, centred 20 pixels down. A tall sprite is centred horizontally instead.
            var at = ratio >= 1f ? new Rect(r.x, r.y + (r.height - r.width / ratio) / 2f, r.width, r.width / ratio)
                                  : new Rect(r.x + (r.width - r.height * ratio) / 2f, r.y, r.height * ratio, r.height);
            GUI.DrawTextureWithTexCoords(at, texture, texCoords, alphaBlend: true);
            return true;
        }
        catch (Exception) { return false; }   // untrusted asset data in a mod: fall back rather than throw inside a paint pass
    }

    // The clothes that can go in this slot, from the bag or, in a town, from
    // the outfitter's stock.
    internal void DrawWardrobePieces(Rect r, Hero hero, string reason)
    {
        var party = C.State.PlayerParty;
        var settlement = C.State.Settlements.Get(party?.CurrentSettlementId);
        var local = party is { State: PartyState.InSettlement } && settlement?.Type == SettlementType.Town && settlement.Market?.EquipmentStock != null;
        if (Ui.TabButton(new Rect(r.x, r.y, 140f, 34f), UiIcon.Quartermaster, "Bag", "Clothing carried in your party's shared bag.", enabled: true, selected: !_wardrobeShop)) { Ui._wardrobeShop = false; Ui._wardrobeListScroll = Vector2.zero; }
        if (Ui.TabButton(new Rect(r.x + 150f, r.y, 160f, 34f), UiIcon.Town, "Outfitter", "Clothes sold here, one piece at a time.", enabled: true, selected: _wardrobeShop)) { Ui._wardrobeShop = true; Ui._wardrobeListScroll = Vector2.zero; }
        if (_wardrobeShop)
            Ui.IconValue(new Rect(r.x + 324f, r.y + 4f, r.width - 324f, 26f), UiIcon.Gold, local && settlement!.Market != null ? settlement.Market!.Gold.ToString("N0") : "—", "What the merchant has to buy your clothes with.", Ui.Muted);
        Ui.SectionLabel(new Rect(r.x, r.y + 46f, r.width, 18f), Wardrobe.SlotName(_wardrobeSlot) + (_wardrobeShop ? (local ? " · " + settlement!.Name : " · visit a town") : " · in the bag"));
        var pieces = C.ClothingPieces.Where(piece => piece.Slot == _wardrobeSlot && (_wardrobeShop ? local && C.EquipmentStock(settlement, piece.Id) > 0 : C.EquipmentCount(party, piece.Id) > 0))
            .OrderBy(piece => piece.Tier).ThenBy(piece => piece.Name, StringComparer.Ordinal).ThenBy(piece => piece.Id, StringComparer.Ordinal).ToList();
        var viewport = new Rect(r.x, r.y + 72f, r.width, r.height - 72f);
        var width = viewport.width - 20f;
        Ui._wardrobeListScroll = GUI.BeginScrollView(viewport, Ui._wardrobeListScroll, new Rect(0f, 0f, width, Math.Max(viewport.height, pieces.Count * 74)));
        if (pieces.Count == 0)
        {
            Ui.Icon(new Rect(width / 2f - 22f, 30f, 44f, 44f), UiIcon.Outfit, Ui.Muted);
            GUI.Label(new Rect(0f, 92f, width, 26f), _wardrobeShop ? (local ? "Nothing for this slot here" : "No outfitter nearby") : "No " + Wardrobe.SlotName(_wardrobeSlot).ToLowerInvariant() + " clothing in the bag", _heading);
            // The empty text tells apart a catalogue with no clothing read yet from a bag or town
            // that simply has none for this slot.
            GUI.Label(new Rect(0f, 124f, width, 48f), C.ClothingPieces.Any() ? (_wardrobeShop ? "Each town stocks its own culture's clothing and a share of every other piece. Try another town." : "Buy from a town outfitter, or win battles: beaten troops sometimes leave clothes behind.") : "No TABS clothing has been read in yet. It shows once the game's content loads.", _small);
        }
        for (var i = 0; i < pieces.Count; i++)
            DrawWardrobePiece(new Rect(0f, i * 74, width, 66f), hero, pieces[i], settlement, local, reason);
        GUI.EndScrollView();
    }

    /// <summary>
    /// One clothing row. The shop shows Buy only. The bag shows Wear, Add and Sell, which fit in
    /// the 248-pixel right block at 74, 78 and 80 wide with 4-pixel gaps.
    /// </summary>
    internal void DrawWardrobePiece(Rect r, Hero hero, ClothingPieceDef piece, Settlement settlement, bool local, string reason)
    {
        Ui.Surface(r);
        var icon = new Rect(r.x + 6f, r.y + 6f, r.height - 12f, r.height - 12f);
        PieceIcon(icon, piece.Id, piece.Slot);
        var textX = r.x + r.height + 4f; var priceW = _wardrobeShop ? 112f : 248f;
        Ui.EnsureIconStyles();
        GUI.Label(new Rect(textX, r.y + 6f, r.width - textX - priceW, 26f), piece.Name, _iconText);
        var count = _wardrobeShop ? C.EquipmentStock(settlement, piece.Id) : C.EquipmentCount(C.State.PlayerParty, piece.Id);
        // The colour count is added only for pieces with channels, with "colour" singular for
        // exactly one.
        GUI.Label(new Rect(textX, r.y + 36f, r.width - textX - priceW, 22f), $"Tier {piece.Tier}  ·  {piece.Weight:0.##} wt  ·  ×{count}" + (piece.ColorChannels > 0 ? $"  ·  {piece.ColorChannels} colour{(piece.ColorChannels == 1 ? "" : "s")}" : ""), _small);
        // A piece the catalogue reader can't find gets a warning that the slot would show bare in
        // battle.
        var missing = WardrobeCatalogueReader.Item(piece.Id) == null ? "\nThis piece isn't installed in your game, so the slot would be bare in battle." : "";
        Ui.Hint(new Rect(r.x, r.y, r.width - priceW, r.height), piece.Name + "\n" + Wardrobe.SlotName(piece.Slot) + " · tier " + piece.Tier + " · weight " + piece.Weight.ToString("0.##") + " in the bag\nAppearance only." + missing);
        var gx = r.xMax - priceW + 4f;
        if (_wardrobeShop)
        {
            var quote = C.QuoteEquipmentTrade(piece.Id, buying: true);
            if (Ui.IconButton(new Rect(gx, r.y + 14f, 102f, 38f), UiIcon.Plus, quote.Total > 0 ? quote.Total.ToString("N0") : "—", quote.Ok ? "Buy one " + piece.Name + " for " + quote.Total.ToString("N0") + " denars. Adds it to the party bag." : quote.Reason, quote.Ok))
                Ui.CommandFeedback(C.TradeEquipment(piece.Id, buying: true));
            return;
        }
        // Wear replaces the slot's base piece. Add asks the same check with extraLayer, so the two
        // buttons can be enabled on their own.
        var wear = reason.Length > 0 ? reason : C.ClothingEquipReason(hero.Id, piece.Id);
        if (Ui.IconButton(new Rect(gx, r.y + 14f, 74f, 38f), UiIcon.Check, "Wear", wear.Length == 0 ? "Wear " + piece.Name + " instead of what's in this slot, which goes back to the bag." : wear, wear.Length == 0))
            Ui.CommandFeedback(C.EquipClothing(hero.Id, piece.Id));
        var layer = reason.Length > 0 ? reason : C.ClothingEquipReason(hero.Id, piece.Id, extraLayer: true);
        if (Ui.IconButton(new Rect(gx + 78f, r.y + 14f, 78f, 38f), UiIcon.Plus, "Add", layer.Length == 0 ? "Wear " + piece.Name + " as well, on top of what's in this slot (a helmet over hair, say). Up to two pieces can go on top." : layer, layer.Length == 0))
        {
            Ui.CommandFeedback(C.EquipClothing(hero.Id, piece.Id, extraLayer: true));
            // The colour channel is closed because the selected channel index belonged to whatever
            // was being recoloured before.
            Ui._wardrobeChannel = -1;   // that's now the new piece's layer, no colour row is open for it yet
        }
        var sellQuote = C.QuoteEquipmentTrade(piece.Id, buying: false);
        if (Ui.IconButton(new Rect(gx + 160f, r.y + 14f, 80f, 38f), UiIcon.Gold, sellQuote.Total > 0 ? sellQuote.Total.ToString("N0") : "Sell", sellQuote.Ok ? "Sell one " + piece.Name + " from the bag for " + sellQuote.Total.ToString("N0") + " denars." : sellQuote.Reason, sellQuote.Ok))
            Ui.CommandFeedback(C.TradeEquipment(piece.Id, buying: false));
    }

    /// <summary>
    /// The detail column in slot mode. From top to bottom: the base piece with Default and Bare
    /// buttons, the list of extra layers, the colour editor for the selected layer, and the size
    /// control in the bottom 128 pixels.
    /// </summary>
    internal void DrawWardrobeDetail(Rect r, Hero hero, string reason)
    {
        Ui.Surface(r);
        var x = r.x + 14f; var w = r.width - 28f; var y = r.y + 12f;
        var slot = _wardrobeSlot;
        var worn = C.WornClothing(hero, slot, 1);
        var piece = C.ClothingPiece(worn?.PieceId);
        var defaults = DefaultClothing(hero, slot);
        Ui.SectionLabel(new Rect(x, y, w, 18f), "Worn · " + Wardrobe.SlotName(slot)); y += 26f;
        var icon = new Rect(x, y, 84f, 84f);
        // The icon and label use the same choice as the slot row: bare, the worn piece, or the
        // first default piece.
        PieceIcon(icon, worn != null ? (worn.Bare ? "" : piece?.Id ?? "") : (defaults.FirstOrDefault() ?? ""), slot);
        var value = worn != null ? (worn.Bare ? "Nothing worn" : piece?.Name ?? "Unknown piece") : DefaultClothingName(defaults);
        GUI.Label(new Rect(x + 96f, y, w - 96f, 52f), value, _heading);
        GUI.Label(new Rect(x + 96f, y + 56f, w - 96f, 26f), worn != null ? (worn.Bare ? "Bare slot" : "Your piece · tier " + piece?.Tier) : "Default clothing", _small);
        y += 96f;
        // Default and Bare each have their own check. Both are overridden by the page-wide reason.
        var init = reason.Length > 0 ? reason : C.ClothingResetReason(hero.Id, slot);
        var bare = reason.Length > 0 ? reason : C.ClothingBareReason(hero.Id, slot);
        var halfW = (w - 8f) / 2f;
        if (Ui.IconButton(new Rect(x, y, halfW, 34f), UiIcon.Back, "Default", init.Length == 0 ? "Show the " + (C.ItemInfo(hero.Loadout?.OutfitId) != null ? "outfit's" : "archetype's") + " own clothing in this slot." + (piece != null ? " " + piece.Name + " returns to the party bag." : "") : init, init.Length == 0))
        {
            // The channel is closed before the command, because the piece being recoloured may be
            // taken off.
            Ui._wardrobeChannel = -1;
            Ui.CommandFeedback(C.ResetClothing(hero.Id, slot));
        }
        if (Ui.IconButton(new Rect(x + halfW + 8f, y, halfW, 34f), UiIcon.Minus, "Bare", bare.Length == 0 ? "Nothing in this slot, not even the default." + (piece != null ? " " + piece.Name + " returns to the party bag." : "") : bare, bare.Length == 0))
        {
            Ui._wardrobeChannel = -1;
            Ui.CommandFeedback(C.SetClothingBare(hero.Id, slot));
        }
        y += 48f;
        // A second or third layer on top of the base one acts as a slot in its
        // own right: pick its piece, recolour it, take it off. The Add button
        // in the list adds one.
        var extras = C.ExtraClothingLayers(hero, slot);
        // The selected layer index lives on the host, so it can point at a layer that no longer
        // exists, for example after it was removed or the slot changed. It falls back to layer 1
        // and closes the channel.
        if (Ui._wardrobeLayer > 1 && !extras.Contains(Ui._wardrobeLayer))
        {
            Ui._wardrobeLayer = 1;
            Ui._wardrobeChannel = -1;
        }
        if (extras.Count > 0)
        {
            Ui.SectionLabel(new Rect(x, y, w, 18f), "Worn on top");
            y += 24f;
            foreach (var layer in extras)
            {
                var extra = C.ClothingPiece(C.WornClothing(hero, slot, layer)?.PieceId);
                var row = new Rect(x, y, w, 40f);
                var selected = Ui._wardrobeLayer == layer;
                if (selected) Ui.Outline(row, Ui.Brass, 1f);
                var thumb = new Rect(row.x + 2f, row.y + 2f, 36f, 36f);
                PieceIcon(thumb, extra?.Id ?? "", slot);
                var label = new Rect(row.x, row.y, w - 46f, 40f);
                if (Ui.UiButton(label, GUIContent.none, GUIStyle.none))
                {
                    // Clicking the selected layer again deselects it and goes back to layer 1.
                    // Clicking another layer selects it. Either way the open channel is cleared.
                    Ui._wardrobeLayer = selected ? 1 : layer;
                    Ui._wardrobeChannel = -1;
                }
                GUI.Label(new Rect(row.x + 46f, row.y + 8f, w - 96f, 24f), extra?.Name ?? "Unknown piece", _small);
                Ui.Hint(label, (extra?.Name ?? "This piece") + ", worn on top.\nSelect to recolour it; select it again for the slot's own piece.");
                var off = reason.Length > 0 ? reason : C.ClothingLayerRemoveReason(hero.Id, slot, layer);
                // The remove button sits outside the label's button rect (w − 46), so clicking it
                // doesn't also toggle selection.
                if (Ui.IconButton(new Rect(row.xMax - 40f, row.y + 4f, 40f, 32f), UiIcon.Back, "", off.Length == 0 ? "Take off " + (extra?.Name ?? "this piece") + ". It goes back to the bag." : off, off.Length == 0))
                {
                    Ui._wardrobeLayer = 1;
                    Ui._wardrobeChannel = -1;
                    // Selection is reset before the command, so the page never points at the layer
                    // that is being removed.
                    Ui.CommandFeedback(C.RemoveClothingLayer(hero.Id, slot, layer));
                }
                y += 44f;
            }
            y += 4f;
        }
        // The colour editor gets whatever height is left between the layer list and the size
        // block, minus a 12-pixel gap.
        var split = r.yMax - 128f;
        var layerIndex = Ui._wardrobeLayer;
        var wornByline = C.WornClothing(hero, slot, layerIndex);
        DrawWardrobeColours(new Rect(x, y, w, split - y - 12f), hero, wornByline, C.ClothingPiece(wornByline?.PieceId), reason, layerIndex);
        Ui.Divider(x, split - 6f, w);
        DrawWardrobeSize(new Rect(x, split + 4f, w, 112f), hero, reason);
    }

    // A layer's own colour channels: pick it, then pick a palette slot or the
    // channel's own colour. An unset channel keeps the piece's own colour.
    internal void DrawWardrobeColours(Rect r, Hero hero, WornClothingState? worn, ClothingPieceDef? piece, string reason, int layer = 1)
    {
        Ui.SectionLabel(new Rect(r.x, r.y, r.width - 110f, 18f), "Colours" + (layer > 1 && piece != null ? " · " + piece.Name : ""));
        if (piece == null || piece.ColorChannels <= 0)
        {
            // With nothing to recolour, the channel is closed so a later piece doesn't open with a
            // stale index.
            Ui._wardrobeChannel = -1; GUI.Label(new Rect(r.x, r.y + 24f, r.width, 44f), piece == null ? "Wear one of your own pieces to recolour it." : "This piece has no colours to change.", _small); return;
        }
        var palette = WardrobeCatalogueReader.Palette();
        var colors = Wardrobe.NormalizeColors(worn!.Colors);
        // The Own button is gated by asking whether an empty colour list may be set, which is
        // exactly what the button sends.
        var noHand = reason.Length > 0 ? reason : C.ClothingColorReason(hero.Id, piece.Slot, [], layer);
        if (Ui.IconButton(new Rect(r.xMax - 104f, r.y - 6f, 104f, 28f), UiIcon.Back, "Own", noHand.Length == 0 ? "Back to this piece's own colours." : noHand, noHand.Length == 0))
        {
            Ui._wardrobeChannel = -1;
            QuietFeedback(C.SetClothingColors(hero.Id, piece.Slot, [], layer));
        }
        // Only the first 12 channels are editable. A channel index left open from a piece with
        // more channels is closed.
        var channels = Math.Min(piece.ColorChannels, 12);
        // Swatches sit on a 40-pixel pitch. In a 316-wide column, (316 + 6) / 40 gives 8 per row,
        // so 12 channels take two rows.
        var perRow = Math.Max(1, (int)((r.width + 6f) / 40f));
        if (_wardrobeChannel >= channels) Ui._wardrobeChannel = -1;
        for (var i = 0; i < channels; i++)
        {
            var swatch = new Rect(r.x + i % perRow * 40f, r.y + 28f + i / perRow * 40f, 34f, 34f);
            var set = i < colors.Count ? colors[i] : -1;
            // A channel set to a valid palette index shows that colour. An unset channel, or an
            // index outside the palette, shows the piece's own colour from the catalogue, which
            // may be null.
            var shown = set >= 0 && set < palette.Length ? (Color?)palette[set] : WardrobeCatalogueReader.OwnColor(piece.Id, i);
            DrawSwatch(swatch, shown, set < 0);
            if (_wardrobeChannel == i) Ui.Outline(swatch, Ui.Brass, 2f);
            if (Ui.UiButton(swatch, GUIContent.none, GUIStyle.none))
            {
                Ui._wardrobeChannel = _wardrobeChannel == i ? -1 : i;
                Ui._wardrobePaletteScroll = Vector2.zero;
            }
            Ui.Hint(swatch, "Colour " + (i + 1) + (set < 0 ? ": the piece's own colour." : ": palette colour " + set + ".") + "\nSelect to choose a new colour.");
        }
        // The palette starts below the swatch rows. With 12 channels and 8 per row that is 2 rows,
        // so it sits at r.y + 28 + 80 + 4.
        var paletteY = r.y + 28f + (channels + perRow - 1) / perRow * 40f + 4f;
        if (_wardrobeChannel < 0) { GUI.Label(new Rect(r.x, paletteY, r.width, 40f), palette.Length == 0 ? "The colour palette is not loaded yet." : "Select a colour to change it.", _small); return; }
        if (palette.Length == 0) { GUI.Label(new Rect(r.x, paletteY, r.width, 40f), "The colour palette is not loaded yet.", _small); return; }
        var channel = _wardrobeChannel;
        // Palette cells sit on a 25-pixel pitch inside the scroll width. A 316 column gives (316 −
        // 17) / 25, so 11 per row.
        var per = Math.Max(1, (int)((r.width - 20f + 3f) / 25f));
        // Cell i maps to palette index i − 1, so cell 0 (index −1) means "own colour". A 40-colour
        // palette makes 41 cells, (41 + 10) / 11 = 4 rows, 100 pixels of content.
        var total = palette.Length + 1;          // slot 0 is the piece's own colour
        var viewport = new Rect(r.x, paletteY, r.width, Math.Max(40f, r.yMax - paletteY));
        var width = viewport.width - 20f;
        Ui._wardrobePaletteScroll = GUI.BeginScrollView(viewport, Ui._wardrobePaletteScroll, new Rect(0f, 0f, width, Math.Max(viewport.height, (total + per - 1) / per * 25)));
        // A channel beyond the stored list counts as −1, so the own-colour cell shows as current.
        var current = channel < colors.Count ? colors[channel] : -1;
        for (var i = 0; i < total; i++)
        {
            var slotI = i - 1;
            var cell = new Rect(i % per * 25, i / per * 25, 22f, 22f);
            DrawSwatch(cell, slotI < 0 ? WardrobeCatalogueReader.OwnColor(piece.Id, channel) : palette[slotI], slotI < 0);
            if (slotI == current) Ui.Outline(cell, Ui.Paper, 2f);
            // GUI.enabled is saved and restored around each cell. This way the page gate and the
            // "already current" disabling don't leak into later controls.
            var enabled = GUI.enabled;
            GUI.enabled = enabled && reason.Length == 0 && slotI != current;
            if (Ui.UiButton(cell, new GUIContent("", slotI < 0 ? "Keep this channel's own colour." : "Palette colour " + slotI), GUIStyle.none))
            {
                // Copies the current list and pads it with −1 up to the channel, so setting
                // channel 3 on a two-entry list gives [a, b, −1, x].
                var next = colors.ToList();
                while (next.Count <= channel) next.Add(-1);
                next[channel] = slotI;
                QuietFeedback(C.SetClothingColors(hero.Id, piece.Slot, next, layer));
            }
            GUI.enabled = enabled;
        }
        GUI.EndScrollView();
    }

    // A swatch shows the colour itself, not just the number, and the piece's
    // own colour when the channel has not been set yet rather than an empty
    // well the player would read as off.
    internal void DrawSwatch(Rect r, Color? color, bool own)
    {
        Ui.Fill(r, Ui.Edge);
        var inner = new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f);
        if (color != null) Ui.Fill(inner, new Color(color.Value.r, color.Value.g, color.Value.b, 1f));
        else
        {
            Ui.Fill(inner, CampaignUi.Night);
            Ui.Fill(new Rect(inner.x, inner.y, inner.width / 2f, inner.height), new Color(0.55f, 0.18f, 0.16f));
            Ui.Fill(new Rect(inner.center.x, inner.y, inner.width / 2f, inner.height), new Color(0.18f, 0.30f, 0.55f));
        }
        if (own) Ui.Fill(new Rect(r.x + 3f, r.yMax - 6f, Math.Max(2f, r.width - 6f), 3f), Ui.Paper);
    }

    // Appearance changes would otherwise carry the same sign-and-pay
    // confirmation as buying a sword, which reads as absurd for a belt.
    // Failures still say so, the row does not simply refuse to acknowledge a
    // tap, but nothing changes hands.
    internal void QuietFeedback(CommandResult result)
    {
        Ui._panelFeedback = result.Message;
        Ui._panelFeedbackUntil = Time.unscaledTime + 5f;
    }

    /// <summary>
    /// Size slider plus step buttons. Dragging only updates Ui._wardrobeSizeDrag, which the label,
    /// bar and preview show. The size is committed once, on release, and only if the campaign
    /// allows the released value.
    /// </summary>
    internal void DrawWardrobeSize(Rect r, Hero hero, string reason)
    {
        var current = C.HeroSize(hero);
        // shown is what the label, bar and knob use: the dragged value during a drag, the saved
        // size otherwise.
        var shown = _wardrobeSizeDrag >= 0 ? _wardrobeSizeDrag : current;
        Ui.SectionLabel(new Rect(r.x, r.y, r.width - 90f, 18f), "Size");
        GUI.Label(new Rect(r.xMax - 84f, r.y - 6f, 84f, 30f), Math.Round(shown * 100.0) + "%", _heading);
        var hint = "Body size in battle, " + Math.Round(Wardrobe.MinSize * 100.0) + "–" + Math.Round(Wardrobe.MaxSize * 100.0) + "%. Looks only: the hero's weight is compensated, and health, attack, defence and ranged strength stay the same.";
        var growth = C.HeroGrowth(hero);
        // Growth below 1 marks a hero still growing, and the hint says what share of the chosen
        // size is shown now.
        if (growth < 1.0)
            hint += "\nStill a child: shown at " + Math.Round(growth * 100.0) + "% of this, growing to it by " + 18 + ".";
        // The "natural size" line is added only when the player has never chosen a size (no
        // loadout, or SizeChosen false with the stored size at 1.0) and the effective size differs
        // from 1.0. Both comparisons allow a 1e-9 tolerance.
        if (hero.Loadout == null || (!hero.Loadout.SizeChosen && Math.Abs(hero.Loadout.Size - 1.0) < 1e-9))
            hint += Math.Abs(current - 1.0) > 1e-9 ? "\nThis is " + hero.Name + "'s natural size; drag to choose another." : "";
        Ui.Hint(new Rect(r.x, r.y - 6f, r.width, 30f), hint);
        var bar = new Rect(r.x + 8f, r.y + 30f, r.width - 16f, 24f);
        var enabled = GUI.enabled && reason.Length == 0;
        // Maps size onto 0..1 across the bar, and neutral is where 1.0 falls. The fill and knob
        // are clamped, so an out-of-range size pins to an end.
        var fraction = (float)((shown - Wardrobe.MinSize) / (Wardrobe.MaxSize - Wardrobe.MinSize));
        var neutral = (float)((1.0 - Wardrobe.MinSize) / (Wardrobe.MaxSize - Wardrobe.MinSize));
        Ui.Fill(new Rect(bar.x, bar.center.y - 2f, bar.width, 4f), Ui.Edge);
        Ui.Fill(new Rect(bar.x, bar.center.y - 2f, bar.width * Mathf.Clamp01(fraction), 4f), enabled ? Ui.Brass : Ui.Muted);
        // The 100% size as a mark, so dragging away from it is visible.
        Ui.Fill(new Rect(bar.x + bar.width * neutral - 1f, bar.y + 4f, 2f, bar.height - 8f), Ui.Muted);
        Ui.Fill(new Rect(bar.x + bar.width * Mathf.Clamp01(fraction) - 6f, bar.y, 12f, bar.height), enabled ? Ui.Paper : Ui.Muted);
        Ui.Hint(bar, hint + (reason.Length > 0 ? "\n" + reason : "\nDrag to resize. The mark shows 100%."));
        var id = GUIUtility.GetControlID(FocusType.Passive);
        var e = Event.current;
        switch (e.GetTypeForControl(id))
        {
            // The grab area reaches 8 pixels past each end of the bar, so the extremes can be hit.
            // A blocked page (enabled false) never starts a drag.
            case EventType.MouseDown when enabled && e.button == 0 && new Rect(bar.x - 8f, bar.y, bar.width + 16f, bar.height).Contains(e.mousePosition):
                GUIUtility.hotControl = id; Ui._wardrobeSizeDrag = SizeAt(bar, e.mousePosition.x); e.Use(); break;
            case EventType.MouseDrag when GUIUtility.hotControl == id:
                Ui._wardrobeSizeDrag = SizeAt(bar, e.mousePosition.x); e.Use(); break;
            case EventType.MouseUp when GUIUtility.hotControl == id:
                GUIUtility.hotControl = 0;
                // The drag value is cleared before the commit, so the slider goes back to showing
                // the saved size even if the set is refused.
                var released = _wardrobeSizeDrag; Ui._wardrobeSizeDrag = -1;
                e.Use();
                if (released >= 0 && C.HeroSizeReason(hero.Id, released).Length == 0)
                    QuietFeedback(C.SetHeroSize(hero.Id, released));
                break;
        }
        // The dragger is fiddly on controller and at this size, so the same
        // resize in whole steps under it.
        var steps = new[] { -0.05, -0.01, 0, 0.01, 0.05 };
        var labels = new[] { "-5", "-1", "100%", "+1", "+5" };
        var stepW = (r.width - 24f) / steps.Length;
        for (var i = 0; i < steps.Length; i++)
        {
            var target = steps[i] == 0 ? 1.0 : Math.Max(Wardrobe.MinSize, Math.Min(Wardrobe.MaxSize, Wardrobe.RoundSize(current + steps[i])));
            var why = reason.Length > 0 ? reason : C.HeroSizeReason(hero.Id, target);
            // The buttons are disabled while a drag is in progress, so a step can't race the
            // pending release.
            if (Ui.Button(new Rect(r.x + i * (stepW + 6f), r.y + 66f, stepW, 32f), labels[i], why.Length == 0 && _wardrobeSizeDrag < 0))
                QuietFeedback(C.SetHeroSize(hero.Id, target));
            Ui.Hint(new Rect(r.x + i * (stepW + 6f), r.y + 66f, stepW, 32f), why.Length == 0 ? "Set size to " + Math.Round(target * 100.0) + "%." : why);
        }
    }

    /// <summary>
    /// Turns a mouse x into a size. The x is clamped to the bar, scaled linearly from MinSize to
    /// MaxSize, rounded by Wardrobe.RoundSize and clamped again. Halfway along gives MinSize + 0.5
    /// × (MaxSize − MinSize) before rounding. The Math.Max(1, width) avoids dividing by zero on a
    /// collapsed bar.
    /// </summary>
    internal static double SizeAt(Rect bar, float mouseX)
    {
        var fraction = Mathf.Clamp01((mouseX - bar.x) / Math.Max(1f, bar.width));
        return Math.Max(Wardrobe.MinSize, Math.Min(Wardrobe.MaxSize, Wardrobe.RoundSize(Wardrobe.MinSize + fraction * (Wardrobe.MaxSize - Wardrobe.MinSize))));
    }
}
