using System;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin;

    // The siege engines: the besiegers' artillery on its platforms, the garrison's on the walls.
    // Each gun in turn picks an enemy in range and looses a round; the round flies under gravity
    // and hurts whoever it comes down among.
internal sealed partial class BattleSession
{
    /// <summary>
    /// Any kind other than catapult or ballista, the trebuchet included, deals 900.
    /// </summary>
    private static float ShotDamage(SiegeEngineKind kind) => kind switch
    {
        SiegeEngineKind.Catapult => 450f,
        SiegeEngineKind.Ballista => 600f,
        _ => 900f,
    };

    /// <summary>
    /// Zero marks the ballista's single-man hit: no crowd scoring and no falloff, so Impact never
    /// divides by it.
    /// </summary>
    private static float ShotRadius(SiegeEngineKind kind) => kind switch
    {
        SiegeEngineKind.Catapult => 3f,
        SiegeEngineKind.Ballista => 0f,
        _ => 4.5f,
    };

    // Laying error on a shot, in metres; it grows with the length of the throw.
    private static float ShotSpread(SiegeEngineKind kind) => kind switch
    {
        SiegeEngineKind.Catapult => 2.2f,
        SiegeEngineKind.Ballista => 0.5f,
        _ => 3f,
    };

    // Where each machine points its gun from, above its platform's slab.
    private static float MuzzleHeight(SiegeEngineKind kind) => kind switch
    {
        SiegeEngineKind.Catapult => 3.2f,
        SiegeEngineKind.Ballista => 1.9f,
        _ => 15f,
    };

    /// <summary>
    /// Lower case because the name sits mid-sentence in the "opens fire" log line.
    /// </summary>
    private static string EngineName(SiegeEngineKind kind) => SiegeWorksRules.Name(kind).ToLowerInvariant();

    // The artillery engines standing at mission start, mounted wherever they were built.
    private void MountSiegeGuns(SiegeWorksState works)
    {
        // Cleared first so mounting again does not double the guns; with no works or no geometry
        // there is no artillery.
        _siegeGuns.Clear();
        if (works == null || _siegeGeometry == null) return;
        for (int slot = 0; slot < SiegeLayout.ArtilleryPositions.Length; slot++)
        {
            // Only the first working artillery engine found for a slot is mounted.
            var engine = works.Attackers.FirstOrDefault(e =>
                e.Slot == slot && e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind));
            if (engine != null)
                _siegeGuns.Add(new SiegeGun
                {
                    Kind = engine.Kind, Side = BattleSide.Attacker,
                    Muzzle = SiegeOrigin + SiegeLayout.ArtilleryPositions[slot] + Vector3.up * MuzzleHeight(engine.Kind),
                });
        }
        // One entry per drum position; a slot without a working gun keeps the array's default
        // value.
        var drumKinds = new int[SiegeLayout.DrumXs.Length];
        for (int slot = 0; slot < drumKinds.Length; slot++)
        {
            var engine = works.Defenders.FirstOrDefault(e =>
                e.Slot == slot && e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind));
            if (engine == null) continue;
            drumKinds[slot] = (int)engine.Kind;
            _siegeGuns.Add(new SiegeGun
            {
                Kind = engine.Kind, Side = BattleSide.Defender,
                Muzzle = SiegeOrigin + _siegeGeometry.DefenderArtilleryPosition(slot) +
                         Vector3.up * MuzzleHeight(engine.Kind),
            });
        }
        _siegeGeometry.AddDefenderArtillery(drumKinds);
        // Staggered first shots: gun 0 fires at 5–8 s, gun 3 at 10.1–13.1 s, so the batteries do
        // not open together.
        for (int g = 0; g < _siegeGuns.Count; g++)
            _siegeGuns[g].Next = 5f + g * 1.7f + (float)_gunRandom.NextDouble() * 3f;
    }

    // The guns: each loaded one aims at an enemy when its turn comes up and looses a round; the
    // round flies under gravity and strikes what it meets.
    private void UpdateSiegeArtillery(float dt)
    {
        if (_siegeGuns.Count == 0 && _siegeShots.Count == 0) return;
        // Guns fire only while fighting, but rounds already in flight keep flying.
        if (Fighting)
            foreach (var gun in _siegeGuns)
            {
                if (BattleSeconds < gun.Next) continue;
                // The reload is set before aiming and scaled by 0.9–1.1, so guns drift out of
                // step.
                gun.Next = BattleSeconds + Reload(gun.Kind) *
                           (0.9f + (float)_gunRandom.NextDouble() * 0.2f);
                if (ShotTarget(gun, out var aim)) Loose(gun, aim);
                else gun.Next = BattleSeconds + 2f; // no target: look again soon
            }
        // Walked backwards so RemoveAt does not skip the next shot.
        for (int i = _siegeShots.Count - 1; i >= 0; i--)
        {
            var shot = _siegeShots[i];
            shot.Age += dt;
            // The linecast tests the whole segment moved this frame, so a fast round is not
            // carried past a thin wall.
            var from = shot.P;
            shot.V += ShotGravity * dt;
            shot.P += shot.V * dt;
            // Debris never tests for hits and only flies out its 1.4 s; a round whose time runs
            // out in the air vanishes without an impact.
            bool spent = shot.Age > (shot.Debris ? 1.4f : 12f);
            // a hit within six metres of the muzzle is the machine itself and does not count
            if (!spent && !shot.Debris && Physics.Linecast(from, shot.P, out var hit, ~0, QueryTriggerInteraction.Ignore) &&
                (hit.point - shot.Gun.Muzzle).sqrMagnitude > 36f)
            {
                // Set on the hit point so the blast and debris start where the round struck.
                shot.P = hit.point;
                Impact(shot, hit.collider);
                spent = true;
            }
            if (shot.Body != null)
            {
                shot.Body.transform.position = shot.P;
                // The cylinder's long axis is its local y; the extra 90° about x turns it onto the
                // flight direction. Near-zero velocity gives no direction to look along.
                if (!shot.Debris && shot.Gun.Kind == SiegeEngineKind.Ballista && shot.V.sqrMagnitude > 0.1f)
                    shot.Body.transform.rotation = Quaternion.LookRotation(shot.V) * Quaternion.Euler(90f, 0f, 0f);
            }
            if (!spent) continue;
            if (shot.Body != null) UnityEngine.Object.Destroy(shot.Body);
            _siegeShots.RemoveAt(i);
        }
    }

    // The best aim point for this gun's next round: an enemy in range with none of the gun's own
    // side close by, scored by how many enemies the round could catch, men on the wall when the
    // besiegers shoot, nearness, and a little chance.
    private bool ShotTarget(SiegeGun gun, out Vector3 aim)
    {
        aim = Vector3.zero;
        var theirs = gun.Side == BattleSide.Attacker ? _siegeDefenders : _siegeAttackers;
        var ours = gun.Side == BattleSide.Attacker ? _siegeAttackers : _siegeDefenders;

        // Keep-off radius for the gun's own men: blast radius plus 3 m, at least 3 m. That is 6 m
        // for a catapult, 3 m for a ballista and 7.5 m for a trebuchet.
        float impact = Mathf.Max(3f, ShotRadius(gun.Kind) + 3f);
        // Any candidate that passes the filters beats this, so false means none passed.
        float best = float.MinValue;
        foreach (var candidate in theirs)
        {
            if (candidate.U == null || TabsAdapter.IsDown(candidate.U)) continue;
            if (gun.Side == BattleSide.Defender && candidate.Local.z > -5.5f) continue; // the garrison shoots only beyond the wall
            var reach = candidate.P - gun.Muzzle;
            // Range and spacing are measured flat; height is ignored.
            reach.y = 0f;
            float distance = reach.magnitude;
            if (distance < MinimumSiegeShotRange || distance > 170f) continue; // out of range
            bool friendly = false;
            foreach (var sibling in ours)
            {
                var apart = sibling.P - candidate.P;
                apart.y = 0f;
                if (apart.sqrMagnitude < impact * impact) { friendly = true; break; }
            }
            if (friendly) continue; // laying on their own men
            int caught = 0;
            if (ShotRadius(gun.Kind) > 0f)
                foreach (var sibling in theirs)
                {
                    var apart = sibling.P - candidate.P;
                    apart.y = 0f;
                    // The candidate counts itself, so a lone enemy gives a catapult or trebuchet 4
                    // points; a ballista always gets 0 here.
                    if (apart.sqrMagnitude < ShotRadius(gun.Kind) * ShotRadius(gun.Kind)) caught++;
                }
            // Example: besiegers' catapult, 3 caught, target on the wall, 100 m away: 12 + 10 - 2
            // = 20, plus up to 3 of chance.
            float score = caught * 4f + (gun.Side == BattleSide.Attacker && candidate.OnWall ? 10f : 0f) -
                         distance * 0.02f + (float)_gunRandom.NextDouble() * 3f;
            if (score > best) { best = score; aim = candidate.P; }
        }
        return best > float.MinValue;
    }

    // Lays the gun on the aim point, perturbed by its spread at the throw's length.
    private void Loose(SiegeGun gun, Vector3 aim)
    {
        // Example: a ballista at 120 m spreads 0.5 × (0.4 + 1) = 0.7 m; a trebuchet at 60 m
        // spreads 3 × 0.9 = 2.7 m. The distance includes height.
        float spread = ShotSpread(gun.Kind) * (0.4f + Vector3.Distance(aim, gun.Muzzle) / 120f);
        double bearing = _gunRandom.NextDouble() * Math.PI * 2d;
        // Bearing and miss length are both uniform, so misses gather toward the aim point rather
        // than spreading evenly over the disc.
        double miss = _gunRandom.NextDouble() * spread;
        aim += new Vector3((float)(Math.Cos(bearing) * miss), 0f, (float)(Math.Sin(bearing) * miss));

        // the throw: a flight time that grows with distance, and the launch velocity that lands
        // the round on the aim point under gravity
        var offset = aim - gun.Muzzle;
        float planar = new Vector2(offset.x, offset.z).magnitude;
        // Bolts cover about 70 m of ground per second and never fly less than half a second: 140 m
        // takes 2 s.
        float time = gun.Kind == SiegeEngineKind.Ballista ? Mathf.Max(0.5f, planar / 70f)
                   : gun.Kind == SiegeEngineKind.Catapult ? 2.4f + planar / 120f
                   : 3.2f + planar / 110f;
        if (gun.Kind == SiegeEngineKind.Ballista && gun.Side == BattleSide.Defender && gun.Muzzle.y - SiegeOrigin.y < 5f)
            time = Mathf.Max(time, 2.2f); // a low-mounted ballista takes a longer flight
        // Solves offset = v·t + ½·g·t² for v, the parabola through the aim point at the chosen
        // time.
        var velocity = (offset - 0.5f * ShotGravity * time * time) / time;

        var shot = new SiegeShot
        {
            Gun = gun, P = gun.Muzzle, V = velocity,
            Body = ShotBody(gun.Kind, gun.Muzzle),
        };
        _siegeShots.Add(shot);
        if (!gun.Fired)
        {
            gun.Fired = true;
            Log((gun.Side == BattleSide.Attacker ? "The besiegers' " : "The garrison's ") + EngineName(gun.Kind) + " opens fire.");
        }
    }

    // A visible body for a round in flight: a rod for a ballista bolt, a ball for a stone. It has
    // no collider; the flight is simulated.
    private GameObject ShotBody(SiegeEngineKind kind, Vector3 at)
    {
        var body = GameObject.CreatePrimitive(kind == SiegeEngineKind.Ballista
            ? PrimitiveType.Cylinder : PrimitiveType.Sphere);
        // Every primitive comes with a collider. The linecasts test every layer, so without this
        // one round would strike another's body.
        var collider = body.GetComponent<Collider>();
        if (collider != null) UnityEngine.Object.Destroy(collider);
        body.name = "Siege shot";
        body.transform.position = at;
        // Default primitives are 1 m across and the cylinder 2 m tall. A bolt is therefore 1.8 m
        // long and 0.12 m thick, and a catapult stone 0.75 m.
        body.transform.localScale = kind == SiegeEngineKind.Ballista ? new Vector3(0.12f, 0.9f, 0.12f)
                                  : Vector3.one * (kind == SiegeEngineKind.Trebuchet ? 1.1f : 0.75f);
        // the shot takes its material from the siege set
        var wood = _siegeGeometry?.MaterialFor(kind == SiegeEngineKind.Ballista ? SiegeMat.Timber : SiegeMat.Counterweight);
        var renderer = body.GetComponent<Renderer>();
        if (renderer != null && wood != null) renderer.sharedMaterial = wood;
        if (_siegeRoot != null) body.transform.SetParent(_siegeRoot.transform, true);
        return body;
    }

    // Where a shot came down. A ballista bolt takes the one man it struck; the artillery's round
    // hurts everyone in its circle, with falloff - the trebuchet's boulder pushes them harder.
    // Down men are not touched again.
    private void Impact(SiegeShot shot, Collider struck)
    {
        var kind = shot.Gun.Kind;
        var at = shot.P;
        if (kind == SiegeEngineKind.Ballista)
        {
            // The collider belongs to a body part, so the unit is found among its parents; a bolt
            // leaves no debris.
            var unit = struck != null ? struck.GetComponentInParent<Unit>() : null;
            if (unit != null && !TabsAdapter.IsDown(unit))
                Hurt(unit, ShotDamage(kind), shot.V.normalized, shot.Gun.Side, 9f);
            return;
        }
        float radius = ShotRadius(kind), damage = ShotDamage(kind);
        foreach (var actor in _actors.Values.ToList()) // a copy of the roster
        {
            if (actor == null || TabsAdapter.IsDown(actor)) continue;
            var apart = TabsAdapter.Position(actor) - at;
            // The blast is a cylinder: height is checked apart from the flat distance.
            if (Mathf.Abs(apart.y) > radius + 1.5f) continue;
            float level = new Vector2(apart.x, apart.z).magnitude;
            if (level > radius) continue;
            // The upward part is at least 1 and grows toward the centre. With the trebuchet's 4.5
            // m, a man 1 m out is thrown 3.5 up to 1 sideways, and one 4 m out 1 up to 4 sideways.
            var direction = new Vector3(apart.x, Mathf.Max(1f, radius - level), apart.z).normalized;
            // Full damage at the centre, falling linearly to (1 - 0.6) of it at the rim.
            Hurt(actor, damage * (1f - 0.6f * level / radius), direction, shot.Gun.Side,
                kind == SiegeEngineKind.Trebuchet ? 14f : 10f);
        }
        // Debris follows the damage: 8 stones for a trebuchet, 5 otherwise.
        Debris(at, kind == SiegeEngineKind.Trebuchet ? 8 : 5);
    }

    // Damage from a siege round. The game's damage call may fail without a damager; then the hit
    // is credited to a standing soldier of the shooting side. The body is pushed afterwards.
    private void Hurt(Unit unit, float damage, Vector3 direction, BattleSide shooters, float push)
    {
        var health = unit.data != null ? unit.data.healthHandler : null;
        // Without a health handler the unit takes neither damage nor push.
        if (health == null) return;
        try { health.TakeDamage(damage, direction, null, DamageType.Slice); }
        catch (Exception credit)
        {
            // Warned once per session; every later failure still goes to the credited retry.
            if (!_shotDamagerWarned)
            {
                _shotDamagerWarned = true;
                _plugin.Log.LogWarning("[siege] engine shot without a damager failed (" + credit.Message + "); crediting a soldier.");
            }
            // The first standing actor of the shooting side in roster order. If there is none, the
            // hit is dropped along with its push.
            var credited = _actors.FirstOrDefault(a =>
                !TabsAdapter.IsDown(a.Value) && _actorOwners.TryGetValue(a.Key, out var owner) && owner.Side == shooters).Value;
            if (credited == null) return;
            try { health.TakeDamage(damage, direction, credited, DamageType.Slice); }
            catch (Exception retry) { _plugin.Log.LogWarning("[siege] engine shot: " + retry.Message); return; }
        }

        if (unit.data.allRigs == null || unit.data.allRigs.AllRigs == null) return;
        // Kinematic parts cannot take forces. VelocityChange ignores mass, so every part gains the
        // same 9, 10 or 14 m/s.
        foreach (var body in unit.data.allRigs.AllRigs)
            if (body != null && !body.isKinematic) body.AddForce(direction * push, ForceMode.VelocityChange);
    }

    // A handful of stones thrown out from where a round came down.
    private void Debris(Vector3 at, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // A catapult body, rescaled below to stones of 0.18–0.38 m.
            var stone = ShotBody(SiegeEngineKind.Catapult, at + Vector3.up * 0.2f);
            stone.transform.localScale = Vector3.one * (0.18f + (float)_gunRandom.NextDouble() * 0.2f);
            double bearing = _gunRandom.NextDouble() * Math.PI * 2d;
            // Outward at 2–6 m/s and upward at 4–8 m/s.
            float speed = 2f + (float)_gunRandom.NextDouble() * 4f;
            // Gun stays null: the update reads shot.Gun only after checking that the shot is not
            // debris.
            _siegeShots.Add(new SiegeShot
            {
                Gun = null, Debris = true, Body = stone, P = stone.transform.position,
                V = new Vector3((float)Math.Cos(bearing) * speed, 4f +
                                (float)_gunRandom.NextDouble() * 4f, (float)Math.Sin(bearing) * speed),
            });
        }
    }

    // Back at the menu: the rounds in flight are cleared with the guns.
    private void ReleaseSiegeArtillery()
    {
        foreach (var shot in _siegeShots) if (shot.Body != null) UnityEngine.Object.Destroy(shot.Body);
        _siegeShots.Clear();
        _siegeGuns.Clear();
    }
}
