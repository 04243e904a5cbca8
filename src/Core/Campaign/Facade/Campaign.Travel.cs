/*
 * Travel and the map: the world and its grid, party orders and their routes, speeds, settlements
 * entered and left, the AI parties of lords, bandits and villagers choosing what to do, what the
 * player sees, and the encounters that start when parties meet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>How far an AI party notices others, and how far the player sees, in map units.</summary>
        public const double AiSightRadius = 10, PlayerSightRadius = 12;
        /// <summary>Base travel speed in map units an hour, before its factors.</summary>
        public const double BaseSpeed = 5;

        WorldDef _world;
        NavGrid _nav;

        /// <summary>The campaign's world: generated again from its seed and realms, or the content's.</summary>
        public WorldDef World => _world ??= State.WorldGeneration != null
            ? (State.WorldGeneration.Realms == null ? ProceduralWorld.Generate(State.WorldGeneration.Seed) : ProceduralWorld.Generate(State.WorldGeneration.Seed, State.WorldGeneration.Realms))
            : Content.World(State.WorldId);
        public NavGrid Nav => _nav ??= new NavGrid(World);

        // ---------------- strength ----------------

        /// <summary>A rough count as a scout reports it: small numbers exact, larger ones to the nearest 5 or 10.</summary>
        public static int EstimateCount(int n) { return n < 10 ? n : n < 50 ? (int)Math.Round(n / 5.0) * 5 : (int)Math.Round(n / 10.0) * 10; }

        /// <summary>A lord's unit: the culture's hero unit, else its strongest unit, chosen the same way for the same hero.</summary>
        public static string LordUnitFor(ContentDatabase content, string cultureId, string heroId)
        {
            var culture = content.Cultures.Get(cultureId);
            if (culture != null && content.Units.Contains(culture.HeroUnit)) return culture.HeroUnit;
            var best = content.Units.Where(u => u.Culture == cultureId).OrderByDescending(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).ToList();
            return best.Count == 0 ? "" : best[(int)(StableHash.Fnv1a64(heroId) % (ulong)Math.Min(2, best.Count))].Id;
        }

        // ---------------- speed ----------------

        /// <summary>A party's map speed in units an hour with the factors that make it.</summary>
        public SpeedBreakdown ComputeSpeed(Party p)
        {
            var b = new SpeedBreakdown { Speed = BaseSpeed };
            if (p == null) return b;
            void Factor(string label, double m) { if (Math.Abs(m - 1) > 1e-9) { b.Factors.Add(new SpeedFactor { Label = label, Multiplier = m }); b.Speed *= m; } }
            var terrain = Nav.TerrainAt(p.Position);
            if (terrain.Passable) Factor("Terrain: " + terrain.Biome, terrain.Speed);
            int troops = p.Troops.TotalTroops + p.Troops.Heroes.Count;
            if (troops > 10) Factor("Party size", Math.Max(0.6, 1 - (troops - 10) * 0.004));
            int healthy = p.Troops.TotalHealthy;
            int mounted = p.Troops.Stacks.Where(s => Content.Units.Get(s.UnitId)?.Mounted == true).Sum(s => s.Healthy);
            if (healthy > 0 && mounted > 0) Factor("Mounted troops", 1 + 0.3 * mounted / healthy);
            if (p.Troops.TotalTroops > 0 && p.Troops.TotalWounded > 0) Factor("Wounded", 1 - 0.3 * p.Troops.TotalWounded / p.Troops.TotalTroops);
            int prisoners = p.Prisoners.TotalTroops + p.Prisoners.Heroes.Count;
            if (prisoners > 0) Factor("Prisoners", 1 - Math.Min(0.3, 0.3 * prisoners / Math.Max(1, troops)));
            if ((p.Kind == PartyKind.Player || p.Kind == PartyKind.Lord) && p.Food <= 0) Factor("Starving", 0.8);
            if (p.Kind == PartyKind.Villager) Factor("Villagers' carts", 0.8);
            if (p.Kind == PartyKind.Player) { var herd = Herd(p); Factor("Riders and remounts", herd.SpeedFactor); Factor("Herding loose horses", herd.HerdingFactor); }
            if (p.Kind == PartyKind.Player) Factor("Map speed setting", 1 + Settings.PlayerMapSpeedBonus);
            b.Speed = Math.Max(0.5, b.Speed);
            return b;
        }

        // ---------------- orders ----------------

        /// <summary>
        /// Gives a party an order and a route to its goal; a party in a settlement leaves it. A goal
        /// it cannot reach leaves it without an order.
        /// </summary>
        public void SetMoveOrder(Party p, OrderKind kind, Vec2 target, string targetId, string reason)
        {
            if (p == null) return;
            var path = Nav.FindPath(p.Position, target);
            if (!path.Success) { ClearOrder(p); return; }
            if (p.State == PartyState.InSettlement) LeaveSettlementInternal(p);
            p.Order.Kind = kind; p.Order.TargetId = targetId ?? "";
            p.Order.Path = path.Points; p.Order.PathIndex = 0; p.Order.PathGoal = target; p.Order.Reason = reason ?? "";
            p.Order.ThreatId = kind == OrderKind.Flee ? targetId ?? "" : "";
            if (p.Id == State.PlayerPartyId) { State.Player.WaitUntilMinute = 0; UpdatePlayerTimeStates(); }
        }

        /// <summary>Whether a battle scene a map names can be had; the plug-in points it at the mods' scenes. None without it.</summary>
        public static Func<string, bool> BattleSceneAvailable = _ => false;

        public void ClearOrder(Party p)
        {
            if (p == null) return;
            p.Order.Kind = OrderKind.None; p.Order.TargetId = "";
            p.Order.Path = new List<Vec2>(); p.Order.PathIndex = 0; p.Order.ThreatId = ""; p.Order.Reason = "";
        }

        /// <summary>
        /// Bandits enter only their own clan's hideouts, others never a hideout; nobody enters a
        /// settlement whose owner is hostile to them.
        /// </summary>
        public bool CanEnter(Party p, Settlement s)
        {
            if (p == null || s == null || !p.IsAlive) return false;
            var clan = State.Clans.Get(p.ClanId);
            if (s.Type == SettlementType.Hideout) return clan != null && clan.IsBandit && clan.Id == s.BanditClanId;
            if (clan != null && clan.IsBandit) return false;
            return !State.AreHostile(clan, State.Clans.Get(s.OwnerClanId));
        }

        /// <summary>Puts the party inside, ending its order; the player's arrival is told and logged.</summary>
        public void TryEnterSettlement(Party p, Settlement s)
        {
            if (!CanEnter(p, s)) return;
            ClearOrder(p);
            p.State = PartyState.InSettlement; p.CurrentSettlementId = s.Id; p.Position = s.Position;
            if (p.Id != State.PlayerPartyId) return;
            State.Player.MenuSettlementId = s.Id; State.Player.KeepAccessSettlementId = "";
            UpdatePlayerTimeStates();
            State.AddLog(LogCategory.Travel, "Arrived at " + s.Name + ".", s.Id);
            Raise(CampaignEventKind.ArrivedAtSettlement, "You arrive at " + s.Name + ".", true, s.Id);
        }

        /// <summary>Back on the map at the settlement's gate.</summary>
        public void LeaveSettlementInternal(Party p)
        {
            if (p == null || p.State != PartyState.InSettlement) return;
            var s = State.Settlements.Get(p.CurrentSettlementId);
            p.State = PartyState.Active; p.CurrentSettlementId = "";
            if (s != null) p.Position = s.Position;
            if (p.Id != State.PlayerPartyId) return;
            State.Player.MenuSettlementId = ""; State.Player.KeepAccessSettlementId = "";
            UpdatePlayerTimeStates();
        }

        // ---------------- the player's gates and commands ----------------

        /// <summary>The encounter waiting on the player, if any.</summary>
        public Encounter PendingPlayerEncounter
        {
            get
            {
                string id = State.Player.PendingEncounterId;
                return string.IsNullOrEmpty(id) ? null : State.Encounters.FirstOrDefault(e => e.Id == id && e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled);
            }
        }

        /// <summary>The settlement the player's party is in, or null.</summary>
        public Settlement CurrentSettlement()
        {
            var p = State.PlayerParty;
            return p != null && p.State == PartyState.InSettlement ? State.Settlements.Get(p.CurrentSettlementId) : null;
        }

        /// <summary>Whether the player may give commands: not captive, in battle or facing an encounter.</summary>
        public CommandResult RequireFree()
        {
            var p = State.PlayerParty;
            if (p == null || !p.IsAlive) return CommandResult.Fail("You have no party.");
            if (State.Player.Activity == PlayerActivity.Captive) return CommandResult.Fail("You are a prisoner.");
            if (State.Player.Activity == PlayerActivity.InBattle) return CommandResult.Fail("You are in a battle.");
            if (PendingPlayerEncounter != null) return CommandResult.Fail("Deal with the encounter first.");
            return CommandResult.Success();
        }

        /// <summary>The gate party commands share, as a message ("" when free).</summary>
        public string CargoCommandReason() { return RequireFree().Message; }

        /// <summary>Travel to a point of the map.</summary>
        public CommandResult MoveTo(Vec2 target)
        {
            var free = RequireFree(); if (!free.Ok) return free;
            var p = State.PlayerParty;
            if (!Nav.IsPassable(target)) return CommandResult.Fail("You can't travel there.");
            if (!Nav.SameComponent(p.Position, target)) return CommandResult.Fail("There is no way there from here.");
            SetMoveOrder(p, OrderKind.Patrol, target, "", "player");
            return CommandResult.Success("Travelling.");
        }

        public CommandResult GoToSettlement(string settlementId)
        {
            var free = RequireFree(); if (!free.Ok) return free;
            var p = State.PlayerParty;
            var s = State.Settlements.Get(settlementId);
            if (s == null) return CommandResult.Fail("There is no such place.");
            if (p.State == PartyState.InSettlement && p.CurrentSettlementId == s.Id) return CommandResult.Fail("You are already in " + s.Name + ".");
            if (!CanEnter(p, s)) return CommandResult.Fail("The gates of " + s.Name + " are closed to you.");
            if (!Nav.SameComponent(p.Position, s.Position)) return CommandResult.Fail("There is no way to " + s.Name + " from here.");
            SetMoveOrder(p, OrderKind.GoToSettlement, s.Position, s.Id, "player");
            return CommandResult.Success("Travelling to " + s.Name + ".");
        }

        public CommandResult EngageParty(string partyId) { return ChaseParty(partyId, OrderKind.Engage); }
        public CommandResult FollowParty(string partyId) { return ChaseParty(partyId, OrderKind.Follow); }

        CommandResult ChaseParty(string partyId, OrderKind kind)
        {
            var free = RequireFree(); if (!free.Ok) return free;
            var p = State.PlayerParty;
            var t = State.Parties.Get(partyId);
            if (t == null || !t.IsAlive || t.Id == p.Id) return CommandResult.Fail("There is no such party.");
            if (t.State != PartyState.Active || !IsKnownToPlayer(t)) return CommandResult.Fail(t.Name + " is not out on the map.");
            if (kind == OrderKind.Engage && !State.AreHostile(p, t)) return CommandResult.Fail("You are not at war with " + t.Name + ".");
            if (!Nav.SameComponent(p.Position, t.Position)) return CommandResult.Fail("There is no way to " + t.Name + " from here.");
            SetMoveOrder(p, kind, t.Position, t.Id, "player");
            return CommandResult.Success((kind == OrderKind.Engage ? "Moving to attack " : "Following ") + t.Name + ".");
        }

        /// <summary>Cancels travel, waiting and raiding.</summary>
        public CommandResult Stop()
        {
            var free = RequireFree(); if (!free.Ok) return free;
            CancelRaid(State.PlayerParty, "you pulled out", true);
            ClearOrder(State.PlayerParty);
            State.Player.WaitUntilMinute = 0;
            UpdatePlayerTimeStates();
            return CommandResult.Success("You stop.");
        }

        /// <summary>Waits where the party is for some hours, and lets time run.</summary>
        public CommandResult Wait(double hours)
        {
            var free = RequireFree(); if (!free.Ok) return free;
            if (hours < 1) return CommandResult.Fail("Wait at least an hour.");
            ClearOrder(State.PlayerParty);
            State.Player.WaitUntilMinute = State.Clock.Minute + (long)Math.Round(hours * 60);
            UpdatePlayerTimeStates();
            if (State.Clock.Speed == TimeSpeed.Paused) SetSpeed(State.Clock.LastRunningSpeed);
            return CommandResult.Success("You wait " + hours + (hours == 1 ? " hour." : " hours."));
        }

        /// <summary>Waits inside the current settlement until told otherwise.</summary>
        public CommandResult WaitInSettlement()
        {
            var free = RequireFree(); if (!free.Ok) return free;
            var s = CurrentSettlement();
            if (s == null) return CommandResult.Fail("You are not in a settlement.");
            State.Player.WaitUntilMinute = long.MaxValue;
            UpdatePlayerTimeStates();
            return CommandResult.Success("You wait in " + s.Name + ".");
        }

        /// <summary>Halts on the map and waits there until told otherwise.</summary>
        public CommandResult WaitHere()
        {
            var free = RequireFree(); if (!free.Ok) return free;
            if (CurrentSettlement() != null) return WaitInSettlement();
            ClearOrder(State.PlayerParty);
            State.Player.WaitUntilMinute = long.MaxValue;
            UpdatePlayerTimeStates();
            return CommandResult.Success("You make camp.");
        }

        public bool WaitingInSettlement => CurrentSettlement() != null && State.Player.WaitUntilMinute > State.Clock.Minute;
        public bool IsTimeFlowing => State.Clock.Speed != TimeSpeed.Paused;
        /// <summary>Campaign minutes owed to the clock and not yet stepped.</summary>
        public int BacklogMinutes => (int)Math.Floor(State.Clock.PendingMinutes);

        public CommandResult LeaveSettlement()
        {
            var free = RequireFree(); if (!free.Ok) return free;
            var s = CurrentSettlement();
            if (s == null) return CommandResult.Fail("You are not in a settlement.");
            State.Player.WaitUntilMinute = 0;
            LeaveSettlementInternal(State.PlayerParty);
            return CommandResult.Success("You leave " + s.Name + ".");
        }

        /// <summary>The player's activity as their party's situation makes it; captivity is left alone.</summary>
        public void UpdatePlayerTimeStates()
        {
            var pl = State.Player;
            var p = State.PlayerParty;
            if (pl.Activity == PlayerActivity.Captive || p == null) return;
            if (PendingPlayerEncounter != null) pl.Activity = PlayerActivity.InEncounter;
            else if (pl.Activity == PlayerActivity.InBattle) return;
            else if (p.State == PartyState.InSettlement) pl.Activity = pl.WaitUntilMinute > State.Clock.Minute ? PlayerActivity.Waiting : PlayerActivity.InSettlement;
            else if (pl.WaitUntilMinute > State.Clock.Minute) pl.Activity = PlayerActivity.Waiting;
            else if (p.Order.HasPath) pl.Activity = PlayerActivity.Travelling;
            else pl.Activity = PlayerActivity.Idle;
        }

        // ---------------- what the player sees ----------------

        bool InPlayerSight(Party p)
        {
            var pp = State.PlayerParty;
            return pp != null && p != null && (p.Id == pp.Id || p.State == PartyState.Active && Vec2.Distance(pp.Position, p.Position) <= PlayerSightRadius);
        }

        /// <summary>Records parties in sight; sightings older than the rules' expiry are forgotten.</summary>
        public void UpdateVisibility()
        {
            long now = State.Clock.Minute;
            foreach (var seen in State.PlayerSightings.Values) seen.CurrentlyVisible = false;
            foreach (var p in State.ActiveParties)
                if (p.Id != State.PlayerPartyId && InPlayerSight(p))
                    State.PlayerSightings[p.Id] = new Sighting { PartyId = p.Id, Position = p.Position, EstimatedStrength = EstimateCount(PartyCombatants(p)), SeenAtMinute = now, CurrentlyVisible = true };
            foreach (var id in State.PlayerSightings.Where(kv => now - kv.Value.SeenAtMinute > Rules.SightingExpiryHours * 60 || State.Parties.Get(kv.Key)?.IsAlive != true).Select(kv => kv.Key).ToList())
                State.PlayerSightings.Remove(id);
        }

        /// <summary>The player's own parties, those in sight or lately sighted, or all with full information.</summary>
        public bool IsKnownToPlayer(Party p)
        {
            if (p == null) return false;
            return Settings.FullInformation || p.ClanId == State.PlayerClanId || InPlayerSight(p) || State.PlayerSightings.ContainsKey(p.Id);
        }

        /// <summary>Parties not drawn on the map: inside a settlement, guarding a hideout or defending a siege.</summary>
        public bool HiddenOnMap(Party p)
        {
            return p == null || p.State == PartyState.InSettlement || !string.IsNullOrEmpty(p.HideoutGuardOf) || p.Kind == PartyKind.SiegeDefender;
        }

        // ---------------- AI parties ----------------

        /// <summary>A lord's party at a settlement, with the lord and no troops yet.</summary>
        public Party CreateLordParty(Hero h, Settlement s)
        {
            var p = new Party { Id = State.Ids.Allocate("party"), Name = h.Name + "'s Party", Kind = PartyKind.Lord, ClanId = h.ClanId, LeaderHeroId = h.Id,
                HomeSettlementId = s.Id, Position = s.Position, State = PartyState.InSettlement, CurrentSettlementId = s.Id, Food = 20, Gold = 500, Morale = 60,
                CreatedAtMinute = State.Clock.Minute, WaitUntilMinute = State.Clock.Minute + 60 * State.Random.Get("ai").Range(1, 12) };
            p.Troops.Heroes.Add(h.Id);
            h.PartyId = p.Id; h.SettlementId = "";
            State.Parties.Add(p);
            return p;
        }

        /// <summary>A band of 5 to 12 of the clan's bandit troops on the map at its hideout.</summary>
        public Party SpawnBanditParty(Settlement hideout, Clan clan, RandomStream rng)
        {
            var p = new Party { Id = State.Ids.Allocate("party"), Name = clan.Name, Kind = PartyKind.Bandit, ClanId = clan.Id, HomeSettlementId = hideout.Id,
                Position = hideout.Position, State = PartyState.Active, Food = 10, Morale = 50, CreatedAtMinute = State.Clock.Minute };
            var weights = clan.BanditTroops.Select(w => w.Weight).ToList();
            for (int i = 0, n = 5 + rng.Range(0, 8); i < n; i++)
            {
                int k = rng.PickWeighted(weights);
                if (k >= 0) p.Troops.Add(clan.BanditTroops[k].Unit, 1);
            }
            State.Parties.Add(p);
            return p;
        }

        /// <summary>A passable point some way off in the direction given, turning aside when blocked.</summary>
        Vec2 FleePoint(Party p, Vec2 away)
        {
            for (int turn = 0; turn < 8; turn++)
            {
                double a = (turn % 2 == 0 ? 1 : -1) * ((turn + 1) / 2) * Math.PI / 6;
                var dir = new Vec2(away.X * Math.Cos(a) - away.Y * Math.Sin(a), away.X * Math.Sin(a) + away.Y * Math.Cos(a));
                for (double dist = 8; dist >= 2; dist -= 3)
                {
                    var q = p.Position + dir * dist;
                    if (Nav.SameComponent(p.Position, q)) return q;
                }
            }
            return p.Position;
        }

        List<(Party Party, double Strength, double Distance)> HostilesNear(Party p)
        {
            return State.ActiveParties.Where(o => o != p && o.State == PartyState.Active && o.DisengagedUntilMinute <= State.Clock.Minute && State.AreHostile(p, o) && Vec2.Distance(p.Position, o.Position) <= AiSightRadius)
                .Select(o => (o, PartyStrength(o), Vec2.Distance(p.Position, o.Position))).OrderBy(t => t.Item3).ThenBy(t => t.o.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>One AI party picks its best option and applies it.</summary>
        void Think(Party p)
        {
            var rng = State.Random.Get("ai");
            var options = new List<AiOption>();
            var hostiles = HostilesNear(p);
            double strength = PartyStrength(p);
            if (p.Kind == PartyKind.Caravan) CaravanOptions(p, strength, hostiles, options);
            else AddFleeOrFight(p, strength, hostiles, options, p.Kind != PartyKind.Villager);
            // A journey under way goes on unless something more pressing comes up.
            if (p.Order.HasPath && p.Order.Kind != OrderKind.None && p.Order.Kind != OrderKind.Flee)
                options.Add(new AiOption { Task = "Carry on", Score = 2, Detail = p.Order.Reason });
            var home = State.Settlements.Get(p.HomeSettlementId);
            if (p.Kind == PartyKind.Bandit && home != null)
            {
                if (Vec2.Distance(p.Position, home.Position) > 20) options.Add(new AiOption { Task = "Return to " + home.Name, Score = 1, Detail = "strayed from the hideout", Apply = () => SetMoveOrder(p, OrderKind.Patrol, home.Position, home.Id, "return") });
                else
                {
                    Vec2 spot = home.Position + new Vec2(rng.Range(-12.0, 12.0), rng.Range(-12.0, 12.0));
                    if (Nav.SameComponent(p.Position, spot)) options.Add(new AiOption { Task = "Roam near " + home.Name, Score = 1, Detail = "looking for prey", Apply = () => SetMoveOrder(p, OrderKind.Patrol, spot, home.Id, "roam") });
                }
            }
            else if (p.Kind == PartyKind.Villager && home != null)
            {
                var market = State.Settlements.Get(home.BoundTo);
                // From the village to its market, and from anywhere else home.
                var target = p.CurrentSettlementId == home.Id ? market : home;
                if (target != null && target.Id != p.CurrentSettlementId && CanEnter(p, target) && Nav.SameComponent(p.Position, target.Position))
                    options.Add(new AiOption { Task = target == home ? "Return home" : "Take goods to " + target.Name, Score = 1, Detail = target == home ? "back to " + home.Name : "selling " + home.Name + "'s goods", Apply = () => SetMoveOrder(p, OrderKind.GoToSettlement, target.Position, target.Id, "villagers") });
            }
            else if (p.Kind == PartyKind.Lord)
            {
                // A realm army's marshal weighs his army's tasks beside his own.
                AiArmiesSystem.AiArmyOptions(p, strength, options);
                var clan = State.Clans.Get(p.ClanId);
                string faction = State.FactionOf(clan);
                var here = State.Settlements.Get(p.CurrentSettlementId);
                if (here != null && State.FactionOf(State.Clans.Get(here.OwnerClanId)) == faction) RecruitLordTroops(p, here);
                var places = State.Settlements.Where(s => s.Type != SettlementType.Hideout && s.Id != p.CurrentSettlementId && State.FactionOf(State.Clans.Get(s.OwnerClanId)) == faction
                    && CanEnter(p, s) && Nav.SameComponent(p.Position, s.Position)).OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
                if (p.Food < 5)
                {
                    var town = places.Where(s => s.Type == SettlementType.Town).OrderBy(s => Vec2.Distance(p.Position, s.Position)).FirstOrDefault();
                    if (town != null) options.Add(new AiOption { Task = "Buy food at " + town.Name, Score = 3, Detail = "food " + p.Food.ToString("0.0"), Apply = () => SetMoveOrder(p, OrderKind.GoToSettlement, town.Position, town.Id, "food") });
                }
                if (places.Count > 0)
                {
                    var visit = places[rng.Range(0, places.Count)];
                    options.Add(new AiOption { Task = "Patrol to " + visit.Name, Score = 1, Detail = "guarding the realm", Apply = () => SetMoveOrder(p, OrderKind.GoToSettlement, visit.Position, visit.Id, "patrol") });
                }
            }
            Decide(p, options);
        }

        /// <summary>The best-scored option is carried out, recorded on the party's Ai with its reason and the others.</summary>
        void Decide(Party p, List<AiOption> options)
        {
            var best = options.OrderByDescending(o => o.Score).FirstOrDefault();
            var ai = p.Ai ??= new PartyAiRecord();
            if (best != null && best.Task != ai.Task) { if (best.Task == ai.PreviousTask) ai.OscillationCount++; ai.PreviousTask = ai.Task; }
            ai.Task = best?.Task ?? ""; ai.Reason = best?.Detail ?? "";
            ai.Alternatives = options.Where(o => o != best).Select(o => (o.Task, o.Score)).ToList();
            best?.Apply?.Invoke();
        }

        // ---------------- movement ----------------

        /// <summary>Walks a party along its route for one step; true when it reached the route's end.</summary>
        bool Walk(Party p)
        {
            double left = ComputeSpeed(p).Speed * Rules.StepMinutes / 60.0;
            while (left > 0 && p.Order.HasPath)
            {
                var next = p.Order.Path[p.Order.PathIndex];
                double d = Vec2.Distance(p.Position, next);
                if (d <= left) { p.Position = next; p.Order.PathIndex++; left -= d; }
                else { p.Position = p.Position + (next - p.Position) * (left / d); left = 0; }
            }
            return !p.Order.HasPath;
        }

        /// <summary>Re-routes a chase when its quarry has moved off the route's goal.</summary>
        void Chase(Party p)
        {
            var t = State.Parties.Get(p.Order.TargetId);
            if (t == null || t.State != PartyState.Active) { ClearOrder(p); return; }
            // An AI party gives up an attack once its quarry is well out of sight.
            if (p.Order.Kind == OrderKind.Engage && p.Id != State.PlayerPartyId && Vec2.Distance(p.Position, t.Position) > 2 * AiSightRadius) { ClearOrder(p); return; }
            if (Vec2.Distance(t.Position, p.Order.PathGoal) > 0.5 || !p.Order.HasPath)
            {
                var kind = p.Order.Kind; string reason = p.Order.Reason;
                SetMoveOrder(p, kind, t.Position, t.Id, reason);
            }
        }

        partial void StartedTravel()
        {
            // A loaded campaign of custom realms brings its cultures and units back into the content.
            if (State.CustomContent != null) CustomFactions.Register(Content, State.CustomContent, false);
            foreach (var p in State.Parties) { p.Order ??= new MovementOrder(); p.Order.Path ??= new List<Vec2>(); p.Order.ThreatId ??= ""; p.Order.Reason ??= ""; }
            State.PlayerSightings ??= new SortedDictionary<string, Sighting>(StringComparer.Ordinal);
        }

        partial void StepTravel()
        {
            long now = State.Clock.Minute;
            foreach (var p in State.ActiveParties.ToList())
            {
                if (!p.IsAlive || p.State == PartyState.Engaged) continue;
                bool player = p.Id == State.PlayerPartyId;
                if (player && (PendingPlayerEncounter != null || State.Player.Activity == PlayerActivity.Captive || State.Player.Activity == PlayerActivity.InBattle)) continue;
                if (!player)
                {
                    if (p.AiFrozen || p.WaitUntilMinute > now) continue;
                    // A party besieging or raiding keeps the course its siege or raid set, one shut in
                    // by its enemies' siege leaves only by a sally or break-out, and the armies plan
                    // for their own parties, save a realm army's marshal, who thinks as a lord.
                    bool besieging = p.ActiveRaid != null || State.Sieges.Any(x => x.BesiegerPartyId == p.Id && x.Stage != SiegeStage.Ended) || ShutIn(p) || ArmyDriven(p) && AiArmyOf(p)?.LeaderPartyId != p.Id;
                    if (!besieging && (p.NextThinkMinute <= now || p.Order.Kind == OrderKind.None)) { p.NextThinkMinute = now + 60; Think(p); }
                }
                else if (State.Player.WaitUntilMinute > now) continue;
                if (p.State != PartyState.Active) continue;
                if (p.Order.Kind == OrderKind.Follow || p.Order.Kind == OrderKind.Engage) Chase(p);
                if (p.Order.Kind == OrderKind.None) continue;
                bool arrived = Walk(p);
                var target = State.Settlements.Get(p.Order.TargetId);
                if (p.Order.Kind == OrderKind.GoToSettlement && target != null && Vec2.Distance(p.Position, target.Position) <= Rules.SettlementEnterRadius)
                {
                    if (CanEnter(p, target))
                    {
                        TryEnterSettlement(p, target);
                        if (!player) p.WaitUntilMinute = now + 60 * State.Random.Get("ai").Range(2, 9);
                    }
                    else ClearOrder(p);
                }
                else if (p.Order.Kind == OrderKind.Engage)
                {
                    var quarry = State.Parties.Get(p.Order.TargetId);
                    if (quarry != null && Vec2.Distance(p.Position, quarry.Position) <= Rules.ContactRadius) StartEncounter(p, quarry);
                }
                // A raider stays on its village: the raid's own hourly work ends the order.
                else if (arrived && p.Order.Kind != OrderKind.Follow && p.Order.Kind != OrderKind.Raid)
                {
                    ClearOrder(p);
                    if (!player) p.WaitUntilMinute = now + 60 * State.Random.Get("ai").Range(1, 4);
                }
            }
            UpdateVisibility();
            bool resting = State.Player.Activity == PlayerActivity.Waiting && State.PlayerParty?.State == PartyState.InSettlement;
            UpdatePlayerTimeStates();
            // A rest that runs out brings the player back to the settlement's menu, paused.
            if (resting && State.Player.Activity == PlayerActivity.InSettlement)
                Raise(CampaignEventKind.ArrivedAtSettlement, "You have rested at " + CurrentSettlement()?.Name + ".", true, State.PlayerParty.CurrentSettlementId);
        }

        // ---------------- encounters ----------------

        /// <summary>
        /// Two parties meet: the attacker's and the defender's allies within the join radius come
        /// in (the player, wherever he is, when he marches with either's realm army), every party
        /// in it stops, and the player is asked what to do.
        /// </summary>
        public Encounter StartEncounter(Party attacker, Party defender)
        {
            var e = new Encounter { Id = State.Ids.Allocate("encounter"), InitiatorPartyId = attacker.Id, Phase = EncounterPhase.Pending,
                Kind = State.Clans.Get(attacker.ClanId)?.IsBandit == true || State.Clans.Get(defender.ClanId)?.IsBandit == true ? EncounterKind.BanditAmbush : EncounterKind.Engagement,
                Position = defender.Position, Biome = Nav.TerrainAt(defender.Position).Biome, CreatedAtMinute = State.Clock.Minute };
            e.AttackerParties.Add(attacker.Id); e.DefenderParties.Add(defender.Id);
            foreach (var o in State.ActiveParties.Where(o => o.State == PartyState.Active && o != attacker && o != defender && string.IsNullOrEmpty(o.EncounterId)
                && (Vec2.Distance(o.Position, e.Position) <= Rules.JoinBattleRadius || o.Id == State.PlayerPartyId && (AiArmiesSystem.PlayerMarchesWith(attacker) || AiArmiesSystem.PlayerMarchesWith(defender))))
                .OrderBy(o => o.Id, StringComparer.Ordinal).ToList())
            {
                bool withA = State.AreAllied(o, attacker) && State.AreHostile(o, defender), withD = State.AreAllied(o, defender) && State.AreHostile(o, attacker);
                if (withA) e.AttackerParties.Add(o.Id); else if (withD) e.DefenderParties.Add(o.Id);
            }
            foreach (var id in e.AllParties) { var p = State.Parties.Get(id); p.State = PartyState.Engaged; p.EncounterId = e.Id; ClearOrder(p); }
            e.PlayerSide = e.SideOf(State.PlayerPartyId);
            e.PlayerInvolved = e.PlayerSide != BattleSide.None;
            State.Encounters.Add(e);
            if (e.PlayerInvolved)
            {
                State.Player.PendingEncounterId = e.Id; State.Player.WaitUntilMinute = 0;
                UpdatePlayerTimeStates();
                var enemy = e.PlayerSide == BattleSide.Attacker ? defender : attacker;
                string text = e.PlayerSide == BattleSide.Attacker ? "You catch up with " + enemy.Name + "." : enemy.Name + " attacks you.";
                State.AddLog(LogCategory.Battle, text, enemy.Id);
                Raise(CampaignEventKind.EncounterStarted, text, true, enemy.Id);
            }
            return e;
        }

        /// <summary>What the player may do in the pending encounter, and why not.</summary>
        public EncounterOptions GetEncounterOptions()
        {
            var o = new EncounterOptions();
            var e = PendingPlayerEncounter;
            if (e == null) { o.FightReason = o.LeaveReason = "There is no encounter."; return o; }
            var enemySide = e.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            var ours = e.PartiesOn(e.PlayerSide).Select(State.Parties.Get).Where(p => p != null).ToList();
            var theirs = e.PartiesOn(enemySide).Select(State.Parties.Get).Where(p => p != null).ToList();
            o.FriendlyTroops = ours.Sum(PartyCombatants);
            o.EnemyEstimate = EstimateCount(theirs.Sum(PartyCombatants));
            double a = ours.Sum(PartyStrength), b = theirs.Sum(PartyStrength);
            o.WinEstimate = a + b <= 0 ? 0 : a / (a + b);
            var me = State.PlayerHero;
            o.CanSimulate = o.FriendlyTroops > 0;
            o.CanFight = o.CanSimulate && me?.CanFight == true;
            o.FightReason = o.FriendlyTroops == 0 ? "Nobody in your party is fit to fight." : !o.CanFight ? "You are too badly hurt to lead a battle." : "";
            var pp = State.PlayerParty;
            double mine = ComputeSpeed(pp).Speed;
            var faster = theirs.Where(t => ComputeSpeed(t).Speed >= mine).OrderBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
            if (e.PlayerSide == BattleSide.Attacker) o.CanLeave = !e.MustFight;
            else o.CanLeave = !e.MustFight && faster == null;
            o.LeaveReason = o.CanLeave ? "" : e.MustFight ? "This fight cannot be avoided." : faster.Name + " is as fast as you: you cannot get away.";
            int troops = pp.Troops.TotalHealthy;
            o.SacrificeCount = Math.Max(1, (int)Math.Ceiling(troops / 3.0));
            o.CanSacrifice = !o.CanLeave && !e.MustFight && e.PlayerSide == BattleSide.Defender && troops > o.SacrificeCount;
            o.CanSurrender = e.PlayerSide == BattleSide.Defender;
            return o;
        }

        /// <summary>Withdraws from the encounter when allowed; its parties keep apart for the rules' disengage hours.</summary>
        public CommandResult ChooseLeave()
        {
            var e = PendingPlayerEncounter;
            if (e == null) return CommandResult.Fail("There is no encounter.");
            var o = GetEncounterOptions();
            if (!o.CanLeave) return CommandResult.Fail(o.LeaveReason);
            Disengage(e);
            State.AddLog(LogCategory.Battle, "You withdraw without a fight.");
            return CommandResult.Success("You withdraw.");
        }

        /// <summary>Calls the player's encounter off; its parties keep apart for the rules' disengage hours.</summary>
        void Disengage(Encounter e)
        {
            long until = State.Clock.Minute + (long)(Rules.DisengageHours * 60);
            foreach (var id in e.AllParties) { var p = State.Parties.Get(id); if (p != null && p.IsAlive) { p.State = PartyState.Active; p.EncounterId = ""; p.DisengagedUntilMinute = until; p.NextThinkMinute = 0; } }
            CancelHideoutEncounter(e);
            e.Phase = EncounterPhase.Cancelled;
            State.Encounters.Remove(e);
            State.Player.PendingEncounterId = "";
            UpdatePlayerTimeStates();
        }

        /// <summary>Gives up troops, a third of the healthy ones, to the first enemy party as prisoners, and gets away.</summary>
        public CommandResult ChooseSacrifice()
        {
            var e = PendingPlayerEncounter;
            if (e == null) return CommandResult.Fail("There is no encounter.");
            var o = GetEncounterOptions();
            if (!o.CanSacrifice) return CommandResult.Fail(o.CanLeave ? "You can leave without a sacrifice." : o.LeaveReason);
            var pp = State.PlayerParty;
            var captor = State.Parties.Get(e.PartiesOn(e.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker).First());
            int left = o.SacrificeCount;
            // The cheapest troops stay behind first.
            foreach (var st in pp.Troops.Stacks.OrderBy(t => Content.Units.Get(t.UnitId)?.Tier ?? 1).ThenBy(t => t.UnitId, StringComparer.Ordinal).ToList())
            {
                int n = pp.Troops.RemoveHealthy(st.UnitId, Math.Min(left, st.Healthy));
                captor?.Prisoners.Add(st.UnitId, n);
                left -= n;
                if (left <= 0) break;
            }
            e.MustFight = false;
            State.AddLog(LogCategory.Battle, o.SacrificeCount + " of your troops stay behind so the rest can escape.");
            Disengage(e);
            return CommandResult.Success("You escape, leaving " + o.SacrificeCount + " troops behind.");
        }

        /// <summary>
        /// The battle for the pending encounter: every fit hero and healthy troop of both sides (of
        /// the player's party in a hideout raid, the squad sent in), in the manifest BuildManifest lays out,
        /// room for budget slots of them at once split between the sides, each party's share of its
        /// side's room, and who starts: heroes first, then the best troops.
        /// </summary>
        public BattlePlan PrepareBattle(int? budget)
        {
            var e = PendingPlayerEncounter;
            if (e == null) return null;
            int total = Math.Max(2, budget ?? Settings.ActiveUnitBudget);
            e.AttemptCounter++; e.CurrentAttemptId = e.Id + "#" + e.AttemptCounter; e.ExpectedRevision = State.Revision; e.Phase = EncounterPhase.Preparing;
            var m = BuildManifest(e, total);
            m.AttemptId = e.CurrentAttemptId;
            var mine = e.PlayerSide == BattleSide.None ? BattleSide.Attacker : e.PlayerSide;
            var theirs = mine == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            int myAll = m.OnSide(mine).Sum(c => c.Slots), theirAll = m.OnSide(theirs).Sum(c => c.Slots);
            int myRoom = Math.Min(myAll, Math.Max(total / 2, total - theirAll)), theirRoom = Math.Min(theirAll, total - myRoom);
            if (mine == BattleSide.Attacker) { m.AttackerAllowance = myRoom; m.DefenderAllowance = theirRoom; } else { m.AttackerAllowance = theirRoom; m.DefenderAllowance = myRoom; }
            e.Manifest = m;
            var maps = Content.BattleMaps.Where(b => string.IsNullOrEmpty(b.Prefab) || BattleSceneAvailable(b.Prefab)).ToList();
            // A siege is fought on the fortified battlefield the session builds its walls on.
            var map = (e.Kind == EncounterKind.Siege ? Content.BattleMaps.Get("map.bannerlord_siege_v1") : null)
                ?? maps.FirstOrDefault(b => !b.GenericStandIn && b.Id.Contains(e.Biome)) ?? maps.FirstOrDefault(b => b.GenericStandIn) ?? maps.FirstOrDefault();
            e.BattleMapId = map?.Id ?? "";
            var plan = new BattlePlan { Encounter = e, Manifest = m, Budget = total, PlayerSide = mine, PlayerSideAllowance = myRoom, EnemySideAllowance = theirRoom,
                Map = map, MapIsStandIn = map == null || map.GenericStandIn, Config = ReinforcementConfig.FromRules(Rules, total) };
            plan.PlayerSideShares = Shares(m, mine, myRoom); plan.EnemySideShares = Shares(m, theirs, theirRoom);
            plan.SuggestedInitial = Starters(m, mine, plan.PlayerSideShares); plan.EnemyInitial = Starters(m, theirs, plan.EnemySideShares);
            return plan;
        }

        /// <summary>A side's room in slots split between its parties by the slots they fill, the remainders to the largest parts.</summary>
        static Dictionary<string, int> Shares(BattleManifest m, BattleSide side, int room)
        {
            var counts = m.OnSide(side).GroupBy(c => c.PartyId).ToDictionary(g => g.Key, g => g.Sum(c => c.Slots));
            int all = counts.Values.Sum();
            var shares = counts.ToDictionary(kv => kv.Key, kv => all == 0 ? 0 : kv.Value * room / all);
            foreach (var kv in counts.OrderByDescending(kv => kv.Value * room % Math.Max(1, all)).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList())
                if (shares.Values.Sum() < room && shares[kv.Key] < kv.Value) shares[kv.Key]++;
            return shares;
        }

        static List<int> Starters(BattleManifest m, BattleSide side, Dictionary<string, int> shares)
        {
            var ids = new List<int>();
            foreach (var g in m.OnSide(side).GroupBy(c => c.PartyId))
            {
                int room = shares.TryGetValue(g.Key, out int n) ? n : 0;
                foreach (var c in g.OrderByDescending(c => c.IsHero).ThenByDescending(c => c.Tier).ThenBy(c => c.Id))
                    if (c.Slots <= room) { ids.Add(c.Id); room -= c.Slots; }
            }
            ids.Sort();
            return ids;
        }

        /// <summary>Why the player cannot yet meet the party being followed ("" once beside it).</summary>
        public string MeetPartyReason(string partyId)
        {
            var free = RequireFree(); if (!free.Ok) return free.Message;
            var t = State.Parties.Get(partyId);
            if (t == null || !t.IsAlive || t.State != PartyState.Active) return "That party is not out on the map.";
            if (State.AreHostile(State.PlayerParty, t)) return "You are at war with " + t.Name + ".";
            return Vec2.Distance(State.PlayerParty.Position, t.Position) > Rules.ContactRadius ? "You have not caught up with " + t.Name + " yet." : "";
        }

        /// <summary>The number shown on a party's map marker: its combatants.</summary>
        public int MapPartyCount(Party p) { return PartyCombatants(p); }
    }
}
