namespace TabsBannerlord.Plugin;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Landfall.TABS;
using Landfall.TABS.AI;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

/// <summary>One running engagement: its town visits and ceremonies, and the credit its heroes earn.</summary>
internal sealed partial class BattleSession
{
    /// <summary>
    /// Picks a wander goal in town-local coordinates (the same frame as local). A child must stay
    /// within 16 of the town origin and go at least 3 away; an adult goes 10 to 70 away.
    /// Neither may end inside the keep. walk.Nodes must not be empty.
    /// </summary>
    private Vector3 WanderTarget(TownPerson person, Vector3 local, TownWalkGrid walk)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            Vector3 candidate = walk.Nodes[_townRandom.Next(walk.Nodes.Count)];
            float along = (candidate - local).magnitude;
            // For a child the range test is on the candidate's own horizontal distance from the
            // town origin, not from where the child stands.
            if ((person.Child ? new Vector2(candidate.x, candidate.z).magnitude <= 16f && along >= 3f : along >= 10f && along <= 70f) &&
                !_townGeometry.InsideKeep(candidate))
            {
                return candidate;
            }
        }
        // If 20 tries find no goal of the right distance, any node outside the keep will do. If
        // that fails too, the person stays where they are.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            Vector3 candidate = walk.Nodes[_townRandom.Next(walk.Nodes.Count)];
            if (!_townGeometry.InsideKeep(candidate)) return candidate;
        }
        return local;
    }

    /// <summary>
    /// Routes are planned in town-local coordinates and stored in world ones. With no grid or no
    /// route it returns false and leaves the person's current route untouched.
    /// </summary>
    private bool SetRoute(TownPerson person, Vector3 position, Vector3 destination, TownWalkGrid walk)
    {
        List<Vector3> legs = walk == null
            ? new List<Vector3>()
            : walk.Route(position - TownOrigin, destination - TownOrigin);
        if (legs.Count == 0) return false;
        person.Route.Clear();
        foreach (Vector3 leg in legs) person.Route.Add(TownOrigin + leg);
        person.RouteIndex = 0;
        person.Walking = true;
        // Resets the stall tracking, so the 6 s no-progress timer starts fresh for the new route.
        person.BestDistance = float.MaxValue;
        person.ProgressAt = BattleSeconds;
        return true;
    }

    private bool FollowRoute(TownPerson person, Vector3 position, float pace)
    {
        while (person.RouteIndex < person.Route.Count)
        {
            Vector3 point = person.Route[person.RouteIndex];
            Vector3 leg = point - position;
            // Waypoints are judged on the ground plane only, so slopes and steps never stall
            // arrival.
            leg.y = 0f;
            bool finalLeg = person.RouteIndex == person.Route.Count - 1;
            float distance = leg.magnitude;
            // The last waypoint needs 0.7 and the others 1.4, so corners are cut but the goal is
            // reached closely.
            if (distance < (finalLeg ? 0.7f : 1.4f))
            {
                person.RouteIndex++;
                person.BestDistance = float.MaxValue;
                person.ProgressAt = BattleSeconds;
                continue;
            }
            // Progress only counts when the person gets 0.4 closer than their best so far. Jitter
            // in place does not reset the timer.
            if (distance < person.BestDistance - 0.4f)
            {
                person.BestDistance = distance;
                person.ProgressAt = BattleSeconds;
            }
            else if (BattleSeconds - person.ProgressAt > 6f)
            {
                // After 6 s without progress the walk is abandoned. The person idles for 1 to 3 s
                // and gives up their spot so someone else can claim it.
                person.Walking = false;
                person.Speed = 0f;
                person.IdleUntil = BattleSeconds + 1f + (float)(_townRandom.NextDouble() * 2d);
                ReleaseSpot(person);
                return false;
            }
            // distance is at least 0.7 here, so the division cannot be by zero.
            person.Look = leg / distance;
            person.Speed = pace;
            return true;
        }
        // All waypoints are passed. The spot stays claimed, unlike the stalled case.
        person.Walking = false;
        person.Speed = 0f;
        return false;
    }

    private void Arrive(TownPerson person)
    {
        person.Speed = 0f;
        if (person.Spot >= 0)
        {
            person.Look = _townGeometry.TownSpots[person.Spot].Facing;
            // At a claimed spot a child idles 3 to 7 s and an adult 8 to 26 s. Without a spot the
            // range is 1 to 3 s or 2 to 9 s, facing a random way.
            person.IdleUntil = BattleSeconds
                + (person.Child ? 3 : 8) + (float)(_townRandom.NextDouble() * (person.Child ? 4 : 18));
        }
        else
        {
            float heading = (float)(_townRandom.NextDouble() * Math.PI * 2d);
            person.Look = new Vector3(Mathf.Sin(heading), 0f, Mathf.Cos(heading));
            person.IdleUntil = BattleSeconds
                + (person.Child ? 1 : 2) + (float)(_townRandom.NextDouble() * (person.Child ? 2 : 7));
        }
    }

    private void ReleaseSpot(TownPerson person)
    {
        // Safe to call twice; a person without a spot leaves the claims alone.
        if (person.Spot >= 0) _claimedSpots.Remove(person.Spot);
        person.Spot = -1;
    }

    /// <summary>Turns an unplayed villager to face where it is walking; the player's own
    /// body and the possessed soldier keep their turn.</summary>
    internal void TownLook(UnitAPI api, ref Vector3 direction)
    {
        // Order matters. The execution and ceremony heroes are held even while possessed, and a
        // talking hero only while not possessed; only then are possessed and native units left
        // alone.
        if (ExecutionHeroLook(api, ref direction)) return;
        if (CeremonyHeroLook(api, ref direction)) return;
        if (api != null && !api.IsPossessed && TalkingHeroLook(api, ref direction)) return;
        if (api == null || api.IsPossessed) return;
        if (!_townPeopleByApi.TryGetValue(api.GetInstanceID(), out TownPerson person) || person.Native) return;
        // A near-zero Look (length under 0.01) leaves the engine's own direction in place.
        if (person.Look.sqrMagnitude > 0.0001f) direction = person.Look;
    }

    /// <summary>Sets an unplayed villager's pace; a hero in conversation stands still.</summary>
    internal void TownSpeed(UnitAPI api, ref float speed)
    {
        if (ExecutionHeroSpeed(api, ref speed)) return;
        if (CeremonyHeroSpeed(api, ref speed)) return;
        if (api != null && !api.IsPossessed && IsTalkingHero(api)) { speed = 0f; return; }
        if (api == null || api.IsPossessed) return;
        if (!_townPeopleByApi.TryGetValue(api.GetInstanceID(), out TownPerson person) || person.Native) return;
        speed = person.Speed;
    }

    private void ReleaseTownPeople()
    {
        _talkPartner = null;
        _talking = false;
        _townPeople.Clear();
        _townPeopleByApi.Clear();
        _claimedSpots.Clear();
    }

    public bool IsCeremony =>
        IsTownVisit && Mission.StartsWith("ceremony:", StringComparison.Ordinal);
    public bool IsStaged => IsExecution || IsCeremony;
    private string CeremonySettlementId
    {
        get
        {
            // The mission reads "ceremony:<kind>:<settlement>:<other>"; absent parts become "".
            string[] parts = Mission.Split(':');
            return parts.Length > 2 ? parts[2] : "";
        }
    }

    /// <summary>Chooses the staging from the mission, resolves the offstage
    /// protagonist, dresses the scaffold, then marks where the player stands.</summary>
    private void PrepareCeremony()
    {
        string[] parts = Mission.Split(':');
        string kind = parts.Length > 1 ? parts[1] : "";
        // The kind is matched against the lower-cased enum names. An unknown kind falls back to
        // the enum's zero value.
        _ceremonyKind = Enum.GetValues(typeof(CutSceneKind)).Cast<CutSceneKind>()
            .FirstOrDefault(k => k.ToString().ToLowerInvariant() == kind);
        _ceremonyOtherId = parts.Length > 3 ? parts[3] : "";
        CutSceneRequest request = _plugin.ActiveCutScene;
        // Without an active cut-scene request the title falls back to the town name and both
        // captions are empty.
        MissionTitle = request?.Title ?? TownName;
        ExecutionCaption = request?.Opening ?? "";
        _ceremonyClosing = request?.Closing ?? "";
        _townGeometry.BuildScaffold(
            _townGeometry.DefaultScaffoldSite(_townCastle), Vector3.back, true);
        // The player's start is his mark on the scaffold, in town-local coordinates like the other
        // marks.
        _missionStart = HeroMark();
        _missionStartSet = true;
    }

    /// <summary>Where the player stands on the scaffold, by the kind of ceremony.</summary>
    private Vector3 HeroMark() => _ceremonyKind switch
    {
        CutSceneKind.Tournament => _townGeometry.ScaffoldPoint(0.6f, 0.8f, 0.25f),
        CutSceneKind.Oath       => _townGeometry.ScaffoldPoint(0f, 0.8f, 0.55f),
        _                       => _townGeometry.ScaffoldPoint(0f, 0.8f, 0.3f),
    };


    /// <summary>The offstage protagonist's mark on the scaffold: further back for an oath,
    /// to one side otherwise.</summary>
    private Vector3 OtherMark() => _ceremonyKind == CutSceneKind.Oath
        ? _townGeometry.ScaffoldPoint(0f, 0.8f, -0.8f)
        : _townGeometry.ScaffoldPoint(-0.9f, 0.8f, 0.1f);

    private Vector3 HeroFacing()
    {
        SiegeBattleGeometry geometry = _townGeometry;
        TownPerson other = OtherPerson;
        if (other?.Unit == null) return geometry.ScaffoldFacing;
        // In a tournament the hero faces the other protagonist only until the closing words at 6.1
        // s, then turns out to the crowd.
        bool facing = _ceremonyKind == CutSceneKind.Oath
            || (_ceremonyKind == CutSceneKind.Tournament && !_ceremonyClosed);
        return facing
            ? Flat(TabsAdapter.Position(other.Unit) - (TownOrigin + _missionStart), geometry.ScaffoldFacing)
            : geometry.ScaffoldFacing;
    }

    private TownPerson OtherPerson => _townPeople.Values.FirstOrDefault(p => p.Role == "visit.lord");

    private bool PlaceCeremonyPerson(TownPerson person, TownWalkGrid walk, List<Vector3> taken)
    {
        SiegeBattleGeometry geometry = _townGeometry;
        switch (person.Role)
        {
            case "visit.lord":
                person.Spawn = TownOrigin + OtherMark();
                person.SpawnFacing = Flat(TownOrigin + _missionStart - person.Spawn, geometry.ScaffoldFacing);
                person.PostFacing = person.SpawnFacing;
                return true;
            case "visit.guard":
                {
                    // Guards stand in pairs either side: the first two at the front, the
                    // rest at the back facing the other way.
                    int slot = _guardsPlaced++;
                    // Slots alternate sides: 0 and 1 are at the front, and 2 onward share the two
                    // back points, so a fifth guard stands where the third does.
                    float side = slot % 2 == 0 ? -1f : 1f;
                    Vector3 point = slot < 2
                        ? geometry.ScaffoldPoint(side * 3.4f, 0f, 2.9f)
                        : geometry.ScaffoldPoint(side * 1.3f, 0f, -3.3f);
                    // Guard points go into taken so that later placements sharing the list can see
                    // them.
                    taken.Add(point);
                    person.Spawn = TownOrigin + point;
                    person.SpawnFacing = slot < 2 ? geometry.ScaffoldFacing : -geometry.ScaffoldFacing;
                    person.PostFacing = person.SpawnFacing;
                    return true;
                }
            case "visit.crowd":
                return PlaceExecutionPerson(person, walk, taken);
            default:
                // Any other role stands at the scaffold's centre.
                person.Spawn = TownOrigin + geometry.ScaffoldPoint(0f, 0.8f, 0f);
                person.SpawnFacing = geometry.ScaffoldFacing;
                return true;
        }
    }

    /// <summary>In a ceremony nobody walks: the other protagonist faces the player, the crowd
    /// glances about him, and everyone else holds their post. True when this person is in a
    /// staged ceremony and so overrides every other behaviour.</summary>
    private bool UpdateCeremonyPerson(TownPerson person, Vector3 position)
    {
        if (!IsCeremony) return false;
        person.Speed = 0f;
        switch (person.Role)
        {
            case "visit.lord":
                person.Look = Flat(TownOrigin + _missionStart - position, person.PostFacing);
                return true;
            case "visit.crowd":
                break;
            default:
                person.Look = person.PostFacing;
                return true;
        }
        // A crowd member glances anew every 2 to 2 + 3.5 seconds. Each glance swings
        // up to half of 0.6 radians either side of the line to the hero's mark.
        if (BattleSeconds >= person.NextGlance)
        {
            person.NextGlance = BattleSeconds + 2f + (float)_townRandom.NextDouble() * 3.5f;
            float swing = ((float)_townRandom.NextDouble() - 0.5f) * 0.6f;
            person.Look = Quaternion.Euler(0f, swing * Mathf.Rad2Deg, 0f)
                * Flat(TownOrigin + _missionStart - position, person.PostFacing);
        }
        return true;
    }

    /// <summary>Holds the player's hero to his ceremony facing.</summary>
    private bool CeremonyHeroLook(UnitAPI api, ref Vector3 direction)
    {
        Unit hero = TournamentHeroUnit;
        if (!IsCeremony || hero == null || api == null || hero.api != api) return false;
        direction = HeroFacing();
        return true;
    }

    private bool CeremonyHeroSpeed(UnitAPI api, ref float speed)
    {
        Unit hero = TournamentHeroUnit;
        if (!IsCeremony || hero == null || api == null || hero.api != api) return false;
        speed = 0f;
        return true;
    }

    private void UpdateCeremony()
    {
        if (!IsCeremony || Phase != BattlePhase.Fighting) return;
        // Unscaled time keeps the letterbox closing at the same rate when the game is slowed.
        LetterboxAmount = Mathf.MoveTowards(LetterboxAmount, 1f, Time.unscaledDeltaTime * 1.5f);
        float elapsed = BattleSeconds;
        // The closing words come a little after six seconds in.
        if (!_ceremonyClosed && elapsed >= 6.1f)
        {
            _ceremonyClosed = true;
            if (_ceremonyClosing.Length > 0) ExecutionCaption = _ceremonyClosing;
        }
        // At the end the visit is left on its own.
        if (elapsed >= 12.5f && !LeaveTownRequested) LeaveTownRequested = true;
        // Camera timing follows BattleSeconds, the same clock as the captions and the leave
        // request.
        UpdateCeremonyCamera(elapsed);
    }

    /// <summary>The ceremony's three shots: a slow reveal of the scaffold, a shot drifting
    /// across both protagonists, then a wide hold on the dais.</summary>
    private void UpdateCeremonyCamera(float t)
    {
        EnsureCutCamera();
        SiegeBattleGeometry geometry = _townGeometry;
        Vector3 right = Vector3.Cross(Vector3.up, geometry.ScaffoldFacing).normalized;
        Vector3 forward = geometry.ScaffoldFacing;
        Vector3 dais = TownOrigin + geometry.ScaffoldPoint(0f, 0f, 0f);
        Unit heroUnit = TournamentHeroUnit;
        Vector3 hero = heroUnit != null ? TabsAdapter.Position(heroUnit) : TownOrigin + _missionStart;
        Vector3 other = OtherPerson?.Unit != null ? TabsAdapter.Position(OtherPerson.Unit) : hero;

        Vector3 position;
        Vector3 target;
        // Shot one (0 to 4.5 s) eases in from far and high to near the dais.
        if (t < CeremonyOpening)
        {
            float r = Mathf.SmoothStep(0f, 1f, t / CeremonyOpening);
            position = dais + Vector3.Lerp(
                forward * 18f - right * 5f + Vector3.up * 7.5f,
                forward * 10f - right * 2.4f + Vector3.up * 3.8f,
                r);
            target = dais + Vector3.up * 2.2f;
        }
        else if (t < CeremonyOpening + CeremonyClose)
        {
            // Shot two (4.5 to 8.5 s) sits between both protagonists. At t = 6.5, d = 0.5, so the
            // camera is 3.35 in front and 2.2 - 0.8 to the right.
            float d = Mathf.Clamp01((t - CeremonyOpening) / CeremonyClose);
            position = (hero + other) * 0.5f + forward * (3.6f - d * 0.5f) + right * (2.2f - d * 1.6f) + Vector3.up * 1.4f;
            target = hero + Vector3.up * 1.2f;
        }
        else
        {
            // Shot three starts at 8.5 s and pulls back and up over 4 s. After that, w stays at 1
            // and the shot holds.
            float w = Mathf.Clamp01((t - CeremonyOpening - CeremonyClose) / CeremonyAfter);
            position = dais + forward * (7.5f + w * 2.5f) + right * 1.8f + Vector3.up * (1.5f + w * 1.2f);
            target = dais + Vector3.up * 3.2f;
        }
        _cutCamera.transform.position = position;
        _cutCamera.transform.rotation = Quaternion.LookRotation(target - position);
    }

    /// <summary>A camera of our own, copied from the main camera and drawn above it; the main
    /// camera's culling mask is kept aside and cleared while the scene runs.</summary>
    private void EnsureCutCamera()
    {
        // Built once per session; later calls only reuse it.
        if (_cutCamera != null) return;
        Camera main = Camera.main;
        GameObject rig = new("Bannerlord cut-scene camera");
        _cutCamera = rig.AddComponent<Camera>();
        if (main != null)
        {
            _cutCamera.CopyFrom(main);
            // Ten above the main camera's depth, so the cut camera draws last.
            _cutCamera.depth = main.depth + 10f;
            // The main camera stops drawing while the scene runs.
            _hiddenMain = main;
            _hiddenMask = main.cullingMask;
            main.cullingMask = 0;
        }
        // Always renders to the screen, even if the copied camera drew to a texture. Without a
        // main camera it keeps Unity's defaults.
        _cutCamera.targetTexture = null;
        _cutCamera.fieldOfView = 42f;
        _cutCamera.nearClipPlane = 0.1f;
    }

    private Combatant OwnerOf(Unit unit) =>
        unit != null && _actorOwners.TryGetValue(unit.GetInstanceID(), out Combatant owner) ? owner : null;

    private bool CountsCredit => !IsTournament && !IsTownVisit && Fighting;

    private float Dealt(Combatant combatant)
    {
        // Multipliers are clamped to 0.1 to 5 and cached per combatant until ClearCredits. A
        // campaign value of 7.2 becomes 5.
        if (!_dealtMultiplier.TryGetValue(combatant.Id, out float multiplier))
            _dealtMultiplier[combatant.Id] = multiplier =
                (float)Math.Max(0.1, Math.Min(5d, _campaign.CombatantDamageMultiplier(combatant)));
        return multiplier;
    }

    private float Taken(Combatant combatant)
    {
        if (!_takenMultiplier.TryGetValue(combatant.Id, out float multiplier))
            _takenMultiplier[combatant.Id] = multiplier =
                (float)Math.Max(0.1, Math.Min(5d, _campaign.CombatantDamageTakenMultiplier(combatant)));
        return multiplier;
    }

    /// <summary>Scales a blow by what its dealer deals and its target takes, and credits damage
    /// between enemies to the hero it belongs to. Scaled only while fighting or in the results.</summary>
    internal void ScaleDamage(Unit victim, Unit damager, ref float damage)
    {
        // Runs in the results phase as well, but credit below needs Fighting.
        if (damage <= 0f || (!Fighting && Phase != BattlePhase.Results)) return;
        Combatant hit = OwnerOf(victim);
        Combatant source = OwnerOf(damager);
        if (hit == null && source == null) return;
        bool enemy = source != null && hit != null && source.Side != hit.Side;

        // The dealer's multiplier applies against enemies and unowned targets; the target's always.
        float multiplier = 1f;
        // Friendly fire gets only the target's multiplier. With dealt 1.5 and taken 0.8, a
        // 10-point enemy blow becomes 12.
        if ((source != null && hit == null) || enemy) multiplier *= Dealt(source);
        if (hit != null) multiplier *= Taken(hit);
        if (System.Math.Abs(multiplier - 1f) > 0.0001f) damage = damage * multiplier;

        // Credit: only blows between enemies, capped at the target's remaining health.
        if (!enemy || !CountsCredit) return;
        HeroBattleCredit credit = CreditFor(damager, source);
        if (credit == null) return;
        // Credit is capped by remaining health: 30 damage on 12 health credits 12. A victim at or
        // below zero health credits nothing, and one without data credits the full blow.
        float health = victim != null && victim.data != null ? victim.data.health : damage;
        credit.Damage += System.Math.Min(damage, System.Math.Max(0f, health));
    }

    /// <summary>Counts a kill for the hero behind the blow, once per enemy group.</summary>
    internal void NoteKill(Unit victim, Unit damager)
    {
        // A victim already flagged dead is ignored, so one death is not noted twice.
        if (!CountsCredit || victim == null || victim.data == null || victim.data.Dead) return;
        // A mount still carrying riders is not counted.
        RiderHolder mounted = victim.GetComponent<RiderHolder>();
        if (mounted != null && mounted.riders != null && mounted.riders.Any(r => r != null)) return;
        Combatant target = OwnerOf(victim);
        Combatant source = OwnerOf(damager);
        // Groups with id 0 or less never count.
        if (target == null || source == null || target.Side == source.Side || target.Id <= 0) return;
        if (!_creditedVictims.Add(target.Id)) return;
        HeroBattleCredit credit = CreditFor(damager, source);
        if (credit == null) return;
        credit.Kills++;
        // Every kill is worth at least one tier.
        credit.KilledTiers += Math.Max(1, target.Tier);
        if (credit.HeroId == _campaign.State.PlayerHeroId && credit.Kills % 5 == 0)
            Log($"You have downed {credit.Kills} enemies yourself.");
    }

    /// <summary>The credit row a blow belongs to: the player's hero when it comes from the group
    /// he controls, the striking hero otherwise; null for an ordinary soldier's blow.</summary>
    private HeroBattleCredit CreditFor(Unit damager, Combatant source)
    {
        string heroId = null; bool dealtByPlayer = false; string skill = null;
        Combatant controlled = OwnerOf(ControlledUnit());
        string playerHeroId = _campaign.State.PlayerHeroId;
        // A blow from the group the player controls, on the player's side, is credited to the
        // player's hero.
        if (controlled != null && controlled.Id == source.Id && source.Side == Plan.PlayerSide)
        {
            heroId = playerHeroId;
            // dealtByPlayer is true when that group is not the player's hero himself. It marks the
            // row as earned while possessing.
            dealtByPlayer = !source.IsHero || source.HeroId != playerHeroId;
            // A man the player commands is one of his men; his own hand is his hero's.
            skill = source.IsHero && !dealtByPlayer ? HeroWeaponSkill(source) : UnitWeaponSkill(source);
        }
        else if (source.IsHero)
        {
            heroId = source.HeroId;
            skill = HeroWeaponSkill(source);
        }
        // An ordinary soldier the player does not control earns no credit.
        if (string.IsNullOrEmpty(heroId)) return null;
        if (!_credits.TryGetValue(heroId, out HeroBattleCredit credit))
        {
            credit = new HeroBattleCredit { HeroId = heroId, WeaponSkill = skill ?? "" };
            _credits[heroId] = credit;
        }
        // Possessed never resets. The weapon skill is whichever non-empty skill came with the
        // latest blow.
        if (dealtByPlayer) credit.Possessed = true;
        if (!string.IsNullOrEmpty(skill)) credit.WeaponSkill = skill;
        return credit;
    }

    private string HeroWeaponSkill(Combatant combatant)
    {
        if (!_heroWeaponSkill.TryGetValue(combatant.Id, out string skill))
            _heroWeaponSkill[combatant.Id] = skill = _campaign.CombatantWeaponSkill(combatant);
        return skill;
    }

    private string UnitWeaponSkill(Combatant combatant)
    {
        if (!_unitWeaponSkill.TryGetValue(combatant.Id, out string skill))
            _unitWeaponSkill[combatant.Id] = skill = _campaign.UnitWeaponSkill(combatant.UnitId);
        return skill;
    }

    /// <summary>The unit the player has possessed, or null.</summary>
    private static Unit ControlledUnit()
    {
        CameraAbilityPossess possess = TabsAdapter.Possession;
        return possess != null && possess.IsPossessing ? possess.currentUnit : null;
    }

    /// <summary>The figures of merit of this battle, one row per hero who laid a hand on it.</summary>
    internal IEnumerable<HeroBattleCredit> BattleCredits() => _credits.Values
        .Where(c => c.Kills > 0 || (double)c.Damage > 0d)
        .OrderBy(c => c.HeroId, StringComparer.Ordinal)
        .Select(c => new HeroBattleCredit
        {
            HeroId = c.HeroId, Kills = c.Kills, KilledTiers = c.KilledTiers,
            Damage = Math.Round(c.Damage, 1), WeaponSkill = c.WeaponSkill,
            Possessed = c.Possessed
        });

    private void ClearCredits()
    {
        _credits.Clear(); _creditedVictims.Clear(); _dealtMultiplier.Clear(); _takenMultiplier.Clear();
        // Clearing the last possessed group means the first possession afterwards is announced
        // again.
        _heroWeaponSkill.Clear(); _unitWeaponSkill.Clear(); _lastPossessedGroup = 0;
    }

    public Unit PlayerHeroUnit
    {
        get
        {
            Combatant hero = PlayerHeroCombatant;
            Unit unit = hero == null ? null : UnitOf(hero.Id);
            // Null both when the hero never took the field and when he is down.
            return unit != null && !ActorDown(unit) ? unit : null;
        }
    }

    private Combatant PlayerHeroCombatant => Manifest?.Combatants.FirstOrDefault(
        c => c.IsHero && c.HeroId == _campaign.State.PlayerHeroId && c.Side == Plan.PlayerSide);

    /// <summary>Whether the viewpoint is the player's own hero and no one else.</summary>
    public bool ControllingPlayerHero
    {
        get
        {
            Combatant hero = PlayerHeroCombatant;
            Combatant held = OwnerOf(ControlledUnit());
            return hero != null && held != null && held.Id == hero.Id;
        }
    }

    /// <summary>Puts the player back in his own hero's body, or tells him the hero is absent
    /// or down.</summary>
    public void ReturnToHero()
    {
        if (!Fighting || IsTournament || IsTownVisit) return;
        Unit unit = PlayerHeroUnit;
        if (unit == null) { Log(PlayerHeroCombatant == null ? "Your hero is not on the field." : "Your hero has fallen."); return; }
        CameraAbilityPossess possess = TabsAdapter.Possession;
        if (possess == null) return;
        // Already in the hero, so nothing is done and no message is shown.
        if (possess.IsPossessing && possess.currentUnit == unit) return;
        try
        {
            // The current body is left before entering the hero. A failure is only logged, so the
            // battle carries on.
            if (possess.IsPossessing) possess.ExitUnit();
            possess.EnterUnit(unit);
        }
        catch (Exception exception) { _plugin.Log.LogWarning($"[battle] could not return to your hero: {exception.Message}"); }
    }

    /// <summary>Tells the player whose body he has just taken: his own hero, or another, with a
    /// reminder of how to return to his hero.</summary>
    internal void NotePossession(Unit unit)
    {
        if (!Fighting || IsTournament || IsTownVisit) return;
        Combatant owner = OwnerOf(unit);
        
        // Unowned units count as group 0. Taking one resets the tracking, so going back to the
        // previous group announces it again.
        int id = owner?.Id ?? 0;
        // Moving between bodies of the same group is not announced twice.
        if (id == _lastPossessedGroup) return;
        _lastPossessedGroup = id;
        if (owner == null) return;
        // Messages are held with their time rather than logged at once.
        Combatant hero = PlayerHeroCombatant;
        if (hero != null && owner.Id == hero.Id)
        { _pendingPossessionMessage = $"You fight as {_campaign.State.PlayerHero?.Name ?? "your hero"}."; _pendingPossessionMessageAt = BattleSeconds; return; }
        string name = owner.IsHero ? _campaign.State.Heroes.Get(owner.HeroId)?.Name : _campaign.UnitDef(owner.UnitId)?.Name;
        _pendingPossessionMessage = $"You take control of {name ?? "a soldier"}. What you do still earns your hero experience" +
            (hero == null ? "." : $"; press {_plugin.CfgReturnToHero?.Value} to return to your hero.");
        _pendingPossessionMessageAt = BattleSeconds;
    }

    public bool DeploymentPreviewValid { get; private set; }
    public IReadOnlyDictionary<int, Vector3> DeploymentPreview => _deploymentPreview;
    public IReadOnlyList<Vector3> DeploymentBoundary => _deploymentBoundary;
    /// <summary>
    /// Only commandable troops whose units have spawned.
    /// </summary>
    public IEnumerable<Combatant> DeployableTroops => Manifest.Combatants
        .Where(c => IsCommandable(c) && _units.ContainsKey(c.Id));

    /// <summary>Records a troop's opening position and heading, both as its current deployment
    /// and as the opening one.</summary>
    private void RememberOpeningPlacement(Combatant troop, Vector3 point, Quaternion rotation)
    {
        // The heading comes from the forward vector as atan2(x, z): facing +z is 0° and facing +x
        // is 90°.
        Vector3 local = rotation * Vector3.forward;
        var placement = new DeploymentPlacement(
            troop.Id,
            new Vec2(point.x, point.z),
            DeploymentLayout.NormalizeDegrees(Math.Atan2(local.x, local.z) * 180d / Math.PI),
            Spacing(troop) * 0.4);
        _deployment[troop.Id] = placement;
        _openingDeployment[troop.Id] = placement;
        _deploymentFormationHeadings[troop.Id] = placement.YawDegrees;
    }
}
