using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>Marriage, courtship, education and heirs.</summary>
    internal sealed class FamilyPanel
    {
        float _divorceArmedAt;
        string _divorceArmed = "";
        readonly CampaignUi Ui;
        internal FamilyPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;
        GUIStyle _button => Ui._button;
        bool _encyclopediaOpen => Ui._encyclopediaOpen;
        string _familyEducationChildId => Ui._familyEducationChildId;
        string _familyEducationStageId => Ui._familyEducationStageId;
        CampaignUi.FamilyOrigin _familyOrigin => Ui._familyOrigin;
        GUIStyle _heading => Ui._heading;
        GUIStyle _label => Ui._label;
        string _matchFor => Ui._matchFor;
        GUIStyle _muted => Ui._muted;
        BannerlordPlugin _p => Ui._p;
        bool _realmOpen => Ui._realmOpen;
        GUIStyle _small => Ui._small;
        bool _stableOpen => Ui._stableOpen;

        /// <summary>
        /// True when a dead character needs an heir or no heir remains. It is false with no
        /// campaign loaded.
        /// </summary>
        internal bool SuccessionOpen => C != null && (C.AwaitingHeir || C.LineEnded);

        /// <summary>Asks the player's sex when the campaign needs it.
        /// Succession outranks it: a dead character needs an heir first.</summary>
        internal bool PlayerSexPromptOpen => C != null && !SuccessionOpen && C.PlayerSexChoiceNeeded;

        /// <summary>
        /// Opening family closes the other panels. The realm, stable and encyclopedia views are
        /// reset only if open. The upbringing selection and old feedback are cleared so a stale
        /// message never carries over.
        /// </summary>
        internal void OpenFamily(CampaignUi.FamilyOrigin origin = CampaignUi.FamilyOrigin.Map)
        {
            if (C == null) return;
            Ui._familyOrigin = origin;
            Ui._partyOpen = Ui._charactersOpen = Ui._economyOpen = Ui._saveOpen =
                Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._smithyOpen = false;
            if (_realmOpen) Ui.ResetRealmView();
            if (_stableOpen) Ui.ResetStableView();
            if (_encyclopediaOpen) Ui.ResetEncyclopediaView();
            Ui._familyOpen = true;
            Ui._familyEducationChildId = Ui._familyEducationStageId = "";
            Ui._panelFeedback = "";
            Ui._panelFeedbackUntil = 0f;
        }

        internal void CloseFamily()
        {
            // Capture the origin before resetting, because ResetFamilyView sets it back to Map;
            // without this, Back would always land on the map.
            var origin = _familyOrigin;
            ResetFamilyView();
            if (origin == CampaignUi.FamilyOrigin.Realm) Ui.OpenRealm();
            else if (origin == CampaignUi.FamilyOrigin.Characters) Ui.OpenCharacters(false);
        }

        internal void ResetFamilyView()
        {
            Ui._familyOrigin = CampaignUi.FamilyOrigin.Map;
            Ui._familyOpen = false;
            Ui._familyEducationChildId = Ui._familyEducationStageId = "";
            Ui._familyListScroll = Ui._familySideScroll = Ui._noblesScroll = UnityEngine.Vector2.zero;
            Ui._matchFor = "";
        }

        internal static string SexWord(Hero h) =>
            h.Sex == HeroSex.Female ? "Woman" : h.Sex == HeroSex.Male ? "Man" : "";

        internal string KinLabel(Hero me, Hero h)
        {
            if (me == null || h == null) return "";
            // word by sex: a daughter or a wife, not a "child" or a "spouse"
            var sex = h.Sex;
            // Checks run in order and the first match wins. The spouse link is tested both ways,
            // so a SpouseId set on only one hero still counts.
            if (me.SpouseId == h.Id || h.SpouseId == me.Id) return Families.Noun(sex, "Husband", "Wife", "Spouse");
            if (h.FatherId == me.Id || h.MotherId == me.Id) return Families.Noun(sex, "Son", "Daughter", "Child");
            if (me.FatherId == h.Id || me.MotherId == h.Id) return Families.Noun(sex, "Father", "Mother", "Parent");
            if (C.SiblingsOf(me).Any(x => x.Id == h.Id)) return Families.Noun(sex, "Brother", "Sister", "Sibling");
            // Grandchild means one of h's parents has me as a parent.
            if (C.ParentsOf(h).Any(p => p.FatherId == me.Id || p.MotherId == me.Id))
                return Families.Noun(sex, "Grandson", "Granddaughter", "Grandchild");
            // A child-in-law is found through the spouse's parents, not h's own.
            var spouse = C.SpouseOf(h);
            if (spouse != null && (spouse.FatherId == me.Id || spouse.MotherId == me.Id))
                return Families.Noun(sex, "Son-in-law", "Daughter-in-law", "Child-in-law");
            // Divorce is checked before widowhood, so a hero listed in both shows as a former
            // spouse.
            if (h.DivorcedIds != null && h.DivorcedIds.Contains(me.Id))
                return Families.Noun(sex, "Former husband", "Former wife", "Former spouse");
            if (h.FormerSpouseIds != null && h.FormerSpouseIds.Contains(me.Id))
                return Families.Noun(sex, "Widower", "Widow", "Widowed spouse");
            return "Family";
        }

        /// <summary>
        /// SexWord is empty when the sex is neither male nor female. TrimStart then drops the
        /// leading ", " so only the years remain.
        /// </summary>
        internal string AgeLine(Hero h) =>
            C.IsChild(h) ? C.HeroYears(h) + ", a child" : (SexWord(h) + ", " + C.HeroYears(h)).TrimStart(',', ' ');

        internal void DrawFamily(float w, float h)
        {
            var player = C.State.PlayerHero;
            var clan = C.State.PlayerClan;
            // With no player hero or clan there is nothing to show, so close the view instead of
            // drawing.
            if (player == null || clan == null) { ResetFamilyView(); return; }
            Ui.Dim(w, h);
            var rect = Ui.Center(w, h, 1180, 780);
            Ui.Document(rect, PaperKind.Codex);
            // Order is adults first (children sort key 1), then by BornDay, then by ordinal Id.
            // The Id tie-break keeps rows from swapping between frames. The player and the dead
            // are left out.
            var members = C.State.Heroes
                .Where(x => x.ClanId == clan.Id && x.IsFamily && !x.IsPlayer && x.State != HeroState.Dead)
                .OrderBy(x => C.IsChild(x) ? 1 : 0).ThenBy(x => x.BornDay).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
            // The +1 counts the player, who is excluded from members.
            Ui.PanelHeading(rect, "Family", "The " + C.ClanSurname(clan) + " family",
                clan.Name + " · " + (members.Count + 1) + " living · a year is " + 84 + " days; children come of age at " + 18 + ".");

            var sideW = 560f;
            var left = new Rect(rect.x + 24, rect.y + 128, sideW, 540f);
            var spouse = C.SpouseOf(player);
            // The player is checked before the spouse. A ChildDueDay of 0 or more means a birth is
            // pending; a negative value means none.
            var pregnancyHolder = new[] { player, spouse }
                .FirstOrDefault(x => x != null && x.ChildDueDay >= 0);
            var due = pregnancyHolder == null ? "" :
                "A child is due in " + Math.Max(0, pregnancyHolder.ChildDueDay - C.State.Clock.Day) + " days. ";
            var heirs = C.HeirCandidates();
            var marriage = spouse == null
                ? "Unmarried. Court a lord or lady in the Keep wherever they're staying."
                : TabsBannerlord.Core.Content.Families.Noun(spouse.Sex, "Husband", "Wife", "Spouse") +
                    ": " + spouse.Name + " (" + C.HeroYears(spouse) + ")";
            // heirs[0] is the same candidate the succession screen crowns and highlights first.
            var pregnancy = due + (heirs.Count > 0 ? "Your heir if you died today: " + heirs[0].Name + "." :
                "Nobody could succeed you yet. Marry, or bring grown family into the clan.");
            var marriageTextWidth = left.width - 32f;
            var marriageHeight = Mathf.Max(22f, _label.CalcHeight(new GUIContent(marriage), marriageTextWidth));
            var pregnancyHeight = Mathf.Max(22f, _muted.CalcHeight(new GUIContent(pregnancy), marriageTextWidth));
            // The box grows with the wrapped text: 66 for the header, the marriage text, a 6 gap,
            // the pregnancy text and 10 of padding. With both texts at the 22 minimum it is 126
            // tall.
            var marriageBox = new Rect(left.x, left.y, left.width, 66f + marriageHeight + 6f + pregnancyHeight + 10f);
            Ui.Surface(marriageBox, false);
            Ui.Icon(new Rect(marriageBox.x + 14, marriageBox.y + 14, 30, 30), UiIcon.Crown);
            GUI.Label(new Rect(marriageBox.x + 56, marriageBox.y + 10, marriageBox.width - 70, 28), player.Name, _heading);
            GUI.Label(new Rect(marriageBox.x + 56, marriageBox.y + 38, marriageBox.width - 70, 22),
                AgeLine(player) + " · head of " + clan.Name, _small);
            // Narrow the text by 150 when married to leave room for the divorce button drawn at
            // xMax - 150.
            GUI.Label(new Rect(marriageBox.x + 16, marriageBox.y + 66, marriageTextWidth - (spouse != null ? 150 : 0), marriageHeight), marriage, _label);
            if (spouse != null) DrawDivorce(new Rect(marriageBox.xMax - 150, marriageBox.y + 60, 136, 32), spouse);
            var pregnancyY = marriageBox.y + 66f + marriageHeight + 6f;
            GUI.Label(new Rect(marriageBox.x + 16, pregnancyY,
                marriageTextWidth, pregnancyHeight), pregnancy, _muted);
            Ui.Hint(new Rect(marriageBox.x + 16, pregnancyY,
                marriageTextWidth, pregnancyHeight),
                "When you die, you pick an heir from the clan's grown family and play on as them. From about 50, old age can kill.");

            Ui.SectionLabel(new Rect(left.x, marriageBox.yMax + 16, left.width, 20), "Your family");
            var list = new Rect(left.x, marriageBox.yMax + 42, left.width, left.yMax - marriageBox.yMax - 42);
            // Content is at least as tall as the view so the scroll bar only appears when needed.
            // Each row takes 72 (66 plus a 6 gap), so 10 members need 720.
            Ui._familyListScroll = GUI.BeginScrollView(list, Ui._familyListScroll,
                new Rect(0, 0, list.width - 20, Math.Max(list.height, members.Count * 72f)));
            if (members.Count == 0)
                GUI.Label(new Rect(0, 4, list.width - 30, 60),
                    "No one else yet. Marry, and your children turn up here as they grow.", _muted);
            var inCare = C.EducationDue();
            for (var i = 0; i < members.Count; i++)
            {
                var m = members[i];
                var row = new Rect(0, i * 72, list.width - 24, 66);
                Ui.Surface(row, false);
                Ui.Icon(new Rect(row.x + 12, row.y + 18, 28, 28), C.IsChild(m) ? UiIcon.Chronicle : UiIcon.Hero,
                    m.State == HeroState.Captive ? Ui.Muted : (Color?)null);
                GUI.Label(new Rect(row.x + 52, row.y + 6, row.width - 200, 26), m.Name, _heading);
                var whereabouts = C.HeroWhereabouts(m, out _);
                GUI.Label(new Rect(row.x + 52, row.y + 34, row.width - 200, 26),
                    KinLabel(player, m) + " · " + AgeLine(m) + " · " + whereabouts, _small);
                Ui.Hint(new Rect(row.x, row.y, row.width - 150, row.height),
                    m.Name + "\n" + KinLabel(player, m) + ", " + AgeLine(m) + "\n" + whereabouts +
                    (C.SpouseOf(m) != null ? "\nMarried to " + C.SpouseOf(m).Name : ""));
                // A null Item1 means the member has no pending upbringing stage, so the row falls
                // through to the encyclopedia button.
                var waiting = inCare.FirstOrDefault(x => x.Item1.Id == m.Id);
                if (waiting.Item1 != null)
                {
                    if (Ui.IconButton(new Rect(row.xMax - 140, row.y + 13, 128, 40), UiIcon.Chronicle,
                            "Upbringing", m.Name + " is " + waiting.Item2.Age + ": choose how they're raised. Leave it, and it gets decided for them at the next step.", true, true))
                    { Ui._familyEducationChildId = m.Id; Ui._familyEducationStageId = waiting.Item2.StageId; }
                }
                else if (Ui.IconButton(new Rect(row.xMax - 52, row.y + 13, 40, 40), UiIcon.Book, "",
                             "Open " + m.Name + " in the encyclopedia"))
                {
                    Ui.OpenEncyclopedia(EncyclopediaLinks.For(EncyclopediaCategory.Heroes, m.Id));
                    // Opening the encyclopedia closes this screen instead of stacking on it.
                    Ui._familyOpen = false;
                }
            }
            GUI.EndScrollView();

            var right = new Rect(rect.x + 604, rect.y + 128, 552, 540f);
            var child = C.State.Heroes.Get(_familyEducationChildId);
            var stage = Families.EducationStage(_familyEducationStageId);
            // Show the upbringing choices only while the child and stage both resolve and the
            // first choice is still allowed. Otherwise the selection is cleared and the courtship
            // list takes the side panel. This reads Choices[0], so a stage needs at least one
            // choice.
            if (child != null && stage != null && C.EducationReason(child.Id, _familyEducationStageId, stage.Choices[0].Id).Length == 0)
                DrawFamilyEducation(right, child, stage);
            else { Ui._familyEducationStageId = Ui._familyEducationChildId = ""; DrawFamilySide(right); }
            Ui.PanelFeedback(new Rect(rect.x + 24, rect.yMax - 76, rect.width - 300, 30), "");
            Ui.PanelFooter(rect);
            var back = _familyOrigin == CampaignUi.FamilyOrigin.Realm ? "Back to clan" :
                _familyOrigin == CampaignUi.FamilyOrigin.Characters ? "Back to heroes" : "Return to map";
            if (Ui.IconButton(new Rect(rect.xMax - 234, rect.yMax - 64, 210, 44), UiIcon.Back, back,
                    "Close the family screen (F or Escape)", true, true)) CloseFamily();
        }

        void DrawDivorce(Rect r, Hero spouse)
        {
            var why = C.DivorceReason();
            // The button stays armed only for this spouse and for 6 seconds of unscaled time, so a
            // paused time scale doesn't stop the window. A click after that arms it again rather
            // than divorcing.
            var armed = _divorceArmed == spouse.Id && Time.unscaledTime - _divorceArmedAt < 6f;
            var hub = C.DivorceDestination(spouse);
            var detail = why.Length > 0 ? why :
                armed ? "Click again to divorce " + spouse.Name + "." :
                spouse.Name + " would return to " + (hub?.Name ?? "their family") + ", and " + (hub?.Name ?? "they") +
                    " would think less of you (relation −" + 20 +
                    "). Your children stay with you. Click twice.";
            if (!Ui.IconButton(r, armed ? UiIcon.Shield : UiIcon.Back, armed ? "Confirm" : "Divorce", detail, why.Length == 0, armed)) return;
            // first click arms, second click commits
            if (!armed) { _divorceArmed = spouse.Id; _divorceArmedAt = Time.unscaledTime; return; }
            // Disarm before committing, so a failed divorce doesn't leave the next click able to
            // confirm.
            _divorceArmed = "";
            Ui.CommandFeedback(C.Divorce());
        }

        internal void DrawFamilySide(Rect right)
        {
            var y = right.y;
            Ui.SectionLabel(new Rect(right.x, y, right.width, 20), "Courtships");
            var courtships = C.PlayerCourtships();
            var list = new Rect(right.x, y + 28, right.width, right.yMax - y - 28);
            Ui._familySideScroll = GUI.BeginScrollView(list, Ui._familySideScroll,
                new Rect(0, 0, list.width - 20, Math.Max(list.height, courtships.Count * 66f)));
            if (courtships.Count == 0)
                GUI.Label(new Rect(0, 4, list.width - 30, 90),
                    "None. Visit the Keep in a town or castle and talk to the unmarried lords and ladies there. Win their favour, then ask for their hand.", _muted);
            for (var i = 0; i < courtships.Count; i++)
            {
                // Courtships that name an unknown hero are skipped.
                var s = courtships[i]; var h = C.State.Heroes.Get(s.HeroId); if (h == null) continue;
                var row = new Rect(0, i * 66, list.width - 24, 60);
                Ui.Surface(row, false);
                Ui.Icon(new Rect(row.x + 12, row.y + 16, 26, 26), UiIcon.Heart);
                GUI.Label(new Rect(row.x + 50, row.y + 6, row.width - 60, 24), h.Name + " · " + C.State.Clans.Get(h.ClanId)?.Name, _label);
                var status = s.Refused
                    ? "Not interested in you until day " + (s.RefusedUntilDay + 1)
                    : !s.Won
                        ? "Favour " + s.Progress + " of " + 3 +
                            (s.Failures > 0 ? " · " + s.Failures + " poor conversation" + (s.Failures == 1 ? "" : "s") : "") + " · whereabouts: " + C.HeroWhereabouts(h, out _)
                        : "You've won them over. Ask for their hand where they're staying.";
                GUI.Label(new Rect(row.x + 50, row.y + 32, row.width - 60, 24), status, _small);
            }
            GUI.EndScrollView();
        }

        internal void DrawFamilyEducation(Rect right, Hero child, LifeStageDef stage)
        {
            Ui.SectionLabel(new Rect(right.x, right.y, right.width - 130, 20), child.Name + " · " + stage.Name);
            if (Ui.IconButton(new Rect(right.xMax - 120, right.y - 6, 120, 34), UiIcon.Back, "Back", "Decide later"))
            { Ui._familyEducationChildId = Ui._familyEducationStageId = ""; return; }
            // Rewrites the prompt from second to third person. Replace is case-sensitive, so
            // "Your" and "you" are handled separately.
            GUI.Label(new Rect(right.x, right.y + 28, right.width, 24), stage.Prompt.Replace("Your", "Their").Replace("you", "they"), _muted);
            var rowH = 74f;
            for (var i = 0; i < stage.Choices.Count; i++)
            {
                var c = stage.Choices[i];
                // Each choice takes 80 (74 plus a 6 gap), starting 60 below the heading.
                var r = new Rect(right.x, right.y + 60 + i * (rowH + 6), right.width, rowH);
                var gains = string.Join(", ", c.SkillBonuses.OrderByDescending(b => b.Value)
                    .Select(b => "+" + b.Value + " " + SkillDisplayName(b.Key)));
                // The empty-text button carries the click and the description tooltip, and the
                // labels are drawn over it. The selection is cleared after a choice whatever the
                // result.
                if (Ui.UiButton(r, new GUIContent("", c.Description), _button))
                { Ui.CommandFeedback(C.ChooseEducation(child.Id, stage.Id, c.Id)); Ui._familyEducationChildId = Ui._familyEducationStageId = ""; }
                GUI.Label(new Rect(r.x + 14, r.y + 8, r.width - 28, 24), c.Name, _heading);
                GUI.Label(new Rect(r.x + 14, r.y + 36, r.width - 28, 32), gains, _small);
            }
        }

        /// <summary>
        /// A null or empty key returns "" without calling Skills.Name.
        /// </summary>
        internal static string SkillDisplayName(string skill) => string.IsNullOrEmpty(skill) ? "" : Skills.Name(skill);
        internal void DrawKeepGate(Rect body, Settlement s, int nobles)
        {
            var card = new Rect(body.x, body.y, body.width, 220);
            Ui.Surface(card, false);
            Ui.Icon(new Rect(card.x + 20, card.y + 20, 32, 32), UiIcon.Castle, Ui.Brass);
            GUI.Label(new Rect(card.x + 66, card.y + 18, card.width - 86, 30), "The keep of " + s.Name, _heading);
            var owner = C.State.Clans.Get(s.OwnerClanId);
            GUI.Label(new Rect(card.x + 66, card.y + 48, card.width - 86, 22),
                (owner != null ? "Held by " + owner.Name + "." : "") + " Who is staying inside, you cannot tell from the gate.", _small);
            GUI.Label(new Rect(card.x + 20, card.y + 84, card.width - 40, 48),
                "The guards at the gate turn you away: only members of the realm that holds this " +
                    (s.Type == SettlementType.Town ? "town" : "castle") +
                    " may enter the keep. A purse of denars might change their minds for the rest of your visit.", _label);
            var cost = C.KeepBribeCost(s);
            var why = C.KeepBribeReason();
            if (Ui.IconButton(new Rect(card.x + 20, card.y + 148, 300, 44), UiIcon.Gold,
                    "Bribe the guards · " + cost.ToString("N0"),
                    why.Length > 0 ? why : "Pay " + cost.ToString("N0") + " denars to enter the keep until you leave " + s.Name + ".",
                    why.Length == 0, true)) Ui.CommandFeedback(C.BribeKeepGuards());
            // The reason is repeated beside the disabled button so it can be read without
            // hovering.
            if (why.Length > 0) GUI.Label(new Rect(card.x + 336, card.y + 158, card.width - 356, 30), why, _muted);
        }

        internal void DrawSettlementNobles(Rect body, Settlement s)
        {
            var player = C.State.PlayerHero;
            var nobles = C.NoblesHere();
            // Without keep access, only the gate card is drawn.
            if (!C.HasKeepAccess(s)) { DrawKeepGate(body, s, nobles.Count); return; }
            // tools: choose whose family to play matchmaker for, or court a lord/lady yourself here
            var matchable = C.MarriageableFamily();
            // Drop a matchmaking target who is no longer marriageable.
            if (_matchFor.Length > 0 && matchable.All(x => x.Id != _matchFor)) Ui._matchFor = "";
            Ui.SectionLabel(new Rect(body.x, body.y, 200, 20), "Find a match for");
            var tx = body.x;
            // "You" plus up to four marriageable members, so the row never overflows the panel
            foreach (var tool in new List<Hero> { null }.Concat(matchable.Take(4)))
            {
                var toolTitle = tool == null ? "You" : tool.Name;
                var toolDetail = tool == null
                    ? (C.SpouseOf(player) != null ? "You are married." : "Court a lord or lady yourself.")
                    : tool.Name + " (" + KinLabel(player, tool) + ", " + C.HeroYears(tool) + "). A wife joins her husband's clan: a daughter of your house leaves it, a son's bride joins it.";
                if (Ui.IconButton(new Rect(tx, body.y + 24, 200, 36), tool == null ? UiIcon.Crown : UiIcon.Hero,
                        toolTitle, toolDetail, true, (tool?.Id ?? "") == _matchFor)) Ui._matchFor = tool?.Id ?? "";
                // Each tool button is 200 wide with an 8 gap.
                tx += 208;
            }
            var list = new Rect(body.x, body.y + 74, body.width, body.height - 74);
            if (nobles.Count == 0)
            {
                GUI.Label(new Rect(list.x, list.y + 6, list.width, 60),
                    "No lords or ladies of other clans here right now. They come and go with their parties; spouses and grown children often wait at the clan's seat.", _muted);
                return;
            }
            // Each noble row takes 78 (72 plus a 6 gap).
            Ui._noblesScroll = GUI.BeginScrollView(list, Ui._noblesScroll, new Rect(0, 0, list.width - 20, nobles.Count * 78f));
            // An empty _matchFor means the player is the one marrying. A target that no longer
            // resolves is null, and the row then gets no marriage button.
            var marrying = _matchFor.Length == 0 ? player : C.State.Heroes.Get(_matchFor);
            for (var i = 0; i < nobles.Count; i++)
            {
                var h = nobles[i];
                var c = C.State.Clans.Get(h.ClanId);
                var row = new Rect(0, i * 78, list.width - 24, 72);
                Ui.Surface(row, false);
                Ui.Icon(new Rect(row.x + 12, row.y + 20, 28, 28), UiIcon.Hero, c != null ? Ui.CachedHex(c.Color) : (Color?)null);
                Ui.EncyclopediaName(new Rect(row.x + 52, row.y + 6, 430, 26),
                    h.Name, _heading, h.Id);
                var spouse = C.SpouseOf(h);
                var relation = C.ClanRelation(C.State.PlayerClanId, h.ClanId);
                GUI.Label(new Rect(row.x + 52, row.y + 34, 470, 34),
                    (h.Sex == HeroSex.Female ? "Lady" : "Lord") + " of " + (c?.Name ?? "no clan") +
                    " · " + C.HeroYears(h) + " · " + (spouse != null ? "Married to " + spouse.Name : "Unmarried") +
                    " · relation " + (relation > 0 ? "+" : "") + relation, _small);
                if (_matchFor.Length == 0)
                {
                    var st = C.CourtshipOf(h.Id);
                    var status = st == null ? "" : st.Refused ? "Lost interest" : st.Won ? "Won their favour" :
                        "Favour " + st.Progress + "/" + 3;
                    if (status.Length > 0) GUI.Label(new Rect(row.x + 530, row.y + 6, 140, 24), status, _small);
                    var why = C.TalkReason(h.Id);
                    if (Ui.IconButton(new Rect(row.xMax - 330, row.y + 16, 150, 40), UiIcon.Diplomacy, "Talk",
                            why.Length > 0 ? why :
                                "Talk with " + h.Name + ": pass the time, hear the news, or court them (" +
                                Families.CourtshipChance(player.Skill("charm"), relation).ToString("P0") + " chance a courting conversation goes well).",
                            why.Length == 0)) Ui.OpenConversation(h.Id);
                    var why2 = C.ProposeReason(h.Id);
                    if (Ui.IconButton(new Rect(row.xMax - 172, row.y + 16, 160, 40), UiIcon.Heart, "Ask for hand",
                            why2.Length > 0 ? why2 : "Marry " + h.Name + ". Marriage gift to " + c?.Name + ": " +
                                C.MarriageGiftFor(h).ToString("N0") + " denars. They join your clan and your party.",
                            why2.Length == 0, why2.Length == 0)) Ui.CommandFeedback(C.Propose(h.Id));
                }
                else if (marrying != null)
                {
                    var why3 = C.ArrangeReason(marrying.Id, h.Id);
                    if (Ui.IconButton(new Rect(row.xMax - 230, row.y + 16, 218, 40), UiIcon.Heart, "Arrange match",
                            why3.Length > 0 ? why3 : "Marry " + marrying.Name + " to " + h.Name + ". Marriage gift: " + C.MarriageGiftFor(h).ToString("N0") +
                                " denars. " + (marrying.Sex == HeroSex.Male ? h.Name + " joins your clan and your party." : marrying.Name + " joins " + c?.Name + "."),
                            why3.Length == 0, why3.Length == 0)) Ui.CommandFeedback(C.ArrangeMarriage(marrying.Id, h.Id));
                }
            }
            GUI.EndScrollView();
        }
        internal void DrawSuccession(float w, float height)
    {
        // Prefer the recorded deceased hero, then fall back to the current player hero.
        Ui.Dim(w,height); var r=Ui.Center(w,height,900,680); Ui.Document(r,PaperKind.Charter,UiSkin.Lapis); var dead=C.DeceasedPlayer??C.State.PlayerHero;
        // With the line ended the campaign is over, so only loading a save or leaving is offered.
        if(C.LineEnded)
        {
            Ui.PanelHeading(r,"SUCCESSION","Your line has ended",(dead?.Name??"Your character")+" has died at "+(dead==null?0:C.HeroYears(dead))+", and nobody of your family is left to carry on "+(C.State.PlayerClan?.Name??"your clan")+".");
            GUI.Label(new Rect(r.x+24,r.y+150,r.width-48,120),"The campaign is over. Load an earlier save, or start again from the campaign menu. Next time, marry and have children (family screen, F) so someone can carry on.",_label);
            Ui.PanelFooter(r);
            // The save name is prefilled with the active slot.
            if(Ui.IconButton(new Rect(r.x+24,r.yMax-64,260,44),UiIcon.Load,"Load a save","Choose a save to load",true,false)) { Ui._saveName=_p.ActiveSlot; Ui._saveOpen=true; }
            if(Ui.IconButton(new Rect(r.xMax-284,r.yMax-64,260,44),UiIcon.Back,"Campaign menu","Leave this campaign",true,true)) Ui.OpenStartScreen();
            return;
        }
        // "old age" reads "of old age"; any other cause is appended as written.
        Ui.PanelHeading(r,"SUCCESSION","Choose your heir",(dead?.Name??"Your character")+" has died"+(string.IsNullOrEmpty(dead?.DeathCause)?"":dead.DeathCause=="old age"?" of old age":" "+dead.DeathCause)+" at "+(dead==null?0:C.HeroYears(dead))+". Who leads "+(C.State.PlayerClan?.Name??"your clan")+" now? You carry on as them.");
        var candidates=C.HeirCandidates();
        var list=new Rect(r.x+24,r.y+136,r.width-48,r.height-136-96);
        Ui._heirScroll=GUI.BeginScrollView(list,Ui._heirScroll,new Rect(0,0,list.width-20,candidates.Count*92));
        for(int i=0;i<candidates.Count;i++)
        {
            var h=candidates[i]; var row=new Rect(0,i*92,list.width-24,84); Ui.Surface(row,false);
            // The first candidate gets the crown and is the highlighted default.
            Ui.Icon(new Rect(row.x+14,row.y+26,30,30),i==0?UiIcon.Crown:UiIcon.Hero);
            GUI.Label(new Rect(row.x+58,row.y+8,row.width-300,28),h.Name,_heading);
            var k=dead==null?"":KinLabel(dead,h);
            GUI.Label(new Rect(row.x+58,row.y+36,row.width-300,22),k+" · "+AgeLine(h)+" · "+C.HeroWhereabouts(h,out _),_small);
            var skills=string.Join(" · ",h.Skills.OrderByDescending(x=>x.Value).Take(3).Select(x=>SkillDisplayName(x.Key)+" "+x.Value));
            GUI.Label(new Rect(row.x+58,row.y+58,row.width-300,22),skills,_small);
            var why=C.HeirReason(h.Id);
            // Split takes the first word of the name; a name without a space is used whole.
            if(Ui.IconButton(new Rect(row.xMax-220,row.y+20,204,44),UiIcon.Crown,"Carry on as "+h.Name.Split(' ')[0],why.Length>0?why:h.Name+" becomes your character and the head of your clan, and takes command of your warband.",why.Length==0,i==0&&why.Length==0))
            {
                var res=C.ChooseHeir(h.Id); Ui.CommandFeedback(res);
                // Only on success are the views reset, so nothing still points at the dead
                // character, and the camera recentres on the new one.
                if(res.Ok) { Ui.ResetCharacterView(); ResetFamilyView(); Ui._selected=""; Ui.CenterOnPlayer(); }
            }
        }
        GUI.EndScrollView();
        GUI.Label(new Rect(r.x+24,r.yMax-82,r.width-48,60),"Your heir keeps their own skills. The warband, treasury, fiefs, horses and your gear stay with the clan. A prisoner can only be chosen if nobody else in the family is free.",_muted);
    }
        internal void DrawPlayerSexPrompt(float w, float h)
        {
            Ui.Dim(w, h);
            var r = Ui.Center(w, h, 640, 300);
            Ui.Document(r, PaperKind.Missive);
            var player = C.State.PlayerHero;
            // This reads the player hero without a null check; PlayerSexPromptOpen only checks the
            // campaign.
            Ui.PanelHeading(r, "Families", "Is " + player.Name + " a man or a woman?",
                "Families are on: marriage, children and heirs. Your TABS unit doesn't change.");
            // Both answers get the same emphasis, so neither is offered as the default.
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 76, 280, 48), UiIcon.Hero, "A man", "Your character is a man.", true, true))
            { Ui.CommandFeedback(C.SetPlayerSex(HeroSex.Male)); }
            if (Ui.IconButton(new Rect(r.xMax - 304, r.yMax - 76, 280, 48), UiIcon.Hero, "A woman", "Your character is a woman.", true, true))
            { Ui.CommandFeedback(C.SetPlayerSex(HeroSex.Female)); }
        }
    }
}
