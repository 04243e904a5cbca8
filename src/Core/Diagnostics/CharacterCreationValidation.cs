/*
 * Builds error messages from each hero's recorded character creation answers. A record either uses
 * life stages, checked by CheckLifeStages, or a flat background, training and trait form checked
 * inline. Both forms then share the culture, archetype and banner checks.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Checks the recorded answers that shaped each character's first decades.</summary>
    public static class CharacterCreationValidation
    {
        /// <summary>
        /// A null state or hero list gives an empty list.
        /// </summary>
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            if (state?.Heroes == null) return errors;
            foreach (var hero in state.Heroes)
            {
                var origin = hero?.Creation;
                // Null heroes are skipped. A hero with no creation record is only flagged if it
                // still carries origin focus.
                if (origin == null) { if (hero != null && hero.OriginFocus != OriginFocus.None) errors.Add($"hero development {hero.Id} has creation focus without a character origin"); continue; }
                string label = $"character origin {hero.Id}";
                // A dead non-player hero with no occupation may keep a creation record. Any other
                // holder must be the player hero, flagged IsPlayer, with no occupation.
                bool deadNonPlayer = hero.State == HeroState.Dead && !hero.IsPlayer && hero.Occupation == HeroOccupation.None && hero.Id != state.PlayerHeroId;
                if (!deadNonPlayer && (hero.Id != state.PlayerHeroId || !hero.IsPlayer || hero.Occupation != HeroOccupation.None)) errors.Add($"{label} belongs to a non-player hero");
                if (origin.HasLifeStages)
                {
                    CheckLifeStages(state, hero, origin, label, errors);
                }
                else
                {
                    // Each id must equal the Id of some definition in the matching
                    // CharacterCreation list.
                    if (!CharacterCreation.Backgrounds.Any(def => def.Id == origin.BackgroundId)) errors.Add($"{label} has an unknown background");
                    if (!CharacterCreation.Trainings.Any(def => def.Id == origin.TrainingId)) errors.Add($"{label} has an unknown training");
                    if (!CharacterCreation.Traits.Any(def => def.Id == origin.TraitId)) errors.Add($"{label} has an unknown trait");
                    // Origin focus is only expected alongside life stages.
                    if (hero.OriginFocus != OriginFocus.None) errors.Add($"{label} has creation focus without life stages");
                }
                // Whitespace-only culture or archetype ids count as missing.
                if (string.IsNullOrWhiteSpace(origin.CultureId)) errors.Add($"{label} has no culture");
                if (string.IsNullOrWhiteSpace(origin.ArchetypeId)) errors.Add($"{label} has no archetype");
                if (!CharacterCreation.IsBannerColor(origin.BannerColor)) errors.Add($"{label} has an unknown banner color");
                if (!CharacterCreation.IsEmblemColor(origin.BannerEmblemColor)) errors.Add($"{label} has an unknown emblem color");
                if (!CharacterCreation.BannerSymbols.Contains(origin.BannerSymbol)) errors.Add($"{label} has an unknown banner symbol");
            }
            return errors;
        }

        /// <summary>
        /// Adds to the caller's list. It stops early after an invalid life story, an unknown
        /// starting age or a null starting place, because the checks after each of these depend on
        /// it.
        /// </summary>
        private static void CheckLifeStages(CampaignState state, Hero hero, CharacterCreationState origin, string label, List<string> errors)
        {
            // A life-stage record must leave background, training and trait empty.
            if (!string.IsNullOrEmpty(origin.BackgroundId) || !string.IsNullOrEmpty(origin.TrainingId) || !string.IsNullOrEmpty(origin.TraitId)) errors.Add($"{label} records both life stages and a background");
            if (CharacterCreation.LifeStagesReason(origin.LifeStages).Length > 0) { errors.Add($"{label} has an invalid life story"); return; }
            if (CharacterCreation.StartingAge(origin.Age) == null) { errors.Add($"{label} has an unknown starting age"); return; }
            if (CharacterCreation.FocusReason(origin.LifeStages, origin.Age, origin.Focus).Length > 0) errors.Add($"{label} has invalid creation focus");
            // The hero's stored origin focus must equal what CharacterCreation.OriginFocus gives
            // for the recorded age.
            if (hero.OriginFocus != CharacterCreation.OriginFocus(origin.Age)) errors.Add($"{label} has a different amount of creation focus than its life story gives");
            if (origin.StartSettlementId == null) { errors.Add($"{label} has no starting place"); return; }
            // A null starting place was reported above, while an empty string skips the settlement
            // lookup entirely.
            if (origin.StartSettlementId.Length > 0)
            {
                var settlement = state.Settlements?.Get(origin.StartSettlementId);
                // A hideout is not accepted as a starting place, and a missing settlement
                // collection also leads to this message.
                if (settlement == null || settlement.Type == SettlementType.Hideout) errors.Add($"{label} began in an unknown place");
            }
        }
    }
}
