/*
 * The facade's heroes area: hero development and progression, abilities, companions and their
 * party roles, families (kin, marriage, births, ageing and deaths, courtship, succession and
 * inheritance), the local notables, and conversations with heroes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Conversation
{
    /// <summary>Topics a hero talk can turn to; the ids of the options that open them.</summary>
    public static partial class Topics
    {
        /// <summary>
        /// Each value is the id of a conversation option. FillOptions and StartTownConversation add
        /// options with these ids, and ChooseConversationOption switches on them, so no two may
        /// share a value. Leave is "bye", the same id that StartEncounterTalk gives its "Never
        /// mind." option.
        /// </summary>
        public const string News = "news", Hear = "hear", Need = "need", Coin = "coin";
        public const string Leave = "bye", Court = "court", Propose = "propose", Hire = "hire", Rejoin = "rejoin", AboutYou = "about", Back = "back";
        /// <summary>
        /// Peace opens a peace barter and Oath a recruit barter, both through BarterSystem.Start.
        /// Work asks a quest giver for a quest.
        /// </summary>
        public const string Work = "work", Peace = "peace", Oath = "oath";
    }
}

namespace TabsBannerlord.Core.Campaign
{
    using Topics = TabsBannerlord.Core.Conversation.Topics;

    /// <summary>One talk: who speaks, what was said, and what can be said back.</summary>
    public sealed partial class Conversation
    {
        /// <summary>
        /// Lines holds only the latest reply, because ChooseConversationOption clears it before
        /// answering. PlayerLine is the text of the option just chosen, and Note is the message of
        /// the command that option ran. All fields default to "" rather than null, so callers can
        /// read them without checks.
        /// </summary>
        public string HeroId = "", Role = "", Name = "", Title = "", Topic = "", EncounterId = "", PlayerLine = "", Note = "";
        public List<string> Lines = new List<string>();
        public List<ConversationOption> Options = new List<ConversationOption>();
        /// <summary>
        /// Set by the Leave option, or when TalkReason refuses after a reply. Once it is true,
        /// ChooseConversationOption turns down every further option.
        /// </summary>
        public bool Ended;
    }

    /// <summary>A thing to say; a disabled one carries the reason.</summary>
    public sealed class ConversationOption
    {
        /// <summary>
        /// FillOptions sets Enabled exactly when Reason is empty. A disabled option keeps its
        /// Reason, which ChooseConversationOption returns as the failure message.
        /// </summary>
        public string Id = "", Text = "", Reason = "";
        public bool Enabled = true;
    }

    /// <summary>A child's upbringing stage waiting on a choice, and the age it falls at.</summary>
    public sealed class EducationStep { public string StageId = ""; public int Age; }

    /// <summary>
    /// The member names double as link prefixes, so renaming one breaks stored links such as
    /// bookmarks. EncyclopediaCategories lists the members in declared order, and
    /// EncyclopediaSearch walks them in that order.
    /// </summary>
    public enum EncyclopediaCategory { Heroes, Clans, Kingdoms, Settlements, Units, Concepts }

    /// <summary>Page links are "Category:id"; "" is the front page and "list:Category" a list.</summary>
    public static class EncyclopediaLinks
    {
        /// <summary>
        /// A null or empty id gives "", the front page, rather than a half-formed link. For
        /// example, For(Clans, "c7") is "Clans:c7", because the enum contributes its name.
        /// </summary>
        public static string For(EncyclopediaCategory category, string id) => string.IsNullOrEmpty(id) ? "" : category + ":" + id;
        public static bool TryParse(string link, out EncyclopediaCategory category, out string id)
        {
            // The outs are set first, so every false return leaves the default category and an
            // empty id.
            category = default; id = "";
            // Only the first colon splits, so an id may itself contain colons. A null link gives
            // -1. The check "at <= 0" then rejects null, a missing colon and a leading colon, and
            // a trailing colon is rejected by the next test.
            int at = link?.IndexOf(':') ?? -1;
            // Parsing is case-sensitive. IsDefined also rejects numeric prefixes such as "9:x",
            // which Enum.TryParse alone would accept. A list link such as "list:Heroes" fails
            // here, because "list" names no category.
            if (at <= 0 || at == link.Length - 1 || !Enum.TryParse(link.Substring(0, at), false, out category) || !Enum.IsDefined(typeof(EncyclopediaCategory), category)) return false;
            id = link.Substring(at + 1);
            return true;
        }
    }

    /// <summary>One line of a category list: what it shows, its facets to filter by and numbers to sort by.</summary>
    public sealed class EncyclopediaEntry
    {
        public EncyclopediaCategory Category;
        public string Link = "", Title = "", Subtitle = "", Color = "", Symbol = "", EmblemColor = "";
        /// <summary>
        /// True for entries that belong to the player: their clan's heroes, settlements and the
        /// clan itself, or the player's realm.
        /// </summary>
        public bool Yours;
        /// <summary>
        /// Maps a facet name such as "Culture" to this entry's single value. EncyclopediaFacets
        /// gathers these into the choices on offer, and EncyclopediaFilter compares ticked values
        /// against them.
        /// </summary>
        public Dictionary<string, string> Facets = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Sort keys named by EncyclopediaSorts. An entry without a key sorts as double.MinValue,
        /// so it comes first in ascending order.
        /// </summary>
        public Dictionary<string, double> Numbers = new Dictionary<string, double>(StringComparer.Ordinal);
    }

    public sealed class EncyclopediaRow { public string Label = "", Value = "", Link = "", Tip = ""; public int Indent; }
    /// <summary>
    /// Text stands in for rows when a section has none, for example "None." for a clan without
    /// fiefs or "No known kin.".
    /// </summary>
    public sealed class EncyclopediaSection { public string Title = "", Text = ""; public List<EncyclopediaRow> Rows = new List<EncyclopediaRow>(); }

    public sealed class EncyclopediaPage
    {
        /// <summary>
        /// MapTarget is the settlement or party id the map can centre on. It stays "" for pages
        /// without a place, such as dead or captive heroes, clans, realms and units.
        /// </summary>
        public string Link = "", Title = "", Subtitle = "", Summary = "", Color = "", Symbol = "", EmblemColor = "", MapTarget = "";
        public EncyclopediaCategory Category;
        public List<EncyclopediaSection> Sections = new List<EncyclopediaSection>();
    }

    /// <summary>A list's text search, sort and ticked facet values.</summary>
    public sealed class EncyclopediaQuery
    {
        /// <summary>
        /// Sort is "Name" to order by title; any other value is looked up in each entry's Numbers.
        /// </summary>
        public string Search = "", Sort = "Name";
        public bool Descending;
        /// <summary>
        /// Toggle deletes a list once it is empty, so Filters only ever holds facets with at least
        /// one ticked value. EncyclopediaFilter also treats an empty list as no filter.
        /// </summary>
        public Dictionary<string, List<string>> Filters = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        public bool IsTicked(string key, string value) => Filters.TryGetValue(key, out var values) && values.Contains(value);
        /// <summary>
        /// Ticking a value twice unticks it. For example, Toggle("Culture", "X") creates the
        /// "Culture" list and adds "X"; a second call removes "X", and the now empty key is
        /// dropped.
        /// </summary>
        public void Toggle(string key, string value)
        {
            if (!Filters.TryGetValue(key, out var values)) Filters[key] = values = new List<string>();
            if (!values.Remove(value)) values.Add(value);
            if (values.Count == 0) Filters.Remove(key);
        }
    }

    /// <summary>The difficulty settings a campaign offers, and the presets that fill them all at once.</summary>
    public static class Difficulty
    {
        /// <summary>
        /// Position matters. Apply and PresetOf use a name's index here to pick its row of
        /// PresetPicks, so this array and those rows must stay in the same order.
        /// </summary>
        public static readonly string[] Presets = { "Relaxed", "Normal", "Hard", "Brutal" };

        /// <summary>
        /// Builds one option. Get and Set read and write a single CampaignSettings field, so
        /// presets, single option changes and PresetOf all go through the same delegates.
        /// </summary>
        static DifficultyOption O(string id, string name, string help, Func<CampaignSettings, double> get, Action<CampaignSettings, double> set, double[] values, params string[] labels) =>
            new DifficultyOption { Id = id, Name = name, Help = help, Get = get, Set = set, Values = values, Labels = labels };

        /// <summary>Each option's values run from the easiest to the hardest.</summary>
        public static readonly IReadOnlyList<DifficultyOption> Options = new[]
        {
            O("difficulty", "Overall challenge", "How hard the world pushes back.", s => s.Difficulty, (s, v) => s.Difficulty = v, new[] { 0.5, 1, 1.5, 2 }, "Low", "Normal", "High", "Very high"),
            O("player_damage", "Damage you take", "How much harm reaches your own hero in battle.", s => s.PlayerDamageTaken, (s, v) => s.PlayerDamageTaken = v, new[] { 0.5, 0.75, 1 }, "Half", "Three quarters", "Full"),
            O("troop_damage", "Damage your troops take", "How much harm reaches your troops in battle.", s => s.TroopDamageTaken, (s, v) => s.TroopDamageTaken = v, new[] { 0.5, 0.75, 1 }, "Half", "Three quarters", "Full"),
            O("persuasion", "Persuasion", "How readily people are talked round.", s => s.PersuasionEase, (s, v) => s.PersuasionEase = v, new[] { 1.5, 1.25, 1, 0.75 }, "Very easy", "Easy", "Normal", "Hard"),
            O("map_speed", "Your map speed", "A bonus to your party's speed on the map.", s => s.PlayerMapSpeedBonus, (s, v) => s.PlayerMapSpeedBonus = v, new[] { 0.2, 0.1, 0 }, "+20%", "+10%", "None"),
            O("disguise", "Disguise detection", "How easily guards see through a disguise.", s => s.DisguiseDetection, (s, v) => s.DisguiseDetection = v, new[] { 0.5, 1, 1.5 }, "Lax", "Normal", "Sharp"),
            O("ai_lords", "Lords' strength", "How large the other lords' parties grow.", s => s.AiLordStrength, (s, v) => s.AiLordStrength = v, new[] { 0.75, 1, 1.25 }, "Weaker", "Normal", "Stronger"),
        };

        // The option index each preset picks, in Options order.
        // Normal is a new campaign's settings.
        static readonly int[][] PresetPicks = { new[] { 0, 0, 0, 0, 0, 0, 0 }, new[] { 1, 2, 2, 2, 2, 1, 1 }, new[] { 2, 2, 2, 2, 2, 1, 2 }, new[] { 3, 2, 2, 3, 2, 2, 2 } };

        /// <summary>
        /// Any name outside Presets, including the "Custom" that PresetOf returns, gets the text
        /// for a mixed setup.
        /// </summary>
        public static string Describe(string preset)
        {
            switch (preset)
            {
                case "Relaxed": return "Gentle battles and a forgiving world, to enjoy the story.";
                case "Normal": return "The campaign as it is meant to be played.";
                case "Hard": return "Full damage, stronger lords and a harsher world.";
                case "Brutal": return "Everything against you; persuasion is hard and the world is very hard.";
                default: return "Your own mix of the settings below.";
            }
        }

        /// <summary>Sets every option to the preset's value; false for an unknown preset.</summary>
        public static bool Apply(string preset, CampaignSettings settings)
        {
            // A null or unknown preset gives -1, so nothing is written before false is returned. A
            // null settings object is also refused before any Set call.
            int p = Array.IndexOf(Presets, preset);
            if (p < 0 || settings == null) return false;
            // PresetPicks[p][i] is an index into option i's Values, not the value itself. For
            // example, "Hard" is row 2, which sets persuasion to Values[2] = 1 and lords' strength
            // to Values[2] = 1.25. Because the values come from the same arrays, PresetOf's exact
            // comparison matches afterwards.
            for (int i = 0; i < Options.Count; i++) Options[i].Set(settings, Options[i].Values[PresetPicks[p][i]]);
            return true;
        }

        /// <summary>The preset the settings match exactly, else "Custom".</summary>
        public static string PresetOf(CampaignSettings settings) =>
            Presets.Where((name, p) => Options.Select((o, i) => o.Get(settings) == o.Values[PresetPicks[p][i]]).All(x => x)).FirstOrDefault() ?? "Custom";
    }

    /// <summary>
    /// A priced offer for resetting a hero's development. ExpectedRevision is the value the caller
    /// hands back to RetrainHero.
    /// </summary>
    public sealed class HeroRetrainingQuote
    {
        public string HeroId = "", Reason = "";
        public long Cost, ExpectedRevision;
        /// <summary>
        /// True when Reason is null or empty. Any refusal text makes the quote not allowed.
        /// </summary>
        public bool Allowed => string.IsNullOrEmpty(Reason);
    }

    public sealed partial class Campaign
    {
        /// <summary>
        /// Each system here is built on first access, given this Campaign, and kept from then on.
        /// The public members further down only pass through to them, so callers never touch the
        /// systems directly.
        /// </summary>
        HeroDevelopmentSystem _heroDevelopment; internal HeroDevelopmentSystem HeroDevelopmentSystem => _heroDevelopment ??= new HeroDevelopmentSystem(this);
        ProgressionSystem _progression; internal ProgressionSystem ProgressionSystem => _progression ??= new ProgressionSystem(this);
        SkillTrainingSystem _skillTraining; internal SkillTrainingSystem SkillTrainingSystem => _skillTraining ??= new SkillTrainingSystem(this);
        AbilitiesSystem _abilities; internal AbilitiesSystem AbilitiesSystem => _abilities ??= new AbilitiesSystem(this);
        FamilyLawSystem _familyLaw; internal FamilyLawSystem FamilyLawSystem => _familyLaw ??= new FamilyLawSystem(this);
        CourtshipSystem _courtship; internal CourtshipSystem CourtshipSystem => _courtship ??= new CourtshipSystem(this);
        SuccessionSystem _succession; internal SuccessionSystem SuccessionSystem => _succession ??= new SuccessionSystem(this);
        NotablesSystem _notables; internal NotablesSystem NotablesSystem => _notables ??= new NotablesSystem(this);

        // ---------------- clock ----------------

        partial void StartedHeroes()
        {
            // Families and Notables are created when missing, so the steps below and the daily
            // work can read them without null checks. The Ensure calls then fill any missing
            // per-hero or per-notable fields. StartFamilies runs last, once those fields exist.
            State.Families ??= new FamiliesState();
            State.Notables ??= new List<NotableState>();
            ProgressionSystem.EnsureHeroProgressionFields();
            AbilitiesSystem.EnsureAbilityFields();
            EnsureNotableFields();
            HeroDevelopmentSystem.EnsureHeroAttributes();
            StartFamilies();
        }

        partial void DailyHeroes()
        {
            var families = State.Families;
            // LastDay limits the family work to one run per clock day, even if DailyHeroes is
            // called again on the same day.
            if (families.LastDay == State.Clock.Day) return;
            families.LastDay = State.Clock.Day;
            if (!Settings.PeopleAge)
                // Ages are kept still by moving every living hero's birth a day on.
                foreach (var h in State.Heroes.Where(h => h.State != HeroState.Dead)) h.BornDay++;
            // Deaths run before births and marriages. Births skip dead mothers and LordsMarry
            // takes only active heroes, so a hero who dies today neither conceives nor marries
            // today.
            if (Settings.OldAgeDeaths) OldAgeDeaths();
            if (Settings.Births) Births();
            if (Settings.LordsMarry) LordsMarry();
            EducationDaily();
            // Runs after today's deaths, births and marriages, so it sees the clans as those steps
            // left them.
            FamilyLawSystem.InheritExtinctClans();
            NotablesSystem.ReplaceUnavailableNotables();
            CompanionsDaily();
            RoleTrainingDaily();
            ApprovalDaily();
            CultureSpreadDaily();
        }

        // ---------------- development and progression ----------------

        public const int MinHeroLevel = 1, MaxHeroLevel = 50;
        /// <summary>
        /// These static members pass straight to static helpers of the systems. The instance
        /// members below pass to the lazily built systems, giving callers one facade.
        /// </summary>
        public static int HeroFocusPointsForLevel(int level) => HeroDevelopmentSystem.HeroFocusPointsForLevel(level);
        public static int ExtraFocus(Hero hero) => HeroDevelopmentSystem.ExtraFocus(hero);
        public static long HeroXpForLevel(int level) => ProgressionSystem.HeroXpForLevel(level);
        public static int HeroLevelForXp(long xp) => ProgressionSystem.HeroLevelForXp(xp);
        public int HeroFocusBudget(Hero hero) => HeroDevelopmentSystem.HeroFocusBudget(hero);
        public int HeroFocusAvailable(Hero hero) => HeroDevelopmentSystem.HeroFocusAvailable(hero);
        public int HeroSkillFocus(Hero hero, string skill) => HeroDevelopmentSystem.HeroSkillFocus(hero, skill);
        public double HeroLearningRate(Hero hero, string skill) => HeroDevelopmentSystem.HeroLearningRate(hero, skill);
        public int HeroLearningLimit(Hero hero, string skill) => HeroDevelopmentSystem.HeroLearningLimit(hero, skill);
        public int HeroAttribute(Hero hero, string attribute) => HeroDevelopmentSystem.HeroAttribute(hero, attribute);
        public int HeroAttributeBudget(Hero hero) => HeroDevelopmentSystem.HeroAttributeBudget(hero);
        public int HeroAttributePointsAvailable(Hero hero) => HeroDevelopmentSystem.HeroAttributePointsAvailable(hero);
        public string HeroAttributeChoiceReason(string heroId, string attribute) => HeroDevelopmentSystem.HeroAttributeChoiceReason(heroId, attribute);
        public CommandResult InvestHeroAttribute(string heroId, string attribute) => HeroDevelopmentSystem.InvestHeroAttribute(heroId, attribute);
        public string HeroFocusChoiceReason(string heroId, string skill) => HeroDevelopmentSystem.HeroFocusChoiceReason(heroId, skill);
        public CommandResult InvestHeroFocus(string heroId, string skill) => HeroDevelopmentSystem.InvestHeroFocus(heroId, skill);
        public HeroRetrainingQuote QuoteHeroRetraining(string heroId) => HeroDevelopmentSystem.QuoteHeroRetraining(heroId);
        public CommandResult RetrainHero(string heroId, long expectedRevision) => HeroDevelopmentSystem.RetrainHero(heroId, expectedRevision);
        public string MainWeaponSkill(Hero hero) => HeroDevelopmentSystem.MainWeaponSkill(hero);
        /// <summary>
        /// The id is resolved with UnitDef first, so the system receives a UnitDef, or null for an
        /// unknown id.
        /// </summary>
        public string UnitWeaponSkill(string unitId) => HeroDevelopmentSystem.UnitWeaponSkill(UnitDef(unitId));
        /// <summary>The skill a combatant fights with: a hero's main weapon skill, else the unit's.</summary>
        public string CombatantWeaponSkill(Battle.Combatant combatant) =>
            combatant == null ? "one_handed" : State.Heroes.Get(combatant.HeroId) is Hero h ? MainWeaponSkill(h) : UnitWeaponSkill(combatant.UnitId);
        internal void InitialiseHero(Hero hero) => HeroDevelopmentSystem.InitialiseHero(hero);

        public int HeroLevel(Hero hero) => ProgressionSystem.HeroLevel(hero);
        public double HeroBattleHealthBonus(string heroId) => ProgressionSystem.HeroBattleHealthBonus(heroId);
        public void GrantHeroExperience(Hero hero, int xp) => ProgressionSystem.GrantHeroExperience(hero, xp);
        public void GrantSkillExperience(Hero hero, string skill, double xp, bool grantHeroXp = true) => ProgressionSystem.GrantSkillExperience(hero, skill, xp, grantHeroXp);
        public void ApplyRoleTraining(Party party, PartyRole role, Hero worker, double work) => ProgressionSystem.ApplyRoleTraining(party, role, worker, work);
        public void GrantDailySkillExperience(Hero hero, string skill, double xp, double limit) => ProgressionSystem.GrantDailySkillExperience(hero, skill, xp, limit);
        public string HeroPerkChoiceReason(string heroId, string perkId) => ProgressionSystem.HeroPerkChoiceReason(heroId, perkId);
        public bool HasPerkToChoose(string heroId) => ProgressionSystem.HasPerkToChoose(heroId);
        public CommandResult ChooseHeroPerk(string heroId, string perkId) => ProgressionSystem.ChooseHeroPerk(heroId, perkId);
        public bool HasRolePerk(Party party, PartyRole role, string perkId) => ProgressionSystem.HasRolePerk(party, role, perkId);

        internal void TrainDiplomacy(double xp) => SkillTrainingSystem.TrainDiplomacy(xp);
        internal void TrainDiplomacyForRansom(long troops) => SkillTrainingSystem.TrainDiplomacyForRansom(troops);
        internal void TrainSiegeEngineers(SiegeState siege, double hours, bool attackersBuilt, int attackersFinished, bool defendersBuilt, int defendersFinished)
            => SkillTrainingSystem.TrainSiegeEngineers(siege, hours, attackersBuilt, attackersFinished, defendersBuilt, defendersFinished);
        /// <summary>
        /// Both always credit the player's own hero, and they also grant hero experience.
        /// TrainRoguery's long value is passed on where GrantSkillExperience takes a double.
        /// </summary>
        internal void TrainCharm(int xp) => GrantSkillExperience(State.PlayerHero, "charm", xp, true);
        internal void TrainRoguery(long xp) => GrantSkillExperience(State.PlayerHero, "roguery", xp, true);

        /// <summary>True when the hero has chosen the perk and still meets its skill requirement.</summary>
        public bool HasHeroPerk(Hero hero, string perkId)
        {
            // Returns false for an unknown perk id or a hero without a perk list.
            var perk = HeroPerks.Get(perkId);
            // A chosen perk only counts while the hero's skill in it is at least RequiredSkill. If
            // the skill is below that, the perk is ignored until it is reached again.
            return hero?.Perks != null && perk != null && hero.Perks.Contains(perkId) && hero.Skill(perk.Skill) >= perk.RequiredSkill;
        }

        // The mods of a hero's perks in force, of one scope and effect, for the target (or untargeted).
        IEnumerable<PerkMod> PerkMods(Hero hero, PerkScope scope, PerkEffect effect, string target, string skill = null) =>
            hero?.Perks == null ? Enumerable.Empty<PerkMod>() : hero.Perks.Where(id => HasHeroPerk(hero, id)).Select(HeroPerks.Get)
                .Where(p => skill == null || p.Skill == skill).SelectMany(p => p.Mods)
                .Where(m => m.Scope == scope && m.Effect == effect && (m.Target.Length == 0 || m.Target == target));

        /// <summary>The hero's own bonus of this effect, summed over their perks (0.1 is +10%).</summary>
        public double PersonalPerk(Hero hero, PerkEffect effect, string target = null) => PerkMods(hero, PerkScope.Personal, effect, target).Sum(m => m.Value);

        /// <summary>A role's party bonus: the holder's party perks of the role's skill.</summary>
        public double PartyPerkFrom(Party party, PartyRole role, PerkEffect effect, string target = null) =>
            PerkMods(RoleHolder(party, role), PerkScope.Party, effect, target, RoleSkillId(role)).Sum(m => m.Value);

        /// <summary>
        /// A party's bonus: the leader's party perks of skills no role covers, plus each role's own.
        /// </summary>
        public double PartyPerk(Party party, PerkEffect effect, string target = null)
        {
            // A null party yields no bonus. A party without a fit, present leader still collects
            // its role holders' bonuses below.
            if (party == null) return 0;
            // The skills of the four party roles, in RolesInOrder's order. They are subtracted
            // from the leader's sum so that perks of role skills arrive only through role holders.
            var roleSkills = RolesInOrder.Select(RoleSkillId).ToList();
            Hero leader = State.Heroes.Get(party.LeaderHeroId);
            // For example, suppose the leader has a party-scope scouting perk worth 0.1 and one of
            // another skill worth 0.05. Then own = 0.15 − 0.1 = 0.05, and the scouting 0.1 comes
            // back only if the leader holds the scout role. The leader must be present, active and
            // fit for any of this to count.
            double own = leader != null && IsPresentPartyHero(party, leader) && leader.CanFight
                ? PerkMods(leader, PerkScope.Party, effect, target).Sum(m => m.Value) - roleSkills.Sum(s => PerkMods(leader, PerkScope.Party, effect, target, s).Sum(m => m.Value))
                : 0;
            // Each role adds its holder's party perks of that role's skill through PartyPerkFrom.
            // A role with no holder adds 0, because PerkMods returns nothing for a null hero.
            return own + RolesInOrder.Sum(r => PartyPerkFrom(party, r, effect, target));
        }

        /// <summary>A clan's bonus from its leader's clan perks.</summary>
        public double ClanPerk(Clan clan, PerkEffect effect, string target = null) =>
            clan == null ? 0 : PerkMods(State.Heroes.Get(clan.LeaderHeroId), PerkScope.Clan, effect, target).Sum(m => m.Value);

        /// <summary>Extra relation points the player's perks add to every gain.</summary>
        public int RelationPerkBonus() => (int)Math.Round(PersonalPerk(State.PlayerHero, PerkEffect.RelationBonus));

        // ---------------- abilities ----------------

        public AbilityDef Ability(string id) => AbilitiesSystem.Ability(id);
        /// <summary>
        /// The ability members pass to AbilitiesSystem. KnownAbilities is re-read on every access.
        /// </summary>
        public IEnumerable<AbilityDef> KnownAbilities => AbilitiesSystem.KnownAbilities;
        public string AbilityName(string id) => AbilitiesSystem.AbilityName(id);
        public int ImportAbilities(IEnumerable<AbilityDef> abilities) => AbilitiesSystem.ImportAbilities(abilities);
        public bool HeroKnowsAbility(Hero hero, string abilityId) => AbilitiesSystem.HeroKnowsAbility(hero, abilityId);
        public bool AbilityActive(Hero hero, string abilityId) => AbilitiesSystem.AbilityActive(hero, abilityId);
        public int ActiveAbilityCount(Hero hero) => AbilitiesSystem.ActiveAbilityCount(hero);
        public void LearnAbility(Hero hero, string abilityId) => AbilitiesSystem.LearnAbility(hero, abilityId);
        public string AbilityHeroReason(string heroId) => AbilitiesSystem.AbilityHeroReason(heroId);
        public string AbilityToggleReason(string heroId, string abilityId, bool on) => AbilitiesSystem.AbilityToggleReason(heroId, abilityId, on);
        public CommandResult SetAbilityActive(string heroId, string abilityId, bool on) => AbilitiesSystem.SetAbilityActive(heroId, abilityId, on);

        // ---------------- notables ----------------

        public void EnsureNotableFields() => NotablesSystem.EnsureNotableFields();
        public NotableState SettlementNotable(string settlementId) => NotablesSystem.SettlementNotable(settlementId);
        public int NotableRelationFor(string clanId, NotableState notable) => NotablesSystem.NotableRelationFor(clanId, notable);
        public void AdjustNotableRelation(string notableId, int delta, string reason) => NotablesSystem.AdjustNotableRelation(notableId, delta, reason);
        public bool TryBeginRecruitPoolRecovery(Settlement settlement) => NotablesSystem.TryBeginRecruitPoolRecovery(settlement);
        public string RecruitSlotRelationReason(Settlement settlement, RecruitSlot slot, string clanId) => NotablesSystem.RecruitSlotRelationReason(settlement, slot, clanId);
        /// <summary>
        /// Recruit relies on this returning "" before it reads the current settlement, the slot and
        /// the unit, since it checks none of them itself.
        /// </summary>
        public string RecruitmentReason(int slotIndex) => NotablesSystem.RecruitmentReason(slotIndex);
        /// <summary>Hires the volunteer in that slot of the settlement the player is in; the slot stands empty until it refills.</summary>
        public CommandResult Recruit(int slotIndex)
        {
            string why = RecruitmentReason(slotIndex);
            if (why.Length > 0) return CommandResult.Fail(why);
            // These lookups are used unchecked. They depend on RecruitmentReason having accepted
            // the slot index in the settlement the player is in.
            var s = CurrentSettlement(); var slot = s.Recruits[slotIndex]; var unit = UnitDef(slot.UnitId); var party = State.PlayerParty;
            // The price comes from RecruitPrice, so party recruit-cost perks lower it. The amount
            // goes to the player clan's ledger under Recruitment.
            State.Transact(State.PlayerClan, -RecruitPrice(party, unit), LedgerAccount.Recruitment, "Recruited a " + unit.Name + " at " + s.Name);
            party.Troops.Add(unit.Id, 1);
            // The slot is marked unavailable rather than removed, which keeps the other slots at
            // their indexes.
            slot.Available = false;
            State.Touch();
            return CommandResult.Success(unit.Name + " joins your party.");
        }

        /// <summary>
        /// A new notable is of the settlement's culture; one in three successors keeps the
        /// predecessor's culture when it differs, picked by a stable hash of the notable's id.
        /// </summary>
        internal string NewNotableCulture(Settlement settlement, string previousCultureId, string notableId)
        {
            // The predecessor's culture is kept only if it differs from the settlement's, exists
            // in Content and the hash of the new notable's id divides by 3. That is about one id
            // in three, and the same id always gives the same answer. A null id is hashed as "".
            if (!string.IsNullOrEmpty(previousCultureId) && previousCultureId != settlement.CultureId && Content.Cultures.Contains(previousCultureId)
                && StableHash.Fnv1a64(notableId ?? "") % 3 == 0) return previousCultureId;
            // Otherwise the settlement's culture is used, or "" when it has none.
            return settlement.CultureId ?? "";
        }

        // ---------------- kin ----------------

        /// <summary>Years of age as a fraction: a year is Families.DaysPerYear days.</summary>
        public double HeroAge(Hero hero) => hero == null ? 0 : (Math.Min(State.Clock.Day, hero.State == HeroState.Dead && hero.DeathDay >= 0 ? hero.DeathDay : State.Clock.Day) - hero.BornDay) / (double)Families.DaysPerYear;
        /// <summary>A hero's first name: the name up to its first space.</summary>
        public static string First(Hero hero) => (hero?.Name ?? "").Split(' ')[0];
        /// <summary>
        /// Whole years, rounded down. An age of 29.9 reads as 29.
        /// </summary>
        public int HeroYears(Hero hero) => (int)Math.Floor(HeroAge(hero));
        /// <summary>
        /// HeroAge counts a dead hero only up to DeathDay, so a dead hero's grown status is fixed
        /// at the age they died.
        /// </summary>
        public bool IsGrown(Hero hero) => hero != null && HeroAge(hero) >= Families.GrownAge;
        /// <summary>
        /// A null hero is neither grown nor a child.
        /// </summary>
        public bool IsChild(Hero hero) => hero != null && !IsGrown(hero);
        /// <summary>Lords, the player and the family of landed clans count as nobles; bandits never.</summary>
        public bool IsNoble(Hero hero)
        {
            // Passes through a null hero before the clan lookup.
            if (hero == null) return false;
            var clan = State.Clans.Get(hero.ClanId);
            // A bandit clan overrides everything: even a lord or a family member of one is not a
            // noble.
            if (clan != null && clan.IsBandit) return false;
            // Any other hero flagged IsFamily counts as a noble too, such as a spouse who joined
            // by marriage.
            return hero.Occupation == HeroOccupation.Lord || hero.Occupation == HeroOccupation.Player || hero.IsFamily;
        }
        /// <summary>
        /// The link must be mutual and the spouse alive. A one-sided SpouseId or a dead partner
        /// gives null, and OnHeroDied clears both links on death.
        /// </summary>
        public Hero SpouseOf(Hero hero) { var s = State.Heroes.Get(hero?.SpouseId); return s != null && s.State != HeroState.Dead && s.SpouseId == hero.Id ? s : null; }
        /// <summary>
        /// Unknown or empty parent ids are dropped, so the list holds zero, one or two heroes,
        /// father first.
        /// </summary>
        public List<Hero> ParentsOf(Hero hero) => hero == null ? new List<Hero>() : new[] { State.Heroes.Get(hero.FatherId), State.Heroes.Get(hero.MotherId) }.Where(h => h != null).ToList();
        /// <summary>
        /// Scans every hero, dead ones included. The list is eldest first, and children born on the
        /// same day are ordered by id.
        /// </summary>
        public List<Hero> ChildrenOf(Hero hero) => hero == null ? new List<Hero>() : State.Heroes.Where(h => h.FatherId == hero.Id || h.MotherId == hero.Id).OrderBy(h => h.BornDay).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
        /// <summary>Heroes sharing a parent, the hero excluded.</summary>
        public List<Hero> SiblingsOf(Hero hero)
        {
            // Returns an empty list for a null hero.
            if (hero == null) return new List<Hero>();
            // Only the parent ids that are set count. A hero with none has no siblings, so two
            // heroes with empty parent ids are never matched as siblings.
            var parents = new[] { hero.FatherId, hero.MotherId }.Where(id => !string.IsNullOrEmpty(id)).ToList();
            // Anyone sharing either parent counts, so half-siblings are included, and so are dead
            // ones.
            return State.Heroes.Where(h => h.Id != hero.Id && parents.Count > 0 && (parents.Contains(h.FatherId) || parents.Contains(h.MotherId))).ToList();
        }
        /// <summary>
        /// Every living hero whose ClanId is the clan, including children, companions and captives.
        /// </summary>
        public List<Hero> LivingClanMembers(Clan clan) => clan == null ? new List<Hero>() : State.Heroes.Where(h => h.ClanId == clan.Id && h.State != HeroState.Dead).ToList();

        /// <summary>The clan's family name: the given one, else its name without a leading "House"/"Clan".</summary>
        public string ClanSurname(Clan clan)
        {
            // Returns "" for a null clan.
            if (clan == null) return "";
            // A stored non-empty surname wins. Once derived, a surname is cached below, so later
            // changes to the clan's name no longer affect it.
            if (State.Families.ClanSurnames.TryGetValue(clan.Id, out var surname) && !string.IsNullOrEmpty(surname)) return surname;
            string name = clan.Name ?? "";
            // The prefixes are tried once each, in this order. "House Vel" becomes "Vel", but "The
            // House Vel" only loses "The ", because "House " was checked before "The " was
            // stripped, leaving "House Vel".
            foreach (string prefix in new[] { "House ", "Clan ", "The " })
                if (name.StartsWith(prefix, StringComparison.Ordinal)) name = name.Substring(prefix.Length);
            // The derived name is stored even when no prefix matched, so the next call returns it
            // directly.
            State.Families.ClanSurnames[clan.Id] = name;
            return name;
        }

        /// <summary>Where a hero is, in words, with the settlement or party id.</summary>
        public string HeroWhereabouts(Hero hero, out string placeId)
        {
            // placeId is cleared first, so the early returns for a null or dead hero report no
            // place.
            placeId = "";
            if (hero == null) return "unknown";
            if (hero.State == HeroState.Dead) return "dead";
            if (hero.State == HeroState.Captive)
            {
                // A captor party is looked up before a captor settlement. If neither exists, the
                // text falls back to "someone" and placeId stays "".
                var captor = (Entity)State.Parties.Get(hero.CaptorPartyId) ?? State.Settlements.Get(hero.CaptorSettlementId);
                placeId = captor?.Id ?? "";
                return "prisoner of " + (captor is Party p ? p.Name : captor is Settlement s ? s.Name : "someone");
            }
            var party = State.Parties.Get(hero.PartyId);
            // A party that is no longer alive is skipped, and the settlement is tried next.
            if (party != null && party.IsAlive)
            {
                placeId = party.Id;
                // The player's own party gets its own phrase, "in your party", and placeId still
                // holds its id.
                if (party.Id == State.PlayerPartyId) return "in your party";
                var at = party.State == PartyState.InSettlement ? State.Settlements.Get(party.CurrentSettlementId) : null;
                return at != null ? "with " + party.Name + " at " + at.Name : "with " + party.Name;
            }
            // A hero with no party and no settlement is reported as "travelling", with placeId "".
            var town = State.Settlements.Get(hero.SettlementId);
            if (town != null) { placeId = town.Id; return "at " + town.Name; }
            return "travelling";
        }

        /// <summary>Moves a hero to another clan, leaving any party of the old clan and its roles.</summary>
        public void MoveHeroToClan(Hero hero, Clan to)
        {
            // Returns without change for a null hero, a null target clan, or a hero already in the
            // target clan.
            if (hero == null || to == null || hero.ClanId == to.Id) return;
            var oldClan = State.Clans.Get(hero.ClanId);
            // Role and governor posts are dropped first, so the hero holds no post for the old
            // clan once they move.
            ClearHeroRoleAssignments(hero.Id);
            ClearHeroGovernorAssignments(hero.Id);
            var party = State.Parties.Get(hero.PartyId);
            // A party the hero led for the old clan breaks up; the hero stays where it was.
            if (party != null && party.IsAlive && party.LeaderHeroId == hero.Id && party.ClanId != to.Id && party.Id != State.PlayerPartyId)
                DisbandLordParty(party, hero.Name + " left " + (oldClan?.Name ?? "their clan"));
            // If DisbandLordParty ran above, it has already cleared the hero's PartyId and sent
            // them to the party's home, so this block is skipped. It only takes a hero out of a
            // party that still holds them, such as the player's party or a lord party led by
            // someone else.
            if (party != null && party.ClanId != to.Id && hero.PartyId == party.Id)
            {
                party.Troops.Heroes.Remove(hero.Id);
                hero.PartyId = "";
                // Out of the party, the hero stays where it was: its settlement or the nearest one.
                hero.SettlementId = party.State == PartyState.InSettlement ? party.CurrentSettlementId : NearestSettlement(party.Position, s => s.Type != SettlementType.Hideout)?.Id ?? "";
            }
            // ClanId is changed before the old clan's new leader is chosen. This is what keeps the
            // departing hero out of LivingClanMembers for that pick.
            hero.ClanId = to.Id;
            // The eldest grown living member takes over, with ties broken by id. If no grown
            // member is left, LeaderHeroId becomes "".
            if (oldClan != null && oldClan.LeaderHeroId == hero.Id)
                oldClan.LeaderHeroId = LivingClanMembers(oldClan).Where(IsGrown).OrderByDescending(HeroAge).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault()?.Id ?? "";
            State.Touch();
        }

        /// <summary>
        /// Ties in distance go to the lower id, so the result does not depend on list order.
        /// Returns null when no settlement passes the filter.
        /// </summary>
        internal Settlement NearestSettlement(Vec2 at, Func<Settlement, bool> where) =>
            State.Settlements.Where(where).OrderBy(s => Vec2.Distance(s.Position, at)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();

        /// <summary>The hero remembers what the player did to them; talks and the encyclopedia recall it.</summary>
        public void RememberHero(Hero hero, string what, string detail = "")
        {
            // A null hero or an empty event is ignored, and nothing is stored.
            if (hero == null || string.IsNullOrEmpty(what)) return;
            hero.Memories ??= new List<HeroMemory>();
            hero.Memories.Add(new HeroMemory { Minute = State.Clock.Minute, What = what, Detail = detail ?? "" });
            // Only the 10 newest memories are kept. Adding an 11th drops the oldest, at index 0.
            if (hero.Memories.Count > 10) hero.Memories.RemoveRange(0, hero.Memories.Count - 10);
            State.Touch();
        }

        /// <summary>
        /// Maps a memory to the line a hero says. Any What not listed, including "met" from
        /// NoteHeroesMet, gives the generic "We have met before.".
        /// </summary>
        static string MemoryLine(HeroMemory m) =>
            m.What == "captured" ? "You took me prisoner." : m.What == "released" ? "You set me free once. I have not forgotten."
            : m.What == "ransomed" ? "My freedom cost my family dearly, thanks to you." : "We have met before.";

        /// <summary>A new member of a clan's family, of the given age, staying at the settlement; nobles are lords of the clan.</summary>
        public Hero NewKin(Clan clan, HeroSex sex, int age, Settlement at, RandomStream rng, HashSet<string> usedNames, bool noble, string cultureId)
        {
            // An empty cultureId falls back to the clan's culture, or to "" when there is no clan.
            string culture = string.IsNullOrEmpty(cultureId) ? clan?.CultureId ?? "" : cultureId;
            // The culture's hero unit is used when UnitDef finds it, otherwise its basic troop. If
            // neither exists, UnitId is "".
            var unit = UnitDef(Content.Cultures.Get(culture)?.HeroUnit) ?? UnitDef(Content.Cultures.Get(culture)?.BasicTroop);
            // Level is 1 plus one per four years past 18; age 30 gives 1 + 12 / 4 = 4. BornDay
            // goes back the given whole years plus a random part of one more year, so HeroAge
            // starts at or just above the requested age.
            var hero = new Hero
            {
                Id = State.Ids.Allocate("hero"), Name = Families.Name(culture, sex, ClanSurname(clan), rng, usedNames), Sex = sex, CultureId = culture,
                ClanId = clan?.Id ?? "", BirthClanId = clan?.Id ?? "", UnitId = unit?.Id ?? "", SettlementId = at?.Id ?? "", IsFamily = noble,
                Occupation = noble ? HeroOccupation.Lord : HeroOccupation.None, Level = 1 + Math.Max(0, age - 18) / 4,
                BornDay = State.Clock.Day - Math.Max(0, age) * (long)Families.DaysPerYear - rng.Range(0, Families.DaysPerYear),
            };
            // usedNames may be null. When it is given, the new name joins it, so later calls with
            // the same set avoid that name.
            usedNames?.Add(hero.Name);
            // Each original skill starts at 5 plus a random amount whose range widens by 2 per
            // year past 16. Age 30 draws from Range(0, 38).
            foreach (string s in SkillIds.Original) hero.Skills[s] = 5 + rng.Range(0, 10 + 2 * Math.Max(0, age - 16));
            State.Heroes.Add(hero);
            // InitialiseHero runs after the skills are set and the hero is stored, so it works on
            // the finished hero.
            HeroDevelopmentSystem.InitialiseHero(hero);
            State.Touch();
            return hero;
        }

        /// <summary>The live party that holds the hero in its roster or that the hero leads.</summary>
        public Party PartyOfHero(string heroId) =>
            string.IsNullOrEmpty(heroId) ? null : State.ActiveParties.FirstOrDefault(p => p.Troops.Heroes.Contains(heroId)) ?? State.ActiveParties.FirstOrDefault(p => p.LeaderHeroId == heroId);

        /// <summary>Of a clan hostile to yours.</summary>
        public bool HeroIsEnemy(Hero hero) => hero != null && State.AreHostile(State.Clans.Get(hero.ClanId), State.PlayerClan);

        /// <summary>The best of a skill your party can bring: the role's holder for a role skill, else the best fit hero present.</summary>
        public int Skill(string skillId)
        {
            // Returns 0 when there is no player party.
            var party = State.PlayerParty;
            // A role skill is taken from the role's holder through RoleSkill. This gives 0 when
            // nobody holds the role, even if another hero present has the skill.
            foreach (var role in RolesInOrder) if (RoleSkillId(role) == skillId) return RoleSkill(party, role);
            // Other skills take the best value among the fit heroes present in the party, or 0
            // when there are none.
            return party == null ? 0 : party.Troops.Heroes.Select(id => State.Heroes.Get(id)).Where(h => h != null && h.CanFight && IsPresentPartyHero(party, h))
                .Select(h => h.Skill(skillId)).DefaultIfEmpty(0).Max();
        }

        /// <summary>On arriving in a settlement: your companions waiting there are pointed out.</summary>
        public void CheckCompanionVisits()
        {
            // Returns without a message when the player is not in a settlement.
            var here = CurrentSettlement();
            if (here == null) return;
            // Only active companions of the player's clan with no party who stay at this
            // settlement are listed. Captives and companions in other parties are left out.
            var waiting = State.Heroes.Where(h => IsOwnedCompanion(h) && h.State == HeroState.Active && string.IsNullOrEmpty(h.PartyId) && h.SettlementId == here.Id).ToList();
            // The list of heroes is passed with the event so it can link to each one. The verb
            // agrees with the count: "waits" for one, "wait" for more.
            if (waiting.Count > 0)
                Raise(CampaignEventKind.Info, string.Join(", ", waiting.Select(h => h.Name)) + (waiting.Count == 1 ? " waits" : " wait") + " for you at " + here.Name + ": choose Rejoin in the character screen.", false, waiting.Select(h => h.Id).ToArray());
        }

        /// <summary>The leaders met in your pending encounter remember meeting you, if they had no memory of you yet.</summary>
        public void NoteHeroesMet()
        {
            // Uses the player's pending encounter by id, and returns when there is none.
            var enc = State.Encounters.FirstOrDefault(e => e.Id == State.Player.PendingEncounterId);
            if (enc == null) return;
            // Only leaders of the other parties are noted, and only those with no memories at all.
            // A hero with any earlier memory gets no "met" entry, and neither does a party without
            // a leader hero.
            foreach (var p in enc.AllParties.Where(id => id != State.PlayerPartyId).Select(id => State.Parties.Get(id)).Where(p => p != null))
                if (State.Heroes.Get(p.LeaderHeroId) is Hero h && (h.Memories == null || h.Memories.Count == 0)) RememberHero(h, "met", p.Name);
        }

        // ---------------- marriage ----------------

        /// <summary>Why two heroes can't marry, naming the first hero; "" when they can.</summary>
        public string MarriageReason(Hero a, Hero b)
        {
            // The checks run in order and the first failure is returned. The loop tests a before
            // b, so a problem with a is reported first.
            if (a == null || b == null) return "That person is not here.";
            if (a.Id == b.Id) return a.Name + " can't marry themselves.";
            foreach (var h in new[] { a, b })
            {
                if (h.State == HeroState.Dead) return h.Name + " is dead.";
                if (!IsGrown(h)) return h.Name + " is not of age.";
                if (SpouseOf(h) != null) return h.Name + " is already married.";
                // A hero with a child due cannot marry until the birth clears ChildDueDay.
                if (h.ChildDueDay >= 0) return h.Name + " is expecting a child.";
            }
            // Sex None on either side, or the same sex on both, refuses the match.
            if (a.Sex == HeroSex.None || b.Sex == HeroSex.None || a.Sex == b.Sex) return a.Name + " and " + b.Name + " can't marry: a marriage joins a man and a woman.";
            // Parent, child and sibling ties are refused; half-siblings count through SiblingsOf.
            // Wider kin such as cousins are not checked.
            if (a.FatherId == b.Id || a.MotherId == b.Id || b.FatherId == a.Id || b.MotherId == a.Id || SiblingsOf(a).Any(x => x.Id == b.Id))
                return a.Name + " and " + b.Name + " are too closely related.";
            // Only a's list of former divorce partners is checked, so the order of the two heroes
            // matters here.
            if (a.DivorcedIds?.Contains(b.Id) == true) return a.Name + "'s marriage to " + b.Name + " ended in divorce.";
            return "";
        }

        /// <summary>
        /// Marries two heroes; ofWhichFamily is the one who joins the other's clan (and becomes its
        /// family). Open courtships of either end.
        /// </summary>
        public void Marry(Hero a, Hero b, Hero ofWhichFamily)
        {
            // If ofWhichFamily is null, b moves into a's clan.
            var moving = ofWhichFamily ?? b;
            var staying = moving == a ? b : a;
            // The spouse ids are set before anything else, so SpouseOf sees the pair as married
            // from here on.
            a.SpouseId = b.Id; b.SpouseId = a.Id;
            // Every courtship either hero is part of, as suitor or courted, ends.
            State.Families.Courtships.RemoveAll(c => c.HeroId == a.Id || c.HeroId == b.Id || c.SuitorId == a.Id || c.SuitorId == b.Id);
            var clan = State.Clans.Get(staying.ClanId);
            // MoveHeroToClan also clears the mover's roles and governorship. It takes them out of
            // an old-clan party, or breaks it up if they led it. If the staying hero has no clan,
            // the mover keeps theirs.
            if (clan != null) MoveHeroToClan(moving, clan);
            moving.IsFamily = true;
            string text = a.Name + " and " + b.Name + " are married.";
            State.AddLog(LogCategory.Family, text, a.Id, b.Id);
            // The log entry is always written. The player is only told when either spouse is in
            // the player's clan after the move.
            if (a.ClanId == State.PlayerClanId || b.ClanId == State.PlayerClanId) Raise(CampaignEventKind.Family, text, false, a.Id, b.Id);
            State.Touch();
        }

        // ---------------- courtship, family law, succession ----------------

        public Settlement MeetingPlace() => CourtshipSystem.MeetingPlace();
        public List<Hero> NoblesHere() => CourtshipSystem.NoblesHere();
        public CourtshipState CourtshipOf(string heroId) => CourtshipSystem.CourtshipOf(heroId);
        public List<CourtshipState> PlayerCourtships() => CourtshipSystem.PlayerCourtships();
        public long MarriageGiftFor(Hero noble) => CourtshipSystem.MarriageGiftFor(noble);
        public string CourtReason(string heroId) => CourtshipSystem.CourtReason(heroId);
        public CommandResult Court(string heroId) => CourtshipSystem.Court(heroId);
        public string ProposeReason(string heroId) => CourtshipSystem.ProposeReason(heroId);
        public CommandResult Propose(string heroId) => CourtshipSystem.Propose(heroId);
        public List<Hero> MarriageableFamily() => CourtshipSystem.MarriageableFamily();
        public string ArrangeReason(string memberId, string nobleId) => CourtshipSystem.ArrangeReason(memberId, nobleId);
        public CommandResult ArrangeMarriage(string memberId, string nobleId) => CourtshipSystem.ArrangeMarriage(memberId, nobleId);
        public bool PlayerSexChoiceNeeded => CourtshipSystem.PlayerSexChoiceNeeded;
        public CommandResult SetPlayerSex(HeroSex sex) => CourtshipSystem.SetPlayerSex(sex);
        public CommandResult SetFamilyRule(string rule, bool on) => CourtshipSystem.SetFamilyRule(rule, on);

        public Hero ClanHeir(Clan clan) => FamilyLawSystem.ClanHeir(clan);
        public Clan DivorceDestination(Hero spouse) => FamilyLawSystem.DivorceDestination(spouse);
        public string DivorceReason() => FamilyLawSystem.DivorceReason();
        public CommandResult Divorce() => FamilyLawSystem.Divorce();

        public bool AwaitingHeir => SuccessionSystem.AwaitingHeir;
        public bool LineEnded => SuccessionSystem.LineEnded;
        public Hero DeceasedPlayer => SuccessionSystem.DeceasedPlayer;
        public List<Hero> HeirCandidates() => SuccessionSystem.HeirCandidates();
        public string HeirReason(string heroId) => SuccessionSystem.HeirReason(heroId);
        public CommandResult ChooseHeir(string heroId) => SuccessionSystem.ChooseHeir(heroId);

        /// <summary>The player, out of disguise, may meet nobles in the keep when the place is theirs or their realm's, or the guards were paid on this visit.</summary>
        public bool HasKeepAccess(Settlement s)
        {
            // Being in disguise blocks every keep, villages included.
            if (s == null || DisguiseBlockReason().Length > 0) return false;
            // Villages have no keep, so nothing there stands in the way.
            if (s.Type == SettlementType.Village) return true;
            // A non-empty KeepFreeAccessReason means free entry; the text doubles as a yes.
            // Otherwise access comes only from a bribe paid at this settlement, recorded in
            // KeepAccessSettlementId.
            return KeepFreeAccessReason(s).Length > 0 || State.Player.KeepAccessSettlementId == s.Id;
        }
        /// <summary>Towns and castles have a keep.</summary>
        public static bool HasKeep(Settlement s) => s != null && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle);
        /// <summary>Why the keep's guards let the player in unpaid: the place is their clan's or their realm's; "" when neither.</summary>
        public string KeepFreeAccessReason(Settlement s)
        {
            // A settlement without an owner clan gives "", so the player would have to bribe.
            var owner = State.Clans.Get(s?.OwnerClanId);
            if (owner == null) return "";
            if (owner.Id == State.PlayerClanId) return "The keep is your clan's.";
            // Only allies of the player's clan get in free. Other owners give "".
            return State.AreAllied(owner, State.PlayerClan) ? owner.Name + " hold it for your realm." : "";
        }
        /// <summary>What the keep's guards ask: 100 denars and 100 more per tier of the owner's clan.</summary>
        public long KeepBribeCost(Settlement s) => 100 + 100L * ClanTier(State.Clans.Get(s?.OwnerClanId));
        /// <summary>
        /// The checks run in order: disguise, location, existing access, hostility, then gold. The
        /// first failure is returned.
        /// </summary>
        public string KeepBribeReason()
        {
            string disguise = DisguiseBlockReason();
            if (disguise.Length > 0) return disguise;
            var s = MeetingPlace();
            if (s == null) return "You are not in a town or castle.";
            if (HasKeepAccess(s)) return "You can already enter the keep.";
            // A hostile owner's guards cannot be bribed at any price.
            if (State.AreHostile(State.PlayerClan, State.Clans.Get(s.OwnerClanId))) return "The guards won't take an enemy's coin.";
            long cost = KeepBribeCost(s);
            // For example, a tier-2 owner asks 100 + 200 = 300 denars. Exactly 300 in gold is
            // enough.
            return State.PlayerClan.Gold < cost ? "The guards want " + cost + " denars." : "";
        }
        public CommandResult BribeKeepGuards()
        {
            string why = KeepBribeReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            var s = MeetingPlace();
            // The cost is computed again here, in the same way KeepBribeReason computed it.
            long cost = KeepBribeCost(s);
            State.Transact(State.PlayerClan, -cost, LedgerAccount.Other, "Bribed the keep guards of " + s.Name);
            // Only one bribed keep is remembered. Bribing another settlement's guards replaces
            // this id.
            State.Player.KeepAccessSettlementId = s.Id;
            State.Touch();
            return CommandResult.Success("The guards look the other way: the keep of " + s.Name + " is open to you.");
        }

        /// <summary>
        /// A hero has died: the record, widowhood, the clan's leadership, and for the player the
        /// succession.
        /// </summary>
        public void OnHeroDied(Hero hero)
        {
            // Returns for a null hero.
            if (hero == null) return;
            hero.State = HeroState.Dead;
            // An earlier DeathDay is kept. HeroDies sets it before calling in, so the age at death
            // stays the one it recorded.
            if (hero.DeathDay < 0) hero.DeathDay = State.Clock.Day;
            // Role and governor posts and every courtship involving the hero end first, for any
            // hero, the player included.
            ClearHeroRoleAssignments(hero.Id);
            ClearHeroGovernorAssignments(hero.Id);
            State.Families.Courtships.RemoveAll(c => c.HeroId == hero.Id || c.SuitorId == hero.Id);
            var spouse = State.Heroes.Get(hero.SpouseId);
            // Both spouse links are cleared only when the marriage was mutual. Each side records
            // the other in FormerSpouseIds, which Births later uses to name the late husband of a
            // widow's child.
            if (spouse != null && spouse.SpouseId == hero.Id)
            {
                spouse.SpouseId = ""; hero.SpouseId = "";
                spouse.FormerSpouseIds ??= new List<string>(); hero.FormerSpouseIds ??= new List<string>();
                spouse.FormerSpouseIds.Add(hero.Id); hero.FormerSpouseIds.Add(spouse.Id);
            }
            // A pregnancy of the dead hero ends with her; Births skips dead mothers in any case.
            hero.ChildDueDay = -1;
            var clan = State.Clans.Get(hero.ClanId);
            // The player's death goes to SuccessionSystem, and the method returns there. The clan
            // leadership step below is skipped, and the next head is chosen through succession.
            if (hero.IsPlayer) { SuccessionSystem.BeginSuccession(hero); return; }
            // Only the head of a clan other than the player's is replaced here. The death of a
            // clan member who is not its head leaves leadership as it was.
            if (clan != null && clan.LeaderHeroId == hero.Id && clan.Id != State.PlayerClanId)
            {
                // A grown child leads the clan, else the spouse, else the eldest grown noble; nobody left leaves the line to inheritance.
                var next = LivingClanMembers(clan).Where(h => IsGrown(h) && IsNoble(h) && h.State != HeroState.Dead)
                    .OrderBy(h => h.FatherId == hero.Id || h.MotherId == hero.Id ? 0 : h.Id == spouse?.Id ? 1 : 2).ThenByDescending(HeroAge).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault();
                // If nobody qualifies, LeaderHeroId becomes "" and no log entry is written.
                clan.LeaderHeroId = next?.Id ?? "";
                if (next != null) State.AddLog(LogCategory.Family, next.Name + " now leads " + clan.Name + ".", next.Id, clan.Id);
            }
            State.Touch();
        }

        /// <summary>A hero's life ends outside battle (old age, illness): taken from their party, then OnHeroDied.</summary>
        public void HeroDies(Hero hero, string cause)
        {
            // A null or already dead hero is ignored, so a second call has no effect.
            if (hero == null || hero.State == HeroState.Dead) return;
            // A ruler's death opens the realm's election.
            NoteRulerDeath(hero);
            hero.DeathCause = cause ?? "";
            // The death day is set here, before OnHeroDied, so HeroYears in the log line below
            // already counts to this day.
            hero.DeathDay = State.Clock.Day;
            var party = State.Parties.Get(hero.PartyId);
            // A lord's party breaks up without its leader; the player's waits for the heir.
            if (party != null && party.LeaderHeroId == hero.Id && party.Id != State.PlayerPartyId) DisbandLordParty(party, hero.Name + " died");
            // The hero leaves whatever roster still holds them. SettlementId is then cleared even
            // if DisbandLordParty had just sent them home.
            party?.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = ""; hero.SettlementId = "";
            // An empty cause or "old age" reads "of old age". Any other cause is appended after a
            // space, so the cause text must read well on its own, such as "of a fever".
            State.AddLog(LogCategory.Family, hero.Name + " has died" + (string.IsNullOrEmpty(cause) || cause == "old age" ? " of old age" : " " + cause) + " at " + HeroYears(hero) + ".", hero.Id);
            OnHeroDied(hero);
        }

        // ---------------- families over time ----------------

        /// <summary>
        /// Gives every hero not yet placed in a family a birth clan and an age: the player 30 unless
        /// creation gave one, lords 22 to 54, companions as created. Also opens the family rules.
        /// Heroes already placed are left alone, so it may run again as heroes are added.
        /// </summary>
        public void StartFamilies()
        {
            // A hero is unplaced when it has a clan but no birth clan. Clanless heroes, such as
            // wanderer companions, are never placed here.
            var families = State.Families;
            var unplaced = State.Heroes.Where(h => string.IsNullOrEmpty(h.BirthClanId) && !string.IsNullOrEmpty(h.ClanId)).ToList();
            // After the first run, the method returns unless new unplaced heroes have appeared.
            // This is what makes it safe to call again.
            if (families.Started && unplaced.Count == 0) return;
            families.Started = true;
            var rng = State.Random.Get("families.start");
            foreach (var h in unplaced)
            {
                h.BirthClanId = h.ClanId;
                // A BornDay of 0 is taken as unset. The player gets 30 whole years, a lord
                // Range(22, 55) years, and both get a random part of one more year on top.
                if (h.BornDay == 0) h.BornDay = State.Clock.Day - (h.IsPlayer ? 30 : rng.Range(22, 55)) * (long)Families.DaysPerYear - rng.Range(0, Families.DaysPerYear);
                if (h.Occupation == HeroOccupation.Lord || h.IsPlayer) h.IsFamily = true;
                // Sex is set only when it is None. Non-player heroes are read from their first
                // name; the player and names not recognised as female become Male.
                if (h.Sex == HeroSex.None) h.Sex = !h.IsPlayer && Families.IsFemaleName(h.CultureId, (h.Name ?? "").Split(' ')[0]) ? HeroSex.Female : HeroSex.Male;
            }
            State.Touch();
        }

        // From 60, one in (85 - age) × 84 chance a day, so 70 expects about 15 years, 80 five.
        void OldAgeDeaths()
        {
            // A named random stream and a fixed order by id mean the same state and seed always
            // kill the same heroes.
            var rng = State.Random.Get("families.death");
            // The list is copied with ToList, so HeroDies can change hero states while the loop
            // runs.
            foreach (var h in State.Heroes.Where(h => h.State != HeroState.Dead && HeroAge(h) >= 60).OrderBy(h => h.Id, StringComparer.Ordinal).ToList())
                if (rng.Chance(1.0 / (Math.Max(1, 85 - HeroAge(h)) * Families.DaysPerYear)))
                    HeroDies(h, "old age");
        }

        // A married couple with the wife 18 to 44 conceives with a 1-in-168 chance a day; the child
        // comes 21 days later, of the father's clan.
        void Births()
        {
            // A fixed stream and an order by id keep births repeatable.
            var rng = State.Random.Get("families.births");
            // Only living women are walked. A mother who died before her due day is skipped, and
            // OnHeroDied has already cleared her ChildDueDay.
            foreach (var mother in State.Heroes.Where(h => h.Sex == HeroSex.Female && h.State != HeroState.Dead).OrderBy(h => h.Id, StringComparer.Ordinal).ToList())
            {
                var father = SpouseOf(mother);
                // A widow's child is still born, to the late husband.
                if (mother.ChildDueDay >= 0 && State.Clock.Day >= mother.ChildDueDay)
                {
                    mother.ChildDueDay = -1;
                    // A living husband is the father. Otherwise the last former spouse is, so a
                    // widow's child still gets a father. With neither, the pregnancy ends without
                    // a child.
                    var parent = father ?? State.Heroes.Get(mother.FormerSpouseIds?.LastOrDefault());
                    if (parent != null) Born(mother, parent, rng);
                    continue;
                }
                // Conception needs no child due, a living spouse, an age of at least 18 and under
                // 45, active status, fewer than five children, and the 1-in-168 daily roll. The
                // child is then due 21 days later.
                if (mother.ChildDueDay < 0 && father != null && HeroAge(mother) >= 18 && HeroAge(mother) < 45 && mother.State == HeroState.Active
                    && ChildrenOf(mother).Count < 5 && rng.Chance(1.0 / 168)) mother.ChildDueDay = State.Clock.Day + 21;
            }
        }

        Hero Born(Hero mother, Hero father, RandomStream rng)
        {
            // The child joins the father's clan, or the mother's when the father's is not found.
            var clan = State.Clans.Get(father.ClanId) ?? State.Clans.Get(mother.ClanId);
            var sex = rng.Chance(0.5) ? HeroSex.Female : HeroSex.Male;
            // Every existing hero's name, dead ones included, is passed to Families.Name as a name
            // already in use.
            var used = new HashSet<string>(State.Heroes.Select(h => h.Name), StringComparer.Ordinal);
            // UnitId comes from the father, except when the father is the player, where the
            // mother's is used. The child is placed at the nearest non-hideout settlement of its
            // clan, measured from the mother's party or settlement, with Vec2.Zero as the last
            // fallback. If the clan has none, the first non-hideout settlement is used.
            var child = new Hero
            {
                Id = State.Ids.Allocate("hero"), Name = Families.Name(father.CultureId, sex, ClanSurname(clan), rng, used), Sex = sex,
                ClanId = clan?.Id ?? "", BirthClanId = clan?.Id ?? "", CultureId = father.CultureId, UnitId = father.Occupation == HeroOccupation.Player ? mother.UnitId : father.UnitId,
                FatherId = father.Id, MotherId = mother.Id, BornDay = State.Clock.Day, IsFamily = true, Occupation = HeroOccupation.Lord,
                SettlementId = NearestSettlement(State.Parties.Get(mother.PartyId)?.Position ?? State.Settlements.Get(mother.SettlementId)?.Position ?? Vec2.Zero,
                    s => s.Type != SettlementType.Hideout && (s.OwnerClanId == clan?.Id || string.IsNullOrEmpty(clan?.Id)))?.Id
                    ?? State.Settlements.FirstOrDefault(s => s.Type != SettlementType.Hideout)?.Id ?? "",
            };
            // A newborn starts at 0 in every skill, SkillIds.All included. NewKin, by contrast,
            // fills only the original skills with random values.
            foreach (string s in SkillIds.All) child.Skills[s] = 0;
            State.Heroes.Add(child);
            HeroDevelopmentSystem.InitialiseHero(child);
            string text = mother.Name + " and " + father.Name + " have " + (sex == HeroSex.Female ? "a daughter" : "a son") + ", " + child.Name + ".";
            State.AddLog(LogCategory.Family, text, child.Id, mother.Id, father.Id);
            // The birth is logged for any clan, but the player is only told about births into the
            // player's clan.
            if (clan?.Id == State.PlayerClanId) Raise(CampaignEventKind.Family, text, false, child.Id);
            State.Touch();
            return child;
        }

        // Once a week, the eldest unmarried grown lord of an AI clan marries the eldest unmarried
        // grown lady of another AI clan at peace with theirs; she joins his clan.
        void LordsMarry()
        {
            // Runs only on days divisible by 7.
            if (State.Clock.Day % 7 != 0) return;
            // Eligible heroes are active, outside the player's clan, noble, grown, under 50 and
            // unmarried, in a clan that is neither bandit nor eliminated.
            bool Free(Hero h) => h.State == HeroState.Active && h.ClanId != State.PlayerClanId && IsNoble(h) && IsGrown(h) && HeroAge(h) < 50 && SpouseOf(h) == null
                && State.Clans.Get(h.ClanId) is Clan c && !c.IsBandit && !c.IsEliminated;
            // Both lists are eldest first, with ties broken by id, so the oldest eligible man is
            // offered the oldest eligible woman first.
            var men = State.Heroes.Where(h => h.Sex == HeroSex.Male && Free(h)).OrderByDescending(HeroAge).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
            var women = State.Heroes.Where(h => h.Sex == HeroSex.Female && Free(h)).OrderByDescending(HeroAge).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
            foreach (var man in men)
            {
                // The woman must be from another clan, pass MarriageReason, not lead her own clan,
                // and belong to a clan not hostile to his. Free has already made sure her clan
                // exists.
                var woman = women.FirstOrDefault(w => w.ClanId != man.ClanId && MarriageReason(man, w).Length == 0 && State.Clans.Get(w.ClanId).LeaderHeroId != w.Id
                    && !State.AreHostile(State.Clans.Get(man.ClanId), State.Clans.Get(w.ClanId)));
                if (woman == null) continue;
                // She is passed as the one who moves, so she joins his clan.
                Marry(man, woman, woman);
                // At most one marriage is made per run. A man with no match is skipped, and the
                // next man is tried.
                return;
            }
        }

        // ---------------- personality ----------------

        /// <summary>A hero's nature, each trait -2..2: negative is the trait's opposite.</summary>
        public sealed class Personality { public int Valor, Honor, Mercy, Generosity, Calculating; }

        /// <summary>
        /// Fixed by the hero's id, so it needs no saved traits and works for any hero: each trait
        /// is 0 three times in five, each of ±1 three times in twenty and each of ±2 once in twenty.
        /// </summary>
        public static Personality PersonalityOf(Hero hero)
        {
            // The hash of the id joined to the trait name is stable, so a hero keeps the same
            // nature across runs and saves. A null hero hashes "" and so gets one fixed nature.
            int T(string trait)
            {
                int r = (int)(StableHash.Fnv1a64((hero?.Id ?? "") + "|" + trait) % 20);
                // r is 0 to 19. 0 gives −2, 1 to 3 give −1, 4 to 15 give 0, 16 to 18 give 1, and
                // 19 gives 2. That is 1, 3, 12, 3 and 1 chances in twenty.
                return r < 1 ? -2 : r < 4 ? -1 : r < 16 ? 0 : r < 19 ? 1 : 2;
            }
            return new Personality { Valor = T("valor"), Honor = T("honor"), Mercy = T("mercy"), Generosity = T("generosity"), Calculating = T("calculating") };
        }

        /// <summary>"daring and honest", strongest traits first; "" for a hero of no marked nature.</summary>
        public static string DescribePersonality(Hero hero)
        {
            var p = PersonalityOf(hero);
            // Traits at 0 are dropped. The sort by strength is stable, so equal strengths keep
            // this order: valor, honor, mercy, generosity, calculating.
            var words = new[] { (p.Valor, "daring", "cautious"), (p.Honor, "honest", "devious"), (p.Mercy, "merciful", "cruel"), (p.Generosity, "generous", "closefisted"), (p.Calculating, "calculating", "impulsive") }
                .Where(t => t.Item1 != 0).OrderByDescending(t => Math.Abs(t.Item1)).Select(t => (Math.Abs(t.Item1) == 2 ? "very " : "") + (t.Item1 > 0 ? t.Item2 : t.Item3)).ToList();
            // With Valor 2, Mercy 1 and Generosity −1, the text is "very daring, merciful and
            // closefisted". A single trait gives just its word.
            return words.Count == 0 ? "" : words.Count == 1 ? words[0] : string.Join(", ", words.Take(words.Count - 1)) + " and " + words.Last();
        }

        // ---------------- upbringing ----------------

        /// <summary>A child's first life stage now due and not yet chosen, with the age it falls at; null when none.</summary>
        public EducationStep NextEducation(Hero child)
        {
            // Dead heroes, grown heroes and null give no step.
            if (child == null || child.State == HeroState.Dead || IsGrown(child)) return null;
            // Stages are walked in order, and only the first unchosen one matters. If the child
            // has not reached that stage's age, null is returned, so a later stage is never
            // offered before an earlier one is chosen.
            foreach (var (stage, age) in Families.EducationAges)
                if (child.Education == null || !child.Education.ContainsKey(stage))
                    return HeroAge(child) >= age ? new EducationStep { StageId = stage, Age = age } : null;
            return null;
        }

        /// <summary>The children of your clan whose upbringing waits on a choice.</summary>
        public List<(Hero, EducationStep)> EducationDue() =>
            State.Heroes.Where(h => h.ClanId == State.PlayerClanId && !h.IsPlayer).Select(h => (h, NextEducation(h))).Where(x => x.Item2 != null).OrderBy(x => x.h.BornDay).ToList();

        /// <summary>
        /// The checks run in order: a pending heir, the child's clan, whether the stage is the one
        /// due, and whether the choice exists. The first failure is returned.
        /// </summary>
        public string EducationReason(string childId, string stageId, string choiceId)
        {
            if (AwaitingHeir) return "Choose your heir first.";
            var child = State.Heroes.Get(childId);
            if (child == null || child.ClanId != State.PlayerClanId) return "Pick a child of your clan.";
            var next = NextEducation(child);
            // Naming a stage other than the one NextEducation gives now, such as a later one, is
            // refused.
            if (next == null || next.StageId != stageId) return child.Name + " is not ready for that.";
            if (CharacterCreation.LifeStageChoice(stageId, choiceId) == null) return "Unknown choice.";
            return "";
        }

        /// <summary>Raises a child through a stage: its skill bonuses, an attribute point and a focus point in its primary skill.</summary>
        public CommandResult ChooseEducation(string childId, string stageId, string choiceId)
        {
            string why = EducationReason(childId, stageId, choiceId);
            if (why.Length > 0) return CommandResult.Fail(why);
            // EducationReason has already made sure the child exists, so Require is not expected
            // to fail here.
            var child = State.Heroes.Require(childId);
            var choice = Educate(child, stageId, choiceId);
            // The stage name is lower-cased inside the sentence, for example "Ana's early
            // childhood: Riding.".
            string text = child.Name + "'s " + Families.EducationStage(stageId).Name.ToLowerInvariant() + ": " + choice.Name + ".";
            State.AddLog(LogCategory.Family, text, child.Id);
            return CommandResult.Success(text);
        }

        CharacterChoiceDef Educate(Hero child, string stageId, string choiceId)
        {
            // Both callers have already checked the stage and choice, ChooseEducation through
            // EducationReason and EducationDaily by picking from the stage's own choices. So
            // choice is used here unchecked.
            var choice = CharacterCreation.LifeStageChoice(stageId, choiceId);
            child.Education ??= new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Recording the choice is what moves NextEducation on to the next stage.
            child.Education[stageId] = choiceId;
            // Skill bonuses add to the current value. A skill the child lacks starts from what
            // Skill returns for it.
            foreach (var bonus in choice.SkillBonuses) child.Skills[bonus.Key] = child.Skill(bonus.Key) + bonus.Value;
            // The attribute rises by one from its current value, and OriginAttributes counts the
            // points gained this way.
            child.Attributes[choice.Attribute] = HeroDevelopmentSystem.HeroAttribute(child, choice.Attribute) + 1;
            child.OriginAttributes++;
            string primary = CharacterCreation.PrimarySkill(choice);
            child.SkillFocus ??= new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Focus in the primary skill rises by one only while it is below 5, and OriginFocus is
            // counted only when it does. At 5 the stage adds no focus.
            if (child.SkillFocus.GetValueOrDefault(primary) < 5) { child.SkillFocus[primary] = child.SkillFocus.GetValueOrDefault(primary) + 1; child.OriginFocus++; }
            State.Touch();
            return choice;
        }

        // A stage left open is decided when the next falls due, the last on the day before the child comes of age (or at once for other clans' children).
        void EducationDaily()
        {
            // A named stream and an order by id keep the automatic choices repeatable.
            var rng = State.Random.Get("families.education");
            foreach (var child in State.Heroes.Where(h => h.State != HeroState.Dead && !h.IsPlayer && !IsGrown(h)).OrderBy(h => h.Id, StringComparer.Ordinal).ToList())
            {
                var next = NextEducation(child);
                if (next == null) continue;
                int i = Families.EducationAges.ToList().FindIndex(x => x.StageId == next.StageId);
                // Children of other clans are decided as soon as a stage is due. For the player's
                // clan, a stage is decided when the next stage's age arrives; the last stage waits
                // until one day before GrownAge.
                bool overdue = child.ClanId != State.PlayerClanId || HeroAge(child) >= (i + 1 < Families.EducationAges.Count ? Families.EducationAges[i + 1].Age : Families.GrownAge - 1.0 / Families.DaysPerYear);
                if (!overdue) continue;
                var stage = Families.EducationStage(next.StageId);
                // The choice is made at random from the stage's list.
                Educate(child, stage.Id, stage.Choices[rng.Range(0, stage.Choices.Count)].Id);
            }
        }

        // ---------------- companions ----------------

        internal static readonly PartyRole[] RolesInOrder = { PartyRole.Scout, PartyRole.Surgeon, PartyRole.Quartermaster, PartyRole.Engineer };

        /// <summary>The skill a party role uses.</summary>
        public static string RoleSkillId(PartyRole role) =>
            role == PartyRole.Scout ? "scouting" : role == PartyRole.Surgeon ? "medicine" : role == PartyRole.Quartermaster ? "stewardship" : "engineering";

        /// <summary>In the party's roster, the party's own, and free.</summary>
        public static bool IsPresentPartyHero(Party party, Hero hero) =>
            party != null && hero != null && hero.PartyId == party.Id && party.Troops.Heroes.Contains(hero.Id) && hero.State == HeroState.Active;

        /// <summary>
        /// Captive companions count as owned, but dead ones do not. The clan must be the player's.
        /// </summary>
        public bool IsOwnedCompanion(Hero hero) =>
            hero != null && hero.Occupation == HeroOccupation.Companion && hero.ClanId == State.PlayerClanId && hero.State != HeroState.Dead;

        /// <summary>"" while the player can manage companions: a successor chosen, free, and with a warband.</summary>
        public string CompanionCommandReason()
        {
            // The checks run in this order, and the first failure wins.
            if (AwaitingHeir) return "Choose your heir first.";
            if (LineEnded) return "Your line has ended.";
            if (State.Player.Activity == PlayerActivity.Captive) return "You are a prisoner.";
            if (State.Player.Activity == PlayerActivity.InBattle) return "Finish the battle first.";
            var party = State.PlayerParty;
            if (party == null || !party.IsAlive) return "You have no warband.";
            return "";
        }

        /// <summary>The holder of a role: the assigned hero while fit and present, else (the engineer's) the best engineer present, else the leader.</summary>
        public Hero RoleHolder(Party party, PartyRole role)
        {
            // A null party has no holder.
            if (party == null) return null;
            string id = null;
            // An assignment counts only while the hero is fit and present. Otherwise the role
            // falls back without the assignment being removed.
            var assigned = party.RoleAssignments != null && party.RoleAssignments.TryGetValue(role, out id) ? State.Heroes.Get(id) : null;
            if (assigned != null && assigned.CanFight && IsPresentPartyHero(party, assigned)) return assigned;
            // The engineer falls back to PartyEngineer rather than to the leader.
            if (role == PartyRole.Engineer) return SkillTrainingSystem.PartyEngineer(party);
            var leader = State.Heroes.Get(party.LeaderHeroId);
            // Other roles fall back to a fit, present leader, or to nobody.
            return leader != null && leader.CanFight && IsPresentPartyHero(party, leader) ? leader : null;
        }

        /// <summary>The role's effective skill: its holder's, 0 when nobody covers it.</summary>
        public int RoleSkill(Party party, PartyRole role) => RoleHolder(party, role)?.Skill(RoleSkillId(role)) ?? 0;

        /// <summary>
        /// An empty id is ignored.
        /// </summary>
        public void ClearHeroRoleAssignments(string heroId)
        {
            if (string.IsNullOrEmpty(heroId)) return;
            // Every party is searched, not only the player's. The matching roles are copied with
            // ToList before removal, so the dictionary is not changed while it is being read.
            foreach (var p in State.Parties)
                foreach (var role in p.RoleAssignments?.Where(kv => kv.Value == heroId).Select(kv => kv.Key).ToList() ?? new List<PartyRole>())
                    p.RoleAssignments.Remove(role);
        }

        /// <summary>"" when the hero may take the role in your party; an empty id asks to clear it.</summary>
        public string PartyRoleAssignmentReason(PartyRole role, string heroId)
        {
            // CompanionCommandReason guarantees a live player party here, so party is used
            // unchecked below.
            string why = CompanionCommandReason();
            if (why.Length > 0) return why;
            var party = State.PlayerParty;
            string current = party.RoleAssignments.TryGetValue(role, out var c) ? c : "";
            // An empty heroId asks to clear the role, which is refused only when nobody holds it.
            if (string.IsNullOrEmpty(heroId)) return string.IsNullOrEmpty(current) ? "Nobody is assigned to that role." : "";
            var hero = State.Heroes.Get(heroId);
            // Only the player or an owned companion of the player's clan may take a role.
            if (hero == null || hero.ClanId != State.PlayerClanId || (hero.Id != State.PlayerHeroId && !IsOwnedCompanion(hero))) return "Pick yourself or a companion.";
            if (!IsPresentPartyHero(party, hero)) return hero.Name + " has to be in your party.";
            // Giving a hero the role they already hold is refused. Moving them from another role
            // is allowed.
            if (current == heroId) return hero.Name + " already holds that role.";
            return "";
        }

        /// <summary>Gives a role to a hero (taking them from any other role), or clears it with an empty id.</summary>
        public CommandResult AssignPartyRole(PartyRole role, string heroId)
        {
            string why = PartyRoleAssignmentReason(role, heroId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var party = State.PlayerParty;
            string text;
            // Clearing removes the entry. RoleHolder then falls back to the leader, or for the
            // engineer to PartyEngineer.
            if (string.IsNullOrEmpty(heroId)) { party.RoleAssignments.Remove(role); text = "The " + role.ToString().ToLowerInvariant() + " role is unassigned."; }
            else
            {
                // The hero's other roles, in any party, are cleared first, so one hero holds at
                // most one role. Whoever held this role before is replaced by the write that
                // follows.
                ClearHeroRoleAssignments(heroId);
                party.RoleAssignments[role] = heroId;
                text = State.Heroes.Get(heroId).Name + " is now your " + role.ToString().ToLowerInvariant() + ".";
            }
            State.AddLog(LogCategory.Info, text, heroId);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>Companions of your clan, living.</summary>
        public int CompanionCount() => State.Heroes.Count(IsOwnedCompanion);
        /// <summary>Three companions, and one more per clan tier.</summary>
        public int CompanionLimit() => 3 + ClanTier(State.PlayerClan);

        /// <summary>Companions looking for work in the tavern where you are.</summary>
        public List<Hero> AvailableCompanions()
        {
            // Only a town counts, because the tavern flag is set.
            var here = CompanionMeetingSettlement(true);
            if (here == null) return new List<Hero>();
            // Only clanless, active companions staying at this town are listed, sorted by name and
            // then id.
            return State.Heroes.Where(h => h.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(h.ClanId) && h.State == HeroState.Active && h.SettlementId == here.Id)
                .OrderBy(h => h.Name, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>The town or castle your party is in, where people can be met; with taverns only, a town.</summary>
        public Settlement CompanionMeetingSettlement(bool tavern)
        {
            var party = State.PlayerParty;
            // The party has to be inside a settlement.
            if (party == null || party.State != PartyState.InSettlement) return null;
            var s = State.Settlements.Get(party.CurrentSettlementId);
            // Hideouts never count. With tavern true only towns count, since && binds tighter than
            // ||. A settlement the party cannot enter also gives null.
            if (s == null || s.Type == SettlementType.Hideout || tavern && s.Type != SettlementType.Town || !CanEnter(party, s)) return null;
            return s;
        }

        public string CompanionRecruitmentReason(string heroId)
        {
            string why = CompanionCommandReason();
            if (why.Length > 0) return why;
            // RequireFree adds its own refusal after the general checks.
            var free = RequireFree();
            if (!free.Ok) return free.Message;
            var hero = State.Heroes.Get(heroId);
            // The hero has to be one of the companions waiting at this tavern.
            if (hero == null || !AvailableCompanions().Any(h => h.Id == heroId)) return "Companions are hired in the tavern where they wait.";
            // Companions are counted against CompanionLimit, 3 plus the clan tier; a tier-2 clan
            // has room for 5.
            if (CompanionCount() >= CompanionLimit()) return "Your clan has room for " + CompanionLimit() + " companions; raise its tier for more.";
            // The fee must be covered in full. Gold equal to HireCost is enough.
            if (State.PlayerClan.Gold < hero.HireCost) return hero.Name + " asks " + hero.HireCost.ToString("N0") + " denars to join.";
            return "";
        }

        /// <summary>Hires a tavern companion into your clan and party for their fee.</summary>
        public CommandResult RecruitCompanion(string heroId)
        {
            string why = CompanionRecruitmentReason(heroId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var hero = State.Heroes.Require(heroId);
            State.Transact(State.PlayerClan, -hero.HireCost, LedgerAccount.Recruitment, "Hired " + hero.Name);
            hero.ClanId = State.PlayerClanId;
            // A birth clan set earlier is kept. Only an empty one becomes the player's clan.
            hero.BirthClanId = string.IsNullOrEmpty(hero.BirthClanId) ? State.PlayerClanId : hero.BirthClanId;
            // Joining clears the hero's settlement and shelter, so they stop showing in the
            // tavern.
            JoinCompanionToPlayerParty(hero);
            string text = hero.Name + " joins your company.";
            State.AddLog(LogCategory.Recruitment, text, hero.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>A hero of your clan joins your party roster, leaving wherever they were.</summary>
        public void JoinCompanionToPlayerParty(Hero hero)
        {
            var party = State.PlayerParty;
            // Does nothing without a hero or a player party.
            if (hero == null || party == null) return;
            var old = State.Parties.Get(hero.PartyId);
            // The hero leaves any other party's roster first, so no hero is listed in two parties.
            if (old != null && old.Id != party.Id) old.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = party.Id;
            hero.SettlementId = "";
            hero.ShelterSettlementId = "";
            // The Contains check keeps a hero already in the roster from being added twice.
            if (!party.Troops.Heroes.Contains(hero.Id)) party.Troops.Heroes.Add(hero.Id);
            State.Touch();
        }

        /// <summary>A companion cut off from your party waits at the nearest town not hostile to you.</summary>
        public void ShelterCompanion(Hero hero, Vec2 position, string reason)
        {
            if (hero == null) return;
            // The hero leaves whatever party holds them, and loses their roles.
            State.Parties.Get(hero.PartyId)?.Troops.Heroes.Remove(hero.Id);
            ClearHeroRoleAssignments(hero.Id);
            hero.PartyId = "";
            // The nearest town whose owner is not hostile to the player is preferred. If there is
            // none, any town will do. With no towns at all, the hero is left with no settlement.
            var town = NearestSettlement(position, s => s.Type == SettlementType.Town && !State.AreHostile(State.Clans.Get(s.OwnerClanId), State.PlayerClan))
                ?? NearestSettlement(position, s => s.Type == SettlementType.Town);
            hero.SettlementId = town?.Id ?? "";
            // ShelterSettlementId records where the hero waits. JoinCompanionToPlayerParty and
            // DismissCompanion clear it.
            hero.ShelterSettlementId = town?.Id ?? "";
            // An empty reason reads "separated from you". The town is named only when one was
            // found.
            State.AddLog(LogCategory.Info, hero.Name + " was " + (string.IsNullOrEmpty(reason) ? "separated from you" : reason) + (town != null ? " and waits at " + town.Name + "." : "."), hero.Id, town?.Id);
            State.Touch();
        }

        /// <summary>Shelters your companions who are neither with your party nor leading one of their own.</summary>
        public void RecoverSeparatedCompanions()
        {
            var party = State.PlayerParty;
            // Only active owned companions with no settlement are checked. Those waiting somewhere
            // are left alone, and so are captives.
            foreach (var h in State.Heroes.Where(h => IsOwnedCompanion(h) && h.State == HeroState.Active && string.IsNullOrEmpty(h.SettlementId)).ToList())
            {
                var with = State.Parties.Get(h.PartyId);
                // A companion in a living party is left in place, unless that party is the
                // player's and it is not alive.
                if (with != null && with.IsAlive && (with.Id != State.PlayerPartyId || party.IsAlive)) continue;
                // The position falls back from the companion's party to the player's party, then
                // to Vec2.Zero.
                ShelterCompanion(h, with?.Position ?? party?.Position ?? Vec2.Zero, "separated from your warband");
            }
        }

        public string CompanionRejoinReason(string heroId)
        {
            string why = CompanionCommandReason();
            if (why.Length > 0) return why;
            var hero = State.Heroes.Get(heroId);
            if (!IsOwnedCompanion(hero)) return "Pick one of your companions.";
            // A companion already present in the party cannot rejoin it.
            if (IsPresentPartyHero(State.PlayerParty, hero)) return hero.Name + " is already with you.";
            if (hero.State == HeroState.Captive) return hero.Name + " is a prisoner.";
            // A companion leading a living party has to be brought back some other way.
            if (State.Parties.Any(p => p.IsAlive && p.LeaderHeroId == hero.Id)) return hero.Name + " leads a party of their own.";
            var here = CompanionMeetingSettlement(false);
            var at = State.Settlements.Get(hero.SettlementId);
            // The companion must wait at the settlement the party is in; taverns are not required
            // here. The refusal names where they are when known.
            if (here == null || at == null || at.Id != here.Id) return at != null ? "Find " + hero.Name + " at " + at.Name + "." : hero.Name + " can't be found.";
            return "";
        }

        public CommandResult RejoinCompanion(string heroId)
        {
            string why = CompanionRejoinReason(heroId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var hero = State.Heroes.Require(heroId);
            // RejoinCompanion does not charge anything and does not change the clan.
            JoinCompanionToPlayerParty(hero);
            string text = hero.Name + " rejoins your party.";
            State.AddLog(LogCategory.Info, text, hero.Id);
            return CommandResult.Success(text);
        }

        public string CompanionDismissalReason(string heroId)
        {
            string why = CompanionCommandReason();
            if (why.Length > 0) return why;
            var hero = State.Heroes.Get(heroId);
            if (!IsOwnedCompanion(hero)) return "Pick one of your companions.";
            // Family members cannot be dismissed, even if they are companions.
            if (hero.IsFamily) return hero.Name + " is family.";
            if (hero.State == HeroState.Captive) return hero.Name + " is a prisoner.";
            if (State.Parties.Any(p => p.IsAlive && p.LeaderHeroId == hero.Id)) return hero.Name + " leads a party: bring them back first.";
            // A governorship must be ended first, since dismissal does not clear it. Roles, by
            // contrast, are cleared by ShelterCompanion.
            if (GovernorAssignedSettlement(hero.Id) != null) return "Recall " + hero.Name + " from governing first.";
            return "";
        }

        /// <summary>A companion leaves your clan for the tavern of the nearest town; no refund.</summary>
        public CommandResult DismissCompanion(string heroId)
        {
            string why = CompanionDismissalReason(heroId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var hero = State.Heroes.Require(heroId);
            var from = State.Parties.Get(hero.PartyId);
            // The companion is placed near their party, then their settlement, then the player's
            // party.
            Vec2 at = from?.Position ?? State.Settlements.Get(hero.SettlementId)?.Position ?? State.PlayerParty.Position;
            // ShelterCompanion is reused to place them in a town. Clearing ClanId and
            // ShelterSettlementId then turns them into a wanderer, whom AvailableCompanions lists
            // in that town.
            ShelterCompanion(hero, at, "dismissed");
            hero.ClanId = "";
            hero.ShelterSettlementId = "";
            string text = hero.Name + " leaves your company.";
            State.AddLog(LogCategory.Info, text, hero.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>Busy with a duty that keeps them from family business: governing, leading a party in the field, or fighting.</summary>
        public bool HeroBusy(Hero hero)
        {
            if (hero == null) return false;
            // Any governorship counts as busy.
            if (GovernorAssignedSettlement(hero.Id) != null) return true;
            var party = State.Parties.Get(hero.PartyId);
            // A hero in a living party is busy while that party is in an encounter or engaged. Any
            // other hero outside governing is free.
            return party != null && party.IsAlive && (!string.IsNullOrEmpty(party.EncounterId) || party.State == PartyState.Engaged);
        }

        // Role holders of your party practise daily: a scout 8 units of work on the map, a surgeon
        // one per wounded troop, a quartermaster one per five troops.
        void RoleTrainingDaily()
        {
            var party = State.PlayerParty;
            // Nothing is trained without a live player party.
            if (party == null || !party.IsAlive) return;
            // The scout works 8 units only away from settlements, and 0 inside one.
            ApplyRoleTraining(party, PartyRole.Scout, RoleHolder(party, PartyRole.Scout), party.State == PartyState.InSettlement ? 0 : 8);
            // The surgeon works one unit per wounded troop.
            ApplyRoleTraining(party, PartyRole.Surgeon, RoleHolder(party, PartyRole.Surgeon), party.Troops.Stacks.Sum(st => st.Wounded));
            // The quartermaster works one unit per five troops; 23 troops give 4.6.
            ApplyRoleTraining(party, PartyRole.Quartermaster, RoleHolder(party, PartyRole.Quartermaster), party.Troops.TotalTroops / 5.0);
        }

        // ---- approval ----

        public int Approval(Hero hero) => hero == null ? 0 : Math.Max(-100, Math.Min(100, hero.Approval));
        /// <summary>
        /// Null for a hero without a request, or for a null hero.
        /// </summary>
        public CompanionRequestState CompanionRequest(Hero hero) => hero?.Request;
        /// <summary>
        /// The day is shown as UntilDay + 1, since days are displayed from 1 while the deadline is
        /// stored from 0. A coin request shows its amount, and a visit request shows its town, or
        /// "a town" if the town is not found.
        /// </summary>
        public string DescribeRequest(CompanionRequestState request) =>
            request == null ? "" : (request.Kind == "coin" ? request.Amount.ToString("N0") + " denars of their own" : "a visit to " + (State.Settlements.Get(request.SettlementId)?.Name ?? "a town"))
                + " by day " + (request.UntilDay + 1) + ".";

        /// <summary>Moves a companion's approval, held to -100..100; at -60 they warn you once, at -80 they leave.</summary>
        internal void AdjustApproval(Hero hero, int delta, string reason)
        {
            // Ignored for anyone but an owned companion, for family members and for a delta of 0.
            if (!IsOwnedCompanion(hero) || hero.IsFamily || delta == 0) return;
            hero.Approval = Math.Max(-100, Math.Min(100, Approval(hero) + delta));
            // Climbing above −60 re-arms the warning, so a later fall warns again. From −55, a
            // delta of −10 gives −65, which raises the one warning.
            if (hero.Approval > -60) hero.ApprovalWarned = false;
            else if (hero.Approval > -80 && !hero.ApprovalWarned)
            {
                hero.ApprovalWarned = true;
                Raise(CampaignEventKind.Warning, hero.Name + " is unhappy with you (" + reason + "). Talk to them before they leave.", false, hero.Id);
            }
            // At −80 or lower an active companion leaves. From −75, a delta of −10 gives −85. A
            // captive companion stays until freed.
            if (hero.Approval <= -80 && hero.State == HeroState.Active)
            {
                var at = State.Parties.Get(hero.PartyId)?.Position ?? State.Settlements.Get(hero.SettlementId)?.Position ?? State.PlayerParty?.Position ?? Vec2.Zero;
                ShelterCompanion(hero, at, "fed up with you");
                // The companion becomes a clanless wanderer with approval, request and warning
                // reset, so they can be hired again later with no grudge held.
                hero.ClanId = ""; hero.ShelterSettlementId = ""; hero.Approval = 0; hero.Request = null; hero.ApprovalWarned = false;
                Raise(CampaignEventKind.Warning, hero.Name + " has left your company (" + reason + ").", false, hero.Id);
            }
            State.Touch();
        }

        /// <summary>
        /// Owned, non-family companions present in the player's party, copied to a list so
        /// AdjustApproval can remove leavers during the loop.
        /// </summary>
        IEnumerable<Hero> CompanionsWithYou() => State.Heroes.Where(h => IsOwnedCompanion(h) && !h.IsFamily && IsPresentPartyHero(State.PlayerParty, h)).ToList();

        /// <summary>Battles won please everyone, the daring more; lost ones the reverse.</summary>
        public void CompanionsReactToBattle(bool playerWon)
        {
            // A win gives +2 and a loss −2; companions with positive Valor get double, so +4 or
            // −4.
            foreach (var h in CompanionsWithYou()) AdjustApproval(h, (playerWon ? 2 : -2) * (PersonalityOf(h).Valor > 0 ? 2 : 1), playerWon ? "a battle won" : "a battle lost");
        }

        /// <summary>Setting a captive free pleases the merciful and irks the cruel.</summary>
        public void CompanionsReactToRelease(Hero released)
        {
            // Each merciful companion gains 3 and each cruel one loses 3; neutral ones are
            // skipped. The size of Mercy does not matter, only its sign.
            foreach (var h in CompanionsWithYou()) { int m = PersonalityOf(h).Mercy; if (m != 0) AdjustApproval(h, 3 * Math.Sign(m), "mercy to " + released?.Name); }
        }

        // Unpaid wages and empty stores cost approval daily; requests come, are met or lapse.
        void ApprovalDaily()
        {
            var party = State.PlayerParty;
            var rng = State.Random.Get("companions.approval");
            // A fixed stream and an order by id keep requests repeatable.
            foreach (var h in State.Heroes.Where(h => IsOwnedCompanion(h) && !h.IsFamily && h.State == HeroState.Active).OrderBy(h => h.Id, StringComparer.Ordinal).ToList())
            {
                bool with = IsPresentPartyHero(party, h);
                // While the clan's gold is below 0, each companion with the party loses 2 a day,
                // plus the size of any negative Generosity. At −2 that is 4 a day.
                if (with && State.PlayerClan.Gold < 0) AdjustApproval(h, -2 - Math.Max(0, -PersonalityOf(h).Generosity), "unpaid");
                // An empty food store costs 3 a day to each companion with the party.
                if (with && party.Food <= 0) AdjustApproval(h, -3, "hungry");
                var r = h.Request;
                // A visit request is met when the party is inside the requested town with the
                // companion present, which gives +10.
                if (r != null && r.Kind == "visit" && with && party.State == PartyState.InSettlement && party.CurrentSettlementId == r.SettlementId)
                { h.Request = null; AdjustApproval(h, 10, "a visit to " + State.Settlements.Get(r.SettlementId)?.Name); }
                else if (r != null && State.Clock.Day > r.UntilDay) { h.Request = null; AdjustApproval(h, -10, "a request ignored"); }
                else if (r == null && with && rng.Chance(1.0 / 28))
                {
                    var towns = State.Settlements.Where(s => s.Type == SettlementType.Town && s.Id != party.CurrentSettlementId).OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
                    // Half the requests, when there are other towns, ask for a visit to one of
                    // them. The rest ask for coin, 50 × (1 + level): level 4 asks 250. Both are
                    // due in 14 days.
                    h.Request = towns.Count > 0 && rng.Chance(0.5)
                        ? new CompanionRequestState { Kind = "visit", SettlementId = towns[rng.Range(0, towns.Count)].Id, UntilDay = State.Clock.Day + 14 }
                        : new CompanionRequestState { Kind = "coin", Amount = 50L * (1 + HeroLevel(h)), UntilDay = State.Clock.Day + 14 };
                }
            }
        }

        // Each town keeps one companion for hire; a town without one gets a new one, at most one a day.
        void CompanionsDaily()
        {
            var rng = State.Random.Get("companions");
            // Only the first town without a waiting wanderer, by id, gets a new one. So at most
            // one companion appears per day, and towns with a lower id fill first.
            var town = State.Settlements.Where(s => s.Type == SettlementType.Town && !State.Heroes.Any(h => h.Occupation == HeroOccupation.Companion
                && string.IsNullOrEmpty(h.ClanId) && h.State == HeroState.Active && h.SettlementId == s.Id)).OrderBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            if (town != null) NewCompanion(town, rng);
        }

        /// <summary>
        /// A wanderer of the town's culture: a unit of tier 2 or 3 of that culture, 20 to 34 years
        /// old, with skills from the unit's tier; fee 300 + 150 per tier, wage 10 + 5 per tier.
        /// </summary>
        internal Hero NewCompanion(Settlement town, RandomStream rng)
        {
            // Tier 2 and 3 units of the town's culture are the candidates, sorted by id so the
            // random pick repeats.
            var units = Content.Units.Where(u => u.Culture == town.CultureId && u.Tier >= 2 && u.Tier <= 3).OrderBy(u => u.Id, StringComparer.Ordinal).ToList();
            // If there are none, the culture's basic troop is used. Without that, no companion is
            // made and null is returned.
            var unit = units.Count > 0 ? units[rng.Range(0, units.Count)] : UnitDef(Content.Cultures.Get(town.CultureId)?.BasicTroop);
            if (unit == null) return null;
            var sex = rng.Chance(0.35) ? HeroSex.Female : HeroSex.Male;
            var used = new HashSet<string>(State.Heroes.Select(h => h.Name), StringComparer.Ordinal);
            // A tier-2 unit gives level 3, a fee of 300 + 300 = 600 and a daily wage of 20.
            // BornDay has no fraction of a year added.
            var hero = new Hero
            {
                Id = State.Ids.Allocate("hero"), Name = Families.Name(town.CultureId, sex, "", rng, used), Sex = sex, CultureId = town.CultureId, UnitId = unit.Id,
                Occupation = HeroOccupation.Companion, SettlementId = town.Id, Level = 1 + unit.Tier, BornDay = State.Clock.Day - rng.Range(20, 35) * (long)Families.DaysPerYear,
                HireCost = 300 + 150L * unit.Tier, DailyWage = 10 + 5 * unit.Tier,
            };
            // Each original skill is 10 plus Range(0, 15 × tier); tier 2 draws from Range(0, 30).
            foreach (string s in SkillIds.Original) hero.Skills[s] = 10 + rng.Range(0, 15 * unit.Tier);
            State.Heroes.Add(hero);
            HeroDevelopmentSystem.InitialiseHero(hero);
            State.Touch();
            return hero;
        }

        // ---------------- difficulty ----------------

        public string DifficultyPreset => Difficulty.PresetOf(Settings);
        public CommandResult SetDifficultyPreset(string preset)
        {
            // An unknown preset leaves the settings unchanged. Apply has already written them when
            // it succeeds.
            if (!Difficulty.Apply(preset, Settings)) return CommandResult.Fail("Unknown difficulty.");
            State.Touch();
            return CommandResult.Success("Difficulty: " + preset + ".");
        }
        public CommandResult SetDifficultyOption(string optionId, int index)
        {
            var option = Difficulty.Options.FirstOrDefault(o => o.Id == optionId);
            // The index is checked against that option's own Values. Changing one option usually
            // makes DifficultyPreset read "Custom".
            if (option == null || index < 0 || index >= option.Values.Length) return CommandResult.Fail("Unknown setting.");
            option.Set(Settings, option.Values[index]);
            State.Touch();
            return CommandResult.Success(option.Name + ": " + option.Labels[index] + ".");
        }

        // ---------------- encyclopedia ----------------

        public static readonly IReadOnlyList<EncyclopediaCategory> EncyclopediaCategories = (EncyclopediaCategory[])Enum.GetValues(typeof(EncyclopediaCategory));

        /// <summary>"Name" first, then the numbers the category's entries carry.</summary>
        public static List<string> EncyclopediaSorts(EncyclopediaCategory category)
        {
            // Every sort other than "Name" has to exist as a Numbers key on that category's
            // entries, or EncyclopediaFilter ranks all of them as equal.
            switch (category)
            {
                case EncyclopediaCategory.Heroes: return new List<string> { "Name", "Age", "Level" };
                case EncyclopediaCategory.Clans: return new List<string> { "Name", "Renown", "Members", "Fiefs" };
                case EncyclopediaCategory.Kingdoms: return new List<string> { "Name", "Clans", "Fiefs" };
                case EncyclopediaCategory.Settlements: return new List<string> { "Name", "Prosperity", "Garrison" };
                case EncyclopediaCategory.Units: return new List<string> { "Name", "Tier", "Cost", "Wage" };
                default: return new List<string> { "Name" };
            }
        }

        /// <summary>Each facet with its values in order.</summary>
        public static SortedDictionary<string, List<string>> EncyclopediaFacets(IEnumerable<EncyclopediaEntry> entries)
        {
            // Facet names and values are both sorted ordinally. Each value appears once, however
            // many entries share it.
            var facets = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var f in (entries ?? Enumerable.Empty<EncyclopediaEntry>()).SelectMany(e => e.Facets).GroupBy(f => f.Key))
                facets[f.Key] = f.Select(x => x.Value).Distinct().OrderBy(v => v, StringComparer.Ordinal).ToList();
            return facets;
        }

        /// <summary>Entries whose title holds the search and whose facets are among the ticked values of each facet, in the query's order.</summary>
        public static List<EncyclopediaEntry> EncyclopediaFilter(IEnumerable<EncyclopediaEntry> entries, EncyclopediaQuery query)
        {
            // The search is trimmed and case-insensitive, and matches anywhere in the title.
            // Within a facet, an entry passes if its value is any ticked value. Across facets,
            // every facet with ticks must match, and an entry lacking a ticked facet fails.
            var list = (entries ?? Enumerable.Empty<EncyclopediaEntry>()).Where(e =>
                (string.IsNullOrEmpty(query?.Search) || e.Title.IndexOf(query.Search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                && (query == null || query.Filters.All(f => f.Value.Count == 0 || e.Facets.TryGetValue(f.Key, out var v) && f.Value.Contains(v))));
            string sort = query?.Sort ?? "Name";
            // A number missing from an entry counts as double.MinValue, so it sorts first. Ties
            // are broken by title, case-insensitively.
            var ordered = sort == "Name" ? list.OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ToList()
                : list.OrderBy(e => e.Numbers.TryGetValue(sort, out var n) ? n : double.MinValue).ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ToList();
            // Descending reverses the whole list. Entries with equal numbers therefore also come
            // out in reverse title order.
            if (query?.Descending == true) ordered.Reverse();
            return ordered;
        }

        public List<EncyclopediaEntry> EncyclopediaEntries(EncyclopediaCategory category)
        {
            var list = new List<EncyclopediaEntry>();
            // E creates the entry, adds it to the list and returns it, so each case below only
            // fills in its fields.
            EncyclopediaEntry E(string id, string title, string subtitle) { var e = new EncyclopediaEntry { Category = category, Link = EncyclopediaLinks.For(category, id), Title = title ?? "", Subtitle = subtitle ?? "" }; list.Add(e); return e; }
            // An unknown clan id shows as "None", which also becomes the Clan facet value.
            string ClanName(string id) => State.Clans.Get(id)?.Name ?? "None";
            switch (category)
            {
                case EncyclopediaCategory.Heroes:
                    // Every hero is listed except wanderer companions without a clan who are not
                    // active. Dead heroes of any clan stay listed.
                    foreach (var h in State.Heroes.Where(h => h.Occupation != HeroOccupation.Companion || !string.IsNullOrEmpty(h.ClanId) || h.State == HeroState.Active))
                    {
                        var e = E(h.Id, h.Name, (State.Clans.Get(h.ClanId)?.Name ?? "Wanderer") + " · " + (h.State == HeroState.Dead ? "died at " : "") + HeroYears(h));
                        e.Yours = h.ClanId == State.PlayerClanId;
                        // A companion without a clan shows as "Wanderer", and Occupation None
                        // shows as "Family".
                        e.Facets["Occupation"] = h.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(h.ClanId) ? "Wanderer" : h.Occupation == HeroOccupation.None ? "Family" : h.Occupation.ToString();
                        e.Facets["Clan"] = ClanName(h.ClanId); e.Facets["Culture"] = CultureName(h.CultureId);
                        e.Facets["Status"] = h.State == HeroState.Dead ? "Dead" : h.State == HeroState.Captive ? "Prisoner" : "Free";
                        e.Numbers["Age"] = HeroAge(h); e.Numbers["Level"] = HeroLevel(h);
                        e.Color = State.Clans.Get(h.ClanId)?.Color ?? "";
                    }
                    // Living notables are added to the hero list, so hero search and facets cover
                    // them. Their links use the Heroes category, and EncyclopediaPage resolves
                    // those to notables.
                    foreach (var n in State.Notables.Where(n => n.IsAlive))
                    {
                        var e = E(n.Id, n.Name, n.Occupation + " · " + (State.Settlements.Get(n.SettlementId)?.Name ?? ""));
                        e.Facets["Occupation"] = "Notable"; e.Facets["Clan"] = "None"; e.Facets["Culture"] = CultureName(n.CultureId); e.Facets["Status"] = "Free";
                    }
                    break;
                case EncyclopediaCategory.Clans:
                    foreach (var c in State.Clans)
                    {
                        var e = E(c.Id, c.Name, c.IsBandit ? "Outlaws" : "Tier " + ClanTier(c) + " · " + (State.Kingdoms.Get(c.KingdomId)?.Name ?? "Independent"));
                        e.Color = c.Color ?? ""; e.Symbol = c.Symbol ?? ""; e.EmblemColor = c.EmblemColor ?? ""; e.Yours = c.Id == State.PlayerClanId;
                        e.Facets["Realm"] = State.Kingdoms.Get(c.KingdomId)?.Name ?? "Independent"; e.Facets["Culture"] = CultureName(c.CultureId);
                        e.Facets["Kind"] = c.IsBandit ? "Outlaws" : c.IsEliminated ? "Gone" : "Noble";
                        // Fiefs count every settlement the clan owns except hideouts.
                        e.Numbers["Renown"] = c.Renown; e.Numbers["Members"] = LivingClanMembers(c).Count; e.Numbers["Fiefs"] = State.Settlements.Count(s => s.OwnerClanId == c.Id && s.Type != SettlementType.Hideout);
                    }
                    break;
                case EncyclopediaCategory.Kingdoms:
                    foreach (var k in State.Kingdoms)
                    {
                        // Only clans that are not eliminated count, for both Clans and Fiefs.
                        var clans = State.Clans.Where(c => c.KingdomId == k.Id && !c.IsEliminated).ToList();
                        var e = E(k.Id, k.Name, "Ruled by " + ClanName(k.RulerClanId));
                        e.Color = k.Color ?? ""; e.Symbol = k.Symbol ?? ""; e.Yours = State.PlayerClan?.KingdomId == k.Id;
                        e.Facets["Culture"] = CultureName(k.CultureId); e.Facets["Status"] = k.IsEliminated ? "Fallen" : "Standing";
                        e.Numbers["Clans"] = clans.Count; e.Numbers["Fiefs"] = State.Settlements.Count(s => clans.Any(c => c.Id == s.OwnerClanId) && s.Type != SettlementType.Hideout);
                    }
                    break;
                case EncyclopediaCategory.Settlements:
                    foreach (var s in State.Settlements)
                    {
                        var e = E(s.Id, s.Name, s.Type + " · " + (s.Type == SettlementType.Hideout ? "outlaws" : ClanName(s.OwnerClanId)));
                        e.Color = State.Clans.Get(s.OwnerClanId)?.Color ?? ""; e.Yours = s.OwnerClanId == State.PlayerClanId;
                        e.Facets["Type"] = s.Type.ToString(); e.Facets["Culture"] = CultureName(s.CultureId); e.Facets["Owner"] = s.Type == SettlementType.Hideout ? "Outlaws" : ClanName(s.OwnerClanId);
                        e.Numbers["Prosperity"] = s.Prosperity; e.Numbers["Garrison"] = s.Garrison.TotalTroops;
                    }
                    break;
                case EncyclopediaCategory.Units:
                    // Custom units saved with the campaign are listed after the content units.
                    foreach (var u in Content.Units.Concat(State.CustomContent?.Units ?? new List<UnitDef>()))
                    {
                        var e = E(u.Id, u.Name, CultureName(u.Culture) + " · tier " + u.Tier + " " + u.Role.ToString().ToLowerInvariant());
                        e.Color = Content.Cultures.Get(u.Culture)?.Color ?? "";
                        e.Facets["Culture"] = CultureName(u.Culture); e.Facets["Role"] = u.Role.ToString(); e.Facets["Tier"] = "Tier " + u.Tier; e.Facets["Mount"] = u.Mounted ? "Mounted" : "On foot";
                        e.Numbers["Tier"] = u.Tier; e.Numbers["Cost"] = u.RecruitCost; e.Numbers["Wage"] = u.DailyWage;
                    }
                    break;
                case EncyclopediaCategory.Concepts:
                    // Concepts lists skills only, each under the name of its attribute.
                    foreach (var skill in Skills.All)
                    {
                        var e = E(skill.Id, skill.Name, "Skill · " + Skills.Attribute(skill.Attribute)?.Name);
                        e.Facets["Kind"] = "Skill"; e.Facets["Attribute"] = Skills.Attribute(skill.Attribute)?.Name ?? "";
                    }
                    break;
            }
            return list;
        }

        /// <summary>Entries of every category whose title holds the text, those starting with it first; at most max.</summary>
        public List<EncyclopediaEntry> EncyclopediaSearch(string text, int max)
        {
            text = (text ?? "").Trim();
            // An empty or blank search gives no results rather than everything.
            if (text.Length == 0) return new List<EncyclopediaEntry>();
            // Every category's entries are built again on each call. Titles starting with the text
            // come before those that merely contain it, then by title. A negative max gives an
            // empty list.
            return EncyclopediaCategories.SelectMany(EncyclopediaEntries).Where(e => e.Title.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(e => e.Title.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase).Take(Math.Max(0, max)).ToList();
        }

        /// <summary>The page a link names; null when it names nothing.</summary>
        public EncyclopediaPage EncyclopediaPage(string link)
        {
            // A link that does not parse names no page. The front page "" and list links give null
            // here as well.
            if (!EncyclopediaLinks.TryParse(link, out var category, out var id)) return null;
            var page = new EncyclopediaPage { Link = link, Category = category };
            // Section creates a section, adds it to the page and returns it. Row fills nulls with
            // "", so no row field is ever null.
            EncyclopediaSection Section(string title, string text = "") { var x = new EncyclopediaSection { Title = title, Text = text }; page.Sections.Add(x); return x; }
            void Row(EncyclopediaSection x, string label, string value, string linkTo = "", string tip = "", int indent = 0) => x.Rows.Add(new EncyclopediaRow { Label = label ?? "", Value = value ?? "", Link = linkTo ?? "", Tip = tip ?? "", Indent = indent });
            string HeroLink(Hero h) => EncyclopediaLinks.For(EncyclopediaCategory.Heroes, h?.Id);
            // Unknown clans and settlements get an empty link, so their rows show plain text.
            string ClanLink(string clanId) => State.Clans.Contains(clanId) ? EncyclopediaLinks.For(EncyclopediaCategory.Clans, clanId) : "";
            string PlaceLink(string sid) => State.Settlements.Contains(sid) ? EncyclopediaLinks.For(EncyclopediaCategory.Settlements, sid) : "";
            switch (category)
            {
                case EncyclopediaCategory.Heroes:
                {
                    var h = State.Heroes.Get(id);
                    // A Heroes id that is not a hero is looked up among notables. Null comes back
                    // only when it is neither.
                    if (h == null)
                    {
                        var n = State.Notables.FirstOrDefault(x => x.Id == id);
                        if (n == null) return null;
                        page.Title = n.Name; page.Subtitle = n.Occupation; page.MapTarget = n.SettlementId;
                        page.Summary = n.Name + " is the " + n.Occupation.ToLowerInvariant() + " who finds recruits at " + State.Settlements.Get(n.SettlementId)?.Name + ".";
                        var about = Section("Notable");
                        Row(about, "Settlement", State.Settlements.Get(n.SettlementId)?.Name, PlaceLink(n.SettlementId));
                        Row(about, "Culture", Content.Cultures.Get(n.CultureId)?.Name ?? "");
                        Row(about, "Relation with you", n.PlayerRelation.ToString());
                        return page;
                    }
                    var clan = State.Clans.Get(h.ClanId);
                    page.Title = h.Name; page.Color = clan?.Color ?? "";
                    // The head of a clan is shown as "Head of", other members as "Of". A clanless
                    // hero is a "Wanderer".
                    page.Subtitle = (clan != null ? (clan.LeaderHeroId == h.Id ? "Head of " : "Of ") + clan.Name : "Wanderer") + " · " + (h.State == HeroState.Dead ? "died at " + HeroYears(h) : HeroYears(h) + " years old");
                    // A stored description wins. Otherwise the summary names the personality, or
                    // ends at the name when the hero has no marked nature.
                    page.Summary = string.IsNullOrEmpty(h.Description) ? h.Name + (DescribePersonality(h) is string nature && nature.Length > 0 ? " is " + nature + "." : ".") : h.Description;
                    // Only active heroes get a map target: their party if it exists, otherwise
                    // their settlement.
                    page.MapTarget = h.State == HeroState.Active ? (State.Parties.Get(h.PartyId)?.Id ?? h.SettlementId) : "";
                    var who = Section("Who");
                    Row(who, "Clan", clan?.Name ?? "None", ClanLink(h.ClanId));
                    Row(who, "Culture", Content.Cultures.Get(h.CultureId)?.Name ?? "");
                    Row(who, "Level", HeroLevel(h).ToString());
                    // The whereabouts row links only when the place is a settlement. Party ids
                    // give plain text.
                    Row(who, "Whereabouts", HeroWhereabouts(h, out var place), State.Settlements.Contains(place) ? PlaceLink(place) : "");
                    // The death day is shown from 1, so DeathDay 0 reads "Day 1".
                    if (h.State == HeroState.Dead && h.DeathDay >= 0) Row(who, "Died", "Day " + (h.DeathDay + 1) + (string.IsNullOrEmpty(h.DeathCause) ? "" : ", " + h.DeathCause));
                    var kin = Section("Family");
                    foreach (var p in ParentsOf(h)) Row(kin, Families.Noun(p.Sex, "Father", "Mother", "Parent"), p.Name, HeroLink(p));
                    if (SpouseOf(h) is Hero spouse) Row(kin, Families.Noun(spouse.Sex, "Husband", "Wife", "Spouse"), spouse.Name, HeroLink(spouse));
                    foreach (var child in ChildrenOf(h)) Row(kin, Families.Noun(child.Sex, "Son", "Daughter", "Child"), child.Name, HeroLink(child));
                    foreach (var sib in SiblingsOf(h)) Row(kin, Families.Noun(sib.Sex, "Brother", "Sister", "Sibling"), sib.Name, HeroLink(sib));
                    if (kin.Rows.Count == 0) kin.Text = "No known kin.";
                    var skills = Section("Skills");
                    // At most the six highest skills above 0 are shown. Ties are ordered by skill
                    // id, and each row links to the skill's concept page.
                    foreach (var kv in h.Skills.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(6))
                        Row(skills, Skills.Name(kv.Key), kv.Value.ToString(), EncyclopediaLinks.For(EncyclopediaCategory.Concepts, kv.Key));
                    if (skills.Rows.Count == 0) skills.Text = "Untrained.";
                    // Enumerable.Reverse lists memories newest first without reordering the stored
                    // list. The detail goes into the row's tip.
                    if (h.Memories?.Count > 0) { var past = Section("With you"); foreach (var m in Enumerable.Reverse(h.Memories)) Row(past, FormatTime(m.Minute), MemoryLine(m), "", m.Detail); }
                    // Perk ids not found in HeroPerks are skipped.
                    if (h.Perks?.Count > 0) { var perks = Section("Perks"); foreach (var perk in h.Perks.Select(HeroPerks.Get).Where(x => x != null)) Row(perks, perk.Name, Skills.Name(perk.Skill), "", perk.Description); }
                    return page;
                }
                case EncyclopediaCategory.Clans:
                {
                    var c = State.Clans.Get(id);
                    if (c == null) return null;
                    page.Title = c.Name; page.Color = c.Color ?? ""; page.Symbol = c.Symbol ?? ""; page.EmblemColor = c.EmblemColor ?? "";
                    // A bandit clan shows as "Outlaws" with no tier. An eliminated clan keeps its
                    // tier and gets "· gone".
                    page.Subtitle = c.IsBandit ? "Outlaws" : "Tier " + ClanTier(c) + " clan" + (c.IsEliminated ? " · gone" : "");
                    var leader = State.Heroes.Get(c.LeaderHeroId);
                    var about = Section("Clan");
                    Row(about, "Leader", leader?.Name ?? "None", HeroLink(leader));
                    Row(about, "Realm", State.Kingdoms.Get(c.KingdomId)?.Name ?? "Independent", State.Kingdoms.Contains(c.KingdomId) ? EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, c.KingdomId) : "");
                    Row(about, "Culture", Content.Cultures.Get(c.CultureId)?.Name ?? "");
                    Row(about, "Renown", c.Renown.ToString("0"));
                    var members = Section("Members");
                    // Members are sorted by name. Each is labelled a companion, a child or a
                    // noble.
                    foreach (var m in LivingClanMembers(c).OrderBy(m => m.Name, StringComparer.Ordinal)) Row(members, m.Occupation == HeroOccupation.Companion ? "Companion" : IsChild(m) ? "Child" : "Noble", m.Name, HeroLink(m));
                    var fiefs = Section("Fiefs");
                    foreach (var s in State.Settlements.Where(s => s.OwnerClanId == c.Id && s.Type != SettlementType.Hideout)) Row(fiefs, s.Type.ToString(), s.Name, PlaceLink(s.Id));
                    if (fiefs.Rows.Count == 0) fiefs.Text = "None.";
                    return page;
                }
                case EncyclopediaCategory.Kingdoms:
                {
                    var k = State.Kingdoms.Get(id);
                    if (k == null) return null;
                    page.Title = k.Name; page.Color = k.Color ?? ""; page.Symbol = k.Symbol ?? "";
                    page.Subtitle = (k.IsEliminated ? "Fallen realm" : "Realm") + " · " + (Content.Cultures.Get(k.CultureId)?.Name ?? "");
                    var clans = Section("Clans");
                    // The ruling clan is marked. Eliminated clans are left off the list.
                    foreach (var c in State.Clans.Where(c => c.KingdomId == k.Id && !c.IsEliminated)) Row(clans, c.Id == k.RulerClanId ? "Ruling clan" : "Clan", c.Name, ClanLink(c.Id));
                    var wars = Section("At war with");
                    // A war stance may have the realm on either side. The other side may be a
                    // realm or a clan, and the link follows whichever it is.
                    foreach (var st in State.Stances.Where(x => x.Stance == Stance.War && (x.A == k.Id || x.B == k.Id)))
                    {
                        string other = st.A == k.Id ? st.B : st.A;
                        Row(wars, "", State.Kingdoms.Get(other)?.Name ?? State.Clans.Get(other)?.Name ?? other,
                            State.Kingdoms.Contains(other) ? EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, other) : ClanLink(other));
                    }
                    if (wars.Rows.Count == 0) wars.Text = "At peace.";
                    return page;
                }
                case EncyclopediaCategory.Settlements:
                {
                    var s = State.Settlements.Get(id);
                    if (s == null) return null;
                    page.Title = s.Name; page.MapTarget = s.Id; page.Color = State.Clans.Get(s.OwnerClanId)?.Color ?? "";
                    page.Subtitle = s.Type + " · " + (Content.Cultures.Get(s.CultureId)?.Name ?? "");
                    var about = Section("Settlement");
                    Row(about, "Owner", State.Clans.Get(s.OwnerClanId)?.Name ?? "None", ClanLink(s.OwnerClanId));
                    // A settlement bound to another shows that place; the villages bound to this
                    // one follow.
                    if (State.Settlements.Get(s.BoundTo) is Settlement town) Row(about, "Bound to", town.Name, PlaceLink(town.Id));
                    foreach (var v in State.Settlements.Where(v => v.BoundTo == s.Id)) Row(about, "Village", v.Name, PlaceLink(v.Id));
                    // Hideouts show no prosperity.
                    if (s.Type != SettlementType.Hideout) Row(about, "Prosperity", s.Prosperity.ToString("0"));
                    if (SettlementNotable(s.Id) is NotableState notable) Row(about, "Notable", notable.Name, EncyclopediaLinks.For(EncyclopediaCategory.Heroes, notable.Id));
                    var garrison = Section("Garrison");
                    foreach (var st in s.Garrison.Stacks) Row(garrison, UnitDef(st.UnitId)?.Name ?? st.UnitId, st.Total.ToString(), EncyclopediaLinks.For(EncyclopediaCategory.Units, st.UnitId));
                    if (garrison.Rows.Count == 0) garrison.Text = "None.";
                    return page;
                }
                case EncyclopediaCategory.Units:
                {
                    var u = UnitDef(id);
                    if (u == null) return null;
                    page.Title = u.Name; page.Color = Content.Cultures.Get(u.Culture)?.Color ?? "";
                    page.Subtitle = (Content.Cultures.Get(u.Culture)?.Name ?? "") + " · tier " + u.Tier + " " + u.Role.ToString().ToLowerInvariant();
                    var about = Section("Troop");
                    Row(about, "Role", u.Role + (u.Mounted ? ", mounted" : ""));
                    Row(about, "Recruit cost", u.RecruitCost.ToString());
                    Row(about, "Daily wage", u.DailyWage.ToString());
                    var tree = Section("Troop tree");
                    // Units that upgrade into this one are found by scanning Content.Units for an
                    // upgrade pointing here.
                    foreach (var from in Content.Units.Where(x => x.Upgrades.Any(up => up.To == u.Id))) Row(tree, "Upgraded from", from.Name, EncyclopediaLinks.For(EncyclopediaCategory.Units, from.Id));
                    foreach (var to in u.Upgrades.Select(up => UnitDef(up.To)).Where(x => x != null)) Row(tree, "Upgrades to", to.Name, EncyclopediaLinks.For(EncyclopediaCategory.Units, to.Id));
                    if (tree.Rows.Count == 0) tree.Text = "No upgrades.";
                    return page;
                }
                default:
                {
                    // Concepts and any other category fall here, and are looked up as skills.
                    var skill = Skills.Get(id);
                    if (skill == null) return null;
                    page.Title = skill.Name; page.Subtitle = "Skill · grows from " + Skills.Attribute(skill.Attribute)?.Name; page.Summary = skill.Description;
                    // Each tier's section is titled by the RequiredSkill of its first perk.
                    foreach (var tier in HeroPerks.Tiers(skill.Id))
                    {
                        var x = Section("Perks at " + tier[0].RequiredSkill);
                        foreach (var perk in tier) Row(x, perk.Name, perk.Description);
                    }
                    return page;
                }
            }
        }

        public IEnumerable<string> EncyclopediaBookmarks => State.EncyclopediaBookmarks;
        public bool IsEncyclopediaBookmark(string link) => State.EncyclopediaBookmarks.Contains(link);
        /// <summary>Pins a page, or unpins it; at most 40 pins, of pages that exist.</summary>
        public CommandResult ToggleEncyclopediaBookmark(string link)
        {
            // Removal comes first, so a pin whose page no longer resolves can still be taken off.
            if (State.EncyclopediaBookmarks.Remove(link)) { State.Touch(); return CommandResult.Success("Bookmark removed."); }
            var page = EncyclopediaPage(link);
            if (page == null) return CommandResult.Fail("There is no such page.");
            // The limit of 40 applies only to adding; removing always works.
            if (State.EncyclopediaBookmarks.Count >= 40) return CommandResult.Fail("You have 40 bookmarks: remove one first.");
            State.EncyclopediaBookmarks.Add(link);
            State.Touch();
            return CommandResult.Success(page.Title + " bookmarked.");
        }

        // ---------------- conversations ----------------

        /// <summary>"" when you can talk with the hero: someone here, in your party, or met in this settlement.</summary>
        public string TalkReason(string heroId)
        {
            var hero = State.Heroes.Get(heroId);
            // The player, an unknown id and null are all turned away.
            if (hero == null || hero.IsPlayer) return "There is nobody to talk to.";
            if (hero.State == HeroState.Dead) return hero.Name + " is dead.";
            if (AwaitingHeir) return "Choose your heir first.";
            if (State.Player.Activity == PlayerActivity.Captive) return "You are a prisoner.";
            // A captive can be talked to only while held by the player's own party.
            if (hero.State == HeroState.Captive && !(State.PlayerParty?.Prisoners.Heroes.Contains(hero.Id) ?? false)) return hero.Name + " is a prisoner elsewhere.";
            // Heroes present in the party and its prisoners can be talked to anywhere, even
            // outside settlements.
            if (IsPresentPartyHero(State.PlayerParty, hero) || State.PlayerParty?.Prisoners.Heroes.Contains(hero.Id) == true) return "";
            var here = CompanionMeetingSettlement(false);
            if (here == null) return hero.Name + " is not here.";
            // In a settlement, a hero staying there with no party can be talked to.
            if (hero.SettlementId == here.Id && string.IsNullOrEmpty(hero.PartyId)) return "";
            // A hero in a party that is inside the same settlement can also be talked to.
            if (State.Parties.Get(hero.PartyId) is Party p && p.State == PartyState.InSettlement && p.CurrentSettlementId == here.Id) return "";
            return hero.Name + " is not here.";
        }

        /// <summary>Opens a talk with a hero, or null when TalkReason refuses.</summary>
        public Conversation StartConversation(string heroId)
        {
            if (TalkReason(heroId).Length > 0) return null;
            var hero = State.Heroes.Require(heroId);
            // The talk's role is the hero's occupation in lower case, for example "lord" or
            // "companion".
            var talk = new Conversation { HeroId = hero.Id, Name = hero.Name, Role = hero.Occupation.ToString().ToLowerInvariant(), Title = TalkTitle(hero), Topic = "greeting" };
            talk.Lines.Add(Greeting(hero));
            FillOptions(talk, hero);
            return talk;
        }

        /// <summary>A talk with one of the town's people met on a visit, by their role ("visit.guard") and the visit's number for them.</summary>
        public Conversation StartTownConversation(string role, int person)
        {
            // "visit.guard:2" gives "guard". A role without the prefix is used as it is, and null
            // gives "".
            string kind = (role ?? "").StartsWith("visit.", StringComparison.Ordinal) ? role.Substring(6).Split(':')[0] : role ?? "";
            var here = CurrentSettlement();
            // A local stream seeded from the kind, the person and the campaign seed gives the same
            // line each time. It uses no campaign stream, so talking draws nothing from them.
            var rng = new RandomStream(kind + "|" + person, State.Random.Seed);
            // The name is the kind with its first letter in upper case, for example "Guard". An
            // empty kind gives "Townsperson".
            var talk = new Conversation { Role = role ?? "", Topic = "greeting", Title = here?.Name ?? "",
                Name = kind.Length == 0 ? "Townsperson" : char.ToUpperInvariant(kind[0]) + kind.Substring(1) };
            talk.Lines.Add(kind == "guard" || kind == "watch" || kind == "keepguard" || kind == "gaolguard" ? "Move along, and keep the peace."
                : kind == "merchant" ? "Fine wares, fair prices. Well, fair enough." : kind == "child" ? "Are you a knight?"
                : new[] { "Good day to you.", "Busy times.", "Mind your purse around here." }[rng.Range(0, 3)]);
            // Town talks offer only news and farewell. ChooseConversationOption handles both
            // without a hero.
            talk.Options.Add(new ConversationOption { Id = Topics.News, Text = "What's the news?" });
            talk.Options.Add(new ConversationOption { Id = Topics.Leave, Text = "Farewell." });
            return talk;
        }

        string TalkTitle(Hero hero)
        {
            var clan = State.Clans.Get(hero.ClanId);
            // A clanless companion is a "Wanderer". A hero who is neither a companion nor in a
            // clan has an empty title.
            if (hero.Occupation == HeroOccupation.Companion) return clan == null ? "Wanderer" : "Companion of " + clan.Name;
            return clan == null ? "" : (clan.LeaderHeroId == hero.Id ? "Head of " : "Of ") + clan.Name;
        }

        string Greeting(Hero hero)
        {
            // The player's own clan always gets this line, whatever the relation.
            if (hero.ClanId == State.PlayerClanId) return "What do you need?";
            if (hero.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(hero.ClanId))
                return "Looking for a sword arm? I'm " + hero.Name + ". For " + hero.HireCost.ToString("N0") + " denars and " + hero.DailyWage + " a day, I'm yours.";
            int relation = ClanRelation(State.PlayerClanId, hero.ClanId);
            string memory = hero.Memories?.Count > 0 ? " " + MemoryLine(hero.Memories[hero.Memories.Count - 1]) : "";
            // A relation below 0 is cold, and one above 20 is warm. The hero's most recent memory,
            // if any, follows after a space.
            return (relation < 0 ? "What do you want?" : relation > 20 ? "Well met, friend." : "Greetings.") + memory;
        }

        // The things to say to a hero now, each enabled by its command's reason.
        void FillOptions(Conversation talk, Hero hero)
        {
            // The list is rebuilt from scratch each time, so options always reflect the current
            // state.
            talk.Options.Clear();
            // Each option is enabled exactly when its reason is empty. A null reason counts as
            // empty.
            void Add(string id, string text, string reason) => talk.Options.Add(new ConversationOption { Id = id, Text = text, Reason = reason ?? "", Enabled = string.IsNullOrEmpty(reason) });
            // A wanderer is offered hire; an owned companion away from the party is offered
            // rejoin. A hero gets at most one of the two.
            if (hero.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(hero.ClanId))
                Add(Topics.Hire, "Join my company.", CompanionRecruitmentReason(hero.Id));
            else if (IsOwnedCompanion(hero) && !IsPresentPartyHero(State.PlayerParty, hero))
                Add(Topics.Rejoin, "Come back to the party.", CompanionRejoinReason(hero.Id));
            if (IsOwnedCompanion(hero) && !hero.IsFamily)
            {
                // Hearing a companion out is allowed once per seven days, counted from
                // LastHeardDay.
                Add(Topics.Hear, "How are you faring?", State.Clock.Day - hero.LastHeardDay < 7 ? "You heard them out this week." : "");
                Add(Topics.Need, "What do you need?", "");
                // If the companion asked for coin, the offer is the amount asked. Otherwise it is
                // 100.
                long coin = hero.Request?.Kind == "coin" ? hero.Request.Amount : 100;
                // Lacking the gold always refuses. The seven-day wait applies only to gifts nobody
                // asked for, so a requested sum can be paid at any time.
                Add(Topics.Coin, "Here, " + coin + " denars for your trouble.", State.PlayerClan.Gold < coin ? "You don't have " + coin + " denars."
                    : hero.Request?.Kind != "coin" && State.Clock.Day - hero.LastGiftDay < 7 ? "You gave them coin this week." : "");
            }
            // Courting is offered only to nobles of other clans who are among NoblesHere. Once a
            // courtship is won, the option becomes a proposal.
            if (hero.ClanId != State.PlayerClanId && IsNoble(hero) && NoblesHere().Any(h => h.Id == hero.Id))
            {
                var cs = CourtshipOf(hero.Id);
                if (cs != null && cs.Won) Add(Topics.Propose, "Will you marry me?", ProposeReason(hero.Id));
                else Add(Topics.Court, "May I have a word with you, alone?", CourtReason(hero.Id));
            }
            // Work is offered only to heroes who give quests, that is, those with a non-empty
            // GiverName.
            if (GiverName(hero.Id).Length > 0) Add(Topics.Work, "Have you any work for me?", QuestWorkReason(hero.Id));
            if (HeroIsEnemy(hero)) Add(Topics.Peace, "Let us talk of peace.", BarterReason(BarterKind.Peace, hero.Id, ""));
            // Persuasion options come before "about" and "farewell", which stay last.
            AddPersuasionOptions(talk, hero, Add);
            Add(Topics.AboutYou, "Tell me about yourself.", "");
            Add(Topics.Leave, "Farewell.", "");
        }

        /// <summary>Says the chosen option: its answer replaces the lines, a command's message becomes the note, and the options refresh.</summary>
        public CommandResult ChooseConversationOption(Conversation talk, string optionId)
        {
            // An ended talk accepts nothing.
            if (talk == null || talk.Ended) return CommandResult.Fail("The conversation is over.");
            var option = talk.Options.FirstOrDefault(o => o.Id == optionId);
            if (option == null) return CommandResult.Fail("You can't say that now.");
            // A disabled option fails with its stored reason.
            if (!option.Enabled) return CommandResult.Fail(option.Reason);
            // hero is null for town talks. Only Leave and News are offered there, and both return
            // before hero is used.
            var hero = State.Heroes.Get(talk.HeroId);
            talk.PlayerLine = option.Text;
            talk.Note = "";
            // The lines are cleared, so each reply replaces the last.
            talk.Lines.Clear();
            CommandResult result = CommandResult.Success();
            switch (optionId)
            {
                case Topics.Leave:
                    talk.Lines.Add("Farewell.");
                    talk.Ended = true;
                    talk.Options.Clear();
                    // Leaving returns early, before the options are refreshed.
                    return result;
                case Topics.News:
                    // The newest log line of war, politics or diplomacy counts as news. Family
                    // lines count only if none of their links is the player; unknown ids are
                    // ignored in that check.
                    var news = State.Log.LastOrDefault(l => l.Category == LogCategory.War || l.Category == LogCategory.Politics || l.Category == LogCategory.Diplomacy || l.Category == LogCategory.Family && l.Links.All(id => !State.Heroes.Get(id)?.IsPlayer ?? true));
                    talk.Lines.Add(news != null ? "They say " + char.ToLowerInvariant(news.Text[0]) + news.Text.Substring(1) : "Nothing much happens around here.");
                    // The same option object is disabled in place, and the method returns without
                    // a refresh. The news cannot be asked twice in this talk.
                    option.Enabled = false; option.Reason = "You have heard the news.";
                    talk.Topic = optionId;
                    return result;
                case Topics.Hire: result = RecruitCompanion(hero.Id); talk.Lines.Add(result.Ok ? "You won't regret it." : "Come back when you can."); break;
                case Topics.Rejoin: result = RejoinCompanion(hero.Id); talk.Lines.Add(result.Ok ? "Lead on." : "Not now."); break;
                case Topics.Court:
                    result = Court(hero.Id);
                    // The reply depends on whether the Court message contains "goes well" or "fond
                    // of you".
                    talk.Lines.Add(result.Message.Contains("goes well") || result.Message.Contains("fond of you") ? "I enjoyed our talk." : "I think we have little to say to each other.");
                    break;
                case Topics.Hear:
                    // LastHeardDay starts the seven-day wait before the next talk. The mood is
                    // read before the +2, so the reply reflects the mood as it was.
                    hero.LastHeardDay = State.Clock.Day;
                    int mood = Approval(hero);
                    // At −60 or below the companion complains. Below 0 they doubt, below 40 they
                    // are content, and from 40 up they are glad.
                    talk.Lines.Add(mood <= -60 ? "Not well. I've had my fill of this company." : mood < 0 ? "I have my doubts about where we're headed." : mood < 40 ? "Well enough." : "Never better, with you leading.");
                    AdjustApproval(hero, 2, "heard out");
                    break;
                case Topics.Need:
                    talk.Lines.Add(hero.Request == null ? "Nothing, for now." : "I'd ask " + DescribeRequest(hero.Request));
                    break;
                case Topics.Coin:
                    bool asked = hero.Request?.Kind == "coin";
                    long amount = asked ? hero.Request.Amount : 100;
                    State.Transact(State.PlayerClan, -amount, LedgerAccount.Wages, "Gift to " + hero.Name);
                    // A requested sum clears the request and gives +10. An unasked gift starts the
                    // weekly wait and gives +3. Either way it goes to the Wages ledger.
                    if (asked) hero.Request = null; else hero.LastGiftDay = State.Clock.Day;
                    AdjustApproval(hero, asked ? 10 : 3, "a gift of coin");
                    talk.Lines.Add("That's generous of you.");
                    break;
                case Topics.Persuade: case Topics.Argue: case Topics.GiveUp: result = Persuade(talk, hero, optionId); break;
                case Topics.Work: result = AskForWork(hero.Id, out string questId); talk.Lines.Add(result.Ok ? QuestSummary(Quest(questId)) : "I have nothing for you."); break;
                case Topics.Peace: case Topics.Oath:
                    // Peace opens a peace barter. Oath opens a recruit barter with the hero's
                    // house.
                    talk.Barter = BarterSystem.Start(optionId == Topics.Peace ? BarterKind.Peace : BarterKind.Recruit, hero.Id, "");
                    talk.Lines.Add(optionId == Topics.Peace ? "Name your terms." : "Make your offer, and my house will hear it.");
                    break;
                case Topics.Propose: result = Propose(hero.Id); talk.Lines.Add(result.Ok ? "Yes. With all my heart." : "Not yet."); break;
                case Topics.AboutYou:
                    var clan = State.Clans.Get(hero.ClanId);
                    // The hero names their highest skill, with ties going to the lower skill id. A
                    // hero with no skill above 0 mentions none.
                    string best = hero.Skills.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key).FirstOrDefault();
                    talk.Lines.Add("I am " + hero.Name + (clan != null ? ", of " + clan.Name : "") + ". I have seen " + HeroYears(hero) + " years"
                        + (best != null ? ", and I am best at " + Skills.Name(best).ToLowerInvariant() : "") + ".");
                    break;
            }
            // Topic and Note are set after the switch, so Note is "" unless a command returned a
            // message.
            talk.Topic = optionId;
            talk.Note = result.Message;
            // TalkReason is checked again, so a talk ends by itself when the hero is no longer
            // reachable. A hired companion, now in the party, can still be talked to.
            if (TalkReason(hero.Id).Length > 0) { talk.Ended = true; talk.Options.Clear(); }
            else FillOptions(talk, hero);
            return result;
        }

        // ---------------- cultures ----------------

        public const long CultureChangePrice = 5000;
        /// <summary>A town or castle takes on its holder's culture up to this share, over about 60 days; it fades as fast once lost.</summary>
        public const double TakenCultureLimit = 0.25, TakenCulturePerDay = TakenCultureLimit / 60;

        /// <summary>
        /// An unknown or null id reads "None".
        /// </summary>
        public string CultureName(string id) => Content.Cultures.Get(id ?? "")?.Name ?? "None";
        public long CultureChangeCost() => CultureChangePrice;

        /// <summary>The settlement's culture, and the share of its holder's it has taken on.</summary>
        public string SettlementCultureText(Settlement s)
        {
            if (s == null) return "None";
            string own = CultureName(s.CultureId);
            // The taken share is shown only from 0.005 up, as a whole percent of the taken
            // culture. At 0.25 it reads "X, 25% Y".
            return s.TakenCultureShare >= 0.005 && !string.IsNullOrEmpty(s.TakenCultureId)
                ? own + ", " + (s.TakenCultureShare * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "% " + CultureName(s.TakenCultureId) : own;
        }

        /// <summary>The realms' cultures (their kingdoms, lords' clans and settlements), those brought in, and the player's, in content order.</summary>
        public List<string> CampaignCultureIds()
        {
            // Cultures are gathered from realms, non-bandit clans, non-hideout settlements,
            // cultures brought in and the player's clan. Empty ids are dropped.
            var ids = new HashSet<string>(State.Kingdoms.Select(k => k.CultureId).Concat(State.Clans.Where(c => !c.IsBandit).Select(c => c.CultureId))
                .Concat(State.Settlements.Where(s => s.Type != SettlementType.Hideout).Select(s => s.CultureId)).Concat(State.AddedCultureIds)
                .Append(State.PlayerClan?.CultureId).Where(id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
            // The result follows Content's order, and each culture appears once. Ids not in
            // Content are left out.
            return Content.Cultures.Where(c => ids.Contains(c.Id)).Select(c => c.Id).ToList();
        }

        /// <summary>Realm cultures of the pack that this campaign began without.</summary>
        public List<string> AddableBuiltInCultures()
        {
            var have = new HashSet<string>(CampaignCultureIds(), StringComparer.Ordinal);
            // Cultures already present are skipped. Only cultures for which ProceduralWorld has a
            // default realm can be added.
            return Content.Cultures.Where(c => !have.Contains(c.Id) && Core.World.ProceduralWorld.DefaultRealm(c.Id) != null).Select(c => c.Id).ToList();
        }

        public CommandResult AddBuiltInCulture(string id)
        {
            // A null id counts as "", which is never in the list.
            if (!AddableBuiltInCultures().Contains(id ?? "")) return CommandResult.Fail("That culture can't be brought in.");
            return BringInCulture(id);
        }

        public string AddCustomCultureReason(CustomFactionDef f)
        {
            string why = CustomFactions.Reason(f);
            if (why.Length > 0) return why;
            // The faction's name is trimmed before it goes into the refusal.
            return CampaignCultureIds().Contains(CustomFactions.CultureId(f)) ? f.Name.Trim() + " is already in this campaign." : "";
        }

        /// <summary>The faction becomes a culture with its units, kept in the save's custom content.</summary>
        public CommandResult AddCustomCulture(CustomFactionDef f)
        {
            string why = AddCustomCultureReason(f);
            if (why.Length > 0) return CommandResult.Fail(why);
            // Build gives the culture and its units. Any earlier custom entries with that culture
            // id are replaced, not duplicated.
            CustomFactions.Build(f, out CultureDef culture, out List<UnitDef> units);
            var custom = State.CustomContent ??= new CustomContent();
            custom.Cultures.RemoveAll(c => c.Id == culture.Id);
            custom.Units.RemoveAll(u => u.Culture == culture.Id);
            custom.Cultures.Add(culture); custom.Units.AddRange(units);
            // The new content is also registered with Content, so lookups during this session find
            // it.
            CustomFactions.Register(Content, new CustomContent { Cultures = { culture }, Units = units }, false);
            return BringInCulture(culture.Id);
        }

        CommandResult BringInCulture(string id)
        {
            // The id joins AddedCultureIds, which is how CampaignCultureIds and
            // CultureChangeReason come to see it.
            State.AddedCultureIds.Add(id);
            string text = "The " + CultureName(id) + " culture has come into this campaign.";
            State.AddLog(LogCategory.Info, text);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>Taking up a culture: free, in a town, one of the campaign's cultures not yet yours, and paid for.</summary>
        public string CultureChangeReason(string id)
        {
            var clan = State.PlayerClan;
            // The checks run in order: the player must be free, not in an encounter, choosing a
            // campaign culture not already theirs, in a town, and able to pay.
            if (State.PlayerParty == null || !State.PlayerParty.IsAlive || State.Player.Activity == PlayerActivity.Captive) return "You are not free to do that now.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId)) return "Deal with the encounter first.";
            if (!CampaignCultureIds().Contains(id ?? "")) return "That culture is not in this campaign.";
            if (clan.CultureId == id) return "Your clan is already " + CultureName(id) + ".";
            // Only a town will do, never a castle or a village.
            if (State.Settlements.Get(State.PlayerParty.CurrentSettlementId ?? "")?.Type != SettlementType.Town) return "Take up a culture in a town.";
            // The cost is 5,000 denars, shown with InvariantCulture grouping.
            return clan.Gold < CultureChangeCost() ? "You need " + CultureChangeCost().ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " denars." : "";
        }

        public CommandResult ChangePlayerCulture(string id)
        {
            string why = CultureChangeReason(id);
            if (why.Length > 0) return CommandResult.Fail(why);
            State.Transact(State.PlayerClan, -CultureChangeCost(), LedgerAccount.Other, "Taking up the " + CultureName(id) + " culture");
            // Only the clan's culture and the player hero's change. Other members keep theirs.
            // Settlements follow slowly through CultureSpreadDaily.
            State.PlayerClan.CultureId = id;
            if (State.PlayerHero != null) State.PlayerHero.CultureId = id;
            string text = "Your clan is now " + CultureName(id) + ".";
            State.AddLog(LogCategory.Info, text, State.PlayerClanId);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>Towns and castles the player holds take on the clan's culture; the rest let what they took fade, and a new culture waits until the old has faded.</summary>
        void CultureSpreadDaily()
        {
            var clan = State.PlayerClan;
            foreach (var s in State.Settlements.Where(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle))
            {
                // The clan's culture spreads only into towns and castles it owns whose own culture
                // is different.
                bool spreads = clan != null && s.OwnerClanId == clan.Id && !string.IsNullOrEmpty(clan.CultureId) && clan.CultureId != s.CultureId;
                // Spreading starts only when nothing is taken yet, or when the taken culture is
                // already the clan's. Any other culture must first fade to 0.
                if (spreads && (s.TakenCultureId == clan.CultureId || s.TakenCultureShare <= 0))
                {
                    s.TakenCultureId = clan.CultureId;
                    // The share grows by TakenCultureLimit / 60 a day, about 0.0042, and stops at
                    // 0.25 after 60 days. The first day stays under the 0.005 that
                    // SettlementCultureText shows.
                    s.TakenCultureShare = Math.Min(TakenCultureLimit, s.TakenCultureShare + TakenCulturePerDay);
                }
                else if (s.TakenCultureShare > 0 && (s.TakenCultureShare = Math.Max(0, s.TakenCultureShare - TakenCulturePerDay)) == 0) s.TakenCultureId = "";
            }
        }

        // ---------------- archetypes and names ----------------

        /// <summary>The troops of the hero's culture they may fight as (the player's start troop too).</summary>
        public List<UnitDef> HeroArchetypes(string heroId)
        {
            // A null or unknown hero has no archetypes.
            var hero = State.Heroes.Get(heroId ?? "");
            if (hero == null) return new List<UnitDef>();
            // Only the player also gets the scenario start chosen at creation.
            var start = hero.IsPlayer ? Content.Scenarios.Get(State.ScenarioId ?? "")?.PlayerStarts.FirstOrDefault(p => p.Id == State.PlayerStartId) : null;
            return CharacterCreation.Archetypes(Content, hero.CultureId, start);
        }

        /// <summary>Filled slots whose item the new troop can't use: all of them for a troop that takes no gear, else an outfit it can't wear.</summary>
        public IEnumerable<EquipmentSlot> ArchetypeReturns(string heroId, string unitId)
        {
            // A hero without a loadout, or an unknown unit, returns nothing.
            var gear = State.Heroes.Get(heroId ?? "")?.Loadout;
            var unit = UnitDef(unitId);
            if (gear == null || unit == null) return new List<EquipmentSlot>();
            bool takesGear = EquipmentCatalog.SupportsArchetype(unit);
            // A troop that takes no gear returns every filled slot. Otherwise only a filled outfit
            // slot is returned, and only when the troop has no wardrobe.
            return new[] { EquipmentSlot.Weapon, EquipmentSlot.Shield, EquipmentSlot.Outfit, EquipmentSlot.Ammo }
                .Where(slot => gear.ItemId(slot).Length > 0 && (!takesGear || slot == EquipmentSlot.Outfit && !SupportsWardrobe(unit))).ToList();
        }

        public string ArchetypeChangeReason(string heroId, string unitId)
        {
            string gate = EquipmentCommandReason();
            if (gate.Length > 0) return gate;
            var hero = State.Heroes.Get(heroId ?? "");
            // Only the player or an owned companion may change. Since && binds tighter than ||,
            // the companion test applies only to heroes other than the player.
            if (hero == null || hero.ClanId != State.PlayerClanId || hero.Id != State.PlayerHeroId && !IsOwnedCompanion(hero)) return "Pick yourself or a companion.";
            if (hero.State != HeroState.Active || !IsPresentPartyHero(State.PlayerParty, hero)) return "They have to be in your party to change how they fight.";
            var unit = UnitDef(unitId);
            if (unit == null || !HeroArchetypes(hero.Id).Any(u => u.Id == unit.Id)) return hero.Name + " can't fight as that.";
            if (hero.UnitId == unit.Id) return hero.Name + " already fights as " + unit.Name + ".";
            // Each item that would go back to the bag must leave room under BagCap. The refusal
            // names the first item that does not fit.
            foreach (var slot in ArchetypeReturns(hero.Id, unit.Id))
                if (EquipmentCount(State.PlayerParty, hero.Loadout.ItemId(slot)) >= EquipmentSystem.BagCap) return "Your bag cannot hold another " + (ItemInfo(hero.Loadout.ItemId(slot))?.Name ?? "item") + ".";
            return "";
        }

        /// <summary>The hero fights as another troop; what it can't use goes back to the bag.</summary>
        public CommandResult ChangeHeroArchetype(string heroId, string unitId)
        {
            string why = ArchetypeChangeReason(heroId, unitId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var hero = State.Heroes.Require(heroId);
            var unit = UnitDef(unitId);
            // The returns are taken before the loadout changes, since clearing slots would change
            // what ArchetypeReturns reports.
            foreach (var slot in ArchetypeReturns(hero.Id, unit.Id).ToList())
            {
                string id = hero.Loadout.ItemId(slot);
                // Each returned item adds one to the party's count of that item, and its slot is
                // then emptied.
                SetEquipmentCount(State.PlayerParty.Equipment, id, EquipmentCount(State.PlayerParty, id) + 1);
                hero.Loadout.SetItem(slot, "");
            }
            hero.UnitId = unit.Id;
            string text = hero.Name + " now fights as " + unit.Name + ".";
            State.AddLog(LogCategory.Info, text, hero.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>A member of the player's clan takes a new name, checked as the names typed at the start are.</summary>
        public CommandResult RenameHero(string heroId, string name)
        {
            var hero = State.Heroes.Get(heroId ?? "");
            // Only heroes of the player's clan may be renamed; a null id counts as "".
            if (hero == null || hero.ClanId != State.PlayerClanId) return CommandResult.Fail("You can only rename your own clan.");
            var errors = new List<string>();
            // The first error from ValidateName is returned. The stored name is trimmed.
            CampaignFactory.ValidateName(name, "new", false, errors);
            if (errors.Count > 0) return CommandResult.Fail(errors[0]);
            string old = hero.Name;
            hero.Name = name.Trim();
            string text = old + " is now known as " + hero.Name + ".";
            State.AddLog(LogCategory.Family, text, hero.Id);
            State.Touch();
            return CommandResult.Success(text);
        }
    }

    /*
     * Borrowed: members of other areas this area's files call, in their plainest real form, until
     * those areas land (listed in the area's report for the lead to dedupe).
     */
    public sealed partial class Campaign
    {

        /// <summary>A lord's party breaks up: troops join the garrison of the home if the clan holds it, heroes stay there.</summary>
        public void DisbandLordParty(Party party, string reason)
        {
            // A party already dead or missing is left alone.
            if (party == null || !party.IsAlive) return;
            var home = State.Settlements.Get(party.HomeSettlementId);
            // Troops move to the home garrison only when the clan owns it. Either way, the party's
            // stacks are then emptied.
            if (home != null && home.OwnerClanId == party.ClanId) foreach (var st in party.Troops.Stacks) home.Garrison.Add(st.UnitId, st.Healthy, st.Wounded);
            party.Troops.Stacks.Clear();
            foreach (var id in party.Troops.Heroes.ToList())
                if (State.Heroes.Get(id) is Hero h && h.PartyId == party.Id) { h.PartyId = ""; h.SettlementId = home?.Id ?? ""; }
            party.Troops.Heroes.Clear();
            party.State = PartyState.Disbanded;
            // The party is marked disbanded and its order cleared, so it stops acting. The log
            // entry gives the reason.
            ClearOrder(party);
            State.AddLog(LogCategory.Info, party.Name + " disbanded (" + reason + ").", party.Id);
        }

        /// <summary>
        /// Perks cut the price by up to half: a cost of 120 with a perk of 0.25 gives 90, and any
        /// perk above 0.5 counts as 0.5. A negative perk counts as 0, and a null unit costs 0.
        /// </summary>
        public long RecruitPrice(Party party, UnitDef unit) => (long)Math.Round(Math.Max(0, unit?.RecruitCost ?? 0) * (1 - Math.Min(0.5, Math.Max(0, PartyPerk(party, PerkEffect.RecruitCost)))));
        /// <summary>Villages recruit unless they are being raided, their town is under siege or they have 50 damage or more.</summary>
        public string VillageRecruitmentReason(Settlement s) => IsVillageBeingRaided(s) ? s.Name + " is being raided." :
            s != null && s.Type == SettlementType.Village && IsSettlementBesieged(State.Settlements.Get(s.BoundTo)) ? "The villagers have fled the siege of " + State.Settlements.Get(s.BoundTo).Name + "." :
            (s?.VillageRecovery?.Damage ?? 0) >= 50 ? s.Name + " is too damaged to recruit (" + s.VillageRecovery.Damage + "/100)." : "";

        /// <summary>
        /// A stationed governor must be the settlement's governor, stay in that settlement, and be
        /// in no party. A governor travelling with a party is not stationed.
        /// </summary>
        public bool IsStationedGovernor(Settlement s, Hero hero) => hero != null && SettlementGovernor(s) == hero && hero.SettlementId == s.Id && string.IsNullOrEmpty(hero.PartyId);

    }
}
