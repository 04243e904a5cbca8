/*
 * Checks how Advance turns real seconds into ten-minute steps at the clock speed and pace, how
 * pausing stops it, and how minutes roll over into hours and days.
 */
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class CampaignClockTests
    {
        [Fact]
        public void AdvanceRunsStepsAtTheClockSpeedAndPace()
        {
            var c = Fixture.Campaign();
            long start = c.State.Clock.Minute;
            // The clock starts paused, so no steps run until a speed is set.
            Assert.Equal(0, c.Advance(1, 1));
            c.SetSpeed(TimeSpeed.Normal);
            // 60 minutes a second at pace 1 make six ten-minute steps; pace 0.25 makes a quarter.
            Assert.Equal(6, c.Advance(1, 1));
            Assert.Equal(start + 60, c.State.Clock.Minute);
            // At pace 0.25, a second makes 15 minutes: one ten-minute step runs, and 5 minutes are
            // carried over.
            Assert.Equal(1, c.Advance(1, 0.25));
            Assert.Equal(5.0, c.State.Clock.PendingMinutes, 6);
            c.ForcePause("Test");
            Assert.Equal(0, c.Advance(10, 1));
            Assert.Equal("Test", c.State.Clock.PauseReason);
            Assert.Equal(TimeSpeed.Normal, c.State.Clock.LastRunningSpeed);
        }

        [Fact]
        public void StepsCrossHoursAndDays()
        {
            var c = Fixture.Campaign();
            while (c.State.Clock.Minute < 1440) c.Step();
            // Day counts from 0, while FormatTime shows the same day as "Day 2".
            Assert.Equal(1, c.State.Clock.Day);
            Assert.Equal(1440 + 60, c.State.Clock.NextHourMinute);
            Assert.Equal(2880, c.State.Clock.NextDayMinute);
            Assert.Equal("Day 2, 00:00", c.FormatTime(c.State.Clock.Minute));
        }
    }
}
