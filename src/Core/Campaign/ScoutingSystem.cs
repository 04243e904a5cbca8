/*
 * Runs the scouting feature on the shared campaign state: rebuilds each town's weekly tavern
 * offers from a seeded random stream, lets the player hire one and send it to a town or castle
 * outside their realm, then advances missions hourly. HireScout checks every condition through
 * ScoutHireReason, charges the fee and stores a mission with precomputed observe and return
 * minutes. HourlyScouting builds the report through Observe and Estimate once the observe minute
 * passes, and files it per settlement once the return minute passes. EnsureScoutingFields must run
 * before anything else here, since every other method dereferences State.Scouting and its
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Scouts: buy a scout in a town's tavern, send them to a town or castle, and read back a report
    /// covering that settlement's garrison. A scout is rated 1..5 and the data is served with noise
    /// scaled to that rating (1 = wildly off, 5 = tight).
    /// </summary>
    internal sealed class ScoutingSystem
    {
        /// <summary>Rated prices by rating band; index [0] unused.</summary>
        static readonly long[] Prices = new long[] { 0, 45, 110, 200, 320, 480 };

        /// <summary>Half the spread around the true value an <c>n</c>-out-of-5 estimate allows, as a
        /// fraction of the true value. Rating 1 is the loosest, 5 the tightest.</summary>
        static readonly double[] Spread = new double[] { 0, 0.45, 0.30, 0.18, 0.10, 0.04 };
        /// <summary>
        /// Three tavern slots per town per week; the slot index is part of the hire key, so it
        /// stays fixed even after earlier slots are hired.
        /// </summary>
        internal const int OffersPerTavern = 3;
        internal const int MaximumRating = 5;
        internal const int MaximumMissions = 6;
        /// <summary>
        /// A 35-unit ride takes 5 hours; see ScoutTravelMinutes.
        /// </summary>
        internal const double ScoutSpeed = 7.0;                // world units per hour
        /// <summary>
        /// Time spent watching the target, added once between arrival and observation.
        /// </summary>
        internal const double WatchHours = 6;

        internal ScoutingSystem(Campaign host) { C = host; }
        readonly Campaign C;
        CampaignState State { get { return C.State; } }

        /// <summary>
        /// Fills any missing collection, including the Units list of stored reports and of reports
        /// still held on missions, so later code can add to them without null checks; missions
        /// without a report yet are skipped.
        /// </summary>
        internal void EnsureScoutingFields()
        {
            if (State.Scouting == null) State.Scouting = new ScoutingState();
            ScoutingState s = State.Scouting;
            if (s.Missions == null) s.Missions = new List<ScoutMissionState>();
            if (s.Reports == null) s.Reports = new SortedDictionary<string, ScoutReportState>(StringComparer.Ordinal);
            if (s.Hired == null) s.Hired = new SortedSet<string>(StringComparer.Ordinal);
            foreach (ScoutReportState r in s.Reports.Values.Concat(s.Missions.Select(delegate (ScoutMissionState m) { return m.Report; })))
            {
                if (r != null && r.Units == null) r.Units = new List<ScoutedUnitState>();
            }
        }

        /// <summary>Taverns offer a fresh batch every week, named and priced afresh; a hired scout's slot
        /// stays empty until the week turns.</summary>
        long Week { get { return State.Clock.Day / 7; } }

        /// <summary>
        /// Keys look like town, week and slot joined by "|"; HireScout prunes stale keys by
        /// searching for the "|week|" part.
        /// </summary>
        static string OfferKey(string townId, long week, int index)
        {
            return townId + "|" + week.ToString(CultureInfo.InvariantCulture) + "|" + index.ToString(CultureInfo.InvariantCulture);
        }

        RandomStream Stream(string name)
        {
            // The stream depends only on the given name and the campaign id, so every caller
            // passing the same name gets the same draws; offers and reports rely on this to be
            // rebuilt identically.
            return new RandomStream("scouting|" + name, StableHash.Fnv1a64(State.CampaignId ?? ""));
        }

        /// <summary>The scouts on offer in this town's tavern this week (hired ones drop out).</summary>
        public List<ScoutOffer> ScoutOffers(Settlement town)
        {
            List<ScoutOffer> list = new List<ScoutOffer>();
            if (town == null || town.Type != SettlementType.Town) return list;
            long week = Week;
            // Seeded by town and week alone, so the batch changes only when the week turns and
            // HireScout finds the same offer that ScoutHireReason checked.
            RandomStream rng = Stream(town.Id + "|" + week.ToString(CultureInfo.InvariantCulture));
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < OffersPerTavern; i++)
            {
                // The weights pick an index from 0 to 4, which becomes a rating from 1 to 5, with
                // 2 and 3 most common.
                int rating = 1 + rng.PickWeighted(new double[] { 20, 30, 28, 15, 7 });
                // Scouts are mostly men.
                HeroSex sex = rng.Chance(0.3) ? HeroSex.Woman : HeroSex.Man;
                // The names already drawn in this batch are passed along, and the set grows after
                // each draw.
                string name = Families.Name(town.CultureId, sex, "", rng, names);
                names.Add(name);
                // Rounded to a multiple of 5: a rating-2 base of 110 at a factor of 0.9 gives 99,
                // then 19.8 after dividing by 5, rounded to 20, so the price is 100.
                long price = (long)Math.Round(Prices[rating] * rng.Range(0.9, 1.15) / 5.0) * 5;
                // All draws happen before this check, so hiring one slot never shifts the name,
                // rating or price of the other slots.
                if (!State.Scouting.Hired.Contains(OfferKey(town.Id, week, i)))
                    list.Add(new ScoutOffer { Index = i, Name = name, Rating = rating, Price = price });
            }
            return list;
        }

        /// <summary>Towns and castles worth scouting: everywhere on the campaign except the player's own
        /// realm. Nearest to the player's party first.</summary>
        public IEnumerable<Settlement> ScoutTargets()
        {
            // The sequence is lazy and is rebuilt each time it is enumerated.
            return State.Settlements
                .Where(delegate (Settlement s)
                {
                    return (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) && !IsOwnRealm(s);
                })
                .OrderBy(delegate (Settlement s)
                {
                    // With no player party every distance is zero, so the order falls back to
                    // settlement id.
                    return Vec2.Distance(s.Position, State.PlayerParty?.Position ?? s.Position);
                })
                .ThenBy(delegate (Settlement s) { return s.Id; }, StringComparer.Ordinal);
        }

        bool IsOwnRealm(Settlement s)
        {
            // A settlement whose owner clan is not found counts as foreign and can be scouted.
            Clan owner = State.Clans.Get(s.OwnerClanId);
            return owner != null && State.FactionOf(owner) == State.FactionOf(State.PlayerClan);
        }

        /// <summary>The settlement the player is in, if it is a town; otherwise null.</summary>
        Settlement Tavern()
        {
            Settlement s = C.CurrentSettlement();
            return s != null && s.Type == SettlementType.Town ? s : null;
        }

        /// <summary>Which greyed-out reply explains why <paramref name="targetId"/> cannot be scouted
        /// right now, or the empty string when it can.</summary>
        public string ScoutHireReason(int index, string targetId)
        {
            // Checks run in this order, and the first one that fails decides which message the
            // player sees.
            CommandResult free = C.RequireFree();
            if (!free.Ok) return free.Message;
            Settlement town = Tavern();
            if (town == null) return "Scouts are hired in a town's tavern.";
            ScoutOffer offer = ScoutOffers(town).FirstOrDefault(delegate (ScoutOffer o) { return o.Index == index; });
            if (offer == null) return "That scout has already been hired.";
            Settlement target = State.Settlements.Get(targetId ?? "");
            if (target == null) return "Choose a town or castle to scout.";
            if (target.Type != SettlementType.Town && target.Type != SettlementType.Castle)
                return "Scouts look over towns and castles.";
            if (IsOwnRealm(target))
                return target.Name + " is your own realm's; its stewards can tell you all about it.";
            // Only one mission per target may be in flight at a time.
            if (State.Scouting.Missions.Count(delegate (ScoutMissionState m) { return m.TargetId == target.Id; }) > 0)
                return "A scout is already on the way to " + target.Name + ".";
            if (State.Scouting.Missions.Count >= MaximumMissions)
                return "You already have " + MaximumMissions + " scouts out.";
            if (State.PlayerClan.Gold < offer.Price)
                return "You need " + offer.Price.ToString("N0", CultureInfo.InvariantCulture) + " denars.";
            return "";
        }

        /// <summary>Travel time between two points at <see cref="ScoutSpeed"/>, in minutes, rounded up.</summary>
        public long ScoutTravelMinutes(Settlement from, Settlement target)
        {
            if (from == null || target == null) return 0;
            // Distance 10 gives 10 / 7 × 60 ≈ 85.7, rounded up to 86 minutes.
            return (long)Math.Ceiling(Vec2.Distance(from.Position, target.Position) / ScoutSpeed * 60);
        }

        /// <summary>Buys and dispatches the scout.</summary>
        public CommandResult HireScout(int index, string targetId)
        {
            // Rerunning every check guarantees that the tavern, the offer and the target below
            // exist, so First cannot throw.
            string why = ScoutHireReason(index, targetId);
            if (why.Length > 0) return CommandResult.Fail(why);
            Settlement town = Tavern();
            ScoutOffer offer = ScoutOffers(town).First(delegate (ScoutOffer o) { return o.Index == index; });
            Settlement target = State.Settlements.Get(targetId);
            long now = State.Clock.Minute;
            // Example: a 300-minute ride means observation comes at 660 minutes and the return at
            // 960 minutes, reported as "16 hours".
            long ride = Math.Max(60 /* no ride takes less than an hour */, ScoutTravelMinutes(town, target));
            ScoutMissionState m = new ScoutMissionState
            {
                Id = State.Ids.Allocate("scout"),
                ScoutName = offer.Name,
                Rating = offer.Rating,
                Price = offer.Price,
                TownId = town.Id,
                TargetId = target.Id,
                HiredMinute = now,
                ObserveMinute = now + ride + (long)(WatchHours * 60),
                ReturnMinute = now + ride * 2 + (long)(WatchHours * 60)
            };
            // The fee is booked before the mission is stored; ScoutHireReason has already
            // confirmed the clan holds at least the price.
            State.Transact(State.PlayerClan, -offer.Price, LedgerAccount.Scouting, "Scout sent to " + target.Name, false);
            State.Scouting.Missions.Add(m);
            // Hire records from earlier weeks no longer matter; keep only this week's.
            string week = "|" + Week.ToString(CultureInfo.InvariantCulture) + "|";
            // Pruning happens only when someone hires, so keys from past weeks can linger until
            // the next hire.
            State.Scouting.Hired.RemoveWhere(delegate (string k) { return !k.Contains(week); });
            State.Scouting.Hired.Add(OfferKey(town.Id, Week, index));
            string line = offer.Name + " rides for " + target.Name + ". Expect word in about " + Hours(m.ReturnMinute - now) + ".";
            State.AddLog(LogCategory.Info, line, target.Id);
            State.Touch();
            return CommandResult.Success(line);
        }

        /// <summary>
        /// Rounds up to whole hours, with a minimum of 1; from 48 hours on it switches to days
        /// rounded to the nearest day, so 50 hours shows as 2 days and 60 hours as 3 days.
        /// </summary>
        static string Hours(long minutes) { long h = Math.Max(1, (minutes + 59) / 60); return h >= 48 ? ((h + 12) / 24) + " days" : h + " hours"; }

        /// <summary>The freshest report on <paramref name="settlementId"/>, or null.</summary>
        public ScoutReportState ScoutReport(string settlementId)
        {
            ScoutReportState r;
            // A null id is looked up as the empty key and returns null.
            return State.Scouting.Reports.TryGetValue(settlementId ?? "", out r) ? r : null;
        }

        /// <summary>Hourly: a scout who has reached the target notes what they can see, and later carries
        /// the report home.</summary>
        internal void HourlyScouting()
        {
            List<ScoutMissionState> missions = State.Scouting.Missions;
            if (missions.Count == 0) return;
            long now = State.Clock.Minute;
            // Iterates over a copy because finished or orphaned missions are removed from the live
            // list inside the loop.
            foreach (ScoutMissionState m in missions.ToList())
            {
                Settlement target = State.Settlements.Get(m.TargetId);
                // If the target no longer exists, the mission is dropped without a report or a
                // refund.
                if (target == null) { missions.Remove(m); State.Touch(); continue; }
                if (m.Report == null && now >= m.ObserveMinute)
                {
                    m.Report = Observe(m, target);
                    State.Touch();
                }
                // When a clock jump passes both minutes, observation and delivery happen in the
                // same tick, because this check sees the report just made.
                if (m.Report != null && now >= m.ReturnMinute)
                {
                    m.Report.DeliveredMinute = now;
                    // The newest report replaces any older one for the same settlement.
                    State.Scouting.Reports[target.Id] = m.Report;
                    missions.Remove(m);
                    string line = m.ScoutName + " is back from " + target.Name + ": " + Summary(m.Report) + ".";
                    State.AddLog(LogCategory.Info, line, target.Id);
                    C.Raise(CampaignEventKind.Info, line, false, target.Id);
                    State.Touch();
                }
            }
        }

        /// <summary>"60" and "140–180" are the only two shapes a reading takes (see
        /// <see cref="Estimate"/>), so the readout's spelling is decided here rather than at every
        /// screen.</summary>
        public static string Range(int low, int high)
        {
            // Numbers use invariant N0 grouping, and a band is joined with an en dash.
            return low == high ? low.ToString("N0", CultureInfo.InvariantCulture)
                : low.ToString("N0", CultureInfo.InvariantCulture) + "–" + high.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string Summary(ScoutReportState r)
        {
            return "about " + Range(r.DefendersLow, r.DefendersHigh) + " defenders, " +
                Range(r.FoodLow, r.FoodHigh) + " food, walls level " + r.WallLevel;
        }

        /// <summary>Reads the settlement as the mission's scout sees it. Rating is clamped to 1..5 here so
        /// a report's stamped rating and its actual noise band always agree.</summary>
        internal ScoutReportState Observe(ScoutMissionState m, Settlement s)
        {
            // Seeded by mission id, so observing the same mission again yields identical numbers;
            // the order of Estimate calls below fixes which draws each figure uses.
            RandomStream rng = Stream("report|" + m.Id);
            // Estimate indexes Spread by rating, so a rating outside 1 to 5 would go out of bounds
            // without this clamp.
            int r = Math.Max(1, Math.Min(MaximumRating, m.Rating));
            ScoutReportState report = new ScoutReportState
            {
                SettlementId = s.Id,
                ScoutName = m.ScoutName,
                Rating = r,
                ObservedMinute = State.Clock.Minute
            };
            Estimate(C.SettlementFood(s), r, rng, out report.FoodLow, out report.FoodHigh);
            Estimate(C.SiegeDefenders(s), r, rng, out report.DefendersLow, out report.DefendersHigh);

            // Count everything in the place, then read the biggest units with the noise above and the
            // long tail as one figure. Only known unit types are reported.
            Dictionary<string, long> counts = new Dictionary<string, long>(StringComparer.Ordinal);
            // Empty ids and non-positive counts are ignored, and the same unit type from several
            // sources is summed.
            Action<string, long> add = delegate (string unitId, long n)
            {
                if (String.IsNullOrEmpty(unitId) || n <= 0) return;
                long have;
                counts.TryGetValue(unitId, out have);
                counts[unitId] = have + n;
            };
            foreach (KeyValuePair<string, KeyValuePair<int, int>> mz in C.MilitiaTroops(s, s.Militia, 0))
                add(mz.Key, mz.Value.Key);
            foreach (TroopStack st in s.Garrison.Stacks)
                add(st.UnitId, st.Healthy);
            foreach (Party p in C.SiegeResidentDefenders(s))
                foreach (TroopStack st in p.Troops.Stacks)
                    add(st.UnitId, st.Healthy);

            List<KeyValuePair<string, long>> sorted = counts
                .Where(delegate (KeyValuePair<string, long> e) { return C.UnitDef(e.Key) != null; })
                .OrderByDescending(delegate (KeyValuePair<string, long> e) { return e.Value; })
                .ThenBy(delegate (KeyValuePair<string, long> e) { return e.Key; }, StringComparer.Ordinal)
                .ToList();
            // Better scouts itemize more types: rating 1 lists the top 2, rating 5 the top 6. Ties
            // are broken by unit id.
            foreach (KeyValuePair<string, long> e in sorted.Take(r + 1))
            {
                ScoutedUnitState unit = new ScoutedUnitState { UnitId = e.Key };
                Estimate(e.Value, r, rng, out unit.Low, out unit.High);
                report.Units.Add(unit);
            }
            // Types beyond that count are summed into one figure; when there are none, OthersLow
            // and OthersHigh are left unset.
            long rest = sorted.Skip(r + 1).Sum(delegate (KeyValuePair<string, long> e) { return e.Value; });
            if (rest > 0) Estimate(rest, r, rng, out report.OthersLow, out report.OthersHigh);

            int walls = C.WallLevel(s);
            // Only ratings 1 and 2 can misread the walls by one level, with a 35% or 20% chance;
            // the result, and the true level too, is clamped to 1 to 3.
            if (r <= 2 && rng.Chance(r == 1 ? 0.35 : 0.20)) walls += rng.Chance(0.5) ? 1 : -1;
            report.WallLevel = Math.Max(1, Math.Min(3, walls));
            return report;
        }

        /// <summary>An <c>r</c>-out-of-5 reading of <paramref name="truth"/>: a band
        /// <c>2*Spread[r]*truth</c> wide, placed at random around the true value. For ratings 1 and 2 the
        /// band may miss the true value altogether.</summary>
        static void Estimate(double truth, int rating, RandomStream rng, out int low, out int high)
        {
            // Negative inputs are read as 0; a truth of 0 gives a 0–0 band, which Range prints as
            // a single "0".
            truth = Math.Max(0, truth);
            double half = Spread[rating] * truth;
            // Ratings 3..5 always cover the true value; 1 and 2 can shift the band past it.
            double skew = rating <= 2 ? rng.Range(-0.25, 1.25) : rng.NextDouble();
            // Rating 3 with a truth of 200 gives a half-width of 36; a skew of 0.5 puts low0 at
            // 164, so the band is 164–236. Rating 1 with a truth of 100 and a skew of 1.25 gives a
            // low0 of -12.5, so the band is 0–78 and misses the truth.
            double low0 = truth - 2 * half * skew;
            low = (int)Math.Max(0, Math.Round(low0));
            // High is never below low, even after low has been clamped to 0.
            high = (int)Math.Max(low, Math.Round(low0 + 2 * half));
        }
    }
}
