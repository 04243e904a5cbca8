using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Battle templates of forged weapons. Each is a clone of an installed TABS
    /// donor item whose geometry is replaced by the forged shape and whose
    /// damage, speed, reach and weight follow the forged stats.
    /// </summary>
    internal static class CraftedWeaponTemplates
    {
        private static readonly Dictionary<WeaponClass, string[]> DonorUnits = new Dictionary<WeaponClass, string[]>
        {
            [WeaponClass.OneHandedSword] = new[] { "medieval.squire", "medieval.knight" },
            [WeaponClass.TwoHandedSword] = new[] { "dynasty.samurai", "medieval.king" },
            [WeaponClass.Dagger] = new[] { "renaissance.fencer" },
            [WeaponClass.OneHandedAxe] = new[] { "viking.brawler", "viking.berserker" },
            [WeaponClass.TwoHandedAxe] = new[] { "viking.jarl", "viking.berserker", "viking.brawler" },
            [WeaponClass.Mace] = new[] { "tribal.clubber" },
            [WeaponClass.TwoHandedMace] = new[] { "tribal.chieftain", "tribal.clubber" },
            [WeaponClass.Pike] = new[] { "ancient.sarissa", "renaissance.halberd" },
            [WeaponClass.TwoHandedPolearm] = new[] { "renaissance.halberd", "ancient.sarissa" },
            [WeaponClass.Javelin] = new[] { "tribal.spearthrower" },
            [WeaponClass.ThrowingKnife] = new[] { "tribal.spearthrower" },
            [WeaponClass.ThrowingAxe] = new[] { "tribal.spearthrower" },
        };

        /// <summary>
        /// These private fields are reached through Harmony's AccessTools and are null if the field
        /// is absent. Projectile returns null in that case, so ObjectToSpawn is only written after
        /// Projectile has returned non-null.
        /// </summary>
        private static readonly FieldInfo ObjectToSpawn = AccessTools.Field(typeof(RangeWeapon), "objectToSpawn");
        private static readonly FieldInfo ForcePoint = AccessTools.Field(typeof(MeleeWeapon), "forcePoint");
        private static readonly FieldInfo MultiplierPoint = AccessTools.Field(typeof(CollisionWeapon), "multiplierPoint");

        internal sealed class Template
        {
            public GameObject Weapon;
            public UnitBlueprint Donor;
            public WeaponClass DonorClass;
            /// <summary>
            /// This holds every object created for the template, the clone first; destroying all of
            /// them releases the template.
            /// </summary>
            public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        }

        private static GameObject _root;
        private static GameObject Projectile(RangeWeapon range) =>
            range == null || ObjectToSpawn == null ? null : ObjectToSpawn.GetValue(range) as GameObject;

        private static Transform Root
        {
            get
            {
                // Unity's null check also recreates the root if it has been destroyed.
                if (_root == null)
                {
                    _root = new GameObject("Bannerlord forged weapon templates")
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    // The template root stays inactive so the cloned weapons' components never run
                    // in the scene; DontDestroyOnLoad keeps them across scene loads.
                    _root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                return _root.transform;
            }
        }

        /// <summary>The random part ids of a weapon's canonical design, in slot order.</summary>
        public static IList<string> ReferenceDesign(WeaponClass c) =>
            Enumerable.Range(0, 4).Select(i => !Smithing.ClassDef(c).Uses((PartSlot)i)
                ? ""
                : Smithing.PartsFor(c, (PartSlot)i).First(p => p.Tier == 2 && p.ShapeIndex == 0).Id).ToList();

        public const float ShieldHitPointScale = 10f;

        /// <summary>Why an item cannot be forged yet, or "" when it can.</summary>
        public static string AvailabilityReason(Campaign campaign, WeaponClass c)
        {
            if (campaign == null || !TabsAdapter.DatabaseReady)
            {
                return "The unit database is still loading.";
            }
            if (Smithing.IsArms(c))
            {
                return ArmsAvailabilityReason(campaign, c);
            }
            return FindDonor(campaign, c, out _, out _, out _)
                ? ""
                : $"No installed TABS weapon can carry a forged {Smithing.ClassDef(c).Name.ToLowerInvariant()}.";
        }

        /// <summary>
        /// The materials of the donor weapon's largest renderer for a class,
        /// for the forge's preview.
        /// </summary>
        public static Material[] PreviewMaterials(Campaign campaign, WeaponClass c)
        {
            if (campaign == null || !TabsAdapter.DatabaseReady)
            {
                return null;
            }
            if (Smithing.IsArms(c))
            {
                return ArmsPreviewMaterials(campaign, c);
            }
            if (!FindDonor(campaign, c, out _, out GameObject w, out _))
            {
                return null;
            }
            Renderer best = null;
            var bestSize = -1f;
            foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
            {
                MeshFilter f = r as MeshRenderer != null ? r.GetComponent<MeshFilter>() : null;
                Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : f != null ? f.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }
                Matrix4x4 toRoot = r.transform.localToWorldMatrix;
                // Size is compared by the world-space length of each mesh's bounds diagonal, so
                // scaled children count at their drawn size.
                float reach = toRoot.MultiplyVector(mesh.bounds.size).magnitude;
                if (reach > bestSize)
                {
                    best = r;
                    bestSize = reach;
                }
            }
            return best?.sharedMaterials;
        }

        /// <summary>
        /// The donor class is reported back so reference stats and geometry come from the class
        /// actually cloned, which may be the fallback.
        /// </summary>
        private static bool FindDonor(Campaign campaign, WeaponClass c, out UnitBlueprint unit, out GameObject weapon, out WeaponClass donorClass)
        {
            WeaponClassDef def = Smithing.ClassDef(c);
            var alternatives = new List<WeaponClass> { c };
            // The fallback is tried after the class itself; when the class is already the
            // fallback, its donors are simply tried twice.
            alternatives.Add(def.Thrown ? WeaponClass.Javelin : WeaponClass.OneHandedSword);
            foreach (WeaponClass wanted in alternatives)
            {
                // Every non-arms class and both fallbacks need an entry in DonorUnits; the indexer
                // throws for a missing class.
                foreach (string donor in DonorUnits[wanted])
                {
                    UnitBlueprint u = TabsAdapter.Blueprint(campaign.UnitDef(donor)?.TabsUnitId);
                    GameObject w = u?.RightWeapon;
                    if (w == null || w.GetComponent<Holdable>() == null)
                    {
                        continue;
                    }
                    GameObject fired = Projectile(w.GetComponent<RangeWeapon>());
                    bool thrown = fired != null && fired.GetComponent<ProjectileHit>() != null;
                    bool struck = w.GetComponent<MeleeWeapon>() != null && w.GetComponentInChildren<CollisionWeapon>(true) != null;
                    // Thrown classes need a range weapon whose spawned object carries
                    // ProjectileHit. Melee classes need a MeleeWeapon with a CollisionWeapon
                    // beneath it.
                    if (def.Thrown ? !thrown : !struck)
                    {
                        continue;
                    }
                    // LocalBounds needs at least one mesh filter to fit the forged shape.
                    if (w.GetComponentsInChildren<MeshFilter>(true).Length == 0)
                    {
                        continue;
                    }
                    unit = u;
                    weapon = w;
                    donorClass = wanted;
                    return true;
                }
            }
            unit = null;
            weapon = null;
            donorClass = c;
            return false;
        }

        public static Template Build(Campaign campaign, CraftedWeaponState crafted, CraftedWeaponState ammo = null)
        {
            if (crafted == null)
            {
                throw new ArgumentNullException(nameof(crafted));
            }
            if (Smithing.IsArms(crafted.Class))
            {
                return BuildArms(campaign, crafted, ammo);
            }
            // The design is checked before anything is cloned, so an invalid design creates no
            // objects.
            if (Smithing.DesignReason(crafted.Class, crafted.Parts).Length > 0)
            {
                throw new InvalidOperationException(crafted.Name + " has an invalid design.");
            }

            if (!FindDonor(campaign, crafted.Class, out UnitBlueprint unit, out GameObject donor, out WeaponClass donorClass))
            {
                throw new InvalidOperationException(AvailabilityReason(campaign, crafted.Class));
            }

            var template = new Template { Donor = unit, DonorClass = donorClass };
            WeaponStats reference = Smithing.Stats(donorClass, ReferenceDesign(donorClass));
            CraftedWeaponMesh.Geometry geometry = CraftedWeaponMesh.Build(crafted.Class, crafted.Parts);
            CraftedWeaponMesh.Geometry referenceGeometry = CraftedWeaponMesh.Build(donorClass, ReferenceDesign(donorClass));
            GameObject weapon = null;
            try
            {
                weapon = UnityEngine.Object.Instantiate(donor, Root);
                weapon.name = "Bannerlord forged " + crafted.Id;
                weapon.hideFlags = HideFlags.DontSave;
                template.Weapon = weapon;
                template.Owned.Add(weapon);

                Matrix4x4 placement = Fit(weapon, geometry, referenceGeometry);
                ReplaceGeometry(weapon, geometry, placement, template.Owned, crafted.Id);
                Scale(weapon, crafted.Stats, reference);
                if (Smithing.ClassDef(crafted.Class).Thrown)
                {
                    BuildProjectile(weapon, crafted, reference, geometry, template.Owned);
                }
                return template;
            }
            catch
            {
                // Everything created so far, including the clone, is destroyed before the
                // exception is passed on.
                foreach (UnityEngine.Object o in template.Owned)
                {
                    if (o != null)
                    {
                        UnityEngine.Object.Destroy(o);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Places the geometry along the donor's longest axis, pointing toward
        /// its farther end, with the next-longest axis as its width and scaled
        /// so the reference design spans the donor.
        /// </summary>
        private static Matrix4x4 Fit(GameObject donor, CraftedWeaponMesh.Geometry geometry, CraftedWeaponMesh.Geometry reference)
        {
            Bounds local = LocalBounds(donor);
            Vector3 size = local.size;
            // The longest side of the donor is taken as the blade axis; ties favour x, then y.
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            int lateral = Enumerable.Range(0, 3)
                .Where(i => i != axis)
                .OrderByDescending(i => size[i])
                .First();
            var unit = Vector3.zero;
            // The direction points toward whichever end lies farther from the root's origin, so
            // the geometry grows away from the grip. Ties point positive.
            unit[axis] = Mathf.Abs(local.max[axis]) >= Mathf.Abs(local.min[axis]) ? 1f : -1f;
            var lateralUnit = Vector3.zero;
            lateralUnit[lateral] = 1f;
            // The cross product of lateral and length gives a right-handed frame: with lateral x
            // and length y, the face is z.
            var faceUnit = Vector3.Cross(lateralUnit, unit);
            // Scale makes the reference design's length span the donor, so a longer forged design
            // overhangs. For example, with a donor of 1.2 and a reference of 0.8 the scale is 1.5,
            // and a forged length of 1.0 is drawn 1.5 long. The 0.05 floor keeps a near-zero
            // reference from blowing the scale up.
            float scale = size[axis] / Mathf.Max(0.05f, reference.Length);
            // The geometry's origin sits at the near end of the donor's bounds along the chosen
            // direction.
            Vector3 origin = local.center - unit * size[axis] / 2f;
            var placement = new Matrix4x4();
            // Columns map geometry x to the lateral axis, y to the length axis and z to the face
            // axis.
            placement.SetColumn(0, lateralUnit * scale);
            placement.SetColumn(1, unit * scale);
            placement.SetColumn(2, faceUnit * scale);
            placement.SetColumn(3, new Vector4(origin.x, origin.y, origin.z, 1f));
            return placement;
        }

        private static Bounds LocalBounds(GameObject root)
        {
            Matrix4x4 view = root.transform.worldToLocalMatrix;
            var any = false;
            var box = new Bounds();
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null)
                {
                    continue;
                }
                Matrix4x4 toRoot = view * f.transform.localToWorldMatrix;
                Bounds b = f.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    // All eight corners are taken so rotated or scaled children still give a
                    // correct root-space box.
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = toRoot.MultiplyPoint3x4(corner);
                    // The first corner seeds the box; a default Bounds would also enclose the
                    // root's origin.
                    if (!any)
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(p);
                    }
                }
            }
            if (!any)
            {
                // FindDonor only checks that mesh filters exist, so a donor whose filters all lack
                // meshes still ends here.
                throw new InvalidOperationException("The donor weapon has no geometry.");
            }
            return box;
        }

        /// <summary>
        /// Replaces every mesh of the weapon, fits the donor's colliders to the
        /// geometry's strike box and moves its force and multiplier points.
        /// </summary>
        private static void ReplaceGeometry(GameObject weapon, CraftedWeaponMesh.Geometry geometry, Matrix4x4 placement, List<UnityEngine.Object> owned, string id)
        {
            // This is the root's local-to-world matrix; the placement is in root-local space.
            Matrix4x4 view = weapon.transform.localToWorldMatrix;
            foreach (MeshFilter f in weapon.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = f.GetComponent<Renderer>();
                // The submesh count follows the renderer's material slots so each existing
                // material still has a submesh to draw.
                int materials = renderer == null ? 1 : Math.Max(1, renderer.sharedMaterials.Length);
                // This maps geometry space through the placement into root-local space, then to
                // world space, then into this filter's own space. Every filter receives the whole
                // geometry, so a donor with several filters draws overlapping copies.
                Matrix4x4 from = f.transform.worldToLocalMatrix * view * placement;
                Mesh mesh = CraftedWeaponMesh.ToMesh(geometry, from, materials, "Forged " + id);
                owned.Add(mesh);
                f.sharedMesh = mesh;
            }
            foreach (SkinnedMeshRenderer f in weapon.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Matrix4x4 from = f.transform.worldToLocalMatrix * view * placement;
                Mesh mesh = CraftedWeaponMesh.ToMesh(geometry, from, Math.Max(1, f.sharedMaterials.Length), "Forged " + id);
                owned.Add(mesh);
                f.sharedMesh = mesh;
                // The new mesh carries no bone weights, so the donor bones are dropped and the
                // mesh renders unskinned.
                f.bones = new Transform[0];
            }
            Vector3 low = geometry.StrikeCentre - geometry.StrikeHalfSize;
            Vector3 high = geometry.StrikeCentre + geometry.StrikeHalfSize;
            foreach (Collider c in weapon.GetComponentsInChildren<Collider>(true))
            {
                Matrix4x4 m = c.transform.worldToLocalMatrix * view * placement;
                // This is the axis-aligned box around the transformed strike box, so a collider
                // rotated relative to the geometry ends up larger than the strike box itself.
                Bounds local = TransformBounds(m, low, high);
                if (c is BoxCollider box)
                {
                    box.center = local.center;
                    // Each dimension is floored at 0.01 so a flat strike box still yields a usable
                    // collider.
                    box.size = Vector3.Max(local.size, Vector3.one * 0.01f);
                }
                else if (c is CapsuleCollider cap)
                {
                    // The capsule runs along the longest local axis; ties favour x, then y. Its
                    // radius is half of the larger remaining side.
                    int dir = local.size.x >= local.size.y && local.size.x >= local.size.z ? 0 : local.size.y >= local.size.z ? 1 : 2;
                    cap.direction = dir;
                    cap.center = local.center;
                    cap.height = local.size[dir];
                    cap.radius = Mathf.Max(0.01f, Enumerable.Range(0, 3).Where(i => i != dir).Max(i => local.size[i]) / 2f);
                }
                else if (c is SphereCollider sphere)
                {
                    sphere.center = local.center;
                    sphere.radius = Mathf.Max(0.01f, local.extents.magnitude * 0.6f);
                }
                else if (c is MeshCollider mesh)
                {
                    var collisionMesh = CraftedWeaponMesh.ToMesh(geometry, m, 1, "Forged collider " + id);
                    owned.Add(collisionMesh);
                    mesh.sharedMesh = collisionMesh;
                    // Unity requires a convex mesh collider on a non-kinematic rigidbody.
                    mesh.convex = true;
                }
            }
            Vector3 worldTip = view.MultiplyPoint3x4(placement.MultiplyPoint3x4(geometry.Tip));
            foreach (MeleeWeapon melee in weapon.GetComponentsInChildren<MeleeWeapon>(true))
            {
                var point = ForcePoint?.GetValue(melee) as Transform;
                // A force point that is the weapon root itself is left alone; moving it would move
                // the whole weapon.
                if (point != null && point != weapon.transform)
                {
                    point.position = worldTip;
                }
            }
            foreach (CollisionWeapon collision in weapon.GetComponentsInChildren<CollisionWeapon>(true))
            {
                var point = MultiplierPoint?.GetValue(collision) as Component;
                if (point != null && point.transform != weapon.transform)
                {
                    // The multiplier point moves to the strike box centre, in world space like the
                    // tip.
                    point.transform.position = view.MultiplyPoint3x4(placement.MultiplyPoint3x4(geometry.StrikeCentre));
                }
            }
        }

        private static Bounds TransformBounds(Matrix4x4 m, Vector3 min, Vector3 max)
        {
            var box = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                box.Encapsulate(m.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z)));
            }
            return box;
        }

        /// <summary>
        /// A missing or non-positive stat on either side leaves the donor value unchanged.
        /// Otherwise the ratio is clamped; for example, 90 over 60 gives 1.5, and 200 over 60
        /// clamps to 2.5.
        /// </summary>
        private static float Ratio(double value, double reference, float lo, float hi) =>
            reference <= 0 || value <= 0 ? 1f : Mathf.Clamp((float)(value / reference), lo, hi);

        /// <summary>
        /// Melee classes use their stronger attack, and thrown classes their missile damage.
        /// </summary>
        private static double MainDamage(WeaponStats s) =>
            s.MissileKind == DamageKind.None ? Math.Max(s.SwingDamage, s.ThrustDamage) : s.MissileDamage;

        /// <summary>
        /// Swing speed is used when present, thrust speed otherwise.
        /// </summary>
        private static double MainSpeed(WeaponStats s) =>
            s.MissileKind == DamageKind.None ? (s.SwingSpeed > 0 ? s.SwingSpeed : s.ThrustSpeed) : s.MissileSpeed;

        /// <summary>
        /// Scales the donor's values by the forged stats relative to the
        /// reference design, clamped so extreme designs do not break the prefab.
        /// </summary>
        private static void Scale(GameObject weapon, WeaponStats stats, WeaponStats reference)
        {
            float damage = Ratio(MainDamage(stats), MainDamage(reference), 0.5f, 2.5f);
            float speed = Ratio(MainSpeed(stats), MainSpeed(reference), 0.75f, 1.3f);
            float length = Ratio(stats.Length, reference.Length, 0.6f, 1.6f);
            float weight = Ratio(stats.Weight, reference.Weight, 0.4f, 2.5f);

            // Every value is multiplied into the donor's own, so this must run once, on a fresh
            // clone.
            foreach (CollisionWeapon c in weapon.GetComponentsInChildren<CollisionWeapon>(true))
            {
                c.damage *= damage;
            }
            foreach (Weapon w in weapon.GetComponentsInChildren<Weapon>(true))
            {
                // Weapon.maxRange is the attack reach and internalCooldown the swing time.
                w.internalCooldown /= speed;
                w.maxRange *= length;
            }
            foreach (Rigidbody r in weapon.GetComponentsInChildren<Rigidbody>(true))
            {
                r.mass *= weight;
            }
        }

        private static void BuildProjectile(GameObject weapon, CraftedWeaponState crafted, WeaponStats reference, CraftedWeaponMesh.Geometry geometry, List<UnityEngine.Object> owned)
        {
            RangeWeapon range = weapon.GetComponent<RangeWeapon>();
            GameObject donorProjectile = Projectile(range);
            if (donorProjectile == null)
            {
                return;
            }
            // The donor's projectile is cloned rather than edited so the native units that fire it
            // stay unchanged.
            GameObject projectile = UnityEngine.Object.Instantiate(donorProjectile, Root);
            projectile.name = "Bannerlord forged projectile " + crafted.Id;
            projectile.hideFlags = HideFlags.DontSave;
            owned.Add(projectile);
            try
            {
                // The fit runs before any mesh is swapped, so a projectile without meshes throws
                // here and stays whole.
                Matrix4x4 fit = FitCentred(projectile, geometry);
                ReplaceGeometry(projectile, geometry, fit, owned, crafted.Id + " projectile");
            }
            catch (InvalidOperationException)
            {
                // The donor keeps its own shaft geometry.
            }
            float damage = Ratio(crafted.Stats.MissileDamage, reference.MissileDamage, 0.5f, 2.5f);
            float speed = Ratio(crafted.Stats.MissileSpeed, reference.MissileSpeed, 0.75f, 1.3f);
            foreach (ProjectileHit hit in projectile.GetComponentsInChildren<ProjectileHit>(true))
            {
                hit.damage *= damage;
            }
            foreach (MoveTransform move in projectile.GetComponentsInChildren<MoveTransform>(true))
            {
                move.selfImpulse *= speed;
                move.velocity *= speed;
            }
            // Projectile returned non-null above, so both the field and the range weapon exist.
            // Only this clone's range weapon is repointed; the donor prefab keeps its own
            // projectile.
            ObjectToSpawn.SetValue(range, projectile);
        }

        /// <summary>
        /// Places the geometry for a free-standing projectile: the same
        /// axis-and-scale fit as the weapon, but centred on the donor instead
        /// of pinned to one end.
        /// </summary>
        private static Matrix4x4 FitCentred(GameObject projectile, CraftedWeaponMesh.Geometry geometry)
        {
            Bounds local = LocalBounds(projectile);
            Vector3 size = local.size;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            int lateral = Enumerable.Range(0, 3).Where(i => i != axis).OrderByDescending(i => size[i]).First();
            var unit = Vector3.zero;
            // Along z the direction always stays positive; only an x or y axis flips toward the
            // farther end.
            unit[axis] = 1f;
            if (axis != 2 && Mathf.Abs(local.min[axis]) > Mathf.Abs(local.max[axis]))
            {
                unit[axis] = -1f;
            }
            var lateralUnit = Vector3.zero;
            lateralUnit[lateral] = 1f;
            var faceUnit = Vector3.Cross(lateralUnit, unit);
            // Scale comes from the forged geometry's own length, so the projectile always spans
            // exactly the donor projectile's length whatever its design; the 0.05 floor only
            // matters for tiny designs.
            float scale = size[axis] / Mathf.Max(0.05f, geometry.Length);
            // This centres the geometry on the donor's bounds instead of starting it at one end.
            Vector3 origin = local.center - unit * geometry.Length * scale / 2f;
            var placement = new Matrix4x4();
            placement.SetColumn(0, lateralUnit * scale);
            placement.SetColumn(1, unit * scale);
            placement.SetColumn(2, faceUnit * scale);
            placement.SetColumn(3, new Vector4(origin.x, origin.y, origin.z, 1f));
            return placement;
        }

        private static WeaponFamily DonorFamily(WeaponClass c)
        {
            WeaponFamily f = Smithing.ClassDef(c).Family;
            // Ammunition is forged through its launcher: bolts through a crossbow, any other
            // ammunition through a bow.
            return f == WeaponFamily.Ammo ? (c == WeaponClass.Bolts ? WeaponFamily.Crossbow : WeaponFamily.Bow) : f;
        }

        private static readonly Dictionary<WeaponFamily, string[]> ArmsDonorUnits = new Dictionary<WeaponFamily, string[]>
        {
            [WeaponFamily.Shield] = new[] { "medieval.knight", "viking.brawler", "ancient.hoplite" },
            [WeaponFamily.Bow] = new[] { "medieval.archer", "ancient.snakearcher", "viking.icearcher", "spooky.skeletonarcher" },
            [WeaponFamily.Crossbow] = new[] { "secret.chukonu" },
        };

        /// <summary>
        /// The native item a shield, bow or crossbow is forged from: the
        /// family's carriers until one has real geometry to replace.
        /// </summary>
        private static bool FindArmsDonor(Campaign campaign, WeaponFamily family, out UnitBlueprint unit, out GameObject item)
        {
            unit = null;
            item = null;
            if (!ArmsDonorUnits.TryGetValue(family, out string[] donors))
            {
                return false;
            }
            foreach (string donor in donors)
            {
                UnitBlueprint u = TabsAdapter.Blueprint(campaign.UnitDef(donor)?.TabsUnitId);
                // Shields are taken from the left hand, launchers from the right.
                GameObject w = family == WeaponFamily.Shield ? u?.LeftWeapon : u?.RightWeapon;
                if (w == null || w.GetComponent<Holdable>() == null)
                {
                    continue;
                }
                if (family == WeaponFamily.Shield)
                {
                    if (w.GetComponent<Armor>() == null || VisibleFilters(w).Count == 0)
                    {
                        continue;
                    }
                }
                else
                {
                    GameObject fired = Projectile(w.GetComponent<RangeWeapon>());
                    bool ammunition = fired != null && fired.GetComponent<ProjectileHit>() != null;
                    // A bow may be drawn only by skinned meshes; a crossbow needs at least one
                    // drawn mesh filter.
                    bool frame = family == WeaponFamily.Bow
                        ? w.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0 || VisibleFilters(w).Count > 0
                        : VisibleFilters(w).Count > 0;
                    if (!ammunition || !frame)
                    {
                        continue;
                    }
                }
                unit = u;
                item = w;
                return true;
            }
            return false;
        }

        private static string ArmsAvailabilityReason(Campaign campaign, WeaponClass c)
        {
            WeaponFamily family = DonorFamily(c);
            return FindArmsDonor(campaign, family, out _, out _)
                ? ""
                : "No installed TABS " + (family == WeaponFamily.Shield ? "shield"
                    : family == WeaponFamily.Bow ? "bow" : "crossbow") + " can carry a forged " + Smithing.ClassDef(c).Name.ToLowerInvariant() + ".";
        }

        private static Material[] ArmsPreviewMaterials(Campaign campaign, WeaponClass c)
        {
            if (!FindArmsDonor(campaign, DonorFamily(c), out _, out GameObject item))
            {
                return null;
            }
            // For ammunition, the preview uses the materials of the largest drawn mesh on the
            // launcher's projectile.
            if (Smithing.ClassDef(c).Family == WeaponFamily.Ammo)
            {
                GameObject p = Projectile(item.GetComponent<RangeWeapon>());
                MeshFilter shaft = p == null ? null
                    : VisibleFilters(p).OrderByDescending(f => f.sharedMesh.bounds.size.magnitude).FirstOrDefault();
                return shaft == null ? null : shaft.GetComponent<Renderer>()?.sharedMaterials;
            }
            Renderer best = null;
            var bestSize = -1f;
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
            {
                if (!ActiveUnder(r.transform, item.transform) || IsHandMarker(r.transform))
                {
                    continue;
                }
                Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                Matrix4x4 toRoot = r.transform.localToWorldMatrix;
                float reach = toRoot.MultiplyVector(mesh.bounds.size).magnitude;
                if (reach > bestSize)
                {
                    best = r;
                    bestSize = reach;
                }
            }
            return best?.sharedMaterials;
        }

        /// <summary>
        /// The native item's hand markers: they are not part of its geometry.
        /// </summary>
        private static bool IsHandMarker(Transform t)
        {
            foreach (Component component in t.GetComponents<Component>())
            {
                // A missing script shows up as a null component, so it is given an empty name.
                string name = component == null ? "" : component.GetType().Name;
                if (name == "HandLeft" || name == "HandRight" || name == "HandRightAlternative"
                    || name == "FPSLeftHand" || name == "FPSRightHand")
                {
                    return true;
                }
            }
            return t.name == "LeftHand" || t.name == "RightHand" || t.name == "RightHandOneHand";
        }

        /// <summary>
        /// True when the object and every ancestor up to the root are active.
        /// </summary>
        private static bool ActiveUnder(Transform t, Transform root)
        {
            // Only activeSelf is checked, because the clones sit under the inactive template root.
            // A transform outside root's hierarchy counts as active when every ancestor is.
            for (Transform c = t; c != null; c = c.parent)
            {
                if (!c.gameObject.activeSelf)
                {
                    return false;
                }
                if (c == root)
                {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// The native item's geometry that should follow the forge: meshes that
        /// are drawn, in enabled ancestry, and not part of the TABS hand or FPS
        /// markers.
        /// </summary>
        private static List<MeshFilter> VisibleFilters(GameObject root) =>
            root.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null
                    && ActiveUnder(f.transform, root.transform) && !IsHandMarker(f.transform))
                .ToList();

        /// <summary>
        /// The bounds of the native item's full visible geometry, including its
        /// active skinned meshes.
        /// </summary>
        private static Bounds VisibleBounds(GameObject root)
        {
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
            var any = false;
            var box = new Bounds();

            void Add(Transform t, Bounds local)
            {
                Matrix4x4 view = toRoot * t.localToWorldMatrix;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = view.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(p);
                    }
                }
            }

            foreach (MeshFilter f in VisibleFilters(root))
            {
                Add(f.transform, f.sharedMesh.bounds);
            }
            // Skinned meshes count even without a mesh filter, as long as they are active under
            // the root and are not hand markers.
            foreach (SkinnedMeshRenderer f in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (f.sharedMesh != null && ActiveUnder(f.transform, root.transform) && !IsHandMarker(f.transform))
                {
                    Add(f.transform, f.sharedMesh.bounds);
                }
            }
            if (!any)
            {
                throw new InvalidOperationException("The native item has no visible geometry.");
            }
            return box;
        }

        /// <summary>
        /// Placement from three axes in the native item's own space, a uniform
        /// scale and a translation.
        /// </summary>
        private static Matrix4x4 Axes(Vector3 x, Vector3 y, Vector3 z, float k, Vector3 translation)
        {
            var placement = new Matrix4x4();
            placement.SetColumn(0, x * k);
            placement.SetColumn(1, y * k);
            placement.SetColumn(2, z * k);
            placement.SetColumn(3, new Vector4(translation.x, translation.y, translation.z, 1f));
            return placement;
        }

        /// <summary>
        /// Rewrites every visible mesh of a native item through one placement,
        /// owning each replacement.
        /// </summary>
        private static void ReplaceVisible(GameObject item, CraftedWeaponMesh.Geometry geometry, Matrix4x4 placement, List<UnityEngine.Object> owned, string id)
        {
            Matrix4x4 view = item.transform.localToWorldMatrix;
            foreach (MeshFilter f in VisibleFilters(item))
            {
                // Material names map geometry slots to submeshes, so each native material keeps
                // its role.
                Material[] materials = f.GetComponent<MeshRenderer>().sharedMaterials;
                Matrix4x4 from = f.transform.worldToLocalMatrix * view * placement;
                Mesh mesh = CraftedWeaponMesh.ToMesh(geometry, from, Math.Max(1, materials.Length),
                    CraftedWeaponMesh.SlotsByName(materials), "Forged " + id);
                owned.Add(mesh);
                f.sharedMesh = mesh;
            }
        }

        private static float RatioOf(double value, double reference, float lo, float hi) =>
            reference <= 0 || value <= 0 ? 1f : Mathf.Clamp((float)(value / reference), lo, hi);

        private static IList<string> ArmsReference(WeaponClass c) =>
            Enumerable.Range(0, 4).Select(i => Smithing.PartsFor(c, (PartSlot)i)
                .First(p => p.Tier == 2 && p.ShapeIndex == (c == WeaponClass.Shield && i == 0 ? 1 : 0)).Id)
                .ToList();

        private static Template BuildArms(Campaign campaign, CraftedWeaponState crafted, CraftedWeaponState ammo)
        {
            WeaponClassDef def = Smithing.ClassDef(crafted.Class);
            if (Smithing.DesignReason(crafted.Class, crafted.Parts).Length > 0)
            {
                throw new InvalidOperationException(crafted.Name + " has an invalid design.");
            }
            // Arrows and bolts have no template of their own; they come in as the ammo argument of
            // a bow or crossbow.
            if (def.Family == WeaponFamily.Ammo)
            {
                throw new InvalidOperationException("Arrows and bolts are carried with a forged bow or crossbow.");
            }
            if (!FindArmsDonor(campaign, def.Family, out UnitBlueprint unit, out GameObject donor))
            {
                throw new InvalidOperationException(ArmsAvailabilityReason(campaign, crafted.Class));
            }

            // The arms reference comes from the forged class itself, so the donor class is the
            // crafted class.
            var template = new Template { Donor = unit, DonorClass = crafted.Class };
            GameObject item = null;
            try
            {
                item = UnityEngine.Object.Instantiate(donor, Root);
                item.name = "Bannerlord forged " + crafted.Id;
                item.hideFlags = HideFlags.DontSave;
                template.Weapon = item;
                template.Owned.Add(item);

                CraftedWeaponMesh.Geometry geometry = CraftedWeaponMesh.Build(crafted.Class, crafted.Parts);
                WeaponStats referenceStats = Smithing.Stats(crafted.Class, ArmsReference(crafted.Class));
                CraftedWeaponMesh.Geometry reference = CraftedWeaponMesh.Build(crafted.Class, ArmsReference(crafted.Class));
                switch (def.Family)
                {
                    case WeaponFamily.Shield:
                        BuildShield(item, crafted, geometry, reference, referenceStats, template.Owned);
                        break;
                    case WeaponFamily.Bow:
                        BuildBow(item, crafted, ammo, geometry, reference, referenceStats, template.Owned);
                        break;
                    default:
                        BuildCrossbow(item, crafted, ammo, geometry, reference, referenceStats, template.Owned);
                        break;
                }
                return template;
            }
            catch
            {
                foreach (UnityEngine.Object o in template.Owned)
                {
                    if (o != null)
                    {
                        UnityEngine.Object.Destroy(o);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// A shield replaces its colliders with seven boxes along the forged
        /// outline (a row the outline does not cover is skipped), scales its
        /// weight and bash damage, and carries the forged hit points times
        /// <see cref="ShieldHitPointScale"/>.
        /// </summary>
        private static void BuildShield(GameObject item, CraftedWeaponState crafted, CraftedWeaponMesh.Geometry g, CraftedWeaponMesh.Geometry reference, WeaponStats referenceStats, List<UnityEngine.Object> owned)
        {
            Bounds local = VisibleBounds(item);
            float k = local.size.y / Mathf.Max(0.1f, reference.Length);
            // The shield is scaled by height, and its outline centre is placed on the centre of
            // the native visible bounds.
            Matrix4x4 placement = Axes(Vector3.right, Vector3.up, Vector3.forward, k,
                local.center - k * g.OutlineCentre);
            ReplaceVisible(item, g, placement, owned, crafted.Id);

            foreach (Collider c in item.GetComponentsInChildren<Collider>(true))
            {
                // The native colliders are disabled rather than removed, and the new boxes take
                // over collision. They share the item's layer so collision filtering is unchanged.
                c.enabled = false;
            }
            var collision = new GameObject("Forged shield collision") { layer = item.layer };
            collision.transform.SetParent(item.transform, false);
            Vector2[] outline = g.Outline;
            // The outline is cut into seven equal rows between its lowest and highest y. For
            // example, a y range from -0.4 to 0.3 gives rows 0.1 tall.
            float low = outline.Min(p => p.y), high = outline.Max(p => p.y);
            for (int i = 0; i < 7; i++)
            {
                float lowEdge = Mathf.Lerp(low, high, i / 7f);
                float highEdge = Mathf.Lerp(low, high, (i + 1) / 7f);
                float minX = float.MaxValue, maxX = float.MinValue;
                for (int a = 0; a < outline.Length; a++)
                {
                    Vector2 p = outline[a], q = outline[(a + 1) % outline.Length];
                    // Each outline edge is sampled at five points, so a row's width is approximate
                    // when an edge crosses it between samples; 0.0001 absorbs rounding at the row
                    // edges.
                    for (int s = 0; s <= 4; s++)
                    {
                        Vector2 v = Vector2.Lerp(p, q, s / 4f);
                        if (v.y < lowEdge - 0.0001f || v.y > highEdge + 0.0001f)
                        {
                            continue;
                        }
                        minX = Mathf.Min(minX, v.x);
                        maxX = Mathf.Max(maxX, v.x);
                    }
                }
                // A row with fewer than two distinct x values gets no box.
                if (minX >= maxX)
                {
                    continue;
                }
                var box = collision.AddComponent<BoxCollider>();
                Vector3 blade = g.OutlineCentre + new Vector3((minX + maxX) / 2f, (lowEdge + highEdge) / 2f, 0f);
                // The collision child sits at the item's local origin, so root-local placement
                // coordinates can be used as its collider centres directly.
                box.center = placement.MultiplyPoint3x4(blade);
                // Rows are made 5% taller so neighbouring boxes overlap; depth is three times the
                // forged thickness but at least 0.06.
                box.size = new Vector3((maxX - minX) * k, (highEdge - lowEdge) * k * 1.05f, Mathf.Max(0.06f, g.Thickness * k * 3f));
            }

            float mass = RatioOf(crafted.Stats.Weight, referenceStats.Weight, 0.3f, 3f);
            foreach (Rigidbody r in item.GetComponentsInChildren<Rigidbody>(true))
            {
                r.mass *= mass;
            }
            float damage = RatioOf(crafted.Stats.SwingDamage, referenceStats.SwingDamage, 0.4f, 2.5f);
            foreach (CollisionWeapon c in item.GetComponentsInChildren<CollisionWeapon>(true))
            {
                c.damage *= damage;
            }

            var forged = item.AddComponent<ForgedShield>();
            // Current and maximum hit points start equal. For example, forged hit points of 120
            // give 1200.
            forged.MaxHitPoints = forged.HitPoints = (float)crafted.Stats.HitPoints * ShieldHitPointScale;
            forged.Label = OwnedItems.CraftedName(crafted);
        }

        /// <summary>
        /// A bow is fitted along the native bow's height with its string at
        /// the native string bone, and its skinned meshes are re-weighted: the
        /// pulled vertices follow the string bone more the nearer they lie to
        /// the string middle, everything else follows the frame bone.
        /// </summary>
        private static void BuildBow(GameObject item, CraftedWeaponState crafted, CraftedWeaponState ammo, CraftedWeaponMesh.Geometry g, CraftedWeaponMesh.Geometry reference, WeaponStats referenceStats, List<UnityEngine.Object> owned)
        {
            Bounds local = VisibleBounds(item);
            float k = local.size.y / Mathf.Max(0.1f, reference.Length);
            // The string bone is the first transform whose name contains "String" and that is also
            // a bone of some skinned renderer, so a plain child with that name is not picked.
            Transform string0 = item.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name.IndexOf("String", StringComparison.OrdinalIgnoreCase) >= 0
                    && item.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Any(s => s.bones != null && Array.Exists(s.bones, b => b == t)));
            // Without a string bone, the nock falls back to the back face of the visible bounds.
            float nockZ = string0 != null ? item.transform.InverseTransformPoint(string0.position).z : local.min.z;
            // This puts the geometry's grip height at the item's vertical centre and its string
            // middle at the nock depth. Geometry x runs along the item's z, so StringMiddle.x is
            // subtracted there. For example, with k 2, StringMiddle.x 0.05 and nockZ 0.1, origin z
            // is 0.0.
            var origin = new Vector3(local.center.x, local.center.y - k * g.GripY, nockZ - k * g.StringMiddle.x);
            Matrix4x4 placement = Axes(Vector3.forward, Vector3.up, Vector3.right, k, origin);
            Matrix4x4 view = item.transform.localToWorldMatrix;
            foreach (SkinnedMeshRenderer f in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (f.sharedMesh == null || !ActiveUnder(f.transform, item.transform))
                {
                    continue;
                }
                Material[] materials = f.sharedMaterials;
                Matrix4x4 from = f.transform.worldToLocalMatrix * view * placement;
                Mesh mesh = CraftedWeaponMesh.ToMesh(g, from, Math.Max(1, materials.Length),
                    CraftedWeaponMesh.SlotsByName(materials), "Forged " + crafted.Id);
                Transform[] bones = f.bones ?? new Transform[0];
                int stringBone = Array.FindIndex(bones, b => b != null
                    && b.name.IndexOf("String", StringComparison.OrdinalIgnoreCase) >= 0);
                int frameBone = Array.FindIndex(bones, b => b != null
                    && b.name.IndexOf("String", StringComparison.OrdinalIgnoreCase) < 0);
                // Weights are only written when a frame bone exists and the bind poses match the
                // bone list one for one. Otherwise the bones are cleared and the mesh is drawn
                // unskinned.
                if (bones.Length > 0 && frameBone >= 0 && f.sharedMesh.bindposes.Length == bones.Length)
                {
                    // Bone weights are written per geometry vertex, so this relies on ToMesh
                    // keeping one vertex per geometry vertex in the same order; Unity rejects bone
                    // weights whose count differs from the mesh's vertex count.
                    var weights = new BoneWeight[g.Vertices.Count];
                    float belowNock = Mathf.Max(0.05f, g.StringMiddle.y);
                    float aboveNock = Mathf.Max(0.05f, g.Length - g.StringMiddle.y);
                    for (int v = 0; v < weights.Length; v++)
                    {
                        float offset = g.Vertices[v].y - g.StringMiddle.y;
                        bool pulled = false;
                        // Pulled holds pairs of vertex indices, each a half-open range [start,
                        // end); an odd trailing entry is ignored.
                        for (int a = 0; a + 1 < g.Pulled.Count; a += 2)
                        {
                            pulled |= v >= g.Pulled[a] && v < g.Pulled[a + 1];
                        }
                        // The string bone's share is 1 at the string middle and falls linearly to
                        // 0 at the far end on that side. For example, with StringMiddle.y 0.6 and
                        // Length 1.4, aboveNock is 0.8, so a pulled vertex at y 1.0 (offset 0.4)
                        // gets 0.5 string and 0.5 frame. Vertices that are not pulled, or a mesh
                        // without a string bone, follow the frame bone alone.
                        float span = stringBone >= 0 && pulled
                            ? Mathf.Clamp01(1f - Mathf.Abs(offset) / (offset >= 0 ? aboveNock : belowNock))
                            : 0f;
                        weights[v] = span > 0
                            ? new BoneWeight { boneIndex0 = stringBone, weight0 = span, boneIndex1 = frameBone, weight1 = 1f - span }
                            : new BoneWeight { boneIndex0 = frameBone, weight0 = 1f };
                    }
                    mesh.boneWeights = weights;
                    // The donor's bind poses are kept so bone indices in the new weights still
                    // refer to the same bones of f.bones.
                    mesh.bindposes = f.sharedMesh.bindposes;
                }
                else
                {
                    f.bones = new Transform[0];
                }
                owned.Add(mesh);
                f.sharedMesh = mesh;
                // The renderer's bounds must follow the new mesh, or culling would use the donor's
                // shape.
                f.localBounds = mesh.bounds;
            }
            ReplaceVisible(item, g, placement, owned, crafted.Id);
            ScaleLauncher(item, crafted, ammo, referenceStats, owned, 1f, 1f, 1f);
        }

        /// <summary>
        /// A crossbow is fitted along the native item's depth from its back
        /// end and fires a single projectile per shot.
        /// </summary>
        private static void BuildCrossbow(GameObject item, CraftedWeaponState crafted, CraftedWeaponState ammo, CraftedWeaponMesh.Geometry g, CraftedWeaponMesh.Geometry reference, WeaponStats referenceStats, List<UnityEngine.Object> owned)
        {
            Bounds local = VisibleBounds(item);
            // The crossbow is scaled by depth and starts at the back face. Geometry y runs forward
            // and its z points down.
            float k = local.size.z / Mathf.Max(0.1f, reference.Length);
            var origin = new Vector3(local.center.x, local.center.y, local.min.z);
            Matrix4x4 placement = Axes(Vector3.right, Vector3.forward, Vector3.down, k, origin);
            ReplaceVisible(item, g, placement, owned, crafted.Id);
            var range = item.GetComponent<RangeWeapon>();
            if (range != null)
            {
                // One object per shot with no delay between spawns overrides whatever multi-shot
                // settings the donor carries.
                range.numberOfObjects = 1;
                range.delayPerSpawn = 0f;
            }
            // The crossbow gets base factors of 3.2 damage, 0.75 cooldown and 1.6 range; the bow
            // uses 1 for each.
            ScaleLauncher(item, crafted, ammo, referenceStats, owned, 3.2f, 0.75f, 1.6f);
        }

        /// <summary>
        /// The bow and crossbow shared numbers: draw speed drives cooldown and
        /// spawn delay, range the reach, accuracy the spread and weight the
        /// mass; the launched projectile is cloned with the forged ammunition's
        /// shape and the combined missile damage and speed.
        /// </summary>
        private static void ScaleLauncher(GameObject item, CraftedWeaponState crafted, CraftedWeaponState ammo, WeaponStats reference, List<UnityEngine.Object> owned, float baseDamage, float baseCooldown, float baseRange)
        {
            WeaponStats s = crafted.Stats;
            // The launcher's own missile damage and the ammunition's are added before the ratio,
            // then multiplied by the per-launcher base. A crossbow's factor therefore ranges from
            // 1.6 to 8.96.
            float arrowDamage = baseDamage * RatioOf(s.MissileDamage + (ammo?.Stats?.MissileDamage ?? 0d), reference.MissileDamage, 0.5f, 2.8f);
            float arrowSpeed = RatioOf(s.MissileSpeed, reference.MissileSpeed, 0.75f, 1.4f);
            float drawSpeed = RatioOf(s.DrawSpeed, reference.DrawSpeed, 0.5f, 1.7f);
            float holdRange = baseRange * RatioOf(s.Range, reference.Range, 0.7f, 1.6f);
            var range = item.GetComponent<RangeWeapon>();
            foreach (Weapon w in item.GetComponentsInChildren<Weapon>(true))
            {
                // Cooldown takes the launcher base and then the draw speed ratio. For example, 2.0
                // × 0.75 / 1.25 gives 1.2.
                w.internalCooldown = w.internalCooldown * baseCooldown / drawSpeed;
                w.maxRange *= holdRange;
            }
            if (range != null)
            {
                range.spawnDelay /= drawSpeed;
                // Spread falls 0.06 per point of combined accuracy below 82 and is 0 at 82 or
                // more. For example, a combined accuracy of 70 gives 0.72.
                range.spread = Mathf.Max(0f, (float)(82 - (s.Accuracy + (ammo?.Stats?.Accuracy ?? 0d))) * 0.06f);
            }
            float mass = RatioOf(s.Weight, reference.Weight, 0.4f, 2.5f);
            foreach (Rigidbody r in item.GetComponentsInChildren<Rigidbody>(true))
            {
                r.mass *= mass;
            }
            // A launcher without a spawned projectile keeps only the scaled launcher values.
            GameObject donorProjectile = Projectile(range);
            if (donorProjectile == null)
            {
                return;
            }
            GameObject projectile = UnityEngine.Object.Instantiate(donorProjectile, Root);
            projectile.name = "Bannerlord forged projectile " + crafted.Id + (ammo == null ? "" : " " + ammo.Id);
            projectile.hideFlags = HideFlags.DontSave;
            owned.Add(projectile);
            if (ammo != null)
            {
                try
                {
                    CraftedWeaponMesh.Geometry bolt = CraftedWeaponMesh.Build(ammo.Class, ammo.Parts);
                    Matrix4x4 fit = FitCentred(projectile, bolt);
                    Matrix4x4 view = projectile.transform.localToWorldMatrix;
                    // Only drawn mesh filters get the ammunition's shape; skinned meshes on the
                    // projectile are left as they are.
                    foreach (MeshFilter f in VisibleFilters(projectile))
                    {
                        Material[] materials = f.GetComponent<MeshRenderer>().sharedMaterials;
                        Matrix4x4 from = f.transform.worldToLocalMatrix * view * fit;
                        Mesh mesh = CraftedWeaponMesh.ToMesh(bolt, from, Math.Max(1, materials.Length),
                            CraftedWeaponMesh.SlotsByName(materials), "Forged " + ammo.Id);
                        owned.Add(mesh);
                        f.sharedMesh = mesh;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The donor shaft remains.
                }
            }
            // Damage and speed scaling apply whether or not ammunition was given.
            foreach (ProjectileHit hit in projectile.GetComponentsInChildren<ProjectileHit>(true))
            {
                hit.damage *= arrowDamage;
            }
            foreach (MoveTransform move in projectile.GetComponentsInChildren<MoveTransform>(true))
            {
                move.selfImpulse *= arrowSpeed;
                move.velocity *= arrowSpeed;
            }
            ObjectToSpawn.SetValue(range, projectile);
        }
    }
}
