/*
 * Keeps the campaign-wide list of known abilities and lets heroes learn them and switch up to five
 * on in their battle loadout. Imports add new definitions in ordinal id order and never overwrite
 * ones already known. Learning may switch an ability on at once; toggling goes through checks that
 * each return a reason, where an empty string means the action is allowed. Every change marks the
 * state as touched, and toggles are also logged.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class AbilitiesSystem
    {
        /// <summary>
        /// Host campaign whose state holds the ability registry and the heroes.
        /// </summary>
        private readonly Campaign C;

        internal AbilitiesSystem(Campaign host)
        {
            C = host;
        }
        private TabsBannerlord.Core.State.CampaignState State { get { return C.State; } }

        /// <summary>
        /// Fills any null ability collections so later code can skip null checks; state is touched
        /// only when something was created.
        /// </summary>
        public void EnsureAbilityFields()
        {
            bool changed = false;
            if (State.Abilities == null) { State.Abilities = new AbilitiesState(); changed = true; }
            // The ordinal sorted map makes KnownAbilities enumerate in a fixed id order.
            if (State.Abilities.Known == null) { State.Abilities.Known = new SortedDictionary<string, AbilityDef>(System.StringComparer.Ordinal); changed = true; }
            foreach (Hero hero in State.Heroes)
            {
                if (hero.Abilities == null) { hero.Abilities = new List<string>(); changed = true; }
                if (hero.Loadout != null && hero.Loadout.Abilities == null) { hero.Loadout.Abilities = new List<string>(); changed = true; }
            }
            if (changed) State.Touch();
        }

        public AbilityDef Ability(string id)
        {
            AbilityDef ability;
            return id != null && State.Abilities?.Known != null && State.Abilities.Known.TryGetValue(id, out ability) ? ability : null;
        }

        public IEnumerable<AbilityDef> KnownAbilities { get { return State.Abilities?.Known?.Values ?? Enumerable.Empty<AbilityDef>(); } }

        public string AbilityName(string id)
        {
            return Ability(id)?.Name ?? "Unknown ability";
        }

        /// <summary>
        /// Returns how many new abilities were added; null entries, ids the tournament content
        /// rejects and ids already known are skipped, so the first definition of an id wins.
        /// </summary>
        public int ImportAbilities(IEnumerable<AbilityDef> abilities)
        {
            EnsureAbilityFields();
            int count = 0;
            foreach (AbilityDef item in (abilities ?? Enumerable.Empty<AbilityDef>()).Where(a => a != null).OrderBy(a => a.Id, System.StringComparer.Ordinal))
            {
                if (!TabsBannerlord.Core.Content.Tournaments.IsAbilityId(item.Id) || State.Abilities.Known.ContainsKey(item.Id)) continue;
                // With a blank name, the prefix is stripped from the id: "ability.x" becomes "x".
                string name = string.IsNullOrWhiteSpace(item.Name) ? item.Id.Substring("ability.".Length) : item.Name.Trim();
                State.Abilities.Known[item.Id] = new AbilityDef { Id = item.Id, Name = name };
                count++;
            }
            if (count > 0) State.Touch();
            // Runs even when nothing was added.
            C.EnsureTournaments();
            return count;
        }

        public bool HeroKnowsAbility(Hero hero, string abilityId)
        {
            return hero?.Abilities != null && hero.Abilities.Contains(abilityId);
        }

        public bool AbilityActive(Hero hero, string abilityId)
        {
            return hero?.Loadout?.Abilities != null && hero.Loadout.Abilities.Contains(abilityId);
        }

        public int ActiveAbilityCount(Hero hero) { return hero?.Loadout?.Abilities?.Count ?? 0; }

        /// <summary>
        /// Does nothing for a null hero or an unknown ability, and ignores repeats. The new ability
        /// is switched on at once only if the archetype supports a wardrobe and fewer than five are
        /// active; otherwise it is learned but off.
        /// </summary>
        public void LearnAbility(Hero hero, string abilityId)
        {
            if (hero == null || Ability(abilityId) == null) return;
            if (hero.Abilities == null) hero.Abilities = new List<string>();
            if (hero.Abilities.Contains(abilityId)) return;
            hero.Abilities.Add(abilityId);
            if (Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId)) && ActiveAbilityCount(hero) < 5)
            {
                if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
                if (hero.Loadout.Abilities == null) hero.Loadout.Abilities = new List<string>();
                hero.Loadout.Abilities.Add(abilityId);
            }
            State.Touch();
        }

        /// <summary>
        /// Checks run in order: ownership, then an open encounter, then presence in the party, then
        /// archetype. The first failure's message is returned, and an empty string means allowed.
        /// </summary>
        public string AbilityHeroReason(string heroId)
        {
            Hero hero = State.Heroes.Get(heroId ?? "");
            if (hero == null || hero.ClanId != State.PlayerClanId || (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero)))
                return "Pick yourself or a companion.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || State.Player.Activity == PlayerActivity.InBattle)
                return "Deal with the encounter first.";
            if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(State.PlayerParty, hero))
                return "They have to be in your party for that.";
            if (!Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId)))
                return "This archetype can't use special abilities.";
            return "";
        }

        public string AbilityToggleReason(string heroId, string abilityId, bool on)
        {
            string heroReason = AbilityHeroReason(heroId);
            if (heroReason.Length > 0) return heroReason;
            // The hero checks above already found this hero, so the lookup succeeds here.
            Hero hero = State.Heroes.Require(heroId);
            if (Ability(abilityId) == null) return "Unknown ability.";
            if (!HeroKnowsAbility(hero, abilityId)) return hero.Name + " has not learned " + AbilityName(abilityId) + ".";
            bool active = AbilityActive(hero, abilityId);
            if (on && active) return AbilityName(abilityId) + " is already on.";
            if (!on && !active) return AbilityName(abilityId) + " is already off.";
            // The five-ability cap applies only when switching on, so an ability can always be
            // switched off.
            if (on && ActiveAbilityCount(hero) >= 5)
                return "A hero can use at most " + 5 + " abilities at once. Switch one off first.";
            return "";
        }

        /// <summary>
        /// Changes the loadout only after every check passes; those checks rule out adding a
        /// duplicate or removing a missing entry. The same text is logged and returned as the
        /// success message.
        /// </summary>
        public CommandResult SetAbilityActive(string heroId, string abilityId, bool on)
        {
            string reason = AbilityToggleReason(heroId, abilityId, on);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
            if (hero.Loadout.Abilities == null) hero.Loadout.Abilities = new List<string>();
            if (on) hero.Loadout.Abilities.Add(abilityId); else hero.Loadout.Abilities.Remove(abilityId);
            string text = hero.Name + (on ? " will use " : " will no longer use ") + AbilityName(abilityId) + " in battle.";
            State.AddLog(LogCategory.Info, text, hero.Id);
            State.Touch();
            return CommandResult.Success(text);
        }
    }
}
