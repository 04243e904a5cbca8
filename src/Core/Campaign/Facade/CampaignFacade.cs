/*
 * The campaign facade: one running campaign over its content and saved state. The systems of each
 * area take it as their host and it forwards to them under the names its callers use; this part
 * holds what every area shares: the state and content, the clock and the event queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public enum CampaignEventKind { Info, Warning, DiplomacyChanged, WorldEvent, WorldMessage, EncounterStarted, Captured, ArrivedAtSettlement, BattleCommitted, Family, Rebellion, Unrest }

    public sealed partial class Campaign
    {
        /// <summary>Campaign minutes that one real second brings at each speed, before the map pace.</summary>
        public const double NormalMinutesPerSecond = 60, FastMinutesPerSecond = 240;
        /// <summary>Rapid passes a day a second whatever the pace; it is meant for captivity.</summary>
        public const double RapidMinutesPerSecond = 1440;
        /// <summary>At most this many steps run in one frame, so a long frame cannot stall the game.</summary>
        public const int MaxStepsPerAdvance = 40;

        readonly List<CampaignEvent> _events = new List<CampaignEvent>();

        public Campaign(ContentDatabase content, CampaignState state)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            State = state ?? throw new ArgumentNullException(nameof(state));
            Started();
        }

        public CampaignState State { get; private set; }
        public ContentDatabase Content { get; }
        public CampaignRules Rules => Content.Rules;
        public CampaignSettings Settings => State.Settings;

        /// <summary>
        /// Each area's work when a campaign is built or loaded (filling fields older saves lack),
        /// on every step, every hour and every day. An area implements its own four.
        /// </summary>
        void Started() { StartedTravel(); StartedBattles(); StartedEconomy(); StartedPolitics(); StartedArmies(); StartedHeroes(); StartedPrisoners(); StartedSieges(); StartedCrafting(); StartedStories(); }
        void StepWorld() { StepTravel(); StepBattles(); StepEconomy(); StepPolitics(); StepArmies(); StepHeroes(); StepPrisoners(); StepSieges(); StepCrafting(); StepStories(); }
        void Hourly() { HourlyTravel(); HourlyBattles(); HourlyEconomy(); HourlyPolitics(); HourlyArmies(); HourlyHeroes(); HourlyPrisoners(); HourlySieges(); HourlyCrafting(); HourlyStories(); }
        void Daily() { DailyTravel(); DailyBattles(); DailyEconomy(); DailyPolitics(); DailyArmies(); DailyHeroes(); DailyPrisoners(); DailySieges(); DailyCrafting(); DailyStories(); }
        partial void StartedTravel(); partial void StepTravel(); partial void HourlyTravel(); partial void DailyTravel();
        partial void StartedBattles(); partial void StepBattles(); partial void HourlyBattles(); partial void DailyBattles();
        partial void StartedEconomy(); partial void StepEconomy(); partial void HourlyEconomy(); partial void DailyEconomy();
        partial void StartedPolitics(); partial void StepPolitics(); partial void HourlyPolitics(); partial void DailyPolitics();
        partial void StartedArmies(); partial void StepArmies(); partial void HourlyArmies(); partial void DailyArmies();
        partial void StartedHeroes(); partial void StepHeroes(); partial void HourlyHeroes(); partial void DailyHeroes();
        partial void StartedPrisoners(); partial void StepPrisoners(); partial void HourlyPrisoners(); partial void DailyPrisoners();
        partial void StartedSieges(); partial void StepSieges(); partial void HourlySieges(); partial void DailySieges();
        partial void StartedCrafting(); partial void StepCrafting(); partial void HourlyCrafting(); partial void DailyCrafting();
        partial void StartedStories(); partial void StepStories(); partial void HourlyStories(); partial void DailyStories();


        // ---------------- events ----------------

        /// <summary>Queues an event for the interface; one that forces a pause stops the clock.</summary>
        public void Raise(CampaignEventKind kind, string text, bool forcesPause, params string[] links)
        {
            _events.Add(new CampaignEvent { Kind = kind, Text = text ?? "", ForcesPause = forcesPause, Links = (links ?? new string[0]).Where(l => !string.IsNullOrEmpty(l)).ToList() });
            if (forcesPause) ForcePause(text);
        }

        /// <summary>The events raised since the last call, oldest first.</summary>
        public List<CampaignEvent> DrainEvents()
        {
            var list = new List<CampaignEvent>(_events);
            _events.Clear();
            return list;
        }

        // ---------------- clock ----------------

        public void SetSpeed(TimeSpeed speed)
        {
            var clock = State.Clock;
            clock.Speed = speed;
            if (speed != TimeSpeed.Paused) { clock.LastRunningSpeed = speed; clock.PauseReason = ""; }
            else clock.PendingMinutes = 0;
        }

        /// <summary>Stops the clock and says why; the speed it ran at is kept for resuming.</summary>
        public void ForcePause(string reason)
        {
            var clock = State.Clock;
            clock.Speed = TimeSpeed.Paused;
            clock.PauseReason = reason ?? "";
            clock.PendingMinutes = 0;
        }

        /// <summary>
        /// The plug-in's one call a frame: turns real seconds into campaign minutes at the clock's
        /// speed and the map pace (1 is the original pace), and runs the whole steps they make.
        /// Returns the steps run.
        /// </summary>
        public int Advance(double realSeconds, double pace)
        {
            var clock = State.Clock;
            if (clock.Speed == TimeSpeed.Paused || realSeconds <= 0) return 0;
            double perSecond = clock.Speed == TimeSpeed.Rapid ? RapidMinutesPerSecond
                : (clock.Speed == TimeSpeed.Fast ? FastMinutesPerSecond : NormalMinutesPerSecond) * Math.Max(0, pace);
            clock.PendingMinutes += realSeconds * perSecond;
            int steps = 0;
            while (clock.PendingMinutes >= Rules.StepMinutes && clock.Speed != TimeSpeed.Paused && steps < MaxStepsPerAdvance)
            {
                clock.PendingMinutes -= Rules.StepMinutes;
                Step();
                steps++;
            }
            // Minutes beyond the frame's cap are dropped rather than owed.
            if (steps == MaxStepsPerAdvance) clock.PendingMinutes = Math.Min(clock.PendingMinutes, Rules.StepMinutes);
            return steps;
        }

        /// <summary>One step of Rules.StepMinutes: the world moves, then the hourly and daily work falls due.</summary>
        public void Step()
        {
            var clock = State.Clock;
            clock.Minute += Rules.StepMinutes;
            StepWorld();
            while (clock.Minute >= clock.NextHourMinute)
            {
                clock.NextHourMinute += 60;
                Hourly();
            }
            while (clock.Minute >= clock.NextDayMinute)
            {
                clock.NextDayMinute += 1440;
                Daily();
            }
            State.Touch();
        }

        /// <summary>Day counted from 1 and the time of day: minute 2000 reads "Day 2, 09:20".</summary>
        public string FormatTime(long minute)
        {
            return "Day " + (minute / 1440 + 1) + ", " + (minute % 1440 / 60).ToString("00") + ":" + (minute % 60).ToString("00");
        }
    }
}
