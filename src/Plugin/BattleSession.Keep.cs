/*
 * Part of BattleSession covering keep fights, siege-engine notices in the feed, and a delayed
 * possession message. UpdateKeepBattle runs at most every half battle-second. It rebuilds each
 * side's list of standing positions and a map from UnitAPI instance id to actor, then stores a
 * KeepSteer for each mapped actor: its nearest enemy and, when KeepWaypoint leads somewhere else,
 * a flat heading. The same scan watches the entry zones for enemy crowding. KeepSteerFor serves
 * the stored steering between scans. ReportEnginePresence and ShowPendingPossessionMessage write
 * to the feed through Log.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using TabsBannerlord.Core.Battle;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        string _pendingPossessionMessage;
        /// <summary>
        /// This is the battle time the pending message was set; ShowPendingPossessionMessage waits
        /// 0.5 s past it.
        /// </summary>
        float _pendingPossessionMessageAt;
        /// <summary>
        /// One slot per side index (0 and 1) holds the battle second when enemy crowding began, or
        /// -1 while the side is not crowded. The timer is kept per side, so all of a side's zones
        /// share it.
        /// </summary>
        readonly float[] _keepCrowdedSince = { -1f, -1f };
        readonly Dictionary<object, bool> _enginePresence = new Dictionary<object, bool>();

        /// <summary>Keep fights: twice a second, notes where each side stands and routes every walker that must
        /// pass the keep wall through its door; an entry crowded by the enemy for long is forced.</summary>
        private void UpdateKeepBattle()
        {
            // The scan time is pushed half a second ahead before the work is done.
            if (!IsKeepBattle || BattleSeconds < _nextKeepScan) return;
            _nextKeepScan = BattleSeconds + 0.5f;
            _keepSides[0].Clear();
            _keepSides[1].Clear();
            _keepApiActors.Clear();
            foreach (var actor in _actors)
            {
                // Actors that are down, have no owner or have no side are skipped; the side's
                // integer value is the index 0 or 1.
                if (TabsAdapter.IsDown(actor.Value) || !_actorOwners.TryGetValue(actor.Key, out var owner) || owner.Side == BattleSide.None) continue;
                _keepSides[(int)owner.Side].Add(TabsAdapter.Position(actor.Value));
                // Only actors with a UnitAPI can be looked up by KeepSteerFor.
                if (actor.Value.api != null) _keepApiActors[actor.Value.api.GetInstanceID()] = actor.Key;
            }
            // Steering for actors no longer mapped is dropped. ToList copies the keys first, so
            // the dictionary is not changed while it is being enumerated.
            foreach (var key in _keepSteer.Keys.Where(k => !_keepApiActors.ContainsValue(k)).ToList()) _keepSteer.Remove(key);
            foreach (var pair in _keepApiActors)
            {
                var unit = _actors[pair.Value];
                // The enemies are the other side's list, found with index 1 - side.
                var enemies = _keepSides[1 - (int)_actorOwners[pair.Value].Side];
                if (!_keepSteer.TryGetValue(pair.Value, out var steer)) _keepSteer[pair.Value] = steer = new KeepSteer();
                // This frame stamp lets KeepSteerFor reject steering that has gone stale.
                steer.Frame = Time.frameCount;
                Vector3 from = TabsAdapter.Position(unit);
                steer.HasTarget = enemies.Count > 0;
                steer.Redirected = false;
                if (!steer.HasTarget) continue;
                // The nearest enemy is chosen by squared distance, and ties go to the earlier
                // entry.
                steer.Target = enemies.OrderBy(e => (e - from).sqrMagnitude).First();
                var waypoint = KeepWaypoint(from, steer.Target);
                // A waypoint within 0.1 units of the target means no detour, so Redirected stays
                // false.
                if ((waypoint - steer.Target).sqrMagnitude < 0.01f) continue;
                // The heading is flattened to the ground plane; a unit already standing at the
                // waypoint gets none.
                var way = waypoint - from; way.y = 0f;
                if (way.sqrMagnitude < 0.01f) continue;
                steer.Redirected = true;
                steer.Direction = way.normalized;
            }
            foreach (var zone in _zones)
            {
                int side = (int)zone.Side;
                // Zones of sides above index 1 and sides already forced in are skipped.
                if (side > 1 || _keepForcedEntry.Contains(zone.Side)) continue;
                // A zone counts as crowded when any enemy stands within 6 units of its centre (36
                // is 6 squared).
                bool crowded = _keepSides[1 - side].Any(p => (p - zone.Center).sqrMagnitude < 36f);
                if (!crowded) { _keepCrowdedSince[side] = -1f; continue; }
                // The first crowded scan starts the timer. A later scan forces the entry once
                // crowding has lasted longer than ForceEntrySeconds.
                if (_keepCrowdedSince[side] < 0f) _keepCrowdedSince[side] = BattleSeconds;
                else if (BattleSeconds - _keepCrowdedSince[side] > ForceEntrySeconds)
                {
                    _keepForcedEntry.Add(zone.Side);
                    Log((zone.Side == Plan.PlayerSide ? "Your" : "The enemy's") + " men force their way in by " + zone.Direction + ".");
                }
            }
        }

        /// <summary>This frame's keep steering for a unit, or null when it has none.</summary>
        private KeepSteer KeepSteerFor(UnitAPI api)
        {
            if (api == null || !_keepApiActors.TryGetValue(api.GetInstanceID(), out int actor)) return null;
            // Steering counts only if it was refreshed within the last 60 frames; otherwise the
            // result is null.
            return _keepSteer.TryGetValue(actor, out var steer) && Time.frameCount - steer.Frame <= 60 ? steer : null;
        }

        /// <summary>Tells the feed when a siege tower or a ladder comes into play or leaves it.</summary>
        private void ReportEnginePresence()
        {
            if (_siegeEngines == null) return;
            // A tower with a negative Side is named west, and any other is named east.
            foreach (var tower in _siegeEngines.Towers) NotePresence(tower, tower.Present, (tower.Side < 0 ? "The west" : "The east") + " siege tower");
            for (int i = 0; i < _siegeEngines.Ladders.Length; i++) NotePresence(_siegeEngines.Ladders[i], _siegeEngines.Ladders[i].Present, "Ladder " + (i + 1));
        }

        void NotePresence(object engine, bool present, string name)
        {
            if (_enginePresence.TryGetValue(engine, out bool was) && was == present) return;
            // The first sighting is announced only if the engine is present; after that, every
            // change is announced. For example, a ladder first seen absent is silently recorded,
            // and when it later appears the feed says it "is in play".
            if (_enginePresence.ContainsKey(engine) || present) Log(name + (present ? " is in play." : " is out of play."));
            _enginePresence[engine] = present;
        }

        /// <summary>Puts the possession message on the feed a moment after the change, once.</summary>
        private void ShowPendingPossessionMessage()
        {
            if (_pendingPossessionMessage == null || BattleSeconds - _pendingPossessionMessageAt < 0.5f) return;
            Log(_pendingPossessionMessage);
            _pendingPossessionMessage = null;
        }
    }
}
