using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin;

    // The town's people: each one holds a post - the market's stalls, the chapel, the drill
    // yard, the keep, the gaol - facing the work there, or lounges a while and walks a few yards
    // elsewhere.
internal sealed partial class BattleSession
{
    /// <summary>
    /// Watchmen share the guards' posts. An unknown role has no post kind and walks from open
    /// ground.
    /// </summary>
    private static TownPostKind? PostKindFor(string role) => role switch
    {
        "visit.guard" => TownPostKind.Guard,
        "visit.merchant" => TownPostKind.Merchant,
        "visit.worker" => TownPostKind.Worker,
        "visit.priest" => TownPostKind.Priest,
        "visit.bard" => TownPostKind.Bard,
        "visit.drill" => TownPostKind.Drill,
        "visit.noble" => TownPostKind.Noble,
        "visit.companion" => TownPostKind.Companion,
        "visit.lord" => TownPostKind.Throne,
        "visit.prisoner" => TownPostKind.Prisoner,
        "visit.gaolguard" => TownPostKind.GaolGuard,
        "visit.watch" => TownPostKind.Guard,
        "visit.keepguard" => TownPostKind.KeepGuard,
        "visit.steward" => TownPostKind.Steward,
        _ => null,
    };

    // Each actor's work for this mission: a post of the role's kind, else a patch of open
    // ground. Seeded so the posts and the walkers' routes are reproducible.
    private void AssignTownPeople(int seed)
    {
        _townPeople.Clear();
        _townPeopleByApi.Clear();
        _claimedSpots.Clear();
        // Same seed, same draws; the fixed order below decides which person takes which draw.
        _townRandom = new System.Random(seed);
        var walk = _townGeometry.TownWalk;
        // One queue per post kind, in layout order; each post is handed out once.
        var posts = _townGeometry.TownPosts
            .GroupBy(p => p.Kind).ToDictionary(g => g.Key, g => new Queue<TownPost>(g));
        // Taken places are kept in local space, as the walk nodes are.
        var taken = new List<Vector3>();
        var arrival = TownLayout.Arrival(_townCastle);
        // Heroes are left out. Sorting by Id keeps the assignment independent of manifest order.
        foreach (var c in Manifest.Combatants.Where(x => !x.IsHero).OrderBy(x => x.Id))
        {
            var person = new TownPerson { CombatantId = c.Id };
            person.Role = TownVisitRoles.Split(c.Group, out person.HeroId);
            // Hidden people take no post and hold no place in taken.
            if (person.Hidden)
            {
                person.Spawn = TownOrigin + TownLayout.Pen; // hidden people wait in the pen
                person.SpawnFacing = Vector3.back;
                _townPeople[c.Id] = person;
                continue;
            }
            // On a crime mission the mission places its own people first.
            if (IsCrimeMission && PlaceMissionPerson(person, walk, posts, taken))
            {
                person.Look = person.SpawnFacing;
                _townPeople[c.Id] = person;
                continue;
            }
            var kind = PostKindFor(person.Role);
            if (kind.HasValue && posts.TryGetValue(kind.Value, out var queue) && queue.Count > 0)
            {
                var post = queue.Dequeue(); // the next free post of this kind
                person.HasPost = true;
                person.Post = TownOrigin + post.Position;
                person.PostFacing = post.Facing;
                person.Spawn = person.Post;
                person.SpawnFacing = post.Facing;
                taken.Add(post.Position);
            }
            else
            {
                // No post free: a role without a hero becomes plain folk and walks from open ground.
                if (kind.HasValue && person.HeroId.Length == 0) person.Role = "visit.folk";
                var spawn = OpenGround(walk, person.Child, arrival, taken);
                taken.Add(spawn);
                person.Spawn = TownOrigin + spawn;
                // Sin for x and cos for z, so a heading of 0 faces +z.
                float heading = (float)_townRandom.NextDouble() * Mathf.PI * 2f;
                person.SpawnFacing = new Vector3(Mathf.Sin(heading), 0f, Mathf.Cos(heading));
                person.IdleUntil = 1f + (float)_townRandom.NextDouble() * 8f; // walkers start the day staggered
            }
            person.Look = person.SpawnFacing;
            _townPeople[c.Id] = person;
        }
    }

    /// <summary>
    /// Up to 60 random nodes are tried. The fallback is used when none fits or the grid is missing
    /// or empty, and several people may then share it.
    /// </summary>
    private Vector3 OpenGround(TownWalkGrid walk, bool child, Vector3 arrival, List<Vector3> taken)
    {
        var back = arrival + Vector3.forward * 10f; // fallback: ten metres in from the arrival point
        for (int attempt = 0; attempt < 60 && walk != null && walk.Nodes.Count > 0; attempt++)
        {
            var node = walk.Nodes[_townRandom.Next(walk.Nodes.Count)];
            if (child && new Vector2(node.x, node.z).magnitude > 15f) continue; // children stay near the middle
            if (_townGeometry.InsideKeep(node)) continue;
            // 100 is 10 m squared: no one starts within 10 m of the arrival point.
            if ((node - arrival).sqrMagnitude < 100f) continue;
            // 4.84 is 2.2 m squared: starting places stay 2.2 m apart.
            if (taken.Any(t => (t - node).sqrMagnitude < 4.84f)) continue;
            return node;
        }
        return back;
    }

    // Where a town person appears: at the assigned spawn, set down on the ground found below it
    // when that is close.
    private bool TownSpawn(Combatant c, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        // Combatants without a town person, heroes among them, are not placed here.
        if (!_townPeople.TryGetValue(c.Id, out var person)) return false;
        position = person.Spawn;
        // Set down only when ground lies within 2 m of the spawn height; hidden people stay in the
        // pen as placed.
        if (!person.Hidden && TabsAdapter.GroundBelow(position, 2f, out var footing) &&
            Math.Abs(footing.y - position.y) < 2f) position = footing;
        rotation = Quaternion.LookRotation(person.SpawnFacing);
        return true;
    }

    // Every frame: bind each person to their unit, then let the talk partner face the talker,
    // the mission move its own people, and everyone else keep their post or stroll.
    private void UpdateTownPeople()
    {
        var walk = _townGeometry?.TownWalk;
        // At most three new routes are planned per frame across all people; anyone past that waits
        // for a later frame.
        _routesThisFrame = 0; // the walkers' share of this frame's quota
        foreach (var person in _townPeople.Values)
        {
            if (person.Unit == null)
            {
                person.Unit = UnitOf(person.CombatantId);
                if (person.Unit == null) continue; // not spawned yet
            }
            // ApiId 0 marks a person not yet indexed, so the lookup is filled once.
            if (person.ApiId == 0 && person.Unit.api != null)
            {
                person.ApiId = person.Unit.api.GetInstanceID(); // index by the unit's API instance id
                _townPeopleByApi[person.ApiId] = person;
            }
            // Hidden and down people stand still and do nothing else.
            if (person.Hidden || ActorDown(person.Unit)) { person.Speed = 0f; continue; }
            var position = TabsAdapter.Position(person.Unit);
            if (person == _talkPartner) { FaceTalker(person, position); continue; } // talking with a player
            // The mission's own people are moved by it and skip post and stroll.
            if (UpdateMissionPerson(person, position, walk)) continue;
            if (person.HasPost) KeepPost(person, position, walk); // settle: face the work, and walk back if pushed off
            else Stroll(person, position, walk);
        }
    }

    // A person with a post walks back to it when pushed off, then stands facing the work.
    private void KeepPost(TownPerson person, Vector3 position, TownWalkGrid walk)
    {
        var apart = person.Post - position;
        apart.y = 0f;
        // More than 1.6 m off the post, measured flat, counts as pushed off.
        if (!person.Walking && apart.magnitude > 1.6f) // pushed off the post
            if (_routesThisFrame >= 3) return; // this frame's routes are used up
            else { _routesThisFrame++; SetRoute(person, position, person.Post, walk); }
        if (person.Walking)
        {
            if (FollowRoute(person, position, ReturnPace)) return;
            person.Walking = false; // at the post
        }
        person.Speed = 0f;
        person.Look = person.PostFacing;
    }

    // Lounge until the idle time is up, then head out - to a free spot or a wandering target -
    // and lounge again; a route that cannot be found is tried again shortly.
    private void Stroll(TownPerson person, Vector3 position, TownWalkGrid walk)
    {
        if (person.Walking)
        {
            if (FollowRoute(person, position, person.Child ? ChildPace : StrollPace)) return;
            Arrive(person);
            return;
        }
        person.Speed = 0f;
        if (BattleSeconds < person.IdleUntil) return;
        if (walk == null || walk.Nodes.Count == 0 || _routesThisFrame >= 3) return; // nothing to walk on, or this frame's routes are used up
        _routesThisFrame++;
        ReleaseSpot(person);

        // Spots and the walk grid are in local space; the destination is moved back by TownOrigin
        // when the route is set.
        var local = position - TownOrigin; // the walk is drawn in local space
        List<TownSpot> spots = _townGeometry.TownSpots;
        // Children look for a free spot 35% of the time and adults 50%. Otherwise, or when none is
        // free, they wander.
        int spot = _townRandom.NextDouble() < (person.Child ? 0.35 : 0.5) ? FreeSpot(person, local) : -1;
        Vector3 destination;
        if (spot >= 0)
        {
            destination = spots[spot].Position;
            person.Spot = spot;
            // Claimed so no other walker heads for the same spot.
            _claimedSpots.Add(spot);
        }
        else destination = WanderTarget(person, local, walk);

        if (!SetRoute(person, position, TownOrigin + destination, walk))
        {
            ReleaseSpot(person);
            person.IdleUntil = BattleSeconds + 2f; // try again shortly
        }
    }

    // A free spot within 55 metres of this walker; children only take spots on the square.
    private int FreeSpot(TownPerson person, Vector3 local)
    {
        List<TownSpot> spots = _townGeometry.TownSpots;
        var free = new List<int>();
        for (int i = 0; i < spots.Count; i++)
        {
            if (_claimedSpots.Contains(i)) continue;
            if (person.Child && !spots[i].Square) continue;
            // 3025 is 55 m squared.
            if ((spots[i].Position - local).sqrMagnitude > 3025f) continue;
            free.Add(i);
        }
        // Picks evenly among the free spots; -1 when none is free.
        return free.Count > 0 ? free[_townRandom.Next(free.Count)] : -1;
    }
}
