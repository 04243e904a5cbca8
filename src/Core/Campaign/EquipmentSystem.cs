/*
 * Heroes' equipment: the party's shared bag, the four slots a hero may fill over the archetype's
 * own kit (weapon, shield or a second one-handed weapon, outfit, ammunition), and the town
 * outfitter who sells kit items, forged weapons, clothing and smithy stock and buys them back.
 * Each command pairs a Reason ("" when allowed) with an action that checks it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>What a hero's gear gives them in a fight.</summary>
    public sealed class EquipmentStats { public double Attack, Defense, Ranged; }

    /// <summary>One row of a weapon sheet; Bar is 0..1, or negative for none.</summary>
    public sealed class WeaponSheetLine { public string Label = "", Value = "", Tip = ""; public double Bar = -1; }

    /// <summary>What a weapon is, read for the player: its class, hands, numbers, and a second weapon carried with it.</summary>
    public sealed class WeaponSheet
    {
        public WeaponClass? Class;
        public WeaponFamily Family;
        public string Name = "", ClassName = "", Hands = "", Origin = "", Quality = "", Use = "", Summary = "", SecondName = "";
        public int Tier;
        public List<WeaponSheetLine> Lines = new List<WeaponSheetLine>(), SecondLines = new List<WeaponSheetLine>();
        public List<string> Notes = new List<string>();
    }

    internal sealed class EquipmentSystem
    {
        /// <summary>The bag holds at most this many of one item.</summary>
        public const int BagCap = 999;
        private readonly Campaign C;
        internal EquipmentSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        public int EquipmentCount(Party party, string id) => party?.Equipment != null && id != null && party.Equipment.TryGetValue(id, out int n) ? Math.Max(0, n) : 0;
        public int EquipmentStock(Settlement town, string id) => town?.Market?.EquipmentStock != null && id != null && town.Market.EquipmentStock.TryGetValue(id, out int n) ? Math.Max(0, n) : 0;
        public static void SetEquipmentCount(SortedDictionary<string, int> bag, string id, int count) { if (count <= 0) bag.Remove(id); else bag[id] = count; }
        public OwnedItemInfo ItemInfo(string id) => OwnedItems.Resolve(State, id);
        /// <summary>What the bag weighs; items that no longer resolve weigh nothing.</summary>
        public double EquipmentWeight(Party party) => party?.Equipment == null ? 0 : party.Equipment.Sum(kv => Math.Max(0, kv.Value) * (ItemInfo(kv.Key)?.Weight ?? 0));
        public EquipmentSlot? EquipmentSlotOf(string id) => ItemInfo(id)?.Slot;
        /// <summary>A one-handed weapon, kit or forged, that may go in the shield hand.</summary>
        public bool IsOffHandWeapon(string id)
        {
            var info = ItemInfo(id);
            return info?.Kit != null ? EquipmentCatalog.OffHandKit(info.Kit) : info?.Crafted != null && Smithing.ClassDef(info.Crafted.Class)?.OffHand == true;
        }
        public bool DualWields(Hero hero) => hero?.Loadout != null && IsOffHandWeapon(hero.Loadout.ShieldId);
        /// <summary>The weapon in the main hand needs both hands.</summary>
        bool BothHands(string weaponId)
        {
            var info = ItemInfo(weaponId);
            return info?.Kit != null ? info.Kit.Hand == EquipmentHand.Both : info?.Crafted != null && Smithing.ClassDef(info.Crafted.Class)?.BothHands == true;
        }

        /// <summary>The party may rearrange its gear: it is free, not captive and not caught in an encounter.</summary>
        public string EquipmentCommandReason()
        {
            var party = State.PlayerParty;
            if (party == null || !party.IsAlive || State.Player.Activity == PlayerActivity.Captive) return "You are not free to do that now.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(party.EncounterId) || C.MilitaryPartyReserved(party.Id))
                return "Deal with the encounter first.";
            return "";
        }

        /// <summary>Yourself or a companion with you, of an archetype that can take other gear, with a valid loadout.</summary>
        public string EquipmentHeroReason(string heroId)
        {
            string gate = EquipmentCommandReason();
            if (gate.Length > 0) return gate;
            var hero = State.Heroes.Get(heroId ?? "");
            if (hero == null || hero.ClanId != State.PlayerClanId || hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero)) return "Pick yourself or a companion.";
            if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(State.PlayerParty, hero)) return "They have to be in your party to change gear.";
            if (!EquipmentCatalog.SupportsArchetype(C.UnitDef(hero.UnitId))) return "This archetype can't change gear.";
            var errors = new List<string>();
            EquipmentValidation.CheckLoadout(State, hero.Loadout, "This hero", errors);
            return errors.FirstOrDefault() ?? "";
        }

        /// <summary>What putting the item on sends back to the bag: the slot's item, and a shield or second weapon a two-handed weapon leaves no hand for.</summary>
        List<string> Displaced(Hero hero, OwnedItemInfo item, EquipmentSlot slot)
        {
            var gear = hero.Loadout ?? new HeroEquipmentState();
            var back = new List<string> { gear.ItemId(slot) };
            if (slot == EquipmentSlot.Weapon && BothHands(item.Id)) back.Add(gear.ShieldId);
            return back.Where(id => !string.IsNullOrEmpty(id)).ToList();
        }

        /// <summary>The items going back fit the bag's cap and the party's load, with the new item taken out.</summary>
        string ReturnReason(IList<string> back, double leaving)
        {
            var party = State.PlayerParty;
            foreach (var id in back) if (EquipmentCount(party, id) >= BagCap) return "Your bag cannot hold another " + (ItemInfo(id)?.Name ?? id) + ".";
            double carried = back.Sum(id => ItemInfo(id)?.Weight ?? 0) - leaving;
            return carried > 0 && C.CargoWeight(party) + carried > C.CargoCapacity(party) + 1e-9 ? "No room for what you're taking off." : "";
        }

        public string EquipmentEquipReason(string heroId, string itemId, bool swapIntoOffHand = false)
        {
            string why = EquipmentHeroReason(heroId);
            if (why.Length > 0) return why;
            var item = ItemInfo(itemId);
            if (item?.Slot == null) return "That can't be equipped.";
            if (EquipmentCount(State.PlayerParty, item.Id) < 1) return "You don't have one in the bag.";
            var hero = State.Heroes.Require(heroId);
            var slot = swapIntoOffHand ? EquipmentSlot.Shield : item.Slot.Value;
            if (swapIntoOffHand && !IsOffHandWeapon(item.Id)) return item.Name + " can't be carried in the off hand.";
            if (slot == EquipmentSlot.Shield && BothHands(hero.Loadout?.WeaponId)) return (ItemInfo(hero.Loadout.WeaponId)?.Name ?? "The weapon") + " needs both hands.";
            if (hero.Loadout?.ItemId(slot) == item.Id) return hero.Name + " already has it.";
            return ReturnReason(Displaced(hero, item, slot), item.Weight);
        }

        public CommandResult EquipHeroItem(string heroId, string itemId, bool swapIntoOffHand = false)
        {
            string why = EquipmentEquipReason(heroId, itemId, swapIntoOffHand);
            if (why.Length > 0) return CommandResult.Fail(why);
            var hero = State.Heroes.Require(heroId);
            var item = ItemInfo(itemId);
            var slot = swapIntoOffHand ? EquipmentSlot.Shield : item.Slot.Value;
            var bag = State.PlayerParty.Equipment;
            var back = Displaced(hero, item, slot);
            if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
            SetEquipmentCount(bag, item.Id, EquipmentCount(State.PlayerParty, item.Id) - 1);
            foreach (var id in back) SetEquipmentCount(bag, id, EquipmentCount(State.PlayerParty, id) + 1);
            if (back.Contains(hero.Loadout.ShieldId) && slot == EquipmentSlot.Weapon) hero.Loadout.ShieldId = "";
            hero.Loadout.SetItem(slot, item.Id);
            string text = hero.Name + " took up " + item.Name + (swapIntoOffHand ? " in the off hand." : ".");
            State.AddLog(LogCategory.Info, text, hero.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        public string EquipmentUnequipReason(string heroId, EquipmentSlot slot)
        {
            string why = EquipmentHeroReason(heroId);
            if (why.Length > 0) return why;
            string id = State.Heroes.Require(heroId).Loadout?.ItemId(slot) ?? "";
            return id.Length == 0 ? "Nothing is equipped there." : ReturnReason(new[] { id }, 0);
        }

        public CommandResult UnequipHeroItem(string heroId, EquipmentSlot slot)
        {
            string why = EquipmentUnequipReason(heroId, slot);
            if (why.Length > 0) return CommandResult.Fail(why);
            var hero = State.Heroes.Require(heroId);
            string id = hero.Loadout.ItemId(slot);
            SetEquipmentCount(State.PlayerParty.Equipment, id, EquipmentCount(State.PlayerParty, id) + 1);
            hero.Loadout.SetItem(slot, "");
            string text = hero.Name + " put " + (ItemInfo(id)?.Name ?? "it") + " back in the bag.";
            State.Touch();
            return CommandResult.Success(text);
        }

        // ---------------- what the gear is worth in a fight ----------------

        /// <summary>The role an item fights in: a kit's source troop's, a forged weapon's class's; null for what is no weapon.</summary>
        public TroopRole? WeaponRole(string id)
        {
            var info = ItemInfo(id);
            return info?.Kit != null ? C.UnitDef(info.Kit.SourceUnitId)?.Role : info?.Crafted != null ? Smithing.ClassDef(info.Crafted.Class)?.Role : (TroopRole?)null;
        }

        /// <summary>
        /// A hero's attack, defence and ranged strength with a loadout (their own when none is
        /// given). An empty slot keeps the archetype's own at its tier; a kit item counts by its
        /// tier, a forged one by its stats; a second weapon adds 30% of the weaker one's attack.
        /// </summary>
        public EquipmentStats HeroEquipmentStats(Hero hero, HeroEquipmentState loadout = null)
        {
            loadout = loadout ?? hero?.Loadout ?? new HeroEquipmentState();
            var unit = C.UnitDef(hero?.UnitId ?? "");
            int tier = unit?.Tier ?? 1;
            bool ranged = unit?.Role == TroopRole.Ranged;
            double Attack(OwnedItemInfo w) => w == null ? 10 + 6 * tier : w.Crafted != null
                ? Math.Max(w.Crafted.Stats.SwingDamage * w.Crafted.Stats.SwingSpeed, w.Crafted.Stats.ThrustDamage * w.Crafted.Stats.ThrustSpeed) / 100 : 10 + 6 * w.Kit.Tier;
            double Missile(OwnedItemInfo w) => w == null ? (ranged ? 10 + 6 * tier : 0) : w.Crafted != null
                ? w.Crafted.Stats.MissileDamage * Math.Max(1, w.Crafted.Stats.MissileSpeed) / 40 : (WeaponRole(w.Id) == TroopRole.Ranged ? 10 + 6 * w.Kit.Tier : 0);
            var main = ItemInfo(loadout.WeaponId);
            var off = ItemInfo(loadout.ShieldId);
            var ammo = ItemInfo(loadout.AmmoId);
            var stats = new EquipmentStats { Attack = Attack(main), Defense = 5 + 3 * tier, Ranged = Missile(main) };
            if (off != null && off.Slot == EquipmentSlot.Weapon) stats.Attack += 0.3 * Math.Min(stats.Attack, Attack(off));
            else if (off != null) stats.Defense += off.Crafted != null ? off.Crafted.Stats.HitPoints / 10 : 8 * off.Kit.Tier;
            if (ammo != null && stats.Ranged > 0) stats.Ranged += ammo.Crafted != null ? ammo.Crafted.Stats.MissileDamage : 2 * ammo.Kit.Tier;
            stats.Attack = Math.Round(stats.Attack, 2); stats.Defense = Math.Round(stats.Defense, 2); stats.Ranged = Math.Round(stats.Ranged, 2);
            return stats;
        }

        /// <summary>
        /// The sheet of a forged weapon or a kit weapon or shield, null for anything else. With a
        /// hero, a weapon in their main hand also shows what they carry in the other, and a note
        /// when it does not suit their combat role.
        /// </summary>
        public WeaponSheet WeaponSheet(string itemId, Hero hero = null)
        {
            var info = ItemInfo(itemId);
            if (info == null || info.Slot != EquipmentSlot.Weapon && info.Slot != EquipmentSlot.Shield && info.Slot != EquipmentSlot.Ammo) return null;
            var c = info.Crafted?.Class ?? info.Kit?.Class;
            var def = c.HasValue ? Smithing.ClassDef(c.Value) : null;
            var sheet = new WeaponSheet
            {
                Class = c, Family = def?.Family ?? WeaponFamily.Melee, Name = info.Name, ClassName = def?.Name ?? (info.Slot == EquipmentSlot.Ammo ? "Ammunition" : "Weapon"),
                Tier = info.Crafted?.Tier ?? info.Kit.Tier, Quality = info.Crafted?.Quality.ToString() ?? "",
                Origin = info.Crafted != null ? "Forged by " + (State.Heroes.Get(info.Crafted.CrafterHeroId)?.Name ?? "a smith") : "Outfitter's kit of the " + (C.UnitDef(info.Kit.SourceUnitId)?.Name ?? "troops"),
                Hands = def == null ? (info.Kit?.Hand == EquipmentHand.Both ? "Two hands" : "One hand") : def.Family == WeaponFamily.Shield ? "Off hand" : def.BothHands ? "Two hands" : def.OffHand ? "One hand, or the off hand" : "One hand",
            };
            sheet.Use = def == null ? "" : def.Family == WeaponFamily.Shield ? "Held in the off hand; blocks blows until it breaks."
                : def.Launcher ? "Needs both hands and ammunition." : def.Thrown ? "Thrown from a few paces." : def.BothHands ? "Swung with both hands; no shield." : "Held in one hand; a shield or second weapon may go in the other.";
            sheet.Lines = SheetLines(info);
            sheet.Summary = sheet.ClassName + " · " + string.Join(" · ", sheet.Lines.Take(2).Select(l => l.Label.ToLowerInvariant() + " " + l.Value));
            if (hero?.Loadout != null && hero.Loadout.WeaponId == itemId && ItemInfo(hero.Loadout.ShieldId) is OwnedItemInfo second)
            {
                sheet.SecondName = second.Name;
                sheet.SecondLines = SheetLines(second);
            }
            var role = WeaponRole(itemId);
            var heroRole = C.UnitDef(hero?.UnitId ?? "")?.Role;
            if (hero != null && info.Slot == EquipmentSlot.Weapon && role != heroRole) sheet.Notes.Add(hero.Name + " fights in another role and won't use it well.");
            sheet.Notes.Add("Weight " + info.Weight.ToString("0.##") + " kg · worth " + info.Price.ToString("N0") + " denars.");
            return sheet;
        }

        static WeaponSheetLine Line(string label, double value, double max, string tip = "", string unit = "")
            => new WeaponSheetLine { Label = label, Value = value.ToString("0.#") + unit, Tip = tip, Bar = max > 0 ? Math.Max(0, Math.Min(1, value / max)) : -1 };

        /// <summary>A forged item's numbers by its family; a kit item's strength by its tier.</summary>
        List<WeaponSheetLine> SheetLines(OwnedItemInfo info)
        {
            var lines = new List<WeaponSheetLine>();
            if (info.Crafted == null)
            {
                lines.Add(Line("Strength", 10 + 6 * info.Kit.Tier, 40, "The troops' own kit, by its tier."));
                lines.Add(Line("Weight", info.Weight, 0, "", " kg"));
                return lines;
            }
            var s = info.Crafted.Stats;
            switch (Smithing.ClassDef(info.Crafted.Class)?.Family)
            {
                case WeaponFamily.Melee:
                    if (s.SwingDamage > 0) lines.Add(Line("Swing", s.SwingDamage, 70, s.SwingKind.ToString().ToLowerInvariant() + " damage"));
                    if (s.ThrustDamage > 0) lines.Add(Line("Thrust", s.ThrustDamage, 50, "pierce damage"));
                    if (s.SwingSpeed > 0) lines.Add(Line("Swing speed", s.SwingSpeed, 120));
                    if (s.ThrustSpeed > 0) lines.Add(Line("Thrust speed", s.ThrustSpeed, 120));
                    lines.Add(Line("Handling", s.Handling, 120));
                    lines.Add(Line("Reach", s.Length, 400, "", " cm"));
                    break;
                case WeaponFamily.Shield:
                    lines.Add(Line("Hit points", s.HitPoints, 300, "Blows it takes before it breaks."));
                    lines.Add(Line("Bash", s.SwingDamage, 20));
                    break;
                case WeaponFamily.Ammo:
                    lines.Add(Line("Damage bonus", s.MissileDamage, 15));
                    lines.Add(Line("Accuracy", s.Accuracy, 20));
                    break;
                default:
                    lines.Add(Line("Damage", s.MissileDamage, 60, s.MissileKind.ToString().ToLowerInvariant() + " damage"));
                    lines.Add(Line("Missile speed", s.MissileSpeed, 110));
                    if (s.DrawSpeed > 0) lines.Add(Line("Draw speed", s.DrawSpeed, 100));
                    lines.Add(Line("Accuracy", s.Accuracy, 100));
                    lines.Add(Line("Range", s.Range, 250, "", " m"));
                    break;
            }
            lines.Add(Line("Weight", s.Weight, 0, "", " kg"));
            return lines;
        }

        // ---------------- the outfitter ----------------

        /// <summary>
        /// Every town's outfitter starts with two to four of each kit item its culture's troops
        /// carry and one of each other; stock stays where trade leaves it.
        /// </summary>
        internal void StockOutfitters()
        {
            foreach (var town in State.Settlements.Where(s => s.Type == SettlementType.Town && !s.Market.EquipmentInitialized).OrderBy(s => s.Id, StringComparer.Ordinal))
            {
                var rng = State.Random.Get("outfitter");
                foreach (var def in EquipmentCatalog.All)
                    town.Market.EquipmentStock[def.Id] = C.UnitDef(def.SourceUnitId)?.Culture == town.CultureId ? rng.Range(2, 5) : 1;
                town.Market.EquipmentInitialized = true;
                State.Touch();
            }
        }

        /// <summary>
        /// Buying costs the item's price, up to 16% more as the stock runs down to one; the
        /// outfitter buys at half the price (65% for a forged weapon with an artisan in the
        /// party), 5% less for each one already in stock, to half that.
        /// </summary>
        public EquipmentTradeQuote QuoteEquipmentTrade(string itemId, bool buying)
        {
            var quote = new EquipmentTradeQuote();
            var item = ItemInfo(itemId);
            var town = C.CurrentSettlement();
            int stock = EquipmentStock(town, itemId);
            if (item != null)
                quote.Total = buying ? (long)Math.Round(item.Price * (1.2 - 0.04 * Math.Min(5, Math.Max(1, stock))))
                    : (long)Math.Round(item.Price * (item.Kind == OwnedItemKind.CraftedWeapon && PartyArtisan() ? 0.65 : 0.5) * (1 - 0.05 * Math.Min(10, stock)));
            string why = EquipmentCommandReason();
            if (why.Length == 0) why = C.CargoCommandReason();
            if (why.Length > 0) quote.Reason = why;
            else if (town == null || town.Type != SettlementType.Town || !C.CanEnter(State.PlayerParty, town)) quote.Reason = "Trade with a friendly town's outfitter.";
            else if (item == null) quote.Reason = "Unknown item.";
            else if (buying)
            {
                if (stock < 1) quote.Reason = "The outfitter has none.";
                else if (State.PlayerClan.Gold < quote.Total) quote.Reason = "You need " + quote.Total.ToString("N0") + " denars.";
                else if (EquipmentCount(State.PlayerParty, itemId) >= BagCap) quote.Reason = "Your bag cannot hold another " + item.Name + ".";
                else if (C.CargoWeight(State.PlayerParty) + item.Weight > C.CargoCapacity(State.PlayerParty) + 1e-9) quote.Reason = "No room for it.";
            }
            else if (EquipmentCount(State.PlayerParty, itemId) < 1) quote.Reason = "You have none in the bag.";
            else if (State.PlayerClan.Gold > long.MaxValue - quote.Total) quote.Reason = "Your treasury's full.";
            return quote;
        }

        bool PartyArtisan() => C.PartySmiths().Any(h => C.HasHeroPerk(h, "perk.smith.artisan"));

        public CommandResult TradeEquipment(string itemId, bool buying)
        {
            var quote = QuoteEquipmentTrade(itemId, buying);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            var item = ItemInfo(itemId);
            var town = C.CurrentSettlement();
            var party = State.PlayerParty;
            int sign = buying ? 1 : -1;
            SetEquipmentCount(party.Equipment, itemId, EquipmentCount(party, itemId) + sign);
            town.Market.EquipmentStock[itemId] = Math.Min(100, EquipmentStock(town, itemId) - sign);
            if (town.Market.EquipmentStock[itemId] <= 0) town.Market.EquipmentStock.Remove(itemId);
            State.Transact(State.PlayerClan, -sign * quote.Total, LedgerAccount.Trade, (buying ? "Bought " : "Sold ") + item.Name);
            string text = (buying ? "Bought " : "Sold ") + item.Name + " for " + quote.Total.ToString("N0") + " denars.";
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>Leaves up to count of an item behind; a forged weapon left behind is gone for good.</summary>
        public string EquipmentDropReason(string itemId, int count)
        {
            string why = EquipmentCommandReason();
            return why.Length == 0 && (EquipmentCount(State.PlayerParty, itemId) < 1 || count < 1) ? "You have none to leave behind." : why;
        }

        public CommandResult DropEquipment(string itemId, int count)
        {
            string why = EquipmentDropReason(itemId, count);
            var party = State.PlayerParty;
            int have = EquipmentCount(party, itemId);
            if (why.Length > 0) return CommandResult.Fail(why);
            int n = Math.Min(count, have);
            string name = ItemInfo(itemId)?.Name ?? itemId;
            SetEquipmentCount(party.Equipment, itemId, have - n);
            if (Smithing.IsCraftedId(itemId) && have == n) State.Smithing.Weapons.Remove(itemId);
            State.Touch();
            return CommandResult.Success("Left behind " + n + " " + name + ".");
        }

        // ---------------- parties meeting again ----------------

        public string EquipmentReunionReason(Party from, Party to)
        {
            foreach (var kv in from?.Equipment ?? new SortedDictionary<string, int>())
                if (EquipmentCount(to, kv.Key) + kv.Value > BagCap) return "Your bag cannot hold all the " + (ItemInfo(kv.Key)?.Name ?? kv.Key) + ".";
            return "";
        }

        /// <summary>Everything in one party's bag goes into the other's.</summary>
        public void ReuniteEquipment(Party from, Party to)
        {
            if (from?.Equipment == null || to == null || from == to) return;
            foreach (var kv in from.Equipment.ToList()) SetEquipmentCount(to.Equipment, kv.Key, EquipmentCount(to, kv.Key) + kv.Value);
            from.Equipment.Clear();
        }
    }
}
