using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Creates transient native Unit blueprints for equipped Bannerlord heroes.
    /// Native troop archetypes remain immutable.
    /// </summary>
    internal sealed class HeroEquipmentBlueprints : IDisposable
    {
        private static readonly FieldInfo RightWeaponId =
            AccessTools.Field(typeof(UnitBlueprint), "m_rightWeaponDatabaseId");
        private static readonly FieldInfo LeftWeaponId =
            AccessTools.Field(typeof(UnitBlueprint), "m_leftWeaponDatabaseId");

        private readonly Campaign _campaign;
        private readonly Dictionary<int, EquipmentBlueprintLease> _copies =
            new Dictionary<int, EquipmentBlueprintLease>();
        private bool _disposed;

        public HeroEquipmentBlueprints(Campaign campaign)
        {
            _campaign = campaign;
        }

        /// <summary>
        /// A face-only change counts as equipment, so such a combatant gets its own copy even with
        /// no gear.
        /// </summary>
        public static bool HasEquipment(Combatant combatant)
        {
            return HasGear(combatant) || FemaleLooks.Changes(combatant, BannerlordPlugin.Instance?.Campaign);
        }

        private static bool HasGear(Combatant combatant)
        {
            // A mount alone counts as gear only for a hero.
            return combatant?.Loadout?.HasOverrides == true || combatant?.IsHero == true && combatant.Mount != null;
        }

        /// <summary>
        /// An empty result means the item can be equipped. Exceptions become a message, so this
        /// never throws.
        /// </summary>
        public static string AvailabilityReason(Campaign campaign, string itemId)
        {
            try
            {
                // A wardrobe piece is available exactly when it is installed. It needs no donor
                // troop.
                if (Wardrobe.IsPieceId(itemId))
                    return WardrobeCatalogueReader.Item(itemId) != null ? "" : (campaign?.ClothingPiece(itemId)?.Name ?? "This piece") + " is not installed.";
                var crafted = campaign == null ? null :
                    OwnedItems.Resolve(campaign.State, itemId)?.Crafted;
                if (crafted != null) return CraftedWeaponTemplates.AvailabilityReason(campaign, crafted.Class);
                UnitBlueprint donor;
                return DonorReason(campaign, itemId, out donor);
            }
            catch (Exception error)
            {
                return "Equipment is unavailable: " + error.Message;
            }
        }

        /// <summary>
        /// An empty result means the item can be used, and donor is then the installed troop
        /// blueprint it is copied from. Checks run from the catalogue, to the database, to the
        /// source troop, to its body, and then to hand or outfit data.
        /// </summary>
        private static string DonorReason(Campaign campaign, string itemId, out UnitBlueprint donor)
        {
            donor = null;
            var def = EquipmentCatalog.Find(itemId);
            if (def == null) return "Unknown equipment.";
            if (campaign == null || !TabsAdapter.DatabaseReady) return "The unit database is still loading.";
            var source = campaign.UnitDef(def.SourceUnitId);
            if (source == null) return def.Name + " has no registered source unit.";
            donor = TabsAdapter.Blueprint(source.TabsUnitId);
            if (donor == null || donor.UnitBase == null) return def.Name + " is not installed.";
            if (donor.Mount != null || (donor.UnitRiders != null && donor.UnitRiders.Length > 0))
                return def.Name + " cannot be used as humanoid equipment.";
            if (def.Slot == EquipmentSlot.Weapon || def.Slot == EquipmentSlot.Shield)
            {
                if (RightWeaponId == null || LeftWeaponId == null)
                    return "This TABS version does not support equipment hand overrides.";
                if (donor.RightWeapon == null && donor.LeftWeapon == null)
                    return def.Name + " has no installed weapons.";
                if (def.Hand == EquipmentHand.Main && donor.RightWeapon == null)
                    return def.Name + ": its troop has no main-hand weapon.";
                if (def.Hand == EquipmentHand.Off && donor.LeftWeapon == null)
                    return def.Name + ": its troop carries no shield.";
                // A main-hand item checks only the right hand and an off-hand item only the left.
                // Any other hand checks both, right first.
                var reason = def.Hand == EquipmentHand.Off ? "" : PropDataReason(donor.RightWeaponData);
                if (reason.Length == 0 && def.Hand != EquipmentHand.Main)
                    reason = PropDataReason(donor.LeftWeaponData);
                if (reason.Length > 0)
                    return def.Name + ": " + reason;
                if (float.IsNaN(donor.weaponSeparation) || float.IsInfinity(donor.weaponSeparation))
                    return def.Name + " has invalid weapon placement data.";
            }
            else
            {
                // Outfit donors must give every prop a CharacterItem, because Dress reads each
                // prop's gear slot from it.
                var props = donor.m_props;
                if (props == null || props.Length == 0 ||
                    props.Any(p => p == null || p.GetComponent<CharacterItem>() == null))
                    return def.Name + " has missing outfit pieces.";
                foreach (var data in donor.m_propData ?? new PropItemData[0])
                {
                    var reason = PropDataReason(data);
                    if (reason.Length > 0) return def.Name + ": " + reason;
                }
            }
            return "";
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private static string PropDataReason(PropItemData data)
        {
            if (data == null) return "";
            if (!Finite(data.m_positionOffset) || !Finite(data.m_scale))
                return "invalid equipment placement data.";
            var colours = data.m_colors ?? new int[0];
            var teamFlags = data.m_isTeamColor ?? new bool[0];
            // Only pairs present in both arrays are checked. A negative colour index on a
            // team-coloured slot is skipped, and any other index must fall inside the palette's
            // team colours.
            for (int i = 0; i < Math.Min(colours.Length, teamFlags.Length); i++)
            {
                if (!teamFlags[i]) continue;
                if (colours[i] >= 0)
                {
                    var palette = DM.ContentDatabase.Instance().GetUnitEditorColorPalette();
                    if (palette == null || palette.TeamColors == null || colours[i] >= palette.TeamColors.Length)
                        return "invalid equipment team colours.";
                }
            }
            return "";
        }

        private UnitBlueprint Seasoned(Combatant combatant, UnitBlueprint original, float bonus)
        {
            // A per-battle health handicap uses the blueprint health field on
            // demand. The original stays untouched; a blueprint nobody
            // handicaps passes through whole.
            var toughness = (float)_campaign.BattleHealthMultiplier(combatant);
            // Heroes hand their size to TABS through the native size
            // multiplier on their copied blueprint.
            if (!combatant.IsHero)
                return Toughened(original, toughness);
            var scale = BodySize(combatant);
            // The native blueprint is returned whole when nothing would change: no bonus,
            // toughness within 0.0001 of 1 and size within 0.000001 of 1. It is also returned when
            // there is no body to copy or it is mounted or combined, since the size and health
            // edits apply only to a plain humanoid.
            if (bonus <= 0f && Math.Abs(toughness - 1f) < 0.0001f && Math.Abs(scale - 1.0) < 0.000001 ||
                original == null || original.UnitBase == null || original.Mount != null ||
                original.UnitRiders != null && original.UnitRiders.Length > 0)
                return original;
            EquipmentBlueprintLease leased;
            // A hero gets one copy per combatant id, and later calls return it unchanged. Health
            // or size changes made after the first call do not reach this battle's copy.
            if (_copies.TryGetValue(combatant.Id, out leased))
                return leased.Blueprint;
            var copy = TabsAdapter.CloneBlueprint(original);
            copy.name = "Bannerlord seasoned " + combatant.HeroId;
            copy.hideFlags = HideFlags.DontSave;
            ApplySize(copy, original, scale);
            // The seasoned copy keeps native gear and changes only size and health.
            copy.health = original.health * (1f + bonus) * toughness;
            _copies.Add(combatant.Id, new EquipmentBlueprintLease(copy));
            return copy;
        }

        /// <summary>
        /// Copies a blueprint with its starting health scaled, on demand for a
        /// spawn. The original stays untouched.
        /// </summary>
        private static UnitBlueprint Toughened(UnitBlueprint original, float toughness)
        {
            if (Math.Abs(toughness - 1f) < 0.0001f || original == null || original.UnitBase == null ||
                original.Mount != null || original.UnitRiders != null && original.UnitRiders.Length > 0)
                return original;
            // The key joins the original's instance id with the multiplier rounded to three
            // decimals, for example "12345|0.8", so multipliers that round alike share one copy.
            // These copies belong to no lease and are kept in a static cache, so Dispose leaves
            // them and later battles reuse them while they live. A destroyed copy compares equal
            // to null under Unity, which is why the lookup also checks for null.
            var key = original.GetInstanceID() + "|" + toughness.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            UnitBlueprint copy;
            if (ToughenedCopies.TryGetValue(key, out copy) && copy != null)
                return copy;
            copy = TabsAdapter.CloneBlueprint(original);
            copy.name = "Bannerlord toughened " + original.name;
            copy.hideFlags = HideFlags.DontSave;
            copy.health = original.health * toughness;
            ToughenedCopies[key] = copy;
            return copy;
        }

        private static readonly Dictionary<string, UnitBlueprint> ToughenedCopies =
            new Dictionary<string, UnitBlueprint>(StringComparer.Ordinal);

        public void Prepare(BattleManifest manifest)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(HeroEquipmentBlueprints));
            try
            {
                foreach (var combatant in manifest.Combatants.Where(HasEquipment))
                    Get(combatant);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public UnitBlueprint Get(Combatant combatant)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(HeroEquipmentBlueprints));
            var source = _campaign.UnitDef(combatant.UnitId);
            var original = source == null ? null : TabsAdapter.Blueprint(source.TabsUnitId);
            var bonus = combatant.IsHero ? (float)Math.Max(0d, _campaign.HeroBattleHealthBonus(combatant.HeroId)) : 0f;
            if (!HasEquipment(combatant))
                return Seasoned(combatant, original, bonus);
            var face = FemaleLooks.Changes(combatant, _campaign) ? FemaleLooks.HeroOf(combatant, _campaign) : null;
            if (!HasGear(combatant) && (original == null || original.UnitBase == null || original.Mount != null ||
                    (original.UnitRiders != null && original.UnitRiders.Length > 0) || !Campaign.SupportsWardrobe(source)))
                return Seasoned(combatant, original, bonus);
            var loadout = combatant.Loadout ?? new HeroEquipmentState();
            bool hasHands = !string.IsNullOrEmpty(loadout.WeaponId) || !string.IsNullOrEmpty(loadout.OutfitId);
            // A non-hero reaches this point only through a changed face. A face-only change on an
            // unsupported archetype has already fallen back at the check above, so this throws
            // only when gear is involved.
            if ((!combatant.IsHero && face == null) || ((hasHands && !EquipmentCatalog.SupportsArchetype(source)) || !Campaign.SupportsWardrobe(source)))
                throw new InvalidOperationException("This hero's archetype cannot use equipment overrides.");
            if (original == null || original.UnitBase == null || original.Mount != null ||
                original.UnitRiders != null && original.UnitRiders.Length > 0)
                throw new InvalidOperationException("The equipped hero's native archetype is unavailable or incompatible.");
            // The checks above run before this lookup, so a repeated call still throws if the
            // loadout has become invalid since the copy was built.
            EquipmentBlueprintLease leased;
            if (_copies.TryGetValue(combatant.Id, out leased))
                return leased.Blueprint;
            var forgedWeapon = OwnedItems.Resolve(_campaign.State, loadout.WeaponId)?.Crafted;
            var weapon = forgedWeapon == null ? Resolve(loadout.WeaponId, EquipmentSlot.Weapon) : null;
            var shieldInfo = OwnedItems.Resolve(_campaign.State, loadout.ShieldId);
            var shieldCrafted = shieldInfo?.Crafted;
            var offHandCrafted = shieldCrafted != null && Smithing.ClassDef(shieldCrafted.Class).OffHand
                ? shieldCrafted : null;
            var forgedShield = offHandCrafted == null ? shieldCrafted : null;
            var offHandWeapon = shieldInfo != null && shieldInfo.Kind == OwnedItemKind.Kit &&
                EquipmentCatalog.OffHandKit(shieldInfo.Kit)
                ? Resolve(loadout.ShieldId, EquipmentSlot.Weapon) : null;
            var shield = shieldInfo != null && shieldInfo.Kind == OwnedItemKind.Shield
                ? Resolve(loadout.ShieldId, EquipmentSlot.Shield) : null;
            var forgedAmmo = OwnedItems.Resolve(_campaign.State, loadout.AmmoId)?.Crafted;
            // The shield slot may hold one of four things: a catalogue shield, an off-hand weapon
            // kit, a forged off-hand weapon, or a forged item of the shield family. Any other
            // forged item there is rejected.
            if (!string.IsNullOrEmpty(loadout.ShieldId) && shield == null &&
                offHandWeapon == null && offHandCrafted == null &&
                (forgedShield == null || Smithing.ClassDef(forgedShield.Class).Family != WeaponFamily.Shield))
                throw new InvalidOperationException("The hero's off hand holds neither a shield nor a one-handed weapon.");
            // Only a forged main weapon is checked for needing both hands. A kit weapon carries
            // its grip from its donor troop.
            if ((offHandCrafted != null || offHandWeapon != null) && forgedWeapon != null &&
                Smithing.ClassDef(forgedWeapon.Class).BothHands)
                throw new InvalidOperationException("A second weapon cannot be carried with a weapon that needs both hands.");
            if (forgedShield != null && forgedWeapon != null &&
                Smithing.ClassDef(forgedWeapon.Class).BothHands)
                throw new InvalidOperationException("A shield cannot be carried with a weapon that needs both hands.");
            if (forgedAmmo != null && (forgedWeapon == null ||
                !Smithing.ClassDef(forgedWeapon.Class).Launcher))
                throw new InvalidOperationException("Forged ammunition needs a forged bow or crossbow.");
            var outfit = Resolve(loadout.OutfitId, EquipmentSlot.Outfit);
            if (forgedWeapon != null && Smithing.ClassDef(forgedWeapon.Class).Role != source.Role)
                throw new InvalidOperationException("Forged weapons must match the hero's infantry or ranged archetype.");
            var unit = original.UnitBase.GetComponent<Unit>();
            if (unit == null || weapon != null && !SameRig(unit, weapon) ||
                outfit != null && !SameRig(unit, outfit) ||
                shield != null && !SameRig(unit, shield) ||
                offHandWeapon != null && !SameRig(unit, offHandWeapon))
                throw new InvalidOperationException("The selected equipment does not fit this hero's native body rig.");
            if (weapon != null && _campaign.UnitDef(
                    EquipmentCatalog.Find(combatant.Loadout.WeaponId).SourceUnitId).Role != source.Role)
                throw new InvalidOperationException("Weapon kits must match the hero's infantry or ranged archetype.");

            UnitBlueprint copy = null;
            UnitBlueprint mount = null;
            CraftedWeaponTemplates.Template forgedWeaponCopy = null;
            CraftedWeaponTemplates.Template offHandCopy = null;
            CraftedWeaponTemplates.Template offHandWeaponCopy = null;
            try
            {
                copy = TabsAdapter.CloneBlueprint(original);
                copy.name = "Bannerlord equipment " + combatant.HeroId;
                copy.hideFlags = HideFlags.DontSave;
                // The copy gets fresh PropItemData instances, so later placement and dye edits
                // never write into the native blueprint's data.
                copy.RightWeaponData = CopyData(original.RightWeaponData);
                copy.LeftWeaponData = CopyData(original.LeftWeaponData);
                copy.rightProjectile = original.rightProjectile;
                copy.leftProjectile = original.leftProjectile;
                // Order matters here. The outfit replaces every native prop, then clothing
                // replaces single slots on top of it, then the face works on the dressed result.
                // Each step reads the arrays the previous one wrote.
                CopyProps(copy, outfit ?? original);
                ApplyClothing(copy, loadout);
                if (face != null)
                {
                    var generatedProps = copy.m_props;
                    var generatedData = copy.m_propData;
                    FemaleLooks.Apply(face, original, combatant.UnitId, source.TabsUnitId,
                        loadout, ref generatedProps, ref generatedData);
                    copy.m_props = generatedProps;
                    copy.m_propData = generatedData;
                    FemaleLooks.ApplyVoice(copy, face, combatant.UnitId, source.TabsUnitId, loadout);
                }
                // The array is copied so the ability list built later never shares the original's
                // array.
                copy.objectsToSpawnAsChildren = (original.objectsToSpawnAsChildren ?? new GameObject[0]).ToArray();
                AddAbilities(copy, loadout, combatant.HeroId);
                if (weapon != null)
                {
                    if (EquipmentCatalog.Find(loadout.WeaponId).Hand == EquipmentHand.Main)
                        CopyMainHand(copy, weapon);
                    else
                        CopyWeapons(copy, weapon);
                }
                if (forgedWeapon != null)
                {
                    forgedWeaponCopy = CraftedWeaponTemplates.Build(_campaign, forgedWeapon, forgedAmmo);
                    ApplyForged(copy, forgedWeaponCopy, Smithing.ClassDef(forgedWeapon.Class));
                }
                // Only one off-hand item is applied, in this order of precedence. It is applied
                // after the main weapon so the off-hand steps can clear the two-handed grip the
                // main weapon set.
                if (forgedShield != null)
                {
                    offHandCopy = CraftedWeaponTemplates.Build(_campaign, forgedShield, null);
                    ApplyShield(copy, offHandCopy);
                }
                else if (shield != null)
                    CopyOffHand(copy, shield);
                else if (offHandCrafted != null)
                {
                    offHandWeaponCopy = CraftedWeaponTemplates.Build(_campaign, offHandCrafted, null);
                    ApplyOffHandWeapon(copy, offHandWeaponCopy.Weapon, offHandWeaponCopy.Donor.RightWeaponData);
                }
                else if (offHandWeapon != null)
                    ApplyOffHandWeapon(copy, offHandWeapon.RightWeapon, offHandWeapon.RightWeaponData);
                if (outfit != null)
                    CopyBodyVisibility(copy, outfit);
                ApplySize(copy, original, BodySize(combatant));
                // Combat health is the native health field, captured per
                // spawn -- veterancy/training and the toughness multiplier are
                // both applied there.
                copy.health = original.health * (1f + bonus) *
                    (float)_campaign.BattleHealthMultiplier(combatant);
                // The final props and both hands are validated after every edit, so a bad piece of
                // clothing, face or forged data fails the whole copy instead of spawning broken.
                foreach (var data in copy.m_propData.Concat(new[] { copy.RightWeaponData, copy.LeftWeaponData }))
                {
                    var reason = PropDataReason(data);
                    if (reason.Length > 0) throw new InvalidOperationException("The equipped hero has " + reason);
                }
                if (combatant.Mount != null)
                {
                    // A horse that cannot be built does not fail the hero. The hero is logged and
                    // fights on foot, and no rider health bonus is applied.
                    var why = HorseBlueprints.AvailabilityReason();
                    if (why.Length == 0)
                    {
                        mount = HorseBlueprints.Build(combatant.Mount, combatant.HeroId);
                        copy.Mount = mount;
                        // A mount's rider health bonus toughens the rider.
                        if (combatant.Mount.RiderHealthBonus > 0)
                            copy.health *= 1f + (float)combatant.Mount.RiderHealthBonus;
                    }
                    else
                        BannerlordPlugin.Instance?.Log.LogWarning("[horses] " + combatant.HeroId + " fights on foot: " + why);
                }
                var lease = new EquipmentBlueprintLease(copy) { Mount = mount };
                if (mount != null) lease.Owned.Add(mount);
                if (forgedWeaponCopy != null) lease.Owned.AddRange(forgedWeaponCopy.Owned);
                if (offHandCopy != null) lease.Owned.AddRange(offHandCopy.Owned);
                if (offHandWeaponCopy != null) lease.Owned.AddRange(offHandWeaponCopy.Owned);
                // The lease is recorded last, so a throw anywhere above leaves _copies without an
                // entry for this combatant.
                _copies.Add(combatant.Id, lease);
                return copy;
            }
            catch
            {
                if (copy != null) UnityEngine.Object.Destroy(copy);
                if (mount != null) UnityEngine.Object.Destroy(mount);
                if (forgedWeaponCopy != null)
                    foreach (var item in forgedWeaponCopy.Owned)
                        if (item != null) UnityEngine.Object.Destroy(item);
                if (offHandCopy != null)
                    foreach (var item in offHandCopy.Owned)
                        if (item != null) UnityEngine.Object.Destroy(item);
                if (offHandWeaponCopy != null)
                    foreach (var item in offHandWeaponCopy.Owned)
                        if (item != null) UnityEngine.Object.Destroy(item);
                throw;
            }
        }

        private static void AddAbilities(UnitBlueprint copy, HeroEquipmentState loadout, string heroId)
        {
            if (loadout?.Abilities is null || loadout.Abilities.Count == 0)
                return;
            var children = copy.objectsToSpawnAsChildren.ToList();
            // Missing abilities are logged and skipped, and an ability listed twice is added only
            // once.
            foreach (var name in loadout.Abilities)
            {
                var prefab = AbilityCatalogueReader.Prefab(name);
                if (prefab == null)
                    BannerlordPlugin.Instance?.Log.LogWarning("[abilities] " + heroId + " fights without " + name + ": it is not installed.");
                else if (!children.Contains(prefab))
                    children.Add(prefab);
            }
            copy.objectsToSpawnAsChildren = children.ToArray();
        }

        private UnitBlueprint Resolve(string itemId, EquipmentSlot expectedSlot)
        {
            // An empty id means the slot is empty. A wrong slot or an unusable donor throws with
            // the reason from DonorReason.
            if (string.IsNullOrEmpty(itemId)) return null;
            var def = EquipmentCatalog.Find(itemId);
            if (def == null || def.Slot != expectedSlot)
                throw new InvalidOperationException("The hero has an invalid equipment slot.");
            UnitBlueprint blueprint;
            var reason = DonorReason(_campaign, itemId, out blueprint);
            if (reason.Length > 0)
                throw new InvalidOperationException(reason);
            return blueprint;
        }

        private static bool SameRig(Unit original, UnitBlueprint donor)
        {
            // Items from a troop with another rig type are rejected, since its props and hands are
            // placed for a different body.
            var rig = donor.UnitBase.GetComponent<Unit>();
            return rig != null && original.RigType == rig.RigType;
        }

        private static PropItemData CopyData(PropItemData source)
        {
            if (source == null) return new PropItemData();
            return new PropItemData
            {
                m_positionOffset = source.m_positionOffset,
                m_scale = source.m_scale,
                m_equip = source.m_equip,
                m_colors = (source.m_colors ?? new int[0]).ToArray(),
                m_isTeamColor = (source.m_isTeamColor ?? new bool[0]).ToArray()
            };
        }

        private static void CopyWeapons(UnitBlueprint target, UnitBlueprint source)
        {
            RightWeaponId.SetValue(target, DatabaseID.DefaultUnassignedID);
            LeftWeaponId.SetValue(target, DatabaseID.DefaultUnassignedID);
            target.RightWeapon = source.RightWeapon;
            target.LeftWeapon = source.LeftWeapon;
            target.RightWeaponData = CopyData(source.RightWeaponData);
            target.LeftWeaponData = CopyData(source.LeftWeaponData);
            target.rightProjectile = source.rightProjectile;
            target.leftProjectile = source.leftProjectile;
            target.holdinigWithTwoHands = source.holdinigWithTwoHands;
            target.scaleWeapons = source.scaleWeapons;
            target.weaponSeparation = source.weaponSeparation;
        }

        private static void CopyMainHand(UnitBlueprint target, UnitBlueprint source)
        {
            RightWeaponId.SetValue(target, DatabaseID.DefaultUnassignedID);
            target.RightWeapon = source.RightWeapon;
            target.RightWeaponData = CopyData(source.RightWeaponData);
            target.rightProjectile = source.rightProjectile;
            target.holdinigWithTwoHands = source.holdinigWithTwoHands;
        }

        private static void CopyOffHand(UnitBlueprint target, UnitBlueprint source)
        {
            LeftWeaponId.SetValue(target, DatabaseID.DefaultUnassignedID);
            target.LeftWeapon = source.LeftWeapon;
            target.LeftWeaponData = CopyData(source.LeftWeaponData);
            // The left hand here never fires a projectile.
            target.leftProjectile = null;
            // A shield in the left hand means the main weapon is held in one hand.
            target.holdinigWithTwoHands = false;
        }

        private static void CopyProps(UnitBlueprint target, UnitBlueprint source)
        {
            target.m_props = (source.m_props ?? new GameObject[0]).ToArray();
            var raw = source.m_propData ?? new PropItemData[0];
            // Prop data is padded or cut to the prop count so indices stay aligned. For example, 3
            // props with 1 data entry get default data at indices 1 and 2.
            target.m_propData = Enumerable.Range(0, target.m_props.Length)
                .Select(i => CopyData(i < raw.Length ? raw[i] : null)).ToArray();
        }

        private static void ApplyClothing(UnitBlueprint copy, HeroEquipmentState loadout)
        {
            // With no clothing entries, the outfit props stay as copied.
            if (loadout.Clothing == null || loadout.Clothing.Count == 0) return;
            Dress(copy.m_props, copy.m_propData, loadout, out var props, out var data);
            copy.m_props = props;
            copy.m_propData = data;
        }

        /// The serving person of a possibly combined (unit + rider) blueprint.
        internal static UnitBlueprint PersonOf(UnitBlueprint blueprint)
        {
            // This is the first rider with a body, or the blueprint itself when it has no riders
            // or none usable.
            var riders = blueprint?.UnitRiders;
            if (riders == null) return blueprint;
            foreach (var rider in riders)
                if (rider != null && rider.UnitBase != null) return rider;
            return blueprint;
        }

        /// The native archetype's body with a person's current appearance
        /// applied, for a UI preview. Returns the person's own blueprint (for
        /// its rig); the props in the out arguments are transient.
        internal static UnitBlueprint PreviewAppearance(
            Campaign campaign, Hero hero, out GameObject[] props, out PropItemData[] data)
        {
            if (!TabsAdapter.DatabaseReady)
                throw new InvalidOperationException("The unit database is still loading.");
            var def = campaign != null ? campaign.UnitDef(hero.UnitId) :
                BannerlordPlugin.Instance?.Content?.Units.Get(hero.UnitId ?? "");
            var blueprint = PersonOf(def == null ? null : TabsAdapter.Blueprint(def.TabsUnitId));
            if (blueprint == null || blueprint.UnitBase == null)
                throw new InvalidOperationException("This hero's TABS unit is not installed.");
            var loadout = hero.Loadout ?? new HeroEquipmentState();
            var body = blueprint;
            // The outfit is only previewed when a campaign is given; without one the native body
            // shows.
            if (!string.IsNullOrEmpty(loadout.OutfitId) && campaign != null)
            {
                var reason = DonorReason(campaign, loadout.OutfitId, out var outfit);
                if (reason.Length > 0) throw new InvalidOperationException(reason);
                body = outfit;
            }
            var bodyProps = (body.m_props ?? new GameObject[0]).ToArray();
            var sourceData = body.m_propData ?? new PropItemData[0];
            var bodyData = Enumerable.Range(0, bodyProps.Length).Select(
                i => CopyData(i < sourceData.Length ? sourceData[i] : null)).ToArray();
            if (loadout.Clothing == null || loadout.Clothing.Count == 0)
            {
                props = bodyProps;
                data = bodyData;
            }
            else
                Dress(bodyProps, bodyData, loadout, out props, out data);
            // def is not null here, because a null def left blueprint null and threw above.
            FemaleLooks.Apply(hero, blueprint, hero.UnitId, def.TabsUnitId, loadout, ref props, ref data);
            return blueprint;
        }

        // Wardrobe pieces are CharacterItems -- the same rigged prop prefabs a
        // donor body carries. A worn slot replaces the native prop in that
        // slot while every other slot keeps the native outfit.

        /// <summary>Applies a person's clothing: every listed slot drops the
        /// native prop, and each piece that is not bare is added dyed.</summary>
        private static void Dress(GameObject[] sourceProps, PropItemData[] sourceData,
            HeroEquipmentState loadout, out GameObject[] dressedProps, out PropItemData[] dressedData)
        {
            var props = sourceProps ?? new GameObject[0];
            var data = sourceData ?? new PropItemData[0];
            var keptProps = new List<GameObject>();
            var keptData = new List<PropItemData>();
            for (int i = 0; i < props.Length; i++)
            {
                var item = props[i] == null ? null : props[i].GetComponent<CharacterItem>();
                int slot = item == null ? -1 : (int)item.GearT;
                // Only props with a CharacterItem whose gear slot lies in 0..9 can be replaced.
                // Everything else is always kept. A slot listed in the clothing drops its native
                // prop even when its entry is bare, which leaves that slot empty.
                if (slot < 0 || slot > 9 || !loadout.Clothing.ContainsKey(Wardrobe.SlotKey((ClothingSlot)slot)))
                {
                    keptProps.Add(props[i]);
                    keptData.Add(i < data.Length ? data[i] : CopyData(null));
                }
            }
            foreach (var pair in loadout.Clothing)
            {
                var entry = pair.Value;
                if (entry == null || entry.Bare ||
                    string.IsNullOrEmpty(entry.PieceId)) continue;
                var piece = WardrobeCatalogueReader.Item(entry.PieceId);
                if (piece == null)
                {
                    // Each missing piece id is logged once per process, not once per hero or
                    // battle.
                    if (MissingPiecesLogged.Add(entry.PieceId))
                        BannerlordPlugin.Instance?.Log.LogWarning("[wardrobe] " + entry.PieceId + " is not installed; its slot stays bare.");
                    continue;
                }
                var prop = CopyData(piece.PropData);
                // A zero scale in the piece's data is treated as unset; left as zero, the piece
                // would be invisible.
                if (prop.m_scale == Vector3.zero) prop.m_scale = Vector3.one;
                // Dye per colour index. Indices beyond the piece's colour
                // slots are added; -1 keeps the piece's own colour.
                var dye = entry.Colors ?? new List<int>();
                // Example: a piece with 2 colours dyed [-1, 5, 7] grows to 3 colours, with the new
                // index starting at -1. It ends as [own, 5, 7], and indices 1 and 2 lose their
                // team-colour flag, while the flag array is padded with false.
                if (prop.m_colors.Length < dye.Count)
                {
                    int filled = prop.m_colors.Length;
                    Array.Resize(ref prop.m_colors, dye.Count);
                    for (int j = filled; j < prop.m_colors.Length; j++) prop.m_colors[j] = -1;
                }
                if (prop.m_isTeamColor.Length < prop.m_colors.Length)
                    Array.Resize(ref prop.m_isTeamColor, prop.m_colors.Length);
                for (int j = 0; j < dye.Count; j++)
                {
                    if (dye[j] == -1) continue;
                    prop.m_colors[j] = dye[j];
                    // An explicit dye means just that colour, never the faction
                    // team colour the piece's own files default to.
                    prop.m_isTeamColor[j] = false;
                }
                keptProps.Add(piece.gameObject);
                keptData.Add(prop);
            }
            dressedProps = keptProps.ToArray();
            dressedData = keptData.ToArray();
        }

        private double BodySize(Combatant combatant)
        {
            // A campaign hero's size comes from the campaign. Anyone else uses the loadout's size,
            // or 1.0 when it is absent or not valid.
            var hero = combatant != null && combatant.IsHero
                ? _campaign.State.Heroes.Get(combatant.HeroId) : null;
            if (hero != null) return _campaign.HeroBodySize(hero);
            // Otherwise the loadout's chosen height, if valid; 1.0 keeps the
            // native body.
            var size = combatant?.Loadout?.Size ?? 1.0;
            if (!Wardrobe.ValidSize(size)) return 1.0;
            return combatant?.Loadout?.Size ?? 1.0;
        }

        private static void ApplySize(UnitBlueprint copy, UnitBlueprint original, double size)
        {
            // Sizes outside 0.4..1.35, allowing a tiny tolerance, NaN, or sizes within 0.000001 of
            // 1 leave the copy at native size. Example: size 1.2 gives sizeMultiplier * 1.2 and
            // massMultiplier / 1.44.
            if (double.IsNaN(size) || size < 0.4 - 0.000000001 || size > 1.35 + 0.000000001 ||
                Math.Abs(size - 1.0) < 0.000001) return;
            var factor = (float)size;
            // Mass scales inversely with the square of the size.
            copy.sizeMultiplier = original.sizeMultiplier * factor;
            copy.massMultiplier = original.massMultiplier / (factor * factor);
            // The chosen size is forced so the native random size variation does not change it.
            copy.forceNoRandomSize = true;
        }

        private static void ApplyForged(UnitBlueprint copy, CraftedWeaponTemplates.Template forged,
            WeaponClassDef def)
        {
            // The database id is reset with every weapon object set on a copy, so the id and the
            // object never name different weapons.
            RightWeaponId.SetValue(copy, DatabaseID.DefaultUnassignedID);
            copy.RightWeapon = forged.Weapon;
            copy.RightWeaponData = CopyData(forged.Donor.RightWeaponData);
            // A launcher keeps its donor's projectile and grip. Any other forged weapon fires
            // nothing and takes its grip from the class.
            copy.rightProjectile = def.Launcher ? forged.Donor.rightProjectile : null;
            copy.holdinigWithTwoHands = def.Launcher
                ? forged.Donor.holdinigWithTwoHands : def.TwoHanded;
            copy.weaponSeparation = forged.Donor.weaponSeparation;
            // Thrown weapons also empty the off hand, even when they are not two-handed.
            if (def.TwoHanded || def.Thrown)
            {
                // Two-handed and thrown weapons leave the off hand empty.
                LeftWeaponId.SetValue(copy, DatabaseID.DefaultUnassignedID);
                copy.LeftWeapon = null;
                copy.LeftWeaponData = CopyData(null);
                copy.leftProjectile = null;
            }
        }

        private static bool _offHandLogged;

        private static void ApplyOffHandWeapon(UnitBlueprint copy, GameObject weapon, PropItemData placement)
        {
            string Describe(PropItemData d) => d == null ? "none" :
                d.m_positionOffset + " x" + d.m_scale;
            if (weapon == null) throw new InvalidOperationException("The off-hand weapon is not installed.");
            // Take the OTHER hand whatever the slot held: a shield there, or
            // the pair the one-handed-only swap just cleared.
            LeftWeaponId.SetValue(copy, DatabaseID.DefaultUnassignedID);
            copy.LeftWeapon = weapon;
            copy.LeftWeaponData = CopyData(placement);
            copy.leftProjectile = null;
            // The off hand now holds its own item, so the main weapon is no longer held with both
            // hands.
            copy.holdinigWithTwoHands = false;
            // The placement is logged once, beside a native dual-wielder's.
            if (_offHandLogged) return;
            _offHandLogged = true;
            try
            {
                var donor = TabsAdapter.Blueprint(BannerlordPlugin.Instance?.Campaign
                    ?.UnitDef("viking.berserker")?.TabsUnitId ?? "");
                BannerlordPlugin.Instance?.Log.LogInfo("[equipment] off-hand weapon placed with " +
                    Describe(placement) + (donor != null
                        ? "; the berserker holds right " + Describe(donor.RightWeaponData) +
                          ", left " + Describe(donor.LeftWeaponData) + ", separation " +
                          donor.weaponSeparation
                        : ""));
            }
            catch (Exception) { }
        }

        private static void ApplyShield(UnitBlueprint copy, CraftedWeaponTemplates.Template shield)
        {
            LeftWeaponId.SetValue(copy, DatabaseID.DefaultUnassignedID);
            copy.LeftWeapon = shield.Weapon;
            copy.LeftWeaponData = CopyData(shield.Donor.LeftWeaponData);
            copy.leftProjectile = null;
        }

        private static void CopyBodyVisibility(UnitBlueprint target, UnitBlueprint source)
        {
            target.Head = source.Head;
            target.Hip = source.Hip;
            target.Torso = source.Torso;
            target.ArmLeft = source.ArmLeft;
            target.ElbowLeft = source.ElbowLeft;
            target.ArmRight = source.ArmRight;
            target.ElbowRight = source.ElbowRight;
            target.LegLeft = source.LegLeft;
            target.KneeLeft = source.KneeLeft;
            target.LegRight = source.LegRight;
            target.KneeRight = source.KneeRight;
            target.WristLeft = source.WristLeft;
            target.WristRight = source.WristRight;
            target.FootLeft = source.FootLeft;
            target.FootRight = source.FootRight;
        }

        public UnitBlueprint MountOf(int combatantId)
        {
            EquipmentBlueprintLease leased;
            return _copies.TryGetValue(combatantId, out leased) ? leased.Mount : null;
        }

        public void RetainSpawned(Combatant combatant)
        {
            EquipmentBlueprintLease leased;
            if (!_copies.TryGetValue(combatant.Id, out leased)) return;
            // Scene units built from this combatant's copy or its mount are handed to the lease to
            // keep.
            foreach (var unit in SceneUnits())
                if (unit != null && (unit.unitBlueprint == leased.Blueprint ||
                        leased.Mount != null && unit.unitBlueprint == leased.Mount))
                    leased.Retain(unit);
        }

        private static Unit[] SceneUnits()
        {
            // FindObjectsOfTypeAll also returns prefabs and other assets; a valid scene keeps only
            // instances placed in loaded scenes.
            return Resources.FindObjectsOfTypeAll<Unit>().Where(
                unit => unit != null && unit.gameObject.scene.IsValid()).ToArray();
        }

        public void Dispose()
        {
            // Dispose runs only once. Each lease first learns which live units still use its
            // blueprints and then releases its session, so the copies are released once the battle
            // ends.
            if (_disposed) return;
            _disposed = true;
            var units = SceneUnits();
            foreach (var lease in _copies.Values)
            {
                foreach (var unit in units)
                    if (unit != null && (unit.unitBlueprint == lease.Blueprint ||
                            lease.Mount != null && unit.unitBlueprint == lease.Mount))
                        lease.Retain(unit);
                lease.ReleaseSession();
            }
            _copies.Clear();
        }
        private static readonly HashSet<string> MissingPiecesLogged =
            new HashSet<string>(StringComparer.Ordinal);
    }
}
