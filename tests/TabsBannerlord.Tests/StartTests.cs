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
        static string Start(TextReader script, bool developer = false)
        {
            string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            var run = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { Path.Combine(Repo, "stubs", "Host", "bin", config, "net10.0", "Host.dll"), "--plugin", Path.Combine(Repo, "src", "Plugin", "bin", config, "net10.0", "TabsBannerlord.Maps.dll"),
                "--root", Path.Combine(Path.GetTempPath(), "tabs-start-" + Guid.NewGuid().ToString("N")), developer ? "--developer" : "", "-" })
                if (arg.Length > 0) run.ArgumentList.Add(arg);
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

        /// <summary>The README's example up to the map (its last line, screen, left off), then the given lines; with the developer tools, the campaign allows them.</summary>
        static string FromTheMap(string lines, bool developer = false) => FromTheExample("screen", lines, developer);

        /// <summary>The README's example up to its last line that begins so (that line and the rest left off), then the given lines.</summary>
        static string FromTheExample(string upTo, string lines, bool developer)
        {
            string example = File.ReadAllText(Path.Combine(Repo, "stubs", "Host", "campaign.script")).TrimEnd();
            example = example.Substring(0, example.LastIndexOf("\n" + upTo) + 1);
            if (developer) example = example.Replace("click Begin the campaign", "click Developer tools\nclick Begin the campaign");
            return Start(new StringReader(example + lines), developer);
        }

        /// <summary>A hero levelled with the developer tools spends an attribute point on the characters window's skills tab.</summary>
        [Fact]
        public void ALevelledHeroRaisesAnAttributeFromTheSkillsTab()
        {
            string text = FromTheMap("key F8\nframes 3\nclick Clan\nclick Aldo\nclick Level 10\nkey Escape\nframes 3\nkey H\nframes 3\nclick Raise\nframes 3\nscreen\n", true);
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Matches("Label \"Aldo's [A-Za-z]+ rose to [0-9]+\\.\"", text);
        }

        /// <summary>The developer screen's Party tab: a horse of the picked breed joins the herd, and the picked horse is trained to the top once, a second time refused.</summary>
        [Fact]
        public void ThePartyTabAddsAHorseOfThePickedBreedAndTrainsIt()
        {
            string text = FromTheMap("key F8\nframes 3\nclick Party\nclick Destrier\nclick Add a horse\nframes 2\nscreen\ntip Pick\nclick Train the horse\nframes 2\nscreen\nclick Train the horse\nframes 2\nscreen\n", true);
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Matches("Label \"Developer: [A-Za-z]+, a destrier [a-z]+, joined your herd.\"", text);
            Assert.Matches("Label \"Developer: [A-Za-z]+ is now Veteran.\"", text);
            Assert.Matches("Label \"[A-Za-z]+ is already Veteran.\"", text);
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

        /// <summary>Walking into the keep of a town of the player's realm (ruled through the developer tools) starts the hero in its hall, not at the town's gate.</summary>
        [Fact]
        public void WalkingIntoTheKeepStartsInItsHall()
        {
            string text = FromTheExample("click Leave", "key F8\nframes 3\nclick Diplomacy\nclick Kingdom of Northmarch\nclick Rule this realm\nkey Escape\nframes 3\n"
                + "click No tutorial. You can start it any time from the Escape menu.\nclick Developer: you rule Kingdom of Northmarch.\nclick Walk into keep\nframes 200\nscreen\n", true);
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Contains("Label \"The hall of Harrowgate\"", text);
        }

        /// <summary>Left out of the parts while it runs, the tutorial's part under way is skipped: the card goes on to the next part, the others kept.</summary>
        [Fact]
        public void LeavingOutThePartUnderWaySkipsIt()
        {
            string text = FromTheExample("click No", "click Yes\nframes 3\nclick All\nclick Begin\nframes 5\nclick Map\nframes 3\nclick Parts\nframes 3\n"
                + "tip Travelling, time, towns\nclick Begin\nframes 3\nscreen\n", false);
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Contains("Label \"Battles · step 1 of 5 · part 2 of 11\"", text);
        }

        /// <summary>The developer tools' Field test fought from the map, infantry (1) picked on the order bar, then the given lines.</summary>
        static string InTheFieldTest(string lines) => InTheFieldDeployment("click Begin battle\nframes 30\nkey Alpha1\nframes 2\n" + lines);

        /// <summary>The developer tools' Field test started from the map, in its deployment, then the given lines.</summary>
        static string InTheFieldDeployment(string lines) => FromTheMap("key F8\nframes 3\nclick Field\nframes 3\nclick Start the battle\nframes 120\n" + lines, true);

        /// <summary>Fall back for the infantry walks the player's infantry back from their own centre; the enemy's infantry are not steered.</summary>
        [Fact]
        public void AnOrderSteersThePlayersGroupAlone()
        {
            string text = InTheFieldTest("key F7\nframes 5\nscreen\n");
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Matches("Unit Red Peasant x[0-9]+, [0-9]+ standing, looking \\([-.0-9]+, 0.00, -", text);
            Assert.Matches("Unit Blue Shield Bearer x[0-9]+, [0-9]+ standing, looking \\(0.00, 0.00, 1.00\\)", text);
        }

        /// <summary>The order bar's Move waits for a ground click, turning no one; the click then marches the player's infantry alone towards it.</summary>
        [Fact]
        public void TheOrderBarsMoveWaitsForAGroundClick()
        {
            string[] text = InTheFieldTest("click F3\nframes 3\nscreen\nclickat 600 500\nframes 5\nscreen\n").Split("> clickat");
            Assert.Contains("Label \"Click the ground to march to\"", text[0]);
            Assert.Matches("Unit Red Peasant x[0-9]+, [0-9]+ standing, looking \\(0.00, 0.00, 1.00\\)", text[0]);
            Assert.Contains("Label \"Move ordered · destination marked on the ground\"", text[1]);
            Assert.Matches("Unit Red Peasant x[0-9]+, [0-9]+ standing, looking \\(-0.[1-9]", text[1]);
            Assert.Matches("Unit Red Archer x[0-9]+, [0-9]+ standing, looking \\(0.00, 0.00, 1.00\\)", text[1]);
            Assert.Matches("Unit Blue Shield Bearer x[0-9]+, [0-9]+ standing, looking \\(0.00, 0.00, 1.00\\)", text[1]);
        }

        /// <summary>In deployment, the bar's Move (F3) waits for a ground click, which queues Move for the selected infantry; Escape and a right click call it off.</summary>
        [Fact]
        public void TheDeploymentBarsMoveWaitsForAGroundClick()
        {
            string[] text = InTheFieldDeployment("key Alpha1\nframes 2\nclick F3\nframes 3\nkey Escape\nframes 3\nscreen\nclick F3\nframes 3\nclickat 960 600 right\nframes 3\nscreen\n"
                + "click F3\nframes 3\nscreen\nclickat 960 600\nframes 3\nscreen\n").Split("> screen");
            Assert.All(text[1..3], t => Assert.DoesNotContain("Choose move destination", t));
            Assert.All(text[1..3], t => Assert.DoesNotContain("waiting for Begin battle. Move", t));
            Assert.Contains("Label \"Choose move destination: click the ground. Right-click or Escape cancels.\"", text[3]);
            Assert.Contains("[Troops with an order waiting for Begin battle. Move]", text[4]);
        }

        /// <summary>A formation picked on the battle's order bar forms the selected infantry up, with its feedback; the archers are left be.</summary>
        [Fact]
        public void AFormationFromTheOrderBarFormsTheSelectedTroopsUp()
        {
            string text = InTheFieldTest("click Shield wall\nframes 5\nscreen\n");
            Assert.Contains("Label \"Shield wall · the troops form up\"", text);
            Assert.DoesNotMatch("Unit Red Peasant x[0-9]+, [0-9]+ standing, looking \\(0.00, 0.00, 1.00\\)", text);
            Assert.Matches("Unit Red Archer x[0-9]+, [0-9]+ standing, looking \\(0.00, 0.00, 1.00\\)", text);
        }

        /// <summary>In the sandbox's Town and Castle, a click at the first view's centre places blue there (the south half), and red not.</summary>
        [Fact]
        public void TheTownSandboxesPlaceBlueOnTheirSouthHalf()
        {
            static string Place(string map) => "click BANNERLORD MAPS\nframes 3\nclick " + map + "\nclick Play in sandbox\nframes 30\nclick BLUE\nclick Medieval Peasant\nclickat 960 540\nclick RED\nclickat 960 540\nframes 2\nscreen\nclick MAIN MENU\nframes 30\n";
            string text = Start(new StringReader("frames 70\n" + Place("Town") + Place("Castle")));
            Assert.DoesNotContain("Nothing to click", text);
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(text, "Unit Blue Peasant x1, ").Count);
            Assert.DoesNotContain("Unit Red", text);
        }
    }
}
