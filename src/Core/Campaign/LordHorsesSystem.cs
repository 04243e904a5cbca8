/*
 * Keeps one mount per eligible non-player noble, keyed by hero id, next to a per-hero day on which
 * a replacement may be bought. EnsureLordHorses breeds mounts for eligible heroes that have
 * neither a horse nor a pending remount. DailyLordHorses runs once per day: it drops ineligible
 * entries, rests and heals mounts, lets some gravely hurt ones die, retires old ones, and buys
 * replacements that are due when the clan can afford them. LordMountForBattle turns a stored horse
 * into battle stats. ApplyLordHorseOutcome feeds battle results back, and every loss goes through
 * LoseLordHorse, which schedules the remount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class LordHorsesSystem
    {
        private readonly Campaign C;
        internal LordHorsesSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }
        /// <summary>
        /// Null when there is no horse state at all. Otherwise it creates both ordinal-keyed maps
        /// on demand, so any caller that gets a non-null Store may also use LordRemountDay.
        /// </summary>
        private SortedDictionary<string, HorseState> Store
        {
            get
            {
                if (State.Horses == null) return null;
                if (State.Horses.LordHorses == null) State.Horses.LordHorses = new SortedDictionary<string, HorseState>(StringComparer.Ordinal);
                if (State.Horses.LordRemountDay == null) State.Horses.LordRemountDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
                return State.Horses.LordHorses;
            }
        }
        /// <summary>
        /// A hero who stops passing this check loses both the horse and the remount entry on the
        /// next daily pass.
        /// </summary>
        public bool KeepsLordHorse(Hero h)
        {
            if (h == null || h.Occupation != HeroOccupation.Lord || h.State == HeroState.Dead || !C.IsGrown(h)) return false;
            var cl = State.Clans.Get(h.ClanId);
            return cl != null && !cl.IsBandit && !cl.IsEliminated && cl.Id != State.PlayerClanId && C.RidingArchetype(h);
        }
        public HorseState LordHorse(Hero h) { return h != null && Store != null && Store.TryGetValue(h.Id, out var v) ? v : null; }
        /// <summary>
        /// Draws from non-pack breeds of the clan's culture, then of the hero's culture, then from
        /// any riding breed. Clan leaders are narrowed to war horses when the pool has any. Sorting
        /// by id before the random index makes the pick depend only on the seed, not on list order.
        /// Returns null when no breed fits.
        /// </summary>
        internal HorseBreedDef LordBreed(Hero h, RandomStream rng)
        {
            var clan = State.Clans.Get(h.ClanId);
            string culture = (clan != null ? clan.CultureId : null) ?? h.CultureId;
            bool leader = clan != null && clan.LeaderHeroId == h.Id;
            var pool = Horses.Breeds.Where(b => b.Kind != HorseKind.Pack && b.Cultures.Contains(culture)).ToList();
            if (pool.Count == 0) pool = Horses.Breeds.Where(b => b.Kind != HorseKind.Pack && b.Cultures.Contains(h.CultureId)).ToList();
            if (pool.Count == 0) pool = Horses.Breeds.Where(b => b.Kind == HorseKind.Riding).ToList();
            var war = pool.Where(b => b.Kind == HorseKind.War).ToList();
            if (leader && war.Count > 0) pool = war;
            pool = pool.OrderBy(b => b.Id, StringComparer.Ordinal).ToList();
            return pool.Count > 0 ? pool[rng.Range(0, pool.Count)] : null;
        }
        internal HorseState NewLordHorse(Hero h)
        {
            // Seeded by hero id and day, so rebuilding on the same day gives the same horse, whose
            // id uses the same pair.
            var rng = new RandomStream("lordhorse|" + h.Id + "|" + State.Clock.Day, State.Random.Seed);
            var breed = LordBreed(h, rng); if (breed == null) return null;
            var clan = State.Clans.Get(h.ClanId);
            // Clan leaders start at 0.06 and others at 0.02, and clan gold adds up to 0.04. For
            // example, 100000 gold adds 0.02, and 200000 or more adds the full 0.04.
            double quality = (clan != null && clan.LeaderHeroId == h.Id ? 0.06 : 0.02) + Math.Min(0.04, (clan != null ? clan.Gold : 0L) / 5000000.0);
            var horse = C.CreateHorse(breed, rng, 5 + rng.Range(0, 6), quality, "Bred for " + h.Name);
            horse.Id = "lordhorse." + h.Id + "." + State.Clock.Day;
            horse.Place = HorsePlace.Party;
            horse.PlaceId = "";
            horse.Experience = 40 + rng.Range(0, 120);
            horse.Bond = new SortedDictionary<string, double>(StringComparer.Ordinal) { { h.Id, Math.Round(20.0 + rng.Range(0, 40), 3) } };
            return horse;
        }
        public void EnsureLordHorses()
        {
            // Heroes with a pending remount day are skipped, so a lost horse comes back only
            // through the daily purchase and is not bred here for free.
            var s = Store; if (s == null) return;
            bool added = false;
            foreach (var h in State.Heroes.Where(KeepsLordHorse).ToList())
                if (!s.ContainsKey(h.Id) && !State.Horses.LordRemountDay.ContainsKey(h.Id))
                {
                    var mount = NewLordHorse(h);
                    if (mount != null) { s[h.Id] = mount; added = true; }
                }
            if (added) State.Touch();
        }
        internal void LoseLordHorse(Hero h, int remountDays)
        {
            if (h == null || Store == null) return;
            // A remount is scheduled only if the hero really had a stored horse and is still
            // eligible, counting remountDays from today.
            if (Store.Remove(h.Id) && KeepsLordHorse(h)) State.Horses.LordRemountDay[h.Id] = State.Clock.Day + remountDays;
        }
        public void DailyLordHorses()
        {
            // LordHorsesDay limits the pass to once per clock day; later calls on the same day
            // change nothing.
            var s = Store; if (s == null || State.Horses.LordHorsesDay >= State.Clock.Day) return;
            State.Horses.LordHorsesDay = State.Clock.Day;
            var rng = State.Random.Get("lordhorses");
            // Keys are copied because entries are removed inside the loop.
            foreach (var id in s.Keys.ToList())
            {
                var h = State.Heroes.Get(id); var mount = s[id];
                if (!KeepsLordHorse(h)) { s.Remove(id); State.Horses.LordRemountDay.Remove(id); continue; }
                // Stored mounts are fully rested every day. A gravely hurt horse dies with a 3%
                // daily chance and leaves a 14-day wait. Other injuries count down and clear at
                // zero.
                mount.Fatigue = 0; mount.Condition = 1;
                if (mount.Injury != HorseInjury.None)
                {
                    if (mount.Injury == HorseInjury.Grave && rng.Chance(0.03))
                    { LoseLordHorse(h, 14); State.AddLog(LogCategory.Politics, mount.Name + ", " + h.Name + "'s horse, died of its wounds.", h.Id); continue; }
                    mount.InjuryDays = Math.Max(0, mount.InjuryDays - 1);
                    if (mount.InjuryDays == 0) mount.Injury = HorseInjury.None;
                }
                // A retired horse gets a remount due today, so the loop below may replace it in
                // this same pass.
                if (C.HorseAge(mount) >= 18) { s.Remove(id); State.Horses.LordRemountDay[id] = State.Clock.Day; }
            }
            foreach (var id in State.Horses.LordRemountDay.Keys.ToList())
            {
                var h = State.Heroes.Get(id);
                if (!KeepsLordHorse(h)) { State.Horses.LordRemountDay.Remove(id); continue; }
                if (State.Horses.LordRemountDay[id] > State.Clock.Day) continue;
                var mount = NewLordHorse(h); if (mount == null) continue;
                var cl = State.Clans.Get(h.ClanId);
                // A new horse is bought only when the clan holds at least three times its value; a
                // 1000-value horse needs 3000 gold and costs 1000. Otherwise the purchase is
                // retried in 14 days.
                long cost = C.HorseValue(mount);
                if (cl is null || cl.Gold < cost * 3) State.Horses.LordRemountDay[id] = State.Clock.Day + 14;
                else
                {
                    State.Transact(cl, -cost, LedgerAccount.Horses, "A new horse for " + h.Name);
                    mount.Origin = "Bought for " + h.Name; s[id] = mount;
                    State.Horses.LordRemountDay.Remove(id);
                }
            }
            // Covers heroes who became eligible without any entry; those still waiting in
            // LordRemountDay stay skipped.
            EnsureLordHorses(); State.Touch();
        }
        public MountSpec LordMountForBattle(Hero hero)
        {
            if (!KeepsLordHorse(hero) || hero.Dismounted) return null;
            var m = LordHorse(hero); var breed = Campaign.BreedOf(m);
            // Null when the hero has no horse, its breed is unknown, its injury forbids riding, or
            // it is younger than the breed's working age.
            if (m is null || breed is null || !Horses.Rideable(m.Injury) || C.HorseAge(m) < Horses.WorkingAge(breed.Kind)) return null;
            return MountForBattle(m, hero);
        }
        /// <summary>A horse's battle stats under its rider.</summary>
        internal MountSpec MountForBattle(HorseState m, Hero hero)
        {
            var breed = Campaign.BreedOf(m);
            var stats = C.HorseCurrentStats(m);
            double skill = Math.Max(0, Math.Min(300, hero.Skill("riding")));
            // Riding skill is clamped to 0..300, and it scales speed and manoeuvre together with
            // the bond. For example, skill 200 and bond 100 give 1 + 0.2 + 0.05 = 1.25. Charge and
            // hit points are not scaled.
            double factor = 1 + skill / 1000.0 + C.HorseBond(m, hero.Id) / 2000.0;
            return new MountSpec { HorseId = m.Id, Name = m.Name, BreedId = breed.Id, Coat = m.Coat, Heavy = breed.Heavy, Speed = Math.Round(stats.Speed * factor, 2), Manoeuvre = Math.Round(stats.Manoeuvre * factor, 2), Charge = Math.Round(stats.Charge, 2), HitPoints = Math.Round(stats.HitPoints, 1), Size = breed.Size };
        }
        /// <summary>
        /// Returns false when the combatant was not riding this lord's stored horse, and true once
        /// the outcome is handled here. A horse never deployed is left untouched unless its rider
        /// was downed.
        /// </summary>
        internal bool ApplyLordHorseOutcome(Combatant c, CombatOutcome heroOutcome, CombatOutcome mountOutcome, bool heroCaptured, bool heroDied, bool simulated, Party captor, RandomStream rng, List<string> lines)
        {
            var h = State.Heroes.Get(c?.HeroId ?? ""); var m = LordHorse(h);
            if (c?.Mount == null || m == null || m.Id != c.Mount.HorseId) return false;
            if (!c.EverDeployed && heroOutcome != CombatOutcome.Downed) return true;
            m.Battles++; m.Experience += 25;
            // The horse is hit if downed. In simulated battles it is also hit with a 35% chance
            // when the hero was downed, or 5% otherwise. A hit horse dies 35% of the time; a
            // surviving one is gravely hurt 40% of the time and lamed otherwise.
            if (mountOutcome == CombatOutcome.Downed || (simulated && mountOutcome == CombatOutcome.Normal && rng.Chance(heroOutcome == CombatOutcome.Downed ? 0.35 : 0.05)))
            {
                if (rng.Chance(0.35)) { lines.Add(m.Name + ", " + h.Name + "'s horse, was killed."); LoseLordHorse(h, 14); return true; }
                bool grave = rng.Chance(0.4);
                HorseLifeSystem.Injure(m, grave ? HorseInjury.Grave : HorseInjury.Lamed, grave ? rng.Range(20, 41) : rng.Range(8, 21), rng);
                lines.Add(m.Name + ", " + h.Name + "'s horse, was " + (grave ? "gravely hurt" : "lamed") + ".");
            }
            if (heroDied) { LoseLordHorse(h, 14); return true; }
            if (heroCaptured)
            {
                // When the player's party is the captor and the herd exists, the horse leaves the
                // lord's store under a fresh id with an empty bond, and the lord waits 14 days.
                // Any other captor simply costs the lord the horse.
                if (captor != null && captor.Id == State.PlayerPartyId && State.Horses?.Horses != null)
                {
                    Store.Remove(h.Id);
                    if (KeepsLordHorse(h)) State.Horses.LordRemountDay[h.Id] = State.Clock.Day + 14;
                    m.Id = C.NewHorseId(); m.Place = HorsePlace.Party; m.PlaceId = State.PlayerPartyId;
                    m.Bond = new SortedDictionary<string, double>(StringComparer.Ordinal); m.Origin = "Taken from " + h.Name;
                    m.AcquiredDay = State.Clock.Day; m.Fatigue = Math.Min(1, m.Fatigue);
                    State.Horses.Horses[m.Id] = m;
                    lines.Add("You took " + m.Name + ", " + h.Name + "'s " + C.BreedName(m).ToLowerInvariant() + ", into your herd.");
                    State.AddLog(LogCategory.Battle, "You took " + m.Name + ", " + h.Name + "'s horse.", h.Id);
                }
                else { lines.Add(m.Name + " was taken with " + h.Name + "."); LoseLordHorse(h, 14); }
            }
            return true;
        }

        /// <summary>
        /// Hands a hero's stored horse to the player's herd and clears any pending remount. If the
        /// herd or the player party is missing, the horse is just dropped. The hero's MountId is
        /// set only when empty.
        /// </summary>
        internal void BringLordHorseIntoClan(Hero h)
        {
            HorseState m; if (h == null || Store == null || !Store.TryGetValue(h.Id, out m)) return;
            Store.Remove(h.Id); State.Horses.LordRemountDay.Remove(h.Id);
            if (State.Horses.Horses == null || State.PlayerParty == null) return;
            m.Id = C.NewHorseId(); m.Place = HorsePlace.Party; m.PlaceId = State.PlayerPartyId; m.AcquiredDay = State.Clock.Day;
            State.Horses.Horses[m.Id] = m; if (string.IsNullOrEmpty(h.MountId)) h.MountId = m.Id;
            State.AddLog(LogCategory.Info, h.Name + " brought " + m.Name + " into your herd.", h.Id);
        }
        /// <summary>
        /// Clears both entries and leaves no pending remount, so a hero who is still eligible gets
        /// a freshly bred horse from the next EnsureLordHorses.
        /// </summary>
        internal void ForgetLordHorse(Hero h) { if (h != null && Store != null) { Store.Remove(h.Id); State.Horses.LordRemountDay.Remove(h.Id); } }
    }
}
