/*
 * Runs every bargain the player can strike with another side. Reason decides whether a bargain may
 * open, Start builds the session, Stock lists what each side can put down, and SetCount or Balance
 * fill the offer. Evaluate prices the offer as one signed balance: the deal itself (DealValue)
 * plus each item (ItemValue), measured against a margin the other side wants on top. Offer checks
 * everything again against the live state, then Transfer moves the items and Conclude applies the
 * outcome (freedom, a called-off fight, peace or a sworn house). All state lives in the shared
 * campaign state reached through the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// The bargaining table. It covers the player's ransom from captivity, bribes and tribute
    /// when a battle is about to break out, and trades of gold, goods, horses, prisoners,
    /// captives and fiefs with another lord. The same table settles peace and a house
    /// swearing to the player's realm.
    /// </summary>
    internal sealed class BarterSystem
    {
        /// <summary>
        /// The host campaign, which owns the state, the rules and every other system this class
        /// calls into.
        /// </summary>
        private readonly Campaign C;
        internal BarterSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;
        private CampaignRules Rules => C.Rules;

        /// <summary>
        /// The party that is holding the player, if any.
        /// </summary>
        internal Party CaptorParty() => State.Parties.Get(State.Player.CaptorPartyId);

        /// <summary>
        /// Who you are to agree a ransom with: the party that holds you, else the
        /// settlement's owner.
        /// </summary>
        internal Clan CaptorClan()
        {
            Party p = CaptorParty();
            if (p != null) return State.Clans.Get(p.ClanId);
            return State.Clans.Get(State.Settlements.Get(State.Player.CaptorSettlementId)?.OwnerClanId ?? "");
        }

        /// <summary>
        /// Why a bargain with this character is not possible right now.
        /// </summary>
        internal string Reason(BarterKind kind, string heroId, string partyId)
        {
            Hero hero = State.Heroes.Get(heroId ?? "");
            Party party = State.Parties.Get(partyId ?? "") ?? (hero == null ? null : C.PartyOfHero(hero.Id));
            Clan clan = State.Clans.Get(hero?.ClanId ?? party?.ClanId ?? "");
            if (State.PlayerHero == null) return "There is nobody to bargain for.";
            switch (kind)
            {
                case BarterKind.Ransom:
                    if (State.Player.Activity != PlayerActivity.Captive) return "You are not a prisoner.";
                    if (CaptorClan() == null) return "Nobody is holding you for ransom.";
                    // A bandit clan with no holding party is not ransomed, so only a bandit party
                    // can take a ransom.
                    if (CaptorClan().IsBandit && CaptorParty() == null) return "Nobody is holding you for ransom.";
                    // At least one coin or one unit of cargo is needed. A player whose cargo is
                    // all zeros and whose gold is zero or below is refused.
                    if (State.PlayerClan.Gold <= 0 && State.PlayerParty.Cargo.Values.Sum() == 0)
                        return "Your clan has nothing to pay with.";
                    return "";

                case BarterKind.Bribe:
                case BarterKind.Tribute:
                {
                    // A bribe or tribute needs the player's encounter to still be pending and to
                    // be a field engagement or bandit ambush.
                    Encounter enc = C.PendingPlayerEncounter;
                    if (enc == null || enc.Phase != EncounterPhase.Pending) return "There is no fight to bargain over.";
                    if (enc.Kind != EncounterKind.Engagement && enc.Kind != EncounterKind.BanditAmbush) return "This is no place for bargaining.";
                    if (enc.MustFight)
                        return "Ironman: you've started this battle, so it has to be settled — fight, auto-resolve or surrender.";
                    // The two kinds are mirror images: a bribe is for a player who was attacked,
                    // and a tribute is for a player who did the attacking.
                    bool iStartedIt = enc.InitiatorPartyId == State.PlayerPartyId;
                    if (kind == BarterKind.Bribe && iStartedIt) return "You started this. You can simply ride away.";
                    if (kind == BarterKind.Tribute && !iStartedIt) return "They caught you: you're in no place to make demands.";
                    Party theyBlow = C.PersuasionSystem.EnemyLeaderParty(enc);
                    if (theyBlow == null) return "There is nobody to bargain with.";
                    if (kind == BarterKind.Tribute)
                    {
                        // Only a lord's party from a clan that is not a bandit clan can refuse on
                        // valour; bandits and lesser parties skip this check.
                        if (theyBlow.Kind == PartyKind.Lord
                            && !(State.Clans.Get(theyBlow.ClanId)?.IsBandit ?? false))
                        {
                            Hero leader = State.Heroes.Get(theyBlow.LeaderHeroId);
                            if (leader != null && Campaign.PersonalityOf(leader).Valor > 0)
                                return Campaign.First(leader) + " would sooner die than pay you to leave.";
                        }
                        // The enemy pays only if their chance of winning is 0.35 or less. A player
                        // expected to win 70% leaves them 0.30, so they will pay.
                        if (TheirWinChance(enc) > 0.35)
                            return "They think they can beat you. They won't pay.";
                        // TributeTaken holds the minute until which an earlier tribute still
                        // protects this party or its clan; while the clock is before it, no second
                        // tribute.
                        if (TributeTaken(theyBlow) > State.Clock.Minute)
                            return "They paid you off not long ago and won't pay again so soon.";
                    }
                    return "";
                }

                case BarterKind.Peace:
                {
                    if (hero == null || clan == null) return "There is nobody to make peace with.";
                    string faction = State.FactionOf(clan);
                    if (!IsFactionLeader(hero)) return "Only " + C.DiplomacyFactionName(faction) + "'s ruler can make peace.";
                    // The first peace offer for the faction decides: an empty Reason lets the
                    // bargain open, a non-empty one is shown, and no offers at all blocks it with
                    // the fallback text.
                    return C.PeaceOffers(faction).FirstOrDefault()?.Reason ?? "You can't make peace with them.";
                }

                case BarterKind.Recruit:
                {
                    if (hero == null || clan == null || clan.LeaderHeroId != hero.Id)
                        return "Only the head of a house can swear it to your realm.";
                    // Quoted with no payment, only to learn whether the house could be recruited
                    // at all; the real payment is quoted again in Offer.
                    ClanRecruitmentQuote quote = C.ClanAllegianceSystem.QuoteClanRecruitment(clan.Id, false, 0);
                    // A refusal that starts with this prefix is shown as something to persuade the
                    // leader of first, not as a flat refusal.
                    if (!quote.Ok && quote.Reason.StartsWith("This clan requires", StringComparison.Ordinal))
                        return "Persuade " + Campaign.First(hero) + " first: " + quote.Reason;
                    return quote.Reason;
                }

                default:
                    // Plain trades need a hero from a clan that is not a bandit clan, not of the
                    // player's clan, not hostile, and leading either the clan or the given party.
                    if (hero == null || clan == null || clan.IsBandit) return "There is nobody to trade with.";
                    if (hero.ClanId == State.PlayerClanId) return "Your own clan shares a purse with you.";
                    if (C.HeroIsEnemy(hero)) return "We do not trade with our enemies.";
                    if (clan.LeaderHeroId != hero.Id && party?.LeaderHeroId != hero.Id)
                        return Campaign.First(hero) + " has no say over their house's purse.";
                    return "";
            }
        }

        /// <summary>
        /// True only for a clan leader whose clan rules its kingdom, or for the leader of a clan
        /// with no kingdom id at all. A clan whose kingdom id is set but finds no kingdom is false.
        /// </summary>
        internal bool IsFactionLeader(Hero h)
        {
            Clan c = State.Clans.Get(h?.ClanId ?? "");
            if (c == null || c.LeaderHeroId != h.Id) return false;
            Kingdom k = State.Kingdoms.Get(c.KingdomId ?? "");
            return k != null ? k.RulerClanId == c.Id : string.IsNullOrEmpty(c.KingdomId);
        }

        /// <summary>
        /// The session's encounter counts only while it is still the player's pending encounter
        /// with the same id and still pending; otherwise null, which the pricing and validity
        /// checks rely on.
        /// </summary>
        internal Encounter LiveEncounter(BarterSession s)
        {
            Encounter enc = C.PendingPlayerEncounter;
            return enc != null && enc.Id == s.EncounterId && enc.Phase == EncounterPhase.Pending ? enc : null;
        }

        /// <summary>
        /// How likely it is that the enemy's leading party beats the player in this battle —
        /// the share of the fight the player's side is expected to lose.
        /// </summary>
        internal double TheirWinChance(Encounter enc)
            => enc == null ? 0.5 : 1.0 - AutoResolver.EstimateWinChance(C, enc, enc.PlayerSide, 7);

        internal BarterSession Start(BarterKind kind, string heroId, string partyId)
        {
            // Every lookup below can assume what Reason checked: a captor clan for ransom, an
            // enemy leader party for bribe and tribute, and a hero with a clan for the other
            // kinds.
            if (Reason(kind, heroId, partyId).Length > 0) return null;
            Hero hero = State.Heroes.Get(heroId ?? "");
            BarterSession s = new BarterSession { Kind = kind, HeroId = hero?.Id ?? "" };
            Party party;
            if (kind == BarterKind.Ransom)
            {
                party = CaptorParty();
                s.ClanId = CaptorClan().Id;
                // The counterparty is the holding party's leader, else the captor clan's leader,
                // else nobody.
                s.HeroId = party?.LeaderHeroId ?? State.Clans.Get(s.ClanId)?.LeaderHeroId ?? "";
                s.Deal = "They let you go free.";
            }
            else if (kind == BarterKind.Bribe || kind == BarterKind.Tribute)
            {
                Encounter enc = C.PendingPlayerEncounter;
                party = C.PersuasionSystem.EnemyLeaderParty(enc);
                s.EncounterId = enc.Id;
                // The session keeps the encounter id so that LiveEncounter and StillValid can
                // later tell whether this same fight is still pending.
                s.HeroId = party.LeaderHeroId ?? "";
                s.ClanId = party.ClanId;
                s.Deal = kind == BarterKind.Bribe ? "They let you ride on."
                    : "You let them go on their way.";
            }
            else
            {
                // An explicit party wins; otherwise the hero's own party supplies goods and
                // prisoners on their side.
                party = State.Parties.Get(partyId ?? "") ?? C.PartyOfHero(hero.Id);
                s.ClanId = hero.ClanId;
                Clan c = State.Clans.Get(s.ClanId);
                s.Deal = kind switch
                {
                    BarterKind.Recruit => c.Name + " swears to your realm.",
                    BarterKind.Peace => "Peace between " + C.DiplomacyFactionName(State.FactionOf(State.PlayerClan))
                                       + " and " + C.DiplomacyFactionName(State.FactionOf(c)) + ".",
                    _ => ""
                };
            }
            s.PartyId = party?.Id ?? "";
            // The display name falls back from hero to party to clan, and finally to "They".
            s.Counterparty = State.Heroes.Get(s.HeroId)?.Name ?? party?.Name ?? State.Clans.Get(s.ClanId)?.Name ?? "They";
            return s;
        }

        /// <summary>
        /// A destroyed or disbanded party counts as gone, so its purse, cargo and prisoners leave
        /// the table.
        /// </summary>
        internal Party TheirParty(BarterSession s)
        {
            Party p = State.Parties.Get(s.PartyId);
            return p == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded ? null : p;
        }

        /// <summary>Bandits and lesser parties pay out of their own purse; a lord's party draws on its clan's.</summary>
        internal bool PartyPurse(BarterSession s)
        {
            // True means their gold comes from the party itself: the clan is missing or a bandit
            // clan, or the party is neither a lord's party nor a caravan. A lord's party, a
            // caravan or a vanished party draws on the clan's gold instead.
            Party p = TheirParty(s);
            Clan c = State.Clans.Get(s.ClanId);
            return c == null || c.IsBandit || (p != null && p.Kind != PartyKind.Lord && p.Kind != PartyKind.Caravan);
        }

        /// <summary>
        /// Negative purses are floored at zero so stock limits never go negative; a missing party
        /// or clan gives zero.
        /// </summary>
        internal long TheirGold(BarterSession s)
            => PartyPurse(s)
                ? Math.Max(0, TheirParty(s)?.Gold ?? 0)
                : Math.Max(0, State.Clans.Get(s.ClanId)?.Gold ?? 0);

        /// <summary>
        /// What they will hand over as tribute: a party with its own purse gives all it has,
        /// a lord's party a tenth of the clan's gold, capped by the size of the party.
        /// </summary>
        internal long TributeGold(BarterSession s)
        {
            if (PartyPurse(s)) return TheirGold(s);
            Party p = TheirParty(s);
            // The ask grows 50 per troop from a base of 1500. With 30000 clan gold and 40 troops:
            // the ask is 3500 and a tenth is 3000, so 3000; with 60000 gold the tenth is 6000,
            // capped to 3500.
            long ask = 1500 + 50 * (p?.Troops.TotalTroops ?? 0);
            return Math.Max(0, Math.Min((long)(TheirGold(s) * 0.10), ask));
        }

        // Paid tribute buys a few days' peace from that party and, for a lord, its clan.
        internal long TributeTaken(Party party)
        {
            // Returns the later of the party's and the clan's protection end minutes, or 0 when
            // none is recorded.
            if (party == null) return 0;
            SortedDictionary<string, long> paid = State.Player.TributeUntilMinute;
            if (paid == null) return 0;
            long?
                byParty = paid.TryGetValue("party:" + party.Id, out long pm) ? pm : (long?)null;
            // Bandit clans are never looked up by clan key, so tribute from one bandit band does
            // not protect the others.
            Clan band = State.Clans.Get(party.ClanId ?? "");
            long?
                byClan = band != null && !band.IsBandit && paid.TryGetValue("clan:" + band.Id, out long cm) ? cm : (long?)null;
            return Math.Max(byParty ?? 0, byClan ?? 0);
        }

        /// <summary>
        /// Stores the minute each protection ends, keyed by "party:" or "clan:" plus the id, so
        /// TributeTaken can compare it with the clock.
        /// </summary>
        private void RecordTribute(BarterSession s)
        {
            SortedDictionary<string, long> paid = State.Player.TributeUntilMinute
                ??= new SortedDictionary<string, long>(StringComparer.Ordinal);
            long now = State.Clock.Minute;
            // Expired entries are pruned on each recording, which keeps the table from growing.
            // The keys are copied to a list first because the dictionary cannot be changed while
            // it is enumerated.
            foreach (string k in paid.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList()) paid.Remove(k);
            // The party is protected for 10080 minutes from now and a clan that is not a bandit
            // clan for 2880, so the clan-wide protection ends first.
            if (!string.IsNullOrEmpty(s.PartyId)) paid["party:" + s.PartyId] = now + 10080;
            Clan c = State.Clans.Get(s.ClanId);
            if (c != null && !c.IsBandit) paid["clan:" + c.Id] = now + 2880;
        }

        /// <summary>
        /// Settlements go on the table only when negotiating peace or an oath.
        /// </summary>
        internal bool FiefsAllowed(BarterSession s)
            => s.Kind == BarterKind.Peace || s.Kind == BarterKind.Recruit;

        /// <summary>
        /// Only towns and castles of the player's clan count, and never one under siege or the one
        /// the player is standing in. Ordinal order by id keeps the list stable between calls.
        /// </summary>
        internal List<Settlement> PlayerFiefs()
            => State.Settlements
                .Where(x => x.OwnerClanId == State.PlayerClanId
                    && (x.Type == SettlementType.Town || x.Type == SettlementType.Castle)
                    && !C.IsSettlementBesieged(x)
                    && C.CurrentSettlement()?.Id != x.Id)
                .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();

        /// <summary>
        /// The heroes the player's clan holds captive that can be put on the table. Heroes
        /// already reserved for named custody are left out.
        /// </summary>
        internal List<Hero> PlayerCaptives() => State.Heroes
            .Where(x => x.State == HeroState.Captive && !x.IsPlayer
                && C.HeroCaptorClan(x)?.Id == State.PlayerClanId
                && !C.NamedCustodyReserved(x))
            .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();

        /// <summary>Our people in their hands.</summary>
        internal List<Hero> TheirCaptives(BarterSession s) => TheirCaptivesOf(s.ClanId);

        /// <summary>
        /// Heroes of the player's clan held by the given clan, excluding those reserved for named
        /// custody, in ordinal id order.
        /// </summary>
        internal List<Hero> TheirCaptivesOf(string clanId) => State.Heroes
            .Where(x => x.State == HeroState.Captive && !x.IsPlayer
                && C.HeroCaptorClan(x)?.Id == clanId
                && x.ClanId == State.PlayerClanId
                && !C.NamedCustodyReserved(x))
            .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();

        /// <summary>
        /// The answer is rebuilt from live state on every call; SetCount and Offer both check items
        /// against it, so any change here changes what can be offered. Each entry's Max is the most
        /// of that item available.
        /// </summary>
        internal List<BarterItem> Stock(BarterSession s, bool playerSide)
        {
            List<BarterItem> list = new List<BarterItem>();
            if (playerSide)
            {
                list.Add(new BarterItem { Kind = BarterItemKind.Gold, Id = "gold", Name = "Denars",
                    FromPlayer = true, Max = (int)Math.Min(int.MaxValue, Math.Max(0, State.PlayerClan.Gold)) });
                Party mine = State.PlayerParty;
                // While a captive, the player has no goods, horses or prisoners to offer.
                if (State.Player.Activity != PlayerActivity.Captive)
                {
                    foreach (var kv in mine.Cargo.Where(kv => kv.Value > 0 && TradeGoods.Get(kv.Key) != null))
                        list.Add(new BarterItem { Kind = BarterItemKind.Goods, Id = kv.Key, Name = TradeGoods.Get(kv.Key).Name,
                            FromPlayer = true, Max = kv.Value });
                    if (s.Kind != BarterKind.Ransom)
                    {
                        // A horse the player is riding is never offered; any other horse of the
                        // party can be, one at a time.
                        foreach (var h in C.PartyHorses(mine).Where(x => C.HorseRider(x)?.IsPlayer != true).OrderBy(x => x.Id, StringComparer.Ordinal))
                            list.Add(new BarterItem { Kind = BarterItemKind.Horse, Id = h.Id, Name = h.Name + " (" + C.BreedName(h) + ")",
                                FromPlayer = true, Max = 1 });
                        foreach (var st in mine.Prisoners.Stacks.Where(x => x.Total > 0 && C.UnitDef(x.UnitId) != null))
                            list.Add(new BarterItem { Kind = BarterItemKind.Prisoners, Id = st.UnitId,
                                Name = C.UnitDef(st.UnitId).Name + " (prisoners)", FromPlayer = true, Max = st.Total });
                    }
                }
                // The player's captives may go into plain trades, peace and ransom, but not into
                // bribes, tribute or oaths.
                if (s.Kind == BarterKind.None || s.Kind == BarterKind.Peace || s.Kind == BarterKind.Ransom)
                    foreach (var h in PlayerCaptives())
                        list.Add(new BarterItem { Kind = BarterItemKind.Captive, Id = h.Id, Name = h.Name + " (your captive)",
                            FromPlayer = true, Max = 1 });
                if (FiefsAllowed(s))
                    foreach (var f in PlayerFiefs())
                        list.Add(new BarterItem { Kind = BarterItemKind.Fief, Id = f.Id, Name = f.Name, FromPlayer = true, Max = 1 });
            }
            else if (s.Kind == BarterKind.None || s.Kind == BarterKind.Tribute || s.Kind == BarterKind.Peace)
            {
                list.Add(new BarterItem { Kind = BarterItemKind.Gold, Id = "gold", Name = "Denars",
                    Max = (int)Math.Min(int.MaxValue, s.Kind == BarterKind.Tribute ? TributeGold(s) : TheirGold(s)) });
                Party theirs = TheirParty(s);
                if (theirs != null)
                {
                    foreach (var kv in theirs.Cargo.Where(kv => kv.Value > 0 && TradeGoods.Get(kv.Key) != null))
                        list.Add(new BarterItem { Kind = BarterItemKind.Goods, Id = kv.Key, Name = TradeGoods.Get(kv.Key).Name, Max = kv.Value });
                    // Prisoners are not traded in a peace deal.
                    if (s.Kind != BarterKind.Peace)
                        foreach (var st in theirs.Prisoners.Stacks.Where(x => x.Total > 0 && C.UnitDef(x.UnitId) != null))
                            list.Add(new BarterItem { Kind = BarterItemKind.Prisoners, Id = st.UnitId,
                                Name = C.UnitDef(st.UnitId).Name + " (prisoners)", Max = st.Total });
                }
                // Tribute is a flat amount to be left alone;
                // a captive cannot be thrown into the bargain for it.
                if (s.Kind != BarterKind.Tribute)
                    foreach (var h in TheirCaptives(s))
                        list.Add(new BarterItem { Kind = BarterItemKind.Captive, Id = h.Id, Name = h.Name + " (held by them)", Max = 1 });
            }
            return list;
        }

        /// <summary>
        /// The count is clamped to between 0 and the stock's Max. Asking for 500 of an item with
        /// Max 200 sets 200, and 0 takes the item off the table. An id that is not in the fresh
        /// stock is refused.
        /// </summary>
        internal CommandResult SetCount(BarterSession s, BarterItemKind kind, string id, bool fromPlayer, int count)
        {
            if (s == null || s.Finished) return CommandResult.Fail("The bargaining is over.");
            var item = Stock(s, fromPlayer).FirstOrDefault(x => x.Kind == kind && x.Id == id);
            if (item == null) return CommandResult.Fail("That isn't on offer.");
            count = Math.Max(0, Math.Min(item.Max, count));
            var existing = s.Offer.FirstOrDefault(x => x.Kind == kind && x.Id == id && x.FromPlayer == fromPlayer);
            if (count == 0)
            {
                if (existing != null) s.Offer.Remove(existing);
                return CommandResult.Success("");
            }
            if (existing == null)
            {
                existing = new BarterItem { Kind = kind, Id = id, Name = item.Name, FromPlayer = fromPlayer, Max = item.Max };
                s.Offer.Add(existing);
            }
            existing.Count = count;
            // Max is refreshed on every set so the offer reflects the latest stock.
            existing.Max = item.Max;
            return CommandResult.Success("");
        }

        // How dearly they value a live, serving member of their house — a prize for whoever
        // takes them.
        internal long HeroWorth(Hero hero)
        {
            if (hero == null) return 0;
            Clan clan = State.Clans.Get(hero.ClanId);
            // A tier 3 clan and a level 10 hero give 300 + 450 + 250 = 1000. Leading the clan adds
            // 1200, and leading the ruling clan of a kingdom adds 2500 more, for 4700. The level
            // counts as at least 1.
            long worth = 300 + 150 * Campaign.ClanTier(clan) + 25 * Math.Max(1, hero.Level);
            if (clan != null && clan.LeaderHeroId == hero.Id) worth += 1200;
            Kingdom k = clan == null ? null : State.Kingdoms.Get(clan.KingdomId ?? "");
            if (k != null && k.RulerClanId == clan.Id && clan.LeaderHeroId == hero.Id) worth += 2500;
            return worth;
        }

        // The fief itself plus the villages bound to it.
        internal long FiefWorth(Settlement s) => s == null ? 0
            : (s.Type == SettlementType.Town ? 14000 : 9000)
              + 1500 * State.Settlements.Count(v => v.BoundTo == s.Id && v.Type == SettlementType.Village);

        /// <summary>
        /// The unit tier, at least 1, times the rules' ransom per tier, rounded.
        /// </summary>
        internal long PrisonerWorth(string unitId)
            => (long)Math.Round(Math.Max(1, C.UnitDef(unitId)?.Tier ?? 1) * Rules.RansomPerTier);

        /// <summary>
        /// What an item is worth in a bargain: positive for what the player gives,
        /// negative for what they give.
        /// </summary>
        internal long ItemValue(BarterSession s, BarterItem item, int count)
        {
            if (item == null || count <= 0) return 0;
            switch (item.Kind)
            {
                case BarterItemKind.Gold:
                    return item.FromPlayer ? count : -count;
                case BarterItemKind.Goods:
                {
                    long basePrice = TradeGoods.Get(item.Id)?.BasePrice ?? 0;
                    // The player's goods fetch 80% of their base price and theirs cost the full
                    // price. Ten units at a base of 50 are +400 when the player gives them and
                    // -500 when they do.
                    return item.FromPlayer ? (long)Math.Round(basePrice * count * 0.80) : -basePrice * count;
                }
                case BarterItemKind.Horse:
                {
                    HorseState h = C.Horse(item.Id);
                    // A horse is always counted as the player's, at 70% of its value.
                    return h == null ? 0 : (long)Math.Round(C.HorseValue(h) * 0.70);
                }
                case BarterItemKind.Prisoners:
                {
                    long each = PrisonerWorth(item.Id);
                    UnitDef u = C.UnitDef(item.Id);
                    Clan them = State.Clans.Get(s.ClanId);
                    bool theirCulture = u != null && them != null && u.Culture == them.CultureId;
                    return item.FromPlayer
                        ? (long)Math.Round(each * count * (theirCulture ? 1.60 : 0.80))
                        : -each * count;
                }
                case BarterItemKind.Captive:
                {
                    Hero h = State.Heroes.Get(item.Id);
                    long worth = HeroWorth(h);
                    if (!item.FromPlayer) return -worth;
                    bool theirs = h != null && h.ClanId == s.ClanId;
                    bool sameSide = h != null && !theirs
                        && State.FactionOf(State.Clans.Get(h.ClanId)) == State.FactionOf(State.Clans.Get(s.ClanId));
                    // A captive of their own clan is worth 120% of HeroWorth, one from another
                    // clan of their faction 70%, anyone else 35%. A hero worth 1000 gives 1200,
                    // 700 or 350.
                    return (long)Math.Round(worth * (theirs ? 1.20 : sameSide ? 0.70 : 0.35));
                }
                case BarterItemKind.Fief:
                {
                    Settlement f = State.Settlements.Get(item.Id);
                    // A fief they give costs 130% of its worth: a 17000 town is 17000*13/10 =
                    // 22100 against the player. Integer arithmetic truncates.
                    return item.FromPlayer ? FiefWorth(f) : -FiefWorth(f) * 13 / 10;
                }
                default:
                    return 0;
            }
        }

        // What the deal itself is worth to them, apart from the items on the table.
        internal long DealValue(BarterSession s, out string why)
        {
            why = "";
            switch (s.Kind)
            {
                case BarterKind.Ransom:
                    // The ask is the player hero's worth plus 100 per level, halved for bandits. A
                    // hero worth 1000 at level 10 must cover 2000, or 1000 against bandits.
                    long ask = HeroWorth(State.PlayerHero) + 100 * State.PlayerHero.Level;
                    if (State.Clans.Get(s.ClanId)?.IsBandit ?? false) ask /= 2;
                    why = "Your freedom is worth " + ask.ToString("N0", CultureInfo.InvariantCulture) + " to them.";
                    return -ask;

                case BarterKind.Bribe:
                {
                    Encounter enc = LiveEncounter(s);
                    double win = TheirWinChance(enc);
                    Party mine = State.PlayerParty;
                    long cargo = mine.Cargo.Sum(kv => (TradeGoods.Get(kv.Key)?.BasePrice ?? 0) * kv.Value);
                    // What the player stands to lose is 15% of clan gold, half the cargo's base
                    // value, 25 per troop and 150. With 10000 gold, 2000 of cargo and 20 troops
                    // that is 3150; at a 0.6 win chance the fee is 0.6*3150+100 = 1990, or 2557
                    // from bandits.
                    double alive = State.PlayerClan.Gold * 0.15 + cargo * 0.5 + 25 * mine.Troops.TotalTroops + 150;
                    bool theyAreBandits = State.Clans.Get(s.ClanId)?.IsBandit ?? false;
                    long fee = (long)Math.Round(win * alive * (theyAreBandits ? 1.3 : 1.0) + 100);
                    why = win > 0.5 ? "They think they would win." : "They aren't sure they would win.";
                    return -fee;
                }

                case BarterKind.Tribute:
                {
                    Encounter enc = LiveEncounter(s);
                    double win = TheirWinChance(enc);
                    Party their = TheirParty(s);
                    long cargo = their == null ? 0 : their.Cargo.Sum(kv => (TradeGoods.Get(kv.Key)?.BasePrice ?? 0) * kv.Value);
                    // What they stand to lose is the tribute gold, their cargo and 40 per troop.
                    // With 3000, 1000 and 40 troops that is 5600; at a 0.2 win chance the deal is
                    // worth 0.8*5600*0.6 = 2688 in the player's favour, so that much of their
                    // goods can be taken without anything given back.
                    double worth = TributeGold(s) + cargo + 40.0 * (their?.Troops.TotalTroops ?? 0);
                    why = win < 0.15 ? "They know they would be beaten." : "They might yet put up a fight.";
                    return (long)Math.Round((1.0 - win) * worth * 0.6);
                }

                case BarterKind.Peace:
                {
                    Clan them = State.Clans.Get(s.ClanId);
                    string theirFaction = State.FactionOf(them);
                    string ourFaction = State.FactionOf(State.PlayerClan);
                    double w = C.PactsSystem.PeaceWillingness(theirFaction, ourFaction);
                    why = w >= 0.10 ? "They are ready to end the war."
                        : w >= -0.25 ? "They think the war still favours them."
                        : "They expect to win this war.";
                    // A tired faction sells peace cheaper and a confident one dearer.
                    return (long)Math.Round((w - 0.10) * 6000);
                }

                case BarterKind.Recruit:
                {
                    Hero h = State.Heroes.Get(s.HeroId);
                    ClanRecruitmentQuote q = C.QuoteClanRecruitment(s.ClanId);
                    // Generosity lowers the price and calculation raises it: a Generosity of 1
                    // with Calculating 0 gives 0.85, so a 10000 quote becomes 8500.
                    double discount = 1.0 - 0.15 * Campaign.PersonalityOf(h).Generosity + 0.10 * Campaign.PersonalityOf(h).Calculating;
                    long cost = (long)Math.Round(q.GoldCost * discount);
                    why = "Their house wants " + cost.ToString("N0", CultureInfo.InvariantCulture) + " in gold or in kind to swear to you.";
                    return -cost;
                }
            }
            return 0;
        }

        /// <summary>
        /// Balance is the deal value plus all item values; theirValue totals everything they give
        /// up plus the deal's price. They want a margin, Needed, on top of zero.
        /// </summary>
        internal BarterEvaluation Evaluate(BarterSession s)
        {
            BarterEvaluation e = new BarterEvaluation();
            if (s == null) return e;
            string why;
            e.DealValue = DealValue(s, out why);
            long theirValue = 0;
            e.Balance = e.DealValue;
            foreach (BarterItem item in s.Offer)
            {
                long v = ItemValue(s, item, item.Count);
                e.Balance += v;
                if (v < 0) theirValue -= v;
            }
            if (e.DealValue < 0) theirValue -= e.DealValue;
            Hero h = State.Heroes.Get(s.HeroId);
            int rel = h == null || string.IsNullOrEmpty(h.ClanId) ? 0 : C.ClanRelation(State.PlayerClanId, h.ClanId);
            // With no hero, a placeholder hero with a party-based id is used so a personality can
            // still be derived.
            Campaign.Personality p = Campaign.PersonalityOf(h ?? new Hero { Id = "party:" + s.PartyId });
            // The margin rate starts at 10%, falls by 1 point per 6 relation, and shifts 5 points
            // per unit of Calculating against Generosity, never below zero. At relation 30 with
            // neutral traits it is 5%, so giving up 4000 needs a balance of 200.
            double pricing = Math.Max(0, 0.10 - rel / 600.0 + 0.05 * p.Calculating - 0.05 * p.Generosity);
            e.Needed = (long)Math.Round(theirValue * pricing);
            // A plain trade or tribute with nothing on the table is never accepted, even at a zero
            // balance.
            e.Acceptable = e.Balance >= e.Needed && ((s.Kind != BarterKind.None || s.Offer.Count > 0)
                && !(s.Kind == BarterKind.Tribute && s.Offer.Count == 0));
            e.Why = e.Acceptable ? "They would accept."
                : s.Offer.Count == 0 && (s.Kind == BarterKind.None || s.Kind == BarterKind.Tribute)
                    ? "Put something on the table."
                    : "They want " + e.Shortfall.ToString("N0", CultureInfo.InvariantCulture) + " more. " + why;
            return e;
        }

        /// <summary>
        /// Top the offer up in gold until they accept. Takes their gold off the table first,
        /// then adds yours; if that still isn't enough the deal is out of reach.
        /// </summary>
        internal CommandResult Balance(BarterSession s)
        {
            BarterEvaluation e = Evaluate(s);
            if (e.Acceptable) return CommandResult.Success("They would already accept this.");
            long need = e.Shortfall;
            BarterItem theirGold = s.Offer.FirstOrDefault(x => x.Kind == BarterItemKind.Gold && !x.FromPlayer);
            if (theirGold != null)
            {
                // At most the gold they had on the table can be taken back; a shortfall of 500
                // with 300 of their gold removes all 300 and leaves 200 for the player.
                int add = (int)Math.Min(theirGold.Count, need);
                SetCount(s, BarterItemKind.Gold, "gold", false, theirGold.Count - add);
                need -= add;
            }
            if (need > 0)
            {
                BarterItem mine = s.Offer.FirstOrDefault(x => x.Kind == BarterItemKind.Gold && x.FromPlayer);
                int cap = Stock(s, true).First(x => x.Kind == BarterItemKind.Gold).Max;
                SetCount(s, BarterItemKind.Gold, "gold", true, (int)Math.Min(cap, (mine?.Count ?? 0) + need));
            }
            BarterEvaluation after = Evaluate(s);
            return after.Acceptable ? CommandResult.Success("That would do it.")
                : CommandResult.Fail("Even all your gold isn't enough: " + after.Why);
        }

        /// <summary>
        /// Everything is checked again at the moment of offering, because the battle, the captivity
        /// or the stock may have changed since items were set.
        /// </summary>
        internal CommandResult Offer(BarterSession s)
        {
            if (s == null || s.Finished) return CommandResult.Fail("The bargaining is over.");
            string invalid = StillValid(s);
            // A session that no longer applies is closed for good, with the reason as its result.
            if (invalid.Length > 0) { s.Finished = true; s.Result = invalid; return CommandResult.Fail(invalid); }
            foreach (var item in s.Offer)
            {
                var have = Stock(s, item.FromPlayer).FirstOrDefault(x => x.Kind == item.Kind && x.Id == item.Id);
                // Counts set earlier may now exceed what is left, so Max is compared with each
                // count.
                if (have == null || have.Max < item.Count) return CommandResult.Fail(item.Name + " is no longer on offer.");
            }
            BarterEvaluation e = Evaluate(s);
            if (!e.Acceptable) return CommandResult.Fail(s.Counterparty + " refuses. " + e.Why);

            // For an oath the player's gold is not moved by Transfer; its total is passed to the
            // recruitment call as the payment, after a fresh quote at that payment.
            if (s.Kind == BarterKind.Recruit)
            {
                long payment = s.Offer.Where(x => x.Kind == BarterItemKind.Gold && x.FromPlayer).Sum(x => (long)x.Count);
                ClanRecruitmentQuote q = C.ClanAllegianceSystem.QuoteClanRecruitment(s.ClanId, false, payment);
                if (!q.Ok) return CommandResult.Fail(q.Reason);
                Transfer(s, false);
                CommandResult done = C.ClanAllegianceSystem.RecruitClan(s.ClanId, null, payment);
                if (!done.Ok) return done;
                s.Result = done.Message;
            }
            else
            {
                Transfer(s, true);
                s.Result = Conclude(s);
            }
            // Diplomacy training and trade experience are granted only after a concluded bargain.
            s.Finished = s.Accepted = true;
            C.TrainDiplomacy(4);
            C.GrantSkillExperience(State.PlayerHero, "trade", 10);
            // Plain trades are logged as diplomacy and every other kind as relations.
            State.AddLog(s.Kind == BarterKind.None ? LogCategory.Diplomacy : LogCategory.Relations, s.Result, s.HeroId);
            State.Touch();
            return CommandResult.Success(s.Result);
        }

        /// <summary>Bribe/tribute watch the battle being called off; ransom watches the captor.</summary>
        private string StillValid(BarterSession s)
        {
            switch (s.Kind)
            {
                case BarterKind.Bribe:
                case BarterKind.Tribute:
                    // Bribe and tribute lapse once the encounter is no longer pending or has
                    // changed.
                    return LiveEncounter(s) == null ? "The moment for bargaining has passed." : "";
                case BarterKind.Ransom:
                    // Ransom stays valid only while the player is still a captive of the same clan
                    // the session was opened with.
                    return State.Player.Activity == PlayerActivity.Captive && CaptorClan()?.Id == s.ClanId
                        ? "" : "You are no longer their prisoner.";
                case BarterKind.Peace:
                    // Peace is checked again against the current first offer's reason, as in
                    // Reason.
                    return C.PeaceOffers(State.FactionOf(State.Clans.Get(s.ClanId)))
                            .FirstOrDefault()?.Reason ?? "You can't make peace with them.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Move what is on the table across, in the order it was offered.
        /// </summary>
        private void Transfer(BarterSession s, bool includeGold)
        {
            Party mine = State.PlayerParty;
            Party theirs = TheirParty(s);
            Clan them = State.Clans.Get(s.ClanId);
            string reason = "Barter with " + s.Counterparty;
            foreach (BarterItem item in s.Offer.ToList())
            {
                int count = item.Count;
                switch (item.Kind)
                {
                    case BarterItemKind.Gold:
                        if (includeGold || !item.FromPlayer)
                        {
                            if (item.FromPlayer)
                            {
                                State.Transact(State.PlayerClan, -count, LedgerAccount.Trade, reason);
                                // Gold paid to a party with its own purse goes to that party and
                                // not to the clan ledger; when that party is gone, the player's
                                // gold leaves the clan without reaching anyone.
                                if (PartyPurse(s)) { if (theirs != null) theirs.Gold += count; }
                                else State.Transact(them, count, LedgerAccount.Trade, reason);
                            }
                            else
                            {
                                if (PartyPurse(s)) theirs.Gold -= count; else State.Transact(them, -count, LedgerAccount.Trade, reason);
                                State.Transact(State.PlayerClan, count, LedgerAccount.Trade, reason);
                            }
                        }
                        break;
                    case BarterItemKind.Goods:
                        Party from = item.FromPlayer ? mine : theirs;
                        Party to = item.FromPlayer ? theirs : mine;
                        // Goods leave the source party and the entry is dropped at zero or below.
                        // The receiving side gets them only if a party exists.
                        from.Cargo[item.Id] -= count;
                        if (from.Cargo[item.Id] <= 0) from.Cargo.Remove(item.Id);
                        if (to != null) to.Cargo[item.Id] = (to.Cargo.TryGetValue(item.Id, out int n) ? n : 0) + count;
                        break;
                    case BarterItemKind.Horse:
                        HorseState horse = C.Horse(item.Id);
                        Hero rider = C.HorseRider(horse);
                        // The horse is unmounted first and then removed from the horse registry.
                        if (rider != null) rider.MountId = "";
                        State.Horses.Horses.Remove(horse.Id);
                        break;
                    case BarterItemKind.Prisoners:
                        Party source = item.FromPlayer ? mine : theirs;
                        Party target = item.FromPlayer ? theirs : mine;
                        // The number actually removed is what the target receives, so a smaller
                        // stack never creates prisoners.
                        int moved = source.Prisoners.Remove(item.Id, count, askRules: false);
                        source.Prisoners.Prune();
                        if (target != null) target.Prisoners.Add(item.Id, moved, 0, 0);
                        break;
                    case BarterItemKind.Captive:
                        // A captive given either way is simply released, with the note naming the
                        // direction.
                        OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(item.Id),
                            item.FromPlayer ? "released to " + (them?.Name ?? s.Counterparty) + " in a bargain" : "released to you in a bargain");
                        break;
                    case BarterItemKind.Fief:
                        // The villages bound to the fief go with it.
                        Settlement fief = State.Settlements.Get(item.Id);
                        // The fief and every village bound to it that the player's clan still owns
                        // pass to their clan.
                        C.ChangeSettlementOwner(fief, them.Id);
                        foreach (Settlement village in State.Settlements
                            .Where(v => v.BoundTo == fief.Id && v.Type == SettlementType.Village && v.OwnerClanId == State.PlayerClanId).ToList())
                            C.ChangeSettlementOwner(village, them.Id);
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the outcome of the bargain type after the items have moved and returns the
        /// summary used as the session result.
        /// </summary>
        private string Conclude(BarterSession s)
        {
            string gave = Describe(s.Offer.Where(x => x.FromPlayer));
            string got = Describe(s.Offer.Where(x => !x.FromPlayer));
            Clan them = State.Clans.Get(s.ClanId);
            switch (s.Kind)
            {
                case BarterKind.Ransom:
                    OutcomeCommitter.ReleaseHero(C, State.PlayerHero, "you paid your ransom");
                    return "You paid " + gave + " for your freedom.";
                case BarterKind.Bribe:
                    LetPlayerGo(s.EncounterId, "paid off " + s.Counterparty);
                    return "You paid " + s.Counterparty + " " + gave + " to let you pass.";
                case BarterKind.Tribute:
                {
                    Encounter enc = LiveEncounter(s);
                    if (them != null && !them.IsBandit && them.Id != State.PlayerClanId)
                        C.AdjustClanRelation(State.PlayerClanId, them.Id, -10);
                    RecordTribute(s);
                    if (enc != null)
                    {
                        C.CancelEncounter(enc, "They paid tribute to be left alone.");
                        Party p = TheirParty(s);
                        // The paying party keeps out of fights for 480 minutes after the encounter
                        // is cancelled.
                        if (p != null) p.DisengagedUntilMinute = State.Clock.Minute + 480;
                    }
                    return s.Counterparty + " handed over " + got + " to be left alone.";
                }
                case BarterKind.Peace:
                {
                    string ourFaction = State.FactionOf(State.PlayerClan);
                    string theirFaction = State.FactionOf(them);
                    string result = C.PactsSystem.MakeNegotiatedPeace(ourFaction, theirFaction, "", 0);
                    // A concluded peace trains much more diplomacy than the 4 that every bargain
                    // grants.
                    C.TrainDiplomacy(80);
                    return result + (gave.Length > 0 ? " You gave " + gave + "." : "")
                              + (got.Length > 0 ? " They gave " + got + "." : "");
                }
                default:
                    return "You traded " + (gave.Length > 0 ? gave : "nothing") + " for " + (got.Length > 0 ? got : "nothing") + " with " + s.Counterparty + ".";
            }
        }

        /// <summary>
        /// Joins the items with commas and "and": gold as "1,500 denars", goods and prisoners with
        /// their count, everything else by name only. Three items read "A, B and C"; none give an
        /// empty string.
        /// </summary>
        internal static string Describe(IEnumerable<BarterItem> items)
        {
            var parts = items.Select(x => x.Kind == BarterItemKind.Gold
                ? x.Count.ToString("N0", CultureInfo.InvariantCulture) + " denars"
                : x.Kind == BarterItemKind.Goods || x.Kind == BarterItemKind.Prisoners
                    ? x.Count + " " + x.Name : x.Name).ToList();
            return parts.Count == 0 ? "" : parts.Count == 1 ? parts[0]
                : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        /// <summary>Let the player ride away, calling off whatever fight was brewing.</summary>
        internal void LetPlayerGo(string encounterId, string how)
        {
            // Does nothing unless the player's pending encounter is the one named.
            Encounter enc = C.PendingPlayerEncounter;
            if (enc == null || enc.Id != encounterId) return;
            // The opposing side's parties are listed before the encounter is cancelled; each is
            // kept out of fights for 480 minutes and tagged in the log.
            List<string> them = enc.PartiesOn(enc.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker).ToList();
            C.CancelEncounter(enc, "The player " + how + ".", State.PlayerPartyId);
            foreach (string id in them)
            {
                Party p = State.Parties.Get(id);
                if (p != null) p.DisengagedUntilMinute = State.Clock.Minute + 480;
            }
            State.AddLog(LogCategory.Battle, "You " + how + ".", them.ToArray());
        }

        /// <summary>
        /// Opens a talk with whoever holds the player, with the ransom bargain ready on the table.
        /// </summary>
        internal Conversation StartRansomTalk()
        {
            // Returns null whenever a ransom bargain cannot open.
            if (Reason(BarterKind.Ransom, "", "").Length > 0) return null;
            BarterSession s = Start(BarterKind.Ransom, "", "");
            Hero
                captor = State.Heroes.Get(s.HeroId);
            return new Conversation
            {
                HeroId = "", Role = "captor", Name = s.Counterparty,
                Title = State.Clans.Get(s.ClanId)?.Name ?? "",
                Barter = s, Topic = "ransom",
                Lines = { captor != null ? "So. You wish to discuss the price of your freedom."
                    : "Want out, do you? It'll cost you." },
                Options = { new ConversationOption { Id = "bye", Text = "Never mind." } }
            };
        }
    }
}
