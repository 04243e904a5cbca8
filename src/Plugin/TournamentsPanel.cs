/*
 * Draws the campaign's tournament window and the HUD of a tournament match with Unity's
 * immediate-mode GUI, so every method runs again each frame and keeps only scroll positions and
 * view flags between frames. DrawTournamentPanel picks one view: the running bracket, an unseen
 * result, the leaderboard or the town's arena offer. It draws that view, then the host's name
 * prompt over it. All game data is read from the host's Campaign, and every action goes through a
 * Campaign or plugin command whose result is passed to the host's feedback line. Most buttons
 * first ask the campaign for a reason string: an empty reason enables the button, and a non-empty
 * one disables it and becomes its tooltip. The open and withdraw-confirm flags live on the host,
 * so this class writes them through Ui and reads them through the forwarding properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>The tournament panel and the tournament HUD: the town's arena, the bracket with bets, the
    /// stands for a spectated match, the result and the leaderboard.</summary>
    internal sealed class TournamentsPanel
    {
        /// <summary>
        /// The campaign clock counts in minutes, and Days and Left turn a span of minutes into days
        /// and hours with these.
        /// </summary>
        private const long MinutesPerDay = 1440, MinutesPerHour = 60;
        /// <summary>
        /// The cap on bets in one round. It sets the shown "x / 150" figure and also the stake of
        /// the third bet button, which bets whatever is still allowed.
        /// </summary>
        private const long RoundBetLimit = 150;

        /// <summary>
        /// The host window that owns the campaign, the styles, the plugin and the shared tournament
        /// flags this panel reads and writes.
        /// </summary>
        private readonly CampaignUi Ui;
        /// <summary>
        /// Switches the arena view to the leaderboard. CloseTournament clears it, so the window
        /// always reopens on the arena.
        /// </summary>
        private bool _leaderboard;
        /// <summary>
        /// Scroll position of the heard-of list. IMGUI hands it back each frame, so it must live in
        /// a field to persist.
        /// </summary>
        private Vector2 _heardScroll;

        internal TournamentsPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// These properties read through to the host on every access, so the panel never holds its
        /// own copy of the campaign, the styles or the flags. The two flag properties are read-only
        /// here, and all writes go to Ui directly.
        /// </summary>
        private Campaign C => Ui.C;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _muted => Ui._muted;
        private BannerlordPlugin _p => Ui._p;
        private GUIStyle _small => Ui._small;
        private bool _tournamentOpen => Ui._tournamentOpen;
        private bool _tournamentWithdrawConfirm => Ui._tournamentWithdrawConfirm;

        /// <summary>
        /// The window stays up while its flag is set, while the player is entered in a tournament,
        /// or while a result is still unseen. So closing only hides it once there is no running
        /// tournament and the result has been marked seen.
        /// </summary>
        internal bool TournamentPanelOpen => C != null && (_tournamentOpen || C.PlayerTournament != null
            || (C.State.Tournaments?.LastResult is { Seen: false }));

        /// <summary>
        /// Resets the withdraw confirmation, the scroll and any leftover feedback so each opening
        /// starts clean.
        /// </summary>
        internal void OpenTournament()
        {
            Ui._tournamentOpen = true;
            Ui._tournamentWithdrawConfirm = false;
            Ui._tournamentScroll = Vector2.zero;
            Ui._panelFeedback = "";
            Ui._panelFeedbackUntil = 0f;
        }

        /// <summary>
        /// Marking the result seen here is what lets TournamentPanelOpen turn false after the
        /// result screen's Continue.
        /// </summary>
        internal void CloseTournament()
        {
            _leaderboard = false;
            Ui._tournamentOpen = false;
            Ui._tournamentWithdrawConfirm = false;
            // Null-conditional because the host may have no campaign when the window is closed.
            C?.MarkTournamentResultSeen();
        }

        /// <summary>"today" or "in 2 days", for when a tournament is held.</summary>
        internal static string Days(long minutes)
        {
            // Rounds up to whole days, then clamps a past end time to zero. For example, 1500
            // minutes gives (1500 + 1439) / 1440 = 2, and 1000 minutes gives 1.
            long days = Math.Max(0, (minutes + MinutesPerDay - 1) / MinutesPerDay);
            // Only more than one day gets the "in N days" wording, so a day count of 1 or 0 reads
            // "today".
            return days > 1 ? "in " + days + " days" : "today";
        }

        /// <summary>The icon for a prize: a horse, an ability, or a sword for a weapon.</summary>
        internal UiIcon PrizeIcon(TournamentPrizeState prize) => prize.Kind switch
        {
            TournamentPrizeKind.Horse => UiIcon.Horse,
            TournamentPrizeKind.Ability => UiIcon.Upgrade,
            _ => UiIcon.Sword
        };

        /// <summary>Everything a player needs to see a prize before signing up.</summary>
        internal string PrizeDetail(TournamentPrizeState prize)
        {
            // The weapon and horse cases read their own payloads. The default branch covers the
            // ability prize and any other kind.
            switch (prize.Kind)
            {
                case TournamentPrizeKind.Weapon:
                {
                    CraftedWeaponState weapon = prize.Weapon;
                    // The class definition supplies the display name and the Thrown flag that
                    // decides whether ranged or melee heroes can use it.
                    WeaponClassDef def = Smithing.ClassDef(weapon.Class);
                    return "A forged " + def.Name.ToLowerInvariant() + " · tier " + weapon.Tier
                        + " · worth " + prize.Value.ToString("N0") + " denars. "
                        + (def.Thrown ? "Ranged heroes can wield it." : "Melee heroes can wield it.");
                }
                case TournamentPrizeKind.Horse:
                {
                    HorseState horse = prize.Horse;
                    // The training level, taken from the horse's experience, indexes TrainingNames
                    // to give the level's name.
                    int level = Horses.TrainingLevel(horse.Experience);
                    // Age is measured against the current campaign day, so the same horse reads
                    // older in later days.
                    return "A " + Horses.AgeYears(horse, C.State.Clock.Day).ToString("0") + "-year-old "
                        + Campaign.HorseQuality(horse).ToLowerInvariant() + " " + C.BreedName(horse)
                        + " (" + Horses.TrainingNames[level].ToLowerInvariant() + ") · worth "
                        + prize.Value.ToString("N0") + " denars. It joins your herd.";
                }
                default:
                    return "A special ability from the TABS unit creator. The winner learns it and can "
                        + "switch it on in the Gear tab.";
            }
        }

        /// <summary>
        /// The views are exclusive, and their order sets priority: a running tournament beats an
        /// unseen result, which beats the leaderboard, which beats the arena offer.
        /// </summary>
        internal void DrawTournamentPanel(float w, float h)
        {
            // The name prompt takes its input before the panel and is drawn over it at the end.
            Ui.HandleNamePromptInput(w, h);
            // The screen is dimmed, then a 1180 by 780 proclamation is centred, and every view
            // lays itself out inside that rect.
            Ui.Dim(w, h);
            Rect r = Ui.Center(w, h, 1180, 780);
            Ui.Document(r, PaperKind.Proclamation, UiSkin.Vermilion);
            TournamentResultState result = C.State.Tournaments?.LastResult;
            TournamentState playerTournament = C.PlayerTournament;
            if (playerTournament != null) DrawTournamentRun(r, playerTournament);
            else if (result is { Seen: false }) DrawTournamentResult(r, result);

            // The leaderboard is one panel under the tournament window's own frame: the same Close as the
            // arena, with Back for returning to it instead of a second close.
            else if (_leaderboard) DrawLeaderboard(r);
            else DrawTournamentOffer(r);

            // Drawn last, over whichever view is showing.
            Ui.DrawNamePrompt(w, h);
        }

        // ---------------------------------------------------------------------------- tournament bracket

        internal void DrawFighterNames(TournamentRunState run, IEnumerable<int> ids, Rect r, GUIStyle style)
        {
            // Names are laid out left to right along one line, with " & " between them. A name is
            // cut to the space left, and drawing stops once nothing fits.
            float x = r.x;
            bool first = true;
            foreach (int id in ids)
            {
                if (!first)
                {
                    // The separator is measured with the same style so names stay flush after it.
                    float sepw = style.CalcSize(new GUIContent(" & ")).x;
                    GUI.Label(new Rect(x, r.y, sepw, r.height), " & ", style);
                    x += sepw;
                }
                first = false;
                TournamentFighterState fighter = C.TournamentFighter(run, id);
                // The code treats fighter id 1 as the player throughout. A missing fighter shows
                // as "?".
                string name = id == 1 ? "You" : fighter?.Name ?? "?";
                // The name gets its measured width plus 2 px, capped at what is left of the rect.
                // A zero or negative cap ends the line.
                float nw = Mathf.Min(r.xMax - x, style.CalcSize(new GUIContent(name)).x + 2f);
                if (nw <= 0f) break;
                Rect nr = new Rect(x, r.y, nw, r.height);
                // Only fighters backed by a hero get a clickable encyclopedia link. The player and
                // plain local fighters are plain labels.
                if (id != 1 && FighterHero(fighter) != null) Ui.EncyclopediaName(nr, name, style, fighter.HeroId);
                else GUI.Label(nr, name, style);
                x += nw;
            }
        }

        /// <summary>The hero behind a fighter, if any.</summary>
        internal Hero FighterHero(TournamentFighterState fighter) =>
            string.IsNullOrEmpty(fighter?.HeroId) ? null : C.State.Heroes.Get(fighter.HeroId);

        /// <summary>The arena of the town you are in: its tournament and who enters it, then the
        /// tournaments you have heard of.</summary>
        internal void DrawTournamentOffer(Rect r)
        {
            // An empty id is used when the party is not in a settlement. The tournament is only
            // looked up when a town is found.
            string townId = C.State.PlayerParty?.CurrentSettlementId ?? "";
            Settlement town = C.State.Settlements.Get(townId);
            TournamentState tournament = town == null ? null : C.TournamentAt(town.Id);

            Ui.PanelHeading(r, "Arena" + (town == null ? "" : " · " + town.Name),
                tournament == null ? "No tournament in " + (town?.Name ?? "this town") : "The " + town.Name + " tournament",
                tournament == null ? "The arena is quiet."
                    : "Sixteen fighters: three rounds of two against two, then a one-on-one final. You "
                      + "fight every match yourself, in control of your hero. Nobody is killed or wounded.");
            // Content starts 132 px down, under the panel heading, with 24 px margins on both
            // sides.
            float x = r.x + 24, y = r.y + 132, width = r.width - 48;
            if (tournament != null)
            {
                // The current one first: the town's own tournament and who else is here to enter.
                Rect tournamentPanel = new Rect(x, y, 640, 150);
                Ui.Surface(tournamentPanel);
                Ui.Icon(new Rect(tournamentPanel.x + 16, tournamentPanel.y + 18, 36, 36), PrizeIcon(tournament.Prize), Ui.Brass);
                Ui.SectionLabel(new Rect(tournamentPanel.x + 66, tournamentPanel.y + 12, 400, 18), "Prize");
                GUI.Label(new Rect(tournamentPanel.x + 66, tournamentPanel.y + 32, tournamentPanel.width - 82, 30),
                    Capitalise(tournament.Prize.Name), _heading);
                GUI.Label(new Rect(tournamentPanel.x + 66, tournamentPanel.y + 66, tournamentPanel.width - 82, 50),
                    PrizeDetail(tournament.Prize), _small);
                // The time left to the tournament's end minute is shown as a day count by Days.
                Ui.IconValue(new Rect(tournamentPanel.x + 66, tournamentPanel.y + 116, 260, 26), UiIcon.Clock,
                    "Held " + Days(tournament.EndMinute - C.State.Clock.Minute),
                    "If you haven't entered by then, they hold it without you.", Ui.Muted);
                Ui.IconValue(new Rect(tournamentPanel.x + 340, tournamentPanel.y + 116, 280, 26), UiIcon.Crown,
                    "+3 renown to the winner",
                    "Winning also raises your clan's renown.", Ui.Muted);
                (int companions, int lords) = C.TournamentEntrantPreview(town.Id);
                Rect entrantsPanel = new Rect(x + 656, y, width - 656, 150);
                Ui.Surface(entrantsPanel);
                Ui.SectionLabel(new Rect(entrantsPanel.x + 16, entrantsPanel.y + 12, entrantsPanel.width - 32, 18), "Entrants");
                // The tournament has sixteen fighters including the player, so locals fill the
                // remaining fifteen places. For example, 2 companions and 1 lord leave 12 local
                // fighters.
                int locals = 15 - companions - lords;
                string entrants = "You" + (companions > 0 ? "\n" + companions + " of your companion" + (companions == 1 ? "" : "s") : "")
                    + (lords > 0 ? "\n" + lords + " lord" + (lords == 1 ? "" : "s") + " staying in " + town.Name : "")
                    + "\n" + locals + " local fighter" + (locals == 1 ? "" : "s");
                GUI.Label(new Rect(entrantsPanel.x + 16, entrantsPanel.y + 34, entrantsPanel.width - 32, 110), entrants, _label);

                // An empty reason means the player may join. Otherwise the reason disables the
                // button, serves as its tooltip and is shown next to it.
                string joinReason = C.TournamentJoinReason(town.Id);
                if (Ui.IconButton(new Rect(x, y + 166, 320, 46), UiIcon.Sword, "Enter the tournament", joinReason.Length == 0
                    ? "Sign up. You stay in " + town.Name + " until you win, lose or withdraw."
                    : joinReason, joinReason.Length == 0, primary: true))
                {
                    Ui.CommandFeedback(C.JoinTournament(town.Id));
                }
                if (joinReason.Length > 0) GUI.Label(new Rect(x + 336, y + 176, width - 336, 30), joinReason, _small);
                // Moves the heard-of list below the 150 px prize panel, the 46 px button and the
                // gaps between them.
                y += 232;
            }

            // The list gets the space down to 100 px above the window bottom, leaving room for the
            // feedback line and footer buttons.
            DrawHeardTournaments(new Rect(x, y, width, r.yMax - 100 - y), town);

            Ui.PanelFeedback(new Rect(x, r.yMax - 92, width, 24));
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 210, 44), UiIcon.Crown, "Leaderboard",
                "Who has won the most tournaments.", true)) _leaderboard = true;
            if (Ui.IconButton(new Rect(r.xMax - 234, r.yMax - 64, 210, 44), UiIcon.Close, "Close", "Back to the town.", true)) CloseTournament();
        }

        internal void DrawLeaderboard(Rect r)
        {
            Settlement town = C.State.Settlements.Get(C.State.PlayerParty?.CurrentSettlementId ?? "");
            Ui.PanelHeading(r, "Arena" + (town == null ? "" : " · " + town.Name), "Tournament leaderboard",
                "Tournament wins across the realms. Lords and wanderers bring their record with them; yours "
                + "starts at none.");
            // The board comes pre-ordered from the campaign, and the player's index in it decides
            // whether an extra row is needed.
            List<KeyValuePair<Hero, int>> board = C.TournamentLeaderboard();
            string you = C.State.PlayerHeroId;
            int yourRank = board.FindIndex(e => e.Key.Id == you);
            float x = r.x + 24, y = r.y + 132, width = r.width - 48;
            GUI.Label(new Rect(x + 12, y, 60, 22), "Rank", _eyebrow);
            GUI.Label(new Rect(x + 80, y, 400, 22), "Name", _eyebrow);
            GUI.Label(new Rect(x + 500, y, 360, 22), "Clan", _eyebrow);
            GUI.Label(new Rect(x + width - 112, y, 100, 22), "Wins", _eyebrow);
            y += 26;
            // At most the first fifteen entries are shown, ranked from 1.
            for (int i = 0; i < Mathf.Min(15, board.Count); i++) Row(i + 1, board[i].Key, board[i].Value);
            // When the player is missing from the board or ranks below fifteenth, their own row is
            // added after an 8 px gap. A missing player shows the rank as "—" with 0 wins, and
            // otherwise shows their real rank and wins.
            if (yourRank < 0 || yourRank >= 15)
            {
                y += 8;
                Hero hero = C.State.PlayerHero;
                if (hero != null) Row(yourRank < 0 ? 0 : yourRank + 1, hero, yourRank < 0 ? 0 : board[yourRank].Value);
            }
            Ui.PanelFeedback(new Rect(x, r.yMax - 92, width, 24));
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 210, 44), UiIcon.Back, "Arena", "Back to the arena.", true)) _leaderboard = false;
            if (Ui.IconButton(new Rect(r.xMax - 234, r.yMax - 64, 210, 44), UiIcon.Close, "Close", "Back to the town.", true)) CloseTournament();

            // This local function captures x, width, you and y. Each call advances y by 30, so
            // successive rows stack without the caller tracking the position.
            void Row(int rank, Hero hero, int wins)
            {
                Rect row = new Rect(x, y, width, 27);
                bool mine = hero.Id == you;
                Ui.Surface(row, mine);
                if (mine) Ui.Outline(row, Ui.Brass);
                GUI.Label(new Rect(row.x + 12, row.y + 2, 60, 24), rank > 0 ? rank + "." : "—", _label);
                if (mine) GUI.Label(new Rect(row.x + 80, row.y + 2, 400, 24), "You (" + hero.Name + ")", _label);
                else Ui.EncyclopediaName(new Rect(row.x + 80, row.y + 2, Mathf.Min(400, _label.CalcSize(new GUIContent(hero.Name)).x + 2), 24), hero.Name, _label, hero.Id);
                // A clan that cannot be found shows as an empty cell.
                GUI.Label(new Rect(row.x + 500, row.y + 2, 360, 24), C.State.Clans.Get(hero.ClanId)?.Name ?? "", _small);
                GUI.Label(new Rect(row.x + width - 112, row.y + 2, 100, 24), wins.ToString(), _heading);
                y += 30;
            }
        }

        /// <summary>Tournaments you've heard about, with how long is left before each is held.</summary>
        internal void DrawHeardTournaments(Rect r, Settlement here)
        {
            // The list is copied once per frame so its count and indexing stay consistent during
            // the loop.
            List<TournamentState> heard = C.HeardTournaments.ToList();
            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 18), "Tournaments you have heard of");
            if (heard.Count == 0)
            {
                GUI.Label(new Rect(r.x, r.y + 26, r.width, 44),
                    "None yet. Ask people for news: when someone mentions a tournament, it is kept here until it's held.", _small);
                return;
            }
            Rect scroll = new Rect(r.x, r.y + 26, r.width, r.height - 26);
            // Rows are 36 px apart. When they overflow the view, 18 px are taken off the row width
            // for the vertical scrollbar. For example, 10 tournaments need 360 px.
            float inner = r.width - (heard.Count * 36 > scroll.height ? 18 : 0);
            // The content is at least as tall as the view, so a short list does not scroll.
            _heardScroll = GUI.BeginScrollView(scroll, _heardScroll, new Rect(0, 0, inner, Mathf.Max(scroll.height, heard.Count * 36)));
            for (int i = 0; i < heard.Count; i++)
            {
                TournamentState heardTournament = heard[i];
                Settlement heardTown = C.State.Settlements.Get(heardTournament.TownId);
                Rect row = new Rect(0, i * 36, inner, 32);
                Ui.Surface(row);
                Ui.Icon(new Rect(row.x + 10, row.y + 5, 22, 22), PrizeIcon(heardTournament.Prize), Ui.Brass);
                // A town that cannot be found falls back to its id. The tournament at the player's
                // own town gets "(here)".
                string name = (heardTown?.Name ?? heardTournament.TownId) + (here != null && here.Id == heardTournament.TownId ? " (here)" : "");
                GUI.Label(new Rect(row.x + 42, row.y + 3, 250, 28), name, _label);
                GUI.Label(new Rect(row.x + 300, row.y + 3, row.width - 560, 28), Capitalise(heardTournament.Prize?.Name ?? ""), _small);
                // The hint covers the prize column, so hovering the prize name shows its full
                // detail. A missing prize gives an empty hint.
                Ui.Hint(new Rect(row.x + 300, row.y, row.width - 560, row.height),
                    heardTournament.Prize == null ? "" : Capitalise(heardTournament.Prize.Name) + "\n" + PrizeDetail(heardTournament.Prize));
                Ui.IconValue(new Rect(row.xMax - 250, row.y + 3, 240, 26), UiIcon.Clock, Left(heardTournament.EndMinute - C.State.Clock.Minute),
                    "Time left before it's held" + (heardTown == null ? "" : " in " + heardTown.Name) + ". Be there and enter before then.", Ui.Muted);
            }
            GUI.EndScrollView();
        }

        internal static string Left(long minutes)
        {
            // A zero or negative span means the end minute has been reached.
            if (minutes <= 0) return "Being held now";
            long days = minutes / MinutesPerDay, hours = minutes % MinutesPerDay / MinutesPerHour;
            // Under a day only hours are shown, with at least 1. For example, 150 minutes gives
            // days 0 and hours 2, which reads "2 hours left".
            if (days == 0) return Math.Max(1, hours) + (hours <= 1 ? " hour" : " hours") + " left";
            // From three days on, or when the hours come out even, only days are shown. For
            // example, 3000 minutes is 2 days and 2 hours, and 5000 minutes reads "3 days left".
            return (days >= 3 || hours == 0 ? days + (days == 1 ? " day" : " days") : days + (days == 1 ? " day " : " days ") + hours + (hours == 1 ? " hour" : " hours")) + " left";
        }

        /// <summary>
        /// An empty or null string gives "". Otherwise only the first character is upper-cased.
        /// </summary>
        internal static string Capitalise(string text) => string.IsNullOrEmpty(text) ? "" : char.ToUpperInvariant(text[0]) + text.Substring(1);

        internal void DrawTournamentRun(Rect r, TournamentState t)
        {
            TournamentRunState run = t.Run;
            Settlement town = C.State.Settlements.Get(t.TownId);
            // The round is clamped so it always indexes a name in RoundNames, even once the run's
            // round has moved past the last one.
            int round = Math.Min(run.Round, Tournaments.Rounds - 1);
            Ui.PanelHeading(r, "Tournament · " + town?.Name, Tournaments.RoundNames[round], "Prize: " + t.Prize.Name);

            float x = r.x + 24, y = r.y + 132;
            float column = 176;
            // Each round gets a 176 px column, 8 px apart. Rounds whose matches are not yet drawn
            // show a placeholder instead.
            for (int rd = 0; rd < Tournaments.Rounds; rd++)
            {
                float cx = x + rd * (column + 8);
                Ui.SectionLabel(new Rect(cx, y, column, 18), Tournaments.RoundNames[rd]);
                List<TournamentMatchState> matches = run.Matches.Where(m => m.Round == rd).ToList();
                if (matches.Count == 0) { GUI.Label(new Rect(cx, y + 26, column, 22), "Not drawn yet", _muted); continue; }
                // Box height comes from the first match's team sizes: 4 px padding, 20 px per
                // fighter, 16 px for "vs" and spare space. For 2 against 2 that is 24 + 20 × 4 =
                // 104 px, and for the one-on-one final 64 px.
                float boxHeight = 24 + 20 * (matches[0].TeamA.Count + matches[0].TeamB.Count);
                for (int i = 0; i < matches.Count; i++)
                {
                    TournamentMatchState m = matches[i];
                    Rect box = new Rect(cx, y + 24 + i * (boxHeight + 10), column, boxHeight);
                    Ui.Surface(box);
                    // The player's own match is outlined in brass.
                    if (m.TeamA.Contains(1) || m.TeamB.Contains(1)) Ui.Outline(box, Ui.Brass);
                    float yy = box.y + 4;
                    // Winner 0 means team A won and 1 means team B won. Any other value leaves
                    // both teams undecided and uncoloured.
                    DrawTeam(run, m.TeamA, m.Winner == 0, m.Winner == 1, box.x + 8, ref yy, column - 16);
                    GUI.Label(new Rect(box.x + 8, yy, column - 16, 16), "vs", _eyebrow);
                    yy += 16;
                    DrawTeam(run, m.TeamB, m.Winner == 1, m.Winner == 0, box.x + 8, ref yy, column - 16);
                }
            }

            // The right-hand panel starts 760 px into the window and runs down to the footer area.
            Rect panel = new Rect(r.x + 760, y, r.width - 784, r.yMax - 100 - y);
            Ui.Surface(panel);
            float px = panel.x + 16, pw = panel.width - 32, py = panel.y + 12;
            TournamentFighterState you = C.TournamentFighter(run, 1);
            TournamentMatchState match = C.PlayerMatch(run);
            Ui.SectionLabel(new Rect(px, py, pw, 18), "Your match");
            py += 24;
            // Spectating takes priority. Otherwise, a missing, eliminated or unmatched player is
            // told they are out, and only a player with a live match gets bets and the fight
            // button.
            if (run.Spectating)
            {
                DrawTournamentStands(run, px, py, pw);
            }
            else if (you == null || you.Eliminated || match == null)
            {
                GUI.Label(new Rect(px, py, pw, 50), "You are out of the tournament.", _label);
            }
            else
            {
                // The player's side is found by looking for id 1 in team A, and the other team is
                // the rival.
                bool youAreA = match.TeamA.Contains(1);
                List<int> your = youAreA ? match.TeamA : match.TeamB;
                List<int> rival = youAreA ? match.TeamB : match.TeamA;
                DrawFighterNames(run, your, new Rect(px, py, pw, 24), _heading);
                py += 26;
                // The player's own unit is left out of their team's unit line, while the rival
                // line lists every fighter.
                GUI.Label(new Rect(px, py, pw, 22), string.Join(" & ", your.Where(id => id != 1).Select(id => FighterUnit(run, id))), _small);
                py += 24;
                GUI.Label(new Rect(px, py, pw, 20), "against", _eyebrow);
                py += 20;
                DrawFighterNames(run, rival, new Rect(px, py, pw, 24), _heading);
                py += 26;
                GUI.Label(new Rect(px, py, pw, 22), string.Join(" & ", rival.Select(id => FighterUnit(run, id))), _small);
                py += 32;

                Ui.Divider(px, py, pw);
                py += 10;
                Ui.SectionLabel(new Rect(px, py, pw, 18), "Bets on winning the tournament");
                py += 24;
                Ui.IconValue(new Rect(px, py, pw, 24), UiIcon.Gold, run.Odds.ToString("0.0", CultureInfo.InvariantCulture) + " to 1",
                    "Odds on you winning the whole tournament, from your chances against the fighters still in. "
                    + "They shorten as you go through.");
                py += 28;
                Ui.IconValue(new Rect(px, py, pw, 24), UiIcon.Gold, "This round " + run.BetThisRound + " / " + RoundBetLimit,
                    "Up to " + RoundBetLimit + " denars a round, as in Bannerlord. Bets are paid only if "
                    + "you win the tournament.");
                py += 28;
                Ui.IconValue(new Rect(px, py, pw, 24), UiIcon.Crown, "Staked " + run.BetTotal.ToString("N0") + " · paid if you win " + run.BetPayout.ToString("N0"),
                    "Lose any match before the final and every bet is lost.");
                py += 32;

                // What is still allowed this round. Each stake is clamped into 0 to left. For
                // example, after 120 denars this round, left is 30, so the buttons stake 25, 30
                // and 30.
                long left = RoundBetLimit - run.BetThisRound;
                float between = (pw - 16) / 3;
                long[] stakes = { 25, 50, left };
                string[] labels = { "Bet 25", "Bet 50", "Bet " + Math.Max(0, left) };
                for (int i = 0; i < 3; i++)
                {
                    long stake = Math.Min(stakes[i], Math.Max(0, left));
                    // The campaign checks each stake, such as gold or a zero stake, and a
                    // non-empty reason disables that button.
                    string reason = C.TournamentBetReason(stake);
                    if (Ui.IconButton(new Rect(px + i * (between + 8), py, between, 36), UiIcon.Gold, labels[i],
                        reason.Length == 0 ? "Stake " + stake + " denars at " + run.Odds.ToString("0.0", CultureInfo.InvariantCulture) + " to 1."
                        : reason, reason.Length == 0)) Ui.CommandFeedback(C.PlaceTournamentBet(stake));
                }
                py += 50;

                string fightReason = C.TournamentFightReason();
                if (Ui.IconButton(new Rect(px, py, pw, 48), UiIcon.Sword, "Fight your match",
                    fightReason.Length == 0
                    ? "Into the arena. You play your hero the whole match with normal TABS controls; abilities are on TABS's ability key. The match ends when one team is down."
                    : fightReason, fightReason.Length == 0, primary: true))
                {
                    // Starting a match drops any half-confirmed withdrawal.
                    Ui._tournamentWithdrawConfirm = false;
                    // A failed launch shows the plugin's notice as failed feedback, but only when
                    // the plugin left one.
                    if (!_p.LaunchTournamentMatch() && !string.IsNullOrEmpty(_p.Notice)) Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
                    // Stops drawing the rest of the panel in the frame the match is launched.
                    return;
                }
            }
            // The plugin's notice is passed to the feedback line, with an empty string when there
            // is none.
            Ui.PanelFeedback(new Rect(r.x + 24, r.yMax - 92, r.width - 48, 24), _p.Notice ?? "");
            Ui.PanelFooter(r);

            string withdrawReason = C.TournamentWithdrawReason();
            // A spectator leaves the stands with one click. A fighter withdraws in two steps
            // because withdrawing loses their bets.
            if (run.Spectating)
            {
                if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 260, 44), UiIcon.Retreat, "Leave the stands",
                    withdrawReason.Length > 0 ? withdrawReason : "Stop watching. The rest of the tournament is decided at once and you see who won.",
                    withdrawReason.Length == 0)) Ui.CommandFeedback(C.WithdrawFromTournament());
            }
            else if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 260, 44), UiIcon.Retreat, _tournamentWithdrawConfirm ? "Confirm withdrawal" : "Withdraw",
                withdrawReason.Length > 0 ? withdrawReason
                : "Leave the tournament. The rest is decided without you and your bets are lost.",
                withdrawReason.Length == 0, danger: _tournamentWithdrawConfirm))
            {
                // The first click only arms the confirmation, which turns the button into a danger
                // button labelled "Confirm withdrawal". The second click withdraws and disarms it.
                if (!_tournamentWithdrawConfirm) Ui._tournamentWithdrawConfirm = true;
                else
                {
                    Ui._tournamentWithdrawConfirm = false;
                    Ui.CommandFeedback(C.WithdrawFromTournament());
                }
            }
        }

        /// <summary>While the tournament runs its other matches without you: the next one to watch, or
        /// skipping it.</summary>
        internal void DrawTournamentStands(TournamentRunState run, float px, float py, float pw)
        {
            GUI.Label(new Rect(px, py, pw, 44), "You are out, but you can watch the rest of the tournament from the stands.", _label);
            py += 52;
            // With no match ready to watch, only the waiting line is shown, and the watch and skip
            // buttons are hidden.
            TournamentMatchState next = C.NextSpectatorMatch(run);
            if (next == null)
            {
                GUI.Label(new Rect(px, py, pw, 24), "Waiting for the next round.", _muted);
                return;
            }
            Ui.SectionLabel(new Rect(px, py, pw, 18), "Next match");
            py += 24;
            DrawFighterNames(run, next.TeamA, new Rect(px, py, pw, 24), _heading);
            py += 26;
            GUI.Label(new Rect(px, py, pw, 22), string.Join(" & ", next.TeamA.Select(id => FighterUnit(run, id))), _small);
            py += 24;
            GUI.Label(new Rect(px, py, pw, 20), "against", _eyebrow);
            py += 20;
            DrawFighterNames(run, next.TeamB, new Rect(px, py, pw, 24), _heading);
            py += 26;
            GUI.Label(new Rect(px, py, pw, 22), string.Join(" & ", next.TeamB.Select(id => FighterUnit(run, id))), _small);
            py += 36;

            // The watch button uses the same launch as the fight button, and the campaign's reason
            // gates it.
            string watchReason = C.TournamentWatchReason();
            if (Ui.IconButton(new Rect(px, py, pw, 48), UiIcon.Play, "Watch this match",
                watchReason.Length == 0 ? "Watch from the arena. You can't control anyone, but the camera's free."
                : watchReason, watchReason.Length == 0, primary: true))
            {
                // Same failure handling as the fight button: the plugin's notice becomes failed
                // feedback, and drawing stops for this frame.
                if (!_p.LaunchTournamentMatch() && !string.IsNullOrEmpty(_p.Notice)) Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
                return;
            }
            py += 56;
            // Skipping needs no check: the button is always enabled.
            if (Ui.IconButton(new Rect(px, py, pw, 40), UiIcon.Fast, "Skip this match", "Decide this match at once, without watching it.", true))
                Ui.CommandFeedback(C.SkipSpectatorMatch());
        }

        /// <summary>One fighter's unit, marked when the fighter is a lord or a companion.</summary>
        internal string FighterUnit(TournamentRunState run, int id)
        {
            TournamentFighterState fighter = C.TournamentFighter(run, id);
            if (fighter == null) return "";
            // A unit with no definition falls back to its raw id.
            string name = C.UnitDef(fighter.UnitId)?.Name ?? fighter.UnitId;
            // Only lords and companions are marked, and other fighters show just their unit name.
            return fighter.Kind == TournamentFighterKind.Lord ? name + " (lord)"
                : fighter.Kind == TournamentFighterKind.Companion ? name + " (companion)" : name;
        }

        internal void DrawTeam(TournamentRunState run, List<int> team, bool won, bool lost, float x, ref float y, float width)
        {
            foreach (int id in team)
            {
                TournamentFighterState f = C.TournamentFighter(run, id);
                bool you = id == 1;
                Color save = GUI.color;
                // The tint is brass for the player, muted for the losing team and paper otherwise.
                // It is saved first and restored before the hint is drawn.
                GUI.color = you ? Ui.Brass : lost ? Ui.Muted : Ui.Paper;
                string name = you ? "You" : f?.Name ?? "?";
                // Heroes get a clickable name measured to its text, and the hint fills the rest of
                // the line so it does not cover the link.
                if (!you && FighterHero(f) != null)
                {
                    float nw = Mathf.Min(width, _small.CalcSize(new GUIContent(name)).x + 2);
                    Ui.EncyclopediaName(new Rect(x, y, nw, 20), name, _small, f.HeroId);
                    GUI.color = save;
                    // The hint's width is clamped at zero when the name takes the whole width.
                    Ui.Hint(new Rect(x + nw, y, Math.Max(0, width - nw), 20), f?.Name + " · " + FighterUnit(run, id));
                }
                else
                {
                    GUI.Label(new Rect(x, y, width, 20), name, _small);
                    GUI.color = save;
                    Ui.Hint(new Rect(x, y, width, 20), f?.Name + " · " + FighterUnit(run, id));
                }
                // y is passed by reference, so the caller continues drawing 20 px below the last
                // fighter.
                y += 20;
            }
        }

        internal void DrawTournamentResult(Rect r, TournamentResultState result)
        {
            Ui.PanelHeading(r, "Tournament · " + result.TownName,
                result.PlayerWon ? "You are the champion of " + result.TownName + "!" : result.WinnerName + " won the tournament",
                "Prize: " + result.PrizeName);
            float x = r.x + 24, y = r.y + 136, width = r.width - 48;
            // Three equal cards share the width, with two 16 px gaps between them.
            float card = (width - 32) / 3;
            // Renown is shown only when the player's clan won, and a dash otherwise.
            Ui.IconStatCard(new Rect(x, y, card, 86), UiIcon.Crown, result.ClanWon ? "+" + result.Renown.ToString("0") : "—", "Renown",
                "A tournament win raises the winner's clan renown.");
            Ui.IconStatCard(new Rect(x + card + 16, y, card, 86), UiIcon.Gold, result.BetTotal.ToString("N0"), "Staked", "Denars you bet on yourself.");
            Ui.IconStatCard(new Rect(x + 2 * (card + 16), y, card, 86), UiIcon.Gold, result.BetPaid.ToString("N0"), "Bets paid", "Winnings from your bets.");
            y += 106;
            // Each result line gets 32 px, so the prize hint below moves down with the number of
            // lines.
            foreach (string line in result.Lines) { GUI.Label(new Rect(x, y, width, 30), line, _label); y += 32; }
            if (result.ClanWon)
            {
                y += 8;
                // Where the prize actually went: an ability is switched on in Gear, not left in a bag.
                GUI.Label(new Rect(x, y, width, 48), result.PrizeName.StartsWith("the special ability", StringComparison.Ordinal)
                    ? "Switch abilities on or off in H → Your heroes → Gear → Abilities."
                    : "Find the prize in your party's bag (H → Gear) or your herd (J).", _muted);
            }
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.xMax - 234, r.yMax - 64, 210, 44), UiIcon.Check, "Continue", "Back to the town.", true, primary: true)) CloseTournament();
        }

        /// <summary>The HUD of a tournament match: the round and both teams, a line on your controls, the
        /// choice when the fighting stalls, and the result card at the end.</summary>
        internal void DrawTournamentHud(BattleSession b, float w, float h)
        {
            // Once the match is over, only the feed and a summary card are drawn. Continue hands
            // control back to the plugin, and the early return skips the rest of the HUD.
            if (b.Phase == BattlePhase.Results)
            {
                Ui.DrawBattleFeed(b, w, h);
                Rect card = new Rect(w / 2 - 380, h - 260, 760, 120);
                Ui.Document(card, PaperKind.Note);
                GUI.Label(new Rect(card.x + 20, card.y + 12, 720, 60), b.TournamentSummary, _label);
                if (Ui.IconButton(new Rect(card.x + 250, card.y + 70, 260, 40), UiIcon.Map, "Continue (Tab)",
                    "Back to the tournament.", true, primary: true)) _p.ReturnFromBattle();
                return;
            }
            BattleSide player = b.Plan.PlayerSide;
            // The rival side is found by flipping the enum value, so this relies on the two battle
            // sides being 0 and 1.
            BattleSide rival = (BattleSide)(1 - (int)player);
            bool spectating = b.IsSpectatedMatch;

            // Both teams, spelled out the way the bracket shows them: your team against theirs.
            Rect top = new Rect(w / 2 - 520, 8, 1040, 56);
            Ui.Board(top, true);
            TournamentState tournament = C.PlayerTournament;
            // Without a player tournament the heading falls back to "Tournament". Otherwise the
            // round index is clamped as in the bracket.
            string roundName = tournament == null ? "Tournament" : Tournaments.RoundNames[Math.Min(tournament.Run.Round, Tournaments.Rounds - 1)];
            GUI.Label(new Rect(top.x + 12, top.y + 4, 220, 22), roundName, _eyebrow);
            DrawHudTeam(b.TournamentFighters(player), new Rect(top.x + 12, top.y + 26, 500, 26));
            GUI.Label(new Rect(top.x + 520, top.y + 4, 120, 22), spectating ? "Against" : "Opponents", _eyebrow);
            DrawHudTeam(b.TournamentFighters(rival), new Rect(top.x + 520, top.y + 26, 508, 26));

            Rect roundLine = new Rect(10, h - 64, 760, 54);
            Ui.Board(roundLine, true);
            // The one line that tells you what controls you have right now.
            GUI.Label(new Rect(roundLine.x + 12, roundLine.y + 6, 736, 44),
                spectating ? "You are watching from the stands. Move the camera freely; the winners go through to the next round."
                : b.TournamentHeroDown ? "You are down. Watch the rest of the match: if your team wins, you go through."
                : "You play your hero with normal TABS controls; abilities are on TABS's ability key. No switching to another fighter.",
                _small);

            // The battle feed is drawn before the stalemate card, so the card appears on top of
            // it.
            Ui.DrawBattleFeed(b, w, h);

            // A stalled match: keep fighting, or yield it (watching, the judges decide instead).
            if (b.StalemateChoicePending)
            {
                // The card only appears while the battle session has a stalemate choice pending,
                // and either button settles that choice through the session.
                Rect card = Ui.Center(w, h, 640, 170);
                Ui.Document(card, PaperKind.Note);
                GUI.Label(new Rect(card.x + 20, card.y + 14, 600, 70), "The fighting has stalled.", _label);
                if (Ui.IconButton(new Rect(card.x + 20, card.y + 104, 280, 44), UiIcon.Play, "Keep fighting",
                    "Continue the match.", true)) b.KeepWaiting();
                // The same button yields for a fighter, and for a spectator it lets the judges
                // decide. Only the label and hint change, while the call stays
                // YieldTournamentMatch.
                if (Ui.IconButton(new Rect(card.x + 340, card.y + 104, 280, 44), UiIcon.Flag, spectating ? "Let the judges decide" : "Yield the match",
                    spectating ? "The team with more fighters standing wins." : "Your team concedes this match.", true, danger: true))
                    b.YieldTournamentMatch();
            }
        }

        /// <summary>A team on one line: the player is named "You", and fighters who are down are marked.</summary>
        internal void DrawHudTeam(IEnumerable<(string name, bool standing, bool youHere)> team, Rect r)
        {
            float x = r.x;
            foreach ((string name, bool standing, bool youHere) in team)
            {
                Color save = GUI.color;
                // Fighters who are down are muted whatever their side. Among fighters still
                // standing, the player is brass and others are paper.
                GUI.color = standing ? youHere ? Ui.Brass : Ui.Paper : Ui.Muted;
                string text = (youHere ? "You" : name) + (standing ? "" : " (down)");
                // Each entry is its measured text plus 18 px, cut to the room left. Once no room
                // is left the rest of the team is dropped, and entries are 6 px apart.
                float w = Mathf.Min(r.xMax - x, _small.CalcSize(new GUIContent(text)).x + 18);
                if (w <= 0) break;
                GUI.Label(new Rect(x, r.y, w, r.height), text, _small);
                GUI.color = save;
                x += w + 6;
            }
        }
    }
}
