using Landfall.TABS;
using Pathfinding;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using static TabsBannerlord.SiegePresentation.SiegeEngines;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
sealed partial class BattleSession
{
    /// <summary>
    /// Siege role a unit can hold; private to BattleSession.
    /// </summary>
    private enum SiegeJob
    {
        /// <summary>
        /// Value zero, so any unassigned SiegeJob field or default(SiegeJob) reads as Native.
        /// </summary>
        Native,
        RamCrew,
        GateCrew,
        TowerCrew,
        TowerEscort,
        Ladder,
        Breach,
        Gate,
        FiringLine,
        Reserve,
        WallPost,
        LadderGuard,
        TowerGuard,
        GateGuard,
        BreachGuard,
        CourtyardReserve,
        Keep,
        Sally,
        Hunt
    }
}
}
