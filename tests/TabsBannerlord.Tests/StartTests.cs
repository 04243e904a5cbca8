using System;
using System.IO;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class StartTests
    {
        /// <summary>The README's example: the start program loads the plug-in, and a new campaign made through character creation reaches the map.</summary>
        [Fact]
        public void TheStartProgramLoadsThePlugInAndANewCampaignReachesTheMap()
        {
            string repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
            string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            var output = new StringWriter();
            using (var script = new StreamReader(Path.Combine(repo, "stubs", "Host", "campaign.script")))
                TabsBannerlord.Host.Program.Run(Path.Combine(repo, "src", "Plugin", "bin", config, "net10.0", "TabsBannerlord.Maps.dll"),
                    Path.Combine(Path.GetTempPath(), "tabs-start-" + Guid.NewGuid().ToString("N")), false, script, output);
            string text = output.ToString();
            Assert.Contains("Loaded plug-in TABS Bannerlord Maps", text);
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Contains("Label \"You · 9\"", text);
            Assert.Contains("Label \"Day 1, 08:00\"", text);
        }
    }
}
