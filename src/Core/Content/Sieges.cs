/*
 * The rules of siege works: what each engine costs in time and health, what a volley does, how
 * engineering speeds construction, and how strong a wall section is at each wall level.
 */
using System;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public static class SiegeWorksRules
    {
        /// <summary>Both sides fire a volley this often; a defending catapult deals this per volley.</summary>
        public const double VolleyMinutes = 30, DefenderVolleyDamage = 25, PreparationMinutes = 360;
        /// <summary>Attacker emplacements: four batteries, two towers, the ram; and the defenders' four.</summary>
        public const int AttackerSlots = 7, DefenderSlots = 4;

        public static string Name(SiegeEngineKind kind)
        {
            switch (kind)
            {
                case SiegeEngineKind.Ballista: return "Ballista";
                case SiegeEngineKind.Catapult: return "Catapult";
                case SiegeEngineKind.Trebuchet: return "Trebuchet";
                case SiegeEngineKind.SiegeTower: return "Siege tower";
                case SiegeEngineKind.BatteringRam: return "Battering ram";
                default: return "Nothing";
            }
        }

        public static bool IsArtillery(SiegeEngineKind kind) { return kind == SiegeEngineKind.Ballista || kind == SiegeEngineKind.Catapult || kind == SiegeEngineKind.Trebuchet; }

        /// <summary>Minutes of work at a construction rate of 1.</summary>
        public static double BuildMinutes(SiegeEngineKind kind)
        {
            switch (kind)
            {
                case SiegeEngineKind.Ballista: return 240;
                case SiegeEngineKind.Catapult: return 360;
                case SiegeEngineKind.Trebuchet: return 600;
                case SiegeEngineKind.SiegeTower: return 480;
                case SiegeEngineKind.BatteringRam: return 360;
                default: return 0;
            }
        }

        public static double MaxHealth(SiegeEngineKind kind)
        {
            switch (kind)
            {
                case SiegeEngineKind.Ballista: return 200;
                case SiegeEngineKind.Catapult: return 300;
                case SiegeEngineKind.Trebuchet: return 400;
                case SiegeEngineKind.SiegeTower: return 500;
                case SiegeEngineKind.BatteringRam: return 600;
                default: return 0;
            }
        }

        /// <summary>A volley's damage to an engine, and to a wall section once no defender engine works.</summary>
        public static double EngineDamage(SiegeEngineKind kind) { return kind == SiegeEngineKind.Ballista ? 60 : kind == SiegeEngineKind.Catapult ? 40 : kind == SiegeEngineKind.Trebuchet ? 30 : 0; }
        public static double WallDamage(SiegeEngineKind kind) { return kind == SiegeEngineKind.Ballista ? 10 : kind == SiegeEngineKind.Catapult ? 40 : kind == SiegeEngineKind.Trebuchet ? 90 : 0; }

        /// <summary>Exposed frames take more from the defenders' artillery.</summary>
        public static double IncomingDamageMultiplier(SiegeEngineKind kind) { return kind == SiegeEngineKind.SiegeTower ? 1.5 : kind == SiegeEngineKind.Trebuchet ? 1.25 : 1; }

        /// <summary>Engineering skill 0 builds at ×1, 100 at ×2, 300 at ×4.</summary>
        public static double EngineeringSpeed(int engineering) { return 1 + Math.Max(0, engineering) / 100.0; }
        public static double AttackerConstructionRate(int skill) { return EngineeringSpeed(skill); }

        /// <summary>Minutes left to build an engine at a rate, from the progress already made.</summary>
        public static double AttackerBuildMinutes(SiegeEngineKind kind, double rate, double progress) { return Math.Max(0, BuildMinutes(kind) - progress) / Math.Max(1e-9, rate); }

        /// <summary>Each wall level past the first adds half again: 1000, 1500, 2000.</summary>
        public static double WallMaxHealthFor(int wallLevel) { return 1000 * (1 + 0.5 * (Math.Max(1, wallLevel) - 1)); }
    }
}
