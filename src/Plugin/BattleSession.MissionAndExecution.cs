using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using UnityEngine;
using UnityEngine.SceneManagement;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        /// <summary>
        /// Returns true only when it has set the person's spawn. Execution and ceremony have their
        /// own placement.
        /// </summary>
        private bool PlaceMissionPerson(TownPerson person, TabsBannerlord.SiegePresentation.TownWalkGrid walk,
            Dictionary<TabsBannerlord.SiegePresentation.TownPostKind, Queue<TabsBannerlord.SiegePresentation.TownPost>> posts,
            List<Vector3> taken)
        {
            if (IsExecution) return PlaceExecutionPerson(person, walk, taken);
            if (IsCeremony) return PlaceCeremonyPerson(person, walk, taken);
            var g = _townGeometry;
            switch (person.Role)
            {
                case "visit.prisoner":
                    person.Prisoner = true;
                    return false;
                case "visit.gaolguard":
                case "visit.watch":
                    person.Hostile = true;
                    return false;
                case "visit.gang":
                case "visit.gangleader":
                    person.Hostile = true;
                    if (g.TownAlleys.Count == 0 || walk == null)
                    {
                        // Nowhere to waylay.
                        return false;
                    }
                    // The index is clamped, so a negative or too-large index still picks the first
                    // or last alley.
                    var alley = g.TownAlleys[Mathf.Clamp(_alleyIndex, 0, g.TownAlleys.Count - 1)];
                    // The band gathers a little way back against the alley's
                    // facing; the leader stands at the alley itself.
                    var bandFacing = alley.Position - alley.Facing * 1.3f;
                    var gangAt = alley.Position;
                    if (person.Role == "visit.gang")
                    {
                        // Up to 40 tries on a ring 1.4 m to 1.4 m plus 2.2 m from the gathering
                        // point, each spot kept 1.2 m from the others. If all fail, he stands at
                        // the alley with the leader.
                        for (var tries = 0; tries < 40; tries++)
                        {
                            var angleAt = (float)_townRandom.NextDouble() * Mathf.PI * 2f;
                            var ring = 1.4f + (float)_townRandom.NextDouble() * 2.2f;
                            var at = bandFacing + new Vector3(Mathf.Sin(angleAt) * ring, 0f, Mathf.Cos(angleAt) * ring);
                            if (!walk.Clear(at) || taken.Any(t => (t - at).sqrMagnitude < 1.2f * 1.2f)) continue;
                            gangAt = at;
                            break;
                        }
                    }
                    // The spot is recorded even on fallback, so later placements keep clear of it.
                    taken.Add(gangAt);
                    var gangLook = bandFacing - gangAt;
                    gangLook.y = 0f;
                    // This guards normalizing a zero vector when he stands on the gathering point
                    // itself.
                    if (gangLook.sqrMagnitude < 0.01f) gangLook = alley.Facing;
                    person.HasPost = true;
                    person.Post = TownOrigin + gangAt;
                    person.PostFacing = gangLook.normalized;
                    person.Spawn = person.Post;
                    person.SpawnFacing = person.PostFacing;
                    return true;
                case "visit.follower":
                    person.Follower = true;
                    var heroStart = MissionHeroStart(out var heroAt) ? heroAt : TabsBannerlord.SiegePresentation.TownLayout.Arrival(_townCastle);
                    // People already within 3 m of the hero's start decide the side: even counts
                    // go left, odd go right, 1.6 m behind. With none nearby, that is (-1.4, 0,
                    // -1.6).
                    var nearby = taken.Count(tn => (tn - heroStart).sqrMagnitude < 3.0f * 3.0f);
                    var follower = heroStart + new Vector3(nearby % 2 == 0 ? -1.4f : 1.4f, 0f, -1.6f);
                    if (walk != null && !walk.Clear(follower))
                        follower = heroStart + new Vector3(0f, 0f, -1.8f * (nearby + 1));
                    taken.Add(follower);
                    person.Spawn = TownOrigin + follower;
                    person.SpawnFacing = Vector3.forward;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Plots routes for the mission's people: hostiles stand their
        /// posts, the freed prisoner and followers walk to the
        /// hero's side.
        /// </summary>
        private bool UpdateMissionPerson(TownPerson person, Vector3 position, TabsBannerlord.SiegePresentation.TownWalkGrid walk)
        {
            // Returns true when this code steered the person, and false outside crime missions or
            // for roles it does not handle.
            if (!IsCrimeMission) return false;
            if (IsExecution) return UpdateExecutionPerson(person, position);
            if (IsCeremony) return UpdateCeremonyPerson(person, position);
            var unit = TournamentHeroUnit;
            // With the hero missing or down, the person's own position stands in, so followers
            // stop where they are.
            var heroAt = unit != null && !ActorDown(unit) ? TabsAdapter.Position(unit) : position;

            if (person.Hostile)
            {
                if (person.Native) return true; // the native AI runs them
                if (person.HasPost) KeepPost(person, position, walk);
                // A watchman glances about now and then: while he looks
                // aside, you can pass behind him.
                if (!person.Walking && BattleSeconds >= person.NextGlance)
                {
                    // The next glance comes 4 to 9 seconds later and lasts 2 to 4 seconds.
                    person.NextGlance = BattleSeconds + 4f + (float)_townRandom.NextDouble() * 5f;
                    // The sway spans 2.4 radians centred on the post facing, so half of
                    // it either side.
                    var off = ((float)_townRandom.NextDouble() - 0.5f) * 2.4f;
                    person.Look = Quaternion.Euler(0f, off * Mathf.Rad2Deg, 0f) * person.PostFacing;
                    person.LookUntil = BattleSeconds + 2f + (float)_townRandom.NextDouble() * 2f;
                }
                if (BattleSeconds > person.LookUntil && !person.Walking) person.Look = person.PostFacing;
                // A watchman sees the hero in his cone; close is spotted from
                // any facing, and the freed prisoner is noticed as well.
                Notice(person, position, heroAt);
                return true;
            }

            if (person.Prisoner)
            {
                // In his cell he stands still, facing as he was placed.
                if (!PrisonerFreed)
                {
                    person.Speed = 0f;
                    person.Look = person.SpawnFacing;
                    return true;
                }
                if (person.Native) return true;
                // Freed, he follows the hero, out through the cell door first.
                FollowHero(person, position, heroAt, walk, 1.8f);
                return true;
            }

            if (person.Follower)
            {
                if (person.Native) return true; // the native AI runs him
                // Once the alarm is up he fights on his own.
                if (AlarmRaised) { person.Native = true; return true; }
                FollowHero(person, position, heroAt, walk, Touching);
                return true;
            }
            return false;
        }

        /// <summary>A watchman catching the crook: sight line, distance, and
        /// a shout that spreads from watchman to watchman.</summary>
        private void Notice(TownPerson person, Vector3 position, Vector3 heroAt)
        {
            if (person.Native) return;
            var seen = Sees(person, position, heroAt);
            // The freed prisoner is noticed on his own account: he's not
            // where he should be.
            if (!seen && PrisonerFreed)
            {
                // Only the first prisoner found is considered.
                var prisoner = _townPeople.Values.FirstOrDefault(p => p.Prisoner);
                if (prisoner?.Unit != null && !ActorDown(prisoner.Unit))
                    seen = Sees(person, position, TabsAdapter.Position(prisoner.Unit));
            }
            // In an alley fight the band notices anyone close, whatever the facing.
            if (!seen && IsAlleyFight && (heroAt - position).magnitude < 9f) seen = true;
            // Each seen update adds 0.15 and each unseen one takes 0.05, floored at zero: five
            // sightings in a row reach 0.75 and raise the alert, while four reach only 0.6.
            person.Suspicion = seen ? person.Suspicion + 0.15f : Mathf.Max(0f, person.Suspicion - 0.05f);
            if (person.Suspicion >= 0.7f)
                Alert(person, IsAlleyFight ? "The gang goes for you!" : "You have been seen! The guards are coming.");
        }

        private bool Sees(TownPerson person, Vector3 from, Vector3 target)
        {
            var flat = target - from;
            flat.y = 0f;
            var distance = flat.magnitude;
            // Within touching range he is seen whatever the facing or walls.
            if (distance < Touching) return true;
            // In the gaol the light is bad: a guard there sees no further
            // than six metres.
            var sheltered = _townGeometry.InsideGaol(from - TownOrigin);
            if (distance > (sheltered ? SightRangeIndoors : SightRange)) return false;
            // A dot of 0.55 is about 57 degrees either side of where he looks. A zero Look
            // normalizes to zero and sees nothing beyond touching range.
            if (Vector3.Dot(person.Look.normalized, flat / distance) < SightCone) return false;
            var eye = from + Vector3.up * 1.6f;
            var delta = target + Vector3.up * 1.2f - eye;
            // Every layer is cast against and triggers are skipped. Any non-unit collider on the
            // line hides the target.
            var blocked = Physics.RaycastAll(eye, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
            foreach (var hit in blocked)
            {
                if (hit.collider == null) continue;
                // Walls and posts only: people are no cover, the hero or another guard.
                if (hit.collider.GetComponentInParent<Unit>() != null) continue;
                return false;
            }
            return true;
        }

        private void Alert(TownPerson person, string why)
        {
            // An alerted guard is already native, so repeat sightings neither re-shout nor move
            // the alarm time.
            if (person.Native) return;
            person.Native = true;
            person.Speed = 0f;
            // Only the first alarm sets _alarmAt, so the six-second call to every guard counts
            // from the first sighting.
            if (!AlarmRaised)
            {
                AlarmRaised = true;
                _alarmAt = BattleSeconds;
                Log(why);
            }
            // Shouting spreads: guards within earshot are roused too.
            var at = person.Unit != null ? TabsAdapter.Position(person.Unit) : person.Post;
            // Guards roused here are switched to native AI directly rather than through Alert, so
            // a shout spreads one step only and never chains onward.
            foreach (var other in _townPeople.Values)
            {
                if (!other.Hostile || other.Native || other.Unit == null) continue;
                if ((TabsAdapter.Position(other.Unit) - at).magnitude >= ShoutRange) continue;
                other.Native = true;
                other.Speed = 0f;
            }
        }

        private void FollowHero(TownPerson person, Vector3 position, Vector3 heroAt, TabsBannerlord.SiegePresentation.TownWalkGrid walk, float close)
        {
            var g = _townGeometry;
            var ground = position - TownOrigin;
            var goal = heroAt;
            if (person.Prisoner && !person.OutOfCell)
            {
                // He first steps out through the cell door.
                var step = TownOrigin + g.GaolCellExit - position;
                step.y = 0f;
                // OutOfCell latches once he is within 0.8 m of the cell exit, so he is never sent
                // back to the door.
                if (step.magnitude < 0.8f) person.OutOfCell = true;
                else { person.Look = step.normalized; person.Speed = 0.7f; return; }
            }
            var delta = goal - position;
            delta.y = 0f;
            var distance = delta.magnitude;

            // He looks round only beyond 0.1 m, so the direction is never divided by a near-zero
            // distance.
            if (distance < close) { person.Speed = 0f; person.Walking = false; if (distance > 0.1f) person.Look = delta / distance; return; }

            // Around the wall when the straight way is blocked: a route is
            // plotted and walked corner by corner, and plotted afresh when
            // he is wedged or has walked it all.
            if (walk != null && !walk.LineClear(ground, goal - TownOrigin))
            {
                // A new route is plotted when he is not on one, has made no progress for
                // WedgedSeconds, or has used up every corner.
                if (!person.Walking || BattleSeconds - person.ProgressAt > WedgedSeconds || person.RouteIndex >= person.Route.Count)
                {
                    // At most three routes are plotted a frame.
                    if (_routesThisFrame < 3)
                    {
                        _routesThisFrame++;
                        SetRoute(person, position, goal, walk);
                    }
                }
                // When FollowRoute declines, the code falls through to walking straight at the
                // hero.
                if (person.Walking && FollowRoute(person, position, distance > 8f ? 1f : 0.8f)) return;
            }
            person.Walking = false;
            person.Look = delta / distance;
            person.Speed = distance > 6f ? 1f : 0.75f;
        }

        private void UpdateMission()
        {
            if (!IsCrimeMission) return;
            if (IsExecution) { UpdateExecution(); return; }
            if (IsCeremony) { UpdateCeremony(); return; }
            var unit = TournamentHeroUnit;
            var g = _townGeometry;

            if (unit != null && ActorDown(unit) && !MissionHeroDown)
            {
                MissionHeroDown = true;
                _heroDownAt = BattleSeconds;
                Log(IsPrisonBreak ? "You fall. The guards drag you to the cells…" : "You go down under a rain of blows…");
            }
            if (MissionHeroDown)
            {
                // Three seconds after the fall the town is left. The early return stops all other
                // mission updates meanwhile.
                if (BattleSeconds - _heroDownAt > 3f && !LeaveTownRequested) LeaveTownRequested = true;
                return;
            }
            // Some seconds after an alarm every guard joins in.
            if (AlarmRaised && BattleSeconds - _alarmAt > 6f)
                foreach (var person in _townPeople.Values)
                {
                    if (!person.Hostile || person.Native) continue;
                    person.Native = true;
                    person.Speed = 0f;
                }

            if (IsPrisonBreak)
            {
                var prisoner = _townPeople.Values.FirstOrDefault(p => p.Prisoner);
                // The prisoner's fall counts only after he is freed, and it is reported once.
                if (prisoner?.Unit != null && PrisonerFreed && !PrisonerDown && ActorDown(prisoner.Unit))
                {
                    PrisonerDown = true;
                    Log(PrisonerName + " has fallen. Get out while you can.");
                }
                // The lock turns while the hero stays by the door.
                if (LockpickProgress >= 0f && unit != null)
                {
                    var cell = TownOrigin + g.GaolCellExit;
                    var by = TabsAdapter.Position(unit) - cell;
                    by.y = 0f;
                    // Straying past 2.8 m from the cell door drops the work. A new attempt starts
                    // from zero.
                    if (by.magnitude > 2.8000002f)
                    {
                        LockpickProgress = -1f;
                        Log("You leave the lock.");
                    }
                    else
                    {
                        // Progress runs as a fraction of LockpickSeconds and finishes only if the
                        // hero stays the whole time.
                        LockpickProgress += Time.deltaTime / LockpickSeconds;
                        if (LockpickProgress >= 1f)
                        {
                            LockpickProgress = -1f;
                            PrisonerFreed = true;
                            Log("The lock gives. " + PrisonerName + " is free: lead them out through the gate.");
                        }
                    }
                }
                // Once the prisoner is free the cell door swings open.
                if (PrisonerFreed && g.GaolCellOpen < 1f)
                    g.SetGaolCellDoor(Mathf.MoveTowards(g.GaolCellOpen, 1f, Time.deltaTime * 1.2f));
            }

            if (IsAlleyFight && !GangBeaten)
            {
                var gang = _townPeople.Values.Where(p => p.Role == "visit.gang" || p.Role == "visit.gangleader").ToList();
                // Beaten needs at least one gang member, each with a spawned unit that is down. A
                // member with no unit blocks it.
                if (gang.Count > 0 && gang.All(p => p.Unit != null && ActorDown(p.Unit)))
                {
                    GangBeaten = true;
                    Log("The gang is beaten. The alley is yours: walk away, or press Tab.");
                }
            }
        }

        /// <summary>Whether the hero is at the gaol-cell door of a crime mission
        /// with the prisoner not yet freed: the lockpick offer.</summary>
        private bool LockpickTarget(Vector3 heroAt)
        {
            // There is no offer while the lock is being worked or once the prisoner is out.
            if (!IsPrisonBreak || PrisonerFreed || LockpickProgress >= 0f) return false;
            var door = TownOrigin + _townGeometry.GaolCellExit;
            var off = heroAt - door;
            off.y = 0f;
            return off.magnitude < LockpickReach;
        }

        private void StartLockpick()
        {
            LockpickProgress = 0f;
            Log("You set to work on the lock…");
        }

        private float PrisonerDistance(Vector3 heroAt)
        {
            var prisoner = _townPeople.Values.FirstOrDefault(p => p.Prisoner);
            // MaxValue for an absent or fallen prisoner makes any distance test fail, such as the
            // 30 m rule on leaving.
            if (prisoner?.Unit == null || ActorDown(prisoner.Unit)) return float.MaxValue;
            var p = TabsAdapter.Position(prisoner.Unit) - heroAt;
            p.y = 0f;
            return p.magnitude;
        }

        /// <summary>Whether walking away now completes the mission: the
        /// freed prisoner alive and close behind, or the gang beaten.</summary>
        private bool MissionSucceededOnLeaving(Vector3 heroAt)
        {
            if (IsPrisonBreak) return PrisonerFreed && !PrisonerDown && PrisonerDistance(heroAt) < 30f;
            return GangBeaten;
        }

        /// <summary>
        /// Outcome of the mission when the player comes back to the map.
        /// </summary>
        public TabsBannerlord.Core.Campaign.CrimeMissionResult MissionResult()
        {
            var guardsDowned = _townPeople.Values.Count(p => (p.Role == "visit.gaolguard" || p.Role == "visit.watch") && p.Unit != null && ActorDown(p.Unit));
            var unit = TournamentHeroUnit;
            // An alley fight succeeds on the gang's defeat alone. Other missions need the town to
            // have been left, and both need the hero standing.
            var success = IsAlleyFight
                ? GangBeaten && !MissionHeroDown
                : _missionLeftTown && !MissionHeroDown;
            return new TabsBannerlord.Core.Campaign.CrimeMissionResult
            {
                Success = success,
                Alarm = AlarmRaised,
                HeroDown = MissionHeroDown,
                GuardsDowned = IsPrisonBreak ? guardsDowned : 0,
            };
        }

        /// <summary>
        /// Where the crime mission's objective is, for the battle HUD's
        /// pointer.
        /// </summary>
        public bool MissionObjective(out Vector3 world, out string label)
        {
            world = Vector3.zero;
            label = "";
            var g = _townGeometry;
            if (!IsCrimeMission || g == null) return false;
            if (IsPrisonBreak)
            {
                var unit = TournamentHeroUnit;
                // This is town-local because InsideGaol takes town-local points. Without a hero
                // the town origin is used.
                var heroAt = unit != null ? TabsAdapter.Position(unit) - TownOrigin : Vector3.zero;
                if (!PrisonerFreed)
                {
                    var inCell = g.InsideGaol(heroAt);
                    world = TownOrigin + (inCell ? g.GaolCellExit : g.GaolDoorFront) + Vector3.up * 1.6f;
                    label = inCell ? PrisonerName + "'s cell" : "The gaol";
                }
                else
                {
                    world = TownOrigin + TabsBannerlord.SiegePresentation.TownLayout.Arrival(_townCastle) + new Vector3(0f, 2f, -8f);
                    label = "The gate";
                }
                return true;
            }
            // An alley index outside the list gives no marker, although placement clamps it.
            if (_alleyIndex >= 0 && _alleyIndex < g.TownAlleys.Count)
            {
                world = TownOrigin + g.TownAlleys[_alleyIndex].Position + Vector3.up * 1.8f;
                // Once the gang is beaten the label empties and the method reports no marker.
                label = GangBeaten ? "" : "The alley";
                return label.Length > 0;
            }
            return false;
        }

        /// <summary>
        /// Whether a unit may start an attack. In a town visit nobody fights
        /// while placing or deploying, nor outside a crime mission; in one,
        /// the hero may strike, and the rest only in answer to the alarm.
        /// </summary>
        internal bool MayAttack(Component source)
        {
            // Outside a town visit, or in phases other than these three, attacks are never held
            // back.
            if (!IsTownVisit || Phase is not (BattlePhase.Fighting or BattlePhase.Placing or BattlePhase.Deploying)) return true;
            // In a town visit that is no crime mission, or in a crime mission before fighting,
            // nobody may attack.
            if (!IsCrimeMission || Phase != BattlePhase.Fighting || source == null) return false;
            // The execution and the ceremony are scripted: they decide for
            // themselves.
            if (IsExecution) return ExecutionMayAttack(source);
            if (IsCeremony) return false;

            // The hero verdict is cached per source component on first sight, so a source judged
            // before the hero unit exists stays marked as not the hero.
            var unitKey = source.GetInstanceID();
            if (!_heroHandlers.TryGetValue(unitKey, out var isHero))
            {
                var root = source.GetComponentInParent<Unit>();
                var hero = TournamentHeroUnit;
                isHero = root != null && hero != null && root == hero;
                _heroHandlers[unitKey] = isHero;
                // And remember whose person this source is, by its unit's api.
                if (!isHero && root != null && root.api != null
                    && _townPeopleByApi.TryGetValue(root.api.GetInstanceID(), out var p))
                    _peopleByHandler[unitKey] = p;
            }
            // The player does the crime.
            if (isHero)
            {
                var hero = TournamentHeroUnit;
                if (hero != null)
                {
                    var at = TabsAdapter.Position(hero);
                    // Striking rouses every unalerted guard within 4.5 m, seen or not.
                    foreach (var person in _townPeople.Values)
                        if (person.Hostile && !person.Native && person.Unit != null
                            && (TabsAdapter.Position(person.Unit) - at).magnitude < 4.5f)
                            Alert(person, "You strike! The guards are roused.");
                }
                return true;
            }
            // Everyone else may fight only in answer to the crime.
            if (!_peopleByHandler.TryGetValue(unitKey, out var other)) return AlarmRaised;
            if (other.Hostile) return other.Native; // the guards, once alerted
            return AlarmRaised;
        }
        private void ApplyBattleLighting()
        {
            // Tournaments, town visits and keep battles keep the map's own
            // lighting.
            if (IsTournament || IsTownVisit || IsKeepBattle) return;
            // With no campaign clock it lights as for noon.
            var minute = _campaign?.State?.Clock?.Minute ?? 12 * 60;
            var tod = DayNight.TimeOfDay(minute);
            // Fires are lit when daylight falls under 0.3.
            _darkEnoughForFire = DayNight.Daylight(minute) < 0.3;
            var clock = $"{tod / 60:00}:{tod % 60:00} {DayNight.Phase(minute).ToLowerInvariant()}";
            try
            {
                // A darkened sky comes with lamps: the built field's spots,
                // or the siege's.
                var lamps = IsBuiltField && _fieldGeometry != null
                    ? _fieldGeometry.FieldLampSpots().Select(p => FieldOrigin + p).ToList()
                    : IsSiegeBattle && _siegeRoot != null
                        ? SiegeLampSpots().Select(p => SiegeOrigin + p).ToList()
                        : new List<Vector3>();
                // The field root wins over the siege root, and with neither there is no parent
                // transform.
                var w = _fieldRoot != null ? _fieldRoot.transform : _siegeRoot != null ? _siegeRoot.transform : null;
                _lighting = BattleLighting.Apply(tod / 60f, (float)DayNight.Daylight(minute), lamps, w, clock + (IsSiegeBattle ? " (siege)" : ""), IsSiegeBattle ? 0.55f : 0f);
                LightingReport = _lighting?.Report ?? clock + ": daylight (the map's own lighting)";
                _plugin.Log.LogInfo("[lighting] " + LightingReport);
            }
            catch (Exception e)
            {
                _plugin.Log.LogWarning("[lighting] " + clock + ": " + e);
                ReleaseBattleLighting(); // never leave a half-applied lighting behind
            }
        }

        /// <summary>
        /// The siege's lamps, as positions above the siege's origin:
        /// either side of the gate, over the flank towers and over the
        /// stairs.
        /// </summary>
        internal static IEnumerable<Vector3> SiegeLampSpots()
        {
            foreach (var side in new[] { -1f, 1f })
                yield return new Vector3(side * 6.2f, 7.5f, -4.6f);
            foreach (var p in TabsBannerlord.SiegePresentation.SiegeLayout.FlankTowers())
                yield return new Vector3(p.x, 11.5f, p.z - p.y - 0.9f);
            foreach (var x in TabsBannerlord.SiegePresentation.SiegeLayout.StairXs)
                yield return new Vector3(x, 10.2f, 3.7f);
        }

        private void ReleaseBattleLighting()
        {
            try { _lighting?.Dispose(); }
            catch (Exception e) { _plugin.Log.LogWarning("[lighting] restore: " + e.Message); }
            _lighting = null;
        }

        /// <summary>
        /// This is an ordinal prefix test, so case must match exactly.
        /// </summary>
        public bool IsExecution => IsTownVisit && Mission.StartsWith("execution:", StringComparison.Ordinal);

        public float LetterboxAmount { get; private set; }

        private void PrepareExecution()
        {
            // The id is taken from after the first colon only. A bare "execution:" gives an empty
            // id and the fallback name.
            var parts = Mission.Split(':');
            _condemnedHeroId = parts.Length > 1 ? parts[1] : "";
            CondemnedName = _campaign.State.Heroes.Get(_condemnedHeroId)?.Name ?? "the condemned";
            MissionTitle = "The execution of " + CondemnedName;
            var g = _townGeometry;
            g.BuildScaffold(g.DefaultScaffoldSite(_townCastle), Vector3.back, false);
            _missionStart = g.ScaffoldPoint(-1.25f, 0.8f, 0.35f);
            _missionStartSet = true;
            var lord = _campaign.State.PlayerHero?.Name ?? "your lord";
            ExecutionCaption = "By the judgement of " + lord + ", " + CondemnedName + " is to be put to death.";
        }

        /// <summary>Execution residents: the condemned on the block, the
        /// executioner where the hero starts, the crowd gathered round.</summary>
        private bool PlaceExecutionPerson(TownPerson person, TabsBannerlord.SiegePresentation.TownWalkGrid walk, List<Vector3> taken)
        {
            var g = _townGeometry;
            switch (person.Role)
            {
                case "visit.condemned":
                    person.Spawn = TownOrigin + g.ScaffoldPoint(0f, 0.8f, 0.1f);
                    person.SpawnFacing = g.ScaffoldFacing;
                    return true;
                case "visit.executioner":
                    person.Spawn = TownOrigin + _missionStart;
                    person.SpawnFacing = (g.ScaffoldPoint(0f, 0.8f, 0.1f) - _missionStart).normalized;
                    return true;
                case "visit.crowd":
                    // a loose semicircle before the block, each spot clear of
                    // the others; failing that, seven metres out.
                    const float radius = 6.6f;
                    var spot = g.ScaffoldPoint(0f, 0f, 7f);
                    for (var tries = 0; tries < 80; tries++)
                    {
                        // Side runs from -1 to 1. Depth runs from 6.6 m to 12.1 m, plus |side|
                        // times 1.5, so the flanks sit deeper.
                        var side = ((float)_townRandom.NextDouble() - 0.5f) * 2f;
                        var depth = radius + (float)_townRandom.NextDouble() * 5.5f + Mathf.Abs(side) * 1.5f;
                        // The sideways spread grows with depth, widening the rear ranks into a
                        // semicircle.
                        var at = g.ScaffoldPoint(side * (4.5f + depth * 0.45f), 0f, depth);
                        if (walk != null && !walk.Clear(at)) continue;
                        // Crowd spots are kept 1.15 m apart.
                        if (taken.Any(t => (t - at).sqrMagnitude < 1.15f * 1.15f)) continue;
                        spot = at;
                        break;
                    }
                    // The 7 m fallback is not checked for clearance or spacing.
                    taken.Add(spot);
                    var look = g.ScaffoldPoint(0f, 0f, 0f) - spot;
                    look.y = 0f;
                    person.Spawn = TownOrigin + spot;
                    person.SpawnFacing = look.normalized;
                    // PostFacing is set so the crowd's glances fall back to this facing.
                    person.PostFacing = person.SpawnFacing;
                    return true;
                default:
                    return false;
            }
        }

        private TownPerson Condemned => _townPeople.Values.FirstOrDefault(p => p.Role == "visit.condemned");

        private Unit ExecutionerUnit
        {
            get
            {
                // The hero unit, when present, is the executioner.
                var tournament = TournamentHeroUnit;
                if (tournament != null) return tournament;
                return _townPeople.Values.FirstOrDefault(p => p.Role == "visit.executioner")?.Unit;
            }
        }

        private bool UpdateExecutionPerson(TownPerson person, Vector3 position)
        {
            if (!IsExecution) return false;
            var victim = Condemned;
            var block = victim?.Unit != null ? TabsAdapter.Position(victim.Unit) : TownOrigin + _townGeometry.ScaffoldPoint(0f, 0f, 0f);
            switch (person.Role)
            {
                case "visit.condemned":
                    person.Speed = 0f;
                    person.Look = person.SpawnFacing;
                    return true;
                case "visit.executioner":
                    // The executioner is handed to the native AI only while the blow is allowed
                    // and nobody has died yet.
                    person.Native = _blowAllowed && _deadAt < 0f;
                    if (!person.Native)
                    {
                        person.Speed = 0f;
                        person.Look = Flat(block - position, person.SpawnFacing);
                    }
                    return true;
                case "visit.crowd":
                    person.Speed = 0f;
                    if (BattleSeconds >= person.NextGlance)
                    {
                        // Crowd glances come every 2.5 to 2.5 plus 4
                        // seconds. Each sways ±0.35 rad, about 20 degrees, around the block.
                        person.NextGlance = BattleSeconds + 2.5f + (float)_townRandom.NextDouble() * 4f;
                        var off = ((float)_townRandom.NextDouble() - 0.5f) * 0.7f;
                        person.Look = Quaternion.Euler(0f, off * Mathf.Rad2Deg, 0f) * Flat(block - position, person.PostFacing);
                    }
                    return true;
                default:
                    return false;
            }
        }

        private static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            v.y = 0f;
            // Vectors under 1 cm give the fallback instead of a normalized near-zero.
            return v.sqrMagnitude > 0.0001f ? v.normalized : fallback;
        }

        private bool ExecutionHeroLook(UnitAPI api, ref Vector3 direction)
        {
            var unit = TournamentHeroUnit;
            // Other units return false, so the caller leaves them alone.
            if (!IsExecution || unit == null || api == null || unit.api != api) return false;
            // While the blow is allowed the hero's own direction is kept.
            if (_blowAllowed && _deadAt < 0f) return true;
            var victim = Condemned;
            if (victim?.Unit != null) direction = Flat(TabsAdapter.Position(victim.Unit) - TabsAdapter.Position(unit), direction);
            return true;
        }

        private bool ExecutionHeroSpeed(UnitAPI api, ref float speed)
        {
            var unit = TournamentHeroUnit;
            if (!IsExecution || unit == null || api == null || unit.api != api) return false;
            // The hero is held still until the blow is allowed, and again after the death.
            if (!_blowAllowed || _deadAt >= 0f) speed = 0f;
            return true;
        }
    }
}
