namespace TabsBannerlord.Plugin;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TabsBannerlord.Core;
    using TabsBannerlord.Core.Campaign;
    using TabsBannerlord.Core.Content;
    using TabsBannerlord.Core.State;
    using UnityEngine;

    /// <summary>
    /// Bandit hideouts: storming one. This file owns the assault dialog and the
    /// hideout-specific selection rows; the shared chrome comes from CampaignUi.
    /// </summary>
internal sealed class HideoutsPanel
{
    /// <summary>
    /// All assault and selection state lives on the host; the properties below only forward to it,
    /// so this panel holds no state of its own.
    /// </summary>
    private readonly CampaignUi Ui;

    internal HideoutsPanel(CampaignUi host) { Ui = host; }

    private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
    private GUIStyle _heading => Ui._heading;
    private string _hideoutAssaultId => Ui._hideoutAssaultId;
    private List<string> _hideoutHeroes => Ui._hideoutHeroes;
    private SortedDictionary<string, int> _hideoutSquad => Ui._hideoutSquad;
    private GUIStyle _label => Ui._label;
    private GUIStyle _small => Ui._small;
    private string _storyId => Ui._storyId;
    private string _storyKind => Ui._storyKind;

    /// <summary>
    /// An empty id means the dialog is closed. OpenHideoutAssault turns a null id into an empty
    /// one, so Length is always safe here.
    /// </summary>
    internal bool HideoutAssaultOpen => _hideoutAssaultId.Length > 0;

        /// <summary>
        /// The hideout rows in the selection panel: what is known of the gang
        /// inside, or when the camp was abandoned.
        /// </summary>
        internal float DrawHideoutSelection(Settlement s, float x, float y, float bw)
        {
            // The record may be null for a camp that has never been cleared, so each use checks it
            // first.
            HideoutRecord record = C.Hideout(s.Id);
            if (s.HideoutActive)
            {
                Ui.SelectionValue(x, ref y, bw, UiIcon.Party, C.HideoutGangEstimate(s.Id),
                    "What your scouts can tell of the gang at home. Scouting 30 and 60 tell more.");
                if (record != null && record.TimesCleared > 0)
                {
                    Ui.SelectionValue(x, ref y, bw, UiIcon.Clock,
                        "Cleared " + record.TimesCleared.ToString() + (record.TimesCleared == 1 ? " time" : " times"),
                        "Gangs move back into empty camps after four to six weeks.");
                }
            }
            else
            {
                // Shows ResettleDay + 1: a ResettleDay of 41 reads "until about day 42". A
                // negative day shows just "Abandoned".
                Ui.SelectionValue(x, ref y, bw, UiIcon.Clock,
                    "Abandoned" + (record != null && record.ResettleDay >= 0
                        ? " until about day " + (record.ResettleDay + 1).ToString() : ""),
                    "Nobody holds this camp now. A new gang will move in before long.");
            }

            Settlement where = C.HideoutHere();
            bool here = where != null && where.Id == s.Id;
            string problem = C.HideoutAssaultReason(s.Id);
            // Here, or at an abandoned camp, the button stays visible but disabled while
            // HideoutAssaultReason gives a reason.
            if (here || !s.HideoutActive)
            {
                // From here the assault button itself is the call to action.
                if (Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Sword, "Attack the hideout",
                        problem.Length > 0 ? problem : "Pick a squad (at most " + C.HideoutSquadLimit().ToString() + ") and lead it into the camp.",
                        problem.Length == 0, true))
                {
                    OpenHideoutAssault(s.Id);
                }
            }
            else if (Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Map, "Travel there",
                         "Go to " + s.Name + " to assault it.", true, true))
            {
                Ui.NotifyCommand(C.MoveTo(s.Position));
            }
            // 38 for the button plus 12 spacing.
            return y + 50f;
        }

        /// <summary>
        /// Who storms the hideout: troops and heroes from your party, starting
        /// from the suggested squad.
        /// </summary>
        /// <param name="settlementId">The hideout settlement id.</param>
        internal void OpenHideoutAssault(string settlementId)
        {
            // The id is set first, then the old squad, heroes and scroll are reset before the
            // suggestion is copied in.
            Ui._hideoutAssaultId = settlementId ?? "";
            _hideoutSquad.Clear();
            _hideoutHeroes.Clear();
            Ui._hideoutScroll = Vector2.zero;
            System.Collections.Generic.SortedDictionary<string, int> troops;
            System.Collections.Generic.List<string> heroes;
            // The suggestion replaces any earlier choice, which is why "Best squad" just reopens
            // the dialog.
            C.SuggestHideoutSquad(out troops, out heroes);
            foreach (var kind in troops) _hideoutSquad[kind.Key] = kind.Value;
            _hideoutHeroes.AddRange(heroes);
        }

        internal void CloseHideoutAssault() { Ui._hideoutAssaultId = ""; }

        internal void DrawHideoutAssault(float w, float h)
        {
            Settlement s = C.State.Settlements.Get(_hideoutAssaultId);
            if (s == null)
            {
                // The hideout no longer exists, so the dialog closes instead of drawing.
                CloseHideoutAssault();
                return;
            }

            Ui.Dim(w, h);
            Rect dialog = Ui.Center(w, h, 820f, 680f);
            Ui.Document(dialog, PaperKind.Muster);
            Ui.PanelHeading(dialog, "BANDIT HIDEOUT", "Assault " + s.Name, C.HideoutGangEstimate(s.Id));

            Party p = C.State.PlayerParty;
            int limit = C.HideoutSquadLimit();
            // Heroes count toward the limit just like troops. Going over only mutes the counter;
            // HideoutSquadReason decides whether the attack is blocked.
            int chosen = _hideoutSquad.Values.Sum() + _hideoutHeroes.Count;
            Ui.IconValue(new Rect(dialog.x + 24f, dialog.y + 126f, 380f, 28f), UiIcon.Party,
                "Squad " + chosen.ToString() + " / " + limit.ToString(),
                "At most 8, +2 for each clan tier, +1 for every 30 Tactics (up to 24). The rest of your party waits outside.",
                chosen > limit ? Ui.Muted : (Color?)null);
            if (Ui.IconButton(new Rect(dialog.xMax - 404f, dialog.y + 120f, 184f, 38f), UiIcon.Check,
                    "Best squad", "Your fit heroes, then your strongest troops, up to the limit.", true, false))
            {
                OpenHideoutAssault(s.Id);
            }
            if (Ui.IconButton(new Rect(dialog.xMax - 208f, dialog.y + 120f, 184f, 38f), UiIcon.Close,
                    "Nobody", "Clear the squad.", true, false))
            {
                _hideoutSquad.Clear();
                _hideoutHeroes.Clear();
            }

            // Heroes first, then troop kinds with a stepper per stack.
            var heroRows = p.Troops.Heroes
                .Select(id => C.State.Heroes.Get(id)).Where(x => x != null)
                .OrderBy(x => x.IsPlayer ? 0 : 1)
                .ThenBy(x => x.Name, StringComparer.Ordinal).ToList();
            // Only stacks with fit men get a row: highest tier first, with unknown units treated
            // as tier 1.
            var troopRows = p.Troops.Stacks.Where(x => x.Healthy > 0)
                .OrderByDescending(x => C.UnitDef(x.UnitId)?.Tier ?? 1)
                .ThenBy(x => x.UnitId, StringComparer.Ordinal).ToList();

            // 150 is left below the list for the reason text, feedback and footer buttons.
            var box = new Rect(dialog.x + 24f, dialog.y + 170f, dialog.width - 48f, dialog.height - 170f - 150f);
            const float row = 44f;
            Ui._hideoutScroll = GUI.BeginScrollView(box, Ui._hideoutScroll,
                new Rect(0f, 0f, box.width - 24f, Math.Max(box.height, (heroRows.Count + troopRows.Count) * row)));
            float ry = 0f;
            float rw = box.width - 24f;
            foreach (var hero in heroRows)
            {
                var area = new Rect(0f, ry, rw, row - 6f);
                Ui.Surface(area, false);
                bool fit = hero.CanFight;
                bool picked = _hideoutHeroes.Contains(hero.Id);
                Ui.Icon(new Rect(10f, ry + 7f, 24f, 24f), UiIcon.Hero, fit ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(44f, ry + 8f, rw - 260f, 24f), hero.Name + (hero.IsPlayer ? " (you)" : ""), _label);
                // The button is disabled for unfit heroes, so only fit heroes can be toggled here.
                if (Ui.IconButton(new Rect(rw - 190f, ry + 3f, 180f, 32f),
                        picked ? UiIcon.Check : UiIcon.Search, picked ? "Goes in" : "Stays out",
                        fit ? "Click to change." : hero.Name + " is too hurt to fight.", fit, picked))
                {
                    if (picked) _hideoutHeroes.Remove(hero.Id);
                    else _hideoutHeroes.Add(hero.Id);
                }
                ry += row;
            }
            foreach (var stack in troopRows)
            {
                UnitDef def = C.UnitDef(stack.UnitId);
                var area = new Rect(0f, ry, rw, row - 6f);
                Ui.Surface(area, false);
                // A unit with no entry counts as 0 chosen.
                int have = _hideoutSquad.TryGetValue(stack.UnitId, out int n) ? n : 0;
                Ui.Icon(new Rect(10f, ry + 7f, 24f, 24f), Ui.UnitIcon(stack.UnitId), have > 0 ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(44f, ry + 8f, rw - 330f, 24f),
                    (def?.Name ?? stack.UnitId) + " · tier " + (def?.Tier ?? 1) + " · " + stack.Healthy + " fit", _label);
                if (Ui.Button(new Rect(rw - 300f, ry + 3f, 44f, 32f), "−", have > 0)) SetSquad(stack.UnitId, have - 1);
                GUI.Label(new Rect(rw - 250f, ry + 8f, 60f, 24f), have.ToString(), _heading);
                // "+" and "All" are disabled once the count reaches the stack's fit men.
                if (Ui.Button(new Rect(rw - 190f, ry + 3f, 44f, 32f), "+", have < stack.Healthy)) SetSquad(stack.UnitId, have + 1);
                if (Ui.Button(new Rect(rw - 140f, ry + 3f, 130f, 32f), "All " + stack.Healthy, have < stack.Healthy)) SetSquad(stack.UnitId, stack.Healthy);
                ry += row;
            }
            GUI.EndScrollView();

            string blocked = C.HideoutAssaultReason(s.Id);
            // The squad is only checked when the hideout itself can be assaulted; the same text
            // also gates the Attack button.
            if (blocked.Length == 0) blocked = C.HideoutSquadReason(_hideoutSquad, _hideoutHeroes);
            GUI.Label(new Rect(dialog.x + 24f, dialog.yMax - 140f, dialog.width - 48f, 46f),
                blocked.Length > 0 ? blocked
                    : "Only the squad fights. Beat the gang and the chief steps out; you then choose how to finish it.", _small);
            Ui.PanelFeedback(new Rect(dialog.x + 24f, dialog.yMax - 106f, dialog.width - 48f, 22f), "");
            Ui.PanelFooter(dialog);
            if (Ui.IconButton(new Rect(dialog.x + 24f, dialog.yMax - 64f, 200f, 44f), UiIcon.Back, "Cancel",
                    "Back to the map. [Escape]", true, false))
            {
                CloseHideoutAssault();
                // Stops drawing so the Attack button is not handled in the same frame after
                // closing.
                return;
            }
            if (Ui.IconButton(new Rect(dialog.xMax - 264f, dialog.yMax - 64f, 240f, 44f), UiIcon.Sword, "Attack",
                    blocked.Length > 0 ? blocked : "Lead the squad in.", blocked.Length == 0, true))
            {
                CommandResult outcome = C.StartHideoutAssault(s.Id, _hideoutSquad, _hideoutHeroes);
                // On failure the dialog stays open with the current squad and shows why.
                if (outcome.Ok) CloseHideoutAssault();
                else Ui.CommandFeedback(outcome);
            }
        }

        internal void SetSquad(string unitId, int n)
        {
            // Zero or less removes the key, so the squad never holds empty entries and Sum stays a
            // true head count.
            if (n <= 0) _hideoutSquad.Remove(unitId);
            else _hideoutSquad[unitId] = n;
        }

        /// <summary>
        /// When a hideout chief is pending, opens the hideout story for it,
        /// unless that story is already showing.
        /// </summary>
        internal void ShowHideoutChief()
        {
            // Works even when there is no campaign; a null pending id reads as empty.
            string id = C?.HideoutChiefPending ?? "";
            if (id.Length <= 0)
            {
                return;
            }
            // Skips reopening a story that is already showing, so repeated calls do not reset it.
            if (_storyKind == "hideout" && _storyId == id)
            {
                return;
            }
            Ui.OpenStory("hideout", id);
        }
}
