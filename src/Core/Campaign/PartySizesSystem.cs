/*
 * Works out how large computer-run lord parties may grow and how many troops they aim to recruit.
 * A size cap comes from clan tier, leadership, clan and kingdom leadership and holdings. A daily
 * budget split shares clan income or savings, minus garrison costs, among the clan's lord parties.
 * A recruit target scales the cap by war, affordability and each lord's fixed muster. Every figure
 * is read live from the host campaign's state, so nothing is cached between calls.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class PartySizesSystem
    {
        /// <summary>
        /// Host campaign; rules, state, settings and the wage and income helpers are all reached
        /// through it.
        /// </summary>
        private readonly Campaign C;

        internal PartySizesSystem(Campaign host)
        {
            C = host;
        }
        private static int[] ClanTierRenown { get { return Campaign.ClanTierRenown; } }
        private TabsBannerlord.Core.Content.CampaignRules Rules { get { return C.Rules; } }
        private TabsBannerlord.Core.State.CampaignState State { get { return C.State; } }
        /// <summary>
        /// Returns the highest index whose renown threshold is met; a null clan, or renown below
        /// every threshold, gives tier 0.
        /// </summary>
        public static int ClanTier(Clan clan)
        {
            if (clan == null) return 0;
            int tier = 0;
            for (int i = 0; i < ClanTierRenown.Length; i++)
                if (clan.Renown >= ClanTierRenown[i]) tier = i;
            return tier;
        }


        /// <summary>
        /// True only for lord parties of a non-bandit clan other than the player's that have no
        /// military party attached.
        /// </summary>
        public bool IsAiLordParty(Party p)
        {
            if (p == null || p.Kind != PartyKind.Lord) return false;
            Clan clan = State.Clans.Get(p.ClanId);
            return clan != null && !clan.IsBandit && clan.Id != State.PlayerClanId
                && C.MilitaryPartyFor(p) == null;
        }


        /// <summary>
        /// Example: a tier 2 clan, a clan-leader lord with leadership 80 who is not ruler, and 3
        /// towns or castles give 20+30+20+10+15 = 95, then scaled by the AI strength setting.
        /// </summary>
        internal int AiLordPartySizeLimit(Party p)
        {
            Clan clan = State.Clans.Get(p.ClanId);
            Hero leader = State.Heroes.Get(p.LeaderHeroId);
            int limit = 20 + ClanTier(clan) * 15;
            if (leader != null)
            {
                limit += leader.Skill("leadership") / 4;
                if (clan.LeaderHeroId == leader.Id)
                {
                    limit += 10;
                    Kingdom kingdom = State.Kingdoms.Get(clan.KingdomId ?? "");
                    if (kingdom != null && !kingdom.IsEliminated && kingdom.RulerClanId == clan.Id) limit += 25;
                }
            }
            int holdings = State.Settlements.Count(s => s.OwnerClanId == clan.Id
                && (s.Type == TabsBannerlord.Core.Content.SettlementType.Town
                 || s.Type == TabsBannerlord.Core.Content.SettlementType.Castle));
            // Holdings count for at most four, so at most 20 extra.
            limit += 5 * Math.Min(4, holdings);
            return (int)Math.Round(limit * C.Settings.AiLordStrength);
        }


        /// <summary>
        /// Hashing the hero id gives each lord a fixed value that stays the same across loads, in
        /// the range 0.8 up to just under 1.15.
        /// </summary>
        public static double LordTemperament(string heroId)
        {
            ulong h = TabsBannerlord.Core.Common.StableHash.Fnv1a64("temperament|" + heroId) % 10000UL;
            return 0.8 + 0.35 * h / 10000.0;
        }

        /// <summary>
        /// Splits a stable per-hero draw into three bands: below 0.22 maps to 0.45–0.75, up to 0.86
        /// maps to 0.80–1.15, and the rest maps to 1.30–1.60, all rounded to three places.
        /// </summary>
        public static double LordMuster(string heroId)
        {
            double u = TabsBannerlord.Core.Common.StableHash.Fnv1a64("muster|" + heroId) % 10000UL / 10000.0;
            if (u < 0.22) return Math.Round(0.45 + 0.30 * u / 0.22, 3);
            if (u < 0.86) return Math.Round(0.80 + 0.35 * (u - 0.22) / 0.64, 3);
            return Math.Round(1.30 + 0.30 * (u - 0.86) / 0.14, 3);
        }

        /// <summary>
        /// The 0.78 and 1.25 cut-offs fall in the gaps between the three muster bands, so each band
        /// gets one name.
        /// </summary>
        public static string LordMusterName(double muster)
        {
            if (muster < 0.78) return "modest";
            if (muster < 1.25) return "steady";
            return "warlord";
        }

        /// <summary>
        /// Clan leaders weigh 1.4 times their muster, and rulers 1.82 times; a muster of 1.0 for a
        /// ruler gives 1.82.
        /// </summary>
        internal double LordBudgetWeight(Party p)
        {
            Clan clan = State.Clans.Get((p != null ? p.ClanId : null) ?? "");
            double w = LordMuster(p != null ? p.LeaderHeroId : null);
            if (clan != null && clan.LeaderHeroId == p.LeaderHeroId)
            {
                w *= 1.4;
                Kingdom kingdom = State.Kingdoms.Get(clan.KingdomId ?? "");
                if (kingdom != null && !kingdom.IsEliminated && kingdom.RulerClanId == clan.Id) w *= 1.3;
            }
            return w;
        }

        internal double PartyUpkeep(Party p)
        {
            return Math.Ceiling(C.DailyWages(p)) + C.DailyFoodNeed(p) * Rules.FoodPrice;
        }

        /// <summary>
        /// Example: available 500 and garrisons 200 leave 300; with weights 1 and 2, the weight-1
        /// party gets 300 × 1/3 × 1.15 = 115.
        /// </summary>
        internal double LordUpkeepShare(Party p)
        {
            Clan clan = State.Clans.Get((p != null ? p.ClanId : null) ?? "");
            if (clan == null) return 0;
            // Uses whichever is larger: 95% of daily income, or savings spread over 60 days.
            double available = Math.Max(C.DailyIncome(clan.Id) * 0.95, clan.Gold / 60.0);
            double garrisons = 0; foreach (Settlement s in State.Settlements)
                if (s.OwnerClanId == clan.Id) garrisons += C.GarrisonDailyWages(s) + C.GovernorDailyWages(s);
            double weightSum = 0; foreach (Party q in State.Parties)
            {
                if (q.ClanId != clan.Id || q.Kind != PartyKind.Lord || q.Id == State.PlayerPartyId) continue;
                // Only parties in these states share the budget; a party in any other state adds
                // no weight to the sum.
                if (q.State == PartyState.MobileParty || q.State == PartyState.InSettlement || q.State == PartyState.Engaged)
                    weightSum += LordBudgetWeight(q);
            }
            if (weightSum <= 0) return 0;
            double field = Math.Max(0, available - garrisons);
            return field * LordBudgetWeight(p) / weightSum * 1.15;
        }

        /// <summary>
        /// Every party needs clan-wide room first; only AI lord parties must also keep their own
        /// upkeep plus the extra within their share.
        /// </summary>
        public bool LordCanGrowParty(Party p, double extraDaily)
        {
            Clan clan = State.Clans.Get((p != null ? p.ClanId : null) ?? "");
            if (!ClanCanGrowParty(clan, extraDaily)) return false;
            if (!IsAiLordParty(p)) return true;
            return PartyUpkeep(p) + extraDaily <= LordUpkeepShare(p);
        }

        public bool ClanAtWar(Clan clan)
        {
            if (clan == null) return false;
            string faction = State.FactionOf(clan);
            return State.Stances.Any(s => s.Stance == Stance.War
                && (s.A == faction || s.B == faction));
        }

        /// <summary>
        /// Example: income 100, expenses 90 and extra 5 pass because 95 ≤ 95; failing that, gold
        /// above 60 days of expenses also passes.
        /// </summary>
        public bool ClanCanGrowParty(Clan clan, double extraDaily)
        {
            if (clan == null) return false;
            double income = C.DailyIncome(clan.Id);
            double expenses = C.DailyExpenses(clan.Id) + extraDaily;
            return expenses <= income * 0.95 || clan.Gold > expenses * 60;
        }


        /// <summary>
        /// Example: cap 100, at peace (0.6), muster 1.0 and full affordability give 60; the result
        /// never falls below the smaller of the rules' recruit threshold and the cap, and never
        /// exceeds the cap.
        /// </summary>
        public int AiLordRecruitTarget(Party p)
        {
            int cap = C.PartySizeLimit(p);
            if (!IsAiLordParty(p)) return cap;
            Clan clan = State.Clans.Get(p.ClanId);
            double need = ClanAtWar(clan) ? 1.0 : 0.6;
            double afford = !ClanCanGrowParty(clan, 0) ? 0.5 : clan.Gold < 1500 ? 0.75 : 1.0;
            int target = (int)Math.Round(cap * Math.Min(1.0, need * LordMuster(p.LeaderHeroId) * afford));
            return Math.Max(Math.Min(Rules.LordRecruitThreshold, cap), Math.Min(cap, target));
        }
    }
}
