using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class StoriesTests
    {
        [Fact]
        public void TutorialStepsForwardAndBack()
        {
            var c = Fixture.Campaign();
            Assert.False(c.StartTutorial(new[] { "nothing" }).Ok);
            Assert.True(c.StartTutorial(new[] { "trade", "basics", "trade" }).Ok);
            Assert.Equal(new[] { "basics", "trade" }, c.State.Tutorial.Chapters);
            Assert.False(c.UpdateTutorial()); // the welcome has no check: Next only
            c.TutorialNext(); c.TutorialNext(); c.TutorialNext();
            var v = c.TutorialView();
            Assert.Equal(("basics", 4), (v.ChapterId, v.StepNumber));
            Assert.True(c.UpdateTutorial()); // in Harrowgate already: stamped done
            Assert.True(c.TutorialView().Done);
            Assert.True(c.UpdateTutorial()); // then moves on
            Assert.Equal("Recruit soldiers", c.TutorialView().Title);
            c.TutorialBack();
            Assert.Equal("Visit a town", c.TutorialView().Title);
            Assert.False(c.TutorialView().Done); // a step met before is met again, not remembered
            c.State.Tutorial.Step = 0; c.TutorialBack(); // the very first step: nothing before it
            Assert.Equal("Welcome", c.TutorialView().Title);
        }

        [Fact]
        public void TutorialSignalsCountOnlyForTheirStep()
        {
            var c = Fixture.Campaign();
            c.StartTutorial(new[] { "basics" });
            c.TutorialSignal("party"); // heard on the welcome step
            while (c.TutorialView().Title != "Your party") c.TutorialNext();
            Assert.False(c.UpdateTutorial());
            c.TutorialSignal("party");
            Assert.True(c.UpdateTutorial());
            while (c.TutorialActive) c.TutorialNext();
            Assert.True(c.TutorialView().Finished);
        }
    
        [Fact]
        public void DeveloperSkipOfTimeAdvancesTheClock()
        {
            var c = Fixture.Campaign();
            Assert.False(c.DeveloperSkipTime(60, 10).Stopped.Length == 0); // tools off as chosen
            c.State.DeveloperTools = true;
            long start = c.State.Clock.Minute;
            var r = c.DeveloperSkipTime(1440, 10000);
            Assert.Equal("", r.Stopped);
            Assert.Equal(start + r.Minutes, c.State.Clock.Minute);
            Assert.True(r.Minutes >= 1440);
            c.DeveloperSkipFinished(r.Minutes, r.Stopped);
            Assert.Contains("skipped 1 day", c.State.Log.Last().Text);
            c.State.Player.PendingEncounterId = "enc.x";
            Assert.Equal("Resolve the current encounter first.", c.DeveloperSkipTime(60, 10).Stopped);
            c.State.Player.PendingEncounterId = "";
            Assert.True(c.DeveloperAddGold(-1_000_000_000_000).Ok);
            Assert.Equal(0, c.State.PlayerClan.Gold);
            Assert.Equal("Your treasury is already empty.", c.DeveloperAddGold(-1).Message);
        }
    }
}
