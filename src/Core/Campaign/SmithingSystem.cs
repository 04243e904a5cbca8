/*
 * Runs the blacksmithing side of the campaign: stamina, refining, smelting, research, forging and
 * town weapon orders, all stored in the campaign state's smithing record. EnsureSmithingFields
 * must run before the other members, because several of them assume that record and its
 * collections exist. Each player command pairs a reason method with an action method. The reason
 * method returns "" when the command may proceed, and the action method calls it again, then
 * spends materials and stamina, grants experience and adds research, which can unlock parts.
 * Hourly and daily ticks restore stamina and turn over orders, and orders draw from their own
 * named random stream.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    /// <summary>
    /// Smithies, crafted weapons and notable crafting orders.
    /// </summary>
    internal sealed class SmithingSystem {
        private readonly Campaign C;
        internal SmithingSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        /// <summary>Migration: a pre-smithing save gets fresh
        /// structures and the starting parts.</summary>
        public void EnsureSmithingFields() {
            var changed = false;
            if (State.Smithing == null) {
                State.Smithing = new SmithingState();
                changed = true;
            }
            var s = State.Smithing;
            if (s.Stamina == null) { s.Stamina = new SortedDictionary<string, double>(StringComparer.Ordinal); changed = true; }
            if (s.UnlockedParts == null) { s.UnlockedParts = new SortedSet<string>(StringComparer.Ordinal); changed = true; }
            if (s.Research == null) { s.Research = new SortedDictionary<string, int>(StringComparer.Ordinal); changed = true; }
            if (s.Weapons == null) { s.Weapons = new SortedDictionary<string, CraftedWeaponState>(StringComparer.Ordinal); changed = true; }
            if (s.Orders == null) { s.Orders = new List<CraftingOrderState>(); changed = true; }
            if (!s.PartsInitialized) {
                foreach (var part in Smithing.Parts.Where(p => p.GivenByDefault)) s.UnlockedParts.Add(part.Id);
                s.PartsInitialized = true;
                changed = true;
            }
            // Also runs on saves that are already initialised. A class with no unlocked part at
            // all, for example one added after the save was made, gets its default parts, so every
            // class always has something to forge.
            foreach (var def in Smithing.Classes)
                if (!Smithing.Parts.Any(p => p.Class == def.Class && s.UnlockedParts.Contains(p.Id))) {
                    foreach (var part in Smithing.Parts.Where(p => p.Class == def.Class && p.GivenByDefault)) s.UnlockedParts.Add(part.Id);
                    changed = true;
                }
            // Seeds six order slots in every town once. Setting LastOrderDay to today keeps
            // DailySmithingOrders from turning the new orders over again on the same day.
            if (!s.OrdersInitialized) {
                var rng = State.Random.Get("smithing.orders");
                foreach (var town in SmithyTowns())
                    for (var slot = 0; slot < 6; ++slot) {
                        var order = CreateOrder(town, slot, rng);
                        if (order != null) s.Orders.Add(order);
                    }
                s.OrdersInitialized = true;
                s.LastOrderDay = State.Clock.Day;
                changed = true;
            }
            if (changed) State.Touch();
        }

        /// <summary>
        /// Ordered by Id with ordinal comparison, so loops over towns draw from the random stream
        /// in the same order every time.
        /// </summary>
        internal IEnumerable<Settlement> SmithyTowns() =>
            State.Settlements.Where(x => x.Type == SettlementType.Town).OrderBy(x => x.Id, StringComparer.Ordinal);

        // ------------------------------------------------------------------
        // Smiths and stamina.
        // ------------------------------------------------------------------

        /// <summary>Heroes who can work a smithy: you, or a companion you
        /// command here (not off doing something else).</summary>
        public IEnumerable<Hero> PartySmiths() {
            var party = State.PlayerParty;
            if (party == null) yield break;
            foreach (var id in party.Troops.Heroes) {
                var h = State.Heroes.Get(id);
                // Dead heroes, missing heroes and heroes not present with the party are skipped.
                // Only the player hero and owned companions are returned, so other heroes riding
                // along never count as smiths.
                if (h == null || h.State != HeroState.Alive || !Campaign.IsPresentPartyHero(party, h)) continue;
                if (h.Id == State.PlayerHeroId || C.IsOwnedCompanion(h)) yield return h;
            }
        }

        /// <summary>A skill perk held with enough skill, and the only perk
        /// held from its group.</summary>
        public bool HasHeroPerk(Hero? hero, string perkId) {
            // A hero who lacks the perk, has no perk set, or is null always gets false.
            if (hero?.Perks == null || !hero.Perks.Contains(perkId)) return false;
            var perk = HeroPerks.All.FirstOrDefault(p => p.Id == perkId);
            // Holding two perks from the same group disables both: the count must be exactly one.
            // The hero's skill must also still reach the perk's requirement.
            return perk != null && hero.Skill(perk.Skill) >= perk.RequiredSkill
                && HeroPerks.All.Count(p => p.Group == perk.Group && hero.Perks.Contains(p.Id)) == 1;
        }

        /// <summary>
        /// A null hero counts as smithing skill 0. The perk bonus is floored at zero, so it can
        /// only raise the maximum. For example, a base of 100 with a 0.2 bonus rounds to 120.
        /// </summary>
        public double SmithingMaxStamina(Hero? hero) {
            var skill = hero?.Skill("smithing") ?? 0;
            return Math.Round(Smithing.MaximumStamina(skill)
                * (1 + Math.Max(0, C.PersonalPerk(hero, PerkEffect.SmithStamina))));
        }
        /// <summary>Current stamina; a hero with no recorded decay is at
        /// full, and a decayed amount is always held under the current
        /// maximum.</summary>
        public double SmithingStamina(Hero? hero) {
            // Absence from the Stamina dictionary means full. HourlySmithing removes heroes once
            // they recover, so the dictionary holds only tired heroes.
            if (hero == null) return 0;
            var max = SmithingMaxStamina(hero);
            // Clamped to the range 0 to max. If the maximum drops below a stored 120 to 100, the
            // hero reads 100, and a stored value below zero reads 0.
            return State.Smithing?.Stamina != null && State.Smithing.Stamina.TryGetValue(hero.Id, out var s)
                ? Math.Max(0, Math.Min(max, s)) : max;
        }
        internal void SpendStamina(Hero hero, double amount) {
            // Reads the clamped current stamina rather than the raw stored value, then stores the
            // result rounded to three decimals and never below zero. Overspending leaves the hero
            // at 0.
            var s = Math.Max(0, SmithingStamina(hero) - amount);
            // Assumes EnsureSmithingFields has already created the dictionary.
            State.Smithing!.Stamina[hero.Id] = Math.Round(s, 3);
        }
        internal bool InSettlement(Hero hero) {
            if (hero == null || hero.State != HeroState.Alive) return false;
            // A hero in a party counts only while that party is parked in a settlement with a
            // known settlement id. A hero without a party counts when their own SettlementId is
            // set.
            if (!string.IsNullOrEmpty(hero.PartyId)) {
                var party = State.Parties.Get(hero.PartyId);
                return party != null && party.State == PartyState.InSettlement && !string.IsNullOrEmpty(party.CurrentSettlementId);
            }
            return !string.IsNullOrEmpty(hero.SettlementId);
        }
        internal void HourlySmithing() {
            // Only heroes below full stamina have entries, so an empty dictionary means there is
            // nothing to recover.
            if (State.Smithing?.Stamina == null || State.Smithing.Stamina.Count == 0) return;
            // Iterates over a copy of the keys because entries are removed or rewritten inside the
            // loop.
            foreach (var id in State.Smithing.Stamina.Keys.ToList()) {
                var h = State.Heroes.Get(id);
                // Dead or vanished heroes are dropped so the dictionary does not keep stale ids.
                if (h == null || h.State == HeroState.Dead) { State.Smithing.Stamina.Remove(id); continue; }
                if (!InSettlement(h)) continue;
                var max = SmithingMaxStamina(h);
                // Recovery per hour grows with smithing skill, and the recovery perk can only add
                // to it, never subtract. The result is capped at the maximum.
                var next = Math.Min(max, SmithingStamina(h)
                    + Smithing.StaminaPerHour(h.Skill("smithing")) * (1 + Math.Max(0, C.PersonalPerk(h, PerkEffect.SmithRecovery))));
                // Once within 1e-9 of full, the entry is removed, which keeps the
                // absent-means-full rule true.
                if (next >= max - 1e-9) State.Smithing.Stamina.Remove(id);
                else State.Smithing.Stamina[id] = Math.Round(next, 3);
            }
        }

        // ------------------------------------------------------------------
        // Commands needed to be in a smithy.
        // ------------------------------------------------------------------

        public string SmithyReason() {
            // The checks run in order, and the first failure wins: disguise, then equipment rules,
            // then location.
            var reason = C.DisguiseBlockReason();
            if (reason.Length > 0) return reason;
            reason = C.EquipmentCommandReason();
            if (reason.Length > 0) return reason;
            var settlement = C.CurrentSettlement();
            var party = State.PlayerParty;
            // The party must be inside an enterable town and standing on the town's position,
            // within 0.01.
            if (settlement == null || settlement.Type != SettlementType.Town || !C.CanEnter(party, settlement) || Vec2.Distance(party.Position, settlement.Position) > 1e-2)
                return "Find a friendly town's smithy.";
            return "";
        }
        public string SmithReason(string? heroId) {
            var reason = SmithyReason();
            if (reason.Length > 0) return reason;
            var hero = State.Heroes.Get(heroId ?? "");
            // A null id is looked up as "". Only heroes that PartySmiths returns, checked after
            // the smithy checks pass, may work.
            return hero != null && PartySmiths().Contains(hero) ? "" : "Pick yourself or a companion with you.";
        }

        /// <summary>Bag count of a material (items or cargo by kind).</summary>
        public int MaterialCount(Party party, SmithingMaterial m) =>
            !Smithing.IsCargoMaterial(m) ? C.EquipmentCount(party, Smithing.MaterialItemId(m)) : C.CargoCount(party, Smithing.MaterialItemId(m));
        /// <summary>
        /// Materials that are not cargo weigh 0.5 each. Cargo materials take the weight of the
        /// matching trade good.
        /// </summary>
        internal static double MaterialUnitWeight(SmithingMaterial m)
            => !Smithing.IsCargoMaterial(m) ? 0.5
                : TradeGoods.All.First(g => g.Id == Smithing.MaterialItemId(m)).Weight;
        internal void AddMaterial(Party party, SmithingMaterial m, int delta) {
            var id = Smithing.MaterialItemId(m);
            // Cargo materials live in party.Cargo and the rest in party.Equipment, keyed by the
            // same item id that MaterialCount reads.
            IDictionary<string, int> bag = Smithing.IsCargoMaterial(m) ? party.Cargo : party.Equipment;
            var value = (Smithing.IsCargoMaterial(m) ? C.CargoCount(party, id) : C.EquipmentCount(party, id)) + delta;
            // A count that reaches zero or below removes the key, so bags never hold empty or
            // negative entries. A negative delta larger than the count simply empties the slot.
            if (value <= 0) bag.Remove(id); else bag[id] = value;
        }
        /// <summary>Reason the bag is short of a cost, "" when it's all there.</summary>
        internal string MaterialsReason(Party party, SortedDictionary<SmithingMaterial, int> cost) {
            // Walks the cost in material order and reports only the first shortfall. Entries of
            // zero or less are ignored.
            foreach (var kv in cost)
                if (kv.Value > 0 && MaterialCount(party, kv.Key) < kv.Value)
                    return "You need " + kv.Value + " " + Smithing.MaterialName(kv.Key).ToLowerInvariant() + " (you have " + MaterialCount(party, kv.Key) + ").";
            return "";
        }
        /// <summary>Reason the gain doesn't fit, "" when it does.</summary>
        internal string GainReason(Party party, SortedDictionary<SmithingMaterial, int> gain, double extraWeight) {
            // The caller passes extraWeight as a negative amount for anything consumed, so inputs
            // free space before the gain is weighed.
            var weight = extraWeight;
            foreach (var kv in gain) {
                weight += kv.Value * MaterialUnitWeight(kv.Key);
                // Items that are not cargo are capped at 999 per material. For example, holding
                // 995 and gaining 5 is refused, while cargo has no count cap.
                if (!Smithing.IsCargoMaterial(kv.Key) && kv.Value > 0 && MaterialCount(party, kv.Key) + kv.Value > 999)
                    return "You can't carry any more " + Smithing.MaterialName(kv.Key).ToLowerInvariant() + ".";
            }
            // If the net change does not add weight, the gain always fits, even when the party is
            // already over capacity. Otherwise the new total must stay within capacity, with a
            // 1e-9 tolerance.
            return weight <= 0 || C.CargoWeight(party) + weight <= C.CargoCapacity(party) + 1e-9 ? "" : "No room for it.";
        }

        /// <summary>
        /// Recipes gated by a perk appear only when HasHeroPerk passes. Each recipe shown is the
        /// perk-adjusted version that Refine will actually use.
        /// </summary>
        public IEnumerable<RefiningRecipe> KnownRecipes(Hero? smith)
            => Smithing.Recipes.Where(r => r.RequiredPerk.Length == 0 || HasHeroPerk(smith, r.RequiredPerk))
                .Select(r => Smithing.EffectiveRecipe(r, perk => HasHeroPerk(smith, perk)));

        /// <summary>
        /// Check order: smith and location, recipe exists, required perk, stamina, inputs in the
        /// bag, then room for the outputs after the inputs are removed.
        /// </summary>
        public string RefineReason(string heroId, string recipeId) {
            var reason = SmithReason(heroId);
            if (reason.Length > 0) return reason;
            var hero = State.Heroes.Require(heroId);
            var basis = Smithing.Recipes.FirstOrDefault(r => r.Id == recipeId);
            if (basis == null) return "Unknown recipe.";
            if (basis.RequiredPerk.Length > 0 && !HasHeroPerk(hero, basis.RequiredPerk))
                return "Requires the " + HeroPerks.All.First(p => p.Id == basis.RequiredPerk).Name + " perk.";
            var recipe = Smithing.EffectiveRecipe(basis, perk => HasHeroPerk(hero, perk));
            var cost = Smithing.RefineStamina(HasHeroPerk(hero, "perk.smith.practical_refiner"));
            // The 1e-9 tolerance stops rounding from refusing a hero who has exactly the cost. The
            // message shows stamina rounded down.
            if (SmithingStamina(hero) + 1e-9 < cost)
                return hero.Name + " is too tired (" + Math.Floor(SmithingStamina(hero)) + " / " + cost + " stamina). Rest in a settlement.";
            var party = State.PlayerParty;
            reason = MaterialsReason(party, recipe.Inputs);
            if (reason.Length > 0) return reason;
            // Total weight of the consumed inputs, passed to GainReason as a negative so it is
            // credited against the outputs.
            var inputWeight = recipe.Inputs.Sum(i => i.Value * MaterialUnitWeight(i.Key));
            return GainReason(party, recipe.Outputs, -inputWeight);
        }
        public CommandResult Refine(string heroId, string recipeId) {
            var reason = RefineReason(heroId, recipeId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            // Rebuilds the same effective recipe that RefineReason checked, so the amounts taken
            // match the amounts validated.
            var recipe = Smithing.EffectiveRecipe(Smithing.Recipes.First(r => r.Id == recipeId), perk => HasHeroPerk(hero, perk));
            var party = State.PlayerParty;
            // Inputs are removed before outputs are added. A material that is both input and
            // output therefore nets out, and never passes the 999 cap in between.
            foreach (var kv in recipe.Inputs) AddMaterial(party, kv.Key, -kv.Value);
            foreach (var kv in recipe.Outputs) AddMaterial(party, kv.Key, kv.Value);
            SpendStamina(hero, Smithing.RefineStamina(HasHeroPerk(hero, "perk.smith.practical_refiner")));
            C.GrantSkillExperience(hero, "smithing", Smithing.RefiningXp(recipe), true);
            // Outputs are listed in descending material order, joined with "and".
            var message = hero.Name + " made " + string.Join(" and ", recipe.Outputs.OrderByDescending(o => o.Key)
                .Select(o => o.Value + " " + Smithing.MaterialName(o.Key).ToLowerInvariant())) + ".";
            State.Touch();
            return CommandResult.Success(message);
        }

        // ------------------------------------------------------------------
        // Smelting weapons back into materials.
        // ------------------------------------------------------------------

        /// <summary>What a bag item smelts into and what it teaches, false when it
        /// can't be smelted.</summary>
        internal bool SmeltingYield(string itemId, out WeaponClass taught, out SortedDictionary<SmithingMaterial, int> yield, out long value) {
            // Defaults are set because out parameters must be assigned. On a false return, yield
            // stays null, so callers should read it only after a true result.
            taught = WeaponClass.OneHandedSword; yield = null!; value = 0;
            var info = OwnedItems.Resolve(State, itemId);
            // A forged weapon melts down according to its parts, teaches research in its own
            // class, and is valued at its crafted Value.
            if (info != null && info.Kind == OwnedItemKind.CraftedWeapon) {
                taught = info.Crafted!.Class;
                yield = Smithing.SmeltingYield(info.Crafted.Parts);
                value = info.Crafted.Value;
                return true;
            }
            // Weapon kits and shields smelt only when KitSmelting knows them. KitSmelting supplies
            // the taught class and the yield, and the item's price becomes the value.
            if (info != null && (info.Kind == OwnedItemKind.Kit || info.Kind == OwnedItemKind.Shield) && Smithing.KitSmelting(itemId, out taught, out yield)) {
                value = info.Price;
                return true;
            }
            return false;
        }
        public SortedDictionary<SmithingMaterial, int> SmeltingPreview(string itemId)
            => SmeltingYield(itemId, out _, out var yield, out _) ? yield : new SortedDictionary<SmithingMaterial, int>();
        public bool CanSmelt(string itemId) => SmeltingYield(itemId, out _, out _, out _);
        public string SmeltReason(string heroId, string itemId) {
            var reason = SmithReason(heroId);
            if (reason.Length > 0) return reason;
            var hero = State.Heroes.Require(heroId);
            var party = State.PlayerParty;
            if (!SmeltingYield(itemId, out var _c, out var yield, out _))
                return "Only forged items and the outfitter's swords, clubs, axes, javelins, bows and shields can be smelted.";
            // The item must be in the equipment bag. Owning it elsewhere, for example equipped, is
            // not enough.
            if (C.EquipmentCount(party, itemId) < 1) return "You can only smelt weapons in the bag.";
            var cost = Smithing.SmeltStamina(HasHeroPerk(hero, "perk.smith.practical_smelter"));
            if (SmithingStamina(hero) + 1e-9 < cost)
                return hero.Name + " is too tired (" + Math.Floor(SmithingStamina(hero)) + " / " + cost + " stamina). Rest in a settlement.";
            // Any shortfall of the single charcoal is replaced by a fixed message.
            reason = MaterialsReason(party, new SortedDictionary<SmithingMaterial, int> { [SmithingMaterial.Charcoal] = 1 });
            if (reason.Length > 0) return "Smelting needs one charcoal.";
            var info = OwnedItems.Resolve(State, itemId);
            // Room is checked after crediting the smelted item's weight and a further 0.5.
            return GainReason(party, yield, -info!.Weight - 0.5);
        }
        public CommandResult Smelt(string heroId, string itemId) {
            var reason = SmeltReason(heroId, itemId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            var party = State.PlayerParty;
            var info = OwnedItems.Resolve(State, itemId);
            SmeltingYield(itemId, out var taught, out var yield, out var value);
            // Takes one copy out of the bag. SetEquipmentCount receives the lowered count.
            Campaign.SetEquipmentCount(party.Equipment, itemId, C.EquipmentCount(party, itemId) - 1);
            // A forged weapon's record is deleted along with it, so Weapons only describes items
            // that still exist.
            if (info!.Kind == OwnedItemKind.CraftedWeapon) State.Smithing!.Weapons.Remove(itemId);
            AddMaterial(party, SmithingMaterial.Charcoal, -1);
            foreach (var kv in yield) AddMaterial(party, kv.Key, kv.Value);
            SpendStamina(hero, Smithing.SmeltStamina(HasHeroPerk(hero, "perk.smith.practical_smelter")));
            // Experience and research both scale with the item's value. The curious smelter perk
            // changes how many research points are earned.
            C.GrantSkillExperience(hero, "smithing", Smithing.SmeltingXp(value), true);
            // Research goes to the taught class, and any parts it unlocks are named in the log and
            // the result.
            var learned = AddResearch(taught, Smithing.SmeltingResearch(value, HasHeroPerk(hero, "perk.smith.curious_smelter")));
            var message = hero.Name + " smelted " + info!.Name + " into " + (yield.Count == 0 ? "nothing usable" : string.Join(", ",
                yield.OrderByDescending(m => m.Key).Select(m => m.Value + " " + Smithing.MaterialName(m.Key).ToLowerInvariant()))) + "."
                + (learned.Count > 0 ? " New part" + (learned.Count == 1 ? "" : "s") + ": " + string.Join(", ", learned) + "." : "");
            State.AddLog(LogCategory.Economy, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        // ------------------------------------------------------------------
        // Research and forging.
        // ------------------------------------------------------------------

        public bool PartUnlocked(string partId) => State.Smithing?.UnlockedParts?.Contains(partId) == true;
        public int ResearchPoints(WeaponClass c)
            => State.Smithing?.Research != null && State.Smithing.Research.TryGetValue(Smithing.ClassKey(c), out var v) ? v : 0;
        /// <summary>Points until the next new part (0 when the class is
        /// complete).</summary>
        public int ResearchNeeded(WeaponClass c) {
            var parts = Smithing.Parts.Where(p => p.Class == c).ToList();
            var unlocked = parts.Count(p => PartUnlocked(p.Id));
            // The cost depends on how many parts the class has and how many are already unlocked.
            return unlocked < parts.Count ? Smithing.ResearchForNextPart(parts.Count, unlocked) : 0;
        }
        /// <summary>Adds points to a class's research and unlocks as many new
        /// parts as the totals allow; returns the new part names.</summary>
        internal List<string> AddResearch(WeaponClass c, int points) {
            var learned = new List<string>();
            // Zero or negative points change nothing and unlock nothing.
            if (points <= 0) return learned;
            var s = State.Smithing!;
            var key = Smithing.ClassKey(c);
            // Pooled as a long, so adding points to a near-maximum stored total cannot overflow
            // during the loop.
            long pool = ResearchPoints(c) + points;
            var rng = State.Random.Get("smithing");
            var parts = Smithing.Parts.Where(p => p.Class == c).ToList();
            while (true) {
                var remaining = parts.Where(p => !s.UnlockedParts.Contains(p.Id)).ToList();
                // With every part unlocked, leftover points are thrown away and the class's entry
                // is removed.
                if (remaining.Count == 0) { pool = 0; break; }
                // Each unlock is priced at the current unlocked count, so the price is worked out
                // again after every part.
                var cost = Smithing.ResearchForNextPart(parts.Count, parts.Count - remaining.Count);
                if (pool < cost) break;
                pool -= cost;
                // Always unlocks from the lowest remaining tier. Ties are sorted by Id so the same
                // random draw always picks the same part.
                var tier = remaining.Min(p => p.Tier);
                var pick = remaining.Where(p => p.Tier == tier).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
                var chosen = pick[rng.Range(0, pick.Count)];
                s.UnlockedParts.Add(chosen.Id);
                learned.Add(chosen.Name);
            }
            if (pool <= 0) s.Research.Remove(key);
            else s.Research[key] = (int)Math.Min(int.MaxValue, pool);
            return learned;
        }

        /// <summary>Fits a part list to four slots, blank where a part is
        /// missing.</summary>
        internal static List<string> NormaliseParts(IList<string>? parts)
            => Enumerable.Range(0, 4).Select(i => parts != null && i < parts.Count ? parts[i] ?? "" : "").ToList();

        public WeaponDesignPreview PreviewWeapon(string heroId, WeaponClass c, IList<string> partIds, bool forOrder = false) {
            var preview = new WeaponDesignPreview();
            var parts = NormaliseParts(partIds);
            // An invalid design returns at once, with no stats filled in.
            preview.Reason = Smithing.DesignReason(c, parts);
            if (!preview.Ok) return preview;
            var hero = State.Heroes.Get(heroId ?? "");
            // Stats, tier, value, cost, stamina and forging setup are filled in before the lock,
            // smith, stamina and material checks. A preview refused later still carries full
            // numbers for display.
            preview.Stats = Smithing.Stats(c, parts);
            preview.Difficulty = Smithing.Difficulty(parts);
            preview.TierScore = Smithing.TierScore(c, preview.Stats, parts);
            preview.Tier = Smithing.WeaponTier(preview.TierScore);
            // The shown value is for Common quality. The real value is set in MakeWeapon from the
            // quality achieved.
            preview.Value = Smithing.Value(c, preview.TierScore, WeaponQuality.Common);
            preview.Cost = Smithing.CraftingCost(parts);
            preview.Stamina = Smithing.ForgingStamina(preview.Tier, HasHeroPerk(hero, "perk.smith.practical_smith"));
            // A null hero counts as skill 0. The setup also depends on the design's difficulty and
            // average part tier.
            preview.Forging = Smithing.Setup(hero?.Skill("smithing") ?? 0, preview.Difficulty, Smithing.AveragePartTier(parts), perk => HasHeroPerk(hero, perk));
            preview.DefaultName = Smithing.DefaultName(c, parts);
            // Only the first locked part in slot order is reported.
            var locked = Smithing.DesignParts(parts).FirstOrDefault(p => !PartUnlocked(p.Id));
            if (locked != null) {
                preview.Reason = "You have not learned " + locked.Name + " yet.";
                return preview;
            }
            preview.Reason = SmithReason(heroId);
            if (!preview.Ok) return preview;
            if (SmithingStamina(hero) + 1e-9 < preview.Stamina) {
                preview.Reason = hero!.Name + " is too tired (" + Math.Floor(SmithingStamina(hero)) + " / " + preview.Stamina + " stamina). Rest in a settlement.";
                return preview;
            }
            var party = State.PlayerParty;
            preview.Reason = MaterialsReason(party, preview.Cost);
            if (!preview.Ok) return preview;
            // Order weapons are handed over instead of kept, so the carrying check is skipped when
            // forOrder is true.
            if (!forOrder) {
                var spent = preview.Cost.Sum(m => m.Value * MaterialUnitWeight(m.Key));
                // Only the net change is weighed. For example, a 2.5 weapon made from 1.5 of
                // materials adds 1.0, and a net loss always fits.
                if (preview.Stats.Weight - spent > 0 && C.CargoWeight(party) + preview.Stats.Weight - spent > C.CargoCapacity(party) + 1e-9)
                    preview.Reason = "No room for it.";
            }
            return preview;
        }

        internal static string CleanName(string name, string fallback) {
            // Removes control characters, then trims. For example, "  Blade\n" becomes "Blade".
            var trimmed = new string((name ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            // An empty result falls back. Longer names are cut to 40 characters and trimmed again,
            // so the result can be shorter than 40.
            return trimmed.Length == 0 ? fallback : trimmed.Length > 40 ? trimmed.Substring(0, 40).Trim() : trimmed;
        }
        /// <summary>
        /// Spends the cost and stamina without checking them, so callers must have a passing
        /// preview first. Storing or handing over the weapon is left to the caller.
        /// </summary>
        internal CraftedWeaponState MakeWeapon(Hero hero, WeaponClass c, List<string> parts, string name,
            WeaponDesignPreview preview, bool freeBuild, ForgingWork? work, out List<string> learned) {
            var party = State.PlayerParty;
            foreach (var kv in preview.Cost) AddMaterial(party, kv.Key, -kv.Value);
            SpendStamina(hero, preview.Stamina);
            // Without work input, the quality ceiling is the setup's AutoQuality. With work input,
            // the setup's Ceiling applies instead.
            var quality = Smithing.QualityFor(Smithing.WorkScore(work, preview.Forging),
                work == null ? preview.Forging.AutoQuality : preview.Forging.Ceiling);
            var weapon = new CraftedWeaponState {
                Id = "crafted." + State.Smithing!.NextWeaponNumber++.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = CleanName(name, preview.DefaultName), Class = c, Parts = parts, Quality = quality,
                Stats = Smithing.Finished(preview.Stats, quality,
                    HasHeroPerk(hero, "perk.smith.edge"), HasHeroPerk(hero, "perk.smith.tip")),
                Value = Smithing.Value(c, preview.TierScore, quality), Tier = preview.Tier,
                TierScore = Math.Round(preview.TierScore, 4), Difficulty = preview.Difficulty,
                CrafterHeroId = hero.Id, CraftedMinute = State.Clock.Minute
            };
            // Research scales with the finished value. freeBuild is true for Forge and false for
            // orders, which changes the research formula's input.
            learned = AddResearch(c, Smithing.ForgingResearch(weapon.Value, HasHeroPerk(hero, "perk.smith.curious_smith"), freeBuild));
            return weapon;
        }

        /// <summary>
        /// Gives only the preview's verdict. The work-input check in Forge comes on top of it.
        /// </summary>
        public string ForgeReason(string heroId, WeaponClass c, IList<string> partIds) => PreviewWeapon(heroId, c, partIds).Reason;
        public CommandResult Forge(string heroId, WeaponClass c, IList<string> partIds, string name, ForgingWork? work = null) {
            var preview = PreviewWeapon(heroId, c, partIds);
            if (!preview.Ok) return CommandResult.Fail(preview.Reason);
            // Work input is checked against the preview's forging setup before anything is spent.
            var reason = Smithing.WorkReason(work, preview.Forging);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            var weapon = MakeWeapon(hero, c, NormaliseParts(partIds), name, preview, true, work, out var learned);
            // A forged weapon is both recorded in Weapons and placed in the bag as one copy under
            // its unique id.
            State.Smithing!.Weapons[weapon.Id] = weapon;
            State.PlayerParty.Equipment[weapon.Id] = 1;
            C.GrantSkillExperience(hero, "smithing", Smithing.ForgingXp(weapon.Value), true);
            var message = hero.Name + " forged " + OwnedItems.CraftedName(weapon) + " (worth " + weapon.Value.ToString("N0") + ")."
                + (learned.Count > 0 ? " New part" + (learned.Count == 1 ? "" : "s") + ": " + string.Join(", ", learned) + "." : "");
            State.AddLog(LogCategory.Economy, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }
        public string RenameReason(string itemId, string name) {
            var info = OwnedItems.Resolve(State, itemId);
            if (info?.Kind != OwnedItemKind.CraftedWeapon) return "Only forged weapons can be renamed.";
            // Empty or control-only names are refused, as are names identical to the current one
            // after cleaning.
            if (CleanName(name, "").Length == 0) return "Enter a name.";
            if (CleanName(name, "") == info.Crafted!.Name) return "The weapon already has this name.";
            return C.EquipmentCommandReason();
        }
        public CommandResult RenameCraftedWeapon(string itemId, string name) {
            var reason = RenameReason(itemId, name);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var weapon = State.Smithing!.Weapons[itemId];
            // The current name is the fallback, though RenameReason has already refused a name
            // that cleans to empty.
            weapon.Name = CleanName(name, weapon.Name);
            State.Touch();
            return CommandResult.Success("Renamed to " + OwnedItems.CraftedName(weapon) + ".");
        }

        // ------------------------------------------------------------------
        // Orders.
        // ------------------------------------------------------------------

        public IEnumerable<CraftingOrderState> OrdersAt(string settlementId)
            => (State.Smithing?.Orders ?? new List<CraftingOrderState>()).Where(o => o.SettlementId == settlementId).OrderBy(o => o.Slot);
        public CraftingOrderState? Order(string orderId) => State.Smithing?.Orders?.FirstOrDefault(o => o.Id == orderId);
        /// <summary>
        /// With no smiths present, the player hero's skill is used, or 0 if there is no player
        /// hero.
        /// </summary>
        internal int BestSmithSkill() => PartySmiths().Select(h => h.Skill("smithing")).DefaultIfEmpty(State.PlayerHero?.Skill("smithing") ?? 0).Max();
        internal CraftingOrderState? CreateOrder(Settlement town, int slot, RandomStream rng) {
            // Possible issuers are the town's notable and every living lord parked there whose
            // clan is neither bandit nor the player's. Lords are sorted by party Id so the draws
            // repeat.
            var pool = new List<(string Kind, string Id, string Name)>();
            var notable = C.SettlementNotable(town.Id);
            if (notable != null) pool.Add(("notable", notable.Id, notable.Name));
            foreach (var party in State.Parties.Where(p => p.State == PartyState.InSettlement && p.CurrentSettlementId == town.Id && p.Kind == PartyKind.Lord)
                .OrderBy(p => p.Id, StringComparer.Ordinal)) {
                var lord = State.Heroes.Get(party.LeaderHeroId);
                var clan = State.Clans.Get(lord?.ClanId ?? "");
                if (lord != null && lord.State == HeroState.Alive && clan != null && !clan.IsBandit && clan.Id != State.PlayerClanId)
                    pool.Add(("lord", lord.Id, lord.Name));
            }
            // A town with no possible issuer yields no order, and the slot stays empty.
            if (pool.Count == 0) return null;
            var issuer = pool[rng.Range(0, pool.Count)];
            // Low slots draw a skill from their band plus a random spread. Higher slots follow the
            // party's best smith, at least 10.
            var skill = slot < Smithing.OrderBandLow.Length ? Smithing.OrderBandLow[slot] + rng.Range(0, 40) : Math.Max(10, BestSmithSkill());
            // Every 500 prosperity adds one skill point, negative prosperity adds nothing, and the
            // total is capped at 300.
            skill = Math.Min(300, skill + (int)Math.Round(Math.Max(0, town.Prosperity) / 500));
            // Tier is skill divided by 50, rounded to even and held between 1 and 5. For example,
            // 125 gives 2 and 175 gives 4.
            var tier = Math.Max(1, Math.Min(5, (int)Math.Round(skill / 50d)));
            var cls = (WeaponClass)rng.Range(0, Smithing.Classes.Count);
            var def = Smithing.ClassDef(cls);
            var req = new List<string> { "", "", "", "" };
            foreach (var slotKind in def.Slots) {
                // The head part always matches the order tier. Other slots may drift one tier
                // either way, held between 1 and 5.
                var tierForPart = slotKind == PartSlot.Head ? tier : Math.Max(1, Math.Min(5, tier + rng.Range(-1, 2)));
                var options = Smithing.PartsFor(cls, slotKind).Where(p => p.Tier == tierForPart).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
                // Each requirement goes into its slot's index, so slots a class does not use stay
                // "".
                req[(int)slotKind] = options[rng.Range(0, options.Count)].Id;
            }
            var order = new CraftingOrderState {
                Id = "order." + State.Smithing!.NextOrderNumber++.ToString(System.Globalization.CultureInfo.InvariantCulture),
                SettlementId = town.Id, Slot = slot, IssuerKind = issuer.Kind, IssuerId = issuer.Id, IssuerName = issuer.Name,
                Class = cls, DesignParts = req, PostedDay = State.Clock.Day
            };
            // With NextDouble between 0 and 1, the base reward spans 90% to 110% of the order
            // value, and it is never below 1.
            order.BaseReward = Math.Max(1L, (long)Math.Round(order.OrderValue * (0.9 + 0.2 * rng.NextDouble())));
            return order;
        }
        internal bool IssuerAvailable(CraftingOrderState order) {
            // A notable issuer must still exist and be alive. A lord must exist and not be dead.
            if (order.IssuerKind == "notable") return State.Notables?.Any(n => n.Id == order.IssuerId && n.IsAlive) == true;
            var hero = State.Heroes.Get(order.IssuerId);
            return hero != null && hero.State != HeroState.Dead;
        }
        internal void DailySmithingOrders() {
            var s = State.Smithing;
            // Runs at most once per game day, and only after EnsureSmithingFields has seeded the
            // orders.
            if (s?.Orders == null || !s.OrdersInitialized || s.LastOrderDay == State.Clock.Day) return;
            s.LastOrderDay = State.Clock.Day;
            var rng = State.Random.Get("smithing.orders");
            foreach (var town in SmithyTowns())
                for (var slot = 0; slot < 6; ++slot) {
                    var order = s.Orders.FirstOrDefault(o => o.SettlementId == town.Id && o.Slot == slot);
                    // An order whose issuer is gone is always replaced. Any other order has a 5%
                    // daily chance of being replaced.
                    if (order != null && (!IssuerAvailable(order) || rng.NextDouble() < 0.05)) {
                        s.Orders.Remove(order);
                        var replacement = CreateOrder(town, slot, rng);
                        if (replacement != null) s.Orders.Add(replacement);
                        continue;
                    }
                    // An empty slot has a 25% daily chance of being filled. CreateOrder can still
                    // come back empty if no issuer is present.
                    if (order == null && rng.NextDouble() < 0.25) {
                        var fresh = CreateOrder(town, slot, rng);
                        if (fresh != null) s.Orders.Add(fresh);
                    }
                }
        }
        public static OrderEvaluation EvaluateOrder(CraftingOrderState order, WeaponStats delivered, long deliveredValue) {
            var def = Smithing.ClassDef(order.Class);
            var required = order.Required;
            // Only stats the order actually requires, those above zero, count toward either sum.
            var req = Smithing.OrderStatValues(def, required);
            var got = Smithing.OrderStatValues(def, delivered);
            var result = new OrderEvaluation();
            for (var i = 0; i < req.Length; ++i) if (req[i] > 0) { result.RequiredSum += req[i]; result.DeliveredSum += got[i]; }
            // Each damage kind the order specifies must match exactly. An Undefined requirement
            // accepts any kind.
            bool reqDamage = (required.SwingKind == DamageKind.Undefined || required.SwingKind == delivered.SwingKind)
                && (required.ThrustKind == DamageKind.Undefined || required.ThrustKind == delivered.ThrustKind)
                && (required.MissileKind == DamageKind.Undefined || required.MissileKind == delivered.MissileKind);
            // Succeeds when the delivered sum reaches the required sum, within 1e-9, and the
            // damage kinds match.
            result.Success = reqDamage && result.DeliveredSum + 1e-9 >= result.RequiredSum;
            // On success, a surplus adds a tenth of its relative size. For example, delivering 220
            // against 200 pays 1.01 times base. On failure, pay is half of base, scaled by value.
            // For example, a 300 weapon on a 600 order pays 0.25 times base.
            var reward = result.Success
                ? order.BaseReward * (1 + 0.1 * (result.DeliveredSum - result.RequiredSum) / Math.Max(1, result.RequiredSum))
                : order.BaseReward * 0.5 * Math.Min(1, (double)deliveredValue / Math.Max(1, order.OrderValue));
            // Rounded to whole denars and never negative.
            result.Reward = Math.Max(0, (long)Math.Round(reward));
            return result;
        }
        public string OrderReason(string heroId, string orderId, IList<string> partIds) {
            var order = Order(orderId);
            var town = C.CurrentSettlement();
            if (order == null || town == null || order.SettlementId != town.Id) return "That order isn't here.";
            var hero = State.Heroes.Get(heroId ?? "");
            if (!order.Valid) return "That order's gone.";
            // A hero may take an order whose difficulty is up to 50 above their skill. For
            // example, difficulty 150 needs 100 smithing.
            if (hero != null && hero.Skill("smithing") + 50 < order.Difficulty) return "Requires " + (order.Difficulty - 50) + " smithing to accept (difficulty " + order.Difficulty + ").";
            // Previewed with forOrder set, so no carrying-room check applies.
            var preview = PreviewWeapon(heroId, order.Class, partIds, true);
            if (!preview.Ok) return preview.Reason;
            // The treasury must have headroom for twice the base reward, which covers a reward
            // raised by surplus stats.
            return State.PlayerClan.Gold <= long.MaxValue - order.BaseReward * 2 ? "" : "Your treasury's full.";
        }
        public CommandResult CompleteOrder(string heroId, string orderId, IList<string> partIds, string name, ForgingWork? work = null) {
            var reason = OrderReason(heroId, orderId, partIds);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            var order = Order(orderId)!;
            // The same preview as OrderReason produced, now used for the work check and for
            // MakeWeapon.
            var preview = PreviewWeapon(heroId, order.Class, partIds, true);
            var work2 = Smithing.WorkReason(work, preview.Forging);
            if (work2.Length > 0) return CommandResult.Fail(work2);
            // The weapon is not stored in Weapons or the bag, because it goes to the issuer.
            var weapon = MakeWeapon(hero, order.Class, NormaliseParts(partIds), name, preview, false, work, out var learned);
            var evaluation = EvaluateOrder(order, weapon.Stats, weapon.Value);
            // The order is used up whether or not the weapon met its requirements.
            State.Smithing!.Orders.Remove(order);
            if (evaluation.Reward > 0) State.Transact(State.PlayerClan, evaluation.Reward, LedgerAccount.Smithing, "Crafting order for " + order.IssuerName, false);
            C.GrantSkillExperience(hero, "smithing", Smithing.OrderXp(weapon.Value, order.OrderValue, evaluation.Success), true);
            // Relation gains come only on success, and only with the matching perk for the
            // issuer's kind: notable standing, or the lord's clan toward the player clan.
            if (evaluation.Success && order.IssuerKind == "notable" && HasHeroPerk(hero, "perk.smith.experienced"))
                C.AdjustNotableRelation(order.IssuerId, 2, "crafting order");
            if (evaluation.Success && order.IssuerKind == "lord" && HasHeroPerk(hero, "perk.smith.steel3")) {
                var lord = State.Heroes.Get(order.IssuerId);
                if (lord != null && !string.IsNullOrEmpty(lord.ClanId))
                    C.AdjustClanRelation(lord.ClanId, State.PlayerClanId, 4);
            }
            var message = order.IssuerName + (evaluation.Success ? " was pleased with " : " accepted, disappointed, ") + OwnedItems.CraftedName(weapon)
                + " and paid " + evaluation.Reward.ToString("N0") + " denars."
                + (learned.Count > 0 ? " New part" + (learned.Count == 1 ? "" : "s") + ": " + string.Join(", ", learned) + "." : "");
            State.AddLog(LogCategory.Economy, message, hero.Id, order.SettlementId);
            State.Touch();
            return CommandResult.Success(message);
        }
    }
}
