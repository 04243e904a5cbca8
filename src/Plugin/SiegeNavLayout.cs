/*
 * Stores tower and breach flags for each side; a negative side means left, and a tower counts only
 * where that side has no breach.
 */
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    internal sealed class SiegeNavLayout
    {
        public bool LeftTower, RightTower;
        public bool LeftBreach = true, RightBreach = true;
        public SiegeStyle Style;

        public bool HasTower(int side) => side < 0 ? LeftTower && !LeftBreach : RightTower && !RightBreach;
        public bool HasBreach(int side) => side < 0 ? LeftBreach : RightBreach;
    }
}
