using System;
using System.Diagnostics;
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

        /// <summary>
        /// The README's example up to the map (its last line, screen, left off), then the given lines, run by the
        /// start program in a process of its own, as the README starts it; with the developer tools, the campaign allows them.
        /// </summary>
        static string FromTheMap(string lines, bool developer = false)
        {
            string repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
            string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            string example = File.ReadAllText(Path.Combine(repo, "stubs", "Host", "campaign.script")).TrimEnd();
            example = example.Substring(0, example.LastIndexOf('\n') + 1);
            if (developer) example = example.Replace("click Begin the campaign", "click Developer tools\nclick Begin the campaign");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(repo, "stubs", "Host", "bin", config, "net10.0", "Host.dll"), "--plugin",
                         Path.Combine(repo, "src", "Plugin", "bin", config, "net10.0", "TabsBannerlord.Maps.dll"), developer ? "--developer" : "", "-" })
                if (arg.Length > 0) start.ArgumentList.Add(arg);
            using var host = Process.Start(start);
            host.StandardInput.Write(example + lines);
            host.StandardInput.Close();
            string text = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return text;
        }

        /// <summary>A hero levelled with the developer tools spends an attribute point on the characters window's skills tab.</summary>
        [Fact]
        public void ALevelledHeroRaisesAnAttributeFromTheSkillsTab()
        {
            string text = FromTheMap("key F8\nframes 3\nclick Clan\nclick Aldo\nclick Level 10\nkey Escape\nframes 3\nkey H\nframes 3\nclick Raise\nframes 3\nscreen\n", true);
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Matches("Label \"Aldo's [A-Za-z]+ rose to [0-9]+\\.\"", text);
        }

        /// <summary>Links made outside a page (the front page's "Your pages", a name on the characters window) open that page, its category in the heading.</summary>
        [Fact]
        public void EncyclopediaLinksFromOutsideAPageOpenIt()
        {
            string text = FromTheMap("key N\nframes 3\nclick Aldo's Clan\nframes 3\nscreen\nkey N\nframes 3\nkey H\nframes 3\ntip Open Aldo in the encyclopedia.\nframes 3\nscreen\n");
            Assert.DoesNotContain("Nothing to click", text);
            Assert.DoesNotContain("Page not found", text);
            Assert.Contains("Label \"Encyclopedia · Clans\"", text);
            Assert.Contains("Label \"Encyclopedia · Heroes\"", text);
        }
    }
}
