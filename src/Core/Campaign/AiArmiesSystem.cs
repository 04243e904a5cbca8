/*
 * Keeps each warring realm's field army in the campaign state, from its forming through its daily
 * upkeep to its breaking up. EnsureKingdomArmyFields must run first: the daily tick returns early
 * until the state is initialized, and forming reads the army list with no null check. Each day the
 * tick prunes members, wears down cohesion and disbands failed armies, then tries to form new ones
 * on every third day. Between ticks, AiArmyOptions offers members and marshals their army choices,
 * and the player join, leave and follow methods all act on the same PlayerJoined flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    /// <summary>
    /// Realm field armies. A living kingdom at war gathers its free lords around a
    /// marshal, preferring the ruling clan's leader and then the strongest lord. The
    /// members follow the marshal. Once gathered, the army resupplies when food runs
    /// low and besieges enemy towns and castles it can beat. The player may march
    /// with one. It disbands when the war ends, its marshal falls, its cohesion is
    /// spent, or its lords have gone.
    /// </summary>
    internal sealed class AiArmiesSystem {
        private readonly Campaign C;

        internal AiArmiesSystem(Campaign host) {
            C = host;
        }

        private CampaignRules Rules {
            get { return C.Rules; }
        }

        private CampaignState State {
            get { return C.State; }
        }

        /// <summary>
        /// Creates any missing containers and marks the state initialized with LastDay set to
        /// today, so the daily tick first runs on the next day. The state is touched only when
        /// something was actually created.
        /// </summary>
        public void EnsureKingdomArmyFields() {
            bool dirty = false;
            if (State.KingdomArmies == null) {
                State.KingdomArmies = new KingdomArmiesState();
                dirty = true;
            }
            KingdomArmiesState ka = State.KingdomArmies;
            if (ka.Armies == null) { ka.Armies = new List<AiArmy>(); dirty = true; }
            if (ka.AttachedTo == null) { ka.AttachedTo = new SortedDictionary<string, string>(StringComparer.Ordinal); dirty = true; }
            if (!ka.Initialized) { ka.Initialized = true; ka.LastDay = State.Clock.Day; dirty = true; }
            if (dirty) State.Touch();
        }

        public List<AiArmy> AiArmies {
            // Never null; when no army state exists, the new empty list is not stored, so anything
            // added to it is lost.
            get { return State.KingdomArmies?.Armies ?? new List<AiArmy>(); }
        }

        /// <summary>
        /// Matches the marshal, any member, or the player's party when the army has PlayerJoined
        /// set. JoinAiArmyReason refuses a second join, so at most one army carries that flag.
        /// </summary>
        public AiArmy AiArmyOf(Party p) {
            if (p == null) return null;
            return AiArmies.FirstOrDefault(a =>
                a.LeaderPartyId == p.Id || a.MemberPartyIds.Contains(p.Id)
                || (a.PlayerJoined && p.Id == State.PlayerPartyId));
        }

        public AiArmy PlayerAiArmy {
            get { return AiArmies.FirstOrDefault(a => a.PlayerJoined); }
        }

        /// <summary>
        /// True only for a member of the army led by leader, or the player in a joined army; the
        /// marshal itself does not count as marching with its own army.
        /// </summary>
        internal bool MarchesWithAiArmy(Party p, Party leader) {
            AiArmy a = AiArmies.FirstOrDefault(x => x.LeaderPartyId == leader?.Id);
            return a != null && p != null && (a.MemberPartyIds.Contains(p.Id)
                || (a.PlayerJoined && p.Id == State.PlayerPartyId));
        }

        /// <summary>
        /// Unlike MarchesWithAiArmy, this counts the marshal as well as the members, but not the
        /// player's own party.
        /// </summary>
        internal bool PlayerMarchesWith(Party p) {
            AiArmy a = PlayerAiArmy;
            return a != null && p != null && (p.Id == a.LeaderPartyId || a.MemberPartyIds.Contains(p.Id));
        }

        internal bool LiveLordParty(Party p) {
            return p != null && p.Kind == PartyKind.Lord && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded;
        }

        /// <summary>
        /// The minimum is a combatant count: 20 for a marshal and 10 for a commander, dropping to 5
        /// and 3 when forming is forced. The player's clan is always excluded, and so is any party
        /// already busy in an encounter, another army, a siege it leads or a raid.
        /// </summary>
        internal bool FreeForArmy(Party p, string kingdomId, int minimum) {
            if (!LiveLordParty(p) || p.Id == State.PlayerPartyId || p.ClanId == State.PlayerClanId || p.AiFrozen) return false;
            Clan clan = State.Clans.Get(p.ClanId);
            Hero lord = State.Heroes.Get(p.LeaderHeroId);
            if (clan == null || clan.IsEliminated || clan.KingdomId != kingdomId) return false;
            if (lord == null || !lord.CanFight || lord.ClanId != clan.Id) return false;
            if (p.State != PartyState.Idle && p.State != PartyState.InSettlement) return false;
            if (!string.IsNullOrEmpty(p.EncounterId) || C.MilitaryPartyFor(p) != null || C.ClanArmyContains(p.Id) || AiArmyOf(p) != null) return false;
            if (C.PartyCombatants(p) < minimum) return false;
            return !State.Sieges.Any(s => s.Stage != SiegeStage.Ended && s.BesiegerPartyId == p.Id)
                && p.ActiveRaid == null;
        }

        /// <summary>
        /// Either side of a stance may be this kingdom, but the opposing side must be a faction the
        /// diplomacy system knows.
        /// </summary>
        internal bool KingdomAtWar(string kingdomId) {
            return State.Stances.Any(s => s.Stance == Stance.War
                && ((s.A == kingdomId && C.KnownDiplomacyFaction(s.B)) || (s.B == kingdomId && C.KnownDiplomacyFaction(s.A))));
        }

        /// <summary>
        /// Counts the leader, then only live members within three times JoinBattleRadius of the
        /// leader, plus the joined player under the same limit. For example, with a radius of 2 a
        /// member 7 away adds nothing until it closes within 6.
        /// </summary>
        public double AiArmyStrength(AiArmy army) {
            Party leader = State.Parties.Get(army?.LeaderPartyId ?? "");
            if (leader == null) return 0;
            double radius = Rules.JoinBattleRadius * 3;
            return C.PartyStrength(leader)
                + army.MemberPartyIds.Select(id => State.Parties.Get(id))
                    .Where(p => LiveLordParty(p) && Vec2.Distance(p.Position, leader.Position) <= radius)
                    .Sum(C.PartyStrength)
                + (army.PlayerJoined && State.PlayerParty != null
                   && Vec2.Distance(State.PlayerParty.Position, leader.Position) <= radius
                    ? C.PartyStrength(State.PlayerParty) : 0);
        }

        /// <summary>
        /// Gathered once two days have passed since forming, or once every live member stands
        /// within twice JoinBattleRadius of the leader. An army with no live members counts as
        /// gathered at once, because All is true on an empty set.
        /// </summary>
        internal bool AiArmyGathered(AiArmy army, Party leader) {
            return State.Clock.Day - army.FormedDay >= 2
                || army.MemberPartyIds.Select(id => State.Parties.Get(id)).Where(LiveLordParty)
                    .All(p => Vec2.Distance(p.Position, leader.Position) <= Rules.JoinBattleRadius * 2);
        }

        internal void DailyKingdomArmies() {
            KingdomArmiesState ka = State.KingdomArmies;
            // LastDay makes this run at most once per campaign day, however often it is called.
            if (ka == null || !ka.Initialized || ka.LastDay >= State.Clock.Day) return;
            ka.LastDay = State.Clock.Day;
            State.Touch();
            // Iterates over a copy because DisbandAiArmy removes armies from the list.
            foreach (AiArmy army in ka.Armies.ToList()) {
                Party leader = State.Parties.Get(army.LeaderPartyId);
                // A missing party fails LiveLordParty first, so the clan lookup never runs on
                // null. Members whose clan has left the realm are dropped here as well.
                army.MemberPartyIds.RemoveAll(id => {
                    Party p = State.Parties.Get(id);
                    return !LiveLordParty(p) || State.Clans.Get(p.ClanId)?.KingdomId != army.KingdomId;
                });
                // Four points a day from a fresh 100 runs out after 25 days; each player join adds
                // 10.
                army.Cohesion = Math.Max(0, army.Cohesion - 4);
                if (army.PlayerJoined) {
                    if (State.PlayerClan?.KingdomId == army.KingdomId) C.AddPoliticalInfluence(State.PlayerClan, 0.5);
                }
                // Checked in this order, so a fallen marshal is the reason given even when the war
                // has also ended. The marshal also counts as fallen when his party is now led by
                // another hero. An empty string keeps the army.
                string why = !LiveLordParty(leader) || State.Heroes.Get(army.LeaderHeroId)?.CanFight != true || leader.LeaderHeroId != army.LeaderHeroId
                    ? "its marshal has fallen"
                    : !KingdomAtWar(army.KingdomId) ? "the war is over"
                    : army.Cohesion <= 0 ? "its cohesion is spent"
                    : army.MemberPartyIds.Count == 0 && !army.PlayerJoined ? "its lords have gone" : "";
                if (why.Length > 0) DisbandAiArmy(army, why);
            }
            // Runs after the disbanding, so a realm whose army broke up today can raise a new one
            // in the same tick.
            if (State.Clock.Day % 3 == 0) FormAiArmies(false);
        }

        /// <summary>
        /// A realm forms at most one army and only when it has none. Realms are visited in ordinal
        /// id order so the same state gives the same results. Returns how many armies were formed.
        /// </summary>
        internal int FormAiArmies(bool force) {
            KingdomArmiesState ka = State.KingdomArmies;
            int formed = 0;
            foreach (Kingdom kingdom in State.Kingdoms.Where(k => !k.IsEliminated && KingdomAtWar(k.Id)).OrderBy(k => k.Id, StringComparer.Ordinal).ToList()) {
                if (ka.Armies.Any(a => a.KingdomId == kingdom.Id)) continue;
                // Outside forced forming, a marshal candidate's clan also needs at least 20
                // influence, which is spent below.
                List<Party> pool = State.Parties.Where(p => FreeForArmy(p, kingdom.Id, force ? 5 : 20)
                    && (force || (State.Clans.Get(p.ClanId)?.Influence ?? 0) >= 20)).ToList();
                Clan ruler = C.ServiceRuler(kingdom.Id);
                // The ruling clan's leader sorts first, then the strongest party, with the id
                // breaking ties.
                Party marshal = pool.OrderByDescending(p => ruler != null && p.ClanId == ruler.Id
                    && State.Clans.Get(p.ClanId)?.LeaderHeroId == p.LeaderHeroId ? 1 : 0)
                    .ThenByDescending(C.PartyStrength).ThenBy(p => p.Id, StringComparer.Ordinal).FirstOrDefault();
                if (marshal == null) continue;
                // Takes the five nearest qualifying lords within strategic range 18, or 60 when
                // forced. Commanders pay no influence.
                List<Party> commanders = State.Parties.Where(p => p.Id != marshal.Id && FreeForArmy(p, kingdom.Id, force ? 3 : 10)
                    && Vec2.Distance(p.Position, marshal.Position) <= C.StrategicRange(force ? 60 : 18))
                    .OrderBy(p => Vec2.Distance(p.Position, marshal.Position)).ThenBy(p => p.Id, StringComparer.Ordinal)
                    .Take(5).ToList();
                // Without commanders no army is formed, and no influence is spent, because the
                // charge comes after this check.
                if (commanders.Count == 0) continue;
                Clan ownClan = State.Clans.Require(marshal.ClanId);
                if (!force) ownClan.Influence -= 20;
                formed++;
                var army = new AiArmy {
                    Id = State.Ids.Allocate("army"), KingdomId = kingdom.Id,
                    LeaderPartyId = marshal.Id, LeaderHeroId = marshal.LeaderHeroId,
                    MemberPartyIds = commanders.Select(p => p.Id).ToList(),
                    FormedDay = State.Clock.Day, Cohesion = 100
                };
                ka.Armies.Add(army);
                // Zeroing NextThinkMinute makes the members and the marshal decide again at once,
                // so they pick up their army options.
                foreach (Party p in commanders) p.NextThinkMinute = 0;
                marshal.NextThinkMinute = 0;
                Hero lordName = State.Heroes.Get(marshal.LeaderHeroId);
                string news = lordName?.Name + " of " + ownClan.Name + " gathers an army of " + kingdom.Name
                    + ": " + string.Join(", ", commanders.Select(m => State.Heroes.Get(m.LeaderHeroId)?.Name ?? m.Name)) + ".";
                State.AddLog(LogCategory.Politics, news, marshal.Id, kingdom.Id);
                Party player = State.PlayerParty;
                // The player is told only when in the same realm, not destroyed and within
                // strategic range 18 of the marshal.
                if (State.PlayerClan?.KingdomId == kingdom.Id && player != null && player.State != PartyState.Destroyed
                    && Vec2.Distance(player.Position, marshal.Position) <= C.StrategicRange(18)) {
                    C.Raise(CampaignEventKind.Info, news + " Ride to them and march with the army from Realm → Army.", false, marshal.Id);
                }
            }
            return formed;
        }

        internal void DisbandAiArmy(AiArmy army, string why) {
            // Members have their order cleared only if they are still following this marshal;
            // other orders are kept.
            State.KingdomArmies.Armies.Remove(army);
            foreach (Party m in army.MemberPartyIds.Select(id => State.Parties.Get(id)).Where(LiveLordParty)) {
                if (m.Order.Kind == OrderKind.Follow && m.Order.TargetId == army.LeaderPartyId) C.ClearOrder(m);
                m.NextThinkMinute = 0;
            }
            Party leader = State.Parties.Get(army.LeaderPartyId);
            string marshal = State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal";
            State.AddLog(LogCategory.Politics, "The army of " + marshal + " has broken up: " + why + ".", army.LeaderPartyId);
            if (army.PlayerJoined) {
                Party player = State.PlayerParty;
                if (player != null && player.Order.Kind == OrderKind.Follow && player.Order.TargetId == army.LeaderPartyId) C.ClearOrder(player);
                C.Raise(CampaignEventKind.Info, "The army of " + marshal + " has broken up (" + why + "). Your warband is your own again.", false, army.LeaderPartyId);
            }
            State.Touch();
        }

        /// <summary>
        /// Adds army choices to options. Returns true only for a member, after its wait or march
        /// option has been added. The marshal always gets false, even when an option was added, and
        /// the player's party is never handled here.
        /// </summary>
        internal bool AiArmyOptions(Party p, double strength, List<Campaign.AiOption> options) {
            AiArmy army = AiArmyOf(p);
            if (army == null || p.Id == State.PlayerPartyId) return false;
            Party leader = State.Parties.Get(army.LeaderPartyId);
            if (leader == null) return false;
            if (p.Id != leader.Id) {
                // A member waits while the marshal is inside a settlement rather than following
                // him in.
                if (leader.State == PartyState.InSettlement) options.Add(new Campaign.AiOption {
                        Task = "Wait for the army", Score = 2.9, Detail = "outside " + State.Settlements.Get(leader.CurrentSettlementId)?.Name,
                        Apply = () => C.ClearOrder(p)
                    });
                else options.Add(new Campaign.AiOption {
                        Task = "March with the army", Score = 2.9, Detail = "following " + (State.Heroes.Get(leader.LeaderHeroId)?.Name ?? leader.Name),
                        Apply = () => { if (p.Order.Kind != OrderKind.Follow || p.Order.TargetId != leader.Id) C.SetMoveOrder(p, OrderKind.Follow, leader.Position, leader.Id, "army"); }
                    });
                return true;
            }
            // A marshal already besieging gets no army option, leaving the siege to run.
            if (State.Sieges.Any(s => s.Stage != SiegeStage.Ended && s.BesiegerPartyId == p.Id)) return false;
            // Clearing the order holds the marshal in place while members close in.
            if (!AiArmyGathered(army, p)) {
                options.Add(new Campaign.AiOption {
                    Task = "Gather the army", Score = 2.4, Detail = army.MemberPartyIds.Count + " lords on their way",
                    Apply = () => C.ClearOrder(p)
                });
                return false;
            }
            // Below five days of food the marshal looks for supply, and he skips the siege step
            // even when no settlement is found.
            if (p.Food < C.DailyFoodNeed(p) * 5) {
                Settlement market = State.Settlements.Where(s => s.Type != SettlementType.Hideout && C.CanEnter(p, s) && C.SettlementFood(s) > 0)
                    .OrderBy(s => Vec2.Distance(s.Position, p.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
                if (market != null) options.Add(new Campaign.AiOption {
                        Task = "Supply the army at " + market.Name, Score = 2.5, Detail = "food " + p.Food.ToString("0.0"),
                        Apply = () => C.AiSystem.GoToSettlementAi(p, market)
                    });
                return false;
            }
            // A target must lie within strategic range 30 and face at least 1.25 times its
            // defence; 400 defending strength needs 500 army strength.
            double force = AiArmyStrength(army);
            Settlement target = State.Settlements.Where(s => (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                && Vec2.Distance(s.Position, p.Position) <= C.StrategicRange(30d)
                && force >= C.SiegeDefenderStrength(s) * 1.25
                && C.SiegeOrderReason(p, s).Length == 0)
                .OrderBy(s => Vec2.Distance(s.Position, p.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            if (target != null) {
                // The target is recorded when the option is offered, whether or not it is chosen.
                army.TargetSettlementId = target.Id;
                options.Add(new Campaign.AiOption {
                    Task = "Lead the army against " + target.Name, Score = 3.2, Detail = "army strength " + force.ToString("0"),
                    Apply = () => C.OrderSiege(p, target)
                });
            }
            return false;
        }

        /// <summary>
        /// An empty string means the player may join. Otherwise it returns the first failing check:
        /// the army still exists, the player is free, serves the realm, can fight, has no active
        /// clan army and no other army, and stands within twice JoinBattleRadius of the marshal.
        /// </summary>
        public string JoinAiArmyReason(string armyId) {
            AiArmy army = AiArmies.FirstOrDefault(a => a.Id == armyId);
            if (army == null) return "That army has broken up.";
            CommandResult free = C.RequireFree();
            if (!free.Ok) return free.Message;
            if (State.PlayerClan?.KingdomId != army.KingdomId || State.ClanService == null || State.ClanService.Kind == ClanServiceKind.None) {
                return "Only vassals and mercenaries of " + (State.Kingdoms.Get(army.KingdomId)?.Name ?? "its realm") + " may march with this army.";
            }
            if (State.PlayerHero?.CanFight != true) return "You're not fit to lead right now.";
            if (State.ClanArmy?.Active == true) return "Disband your own army first.";
            if (PlayerAiArmy != null) return "You're already marching with an army.";
            Party leader = State.Parties.Get(army.LeaderPartyId);
            Party player = State.PlayerParty;
            if (leader == null || player == null || Vec2.Distance(player.Position, leader.Position) > Rules.JoinBattleRadius * 2) {
                return "Ride to " + (State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal") + "'s army first.";
            }
            return "";
        }

        public CommandResult JoinAiArmy(string armyId) {
            string no = JoinAiArmyReason(armyId);
            if (no.Length > 0) return CommandResult.Fail(no);
            // JoinAiArmyReason has just confirmed the army exists, so First cannot fail here.
            AiArmy army = AiArmies.First(a => a.Id == armyId);
            army.PlayerJoined = true;
            army.PlayerJoinedDay = State.Clock.Day;
            army.Cohesion = Math.Min(100, army.Cohesion + 10);
            // Issues the follow order immediately instead of waiting for the next upkeep call.
            MaintainPlayerArmyFollow();
            State.Touch();
            return CommandResult.Success("You march with the army of " + (State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal") + ". Your warband follows the marshal and joins the army's battles; leave from Realm → Army.");
        }

        public CommandResult LeaveAiArmy() {
            AiArmy army = PlayerAiArmy;
            if (army == null) return CommandResult.Fail("You're not marching with an army.");
            army.PlayerJoined = false;
            // Setting -1 marks that no join day applies, the same value MaintainPlayerArmyFollow
            // uses.
            army.PlayerJoinedDay = -1;
            Party player = State.PlayerParty;
            if (player != null && player.Order.Kind == OrderKind.Follow && player.Order.TargetId == army.LeaderPartyId) C.ClearOrder(player);
            State.Touch();
            return CommandResult.Success("You leave the army.");
        }

        /// <summary>
        /// Keeps the player's order matched to the marshal. A lost marshal disbands the army, and a
        /// captive or destroyed player leaves it without notice. A busy or engaged player is left
        /// alone, and a marshal who is inside a settlement or engaged stops the player's follow.
        /// Otherwise the follow order is set, but only if missing.
        /// </summary>
        internal void MaintainPlayerArmyFollow() {
            AiArmy army = PlayerAiArmy;
            Party player = State.PlayerParty;
            if (army == null || player == null) return;
            Party leader = State.Parties.Get(army.LeaderPartyId);
            if (!LiveLordParty(leader)) {
                DisbandAiArmy(army, "its marshal has fallen");
                return;
            }
            if (State.Player.Activity == PlayerActivity.Captive || player.State == PartyState.Destroyed || player.State == PartyState.Disbanded) {
                army.PlayerJoined = false;
                army.PlayerJoinedDay = -1;
                State.Touch();
                return;
            }
            if (player.State != PartyState.Idle || !string.IsNullOrEmpty(player.EncounterId)) return;
            if (leader.State == PartyState.InSettlement || leader.State == PartyState.Engaged) {
                if (player.Order.Kind == OrderKind.Follow && player.Order.TargetId == leader.Id) C.ClearOrder(player);
                return;
            }
            if (player.Order.Kind != OrderKind.Follow || player.Order.TargetId != leader.Id) {
                C.SetMoveOrder(player, OrderKind.Follow, leader.Position, leader.Id, "army");
            }
        }

        /// <summary>
        /// Returns a refusal message while the player marches with an army, and an empty string
        /// otherwise.
        /// </summary>
        internal string MarchingWithArmyReason() {
            AiArmy army = PlayerAiArmy;
            if (army != null) return "You march with " + (State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal") + "'s army. Leave it first (Realm → Army).";
            return "";
        }
    }
}
