using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using TabsBannerlord.MapView;

namespace TabsBannerlord.MapView
{
    /// <summary>
    /// The campaign map seen from above: world units to map pixels through pan (the world point
    /// at the centre), zoom (pixels per world unit) and yaw (degrees). The ground is a plain
    /// texture (no terrain art ships), lit by the day-night colour; the interface draws
    /// settlements, parties and paths over it through Project.
    /// </summary>
    internal sealed class CampaignMapView : IDisposable
    {
        readonly WorldDef _world;
        Texture2D _texture;
        Vector2 _pan, _size = new Vector2(1, 1);
        float _zoom = 28f, _yaw, _scale = 1f;
        Color _light = Color.white, _drawnLight;
        bool _dirty = true;
        readonly Dictionary<string, (Vec2 At, Color Color, bool Own, bool Known)> _parties = new Dictionary<string, (Vec2, Color, bool, bool)>();

        internal CampaignMapView(WorldDef world) { _world = world ?? throw new ArgumentNullException(nameof(world)); }

        internal Texture2D Texture => _texture;
        internal bool NeedsRender => _dirty || _texture == null;
        internal float MaximumZoom => 80f;
        internal float MinimumZoom(Vector2 size) => Mathf.Max(size.x / (float)_world.Width, size.y / (float)_world.Height) * 0.8f;

        internal Vector2 ClampFocus(Vector2 focus)
            => new Vector2(Mathf.Clamp(focus.x, 0f, (float)_world.Width), Mathf.Clamp(focus.y, 0f, (float)_world.Height));

        internal void Configure(Vector2 pan, float zoom, float yaw, Vector2 size, float scale)
        {
            if (pan == _pan && zoom == _zoom && yaw == _yaw && size == _size && scale == _scale) return;
            _pan = pan; _zoom = zoom; _yaw = yaw; _size = size; _scale = scale;
            _dirty = true;
        }

        internal void SetLight(Color light) { _light = light; if (light != _drawnLight) _dirty = true; }

        /// <summary>A world point to map-local pixels; lift raises it by that many world units.</summary>
        internal Vector2 Project(Vec2 p, float lift)
        {
            float a = _yaw * Mathf.Deg2Rad, dx = (float)p.X - _pan.x, dy = (float)p.Y - _pan.y;
            float rx = dx * Mathf.Cos(a) - dy * Mathf.Sin(a), ry = dx * Mathf.Sin(a) + dy * Mathf.Cos(a);
            return new Vector2(_size.x / 2f + rx * _zoom, _size.y / 2f + ry * _zoom - lift * _zoom);
        }

        /// <summary>A map-local pixel back to the world; false outside the world.</summary>
        internal bool TryPick(Vector2 local, out Vec2 world)
        {
            float a = -_yaw * Mathf.Deg2Rad, rx = (local.x - _size.x / 2f) / _zoom, ry = (local.y - _size.y / 2f) / _zoom;
            world = new Vec2(_pan.x + rx * Mathf.Cos(a) - ry * Mathf.Sin(a), _pan.y + rx * Mathf.Sin(a) + ry * Mathf.Cos(a));
            return world.X >= 0 && world.Y >= 0 && world.X <= _world.Width && world.Y <= _world.Height;
        }

        /// <summary>How far the focus moves for a drag of this many pixels (the ground follows the pointer).</summary>
        internal Vector2 PanDelta(Vector2 pixels)
        {
            float a = -_yaw * Mathf.Deg2Rad, rx = -pixels.x / _zoom, ry = -pixels.y / _zoom;
            return new Vector2(rx * Mathf.Cos(a) - ry * Mathf.Sin(a), rx * Mathf.Sin(a) + ry * Mathf.Cos(a));
        }

        internal void BeginParties() => _parties.Clear();
        internal void ShowParty(string id, Vec2 at, Color color, bool own, bool known) => _parties[id] = (at, color, own, known);
        internal void EndParties() { }

        internal void Render()
        {
            int w = Mathf.Max(1, Mathf.RoundToInt(_size.x * _scale / 8f)), h = Mathf.Max(1, Mathf.RoundToInt(_size.y * _scale / 8f));
            if (_texture == null || _texture.width != w || _texture.height != h)
            {
                if (_texture != null) UnityEngine.Object.Destroy(_texture);
                _texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Campaign map", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            }
            var land = new Color(0.46f, 0.5f, 0.33f) * _light;
            var sea = new Color(0.2f, 0.32f, 0.4f) * _light;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    _texture.SetPixel(x, h - 1 - y, TryPick(new Vector2((x + 0.5f) * _size.x / w, (y + 0.5f) * _size.y / h), out _) ? land : sea);
            _texture.Apply();
            _drawnLight = _light;
            _dirty = false;
        }

        /// <summary>Frees the texture while the map is not shown; the next Render makes it again.</summary>
        internal void Suspend()
        {
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
            _dirty = true;
        }

        public void Dispose() => Suspend();
    }
}

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// A party's walking figure on the map. A figure needs the unit's model, which this build
    /// does not load, so Show reports false and the map draws the party's plain token instead.
    /// </summary>
    internal sealed class MapHeroFigure : IDisposable
    {
        readonly string _name;
        readonly float _scale;
        internal MapHeroFigure() : this("Hero", 0.1f) { }
        internal MapHeroFigure(string name, float scale) { _name = name; _scale = scale; }

        internal bool Shown { get; private set; }
        /// <summary>Height of the figure's head above its feet, in world units.</summary>
        internal float HeadLift => _scale * 12f;

        internal bool NeedsBuild(Campaign c, Hero hero) => false;
        internal bool NeedsBuild(UnitDef unit, Landfall.TABS.Team team) => false;

        internal bool Show(CampaignMapView view, Campaign c, Hero hero, Vec2 at, bool moving, Vec2 toward, float yaw, float dt, bool chasing = false, bool followTerrain = true)
            => Shown = false;

        internal bool ShowUnit(CampaignMapView view, Campaign c, UnitDef unit, Landfall.TABS.Team team, Vec2 at, bool moving, Vec2 toward, float yaw, float dt)
            => Shown = false;

        internal void Hide() => Shown = false;
        public void Dispose() => Shown = false;
    }

    /// <summary>
    /// A hero's portrait view for the wardrobe, encyclopedia and conversations. No figure model
    /// loads in this build, so the texture is a plain backdrop; Error says why.
    /// </summary>
    internal sealed class HeroPreview : IDisposable
    {
        Texture2D _texture;
        float _yaw;
        internal bool Ready { get; private set; }
        internal Texture2D Texture => _texture;
        internal string Error { get; private set; } = "";

        internal void Show(Campaign c, Hero hero, double size)
        {
            Error = hero == null ? "Nobody to show." : "";
            // The person as they look now (body, outfit, clothing); what stops that is said in its place.
            try { if (hero != null) HeroEquipmentBlueprints.PreviewAppearance(c, hero, out _, out _); }
            catch (InvalidOperationException e) { Error = e.Message; }
            Ready = Error.Length == 0;
        }

        internal void Render(int w, int h)
        {
            if (!Ready || _texture != null && _texture.width == w && _texture.height == h) return;
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = new Texture2D(Mathf.Max(1, w / 16), Mathf.Max(1, h / 16)) { name = "Hero preview", hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < _texture.height; y++)
                for (int x = 0; x < _texture.width; x++)
                    _texture.SetPixel(x, y, Color.Lerp(new Color(0.16f, 0.12f, 0.09f), new Color(0.32f, 0.25f, 0.18f), (float)y / _texture.height));
            _texture.Apply();
        }

        internal void Rotate(float yaw) => _yaw = Mathf.Repeat(_yaw + yaw, 360f);
        internal void ResetView() => _yaw = 0f;

        public void Dispose()
        {
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
            Ready = false;
        }
    }

    /// <summary>
    /// The sandbox maps screen's preview: a flat sketch of the chosen battlefield's ground and
    /// light (the real battlefield is only built when it is launched).
    /// </summary>
    internal sealed class SandboxMapPreview : IDisposable
    {
        Texture2D _texture;
        SandboxMapOptions _want, _drawn;
        internal Texture2D Texture => _texture;
        internal string Error => "";
        internal bool Pending => _want != null && !Same(_want, _drawn);

        internal void Want(SandboxMapOptions options) => _want = (SandboxMapOptions)options.Clone();

        static bool Same(SandboxMapOptions a, SandboxMapOptions b)
            => b != null && a.Kind == b.Kind && a.Snow == b.Snow && a.Ground == b.Ground && a.Hour == b.Hour && a.Timber == b.Timber && a.Seed == b.Seed
                && a.River == b.River && a.Hill == b.Hill && a.Flavor == b.Flavor;

        internal void Render(int w, int h)
        {
            if (!Pending && _texture != null) return;
            SandboxMapOptions o = _want ?? new SandboxMapOptions();
            w = Mathf.Max(1, w / 8); h = Mathf.Max(1, h / 8);
            if (_texture == null || _texture.width != w || _texture.height != h)
            {
                if (_texture != null) UnityEngine.Object.Destroy(_texture);
                _texture = new Texture2D(w, h) { name = "Sandbox preview", hideFlags = HideFlags.HideAndDontSave };
            }
            Color ground = o.Snow || o.Ground == FieldGround.Snow ? new Color(0.9f, 0.92f, 0.95f)
                : o.Ground == FieldGround.Sand ? new Color(0.82f, 0.74f, 0.5f) : o.Ground == FieldGround.Swamp ? new Color(0.33f, 0.4f, 0.28f)
                : o.Ground == FieldGround.Ash ? new Color(0.3f, 0.28f, 0.27f) : o.Flavor == FieldFlavor.Autumn ? new Color(0.62f, 0.48f, 0.24f) : new Color(0.42f, 0.56f, 0.3f);
            float light = o.Hour >= 22 || o.Hour < 5 ? 0.35f : o.Hour >= 18 ? 0.7f : 1f;
            Color wall = o.Timber ? new Color(0.45f, 0.32f, 0.2f) : new Color(0.62f, 0.6f, 0.56f);
            bool walled = o.Kind != SandboxMapKind.Field && o.Kind != SandboxMapKind.Arena;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = ground;
                    if (walled && y > h * 0.55f && y < h * 0.62f) c = wall;
                    if (o.Kind == SandboxMapKind.Field && o.River && Mathf.Abs(x - w * 0.5f - Mathf.Sin(y * 0.2f + o.Seed) * w * 0.05f) < w * 0.03f) c = new Color(0.25f, 0.4f, 0.55f);
                    if (o.Kind == SandboxMapKind.Arena && (new Vector2(x - w / 2f, (y - h / 2f) * 2f)).magnitude < h * 0.8f) c = new Color(0.72f, 0.62f, 0.44f);
                    _texture.SetPixel(x, y, c * light);
                }
            _texture.Apply();
            _drawn = o;
        }

        public void Dispose()
        {
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null; _drawn = null;
        }
    }
}
