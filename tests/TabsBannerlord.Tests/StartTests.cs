using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class StartTests
    {
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

        /// <summary>What the start program printed for the script: a run of its own (the game's state is the process's), with a fresh plug-in folder and saves.</summary>
        static string Start(TextReader script)
        {
            string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            var run = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(Repo, "stubs", "Host", "bin", config, "net10.0", "Host.dll"), "--plugin", Path.Combine(Repo, "src", "Plugin", "bin", config, "net10.0", "TabsBannerlord.Maps.dll"),
                "--root", Path.Combine(Path.GetTempPath(), "tabs-start-" + Guid.NewGuid().ToString("N")), "-" }) run.ArgumentList.Add(arg);
            using var host = Process.Start(run);
            host.StandardInput.Write(script.ReadToEnd());
            host.StandardInput.Close();
            string text = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return text;
        }

        /// <summary>The README's example: the start program loads the plug-in, and a new campaign made through character creation reaches the map.</summary>
        [Fact]
        public void TheStartProgramLoadsThePlugInAndANewCampaignReachesTheMap()
        {
            string text;
            using (var script = new StreamReader(Path.Combine(Repo, "stubs", "Host", "campaign.script"))) text = Start(script);
            Assert.Contains("Loaded plug-in TABS Bannerlord Maps", text);
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Contains("Label \"You · 9\"", text);
            Assert.Contains("Label \"Day 1, 08:00\"", text);
        }

        /// <summary>Character creation: two characters of one name, each with the start, culture and archetype picked on the Identity page.</summary>
        [Fact]
        public void TwoCharactersOfOneNameBeginAsCreated()
        {
            static string Create(string start, string culture, string archetype) => "click New campaign\nclick Next\nclick TextField 1\ntype Aldo\nclick " + start + "\nclick " + culture + "\nclick " + archetype
                + "\nclick Next\nclick Landholders\nclick In the stables\nclick Drilled with the militia\nclick Fought for pay\nclick Next\nclick Next\nclick Next\nclick Begin the campaign\nframes 60\nscreen"
                + "\nclick Click to begin\nclick No\nclick Leave\nframes 2\nkey H\nframes 3\nscreen\n";
            string text = Start(new StringReader("frames 70\nclick BANNERLORD\n" + Create("Merchant", "Northmarch", "Northern Archer")
                + "key Escape\nframes 2\nkey Escape\nframes 2\nclick Save and return to menu\nframes 5\nclick BANNERLORD\n" + Create("Castellan", "Sunreach", "Southern Spearman")));
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Contains("You set out from Solmara.", text);
            Assert.Contains("Label \"Northmarch · Northern Archer · man, 20\"", text);
            Assert.Contains("You set out from Greyhold.", text);
            Assert.Contains("Label \"Sunreach · Southern Spearman · man, 20\"", text);
        }
    }
}
