/*
 * Sets up a battle's scene from the campaign clock. DayNight turns a minute count into a time of
 * day, a 0..1 daylight level and a phase name. BattleLighting.Apply uses the hour and daylight to
 * scale and tint every directional light and the flat ambient, and it may place point lamps.
 * BattleHorizon builds a ring of sphere hills that Update keeps under the camera. ArrowFlame adds
 * an orange point light to arrow projectiles. Both BattleLighting and BattleHorizon remember what
 * they change or create, and their Dispose methods restore the render settings and destroy the
 * created objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin
{
    /// <summary>The campaign clock's day: the minute of the day, how light it is (0..1), and its name.</summary>
    internal static class DayNight
    {
        const int Day = 24 * 60;
        /// <summary>
        /// The double modulo keeps the result in 0..1439 even for negative minutes. For example,
        /// -30 gives -30 + 1440 = 1410, which is 23:30.
        /// </summary>
        public static int TimeOfDay(long minute) => (int)(((minute % Day) + Day) % Day);

        /// <summary>Full light from 7:00 to 18:00, dark from 20:00 to 5:00, shading between.</summary>
        public static double Daylight(long minute)
        {
            double hour = TimeOfDay(minute) / 60d;
            if (hour >= 7 && hour <= 18) return 1;
            // This is the dawn ramp from 5:00 to 7:00, so 6:00 gives 0.5. The dusk ramp below
            // mirrors it, so 19:00 also gives 0.5.
            if (hour >= 5 && hour < 7) return (hour - 5) / 2;
            if (hour > 18 && hour <= 20) return (20 - hour) / 2;
            return 0;
        }

        public static string Phase(long minute)
        {
            double hour = TimeOfDay(minute) / 60d;
            // Phase boundaries differ from the daylight ones: 5–7 is Dawn, 7–12 Morning, 12–17
            // Afternoon, 17–20 Dusk, and everything else is Night.
            return hour < 5 ? "Night" : hour < 7 ? "Dawn" : hour < 12 ? "Morning" : hour < 17 ? "Afternoon" : hour < 20 ? "Dusk" : "Night";
        }
    }

    /// <summary>Fire arrows: which projectiles burn, and the flame put on them.</summary>
    internal static class ArrowFlame
    {
        public const string ShaderName = "Legacy Shaders/Particles/Additive";

        /// <summary>
        /// Only objects with a ProjectileHit, an "arrow" name (any case) and no child named Flame
        /// qualify; the Flame check stops Light from adding a second flame.
        /// </summary>
        public static bool Takes(GameObject projectile) =>
            projectile != null && projectile.GetComponent<ProjectileHit>() != null && projectile.name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0
            && projectile.transform.Find("Flame") == null;

        public static void Light(GameObject projectile)
        {
            var flame = new GameObject("Flame");
            // With worldPositionStays false, the flame sits at the projectile's own origin and
            // moves with it.
            flame.transform.SetParent(projectile.transform, false);
            var light = flame.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.intensity = 1.5f;
            light.range = 4f;
        }
    }

    /// <summary>A battle's light for the hour: the sun and ambient dimmed with the daylight, lamps lit when dark;
    /// everything changed is put back on Dispose.</summary>
    internal sealed class BattleLighting
    {
        /// <summary>
        /// Each directional light is stored with its original intensity and colour so that Dispose
        /// can put them back.
        /// </summary>
        readonly List<(Light Light, float Intensity, Color Color)> _suns = new List<(Light, float, Color)>();
        readonly List<GameObject> _lamps = new List<GameObject>();
        AmbientMode _mode;
        Color _ambient, _sky, _equator, _ground;
        public string Report { get; private set; } = "";

        public static BattleLighting Apply(float hour, float daylight, List<Vector3> lamps, Transform parent, string clock, float lampFloor)
        {
            var lighting = new BattleLighting
            {
                _mode = RenderSettings.ambientMode, _ambient = RenderSettings.ambientLight, _sky = RenderSettings.ambientSkyColor,
                _equator = RenderSettings.ambientEquatorColor, _ground = RenderSettings.ambientGroundColor,
            };
            daylight = Mathf.Clamp01(daylight);
            // Evening and dawn light is warmer; night keeps a blue moonlight of 15 %.
            var tint = Color.Lerp(new Color(0.45f, 0.5f, 0.75f), hour < 9f || hour > 16f ? new Color(1f, 0.8f, 0.6f) : Color.white, daylight);
            // Strength runs from 0.15 at full dark to 1, so daylight 0.5 gives 0.575.
            float strength = Mathf.Lerp(0.15f, 1f, daylight);
            foreach (var light in Object.FindObjectsOfType<Light>().Where(l => l.type == LightType.Directional))
            {
                lighting._suns.Add((light, light.intensity, light.color));
                // Intensity is multiplied by the strength and the colour is replaced by the tint.
                light.intensity *= strength;
                light.color = tint;
            }
            // In flat mode, ambientLight alone colours the scene. The sky, equator and ground
            // colours are not changed here; they are only restored on Dispose.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = lighting._ambient * strength;
            // Lamps are made when daylight is at most 0.5 or when lampFloor is positive. A null
            // spot list gives no lamps.
            if (daylight <= 0.5f || lampFloor > 0f)
                foreach (var spot in lamps ?? new List<Vector3>())
                {
                    var lamp = new GameObject("Battle lamp");
                    if (parent != null) lamp.transform.SetParent(parent, true);
                    lamp.transform.position = spot;
                    var light = lamp.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(1f, 0.65f, 0.35f);
                    light.range = 14f;
                    // For example, daylight 0.25 gives 1.6 * 0.75 = 1.2. At full daylight with a
                    // floor of 0.5, the intensity is 0.5.
                    light.intensity = Mathf.Max(lampFloor, 1.6f * (1f - daylight));
                    lighting._lamps.Add(lamp);
                }
            lighting.Report = clock + ": daylight " + (daylight * 100f).ToString("0") + " %, " + lighting._suns.Count + " sun(s) dimmed, " + lighting._lamps.Count + " lamp(s)";
            return lighting;
        }

        public void Dispose()
        {
            // Lights destroyed since Apply compare equal to null and are skipped.
            foreach (var (light, intensity, color) in _suns) if (light != null) { light.intensity = intensity; light.color = color; }
            _suns.Clear();
            // Created lamps are destroyed, and the list is cleared.
            foreach (var lamp in _lamps) if (lamp != null) Object.Destroy(lamp);
            _lamps.Clear();
            RenderSettings.ambientMode = _mode;
            RenderSettings.ambientLight = _ambient;
            RenderSettings.ambientSkyColor = _sky;
            RenderSettings.ambientEquatorColor = _equator;
            RenderSettings.ambientGroundColor = _ground;
        }
    }

    /// <summary>The far country round a battlefield: a ring of low hills in the land's colour, kept centred on the camera.</summary>
    internal sealed class BattleHorizon
    {
        internal enum Land { Grass, Snow, Sand, Swamp, Ash, ViklandSnowy, CalradiaGreenStone }

        const int Hills = 24;
        const float Radius = 420f;
        GameObject _root;
        Vector3 _origin;
        public string Report { get; private set; } = "";

        public static BattleHorizon Create(Vector3 origin, Transform parent, Land land, int seed)
        {
            var horizon = new BattleHorizon { _origin = origin, _root = new GameObject("Battle horizon") };
            if (parent != null) horizon._root.transform.SetParent(parent, true);
            horizon._root.transform.position = origin;
            // The random generator is seeded, so the same seed gives the same hill sizes and
            // shades.
            var random = new System.Random(seed);
            var colour = Colour(land);
            for (int i = 0; i < Hills; i++)
            {
                // The 24 hills are spaced evenly, 15 degrees apart.
                float angle = i * Mathf.PI * 2f / Hills;
                var hill = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                hill.name = "Far hill " + i;
                var collider = hill.GetComponent<Collider>();
                // The sphere's collider is removed, so the far hills take no part in physics.
                if (collider != null) Object.Destroy(collider);
                hill.transform.SetParent(horizon._root.transform, false);
                // Widths fall in 90–170 units and heights in 20–65.
                float width = 90f + (float)random.NextDouble() * 80f, height = 20f + (float)random.NextDouble() * 45f;
                // Each hill is sunk by 30 % of its height, so only a low cap shows above the root.
                hill.transform.localPosition = new Vector3(Mathf.Cos(angle) * Radius, -height * 0.3f, Mathf.Sin(angle) * Radius);
                hill.transform.localScale = new Vector3(width, height, width);
                var renderer = hill.GetComponent<Renderer>();
                // Each hill's colour is the land colour times a shade between 0.85 and 1.15.
                if (renderer != null && renderer.material != null) renderer.material.color = colour * (0.85f + 0.3f * (float)random.NextDouble());
            }
            horizon.Report = "far country: " + Hills + " hills of " + land + " at " + Radius.ToString("0") + " m";
            return horizon;
        }

        static Color Colour(Land land)
        {
            switch (land)
            {
                // Snow and ViklandSnowy share one colour, and Grass falls to the default green.
                case Land.Snow: case Land.ViklandSnowy: return new Color(0.85f, 0.88f, 0.92f);
                case Land.Sand: return new Color(0.78f, 0.68f, 0.48f);
                case Land.Swamp: return new Color(0.3f, 0.36f, 0.25f);
                case Land.Ash: return new Color(0.28f, 0.26f, 0.25f);
                case Land.CalradiaGreenStone: return new Color(0.42f, 0.5f, 0.36f);
                default: return new Color(0.38f, 0.52f, 0.3f);
            }
        }

        /// <summary>Keeps the ring round the camera so it is never reached.</summary>
        public void Update()
        {
            var camera = Camera.main;
            if (_root == null || camera == null) return;
            var at = camera.transform.position;
            // Only x and z follow the camera; the ring keeps its original height.
            _root.transform.position = new Vector3(at.x, _origin.y, at.z);
        }

        public void Dispose()
        {
            // Destroying the root also destroys every hill parented to it.
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }
    }
}
