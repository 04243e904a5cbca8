/*
 * Shared battle types: the order, fire, siege-route, formation and town-start enums; move targets
 * and entry zones; BattleActorRegistry, which maps spawned body ids to combatant groups in both
 * directions; a cavalry test; and BattleOrderMarkers, which keeps one ground ring per move target
 * in step with a list passed to Update.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal enum GroupOrder { Native, Hold, Move, Retreat, Charge, Advance, FallBack, Follow, Face }
    internal enum FireOrder { AtWill, HoldFire, Focus }
    /// <summary>
    /// Each route is one bit, so routes combine with |, and All (63) has all six bits set.
    /// </summary>
    [System.Flags] internal enum SiegeRoutes { None = 0, Ram = 1, LeftTower = 2, RightTower = 4, Ladders = 8, Breaches = 16, Gate = 32, All = 63 }
    internal enum DeploymentFormation { Line, ShieldWall, Loose, Circle, Square, Wedge, Column, Scatter }
    /// <summary>Where a town visit begins; the gate opens on the court, and the hall is the keep.</summary>
    internal enum TownStart { Gate, KeepDoor, Keep, Court = Gate, Hall = Keep }

    /// <summary>A point a group was sent to; Revision tells a new order from an old one.</summary>
    internal readonly struct MoveOrderTarget
    {
        public readonly string Id;
        public readonly Vector3 Point;
        /// <summary>
        /// A higher revision for the same Id marks a newer order to the same group.
        /// </summary>
        public readonly int Revision;
        public MoveOrderTarget(string id, Vector3 point, int revision) { Id = id; Point = point; Revision = revision; }
    }

    /// <summary>An entry a side's troops come onto the field by.</summary>
    internal sealed class FieldZone
    {
        public string Id = "", Direction = "";
        public BattleSide Side;
        public Vector3 Center, Forward = Vector3.forward;
        public bool Searched;
    }

    /// <summary>Which spawned bodies (by instance id) belong to which combatant; a negative group is a temporary copy's token.</summary>
    internal sealed class BattleActorRegistry
    {
        /// <summary>
        /// _groupOf maps actor to group and _actors maps group to its members; every method updates
        /// both maps together.
        /// </summary>
        readonly Dictionary<int, int> _groupOf = new Dictionary<int, int>();
        readonly Dictionary<int, List<int>> _actors = new Dictionary<int, List<int>>();

        public void RegisterGroup(int group, IEnumerable<int> actors)
        {
            // Registering replaces the group: old members are unmapped first, then the new ones
            // are added to a fresh list.
            foreach (int a in GetActors(group)) _groupOf.Remove(a);
            _actors[group] = new List<int>();
            AddActors(group, actors);
        }

        public void AddActors(int group, IEnumerable<int> actors)
        {
            if (!_actors.TryGetValue(group, out var list)) _actors[group] = list = new List<int>();
            foreach (int a in actors)
            {
                // An actor taken from another group is removed from that group's list, but the
                // group's entry stays even if the list is now empty.
                if (_groupOf.TryGetValue(a, out int old) && old != group) _actors[old].Remove(a);
                _groupOf[a] = group;
                // This check keeps duplicate ids from being listed twice.
                if (!list.Contains(a)) list.Add(a);
            }
        }

        /// <summary>Puts the bodies in place of one actor, in its group.</summary>
        public void ReplaceActor(int actor, IEnumerable<int> replacements)
        {
            // An unknown actor leaves everything unchanged.
            if (!_groupOf.TryGetValue(actor, out int group)) return;
            // If the actor was the last member, RemoveActor drops the group, and AddActors then
            // recreates it.
            RemoveActor(actor, out _, out _);
            AddActors(group, replacements);
        }

        public bool TryGetGroup(int actor, out int group) => _groupOf.TryGetValue(actor, out group);

        public bool RemoveActor(int actor, out int group, out bool emptied)
        {
            emptied = false;
            if (!_groupOf.TryGetValue(actor, out group)) return false;
            _groupOf.Remove(actor);
            var list = _actors[group];
            list.Remove(actor);
            // The last member leaving removes the group, which the caller learns through emptied.
            if (list.Count == 0) { _actors.Remove(group); emptied = true; }
            return true;
        }

        /// <summary>
        /// The result is a copy, so callers may change the registry while looping over it; an
        /// unknown group gives an empty array.
        /// </summary>
        public int[] GetActors(int group) => _actors.TryGetValue(group, out var list) ? list.ToArray() : new int[0];
        public void Clear() { _groupOf.Clear(); _actors.Clear(); }
    }

    internal static class UnitClassifier
    {
        /// <summary>
        /// A combatant counts as cavalry by role or by having any mount.
        /// </summary>
        public static bool IsCavalry(Combatant c) => c != null && (c.Role == TroopRole.Cavalry || c.Mount != null);
    }

    /// <summary>Flat rings on the ground at the move targets, one per target, dropped when the target goes.</summary>
    internal sealed class BattleOrderMarkers
    {
        readonly Dictionary<string, GameObject> _markers = new Dictionary<string, GameObject>();

        public void Update(List<MoveOrderTarget> targets)
        {
            // Markers whose id is no longer among the targets are destroyed. Their keys are copied
            // first so the dictionary can be edited.
            foreach (var id in _markers.Keys.Where(k => targets.All(t => t.Id != k)).ToList()) { Object.Destroy(_markers[id]); _markers.Remove(id); }
            foreach (var t in targets)
            {
                // A marker that Unity has already destroyed compares equal to null and is rebuilt.
                if (!_markers.TryGetValue(t.Id, out var marker) || marker == null)
                {
                    marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    marker.name = "Order marker " + t.Id;
                    var collider = marker.GetComponent<Collider>();
                    if (collider != null) Object.Destroy(collider);
                    // The cylinder is flattened to a disc 2 units wide and 0.02 tall.
                    marker.transform.localScale = new Vector3(2f, 0.02f, 2f);
                    _markers[t.Id] = marker;
                }
                // The marker is moved to each target's current point every call, lifted 0.05
                // units.
                marker.transform.position = t.Point + Vector3.up * 0.05f;
            }
        }

        public void Dispose()
        {
            foreach (var marker in _markers.Values) if (marker != null) Object.Destroy(marker);
            _markers.Clear();
        }
    }
}
