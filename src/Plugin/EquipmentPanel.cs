using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The equipment pages: character tabs, gear, looks, abilities, roles and
    // equipment swapping.
    internal sealed class EquipmentPanel
    {
        private readonly CampaignUi Ui;

        internal EquipmentPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// These are read-only views of the host's fields. Every write goes through Ui directly.
        /// </summary>
        private Campaign C => Ui.C;
        private bool _characterGear => Ui._characterGear;
        private bool _characterOrigin => Ui._characterOrigin;
        private bool _characterPerks => Ui._characterPerks;
        private string _equipmentPreviewId => Ui._equipmentPreviewId;
        private bool _equipmentShop => Ui._equipmentShop;
        private EquipmentSlot _equipmentSlot => Ui._equipmentSlot;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private bool _gearAbilities => Ui._gearAbilities;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _small => Ui._small;

        /// <summary>
        /// This returns to the Weapon slot on the bag page, with no preview and every list scrolled
        /// to the top.
        /// </summary>
        internal void ResetEquipmentView()
        {
            Ui._equipmentSlot = EquipmentSlot.Weapon;
            Ui._equipmentShop = Ui._gearAbilities = Ui._gearRole = false;
            Ui._equipmentPreviewId = "";
            Ui._equipmentBagScroll = Ui._equipmentShopScroll = Ui._roleScroll = Vector2.zero;
        }

        /// <summary>
        /// This opens your own hero's Gear page with the wardrobe closed and the shop showing.
        /// </summary>
        internal void OpenEquipmentShop()
        {
            Ui.OpenCharacters(false);
            Ui._selectedCharacterId = C.State.PlayerHeroId;
            Ui._characterGear = true;
            Ui._characterPerks = Ui._characterOrigin = false;
            Ui.CloseWardrobe();
            ResetEquipmentView();
            // This must come after ResetEquipmentView, which clears _equipmentShop; set earlier,
            // the panel would open on the bag instead of the shop.
            Ui._equipmentShop = true;
        }

        internal bool DrawCharacterTabs(Rect r, Hero hero)
        {
            // There are four equal tabs with three 8-pixel gaps: a 424-wide strip gives 100 per
            // tab. The Origin slot is kept even when the hero has no creation.
            float width = (r.width - 24f) / 4f;
            bool clicked = false;
            bool skillPage = Ui.IconButton(new Rect(r.x, r.y, width, r.height), UiIcon.Hero, "Skills", "Spend focus so this hero learns faster.",
                true, !_characterPerks && !_characterOrigin && !_characterGear);
            if (skillPage) { Ui._characterPerks = Ui._characterOrigin = Ui._characterGear = false; clicked = true; }
            bool perksPage = Ui.IconButton(new Rect(r.x + width + 8f, r.y, width, r.height), UiIcon.Upgrade, "Perks", "Choose role perks and retrain in a friendly town.",
                true, _characterPerks && !_characterOrigin && !_characterGear);
            if (perksPage) { Ui._characterPerks = true; Ui._characterOrigin = Ui._characterGear = false; clicked = true; }
            // A perk is waiting to be chosen: the tab says so with a lit badge.
            if (C.HasPerkToChoose(hero.Id))
                Ui.PerkWaitingMark(new Rect(r.x + width * 2f + 8f - 24f, r.y + 4f, 20f, 20f), CampaignUi.PerkWaitingTip(hero));
            bool gearPage = Ui.IconButton(new Rect(r.x + (width + 8f) * 2f, r.y, width, r.height), UiIcon.Sword, "Gear", "Weapons and outfits, plus the wardrobe for clothes and size. Buy and sell in friendly towns.",
                true, _characterGear);
            if (gearPage) { Ui._characterGear = true; Ui._characterPerks = Ui._characterOrigin = false; clicked = true; }
            if (hero.Creation != null)
            {
                bool originPage = Ui.IconButton(new Rect(r.x + (width + 8f) * 3f, r.y, width, r.height), UiIcon.Chronicle, "Origin", "Your creation choices and starting bonuses.",
                    true, _characterOrigin && !_characterGear);
                if (originPage) { Ui._characterOrigin = true; Ui._characterPerks = Ui._characterGear = false; clicked = true; }
            }
            // Any tab click, including the page already open, drops the retraining review and
            // scrolls both profiles back to the top.
            if (clicked)
            {
                Ui.ClearHeroRetrainingReview();
                Ui._characterProfileScroll = Ui._companionProfileScroll = Vector2.zero;
            }
            return clicked;
        }

        internal void DrawCharacterGearProfile(Rect r, Hero hero, bool recruitment)
        {
            float x = r.x + 16f, width = r.width - 32f;
            bool your = hero.IsPlayer && !recruitment;
            // Only your own hero, outside recruitment, has a role page; for anyone else the flag
            // is cleared so it can't keep hiding the bag.
            if (!your) Ui._gearRole = false;
            // The title width leaves 356 pixels on the right for the Horse and Wardrobe buttons.
            Ui.Title(new Rect(x, r.y + 10f, width - 356f, 34f), hero.Name);
            string lockReason = recruitment ? "Recruit this companion to change their clothing." : "";
            if (Ui.IconButton(new Rect(x + width - 186f, r.y + 12f, 152f, 32f), UiIcon.Outfit, "Wardrobe",
                lockReason.Length > 0 ? lockReason : Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId))
                    ? "Outfits, clothes piece by piece, colours and size."
                    : "Outfits. This archetype's own pieces and size are fixed.",
                lockReason.Length == 0, false))
                Ui.OpenWardrobe(hero);
            HorseState mount = C.Horse(hero.MountId);
            string horseTip = recruitment
                ? "Recruit this companion to give them a horse."
                : mount == null
                    ? "No horse of their own. Open the stable to give " + hero.Name + " one from your herd."
                    : hero.Name + (hero.Dismounted ? " keeps " + mount.Name + " but goes on foot." : C.HeroRides(hero) ? " rides " + mount.Name + "." : " cannot ride " + mount.Name + " now: " + C.HorseRideReason(mount, hero)) + "\nChange horses, or go on foot, at the stable.";
            if (Ui.IconButton(new Rect(x + width - 346f, r.y + 12f, 152f, 32f), UiIcon.Horse,
                mount == null ? "Horse" : mount.Name, horseTip, !recruitment, C.HeroRides(hero)))
            {
                // The characters panel is closed before the stable opens.
                Ui._charactersOpen = false;
                Ui.OpenStable(hero.Id);
            }
            Ui.Icon(new Rect(x + width - 24f, r.y + 17f, 22f, 22f), UiIcon.Help, Ui.Muted,
                "Pick a slot, then an item to compare. Gear comes from the shared party bag; each town purchase adds one.\n" +
                "An empty slot falls back to the archetype's own gear, which can't be sold.\n" +
                "Forged weapons land in the weapon bag; shields and forged arrows or bolts have their own slots.\n" +
                "Weapon sets fill both hands. A single weapon leaves the hero's own off hand, unless you put a shield or a second one-hander there (select Off hand).\n" +
                "A shield needs a free hand (one-handed or throwing weapons); arrows need a forged bow and bolts a forged crossbow.\n" +
                "Looks are all in the wardrobe: outfits, single clothing pieces, colours and size.\n" +
                "Skills, hiring and companion actions are on the other character tabs.");
            DrawCharacterTabs(new Rect(x, r.y + 52f, width, 28f), hero);
            float gap = 10f, half = (width - gap) / 2f;
            DrawEquippedSlot(new Rect(x, r.y + 92f, half, 54f), hero, EquipmentSlot.Weapon, recruitment);
            DrawEquippedSlot(new Rect(x + half + gap, r.y + 92f, half, 54f), hero, EquipmentSlot.Shield, recruitment);
            DrawEquippedSlot(new Rect(x, r.y + 152f, half, 54f), hero, EquipmentSlot.Ammo, recruitment);
            DrawLooksTile(new Rect(x + half + gap, r.y + 152f, half, 54f), hero, recruitment);
            DrawEquipmentComparison(new Rect(x, r.y + 214f, width, 27f), hero);
            // From here on, y offsets are measured from the top minus 46. So r.y + 207 sits 253
            // below the panel top, just under the comparison strip, which ends at 241.
            r = new Rect(r.x, r.y + 46f, r.width, r.height - 46f);
            bool rolePage = Ui._gearRole;
            // Your own hero has narrower tabs to make room for the Role button, which is 92 wide
            // plus an 8 gap. Your hero: afterTabs = 2*92 + 108 + 12 + 100 = 404. Anyone else:
            // 2*112 + 124 + 12 = 360.
            float equipTab = your ? 84 : 104, equipGap = 8, abilityTab = your ? 108 : 124;
            float bottomGap = equipTab + equipGap;
            if (Ui.IconButton(new Rect(x, r.y + 207f, equipTab, 30f), UiIcon.Quartermaster, "Bag", "Shared equipment carried by your party.",
                true, !_equipmentShop && !_gearAbilities && !rolePage))
            {
                Ui._equipmentShop = Ui._gearAbilities = Ui._gearRole = false;
                Ui._equipmentPreviewId = "";
            }
            if (Ui.IconButton(new Rect(x + bottomGap, r.y + 207f, equipTab, 30f), UiIcon.Town,
                "Shop", "Town equipment stock. Each purchase buys one item.",
                true, _equipmentShop && !_gearAbilities && !rolePage))
            {
                Ui._equipmentShop = true;
                Ui._gearAbilities = Ui._gearRole = false;
                Ui._equipmentPreviewId = "";
            }
            // The 5 here must match the cap shown on the abilities page header.
            if (Ui.IconButton(new Rect(x + bottomGap * 2f, r.y + 207f, abilityTab, 30f), UiIcon.Upgrade, "Abilities",
                "Special abilities this hero has won in tournaments. Up to " + 5 + " can be on at once.",
                true, _gearAbilities && !rolePage))
            {
                Ui._gearAbilities = true;
                Ui._gearRole = false;
                Ui._equipmentPreviewId = "";
            }
            float afterTabs = bottomGap * 2f + abilityTab + 12f;
            if (your)
            {
                UnitDef heroUnit = C.UnitDef(hero.UnitId);
                if (Ui.IconButton(new Rect(x + bottomGap * 2f + abilityTab + 8f, r.y + 207f, 92f, 30f),
                    CampaignUi.CreationUnitIcon(heroUnit), "Role",
                    "You fight as " + (heroUnit?.Name ?? "?") + " (" + EquipmentRole(heroUnit) + "). Choose another of your culture's troops to fight as.",
                    true, rolePage))
                {
                    Ui._gearRole = true;
                    Ui._roleScroll = Vector2.zero;
                    Ui._equipmentPreviewId = "";
                }
                afterTabs += 100f;
            }
            var party = C.State.PlayerParty;
            Ui.IconValue(new Rect(x + afterTabs, r.y + 209f, width - afterTabs, 26f), UiIcon.Quartermaster,
                string.Format("{0:0.#} / {1:0.#}", C.CargoWeight(party), C.CargoCapacity(party)),
                string.Format("Weight carried / capacity. The bag holds {0:0.#} of it; what's worn doesn't count.", C.EquipmentWeight(party)));
            // The role page is checked before abilities because the Role tab sets only _gearRole
            // and leaves _gearAbilities as it was. With both flags true, the role page is the one
            // that shows.
            if (Ui._gearRole)
            {
                DrawHeroRoles(new Rect(x, r.y + 247f, width, r.height - 261f), hero);
                return;
            }
            if (_gearAbilities)
            {
                DrawHeroAbilities(new Rect(x, r.y + 247f, width, r.height - 261f), hero, recruitment);
                return;
            }
            Settlement local = C.State.Settlements.Get(party?.CurrentSettlementId);
            // The shop only counts as local when the party is inside a settlement of type Town; a
            // null party or settlement gives false.
            bool localTown = party?.State == PartyState.InSettlement && local?.Type == SettlementType.Town;
            if (_equipmentShop)
            {
                Ui.IconValue(new Rect(x, r.y + 247f, width - 150f, 24f), UiIcon.Town, localTown ? local.Name : "Visit a town", "Equipment sellers are in friendly towns.", Ui.Muted);
                Ui.IconValue(new Rect(x + width - 142f, r.y + 247f, 142f, 24f), UiIcon.Gold,
                    localTown && local.Market != null ? local.Market.Gold.ToString("N0") : "—", "What the merchant has to buy your gear with.", Ui.Muted);
            }
            else
            {
                lockReason = recruitment ? "Recruit this companion before changing their equipment." : C.EquipmentHeroReason(hero.Id);
                Ui.IconValue(new Rect(x, r.y + 247f, width, 24f), string.IsNullOrEmpty(lockReason) ? UiIcon.Check : UiIcon.Warning,
                    string.IsNullOrEmpty(lockReason) ? "Shared party equipment" : recruitment ? "Recruit to equip" : "Read only",
                    string.IsNullOrEmpty(lockReason) ? "Any hero in your party who can use it can equip it, or sell it in a friendly town." : lockReason,
                    Ui.Muted);
            }
            // The Shield slot doubles as the off-hand list: besides shields it also lists off-hand
            // kits and one-handed forged weapons.
            bool offHandList = _equipmentSlot == EquipmentSlot.Shield;
            // The shop lists every catalog item for the slot; the bag lists only items with a
            // count above zero. Forged weapons are added only in bag mode, after the catalog
            // items, and ItemInfo misses are dropped.
            var items = EquipmentCatalog.All
                .Where(item => (item.Slot == _equipmentSlot || (offHandList && EquipmentCatalog.OffHandKit(item))) &&
                               (_equipmentShop || C.EquipmentCount(party, item.Id) > 0))
                .Select(item => C.ItemInfo(item.Id))
                .Concat(!_equipmentShop ? OwnedForgedWeapons(party).Where(info =>
                    C.EquipmentSlotOf(info.Id) == _equipmentSlot || (offHandList && C.IsOffHandWeapon(info.Id))) : Enumerable.Empty<OwnedItemInfo>())
                .Where(item => item != null)
                .ToList();
            // Clip the scrollable list so a half-drawn row can't poke outside
            // this panel.
            Rect viewport = new Rect(x, r.y + 281f, width, r.height - 295f);
            float innerWidth = width - 24f;
            // The shop and the bag keep separate scroll positions, so checking a
            // local merchant doesn't throw away your place in the bag.
            Vector2 bagScroll = _equipmentShop ? Ui._equipmentShopScroll : Ui._equipmentBagScroll;
            // Rows sit on an 84-pixel stride: 76 tall plus an 8 gap. Five items need 420 pixels;
            // the content is never shorter than the viewport.
            bagScroll = GUI.BeginScrollView(viewport, bagScroll, new Rect(0, 0, innerWidth, Math.Max(viewport.height, items.Count * 84)));
            if (items.Count == 0)
            {
                Ui.Icon(new Rect(innerWidth / 2f - 20f, 26f, 40f, 40f), UiIcon.Quartermaster, Ui.Muted);
                GUI.Label(new Rect(0f, 86f, innerWidth, 24f), _equipmentSlot == EquipmentSlot.Weapon ? "No weapons in the bag" : _equipmentSlot == EquipmentSlot.Shield ? "No shields or one-handed weapons in the bag" : _equipmentSlot == EquipmentSlot.Ammo ? "No forged arrows or bolts in the bag" : "No outfits in the bag", _heading);
                GUI.Label(new Rect(0f, 118f, innerWidth, 24f), _equipmentSlot == EquipmentSlot.Weapon || _equipmentSlot == EquipmentSlot.Shield ? "Visit a town equipment shop or forge one at a smithy." : _equipmentSlot == EquipmentSlot.Outfit ? "Visit a town equipment shop." : "Forge them at a town's smithy.", _small);
            }
            for (int i = 0; i < items.Count; i++)
                DrawEquipmentItem(new Rect(0f, i * 84f, innerWidth, 76f), hero, items[i], local, localTown, recruitment);
            GUI.EndScrollView();
            // The position is written back to the same field it was read from; the Shop and Bag
            // tabs switch earlier in the frame, so both ends agree.
            if (_equipmentShop) Ui._equipmentShopScroll = bagScroll;
            else Ui._equipmentBagScroll = bagScroll;
        }

        internal void DrawHeroAbilities(Rect r, Hero hero, bool recruitment)
        {
            // The loop runs over a separate list, so toggles made while drawing don't change what
            // is being enumerated. Null Abilities count as none.
            List<string> owned = (hero.Abilities ?? new List<string>()).ToList();
            string lockReason = recruitment ? "Recruit this companion to use their abilities." : C.AbilityHeroReason(hero.Id);
            Ui.IconValue(new Rect(r.x, r.y, r.width, 24f), UiIcon.Upgrade,
                C.ActiveAbilityCount(hero) + " / " + 5 + " abilities on" + (lockReason.Length > 0 ? " · " + lockReason : ""),
                "TABS unit-creator abilities, won at tournaments. Active ones go with this hero into every battle. While you control your hero, use TABS's special-ability key.", Ui.Muted);
            Rect viewport = new Rect(r.x, r.y + 34f, r.width, r.height - 34f);
            float innerWidth = r.width - 24f;
            Ui._abilityScroll = GUI.BeginScrollView(viewport, Ui._abilityScroll, new Rect(0, 0, innerWidth, Math.Max(viewport.height, owned.Count * 60)));
            if (owned.Count == 0)
            {
                Ui.Icon(new Rect(innerWidth / 2f - 20f, 26f, 40f, 40f), UiIcon.Upgrade, Ui.Muted);
                GUI.Label(new Rect(0f, 86f, innerWidth, 24f), "No special abilities yet", _heading);
                GUI.Label(new Rect(0f, 118f, innerWidth, 44f), "Win them as tournament prizes. A town's arena shows its tournament's prize.", _small);
            }
            for (int i = 0; i < owned.Count; i++)
            {
                string ability = owned[i];
                bool on = C.AbilityActive(hero, ability);
                Rect row = new Rect(0f, i * 60f, innerWidth, 52f);
                Ui.Surface(row);
                if (on) Ui.Outline(row, Ui.Brass);
                Ui.Icon(new Rect(row.x + 12f, row.y + 13f, 26f, 26f), UiIcon.Upgrade, on ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(row.x + 50f, row.y + 4f, innerWidth - 200f, 26f), C.AbilityName(ability), _heading);
                GUI.Label(new Rect(row.x + 50f, row.y + 28f, innerWidth - 200f, 20f), on ? "On in battle" : "Off", _small);
                // During recruitment every row shows the shared lock reason. Otherwise the reason
                // is asked for the state the button would set, !on.
                string toggleReason = recruitment ? lockReason : C.AbilityToggleReason(hero.Id, ability, !on);
                if (Ui.IconButton(new Rect(row.xMax - 136f, row.y + 10f, 126f, 32f), on ? UiIcon.Close : UiIcon.Check,
                    on ? "Switch off" : "Switch on",
                    toggleReason.Length == 0 ? (on ? "Stop using " : "Use ") + C.AbilityName(ability) + " in battle." : toggleReason,
                    toggleReason.Length == 0, !on))
                    Ui.CommandFeedback(C.SetAbilityActive(hero.Id, ability, !on));
            }
            GUI.EndScrollView();
        }

        private static string EquipmentRole(UnitDef unit)
        {
            // A null unit gives the placeholder "Role".
            return unit != null ? Campaign.RoleName(unit.Role) : "Role";
        }

        private static string Capitalised(string text)
        {
            // An empty string comes back unchanged; otherwise only the first character is
            // upper-cased, culture-invariantly.
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        internal void DrawHeroRoles(Rect r, Hero hero)
        {
            var current = C.UnitDef(hero.UnitId);
            var choices = C.HeroArchetypes(hero.Id);
            Ui.IconValue(new Rect(r.x, r.y, r.width, 24f), CampaignUi.CreationUnitIcon(current),
                "You fight as " + (current?.Name ?? "?") + " · " + EquipmentRole(current),
                "Your TABS unit in battle, and how you fight: melee, ranged or support. Skills, clothes, horse and abilities stay as they are; gear the new troop can't use goes back to the bag. The ratings are for auto-resolved battles.", Ui.Muted);
            Rect viewport = new Rect(r.x, r.y + 34f, r.width, r.height - 34f);
            float innerWidth = r.width - 24f;
            Ui._roleScroll = GUI.BeginScrollView(viewport, Ui._roleScroll,
                new Rect(0, 0, innerWidth, Math.Max(viewport.height, choices.Count * 72)));
            for (int i = 0; i < choices.Count; i++)
            {
                var unit = choices[i];
                bool picked = unit.Id == hero.UnitId;
                Rect row = new Rect(0f, i * 72f, innerWidth, 64f);
                Ui.Surface(row);
                if (picked) Ui.Outline(row, Ui.Brass);
                Ui.Icon(new Rect(row.x + 12f, row.y + 18f, 28f, 28f), CampaignUi.CreationUnitIcon(unit), picked ? Ui.Brass : Ui.Paper);
                GUI.Label(new Rect(row.x + 52f, row.y + 6f, innerWidth - 206f, 28f), unit.Name, _heading);
                GUI.Label(new Rect(row.x + 52f, row.y + 36f, 118f, 22f), Capitalised(EquipmentRole(unit)) + " · Tier " + unit.Tier, _small);
                Ui.IconValue(new Rect(row.x + 172f, row.y + 35f, 56f, 23f), UiIcon.Sword, unit.Attack.ToString("0.#"), "Auto-resolution attack rating");
                Ui.IconValue(new Rect(row.x + 172f + 56f, row.y + 35f, 56f, 23f), UiIcon.Shield, unit.Defense.ToString("0.#"), "Auto-resolution defense rating");
                Ui.IconValue(new Rect(row.x + 172f + 112f, row.y + 35f, 56f, 23f), UiIcon.Health, unit.Health.ToString("0.#"), "Auto-resolution health rating");
                // The current troop gets a "Fighting as" marker instead of a button, and its row
                // ends here.
                if (picked)
                {
                    Ui.IconValue(new Rect(row.xMax - 146f, row.y + 20f, 136f, 24f), UiIcon.Check, "Fighting as", "", Ui.Brass);
                    continue;
                }
                string reason = C.ArchetypeChangeReason(hero.Id, unit.Id);
                // The names are those of the slots the new troop would send back; empty slots and
                // unnamed items are dropped, so the tip lists only real items.
                var losses = C.ArchetypeReturns(hero.Id, unit.Id)
                    .Select(slot => C.ItemInfo(hero.Loadout?.ItemId(slot)))
                    .Select(info => info?.Name)
                    .Where(name => !string.IsNullOrEmpty(name))
                    .ToList();
                // A non-empty reason replaces the whole tip and disables the button.
                string tip = reason.Length > 0 ? reason :
                    "Fight as " + unit.Name + " (" + EquipmentRole(unit) + ")." +
                    (losses.Count > 0 ? "\nGoes back to the bag: " + string.Join(", ", losses.ToArray()) + "." : "") +
                    (string.IsNullOrEmpty(unit.Notes) ? "" : "\n" + unit.Notes);
                if (Ui.IconButton(new Rect(row.xMax - 146f, row.y + 16f, 136f, 32f), CampaignUi.CreationUnitIcon(unit),
                    "Fight as", tip, reason.Length == 0, false))
                    Ui.CommandFeedback(C.ChangeHeroArchetype(hero.Id, unit.Id));
            }
            GUI.EndScrollView();
        }

        private void DrawLooksTile(Rect r, Hero hero, bool recruitment)
        {
            // Looks live in the wardrobe, so the Outfit slot can't stay selected. This runs before
            // the item list is built, so within the same frame a stale Outfit selection becomes
            // Weapon before the list reads _equipmentSlot.
            if (_equipmentSlot == EquipmentSlot.Outfit) Ui._equipmentSlot = EquipmentSlot.Weapon;
            Ui.Surface(r);
            string looks = C.ItemInfo(hero.Loadout?.OutfitId)?.Name ?? "Archetype's own";
            string tip = recruitment ? "Recruit this companion to change their looks." : "Looks: " + looks + ".\nOpen the wardrobe for outfits, clothing pieces, colours and size.";
            // The click is still taken during recruitment, but the wardrobe opens only outside it.
            if (Ui.UiButton(r, new GUIContent("", tip), GUIStyle.none) && !recruitment) Ui.OpenWardrobe(hero);
            Ui.Icon(new Rect(r.x + 9f, r.y + 15f, 24f, 24f), UiIcon.Outfit, Ui.Brass);
            GUI.Label(new Rect(r.x + 43f, r.y + 4f, r.width - 82f, 20f), "Looks", _eyebrow);
            GUI.Label(new Rect(r.x + 43f, r.y + 24f, r.width - 82f, 28f), looks, _label);
            Ui.Hint(r, tip);
        }

        internal void DrawEquippedSlot(Rect r, Hero hero, EquipmentSlot slot, bool recruitment)
        {
            Ui.Surface(r);
            // The select area stops 38 pixels short of the right edge, so the Remove button at
            // xMax - 34 isn't covered by it.
            if (Ui.UiButton(new Rect(r.x, r.y, r.width - 38f, r.height), GUIContent.none, GUIStyle.none))
            {
                Ui._equipmentSlot = slot;
                Ui._equipmentPreviewId = "";
                // A new slot shows a different list, so the preview and both list positions are
                // cleared.
                Ui._equipmentBagScroll = Ui._equipmentShopScroll = Vector2.zero;
            }
            if (_equipmentSlot == slot) Ui.Outline(r, Ui.Brass);
            var item = C.ItemInfo(hero.Loadout?.ItemId(slot));
            Ui.Icon(new Rect(r.x + 9f, r.y + 15f, 24f, 24f), slot == EquipmentSlot.Ammo ? UiIcon.Arrow : slot == EquipmentSlot.Shield ? UiIcon.Shield : slot == EquipmentSlot.Weapon ? UiIcon.Sword : UiIcon.Outfit, Ui.Brass);
            GUI.Label(new Rect(r.x + 43f, r.y + 4f, r.width - 82f, 20f),
                slot == EquipmentSlot.Weapon ? (item != null && item.Kind == OwnedItemKind.CraftedWeapon ? "Forged weapon" : item != null && item.Kit?.Hand == EquipmentHand.Main ? "Weapon" : "Weapon set") : slot == EquipmentSlot.Ammo ? "Arrows or bolts" : slot == EquipmentSlot.Shield ? (C.DualWields(hero) ? "Off hand · second weapon" : "Off hand") : "Outfit", _eyebrow);
            bool sheetFor = item != null && (item.IsWeapon || item.Kind == OwnedItemKind.Shield);
            // The name is narrowed by 116 instead of 82 when the (i) button takes space beside it.
            GUI.Label(new Rect(r.x + 43f, r.y + 24f, r.width - (sheetFor ? 116 : 82), 28f), item?.Name ?? (slot == EquipmentSlot.Shield || slot == EquipmentSlot.Ammo ? "Archetype's own" : "Archetype default"), _label);
            // A dedicated (i) beside Remove, matching the bag rows.
            if (sheetFor) Ui.WeaponSheetButton(new Rect(r.xMax - 66f, r.y + 13f, 28f, 28f), item.Id, hero.Id);
            string swapReason = recruitment ? "Recruit this companion to change equipment." : C.EquipmentUnequipReason(hero.Id, slot);
            // Remove appears only for an owned item; archetype gear (a null item) has nothing to
            // give back.
            if (item != null && Ui.IconButton(new Rect(r.xMax - 34f, r.y + 13f, 26f, 28f), UiIcon.Close, "",
                string.IsNullOrEmpty(swapReason)
                    ? "Return " + item.Name + " to the party bag and restore the original archetype slot."
                    : swapReason,
                string.IsNullOrEmpty(swapReason), false))
                Ui.CommandFeedback(C.UnequipHeroItem(hero.Id, slot));
            Ui.Hint(new Rect(r.x, r.y, r.width - 38f, r.height), (item?.Name ?? "Original " + (C.UnitDef(hero.UnitId)?.Name ?? "archetype") + " equipment") +
                (slot == EquipmentSlot.Ammo ? "\nSelect to browse forged arrows (for a forged bow) and bolts (for a forged crossbow)." :
                 slot == EquipmentSlot.Shield ? "\nThe off hand holds a shield or a second one-handed weapon. A shield raises defence (forged shields break after enough blows); a second weapon adds " + 0.3.ToString("P0") + " of the weaker weapon's attack. Foot soldiers only, beside a one-handed weapon." :
                 slot == EquipmentSlot.Outfit ? "\nLooks only. No change to health, attack or defence." :
                 "\nSelect to browse compatible weapons.") +
                (item == null ? "\nThis intrinsic equipment cannot be removed or sold." : "\nRemove to return this owned item to the party bag."));
        }

        internal void DrawEquipmentComparison(Rect r, Hero hero)
        {
            var current = C.HeroEquipmentStats(hero);
            var selected = C.ItemInfo(_equipmentPreviewId);
            // Only weapons and shields are previewed; any other selection leaves the strip showing
            // what is equipped.
            bool weapon = selected != null && (selected.IsWeapon || selected.Kind == OwnedItemKind.Shield);
            var target = selected != null ? C.EquipmentSlotOf(selected.Id) : null;
            if (weapon && target == EquipmentSlot.Weapon)
            {
                // A hero only fights with their own kind: never preview a melee
                // swap onto a ranged hero.
                var itemRole = C.WeaponRole(selected.Id);
                var heroRole = C.UnitDef(hero.UnitId)?.Role;
                // An unknown troop has a null role, so it matches no weapon role and always shows
                // this warning for weapon-slot items.
                if (itemRole != heroRole)
                {
                    Ui.IconValue(r, UiIcon.Warning, "Different combat role", selected.Name + " won't suit this hero: melee heroes take melee weapons, ranged heroes ranged kits. Keep it for someone else.", Ui.Muted);
                    return;
                }
            }
            // SetItem below goes onto the result of Copy(), or onto a fresh state when the hero
            // has no loadout, never onto hero.Loadout itself.
            var preview = hero.Loadout?.Copy() ?? new HeroEquipmentState();
            // A one-handed weapon picked from the off-hand list lands in the
            // off-hand slot for the preview.
            if (weapon && target == EquipmentSlot.Weapon && _equipmentSlot == EquipmentSlot.Shield && C.IsOffHandWeapon(selected.Id))
                target = EquipmentSlot.Shield;
            // Show the selected item where Equip would place it.
            if (weapon && target != null) preview.SetItem(target.Value, selected.Id);
            var candidate = C.HeroEquipmentStats(hero, preview);
            bool previewing = weapon;
            GUI.Label(new Rect(r.x, r.y + 3f, 74f, 22f), previewing ? "Preview" : "Equipped", _small);
            float statWidth = (r.width - 82f) / 3f;
            var values = new[] { candidate.Attack, candidate.Defense, candidate.Ranged };
            var currentValues = new[] { current.Attack, current.Defense, current.Ranged };
            var names = new[] { "Attack", "Defence", "Ranged strength" };
            var icons = new[] { UiIcon.Sword, UiIcon.Shield, UiIcon.Bow };
            for (int i = 0; i < values.Length; i++)
            {
                double delta = values[i] - currentValues[i];
                // The bracketed change is shown only above 0.001, so float noise doesn't print a
                // delta. For example, 12.34 against 10 reads "12.3 (+2.3)".
                string value = values[i].ToString("0.#") + (previewing && Math.Abs(delta) > .001 ? " (" + delta.ToString("+0.#;-0.#") + ")" : "");
                Ui.IconValue(new Rect(r.x + 82f + i * statWidth, r.y, statWidth - 4f, r.height), icons[i],
                    value,
                    names[i] + ": " + values[i].ToString("0.##") + (previewing ? "\n" + selected.Name + " compared with equipped kit: " + delta.ToString("+0.##;-0.##;0") : "\nCurrent hero equipment.") + "\nCampaign combat rating. Health stays as it was.", previewing && delta != 0 ? Ui.Brass : Ui.Paper);
            }
        }

        // A forged item's one-line summary for shields, bows, crossbows and
        // ammo; other kinds get none.
        internal static string ForgedSummary(CraftedWeaponState w)
        {
            var stats = w?.Stats;
            if (stats == null) return "";
            switch (Smithing.ClassDef(w.Class).Family)
            {
                case WeaponFamily.Shield:
                    return " · " + stats.HitPoints.ToString("0") + " hit points · speed " + stats.Handling.ToString("0") + " · " + stats.Breadth.ToString("0") + " cm wide";
                case WeaponFamily.Bow:
                case WeaponFamily.Crossbow:
                    // Bows and crossbows share DrawSpeed; only the label changes, "reload" for the
                    // Crossbow class and "draw" for everything else.
                    return " · " + stats.MissileDamage.ToString("0.#") + " damage · speed " + stats.MissileSpeed.ToString("0") + " · accuracy " + stats.Accuracy.ToString("0") + (w.Class == WeaponClass.Crossbow ? " · reload " : " · draw ") + stats.DrawSpeed.ToString("0") + " · range " + stats.Range.ToString("0") + " m";
                case WeaponFamily.Ammo:
                    return " · +" + stats.MissileDamage.ToString("0.#") + " " + stats.MissileKind.ToString().ToLowerInvariant() + " damage · +" + stats.Accuracy.ToString("0") + " accuracy";
                default:
                    return "";
            }
        }

        internal IEnumerable<OwnedItemInfo> OwnedForgedWeapons(Party party)
        {
            // A missing party yields an empty ledger. Only entries with a positive count and a
            // crafted id become items.
            var ledger = party?.Equipment ?? new SortedDictionary<string, int>(StringComparer.Ordinal);
            // The order is by name, then id, both ordinal, so two forged items with the same name
            // keep a fixed order from frame to frame.
            return ledger.Where(entry => entry.Value > 0 && TabsBannerlord.Core.Content.Smithing.IsCraftedId(entry.Key)).Select(entry => C.ItemInfo(entry.Key)).Where(info => info != null)
                .OrderBy(info => info.Name, StringComparer.Ordinal).ThenBy(info => info.Id, StringComparer.Ordinal);
        }

        internal void DrawEquipmentItem(Rect r, Hero hero, OwnedItemInfo item, Settlement settlement, bool local, bool recruitment)
        {
            Ui.Surface(r);
            // The preview area leaves the right 118 pixels to the buttons, which start at xMax -
            // 110 and are 102 wide.
            Rect preview = new Rect(r.x, r.y, r.width - 118f, r.height);
            if (Ui.UiButton(preview, GUIContent.none, GUIStyle.none)) Ui._equipmentPreviewId = item.Id;
            if (_equipmentPreviewId == item.Id) Ui.Outline(r, Ui.Brass);
            bool forged = item.Kind == OwnedItemKind.CraftedWeapon;
            var forgedSlot = forged ? C.EquipmentSlotOf(item.Id) : null;
            Ui.Icon(new Rect(r.x + 10f, r.y + 13f, 24f, 24f),
                item.Kind == OwnedItemKind.Outfit ? UiIcon.Outfit : item.Kind == OwnedItemKind.Shield || forgedSlot == EquipmentSlot.Shield ? UiIcon.Shield : !forged ? (C.WeaponRole(item.Id) == TroopRole.Ranged ? UiIcon.Bow : UiIcon.Sword) : UiIcon.Smithing);
            bool sheetFor = item.IsWeapon || item.Kind == OwnedItemKind.Shield;
            GUI.Label(new Rect(r.x + 44f, r.y + 8f, r.width - (sheetFor ? 212 : 174), 36f), item.Name, _label);
            // A dedicated (i) opens the weapon's full stat sheet.
            if (sheetFor) Ui.WeaponSheetButton(new Rect(r.xMax - 150f, r.y + 22f, 32f, 32f), item.Id, hero.Id);
            Ui.IconValue(new Rect(r.x + 44f, r.y + 45f, 90f, 23f), _equipmentShop ? UiIcon.Town : UiIcon.Quartermaster,
                (_equipmentShop ? local ? C.EquipmentStock(settlement, item.Id) : 0 : C.EquipmentCount(C.State.PlayerParty, item.Id)).ToString(), _equipmentShop ? "Items in local merchant stock." : "Unequipped items in the shared party bag.", Ui.Muted);
            Ui.IconValue(new Rect(r.x + 140f, r.y + 45f, 94f, 23f), UiIcon.Quartermaster, item.Weight.ToString("0.#"), "Weight of one item while in the bag.", Ui.Muted);
            string availability = HeroEquipmentBlueprints.AvailabilityReason(C, item.Id);
            Ui.Hint(new Rect(r.x, r.y, r.width - 118f, r.height), item.Name +
                (item.Kind == OwnedItemKind.Outfit ? "\nCosmetic. No stat changes." :
                 forged ? "\nForged · tier " + item.Crafted.Tier + " · " + Smithing.ClassDef(item.Crafted.Class).Name + ForgedSummary(item.Crafted) + ". Select to compare with what is equipped." :
                 item.Kind == OwnedItemKind.Shield ? "\nShield on its own: +" + item.Kit.ShieldDefense.ToString("P0") + " defence. Needs a free hand. Select to compare." :
                 item.Kit?.Hand == EquipmentHand.Main ? "\nSingle weapon: goes with the hero's own off hand or a shield, or in the off hand as a second weapon. Select to compare." :
                 item.Kit != null && item.Kit.Slot == EquipmentSlot.Weapon ? "\nWeapon set: fills both hands as the " + (C.UnitDef(item.Kit.SourceUnitId)?.Name ?? "troop") + " carries it. Select to compare." :
                 "\nSelect to compare with the current kit.") +
                "\nWeight: " + item.Weight.ToString("0.#") + (string.IsNullOrEmpty(availability) ? "" : "\n" + availability) + (sheetFor && C.WeaponSheet(item.Id)?.Class != null ? "\n" + C.WeaponSheet(item.Id).Summary + "\nThe (i) button shows all its stats." : ""));
            float buttonX = r.xMax - 110f;
            if (_equipmentShop)
            {
                var quote = C.QuoteEquipmentTrade(item.Id, true);
                // Reasons are checked in this order: recruitment, then availability, then the
                // merchant quote. Any of them disables Buy.
                string reason = recruitment ? "Shop from Your heroes to manage your party's equipment." : !string.IsNullOrEmpty(availability) ? availability : quote.Reason;
                if (Ui.IconButton(new Rect(buttonX, r.y + 19f, 102f, 36f), UiIcon.Plus, quote.Total > 0 ? quote.Total.ToString("N0") : "—", string.IsNullOrEmpty(reason) ? "Buy one " + item.Name + " for " + quote.Total.ToString("N0") + " denars. Adds to the party bag." : reason, string.IsNullOrEmpty(reason)))
                {
                    Ui.CommandFeedback(C.TradeEquipment(item.Id, true));
                    return;
                }
            }
            else
            {
                // True only in the off-hand list for an item whose own slot is Weapon; the button
                // label and the Equip command then switch to off-hand mode.
                bool swapIntoOffHand = _equipmentSlot == EquipmentSlot.Shield && item.IsWeapon && C.EquipmentSlotOf(item.Id) == EquipmentSlot.Weapon;
                string reason = recruitment ? "Recruit this companion to equip items." : !string.IsNullOrEmpty(availability) ? availability : C.EquipmentEquipReason(hero.Id, item.Id, swapIntoOffHand);
                if (Ui.IconButton(new Rect(buttonX, r.y + 6f, 102f, 29f), UiIcon.Check, swapIntoOffHand ? "Off hand" : "Equip",
                    string.IsNullOrEmpty(reason) ? (swapIntoOffHand ? "Carry " + item.Name + " in the off hand as a second weapon. Any shield or weapon there returns to the party bag." : "Equip " + item.Name + ". Whatever's in this slot goes back to the bag.") : reason,
                    string.IsNullOrEmpty(reason)))
                    Ui.CommandFeedback(C.EquipHeroItem(hero.Id, item.Id, swapIntoOffHand));
                var quote = C.QuoteEquipmentTrade(item.Id, false);
                // Selling depends only on recruitment and the quote; availability doesn't block
                // it.
                string sellReason = recruitment ? "Shop from Your heroes to manage your party's equipment." : quote.Reason;
                if (Ui.IconButton(new Rect(buttonX, r.y + 41f, 102f, 29f), UiIcon.Gold, quote.Total > 0 ? quote.Total.ToString("N0") : "Sell", string.IsNullOrEmpty(sellReason) ? "Sell one " + item.Name + " from the bag for " + quote.Total.ToString("N0") + " denars." : sellReason, string.IsNullOrEmpty(sellReason)))
                    Ui.CommandFeedback(C.TradeEquipment(item.Id, false));
            }
        }
    }
}
