using System;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>A fixed battlefield for the developer's test fights; null in a real campaign.</summary>
        public FieldSite FieldSiteOverride;
        public bool FireArrows => Settings.FireArrows;
        public bool CutScenes => Settings.CutScenes;
        public void SetFireArrows(bool on) { Settings.FireArrows = on; State.Touch(); }
        public void SetCutScenes(bool on) { Settings.CutScenes = on; State.Touch(); }

        /// <summary>Damage a combatant deals: a hero's own perks for their weapon, a troop's party perks for its role.</summary>
        public double CombatantDamageMultiplier(Combatant c)
        {
            if (c == null) return 1;
            var hero = c.IsHero ? State.Heroes.Get(c.HeroId) : null;
            return hero != null ? 1 + PersonalPerk(hero, PerkEffect.HeroDamage, CombatantWeaponSkill(c))
                : 1 + PartyPerk(State.Parties.Get(c.PartyId), PerkEffect.TroopDamage, c.Role.ToString());
        }

        /// <summary>Damage a combatant takes: the player's difficulty choices for their own side, less a hero's guard perks.</summary>
        public double CombatantDamageTakenMultiplier(Combatant c)
        {
            if (c == null) return 1;
            double chosen = c.IsHero && c.HeroId == State.PlayerHeroId ? Settings.PlayerDamageTaken : c.PartyId == State.PlayerPartyId ? Settings.TroopDamageTaken : 1;
            var hero = c.IsHero ? State.Heroes.Get(c.HeroId) : null;
            return chosen * Math.Max(0.1, 1 - (hero != null ? PersonalPerk(hero, PerkEffect.HeroDamageTaken) : 0));
        }

        /// <summary>A troop's health in battle from its party's perks for its role; heroes' own bonus comes apart.</summary>
        public double BattleHealthMultiplier(Combatant c) =>
            c == null || c.IsHero ? 1 : 1 + Math.Max(0, PartyPerk(State.Parties.Get(c.PartyId), PerkEffect.TroopHealth, c.Role.ToString()));
    }
}
