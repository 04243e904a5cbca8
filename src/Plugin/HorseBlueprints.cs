/*
 * Builds per-hero horse blueprints by cloning the game's blueprint with id "horse" and adjusting
 * it from a MountSpec. Once units are spawned, it finds the horse carrying a given rider and
 * recolours it from a fixed coat palette. AvailabilityReason tells callers whether the database is
 * ready and the horse blueprint exists, both of which Build relies on.
 */
using System.Linq;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>Heroes' horses: a copy of the game's horse shaped by the hero's mount, finding it under its
    /// rider once spawned, and its coat colour.</summary>
    internal static class HorseBlueprints
    {
        const string HorseId = "horse";
        /// <summary>
        /// Tint picks from these eight colours by coat number.
        /// </summary>
        static readonly Color[] Coats =
        {
            new Color(0.45f, 0.3f, 0.18f), new Color(0.2f, 0.13f, 0.08f), new Color(0.08f, 0.07f, 0.06f), new Color(0.75f, 0.72f, 0.66f),
            new Color(0.6f, 0.45f, 0.25f), new Color(0.5f, 0.48f, 0.45f), new Color(0.85f, 0.8f, 0.6f), new Color(0.35f, 0.2f, 0.12f),
        };

        /// <summary>Why no horse can be built, or "" when one can.</summary>
        public static string AvailabilityReason() => !TabsAdapter.DatabaseReady ? "the unit database is still loading"
            : TabsAdapter.Blueprint(HorseId) == null ? "no horse among the game's units" : "";

        public static UnitBlueprint Build(MountSpec mount, string heroId)
        {
            var horse = TabsAdapter.CloneBlueprint(TabsAdapter.Blueprint(HorseId));
            horse.name = "Bannerlord horse " + heroId + " " + (mount?.Name ?? "");
            // DontSave keeps the runtime clone from being saved with a scene.
            horse.hideFlags = HideFlags.DontSave;
            if (mount != null)
            {
                // Zero or negative values leave the cloned horse's own stats. Size multiplies the
                // existing multiplier, so 1.0 with Size 1.2 gives 1.2, and Heavy raises the mass
                // multiplier by half.
                if (mount.HitPoints > 0) horse.health = (float)mount.HitPoints;
                if (mount.Size > 0) horse.sizeMultiplier *= (float)mount.Size;
                if (mount.Heavy) horse.massMultiplier *= 1.5f;
            }
            return horse;
        }

        /// <summary>The horse carrying rider: the unit whose riders hold it, else the nearest of the blueprint.</summary>
        public static Unit FindMount(Unit rider, UnitBlueprint blueprint)
        {
            if (rider == null) return null;
            var units = Object.FindObjectsOfType<Unit>().Where(u => u != null && u != rider).ToList();
            // The first choice is the unit whose RiderHolder lists the rider's game object; "==
            // true" treats a unit without a holder as no match.
            var carrier = units.FirstOrDefault(u => u.GetComponent<RiderHolder>()?.riders.Contains(rider.gameObject) == true);
            if (carrier != null) return carrier;
            // The fallback is the nearest unit of the same blueprint strictly within 3 units of
            // the rider, comparing squared distances against 9.
            return units.Where(u => u.unitBlueprint == blueprint && (u.transform.position - rider.transform.position).sqrMagnitude < 9f)
                .OrderBy(u => (u.transform.position - rider.transform.position).sqrMagnitude).FirstOrDefault();
        }

        public static void Tint(Unit horse, int coat)
        {
            if (horse == null) return;
            // The double modulo maps any integer, negatives included, into the palette: coat -3
            // gives index 5, and coat 10 gives 2.
            var colour = Coats[((coat % Coats.Length) + Coats.Length) % Coats.Length];
            // Every child renderer gets the same colour.
            foreach (var renderer in horse.GetComponentsInChildren<Renderer>())
                if (renderer != null && renderer.material != null) renderer.material.color = colour;
        }
    }
}
