/*
 * Holds a developer test field battle: terrain settings, player and enemy sides, and a Defend
 * flag. Copy passes Defend over directly and builds the site and both sides through their own Copy
 * methods.
 */
using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Core.Diagnostics
{
    public sealed class DeveloperFieldSetup
    {
        public FieldSite Site = new FieldSite { Seed = 1, Relief = 0.30, Trees = 0.35, Rocks = 0.20, Road = true, Hill = true, HillSide = 1 };
        public DeveloperSiegeSide Player = new DeveloperSiegeSide();
        public DeveloperSiegeSide Enemy = new DeveloperSiegeSide();
        public bool Defend;

        public DeveloperFieldSetup Copy()
        {
            return new DeveloperFieldSetup { Defend = Defend, Site = Site.Copy(), Player = Player.Copy(), Enemy = Enemy.Copy() };
        }
    }
}
