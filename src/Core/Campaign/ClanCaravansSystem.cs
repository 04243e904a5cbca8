/*
 * Runs the computer-controlled clans' own caravans. A daily pass schedules each AI clan's next
 * caravan and forms one once the due minute has passed and every check holds, charging the clan
 * for seed gold and an escort. At home, a caravan's purse above 1500 goes to the clan, a short
 * purse is topped up from treasury gold above a 5000 reserve, and guards are rehired up to 16.
 * Reconciliation either moves a caravan's home away from a hostile owner, or destroys the caravan
 * and delays the clan's next one. The due table must exist before any method that dereferences it
 * runs.
 */
namespace TabsBannerlord.Core.Campaign;

using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using StateClan = TabsBannerlord.Core.State.Clan;

internal sealed class ClanCaravansSystem
{
    private readonly Campaign C;

    internal ClanCaravansSystem(Campaign host)
    {
        C = host;
    }

    private State.CampaignState State => C.State;
    private ContentDatabase Content => C.Content;

    public void EnsureClanCaravanFields()
    {
        // Created on demand with ordinal keys. FormClanCaravan and ReconcileClanCaravan
        // dereference the table with `!`, so DailyClanCaravans calls this first.
        if (State.ClanCaravanDue is null)
        {
            State.ClanCaravanDue = new SortedDictionary<string, long>(StringComparer.Ordinal);
            State.Touch();
        }
    }

    /// <summary>
    /// A null party gives false. The party must be a caravan and also have a linked caravan record
    /// flagged as a clan caravan.
    /// </summary>
    public bool IsClanCaravan(Party? p) =>
        p?.Kind == PartyKind.Caravan && (C.CaravanFor(p)?.ClanCaravan ?? false);

    /// <summary>
    /// Only active records count, and this count is what ClanCaravanReason compares against the
    /// limit.
    /// </summary>
    public IEnumerable<CaravanState> ClanCaravans(string clanId) =>
        State.Caravans.Where(c => c.ClanCaravan && c.IsActive && c.OwnerClanId == clanId);

    /// <summary>
    /// A null clan is never an AI clan. Bandits, eliminated clans and the player's clan are
    /// excluded.
    /// </summary>
    internal static bool AiClan(StateClan? clan, string playerClanId) =>
        clan is not null && !clan.IsBandit && !clan.IsEliminated && clan.Id != playerClanId;

    /// <summary>
    /// Below 30000 gold a clan runs one caravan, otherwise two. For example, 29999 gives 1 and
    /// 30000 gives 2.
    /// </summary>
    public int ClanCaravanLimit(StateClan? clan) =>
        clan is null ? 0 : clan.Gold < 30000 ? 1 : 2;

    /// <summary>
    /// A town is eligible when its market stock is initialized, it is not besieged and its owner is
    /// not hostile to the clan. The clan's own eligible town with the lowest id comes first.
    /// Failing that, the eligible town nearest the clan's lowest-id non-hideout holding is chosen,
    /// with ties broken by id. The result is null when the clan holds nothing or no town qualifies.
    /// </summary>
    public Settlement? ClanCaravanHome(StateClan? clan)
    {
        if (clan is null)
        {
            return null;
        }

        // The owner test sits in FirstOrDefault, after the ordinal sort, so the lowest-id town the
        // clan owns wins and the choice is deterministic.
        Settlement? market = State.Settlements
            .Where(s => s.Type == SettlementType.Town && s.Market?.Stock is not null && s.Market.Initialized
                && !C.IsSettlementBesieged(s)
                && !State.AreHostile(clan, State.Clans.Get(s.OwnerClanId)))
            .OrderBy(s => s.Id, StringComparer.Ordinal)
            .FirstOrDefault(s => s.OwnerClanId == clan.Id);
        if (market is not null)
        {
            return market;
        }

        // The seat only anchors the distance measure; it can be a castle or village rather than a
        // town.
        Settlement? seat = State.Settlements
            .Where(s => s.OwnerClanId == clan.Id && s.Type != SettlementType.Hideout)
            .OrderBy(s => s.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        return seat is null
            ? null
            : State.Settlements
                .Where(s => s.Type == SettlementType.Town && s.Market?.Stock is not null
                    && s.Market.Initialized
                    && !C.IsSettlementBesieged(s)
                    && !State.AreHostile(clan, State.Clans.Get(s.OwnerClanId)))
                .OrderBy(s => Vec2.Distance(seat.Position, s.Position))
                .ThenBy(s => s.Id, StringComparer.Ordinal)
                .FirstOrDefault();
    }

    /// <summary>
    /// The cost is 1500 seed gold plus the recruit cost of a 16-man escort for the clan's culture,
    /// with unknown units counted as free. For example, 10 units at 40 and 6 at 100 give 1500 + 400
    /// + 600 = 2500. A null clan or home gives long.MaxValue, so no affordability check can pass.
    /// </summary>
    public long ClanCaravanCost(StateClan? clan, Settlement? home) =>
        clan is null || home is null
            ? long.MaxValue
            : 1500 + C.MerchantCaravanEscort(clan.CultureId, 16)
                .Sum(e => (long)(C.UnitDef(e.UnitId)?.RecruitCost ?? 0) * e.Count);

    /// <summary>
    /// Returns an empty string when a caravan may be formed; otherwise it returns the first failed
    /// check. The checks run in order: AI clan, living leader, a town or castle held, under the
    /// caravan limit, a home found, a non-empty escort, and enough gold.
    /// </summary>
    public string ClanCaravanReason(StateClan clan)
    {
        if (!AiClan(clan, State.PlayerClanId))
        {
            return "Only AI clans run their own caravans this way.";
        }

        Hero? leader = State.Heroes.Get(clan.LeaderHeroId);
        if (leader is null || leader.State == HeroState.Dead)
        {
            return "The clan has no leader.";
        }

        if (!State.Settlements.Any(s => s.OwnerClanId == clan.Id
            && s.Type is SettlementType.Town or SettlementType.Castle))
        {
            return "The clan holds no town or castle.";
        }

        if (ClanCaravans(clan.Id).Count() >= ClanCaravanLimit(clan))
        {
            return "The clan already runs as many caravans as it can.";
        }

        Settlement? home = ClanCaravanHome(clan);
        if (home is null)
        {
            return "There is no town to trade from.";
        }

        if (C.MerchantCaravanEscort(clan.CultureId, 16).Count == 0)
        {
            return "Nobody to guard a caravan.";
        }

        // Gold must cover the cost and still leave the 5000 reserve. For example, a cost of 2500
        // needs at least 7500 gold.
        if (clan.Gold < 5000 + ClanCaravanCost(clan, home))
        {
            return "The clan cannot spare the money.";
        }

        return "";
    }

    /// <summary>
    /// Assumes ClanCaravanReason just returned empty, so the `!` on the home and on the due table
    /// hold. The party starts inside its home town with 1500 gold and waits a whole number of hours
    /// before moving, drawn from the "clancaravans" random stream.
    /// </summary>
    internal Party FormClanCaravan(StateClan clan)
    {
        Settlement home = ClanCaravanHome(clan)!;
        RandomStream random = State.Random.Get("clancaravans");
        long now = State.Clock.Minute;
        Party party = new()
        {
            Id = State.Ids.Allocate("party"),
            Name = clan.Name + " caravan",
            Kind = PartyKind.Caravan,
            ClanId = clan.Id,
            HomeSettlementId = home.Id,
            State = PartyState.InSettlement,
            CurrentSettlementId = home.Id,
            Position = home.Position,
            Gold = 1500,
            Morale = 50,
            CreatedAtMinute = now,
            NextThinkMinute = now,
            WaitUntilMinute = now + 60 * random.Range(1, 13),
        };
        // The outlay is computed the same way as ClanCaravanCost, so the charge matches the amount
        // that was checked.
        long outlay = 0;
        foreach ((string unitId, int count) in C.MerchantCaravanEscort(clan.CultureId, 16))
        {
            party.Troops.Add(unitId, count, 0, 0);
            outlay += (long)(C.UnitDef(unitId)?.RecruitCost ?? 0) * count;
        }

        CaravanState caravan = new()
        {
            Id = State.Ids.Allocate("caravan"),
            PartyId = party.Id,
            OwnerClanId = clan.Id,
            HomeSettlementId = home.Id,
            StartedMinute = now,
            ClanCaravan = true,
        };
        State.Transact(clan, -(1500 + outlay), LedgerAccount.Trade, "Fitted out " + party.Name, trace: false);
        State.Parties.Add(party);
        State.Caravans.Add(caravan);
        C.ResupplyCaravan(party, home);
        // Next caravan is due 14400 minutes later, which is ten 1440-minute days.
        State.ClanCaravanDue![clan.Id] = now + 14400;
        State.AddLog(LogCategory.Economy, clan.Name + " sent out a caravan from " + home.Name + ".", party.Id, clan.Id, home.Id);
        State.Touch();
        return party;
    }

    /// <summary>
    /// The caravan heads home when fewer than 8 healthy troops remain or the purse passes 4500,
    /// which is 3000 above the seed.
    /// </summary>
    internal bool ClanCaravanShouldGoHome(Party p) =>
        p.Troops.TotalHealthy < 8 || p.Gold > 4500;

    // Back at home: profit to the clan, funds to its treasury, guards hired once out of escort.
    internal void SettleClanCaravan(Party p, CaravanState c, Settlement home)
    {
        // Nothing is banked or hired for a caravan whose owner is the player clan, a bandit clan
        // or an eliminated clan.
        StateClan? clan = State.Clans.Get(c.OwnerClanId);
        if (clan is null || !AiClan(clan, State.PlayerClanId))
        {
            return;
        }

        // The purse is cut back to the 1500 seed. For example, a 4200 purse yields 2700 in
        // takings. The credit is made only when it cannot overflow the clan's gold.
        if (p.Gold > 1500)
        {
            long takings = p.Gold - 1500;
            p.Gold = 1500;
            if (clan.Gold <= long.MaxValue - takings)
            {
                State.Transact(clan, takings, LedgerAccount.Trade, "Profit from " + p.Name, trace: false);
            }

            State.AddLog(LogCategory.Economy, p.Name + " brought " + takings + " denars home to " + clan.Name + ".", p.Id, clan.Id, home.Id);
        }
        else if (p.Gold < 1500 && clan.Gold > 5000)
        {
            // The top-up never takes the clan below 5000. For example, a purse of 900 with a clan
            // at 5400 gets min(600, 400) = 400, so the purse becomes 1300.
            long funding = Math.Min(1500 - p.Gold, clan.Gold - 5000);
            State.Transact(clan, -funding, LedgerAccount.Trade, "Funds for " + p.Name, trace: false);
            p.Gold += funding;
        }

        // Free slots are counted against 16 total troops, wounded included.
        int open = 16 - p.Troops.TotalTroops;
        if (open > 0)
        {
            int replaced = 0;
            foreach ((string unitId, int count) in C.MerchantCaravanEscort(clan.CultureId, open))
            {
                long cost = Math.Max(0, C.UnitDef(unitId)?.RecruitCost ?? 0);
                // Free units are all hired. Otherwise the count is capped by how many the gold
                // above the reserve buys; for example, 5250 gold at a cost of 100 hires 2.
                int affordable = cost == 0 ? count : (int)Math.Min(count, Math.Max(0, clan.Gold - 5000) / cost);
                if (affordable > 0)
                {
                    p.Troops.Add(unitId, affordable, 0, 0);
                    State.Transact(clan, -(affordable * cost), LedgerAccount.Recruitment, "Guards for " + p.Name, trace: false);
                    replaced += affordable;
                }
            }

            if (replaced > 0)
            {
                State.AddLog(LogCategory.Economy, p.Name + " hired " + replaced + " new guards at " + home.Name + ".", p.Id, home.Id);
            }
        }

        State.Touch();
    }

    /// <summary>
    /// Returns true when the caravan record changed, either because its home moved or because it
    /// was lost. A living caravan with troops and an AI owner keeps going. It is rehomed only when
    /// its home is missing or held by a hostile clan and a different home exists.
    /// </summary>
    internal bool ReconcileClanCaravan(CaravanState c)
    {
        Party? p = State.Parties.Get(c.PartyId);
        StateClan? clan = State.Clans.Get(c.OwnerClanId);
        bool alive = p is not null && p.Kind == PartyKind.Caravan && p.ClanId == c.OwnerClanId
            && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded;
        if (alive && p!.Troops.TotalTroops > 0 && AiClan(clan, State.PlayerClanId))
        {
            Settlement? home = State.Settlements.Get(c.HomeSettlementId);
            if (home is null || State.AreHostile(clan!, State.Clans.Get(home.OwnerClanId)))
            {
                Settlement? fallback = ClanCaravanHome(clan);
                if (fallback is not null && fallback.Id != c.HomeSettlementId)
                {
                    c.HomeSettlementId = fallback.Id;
                    p.HomeSettlementId = fallback.Id;
                    return true;
                }
            }

            return false;
        }

        if (alive)
        {
            // The troops, gold and cargo are emptied before DestroyParty, so the destroyed party
            // carries none of them.
            p!.Troops.Stacks.Clear();
            p.Gold = 0;
            p.Cargo.Clear();
            OutcomeCommitter.DestroyParty(C, p, AiClan(clan, State.PlayerClanId) ? "no guards left" : "its clan is no more");
        }

        c.Status = "Lost";
        c.CargoCosts.Clear();
        if (AiClan(clan, State.PlayerClanId))
        {
            // Max keeps any later due minute already set, and pushes the clan's next caravan at
            // least 28800 minutes (20 days) out.
            long due = State.ClanCaravanDue!.TryGetValue(clan!.Id, out long existing) ? existing : 0;
            State.ClanCaravanDue[clan.Id] = Math.Max(due, State.Clock.Minute + 28800);
        }

        State.AddLog(LogCategory.Economy, (p?.Name ?? "A clan caravan") + " was lost.", c.PartyId, c.OwnerClanId);
        return true;
    }

    /// <summary>
    /// Walks the AI clans in id order over a ToList snapshot. On first sight of a clan, its due
    /// minute is seeded 2 to 13 days ahead from a stable hash of its id, which staggers the clans
    /// the same way on every run. No caravan forms on that pass. For example, a hash remainder of 5
    /// gives 7 × 1440 = 10080 minutes.
    /// </summary>
    internal void DailyClanCaravans()
    {
        EnsureClanCaravanFields();
        foreach (StateClan clan in State.Clans.Where(x => AiClan(x, State.PlayerClanId)).OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
        {
            if (!State.ClanCaravanDue!.TryGetValue(clan.Id, out long due))
            {
                State.ClanCaravanDue[clan.Id] = State.Clock.Minute
                    + (2 + (long)(StableHash.Fnv1a64("clan-caravan|" + clan.Id) % 12UL))
                    * 1440;
                State.Touch();
                continue;
            }

            if (State.Clock.Minute >= due && ClanCaravanReason(clan).Length == 0)
            {
                FormClanCaravan(clan);
            }
        }
    }
}
