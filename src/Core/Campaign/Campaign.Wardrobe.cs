/*
 * Keeps a catalogue of clothing pieces, stocks them in town markets and runs every outfit command
 * for the player's heroes. Imports merge new pieces and each unit's wear list into the shared
 * campaign state, then pass the newly added ids to the stocking step. Each command comes as a
 * pair: a Reason method that returns an empty string when the change is allowed, and an action
 * that checks it first and then moves pieces between the hero's worn layers and the party's
 * Equipment bag. Size and growth combine into one body scale, and battle loot adds dropped pieces
 * to the bag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Dress your team: the catalogue's clothing pieces are stock in every town,
    // drawn from the cultures that wear them. Your hero or a companion in the
    // party can put a piece on over the archetype's own kit, add up to two
    // pieces on top of it, recolour it or strip the slot bare. Pieces taken off
    // go back into the party's Equipment bag, and foes sometimes drop clothing.
    internal sealed class WardrobeSystem
    {
        /// <summary>
        /// Host campaign through which all state, unit definitions, market stock and cargo figures
        /// are reached.
        /// </summary>
        private readonly Campaign C;
        internal WardrobeSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        /// <summary>
        /// Creates any missing wardrobe container with ordinal keys, so later code can index it
        /// without null checks; saves only when something was actually created.
        /// </summary>
        public void EnsureWardrobeFields()
        {
            bool changed = false;
            if (State.Wardrobe == null) { State.Wardrobe = new WardrobeState(); changed = true; }
            if (State.Wardrobe.Pieces == null)
            {
                State.Wardrobe.Pieces = new SortedDictionary<string, ClothingPieceDef>(StringComparer.Ordinal);
                changed = true;
            }
            if (State.Wardrobe.UnitPieces == null)
            {
                State.Wardrobe.UnitPieces = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
                changed = true;
            }
            // Heroes with no loadout at all are skipped here; Wear builds their loadout when a
            // piece is first put on.
            foreach (Hero hero in State.Heroes)
                if (hero.Loadout != null && hero.Loadout.Clothing == null)
                {
                    hero.Loadout.Clothing = new SortedDictionary<string, WornClothingState>(StringComparer.Ordinal);
                    changed = true;
                }
            if (changed) State.Touch();
        }

        public ClothingPieceDef ClothingPiece(string id)
        {
            ClothingPieceDef piece;
            // A null id or a missing catalogue yields null rather than throwing, so callers can
            // pass a worn state's PieceId straight through, even for a bare slot.
            return id != null && State.Wardrobe?.Pieces != null && State.Wardrobe.Pieces.TryGetValue(id, out piece) ? piece : null;
        }

        public IEnumerable<ClothingPieceDef> ClothingPieces =>
            State.Wardrobe?.Pieces?.Values ?? Enumerable.Empty<ClothingPieceDef>();

        // Adopt a TABS wardrobe handshake: merges and re-stocks towns, like
        // ImportContent. Returns the number of pieces newly adopted.
        public int ImportWardrobe(WardrobeCatalogue catalogue)
        {
            // A null or piece-less catalogue adopts nothing and leaves state untouched.
            if (catalogue?.Pieces == null) return 0;
            EnsureWardrobeFields();
            WardrobeState wardrobe = State.Wardrobe;

            // What each known unit may wear, keeping only pieces the snapshot itself defines or
            // that are already catalogued.
            SortedDictionary<string, List<string>> unitPieces = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            // Ids the snapshot defines in this import, used to accept unit wear lists before those
            // pieces are added below.
            HashSet<string> known = new HashSet<string>((catalogue.Pieces ?? new WardrobeCatalogue.Piece[0])
                .Where(p => p != null && Wardrobe.IsPieceId(p.Id)).Select(p => p.Id), StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<string>> kv in catalogue.UnitPieces ?? new SortedDictionary<string, List<string>>(StringComparer.Ordinal))
            {
                // Unit keys are resolved through the campaign's unit definitions and stored under
                // the resolved unit's Id; unknown units and null lists are dropped.
                UnitDef unit = C.UnitDef(kv.Key);
                if (unit == null || kv.Value == null) continue;
                // Sorted and de-duplicated with ordinal comparison so the same snapshot always
                // yields identical lists and the SequenceEqual check below can detect real
                // changes.
                List<string> pieces = kv.Value.Where(id => known.Contains(id) || wardrobe.Pieces.ContainsKey(id))
                    .Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
                // Units left with no usable piece get no entry at all.
                if (pieces.Count > 0) unitPieces[unit.Id] = pieces;
            }

            List<string> added = new List<string>();
            // Processed in ordinal id order so additions and the order of the added list are
            // deterministic; null entries sort with an empty key and are skipped.
            foreach (WardrobeCatalogue.Piece candidate in (catalogue.Pieces ?? new WardrobeCatalogue.Piece[0])
                .OrderBy(p => p != null ? p.Id : "", StringComparer.Ordinal))
            {
                // Pieces already in the catalogue are never overwritten, so repeated imports only
                // add; an undefined slot value or an invalid id also skips the piece.
                if (candidate == null || !Wardrobe.IsPieceId(candidate.Id) || !Enum.IsDefined(typeof(ClothingSlot), candidate.Slot)
                    || wardrobe.Pieces.ContainsKey(candidate.Id)) continue;
                // The stored tier is derived from the snapshot's wearer cost, not taken from it.
                int tier = Wardrobe.TierForCost(candidate.WearerCost);
                wardrobe.Pieces[candidate.Id] = new ClothingPieceDef
                {
                    Id = candidate.Id,
                    Name = string.IsNullOrWhiteSpace(candidate.Name)
                        ? Wardrobe.FallbackName(candidate.Slot, Wardrobe.NativeId(candidate.Id))
                        : candidate.Name.Trim(),
                    Slot = candidate.Slot,
                    Tier = tier,
                    ColorChannels = Math.Max(0, Math.Min(12, candidate.ColorChannels)),
                };
                // Colour channels are clamped into 0 to 12, e.g. 15 becomes 12 and -3 becomes 0.
                added.Add(candidate.Id);
            }
            bool featureChanged = added.Count > 0;

            // Unit lists are replaced only when they differ from the stored one; units absent from
            // this snapshot keep their earlier lists.
            foreach (KeyValuePair<string, List<string>> kv in unitPieces)
            {
                List<string> old;
                if (!wardrobe.UnitPieces.TryGetValue(kv.Key, out old) || !old.SequenceEqual(kv.Value))
                {
                    wardrobe.UnitPieces[kv.Key] = kv.Value;
                    featureChanged = true;
                }
            }

            // Stocking runs even when nothing was added, since towns that became eligible since
            // the last import may still be unstocked.
            featureChanged |= StockClothing(added);
            if (featureChanged)
            {
                // The log line is written only for new pieces, but any changed unit list or stock
                // still saves the state.
                if (added.Count > 0) State.AddLog(LogCategory.Economy, added.Count + " TABS clothing pieces are now sold by town outfitters.");
                State.Touch();
            }
            return added.Count;
        }

        // Stock the shops from the 'wardrobe' random stream: the pieces are spread over the
        // towns one each, then every town not stocked before gets up to three pieces per slot
        // that its culture wears. Stock is capped at 100. Returns whether anything changed.
        internal bool StockClothing(List<string> addedPieces)
        {
            // Only towns whose equipment market is already set up take part; ordinal id order
            // keeps the spread reproducible from the same random stream.
            List<Settlement> towns = State.Settlements
                .Where(s => s.Type == SettlementType.Town && s.Market != null && s.Market.EquipmentInitialized && s.Market.EquipmentStock != null)
                .OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
            // Without eligible towns or catalogued pieces nothing is drawn from the random stream.
            if (towns.Count == 0 || State.Wardrobe.Pieces.Count == 0) return false;

            RandomStream rng = State.Random.Get("wardrobe");
            // Fresh towns are those never given their culture pieces; each is handled once and
            // then flagged.
            List<Settlement> fresh = towns.Where(t => !t.Market.ClothingInitialized).ToList();
            // When no town has been stocked yet every piece is spread; otherwise only the
            // newly added pieces are.
            List<string> order = fresh.Count == towns.Count
                ? State.Wardrobe.Pieces.Keys.ToList() : addedPieces.ToList();
            bool changed = false;
            Dictionary<string, SortedSet<string>> cultures = ClothingCultures();

            // The pieces find their towns one each, a shuffled spread.
            Shuffle(order, rng);
            // Round-robin over the towns after shuffling: with 3 towns and 5 pieces, pieces go to
            // towns 0, 1, 2, 0, 1, each adding one to stock.
            for (int i = 0; i < order.Count; i++)
                changed |= AddClothingStock(towns[i % towns.Count], order[i], 1);

            // Every fresh town's own look is on offer too: up to three pieces per slot that its
            // residents' culture wears.
            foreach (Settlement town in fresh)
            {
                // The fixed shuffle and random draws per slot consume the 'wardrobe' stream in a
                // set order, so results depend on the slot order and the town order above.
                foreach (ClothingSlot slot in Wardrobe.Slots)
                {
                    // Pieces of this slot worn by any unit of the town's culture, sorted first so
                    // the shuffle starts from the same list each time.
                    List<string> culturePieces = State.Wardrobe.Pieces.Values.Where(p => p.Slot == slot
                        && cultures.TryGetValue(p.Id, out SortedSet<string> c) && c.Contains(town.CultureId))
                        .Select(p => p.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
                    Shuffle(culturePieces, rng);
                    // Each chosen piece adds 1 plus a draw from rng.Range(0, 2) to stock, still
                    // capped at 100 by AddClothingStock.
                    foreach (string id in culturePieces.Take(3))
                        changed |= AddClothingStock(town, id, 1 + rng.Range(0, 2));
                }
                // Set even when the culture offered no pieces, so the town is never treated as
                // fresh again.
                town.Market.ClothingInitialized = true;
                changed = true; // the flag alone needs saving
            }
            return changed;
        }

        // Which cultures wear each piece, from the current snapshot.
        public Dictionary<string, SortedSet<string>> ClothingCultures()
        {
            // Inverts the unit-to-pieces lists into piece-to-cultures; a piece worn by units of
            // two cultures is stocked in towns of both.
            Dictionary<string, SortedSet<string>> map = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<string>> kv in State.Wardrobe?.UnitPieces ?? new SortedDictionary<string, List<string>>(StringComparer.Ordinal))
            {
                // Units that are unknown or carry no culture contribute nothing.
                string culture = C.UnitDef(kv.Key)?.Culture;
                if (string.IsNullOrEmpty(culture) || kv.Value == null) continue;
                foreach (string id in kv.Value)
                {
                    if (!map.TryGetValue(id, out SortedSet<string> cs)) map[id] = cs = new SortedSet<string>(StringComparer.Ordinal);
                    cs.Add(culture);
                }
            }
            return map;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place, walking from the end and swapping each item with one at
        /// or before it; it draws one number per position from the given stream, so the same seed
        /// and list give the same order.
        /// </summary>
        internal static void Shuffle(List<string> items, RandomStream rng)
        {
            for (int i = items.Count - 1; i > 0; i--)
            {
                int j = rng.Range(0, i + 1);
                string kept = items[i]; items[i] = items[j]; items[j] = kept;
            }
        }

        internal bool AddClothingStock(Settlement town, string id, int count)
        {
            // Stock rises by count but never past 100: stock 99 plus 2 gives 100, and stock
            // already at 100 reports no change.
            int stock = C.EquipmentStock(town, id);
            int target = Math.Min(100, stock + count);
            if (target == stock) return false;
            town.Market.EquipmentStock[id] = target;
            return true;
        }

        // What the hero wears, by layer (1 over the archetype's own kit, 2 and 3 on top of it).
        public WornClothingState WornClothing(Hero hero, ClothingSlot slot, int layer = 1) =>
            hero?.Loadout?.Clothing != null && hero.Loadout.Clothing.TryGetValue(Wardrobe.LayerKey(slot, layer), out WornClothingState worn)
                ? worn : null;
        /// <summary>
        /// Layers 2 and 3 are the only ones on top of the kit; the list holds those currently
        /// occupied.
        /// </summary>
        public List<int> ExtraLayers(Hero hero, ClothingSlot slot) =>
            Enumerable.Range(2, 2)
                .Where(layer => WornClothing(hero, slot, layer) != null).ToList();
        /// <summary>
        /// Checks all three layers, so the same piece cannot be worn twice on one slot.
        /// </summary>
        private bool WearsPiece(Hero hero, ClothingSlot slot, string pieceId) =>
            Enumerable.Range(1, 3)
                .Any(layer => WornClothing(hero, slot, layer)?.PieceId == pieceId);

        /// <summary>
        /// Only unmounted single-slot archetypes with a linked unit id and a warrior, ranged or
        /// support role can change clothes.
        /// </summary>
        public static bool SupportsWardrobe(UnitDef unit) => unit != null && !unit.Mounted && unit.Slots == 1
            && !string.IsNullOrEmpty(unit.TabsUnitId)
            && (unit.Role == TroopRole.Warrior || unit.Role == TroopRole.Ranged || unit.Role == TroopRole.Support);

        /// <summary>
        /// Shared gate for every wardrobe command; checks run in order and the first failure wins,
        /// ending with the first loadout validation error, if any.
        /// </summary>
        public string WardrobeHeroReason(string heroId)
        {
            string equipmentReason = C.EquipmentCommandReason();
            if (equipmentReason.Length > 0) return equipmentReason;
            Hero hero = State.Heroes.Get(heroId ?? "");
            // Allowed heroes are the player hero or an owned companion of the player's clan.
            if (hero == null || hero.ClanId != State.PlayerClanId || (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero))) return "Pick yourself or a companion.";
            if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(State.PlayerParty, hero)) return "They have to be in your party to change clothes.";
            if (!SupportsWardrobe(C.UnitDef(hero.UnitId))) return "This archetype can't change clothes.";
            List<string> heroErrors = new List<string>();
            EquipmentValidation.CheckLoadout(State, hero.Loadout, "This hero", heroErrors);
            return heroErrors.FirstOrDefault() ?? "";
        }

        // Whether heroId may put the bag's piece on over their kit; empty when they can. onTop
        // puts it over an already-worn piece, as a second layer, instead of switching it off.
        public string ClothingEquipReason(string heroId, string pieceId, bool onTop = false)
        {
            // An empty result means allowed; each later check assumes the earlier ones passed, so
            // Require below finds the hero.
            string hero = WardrobeHeroReason(heroId);
            if (hero.Length > 0) return hero;
            ClothingPieceDef piece = ClothingPiece(pieceId);
            if (piece == null) return "Unknown clothing piece.";
            Party party = State.PlayerParty;
            // The piece must be in the party's Equipment bag, since putting it on takes one out.
            if (C.EquipmentCount(party, piece.Id) < 1) return "You don't own that piece.";
            Hero target = State.Heroes.Require(heroId);
            if (WearsPiece(target, piece.Slot, piece.Id)) return "This piece is already worn.";
            // A second layer needs a free layer among 2 and 3 and sends nothing back to the bag,
            // so no cap or cargo check follows.
            if (onTop)
                return ExtraLayers(target, piece.Slot).Count < 2 ? ""
                    : "Two pieces are already worn on top here: take one off first.";
            WornClothingState prior = WornClothing(target, piece.Slot);
            ClothingPieceDef old = ClothingPiece(prior?.PieceId);
            // Replacing layer 1 sends the old piece back into the bag, which must stay under the
            // 100 cap.
            if (old != null && C.EquipmentCount(party, old.Id) >= 100)
                return "Your bag cannot hold another " + old.Name + ".";
            // Net load change of the bag: old piece in, new piece out. Old weight 3 and new 1
            // gives 2 more to carry, which must fit; a heavier new piece lightens the bag and
            // needs no check.
            double carried = (old?.Weight ?? 0) - piece.Weight;
            // The small tolerance keeps floating-point rounding from refusing a load that exactly
            // fills capacity.
            if (carried > 0 && C.CargoWeight(party) + carried > C.CargoCapacity(party) + 1e-9) return "No room for what you're taking off.";
            return "";
        }

        public CommandResult EquipClothing(string heroId, string pieceId, bool onTop = false)
        {
            string reason = ClothingEquipReason(heroId, pieceId, onTop);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            ClothingPieceDef piece = ClothingPiece(pieceId);
            SortedDictionary<string, int> equipment = State.PlayerParty.Equipment;
            // The reason check guaranteed a free layer, so First always finds one.
            if (onTop)
            {
                int layer = Enumerable.Range(2, 2)
                    .First(l => WornClothing(hero, piece.Slot, l) == null);
                Campaign.SetEquipmentCount(equipment, piece.Id, C.EquipmentCount(State.PlayerParty, piece.Id) - 1);
                Wear(hero)[Wardrobe.LayerKey(piece.Slot, layer)] = new WornClothingState { PieceId = piece.Id };
                string note = hero.Name + " put on " + piece.Name + " as well.";
                State.AddLog(LogCategory.Info, note, new[] { hero.Id });
                State.Touch();
                return CommandResult.Success(note);
            }
            // Over a bare slot or the archetype's own kit there is no catalogue piece, so nothing
            // returns to the bag.
            ClothingPieceDef old = ClothingPiece(WornClothing(hero, piece.Slot)?.PieceId);
            // The bag loses the new piece and gains the old one before layer 1 is overwritten, so
            // no piece is lost.
            Campaign.SetEquipmentCount(equipment, piece.Id, C.EquipmentCount(State.PlayerParty, piece.Id) - 1);
            if (old != null) Campaign.SetEquipmentCount(equipment, old.Id, C.EquipmentCount(State.PlayerParty, old.Id) + 1);
            Wear(hero)[Wardrobe.SlotKey(piece.Slot)] = new WornClothingState { PieceId = piece.Id };
            string text = hero.Name + " put on " + piece.Name + ".";
            State.AddLog(LogCategory.Info, text, new[] { hero.Id });
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>
        /// Returns the hero's live clothing dictionary, creating the loadout and dictionary first
        /// if missing; writes to it change the hero directly.
        /// </summary>
        internal SortedDictionary<string, WornClothingState> Wear(Hero hero)
        {
            if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
            if (hero.Loadout.Clothing == null) hero.Loadout.Clothing = new SortedDictionary<string, WornClothingState>(StringComparer.Ordinal);
            return hero.Loadout.Clothing;
        }

        // Taking a piece off puts it back in the party's Equipment bag, so no piece is ever
        // destroyed; the bag's stock cap and the cargo capacity must allow it.
        internal string ReturnPieceReason(Hero hero, ClothingSlot slot, int layer = 1)
        {
            // An empty slot, a bare slot or an unknown id returns nothing, so the removal is
            // allowed with no bag check.
            ClothingPieceDef worn = ClothingPiece(WornClothing(hero, slot, layer)?.PieceId);
            if (worn == null) return "";
            Party party = State.PlayerParty;
            if (C.EquipmentCount(party, worn.Id) >= 100) return "Your bag cannot hold another " + worn.Name + ".";
            if (C.CargoWeight(party) + worn.Weight > C.CargoCapacity(party) + 1e-9) return "Your party needs room for " + worn.Name + ".";
            return "";
        }
        /// <summary>
        /// Only adds the piece back to the bag; the caller must remove or replace the worn entry
        /// afterwards, or the piece would exist twice.
        /// </summary>
        internal void ReturnPiece(Hero hero, ClothingSlot slot, int layer = 1)
        {
            ClothingPieceDef worn = ClothingPiece(WornClothing(hero, slot, layer)?.PieceId);
            if (worn != null) Campaign.SetEquipmentCount(State.PlayerParty.Equipment, worn.Id, C.EquipmentCount(State.PlayerParty, worn.Id) + 1);
        }

        // Back to the archetype's own kit on the slot: the piece returns to the
        // bag, and the slot reads as never touched.
        public string ClothingResetReason(string heroId, ClothingSlot slot)
        {
            string hero = WardrobeHeroReason(heroId);
            if (hero.Length > 0) return hero;
            if (!Enum.IsDefined(typeof(ClothingSlot), slot)) return "Unknown clothing slot.";
            Hero target = State.Heroes.Require(heroId);
            // A bare marker counts as worn here, so a bare slot can be reset to the kit without
            // returning anything.
            if (WornClothing(target, slot) == null) return "This slot already shows the archetype's own clothes.";
            return ReturnPieceReason(target, slot);
        }

        public CommandResult ResetClothing(string heroId, ClothingSlot slot)
        {
            string reason = ClothingResetReason(heroId, slot);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            // Read before ReturnPiece and the removal so the message can still name the piece.
            ClothingPieceDef old = ClothingPiece(WornClothing(hero, slot).PieceId);
            ReturnPiece(hero, slot);
            // Only layer 1 is cleared; pieces on layers 2 and 3 stay worn.
            hero.Loadout.Clothing.Remove(Wardrobe.SlotKey(slot));
            string text = old != null ? hero.Name + " returned " + old.Name + " to the party's bag." : hero.Name + "'s " + Wardrobe.SlotName(slot).ToLowerInvariant() + " shows the archetype's own clothing again.";
            State.AddLog(LogCategory.Info, text, new[] { hero.Id });
            State.Touch();
            return CommandResult.Success(text);
        }

        // Take one of the layers on top of the kit off: it returns to the bag, and whatever's
        // underneath shows through again.
        public string ClothingLayerRemoveReason(string heroId, ClothingSlot slot, int layer)
        {
            string hero = WardrobeHeroReason(heroId);
            if (hero.Length > 0) return hero;
            // Only layers 2 and 3 can be removed here; layer 1 goes through ResetClothing or
            // SetClothingBare.
            if (!Enum.IsDefined(typeof(ClothingSlot), slot) || layer < 2 || layer > 3)
                return "Unknown clothing layer.";
            Hero target = State.Heroes.Require(heroId);
            if (WornClothing(target, slot, layer) == null) return "Nothing is worn there.";
            return ReturnPieceReason(target, slot, layer);
        }
        public CommandResult RemoveClothingLayer(string heroId, ClothingSlot slot, int layer)
        {
            string reason = ClothingLayerRemoveReason(heroId, slot, layer);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            ClothingPieceDef old = ClothingPiece(WornClothing(hero, slot, layer).PieceId);
            ReturnPiece(hero, slot, layer);
            hero.Loadout.Clothing.Remove(Wardrobe.LayerKey(slot, layer));
            string text = hero.Name + " took off " + (old?.Name ?? "the piece") + ". It's back in the party's bag.";
            State.AddLog(LogCategory.Info, text, new[] { hero.Id });
            State.Touch();
            return CommandResult.Success(text);
        }

        // The slot with nothing on at all: the piece worn over the kit there is returned to
        // the bag and the slot is marked bare.
        public string ClothingBareReason(string heroId, ClothingSlot slot)
        {
            string hero = WardrobeHeroReason(heroId);
            if (hero.Length > 0) return hero;
            if (!Enum.IsDefined(typeof(ClothingSlot), slot)) return "Unknown clothing slot.";
            Hero target = State.Heroes.Require(heroId);
            // Allowed over the kit or a worn piece; the piece on layer 1, if any, must fit back in
            // the bag.
            if (WornClothing(target, slot)?.Bare == true) return "This slot is already bare.";
            return ReturnPieceReason(target, slot);
        }
        public CommandResult SetClothingBare(string heroId, ClothingSlot slot)
        {
            string reason = ClothingBareReason(heroId, slot);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            ReturnPiece(hero, slot);
            // The bare marker replaces the layer-1 entry and carries no piece id; upper layers are
            // left as they are.
            Wear(hero)[Wardrobe.SlotKey(slot)] = new WornClothingState { Bare = true };
            string text = hero.Name + " now wears nothing on the " + Wardrobe.SlotName(slot).ToLowerInvariant() + ".";
            State.AddLog(LogCategory.Info, text, new[] { hero.Id });
            State.Touch();
            return CommandResult.Success(text);
        }

        // Whether heroId may recolour the piece on their slot; empty when they can. Worn
        // catalogue pieces only: a kit piece's colours are the game's own.
        public string ClothingColorReason(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1)
        {
            string hero = WardrobeHeroReason(heroId);
            if (hero.Length > 0) return hero;
            WornClothingState worn = WornClothing(State.Heroes.Require(heroId), slot, layer);
            ClothingPieceDef piece = ClothingPiece(worn?.PieceId);
            // Bare slots and the archetype's kit have no catalogue piece, so they cannot be
            // recoloured.
            if (piece == null) return "You can only recolour your own pieces.";
            if (colors == null) return "Choose the piece's colours.";
            // The list may be shorter than the piece's channels but not longer, nor over 12: a
            // 2-channel piece given 3 colours is refused.
            if (colors.Count > Math.Max(piece.ColorChannels, 0) || colors.Count > 12)
                return piece.Name + " has only " + piece.ColorChannels + " colour" + (piece.ColorChannels == 1 ? "" : "s") + ".";
            // Each entry must lie between -1 and 255.
            if (colors.Any(c => c < -1 || c > 255)) return "Pick a colour.";
            // Compared after normalising, so lists that normalise the same count as no change.
            if (Wardrobe.NormalizeColors(worn.Colors).SequenceEqual(Wardrobe.NormalizeColors(colors))) return "Those colours are already on.";
            return "";
        }
        public CommandResult SetClothingColors(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1)
        {
            string reason = ClothingColorReason(heroId, slot, colors, layer);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            WornClothingState worn = WornClothing(State.Heroes.Require(heroId), slot, layer);
            // Stores the normalised list; an empty result means the piece shows its own colours,
            // which the message reflects.
            worn.Colors = Wardrobe.NormalizeColors(colors);
            State.Touch();
            return CommandResult.Success(ClothingPiece(worn.PieceId).Name + (worn.Colors.Count == 0 ? " has its own colours again." : " recoloured."));
        }

        // How tall they stand, as a fraction of the archetype's own height: the size picked
        // for them, otherwise their natural size.
        public double HeroSize(Hero hero)
        {
            if (hero == null) return 1;
            HeroEquipmentState gear = hero.Loadout;
            // A stored size is used if valid and either picked by the player or different from 1;
            // an unpicked exact 1 falls back to the natural size.
            if (gear != null && Wardrobe.ValidSize(gear.Size) && (gear.SizeChosen || Math.Abs(gear.Size - 1) > 1e-9)) return gear.Size;
            return HeroNaturalSize(hero);
        }

        // A fixed variation in height nobody had to pick, between 94% and 106%, for heroes of a
        // growing archetype other than the player; everyone else stands at 100%.
        public double HeroNaturalSize(Hero hero)
        {
            // The player and non-growing archetypes always stand at 1.
            if (hero == null || hero.IsPlayer || hero.Id == State.PlayerHeroId || C.UnitDef(hero.UnitId ?? "")?.Grows != true) return 1;
            // Hashed from the hero id alone, so a hero keeps the same natural size across loads
            // and sessions.
            ulong h = Common.StableHash.Fnv1a64("natural-size:" + hero.Id);
            // The hash mod 13 gives 0 to 12 steps of 0.01 from 0.94: a remainder of 5 gives 0.99,
            // of 12 gives 1.06.
            return Math.Round(0.94 + (h % 13) * 0.01, 2);
        }

        // The growing on top of it: 100% at the grown age of 18, shrinking with the years down
        // to 55% at age 2. Only for pawns of a growing archetype who are actually children;
        // everyone else stands at 100%.
        public double HeroGrowth(Hero hero)
        {
            // Adults and heroes of non-growing archetypes are never scaled down.
            if (hero == null || C.UnitDef(hero.UnitId ?? "")?.Grows != true || !C.IsChild(hero)) return 1;
            double age = C.HeroAge(hero);
            // Age is clamped into 2 to 18: age 10 gives t = 0.5 and a growth of 0.775; ages under
            // 2 stay at 0.55.
            double t = Math.Max(0, Math.Min(1, (age - 2) / 16));
            return Math.Round(0.55 + (1 - 0.55) * t, 3);
        }

        // What everything downstream reads as the hero's scale: what they pick, times how far
        // along growing they are.
        public double HeroBodySize(Hero hero) => HeroSize(hero) * HeroGrowth(hero);

        // Whether heroId may set their size to size; empty when they can.
        public string HeroSizeReason(string heroId, double size)
        {
            string hero = WardrobeHeroReason(heroId);
            if (hero.Length > 0) return hero;
            if (!Wardrobe.ValidSize(size))
                return "Choose a size between 80% and 125%.";
            // The rounded request is compared with the effective size, natural size included, so
            // asking for what is already shown is refused.
            if (Math.Abs(Wardrobe.RoundSize(size) - HeroSize(State.Heroes.Require(heroId))) < 1e-9) return "Already that size.";
            return "";
        }

        public CommandResult SetHeroSize(string heroId, double size)
        {
            string reason = HeroSizeReason(heroId, size);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
            // SizeChosen marks the pick so even exactly 100% overrides the natural size in
            // HeroSize.
            hero.Loadout.Size = Wardrobe.RoundSize(size);
            hero.Loadout.SizeChosen = true;
            // Shown as a whole percentage, e.g. 1.1 reads as 110%.
            string text = hero.Name + "'s size is now " + Math.Round(hero.Loadout.Size * 100) + "%.";
            State.Touch();
            return CommandResult.Success(text);
        }

        // Clothing comes off defeated foes: a slim chance per foe to drop one of
        // its archetype's pieces into the bag, stock cap and load counted, at most
        // eight pieces per battle.
        internal string LootClothing(Party player, IEnumerable<string> downedUnitIds)
        {
            // Only the player's party loots clothing, and only once some unit has a wear list.
            if (player == null || player.Id != State.PlayerPartyId || State.Wardrobe?.UnitPieces == null || State.Wardrobe.UnitPieces.Count == 0) return "";
            if (player.Equipment == null) player.Equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Uses its own 'loot' stream, separate from shop stocking.
            RandomStream rng = State.Random.Get("loot");
            List<string> names = new List<string>();
            int left = 0;
            foreach (string unitId in downedUnitIds)
            {
                // Looted and left-behind pieces together count towards the limit of eight per
                // battle.
                if (names.Count + left >= 8) break;
                if (!State.Wardrobe.UnitPieces.TryGetValue(unitId ?? "", out List<string> pieceIds) || pieceIds == null || pieceIds.Count == 0) continue;
                // Each eligible foe drops a piece when the roll is under 0.06; foes without a wear
                // list consume no roll.
                if (rng.NextDouble() >= 0.06) continue;
                ClothingPieceDef piece = ClothingPiece(pieceIds[rng.Range(0, pieceIds.Count)]);
                if (piece == null) continue;
                // A drop that would pass the 100 cap or the cargo capacity is counted as left
                // behind instead of added.
                if (C.EquipmentCount(player, piece.Id) >= 100
                    || C.CargoWeight(player) + piece.Weight > C.CargoCapacity(player) + 1e-9) { left++; continue; }
                player.Equipment[piece.Id] = C.EquipmentCount(player, piece.Id) + 1;
                names.Add(piece.Name);
            }
            // When nothing dropped, no log entry is written and an empty string is returned.
            if (names.Count + left == 0) return "";
            string text = names.Count > 0 ? "Clothing looted: " + string.Join(", ", names) + "." : "";
            // The message reports looted names first, then how many pieces were left behind, e.g.
            // "2 more pieces were left behind".
            if (left > 0) text += (text.Length > 0 ? " " : "") + left + " more piece" + (left == 1 ? " was" : "s were") + " left behind: the bag is full.";
            State.AddLog(LogCategory.Economy, text, new[] { player.Id });
            return text;
        }
    }
}
