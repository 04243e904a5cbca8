/*
 * Runs the player's side of courtship and marriage through the campaign host and its shared
 * CampaignState. Every public command first calls a matching reason method, which returns an empty
 * string when the action is allowed and a player-facing message when it is not. Only after that
 * check does the command change state, and it then calls Touch. Courtship progress lives in
 * State.Families.Courtships, one record per courted hero with the player hero as suitor. Court
 * rolls the outcome and CourtResult records it; Propose needs a won record, while ArrangeMarriage
 * matches family members directly, and both pay the marriage gift before Marry runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Marriage. To marry someone you court them: a few good conversations (charm) win their favour,
    /// after which you can ask for their hand.
    /// </summary>
    internal sealed class CourtshipSystem
    {
        /// <summary>
        /// The campaign host; every state read, rule check and marriage action goes through it.
        /// </summary>
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal CourtshipSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { this.C = host; }

        /// <summary>
        /// Reads the host's State on every access rather than caching it, so a state replaced on
        /// the host is seen at once.
        /// </summary>
        private CampaignState State { get { return this.C.State; } }

        /// <summary>A free settlement you can marry in, or null (not in one, or too dangerous).</summary>
        public Settlement MeetingPlace()
        {
            // Both the party and the player activity must say InSettlement; if either does not,
            // there is no meeting place.
            Party party = this.State.PlayerParty;
            if (party == null || party.State != PartyState.InSettlement || this.State.Player.Activity != PlayerActivity.InSettlement)
                return null;
            // A settlement id that resolves to nothing, or a hideout, also yields null.
            Settlement at = this.State.Settlements.Get(party.CurrentSettlementId);
            return at != null && at.Type != SettlementType.Hideout ? at : null;
        }

        /// <summary>The marriageable nobles in this settlement.</summary>
        public List<Hero> NoblesHere()
        {
            Settlement here = this.MeetingPlace();
            if (here == null) return new List<Hero>();
            // Gathers hero ids in two passes: heroes in other parties parked here, then party-less
            // heroes who are in this settlement; Contains keeps each id once.
            var ids = new List<string>();
            foreach (Party p in this.State.Parties)
                if (p.State == PartyState.InSettlement && p.CurrentSettlementId == here.Id && p.Id != this.State.PlayerPartyId)
                    foreach (string id in p.Troops.Heroes) if (!ids.Contains(id)) ids.Add(id);
            foreach (Hero h in this.State.Heroes)
                if (h.State == HeroState.Alive && h.SettlementId == here.Id && string.IsNullOrEmpty(h.PartyId) && !ids.Contains(h.Id)) ids.Add(h.Id);
            // Keeps living grown lords outside the player's clan; `?.IsBandit == false` is false
            // when the clan is missing, so heroes with an unknown clan are dropped too. Sorting by
            // name, then id, gives a stable order when names tie.
            return ids.Select(id => this.State.Heroes.Get(id)).Where(h => h != null && h.State == HeroState.Alive && h.ClanId != this.State.PlayerClanId
                    && h.Occupation == HeroOccupation.Lord && this.C.IsGrown(h) && this.State.Clans.Get(h.ClanId)?.IsBandit == false)
                .OrderBy(h => h.Name, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
        }

        public CourtshipState CourtshipOf(string heroId)
        {
            // Only the player's own courtship of this hero counts; null when Families or its list
            // is absent.
            return this.State.Families?.Courtships?.FirstOrDefault(c => c.HeroId == heroId && c.SuitorId == this.State.PlayerHeroId);
        }

        public List<CourtshipState> PlayerCourtships()
        {
            // Returns an empty list rather than null when there is no courtship data.
            return this.State.Families?.Courtships?.Where(c => c.SuitorId == this.State.PlayerHeroId).ToList() ?? new List<CourtshipState>();
        }

        /// <summary>The marriage gift (long) for this noble, by their clan's tier.</summary>
        public long MarriageGiftFor(Hero noble)
        {
            // The gift follows the noble's current clan, so it must be read before a marriage
            // moves them; a null noble looks up the clan id as an empty string.
            return Families.MarriageGift(global::TabsBannerlord.Core.Campaign.Campaign.ClanTier(this.State.Clans.Get(noble?.ClanId ?? "")));
        }

        /// <summary>Why family commands are closed right now: the heir choice, an ended line, or not being free.</summary>
        internal string FamilyCommandReason()
        {
            // Checks run in a fixed order and the first failure wins; the empty string at the end
            // means family commands are open.
            if (this.C.AwaitingHeir) return "Choose your heir first.";
            if (this.C.LineEnded) return "Your line has ended.";
            CommandResult free = this.C.RequireFree();
            if (!free.Ok) return free.Message;
            if (this.State.PlayerHero == null || this.State.PlayerHero.State != HeroState.Alive) return "You're not free to do this.";
            return "";
        }

        /// <summary>Why a noble here can't hear talk of marriage: not here, besieged, no keep access, busy, or at war with your realm.</summary>
        internal string NobleHereReason(Hero noble, bool mustJoinYou)
        {
            // NoblesHere is empty without a meeting place, so past this check MeetingPlace returns
            // a settlement for the siege and keep tests.
            if (noble == null || !this.NoblesHere().Any(h => h.Id == noble.Id)) return "That person is not here.";
            if (this.C.IsSettlementBesieged(this.MeetingPlace())) return "Not while this place is under siege.";
            if (!this.C.HasKeepAccess(this.MeetingPlace()))
                return "You need to get into the keep to meet " + noble.Name + ": bribe the guards, or come as a member of the realm.";
            if (this.C.HeroBusy(noble)) return noble.Name + " is busy with their duties just now.";
            Clan theirClan = this.State.Clans.Get(noble.ClanId);
            // Hostility is only tested when the noble's clan is found.
            if (theirClan != null && this.State.AreHostile(this.State.PlayerClan, theirClan)) return "Your realm is at war with " + theirClan.Name + ".";
            // mustJoinYou marks a noble who would leave their clan; a clan leader can't be that
            // person.
            if (mustJoinYou && theirClan?.LeaderHeroId == noble.Id) return noble.Name + " leads " + theirClan.Name + " and will not leave it to marry.";
            return "";
        }

        public string CourtReason(string heroId)
        {
            string roomReason = this.FamilyCommandReason();
            if (roomReason.Length > 0) return roomReason;
            Hero noble = this.State.Heroes.Get(heroId);
            // In a courtship the noble always joins the player's clan, so mustJoinYou is true.
            roomReason = this.NobleHereReason(noble, mustJoinYou: true);
            if (roomReason.Length > 0) return roomReason;
            Hero me = this.State.PlayerHero;
            string reason = this.C.MarriageReason(me, noble);
            // MarriageReason's wording names the hero, so text such as the player's name followed
            // by " is" becomes "You are" and the name followed by "'s" becomes "Your"; other
            // phrasings pass through unchanged.
            if (reason.Length > 0) return reason.Replace(me.Name + " is", "You are").Replace(me.Name + "'s", "Your");
            int relation = this.C.ClanRelation(this.State.PlayerClanId, noble.ClanId);
            // Courting tolerates relations down to -10 inclusive; the proposal itself needs at
            // least 0 (see AgreementReason).
            if (relation < -10) return $"Relations with {this.State.Clans.Get(noble.ClanId)?.Name} are too poor ({relation}) for a courtship.";
            CourtshipState cs = this.CourtshipOf(heroId);
            // The refusal holds while RefusedUntilDay is after today: refused on day 40 gives 68,
            // which blocks days 40 to 67.
            if (cs != null && cs.Refused && cs.RefusedUntilDay > this.State.Clock.Day)
                return $"{noble.Name} isn't interested in you for now (try again on day {cs.RefusedUntilDay + 1}).";
            // A won courtship can't be courted further; the next step is Propose.
            if (cs != null && cs.Won) return "You have won " + noble.Name + "'s favour: ask for their hand.";
            // Two-day cooldown between talks: a talk on day 10 blocks days 10 and 11 and allows
            // day 12. A negative LastTalkDay skips the cooldown.
            if (cs != null && cs.LastTalkDay >= 0 && this.State.Clock.Day - cs.LastTalkDay < 2)
                return $"You spoke with {noble.Name} recently. Give it {2 - (this.State.Clock.Day - cs.LastTalkDay)} day(s).";
            return "";
        }

        /// <summary>One conversation with a noble aimed at marriage (charm-weighted). Repeat until they're fond of you.</summary>
        public CommandResult Court(string heroId)
        {
            string reason = this.CourtReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero noble = this.State.Heroes.Require(heroId);
            CourtshipState cs = this.CourtshipOf(heroId);
            // Reaching here with Refused set means the refusal day has passed, so the old record
            // is dropped and courting restarts at zero.
            if (cs == null || cs.Refused)
            {
                this.State.Families.Courtships.RemoveAll(x => x.HeroId == heroId && x.SuitorId == this.State.PlayerHeroId);
                cs = new CourtshipState { HeroId = heroId, SuitorId = this.State.PlayerHeroId, StartedDay = this.State.Clock.Day };
                this.State.Families.Courtships.Add(cs);
            }
            // The success chance comes from the player's charm and the clan relation, drawn from
            // the "families" random stream.
            double chance = Families.CourtshipChance(this.State.PlayerHero.Skill("charm"), this.C.ClanRelation(this.State.PlayerClanId, noble.ClanId));
            // CourtResult does the bookkeeping; it does not recheck CourtReason, so a caller
            // passing an outcome directly skips those checks.
            return this.CourtResult(heroId, this.State.Random.Get("families").Chance(chance));
        }

        /// <summary>Record a courtship conversation's outcome.</summary>
        internal CommandResult CourtResult(string heroId, bool good)
        {
            Hero noble = this.State.Heroes.Require(heroId);
            CourtshipState cs = this.CourtshipOf(heroId);
            // Repeats Court's record setup so CourtResult also works when it is called on its own.
            if (cs == null || cs.Refused)
            {
                this.State.Families.Courtships.RemoveAll(x => x.HeroId == heroId && x.SuitorId == this.State.PlayerHeroId);
                cs = new CourtshipState { HeroId = heroId, SuitorId = this.State.PlayerHeroId, StartedDay = this.State.Clock.Day };
                this.State.Families.Courtships.Add(cs);
            }
            // Set on both outcomes, starting the two-day cooldown either way.
            cs.LastTalkDay = this.State.Clock.Day;
            // A talk earns 15 charm experience whether it goes well or not.
            this.C.GrantSkillExperience(this.State.PlayerHero, "charm", 15, true);
            string message;
            if (good)
            {
                cs.Progress++;
                // Won decides which message is shown; the count is shown against three good
                // conversations.
                message = cs.Won ? noble.Name + " is fond of you. Ask for their hand when you're ready." : $"Your conversation with {noble.Name} goes well ({cs.Progress} of {3}).";
            }
            else
            {
                cs.Failures++;
                // The third failed talk sets a 28-day refusal and clears both counters, so all
                // progress is lost.
                if (cs.Failures >= 3)
                {
                    cs.RefusedUntilDay = this.State.Clock.Day + 28;
                    cs.Progress = 0;
                    cs.Failures = 0;
                    message = noble.Name + " has lost interest in you.";
                }
                else message = $"Your conversation with {noble.Name} goes poorly ({3 - cs.Failures} more and they lose interest).";
            }
            // The log entry is tagged with the noble's id.
            this.State.AddLog(LogCategory.Info, message, noble.Id);
            this.State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>
        /// Shares CourtReason's opening checks but skips the -10 relation test and the cooldown; it
        /// needs a won courtship, then the clans' agreement.
        /// </summary>
        public string ProposeReason(string heroId)
        {
            string roomReason = this.FamilyCommandReason();
            if (roomReason.Length > 0) return roomReason;
            Hero noble = this.State.Heroes.Get(heroId);
            roomReason = this.NobleHereReason(noble, mustJoinYou: true);
            if (roomReason.Length > 0) return roomReason;
            Hero me = this.State.PlayerHero;
            string reason = this.C.MarriageReason(me, noble);
            if (reason.Length > 0) return reason.Replace(me.Name + " is", "You are").Replace(me.Name + "'s", "Your");
            CourtshipState cs = this.CourtshipOf(heroId);
            // With no record the progress shown is 0.
            if (cs == null || !cs.Won) return $"Win {noble.Name}'s favour first ({cs?.Progress ?? 0} of {3} good conversations).";
            return this.AgreementReason(noble);
        }

        /// <summary>Why the clans haven't agreed yet — the relation, then the marriage gift.</summary>
        internal string AgreementReason(Hero noble)
        {
            Clan theirClan = this.State.Clans.Get(noble.ClanId);
            int relation = this.C.ClanRelation(this.State.PlayerClanId, noble.ClanId);
            // Names their clan leader when one is found, otherwise a generic "Their clan's
            // leader".
            if (relation < 0) return $"{this.State.Heroes.Get(theirClan?.LeaderHeroId ?? "")?.Name ?? "Their clan's leader"} won't agree while relations between your clans are {relation} (needs {0}).";
            long gift = this.MarriageGiftFor(noble);
            // Gold exactly equal to the gift is enough.
            if (this.State.PlayerClan.Gold < gift) return $"The marriage gift to {theirClan?.Name} is {gift:N0} denars.";
            return "";
        }

        /// <summary>Split-economy marriage gift: yours, theirs.</summary>
        internal void PayMarriageGift(Hero noble)
        {
            long gift = this.MarriageGiftFor(noble);
            Clan theirs = this.State.Clans.Get(noble.ClanId);
            // The player's clan always pays; their clan receives the same amount only if it is
            // found, otherwise the gold is simply spent.
            this.State.Transact(this.State.PlayerClan, -gift, LedgerAccount.Marriage, "Marriage gift to " + theirs?.Name, false);
            if (theirs != null) this.State.Transact(theirs, gift, LedgerAccount.Marriage, "Marriage gift from " + this.State.PlayerClan.Name, false);
        }

        /// <summary>Ask for a won noble's hand. They join your clan (and your party) and you marry.</summary>
        public CommandResult Propose(string heroId)
        {
            // All checks happen in ProposeReason; past it, every step assumes a won courtship and
            // enough gold.
            string reason = this.ProposeReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero noble = this.State.Heroes.Require(heroId);
            Hero me = this.State.PlayerHero;
            // The gift is read before Marry, because after the marriage the noble's clan, and so
            // the tier, can change.
            long gift = this.MarriageGiftFor(noble);
            this.PayMarriageGift(noble);
            // Marry must run first: JoinFamilyToPlayerParty only acts once the noble is in the
            // player's clan.
            this.C.Marry(me, noble, ofWhichFamily: noble);
            this.JoinFamilyToPlayerParty(noble);
            string message = $"You and {noble.Name} are married. {noble.Name} joins your clan and your party (marriage gift {gift:N0} denars).";
            this.State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>A living hero of your clan joins your party, if you have one.</summary>
        internal void JoinFamilyToPlayerParty(Hero h)
        {
            // Does nothing for heroes of other clans or the dead.
            if (h.ClanId != this.State.PlayerClanId || h.State != HeroState.Alive) return;
            Party mine = this.State.PlayerParty;
            // A missing, destroyed or disbanded player party means nobody joins.
            if (mine == null || mine.State == PartyState.Destroyed || mine.State == PartyState.Disbanded) return;
            this.C.JoinCompanionToPlayerParty(h);
        }

        // --- arranging a marriage for a member of your family ---

        /// <summary>Your grown, unmarried family members who could marry (for the UI picker).</summary>
        public List<Hero> MarriageableFamily()
        {
            // Excludes the player; members must be living, grown, marked as family and without a
            // spouse, sorted by name.
            return this.State.Heroes.Where(h => h.ClanId == this.State.PlayerClanId && !h.IsPlayer && h.IsFamily && h.State == HeroState.Alive && this.C.IsGrown(h) && this.C.SpouseOf(h) == null)
                .OrderBy(h => h.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>Why a family member can't marry this noble just now (empty if they could).</summary>
        public string ArrangeReason(string memberId, string nobleId)
        {
            string roomReason = this.FamilyCommandReason();
            if (roomReason.Length > 0) return roomReason;
            Hero member = this.State.Heroes.Get(memberId);
            // Membership in MarriageableFamily covers the grown, unmarried and alive rules in one
            // test.
            if (member == null || !this.MarriageableFamily().Any(h => h.Id == memberId)) return "Pick a grown, unmarried member of the family.";
            Hero noble = this.State.Heroes.Get(nobleId);
            Hero a = member, b = noble;
            // homed is the partner who changes clan: the noble when the member is male, otherwise
            // the member. For example, a daughter marrying a lord is homed and joins his clan.
            Hero homed = a.Sex == HeroSex.Male ? b : a;
            // The clan-leader rule applies to the noble only when the noble would move, so a
            // leader may take in a female family member.
            roomReason = this.NobleHereReason(noble, mustJoinYou: ReferenceEquals(homed, noble));
            if (roomReason.Length > 0) return roomReason;
            string reason = this.C.MarriageReason(member, noble);
            if (reason.Length > 0) return reason;
            // A member who would move must not still lead another active party.
            if (ReferenceEquals(homed, member) && this.State.Parties.Any(p => p.LeaderHeroId == member.Id && p.Id != this.State.PlayerPartyId && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                return member.Name + " leads a party; call them back first.";
            // The busy check on the member is also only needed when they would leave.
            if (ReferenceEquals(homed, member) && this.C.HeroBusy(member)) return member.Name + " is busy with their duties just now.";
            return this.AgreementReason(noble);
        }

        /// <summary>Marry a family member to a noble here; the woman joins the man's clan.</summary>
        public CommandResult ArrangeMarriage(string memberId, string nobleId)
        {
            string reason = this.ArrangeReason(memberId, nobleId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero member = this.State.Heroes.Require(memberId);
            Hero noble = this.State.Heroes.Require(nobleId);
            Hero a = member, b = noble;
            // Recomputes the same homed partner as ArrangeReason, so the check and the action
            // agree.
            Hero homed = a.Sex == HeroSex.Male ? b : a;
            // Gift and clan are captured before Marry because the noble may change clan; the
            // message names the clan the member joins.
            long gift = this.MarriageGiftFor(noble);
            Clan theirClan = this.State.Clans.Get(noble.ClanId);
            this.PayMarriageGift(noble);
            this.C.Marry(member, noble, ofWhichFamily: homed);
            // Only a noble who moves into the player's clan is added to the player's party.
            if (ReferenceEquals(homed, noble)) this.JoinFamilyToPlayerParty(noble);
            string message = !ReferenceEquals(homed, noble)
                ? $"{member.Name} and {noble.Name} are married; {member.Name} joins {theirClan?.Name} (marriage gift {gift:N0} denars)."
                : $"{member.Name} and {noble.Name} are married; {noble.Name} joins your clan and your party (marriage gift {gift:N0} denars).";
            this.State.Touch();
            return CommandResult.Success(message);
        }

        // --- the player's sex and the family rules ---

        /// <summary>True while you may still choose your character's sex.</summary>
        public bool PlayerSexChoiceNeeded
        {
            // The choice opens only once family rules have started, and closes for good when
            // PlayerSexChosen is set.
            get { return this.State.Families != null && this.State.Families.Started && !this.State.Families.PlayerSexChosen && this.State.PlayerHero != null; }
        }

        /// <summary>Set your character's sex, once — while you can still choose (no marriage, no children yet).</summary>
        public CommandResult SetPlayerSex(HeroSex sex)
        {
            // None is not a valid answer.
            if (sex == HeroSex.None) return CommandResult.Fail("Choose a man or a woman.");
            if (!this.PlayerSexChoiceNeeded) return CommandResult.Fail("Your character's sex is already decided.");
            Hero me = this.State.PlayerHero;
            // Even while the choice is open, a spouse or any child locks the sex.
            if (this.C.SpouseOf(me) != null || this.C.ChildrenOf(me).Any()) return CommandResult.Fail("It can no longer change.");
            me.Sex = sex;
            // Setting the flag makes PlayerSexChoiceNeeded false, so the choice happens once.
            this.State.Families.PlayerSexChosen = true;
            this.State.Touch();
            return CommandResult.Success(sex == HeroSex.Female ? "Your character is a woman." : "Your character is a man.");
        }

        /// <summary>
        /// Maps a rule key to one campaign setting on the host; an unknown key fails without
        /// changing anything or logging.
        /// </summary>
        public CommandResult SetFamilyRule(string rule, bool on)
        {
            CampaignSettings s = this.C.Settings;
            string name;
            switch (rule)
            {
                case "aging": s.PeopleAge = on; name = "People grow older"; break;
                case "oldage": s.OldAgeDeaths = on; name = "Deaths of old age"; break;
                case "births": s.Births = on; name = "Children are born"; break;
                case "marriage": s.LordsMarry = on; name = "Lords and ladies marry"; break;
                default: return CommandResult.Fail("Unknown family rule.");
            }
            // The change is logged as well as returned, so it appears in the campaign log.
            this.State.AddLog(LogCategory.Info, name + (on ? ": on." : ": off."));
            this.State.Touch();
            return CommandResult.Success(name + (on ? " (on)." : " (off)."));
        }
    }
}
