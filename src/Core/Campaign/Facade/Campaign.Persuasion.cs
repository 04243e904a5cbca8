/*
 * Persuasion in talk: a clan head not yet willing to swear to the player's realm can be talked
 * round. Each try succeeds on odds from the player's charm, the Persuasion perks and the
 * difficulty's ease; enough successes before the tries run out win it, and the win is recorded
 * so the clan's recruitment no longer asks for the relation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Conversation
{
    public static partial class Topics
    {
        public const string Persuade = "persuade", Argue = "argue", GiveUp = "giveup";
    }
}

namespace TabsBannerlord.Core.Campaign
{
    using Topics = TabsBannerlord.Core.Conversation.Topics;

    /// <summary>A persuasion under way in a talk: what is asked, tries left, successes needed and made, and the remarks so far.</summary>
    public sealed class PersuasionSession
    {
        public string ClanId = "", Request = "";
        public int RoundsLeft = 5, Required = 3, Progress;
        public bool Won;
        public List<string> History = new List<string>();
        public bool Finished => Won || RoundsLeft <= 0 || Progress >= Required;
    }

    public sealed partial class Conversation { public PersuasionSession Persuasion; }

    public sealed partial class Campaign
    {
        /// <summary>The chance one try succeeds: 30% plus a third of charm in points, raised by the Persuasion perks, times the difficulty's ease.</summary>
        public double PersuasionOdds() => Math.Clamp((0.3 + State.PlayerHero.Skill("charm") / 300.0) * (1 + PersonalPerk(State.PlayerHero, PerkEffect.Persuasion)) * Settings.PersuasionEase, 0, 1);

        /// <summary>Why the hero can't be asked to swear their house: only a clan head whose recruitment waits on relation alone.</summary>
        public string PersuadeReason(Hero hero)
        {
            var clan = State.Clans.Get(hero?.ClanId);
            if (clan == null || clan.LeaderHeroId != hero.Id || clan.Id == State.PlayerClanId) return "Only the head of another house can swear it to your realm.";
            if (RecruitPersuaded(clan.Id)) return "They are already persuaded.";
            string why = ClanAllegianceSystem.QuoteClanRecruitment(clan.Id, false, 0).Reason;
            return why.StartsWith("This clan requires", StringComparison.Ordinal) ? "" : why.Length > 0 ? why : "They would swear already.";
        }

        void AddPersuasionOptions(Conversation talk, Hero hero, Action<string, string, string> add)
        {
            if (talk.Persuasion is { Finished: false })
            {
                add(Topics.Argue, "Hear me out: your house would do well with us.", "");
                add(Topics.GiveUp, "Let us leave it there.", "");
            }
            else if (hero.ClanId != State.PlayerClanId && State.Clans.Get(hero.ClanId)?.LeaderHeroId == hero.Id)
            {
                add(Topics.Persuade, "Would your house swear to my realm?", PersuadeReason(hero));
                add(Topics.Oath, "Hear my offer for your oath.", BarterReason(BarterKind.Recruit, hero.Id, ""));
            }
        }

        /// <summary>Starts, argues or gives up a persuasion in the talk.</summary>
        CommandResult Persuade(Conversation talk, Hero hero, string optionId)
        {
            if (optionId == Topics.Persuade)
            {
                string why = PersuadeReason(hero);
                if (why.Length > 0) return CommandResult.Fail(why);
                talk.Persuasion = new PersuasionSession { ClanId = hero.ClanId, Request = "swear their house to your realm" };
                talk.Lines.Add("Convince me, then.");
                return CommandResult.Success();
            }
            var s = talk.Persuasion;
            if (s == null || s.Finished) return CommandResult.Fail("There is nothing to argue.");
            if (optionId == Topics.GiveUp) { s.RoundsLeft = 0; s.History.Add("Given up."); talk.Lines.Add("As you wish."); return CommandResult.Success(); }
            s.RoundsLeft--;
            bool ok = State.Random.Get("persuasion").Chance(PersuasionOdds());
            if (ok) s.Progress++;
            s.History.Add(ok ? "They nod." : "They are not moved.");
            if (s.Progress >= s.Required)
            {
                s.Won = true;
                State.PersuadedClanIds ??= new List<string>();
                if (!State.PersuadedClanIds.Contains(s.ClanId)) State.PersuadedClanIds.Add(s.ClanId);
                talk.Lines.Add("Very well. Make your offer, and my house will hear it.");
                State.Touch();
                return CommandResult.Success("You have persuaded " + hero.Name + ".");
            }
            if (s.RoundsLeft <= 0) { talk.Lines.Add("No. My mind is made up."); return CommandResult.Success(hero.Name + " will not be persuaded."); }
            talk.Lines.Add(ok ? "There is something in that." : "I don't see it.");
            return CommandResult.Success();
        }
    }
}
