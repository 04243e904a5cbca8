/*
 * The developer tools' disposable test campaigns: a siege of one clan's fortress, or a field battle
 * between two warbands, built from the shipped scenario around a setup of clans and troops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>A developer siege test: the player's side, the enemy's, and whether the player holds the fortress or only makes camp.</summary>
    public sealed class DeveloperSiegeSetup
    {
        public DeveloperSiegeSide Player = new DeveloperSiegeSide();
        public DeveloperSiegeSide Enemy = new DeveloperSiegeSide();
        public bool Defend, CampOnly;
        public DeveloperSiegeSetup Copy() => new DeveloperSiegeSetup { Defend = Defend, CampOnly = CampOnly, Player = Player.Copy(), Enemy = Enemy.Copy() };
    }

    public static class DeveloperSiegeScenario
    {
        /// <summary>The scenario the tests are built from: the first one with clans.</summary>
        internal static ScenarioDef Scenario(ContentDatabase content) => content?.Scenarios.FirstOrDefault(s => s.Clans.Any(c => !c.IsBandit));

        public static List<ClanStartDef> Clans(ContentDatabase content)
        {
            var scenario = Scenario(content);
            return scenario == null ? new List<ClanStartDef>() : scenario.Clans.Where(c => !c.IsBandit).ToList();
        }

        /// <summary>The clan's castle, else its town; empty when it holds neither.</summary>
        public static string FortressOf(ContentDatabase content, string clanId)
        {
            var scenario = Scenario(content);
            var clan = scenario?.Clans.FirstOrDefault(c => c.Id == clanId);
            if (clan == null) return "";
            var places = clan.Settlements.Select(id => content.World(scenario.World)?.Locations.FirstOrDefault(l => l.Id == id)).Where(l => l != null).ToList();
            return (places.FirstOrDefault(l => l.Type == SettlementType.Castle) ?? places.FirstOrDefault(l => l.Type == SettlementType.Town))?.Id ?? "";
        }

        /// <summary>A culture's usual mix of the given size: three quarters its first foot soldiers, a quarter its first archers.</summary>
        public static SortedDictionary<string, int> FactionMix(ContentDatabase content, string cultureId, int troops)
        {
            var mix = new SortedDictionary<string, int>(StringComparer.Ordinal);
            var units = content.Units.Where(u => u.Culture == cultureId && !u.Mounted).OrderBy(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).ToList();
            var foot = units.FirstOrDefault(u => u.Role == TroopRole.Warrior);
            var archer = units.FirstOrDefault(u => u.Role == TroopRole.Ranged);
            int archers = archer == null ? 0 : troops / 4;
            if (foot == null) archers = archer == null ? 0 : troops;
            if (troops - archers > 0 && foot != null) mix[foot.Id] = troops - archers;
            if (archers > 0) mix[archer.Id] = archers;
            return mix;
        }

        /// <summary>Two clans of realms at war, picked by the seed, each with its culture's mix.</summary>
        public static DeveloperSiegeSetup DefaultSetup(ContentDatabase content, bool defend = false, int troops = 50, int seed = 1, bool campOnly = false)
        {
            var setup = new DeveloperSiegeSetup { Defend = defend, CampOnly = campOnly };
            var pair = HostilePairs(content).ToList();
            if (pair.Count == 0) return setup;
            var (a, b) = pair[(int)((uint)seed % (uint)pair.Count)];
            setup.Player = new DeveloperSiegeSide { ClanId = a.Id, Troops = FactionMix(content, a.Culture, troops) };
            setup.Enemy = new DeveloperSiegeSide { ClanId = b.Id, Troops = FactionMix(content, b.Culture, troops) };
            return setup;
        }

        internal static IEnumerable<(ClanStartDef, ClanStartDef)> HostilePairs(ContentDatabase content)
        {
            var clans = Clans(content);
            foreach (var a in clans) foreach (var b in clans) if (AtWar(content, a, b)) yield return (a, b);
        }

        static bool AtWar(ContentDatabase content, ClanStartDef a, ClanStartDef b) =>
            a != null && b != null && a.Id != b.Id && Scenario(content).Stances.Any(s => s.War && (s.A == a.Kingdom && s.B == b.Kingdom || s.A == b.Kingdom && s.B == a.Kingdom));

        /// <summary>Why the setup can't be fought; empty when it can.</summary>
        public static string SetupReason(ContentDatabase content, DeveloperSiegeSetup setup)
        {
            string why = SidesReason(content, setup.Player, setup.Enemy);
            if (why.Length > 0) return why;
            var holder = setup.Defend ? setup.Player : setup.Enemy;
            if (FortressOf(content, holder.ClanId).Length == 0) return Clans(content).First(c => c.Id == holder.ClanId).Name + " holds no fortress to fight over.";
            return "";
        }

        internal static string SidesReason(ContentDatabase content, DeveloperSiegeSide player, DeveloperSiegeSide enemy)
        {
            var clans = Clans(content);
            var you = clans.FirstOrDefault(c => c.Id == player.ClanId);
            var them = clans.FirstOrDefault(c => c.Id == enemy.ClanId);
            if (you == null) return "Pick your clan.";
            if (them == null) return "Pick the enemy clan.";
            if (!AtWar(content, you, them)) return you.Name + " and " + them.Name + " are not at war.";
            if (player.Total <= 0) return "Your side needs troops.";
            if (enemy.Total <= 0) return "The enemy side needs troops.";
            string unknown = player.Troops.Keys.Concat(enemy.Troops.Keys).FirstOrDefault(id => content.Units.Get(id) == null);
            return unknown == null ? "" : "There is no troop '" + unknown + "'.";
        }

        /// <summary>
        /// The disposable siege campaign: the player's clan stands in for the chosen clan, in its realm
        /// and culture. Attacking, the warband has made camp before the enemy clan's fortress, which the
        /// enemy troops garrison; unless only the camp is wanted, the assault begins. Defending, the
        /// player's clan holds its fortress with half the troops in garrison and the warband inside, and
        /// the enemy clan's lord camps before it with the enemy troops.
        /// </summary>
        public static Campaign.Campaign Create(ContentDatabase content, DeveloperSiegeSetup setup)
        {
            string why = SetupReason(content, setup);
            if (why.Length > 0) throw new InvalidOperationException(why);
            var c = Build(content, setup.Player, setup.Enemy, out Party player, out Party enemy);
            var s = c.State;
            var fort = s.Settlements.Require(FortressOf(content, setup.Defend ? setup.Player.ClanId : setup.Enemy.ClanId));
            fort.Garrison.Stacks.Clear();
            CommandResult order;
            if (setup.Defend)
            {
                fort.OwnerClanId = s.PlayerClanId;
                foreach (var v in s.Settlements.Where(v => v.BoundTo == fort.Id)) v.OwnerClanId = s.PlayerClanId;
                player.Troops.Stacks.Clear();
                foreach (var t in setup.Player.Troops) { fort.Garrison.Add(t.Key, t.Value / 2); player.Troops.Add(t.Key, t.Value - t.Value / 2); }
                fort.Garrison.Stacks.RemoveAll(x => x.Total == 0); player.Troops.Stacks.RemoveAll(x => x.Total == 0);
                Place(c, player, fort, true);
                Place(c, enemy, fort, false);
                order = c.OrderSiege(enemy, fort);
            }
            else
            {
                foreach (var t in setup.Enemy.Troops) fort.Garrison.Add(t.Key, t.Value);
                Place(c, player, fort, false);
                order = c.BesiegeSettlement(fort.Id);
            }
            if (!order.Ok) throw new InvalidOperationException(order.Message);
            if (!setup.Defend && !setup.CampOnly)
            {
                var siege = c.PlayerSiege;
                siege.PreparationMinutes = SiegeWorksRules.PreparationMinutes; siege.Stage = SiegeStage.Ready;
                // A prepared assault: the left wall breached, a tower at the right wall (slot 5) and a ram at the gate (slot 6).
                var works = siege.Works ??= new SiegeWorksState();
                works.LeftWallHealth = 0;
                works.Attackers.RemoveAll(e => e.Slot == 5 || e.Slot == 6);
                foreach (var (slot, kind) in new[] { (5, SiegeEngineKind.SiegeTower), (6, SiegeEngineKind.BatteringRam) })
                    works.Attackers.Add(new SiegeEngineState { Slot = slot, Kind = kind, BuildProgress = SiegeWorksRules.BuildMinutes(kind), Health = SiegeWorksRules.MaxHealth(kind), MaxHealth = SiegeWorksRules.MaxHealth(kind) });
                var assault = c.AssaultSettlement(SiegeCapturePolicy.Occupy);
                if (!assault.Ok) throw new InvalidOperationException(assault.Message);
            }
            return c;
        }

        /// <summary>A fresh campaign of the scenario with the player's clan standing in for the player side's clan and the enemy clan's lord leading the enemy troops.</summary>
        internal static Campaign.Campaign Build(ContentDatabase content, DeveloperSiegeSide you, DeveloperSiegeSide them, out Party player, out Party enemy)
        {
            var scenario = Scenario(content);
            var c = CampaignFactory.Create(content, new NewCampaignOptions { Seed = 913, ScenarioId = scenario.Id, StartId = scenario.PlayerStarts[0].Id, PlayerName = "Tester", DeveloperTools = true });
            var s = c.State;
            var side = s.Clans.Require(you.ClanId);
            var clan = s.Clans.Require(s.PlayerClanId);
            clan.KingdomId = side.KingdomId; clan.CultureId = side.CultureId; clan.Name = side.Name; clan.Color = side.Color;
            player = s.PlayerParty;
            player.Troops.Stacks.Clear();
            foreach (var t in you.Troops) player.Troops.Add(t.Key, t.Value);
            string enemyClan = them.ClanId;
            enemy = s.Parties.FirstOrDefault(p => p.IsAlive && p.Kind == PartyKind.Lord && p.ClanId == enemyClan);
            if (enemy == null) throw new InvalidOperationException(s.Clans.Require(enemyClan).Name + " has no lord to lead its troops.");
            enemy.Troops.Stacks.Clear();
            foreach (var t in them.Troops) enemy.Troops.Add(t.Key, t.Value);
            return c;
        }

        /// <summary>Puts a party inside the settlement, or on the field before it.</summary>
        internal static void Place(Campaign.Campaign c, Party p, Settlement s, bool inside)
        {
            if (p.State == PartyState.InSettlement) c.LeaveSettlementInternal(p);
            c.ClearOrder(p);
            p.Position = s.Position;
            if (!inside) return;
            p.State = PartyState.InSettlement; p.CurrentSettlementId = s.Id;
            if (p.Id == c.State.PlayerPartyId) { c.State.Player.Activity = PlayerActivity.InSettlement; c.State.Player.MenuSettlementId = s.Id; }
        }
    }

    public static class DeveloperFieldScenario
    {
        /// <summary>Two clans at war, each with its culture's mix of the given size.</summary>
        public static DeveloperFieldSetup DefaultSetup(ContentDatabase content, int troops)
        {
            var siege = DeveloperSiegeScenario.DefaultSetup(content, false, troops);
            return new DeveloperFieldSetup { Player = siege.Player, Enemy = siege.Enemy };
        }

        /// <summary>
        /// The disposable field campaign: the player's warband and the enemy clan's lord meet in open
        /// country, the attacker engaging the other, over the setup's ground.
        /// </summary>
        public static Campaign.Campaign Create(ContentDatabase content, DeveloperFieldSetup setup)
        {
            string why = DeveloperSiegeScenario.SidesReason(content, setup.Player, setup.Enemy);
            if (why.Length > 0) throw new InvalidOperationException(why);
            var c = DeveloperSiegeScenario.Build(content, setup.Player, setup.Enemy, out Party player, out Party enemy);
            var town = c.State.Settlements.Require(c.State.Player.MenuSettlementId.Length > 0 ? c.State.Player.MenuSettlementId : player.HomeSettlementId);
            DeveloperSiegeScenario.Place(c, player, town, false);
            DeveloperSiegeScenario.Place(c, enemy, town, false);
            c.FieldSiteOverride = setup.Site.Copy();
            if (setup.Defend) c.StartEncounter(enemy, player); else c.StartEncounter(player, enemy);
            return c;
        }
    }
}
