/*
 * The battle rules a commit reads: loot, renown and experience per enemy tier downed.
 */
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    public sealed partial class CampaignRules
    {
        /// <summary>Whether a downed hero can die; the campaign's own setting may allow it too.</summary>
        public bool HeroesCanDie;
        public double LootPerEnemyTier = 10, RenownPerEnemyTier = 0.5, XpPerEnemyTier = 10;
        /// <summary>A reserve that never reached the field takes this share of a fighter's experience.</summary>
        public double ReserveXpFactor = 0.5;
    }
}
