/*
 * Decides when a computer-run clan's noble line has ended, hands that clan to its nearest kin, and
 * carries out the player's divorce. InheritExtinctClans walks AI clans in id order, skips any
 * whose line lives on or that rules a kingdom, picks an heir with ClanHeir, and then lets Inherit
 * move parties, fiefs, gold and members before marking the clan eliminated. ClanHeir ranks
 * candidates with KinRank, measured against the hero LastOfLine returns. Divorce first runs
 * DivorceReason, which also calls DivorceDestination, so a destination clan is known to exist
 * before any state changes. All data lives in the host campaign's shared state, and every path
 * that changes it ends with State.Touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Clan succession, divorce and inheritance, and the command behind Family > Divorce.
    internal sealed class FamilyLawSystem
    {
        /// <summary>
        /// The host campaign supplies all state and helpers; this class keeps no state of its own.
        /// </summary>
        readonly Campaign C;
        internal FamilyLawSystem(Campaign host) { C = host; }
        CampaignState State { get { return C.State; } }

        // A clan still in play: neither a bandit clan nor eliminated.
        bool LivingClan(Clan clan)
        {
            return clan != null && !clan.IsBandit && !clan.IsEliminated;
        }
        bool AiClan(Clan clan)
        {
            // Excluding the player's clan means LineEnded, ClanHeir and InheritExtinctClans never
            // act on it.
            return LivingClan(clan) && clan.Id != State.PlayerClanId;
        }
        // An AI clan's line has ended once none of its living members is an adult
        // noble who is either free or captive.
        internal bool LineEnded(Clan clan)
        {
            // Only Active or Captive count, so an inactive adult noble does not keep the line alive.
            return AiClan(clan) && !State.Heroes.Any(h => h.ClanId == clan.Id && h.State != HeroState.Dead
                && C.IsGrown(h) && C.IsNoble(h) && (h.State == HeroState.Active || h.State == HeroState.Captive));
        }
        internal bool RulesAKingdom(Clan clan)
        {
            // Eliminated kingdoms are ignored, so a clan that ruled only a fallen kingdom can
            // still be inherited.
            return State.Kingdoms.Any(k => !k.IsEliminated && k.RulerClanId == clan.Id);
        }

        // The last hero the clan had - its leader, else its most recently dead noble or
        // lord: the yardstick for nearness of kin, and the name in the line of inheritance.
        internal Hero LastOfLine(Clan clan)
        {
            var leader = State.Heroes.Get(clan.LeaderHeroId);
            // A leader id that points at a hero now in another clan is ignored.
            if (leader != null && leader.ClanId == clan.Id) return leader;
            // Ties on death day fall to the ordinal id, so the result is repeatable; null when the
            // clan has no dead noble or lord.
            return State.Heroes
                .Where(h => h.ClanId == clan.Id && h.State == HeroState.Dead
                    && (C.IsNoble(h) || h.Occupation == HeroOccupation.Lord))
                .OrderByDescending(h => h.DeathDay)
                .ThenBy(h => h.Id, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        // Nearness of kin to the last of the line: children first, then a spouse (not a
        // divorced one), a sibling, parents, grandchildren, a sibling's children, and
        // last those born of the clan or with a parent of it - -1 for none of them.
        internal int KinRank(Hero last, Clan clan, Hero h)
        {
            // With no last hero, only the rank 6 test below can match.
            if (last != null)
            {
                if (h.FatherId == last.Id || h.MotherId == last.Id) return 0;
                // && binds tighter than ||, so this matches the current spouse, or a former spouse
                // not also recorded as divorced; Divorce adds to both lists, so a divorced pair
                // never ranks 1 here.
                if (h.Id == last.SpouseId || last.FormerSpouseIds?.Contains(h.Id) == true
                    && last.DivorcedIds?.Contains(h.Id) != true) return 1;
                if (C.SiblingsOf(last).Any(x => x.Id == h.Id)) return 2;
                if (last.FatherId == h.Id || last.MotherId == h.Id) return 3;
                // Rank 4: one of h's parents is a child of the last hero.
                if (C.ParentsOf(h).Any(p => p.FatherId == last.Id || p.MotherId == last.Id)) return 4;
                // Rank 5: one of h's parents is a sibling of the last hero.
                if (C.ParentsOf(h).Any(p => C.SiblingsOf(last).Any(x => x.Id == p.Id))) return 5;
            }
            // A parent counts through either their current clan or their birth clan.
            if (C.ParentsOf(h).Any(p => p.ClanId == clan.Id || p.BirthClanId == clan.Id)
                || h.BirthClanId == clan.Id) return 6;
            return -1;
        }

        // Who inherits when an AI clan's line ends: its nearest adult kin of another
        // clan still in play - the player first among equally near kin, then the eldest.
        // Null for clans that are not AI clans, or when there is no kin.
        public Hero ClanHeir(Clan clan)
        {
            // Returns null for the player's clan and for bandit or eliminated clans.
            if (!AiClan(clan)) return null;
            var last = LastOfLine(clan);
            // Heroes of bandit or eliminated clans are never candidates. Example: two rank 2
            // siblings, the player aged 30 and a lord aged 50; the player wins, because the player
            // test comes before age.
            return State.Heroes
                .Where(h => h.State != HeroState.Dead && h.ClanId != clan.Id && C.IsGrown(h)
                    && (C.IsNoble(h) || h.IsPlayer) && LivingClan(State.Clans.Get(h.ClanId)))
                .Select(h => new { Hero = h, Rank = KinRank(last, clan, h) })
                .Where(x => x.Rank >= 0)
                .OrderBy(x => x.Rank)
                .ThenBy(x => x.Hero.IsPlayer ? 0 : 1)
                .ThenByDescending(x => C.HeroAge(x.Hero))
                .ThenBy(x => x.Hero.Id, StringComparer.Ordinal)
                .Select(x => x.Hero)
                .FirstOrDefault();
        }

        // Once a clan's line is out and it rules no kingdom, the nearest kin still in
        // play inherits it: its fiefs, gold, trade parties and every living member.
        internal void InheritExtinctClans()
        {
            // The list is a snapshot because Inherit flags clans eliminated and moves heroes while
            // the loop runs; id order keeps results repeatable, and later clans see the changes
            // made by earlier ones.
            foreach (var clan in State.Clans.Where(AiClan).OrderBy(c => c.Id, StringComparer.Ordinal).ToList())
            {
                // A ruling clan is left in place even with no line left.
                if (!LineEnded(clan) || RulesAKingdom(clan)) continue;
                var heir = ClanHeir(clan);
                // With no kin, nothing changes and the clan is tested again on the next call.
                if (heir != null) Inherit(clan, State.Clans.Require(heir.ClanId), heir);
            }
        }

        internal void Inherit(Clan clan, Clan to, Hero heir)
        {
            // Taken before members move, since afterwards the leader no longer belongs to the clan
            // and LastOfLine would look only among the dead.
            var last = LastOfLine(clan);
            bool toPlayer = to.Id == State.PlayerClanId;

            // Trade goes with it - a clan caravan becomes one of the heir's unless the
            // heir is the player's clan; any other caravan is sold out, its gold passed
            // on and the party destroyed. Lord parties are disbanded.
            foreach (var party in State.Parties.Where(p => p.ClanId == clan.Id
                && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded
                && string.IsNullOrEmpty(p.EncounterId) && p.State != PartyState.Engaged).ToList())
            {
                // Parties in an encounter or engaged are not touched and keep the old clan's id.
                var caravan = C.CaravanFor(party);
                // When the player's clan inherits, even a clan caravan goes through the branch
                // below, which sells it off rather than transferring it.
                if (caravan != null && caravan.ClanCaravan && !toPlayer)
                {
                    caravan.OwnerClanId = to.Id;
                    party.ClanId = to.Id;
                    party.Name = to.Name + " caravan";
                }
                else if (caravan != null)
                {
                    // The caravan's gold goes to the heir's clan under the Trade account before
                    // the party is emptied and destroyed.
                    if (party.Gold > 0) State.Transact(to, party.Gold, LedgerAccount.Trade, "Inherited from " + party.Name, false);
                    party.Gold = 0;
                    party.Cargo.Clear();
                    party.Troops.Stacks.Clear();
                    caravan.Status = "Disbanded";
                    caravan.CargoCosts.Clear();
                    OutcomeCommitter.DestroyParty(C, party, "its clan's line ended");
                }
                else if (party.Kind == PartyKind.Lord) C.DisbandLordParty(party, "the line of " + clan.Name + " ended");
            }

            // Hideouts stay with the old clan; other settlements pass in id order.
            var fiefs = State.Settlements
                .Where(s => s.OwnerClanId == clan.Id && s.Type != Content.SettlementType.Hideout)
                .OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
            foreach (var fief in fiefs) C.ChangeSettlementOwner(fief, to.Id);

            // A clan in debt passes on nothing, since negative gold is clamped to zero.
            long gold = Math.Max(0, clan.Gold);
            if (gold > 0)
            {
                // A debit on one side and a matching credit on the other keep the two clans'
                // ledgers balanced.
                State.Transact(clan, -gold, LedgerAccount.Other, "Inheritance passed to " + to.Name, false);
                State.Transact(to, gold, LedgerAccount.Other, "Inheritance from " + clan.Name, false);
            }

            // Every living member moves, in id order, not only children.
            var wards = State.Heroes.Where(h => h.ClanId == clan.Id && h.State != HeroState.Dead)
                .OrderBy(h => h.Id, StringComparer.Ordinal).ToList();
            foreach (var ward in wards) C.MoveHeroToClan(ward, to);

            // Done only after everything has moved; from here on AiClan and LivingClan reject the
            // clan.
            clan.IsEliminated = true;
            clan.LeaderHeroId = "";
            C.ClearClanIndependentDiplomacy(clan.Id);

            // Example: fiefs A and B, 1500 gold and one member give "A, B and 1,500 denars; 1
            // child goes with them as wards"; N0 uses the current culture's digit grouping.
            string passed = (fiefs.Count > 0 ? string.Join(", ", fiefs.Select(s => s.Name).ToArray()) : "no fiefs")
                + (gold > 0 ? " and " + gold.ToString("N0") + " denars" : "")
                + (wards.Count > 0 ? "; " + wards.Count + (wards.Count == 1 ? " child goes" : " children go")
                    + " with them as wards" : "");
            // Says "you" only when the heir is the player hero and the receiving clan is the
            // player's.
            string text = "The line of " + clan.Name + " has ended" + (last != null ? " with " + last.Name : "")
                + ". " + heir.Name + (toPlayer && heir.IsPlayer ? ", you, " : " of " + to.Name + ", ")
                + "the nearest kin, inherits " + passed + ".";
            // Filed as Family news for the player, as War news otherwise.
            State.AddLog(toPlayer ? LogCategory.Family : LogCategory.War, text, clan.Id, to.Id, heir.Id);
            // Only an inheritance by the player's clan raises an event.
            if (toPlayer) C.Raise(CampaignEventKind.Family,
                (heir.IsPlayer ? "You inherit" : to.Name + " inherits") + " from " + clan.Name + ": " + passed + ".",
                true, clan.Id, heir.Id);
            // Fief owners and clan lists have changed, so diplomacy is refreshed.
            C.OnDiplomacyChanged();
            State.Touch();
        }

        // Where a divorced spouse goes: back to their own clan of birth, that of a
        // parent, or a sibling's, else the AI clan of their culture with fewest living
        // members, else any AI clan with fewest.
        internal Clan DivorceDestination(Hero spouse)
        {
            if (spouse == null) return null;
            // The ?? guards a hero with no birth clan id.
            var byBirth = State.Clans.Get(spouse.BirthClanId ?? "");
            if (AiClan(byBirth)) return byBirth;
            // Parents are tried in the order ParentsOf gives them.
            foreach (var parent in C.ParentsOf(spouse))
            {
                var kin = State.Clans.Get(parent.ClanId);
                if (AiClan(kin)) return kin;
            }
            // Siblings are sorted by id so that the choice is repeatable.
            foreach (var sibling in C.SiblingsOf(spouse).OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                var kin = State.Clans.Get(sibling.ClanId);
                if (AiClan(kin)) return kin;
            }
            // The player's clan is never in the pool; null comes back only when no AI clan exists.
            var pool = State.Clans.Where(AiClan).ToList();
            var sameCulture = pool.Where(c => c.CultureId == spouse.CultureId).ToList();
            return (sameCulture.Count > 0 ? sameCulture : pool)
                .OrderBy(c => C.LivingClanMembers(c).Count).ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        // The reason a Family > Divorce command is refused, or "" when there is nothing
        // against it.
        public string DivorceReason()
        {
            var h = State.PlayerHero;
            // The first failing check wins, so the order of these tests sets which message the
            // player sees.
            if (h == null || h.State != HeroState.Active) return "You are not free to do that.";
            if (C.AwaitingHeir || C.LineEnded) return "Choose your heir first.";
            var activity = State.Player.Activity;
            if (activity == PlayerActivity.Captive) return "You are a prisoner.";
            if (activity == PlayerActivity.InBattle || activity == PlayerActivity.InEncounter) return "Finish the encounter first.";
            var spouse = C.SpouseOf(h);
            if (spouse == null) return "You are not married.";
            if (spouse.ClanId != State.PlayerClanId) return spouse.Name + " is not of your clan.";
            if (spouse.State != HeroState.Active) return spouse.Name + " must be free first.";
            // A due day of zero or more means a child is expected, for either partner.
            if (h.ChildDueDay >= 0 || spouse.ChildDueDay >= 0) return "Wait until the child is born.";
            if (C.GovernorAssignedSettlement(spouse.Id) != null) return "Recall " + spouse.Name + " from governing first.";
            if (State.Parties.Any(p => p.LeaderHeroId == spouse.Id && p.State != PartyState.Destroyed
                && p.State != PartyState.Disbanded)) return spouse.Name + " leads a party of their own: bring them back first.";
            if (C.HeroBusy(spouse)) return spouse.Name + " is busy.";
            // This guarantees that Divorce receives a non-null home clan.
            if (DivorceDestination(spouse) == null) return "There is nowhere for " + spouse.Name + " to go.";
            return "";
        }

        // Breaks a marriage both ways: neither counts the other a spouse any more, each
        // records the other as divorced, and the spouse leaves for their new clan while
        // the children stay. Relation -20 with that clan follows. Any open courtship
        // with the spouse is withdrawn.
        public CommandResult Divorce()
        {
            string blocker = DivorceReason();
            // Every check runs before anything changes, so a refusal leaves state untouched.
            if (blocker.Length > 0) return CommandResult.Fail(blocker);
            var h = State.PlayerHero;
            // Read before SpouseId is cleared, since after that SpouseOf would find no spouse.
            var spouse = C.SpouseOf(h);
            var home = DivorceDestination(spouse);
            h.SpouseId = "";
            spouse.SpouseId = "";
            // The four lists are created only when first needed.
            if (h.FormerSpouseIds == null) h.FormerSpouseIds = new List<string>();
            if (spouse.FormerSpouseIds == null) spouse.FormerSpouseIds = new List<string>();
            if (h.DivorcedIds == null) h.DivorcedIds = new List<string>();
            if (spouse.DivorcedIds == null) spouse.DivorcedIds = new List<string>();
            h.FormerSpouseIds.Add(spouse.Id);
            spouse.FormerSpouseIds.Add(h.Id);
            // These entries keep the divorced pair out of rank 1 in KinRank.
            h.DivorcedIds.Add(spouse.Id);
            spouse.DivorcedIds.Add(h.Id);
            // A no-op when Families or Courtships is null.
            State.Families?.Courtships?.RemoveAll(c => c.HeroId == spouse.Id || c.SuitorId == spouse.Id);
            // Only the spouse moves, so the children keep their clan.
            C.MoveHeroToClan(spouse, home);
            // The relation drop applies between the player's clan and the spouse's new clan.
            C.AdjustClanRelation(State.PlayerClanId, home.Id, -20);
            string text = "You and " + spouse.Name + " are divorced. " + spouse.Name + " returns to " + home.Name
                + "; your children stay with you.";
            State.AddLog(LogCategory.Info, text, h.Id, spouse.Id, home.Id);
            C.Raise(CampaignEventKind.Family, text, false, h.Id, spouse.Id);
            State.Touch();
            return CommandResult.Success(text);
        }
    }
}
