/*
 * Developer cheats for smithing testing. Each one first passes DeveloperSmithingReason, which
 * requires developer tools, a usable smithy and, when a hero is given, that hero's smithing
 * eligibility. Each returns a failure without touching state when it would change nothing.
 * Successful actions go through DeveloperDone, which logs the message, marks the state changed and
 * returns success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
        /// <summary>Developer actions live beside smithing rules, not in the campaign manager.</summary>
    internal sealed class SmithingDeveloperSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal SmithingDeveloperSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// With no hero id, only the campaign-wide and smithy checks run.
        /// </summary>
        public string DeveloperSmithingReason(string heroId = null)
        {
            if (!State.DeveloperTools) return "Developer tools were not enabled when this campaign was created.";
            var inTown = C.SmithyReason();
            if (inTown.Length > 0) return inTown;
            return heroId == null ? "" : C.SmithReason(heroId);
        }

        public CommandResult DeveloperAddSmithingMaterials()
        {
            var blocked = DeveloperSmithingReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var party = State.PlayerParty;
            var added = 0;
            foreach (var material in Smithing.AllMaterials)
            {
                // Cargo materials always get 10. Other materials are capped so the count stays at
                // or below 999: from 995 the grant is 4, and from 999 or more it is 0 and the
                // material is skipped.
                var grant = Smithing.IsCargoMaterial(material) ? 10 : Math.Max(0, Math.Min(10, 999 - C.MaterialCount(party, material)));
                if (grant <= 0) continue;
                C.AddMaterial(party, material, grant);
                added += grant;
            }
            // Fails only when no material received anything.
            if (added == 0) return CommandResult.Fail("Your party already carries as many smithing materials as it can.");
            return DeveloperDone("Developer: added " + added + " smithing materials.");
        }

        public CommandResult DeveloperClearSmithingMaterials()
        {
            var blocked = DeveloperSmithingReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var party = State.PlayerParty;
            var removed = 0;
            foreach (var material in Smithing.AllMaterials)
            {
                var count = C.MaterialCount(party, material);
                if (count <= 0) continue;
                // Adds the negative of the current count, bringing each carried material to zero.
                C.AddMaterial(party, material, -count);
                removed += count;
            }
            if (removed == 0) return CommandResult.Fail("Your party carries no smithing materials.");
            return DeveloperDone("Developer: removed all " + removed + " smithing materials.");
        }

        public CommandResult DeveloperSetSmithingSkill(string heroId, int level)
        {
            var blocked = DeveloperSmithingReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var hero = State.Heroes.Require(heroId);
            // Clamps the requested level to 0–300 before comparing, so 500 is treated as 300.
            level = Math.Max(0, Math.Min(300, level));
            if (hero.Skill("smithing") == level) return CommandResult.Fail(hero.Name + " already has " + level + " Smithing.");
            hero.Skills["smithing"] = level;
            // Clears stored smithing experience and remainders so progress starts fresh at the new
            // level.
            if (hero.SkillXp != null) hero.SkillXp.Remove("smithing");
            if (hero.SkillXpRemainders != null) hero.SkillXpRemainders.Remove("smithing");
            return DeveloperDone("Developer: " + hero.Name + "'s Smithing is now " + level + ".", hero.Id);
        }

        public CommandResult DeveloperRestoreSmithingStamina(string heroId)
        {
            var blocked = DeveloperSmithingReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var hero = State.Heroes.Require(heroId);
            // A hero with no stamina entry counts as full, so removing the entry is what restores
            // stamina.
            if (State.Smithing.Stamina == null || !State.Smithing.Stamina.Remove(hero.Id)) return CommandResult.Fail(hero.Name + " already has full stamina.");
            return DeveloperDone("Developer: " + hero.Name + "'s stamina is full.", hero.Id);
        }

        public CommandResult DeveloperLearnAllSmithingParts()
        {
            var blocked = DeveloperSmithingReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            // Counts only the Add calls that returned true, so parts already unlocked are not
            // included.
            var added = Smithing.Parts.Count(part => State.Smithing.UnlockedParts.Add(part.Id));
            if (added == 0) return CommandResult.Fail("Every part is already learned.");
            return DeveloperDone("Developer: learned " + added + " smithing parts.");
        }

        public CommandResult DeveloperNewSmithingOrders()
        {
            var blocked = DeveloperSmithingReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var town = C.CurrentSettlement();
            var random = State.Random.Get("smithing.orders");
            // All of this town's existing orders are dropped before the new ones are created.
            State.Smithing.Orders.RemoveAll(order => order.SettlementId == town.Id);
            // Tries six order slots with the "smithing.orders" random stream. CreateOrder may
            // return null, so the town can end up with fewer than six.
            for (var i = 0; i < 6; i++)
            {
                var order = C.CreateOrder(town, i, random);
                if (order != null) State.Smithing.Orders.Add(order);
            }
            return DeveloperDone("Developer: " + town.Name + " has " + State.Smithing.Orders.Count(order => order.SettlementId == town.Id) + " new crafting orders.", town.Id);
        }

        /// <summary>
        /// Adds the link to the log entry only when one is given.
        /// </summary>
        internal CommandResult DeveloperDone(string message, string link = null)
        {
            if (link == null) State.AddLog(LogCategory.Info, message); else State.AddLog(LogCategory.Info, message, link);
            State.Touch();
            return CommandResult.Success(message);
        }
    }
}
