// The battle grounds built at run time out of plain boxes through the engine's mesh API: the
// fortress wall with its gatehouse, towers, breaches and stairs; the open field; the arena; the
// town with its streets, keep, gaol and scaffold. The named positions are what the AI walks to.
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Plugin;
using UnityEngine;
using L = TabsBannerlord.SiegePresentation.SiegeLayout;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Builds one battle ground at a time under a single Root, out of scaled unit cubes. Build,
    /// BuildField, BuildArena and BuildTown each first dispose the previous ground. They then lay
    /// boxes through Box and Block, which count triangles, reuse one cached material per kind and
    /// collect the colliders marked as ground. Alongside the meshes it records the positions other
    /// code reads: tower, ram and ladder objects for SiegeEngines, obstacle rectangles for the
    /// field's navigation grid, arena seats, and the town's posts, spots, alleys, keep and gaol.
    /// Setters later move doors, ladders and the gate or switch lamps; Dispose empties every such
    /// list so a rebuild starts clean.
    /// </summary>
    internal sealed class SiegeBattleGeometry : IDisposable
    {
        /// <summary>A named model from a loaded mod, used instead of the built-in shape.</summary>
        internal static Func<string, GameObject> ModelOverride;

        /// <summary>
        /// Parent of everything built. It is null before a build and after Dispose, and the Set and
        /// Add methods check it before adding pieces.
        /// </summary>
        public GameObject Root { get; private set; }
        public readonly List<Collider> GroundColliders = new List<Collider>();
        public readonly List<Collider> ArrowSills = new List<Collider>();
        /// <summary>
        /// Twelve per box; a mod model from Prop adds nothing.
        /// </summary>
        public int TriangleCount { get; private set; }
        /// <summary>
        /// One material per kind, shared by every box of that kind and kept across builds.
        /// </summary>
        readonly Dictionary<SiegeMat, Material> _mats = new Dictionary<SiegeMat, Material>();
        SiegeStyle _style;
        bool _snow;
        Color _banner;
        /// <summary>
        /// Reseeded by every Begin, so the same seed scatters a ground the same way each time.
        /// </summary>
        System.Random _rng = new System.Random(1);

        // ---- shared building blocks ----
        void Begin(Transform parent, string name, SiegeStyle style, bool snow, Color banner, int seed)
        {
            Dispose();
            _style = style; _snow = snow; _banner = banner; _rng = new System.Random(seed);
            Root = new GameObject(name);
            Root.transform.SetParent(parent, false);
            // Every box copies Root's layer, so the whole ground sits on the parent's layer, or on
            // layer 0 without a parent.
            Root.layer = parent != null ? parent.gameObject.layer : 0;
        }

        public Material MaterialFor(SiegeMat mat)
        {
            // The `&& m` test also rejects a cached material that Unity has destroyed, so it gets
            // rebuilt.
            if (_mats.TryGetValue(mat, out var m) && m) return m;
            // The colour reads _style, _snow and _banner as they are when the material is first
            // made; later calls return the cached one.
            Color c = mat switch
            {
                SiegeMat.Stone => _style == SiegeStyle.Timber ? new Color(0.45f, 0.33f, 0.22f) : new Color(0.62f, 0.6f, 0.56f),
                SiegeMat.Timber => new Color(0.48f, 0.34f, 0.2f),
                SiegeMat.Counterweight => new Color(0.3f, 0.22f, 0.14f),
                SiegeMat.Ground => _snow ? new Color(0.9f, 0.92f, 0.95f) : new Color(0.4f, 0.5f, 0.3f),
                SiegeMat.Cloth => _banner,
                _ => new Color(0.55f, 0.25f, 0.18f),
            };
            m = new Material(Shader.Find("Standard")) { name = "siege " + mat, color = c };
            return _mats[mat] = m;
        }

        /// <summary>
        /// A unit cube scaled to size and centred on centre in the parent's frame (Root by
        /// default), turned by yaw about the vertical.
        /// </summary>
        GameObject Box(string name, Vector3 centre, Vector3 size, SiegeMat mat, bool ground = false, Transform parent = null, float yaw = 0f)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.layer = Root.layer;
            go.transform.SetParent(parent ?? Root.transform, false);
            go.transform.localPosition = centre;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = MaterialFor(mat);
            TriangleCount += 12;
            // Only boxes flagged as ground join GroundColliders; the sandbox takes its placeable
            // ground from that list.
            if (ground) GroundColliders.Add(go.GetComponent<Collider>());
            return go;
        }

        /// <summary>A box from its footprint and its height band.</summary>
        GameObject Block(string name, float x0, float x1, float z0, float z1, float y0, float y1, SiegeMat mat, bool ground = true, Transform parent = null) =>
            Box(name, new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f), new Vector3(x1 - x0, y1 - y0, z1 - z0), mat, ground, parent);

        /// <summary>A mod's model where one is loaded under that name, else the plain box.</summary>
        GameObject Prop(string model, Vector3 at, Vector3 size, SiegeMat mat, float yaw)
        {
            var source = ModelOverride?.Invoke(model);
            // The fallback box is raised by half its height so it stands on the point given.
            if (source == null) return Box(model, at + Vector3.up * size.y * 0.5f, size, mat, false, null, yaw);
            // A mod model is placed as it is. It adds no triangles and no ground colliders, and
            // keeps its own materials.
            var go = UnityEngine.Object.Instantiate(source, Root.transform, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.SetActive(true);
            return go;
        }

        Light Lamp(string name, Vector3 at, float range, bool on)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Root.transform, false);
            go.transform.localPosition = at;
            var light = go.AddComponent<Light>();
            light.color = new Color(1f, 0.72f, 0.4f); light.range = range; light.intensity = 1.2f; light.enabled = on;
            return light;
        }

        /// <summary>
        /// A slab 1 deep whose top is y 0. Example: Ground(110, 100, -10) spans x ±110 and z from
        /// -110 to 90.
        /// </summary>
        void Ground(float halfX, float halfZ, float z = 0f) => Block("ground", -halfX, halfX, z - halfZ, z + halfZ, -1f, 0f, SiegeMat.Ground);

        /// <summary>
        /// Begin also calls this, so every list and object reference is reset before each build.
        /// </summary>
        public void Dispose()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null;
            GroundColliders.Clear(); ArrowSills.Clear(); TriangleCount = 0;
            _towers[0] = _towers[1] = null; _ram = null; _gate = null; _ladders = null; _drums = null; Array.Clear(_artillery);
            _keepDoor = null; _cellDoor = null; _scaffold = null;
            _keepLights.Clear(); _streetLamps.Clear(); _alleyLamps.Clear();
            TownPosts.Clear(); TownSpots.Clear(); TownAlleys.Clear(); TownWalk = null; HasKeepHall = HasGaol = false;
            _fieldBlocked.Clear(); _fieldLamps.Clear(); ArenaSeats.Clear();
        }

        // ---- the fortress ----
        readonly GameObject[] _towers = new GameObject[2];
        GameObject _ram, _gate, _drums;
        internal GameObject[] _ladders;
        SiegeBuildOptions _siege;

        /// <summary>
        /// The fortress faces south toward -z: the wall runs along x between WallFront and
        /// WallBack, cut by the gatehouse and by any breaches.
        /// </summary>
        public void Build(Transform parent, Material unused, SiegeBuildOptions o)
        {
            // A fixed seed of 7, so the fortress never changes between builds.
            Begin(parent, "siege ground", o.Style, o.Snow, o.BannerColor, 7);
            _siege = o;
            Ground(110f, 100f, -10f);
            // The wall, in stretches between the gatehouse, the breaches and the ends.
            var cuts = new List<(float, float)> { (-L.GateHalf - 6f, L.GateHalf + 6f) };
            if (o.LeftBreach) cuts.Add((-L.BreachX - L.BreachHalf, -L.BreachX + L.BreachHalf));
            if (o.RightBreach) cuts.Add((L.BreachX - L.BreachHalf, L.BreachX + L.BreachHalf));
            // Sorted by start, so the walk below lays the wall stretches from west to east.
            cuts.Sort();
            float from = -L.WallEnd;
            // The (WallEnd, WallEnd) pair ends the walk, so the last stretch runs to the wall's
            // east end. With only the gate cut, the stretches run from -WallEnd to -(GateHalf + 6)
            // and from GateHalf + 6 to WallEnd.
            foreach (var (a, b) in cuts.Concat(new[] { (L.WallEnd, L.WallEnd) }))
            {
                // from holds the furthest cut end so far, so overlapping cuts leave no stretch
                // between them.
                if (a > from) WallStretch(from, a);
                from = Math.Max(from, b);
            }
            foreach (var (a, b) in cuts.Skip(0))
                if (Math.Abs(a) > L.GateHalf + 7f || Math.Abs(b) > L.GateHalf + 7f)
                    for (int i = 0; i < 4; i++) // the fallen wall: a rubble slope to climb, both ways
                        Block("rubble", a + 0.5f, b - 0.5f, L.WallFront - 6f + i * 1.5f, L.WallBack + 6f - i * 1.5f, 0f, 0.6f + i * 0.6f, SiegeMat.Stone);
            // The gatehouse: two towers, the arch above the passage and the gate leaf.
            foreach (var s in new[] { -1f, 1f })
                Block("gatehouse", Math.Min(s * L.GateHalf, s * (L.GateHalf + 6f)), Math.Max(s * L.GateHalf, s * (L.GateHalf + 6f)), L.WallFront - 2.5f, L.WallBack + 1f, 0f, 12f, SiegeMat.Stone);
            Block("gate arch", -L.GateHalf, L.GateHalf, L.WallFront - 2.5f, L.WallBack + 1f, 6.5f, 12f, SiegeMat.Stone);
            // The gate leaf is not ground; SetGateOpen hides it, and that takes its collider away.
            _gate = Block("gate", -L.GateHalf, L.GateHalf, L.WallFront - 0.6f, L.WallFront, 0f, 6.5f, SiegeMat.Timber, false);
            foreach (var p in L.FlankTowers())
                Block("flank tower", p.x - p.y, p.x + p.y, p.z - p.y, p.z + p.y, 0f, 12f, SiegeMat.Stone);
            // Stairs from the yard to the wall-walk.
            foreach (var sx in L.StairXs)
                for (float z = L.WallBack; z < 20f; z += 1f)
                    Block("stair", sx - 1.5f, sx + 1.5f, z, z + 1f, 0f, Math.Max(0.2f, L.StairHeight(z)), SiegeMat.Stone);
            // Banners over the gate.
            foreach (var s in new[] { -1f, 1f }) Block("banner", s * 7f - 1f, s * 7f + 1f, L.WallFront - 2.7f, L.WallFront - 2.6f, 7f, 11f, SiegeMat.Cloth, false);
            // Attacker artillery, towers, ram and ladders.
            for (int i = 0; i < 4; i++) SetAttackerArtillery(i, o.Artillery[i]);
            // A side with a breach gets no tower, even if one was asked for.
            SetSiegeTower(-1, o.LeftTower && !o.LeftBreach);
            SetSiegeTower(1, o.RightTower && !o.RightBreach);
            SetRam(o.HasRam);
            _ladders = new GameObject[L.LadderXs.Length];
            for (int i = 0; i < _ladders.Length; i++)
            {
                _ladders[i] = new GameObject("ladder " + i);
                _ladders[i].transform.SetParent(Root.transform, false);
                // The rails' foot sits at the ladder's origin, so PlaceLadder's rotation pivots
                // them at the base.
                Box("rails", new Vector3(0f, 4.6f, 0f), new Vector3(1.2f, 9.2f, 0.2f), SiegeMat.Timber, false, _ladders[i].transform);
                // Every ladder starts lying in front of the wall.
                PlaceLadder(i, 0f);
            }
        }

        void WallStretch(float x0, float x1)
        {
            // The wall's top at WallTop is ground, so units can stand on the wall-walk.
            Block("wall", x0, x1, L.WallFront, L.WallBack, 0f, L.WallTop, SiegeMat.Stone);
            // The parapet: merlons with sills between them at chest height.
            ArrowSills.Add(Block("sill", x0, x1, L.WallFront, L.WallFront + 0.7f, L.WallTop, L.WallTop + 0.9f, SiegeMat.Stone).GetComponent<Collider>());
            // Merlons are 1.2 wide and placed every 3, starting 0.5 in, leaving gaps of 1.8; one
            // is added while x + 1 ≤ x1.
            for (float x = x0 + 0.5f; x + 1f <= x1; x += 3f)
                Block("merlon", x, x + 1.2f, L.WallFront, L.WallFront + 0.7f, L.WallTop + 0.9f, L.WallTop + 2f, SiegeMat.Stone, false);
        }

        public bool HasTower(int side) => _towers[side < 0 ? 0 : 1] != null;
        internal GameObject TowerObject(int side) => _towers[side < 0 ? 0 : 1];
        internal GameObject RamObject => _ram;

        /// <summary>
        /// A hidden leaf's collider stops blocking, so the gatehouse passage opens.
        /// </summary>
        public void SetGateOpen(bool open) { if (_gate != null) _gate.SetActive(!open); }

        /// <summary>Shows or takes away one side's siege tower; false when no fortress is built.</summary>
        public bool SetSiegeTower(int side, bool present)
        {
            // Returns false only when nothing is built; an already matching state returns true
            // without changes.
            if (Root == null) return false;
            int i = side < 0 ? 0 : 1;
            if (present == (_towers[i] != null)) return true;
            if (!present) { UnityEngine.Object.Destroy(_towers[i]); _towers[i] = null; return true; }
            // A new tower stands at the start of its lane, with its deck at wall height and its
            // bridge raised.
            var t = _towers[i] = new GameObject(side < 0 ? "siege tower W" : "siege tower E");
            t.transform.SetParent(Root.transform, false);
            t.transform.localPosition = new Vector3(L.TowerLaneX(side), 0f, L.TowerStartCenter);
            Box("tower body", new Vector3(0f, 6.5f, 0f), new Vector3(5f, 13f, 5f), SiegeMat.Timber, false, t.transform);
            Box("tower deck", new Vector3(0f, L.WallTop, 0f), new Vector3(4.6f, 0.3f, 4.6f), SiegeMat.Timber, true, t.transform);
            var bridge = new GameObject("bridge");
            bridge.transform.SetParent(t.transform, false);
            bridge.transform.localPosition = new Vector3(0f, L.WallTop, 2.5f);
            Box("bridge deck", new Vector3(0f, 0f, 1.5f), new Vector3(3f, 0.2f, 3f), SiegeMat.Timber, true, bridge.transform);
            // Starts at -80°, nearly upright; SiegeEngines.Tick lowers it to 0°.
            bridge.transform.localRotation = Quaternion.Euler(-80f, 0f, 0f);
            return true;
        }

        public void SetRam(bool present)
        {
            if (Root == null) return;
            if (!present) { if (_ram != null) UnityEngine.Object.Destroy(_ram); _ram = null; return; }
            if (_ram != null) return;
            _ram = new GameObject("ram");
            _ram.transform.SetParent(Root.transform, false);
            // The same start as SiegeEngines.RamStart; the ram rolls from here.
            _ram.transform.localPosition = new Vector3(0f, 0f, -64.7f);
            Box("ram roof", new Vector3(0f, 2.4f, 0f), new Vector3(3f, 0.4f, 6f), SiegeMat.Timber, false, _ram.transform);
            // SiegeEngines.Tick finds the log by this name to swing it.
            Box("ram log", new Vector3(0f, 1.4f, 0.5f), new Vector3(0.6f, 0.6f, 7f), SiegeMat.Counterweight, false, _ram.transform);
        }

        readonly GameObject[] _artillery = new GameObject[4];
        public void SetAttackerArtillery(int slot, int kind)
        {
            if (Root == null || slot < 0 || slot >= _artillery.Length) return;
            if (_artillery[slot] != null) UnityEngine.Object.Destroy(_artillery[slot]);
            // The None kind clears the slot. Slots outside 0 to 3 are ignored by the check above.
            _artillery[slot] = kind == (int)SiegeEngineKind.None ? null : Engine("attacker " + (SiegeEngineKind)kind, L.ArtilleryPositions[slot], (SiegeEngineKind)kind);
        }

        GameObject Engine(string name, Vector3 at, SiegeEngineKind kind)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Root.transform, false);
            go.transform.localPosition = at;
            // The arm's height by kind: 7 for a trebuchet, 3 for a catapult and 1.6 for anything
            // else.
            float h = kind == SiegeEngineKind.Trebuchet ? 7f : kind == SiegeEngineKind.Catapult ? 3f : 1.6f;
            Box("frame", new Vector3(0f, 0.5f, 0f), new Vector3(3f, 1f, 4f), SiegeMat.Timber, false, go.transform);
            Box("arm", new Vector3(0f, 1f + h * 0.5f, 0f), new Vector3(0.4f, h, 0.4f), SiegeMat.Counterweight, false, go.transform);
            return go;
        }

        public Vector3 DefenderArtilleryPosition(int slot) => new Vector3(L.DrumXs[Mathf.Clamp(slot, 0, L.DrumXs.Length - 1)], L.WallTop, 0.6f);

        /// <summary>The defenders' engines on the wall-walk, one per drum slot whose kind is not None.</summary>
        public void AddDefenderArtillery(int[] kinds)
        {
            if (Root == null) return;
            if (_drums != null) UnityEngine.Object.Destroy(_drums);
            _drums = new GameObject("defender artillery");
            _drums.transform.SetParent(Root.transform, false);
            // Kinds beyond the number of drum positions are dropped.
            for (int i = 0; i < kinds.Length && i < L.DrumXs.Length; i++)
                if (kinds[i] != (int)SiegeEngineKind.None)
                    Engine("defender " + (SiegeEngineKind)kinds[i], DefenderArtilleryPosition(i), (SiegeEngineKind)kinds[i]).transform.SetParent(_drums.transform, true);
        }

        /// <summary>Lays ladder i down in front of the wall (0) or raises it against the crest (1).</summary>
        internal void PlaceLadder(int i, float raised)
        {
            if (_ladders == null || _ladders[i] == null) return;
            var t = _ladders[i].transform;
            // At 0 the ladder lies flat (90°) with its foot at z -14.5; at 1 its foot is at -6.2
            // and it leans 15°. At 0.5 the values are z -10.35 and 52.5°.
            t.localPosition = new Vector3(L.LadderXs[i], 0.1f, Mathf.Lerp(-14.5f, -6.2f, raised));
            t.localRotation = Quaternion.Euler(Mathf.Lerp(90f, 15f, raised), 0f, 0f);
        }

        // ---- the open field ----
        const float FieldHalf = 120f;
        /// <summary>
        /// Rectangles the navigation grid must avoid: water without a crossing, scattered props and
        /// clusters.
        /// </summary>
        readonly List<SiegeRect> _fieldBlocked = new List<SiegeRect>();
        readonly List<Vector3> _fieldLamps = new List<Vector3>();
        public string FieldReport { get; private set; } = "";

        public void BuildField(Transform parent, Material unused, FieldBuildOptions o)
        {
            // The snow flag comes from the ground choice; the seed drives Scatter's positions.
            Begin(parent, "field ground", o.Style, o.Ground == FieldGround.Snow, o.BannerColor, o.Seed);
            var groundColour = o.Ground switch
            {
                FieldGround.Snow => new Color(0.9f, 0.92f, 0.95f), FieldGround.Sand => new Color(0.82f, 0.74f, 0.5f),
                FieldGround.Swamp => new Color(0.33f, 0.4f, 0.28f), FieldGround.Ash => new Color(0.3f, 0.28f, 0.27f),
                _ => o.Flavor == FieldFlavor.Autumn || o.Flavor == FieldFlavor.Golden ? new Color(0.62f, 0.5f, 0.26f) : new Color(0.42f, 0.56f, 0.3f),
            };
            // Recolours the shared Ground material, so this ground's hill slabs and every other
            // ground box made with it take the new colour.
            MaterialFor(SiegeMat.Ground).color = groundColour;
            Ground(FieldHalf, FieldHalf);
            var parts = new List<string> { o.Ground.ToString().ToLowerInvariant() + " field" };
            if (o.Hill)
            {
                float hx = (o.HillSide < 0 ? -1f : 1f) * 70f;
                // Four stacked slabs, each 6 narrower on every side: the base is 60 by 60 and 0.8
                // high, and the top is 24 by 24 and 3.2 high.
                for (int i = 0; i < 4; i++) Block("hill", hx - 30f + i * 6f, hx + 30f - i * 6f, -30f + i * 6f, 30f - i * 6f, 0f, 0.8f + i * 0.8f, SiegeMat.Ground);
                parts.Add("a hill");
            }
            if (o.River || o.Coast)
            {
                // A river runs across the middle at z 0; a coast sits at z +100 or -100.
                float rz = o.Coast ? (o.CoastSide < 0 ? -1f : 1f) * 100f : 0f;
                var water = Block("water", o.Coast ? -FieldHalf : -FieldHalf, FieldHalf, rz - 6f, rz + 6f, -0.3f, 0.02f, SiegeMat.Ground, false);
                water.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.2f, 0.35f, 0.55f) };
                // A river with no bridge or ford blocks its full width. A crossing leaves a gap 16
                // wide, from x -8 to 8.
                if (!o.Bridge && !o.Ford && !o.Coast) _fieldBlocked.Add(new SiegeRect(-FieldHalf, FieldHalf, rz - 6f, rz + 6f));
                else if (!o.Coast) _fieldBlocked.AddRange(new[] { new SiegeRect(-FieldHalf, -8f, rz - 6f, rz + 6f), new SiegeRect(8f, FieldHalf, rz - 6f, rz + 6f) });
                if (o.Bridge) Block("bridge", -6f, 6f, rz - 7f, rz + 7f, 0f, 0.25f, SiegeMat.Timber);
                parts.Add(o.Coast ? "a coast" : o.Bridge ? "a bridged river" : o.Ford ? "a ford" : "a river");
            }
            if (o.Road) { Block("road", -3f, 3f, -FieldHalf, FieldHalf, 0f, 0.03f, SiegeMat.Counterweight, false); parts.Add("a road"); }
            // Trees scales to at most 60 attempts. Points in the central open area are dropped, so
            // fewer trees appear.
            Scatter("field_tree", o.Trees * 60f, new Vector3(1.2f, 7f, 1.2f), SiegeMat.Timber);
            Scatter("field_rock", o.Rocks * 30f, new Vector3(2.2f, 1.4f, 2f), SiegeMat.Stone);
            if (o.Village) { Cluster("village house", new Vector3(-70f, 0f, 70f), 6, new Vector3(6f, 4f, 6f), SiegeMat.Roof); parts.Add("a village"); }
            if (o.Camp) { Cluster("camp_tent", new Vector3(60f, 0f, -80f), 5, new Vector3(3.5f, 2.5f, 3.5f), SiegeMat.Cloth); parts.Add("a camp"); }
            if (o.Ruins) { Cluster("ruin", new Vector3(70f, 0f, 60f), 4, new Vector3(1.5f, 3f, 6f), SiegeMat.Stone); parts.Add("ruins"); }
            FieldReport = "Open field: " + string.Join(", ", parts) + ", " + _fieldBlocked.Count + " obstacles.";
        }

        void Scatter(string model, float count, Vector3 size, SiegeMat mat)
        {
            // (int) truncates: a count of 30.7 makes 30 attempts.
            for (int i = 0; i < (int)count; i++)
            {
                // A uniform point within ±115 on both axes, 5 in from the field's edge.
                var at = new Vector3((float)(_rng.NextDouble() * 2 - 1) * (FieldHalf - 5f), 0f, (float)(_rng.NextDouble() * 2 - 1) * (FieldHalf - 5f));
                if (Math.Abs(at.z) < 75f && Math.Abs(at.x) < 50f) continue; // the lines' ground stays open
                Prop(model, at, size, mat, (float)_rng.NextDouble() * 360f);
                // The obstacle is recorded from the unrotated size, as an axis-aligned rectangle.
                _fieldBlocked.Add(new SiegeRect(at.x - size.x * 0.5f, at.x + size.x * 0.5f, at.z - size.z * 0.5f, at.z + size.z * 0.5f));
            }
        }

        void Cluster(string model, Vector3 centre, int count, Vector3 size, SiegeMat mat)
        {
            for (int i = 0; i < count; i++)
            {
                // Three per row, spaced size + 5 apart, with rows growing toward +z. For six
                // houses 6 wide, x offsets are -11, 0 and 11, and the rows sit at z +0 and +11.
                var at = centre + new Vector3((i % 3) * (size.x + 5f) - size.x - 5f, 0f, (i / 3) * (size.z + 5f));
                Prop(model, at, size, mat, 0f);
                _fieldBlocked.Add(new SiegeRect(at.x - size.x * 0.5f, at.x + size.x * 0.5f, at.z - size.z * 0.5f, at.z + size.z * 0.5f));
                // A lamp spot 3 up and 1 in front of each prop's south face.
                _fieldLamps.Add(at + new Vector3(0f, 3f, -size.z * 0.5f - 1f));
            }
        }

        /// <summary>
        /// The attacker is in the south and the defender in the north.
        /// </summary>
        public Vector3 FieldZoneCenter(bool attacker) => new Vector3(0f, 0f, attacker ? -55f : 55f);
        public IEnumerable<Vector3> FieldLampSpots() => _fieldLamps;

        /// <summary>The field's walkable ground as a grid mesh, kept <paramref name="margin"/> from the edges and off the obstacles.</summary>
        public Mesh FieldNavMesh(float margin, out int skipped)
        {
            const float cell = 4f;
            var verts = new List<Vector3>(); var tris = new List<int>();
            skipped = 0;
            // A cell must fit wholly inside the margin: with margin 10, x runs from -110 up to
            // 106.
            for (float x = -FieldHalf + margin; x + cell <= FieldHalf - margin; x += cell)
                for (float z = -FieldHalf + margin; z + cell <= FieldHalf - margin; z += cell)
                {
                    var c = new SiegeRect(x, x + cell, z, z + cell);
                    // The overlap test is strict, so a cell that only touches an obstacle's edge
                    // is kept.
                    if (_fieldBlocked.Any(r => r.MinX < c.MaxX && r.MaxX > c.MinX && r.MinZ < c.MaxZ && r.MaxZ > c.MinZ)) { skipped++; continue; }
                    int b = verts.Count;
                    // Each cell is two triangles, wound clockwise seen from above, so their faces
                    // point up.
                    verts.AddRange(new[] { new Vector3(x, 0f, z), new Vector3(x, 0f, z + cell), new Vector3(x + cell, 0f, z + cell), new Vector3(x + cell, 0f, z) });
                    tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
            var mesh = new Mesh { name = "field navigation" };
            mesh.vertices = verts.ToArray(); mesh.triangles = tris.ToArray(); mesh.RecalculateBounds();
            return mesh;
        }

        // ---- the arena ----
        internal readonly List<Vector3> ArenaSeats = new List<Vector3>();

        public void BuildArena(Transform parent, Material unused, ArenaBuildOptions o)
        {
            Begin(parent, "arena ground", o.Style, o.Snow, o.BannerColor, 11);
            // The ground is wider than the barriers and stands, so their outer rows stand on it.
            Ground(60f, 70f);
            // Sand is a 0.02 film on top of the ground and not itself ground.
            Block("sand", -30f, 30f, -40f, 40f, 0f, 0.02f, SiegeMat.Counterweight, false);
            foreach (var s in new[] { -1f, 1f })
            {
                // The barriers are ground pieces 2.5 high round the fighting floor.
                Block("barrier", s * 30f, s * 31f, -41f, 41f, 0f, 2.5f, SiegeMat.Stone);
                Block("barrier", -31f, 31f, s * 40f, s * 41f, 0f, 2.5f, SiegeMat.Stone);
                // Each row steps 2 outward and 0.9 up: heights 2.5, 3.4, 4.3 and 5.2.
                for (int row = 0; row < 4; row++)
                {
                    float h = 2.5f + row * 0.9f;
                    Block("stand", s > 0 ? 31f + row * 2f : -33f - row * 2f, s > 0 ? 33f + row * 2f : -31f - row * 2f, -40f, 40f, 0f, h, SiegeMat.Timber, false);
                    Block("stand", -31f, 31f, s > 0 ? 41f + row * 2f : -43f - row * 2f, s > 0 ? 43f + row * 2f : -41f - row * 2f, 0f, h, SiegeMat.Timber, false);
                    // Seats every 2.5 on top of each row: 31 along a side and 24 along an end,
                    // which is 440 seats in all.
                    for (float z = -38f; z <= 38f; z += 2.5f) ArenaSeats.Add(new Vector3(s * (32f + row * 2f), h, z));
                    for (float x = -29f; x <= 29f; x += 2.5f) ArenaSeats.Add(new Vector3(x, h, s * (42f + row * 2f)));
                }
                Block("banner", -1.5f, 1.5f, s * 41.2f, s * 41.3f, 3f, 7f, SiegeMat.Cloth, false);
            }
        }

        // ---- the town, its keep, gaol and scaffold ----
        public readonly List<TownPost> TownPosts = new List<TownPost>();
        public readonly List<TownSpot> TownSpots = new List<TownSpot>();
        public readonly List<TownAlley> TownAlleys = new List<TownAlley>();
        public TownWalkGrid TownWalk { get; private set; }
        public bool HasKeepHall { get; private set; }
        public bool HasGaol { get; private set; }
        public SiegeRect KeepOuterRect { get; private set; }
        public SiegeRect KeepHallRect { get; private set; }
        public Vector3 KeepDoorFront { get; private set; }
        public Vector3 KeepEntrance { get; private set; }
        public float KeepDoorHalf => 1.8f;
        public float KeepDoorOpen { get; private set; }
        SiegeRect _gaolRect, _cellRect;
        public Vector3 GaolCellExit { get; private set; }
        public Vector3 GaolDoorFront { get; private set; }
        public float GaolCellOpen { get; private set; }
        GameObject _keepDoor, _cellDoor;
        readonly List<Light> _keepLights = new List<Light>(), _streetLamps = new List<Light>(), _alleyLamps = new List<Light>();

        public bool InsideKeep(Vector3 local) => HasKeepHall && KeepOuterRect.Contains(local.x, local.z);
        public bool InsideGaol(Vector3 local) => HasGaol && _gaolRect.Contains(local.x, local.z);

        public void BuildTown(Transform parent, Material unused, TownBuildOptions o)
        {
            Begin(parent, "town ground", o.Style, o.Snow, o.BannerColor, o.Seed);
            // The ring's radius depends on whether this is a castle.
            float r = TownLayout.Radius(o.Castle);
            Ground(r + 20f, r + 20f);
            // A 12 by 12 ground slab at the pen, named "pen" so the sandbox can leave it out.
            Block("pen", -6f, 6f, TownLayout.Pen.z - 6f, TownLayout.Pen.z + 6f, -1f, 0f, SiegeMat.Ground);
            var blocked = new List<SiegeRect>();
            void Solid(string name, SiegeRect rect, float height, SiegeMat mat)
            {
                Block(name, rect.MinX, rect.MaxX, rect.MinZ, rect.MaxZ, 0f, height, mat);
                // Solid pieces also go into blocked, which the walk grid routes around; pieces
                // built with Block alone do not.
                blocked.Add(rect);
            }
            // The town wall, a ring of straight stretches with the gate gap at the arrival.
            for (int i = 0; i < 24; i++)
            {
                // 24 segments, one every 15°, on a circle of radius r + 1.
                float a = i * Mathf.PI * 2f / 24f, x = Mathf.Sin(a) * (r + 1f), z = Mathf.Cos(a) * (r + 1f);
                // Skips the segment centred near x 0 on the south side; that gap is the town gate.
                if (Math.Abs(x) < 5f && z < 0f) continue;
                // The yaw turns each segment's long side along the ring. The ring is built with
                // Box, not Solid, so it is not in blocked.
                Box("town wall", new Vector3(x, 4f, z), new Vector3(2f, 8f, r * 0.28f), SiegeMat.Stone, true, null, a * Mathf.Rad2Deg + 90f);
            }
            // The keep: four walls round the hall, its door facing the square.
            var outer = KeepOuterRect = new SiegeRect(-14f, 14f, r - 34f, r - 8f);
            // The hall is the space inside the keep's 1-thick walls.
            KeepHallRect = outer.Expanded(-1f);
            // KeepDoorFront is 1.5 outside the keep's south face; KeepEntrance is 2.5 inside it.
            KeepDoorFront = new Vector3(0f, 0f, outer.MinZ - 1.5f);
            KeepEntrance = new Vector3(0f, 0f, outer.MinZ + 2.5f);
            // The south wall is split around a door gap 3.6 wide, from -1.8 to 1.8.
            Solid("keep wall", new SiegeRect(outer.MinX, -KeepDoorHalf, outer.MinZ, outer.MinZ + 1f), 10f, SiegeMat.Stone);
            Solid("keep wall", new SiegeRect(KeepDoorHalf, outer.MaxX, outer.MinZ, outer.MinZ + 1f), 10f, SiegeMat.Stone);
            Solid("keep wall", new SiegeRect(outer.MinX, outer.MaxX, outer.MaxZ - 1f, outer.MaxZ), 10f, SiegeMat.Stone);
            Solid("keep wall", new SiegeRect(outer.MinX, outer.MinX + 1f, outer.MinZ, outer.MaxZ), 10f, SiegeMat.Stone);
            Solid("keep wall", new SiegeRect(outer.MaxX - 1f, outer.MaxX, outer.MinZ, outer.MaxZ), 10f, SiegeMat.Stone);
            Block("keep roof", outer.MinX, outer.MaxX, outer.MinZ, outer.MaxZ, 10f, 10.6f, SiegeMat.Roof, false);
            Block("keep over door", -KeepDoorHalf, KeepDoorHalf, outer.MinZ, outer.MinZ + 1f, 3.5f, 10f, SiegeMat.Stone, false);
            _keepDoor = Block("keep door", -KeepDoorHalf, KeepDoorHalf, outer.MinZ + 0.3f, outer.MinZ + 0.6f, 0f, 3.5f, SiegeMat.Timber, false);
            Block("throne", -1f, 1f, outer.MaxZ - 3f, outer.MaxZ - 1.5f, 0f, 1.2f, SiegeMat.Cloth, false);
            HasKeepHall = true;
            foreach (var x in new[] { -8f, 8f })
                foreach (var z in new[] { KeepHallRect.MinZ + 6f, KeepHallRect.MaxZ - 6f })
                    _keepLights.Add(Lamp("keep light", new Vector3(x, 4f, z), 14f, false));
            // The gaol west of the square, its cell at the back.
            float gx = -r * 0.5f;
            // The gaol is 12 by 10, centred on (gx, 0); its cell is the western 5 of that.
            _gaolRect = new SiegeRect(gx - 6f, gx + 6f, -5f, 5f);
            _cellRect = new SiegeRect(gx - 6f, gx - 1f, -5f, 5f);
            Solid("gaol wall", new SiegeRect(gx - 6f, gx + 6f, -5f, -4.3f), 5f, SiegeMat.Stone);
            Solid("gaol wall", new SiegeRect(gx - 6f, gx + 6f, 4.3f, 5f), 5f, SiegeMat.Stone);
            Solid("gaol wall", new SiegeRect(gx - 6f, gx - 5.3f, -5f, 5f), 5f, SiegeMat.Stone);
            // The east wall is split, leaving the gaol's doorway from z -1 to 1.
            Solid("gaol wall", new SiegeRect(gx + 5.3f, gx + 6f, -5f, -1f), 5f, SiegeMat.Stone);
            Solid("gaol wall", new SiegeRect(gx + 5.3f, gx + 6f, 1f, 5f), 5f, SiegeMat.Stone);
            // Bars at x gx - 1 separate the cell, leaving a gap from z -0.8 to 0.8 for the cell
            // door.
            Solid("cell bars", new SiegeRect(gx - 1.2f, gx - 0.8f, -5f, -0.8f), 3f, SiegeMat.Counterweight);
            Solid("cell bars", new SiegeRect(gx - 1.2f, gx - 0.8f, 0.8f, 5f), 3f, SiegeMat.Counterweight);
            _cellDoor = Block("cell door", gx - 1.1f, gx - 0.9f, -0.8f, 0.8f, 0f, 2.6f, SiegeMat.Counterweight, false);
            Block("gaol roof", gx - 6f, gx + 6f, -5f, 5f, 5f, 5.4f, SiegeMat.Roof, false);
            GaolDoorFront = new Vector3(gx + 7.5f, 0f, 0f);
            // GaolCellExit is just outside the bars; GaolDoorFront is 1.5 outside the gaol's east
            // wall.
            GaolCellExit = new Vector3(gx + 0.5f, 0f, 0f);
            HasGaol = true;
            // Houses in a loose grid, clear of the square, the main street, the keep and the gaol.
            for (float x = -r + 10f; x <= r - 10f; x += 12f)
                for (float z = -r + 10f; z <= r - 10f; z += 12f)
                {
                    var house = new SiegeRect(x - 3.5f, x + 3.5f, z - 3f, z + 3f);
                    // A house is skipped if it lies beyond the ring, within 16 of the square, or
                    // on the main street (|x| < 8). It is also skipped near the keep or the gaol,
                    // and at random 30% of the time.
                    if (new Vector2(x, z).magnitude > r - 9f || Math.Abs(x) < 16f && Math.Abs(z) < 16f || Math.Abs(x) < 8f
                        || outer.Expanded(5f).Contains(x, z) || _gaolRect.Expanded(6f).Contains(x, z) || _rng.NextDouble() < 0.3) continue;
                    Solid("house", house, 4f + (float)_rng.NextDouble() * 2f, SiegeMat.Roof);
                }
            // The walk grid knows only the pieces in blocked: keep, gaol, bars and houses.
            TownWalk = new TownWalkGrid(r, blocked);
            // Spots round the square and along the main street; posts where each kind of person works.
            for (int i = 0; i < 12; i++)
            {
                // Twelve spots every 30° on a ring of radius 9, each facing the centre.
                float a = i * Mathf.PI / 6f;
                var p = new Vector3(Mathf.Sin(a) * 9f, 0f, Mathf.Cos(a) * 9f);
                TownSpots.Add(new TownSpot { Position = p, Facing = -p.normalized, Square = true });
            }
            // Street spots every 8 from the gate toward the keep, skipping within 12 of the
            // square. They stand at x ±5 and face the street.
            for (float z = -r + 14f; z < outer.MinZ - 4f; z += 8f)
                if (Math.Abs(z) > 12f) foreach (var s in new[] { -1f, 1f })
                        TownSpots.Add(new TownSpot { Position = new Vector3(s * 5f, 0f, z), Facing = new Vector3(-s, 0f, 0f) });
            void Post(TownPostKind kind, float x, float z, Vector3 facing) => TownPosts.Add(new TownPost { Kind = kind, Position = new Vector3(x, 0f, z), Facing = facing.normalized });
            float gateZ = -r + 4f;
            Post(TownPostKind.Guard, -4f, gateZ, Vector3.forward); Post(TownPostKind.Guard, 4f, gateZ, Vector3.forward);
            Post(TownPostKind.Guard, -12f, 0f, Vector3.right); Post(TownPostKind.Guard, 12f, 0f, Vector3.left);
            // The four merchants stand at the square's corners, facing its centre.
            foreach (var (x, z) in new[] { (-6f, 6f), (6f, 6f), (-6f, -6f), (6f, -6f) }) Post(TownPostKind.Merchant, x, z, new Vector3(-x, 0f, -z));
            Post(TownPostKind.Worker, 5f, -r * 0.5f, Vector3.left); Post(TownPostKind.Worker, -5f, -r * 0.4f, Vector3.right); Post(TownPostKind.Worker, 10f, 12f, Vector3.back);
            Post(TownPostKind.Priest, r * 0.45f, 0f, Vector3.left);
            Post(TownPostKind.Bard, 0f, -5f, Vector3.back);
            for (int i = 0; i < 4; i++) Post(TownPostKind.Drill, r * 0.35f + (i % 2) * 2.5f, -r * 0.35f - (i / 2) * 2.5f, Vector3.forward);
            Post(TownPostKind.Companion, -3f, 11f, Vector3.back); Post(TownPostKind.Companion, 3f, 11f, Vector3.back);
            Post(TownPostKind.Throne, 0f, outer.MaxZ - 4f, Vector3.back);
            Post(TownPostKind.Steward, 2.5f, outer.MaxZ - 4.5f, Vector3.back);
            // Each noble faces the hall's middle: those at -7 and -5 face east, the one at 7 faces
            // west.
            foreach (var x in new[] { -7f, 7f, -5f }) Post(TownPostKind.Noble, x, KeepHallRect.CenterZ, new Vector3(-Math.Sign(x), 0f, 0f));
            Post(TownPostKind.KeepGuard, -3f, outer.MinZ - 1.5f, Vector3.back); Post(TownPostKind.KeepGuard, 3f, outer.MinZ - 1.5f, Vector3.back);
            Post(TownPostKind.KeepGuard, -8f, KeepHallRect.MinZ + 2f, Vector3.forward); Post(TownPostKind.KeepGuard, 8f, KeepHallRect.MinZ + 2f, Vector3.forward);
            Post(TownPostKind.Prisoner, _cellRect.CenterX - 1f, 0f, Vector3.right);
            Post(TownPostKind.Gaoler, gx + 2f, 2.5f, Vector3.left);
            Post(TownPostKind.GaolGuard, gx + 7.5f, -2.5f, Vector3.right); Post(TownPostKind.GaolGuard, gx + 7.5f, 2.5f, Vector3.right);
            // Alleys between the houses, each with its own lamp; street lamps round the square.
            foreach (var (x, z) in new[] { (r * 0.5f, -r * 0.45f), (-r * 0.45f, -r * 0.4f), (r * 0.45f, r * 0.3f) })
            {
                // Takes the walk node nearest each target; with no nodes it falls back to the zero
                // vector.
                var at = TownWalk.Nodes.OrderBy(n => (n - new Vector3(x, 0f, z)).sqrMagnitude).FirstOrDefault();
                // Each alley faces the town's centre.
                TownAlleys.Add(new TownAlley { Position = at, Facing = (-at).normalized });
                _alleyLamps.Add(Lamp("alley lamp", at + new Vector3(0f, 3f, 0f), 10f, false));
            }
            // The first six square spots (angles 0° to 150°, the east half) get street lamps 1.3
            // times further out and 3.5 up.
            foreach (var p in TownSpots.Where(s => s.Square).Take(6)) _streetLamps.Add(Lamp("street lamp", p.Position * 1.3f + Vector3.up * 3.5f, 12f, false));
            // Both doors start shut.
            SetKeepDoor(0f); SetGaolCellDoor(0f);
        }

        public void SetKeepDoor(float open)
        {
            KeepDoorOpen = Mathf.Clamp01(open);
            // The door slides straight up: its centre goes from y 1.75 shut to 5.05 fully open.
            if (_keepDoor != null) _keepDoor.transform.localPosition = new Vector3(0f, 1.75f + 3.3f * KeepDoorOpen, KeepOuterRect.MinZ + 0.45f);
        }

        public void SetGaolCellDoor(float open)
        {
            GaolCellOpen = Mathf.Clamp01(open);
            // The cell door slides along z by up to 1.6 at the bars' line.
            if (_cellDoor != null) _cellDoor.transform.localPosition = new Vector3(_cellRect.MaxX, 1.3f, 1.6f * GaolCellOpen);
        }

        public void SetKeepLightsEnabled(bool on) { foreach (var l in _keepLights) if (l) l.enabled = on; }
        /// <summary>
        /// Each lamp flickers between 1.05 and 1.35, offset in phase by its index.
        /// </summary>
        public void AnimateKeepLights(float t) { for (int i = 0; i < _keepLights.Count; i++) if (_keepLights[i]) _keepLights[i].intensity = 1.2f + 0.15f * Mathf.Sin(t * 7f + i * 1.7f); }

        /// <summary>Street lamps on or off; the lamp of alley <paramref name="alley"/> (if any) lit either way.</summary>
        public void SetNightLights(bool on, int alley)
        {
            foreach (var l in _streetLamps) if (l) l.enabled = on;
            // Pass -1 to light no alley by day; the chosen alley's lamp stays lit either way.
            for (int i = 0; i < _alleyLamps.Count; i++) if (_alleyLamps[i]) _alleyLamps[i].enabled = on || i == alley;
        }

        GameObject _scaffold;
        Vector3 _scaffoldSite;
        public bool HasScaffold => _scaffold != null;
        public Vector3 ScaffoldFacing { get; private set; } = Vector3.back;
        /// <summary>
        /// The default site is just north of the square's centre.
        /// </summary>
        public Vector3 DefaultScaffoldSite(bool castle) => new Vector3(0f, 0f, castle ? 4f : 6f);

        /// <summary>A point in the scaffold's frame: x to its right, y up from the ground, z toward the crowd.</summary>
        public Vector3 ScaffoldPoint(float x, float y, float z) =>
            _scaffoldSite + Vector3.Cross(Vector3.up, ScaffoldFacing).normalized * x + Vector3.up * y + ScaffoldFacing * z;

        /// <summary>
        /// Replaces any earlier scaffold. The facing is flattened to the ground plane, so the
        /// platform stays level.
        /// </summary>
        public void BuildScaffold(Vector3 site, Vector3 facing, bool block)
        {
            if (Root == null) return;
            if (_scaffold != null) UnityEngine.Object.Destroy(_scaffold);
            _scaffoldSite = site; ScaffoldFacing = new Vector3(facing.x, 0f, facing.z).normalized;
            _scaffold = new GameObject("scaffold");
            _scaffold.transform.SetParent(Root.transform, false);
            _scaffold.transform.localPosition = site;
            _scaffold.transform.localRotation = Quaternion.LookRotation(ScaffoldFacing);
            // The platform and steps are ground, so units can be placed on them; the steps sit on
            // the side away from the crowd.
            var platform = Box("scaffold platform", new Vector3(0f, 0.4f, 0f), new Vector3(5f, 0.8f, 4f), SiegeMat.Timber, true, _scaffold.transform);
            Box("scaffold steps", new Vector3(0f, 0.2f, -2.5f), new Vector3(1.6f, 0.4f, 1f), SiegeMat.Timber, true, _scaffold.transform);
            if (block) Box("block", new Vector3(0f, 1.05f, 0.3f), new Vector3(0.6f, 0.5f, 0.6f), SiegeMat.Counterweight, false, _scaffold.transform);
        }
    }
}
