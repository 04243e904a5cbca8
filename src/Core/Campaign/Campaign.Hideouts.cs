/*
 * Keeps the campaign's bandit camps: one record per hideout settlement holds its gang party,
 * chief, stage and resettle day inside the shared campaign state. Hourly checks let the player's
 * party find nearby camps, and daily checks rebuild, grow and heal gangs and move new gangs into
 * abandoned camps. An assault runs as a HideoutRaid encounter: the checks, the squad choice, then
 * BeginHideoutEncounter. When the gang falls, the record enters the "chief" stage. The prompt
 * choice then starts a second encounter or clears the camp, and CompleteHideoutRaid or
 * CancelHideoutEncounter settles each stage. Random draws come from streams keyed by camp id plus
 * generation or day, so a given seed repeats its results.
 */
namespace TabsBannerlord.Core.Campaign
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using TabsBannerlord.Core.Battle;
    using TabsBannerlord.Core.Common;
    using TabsBannerlord.Core.Content;
    using TabsBannerlord.Core.State;
    using TabsBannerlord.Core.World;

    /// <summary>
    /// Bandit hideouts to clear, the gangs that hold them and their chiefs.
    /// </summary>
    internal sealed class HideoutsSystem
    {
        /// <summary>
        /// The host campaign, which owns the state and the shared helpers (unit defs, skills,
        /// events) that every method here reaches through.
        /// </summary>
        readonly Campaign C;
        internal HideoutsSystem(Campaign host) { C = host; }

        NavGrid Nav { get { return C.Nav; } }

        static string[] OutlawChiefNames { get { return Campaign.OutlawChiefNames; } }

        CampaignState State { get { return C.State; } }


        /// <summary>
        /// Fills every null collection so later code can iterate records, squads and joined legends
        /// without null checks, and seeds records once, guarded by Started. State.Touch is called
        /// only when something was created or started.
        /// </summary>
        public void EnsureHideoutFields()
        {
            var changed = false;
            if (State.Hideouts == null) { State.Hideouts = new HideoutsState(); changed = true; }
            var h = State.Hideouts;
            if (h.Records == null) { h.Records = new List<HideoutRecord>(); changed = true; }
            foreach (var r in h.Records)
            {
                if (r.SquadTroops == null) { r.SquadTroops = new SortedDictionary<string, int>(StringComparer.Ordinal); changed = true; }
                if (r.SquadHeroes == null) { r.SquadHeroes = new List<string>(); changed = true; }
            }
            if (State.Legends == null) { State.Legends = new LegendsState(); changed = true; }
            if (State.Legends.Joined == null) { State.Legends.Joined = new SortedSet<string>(StringComparer.Ordinal); changed = true; }
            if (!h.Started)
            {
                h.Started = true;
                // Settlements are sorted by Id so records are created, and gang ids allocated, in
                // the same order on every run. A settlement that already has a record is skipped,
                // so no camp gets two.
                foreach (var s in State.Settlements.Where(x => x.Type == SettlementType.Hideout).OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
                {
                    if (h.Records.Any(r => r.SettlementId == s.Id)) continue;
                    var rec = new HideoutRecord { SettlementId = s.Id };
                    h.Records.Add(rec);
                    // An active camp gets its gang at once. An inactive one waits 28 days from
                    // today, for example day 10 gives ResettleDay 38, after which DailyHideouts
                    // moves a gang in.
                    if (s.HideoutActive) { MoveInGang(rec, s); }
                    else { rec.ResettleDay = State.Clock.Day + 28; }
                }
                changed = true;
            }
            if (changed) State.Touch();
        }

        /// <summary>The record for a camp, or null for anything that isn't one.</summary>
        public HideoutRecord Hideout(string settlementId)
        {
            var h = State.Hideouts;
            if (h == null || h.Records == null) return null;
            return h.Records.FirstOrDefault(r => r.SettlementId == settlementId);
        }

        /// <summary>Whether the camp's existence is known (scouts found it, or full info is on).</summary>
        public bool HideoutKnown(Settlement s)
        {
            // Null settlements and non-hideouts count as known, so callers can filter mixed
            // settlement lists with this check. A hideout with no record also counts as known;
            // only a record with Found false hides one.
            if (s == null || s.Type != SettlementType.Hideout) return true;
            if (State.Settings.FullInformation) return true;
            var rec = Hideout(s.Id);
            return rec == null || rec.Found;
        }

        public bool HideoutKnown(string settlementId) { return HideoutKnown(State.Settlements.Get(settlementId)); }

        /// <summary>
        /// Installs a fresh gang and chief in a camp. It does nothing when the camp's bandit clan
        /// is missing or has no troop list, and the camp then stays as it was.
        /// </summary>
        internal void MoveInGang(HideoutRecord rec, Settlement s)
        {
            var clan = State.Clans.Get(s.BanditClanId);
            if (clan == null || clan.BanditTroops == null || clan.BanditTroops.Count == 0) return;
            // Generation goes up before the stream is built, so each new gang in the same camp
            // draws a different size, troop mix and chief. ClearHideout and the chief's bodyguards
            // key their streams on the same generation.
            rec.Generation++;
            var stream = new RandomStream("hideout|" + s.Id + "|" + rec.Generation.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
            var p = new Party
            {
                Id = State.Ids.Allocate("gang"),
                Name = "The gang of " + s.Name,
                Kind = PartyKind.Bandit,
                ClanId = clan.Id,
                HomeSettlementId = s.Id,
                Position = s.Position,
                State = PartyState.InSettlement,
                CurrentSettlementId = s.Id,
                Morale = 60,
                AiFrozen = true,
                HideoutGuardOf = s.Id,
                CreatedAtMinute = State.Clock.Minute,
            };
            // Gang size is drawn from Range(12, 23). Each man is then picked by the clan's troop
            // weights; a pick of -1 adds nobody, so the gang can come out smaller than the draw.
            var size = stream.Range(12, 23);
            var weights = clan.BanditTroops.Select(w => w.Weight).ToList();
            for (var i = 0; i < size; i++)
            {
                var idx = stream.PickWeighted(weights);
                if (idx >= 0) p.Troops.Add(clan.BanditTroops[idx].Unit, 1, 0, 0);
            }
            State.Parties.Add(p);
            rec.GuardPartyId = p.Id;
            // These reset the record to a plain guarded camp: no chief stage pending, ResettleDay
            // -1 so DailyHideouts won't resettle it, and no squad left from an earlier raid.
            rec.Stage = "";
            rec.ResettleDay = -1;
            rec.SquadTroops.Clear();
            rec.SquadHeroes.Clear();
            // Chiefs already leading another guarded camp are collected here, so the same legend
            // doesn't hold two camps at once.
            var taken = new HashSet<string>(State.Hideouts.Records.Where(r => !ReferenceEquals(r, rec) && r.GuardPartyId.Length > 0).Select(r => r.ChiefUnitId), StringComparer.Ordinal);
            // The chief pool is the legend chiefs whose unit definition exists and who have not
            // joined the player. With a 0.55 chance, one of them becomes chief.
            var chiefPool = Legends.Chiefs.Where(l =>
                C.UnitDef(l.Unit) != null && !State.Legends.Joined.Contains(l.Unit) && !taken.Contains(l.Unit)).ToList();
            if (chiefPool.Count > 0 && stream.Chance(0.55))
            {
                var legend = chiefPool[stream.Range(0, chiefPool.Count)];
                rec.ChiefUnitId = legend.Unit;
                rec.ChiefName = C.UnitDef(legend.Unit).Name;
            }
            else
            {
                // Otherwise the chief is the clan's strongest troop type: highest Tier, then
                // highest TabsCost, then the lowest Id to break ties. It falls back to the first
                // listed troop if no unit definition resolves, and takes a random outlaw name.
                var top = clan.BanditTroops.Select(w => C.UnitDef(w.Unit)).Where(u => u != null)
                    .OrderByDescending(u => u.Tier).ThenByDescending(u => u.TabsCost).ThenBy(u => u.Id, StringComparer.Ordinal).FirstOrDefault();
                rec.ChiefUnitId = (top == null) ? clan.BanditTroops[0].Unit : top.Id;
                rec.ChiefName = OutlawChiefNames[stream.Range(0, OutlawChiefNames.Length)];
            }
            s.HideoutActive = true;
        }

        /// <summary>
        /// Returns the legend only when its route is Chief, so a legend unit that is not a chief is
        /// treated as a plain bandit. A null record or null ChiefUnitId is looked up as "".
        /// </summary>
        internal LegendDef ChiefLegend(HideoutRecord rec)
        {
            var legend = Legends.For(rec == null ? "" : rec.ChiefUnitId ?? "");
            return (legend != null && legend.Route == LegendRoute.Chief) ? legend : null;
        }

        /// <summary>One line on who holds the camp.</summary>
        public string HideoutChiefDescription(string settlementId)
        {
            var rec = Hideout(settlementId);
            if (rec == null || rec.ChiefUnitId.Length == 0) return "";
            var legend = ChiefLegend(rec);
            // A plain chief reads as name plus lower-cased unit name, for example "Name, a forest
            // bandit"; "bandit" is used when the unit def is missing. A legend chief uses its
            // Story text instead.
            if (legend == null) return rec.ChiefName + ", a " + (C.UnitDef(rec.ChiefUnitId)?.Name ?? "bandit").ToLowerInvariant();
            return rec.ChiefName + ", " + legend.Story;
        }

        /// <summary>
        /// Each hour, while the player's party is on the map and the player isn't captive, every
        /// unfound camp in range may be discovered.
        /// </summary>
        internal void HourlyHideouts()
        {
            var p = State.PlayerParty;
            if (State.Hideouts == null || p == null || p.State != PartyState.Active || State.Player.Activity == PlayerActivity.Captive) return;
            var undiscovered = State.Hideouts.Records.Where(r => !r.Found).ToList();
            if (undiscovered.Count == 0) return;
            // The search radius is 70% of sight range, but at least 2.5. Sight 5 gives 3.5; sight
            // 3 gives 2.1, which rises to 2.5.
            var radius = Math.Max(2.5, C.SightRange(p) * 0.7);
            var scout = C.BestScout();
            // Records are visited in Id order because all rolls share the "discoveries" stream, so
            // the order fixes which camp gets which draw.
            foreach (var rec in undiscovered.OrderBy(r => r.SettlementId, StringComparer.Ordinal))
            {
                var s = State.Settlements.Get(rec.SettlementId);
                if (s == null || Vec2.Distance(s.Position, p.Position) > radius) continue;
                // The chance grows with the best scouting skill and is capped at 0.95. Scout 50
                // gives 0.35 + 0.2 = 0.55, and scout 150 reaches the cap. Each camp in range rolls
                // separately, every hour, until found.
                var chance = Math.Min(0.95, 0.35 + scout / 250.0);
                if (!State.Random.Get("discoveries").Chance(chance)) continue;
                rec.Found = true;
                rec.FoundMinute = State.Clock.Minute;
                // Every discovery, active or abandoned, grants 20 scouting experience to the
                // player hero.
                C.GrantSkillExperience(State.PlayerHero, "scouting", 20, true);
                var text = s.HideoutActive
                    ? "Your scouts found a bandit hideout: " + s.Name + ". It is marked on your map."
                    : "Your scouts found an abandoned bandit camp: " + s.Name + ".";
                State.AddLog(LogCategory.Travel, text, s.Id);
                C.Raise(CampaignEventKind.Info, text, false, s.Id);
                State.Touch();
            }
        }

        public CommandResult DeveloperRevealHideouts()
        {
            if (!State.DeveloperTools) return CommandResult.Fail("Developer tools were not enabled when this campaign was created.");
            // Runs the one-time seeding first, so this works even before any hideout records
            // exist.
            if (State.Hideouts == null || !State.Hideouts.Started) EnsureHideoutFields();
            var n = 0;
            foreach (var rec in State.Hideouts.Records.Where(x => !x.Found))
            {
                rec.Found = true;
                rec.FoundMinute = State.Clock.Minute;
                n++;
            }
            State.Touch();
            return CommandResult.Success("Developer: " + n + " hideouts revealed.");
        }

        /// <summary>
        /// Squad cap: 8, plus 2 per clan tier, plus Tactics / 30 with integer division, never above
        /// 24. Tier 2 and Tactics 90 give 8 + 4 + 3 = 15; tier 6 and Tactics 300 give 30, capped to
        /// 24.
        /// </summary>
        public int HideoutSquadLimit()
        {
            var tier = Campaign.ClanTier(State.PlayerClan);
            return Math.Min(24, 8 + 2 * tier + C.Skill("tactics") / 30);
        }

        /// <summary>The camp the player's party is standing at (within talking distance), or null.</summary>
        public Settlement HideoutHere()
        {
            var p = State.PlayerParty;
            if (p == null || p.State != PartyState.Active) return null;
            // Only known camps within 2.0 of the party count, the nearest first and Id breaking
            // ties. The same 2.0 distance is required by HideoutAssaultReason.
            return State.Settlements.Where(s => s.Type == SettlementType.Hideout && HideoutKnown(s)
                && Vec2.Distance(s.Position, p.Position) <= 2.0).OrderBy(s => Vec2.Distance(s.Position, p.Position))
                    .ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>Why an assault on the camp can't start right now, or "".</summary>
        public string HideoutAssaultReason(string settlementId)
        {
            // The checks run in order and return the first failure, so the camp's own state is
            // reported before anything about the player's party.
            var s = State.Settlements.Get(settlementId);
            var rec = Hideout(settlementId);
            if (s == null || rec == null || s.Type != SettlementType.Hideout) return "That is not a bandit camp.";
            if (!HideoutKnown(s)) return "You haven't found that camp.";
            if (!s.HideoutActive) return s.Name + " is abandoned. A new gang will move in before long.";
            if (rec.Stage == "chief") return "The chief of " + s.Name + " waits for your answer.";
            var guard = State.Parties.Get(rec.GuardPartyId);
            // A guard that is missing, destroyed or has no one able to fight blocks the assault.
            // After a lost chief fight the guard can be the chief's leftover party, and it may be
            // empty.
            if (guard == null || guard.State == PartyState.Destroyed || C.PartyCombatants(guard) == 0) return "Nobody is home at " + s.Name + " just now.";
            // A non-empty EncounterId means the gang is already engaged, for example in the
            // player's raid still in progress.
            if (!string.IsNullOrEmpty(guard.EncounterId)) return "The gang of " + s.Name + " is already fighting.";
            var blocked = C.QuestActionReason();
            if (blocked.Length > 0) return blocked;
            var party = State.PlayerParty;
            if (party.State != PartyState.Active) return "Leave the settlement first.";
            // A party marching in the clan army may assault only when it leads the army.
            if (C.ClanArmyContains(party.Id) && State.ClanArmy?.LeaderPartyId != party.Id) return "You're marching with an army; its leader decides where it goes.";
            if (Vec2.Distance(party.Position, s.Position) > 2.0) return "Travel to " + s.Name + " first.";
            if (C.PartyCombatants(party) == 0) return "Nobody in your party is fit to fight.";
            return "";
        }

        /// <summary>Player-facing estimate of the gang's size (scouting skill sharpens it).</summary>
        public string HideoutGangEstimate(string settlementId)
        {
            // Rec may be null; the guard is then looked up by "" and the result is "Nobody is
            // home."
            var rec = Hideout(settlementId);
            var guard = State.Parties.Get(rec == null ? "" : rec.GuardPartyId ?? "");
            if (guard == null || guard.State == PartyState.Destroyed) return "Nobody is home.";
            var exact = C.PartyCombatants(guard);
            var scout = C.BestScout();
            // At scout 60 or more the exact count and the full chief description are shown. Below
            // that the count is a range: ±3 from 30, ±6 under 30, with the low end at least 1.
            // Exact 4 with scout 20 reads "Between 1 and 10"; the chief's name appears only from
            // 30.
            if (scout >= 60) return exact + " outlaws, led by " + HideoutChiefDescription(settlementId) + ".";
            var fuzz = scout >= 30 ? 3 : 6;
            var low = Math.Max(1, exact - fuzz);
            var high = exact + fuzz;
            return "Between " + low + " and " + high + " outlaws" + (scout >= 30 ? ", led by " + rec.ChiefName : "") + ".";
        }

        /// <summary>The default pick: fit heroes first, then the best soldiers, up to the limit.</summary>
        public void SuggestHideoutSquad(out SortedDictionary<string, int> troops, out List<string> heroes)
        {
            troops = new SortedDictionary<string, int>(StringComparer.Ordinal);
            heroes = new List<string>();
            var party = State.PlayerParty;
            if (party == null) return;
            var limit = HideoutSquadLimit();
            // The player hero is put first, then other heroes by Id. Heroes who can't fight are
            // skipped, and heroes alone may fill the whole limit.
            foreach (var id in party.Troops.Heroes.OrderBy(x => x == State.PlayerHeroId ? 0 : 1).ThenBy(x => x, StringComparer.Ordinal))
            {
                var h = State.Heroes.Get(id);
                if (h == null || !h.CanFight || heroes.Count >= limit) continue;
                heroes.Add(id);
            }
            // The rest of the limit goes to healthy troops: the highest Tier first, then the
            // highest TabsCost, then Id. Limit 12 with 2 heroes leaves 10; a tier-4 stack of 6
            // takes 6, and a tier-3 stack of 8 takes the last 4.
            var room = limit - heroes.Count;
            foreach (var s in party.Troops.Stacks.Where(x => x.Healthy > 0)
                .OrderByDescending(x => C.UnitDef(x.UnitId)?.Tier ?? 1)
                .ThenByDescending(x => C.UnitDef(x.UnitId)?.TabsCost ?? 0)
                .ThenBy(x => x.UnitId, StringComparer.Ordinal))
            {
                if (room <= 0) break;
                var take = Math.Min(room, s.Healthy);
                troops[s.UnitId] = take;
                room -= take;
            }
        }

        /// <summary>
        /// Returns "" when the chosen squad is valid, or the first problem found. Troops and heroes
        /// are counted together against HideoutSquadLimit.
        /// </summary>
        public string HideoutSquadReason(IDictionary<string, int> troops, IList<string> heroes)
        {
            var party = State.PlayerParty;
            if (party == null) return "You have no party.";
            var men = 0;
            foreach (var kv in troops ?? new Dictionary<string, int>())
            {
                if (kv.Value < 0) return "A squad cannot hold fewer than none.";
                // Zero counts are ignored rather than rejected, so a squad map may keep unit rows
                // set to 0.
                if (kv.Value == 0) continue;
                var stack = party.Troops.Find(kv.Key);
                // Each count is checked against the healthy men of that unit in the player's
                // party, not the total.
                if (stack == null || stack.Healthy < kv.Value) return "You do not have " + kv.Value + " healthy " + (C.UnitDef(kv.Key)?.Name ?? kv.Key) + ".";
                men += kv.Value;
            }
            foreach (var h in heroes ?? new List<string>())
            {
                var hero = State.Heroes.Get(h);
                if (hero == null || !party.Troops.Heroes.Contains(h)) return "That hero isn't in your party.";
                if (!hero.CanFight) return hero.Name + " is too hurt to fight.";
                men++;
            }
            if (men == 0) return "Choose who goes in.";
            var limit = HideoutSquadLimit();
            if (men > limit) return "At most " + limit + " can go in (clan tier and Tactics raise this).";
            return "";
        }

        public CommandResult StartHideoutAssault(string settlementId, IDictionary<string, int> troops, IList<string> heroes)
        {
            // The squad is checked only after the camp and party pass, so an unreachable camp is
            // reported before any squad problem. After both pass, the record and its guard party
            // exist.
            var reason = HideoutAssaultReason(settlementId);
            if (reason.Length == 0) reason = HideoutSquadReason(troops, heroes);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var s = State.Settlements.Get(settlementId);
            var rec = Hideout(settlementId);
            var defenders = State.Parties.Get(rec.GuardPartyId);
            var enc = BeginHideoutEncounter(s, defenders, "gang", troops, heroes);
            C.Raise(CampaignEventKind.EncounterStarted, "Your squad creeps up on " + s.Name + ".", true, enc.Id, s.Id);
            return CommandResult.Success("");
        }

        /// <summary>
        /// Starts a raid encounter for either stage. The stage string is stored on the encounter,
        /// and CompleteHideoutRaid and CancelHideoutEncounter read it to decide what the result
        /// means.
        /// </summary>
        internal Encounter BeginHideoutEncounter(Settlement s, Party defenders, string stage,
            IDictionary<string, int> troops, IList<string> heroes)
        {
            var player = State.PlayerParty;
            var enc = new Encounter
            {
                Id = State.Ids.Allocate("enc"),
                CreatedAtMinute = State.Clock.Minute,
                Kind = EncounterKind.HideoutRaid,
                Position = s.Position,
                Biome = Nav.TerrainAt(s.Position).Biome,
                InitiatorPartyId = player.Id,
                HideoutId = s.Id,
                HideoutStage = stage,
            };
            // Only positive troop counts are copied, and each hero is added once even if listed
            // twice.
            foreach (var kv in troops ?? new Dictionary<string, int>())
                if (kv.Value > 0) enc.SquadTroops[kv.Key] = kv.Value;
            foreach (var h in heroes ?? new List<string>())
                if (!enc.SquadHeroes.Contains(h)) enc.SquadHeroes.Add(h);
            enc.AttackerParties.Add(player.Id);
            enc.DefenderParties.Add(defenders.Id);
            State.Encounters.Add(enc);
            C.ClearOrder(player);
            // Both sides are marked Engaged with the encounter id. HideoutAssaultReason and
            // DailyHideouts read that id to leave a fighting gang alone.
            foreach (var p in new[] { player, defenders })
            {
                p.State = PartyState.Engaged;
                p.EncounterId = enc.Id;
            }
            enc.PlayerInvolved = true;
            enc.PlayerSide = BattleSide.Attacker;
            // The player is put into the encounter here. HideoutChiefPending stays empty while the
            // activity is InEncounter, so the chief prompt can't appear mid-fight.
            State.Player.PendingEncounterId = enc.Id;
            State.Player.Activity = PlayerActivity.InEncounter;
            C.UpdatePlayerTimeStates();
            State.Touch();
            return enc;
        }

        /// <summary>A gang party goes back to its camp.</summary>
        internal void ReturnGangHome(Party p, Settlement s)
        {
            // A destroyed or disbanded party is left alone. Any other party is put back as the
            // frozen, settled guard of the camp.
            if (p == null || s == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded) return;
            p.State = PartyState.InSettlement;
            p.CurrentSettlementId = s.Id;
            p.Position = s.Position;
            p.EncounterId = "";
            p.HideoutGuardOf = s.Id;
            p.HomeSettlementId = s.Id;
            p.AiFrozen = true;
            p.DisengagedUntilMinute = 0;
            C.ClearOrder(p);
        }

        /// <summary>
        /// Handles a raid that ends without a result. Walking away from a chief fight lets the
        /// chief flee and clears the camp as not beaten (4 renown). An unfinished gang raid sends
        /// the gang home, unchanged.
        /// </summary>
        internal void CancelHideoutEncounter(Encounter enc)
        {
            if (enc == null || enc.Kind != EncounterKind.HideoutRaid) return;
            var s = State.Settlements.Get(enc.HideoutId);
            var rec = Hideout(enc.HideoutId);
            var chiefParty = enc.DefenderParties.Select(id => State.Parties.Get(id)).FirstOrDefault(p => p != null);
            if (enc.HideoutStage == "chief")
            {
                if (chiefParty != null) OutcomeCommitter.DestroyParty(C, chiefParty, "the chief fled");
                if (rec != null && s != null) ClearHideout(rec, s, false, rec.ChiefName + " slipped away while you hesitated.");
            }
            else ReturnGangHome(chiefParty, s);
        }

        internal void CompleteHideoutRaid(Encounter enc, BattleResult result, BattleReport report)
        {
            if (enc == null || enc.Kind != EncounterKind.HideoutRaid || string.IsNullOrEmpty(enc.HideoutId)) return;
            var s = State.Settlements.Get(enc.HideoutId);
            var rec = Hideout(enc.HideoutId);
            if (s == null || rec == null) return;
            var won = report != null && report.PlayerWon;
            var defender = enc.DefenderParties.Select(id => State.Parties.Get(id)).FirstOrDefault(p => p != null);
            // A chief-stage result settles the camp and returns, so the gang-stage code below
            // never runs for it.
            if (enc.HideoutStage == "chief")
            {
                if (won)
                {
                    // After a chief is beaten, WinOverChief either recruits them or pays their
                    // purse, then ClearHideout pays the hoard. The player gets both texts in the
                    // battle report.
                    if (defender != null && defender.State != PartyState.Destroyed) OutcomeCommitter.DestroyParty(C, defender, "the chief was beaten");
                    var ending = WinOverChief(rec);
                    if (report != null) report.Lines.Add(ending);
                    if (report != null) report.Lines.Add(ClearHideout(rec, s, true, ""));
                }
                else
                {
                    rec.Stage = "";
                    if (defender != null && defender.State != PartyState.Destroyed)
                    {
                        // On a loss, one healthy chief unit is taken out of the chief party and
                        // the rest, the bodyguards, become the camp's guard. After a duel this
                        // leaves a party with no troops, which DailyHideouts can later grow.
                        defender.Troops.RemoveHealthy(rec.ChiefUnitId, 1);
                        ReturnGangHome(defender, s);
                        rec.GuardPartyId = defender.Id;
                    }
                    else rec.GuardPartyId = "";
                    if (report != null) report.Lines.Add(rec.ChiefName + " holds " + s.Name + ".");
                }
                return;
            }
            if (won)
            {
                // On a won gang raid the gang is destroyed and the record enters the chief stage
                // with no guard. The squad that went in is copied onto the record so
                // SurvivingSquad can later tell who is still fit.
                if (defender != null && defender.State != PartyState.Destroyed) OutcomeCommitter.DestroyParty(C, defender, "the gang scattered");
                rec.GuardPartyId = "";
                rec.Stage = "chief";
                rec.SquadTroops.Clear();
                foreach (var kv in enc.SquadTroops) rec.SquadTroops[kv.Key] = kv.Value;
                rec.SquadHeroes = enc.SquadHeroes.ToList();
                if (report != null) report.Lines.Add("The gang of " + s.Name + " is broken. Out of the biggest tent steps their chief: " + HideoutChiefDescription(s.Id) + ".");
            }
            else
            {
                // A lost gang raid sends the gang home as guard. If the gang is gone, the guard
                // link is emptied, and DailyHideouts then raises a new gang of four.
                if (defender != null && defender.State != PartyState.Destroyed) ReturnGangHome(defender, s);
                else rec.GuardPartyId = "";
                if (report != null) report.Lines.Add("The gang still holds " + s.Name + ".");
            }
        }

        /// <summary>Beaten chief: recruitable ones join; others leave their purse.</summary>
        internal string WinOverChief(HideoutRecord rec)
        {
            // A legend chief that exists as a unit and has not joined yet enters the player's
            // party for 5 renown. Adding it to Joined also keeps it out of every later chief pool.
            var legend = ChiefLegend(rec);
            var unit = C.UnitDef(rec.ChiefUnitId);
            if (legend != null && unit != null && !State.Legends.Joined.Contains(legend.Unit) && State.PlayerParty != null && State.PlayerParty.State != PartyState.Disbanded)
            {
                State.PlayerParty.Troops.Add(legend.Unit, 1, 0, 0);
                State.Legends.Joined.Add(legend.Unit);
                State.PlayerClan.Renown += 5;
                var text = rec.ChiefName + " picks themselves up, looks at you for a long moment, and offers you their "
                    + (unit.Role == TroopRole.Monster ? "enormous hand" : "weapon") + ". " + unit.Name + " joins your party.";
                State.AddLog(LogCategory.Recruitment, text, rec.SettlementId);
                return text;
            }
            // A non-legend chief pays 150 + TabsCost / 2, passed through Round10, plus 2 renown;
            // with no unit def the cost is taken as 100. TabsCost 240 gives 150 + 120 = 270.
            var purse = Campaign.Round10(150 + (unit != null ? unit.TabsCost : 100) / 2.0);
            State.Transact(State.PlayerClan, purse, LedgerAccount.Loot, "The purse of " + rec.ChiefName);
            State.PlayerClan.Renown += 2;
            return rec.ChiefName + " is beaten. Their purse holds " + purse + " denars.";
        }

        /// <summary>
        /// Turns the camp abandoned and pays the player. It is reached through release, a fled
        /// chief, or a beaten chief (6 renown instead of 4).
        /// </summary>
        internal string ClearHideout(HideoutRecord rec, Settlement s, bool chiefBeaten, string lead)
        {
            // The stream is keyed by camp and generation, so clearing the same gang always draws
            // the same resettle delay and hoard.
            var stream = new RandomStream("hideout.cleared|" + s.Id + "|" + rec.Generation.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
            s.HideoutActive = false;
            rec.Stage = "";
            rec.GuardPartyId = "";
            rec.SquadTroops.Clear();
            rec.SquadHeroes.Clear();
            rec.ClearedMinute = State.Clock.Minute;
            // The camp becomes eligible again 28 to 43 days on (Range(28, 43)), when DailyHideouts
            // calls MoveInGang.
            rec.ResettleDay = State.Clock.Day + stream.Range(28, 43);
            rec.TimesCleared++;
            // The hoard is 250 plus a draw from Range(0, 350), passed through Round10, and is paid
            // as loot to the player clan.
            var hoard = Campaign.Round10(250 + stream.Range(0, 350));
            State.Transact(State.PlayerClan, hoard, LedgerAccount.Loot, "The hoard of " + s.Name);
            State.PlayerClan.Renown += chiefBeaten ? 6 : 4;
            C.GrantSkillExperience(State.PlayerHero, "tactics", 60, true);
            var thanked = 0;
            // Living notables whose settlement is within 30 of the camp gain 3 relation; notables
            // at other hideouts are skipped. Going in Id order keeps the relation log in a fixed
            // order.
            foreach (var n in (State.Notables ?? new List<NotableState>()).Where(x => x.IsAlive).OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
            {
                var ns = State.Settlements.Get(n.SettlementId);
                if (ns == null || ns.Type == SettlementType.Hideout) continue;
                if (Vec2.Distance(ns.Position, s.Position) > 30) continue;
                C.AdjustNotableRelation(n.Id, 3, "you cleared " + s.Name);
                thanked++;
            }
            var text = (lead.Length > 0 ? lead + " " : "") + s.Name + " is cleared: the gang's hoard of " + hoard + " denars is yours" + (thanked > 0 ? ", and the villages around are grateful" : "") + ".";
            State.AddLog(LogCategory.Battle, text, s.Id);
            C.Raise(CampaignEventKind.Info, text, false, s.Id);
            State.Touch();
            return text;
        }

        /// <summary>
        /// The settlement id of the first camp waiting in the chief stage, or "". It stays empty
        /// while the player is in an encounter, a battle or captivity, so the choice is offered
        /// only afterwards.
        /// </summary>
        public string HideoutChiefPending
        {
            get
            {
                if (State.Hideouts == null || State.Player.Activity == PlayerActivity.InEncounter || State.Player.Activity == PlayerActivity.InBattle || State.Player.Activity == PlayerActivity.Captive) return "";
                return State.Hideouts.Records.FirstOrDefault(r => r.Stage == "chief")?.SettlementId ?? "";
            }
        }

        /// <summary>
        /// Counts who from the recorded squad can fight on: each unit's count is the lower of what
        /// went in and the party's present healthy men. 6 sent and 4 now healthy gives 4. A hero
        /// counts only if still in the party and able to fight.
        /// </summary>
        internal SortedDictionary<string, int> SurvivingSquad(HideoutRecord rec, out List<string> heroes)
        {
            var party = State.PlayerParty;
            var troops = new SortedDictionary<string, int>(StringComparer.Ordinal);
            heroes = new List<string>();
            if (party == null) return troops;
            foreach (var kv in rec.SquadTroops)
            {
                var take = Math.Min(kv.Value, party.Troops.Find(kv.Key)?.Healthy ?? 0);
                if (take > 0) troops[kv.Key] = take;
            }
            foreach (var id in rec.SquadHeroes)
                if (party.Troops.Heroes.Contains(id) && (State.Heroes.Get(id)?.CanFight ?? false)) heroes.Add(id);
            return troops;
        }

        /// <summary>
        /// Builds the choice after a gang falls, and only while the record is in the chief stage. A
        /// legend chief offers to join, and a plain one guards a purse.
        /// </summary>
        public StoryPrompt HideoutPrompt(string settlementId)
        {
            var rec = Hideout(settlementId);
            var s = State.Settlements.Get(settlementId);
            if (rec == null || s == null || rec.Stage != "chief") return null;
            var legend = ChiefLegend(rec);
            var prompt = new StoryPrompt
            {
                Kind = "hideout", SubjectId = s.Id, Title = s.Name,
                Speaker = rec.ChiefName, SpeakerRole = "Bandit chief",
                Lines = { "Your squad stands among the smoking tents. " + HideoutChiefDescription(s.Id) + ", looks you over." },
            };
            prompt.Lines.Add(legend != null ? "\"Not bad. Beat me yourself and I might even work for you.\"" : "\"You'll not have my purse without a fight.\"");
            var hero = State.PlayerHero;
            // The duel is closed when the player hero is missing or can't fight; Reason carries
            // that message. The fight option is closed when SurvivingSquad finds no one.
            prompt.Options.Add(new StoryOption { Id = "duel", Text = "Face " + rec.ChiefName + " alone.", Reason = hero == null || !hero.CanFight ? "You're too hurt to fight a duel." : "", Hint = "You against the chief, one to one." + (legend != null ? " Win and they join you." : " Win and their purse is yours.") });
            var heroes = new List<string>();
            var manned = SurvivingSquad(rec, out heroes);
            var fighters = manned.Values.Sum() + heroes.Count;
            prompt.Options.Add(new StoryOption { Id = "fight", Text = "Fight on together. (" + fighters + " of your squad)", Reason = fighters == 0 ? "None of your squad can fight on." : "", Hint = "Your survivors against the chief and a few bodyguards." });
            prompt.Options.Add(new StoryOption { Id = "release", Text = "Let them run.", Hint = "The camp is yours; the chief gets away." });
            return prompt;
        }

        public CommandResult ChooseHideoutOption(string settlementId, string option)
        {
            var rec = Hideout(settlementId);
            var s = State.Settlements.Get(settlementId);
            // The prompt is rebuilt from the present state, so an option that closed since it was
            // shown, such as a hero now hurt, is refused here.
            var prompt = HideoutPrompt(settlementId);
            if (prompt == null) return CommandResult.Fail("Nothing to decide here.");
            var chosen = prompt.Options.FirstOrDefault(x => x.Id == option);
            if (chosen == null) return CommandResult.Fail("That choice is not open.");
            if (!chosen.Enabled) return CommandResult.Fail(chosen.Reason);
            // Release skips any fight and clears the camp as not beaten.
            if (option == "release") return CommandResult.Success(ClearHideout(rec, s, false, rec.ChiefName + " runs for the woods."));
            var clan = State.Clans.Get(s.BanditClanId);
            // The chief becomes a new Active party holding one unit of ChiefUnitId. The defenders
            // are this party, not the scattered gang.
            var chiefParty = new Party
            {
                Id = State.Ids.Allocate("gang"),
                Name = rec.ChiefName,
                Kind = PartyKind.Bandit,
                ClanId = clan?.Id ?? "",
                HomeSettlementId = s.Id,
                Position = s.Position,
                State = PartyState.Active,
                Morale = 70,
                AiFrozen = true,
                HideoutGuardOf = s.Id,
                CreatedAtMinute = State.Clock.Minute,
            };
            chiefParty.Troops.Add(rec.ChiefUnitId, 1, 0, 0);
            IDictionary<string, int> troops;
            List<string> heroes;
            // A duel sends only the player hero. The fight option sends the survivors and gives
            // the chief 2 to 5 weighted bodyguards (Range(2, 5)), drawn from a stream keyed by
            // generation so they are the same on a retry.
            if (option == "duel")
            {
                troops = new Dictionary<string, int>();
                heroes = new List<string> { State.PlayerHeroId };
            }
            else
            {
                troops = SurvivingSquad(rec, out heroes);
                var stream = new RandomStream("hideout.guards|" + s.Id + "|" + rec.Generation.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
                if (clan != null && clan.BanditTroops?.Count > 0)
                {
                    var weights = clan.BanditTroops.Select(w => w.Weight).ToList();
                    var extra = stream.Range(2, 5);
                    for (var i = 0; i < extra; i++)
                    {
                        var idx = stream.PickWeighted(weights);
                        if (idx >= 0) chiefParty.Troops.Add(clan.BanditTroops[idx].Unit, 1, 0, 0);
                    }
                }
            }
            State.Parties.Add(chiefParty);
            // The stage is emptied before the encounter starts, so HideoutChiefPending stops
            // offering the choice. The encounter's "chief" stage carries it until
            // CompleteHideoutRaid or CancelHideoutEncounter settles it.
            rec.Stage = "";
            var enc = BeginHideoutEncounter(s, chiefParty, "chief", troops, heroes);
            C.Raise(CampaignEventKind.EncounterStarted, option == "duel" ? rec.ChiefName + " accepts your challenge." : rec.ChiefName + " calls the last of the gang.", true, enc.Id, s.Id);
            return CommandResult.Success("");
        }

        internal void DailyHideouts()
        {
            if (State.Hideouts == null || !State.Hideouts.Started) return;
            // Camps in the chief stage are left alone until the player decides.
            foreach (var rec in State.Hideouts.Records.OrderBy(r => r.SettlementId, StringComparer.Ordinal))
            {
                var s = State.Settlements.Get(rec.SettlementId);
                if (s == null || rec.Stage == "chief") continue;
                if (!s.HideoutActive)
                {
                    // A ResettleDay of -1 never triggers, so only cleared or seeded-inactive camps
                    // resettle. The news is logged only if the player has already found the camp.
                    if (rec.ResettleDay >= 0 && State.Clock.Day >= rec.ResettleDay)
                    {
                        MoveInGang(rec, s);
                        if (rec.Found)
                        {
                            var text = "A new gang has moved into " + s.Name + ".";
                            State.AddLog(LogCategory.Info, text, s.Id);
                            C.Raise(CampaignEventKind.Info, text, false, s.Id);
                        }
                        State.Touch();
                    }
                    continue;
                }
                var guard = State.Parties.Get(rec.GuardPartyId);
                // A guard that is still in an encounter is neither replaced nor grown.
                if (guard != null && !string.IsNullOrEmpty(guard.EncounterId)) continue;
                var clan = State.Clans.Get(s.BanditClanId);
                if (clan == null || clan.BanditTroops == null || clan.BanditTroops.Count == 0) continue;
                // A missing, destroyed or disbanded guard is replaced at once by four of the
                // clan's first troop type, and growth waits for a later day.
                if (guard == null || guard.State == PartyState.Destroyed || guard.State == PartyState.Disbanded)
                {
                    guard = new Party
                    {
                        Id = State.Ids.Allocate("gang"),
                        Name = "The gang of " + s.Name,
                        Kind = PartyKind.Bandit,
                        ClanId = clan.Id,
                        HomeSettlementId = s.Id,
                        Position = s.Position,
                        State = PartyState.InSettlement,
                        CurrentSettlementId = s.Id,
                        Morale = 60,
                        AiFrozen = true,
                        HideoutGuardOf = s.Id,
                        CreatedAtMinute = State.Clock.Minute,
                    };
                    guard.Troops.Add(clan.BanditTroops[0].Unit, 4, 0, 0);
                    State.Parties.Add(guard);
                    rec.GuardPartyId = guard.Id;
                    State.Touch();
                    continue;
                }
                // Growth happens only on even days and only while the gang has fewer than 22
                // troops. One weighted troop joins, for example day 14 with 15 troops gives 16.
                if (State.Clock.Day % 2 != 0 || guard.Troops.TotalTroops >= 22) continue;
                // The stream is keyed by camp and day, so each camp draws its recruit on its own
                // and the same day repeats the same pick.
                var stream = new RandomStream("hideout.grow|" + s.Id + "|" + State.Clock.Day.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
                var weights = clan.BanditTroops.Select(w => w.Weight).ToList();
                var idx = stream.PickWeighted(weights);
                if (idx >= 0) guard.Troops.Add(clan.BanditTroops[idx].Unit, 1, 0, 0);
                // Each stack heals a third of its wounded, at least one: 7 wounded heal 2, and 2
                // wounded heal 1.
                foreach (var st in guard.Troops.Stacks.ToList())
                    if (st.Wounded > 0) guard.Troops.Heal(st.UnitId, Math.Max(1, st.Wounded / 3));
                State.Touch();
            }
        }
    }
}
