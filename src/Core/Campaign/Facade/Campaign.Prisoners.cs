/*
 * The prisoners' part of the facade: prisoners and named captives, ransoms, troops rescued in
 * battle, the player's own captivity and escape, crime with its tiers, fines, disguise and the
 * town gate, the underworld's alleys and crime missions, bandit camps and scouts. The systems
 * hold the rules; this part builds them, forwards to them and holds what they share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

// The first commit imports this namespace; nothing of the prisoners' area lives in it.
namespace TabsBannerlord.Core.Support { }

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>What came of a crime mission fought in the streets.</summary>
    public sealed class CrimeMissionResult { public int GuardsDowned; public bool HeroDown, Success, Alarm; }

    /// <summary>A choice put to the player: who speaks, what is said, and the options with why each is closed.</summary>
    public sealed class StoryPrompt
    {
        /// <summary>
        /// Every string starts empty rather than null and both lists start empty, so a new prompt
        /// can be read and appended to without null checks.
        /// </summary>
        public string Kind = "", SubjectId = "", Title = "", Speaker = "", SpeakerRole = "";
        public List<string> Lines = new List<string>();
        public List<StoryOption> Options = new List<StoryOption>();
    }

    public sealed class StoryOption
    {
        public string Id = "", Text = "", Reason = "", Hint = "";
        /// <summary>
        /// An option is open exactly when Reason is null or empty; giving it any Reason text closes
        /// it, and that text is what the player is told.
        /// </summary>
        public bool Enabled => string.IsNullOrEmpty(Reason);
    }

    /// <summary>The people of a town visit are grouped by role; a named person carries their hero id after a colon.</summary>
    public static class TownVisitRoles
    {
        /// <summary>
        /// With no hero id the group is just the role, so Split gives back the role and an empty
        /// id; Named("visit.lord", "h1") gives "visit.lord:h1".
        /// </summary>
        public static string Named(string role, string heroId) { return string.IsNullOrEmpty(heroId) ? role : role + ":" + heroId; }
        /// <summary>The role of a group, with the hero id it names or "".</summary>
        public static string Split(string group, out string heroId)
        {
            // A null group counts as empty, and the split is at the first colon only, so anything
            // after it, colons included, is taken as the hero id.
            int i = (group ?? "").IndexOf(':');
            heroId = i < 0 ? "" : group.Substring(i + 1);
            // Without a colon the whole group is the role: "visit.guard" gives "visit.guard" and
            // "", and null gives "" and "".
            return i < 0 ? group ?? "" : group.Substring(0, i);
        }
    }

    public sealed partial class Campaign
    {
        /// <summary>What a town person is called for their role ("visit.guard" is "Guard"); the lord goes by the place.</summary>
        public static string TownRoleName(string role, Settlement here)
        {
            // The hero id is dropped and a leading "visit." (six characters) is cut, so
            // "visit.guard:h1" becomes "guard" and then falls to the default branch.
            var kind = TownVisitRoles.Split(role, out _);
            kind = kind.StartsWith("visit.", StringComparison.Ordinal) ? kind.Substring(6) : kind;
            // Only a settlement that is present and of castle type counts here; with no settlement
            // the steward stays "Steward" and plain folk are "Townsperson".
            bool castle = here?.Type == SettlementType.Castle;
            switch (kind)
            {
                // With no settlement the lord is just "Lord"; otherwise the settlement's name is
                // added, so a town named Varn gives "Lord of Varn".
                case "lord": return here == null ? "Lord" : "Lord of " + here.Name;
                case "steward": return castle ? "Castellan" : "Steward";
                case "drill": return "Drill sergeant";
                case "gaolguard": return "Gaoler";
                case "keepguard": return "Keep guard";
                case "watch": return "Watchman";
                case "companion": return "Wanderer";
                case "follower": return "Companion";
                case "gang": return "Thug";
                case "gangleader": return "Gang leader";
                case "crowd": return "Onlooker";
                // The empty kind is matched here, so the default branch below always has at least
                // one character to capitalise.
                case "": case "folk": case "hidden": return castle ? "Castle servant" : "Townsperson";
                // Any other kind is shown with its first letter upper-cased: "guard" becomes
                // "Guard" and "smith" becomes "Smith".
                default: return char.ToUpperInvariant(kind[0]) + kind.Substring(1);
            }
        }

        /// <summary>
        /// Each of these properties builds its system on first access, handing it this facade, and
        /// returns that same instance on every later access.
        /// </summary>
        PrisonersSystem _prisoners; internal PrisonersSystem PrisonersSystem => _prisoners ??= new PrisonersSystem(this);
        PrisonerRansomsSystem _ransoms; internal PrisonerRansomsSystem PrisonerRansomsSystem => _ransoms ??= new PrisonerRansomsSystem(this);
        NamedCustodySystem _custody; internal NamedCustodySystem NamedCustodySystem => _custody ??= new NamedCustodySystem(this);
        RescuedTroopsSystem _rescued; internal RescuedTroopsSystem RescuedTroopsSystem => _rescued ??= new RescuedTroopsSystem(this);
        UnderworldSystem _underworld; internal UnderworldSystem UnderworldSystem => _underworld ??= new UnderworldSystem(this);
        HideoutsSystem _hideouts; internal HideoutsSystem HideoutsSystem => _hideouts ??= new HideoutsSystem(this);
        ScoutingSystem _scouting; internal ScoutingSystem ScoutingSystem => _scouting ??= new ScoutingSystem(this);

        /// <summary>
        /// Runs at campaign start: it fills in missing crime state, loads the unit lookup and lets
        /// the alley, hideout and scouting systems add their fields.
        /// </summary>
        partial void StartedPrisoners()
        {
            // Each piece is created only when it is null, so crime ratings, alleys and other data
            // already in State are kept as they are.
            if (State.Crime == null) State.Crime = new CrimeState();
            // Ratings are keyed by faction id under ordinal comparison, and a sorted dictionary
            // keeps them in a fixed key order.
            if (State.Crime.Ratings == null) State.Crime.Ratings = new SortedDictionary<string, double>(StringComparer.Ordinal);
            if (State.Crime.Alleys == null) State.Crime.Alleys = new List<AlleyState>();
            var custom = State.CustomContent;
            // Built-in and custom units and cultures are joined, with an empty list standing in
            // for missing custom content, along with the unit id of every bandit troop of every
            // bandit clan in every scenario.
            UnitAccess.Fill(Content.Units.Concat(custom?.Units ?? new List<UnitDef>()), Content.Cultures.Concat(custom?.Cultures ?? new List<CultureDef>()),
                Content.Scenarios.SelectMany(x => x.Clans).Where(c => c.IsBandit).SelectMany(c => c.BanditTroops.Select(w => w.Unit)));
            // These calls come after the crime state is filled in above, so State.Crime and its
            // Alleys list are not null when they run.
            UnderworldSystem.EnsureAlleys();
            HideoutsSystem.EnsureHideoutFields();
            ScoutingSystem.EnsureScoutingFields();
        }

        /// <summary>A player inside a town or castle whose guards want them, and not in disguise there, is put out at the gate.</summary>
        partial void StepPrisoners()
        {
            // InDisguise is checked before TurnAwayAtGate, so a disguised player is neither put
            // out nor given a gate record. TurnAwayAtGate stores the settlement as the gate, which
            // keeps the fine and disguise open to the player outside.
            var s = CurrentSettlement();
            if (s == null || InDisguise || !TurnAwayAtGate(s)) return;
            LeaveSettlementInternal(State.PlayerParty); UpdatePlayerTimeStates();
            Raise(CampaignEventKind.Warning, "The guards of " + s.Name + " turn you out at the gate.", true, s.Id);
        }

        partial void HourlyPrisoners()
        {
            // Runs every hour, hideouts first and then scouting.
            HideoutsSystem.HourlyHideouts();
            ScoutingSystem.HourlyScouting();
        }

        partial void DailyPrisoners()
        {
            // The daily order is prisoner care, alleys, hideouts, crime decay and disguise checks,
            // then the player's captivity.
            PrisonersSystem.DailyPrisonerCare();
            UnderworldSystem.DailyAlleys();
            HideoutsSystem.DailyHideouts();
            DailyCrime();
            DailyCaptivity();
        }

        // ---------------- prisoners ----------------

        public double PrisonerRecruitmentDays(string unitId) { return PrisonersSystem.PrisonerRecruitmentDays(unitId); }
        public int PrisonerReadyCount(TroopStack stack) { return PrisonersSystem.PrisonerReadyCount(stack); }
        internal string PrisonerCommandReason() { return PrisonersSystem.PrisonerCommandReason(); }
        internal string PrisonerStackReason(TroopRoster roster, string unitId, int count) { return PrisonersSystem.PrisonerStackReason(roster, unitId, count); }
        public string PrisonerRecruitmentReason(string unitId, int count) { return PrisonersSystem.PrisonerRecruitmentReason(unitId, count); }
        public CommandResult RecruitPrisoners(string unitId, int count) { return PrisonersSystem.RecruitPrisoners(unitId, count); }
        public string PrisonerReleaseReason(string unitId, int count) { return PrisonersSystem.PrisonerReleaseReason(unitId, count); }
        public CommandResult ReleasePrisoners(string unitId, int count) { return PrisonersSystem.ReleasePrisoners(unitId, count); }
        public string PrisonerHeroReleaseReason(string heroId) { return PrisonersSystem.PrisonerHeroReleaseReason(heroId); }
        public Settlement PrisonerDungeon() { return PrisonersSystem.PrisonerDungeon(); }
        public string PrisonerTransferReason(string unitId, int count, bool toDungeon) { return PrisonersSystem.PrisonerTransferReason(unitId, count, toDungeon); }
        public CommandResult TransferPrisoners(string unitId, int count, bool toDungeon) { return PrisonersSystem.TransferPrisoners(unitId, count, toDungeon); }
        public string PrisonerRansomReason() { return PrisonersSystem.PrisonerRansomReason(); }
        /// <summary>
        /// Public, and also run each day by DailyPrisoners, so calling it directly runs the care
        /// again outside that schedule.
        /// </summary>
        public void DailyPrisonerCare() { PrisonersSystem.DailyPrisonerCare(); }

        public TradeQuote QuotePrisonerRansom(string unitId, int count) { return PrisonerRansomsSystem.QuotePrisonerRansom(unitId, count); }
        public TradeQuote QuoteAllPrisonerRansom() { return PrisonerRansomsSystem.QuoteAllPrisonerRansom(); }
        public CommandResult RansomPrisoners(string unitId, int count) { return PrisonerRansomsSystem.RansomPrisoners(unitId, count); }
        /// <summary>
        /// RansomAllOrdinaryPrisoners and SellPrisoners below call the same method, so both buttons
        /// do the same thing.
        /// </summary>
        public CommandResult RansomAllOrdinaryPrisoners() { return PrisonerRansomsSystem.RansomAllOrdinaryPrisoners(); }
        /// <summary>The "Ransom all" button: every ordinary prisoner sold to the town's broker.</summary>
        public CommandResult SellPrisoners() { return PrisonerRansomsSystem.RansomAllOrdinaryPrisoners(); }
        /// <summary>
        /// inDungeon defaults to false here and in the other hero-ransom and release calls; pass
        /// true for a hero held in a dungeon.
        /// </summary>
        public TradeQuote HeroRansomQuote(string heroId, bool buyback, bool inDungeon = false) { return PrisonerRansomsSystem.HeroRansomQuote(heroId, buyback, inDungeon); }
        public CommandResult RansomPrisonerHero(string heroId, bool inDungeon = false) { return PrisonerRansomsSystem.RansomPrisonerHero(heroId, inDungeon); }
        public CommandResult RansomClanHero(string heroId) { return PrisonerRansomsSystem.RansomClanHero(heroId); }

        public string NamedCustodyIntegrityReason(string heroId) { return NamedCustodySystem.NamedCustodyIntegrityReason(heroId); }
        public Clan HeroCaptorClan(Hero hero) { return NamedCustodySystem.HeroCaptorClan(hero); }
        internal bool NamedCustodyPartyReserved(string partyId) { return NamedCustodySystem.NamedCustodyPartyReserved(partyId); }
        public bool NamedCustodyReserved(Hero hero) { return NamedCustodySystem.NamedCustodyReserved(hero); }
        public string NamedPrisonerActionReason(string heroId, bool inDungeon) { return NamedCustodySystem.NamedPrisonerActionReason(heroId, inDungeon); }
        public string PrisonerHeroTransferReason(string heroId, bool toDungeon) { return NamedCustodySystem.PrisonerHeroTransferReason(heroId, toDungeon); }
        public CommandResult TransferPrisonerHero(string heroId, bool toDungeon) { return NamedCustodySystem.TransferPrisonerHero(heroId, toDungeon); }
        public CommandResult ReleasePrisonerHero(string heroId, bool inDungeon = false) { return NamedCustodySystem.ReleasePrisonerHero(heroId, inDungeon); }

        public string RescuedTroopRecruitmentReason(string encounterId, string unitId, int count) { return RescuedTroopsSystem.RescuedTroopRecruitmentReason(encounterId, unitId, count); }
        public CommandResult RecruitRescuedTroops(string encounterId, string unitId, int count) { return RescuedTroopsSystem.RecruitRescuedTroops(encounterId, unitId, count); }
        public string RescuedTroopReleaseReason(string encounterId, string unitId, int count) { return RescuedTroopsSystem.RescuedTroopReleaseReason(encounterId, unitId, count); }
        public CommandResult ReleaseRescuedTroops(string encounterId, string unitId, int count) { return RescuedTroopsSystem.ReleaseRescuedTroops(encounterId, unitId, count); }

        /// <summary>
        /// Puts a prisoner to death: they leave every roster and die, and their clan and every
        /// lord who hears of it think the worse of you.
        /// </summary>
        public string ExecuteReason(string heroId, bool inDungeon)
        {
            // Execution is allowed or refused by the same check as the other named-prisoner
            // actions: an empty string allows it, and any other text is the refusal.
            return NamedPrisonerActionReason(heroId, inDungeon);
        }

        public CommandResult ExecutePrisoner(string heroId, bool inDungeon)
        {
            // Nothing changes unless the check passes; after that the hero id is taken out of
            // every party's and every settlement's prisoner roster, so the hero leaves whichever
            // place held them.
            var why = ExecuteReason(heroId, inDungeon); if (why.Length > 0) return CommandResult.Fail(why);
            var h = State.Heroes.Get(heroId);
            foreach (var p in State.Parties) p.Prisoners.Heroes.Remove(h.Id);
            foreach (var s in State.Settlements) s.Prisoners.Heroes.Remove(h.Id);
            // The captor ids are cleared before HeroDies runs, so the dead hero no longer points
            // at any party or settlement holding them.
            h.CaptorPartyId = ""; h.CaptorSettlementId = "";
            HeroDies(h, "by execution");
            // Every clan that is not a bandit clan, not eliminated and not the player's own loses
            // relation with the player. The victim's clan loses 40 and each other clan loses 5, so
            // with three such clans besides the victim's the totals are -40, -5, -5 and -5.
            foreach (var clan in State.Clans.Where(c => !c.IsBandit && !c.IsEliminated && c.Id != State.PlayerClanId))
                AdjustClanRelation(State.PlayerClanId, clan.Id, clan.Id == h.ClanId ? -40 : -5);
            var line = "You had " + h.Name + " put to death.";
            State.AddLog(LogCategory.Captivity, line, h.Id, h.ClanId);
            State.Touch();
            return CommandResult.Success(line);
        }

        // ---------------- the player's captivity ----------------

        /// <summary>
        /// Each day in captivity the player may slip away; at the end of the captors' patience
        /// (CaptivityMaxDays) they let the player go.
        /// </summary>
        internal void DailyCaptivity()
        {
            var hero = State.PlayerHero;
            if (State.Player.Activity != PlayerActivity.Captive || hero == null || hero.State != HeroState.Captive) return;
            // Whole days are counted with integer division by 1440, the minutes in a day. A player
            // held since minute 0 has served 2 days at minute 4319 and 3 days at minute 4320.
            long days = (State.Clock.Minute - State.Player.CaptiveSinceMinute) / 1440;
            // Time served is checked before any escape roll, so once days reach CaptivityMaxDays
            // the release always comes from the captors. A maximum of zero or less releases the
            // player at the first daily check.
            if (days >= State.Player.CaptivityMaxDays) { OutcomeCommitter.ReleaseHero(this, hero, "your captors let you go after " + days + " days"); return; }
            // The roll draws on the "captivity" random stream, which keeps it apart from the
            // "crime" stream used for disguise and sneaking.
            if (State.Random.Get("captivity").Chance(EscapeChance())) OutcomeCommitter.ReleaseHero(this, hero, "you escaped");
        }

        /// <summary>A day's chance to escape: 4%, more with roguery and perks, less from a dungeon.</summary>
        public double EscapeChance()
        {
            var hero = State.PlayerHero;
            // Base 0.04, plus roguery divided by 2000, plus the clan's escape perk read as a
            // percentage, with negative perk values ignored. Roguery 100 and no perk give 0.09.
            double chance = 0.04 + (hero?.Skill("roguery") ?? 0) / 2000.0 + Math.Max(0, ClanPerk(State.PlayerClan, PerkEffect.EscapeChance)) / 100.0;
            // Being held in a settlement halves the chance before it is clamped, so the 0.09 above
            // becomes 0.045, and a raw 0.8 becomes 0.4 rather than hitting the cap.
            if (!string.IsNullOrEmpty(State.Player.CaptorSettlementId)) chance /= 2;
            // The result always lies between 0 and 0.5.
            return Math.Max(0, Math.Min(0.5, chance));
        }

        /// <summary>The player walks free where they were held, with a fresh party of their own.</summary>
        internal void OnPlayerReleased(string reason)
        {
            var hero = State.PlayerHero; var party = State.PlayerParty;
            // The captor party and cell are looked up before the ids are cleared below, because
            // they decide where the freed party is placed.
            var captor = State.Parties.Get(State.Player.CaptorPartyId);
            var cell = State.Settlements.Get(State.Player.CaptorSettlementId);
            State.Player.Activity = PlayerActivity.Idle; State.Player.CaptorPartyId = ""; State.Player.CaptorSettlementId = ""; State.Player.CaptivityMaxDays = 0;
            if (party != null)
            {
                // The party is placed at the captor party's position, else at the cell's, else it
                // stays where it was.
                party.Position = captor?.Position ?? cell?.Position ?? party.Position;
                party.State = PartyState.Active; party.CurrentSettlementId = ""; party.EncounterId = ""; ClearOrder(party);
                // The hero is put at the head of the party's hero list only if missing, so a
                // release never adds them twice.
                if (!party.Troops.Heroes.Contains(hero.Id)) party.Troops.Heroes.Insert(0, hero.Id);
                hero.PartyId = party.Id;
            }
            var line = "You are free again (" + reason + ").";
            State.AddLog(LogCategory.Captivity, line, hero.Id);
            Raise(CampaignEventKind.Info, line, true);
            State.Touch();
        }

        // ---------------- crime ----------------

        /// <summary>Tiers by rating: Suspect from 10, Wanted from 30, Outlaw from 60.</summary>
        public static CrimeTier CrimeTierOf(double rating) { return rating >= 60 ? CrimeTier.Outlaw : rating >= 30 ? CrimeTier.Wanted : rating >= 10 ? CrimeTier.Suspect : CrimeTier.None; }
        /// <summary>
        /// Every tier except None is shown by its enum name; None is shown as "Clean".
        /// </summary>
        public static string CrimeTierName(CrimeTier tier) { return tier == CrimeTier.None ? "Clean" : tier.ToString(); }
        public static string CrimeTierEffect(CrimeTier tier)
        {
            switch (tier)
            {
                case CrimeTier.Suspect: return "The guards watch you.";
                case CrimeTier.Wanted: return "The gates are shut to you until you pay your fine.";
                case CrimeTier.Outlaw: return "The gates are shut to you, and no fine is taken.";
                default: return "Nothing is held against you.";
            }
        }

        /// <summary>The faction whose law holds in a settlement: its owner's realm.</summary>
        public string CrimeFactionOf(Settlement s) { return s == null ? "" : State.FactionOf(State.Clans.Get(s.OwnerClanId)); }
        /// <summary>
        /// The id is tried as a kingdom, then as a clan, and if neither matches the raw id is
        /// shown; a null id gives "".
        /// </summary>
        public string CrimeFactionName(string faction) { return State.Kingdoms.Get(faction)?.Name ?? State.Clans.Get(faction)?.Name ?? faction ?? ""; }
        /// <summary>
        /// An empty or null faction, or one with no entry, rates 0. DailyCrime and PayCrimeFine
        /// remove entries instead of storing zero, so a missing entry means a clean record.
        /// </summary>
        public double CrimeRating(string faction) { double v; return !string.IsNullOrEmpty(faction) && State.Crime.Ratings.TryGetValue(faction, out v) ? v : 0; }
        public CrimeTier CrimeTierWith(Settlement s) { return CrimeTierOf(CrimeRating(CrimeFactionOf(s))); }
        /// <summary>
        /// Returns a new dictionary holding only positive ratings, so changing it leaves the
        /// campaign state untouched.
        /// </summary>
        public IReadOnlyDictionary<string, double> CrimeRecords() { return State.Crime.Ratings.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value); }
        /// <summary>20 denars a point of crime; half as much again when paid in disguise.</summary>
        public long CrimeFine(string faction, bool disguised) { return (long)Math.Round(CrimeRating(faction) * 20 * (disguised ? 1.5 : 1)); }

        /// <summary>Raises the player's crime with a faction, at most to 100. Crimes against your own realm count too.</summary>
        public void AddCrime(string faction, double amount, string reason, params string[] ids)
        {
            // A missing faction or an amount of zero or less does nothing and writes no log.
            if (string.IsNullOrEmpty(faction) || amount <= 0) return;
            var before = CrimeTierOf(CrimeRating(faction));
            // The new rating is capped at 100, so 95 plus 10 gives 100, while the log below still
            // records "+10".
            State.Crime.Ratings[faction] = Math.Min(100, CrimeRating(faction) + amount);
            var after = CrimeTierOf(CrimeRating(faction));
            State.AddLog(LogCategory.Warning, "Crime against " + CrimeFactionName(faction) + " +" + amount + ": " + reason + ".", ids);
            // The warning is raised only when the tier rises: 25 plus 10 goes from Suspect to
            // Wanted and warns, while 31 plus 10 stays Wanted and only logs.
            if (after > before) Raise(CampaignEventKind.Warning, CrimeFactionName(faction) + " now holds you " + CrimeTierName(after).ToLowerInvariant() + ".", false, ids);
            State.Touch();
        }

        /// <summary>Crime fades a point a day, faster with perks.</summary>
        internal void DailyCrime()
        {
            // The decay is one point a day plus the clan's crime-decay perk, with negative perk
            // values ignored.
            double decay = 1 + Math.Max(0, ClanPerk(State.PlayerClan, PerkEffect.CrimeDecay));
            // The keys are copied first because the loop removes and overwrites entries, which
            // would break enumeration over the live dictionary.
            foreach (var f in State.Crime.Ratings.Keys.ToList())
            {
                var v = State.Crime.Ratings[f] - decay;
                // A rating that reaches zero or below is removed, not kept at zero: 2.5 with a
                // decay of 1 goes to 1.5, then 0.5, then is removed.
                if (v <= 0) State.Crime.Ratings.Remove(f); else State.Crime.Ratings[f] = v;
            }
            // A disguised player is recognised with a quarter of their chance to fail at sneaking.
            // A sneak chance of 0.6 gives a 0.1 chance each day. This comes after decay, so the
            // new crime is not reduced the same day.
            if (InDisguise && State.Random.Get("crime").Chance((1 - SneakChance(CurrentSettlement())) * 0.25))
            {
                var s = CurrentSettlement();
                AddCrime(CrimeFactionOf(s), 10, "walking " + s.Name + " in disguise", s.Id);
                // The disguise is cleared and the party put out of the settlement, so InDisguise
                // is false from here on.
                State.Crime.DisguisedSettlementId = ""; LeaveSettlementInternal(State.PlayerParty); UpdatePlayerTimeStates();
                Raise(CampaignEventKind.Warning, "You were recognised in " + s.Name + " and had to flee.", true, s.Id);
            }
        }

        /// <summary>The player walks a settlement in disguise while they are inside the one they sneaked into.</summary>
        public bool InDisguise { get { var s = CurrentSettlement(); return s != null && s.Id == State.Crime.DisguisedSettlementId; } }
        /// <summary>
        /// Returns "" when the player is not disguised, in the same manner as the other reason
        /// methods.
        /// </summary>
        public string DisguiseBlockReason() { return InDisguise ? "Not while you're in disguise." : ""; }

        /// <summary>
        /// A town or castle turns the player away at its gate while at war with its holder or while
        /// Wanted or worse there; the gate then offers the fine or a disguise. Returns true when turned away.
        /// </summary>
        public bool TurnAwayAtGate(Settlement s)
        {
            // Only towns and castles are checked, and never one the player's own clan holds.
            if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle) || s.OwnerClanId == State.PlayerClanId) return false;
            var faction = CrimeFactionOf(s);
            // A player who is not at war with the holder's faction and is only Suspect or clean
            // gets in. At war, or at Wanted (30) or above, they are turned away.
            if (!State.AtWar(faction, State.FactionOf(State.PlayerClan)) && CrimeTierWith(s) < CrimeTier.Wanted) return false;
            // Being turned away records this settlement as the gate and touches the state, so even
            // a call made only to check has this side effect.
            State.Crime.GateSettlementId = s.Id; State.Touch();
            return true;
        }

        /// <summary>The gate that turned the player away, while they stand before it.</summary>
        public Settlement CrimeGate()
        {
            var s = State.Settlements.Get(State.Crime.GateSettlementId); var p = State.PlayerParty;
            // The gate counts only while the player's party is active and no further from the
            // settlement than the enter radius plus 0.01; otherwise this returns null, though the
            // stored id stays.
            return s != null && p != null && p.State == PartyState.Active && Vec2.Distance(p.Position, s.Position) <= Rules.SettlementEnterRadius + 0.01 ? s : null;
        }

        public void LeaveGate() { State.Crime.GateSettlementId = ""; State.Touch(); }

        /// <summary>The fine is paid at the gate or inside, by a player who is not at war with the holder nor an outlaw there.</summary>
        public string PayCrimeFineReason(Settlement s)
        {
            // Checks run in this order and the first failure is the reason: the player must be
            // free, at this gate or inside, not at war with the holder, not an outlaw, owe more
            // than zero, and have the gold.
            var free = RequireFree(); if (!free.Ok) return free.Message;
            if (s == null || (CrimeGate() != s && CurrentSettlement() != s)) return "Pay your fine at the town itself.";
            var faction = CrimeFactionOf(s);
            if (State.AtWar(faction, State.FactionOf(State.PlayerClan))) return "You are at war with " + CrimeFactionName(faction) + ".";
            if (CrimeTierWith(s) >= CrimeTier.Outlaw) return "They take no fine from an outlaw.";
            // Disguise raises the fine by half, and the player can be disguised only inside the
            // town, so a fine paid at the gate is the plain one.
            var fine = CrimeFine(faction, InDisguise);
            if (fine <= 0) return "You owe them nothing.";
            // The amount is formatted with invariant culture and thousands separators, for example
            // "1,500".
            if (State.PlayerClan.Gold < fine) return "You need " + fine.ToString("N0", CultureInfo.InvariantCulture) + " denars.";
            return "";
        }

        public CommandResult PayCrimeFine(Settlement s)
        {
            var why = PayCrimeFineReason(s); if (why.Length > 0) return CommandResult.Fail(why);
            // The fine is worked out again just as the reason check did, so the amount charged
            // matches the amount checked.
            var faction = CrimeFactionOf(s); var fine = CrimeFine(faction, InDisguise);
            State.Transact(State.PlayerClan, -fine, LedgerAccount.Other, "Fine paid to " + CrimeFactionName(faction));
            // The whole record with the faction is removed, not reduced, and any disguise ends
            // because the player is now there openly.
            State.Crime.Ratings.Remove(faction);
            State.Crime.DisguisedSettlementId = "";
            var atGate = CrimeGate() == s;
            // Only a player paying at the gate is let in; one already inside stays where they are.
            if (atGate) { State.Crime.GateSettlementId = ""; EnterSettlementInternal(State.PlayerParty, s); }
            State.AddLog(LogCategory.Info, "You paid " + fine + " denars to " + CrimeFactionName(faction) + "; your record is clean.", s.Id);
            State.Touch();
            return CommandResult.Success("Your record with " + CrimeFactionName(faction) + " is clean" + (atGate ? ". The guards let you in." : "."));
        }

        public string SneakInReason()
        {
            // Checks run in this order: the player must be free, standing at a gate, and fit to
            // fight.
            var free = RequireFree(); if (!free.Ok) return free.Message;
            if (CrimeGate() == null) return "There is no gate to slip through.";
            if (!(State.PlayerHero?.CanFight ?? false)) return "You're too badly hurt to pass for a farmer.";
            return "";
        }

        /// <summary>Half, plus scouting and perks, less for each man past ten who has to hide outside and for an outlaw's face.</summary>
        public double SneakChance(Settlement s)
        {
            var party = State.PlayerParty;
            // Base 0.5, plus scouting divided by 400, plus the clan's sneak perk as a percentage
            // (negatives ignored), minus 0.005 for each troop past ten, minus 0.15 for an outlaw.
            // Scouting 80, no perk, 30 troops and not an outlaw give 0.5 + 0.2 - 0.1 = 0.6.
            double chance = 0.5 + (State.PlayerHero?.Skill("scouting") ?? 0) / 400.0 + Math.Max(0, ClanPerk(State.PlayerClan, PerkEffect.SneakChance)) / 100.0
                - Math.Max(0, (party?.Troops.TotalTroops ?? 0) - 10) * 0.005 - (CrimeTierWith(s) >= CrimeTier.Outlaw ? 0.15 : 0);
            // Clamped so that sneaking never fails every time and never works every time: at least
            // 0.05 and at most 0.95.
            return Math.Max(0.05, Math.Min(0.95, chance));
        }

        public CommandResult SneakIn()
        {
            var why = SneakInReason(); if (why.Length > 0) return CommandResult.Fail(why);
            var s = CrimeGate();
            // The gate record is cleared before the roll, so whether the attempt works or fails,
            // the player no longer stands at a gate.
            State.Crime.GateSettlementId = "";
            if (!State.Random.Get("crime").Chance(SneakChance(s)))
            {
                // Failure leaves health at no more than half without raising it; AddCrime adds 5
                // and touches the state, and the player stays outside.
                State.PlayerHero.Health = Math.Min(State.PlayerHero.Health, 0.5);
                AddCrime(CrimeFactionOf(s), 5, "trying to sneak into " + s.Name, s.Id);
                return CommandResult.Fail("The guards see through you: you are beaten and driven off from " + s.Name + ".");
            }
            EnterSettlementInternal(State.PlayerParty, s);
            // The disguise is tied to this settlement, which makes InDisguise true while the
            // player stays inside it.
            State.Crime.DisguisedSettlementId = s.Id;
            GrantSkillExperience(State.PlayerHero, "roguery", 20);
            State.Touch();
            return CommandResult.Success("You slip into " + s.Name + " with the farmers going to market.");
        }

        /// <summary>The player may walk the streets of the town or castle they are in.</summary>
        public string TownVisitReason()
        {
            // Checks run in this order: the player must be free, inside a town or castle, and with
            // their party as an active hero.
            var free = RequireFree(); if (!free.Ok) return free.Message;
            var s = CurrentSettlement();
            if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return "Go into a town or castle first.";
            var hero = State.PlayerHero;
            if (hero == null || hero.State != HeroState.Active || !IsPresentPartyHero(State.PlayerParty, hero)) return "You have to be with your party.";
            return "";
        }

        /// <summary>A person of the place for the crowd: the culture's basic troop when it walks the streets, else the given unit.</summary>
        public UnitDef TownVisitLocal(Settlement s, UnitDef fallback)
        {
            // A null settlement or unknown culture leaves the basic troop empty, so the choice
            // falls to the fallback.
            var basic = UnitDef(Content.Cultures.Get(s?.CultureId ?? "")?.BasicTroop ?? "");
            // The culture's basic troop is tried first, then the fallback, then the first content
            // unit that walks the streets. If none does, the fallback is returned even though it
            // fails the test, and it may be null.
            return WalksTheStreets(basic) ? basic : WalksTheStreets(fallback) ? fallback : Content.Units.FirstOrDefault(WalksTheStreets) ?? fallback;
        }

        /// <summary>A unit fit for the streets: on foot and no monster.</summary>
        public static bool WalksTheStreets(UnitDef u) { return u != null && !u.Mounted && u.Role != TroopRole.Monster; }

        // ---------------- underworld ----------------

        public List<AlleyState> AlleysOf(Settlement s) { return UnderworldSystem.AlleysOf(s); }
        public AlleyState Alley(string id) { return UnderworldSystem.Alley(id); }
        public bool OwnsAlley(AlleyState a) { return UnderworldSystem.OwnsAlley(a); }
        public long AlleyIncome(AlleyState a) { return UnderworldSystem.AlleyIncome(a); }
        public string AssignOverseerReason(string alleyId, string heroId) { return UnderworldSystem.AssignOverseerReason(alleyId, heroId); }
        public CommandResult AssignOverseer(string alleyId, string heroId) { return UnderworldSystem.AssignOverseer(alleyId, heroId); }
        public string RecallOverseerReason(string alleyId) { return UnderworldSystem.RecallOverseerReason(alleyId); }
        public CommandResult RecallOverseer(string alleyId) { return UnderworldSystem.RecallOverseer(alleyId); }
        public List<Hero> DungeonPrisonersHere() { return UnderworldSystem.DungeonPrisonersHere(); }
        public string PrisonBreakReason(string heroId) { return UnderworldSystem.PrisonBreakReason(heroId); }
        public string AlleyFightReason(string alleyId) { return UnderworldSystem.AlleyFightReason(alleyId); }
        public BattlePlan PreparePrisonBreak(string heroId) { return UnderworldSystem.PreparePrisonBreak(heroId); }
        public BattlePlan PrepareAlleyFight(string alleyId) { return UnderworldSystem.PrepareAlleyFight(alleyId); }
        public BattlePlan PrepareTownVisit() { return UnderworldSystem.PrepareTownVisit(); }
        public BattlePlan PrepareExecutionScene(string heroId, bool inDungeon) { return UnderworldSystem.PrepareExecutionScene(heroId, inDungeon); }
        public CommandResult CompleteCrimeMission(string mission, CrimeMissionResult result) { return UnderworldSystem.CompleteCrimeMission(mission, result); }
        internal void CapturePlayerInDungeon(Settlement s) { UnderworldSystem.CapturePlayerInDungeon(s); }
        public void DailyAlleys() { UnderworldSystem.DailyAlleys(); }

        /// <summary>A seed for System.Random that depends on the text alone.</summary>
        public static int StableSeed(string text) { return (int)(StableHash.Fnv1a64(text ?? "") & 0x7fffffff); }

        internal static readonly string[] AlleyNames = { "the Tanners' Row", "Rat Lane", "the Crooked Steps", "Gallows Court", "the Old Well", "Cutpurse Yard", "the Dye Pits", "Lantern Alley", "the Shambles", "Beggars' Arch" };
        internal static readonly string[] GangNames = { "the Red Hands", "the Night Wolves", "the Salt Rats", "the Grey Cloaks", "the Iron Dogs", "the Black Ravens" };
        internal static readonly string[] GangLeaderNames = { "Scar-Eyed Benno", "Mother Grisel", "Tomas the Knife", "One-Ear Wulf", "Silent Marta", "Fat Odo" };
        internal static readonly string[] OutlawChiefNames = { "Harald Redbeard", "Vesna the Cruel", "Old Ugo", "Brannoc Black-Tooth", "Ilse of the Marsh", "Kettil Half-Hand" };
        /// <summary>The pack's bandits on foot fill the gangs, and their chief leads them.</summary>
        internal static readonly string[] ThugUnits = { "unit.raider.clubber", "unit.raider.thrower" };
        internal static readonly string[] GangLeaderUnits = { "unit.raider.chief" };
        /// <summary>Townsfolk of the crowd, by weight: the realms' levies.</summary>
        internal static readonly (string UnitId, int Weight)[] TownCivilians = { ("unit.north.recruit", 1), ("unit.south.recruit", 1) };
        /// <summary>Units that walk but make poor town guards.</summary>
        internal static readonly HashSet<string> OddGuards = new HashSet<string>(StringComparer.Ordinal) { "unit.raider.clubber", "unit.raider.thrower", "unit.raider.chief" };

        // ---------------- hideouts ----------------

        public HideoutRecord Hideout(string settlementId) { return HideoutsSystem.Hideout(settlementId); }
        public bool HideoutKnown(Settlement s) { return HideoutsSystem.HideoutKnown(s); }
        public bool HideoutKnown(string settlementId) { return HideoutsSystem.HideoutKnown(settlementId); }
        public string HideoutChiefDescription(string settlementId) { return HideoutsSystem.HideoutChiefDescription(settlementId); }
        public CommandResult DeveloperRevealHideouts() { return HideoutsSystem.DeveloperRevealHideouts(); }
        public int HideoutSquadLimit() { return HideoutsSystem.HideoutSquadLimit(); }
        public Settlement HideoutHere() { return HideoutsSystem.HideoutHere(); }
        public string HideoutAssaultReason(string settlementId) { return HideoutsSystem.HideoutAssaultReason(settlementId); }
        public string HideoutGangEstimate(string settlementId) { return HideoutsSystem.HideoutGangEstimate(settlementId); }
        public void SuggestHideoutSquad(out SortedDictionary<string, int> troops, out List<string> heroes) { HideoutsSystem.SuggestHideoutSquad(out troops, out heroes); }
        public string HideoutSquadReason(IDictionary<string, int> troops, IList<string> heroes) { return HideoutsSystem.HideoutSquadReason(troops, heroes); }
        public CommandResult StartHideoutAssault(string settlementId, IDictionary<string, int> troops, IList<string> heroes) { return HideoutsSystem.StartHideoutAssault(settlementId, troops, heroes); }
        public void CancelHideoutEncounter(Encounter enc) { HideoutsSystem.CancelHideoutEncounter(enc); }
        public void CompleteHideoutRaid(Encounter enc, BattleResult result, BattleReport report) { HideoutsSystem.CompleteHideoutRaid(enc, result, report); }
        public string HideoutChiefPending => HideoutsSystem.HideoutChiefPending;
        public StoryPrompt HideoutPrompt(string settlementId) { return HideoutsSystem.HideoutPrompt(settlementId); }
        public CommandResult ChooseHideoutOption(string settlementId, string option) { return HideoutsSystem.ChooseHideoutOption(settlementId, option); }

        // ---------------- scouts ----------------

        public List<ScoutOffer> ScoutOffers(Settlement town) { return ScoutingSystem.ScoutOffers(town); }
        public IEnumerable<Settlement> ScoutTargets() { return ScoutingSystem.ScoutTargets(); }
        public string ScoutHireReason(int index, string targetId) { return ScoutingSystem.ScoutHireReason(index, targetId); }
        public long ScoutTravelMinutes(Settlement from, Settlement target) { return ScoutingSystem.ScoutTravelMinutes(from, target); }
        public CommandResult HireScout(int index, string targetId) { return ScoutingSystem.HireScout(index, targetId); }
        public ScoutReportState ScoutReport(string settlementId) { return ScoutingSystem.ScoutReport(settlementId); }
        /// <summary>
        /// Returns the state's own list, not a copy, so adding to or removing from it changes the
        /// campaign.
        /// </summary>
        public List<ScoutMissionState> ScoutMissions => State.Scouting.Missions;
        public string ScoutRange(int low, int high) { return ScoutingSystem.Range(low, high); }
        public static string ScoutSummary(ScoutReportState r) { return ScoutingSystem.Summary(r); }

        // ---------------- borrowed: members of other areas, in their plainest form ----------------



        /// <summary>The best scouting skill among the heroes with the player's party.</summary>
        public int BestScout()
        {
            var p = State.PlayerParty;
            // Hero ids that do not resolve, and heroes who are not active, are skipped. With no
            // party, or no such hero, the result is 0.
            return p == null ? 0 : p.Troops.Heroes.Select(id => State.Heroes.Get(id)).Where(h => h != null && h.State == HeroState.Active).Select(h => h.Skill("scouting")).DefaultIfEmpty(0).Max();
        }
        /// <summary>5 map units, and one more for each 100 scouting of the party's best scout.</summary>
        public double SightRange(Party p) { return 5 + (p != null && p.Id == State.PlayerPartyId ? BestScout() : 0) / 100.0 + Math.Max(0, PartyPerk(p, PerkEffect.Sight)); }

        /// <summary>
        /// Rounds to the nearest ten, halves to even: 1234 gives 1230, 1235 gives 1240, and 1245
        /// gives 1240 because 124.5 rounds to 124.
        /// </summary>
        internal static long Round10(double v) { return (long)Math.Round(v / 10.0) * 10; }

        public void EnterSettlementInternal(Party p, Settlement s)
        {
            // A null party or settlement does nothing.
            if (p == null || s == null) return;
            ClearOrder(p);
            // The order is cleared first; then the party is placed in the settlement and moved
            // onto its position.
            p.State = PartyState.InSettlement; p.CurrentSettlementId = s.Id; p.Position = s.Position;
            // Only for the player's party: the menu opens on this settlement, keep access is
            // reset, and the time states are updated.
            if (p.Id == State.PlayerPartyId) { State.Player.MenuSettlementId = s.Id; State.Player.KeepAccessSettlementId = ""; UpdatePlayerTimeStates(); }
        }

        /// <summary>
        /// The key does not depend on argument order: ("b", "a") and ("a", "b") both give "a|b"
        /// under ordinal comparison.
        /// </summary>
        static string RelationKey(string a, string b) { return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a; }

    }
}

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Checks the rescue offer a won battle left: counts and tallies must be whole and not negative.</summary>
    public static class RescueValidation
    {
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            // A null state, player or report yields an empty list, so having no rescue offer is
            // not an error.
            var r = state?.Player?.LastReport;
            if (r == null) return errors;
            // A missing roster is the only error reported, because the stack checks below would
            // need it.
            if (r.RescuedTroops == null) { errors.Add("The rescue offer has no roster."); return errors; }
            // However many stacks are null or negative, this adds a single message.
            if (r.RescuedTroops.Stacks.Any(s => s == null || s.Healthy < 0 || s.Wounded < 0 || s.Xp < 0)) errors.Add("The rescue offer has negative counts.");
            // The recruited and released tallies are checked apart from the stacks, so one report
            // can carry both messages.
            if (r.RescuedRecruited < 0 || r.RescuedReleased < 0) errors.Add("The rescue offer has negative tallies.");
            return errors;
        }
    }
}
