/*
 * The sites' part of the facade: the world's ruins, shrines and camps, laid from its content the
 * first time they are asked for, found once the player's party comes within sight, explored when
 * it stands at one, and the legend who lives at one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>Every site of the world, laid from its definitions on first use.</summary>
        List<DiscoverySite> DiscoverySites
        {
            get
            {
                State.Sites ??= new List<DiscoverySite>();
                if (State.SitesLaid) return State.Sites;
                State.SitesLaid = true;
                foreach (var d in World.Sites)
                {
                    var at = new Vec2(d.X, d.Y);
                    var legend = Legends.For(d.Legend ?? "");
                    State.Sites.Add(new DiscoverySite
                    {
                        Id = d.Id, Name = d.Name, Kind = d.Kind, Position = at,
                        LegendPlace = legend != null && legend.Route == LegendRoute.Site ? legend.Unit : "",
                        RegionSettlementId = State.Settlements.OrderBy(s => Vec2.Distance(s.Position, at)).FirstOrDefault()?.Id ?? "",
                    });
                }
                return State.Sites;
            }
        }

        public static string SiteKindName(SiteKind kind) => kind switch { SiteKind.Shrine => "Shrine", SiteKind.Camp => "Abandoned camp", _ => "Ruins" };

        /// <summary>The sites the player has found, in the world's order.</summary>
        public List<DiscoverySite> KnownSites() => DiscoverySites.Where(s => s.Found).ToList();

        public DiscoverySite Site(string id) => DiscoverySites.FirstOrDefault(s => s.Id == id);

        /// <summary>The found site the player's party stands at, or "".</summary>
        public string SiteHereId
        {
            get
            {
                var p = State.PlayerParty;
                if (p == null || p.State != PartyState.Active) return "";
                return DiscoverySites.FirstOrDefault(s => s.Found && Vec2.Distance(s.Position, p.Position) <= Rules.SettlementEnterRadius)?.Id ?? "";
            }
        }

        /// <summary>Who lives at the site, while that legend has not yet joined the player; else "".</summary>
        public string LegendSiteSummary(string id)
        {
            var s = Site(id);
            var legend = s == null ? null : Legends.For(s.LegendPlace);
            if (legend == null || State.Legends.Joined.Contains(legend.Unit)) return "";
            return (UnitDef(legend.Unit)?.Name ?? "Someone") + ", " + legend.Story;
        }

        /// <summary>The site the party stands at, for the story panel: what it held and who lives there; null elsewhere.</summary>
        public StoryPrompt SitePrompt(string id)
        {
            var s = Site(id);
            if (s == null || SiteHereId != s.Id) return null;
            ExploreSite(s);
            var prompt = new StoryPrompt { Kind = "site", SubjectId = s.Id, Title = s.Name, Speaker = SiteKindName(s.Kind), SpeakerRole = PlaceName(s.RegionSettlementId) };
            prompt.Lines.Add(s.Outcome);
            string legend = LegendSiteSummary(s.Id);
            if (legend.Length > 0)
            {
                prompt.Lines.Add(legend);
                prompt.Options.Add(new StoryOption { Id = "invite", Text = "Ask " + (UnitDef(s.LegendPlace)?.Name ?? "them") + " to ride with you", Reason = State.PlayerParty.Troops.TotalTroops >= PartySizeLimit(State.PlayerParty) ? "Your party is full." : "" });
            }
            var quest = s.QuestId.Length > 0 ? QuestPrompt(s.QuestId, "") : null;
            if (quest != null) { prompt.Lines.AddRange(quest.Lines); prompt.Options.AddRange(quest.Options.Where(o => o.Id != "later")); }
            prompt.Options.Add(new StoryOption { Id = "leave", Text = "Move on" });
            return prompt;
        }

        /// <summary>The legend of the site joins the player's party, as a beaten legend chief does.</summary>
        public CommandResult ChooseSiteOption(string id, string option)
        {
            var s = Site(id);
            var choice = SitePrompt(id)?.Options.FirstOrDefault(o => o.Id == option);
            if (choice == null || !choice.Enabled) return CommandResult.Fail(choice?.Reason ?? "Nothing to do here.");
            if (option == "leave") return CommandResult.Success("");
            if (option != "invite") return ChooseQuestOption(s.QuestId, option);
            State.PlayerParty.Troops.Add(s.LegendPlace, 1);
            State.Legends.Joined.Add(s.LegendPlace);
            State.PlayerClan.Renown += 5;
            string text = (UnitDef(s.LegendPlace)?.Name ?? "The legend") + " joins your party.";
            State.AddLog(LogCategory.Recruitment, text, "site:" + s.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        public CommandResult DeveloperRevealSites()
        {
            if (!State.DeveloperTools) return CommandResult.Fail("Developer tools were not enabled when this campaign was created.");
            var n = 0;
            foreach (var s in DiscoverySites.Where(x => !x.Found)) { s.Found = true; s.FoundMinute = State.Clock.Minute; n++; }
            State.Touch();
            return DeveloperDone("Developer: " + n + " place" + (n == 1 ? "" : "s") + " revealed.");
        }

        /// <summary>
        /// Each hour, while the player's party is on the map: sites within its sight are found,
        /// and the site it stands at is explored, which tells what it held.
        /// </summary>
        partial void HourlyTravel()
        {
            var p = State.PlayerParty;
            if (p == null || p.State != PartyState.Active || State.Player.Activity == PlayerActivity.Captive) return;
            foreach (var s in DiscoverySites.Where(x => !x.Found && Vec2.Distance(x.Position, p.Position) <= PlayerSightRadius))
            {
                s.Found = true; s.FoundMinute = State.Clock.Minute;
                var text = "You spotted " + s.Name + ", " + SiteKindName(s.Kind).ToLowerInvariant() + ". It is marked in your journal.";
                State.AddLog(LogCategory.Travel, text, "site:" + s.Id);
                Raise(CampaignEventKind.Info, text, false, "site:" + s.Id);
            }
            ExploreSite(Site(SiteHereId));
        }

        /// <summary>Searching the site the party stands at tells what it held, once.</summary>
        void ExploreSite(DiscoverySite here)
        {
            if (here == null || here.Explored) return;
            here.Explored = true;
            var def = World.Sites.FirstOrDefault(d => d.Id == here.Id);
            here.Outcome = def != null && def.Outcome.Length > 0 ? def.Outcome : "You searched " + here.Name + " and found nothing of note.";
            State.AddLog(LogCategory.Travel, "You explored " + here.Name + ". " + here.Outcome, "site:" + here.Id);
            State.Touch();
        }
    }
}
