/*
 * Plain data about a siege or other threat to a fortress, naming the attacking party and both
 * factions.
 */
namespace TabsBannerlord.Core.Campaign
{
    // A threatened fortress, its attacker and the two sides involved.
    public sealed class AidSituation
    {
        public State.Settlement Settlement;
        public bool IsSiege;
        public State.Party Attacker;
        public string AttackerFaction = "", DefenderFaction = "", AttackerName = "", DefenderName = "";
    }
}
