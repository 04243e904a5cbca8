using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class CharactersPanel
{
    private readonly CampaignUi Ui;
    private const float PerkTierHeight = 94f;
    private const float PerkSkillButton = 44f;
    internal CharactersPanel(CampaignUi host) { Ui = host; }

    /// <summary>
    /// These mirror host state read-only. Every change is written to Ui directly.
    /// </summary>
    private Campaign C => Ui.C;
    private static PartyRole[] CharacterRoles => CampaignUi.CharacterRoles;
    private GUIStyle _button => Ui._button;
    private bool _characterGear => Ui._characterGear;
    private bool _characterOrigin => Ui._characterOrigin;
    private bool _characterPerks => Ui._characterPerks;
    private bool _characterRecruitment => Ui._characterRecruitment;
    private GUIStyle _heading => Ui._heading;
    private HeroRetrainingQuote _heroRetrainingReview => Ui._heroRetrainingReview;
    private GUIStyle _iconCaption => Ui._iconCaption;
    private GUIStyle _iconText => Ui._iconText;
    private GUIStyle _label => Ui._label;
    private string _selectedCharacterId => Ui._selectedCharacterId;
    private string _selectedRecruitId => Ui._selectedRecruitId;
    private UiSkin _skin => Ui._skin;
    private GUIStyle _small => Ui._small;
    private GUIStyle _title => Ui._title;
    private GUIStyle _value => Ui._value;
    private string _wardrobeHeroId => Ui._wardrobeHeroId;

    /// <summary>
    /// Returns the panel to its defaults: no tab flags set, no selection, wardrobe closed and every
    /// scroll at the top.
    /// </summary>
    internal void ResetCharacterView()
    {
        Ui.ClearHeroRetrainingReview();
        Ui._characterRecruitment = Ui._characterPerks = Ui._characterOrigin = Ui._characterGear = false;
        Ui.ResetEquipmentView();
        Ui.CloseWardrobe();
        Ui._selectedCharacterId = Ui._selectedRecruitId = "";
        Ui._characterListScroll = Ui._characterProfileScroll = Ui._companionRecruitScroll = Ui._companionProfileScroll = Vector2.zero;
    }

    // Open the warband screen. Your own hero and your companions live here.
    internal void OpenCharacters(bool recruitment = false)
    {
        Ui.ClearHeroRetrainingReview();
        _ = Ui._charactersOpen = true;
        _ = Ui._characterRecruitment = recruitment;
        // Opening the warband closes the other full-screen panels so only one draws at a time.
        _ = Ui._partyOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._economyOpen = Ui._realmOpen = false;
        // Stale feedback from another panel is cleared along with its expiry.
        Ui._panelFeedback = "";
        Ui._panelFeedbackUntil = 0;
    }

    // A panel for your own hero and your companions: who they are, how far along,
    // and what role each one is doing.
    internal void DrawCharacters(float w, float h)
    {
        var party = C.State.PlayerParty;
        // The player sorts first because true orders above false in a descending sort. The name is
        // the next key, and the id breaks ties between equal names so rows keep a fixed order from
        // frame to frame.
        var roster = C.State.Heroes.Where(hero => hero.IsPlayer || (hero.Occupation == HeroOccupation.Companion && hero.ClanId == C.State.PlayerClanId && hero.State != HeroState.Inactive)).OrderByDescending(hero => hero.IsPlayer).ThenBy(hero => hero.Name).ThenBy(hero => hero.Id).ToList();
        var companions = C.AvailableCompanions().ToList();
        var hero2 = roster.FirstOrDefault(hero => hero.Id == _selectedCharacterId) ?? roster.FirstOrDefault();
        var recruit = companions.FirstOrDefault(hero => hero.Id == _selectedRecruitId) ?? companions.FirstOrDefault();
        _ = Ui._selectedCharacterId = hero2?.Id ?? "";
        _ = Ui._selectedRecruitId = recruit?.Id ?? "";
        // The wardrobe only takes over in the heroes tab, for a roster hero whose unit supports
        // it. Otherwise it is closed here, so it will not reappear when the player returns to this
        // tab. While it is shown, the early return skips the whole warband panel.
        if (Ui.WardrobeOpen)
        {
            var warrior = _characterRecruitment ? null : roster.FirstOrDefault(hero => hero.Id == _wardrobeHeroId);
            if (warrior is not null && Campaign.SupportsWardrobe(C.UnitDef(warrior.UnitId))) { Ui.DrawWardrobe(w, h, warrior); return; }
            Ui.CloseWardrobe();
        }
        Ui.Dim(w, h);
        Ui.HandleNamePromptInput(w, h);
        var panel = Ui.Center(w, h, 1260, 780);
        Ui.Document(panel, PaperKind.Muster);
        Ui.PanelHeading(panel, "Your warband", "Heroes and companions");
        Ui.IconValue(new Rect(panel.x + 24, panel.y + 86, 172, 28), UiIcon.Hero, $"{C.CompanionCount()} / {C.CompanionLimit()}", "Companion places used. Captives still take a place. Every 100 renown adds one, up to the limit.");
        Ui.IconValue(new Rect(panel.x + 218, panel.y + 86, 210, 28), UiIcon.Gold, $"{C.State.PlayerClan.Gold:N0}", "Denars for hiring and wages.");
        if (Ui.TabButton(new Rect(panel.x + 24, panel.y + 130, 180, 36), UiIcon.Hero, "Your heroes", "Your character and companions.", true, !_characterRecruitment)) { Ui.ClearHeroRetrainingReview(); _ = Ui._characterRecruitment = false; }

        if (Ui.TabButton(new Rect(panel.x + 214, panel.y + 130, 218, 36), UiIcon.Recruit, "Tavern", "Meet and hire companions in this town.", true, _characterRecruitment)) { Ui.ClearHeroRetrainingReview(); _ = Ui._characterRecruitment = true; }
        var townForRecruitment = C.State.Settlements.Get(party?.CurrentSettlementId);
        if (_characterRecruitment) Ui.IconValue(new Rect(panel.x + 450, panel.y + 136, 390, 26), UiIcon.Recruit, townForRecruitment?.Name ?? "Visit a town", "Recruit in friendly town taverns.");
        Ui.SectionLabel(new Rect(panel.x + 856, panel.y + 128, 380, 22), "Party roles");
        Ui.Icon(new Rect(panel.x + 1208, panel.y + 128, 22, 22), UiIcon.Help, Ui.Muted, "One role per hero. A healthy leader covers any role nobody else can fill. Hover a bonus to see what it does.");
        var list = new Rect(panel.x + 24, panel.y + 184, 252, 484);
        DrawCharacterList(list, _characterRecruitment ? companions : roster, _characterRecruitment);
        // This is looked up after the tab buttons, so a tab switched this frame draws the matching
        // list, profile and roles together.
        var selected = _characterRecruitment ? companions.FirstOrDefault(hero => hero.Id == _selectedRecruitId) : roster.FirstOrDefault(hero => hero.Id == _selectedCharacterId);
        DrawCharacterProfile(new Rect(panel.x + 292, panel.y + 184, 548, 484), selected, _characterRecruitment);
        // The tavern passes no hero, so every role's Assign button shows the "pick someone" prompt
        // instead of offering a hero who has not been hired.
        DrawCharacterRoles(new Rect(panel.x + 856, panel.y + 184, 380, 484), _characterRecruitment ? null : selected);
        Ui.PanelFeedback(new Rect(panel.x + 24, panel.y + 674, panel.width - 48, 24));
        Ui.PanelFooter(panel);
        if (Ui.IconButton(new Rect(panel.x + 24, panel.yMax - 64, 190, 44), UiIcon.Back, "Campaign", "Return to the campaign map.", true, false))
        {
            Ui.ClearHeroRetrainingReview();
            _ = Ui._charactersOpen = false;
        }
        // The return stops the rest of this frame's warband drawing once the family panel has
        // taken over.
        if (Ui.IconButton(new Rect(panel.x + 228, panel.yMax - 64, 190, 44), UiIcon.Family, "Family", "Your spouse, children, heir, upbringing and courtships. [F]", true, false)) { Ui.ClearHeroRetrainingReview(); _ = Ui._charactersOpen = false; Ui.OpenFamily(CampaignUi.FamilyOrigin.Characters); return; }
        if (selected is not null && !selected.IsPlayer)
        {
            var why = C.TalkReason(selected.Id);
            // The first word of the name is used, and a one-word name is used whole. Talking is
            // only enabled when TalkReason is empty.
            if (Ui.IconButton(new Rect(panel.x + 432, panel.yMax - 64, 220, 44), UiIcon.Diplomacy, $"Talk to {selected.Name.Split(' ')[0]}", why.Length > 0 ? why : $"Have a word with {selected.Name}.", why.Length == 0, false)) Ui.OpenConversation(selected.Id);
        }
        Ui.IconValue(new Rect(panel.x + 1006, panel.yMax - 57, 224, 28), UiIcon.Info, "Hover for details", "Hover symbols, skills and actions for details.", Ui.Muted);
        Ui.DrawNamePrompt(w, h);
    }

    internal void DrawCharacterList(Rect r, List<Hero> heroes, bool recruitment)
    {
        Ui.Surface(r);
        Vector2 scroll = recruitment ? Ui._companionRecruitScroll : Ui._characterListScroll;
        // The content is at least as tall as the view and grows 106 per hero (a 96 row plus a 10
        // gap). Example: 5 heroes need 530 against a 464 view, so the list scrolls.
        scroll = GUI.BeginScrollView(new Rect(r.x + 10, r.y + 10, r.width - 20, r.height - 20), scroll, new Rect(0, 0, r.width - 44f, Math.Max(r.height - 20, heroes.Count * 106)));
        if (heroes.Count == 0)
        {
            Ui.Icon(new Rect(78, 32, 52, 52), recruitment ? UiIcon.Recruit : UiIcon.Companion, Ui.Muted);
            GUI.Label(new Rect(10, 108, r.width - 64, 48), recruitment ? "No companions here" : "No heroes available", _heading);
            GUI.Label(new Rect(10, 170, r.width - 64, 50), recruitment ? "Visit a friendly town." : "Your clan's heroes appear here.", _small);
        }
        for (var i = 0; i < heroes.Count; i++)
        {
            var hero = heroes[i];
            var row = new Rect(0, i * 106, r.width - 44f, 96f);
            var needsChoice = !recruitment && C.HasPerkToChoose(hero.Id);
            // The title is 30 narrower when the perk mark needs the row's right edge.
            var titleRect = new Rect(50, row.y + 8, row.width - (needsChoice ? 90 : 60), 42);
            Ui.EncyclopediaNameInput(titleRect, hero.Name, _heading, hero.Id);
            // Picking a hero drops any retraining review and resets the equipment view and the
            // profile scroll for the current tab.
            if (Ui.UiButton(row, GUIContent.none, _button)) { Ui.ClearHeroRetrainingReview(); Ui.ResetEquipmentView(); if (recruitment) { _ = Ui._selectedRecruitId = hero.Id; _ = Ui._companionProfileScroll = Vector2.zero; } else { _ = Ui._selectedCharacterId = hero.Id; _ = Ui._characterProfileScroll = Vector2.zero; } }
            if (hero.Id == (recruitment ? _selectedRecruitId : _selectedCharacterId)) Ui.Outline(row, Ui.Brass, 2);
            Ui.Icon(new Rect(10, row.y + 13, 30, 30), hero.IsPlayer ? UiIcon.Leader : hero.IsFamily ? UiIcon.Family : UiIcon.Companion, hero.IsPlayer ? Ui.Brass : Ui.Paper, hero.IsPlayer ? "Your character" : hero.IsFamily ? "Family" : "Companion");
            Ui.DrawEncyclopediaName(titleRect, hero.Name, _heading);
            if (needsChoice) PerkWaitingMark(new Rect(row.xMax - 34, row.y + 12, 26, 26), PerkWaitingTip(hero));
            if (recruitment)
            {
                Ui.IconValue(new Rect(12, row.y + 61, 88, 23), UiIcon.Gold, $"{hero.HireCost:N0}", "One-time hiring fee in denars.");
                Ui.IconValue(new Rect(112, row.y + 61, row.width - 124, 23), UiIcon.Clock, $"{hero.DailyWage}/d", "Daily wage, in a party or as governor. Party wage bonuses only cut party wages.", Ui.Muted);
            }
            else Ui.IconValue(new Rect(12, row.y + 61, row.width - 24, 23), CharacterStateIcon(hero), CharacterShortStatus(hero), CharacterLocation(hero), hero.CanFight ? Ui.Paper : Ui.Muted);
        }
        GUI.EndScrollView();
        // Each tab keeps its own list scroll. The value is stored back into the field for the list
        // that was just drawn.
        if (recruitment) Ui._companionRecruitScroll = scroll; else Ui._characterListScroll = scroll;
    }

    internal void DrawCharacterProfile(Rect r, Hero hero, bool recruitment)
    {
        // A pending retraining review belongs to one hero. It is dropped when the tavern is shown,
        // when nobody is selected, or when the selection moves to another hero, so its figures are
        // never shown against the wrong hero.
        if (_heroRetrainingReview is not null && (recruitment || hero is null || _heroRetrainingReview.HeroId != hero.Id)) Ui.ClearHeroRetrainingReview();
        Ui.Surface(r);
        if (hero is null) { Ui.Icon(new Rect(r.center.x - 34, r.y + 98, 68, 68), UiIcon.Hero, Ui.Muted); GUI.Label(new Rect(r.x + 24, r.y + 196, r.width - 48, 42), "Choose a hero", _heading); GUI.Label(new Rect(r.x + 24, r.y + 244, r.width - 48, 48), recruitment ? "Select a tavern companion to compare skills." : "Select a hero from your warband.", _small); return; }
        if (_characterGear) { Ui.DrawCharacterGearProfile(r, hero, recruitment); return; }
        var contentWidth = r.width - 56;
        var underworldDescription = string.IsNullOrWhiteSpace(hero.Description) ? hero.IsPlayer ? "You. You lead this warband." : hero.IsFamily ? "Family. Serves like a companion, unpaid, and could succeed you." : "A named companion. Unlike troops, they carry over from battle to battle." : hero.Description;
        var originView = _characterOrigin && hero.Creation is not null;
        // The scroll height depends on the tab. Origin is 680 with life stages and 548 without;
        // perks use PerkTabHeight; skills use the host's measure.
        float contentHeight = originView ? hero.Creation.HasLifeStages ? 680 : 548 : _characterPerks ? PerkTabHeight(contentWidth) : Ui.CharacterSkillsHeight();
        Vector2 scroll = recruitment ? Ui._companionProfileScroll : Ui._characterProfileScroll;
        scroll = GUI.BeginScrollView(new Rect(r.x + 16, r.y + 16, r.width - 32, r.height - 128), scroll, new Rect(0, 0, contentWidth, contentHeight));
        Ui.EncyclopediaName(new Rect(0, 0, contentWidth - 38, 42), hero.Name, _title, hero.Id);
        Ui.Icon(new Rect(contentWidth - 26, 5, 24, 24), UiIcon.Info, Ui.Muted, underworldDescription);
        var cultureName = C.Content.Cultures.Get(hero.CultureId)?.Name ?? "Unknown culture";
        var archetypeName = C.UnitDef(hero.UnitId)?.Name ?? "Unknown archetype";
        // When Sex is its default value, the sex-and-age part is left out and only culture and
        // archetype show.
        var identity = hero.Sex == default(HeroSex) ? "" : $" · {(hero.Sex == HeroSex.Female ? "woman" : "man")}, {C.HeroYears(hero)}";
        GUI.Label(new Rect(0, 44, contentWidth, 24), cultureName + " · " + archetypeName + identity, _small);
        Ui.IconValue(new Rect(0, 78, 152, 27), UiIcon.Health, $"{hero.Health:P0}", "Health. Below 50%, no battles and no party roles.");
        var level = C.HeroLevel(hero);
        var maxLevel = level >= 50;
        var thisLevel = Campaign.HeroXpForLevel(level);
        var span = maxLevel ? 0 : Campaign.HeroXpForLevel(level + 1) - thisLevel;
        // Negative XP, and XP below this level's threshold, count as 0 progress. Example:
        // thresholds of 1000 for this level and 1600 for the next, with 1300 XP, give into 300,
        // span 600, and a half-full bar.
        var into = Math.Max(0, Math.Max(0, hero.Xp) - thisLevel);
        var levelTip = $"Character level {level}. {hero.Xp:N0} total XP.\n" + (maxLevel ? "Maximum character level reached." : $"{into:N0} / {span:N0} XP toward level {level + 1}.") + $"\nBattle hit points +{C.HeroBattleHealthBonus(hero.Id):P0} from experience (+{0.02:P0} a level).\nXP comes from fighting and party work. Role perks unlock with the matching skill.";
        Ui.IconValue(new Rect(172, 78, 134, 27), UiIcon.Hero, $"Lv {level}", levelTip);
        if (hero.Occupation == HeroOccupation.Companion && hero.IsFamily) Ui.IconValue(new Rect(334, 78, contentWidth - 334, 27), UiIcon.Family, "Family", "Family work unpaid and can't be dismissed.");
        else if (hero.Occupation == HeroOccupation.Companion)
        {
            Ui.IconValue(new Rect(334, 78, 110, 27), UiIcon.Gold, $"{hero.DailyWage}/d", "Daily wage, in a party or as governor. Governor pay starts next dawn; bonuses need full pay and good health. Party wage bonuses only cut party wages.");
            if (!recruitment)
            {
                var approval = C.Approval(hero);
                var trait = Campaign.DescribePersonality(hero);
                var request = C.CompanionRequest(hero);
                // Positive values get an explicit "+". Zero shows as "0", and negatives carry
                // their own minus sign.
                var mood = (approval > 0 ? "+" : "") + approval;
                var moodTip = "What they think of you, −100 to +100. " + (trait.Length > 0 ? hero.Name + " is " + trait + ". " : "") + "Their nature decides what they like: battles won, mercy or cruelty, raids, pay and food. Below -60 they warn you; at -80 they leave.\nTalk to them: hear them out, ask what they need, or slip them some coin." + (request is null ? "" : "\nThey asked: " + C.DescribeRequest(request));
                // The mood turns vermilion at -60 or below, the same point where the tooltip says
                // they start warning you.
                Ui.IconValue(new Rect(452, 78, contentWidth - 452, 27), UiIcon.Heart, mood, moodTip, approval <= -60 ? UiSkin.Vermilion : null);
            }
        }
        else Ui.IconValue(new Rect(334, 78, contentWidth - 334, 27), UiIcon.Crown, "Leader", "Leads the party, and covers any role nobody else can.");
        Ui.ProgressBar(new Rect(0, 114, 152, 5), (float)hero.Health, hero.CanFight ? Ui.Brass : Ui.Muted);
        var lvlBar = new Rect(172, 114, contentWidth - 172, 5);
        Ui.ProgressBar(lvlBar, maxLevel ? 1f : (float)into / span);
        Ui.Hint(new Rect(lvlBar.x, lvlBar.y - 5, lvlBar.width, 15), levelTip);
        Ui.IconValue(new Rect(0, 129, contentWidth - 162, 24), CharacterStateIcon(hero), CharacterLocationShort(hero), CharacterLocation(hero), Ui.Muted);
        GUI.Label(new Rect(contentWidth - 154, 129, 154, 24), maxLevel ? "Max level" : $"{into:N0} / {span:N0} XP", _small);
        Ui.Hint(new Rect(contentWidth - 154, 129, 154, 24), levelTip);
        // Switching profile tabs returns the scroll to the top. The scroll is saved only after
        // EndScrollView, so this reset is kept.
        if (Ui.DrawCharacterTabs(new Rect(0, 161, contentWidth - 30, 28), hero)) scroll = Vector2.zero;
        Ui.Icon(new Rect(contentWidth - 22, 165, 20, 20), UiIcon.Help, Ui.Muted, originView ? "Who you started as. Creation bonuses applied once; current skills are on the Skills tab." : _characterPerks ? "Every skill has a pair of perks each 25 points up to 275: pick one of each pair. Personal perks follow the hero; Leader perks work while they lead a party; Scout, Surgeon, Quartermaster and Engineer perks while they hold that role; Governor perks in the fief they govern; Clan leader perks while they lead your clan.\nRetraining in a friendly town refunds focus and clears perks, but keeps skills, attributes and XP." : "Attributes (2 to 10) raise how fast, and how far, their skills can be learned. Number: skill level. Meter: progress to the next. Each focus pip adds 20% to learning and 30 to the learning limit. Hover for how to train and exact rates.");
        if (originView) DrawCharacterOrigin(hero, contentWidth);
        else if (_characterPerks) DrawCharacterPerks(hero, contentWidth, recruitment);
        else Ui.DrawCharacterSkills(hero, contentWidth, recruitment);
        GUI.EndScrollView();
        if (recruitment) Ui._companionProfileScroll = scroll; else Ui._characterProfileScroll = scroll;
        Ui.Divider(r.x + 16, r.yMax - 100, r.width - 32);
        DrawCharacterActions(r, hero, recruitment);
    }

    // What the hero was when the game began. Current skills are on the Skills
    // tab; this keeps the original figures.
    internal void DrawCharacterOrigin(Hero hero, float contentWidth)
    {
        var origin = hero.Creation;
        // Creation with life stages uses the life-story layout and skips the three fixed rows.
        if (origin.HasLifeStages) { DrawCharacterLifeStory(origin, contentWidth); return; }
        // Any id that is not found gives null. That row then shows its group name and "Recorded at
        // creation" with a chronicle icon.
        var choices = new[] { CharacterCreation.Backgrounds.FirstOrDefault(choice => choice.Id == origin.BackgroundId), CharacterCreation.Trainings.FirstOrDefault(choice => choice.Id == origin.TrainingId), CharacterCreation.Traits.FirstOrDefault(choice => choice.Id == origin.TraitId) };
        string[] groups = ["Origin", "Training", "Temperament"];
        for (var i = 0; i < choices.Length; i++)
        {
            var choice = choices[i];
            var row = new Rect(0, 201 + i * 78, contentWidth, 68);
            Ui.Surface(row);
            // The icon comes from the largest skill bonus, so a choice must have at least one
            // skill bonus.
            Ui.Icon(new Rect(12, row.y + 19, 28, 28), choice is null ? UiIcon.Chronicle : CharacterSkillIcon(choice.SkillBonuses.OrderByDescending(pair => pair.Value).First().Key));
            GUI.Label(new Rect(54, row.y + 8, contentWidth - 66, 26), choice?.Name ?? groups[i], _heading);
            GUI.Label(new Rect(54, row.y + 38, contentWidth - 66, 24), choice is null ? "Recorded at creation" : CampaignUi.CreationBonuses(choice), _small);
            // A null choice adds empty text here, so the hint still begins with the group name.
            Ui.Hint(row, groups[i] + ": " + choice?.Name + "\n" + choice?.Description + "\nStarting bonuses. You may have improved since.");
        }
        Ui.DrawCreationBanner(new Rect(0, 445, 54, 66), origin.BannerColor, origin.BannerSymbol, origin.BannerEmblemColor);
        // An unknown culture or archetype shows its raw id instead of a name.
        Ui.IconValue(new Rect(72, 449, contentWidth - 72, 26), UiIcon.Flag, C.Content.Cultures.Get(origin.CultureId)?.Name ?? origin.CultureId, "Culture chosen at character creation");
        Ui.IconValue(new Rect(72, 483, contentWidth - 72, 26), UiIcon.Hero, C.Content.Units.Get(origin.ArchetypeId)?.Name ?? origin.ArchetypeId, "Initial battle archetype");
    }

    // The life stages chosen in the character creator, then the age set out
    // from and the birthplace, listed in life order.
    internal void DrawCharacterLifeStory(CharacterCreationState origin, float contentWidth)
    {
        float y = 201;
        foreach (var phase in CharacterCreation.LifeStages)
        {
            // A stage with no recorded pick looks up "" and shows as "Recorded at creation".
            _ = origin.LifeStages.TryGetValue(phase.Id, out var picked);
            var choice = CharacterCreation.LifeStageChoice(phase.Id, picked ?? "");
            var row = new Rect(0, y, contentWidth, 56);
            Ui.Surface(row);
            Ui.Icon(new Rect(12, row.y + 14, 26, 26), choice is null ? UiIcon.Chronicle : CharacterSkillIcon(CharacterCreation.PrimarySkill(choice)));
            GUI.Label(new Rect(50, row.y + 5, contentWidth - 62, 26), phase.Name + " · " + (choice?.Name ?? "Recorded at creation"), _heading);
            GUI.Label(new Rect(50, row.y + 31, contentWidth - 62, 22), choice is null ? "" : CampaignUi.CreationBonuses(choice) + " · +1 focus " + CharacterSkillName(CharacterCreation.PrimarySkill(choice)), _small);
            Ui.Hint(row, phase.Name + ": " + choice?.Name + "\n" + choice?.Description + "\nStarting bonuses. You may have improved since.");
            // Rows are 56 tall on a 62 pitch, leaving a 6 gap.
            y += 62;
        }
        var age = CharacterCreation.StartingAge(origin.Age);
        // A missing focus map counts as 0 points.
        var focused = origin.Focus?.Values.Sum() ?? 0;
        Ui.IconValue(new Rect(0, y + 4, contentWidth, 26), UiIcon.Clock, age is null ? "Age " + origin.Age : "Age " + age.Age + " · " + age.Name, age is null ? "Starting age" : "Starting age: " + age.Description + "\n" + focused + " focus point" + (focused == 1 ? "" : "s") + " placed in the creator.");
        // A null start settlement is looked up as "". No name found shows the campaign-start text.
        var settlement = C.State.Settlements.Get(origin.StartSettlementId ?? "")?.Name;
        Ui.IconValue(new Rect(0, y + 36, contentWidth, 26), UiIcon.Map, string.IsNullOrEmpty(settlement) ? "Set out from the campaign start" : "Set out from " + settlement, "Where your character began the campaign.");
        y += 76;
        Ui.DrawCreationBanner(new Rect(0, y, 54, 66), origin.BannerColor, origin.BannerSymbol, origin.BannerEmblemColor);
        Ui.IconValue(new Rect(72, y + 4, contentWidth - 72, 26), UiIcon.Flag, C.Content.Cultures.Get(origin.CultureId)?.Name ?? origin.CultureId, "Culture chosen at character creation");
        Ui.IconValue(new Rect(72, y + 38, contentWidth - 72, 26), UiIcon.Hero, C.Content.Units.Get(origin.ArchetypeId)?.Name ?? origin.ArchetypeId, "Initial battle archetype");
    }

    // How many rows of skill icons the perks tab draws, for its height on the page.
    private static int PerkSkillRows(float contentWidth) => (SkillIds.All.Length + Math.Max(1, (int)((contentWidth + 6) / 50)) - 1) / Math.Max(1, (int)((contentWidth + 6) / 50));

    /// <summary>
    /// The height is 198 (skill grid top) + rows*50 + 52 (header and divider) + tiers*94 + 160
    /// (room for retraining). The tier count comes from PerkSkill(null), which is the stored
    /// selection or else "leadership". Example: width 492 gives 9 per row, so 19 skills make 3 rows
    /// and 198+150+52+160 = 560 plus 94 per tier.
    /// </summary>
    internal float PerkTabHeight(float contentWidth) => 198 + PerkSkillRows(contentWidth) * 50 + 52 + HeroPerks.Tiers(PerkSkill(null)).Count * PerkTierHeight + 160;
    /// <summary>
    /// The perk skill is chosen in this order: the stored pick if it is a known skill; "leadership"
    /// when there is no hero; the first skill in SkillIds order with a perk that can be taken now;
    /// otherwise the hero's highest skill. OrderByDescending is stable, so ties keep SkillIds
    /// order. First() requires SkillIds.All to be non-empty.
    /// </summary>
    private string PerkSkill(Hero? hero) => SkillIds.All.Contains(Ui._characterPerkSkill) ? Ui._characterPerkSkill : hero is null ? "leadership" : SkillIds.All.FirstOrDefault(skill => HeroPerks.All.Any(perk => perk.Skill == skill && C.HeroPerkChoiceReason(hero.Id, perk.Id).Length == 0)) ?? SkillIds.All.OrderByDescending(hero.Skill).First();

    internal void DrawCharacterPerks(Hero hero, float contentWidth, bool recruitment)
    {
        var skill = PerkSkill(hero);
        const int rowHeight = 50;
        // This must match PerkSkillRows, or PerkTabHeight will size the scroll area for a
        // different number of rows than are drawn.
        var perSkillRow = Math.Max(1, (int)((contentWidth + 6) / rowHeight));
        var rows = (SkillIds.All.Length + perSkillRow - 1) / perSkillRow;
        const float perkSkillTop = 198f;
        for (var i = 0; i < SkillIds.All.Length; i++)
        {
            var id = SkillIds.All[i];
            var button = new Rect(i % perSkillRow * rowHeight, perkSkillTop + i / perSkillRow * rowHeight, PerkSkillButton, PerkSkillButton);
            var chosenSkill = !recruitment && HeroPerks.All.Any(perk => perk.Skill == id && C.HeroPerkChoiceReason(hero.Id, perk.Id).Length == 0);
            var chosen = hero.Perks is null ? 0 : HeroPerks.All.Count(perk => perk.Skill == id && hero.Perks.Contains(perk.Id));
            if (Ui.UiButton(button, GUIContent.none, _button)) _ = Ui._characterPerkSkill = id;
            if (id == skill) Ui.Outline(button, Ui.Brass, 2);
            Ui.Icon(new Rect(button.x + 9, button.y + 7, 26, 26), CharacterSkillIcon(id), id == skill ? Ui.Brass : Ui.Paper);
            // The number under each icon is the hero's current level in that skill.
            GUI.Label(new Rect(button.x + 2, button.y + 30, button.width - 4, 14), hero.Skill(id).ToString(), _iconCaption);
            // The red dot marks a skill with a perk that can be taken now. In the tavern it never
            // shows.
            if (chosenSkill) Ui.Fill(new Rect(button.xMax - 9, button.y + 3, 6, 6), UiSkin.Vermilion);
            Ui.Hint(button, $"{CharacterSkillName(id)} {hero.Skill(id)} · {chosen} perk{(chosen == 1 ? "" : "s")} chosen" + (chosenSkill ? "\nA perk is waiting to be chosen." : "") + "\n" + Skills.Get(id)?.Description);
        }
        var detail = perkSkillTop + rows * rowHeight + 4;
        Ui.Divider(0, detail, contentWidth);
        Ui.SectionLabel(new Rect(0, detail + 10, contentWidth - 100, 20), $"{CharacterSkillName(skill)} · {Skills.Attribute(Skills.AttributeOf(skill))?.Name} skill");
        GUI.Label(new Rect(contentWidth - 100, detail + 6, 100, 24), $"{hero.Skill(skill)} / 275", _small);
        Ui.Hint(new Rect(contentWidth - 100, detail + 6, 100, 24), CharacterSkillEffect(skill));
        detail += 40;
        var tiers = HeroPerks.Tiers(skill);
        for (var tier = 0; tier < tiers.Count; tier++)
        {
            var choices = tiers[tier];
            // Each distinct scope is listed once. A perk with no mods is labelled Personal.
            var scopes = string.Join(" / ", choices.Select(perk => perk.Mods.Count == 0 ? "Personal" : PerkTrees.ScopeShort(perk.Mods[0].Scope)).Distinct().ToArray());
            DrawCharacterPerkPair(hero, choices, CharacterSkillName(skill) + " " + choices[0].RequiredSkill + " · " + scopes, skill, detail + tier * PerkTierHeight, contentWidth, recruitment);
        }
        // Retraining sits 8 below the last tier, using the same 94 pitch that PerkTabHeight
        // counts.
        Ui.DrawHeroRetraining(hero, contentWidth, detail + tiers.Count * PerkTierHeight + 8, recruitment);
    }

    internal void DrawCharacterPerkPair(Hero hero, List<HeroPerkDef> choices, string title, string skill, float y, float contentWidth, bool recruitment)
    {
        // An empty pair falls back to a requirement of 25.
        var required = choices.Count == 0 ? 25 : choices[0].RequiredSkill;
        Ui.IconValue(new Rect(0, y, contentWidth - 120, 22), CharacterSkillIcon(skill), title, CharacterSkillEffect(skill), Ui.Muted);
        GUI.Label(new Rect(contentWidth - 112, y, 112, 22), $"{hero.Skill(skill)} / {required}", _small);
        Ui.Hint(new Rect(contentWidth - 112, y, 112, 22), $"Requires {required} {CharacterSkillName(skill).ToLowerInvariant()}." + (choices.Count > 1 ? " Choose one perk from this pair." : ""));
        for (var i = 0; i < choices.Count; i++)
        {
            var perk = choices[i];
            var cardWidth = (contentWidth - 12) / 2;
            var card = new Rect(i * (cardWidth + 12), y + 27, cardWidth, 54);
            var chosen = hero.Perks?.Contains(perk.Id) == true;
            // Lock reasons are checked in this order: not yet recruited, then a pending retraining
            // review, then the campaign's own rule. An empty reason means the perk can be taken.
            var locked = recruitment ? "Recruit this companion to choose their perks." : _heroRetrainingReview is not null ? "Finish or cancel the retraining review first." : C.HeroPerkChoiceReason(hero.Id, perk.Id);
            var tip = perk.Name + "\n" + perk.Description + "\n" + (chosen ? "Chosen. Retrain in a friendly town to change it." : string.IsNullOrEmpty(locked) ? "Take this perk. You can retrain later for the other one." : locked);
            var wasEnabled = GUI.enabled;
            // The click target is disabled for a chosen perk and for any non-empty lock reason.
            // The result is captured here, but the command only runs at the end of the loop body,
            // after the card is drawn.
            GUI.enabled = wasEnabled && !chosen && string.IsNullOrEmpty(locked);
            var pushed = Ui.UiButton(card, GUIContent.none, _button);
            GUI.enabled = wasEnabled && (chosen || string.IsNullOrEmpty(locked));
            Ui.Icon(new Rect(card.x + 10, card.y + 14, 24, 24), CharacterPerkIcon(perk.Id), chosen ? Ui.Brass : Ui.Paper);
            Ui.EnsureIconStyles();
            GUI.Label(new Rect(card.x + 42, card.y + 4, card.width - 68, 24), perk.Name, _iconText);
            GUI.Label(new Rect(card.x + 42, card.y + 28, card.width - 50, 20), CharacterPerkBonus(perk.Id), _iconCaption);
            GUI.enabled = wasEnabled;
            if (chosen) { Ui.Outline(card, Ui.Brass, 1); Ui.Icon(new Rect(card.xMax - 23, card.y + 8, 16, 16), UiIcon.Check, Ui.Brass); }
            Ui.Hint(card, tip);
            if (pushed) Ui.CommandFeedback(C.ChooseHeroPerk(hero.Id, perk.Id));
        }
    }

    /// <summary>
    /// A vermilion token with an upgrade icon, drawn inset 4 on each side.
    /// </summary>
    internal void PerkWaitingMark(Rect r, string tooltip) { Ui._skin.Token(r, UiSkin.Vermilion); Ui.Icon(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), UiIcon.Upgrade, UiSkin.GoldLeaf, tooltip); }
    internal static string PerkWaitingTip(Hero hero) => (hero.IsPlayer ? "You have" : hero.Name.Split(' ')[0] + " has") + " a perk to choose. See the Perks tab.";

    /// <summary>
    /// Listed ids get a hand-picked icon. Every other perk gets one from its first mod's effect.
    /// </summary>
    internal static UiIcon CharacterPerkIcon(string perkId)
    {
        switch (perkId)
        {
            case "perk.scout.pathfinder": return UiIcon.Speed; case "perk.scout.keen_eye": return UiIcon.Scout;
            case "perk.surgeon.field_medic": return UiIcon.Health; case "perk.surgeon.survivor": return UiIcon.Shield;
            case "perk.quartermaster.frugal": return UiIcon.Food; case "perk.quartermaster.paymaster": return UiIcon.Gold;
            case "perk.smith.charcoal": case "perk.smith.iron": case "perk.smith.steel": case "perk.smith.steel2": case "perk.smith.steel3": return UiIcon.Anvil;
            case "perk.smith.curious_smith": case "perk.smith.curious_smelter": return UiIcon.Chronicle;
            case "perk.smith.practical_refiner": case "perk.smith.practical_smelter": case "perk.smith.practical_smith": return UiIcon.Health;
            case "perk.smith.artisan": return UiIcon.Gold;
            case "perk.smith.edge": case "perk.smith.tip": return UiIcon.Sword;
            case "perk.smith.master": case "perk.smith.experienced": case "perk.smith.legendary": return UiIcon.Crown;
            case "perk.riding.war_rider": case "perk.riding.remount": case "perk.riding.nimble_rider": case "perk.riding.trail_rider": return UiIcon.Speed;
            case "perk.riding.endurance": case "perk.riding.centaur": case "perk.riding.veterinarian": case "perk.riding.groom": case "perk.riding.cavalier": return UiIcon.Health;
            case "perk.riding.lancer": return UiIcon.Sword;
            case "perk.riding.horse_trader": return UiIcon.Gold;
            case "perk.riding.packmaster": return UiIcon.Quartermaster;
            case "perk.riding.forager": return UiIcon.Food;
            case "perk.riding.breeder": case "perk.riding.trainer": case "perk.riding.steady_seat": case "perk.riding.stud_master": case "perk.riding.rough_rider": case "perk.riding.horse_whisperer": case "perk.riding.born_in_the_saddle": return UiIcon.Horse;
            default: return GenericPerkIcon(HeroPerks.Get(perkId));
        }
    }

    private static UiIcon GenericPerkIcon(HeroPerkDef? perk)
    {
        var effect = perk?.Mods.FirstOrDefault();
        if (effect is null) return UiIcon.Upgrade;
        switch (effect.Effect)
        {
            // For hero damage, the target is a skill id, so the skill's own icon is reused. An
            // empty target uses the sword.
            case PerkEffect.HeroDamage: return effect.Target.Length > 0 ? CharacterSkillIcon(effect.Target) : UiIcon.Sword;
            case PerkEffect.TroopDamage: return effect.Target == "Ranged" ? UiIcon.Bow : effect.Target == "Cavalry" ? UiIcon.Horse : UiIcon.Sword;
            case PerkEffect.HeroHealth: case PerkEffect.Healing: case PerkEffect.TroopHealth: return UiIcon.Health;
            case PerkEffect.HeroDamageTaken: case PerkEffect.WoundSurvival: return UiIcon.Shield;
            case PerkEffect.Learning: return UiIcon.Book;
            case PerkEffect.TradePrices: case PerkEffect.Wages: case PerkEffect.RecruitCost: case PerkEffect.UpgradeCost: case PerkEffect.Ransom: case PerkEffect.RaidLoot: case PerkEffect.Tax: case PerkEffect.GarrisonWages: return UiIcon.Gold;
            case PerkEffect.Persuasion: case PerkEffect.RelationBonus: return UiIcon.Heart;
            case PerkEffect.CrimeDecay: case PerkEffect.SneakChance: case PerkEffect.EscapeChance: return UiIcon.Mask;
            case PerkEffect.SmithStamina: case PerkEffect.SmithRecovery: return UiIcon.Anvil;
            case PerkEffect.PartySpeed: case PerkEffect.FootSpeed: case PerkEffect.TerrainSpeed: case PerkEffect.RaidSpeed: return UiIcon.Speed;
            case PerkEffect.Sight: return UiIcon.Scout;
            case PerkEffect.FoodUse: return UiIcon.Food;
            case PerkEffect.PartySize: return UiIcon.Party;
            case PerkEffect.PrisonerLimit: return UiIcon.Prisoners;
            case PerkEffect.Cargo: return UiIcon.Quartermaster;
            case PerkEffect.Morale: return UiIcon.Morale;
            case PerkEffect.TroopDailyXp: case PerkEffect.TroopBattleXp: case PerkEffect.GarrisonXp: return UiIcon.Upgrade;
            case PerkEffect.BattleRenown: case PerkEffect.Influence: return UiIcon.Crown;
            case PerkEffect.AutoResolve: return UiIcon.Tactics;
            case PerkEffect.SiegeBuild: case PerkEffect.DefenderSiegeBuild: return UiIcon.Siege;
            case PerkEffect.BuildSpeed: return UiIcon.Engineering;
            case PerkEffect.Prosperity: case PerkEffect.Loyalty: case PerkEffect.Security: case PerkEffect.Militia: return UiIcon.Town;
            case PerkEffect.CaravanTrade: return UiIcon.Trade;
            default: return UiIcon.Upgrade;
        }
    }

    /// <summary>
    /// Listed ids get a hand-written label. Others join the short form of each mod, and a perk with
    /// no mods shows no label.
    /// </summary>
    internal static string CharacterPerkBonus(string perkId)
    {
        switch (perkId)
        {
            case "perk.scout.pathfinder": return "+5% speed";
            case "perk.scout.keen_eye": return "+20% sight";
            case "perk.surgeon.field_medic": return "+20% healing";
            case "perk.surgeon.survivor": return "+5 pts survival";
            case "perk.quartermaster.frugal": return "-10% food";
            case "perk.quartermaster.paymaster": return "-10% wages";
            case "perk.smith.charcoal": return "3 charcoal per batch";
            case "perk.smith.iron": return "3 crude iron per ore";
            case "perk.smith.curious_smelter": return "2× smelting research";
            case "perk.smith.steel": return "Refine steel";
            case "perk.smith.curious_smith": return "2× forging research";
            case "perk.smith.steel2": return "Refine fine steel";
            case "perk.smith.experienced": return "+5% forging score";
            case "perk.smith.steel3": return "Refine Thamaskene";
            case "perk.smith.practical_refiner": return "½ refining stamina";
            case "perk.smith.practical_smelter": return "½ smelting stamina";
            case "perk.smith.artisan": return "65% sale value";
            case "perk.smith.practical_smith": return "½ forging stamina";
            case "perk.smith.master": return "Wider blows";
            case "perk.smith.edge": return "+2% swing damage";
            case "perk.smith.tip": return "+2% thrust damage";
            case "perk.smith.legendary": return "Legendary sooner";
            case "perk.riding.nimble_rider": return "+5% horse speed";
            case "perk.riding.steady_seat": return "-15 difficulty";
            case "perk.riding.horse_whisperer": return "1.5× bonding";
            case "perk.riding.groom": return "+30% recovery";
            case "perk.riding.trail_rider": return "+3% party speed";
            case "perk.riding.packmaster": return "+20% pack capacity";
            case "perk.riding.cavalier": return "+10% horse health";
            case "perk.riding.lancer": return "+15% charge";
            case "perk.riding.horse_trader": return "-10% buy, 70% sell";
            case "perk.riding.breeder": return "+4% foal quality";
            case "perk.riding.rough_rider": return "2× battle Riding XP";
            case "perk.riding.forager": return "-30% horse feed";
            case "perk.riding.trainer": return "1.5× horse training";
            case "perk.riding.remount": return "1.5× remount speed";
            case "perk.riding.war_rider": return "+10% horse speed";
            case "perk.riding.endurance": return "No fatigue";
            case "perk.riding.stud_master": return "+4 stud places";
            case "perk.riding.veterinarian": return "2× healing";
            case "perk.riding.centaur": return "+10% rider health";
            case "perk.riding.born_in_the_saddle": return "Ride any horse";
            default:
                var perk = HeroPerks.Get(perkId);
                return perk is null || perk.Mods.Count == 0 ? "" : string.Join(", ", perk.Mods.Select(PerkTrees.Short).ToArray());
        }
    }

    internal void DrawCharacterActions(Rect r, Hero hero, bool recruitment)
    {
        if (recruitment)
        {
            var reason = C.CompanionRecruitmentReason(hero.Id);
            var recruit = $"Hire {hero.Name}: {hero.HireCost:N0} denars, then {hero.DailyWage} a day while in your party. Takes a companion place.";
            if (Ui.IconButton(new Rect(r.x + 16, r.yMax - 88, 242, 38), UiIcon.Recruit, "Hire", string.IsNullOrEmpty(reason) ? recruit : reason + "\n" + recruit, string.IsNullOrEmpty(reason), true))
            {
                var hired = C.RecruitCompanion(hero.Id);
                Ui.CommandFeedback(hired);
                // After a successful hire, the panel switches to the heroes tab with the new
                // companion selected and the profile scrolled to the top.
                if (hired.Ok) { _ = Ui._selectedCharacterId = hero.Id; _ = Ui._characterRecruitment = false; _ = Ui._characterProfileScroll = Vector2.zero; }
            }
            Ui.IconValue(new Rect(r.x + 284, r.yMax - 81, 230, 27), UiIcon.Gold, $"{hero.HireCost:N0}", recruit, Ui.Brass);
            CharacterActionStatus(new Rect(r.x + 16, r.yMax - 42, r.width - 32, 28), reason, "1 companion place", "Joins at once. Takes a companion place.");
            return;
        }
        if (!hero.IsPlayer && hero.State == HeroState.Captive)
        {
            // The quote only decides whether the button is enabled and what reason to show. The
            // payment itself is made by RansomClanHero.
            var ransom = C.HeroRansomQuote(hero.Id, true, false);
            var ransomText = $"Pay the captor {300L:N0} denars through a friendly town. They go back to their refuge; find them there to rejoin.";
            if (Ui.IconButton(new Rect(r.x + 16, r.yMax - 88, 242, 38), UiIcon.Gold, "Pay ransom", ransom.Ok ? ransomText : ransom.Reason + "\n" + ransomText, ransom.Ok, true))
                Ui.CommandFeedback(C.RansomClanHero(hero.Id));
            Ui.IconValue(new Rect(r.x + 284, r.yMax - 81, 230, 27), UiIcon.Gold, $"{300L:N0}", ransomText, Ui.Brass);
            CharacterActionStatus(new Rect(r.x + 16, r.yMax - 42, r.width - 32, 28), ransom.Reason, "Returns to refuge", "Once released, find them at their refuge and choose Rejoin. They keep their health, XP and clan place.");
            return;
        }
        if (!hero.IsPlayer)
        {
            // A hero only counts as in the party when both the party id matches and the hero is in
            // the troop roster's hero list.
            var inPlayerParty = hero.PartyId == C.State.PlayerPartyId && C.State.PlayerParty.Troops.Heroes.Contains(hero.Id);
            var dismissReason = C.CompanionDismissalReason(hero.Id);
            var x = r.x + 16;
            string reason;
            // For a hero away from the party, the status line shows the rejoin reason, and Dismiss
            // moves right to make room for Rejoin. In the party, the status shows the dismissal
            // reason instead.
            if (!inPlayerParty)
            {
                reason = C.CompanionRejoinReason(hero.Id);
                if (Ui.IconButton(new Rect(r.x + 16, r.yMax - 88, 242, 38), UiIcon.Party, "Rejoin", string.IsNullOrEmpty(reason) ? "Rejoins here. No new fee." : reason, string.IsNullOrEmpty(reason), true)) Ui.CommandFeedback(C.RejoinCompanion(hero.Id));
                x = r.x + 274;
            }
            else reason = dismissReason;
            var dismissTip = "Leaves your clan for the tavern. No refund.";
            // Dismiss enables from the dismissal reason alone, whether or not Rejoin is possible.
            if (Ui.IconButton(new Rect(x, r.yMax - 88, 258, 38), UiIcon.Minus, "Dismiss", string.IsNullOrEmpty(dismissReason) ? dismissTip : dismissReason + "\n" + dismissTip, string.IsNullOrEmpty(dismissReason), false)) Ui.CommandFeedback(C.DismissCompanion(hero.Id));
            CharacterActionStatus(new Rect(r.x + 16, r.yMax - 42, 284, 28), reason, inPlayerParty ? "Stays in town" : "No new hiring fee", inPlayerParty ? dismissTip : "Take them back into the party here. No second fee.");
            GUI.Label(new Rect(r.x + 308, r.yMax - 38, 224, 23), "Dismiss: no refund", _small);
            Ui.Hint(new Rect(r.x + 308, r.yMax - 42, 224, 28), dismissTip);
        }
        else Ui.IconValue(new Rect(r.x + 16, r.yMax - 75, r.width - 32, 30), UiIcon.Crown, "Party leader", "Covers empty roles while healthy and present. Assign companions to use their skills.", Ui.Brass);
    }

    internal void DrawCharacterRoles(Rect r, Hero? selected)
    {
        var party = C.State.PlayerParty;
        var gap = 6f;
        // The roles share the panel height evenly, with 6 between rows. Example: 4 roles in 484
        // give (484 - 18) / 4 = 116.5 each.
        var rowHeight = (r.height - gap * (CharacterRoles.Length - 1)) / CharacterRoles.Length;
        for (var i = 0; i < CharacterRoles.Length; i++)
        {
            var role = CharacterRoles[i];
            var row = new Rect(r.x, r.y + (rowHeight + gap) * i, r.width, rowHeight);
            Ui.Surface(row);
            var holder = C.RoleHolder(party, role);
            string assignedId = "";
            // When the key is missing, TryGetValue sets assignedId to null, not "". It stays ""
            // only when the party or its assignments are null. Every check below uses
            // IsNullOrEmpty or compares against a hero id, so both cases count as unassigned.
            party?.RoleAssignments?.TryGetValue(role, out assignedId);
            var assigned = C.State.Heroes.Get(assignedId);
            var skillId = Campaign.RoleSkillId(role);
            var skill = C.RoleSkill(party, role);
            Ui.Icon(new Rect(row.x + 12, row.y + 10, 30, 30), CharacterSkillIcon(skillId), holder is null ? Ui.Muted : Ui.Brass, CharacterSkillEffect(skillId));
            GUI.Label(new Rect(row.x + 52, row.y + 6, 150, 24), role.ToString(), _heading);
            GUI.Label(new Rect(row.x + 200, row.y + 9, row.width - 262, 22), holder is null ? "Unfilled" : holder.Name, _small);
            GUI.Label(new Rect(row.xMax - 58, row.y + 5, 50, 28), skill.ToString(), _value);
            Ui.Hint(new Rect(row.xMax - 58, row.y + 5, 50, 28), $"Effective {CharacterSkillName(skillId).ToLowerInvariant()} skill.");
            var leaderFallback = role == PartyRole.Engineer ? "the best engineer present covers it" : "the party leader covers it";
            // Reasons are checked in this order: no holder; nobody assigned; the assigned hero is
            // the holder; otherwise the assigned hero is unavailable and the fallback covers the
            // role.
            var reason = holder is null ? "Nobody fit to cover it. No bonus." : string.IsNullOrEmpty(assignedId) ? "Unassigned; " + leaderFallback + "." : assignedId == holder.Id ? "Assigned specialist · Healthy and present." : CharacterRoleFallbackReason(assigned) + "; " + leaderFallback + ".";
            var effectIcon = role switch { PartyRole.Engineer => UiIcon.Engineering, PartyRole.Surgeon => UiIcon.Surgeon, PartyRole.Scout => UiIcon.Scout, _ => UiIcon.Quartermaster };
            string effect;
            string effectDetail;
            if (role == PartyRole.Scout)
            {
                // The factors multiply. Example: skill 100 with Pathfinder gives 1.1 × 1.05 =
                // 1.155, or +15.5% speed. Sight with Keen Eye gives 2.0 × 1.2 = 2.4, or +140%.
                var speed = (1 + skill / 1000d) * (C.HasRolePerk(party, role, "perk.scout.pathfinder") ? 1.05 : 1) * (1 + C.PartyPerkFrom(party, role, PerkEffect.PartySpeed));
                var sight = (1 + skill / 100d) * (C.HasRolePerk(party, role, "perk.scout.keen_eye") ? 1.20 : 1) * (1 + C.PartyPerkFrom(party, role, PerkEffect.Sight));
                effect = $"+{speed - 1:P1}";
                effectDetail = $"Map speed +{speed - 1:P1}; sight range +{sight - 1:P1}. Includes the scout's perks.\n" + CharacterSkillEffect(skillId);
            }
            else if (role == PartyRole.Surgeon)
            {
                var surgeon = (1 + skill / 100d) * (C.HasRolePerk(party, role, "perk.surgeon.field_medic") ? 1.20 : 1) * (1 + C.PartyPerkFrom(party, role, PerkEffect.Healing));
                // Survival adds base + skill/300 + 0.05 for Survivor + perk mods, capped at 95%.
                // Example: skill 150 adds 0.5 to the base before the cap.
                var survival = Math.Min(0.95, C.Rules.BaseWoundSurvival + skill / 300d + (C.HasRolePerk(party, role, "perk.surgeon.survivor") ? 0.05 : 0) + C.PartyPerkFrom(party, role, PerkEffect.WoundSurvival));
                effect = $"+{surgeon - 1:P0}";
                effectDetail = $"Daily healing +{surgeon - 1:P0}; troop wound survival {survival:P1}. Includes the surgeon's perks.\n" + CharacterSkillEffect(skillId);
            }
            else if (role == PartyRole.Engineer)
            {
                // The rate is relative to an engineer with skill 0, so 1.00× means no gain. The
                // 1e-9 floor keeps a zero base rate from dividing by zero.
                var rate = SiegeWorksRules.AttackerConstructionRate(skill) / Math.Max(1e-9, SiegeWorksRules.AttackerConstructionRate(0)) * (1 + C.PartyPerkFrom(party, role, PerkEffect.SiegeBuild));
                effect = $"+{rate - 1:P0}";
                effectDetail = $"Siege engines build {rate:0.00}× as fast as with no engineer. Includes the engineer's perks.\n" + CharacterSkillEffect(skillId);
            }
            else
            {
                // The skill cut is capped at 25%, which is reached at skill 250. Example: skill
                // 100 with Frugal gives 0.9 × 0.9 = 0.81, or -19.0% food.
                var food = (1 - Math.Min(0.25, skill / 1000d)) * (C.HasRolePerk(party, role, "perk.quartermaster.frugal") ? 0.9 : 1) * (1 - C.PartyPerkFrom(party, role, PerkEffect.FoodUse));
                // Wages here depend only on the Paymaster perk and Wages mods, not on skill.
                // Paymaster alone gives 1 - 0.9 = 10%.
                var wages = 1 - (C.HasRolePerk(party, role, "perk.quartermaster.paymaster") ? 0.9 : 1) * (1 - C.PartyPerkFrom(party, role, PerkEffect.Wages));
                effect = $"-{1 - food:P1}";
                effectDetail = $"Food use -{1 - food:P1}; party wages -{wages:P0}. Includes the quartermaster's perks.\n" + CharacterSkillEffect(skillId);
            }
            // The status line sits 76 above the row's bottom, but never closer than 38 to its top,
            // so it stays under the title in short rows.
            var statusY = row.y + Mathf.Max(38, rowHeight - 76);
            Ui.IconValue(new Rect(row.x + 12, statusY, 130, 24), effectIcon, effect, effectDetail, Ui.Brass);
            var status = holder is null ? "Unavailable" : assignedId == holder.Id ? "Assigned" : role == PartyRole.Engineer ? "Best present" : "Leader cover";
            Ui.IconValue(new Rect(row.x + 156, statusY, row.width - 168, 24), holder is null ? UiIcon.Blocked : assignedId == holder.Id ? UiIcon.Check : UiIcon.Leader, status, reason, Ui.Muted);
            var assignReason = selected is null ? "Pick someone in Your heroes to give them a role." : C.PartyRoleAssignmentReason(role, selected.Id);
            var current = selected is not null && assignedId == selected.Id;
            var buttonLabel = current ? "Assigned" : string.IsNullOrEmpty(assignReason) ? "Assign" : CharacterReasonShort(assignReason);
            var buttonY = row.yMax - 40;
            // With no selection, current is false and assignReason is non-empty, so neither
            // selected! branch of the tooltip is evaluated and the button is drawn disabled.
            if (Ui.IconButton(new Rect(row.x + 12, buttonY, row.width - 76, 32), current ? UiIcon.Check : UiIcon.Promote, buttonLabel, current ? selected!.Name + " is assigned to this role." : string.IsNullOrEmpty(assignReason) ? "Assign " + selected!.Name + " as " + role.ToString().ToLowerInvariant() + "." : assignReason, !current && string.IsNullOrEmpty(assignReason), false))
                Ui.CommandFeedback(C.AssignPartyRole(role, selected!.Id));
            // Clearing uses an empty hero id. The button only enables when someone is assigned and
            // clearing is allowed.
            var clearReason = C.PartyRoleAssignmentReason(role, "");
            // This capitalises the first letter of the fallback phrase so it can start a sentence.
            if (Ui.IconButton(new Rect(row.xMax - 56, buttonY, 44f, 32), UiIcon.Close, "", string.IsNullOrEmpty(clearReason) ? "Unassign. " + char.ToUpperInvariant(leaderFallback[0]) + leaderFallback.Substring(1) + " if they can." : clearReason, !string.IsNullOrEmpty(assignedId) && string.IsNullOrEmpty(clearReason), false))
                Ui.CommandFeedback(C.AssignPartyRole(role, ""));
        }
    }

    internal void CharacterActionStatus(Rect r, string reason, string readyText, string readyTip) => Ui.IconValue(r, string.IsNullOrEmpty(reason) ? UiIcon.Ready : UiIcon.Blocked, string.IsNullOrEmpty(reason) ? readyText : CharacterReasonShort(reason), string.IsNullOrEmpty(reason) ? readyTip : reason, Ui.Muted);

    /// <summary>
    /// The first matching phrase wins, so order matters. For example, "another party role" must be
    /// checked before "party leader". Matching is case-insensitive on substrings of the campaign's
    /// reason text.
    /// </summary>
    internal static string CharacterReasonShort(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return "Ready";
        var text = reason.ToLowerInvariant();
        if (text.Contains("choose a character")) return "Select a hero";
        if (text.Contains("another party role")) return "Role occupied";
        if (text.Contains("companion limit")) return "No free places";
        if (text.Contains("you need") && text.Contains("denars")) return "Need denars";
        if (text.Contains("friendly town")) return "Visit a town";
        if (text.Contains("friendly settlement")) return "Meet in settlement";
        if (text.Contains("current settlement") || text.Contains("in this town")) return "Not here";
        if (text.Contains("captive")) return "Captive";
        if (text.Contains("another clan") || text.Contains("belongs to a clan")) return "Already recruited";
        if (text.Contains("healthy") || text.Contains("present in your party")) return "Hero unavailable";
        if (text.Contains("party leader")) return "Leading a party";
        return "Unavailable";
    }

    /// <summary>
    /// Captive, dead, inactive, governor, away, then fitness. This order is shared with
    /// CharacterShortStatus, CharacterLocationShort and CharacterLocation, so icon and text agree.
    /// </summary>
    internal UiIcon CharacterStateIcon(Hero hero)
    {
        if (hero.State == HeroState.Captive) return UiIcon.Prisoners;
        if (hero.State == HeroState.Dead) return UiIcon.Skull;
        if (hero.State == HeroState.Inactive) return UiIcon.Pause;
        if (C.GovernorAssignedSettlement(hero.Id) is not null) return UiIcon.Castle;
        if (hero.PartyId != C.State.PlayerPartyId || !C.State.PlayerParty.Troops.Heroes.Contains(hero.Id)) return UiIcon.Map;
        return hero.CanFight ? UiIcon.Check : UiIcon.Health;
    }

    internal string CharacterShortStatus(Hero hero)
    {
        if (hero.State == HeroState.Captive) return "Captive";
        if (hero.State == HeroState.Dead) return "Deceased";
        if (hero.State == HeroState.Inactive) return "Inactive";
        if (C.GovernorAssignedSettlement(hero.Id) is not null) return "Governor";
        if (hero.PartyId != C.State.PlayerPartyId || !C.State.PlayerParty.Troops.Heroes.Contains(hero.Id)) return "Away";
        return hero.CanFight ? "Ready" : "Recovering";
    }

    internal string CharacterLocationShort(Hero hero)
    {
        if (hero.State == HeroState.Captive)
        {
            // The captor name is looked up as party first, then settlement, then the fallback
            // text.
            var captor = C.State.Parties.Get(hero.CaptorPartyId)?.Name ?? C.State.Settlements.Get(hero.CaptorSettlementId)?.Name ?? "Unknown captor";
            return "Captive · " + captor;
        }
        if (hero.State == HeroState.Dead) return "Deceased";
        if (hero.State == HeroState.Inactive) return "Inactive";
        if (C.GovernorAssignedSettlement(hero.Id) is { } fief) return "Governor · " + fief.Name;
        if (hero.PartyId == C.State.PlayerPartyId && C.State.PlayerParty.Troops.Heroes.Contains(hero.Id))
            return hero.CanFight ? "In your party · Ready" : "In your party · Recovering";
        var place = C.State.Settlements.Get(hero.SettlementId)?.Name ?? C.State.Parties.Get(hero.PartyId)?.Name ?? "Away";
        return place;
    }

    // Icon for a skill on the character panel.
    internal static UiIcon CharacterSkillIcon(string skill) => skill switch { "leadership" => UiIcon.Leadership, "tactics" => UiIcon.Tactics, "scouting" => UiIcon.Scout, "stewardship" => UiIcon.Quartermaster, "medicine" => UiIcon.Surgeon, "trade" => UiIcon.Trade, "engineering" => UiIcon.Engineering, "diplomacy" => UiIcon.Diplomacy, "smithing" => UiIcon.Anvil, "riding" => UiIcon.Horse, "one_handed" => UiIcon.Sword, "two_handed" => UiIcon.GreatAxe, "polearm" => UiIcon.Spear, "bow" => UiIcon.Bow, "crossbow" => UiIcon.Crossbow, "throwing" => UiIcon.Javelin, "athletics" => UiIcon.Athletics, "roguery" => UiIcon.Mask, "charm" => UiIcon.Heart, _ => UiIcon.Info };

    internal string CharacterLocation(Hero hero)
    {
        // The ransom advice only appears for heroes of the player's clan other than the player.
        if (hero.State == HeroState.Captive) { var captor = C.State.Parties.Get(hero.CaptorPartyId)?.Name ?? C.State.Settlements.Get(hero.CaptorSettlementId)?.Name; var text = string.IsNullOrEmpty(captor) ? "Captive. Can't take a role." : $"Held captive by {captor}."; return hero.IsPlayer || hero.ClanId != C.State.PlayerClanId ? text : text + " A friendly town can arrange a ransom. Once freed they go to their refuge first."; }
        if (hero.State == HeroState.Dead) return "This hero has died.";
        if (hero.State == HeroState.Inactive) return "Not active.";
        if (C.GovernorAssignedSettlement(hero.Id) is { } fief) return "Governing " + fief.Name + ". Visit the holding and use Manage to recall this companion.";
        if (hero.PartyId == C.State.PlayerPartyId && C.State.PlayerParty.Troops.Heroes.Contains(hero.Id)) return hero.CanFight ? "With you and fit for a role." : "Recovering with you. Needs 50% health for battle and roles.";
        var place = C.State.Settlements.Get(hero.SettlementId)?.Name;
        // Order: a named settlement, then leading a clan party, then travelling with another
        // party, then plain "away".
        if (!string.IsNullOrEmpty(place)) return $"Waiting at {place}."; if (C.MilitaryPartyFor(C.State.Parties.Get(hero.PartyId)) is { } military && military.LeaderHeroId == hero.Id) return "Leading a clan party. Orders and regrouping are under Clan / Parties."; var carrier = C.State.Parties.Get(hero.PartyId)?.Name; return string.IsNullOrEmpty(carrier) ? "Away from your party." : $"Travelling with {carrier}.";
    }

    // The player-facing name of a skill, from the single skill table.
    internal static string CharacterSkillName(string skill) => string.IsNullOrEmpty(skill) ? "Unknown" : Skills.Name(skill);

    /// <summary>
    /// These are checked in order. Any state other than Active that is not captive or dead reads as
    /// inactive.
    /// </summary>
    internal string CharacterRoleFallbackReason(Hero? assigned)
    {
        if (assigned is null) return "Assigned hero is unavailable";
        if (assigned.State == HeroState.Captive) return "Assigned hero is captive";
        if (assigned.State == HeroState.Dead) return "Assigned hero has died";
        if (assigned.State != HeroState.Active) return "Assigned hero is inactive";
        if (!assigned.CanFight) return "Assigned hero is recovering";
        if (assigned.PartyId != C.State.PlayerPartyId || !C.State.PlayerParty.Troops.Heroes.Contains(assigned.Id)) return "Assigned hero is away";
        return "Assigned hero is unavailable";
    }

    // What a skill is for, and where its practice comes from.
    internal static string CharacterSkillEffect(string skill)
    {
        // This text is shared by every weapon skill below.
        var battle = $"A hero carrying one deals up to 15% more damage at 300 (in battle and when it is resolved for you). 10 base XP a battle fought with it (+2 per enemy tier downed, up to 60), plus 12 per tier of each enemy they down themselves and {0.05:0.##} per point of damage they deal. What you do while controlling another soldier counts for you.";
        switch (skill)
        {
            case "one_handed": return "Swords, axes, maces and daggers in one hand. " + battle;
            case "two_handed": return "Great swords, axes and hammers. " + battle;
            case "polearm": return "Spears, pikes and halberds (and lances). " + battle;
            case "bow": return "Bows. " + battle;
            case "crossbow": return "Crossbows. " + battle;
            case "throwing": return "Javelins, throwing axes and knives. " + battle;
            case "athletics": return "Fitness on foot; its perks bring toughness and a quicker march. 3 base XP per km marched on foot (up to 60 a day) and 8 per battle fought on foot (+1 per enemy tier downed).";
            case "roguery": return "The underworld; its perks bring raid loot, ransoms, sneaking and a clean record. XP from sneaking into towns (20), prison breaks (60), underworld work (40), raids (40) and selling prisoners (2 each, up to 60).";
            case "charm": return "Courting, small talk and persuasion arguments of warmth and wit lean on it; its perks win friends, influence and recruits. 6 base XP per point of relation you gain with notables and lords (up to 80 a day), and from courting and small talk.";
            case "leadership": return "The leader's skill raises troop and prisoner limits. Trains by leading battles and doing non-cargo contracts.";
            case "tactics": return "The leader's skill counts in auto-resolved battles. Trains by leading battles.";
            case "scouting": return "As Scout: +0.1% map speed and +1% sight range per point. 5 base XP per km travelled, up to 100 a day before focus.";
            case "stewardship": return "As Quartermaster: 0.1% less food use per point, up to 25%. 2 base XP per unit of food eaten, up to 60 a day before focus. Needs troops in the party.";
            case "medicine": return "As Surgeon: +1% daily healing per point and better troop wound survival (max 95%). XP from real healing of troops and heroes, up to 60 base a day before focus.";
            case "trade": return "Better prices. Your skill sets what your party pays and gets (buy 110% → 102%, sell 80% → 92% of market value at 300); a caravan captain's sets their caravan's. XP from cargo contracts, profitable sales (1 base XP per 10 denars profit, up to 100 a day) and, as captain, the caravan's margin (the same).";
            case "smithing": return "Used at the smithy: more stamina, faster recovery, better odds, harder orders. Trains by refining, smelting, forging and filling orders.";
            case "riding": return "Personal skill: which horses this hero can ride (each needs a Riding level), how they handle in battle (+0.1% speed and manoeuvre per point) and the Riding perks. 1.5 base XP per hour riding on the march (up to 40 a day), 30 per battle fought mounted (+15 for a win).";
            case "engineering": return "As Engineer (the hero you assign, or else the best engineer present): siege build speed (skill 100 halves build times). 5 base XP per hour your crews build, plus 40 per finished engine, attacking or defending.";
            case "diplomacy": return "Your character only. Its perks bring influence, relations, persuasion and better ransoms. Trains on council proposals (50 base XP), ballots (20 plus half the influence spent), declaring war (60), buying peace (80), joining a kingdom (40), founding one (100), ransoming a hero (40) or prisoners (2 each, up to 40).";
            default: return "Tracked, but does nothing in the campaign yet.";
        }
    }
}
