/*
 * Declares the nested data types the campaign UI shares: a refresh record for HUD panels, the
 * mutable state of one forging attempt at the anvil, a GUIStyle record, and enums that pick the
 * tab or pending action for the developer, smithy, stable, council, realm, siege and family views.
 * The types hold data only and contain no behaviour.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Per-panel refresh bookkeeping: whether the content is current, when it is next due, and
        /// an opaque version object kept for comparison.
        /// </summary>
        internal sealed class HudPanel
        {
            public bool Valid;
            public float NextRefresh;
            public object Version;
        }

        /// <summary>
        /// Heat is the enum's zero value, so a newly created AnvilWork has Phase set to Heat until
        /// something assigns another phase.
        /// </summary>
        internal enum AnvilPhase
        {
            Heat,
            Hammer,
            Quench,
            Done
        }

        /// <summary>The developer window's top-level tabs.</summary>
        internal enum DeveloperTab
        {
            Siege,
            Field,
            Clan,
            Party,
            World,
            Diplomacy,
        }

        /// <summary>
        /// Mutable record of one forging attempt. Its string fields start empty rather than null,
        /// while Parts starts as four null entries.
        /// </summary>
        internal sealed class AnvilWork
        {
            public string SmithId = "";
            public int SmithSkill;
            public string OrderId = "";
            public WeaponClass Class;
            public ForgingSetup Setup;
            public string Name = "";
            public string Title = "";
            public string SmithName = "";
            public string ClassName = "";
            public string[] Parts = new string[4];
            public AnvilPhase Phase;
            public float Clock;
            public float PhaseClock;
            public float InBand;
            public bool Started;

            /// <summary>The player's heat for this work.</summary>
            public float Heat = 0.30f;

            public string HeatWarning = "";

            /// <summary>
            /// Being readonly fixes the list instance only, so its contents can still be added to
            /// or cleared.
            /// </summary>
            public readonly List<float> Offsets = new List<float>();

            // The hammer.
            public float Marker;
            public float Sweep;
            public float Target;
            public float Pause;
            public float FlashTime;
            public Color FlashColour;
            public int Streak;
            public int BestStreak;
            public int Perfects;
            public int Goods;
            public int Misses;
            public float BurstTime;
            public float BurstPower;

            // The quench.
            public float Needle;
            public float PlungeTime;
            public float QuenchOffset = 1f;

            public CommandResult Result;
            /// <summary>
            /// Nullable, so null marks that no quality has been assigned, whereas zero would be a
            /// real value.
            /// </summary>
            public WeaponQuality? Quality;
            public double Score;
            public string Flash = "";
            public bool KeyHeld;
            public bool Holding;
        }

        /// <summary>One council decision the player can act on.</summary>
        internal enum CouncilAction
        {
            /// <summary>
            /// None is the zero value, so a default CouncilAction means no council decision is
            /// selected.
            /// </summary>
            None,
            Vote,
            Policy,
            Fief,
            Gift,
            Recruit,
            Expel,
            ProposeWar,
            ProposePeace,
            Law
        }

        internal enum FamilyOrigin
        {
            /// <summary>
            /// Map is the zero value and therefore the default origin.
            /// </summary>
            Map,
            Realm,
            Characters
        }

        internal enum RealmAction
        {
            /// <summary>
            /// None is the zero value, so a default RealmAction selects no action.
            /// </summary>
            None,
            Found,
            Secede,
            War,
            Peace
        }

        internal enum SiegeReviewAction
        {
            None,
            Assault,
            Surrender
        }

        internal enum SiegeTestMode
        {
            Attack,
            Defend,
            Camp
        }

        internal enum SmithyTab
        {
            Forge,
            Refine,
            Smelt,
            Orders
        }

        internal enum StableTab
        {
            Herd,
            Market,
            Stud
        }

        /// <summary>
        /// As a struct, a StyleRole read out of a collection is a copy, so changing the copy's
        /// fields leaves the stored entry unchanged.
        /// </summary>
        internal struct StyleRole
        {
            public GUIStyle Style;
            public int State;
            public int Colour;
            public int Texture;
        }
    }
}
