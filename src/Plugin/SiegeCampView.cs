using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The siege-camp dashboard's off-screen view of a siege: the battle's geometry, built on a
    /// hidden root far below the world and rendered into a texture the dashboard can draw.  It is
    /// a picture of the battle; nothing simulates it.
    /// </summary>
    internal sealed class SiegeCampView : IDisposable
    {
        private const int Layer = 31;
        private const float FieldOfView = 40f;
        private readonly GameObject _root;
        private readonly Camera _camera;

        private SiegeBattleGeometry _geometry;
        private RenderTexture _texture;
        private string _signature;
        private bool _disposed;
        public Texture Texture => _texture;
        public string Error { get; private set; } = "";
        public bool Ready => _geometry != null && _texture != null && Error.Length == 0;

        /// <summary>
        /// Starting dirty makes the first Render draw.
        /// </summary>
        private bool _dirty = true;
        private float _yaw;
        private float _pitch = 27f;
        private float _distance = 230f;
        private readonly List<Shot> _shots = new List<Shot>();
        /// <summary>
        /// The value -1 marks that no bombardment clock has been read yet.
        /// </summary>
        private double _lastBombardment = -1;
        private Texture2D _disc;
        private Vector3 _attackTo;
        private Vector3 _defendTo;
        private Vector3[] _attackFrom = new Vector3[0];
        private Vector3[] _defendFrom = new Vector3[0];
        private string _structure;
        // The artillery kind currently shown at each attacking slot (0 = none).
        private readonly int[] _shownArtillery = new int[4];

        public SiegeCampView()
        {
            _root = new GameObject("Bannerlord siege camp view") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            // The root stays inactive except inside Render, so other cameras never draw it. The
            // offset keeps it well apart from the world's own content.
            _root.transform.position = new Vector3(0f, -28000f, 0f);
            _root.SetActive(false);
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(_root);

            var camera = new GameObject("Siege camp camera") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            camera.transform.SetParent(_root.transform, false);
            _camera = camera.AddComponent<Camera>();
            _camera.enabled = false;
            _camera.fieldOfView = FieldOfView;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.62f, 0.76f, 0.88f, 1f);
            _camera.cullingMask = int.MinValue;       // layer 31 only
            _camera.useOcclusionCulling = false;
            _camera.allowHDR = false;
            _camera.nearClipPlane = 0.5f;
            _camera.farClipPlane = 1500f;
            AddLight("Siege camp sun", Quaternion.Euler(48f, 35f, 0f), 1.1f, new Color(1f, 0.96f, 0.88f));
            AddLight("Siege camp fill", Quaternion.Euler(20f, 40f - 180f, 0f), 0.4f, new Color(0.78f, 0.86f, 1f));
        }

        private void AddLight(string name, Quaternion rotation, float intensity, Color color)
        {
            var o = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            o.transform.SetParent(_root.transform, false);
            o.transform.localRotation = rotation;
            var light = o.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
            // The lights affect only layer 31, which is where the view's objects are.
            light.cullingMask = int.MinValue;
        }

        /// <summary>
        /// Where attacking engine slot <paramref name="slot"/> stands in this view: artillery at its
        /// fixed position, a siege tower in its lane, the ram at the gate.
        /// </summary>
        public static Vector3 AttackerSlot(int slot)
        {
            // Slots 0–3 are artillery, 4 is the left tower, 5 is the right tower, and any higher
            // slot is the ram.
            if (slot < 4) return SiegeLayout.ArtilleryPositions[slot] + Vector3.up * 2.5f;
            if (slot < 6)
            {
                float lane = SiegeLayout.TowerLaneX(slot == 4 ? -1 : 1);
                return new Vector3(lane, 13.2f, SiegeLayout.TowerStartCenter);
            }
            return new Vector3(0f, 5f, -64.7f);    // the ram, standing at the gate
        }

        /// <summary>Where defender slot <paramref name="slot"/> stands in this view: inside a drum, centred.</summary>
        public static Vector3 DefenderSlot(int slot) { return new Vector3(SiegeLayout.DrumXs[Mathf.Clamp(slot, 0, 3)], 13f, -5.5f); }

        /// <summary>Where the left (-1) or right (+1) length of the wall stands, at its man's height.</summary>
        public static Vector3 WallSection(int side) { return new Vector3(side < 0 ? -42f : 42f, 11f, -2.5f); }

        /// <summary>The viewport point a view-local point appears at in <paramref name="view"/>, or false when it is behind the camera.</summary>
        public bool Project(Vector3 local, Rect view, out Vector2 at)
        {
            at = default;
            if (_texture == null) return false;
            var world = _root.transform.TransformPoint(local);
            var viewport = _camera.WorldToViewportPoint(world);
            // A depth of zero or less means the point is behind the camera.
            if (viewport.z <= 0f) return false;
            // Viewport y grows upward while GUI y grows downward, hence the flip.
            at = new Vector2(view.x + viewport.x * view.width, view.y + (1f - viewport.y) * view.height);
            return true;
        }

        public void Orbit(float yawDegrees, float pitchDegrees)
        {
            // Yaw is held within ±70° and pitch within 10–70°.
            _yaw = Mathf.Clamp(_yaw + yawDegrees, -70f, 70f);
            _pitch = Mathf.Clamp(_pitch + pitchDegrees, 10f, 70f);
            _dirty = true;
        }

        public void Zoom(float factor) { _distance = Mathf.Clamp(_distance * factor, 90f, 320f); _dirty = true; }

        public void ResetView() { _yaw = 0f; _pitch = 27f; _distance = 230f; _dirty = true; }

        /// <summary>
        /// Give the camp view this settlement's siege battle: the walls as they stand, the engines
        /// actually there and the owner's banner.  The geometry is rebuilt only when the walls, style
        /// or banner change; engines are put in place on the existing one.
        /// </summary>
        /// <param name="siege">The authoritative siege; its bombardment drives the shot animation.</param>
        public void Show(Core.Campaign.Campaign campaign, SiegeState siege)
        {
            if (_disposed || siege == null) return;
            var options = Options(campaign, siege);
            var signature = Signature(siege.Id, options);
            // Only the in-place path marks the view dirty here, since Rebuild already sets _dirty
            // itself.
            if (signature != _signature)
            {
                string structure = Structure(siege.Id, options);
                bool kept = false;
                // A change of walls, style or banner, or engines that cannot be set in place, rebuild.
                if (_geometry == null || structure != _structure || !ApplyEngines(options))
                {
                    _structure = structure;
                    Rebuild(options);
                    kept = true;
                }
                _signature = signature;
                if (!kept) _dirty = true;
            }
            // This runs on every call, even when nothing changed, because it watches the
            // bombardment clock.
            Volleys(siege.Works);
        }

        // The shape the geometry is built from, so a change of walls, style or banner rebuilds and a
        // change of engines does not.
        private static string Structure(string siegeId, SiegeBuildOptions o)
        {
            // Unlike Signature, this leaves out towers, ram and artillery, so that engine changes
            // alone do not rebuild.
            return siegeId + "|" + o.LeftBreach + o.RightBreach + "|" + o.Style + o.Snow + "|" + o.BannerColor;
        }

        /// <summary>
        /// Stand the towers, artillery and ram there are on the existing geometry and take away those
        /// that are gone; false when that cannot be done in place.
        /// </summary>
        private bool ApplyEngines(SiegeBuildOptions options)
        {
            // A tower on a side whose wall is breached is not shown.
            if (!_geometry.SetSiegeTower(-1, options.LeftTower && !options.LeftBreach)) return false;
            if (!_geometry.SetSiegeTower(1, options.RightTower && !options.RightBreach)) return false;
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    // Only slots whose kind changed are touched.
                    if (_shownArtillery[i] != options.Artillery[i])
                    {
                        _geometry.SetAttackerArtillery(i, options.Artillery[i]);
                        _shownArtillery[i] = options.Artillery[i];
                    }
                }
                _geometry.SetRam(options.HasRam);
                // Engines placed in place can bring physics and other layers, so they are prepared
                // again.
                PrepareForView(_geometry.Root);
                return true;
            }
            catch (Exception e)
            {
                BannerlordPlugin.Instance?.Log.LogWarning("[siege] camp view engines: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Remove the scene's physics from the camp view, since only its appearance is wanted, and put
        /// everything on the view's hidden layer.
        /// </summary>
        private static void PrepareForView(GameObject root)
        {
            // DestroyImmediate removes the components now, before the next render, rather than at
            // the end of the frame.
            foreach (var body in root.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            foreach (var collider in root.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = Layer; t.gameObject.hideFlags = HideFlags.HideAndDontSave; }
        }

        /// <summary>The shape of this siege as the battle stages it: breaches, towers, ram, artillery, wall style and banner.</summary>
        internal static SiegeBuildOptions Options(Core.Campaign.Campaign campaign, SiegeState siege)
        {
            var works = siege.Works;
            var place = campaign.State.Settlements.Get(siege.SettlementId);
            var options = new SiegeBuildOptions
            {
                // A wall that has fallen is rubble you climb and walk.
                LeftBreach = works != null && works.LeftWallHealth <= 0,
                RightBreach = works != null && works.RightWallHealth <= 0,
                LeftTower = works != null && works.Attackers.Any(e => e.Slot == 4 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational),
                RightTower = works != null && works.Attackers.Any(e => e.Slot == 5 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational),
                HasRam = works != null && works.Attackers.Any(e => e.Slot == 6 && e.Kind == SiegeEngineKind.BatteringRam && e.IsOperational)
            };
            if (works != null)
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    var engine = works.Attackers.FirstOrDefault(e => e.Slot == slot && e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind));
                    // Kind None is stored where the slot has no working artillery.
                    options.Artillery[slot] = (int)(engine == null ? SiegeEngineKind.None : engine.Kind);
                }
            }
            // Northern and tribal towns stand behind palisades; northern ones in snow.
            string culture = place?.CultureId ?? string.Empty;
            options.Style = culture == "viking" || culture == "tribal" ? SiegeStyle.Palisade : SiegeStyle.Calradic;
            options.Snow = culture == "viking";
            // The banner is the owning clan's colour.
            var owner = place == null ? null : campaign.State.Clans.Get(place.OwnerClanId);
            // Without an owner or a readable colour, the banner keeps its default.
            if (owner != null && ColorUtility.TryParseHtmlString(owner.Color, out var banner)) options.BannerColor = banner;
            return options;
        }

        // Troops are not part of it, so only a change of walls, engines, style or banner shows anew.
        private static string Signature(string siegeId, SiegeBuildOptions o)
        {
            return siegeId + "|" + o.LeftBreach + o.RightBreach + o.LeftTower + o.RightTower + o.HasRam + "|" + string.Join(",", o.Artillery)
                + "|" + o.Style + o.Snow + "|" + o.BannerColor;
        }

        private void Rebuild(SiegeBuildOptions options)
        {
            ClearShots();
            _geometry?.Dispose();
            _geometry = null;
            _dirty = true;
            Error = "";
            // _geometry is assigned only after Build and PrepareForView succeed. A failure
            // therefore leaves it null, Ready false, and Render idle.
            try { var geometry = new SiegeBattleGeometry(); geometry.Build(_root.transform, null, options); PrepareForView(geometry.Root); _geometry = geometry; for (int i = 0; i < 4; i++) _shownArtillery[i] = options.Artillery[i]; }
            catch (Exception e) { Error = "The camp view could not be built: " + e.Message; BannerlordPlugin.Instance?.Log.LogWarning("[siege] camp view failed: " + e); }
        }

        /// <summary>
        /// Shots from what is there now: once per bombardment, from every working piece on each side.
        /// Attackers aim at the first defending piece, else the standing wall; defenders at the first
        /// attacking piece, else a tower or the ram.
        /// </summary>
        private void Volleys(SiegeWorksState works)
        {
            // Forgetting the last reading means the first call after works reappear only records
            // the clock and never fires.
            if (works == null) { _lastBombardment = -1; return; }
            // A fall in BombardmentMinutes since the last call is read as a bombardment having
            // happened. The shots fire from the positions and targets stored on the previous call,
            // so this must run before they are recomputed below.
            if (_lastBombardment >= 0 && works.BombardmentMinutes < _lastBombardment)
            {
                var now = Time.unscaledTime;
                foreach (var from in _attackFrom) Fire(from, _attackTo, now);
                foreach (var from in _defendFrom) Fire(from, _defendTo, now);
            }
            _lastBombardment = works.BombardmentMinutes;
            var attackers = works.Attackers.Where(e => e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind)).OrderBy(e => e.Slot).ToList();
            var defenders = works.Defenders.Where(e => e.IsOperational).OrderBy(e => e.Slot).ToList();
            _attackFrom = attackers.Select(e => AttackerSlot(e.Slot)).ToArray();
            _defendFrom = defenders.Select(e => DefenderSlot(e.Slot)).ToArray();
            var defenderTarget = defenders.FirstOrDefault();
            var attackTarget = attackers.FirstOrDefault()
                ?? works.Attackers.Where(e => e.IsOperational && (e.Kind == SiegeEngineKind.SiegeTower || e.Kind == SiegeEngineKind.BatteringRam)).OrderBy(e => e.Slot).FirstOrDefault();
            // This aims at the left wall unless the left has fallen and the right still stands.
            // For example, with left 0 and right 50 it aims right.
            _attackTo = defenderTarget != null ? DefenderSlot(defenderTarget.Slot) : WallSection(works.LeftWallHealth > 0 || works.RightWallHealth <= 0 ? -1 : 1) + Vector3.down * 2f;
            _defendTo = attackTarget != null ? AttackerSlot(attackTarget.Slot) + Vector3.down * 2f : new Vector3(0f, 0f, -60f);
            // With nothing to aim at, that side does not fire this bombardment.
            if (attackTarget == null) _defendFrom = new Vector3[0];
            if (defenderTarget == null && works.LeftWallHealth <= 0 && works.RightWallHealth <= 0) _attackFrom = new Vector3[0];
        }

        private sealed class Shot { public Vector3 From, To; public float Start, Duration, Arc; }

        private void Fire(Vector3 from, Vector3 to, float now)
        {
            // Once more than 60 shots are pending, new ones are dropped.
            if (_shots.Count > 60) return;
            var distance = Vector3.Distance(from, to);
            // Each start is delayed by up to 0.5 s so a volley is staggered. A 100-unit shot flies
            // for 100/70 ≈ 1.43 s and rises 35 units. Both values are clamped to 1.1–2.4 s and
            // 12–45 units.
            _shots.Add(new Shot { From = from, To = to, Start = now + UnityEngine.Random.Range(0f, 0.5f),
                Duration = Mathf.Clamp(distance / 70f, 1.1f, 2.4f), Arc = Mathf.Clamp(distance * 0.35f, 12f, 45f) });
        }

        /// <summary>The shots in flight, drawn over the texture at each one's own place.</summary>
        public void DrawShots(Rect view)
        {
            if (_shots.Count == 0 || _texture == null) return;
            if (_disc == null) _disc = Disc();
            float now = Time.unscaledTime;
            // This is the camera's focal length in pixels. With a 40° field and a 600 px view, 600
            // / (2 × tan 20°) ≈ 824, so a point at depth z spans 824 / z pixels per world unit.
            float distance = view.height / (2f * Mathf.Tan(FieldOfView / 2f * Mathf.Deg2Rad));
            var old = GUI.color;
            // The loop walks backwards so that RemoveAt does not skip the next shot.
            for (int i = _shots.Count - 1; i >= 0; i--)
            {
                var shot = _shots[i];
                float t = (now - shot.Start) / shot.Duration;
                if (t < 0f) continue;
                // Here burst runs from 0 to 1 over the 0.8 seconds after landing, because (t - 1)
                // × Duration is the number of seconds since landing.
                float burst = t < 1f ? -1f : (t - 1f) * shot.Duration / 0.8f;
                if (burst >= 1f) { _shots.RemoveAt(i); continue; }
                // The height 4 × Arc × t(1 - t) is zero at both ends and peaks at Arc when t =
                // 0.5.
                Vector3 at = t < 1f ? Vector3.Lerp(shot.From, shot.To, t) + Vector3.up * (4f * shot.Arc * t * (1f - t))
                                    : shot.To + Vector3.up * burst * 2f;
                var viewport = _camera.WorldToViewportPoint(_root.transform.TransformPoint(at));
                if (viewport.z <= 0f) continue;
                // In flight a shot is about 0.9 world units in radius and never under 2.5 px. Its
                // burst swells from 2 to 7 units at mid-burst and back.
                float size = t < 1f ? Mathf.Max(2.5f, 0.9f * distance / viewport.z)
                                    : Mathf.Max(4f, (2f + 5f * Mathf.Sin(burst * Mathf.PI)) * distance / viewport.z);
                var p = new Vector2(view.x + viewport.x * view.width, view.y + (1f - viewport.y) * view.height);
                if (!view.Contains(p)) continue;
                // The burst fades from 0.85 alpha to nothing as burst reaches 1.
                GUI.color = t < 1f ? new Color(0.30f, 0.28f, 0.26f, 1f) : new Color(0.72f, 0.64f, 0.52f, 0.85f * (1f - burst));
                GUI.DrawTexture(new Rect(p.x - size, p.y - size, size * 2f, size * 2f), _disc, ScaleMode.StretchToFill, true);
            }
            GUI.color = old;
        }

        private static Texture2D Disc()
        {
            const int n = 32;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "Siege shot disc", hideFlags = HideFlags.HideAndDontSave };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // d is the distance from the texel centre to the disc centre as a fraction of the
                // radius.
                float d = new Vector2(x + 0.5f - n / 2, y + 0.5f - n / 2).magnitude / (n / 2f);
                // The disc is opaque out to 0.75 of the radius and fades to clear at the edge. For
                // example, d = 0.9 gives alpha 102.
                byte a = (byte)(255 * Mathf.Clamp01((1f - d) * 4f));
                px[y * n + x] = new Color32(255, 255, 255, a);
            }
            t.SetPixels32(px);
            t.Apply(false, false);
            return t;
        }

        private void ClearShots() { _shots.Clear(); }

        /// <summary>Render the battle into a texture of the requested size — recreated only when the size changes, and only rendered when something has changed.</summary>
        public void Render(int width, int height)
        {
            if (_disposed || _geometry == null) return;
            // The texture is held within 64–2560 by 64–1600 pixels.
            width = Mathf.Clamp(width, 64, 2560);
            height = Mathf.Clamp(height, 64, 1600);
            if (_texture == null || !_texture.IsCreated() || _texture.width != width || _texture.height != height)
            {
                ReleaseTexture();
                _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "Bannerlord siege camp", hideFlags = HideFlags.HideAndDontSave, antiAliasing = 2,
                    filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                };
                if (!_texture.Create())
                {
                    ReleaseTexture();
                    Error = "The graphics device could not create the camp view.";
                    return;
                }
                _camera.targetTexture = _texture;
                Error = "";
                _dirty = true;
            }
            // When nothing changed, the texture keeps its last image.
            if (!_dirty) return;
            _dirty = false;
            Frame(width / (float)height);

            // Render changes global state, and the fog setting and the active render texture are
            // restored afterwards even if rendering throws.
            var previous = RenderTexture.active;
            var fog = RenderSettings.fog;
            try
            {
                RenderSettings.fog = false;    // the scene's fog is not this view's
                _root.SetActive(true);
                _camera.Render();
            }
            finally
            {
                _root.SetActive(false);
                RenderSettings.fog = fog;
                RenderTexture.active = previous;
            }
        }

        private void Frame(float aspect)
        {
            var target = new Vector3(0f, 4f, -26f);
            // A positive pitch tilts the view downward. At pitch 27 and distance 230 the camera
            // sits about 104 units above the target.
            var viewing = Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.forward;
            _camera.aspect = aspect;
            _camera.transform.localPosition = target - viewing * _distance;
            _camera.transform.localRotation = Quaternion.LookRotation(viewing);
        }

        private void ReleaseTexture()
        {
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _texture = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Setting this first makes repeated Dispose calls return at once.
            _disposed = true;
            ClearShots();
            _geometry?.Dispose();
            _geometry = null;
            ReleaseTexture();
            if (_disc != null) UnityEngine.Object.Destroy(_disc);
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }
    }
}
