/*
 * Runs an interactive tutorial over the campaign state. A static table of chapters holds steps,
 * and each step can carry three delegates: a Check that completes it, a Mark that records baseline
 * values when it starts, and a Target that returns a settlement id for the map. The player's
 * progress lives in the saved TutorialState: the chosen chapters, the done chapters, the current
 * chapter and step, baseline marks and received signals. StartTutorial and the navigation methods
 * all go through Begin, which resets the per-step data. Game code reports UI actions through
 * TutorialSignal and calls UpdateTutorial repeatedly; that call first stamps the step as done and
 * advances on the following call. View turns the state into the instruction card, and every state
 * change calls State.Touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>The interactive tutorial.  Chapters walk the player through
    /// the game one idea at a time; each step has a test that the game itself makes
    /// true, so it moves on by itself.</summary>
    internal sealed class TutorialSystem
    {
        /// <summary>
        /// The host campaign. The State property reads C.State on every access rather than caching
        /// it, so it always reflects the state object the campaign holds at that moment.
        /// </summary>
        private readonly Campaign C;
        internal TutorialSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        /// <summary>The chapters, in order.  A step is complete when its Check is
        /// true; Mark runs when the step starts, to record what the check compares
        /// against.</summary>
        public static readonly IReadOnlyList<TutorialChapterDef> Chapters = BuildChapters();
        /// <summary>The chapter with this id, or null.</summary>
        public static TutorialChapterDef Chapter(string id) { return Chapters.FirstOrDefault(c => c.Id == id); }
        /// <summary>
        /// Chapter ids, also the keys that StartTutorial and saved state use. A few also serve as
        /// signal names (Arena, Family) and as mark keys (Horses, Quests), so renaming one changes
        /// what those steps listen for or record.
        /// </summary>
        public const string Basics = "basics";
        public const string Battle = "battle";
        public const string Siege = "siege";
        public const string Kingdom = "kingdom";
        public const string Arena = "arena";
        public const string Horses = "horses";
        public const string Smithing = "smithing";
        public const string Trade = "trade";
        public const string Clan = "clan";
        public const string Quests = "quests";
        public const string Family = "family";

        /// <summary>
        /// Builds one step. A step with no check never completes by itself, because StepComplete
        /// returns false, so the player has to press Next or Skip. A step with no mark records no
        /// baseline. The target returns a settlement id for Show on map. Practice carries a chapter
        /// id such as "battle" for a practice fight, or "" for none.
        /// </summary>
        static TutorialStepDef S(string id, string title, string text, string hint = "",
            Func<Campaign, TutorialState, bool> check = null,
            Action<Campaign, TutorialState> mark = null,
            Func<Campaign, string> target = null,
            string practice = "")
        {
            return new TutorialStepDef { Id = id, Title = title, Text = text, Hint = hint, Check = check, Mark = mark, Target = target, Practice = practice };
        }
        /// <summary>
        /// True when any of the names has been signalled since the current step began. Begin clears
        /// Signals, so a key pressed during an earlier step does not count.
        /// </summary>
        static bool Signal(TutorialState t, params string[] names) { return names.Any(n => t.Signals.Contains(n)); }
        /// <summary>
        /// Reads a baseline recorded by the step's Mark, or 0 when the key is missing. For example,
        /// if Mark threw before storing "troops", the recruit check compares the troop count
        /// against 0.
        /// </summary>
        static double M(TutorialState t, string key) { double v; return t.Marks.TryGetValue(key, out v) ? v : 0; }
        static Party Me(Campaign c) { return c.State.PlayerParty; }
        /// <summary>
        /// The settlement the player's party is inside. It is null when there is no party or the
        /// party is not in the InSettlement state.
        /// </summary>
        static Settlement Here(Campaign c) { return Me(c) != null && Me(c).State == PartyState.InSettlement ? c.State.Settlements.Get(Me(c).CurrentSettlementId) : null; }
        /// <summary>
        /// Id of the closest town whose owner clan is not hostile to the player clan and which
        /// passes the optional filter. Ties are broken by ordinal id order, so the result is
        /// repeatable: two towns both at distance 3.0, "town_b" and "town_a", give "town_a".
        /// Returns "" when there is no player party or no town qualifies.
        /// </summary>
        static string NearestTown(Campaign c, Func<Settlement, bool> where = null)
        {
            var p = Me(c);
            if (p == null) return "";
            var me = c.State.PlayerClan;
            return c.State.Settlements
                .Where(s => s.Type == TabsBannerlord.Core.Content.SettlementType.Town
                    && !c.State.AreHostile(me, c.State.Clans.Get(s.OwnerClanId))
                    && (where == null || where(s)))
                .OrderBy(s => Vec2.Distance(p.Position, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).Select(s => s.Id).FirstOrDefault() ?? "";
        }
        /// <summary>
        /// Total quantity across all cargo entries. It is 0 when the party or its cargo is null.
        /// </summary>
        static int Cargo(Campaign c) { return Me(c)?.Cargo?.Values.Sum() ?? 0; }

        /// <summary>
        /// Runs once to fill the static Chapters list. The order of the Add calls is the order
        /// StartTutorial sorts chosen chapters by, and the order the player meets them in.
        /// </summary>
        static List<TutorialChapterDef> BuildChapters()
        {
            var list = new List<TutorialChapterDef>();
            // Travel records the start position as marks x and y, and completes once the party is
            // more than 0.5 away from it or the player is travelling. Time completes when
            // Clock.Minute has moved at least 180 since the step began. Recruit and food compare
            // against counts recorded at step start; food needs a rise of more than 0.5, so a
            // supply of 4.0 needs more than 4.5. The remaining steps wait for UI signals, and
            // welcome has no check.
            list.Add(new TutorialChapterDef { Id = Basics, Name = "The basics", Icon = "Map",
                Summary = "Travelling, time, towns, recruiting, food, your party and saving.",
                Steps =
                {
                    S("welcome", "Welcome", "You lead a small warband and a clan of your own. Everything happens on this map: travel, trade, recruit, and fight when parties meet. This card shows what to try next. Do each thing and it moves on by itself, or press Skip. Minimise it with −, and change the parts you chose with Parts."),
                    S("travel", "Travel", "Right-click somewhere on the map to travel there; right-click a settlement to go in, or a party to go after it. Double right-click goes at fast speed. Wheel zooms, middle-drag or WASD pans, Q and E rotate, C centres on you.",
                        hint: "Right-click the map.", check: (c, t) => Me(c) != null && (Vec2.Distance(Me(c).Position, new Vec2(M(t, "x"), M(t, "y"))) > 0.5 || c.State.Player.Activity == PlayerActivity.Travelling),
                        mark: (c, t) => { t.Marks["x"] = Me(c).Position.X; t.Marks["y"] = Me(c).Position.Y; }),
                    S("time", "Time", "Time only moves while you let it: 1 is normal speed, 2 fast and Space pauses or resumes. Standing still, your party waits where it is. Menus pause it. Days pass, food is eaten and wages are paid at dawn.",
                        hint: "Press 1 or 2 and let a few hours pass.", check: (c, t) => c.State.Clock.Minute - t.StepStartMinute >= 180),
                    S("town", "Visit a town", "Towns have markets, taverns, an arena and a smithy. Right-click one to go in; its menu opens when you arrive. Show on map points you to the nearest friendly town.",
                        hint: "Go into a town.", check: (c, t) => Here(c)?.Type == TabsBannerlord.Core.Content.SettlementType.Town, target: c => NearestTown(c)),
                    S("recruit", "Recruit soldiers", "The Recruit tab lists volunteers from the town and its villages. Hire a few: they cost a fee and a daily wage, and better volunteers come with better relations with the notables.",
                        hint: "Recruit at least one soldier.", check: (c, t) => (Me(c)?.Troops.TotalTroops ?? 0) > M(t, "troops"), mark: (c, t) => t.Marks["troops"] = Me(c)?.Troops.TotalTroops ?? 0),
                    S("food", "Buy food", "Your party eats every day. Buy grain or other food at the market (Trade, I) before you run low; hungry soldiers lose morale and desert.",
                        hint: "Buy some food.", check: (c, t) => c.FoodSupply(Me(c)) > M(t, "food") + 0.5, mark: (c, t) => t.Marks["food"] = c.FoodSupply(Me(c))),
                    S("party", "Your party", "P opens your party: troops, their upgrades, prisoners and the roles your companions take (scout, surgeon, quartermaster, engineer).",
                        hint: "Press P.", check: (c, t) => Signal(t, "party")),
                    S("characters", "Characters and gear", "H opens your characters: skills, levels, equipment and companions. Pick a slot, then a weapon to compare it; the (i) button beside any weapon shows its full stats.",
                        hint: "Press H.", check: (c, t) => Signal(t, "characters")),
                    S("journal", "Journal and encyclopedia", "L opens the journal (quests, places you've found, events); N the encyclopedia, with every settlement, lord, clan, kingdom and troop, and a page for each of the game's ideas.",
                        hint: "Press L or N.", check: (c, t) => Signal(t, "journal", "encyclopedia")),
                    S("save", "Saving", "The game saves itself each day and before battles. Esc opens Save and Load for your own saves, and the game settings.",
                        hint: "Press Esc.", check: (c, t) => Signal(t, "save")),
                } });
            // Only the practice step completes by itself, when the "practice-battle" signal
            // arrives. Its Practice value "battle" is what View hands to the card.
            list.Add(new TutorialChapterDef { Id = TutorialSystem.Battle, Name = "Battles", Icon = "Sword",
                Summary = "Deploying, giving orders and fighting, with a practice battle.",
                Steps =
                {
                    S("encounter", "When parties meet", "Go after a party (right-click it) or be caught by one, and you meet. You can fight, talk, or try to leave. Fighting opens the battle in TABS: first you deploy, then it plays out with TABS's physics."),
                    S("deploy", "Deploying", "Choose who fights first, then Position troops. Click a troop or press 1–6 for its group (infantry, ranged, cavalry, support, monsters, siege), 0 for all. Pick a formation (line, shield wall, wedge…), set frontage and spacing, right-click to move them and Q/E to turn them. F1–F8 queue starting orders. Begin battle (Enter) starts it."),
                    S("orders", "Orders in battle", "The orders panel (bottom left) commands the selected groups: Hold F1, Attack F2, Move F3, Retreat F4, Charge F5, Advance F6, Fall back F7, Follow F8, Face F11. Formation and fire orders are there too. Backspace retreats everyone; T is slow motion. You can take over any of your soldiers the usual TABS way."),
                    S("practice", "A practice battle", "Try it: twenty of the Wardens against twenty Viking raiders, on a field of their own. Nothing in your campaign changes, and you come back here when it's over.",
                        hint: "Press Practice fight (or Skip).", check: (c, t) => Signal(t, "practice-battle"), practice: TutorialSystem.Battle),
                    S("after", "After a battle", "Win and you take prisoners and loot; the wounded recover with time (a good surgeon helps). Lose and you may be taken prisoner yourself. Your heroes are only knocked out, unless you turned on deaths in battle."),
                } });
            // As with battles, only the practice step has a check, on the "practice-siege" signal,
            // and its Practice value is "siege".
            list.Add(new TutorialChapterDef { Id = TutorialSystem.Siege, Name = "Sieges", Icon = "Siege",
                Summary = "Besieging castles and towns, siege engines, assaults and defence.",
                Steps =
                {
                    S("start", "Laying siege", "You can only besiege a castle or town of someone you are at war with. Take a party (or an army) to it and choose to besiege it: you make camp outside. The defenders live on their food; you on yours."),
                    S("camp", "The siege camp", "In camp your engineer builds rams, siege towers, ladders and artillery, which take days. Artillery wears the walls down. When you are ready, assault; or wait and let hunger do the work."),
                    S("assault", "The assault", "In the assault you deploy at the camp. Siege orders on the orders panel choose which way each group goes in: the ram, either tower, the ladders, breaches or the gate. Charge means storm now. Hold the gate or the walls' top and the place is yours."),
                    S("practice", "A practice siege", "Try storming a fortress: the Wardens attack walls held by Viking raiders. Nothing in your campaign changes, and you come back here when it's over.",
                        hint: "Press Practice siege (or Skip).", check: (c, t) => Signal(t, "practice-siege"), practice: TutorialSystem.Siege),
                    S("defend", "Defending", "When your own town or castle is besieged, garrison and militia defend it, and you can break in to help or attack the camp from outside. Walls (built in the Manage tab) make each section stronger."),
                } });
            // The mercenary step passes on Mercenary or Vassal service or on any kingdom id for
            // the player clan. A player who is already in a kingdom therefore completes it at
            // once. The renown and denar figures are concatenated into the text and are not
            // checked here.
            list.Add(new TutorialChapterDef { Id = Kingdom, Name = "Joining a kingdom", Icon = "Crown",
                Summary = "Kingdoms, mercenary service, vassalage and your own realm.",
                Steps =
                {
                    S("realm", "Clans and kingdoms", "You start as an independent clan. K opens your clan and the kingdoms: their wars, their lords and how they feel about you.",
                        hint: "Press K.", check: (c, t) => Signal(t, "realm")),
                    S("mercenary", "Serving for pay", "A kingdom will hire a landless clan as mercenaries. Talk to a lord of that kingdom (meet their party, or find them in a town or castle) and offer your service, or sign at their town. You are paid each day and share their wars.",
                        hint: "Become a mercenary or vassal of a kingdom (or Skip).",
                        check: (c, t) => c.State.ClanService?.Kind == ClanServiceKind.Mercenary || c.State.ClanService?.Kind == ClanServiceKind.Vassal || !String.IsNullOrEmpty(c.State.PlayerClan?.KingdomId)),
                    S("vassal", "Vassal and fiefs", "With " + 100 + " renown you can swear fealty as a vassal. Vassals vote in the council and can be given towns and castles, which pay taxes and have to be governed: the Manage tab sets policies, building and budgets."),
                    S("own", "A kingdom of your own", "An independent clan with " + 200 + " renown and " + 1000L + " denars can found a kingdom of its own (K). Other clans may join you; you make war and peace, and the council votes on policies."),
                } });
            // The find step points to the nearest friendly town with a tournament, and passes when
            // the player is inside a settlement that has one. The fight step passes when any
            // active tournament lists the player as a fighter, or when the player hero's win count
            // rises above the count recorded at start. With 2 recorded wins, a third is needed; a
            // missing entry records 0.
            list.Add(new TutorialChapterDef { Id = TutorialSystem.Arena, Name = "The arena", Icon = "Flag",
                Summary = "Tournaments, betting and prizes.",
                Steps =
                {
                    S("find", "Finding a tournament", "Towns hold tournaments from time to time; people in taverns tell you where. Show on map points you to the nearest one.",
                        hint: "Go to a town holding a tournament.", check: (c, t) => Here(c) != null && c.TournamentAt(Here(c).Id) != null, target: c => NearestTown(c, s => c.TournamentAt(s.Id) != null)),
                    S("enter", "Entering", "In the town, Arena opens the tournament: the prize, who is fighting and the rounds. Enter it to fight in the first round; your companions can enter too.",
                        hint: "Open the arena.", check: (c, t) => Signal(t, Arena)),
                    S("fight", "Fighting", "Each round is a small TABS battle in the arena. Win and you go on; lose and you are out, unhurt. You can bet on yourself before each round.",
                        hint: "Fight a round (or Skip).", check: (c, t) => (c.State.Tournaments?.Active?.Any(x => x.Run?.Fighters?.Any(f => f.Kind == TournamentFighterKind.Player) == true) == true)
                            || (c.State.Tournaments?.Wins?.TryGetValue(c.State.PlayerHero?.Id ?? "", out int wins) == true && wins > M(t, "wins")), mark: (c, t) => t.Marks["wins"] = c.State.Tournaments?.Wins?.TryGetValue(c.State.PlayerHero?.Id ?? "", out int w) == true ? w : 0),
                    S("prizes", "Prizes", "The winner takes the prize: a fine weapon, a horse, or a special ability for a hero (switch abilities on in their Abilities tab). Wins raise your renown."),
                } });
            // The buy step stores the clan horse count under the mark key "horses" and passes once
            // the count exceeds it. The ride step passes as soon as HeroRides reports the player
            // hero mounted, even if that was already true.
            list.Add(new TutorialChapterDef { Id = TutorialSystem.Horses, Name = "Horses", Icon = "Horse",
                Summary = "Buying horses, riding them, and breeding.",
                Steps =
                {
                    S("stable", "The stable", "J opens the stable: your clan's horses, who rides which, and horses for sale where you are.",
                        hint: "Press J.", check: (c, t) => Signal(t, "stable")),
                    S("buy", "Buying a horse", "Every town sells horses, and so do ranch villages (cheapest). Look at speed, manoeuvre, charge and temperament: a difficult horse needs a better rider.",
                        hint: "Buy a horse (or Skip).", check: (c, t) => c.ClanHorses().Count() > M(t, Horses), mark: (c, t) => t.Marks[Horses] = c.ClanHorses().Count(), target: c => NearestTown(c)),
                    S("ride", "Riding", "Give a horse to a hero in the stable. They ride it on the map (your party moves faster with mounts for everyone) and into field battles. Horses tire, can be hurt or killed, and grow fond of their riders.",
                        hint: "Put your hero on a horse (or Skip).", check: (c, t) => c.HeroRides(c.State.PlayerHero)),
                    S("stud", "Studs and breeding", "Buy a stud farm at a horse-ranch village. Horses can be kept there instead of in your herd, and a mare and a stallion there can be bred: the foal takes after both."),
                } });
            // The smithy step waits for the "smithy" signal. The forge step compares the number of
            // smithed weapons with the number recorded at step start, treating null as 0.
            list.Add(new TutorialChapterDef { Id = TutorialSystem.Smithing, Name = "Smithing", Icon = "Anvil",
                Summary = "Refining, forging your own weapons, orders and smelting.",
                Steps =
                {
                    S("smithy", "The smithy", "Every town has a smithy (Smithy in the town menu). Your heroes work there; each job costs stamina, which comes back with rest.",
                        hint: "Open a smithy.", check: (c, t) => Signal(t, "smithy"), target: c => NearestTown(c)),
                    S("refine", "Materials", "Refine hardwood into charcoal and iron ore into iron, or smelt weapons you don't want for their metal. Better metal makes better parts."),
                    S("forge", "Forging", "Choose a weapon type, then a part for each slot: blade, guard, grip and pommel (or head, shaft…). The stats show as you choose. Forging is a short game at the anvil: keep the heat up, strike on the mark, quench at the right moment.",
                        hint: "Forge a weapon (or Skip).", check: (c, t) => (c.State.Smithing?.Weapons?.Count ?? 0) > M(t, "weapons"), mark: (c, t) => t.Marks["weapons"] = c.State.Smithing?.Weapons?.Count ?? 0),
                    S("equip", "Using it", "Forged weapons go into your party's bag. Equip one in the characters screen (H), and its (i) button shows its stats. Smiths' orders in each town pay for weapons made to measure."),
                } });
            list.Add(new TutorialChapterDef { Id = Trade, Name = "Trade and caravans", Icon = "Trade",
                Summary = "Buying cheap, selling dear, workshops and caravans.",
                Steps =
                {
                    S("market", "Markets", "I opens trade and your treasury. Each town's prices follow what it makes and what it lacks: goods are cheap where they are made.",
                        hint: "Press I.", check: (c, t) => Signal(t, "economy")),
                    S("buy", "Buying goods", "Buy goods your party can carry (weight shows in the trade screen) where they are cheap.",
                        hint: "Buy some goods (or Skip).", check: (c, t) => Cargo(c) > M(t, "cargo"), mark: (c, t) => t.Marks["cargo"] = Cargo(c)),
                    S("sell", "Selling", "Sell them where they are scarce. The trade screen shows what you paid and what you would make."),
                    S("caravans", "Workshops and caravans", "With money to spare, buy a workshop in a town, or fit out a caravan led by a companion to trade for you. Both earn while you are elsewhere, and both can be lost."),
                } });
            // Companions are counted as clan heroes with the Companion occupation who are not
            // family. Hiring one raises the count above the baseline, while a relative joining the
            // clan does not.
            list.Add(new TutorialChapterDef { Id = TutorialSystem.Clan, Name = "Your clan", Icon = "Party",
                Summary = "Companions, their roles and parties, fiefs and governors.",
                Steps =
                {
                    S("companion", "Companions", "Wanderers in taverns will join you for a fee and a wage. They fight beside you, take party roles, and can lead parties and caravans of their own.",
                        hint: "Hire a companion (or Skip).", check: (c, t) => c.State.Heroes.Count(h => h.ClanId == c.State.PlayerClanId && h.Occupation == HeroOccupation.Companion && !h.IsFamily) > M(t, "companions"), mark: (c, t) => t.Marks["companions"] = c.State.Heroes.Count(h => h.ClanId == c.State.PlayerClanId && h.Occupation == HeroOccupation.Companion && !h.IsFamily), target: c => NearestTown(c)),
                    S("roles", "Roles and parties", "In the party screen give companions roles: a scout sees further, a surgeon heals, a quartermaster stretches food, an engineer builds siege engines. Companions can also lead their own warbands (K → clan)."),
                    S("fiefs", "Fiefs", "Your towns and castles have a Manage tab: tax policy, projects and a build queue, garrison and governor budgets, and the town's hardship. Appoint a companion as governor to run it while you're away."),
                    S("garrisons", "Garrisons", "The Garrison tab of a town or castle gives its garrison standing orders: daily drill, promotions (with a path for each troop and a tier cap), a size to recruit up to, and taking in the dungeon's prisoners once they come round. From there you can send soldiers to another of your garrisons, or send out guards to patrol, guard a village, escort a caravan or follow you into battle."),
                } });
            // The take step stores the active quest count under the mark key "quests". The journal
            // step reuses the "journal" signal that the basics chapter also listens for.
            list.Add(new TutorialChapterDef { Id = Quests, Name = "Quests", Icon = "Quest",
                Summary = "Finding work, doing it or sending a companion.",
                Steps =
                {
                    S("ask", "Asking for work", "In a settlement the Locals tab lists its notables; ask about their troubles. Lords answer \"Have you any work for me?\", and strangers in taverns have work of their own.",
                        hint: "Open a settlement's Locals tab (or Skip).", check: (c, t) => Signal(t, "locals")),
                    S("take", "Taking a quest", "Each trouble has two or three ways to deal with it, and some can be handed to a companion with a few soldiers.",
                        hint: "Take a quest (or Skip).", check: (c, t) => c.ActiveQuests.Count() > M(t, Quests), mark: (c, t) => t.Marks[Quests] = c.ActiveQuests.Count()),
                    S("journal", "Following it", "The journal (L) lists your quests, with what to do next and where. Track one to see it on the map.",
                        hint: "Press L.", check: (c, t) => Signal(t, "journal")),
                } });
            // Only the first step has a check, on the "family" signal. The courtship count and age
            // of majority are concatenated into the text and are not enforced here.
            list.Add(new TutorialChapterDef { Id = TutorialSystem.Family, Name = "Family", Icon = "Family",
                Summary = "Marriage, children and heirs.",
                Steps =
                {
                    S("screen", "Your family", "F opens your family: your spouse, children, heir and courtships, and the family rules.",
                        hint: "Press F.", check: (c, t) => Signal(t, Family)),
                    S("courtship", "Courtship", "In towns and castles the Nobles (or Keep) tab lists lords and ladies staying there. Talk with an unmarried one; " + 3 + " good conversations win their favour. Then propose: their clan's leader has to agree, and a marriage gift is due."),
                    S("heirs", "Children and heirs", "Children grow up at home and come of age at " + 18 + ". If you die, you carry on as an heir from your clan; the family rules (F) say who comes first."),
                } });
            return list;
        }

        /// <summary>The tutorial, making sure the state has every field.</summary>
        private TutorialState T
        {
            // Lazily creates the tutorial state and each of its collections, so a save missing any
            // of them still works. Marks and Signals use ordinal comparers, so key order does not
            // depend on culture. Filling a missing field here does not call Touch.
            get
            {
                if (State.Tutorial == null) State.Tutorial = new TutorialState();
                var t = State.Tutorial;
                if (t.Chapters == null) t.Chapters = new List<string>();
                if (t.Done == null) t.Done = new List<string>();
                if (t.Marks == null) t.Marks = new SortedDictionary<string, double>(StringComparer.Ordinal);
                if (t.Signals == null) t.Signals = new SortedSet<string>(StringComparer.Ordinal);
                return t;
            }
        }

        /// <summary>Clears a tutorial that points at something gone from this
        /// build, so a stale save cannot leave one running on nothing.</summary>
        public void EnsureTutorialFields()
        {
            var t = T;
            // Inactive tutorials are left alone. An active one is switched off when its chapter id
            // is no longer in Chapters or its step index is outside that chapter's steps.
            if (!t.Active) return;
            var ch = Chapter(t.Chapter);
            if (ch == null || t.Step < 0 || t.Step >= ch.Steps.Count) { t.Active = false; State.Touch(); return; }
        }

        /// <summary>Starts the tutorial with the chosen chapters, in chapter order.</summary>
        public CommandResult StartTutorial(IEnumerable<string> chapters)
        {
            // Drops unknown ids and duplicates, then sorts by position in Chapters. For example,
            // ["trade", "basics", "trade", "x"] becomes ["basics", "trade"].
            var picked = (chapters ?? Enumerable.Empty<string>()).Where(id => Chapter(id) != null)
                .Distinct().OrderBy(id => Chapters.ToList().FindIndex(c => c.Id == id)).ToList();
            if (picked.Count == 0) return CommandResult.Fail("Choose at least one part.");
            var t = T;
            t.Chapters = picked;
            // Chosen chapters are removed from Done so they play again. Done also feeds View's
            // Finished flag.
            t.Done.RemoveAll(picked.Contains);
            t.Active = true;
            t.Minimised = false;
            // Always starts at the first step of the earliest chosen chapter, replacing whatever
            // step was current.
            Begin(picked[0], 0);
            State.Touch();
            return CommandResult.Success("Tutorial: " + String.Join(", ", picked.Select(id => Chapter(id).Name).ToArray()) + ".");
        }
        /// <summary>Stops the tutorial, keeping what has been done.</summary>
        public void StopTutorial() { T.Active = false; State.Touch(); }

        /// <summary>Starts one step, recording where the player is now.</summary>
        private void Begin(string chapter, int step)
        {
            var t = T;
            t.Chapter = chapter;
            t.Step = step;
            // Records the start time for time-based checks. StepDoneMinute of -1 means this step
            // has not yet been seen complete.
            t.StepStartMinute = State.Clock.Minute;
            t.StepDoneMinute = -1;
            // Clearing marks and signals means a check only sees what happens after this step
            // begins, including when stepping back to a step seen before.
            t.Marks.Clear();
            t.Signals.Clear();
            var def = Chapter(chapter)?.Steps.ElementAtOrDefault(step);
            // A failing Mark is ignored. Its missing keys then read as 0 through M; the travel
            // mark throws with no party, so the travel check compares against the point (0, 0).
            try { def?.Mark?.Invoke(C, t); } catch (Exception) { }
        }

        /// <summary>Moves on to the next step, or to the next chapter.</summary>
        public void TutorialNext()
        {
            var t = T;
            if (!t.Active) return;
            var ch = Chapter(t.Chapter);
            // Moves within the chapter. On the last step, control falls through to NextChapter,
            // which adds the chapter to Done.
            if (ch != null && t.Step + 1 < ch.Steps.Count) { Begin(t.Chapter, t.Step + 1); State.Touch(); return; }
            NextChapter();
        }
        /// <summary>Goes back one step.</summary>
        public void TutorialBack()
        {
            var t = T;
            if (!t.Active) return;
            // At step 0, goes back to the last step of the previous chosen chapter, even if that
            // chapter is done. On the first step of the first chapter, nothing happens and Touch
            // is not called.
            if (t.Step > 0) { Begin(t.Chapter, t.Step - 1); State.Touch(); return; }
            var i = t.Chapters.IndexOf(t.Chapter);
            if (i > 0) { var prev = Chapter(t.Chapters[i - 1]); Begin(prev.Id, prev.Steps.Count - 1); State.Touch(); }
        }
        /// <summary>Marks the chapter done and moves to the next one.</summary>
        public void SkipTutorialChapter() { NextChapter(); }
        /// <summary>
        /// Adds the current chapter to Done once, then looks for the next chosen chapter after it
        /// that is not done. If the current id is not in the list, IndexOf gives -1 and the search
        /// starts from the first chapter. When none is left, the tutorial ends and the chapter and
        /// step are reset.
        /// </summary>
        private void NextChapter()
        {
            var t = T;
            if (!t.Done.Contains(t.Chapter)) t.Done.Add(t.Chapter);
            var i = t.Chapters.IndexOf(t.Chapter);
            var next = t.Chapters.Skip(i + 1).FirstOrDefault(id => !t.Done.Contains(id));
            if (next == null) { t.Active = false; t.Chapter = ""; t.Step = 0; }
            else Begin(next, 0);
            State.Touch();
        }
        /// <summary>Folds the instructions card away, keeping the tutorial.</summary>
        public void SetTutorialMinimised(bool minimised) { T.Minimised = minimised; State.Touch(); }

        /// <summary>Called when the game does something a step may be watching for.</summary>
        public void TutorialSignal(string name)
        {
            var t = T;
            // Ignored while the tutorial is inactive, for a null or empty name, or for a name
            // already recorded. State is touched only when a new signal is added.
            if (!t.Active || String.IsNullOrEmpty(name) || t.Signals.Contains(name)) return;
            t.Signals.Add(name);
            State.Touch();
        }

        /// <summary>The step the player is on, or null when there is none.</summary>
        public TutorialStepDef CurrentStep
        {
            get
            {
                // Null when inactive, when the chapter id is unknown, or when the step index is
                // out of range; ElementAtOrDefault gives null rather than throwing.
                var t = T;
                if (!t.Active) return null;
                var ch = Chapter(t.Chapter);
                return ch?.Steps.ElementAtOrDefault(t.Step);
            }
        }

        /// <summary>True when the current step's test is satisfied.</summary>
        public bool StepComplete()
        {
            // Steps without a check always report false. A check that throws, for example when
            // there is no player party, counts as not met.
            var def = CurrentStep;
            if (def == null || def.Check == null) return false;
            try { return def.Check(C, T); } catch (Exception) { return false; }
        }

        /// <summary>Checks the current step and marks it done when it is met; once
        /// it is done, the next call moves on.</summary>
        public bool UpdateTutorial()
        {
            var t = T;
            if (!t.Active) return false;
            // Works in two phases. The first call that finds the check met only stamps
            // StepDoneMinute and returns true, so the card can show the step as done. The next
            // call advances without testing the check again. Returns false when nothing changed.
            if (t.StepDoneMinute < 0)
            {
                if (!StepComplete()) return false;
                t.StepDoneMinute = State.Clock.Minute;
                State.Touch();
                return true;
            }
            TutorialNext();
            return true;
        }

        /// <summary>The instructions card.</summary>
        public TutorialView View()
        {
            var t = T;
            // Finished is true whenever the tutorial is inactive and at least one chapter is done,
            // which also covers stopping part way after finishing a chapter.
            var v = new TutorialView { Active = t.Active, Minimised = t.Minimised, Finished = !t.Active && t.Done.Count > 0 };
            var ch = t.Active ? Chapter(t.Chapter) : null;
            var def = CurrentStep;
            // An inactive tutorial or a missing step returns only the Active, Minimised and
            // Finished flags.
            if (ch == null || def == null) return v;
            v.ChapterId = ch.Id;
            v.ChapterName = ch.Name;
            // Chapter and step numbers are 1-based positions within the chosen chapters and the
            // chapter's steps. The second of three chosen chapters shows as 2 of 3.
            v.ChapterNumber = t.Chapters.IndexOf(ch.Id) + 1;
            v.ChapterCount = t.Chapters.Count;
            v.StepNumber = t.Step + 1;
            v.StepCount = ch.Steps.Count;
            v.Title = def.Title;
            v.Text = def.Text;
            v.Hint = def.Hint;
            // Manual is copied from the step as it stands; S never sets it.
            v.Manual = def.Manual;
            v.Done = t.StepDoneMinute >= 0;
            v.Practice = def.Practice;
            // Target runs each time the card is built. A throwing target, or no target at all,
            // leaves TargetId as "".
            try { v.TargetId = def.Target?.Invoke(C) ?? ""; } catch (Exception) { v.TargetId = ""; }
            return v;
        }
    }
}
