/*
 * Runs the criminal side of towns. It seeds three gang-held alleys per town, runs a daily tick
 * that regrows unowned gangs, pays takings from the player's alleys and rolls rival challenges,
 * and turns alley fights, gaol breaks and executions into battle plans. Each Prepare method runs
 * its matching Reason check and throws on any refusal. It then builds combatant lists, and
 * CrimePlan wraps them in an encounter whose Mission string names the target; after the fight,
 * CompleteCrimeMission parses that string back to apply crime, gold, ownership or capture. Seeds
 * built from fixed strings keep names, rivals and crowds the same for a given town, alley or day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

// Gangs, prisons and the dungeon: the criminal side of a town.
namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Holds no state of its own: every member reads through to the host Campaign, so it shares
    /// whatever that campaign currently holds and needs a non-null host.
    /// </summary>
    internal sealed class UnderworldSystem
    {
        private readonly Campaign C;
        internal UnderworldSystem(Campaign host) { C = host; }

        /// <summary>
        /// The static name and unit pools come from Campaign, so every instance draws from the same
        /// tables.
        /// </summary>
        private static string[] AlleyNames => Campaign.AlleyNames;
        private ContentDatabase Content => C.Content;
        private static string[] GangLeaderNames => Campaign.GangLeaderNames;
        private static string[] GangLeaderUnits => Campaign.GangLeaderUnits;
        private static string[] GangNames => Campaign.GangNames;
        private static HashSet<string> OddGuards => Campaign.OddGuards;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;
        private static string[] ThugUnits => Campaign.ThugUnits;
        private static (string UnitId, int Weight)[] TownCivilians => Campaign.TownCivilians;

        /// <summary>
        /// Idempotent per town: a town that already has any alley is skipped, so a later call only
        /// fills in towns that lack alleys. Each town's Random is seeded from its own Id, so its
        /// alleys do not depend on the order towns are walked.
        /// </summary>
        internal void EnsureAlleys()
        {
            var cr = State.Crime;
            foreach (var town in State.Settlements.Where(s => s.Type == SettlementType.Town).OrderBy(s => s.Id, StringComparer.Ordinal))
            {
                if (cr.Alleys.Any(a => a.SettlementId == town.Id)) continue;
                // Three alleys, each with its own gang: the names are drawn without repetition from the pool.
                var r = new Random(Campaign.StableSeed("alleys:" + town.Id));
                // Sorting by random keys and taking three gives distinct names only when the pool
                // has no repeats; the pool needs at least three entries for names[i] below.
                var names = AlleyNames.OrderBy(_ => r.Next()).Take(3).ToList();
                for (int i = 0; i < 3; i++)
                {
                    // Ids are the town Id plus "#alley" and the index, so town "t1" gets
                    // "t1#alley0" to "t1#alley2"; Index is the order AlleysOf sorts by.
                    var a = new AlleyState { Id = town.Id + "#alley" + i, SettlementId = town.Id, Index = i, Name = names[i] };
                    // The same seeded r carries on into NewGang, so each town's gang names and
                    // sizes are reproducible too.
                    NewGang(a, r);
                    cr.Alleys.Add(a);
                }
            }
            // Set even when every town already had alleys, marking that seeding has run.
            cr.AlleysStarted = true;
        }

        /// <summary>
        /// Resets an alley to an unowned gang: clears the owner and overseer, then draws a gang
        /// name, a leader name and a size of 3 to 5, since r.Next(3) gives 0 to 2. Callers may
        /// overwrite fields afterwards, as DailyAlleys does with GangName.
        /// </summary>
        internal static void NewGang(AlleyState alley, Random r)
        {
            alley.OwnerClanId = ""; alley.OverseerHeroId = "";
            alley.GangName = GangNames[r.Next(GangNames.Length)];
            alley.GangLeaderName = GangLeaderNames[r.Next(GangLeaderNames.Length)];
            alley.GangSize = 3 + r.Next(3);
        }

        public List<AlleyState> AlleysOf(Settlement s)
        {
            var cr = State.Crime;
            // A null settlement or missing crime state gives a fresh empty list, so callers can
            // iterate without null checks.
            return s == null || cr?.Alleys == null ? new List<AlleyState>() : cr.Alleys.Where(a => a.SettlementId == s.Id).OrderBy(a => a.Index).ToList();
        }
        public AlleyState Alley(string id)
        {
            var cr = State.Crime;
            return cr?.Alleys?.FirstOrDefault(a => a.Id == id);
        }
        /// <summary>
        /// An empty OwnerClanId means gang-held; the length check stops an unowned alley from
        /// matching an empty player clan Id.
        /// </summary>
        public bool OwnsAlley(AlleyState a) => a != null && a.OwnerClanId.Length > 0 && a.OwnerClanId == State.PlayerClanId;

        // What an alley takes a day. The overseer multiplies it; without one, nobody is there to collect.
        public long AlleyIncome(AlleyState a)
        {
            var town = State.Settlements.Get(a?.SettlementId ?? "");
            var hero = State.Heroes.Get(a?.OverseerHeroId ?? "");
            if (town == null || hero == null) return 0;
            // Example: prosperity 5000 and a level 15 overseer give (12 + 20) × 1.5 = 48 denars.
            // Negative prosperity counts as zero, so the floor is 12 × (1 + level / 30).
            return (long)Math.Round((12 + Math.Max(0d, town.Prosperity) / 250d) * (1 + hero.Level / 30d));
        }

        // One hero's fighting weight as an overseer: level, leadership and tactics count for command, plus the
        // man's own arm when he can fight.
        internal double OverseerStrength(Hero h) => h == null ? 0 : 8 + h.Level * 2 + h.Skill("leadership") / 20.0
            + h.Skill("tactics") / 20.0 + (h.CanFight ? 4 : 0);

        // Only an active companion of yours, in no party and staying in the alley's town, can run it.
        internal bool ValidOverseer(AlleyState a, Hero h) => h != null && h.State == HeroState.Active && h.ClanId == State.PlayerClanId
            && h.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(h.PartyId) && h.SettlementId == a.SettlementId;

        // A day's underworld: gangs not under you regrow, your alleys pay their takings and may be challenged.
        internal void DailyAlleys()
        {
            // The named "crime" stream drives the daily rolls. The rival's name comes from a
            // separate Random seeded by alley and day, so it is fixed for that day.
            var r = State.Random.Get("crime");
            var day = State.Clock.Day;
            foreach (var a in State.Crime.Alleys)
            {
                var town = State.Settlements.Get(a.SettlementId);
                if (town == null) continue;
                // Unowned alleys never pay and are never challenged; they only regrow.
                if (!OwnsAlley(a))
                {
                    // A gang not under you slowly gathers itself up again.
                    if (a.GangSize < 6 && r.Chance(0.15)) a.GangSize++;
                    // Growth has a 15% chance per alley per day and stops at 6, one above the
                    // largest size NewGang rolls.
                    continue;
                }
                var overseer = State.Heroes.Get(a.OverseerHeroId);
                // An overseer who has left town, joined a party, changed clan or been captured is
                // dropped here, before income is worked out, so the challenge roll below treats
                // the alley as unattended.
                if (a.OverseerHeroId.Length > 0 && !ValidOverseer(a, overseer)) { a.OverseerHeroId = ""; overseer = null; }
                var income = AlleyIncome(a);
                // IncomeTotal keeps a running total of everything this alley has paid.
                if (income > 0) { State.Transact(State.PlayerClan, income, LedgerAccount.Other, "Takings from " + a.Name + " in " + town.Name, false); a.IncomeTotal += income; }
                // ChallengeDay is a grace day: no challenge comes before it. After that, an
                // attended alley faces a 3.5% daily chance of challenge and an unattended one 12%.
                if (day < a.ChallengeDay || !r.Chance(overseer != null ? 0.035 : 0.12)) continue;
                // Somebody comes to take it. A strong enough overseer holds it and gains experience;
                // otherwise the alley changes hands there and then.
                var r2 = new Random(Campaign.StableSeed("gang:" + a.Id + ":" + day.ToString(CultureInfo.InvariantCulture)));
                var rival = GangNames[r2.Next(GangNames.Length)];
                // Rival strength is uniform from 10 to 26. Example: a level 5 fighter with 100
                // leadership and 60 tactics scores 8 + 10 + 5 + 3 + 4 = 30 and always holds. A
                // level 1 non-fighter with no skills scores 10 and almost never holds.
                var strength = 10 + r.NextDouble() * 16;
                if (overseer != null && OverseerStrength(overseer) >= strength)
                {
                    // Seeing off a rival buys six days before the next challenge can come.
                    a.ChallengeDay = day + 6;
                    C.GrantSkillExperience(overseer, "leadership", 30, true);
                    State.AddLog(LogCategory.Info, overseer.Name + " saw " + rival + " off from " + a.Name + " in " + town.Name + ".", overseer.Id, town.Id);
                    continue;
                }
                // Losing resets the alley to a fresh gang drawn from r2 and renames it after the
                // rival. A ChallengeDay of 0 leaves no grace carried over.
                NewGang(a, r2);
                a.GangName = rival; a.ChallengeDay = 0;
                // NewGang has already cleared the overseer from the alley; the hero stays in town
                // with health capped at 0.4.
                if (overseer != null) overseer.Health = Math.Min(overseer.Health, 0.4);
                // Capitalises only the first letter of the rival's name, so the name must not be
                // empty.
                var line = rival.Substring(0, 1).ToUpperInvariant() + rival.Substring(1) + " took " + a.Name + " in " + town.Name + " from you" + (overseer != null ? "; " + overseer.Name + " was beaten and is recovering there." : ": nobody was running it.");
                // Logged and also raised as a campaign event, so the loss reaches the player
                // beyond the log.
                State.AddLog(LogCategory.Warning, line, town.Id); C.Raise(CampaignEventKind.Warning, line, false, town.Id);
            }
        }

        /// <summary>
        /// Returns "" when assignment is allowed, else the first failing reason. AssignOverseer
        /// relies on this to know the alley and hero exist before it uses them.
        /// </summary>
        public string AssignOverseerReason(string alleyId, string heroId)
        {
            var free = C.RequireFree(); if (!free.Ok) return free.Message;
            var a = Alley(alleyId);
            if (!OwnsAlley(a)) return "That alley is not yours.";
            var here = C.CurrentSettlement();
            if (here == null || here.Id != a.SettlementId) return "Go to " + (State.Settlements.Get(a.SettlementId)?.Name ?? "the town") + " to put someone in charge.";
            var h = State.Heroes.Get(heroId);
            if (h == null || h.ClanId != State.PlayerClanId || h.Occupation != HeroOccupation.Companion) return "Only one of your companions can run an alley.";
            // The hero must be travelling with the player party now, because assignment takes them
            // out of it.
            if (h.State != HeroState.Active || !Campaign.IsPresentPartyHero(State.PlayerParty, h)) return h.Name + " must be with your party.";
            // A companion leading any live party is refused, even if they are also listed in
            // yours.
            if (State.Parties.Any(p => p.LeaderHeroId == h.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)) return h.Name + " leads a party.";
            // An overseer can't be replaced directly; the current one has to be recalled first.
            if (a.OverseerHeroId.Length > 0) return "Someone already runs " + a.Name + ".";
            return "";
        }
        public CommandResult AssignOverseer(string alleyId, string heroId)
        {
            var why = AssignOverseerReason(alleyId, heroId); if (why.Length > 0) return CommandResult.Fail(why);
            var a = Alley(alleyId); var h = State.Heroes.Get(heroId);
            // Roles are cleared before the hero leaves, so no party role still points at someone
            // who stays behind.
            C.ClearHeroRoleAssignments(h.Id);
            State.PlayerParty.Troops.Heroes.Remove(h.Id); h.PartyId = "";
            // An empty PartyId plus the alley's town as SettlementId is exactly what ValidOverseer
            // checks each day; changing either drops the overseer at the next tick.
            h.SettlementId = a.SettlementId;
            a.OverseerHeroId = h.Id;
            // Give a new overseer a few days before any challenge.
            if (a.ChallengeDay < State.Clock.Day + 3) a.ChallengeDay = State.Clock.Day + 3;
            State.AddLog(LogCategory.Info, h.Name + " now runs " + a.Name + " in " + State.Settlements.Get(a.SettlementId)?.Name + ".", h.Id, a.SettlementId);
            State.Touch();
            return CommandResult.Success(h.Name + " stays behind to run " + a.Name + ": about " + AlleyIncome(a) + " denars a day.");
        }

        /// <summary>
        /// Only needs someone in charge and the player in that town; ownership is not checked here.
        /// </summary>
        public string RecallOverseerReason(string alleyId)
        {
            var free = C.RequireFree(); if (!free.Ok) return free.Message;
            var a = Alley(alleyId);
            if (a == null || a.OverseerHeroId.Length == 0) return "Nobody runs that alley.";
            var here = C.CurrentSettlement();
            if (here == null || here.Id != a.SettlementId) return "Go to the town to take them back.";
            return "";
        }
        public CommandResult RecallOverseer(string alleyId)
        {
            var why = RecallOverseerReason(alleyId); if (why.Length > 0) return CommandResult.Fail(why);
            var a = Alley(alleyId);
            var h = State.Heroes.Get(a.OverseerHeroId);
            a.OverseerHeroId = "";
            // The hero rejoins only while still an active clan member with no party; otherwise the
            // alley is simply emptied.
            if (h != null && h.State == HeroState.Active && h.ClanId == State.PlayerClanId && string.IsNullOrEmpty(h.PartyId)) C.JoinCompanionToPlayerParty(h);
            State.Touch();
            return CommandResult.Success((h?.Name ?? "Your overseer") + " rejoins your party. " + a.Name + " is left to itself.");
        }

        // ---- Prison and dungeon -------------------------------------------------------------------------------------------

        public List<Hero> DungeonPrisonersHere()
        {
            var s = C.CurrentSettlement();
            // Villages and hideouts list nobody. Elsewhere, captives held by this settlement are
            // listed without the player, your own clan first and then by name.
            if (s == null || s.Type == SettlementType.Village || s.Type == SettlementType.Hideout) return new List<Hero>();
            return State.Heroes.Where(h => h.State == HeroState.Captive && h.CaptorSettlementId == s.Id && !h.IsPlayer)
                .OrderBy(h => h.ClanId != State.PlayerClanId ? 1 : 0).ThenBy(h => h.Name, StringComparer.Ordinal).ToList();
        }

        public string PrisonBreakReason(string heroId)
        {
            // When TownVisitReason passes, CurrentSettlement below is relied on to be non-null.
            var here = C.TownVisitReason(); if (here.Length > 0) return here;
            var s = C.CurrentSettlement();
            // A settlement your own clan owns can't be raided.
            if (s.OwnerClanId == State.PlayerClanId) return "These are your own cells: you hold the keys.";
            var h = State.Heroes.Get(heroId);
            if (h == null || h.State != HeroState.Captive || h.CaptorSettlementId != s.Id) return "That prisoner isn't held here.";
            if (!State.PlayerHero.CanFight) return "You're too badly hurt for this.";
            return "";
        }
        public string AlleyFightReason(string alleyId)
        {
            // The alley must be in the town you are visiting.
            var here = C.TownVisitReason(); if (here.Length > 0) return here;
            var a = Alley(alleyId); var s = C.CurrentSettlement();
            if (a == null || s == null || a.SettlementId != s.Id) return "That alley isn't in this town.";
            if (OwnsAlley(a)) return a.Name + " is already yours.";
            if (!State.PlayerHero.CanFight) return "You're too badly hurt to fight.";
            return "";
        }

        /// <summary>
        /// The prisoner joins your side and gaol guards and watch defend. Example: at a castle
        /// where your crime tier is Wanted or worse, 5 + 2 = 7 gaol guards and 6 watch defend; at a
        /// town below that tier, 4 and 4.
        /// </summary>
        public BattlePlan PreparePrisonBreak(string heroId)
        {
            var why = PrisonBreakReason(heroId);
            if (why.Length > 0) throw new InvalidOperationException(why);
            var s = C.CurrentSettlement();
            var h = State.Heroes.Get(heroId);
            var mine = new List<(string Group, UnitDef Unit, Hero Src)>();
            var pull = C.TownVisitLocal(s, C.UnitDef(State.PlayerHero.UnitId));
            // The group carries the prisoner's Id, and the hero goes in as Src, so CrimePlan
            // copies their loadout only when their own unit is used rather than the local
            // fallback.
            mine.Add((TownVisitRoles.Named("visit.prisoner", h.Id), Campaign.WalksTheStreets(C.UnitDef(h.UnitId)) ? C.UnitDef(h.UnitId) : pull, h));
            var gaoler = CrimeGuardUnit(s);
            var fomented = C.CrimeTierWith(s) >= CrimeTier.Wanted;
            var theirs = new List<(string Group, UnitDef Unit)>();
            int keep = (s.Type == SettlementType.Castle ? 5 : 4) + (fomented ? 2 : 0);
            for (int i = 0; i < keep; i++) theirs.Add(("visit.gaolguard", gaoler));
            for (int i = 0; i < (fomented ? 6 : 4); i++) theirs.Add(("visit.watch", gaoler));
            // CompleteCrimeMission reads the hero Id back after the seven-character "prison:"
            // prefix.
            return CrimePlan(s, "prison:" + h.Id, mine, theirs);
        }

        public BattlePlan PrepareAlleyFight(string alleyId)
        {
            var why = AlleyFightReason(alleyId);
            if (why.Length > 0) throw new InvalidOperationException(why);
            // You and up to two of your companions go up against the gang that holds the alley, led by its leader.
            var s = C.CurrentSettlement();
            var a = Alley(alleyId);
            var party = State.PlayerParty;
            var mine = new List<(string Group, UnitDef Unit, Hero Src)>();
            // Up to two companions: the highest-level ones, ties broken by Id, who can fight, are
            // present and have a unit that walks the streets.
            foreach (var f in party.Troops.Heroes.Select(id => State.Heroes.Get(id))
                         .Where(h => h != null && !h.IsPlayer && h.CanFight && Campaign.IsPresentPartyHero(party, h)
                                     && Campaign.WalksTheStreets(C.UnitDef(h.UnitId)))
                         .OrderByDescending(h => h.Level).ThenBy(h => h.Id, StringComparer.Ordinal).Take(2))
                mine.Add((TownVisitRoles.Named("visit.follower", f.Id), C.UnitDef(f.UnitId), f));
            // This unit is the last resort for both the gang pool and the leader when no thug or
            // leader unit walks the streets.
            var hero = ThugUnits.Select(C.UnitDef).FirstOrDefault(Campaign.WalksTheStreets) ?? C.TownVisitLocal(s, C.UnitDef(State.PlayerHero.UnitId));
            // Seeded by alley Id, so the same gang mix turns out on every attempt at that alley.
            var ground = new Random(Campaign.StableSeed("gangfolk:" + a.Id));
            var gang = ThugUnits.Select(C.UnitDef).Where(Campaign.WalksTheStreets).ToList();
            if (gang.Count == 0) gang.Add(hero);
            var leader = GangLeaderUnits.Select(C.UnitDef).FirstOrDefault(Campaign.WalksTheStreets) ?? hero;
            var theirs = new List<(string Group, UnitDef Unit)> { ("visit.gangleader", leader) };
            // At least two gang members besides the leader; a gang of 5 fields six defenders
            // before CrimePlan adds its hidden local.
            int size = Math.Max(2, a.GangSize);
            for (int i = 0; i < size; i++) theirs.Add(("visit.gang", gang[ground.Next(gang.Count)]));
            return CrimePlan(s, "alley:" + a.Id, mine, theirs);
        }

        /// <summary>
        /// A walk through the town or castle the player is in, with no mission: the present companions
        /// follow, and the place's people hold their posts, with the lord when at home, the nobles and
        /// wanderers there and the dungeon's prisoners, and folk in the streets.
        /// </summary>
        public BattlePlan PrepareTownVisit()
        {
            var why = C.TownVisitReason();
            if (why.Length > 0) throw new InvalidOperationException(why);
            var s = C.CurrentSettlement(); var party = State.PlayerParty;
            bool town = s.Type == SettlementType.Town;
            var pull = C.TownVisitLocal(s, C.UnitDef(State.PlayerHero.UnitId)); var guard = CrimeGuardUnit(s);
            UnitDef Own(Hero h) => Campaign.WalksTheStreets(C.UnitDef(h.UnitId)) ? C.UnitDef(h.UnitId) : pull;
            var mine = party.Troops.Heroes.Select(id => State.Heroes.Get(id))
                .Where(h => h != null && !h.IsPlayer && Campaign.IsPresentPartyHero(party, h) && Campaign.WalksTheStreets(C.UnitDef(h.UnitId)))
                .Select(h => (TownVisitRoles.Named("visit.follower", h.Id), C.UnitDef(h.UnitId), h)).ToList();
            // Seeded by the place, so the same folk walk its streets on every visit.
            var ground = new Random(Campaign.StableSeed("townfolk:" + s.Id));
            var folk = TownCivilians.Select(c => C.UnitDef(c.UnitId)).Where(Campaign.WalksTheStreets).ToList();
            if (folk.Count == 0) folk.Add(pull);
            var theirs = new List<(string Group, UnitDef Unit)>();
            void Add(string role, int n, bool civilian, UnitDef unit) { for (int i = 0; i < n; i++) theirs.Add(("visit." + role, civilian ? folk[ground.Next(folk.Count)] : unit)); }
            Add("guard", 4, false, guard); Add("keepguard", 4, false, guard); Add("gaolguard", 2, false, guard); Add("drill", 4, false, pull);
            Add("merchant", town ? 4 : 1, true, null); Add("worker", 3, true, null); Add("priest", 1, true, null); Add("bard", 1, true, null);
            Add("steward", 1, true, null); Add("folk", town ? 12 : 6, true, null);
            var nobles = C.NoblesHere(); var lord = nobles.FirstOrDefault(h => h.Id == State.Clans.Get(s.OwnerClanId)?.LeaderHeroId);
            if (lord != null) theirs.Add((TownVisitRoles.Named("visit.lord", lord.Id), Own(lord)));
            foreach (var h in nobles.Where(h => h != lord)) theirs.Add((TownVisitRoles.Named("visit.noble", h.Id), Own(h)));
            foreach (var h in C.AvailableCompanions()) theirs.Add((TownVisitRoles.Named("visit.companion", h.Id), Own(h)));
            foreach (var h in DungeonPrisonersHere()) theirs.Add((TownVisitRoles.Named("visit.prisoner", h.Id), Own(h)));
            var plan = CrimePlan(s, "", mine, theirs);
            // The place's named people wear their own gear when their own unit is used.
            foreach (var c in plan.Manifest.Combatants.Where(c => c.Side == BattleSide.Defender))
            {
                TownVisitRoles.Split(c.Group, out var id); var h = State.Heroes.Get(id);
                if (h != null && c.UnitId == h.UnitId) c.Loadout = Campaign.CopyHeroLoadout(h.Loadout);
            }
            return plan;
        }

        // The settlement's guard: an infantry unit of its culture that walks the streets and is not one of the
        // odd guard models, preferably of tier 2 to 4.
        internal UnitDef CrimeGuardUnit(Settlement s)
        {
            // Candidates are sorted by tier then Id. LastOrDefault picks the highest-tier,
            // last-by-Id unit within tiers 2 to 4, else the highest tier of any, else the town
            // local for the player's unit.
            var pool = Content.Units.Where(u => u.Culture == s.CultureId && Campaign.WalksTheStreets(u) && u.Role == TroopRole.Warrior && !OddGuards.Contains(u.Id))
                .OrderBy(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).ToList();
            return pool.LastOrDefault(u => u.Tier >= 2 && u.Tier <= 4)
                ?? pool.LastOrDefault() ?? C.TownVisitLocal(s, C.UnitDef(State.PlayerHero.UnitId));
        }

        // An encounter of yours in the streets. `mission` names what `CompleteCrimeMission` will do with the outcome.
        internal BattlePlan CrimePlan(Settlement s, string mission, List<(string Group, UnitDef Unit, Hero Src)> mine, List<(string Group, UnitDef Unit)> theirs, bool withHero = true)
        {
            var ph = State.PlayerHero; var hero = C.UnitDef(ph.UnitId);
            // Every street encounter uses this one battle map.
            var map = Content.BattleMaps.Get("map.bannerlord_siege_v1");
            // ExpectedRevision records the state revision the plan was built against, and the
            // first attempt is numbered 1.
            var enc = new Encounter {
                Id = "crime." + s.Id + "." + State.Clock.Minute.ToString(CultureInfo.InvariantCulture),
                CreatedAtMinute = State.Clock.Minute, Kind = EncounterKind.TownVisit, Biome = "town",
                PlayerInvolved = true, PlayerSide = BattleSide.Attacker, Mission = mission, AttemptCounter = 1,
                ExpectedRevision = State.Revision, BattleMapId = map.Id, Phase = EncounterPhase.Preparing };
            enc.CurrentAttemptId = enc.Id + "#1";
            var m = new BattleManifest { EncounterId = enc.Id, AttemptId = enc.CurrentAttemptId };
            // Combatant Ids run 1, 2, 3 in insertion order: the player hero first when withHero is
            // set, then mine, then theirs, then the hidden local.
            if (withHero) m.Combatants.Add(new Combatant { Id = 1, Side = BattleSide.Attacker, PartyId = State.PlayerPartyId,
                UnitId = ph.UnitId, HeroId = ph.Id,
                Loadout = Campaign.CopyHeroLoadout(ph.Loadout),
                EquipmentStats = ph.Loadout != null ? C.HeroEquipmentStats(ph, null) : null,
                Role = hero.Role, Tier = hero.Tier, Slots = 1, Workload = hero.Workload, Group = "visit.hero" });
            // A source hero's loadout is copied only when the unit chosen is that hero's own; a
            // substituted unit gets none.
            foreach (var (group, unit, src) in mine) m.Combatants.Add(new Combatant { Id = m.Combatants.Count + 1,
                Side = BattleSide.Attacker, PartyId = "", UnitId = unit.Id, HeroId = "",
                Loadout = src != null && unit.Id == src.UnitId ? Campaign.CopyHeroLoadout(src.Loadout) : null,
                Role = unit.Role, Tier = unit.Tier, Slots = 1, Workload = unit.Workload, Group = group });
            // Counts the player hero too when added.
            int myCount = m.Combatants.Count;
            foreach (var (group, unit) in theirs) m.Combatants.Add(new Combatant { Id = m.Combatants.Count + 1,
                Side = BattleSide.Defender, PartyId = "", UnitId = unit.Id, HeroId = "",
                Role = unit.Role, Tier = unit.Tier, Slots = 1, Workload = unit.Workload, Group = group });
            // One hidden local on the defending side.
            var pull = C.TownVisitLocal(s, hero);
            // The hidden local always adds one defender, so the defending side is never empty.
            m.Combatants.Add(new Combatant { Id = m.Combatants.Count + 1, Side = BattleSide.Defender, PartyId = "",
                UnitId = pull.Id, HeroId = "", Role = pull.Role, Tier = pull.Tier, Slots = 1, Workload = pull.Workload, Group = "visit.hidden" });
            int theirCount = m.Combatants.Count - myCount;
            // The allowances equal the whole sides, so everyone can be on the field at once.
            // Example: you and two companions against a leader, five thugs and the local give a
            // budget of 3 + 7 = 10.
            m.AttackerAllowance = myCount; m.DefenderAllowance = theirCount; m.Budget = myCount + theirCount;
            enc.Manifest = m;
            return new BattlePlan {
                Encounter = enc, Manifest = m, Budget = myCount + theirCount,
                PlayerSide = BattleSide.Attacker, PlayerSideAllowance = myCount, EnemySideAllowance = theirCount,
                Map = map, MapIsStandIn = false,
                Config = ReinforcementConfig.FromRules(Rules, myCount + theirCount),
                SuggestedInitial = m.Combatants.Where(c => c.Side == BattleSide.Attacker).Select(c => c.Id).ToList(),
                EnemyInitial = m.Combatants.Where(c => c.Side == BattleSide.Defender).Select(c => c.Id).ToList() };
        }

        /// <summary>
        /// Stages an execution as a fight: the condemned, plus the hidden local, defend, and the
        /// crowd, guards and perhaps an executioner stand with you.
        /// </summary>
        public BattlePlan PrepareExecutionScene(string heroId, bool inDungeon)
        {
            var why = C.ExecuteReason(heroId, inDungeon);
            if (why.Length > 0) throw new InvalidOperationException(why);
            var condemned = State.Heroes.Get(heroId);
            var party = State.PlayerParty;
            // Held in the town or castle you are in, or else the nearest one. A guard serves as executioner
            // when you can't do it yourself.
            var s = C.CurrentSettlement();
            // Away from a town or castle, the one nearest the party is used, ties broken by Id.
            if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle))
                s = State.Settlements.Where(t => t.Type == SettlementType.Town || t.Type == SettlementType.Castle)
                    .OrderBy(t => Vec2.Distance(t.Position, party.Position)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
            if (s == null) throw new InvalidOperationException("There is no town or castle to hold it in.");
            var hero = State.PlayerHero;
            var pull = C.TownVisitLocal(s, C.UnitDef(hero.UnitId));
            var mine = new List<(string, UnitDef, Hero)>();
            // An executioner is added exactly when the player hero is left out of the plan, by the
            // same two conditions passed to CrimePlan below.
            if (!hero.CanFight || !Campaign.WalksTheStreets(C.UnitDef(hero.UnitId))) mine.Add(("visit.executioner", CrimeGuardUnit(s), null));
            var ground = new Random(Campaign.StableSeed("crowd:" + s.Id));
            var crowd = TownCivilians.Select(c => C.UnitDef(c.UnitId)).Where(Campaign.WalksTheStreets).ToList();
            if (crowd.Count == 0) crowd.Add(pull);
            // Sixteen onlookers, and every fifth one (i = 4, 9, 14) is a guard, so three guards
            // and thirteen civilians. The seed is per settlement, so the same crowd gathers each
            // time.
            for (int i = 0; i < 16; i++) mine.Add(("visit.crowd", i % 5 == 4 ? CrimeGuardUnit(s) : crowd[ground.Next(crowd.Count)], null));
            var theirs = new List<(string, UnitDef)> { (TownVisitRoles.Named("visit.condemned", condemned.Id),
                Campaign.WalksTheStreets(C.UnitDef(condemned.UnitId)) ? C.UnitDef(condemned.UnitId) : pull) };
            // The mission holds the hero, where they are held and the place; only the first two
            // are read back.
            var plan = CrimePlan(s, "execution:" + condemned.Id + ":" + (inDungeon ? "dungeon" : "party") + ":" + s.Id,
                mine, theirs, hero.CanFight && Campaign.WalksTheStreets(C.UnitDef(hero.UnitId)));
            // The condemned is found by group prefix rather than exact group name, then given a
            // copy of their own loadout.
            var doomed = plan.Manifest.Combatants.FirstOrDefault(c => c.Side == BattleSide.Defender && c.Group.StartsWith("visit.condemned", StringComparison.Ordinal));
            if (doomed != null) doomed.Loadout = Campaign.CopyHeroLoadout(condemned.Loadout);
            return plan;
        }

        /// <summary>
        /// Dispatches on the mission prefix. Ceremony and execution missions resolve before the
        /// settlement check, while prison and alley outcomes need the player still in town.
        /// </summary>
        public CommandResult CompleteCrimeMission(string mission, CrimeMissionResult r)
        {
            if (string.IsNullOrEmpty(mission) || r == null) return CommandResult.Fail("Nothing happened.");
            if (mission.StartsWith("ceremony:", StringComparison.Ordinal)) return CommandResult.Success("");
            if (mission.StartsWith("execution:", StringComparison.Ordinal))
            {
                // execution:hero:dungeon-or-party:place.
                var p = mission.Split(':'); if (p.Length < 3) return CommandResult.Fail("Nothing happened.");
                // Any third field other than "dungeon" counts as held by the party.
                return C.ExecutePrisoner(p[1], p[2] == "dungeon");
            }
            var s = C.CurrentSettlement();
            if (s == null) return CommandResult.Fail("You've left the town.");
            var faction = C.CrimeFactionOf(s);
            if (mission.StartsWith("prison:", StringComparison.Ordinal))
            {
                // Substring(7) drops the "prison:" prefix.
                var wanted = State.Heroes.Get(mission.Substring(7));
                // Each guard struck down costs 3 crime whatever the outcome; four down adds 12
                // before any other charge.
                if (r.GuardsDowned > 0) C.AddCrime(faction, 3 * r.GuardsDowned, r.GuardsDowned + " of the guards struck down in " + s.Name, s.Id);
                // Defeat is checked before success, so a fallen hero is captured even if Success
                // is also set.
                if (r.HeroDown)
                {
                    C.AddCrime(faction, 12, "trying to break " + (wanted?.Name ?? "a prisoner") + " out of " + s.Name, s.Id);
                    CapturePlayerInDungeon(s);
                    return CommandResult.Fail("The guards overpower you. You wake in a cell in " + s.Name + "'s dungeon; your party has scattered.");
                }
                // Success counts only while the prisoner is still a captive here; otherwise the
                // result falls through to the alarm and quiet-exit cases.
                if (r.Success && wanted != null && wanted.State == HeroState.Captive && wanted.CaptorSettlementId == s.Id)
                {
                    C.AddCrime(faction, 25, "breaking " + wanted.Name + " out of " + s.Name, wanted.Id, s.Id);
                    C.TrainRoguery(60);
                    OutcomeCommitter.ReleaseHero(C, wanted, "broken out of " + s.Name + " by you");
                    // One of your own clan rejoins your party; anyone else makes for home, and their clan
                    // remembers it.
                    string homeLine;
                    if (wanted.ClanId == State.PlayerClanId && wanted.State == HeroState.Active)
                    {
                        // The freed hero is taken off every party's hero list first, so joining
                        // yours leaves no entry elsewhere.
                        foreach (var p in State.Parties) p.Troops.Heroes.Remove(wanted.Id);
                        C.JoinCompanionToPlayerParty(wanted); homeLine = wanted.Name + " is back with your party.";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(wanted.ClanId)) C.AdjustClanRelation(State.PlayerClanId, wanted.ClanId, 15);
                        homeLine = wanted.Name + " thanks you and makes for home. " + (State.Clans.Get(wanted.ClanId)?.Name ?? "Their clan") + " will not forget it.";
                    }
                    // A successful break always ends the visit: any disguise is dropped and the
                    // party leaves town.
                    State.Crime.DisguisedSettlementId = ""; C.LeaveSettlementInternal(State.PlayerParty); C.UpdatePlayerTimeStates();
                    State.AddLog(LogCategory.Captivity, "You broke " + wanted.Name + " out of " + s.Name + ".", wanted.Id, s.Id);
                    State.Touch();
                    return CommandResult.Success("You slip out of " + s.Name + " with " + wanted.Name + " before the alarm spreads. " + homeLine);
                }
                if (r.Alarm)
                {
                    C.AddCrime(faction, 12, "trying to break " + (wanted?.Name ?? "a prisoner") + " out of " + s.Name, s.Id);
                    // In disguise, the alarm gives you away and you flee the town.
                    if (C.InDisguise) { State.Crime.DisguisedSettlementId = ""; C.LeaveSettlementInternal(State.PlayerParty); C.UpdatePlayerTimeStates();
                        return CommandResult.Fail("The alarm is up and your disguise with it: you flee " + s.Name + "."); }
                    return CommandResult.Fail("The alarm was raised. " + (wanted?.Name ?? "The prisoner") + " is still in the cells.");
                }
                // No defeat, no valid success and no alarm: nothing is charged beyond guards
                // struck down.
                return CommandResult.Success("You leave the gaol be, for now.");
            }
            if (mission.StartsWith("alley:", StringComparison.Ordinal))
            {
                // Substring(6) drops the "alley:" prefix.
                var a = Alley(mission.Substring(6));
                if (a == null) return CommandResult.Fail("That alley is gone.");
                if (r.HeroDown)
                {
                    // Beaten: the gang takes a tenth of your gold, at most 500, and leaves you hurt.
                    long gold = State.PlayerClan?.Gold ?? 0;
                    // Example: 3,000 gold loses 300, 8,000 loses the capped 500, and under 10 gold
                    // loses nothing; negative gold counts as zero.
                    long stolen = Math.Min(500, Math.Max(0, gold / 10));
                    if (stolen > 0) State.Transact(State.PlayerClan, -stolen, LedgerAccount.Other, "Robbed by " + a.GangName + " in " + s.Name, false);
                    State.PlayerHero.Health = Math.Min(State.PlayerHero.Health, 0.3);
                    State.Touch();
                    return CommandResult.Fail(a.GangName.Substring(0, 1).ToUpperInvariant() + a.GangName.Substring(1) + " beat you senseless and empty your purse" + (stolen > 0 ? " (" + stolen.ToString("N0") + " denars)" : "") + ".");
                }
                if (r.Success)
                {
                    var old = a.GangName;
                    // Won alleys start with no overseer, so they pay nothing until one is
                    // assigned. They get five days of grace, and the beaten gang's name and leader
                    // stay on the record.
                    a.OwnerClanId = State.PlayerClanId; a.OverseerHeroId = ""; a.TakenDay = State.Clock.Day;
                    a.ChallengeDay = State.Clock.Day + 5;
                    C.TrainRoguery(40);
                    State.AddLog(LogCategory.Info, "You took " + a.Name + " in " + s.Name + " from " + old + ".", s.Id);
                    State.Touch();
                    return CommandResult.Success(a.GangLeaderName + " yields. " + a.Name + " is yours: put a companion in charge of it to collect its takings.");
                }
                // Neither beaten nor victorious: the alley stays with its gang.
                return CommandResult.Success("You leave " + a.Name + " to " + a.GangName + ", for now.");
            }
            return CommandResult.Fail("Nothing happened.");
        }

        internal void CapturePlayerInDungeon(Settlement s)
        {
            // The player is held in the settlement's dungeon rather than by a party.
            var p = State.PlayerHero;
            var party = State.PlayerParty;
            // Disguise and gate state are cleared first, so the captive player is no longer
            // counted as disguised or at a gate.
            State.Crime.DisguisedSettlementId = ""; State.Crime.GateSettlementId = "";
            // The party leaves the settlement while it still exists, before it is disbanded below.
            if (party?.State == PartyState.InSettlement) C.LeaveSettlementInternal(party);
            // Clear the player's roles and governorships and take them out of the party.
            C.ClearHeroRoleAssignments(p.Id);
            C.ClearHeroGovernorAssignments(p.Id);
            party?.Troops.Heroes.Remove(p.Id);
            p.PartyId = ""; p.SettlementId = "";
            p.State = HeroState.Captive; p.CaptorPartyId = ""; p.CaptorSettlementId = s.Id;
            p.CaptiveSinceMinute = State.Clock.Minute;
            // Keeps the player from being listed twice among the settlement's prisoners.
            if (!s.Prisoners.Heroes.Contains(p.Id)) s.Prisoners.Heroes.Add(p.Id);
            State.Player.Activity = PlayerActivity.Captive; State.Player.CaptorPartyId = "";
            State.Player.CaptorSettlementId = s.Id; State.Player.CaptiveSinceMinute = State.Clock.Minute;
            // Captivity lasts at most the rules' limit for captive lords.
            State.Player.CaptivityMaxDays = Rules.LordMaxCaptivityDays;
            if (party != null && party.State != PartyState.Destroyed)
            {
                // Troops, prisoners, cargo and food are all lost; a party already destroyed is
                // left as it is.
                party.Troops.Stacks.Clear(); party.Prisoners.Stacks.Clear(); party.Cargo.Clear(); party.Food = 0;
                party.State = PartyState.Disbanded; C.ClearOrder(party);
            }
            State.AddLog(LogCategory.Captivity, "You were thrown into the dungeon of " + s.Name + ".", s.Id);
            C.Raise(CampaignEventKind.Captured, "You have been thrown into the dungeon of " + s.Name + ".", true, s.Id);
            // Runs after disbanding, so companions who were in the party are dealt with as
            // separated.
            C.RecoverSeparatedCompanions();
            State.Touch();
        }
    }
}
