/*
 * Schedules, shows and resolves rare story encounters for the player party, keeping their state in
 * State.StoryEvents. EnsureStoryEventFields has to run first so that the cooldown map, the history
 * and the first event day exist. Each hour, HourlyStoryEvents may roll for an event once that day
 * arrives and EventContext names a fitting situation. Each definition for that context gets its
 * own fresh pending record and must pass Prepare; one passing event is picked and play is paused.
 * PendingEventPrompt shows it until ChooseEventOption resolves the pick, clears the slot and
 * appends a history entry, and the small helpers below are shared by event definitions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Rare encounters on the road, in camp or in a town.</summary>
    internal sealed class StoryEventsSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal StoryEventsSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }

        private CampaignState State => C.State;
        private static List<global::TabsBannerlord.Core.Campaign.Campaign.StoryEventDefinition> StoryEvents => global::TabsBannerlord.Core.Campaign.Campaign.StoryEvents;

        /// <summary>
        /// Repairs missing pieces and calls State.Touch only when something changed. A pending
        /// event whose id no longer matches any definition is dropped here, so later code can
        /// assume a pending record has a definition.
        /// </summary>
        public void EnsureStoryEventFields()
        {
            var changed = false;
            if (State.StoryEvents == null) { State.StoryEvents = new StoryEventsState(); changed = true; }
            var e = State.StoryEvents;
            if (e.CooldownUntilDay == null) { e.CooldownUntilDay = new SortedDictionary<string, long>(StringComparer.Ordinal); changed = true; }
            if (e.History == null) { e.History = new List<EventRecord>(); changed = true; }
            if (e.Pending != null && StoryEventDef(e.Pending.EventId) == null) { e.Pending = null; changed = true; }
            // The first event day comes from a stream seeded by "events.first" and the campaign
            // seed, so the same seed always gives the same first day; for example, day 3 with a
            // roll of 12 gives day 15.
            if (!e.Started) { e.Started = true; e.NextDay = State.Clock.Day + new RandomStream("events.first", State.Random.Seed).Range(10, 19); changed = true; }
            if (changed) State.Touch();
        }

        public bool RandomEventsEnabled => C.Settings.RandomEvents;

        /// <summary>
        /// Only flips the setting and logs it: an event already pending stays answerable, because
        /// HourlyStoryEvents reads the setting on every pass and ChooseEventOption does not check
        /// it.
        /// </summary>
        public CommandResult SetRandomEventsEnabled(bool on)
        {
            C.Settings.RandomEvents = on;
            State.AddLog(LogCategory.Info, "Random events: " + (on ? "on." : "off."));
            State.Touch();
            return CommandResult.Success(on
                ? "Random events are on: about once a fortnight, something will happen."
                : "Random events are off (one already waiting for your answer stays).");
        }

        public bool EventPending => State.StoryEvents?.Pending != null;

        /// <summary>
        /// Returns "" when no event may start now, otherwise "Battle", "Settlement", "Camp" or
        /// "Road". The checks run in that order, so a recent victory takes priority over where the
        /// party stands.
        /// </summary>
        internal string EventContext()
        {
            var player = State.PlayerParty;
            var activity = State.Player.Activity;
            if (player == null || State.PlayerHero == null || State.PlayerHero.State != HeroState.Active
                || C.AwaitingHeir || C.LineEnded) return "";
            if (activity == PlayerActivity.Captive || activity == PlayerActivity.InBattle
                || activity == PlayerActivity.InEncounter || activity == PlayerActivity.Raiding
                || activity == PlayerActivity.Besieging) return "";
            // Unread result first.
            if (!State.Player.LastReportSeen && State.Player.LastReport != null) return "";
            if (!string.IsNullOrEmpty(player.EncounterId) || C.TournamentBusyReason().Length > 0 || C.InDisguise) return "";

            var e = State.StoryEvents;
            // A negative LastVictoryMinute means no victory is recorded. Otherwise the window is 6
            // * 60 = 360 minutes: a victory at minute 1000 still counts at minute 1360 but not at
            // 1361.
            if (e.LastVictoryMinute >= 0 && State.Clock.Minute - e.LastVictoryMinute <= 6 * 60) return "Battle";
            if (player.State == PartyState.InSettlement)
            {
                var place = State.Settlements.Get(player.CurrentSettlementId);
                // Hideouts yield no context. An id that resolves to no settlement still counts as
                // "Settlement", because the null type is not Hideout.
                return place?.Type == SettlementType.Hideout ? "" : "Settlement";
            }
            var hour = State.Clock.HourOfDay;
            // Night runs from 20:00 through 4:59, and travelling at night is treated as camp.
            var night = hour >= 20 || hour < 5;
            if (activity == PlayerActivity.Waiting || (activity == PlayerActivity.Travelling && night)) return "Camp";
            if (activity == PlayerActivity.Travelling) return "Road";
            return "";
        }

        /// <summary>Called from the hourly catch-up. Fires at most one.</summary>
        internal void HourlyStoryEvents()
        {
            var e = State.StoryEvents;
            if (e == null || !e.Started || e.Pending != null || !C.Settings.RandomEvents || State.Clock.Day < e.NextDay) return;
            var context = EventContext();
            if (context.Length == 0) return;
            var rng = State.Random.Get("events.story");
            // Once all guards pass, each qualifying hour has a 20% chance to go on.
            if (!rng.Chance(0.20)) return; // ~once a fortnight
            long today = State.Clock.Day;
            // A cooldown blocks a definition only while its end day is later than today, so an
            // event is usable again on the day its cooldown ends. Prepare runs for every matching
            // definition in turn, filling its own pending record and drawing from the same stream,
            // so each call can shift later draws.
            var usable = StoryEvents
                .Where(d => d.Context == context
                            && !(e.CooldownUntilDay.TryGetValue(d.Id, out var until) && until > today))
                .Select(d => (d, pending: new PendingEventState { EventId = d.Id, Context = context, Minute = State.Clock.Minute }))
                .Where(x => x.d.Prepare(C, x.pending, rng))
                .ToList();
            if (usable.Count == 0) return;
            // The pick is uniform over every definition that passed Prepare, and its pending
            // record is the one Prepare already filled.
            var chosen = usable[rng.Range(0, usable.Count)];
            e.Count++;
            // The running Count gives each shown event a unique instance id: "event.1", "event.2"
            // and so on.
            chosen.pending.InstanceId = "event." + e.Count.ToString(CultureInfo.InvariantCulture);
            e.Pending = chosen.pending;
            // The next event comes no earlier than 10 or more days from now, and this definition
            // rests for 120 days.
            e.NextDay = today + rng.Range(10, 19);
            e.CooldownUntilDay[chosen.d.Id] = today + 120;
            // Waiting, the party's order and the time states are cleared before the pause, so the
            // campaign does not resume the old plan behind the prompt.
            State.Player.WaitUntilMinute = 0;
            C.ClearOrder(State.PlayerParty);
            C.UpdatePlayerTimeStates();
            C.ForcePause(chosen.d.Title);
            C.Raise(CampaignEventKind.Info, chosen.d.Title, true);
            State.Touch();
        }

        /// <summary>Developer tools: bring up an event right now.</summary>
        public CommandResult DeveloperStartEvent(string eventId = "")
        {
            if (!State.DeveloperTools) return CommandResult.Fail("Developer tools were not enabled when this campaign was created.");
            // Fills in the fields only when they are missing or were never started.
            if (State.StoryEvents == null || !State.StoryEvents.Started) EnsureStoryEventFields();
            var e = State.StoryEvents;
            if (e.Pending != null) return CommandResult.Fail("Something's already waiting for your answer.");
            var context = EventContext();
            if (context.Length == 0) return CommandResult.Fail("Nothing can happen right now (travel, wait or stay somewhere first).");
            var rng = State.Random.Get("events.story");
            // With an explicit id, the current context is not matched against the definition,
            // although some context is still required. The pending record then takes the
            // definition's own context.
            var candidates = StoryEvents.Where(d => eventId.Length == 0 ? d.Context == context : d.Id == eventId).ToList();
            if (candidates.Count == 0) return CommandResult.Fail(eventId.Length == 0 ? "No event fits here." : "Unknown event.");
            // Candidates are shuffled by a random key and tried until one passes Prepare. Unlike
            // the hourly path, this sets no cooldown or next day and does not clear orders.
            foreach (var chosen in candidates.OrderBy(x => rng.NextDouble()).ToList())
            {
                var pending = new PendingEventState { EventId = chosen.Id, Context = chosen.Context, Minute = State.Clock.Minute };
                if (!chosen.Prepare(C, pending, rng)) continue;
                e.Count++;
                pending.InstanceId = "event." + e.Count.ToString(CultureInfo.InvariantCulture);
                e.Pending = pending;
                C.ForcePause(chosen.Title);
                State.Touch();
                return CommandResult.Success("Developer: " + chosen.Title + ".");
            }
            return CommandResult.Fail("That event does not fit here and now.");
        }

        /// <summary>
        /// Returns "" for an unknown id.
        /// </summary>
        public static string StoryEventContext(string id) => StoryEventDef(id)?.Context ?? "";

        public static List<KeyValuePair<string, string>> DeveloperEventList()
            => StoryEvents.Select(d => new KeyValuePair<string, string>(d.Id, d.Title + " (" + d.Context.ToLowerInvariant() + ")")).ToList();

        /// <summary>
        /// Returns null when nothing is pending. The speaker line is the event context, or for a
        /// settlement its name, falling back to "In town" when it cannot be found.
        /// </summary>
        public StoryPrompt PendingEventPrompt()
        {
            var p = State.StoryEvents?.Pending;
            var d = p == null ? null : StoryEventDef(p.EventId);
            if (d == null) return null;
            var prompt = new StoryPrompt
            {
                Kind = "event", SubjectId = p.InstanceId, Title = d.Title,
                SpeakerRole = p.Context == "Battle" ? "After the battle"
                    : p.Context == "Settlement" ? (State.Settlements.Get(State.PlayerParty?.CurrentSettlementId ?? "")?.Name ?? "In town")
                    : p.Context == "Camp" ? "In camp" : "On the road"
            };
            // Lines and options are rebuilt from the pending record on every call, not stored.
            prompt.Lines.AddRange(d.Lines(C, p));
            prompt.Options.AddRange(d.Options(C, p));
            return prompt;
        }

        public CommandResult ChooseEventOption(string optionId)
        {
            var e = State.StoryEvents;
            var p = e?.Pending;
            var d = p == null ? null : StoryEventDef(p.EventId);
            if (d == null) return CommandResult.Fail("Nothing's waiting on you.");
            // Options are evaluated again now, so a choice that became disabled after it was shown
            // is refused with its Reason.
            var option = d.Options(C, p).FirstOrDefault(o => o.Id == optionId);
            if (option == null) return CommandResult.Fail("That choice is not open.");
            if (!option.Enabled) return CommandResult.Fail(option.Reason);
            // Resolve uses the same "events.story" stream, and a null summary is recorded as "".
            // Pending is cleared only after Resolve returns.
            var summary = d.Resolve(C, p, optionId, State.Random.Get("events.story")) ?? "";
            e.Pending = null;
            e.History.Add(new EventRecord { InstanceId = p.InstanceId, EventId = d.Id, Title = d.Title, Context = p.Context,
                Minute = p.Minute, Choice = option.Text, Result = summary });
            // History keeps at most 40 records by dropping the oldest.
            if (e.History.Count > 40) e.History.RemoveAt(0);
            State.AddLog(LogCategory.Info, d.Title + ": " + summary);
            State.Touch();
            return CommandResult.Success(summary);
        }

        /// <summary>
        /// If ids repeat, the first definition wins.
        /// </summary>
        internal static global::TabsBannerlord.Core.Campaign.Campaign.StoryEventDefinition StoryEventDef(string id) => StoryEvents.FirstOrDefault(d => d.Id == id);

        public static IEnumerable<string> StoryEventIds => StoryEvents.Select(d => d.Id);

        // text
        internal static StoryOption Opt(string id, string text, string reason = "", string hint = "")
            => new StoryOption { Id = id, Text = text, Reason = reason ?? "", Hint = hint ?? "" };

        internal static List<string> L(params string[] lines) => lines.ToList();

        internal void AddMorale(double delta)
        {
            var player = State.PlayerParty;
            // Clamps morale to 0–100: 95 plus 10 becomes 100.
            if (player != null) player.Morale = (int)Math.Round(Math.Max(0, Math.Min(100, player.Morale + delta)));
        }

        internal string WoundOne(RandomStream rng)
        {
            var player = State.PlayerParty;
            // Stacks are sorted by unit id first, so the same stream state always wounds the same
            // stack. The result is "" when no one is healthy, otherwise the unit's name or
            // "soldier".
            var healthy = player?.Troops.Stacks.Where(s => s.Healthy > 0).OrderBy(s => s.UnitId, StringComparer.Ordinal).ToList();
            if (healthy == null || healthy.Count == 0) return "";
            var stack = healthy[rng.Range(0, healthy.Count)];
            player.Troops.Wound(stack.UnitId, 1);
            return C.UnitDef(stack.UnitId)?.Name ?? "soldier";
        }

        /// <summary>
        /// Finds the closest non-hideout settlement within the given distance; a null type accepts
        /// any kind. Equal distances are broken by id, and the result is null when there is no
        /// party or no match.
        /// </summary>
        internal Settlement NearestPlace(SettlementType? type, double within)
        {
            var p = State.PlayerParty;
            if (p == null) return null;
            return State.Settlements.Where(s => s.Type != SettlementType.Hideout
                                                && (type == null || s.Type == type)
                                                && Vec2.Distance(s.Position, p.Position) <= within)
                .OrderBy(s => Vec2.Distance(s.Position, p.Position)).ThenBy(s => s.Id, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        internal Settlement EventPlace(PendingEventState p) => State.Settlements.Get(p.SettlementId ?? "");

        /// <summary>
        /// For example, 12345 becomes "12,345 denars".
        /// </summary>
        internal string Gold(long n) => n.ToString("N0", CultureInfo.InvariantCulture) + " denars";
        /// <summary>
        /// Empty when affordable, otherwise the reason text for a disabled option.
        /// </summary>
        internal string CantAfford(long n) => State.PlayerClan.Gold >= n ? "" : ("You cannot spare " + Gold(n) + ".");

        internal bool PayPlace(Settlement s, long amount, string reason)
        {
            // Refuses zero, negative or unaffordable amounts without charging anything. The money
            // goes to the settlement's market when there is one.
            if (amount <= 0 || State.PlayerClan.Gold < amount) return false;
            State.Transact(State.PlayerClan, -amount, LedgerAccount.Events, reason);
            if (s?.Market != null) s.Market.Gold += amount;
            return true;
        }

        /// <summary>
        /// Skill divided by per is added to the base, then clamped to 10–90%: base 0.5, skill 60
        /// and per 300 give 0.7.
        /// </summary>
        internal double Chance(double baseChance, string skill, double per)
            => Math.Max(0.10, Math.Min(0.90, baseChance + C.Skill(skill) / per));

        /// <summary>
        /// For example, 0.7 becomes "70%".
        /// </summary>
        internal static string Pct(double chance) => ((int)Math.Round(chance * 100)) + "%";

        /// <summary>
        /// Picks the non-bandit, non-eliminated, non-hostile clan, other than the player's, with an
        /// active leader and the highest relation to the player clan. Ties go by id, and the result
        /// is null if no clan qualifies.
        /// </summary>
        internal global::TabsBannerlord.Core.State.Clan FriendlyLordClan()
            => State.Clans.Where(cl => !cl.IsBandit && !cl.IsEliminated && cl.Id != State.PlayerClanId
                                       && !State.AreHostile(State.PlayerClan, cl)
                                       && State.Heroes.Get(cl.LeaderHeroId)?.State == HeroState.Active)
                .OrderByDescending(cl => C.ClanRelation(State.PlayerClanId, cl.Id))
                .ThenBy(cl => cl.Id, StringComparer.Ordinal)
                .FirstOrDefault();
    }
}
