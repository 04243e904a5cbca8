using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using HarmonyLib;
using UnityEngine;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// One reenacted battle, from deployment through to its result.
    /// </summary>
    sealed partial class BattleSession
    {
        /// <summary>Motionless casualties are put to sleep so the physics budget goes to the
        /// living. A sleeping body wakes again when something touches it.</summary>
        internal int CorpsesResting
        {
            get;
            private set;
        }

        /// <summary>How many downed bodies are still tracked this battle.</summary>
        internal int CorpsesTracked => _corpses.Count;

        private string TalkName(TownPerson person)
        {
            // Heroes are named, with "Someone" when the hero is not found. Others are named by
            // their role in the settlement the party is in.
            if (person.HeroId.Length > 0)
            {
                return _campaign.State.Heroes.Get(person.HeroId)?.Name ?? "Someone";
            }
            Settlement here = _campaign.State.Settlements.Get(_campaign.State.PlayerParty?.CurrentSettlementId ?? "");
            return TabsBannerlord.Core.Campaign.Campaign.TownRoleName(person.Role, here);
        }

// ---- Wandering the town ----

public bool BeginTownTalk(CampaignUi ui)
{
    // In a crime mission the talk key starts a lockpick instead. It works only while fighting, and
    // only when LockpickTarget accepts the hero's position.
    if (IsCrimeMission)
    {
        Unit self = TournamentHeroUnit;

        if (Phase != BattlePhase.Fighting || self == null || !LockpickTarget(TabsAdapter.Position(self)))
        {
            return false;
        }

        StartLockpick();
        return true;
    }

    if (!IsTownVisit || Phase != BattlePhase.Fighting || _talking || _talkTarget == null)
    {
        return false;
    }

    TownPerson person = _talkTarget;
    bool opened;

    // A hero conversation can fail to open. A townsperson's conversation is always taken as
    // opened.
    if (person.HeroId.Length > 0)
    {
        opened = ui.OpenConversation(person.HeroId);
    }
    else
    {
        ui.OpenTownConversation(person.Role, person.CombatantId);
        opened = true;
    }

    if (!opened)
    {
        return false;
    }

    // The partner is stopped so he stays in place while the conversation is open.
    _talkPartner = person;
    _talking = true;
    person.Walking = false;
    person.Speed = 0;

    // A failed release of possession is only logged, so the talk still begins.
    try
    {
        CameraAbilityPossess possession = TabsAdapter.Possession;

        if (possession != null && possession.IsPossessing)
        {
            possession.ExitUnit();
        }
    }
    catch (Exception exception)
    {
        _plugin.Log.LogWarning($"[town] letting go of your hero to talk: {exception.Message}");
    }

    return true;
}

public void TownConversationEnded()
{
    if (!_talking)
    {
        return;
    }

    _talking = false;

    if (_talkPartner != null)
    {
        // The partner stays idle for 1.5 s afterwards instead of walking off at once.
        _talkPartner.IdleUntil = BattleSeconds + 1.5f;
    }

    _talkPartner = null;
    _talkTarget = null;
    TownTalkTargetName = "";
    // Zero forces the possession check on the next update. The next search for someone to talk to
    // waits 0.6 seconds.
    _nextPossessionCheck = 0;
    _nextTalkScan = BattleSeconds + 0.6f;
}

private void FaceTalker(TownPerson person, Vector3 position)
{
    person.Speed = 0;
    Unit hero = TournamentHeroUnit;

    if (hero == null)
    {
        return;
    }

    Vector3 delta = TabsAdapter.Position(hero) - position;
    delta.y = 0;

    // Under 1 cm (0.0001 squared) the direction is undefined, so the previous facing is kept.
    if (delta.sqrMagnitude > 0.0001f)
    {
        person.Look = delta.normalized;
    }
}

private bool IsTalkingHero(Landfall.TABS.AI.UnitAPI api)
{
    if (!_talking)
    {
        return false;
    }

    Unit hero = TournamentHeroUnit;
    // Units are matched by the instance id of their api.
    return hero != null && hero.api != null && hero.api.GetInstanceID() == api.GetInstanceID();
}

private bool TalkingHeroLook(Landfall.TABS.AI.UnitAPI api, ref Vector3 direction)
{
    if (!IsTalkingHero(api) || _talkPartner?.Unit == null)
    {
        return false;
    }

    Vector3 delta = TabsAdapter.Position(_talkPartner.Unit) - TabsAdapter.Position(TournamentHeroUnit);
    delta.y = 0;

    if (delta.sqrMagnitude > 0.0001f)
    {
        direction = delta.normalized;
    }

    // Returns true whenever the hero is talking, even when the direction is left unchanged.
    return true;
}

        void NoteCorpse(Unit body)
        {
            // Only units already down are tracked.
            if (body != null && TabsAdapter.IsDown(body))
            {
                _corpses.Add(new Corpse { Unit = body, DiedAt = BattleSeconds });
            }
        }

        /// <summary>
        /// Runs at most once a second. A body is put to sleep only after five seconds down, and
        /// only once every non-kinematic rig moves slower than 0.5 m/s (squared speed 0.25).
        /// </summary>
        void RestCorpses()
        {
            if (BattleSeconds < _nextCorpseRest)
            {
                return;
            }
            _nextCorpseRest = BattleSeconds + 1f;

            int resting = 0;
            // Walks backwards so RemoveAt does not skip the entry that slides into the freed
            // index.
            for (int i = _corpses.Count - 1; i >= 0; i--)
            {
                Corpse corpse = _corpses[i];
                Unit body = corpse.Unit;
                // Destroyed, disabled or revived bodies leave the list for good; NoteCorpse must
                // add them again if they fall.
                if (body == null || !body.gameObject.activeInHierarchy || !TabsAdapter.IsDown(body))
                {
                    _corpses.RemoveAt(i);
                    continue;
                }

                // Give the body its ragdoll first: a fresh one is still jerking across the
                // ground, and sleeping it then just freezes it mid-convulsion.
                if (BattleSeconds - corpse.DiedAt < 5f)
                {
                    continue;
                }

                var rigs = body.data != null && body.data.allRigs != null ? body.data.allRigs.AllRigs : null;
                if (rigs == null)
                {
                    continue;
                }

                // One moving rig keeps the whole body awake, so a limb is never frozen while the
                // torso still slides.
                bool still = true;
                foreach (var rig in rigs)
                {
                    if (rig != null && !rig.isKinematic && rig.velocity.sqrMagnitude > 0.25f)
                    {
                        still = false;
                        break;
                    }
                }
                if (!still)
                {
                    continue;
                }

                foreach (var rig in rigs)
                {
                    if (rig != null && !rig.isKinematic && !rig.IsSleeping())
                    {
                        rig.Sleep();
                    }
                }
                // Bodies already asleep pass the stillness test too, so this counts every body at
                // rest on this pass, not just the newly slept ones.
                resting++;
            }

            // Set only on a full pass; between passes the last value stands.
            CorpsesResting = resting;
        }

        void ClearCorpses()
        {
            _corpses.Clear();
            CorpsesResting = 0;
        }

        // ---- Siege --------------------------------------------------------------------------

        /// <summary>Towns, castles and villages are sieged into the full fortified battlefield.</summary>
        public bool IsSiegeBattle => Plan.Encounter.Kind == EncounterKind.Siege && !Plan.Encounter.IsKeepBattle;

        /// <summary>How much of the gate still stands; <c>1</c> with no assault under way.</summary>
        public double SiegeGateIntegrity => _siegeAssault == null ? 1 : _siegeAssault.GateIntegrity;
        public bool SiegeGateOpen => _siegeAssault != null && _siegeAssault.GateOpen;

        /// <summary>True while the ram is working the gate.</summary>
        public bool SiegeRamWorking => _siegeAssault != null && _siegeAssault.RamWorking;

        public bool SiegeGateWorking => _siegeAssault != null && _siegeAssault.GateWorking;
        public bool SiegeHasRam => _siegeAssault != null && _siegeAssault.HasRam;

        /// <summary>The attacking engines' live state.</summary>
        internal TabsBannerlord.SiegePresentation.SiegeEngines SiegeEngineState => _siegeEngines;

        /// <summary>One entry per attacking engine: the ram, the towers, then the ladders.</summary>
        public string SiegeEngineSummary
        {
            get
            {
                // Empty until the field has been built.
                if (_siegeEngines == null)
                {
                    return "";
                }
                var parts = new List<string>();
                // The ram is listed only until the gate opens. Sample output: "Ram 45% ▲ · W tower
                // docked · Ladders 2/4". The arrow marks an engine moving.
                if (_siegeEngines.HasRam && !SiegeGateOpen)
                {
                    parts.Add(_siegeEngines.RamDocked
                        ? "Ram at gate"
                        : "Ram " + (_siegeEngines.RamProgress * 100).ToString("0") + "%" + (_siegeEngines.RamSpeed > 0 ? " ▲" : ""));
                }
                foreach (var tower in _siegeEngines.Towers)
                {
                    if (tower.Present)
                    {
                        parts.Add((tower.Side < 0 ? "W" : "E") + " tower "
                            + (tower.BridgeDown ? "docked" : (tower.Progress * 100).ToString("0") + "%" + (tower.Speed > 0 ? " ▲" : "")));
                    }
                }
                int raised = System.Linq.Enumerable.Count(_siegeEngines.Ladders,
                    (TabsBannerlord.SiegePresentation.SiegeEngines.Ladder l) => l.State == SiegePresentation.LadderState.Raised);
                parts.Add("Ladders " + raised + "/" + _siegeEngines.Ladders.Length);
                return string.Join(" · ", parts);
            }
        }

        /// <summary>Builds the field once the sandbox battlefield exists: through any breach its
        /// attacking engines opened, exactly as the campaign left them, rather than a perfect wall.</summary>
        private List<FieldZone> BuildSiegeField()
        {
            // Only versions 1 and 2 of this map id are built. Anything else throws before any
            // scene object is created.
            if (Plan.Map == null || Plan.Map.Id != "map.bannerlord_siege_v1" || Plan.Map.ContentVersion < 1 || Plan.Map.ContentVersion > 2)
            {
                throw new InvalidOperationException("This siege requires the supported fortified battlefield version.");
            }

            _siegeRoot = new GameObject("Bannerlord siege battlefield v2");
            _siegeRoot.transform.position = SiegeOrigin;
            int layer = LayerMask.NameToLayer("Ground");
            if (layer >= 0)
            {
                _siegeRoot.layer = layer;
            }

            var assault = _campaign.State.Sieges.FirstOrDefault((SiegeState s) => s.Id == Plan.Encounter.SiegeId);
            var works = assault?.Works;
            var besieged = assault == null ? null : _campaign.State.Settlements.Get(assault.SettlementId);
            // With no siege works on record, both walls count as breached. Slots 4 and 5 hold the
            // left and right towers, slot 6 the ram, and slots 0 to 3 the artillery.
            var options = new SiegePresentation.SiegeBuildOptions
            {
                LeftBreach = works == null || works.LeftWallHealth <= 0,
                RightBreach = works == null || works.RightWallHealth <= 0,
                LeftTower = works != null && works.Attackers.Any((SiegeEngineState e) => e.Slot == 4 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational),
                RightTower = works != null && works.Attackers.Any((SiegeEngineState e) => e.Slot == 5 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational),
            };
            var ram = works == null ? null : works.Attackers.FirstOrDefault((SiegeEngineState e) => e.Slot == 6 && e.Kind == SiegeEngineKind.BatteringRam && e.IsOperational);
            // Gate integrity is read from the ram. No works gives a full gate of 1 and a ram.
            // Works without an operational ram give 0 and no ram. Otherwise it is health over
            // maximum: 300 of 600 gives 0.5.
            double gateIntegrity = works == null ? 1 : ram == null ? 0 : ram.Health / ram.MaxHealth;
            options.HasRam = gateIntegrity > 0;
            if (works != null)
            {
                // Without works the artillery entries keep the options' defaults.
                for (int slot = 0; slot < 4; slot++)
                {
                    var engine = works.Attackers.FirstOrDefault((SiegeEngineState e) =>
                        e.Slot == slot && e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind));
                    options.Artillery[slot] = (int)(engine == null ? SiegeEngineKind.None : engine.Kind);
                }
            }
            string culture = besieged?.CultureId ?? "";
            // Viking and tribal cultures get the timber fort; only viking adds snow.
            options.Style = culture == "viking" || culture == "tribal" ? SiegePresentation.SiegeStyle.TimberFort : SiegePresentation.SiegeStyle.StoneCastle;
            options.Snow = culture == "viking";
            var owner = besieged == null ? null : _campaign.State.Clans.Get(besieged.OwnerClanId);
            // An unparseable clan colour leaves the default banner colour.
            if (owner != null && ColorUtility.TryParseHtmlString(owner.Color, out Color colour))
            {
                options.BannerColor = colour;
            }

            _siegeGeometry = new SiegePresentation.SiegeBattleGeometry();
            _siegeGeometry.Build(_siegeRoot.transform, null, options);
            UseTerrainLayerForGround();

            // The new colliders must be synced before navigation is built on them, or physics
            // queries still see the scene as it was.
            Physics.SyncTransforms();

            // Towers come from what the geometry actually built, not from the options requested.
            _siegeLayout = new SiegeNavLayout
            {
                LeftBreach = options.LeftBreach,
                RightBreach = options.RightBreach,
                LeftTower = _siegeGeometry.HasTower(-1),
                RightTower = _siegeGeometry.HasTower(1),
                Style = options.Style,
            };
            _siegeNavigation = SiegeNavigation.Create(SiegeOrigin, _siegeLayout);

            _siegeEngines = new SiegePresentation.SiegeEngines(_siegeGeometry);
            // The handlers allow for navigation being null when an event fires.
            _siegeEngines.LadderChanged += (int index, bool raised) =>
            {
                _siegeNavigation?.SetLadderRaised(index, raised);
                Log(raised ? "A scaling ladder is up against the walls." : "Defenders have thrown down a ladder.");
            };
            _siegeEngines.TowerDocked += (int side) =>
            {
                _siegeNavigation?.SetTowerDocked(side, true);
                Log("A siege tower has reached the walls and dropped its bridge.");
            };
            _siegeEngines.RamArrived += () => { Log("The ram has reached the gate."); };

            _siegeSettings = SiegeSceneSettings.Create(SiegeOrigin, _siegeRoot.transform, Plan.PlayerSide == BattleSide.Attacker);
            // The seed comes from the encounter id, so the same encounter always gets the same
            // horizon.
            BuildHorizon(SiegeOrigin, _siegeRoot.transform, options.Snow ? BattleHorizon.Land.ViklandSnowy : BattleHorizon.Land.CalradiaGreenStone, StableSeed(Plan.Encounter.Id ?? ""));
            _siegeAssault = new TabsBannerlord.Core.Battle.SiegeAssault(gateIntegrity);
            MountSiegeGuns(works);

            MapName = Plan.Map.Name;
            // The triangle count is divided by 1000 in integers: 48,750 triangles read as "48k".
            ZoneReport = "Fortress assault v2 (" + (options.Style == SiegePresentation.SiegeStyle.StoneCastle ? "stone castle" : "log fort") + (options.Snow ? ", winter" : "") + ") · wall-walks, stairs, "
                + SiegePresentation.SiegeLayout.LadderXs.Length + " ladders, "
                + ((_siegeLayout.LeftTower ? 1 : 0) + (_siegeLayout.RightTower ? 1 : 0)) + " towers, "
                + (options.HasRam ? "ram" : "no ram") + ", " + _siegeGeometry.TriangleCount / 1000 + "k triangles. " + _siegeNavigation.Report;
            var plan = new List<FieldZone>();
            // Six zones, three lanes per side at x 0, -42 and 42. Attackers stand at z -76 facing
            // +z, defenders at +62 facing -z.
            foreach (BattleSide side in new[] { BattleSide.Attacker, BattleSide.Defender })
            {
                foreach (int lane in new[] { 0, -1, 1 })
                {
                    plan.Add(new FieldZone
                    {
                        Id = side + "-siege-" + lane, Side = side, Searched = false,
                        Center = SiegeOrigin + new Vector3(lane * 42, 0.05f, side == BattleSide.Attacker ? -76 : 62),
                        Forward = side == BattleSide.Attacker ? Vector3.forward : Vector3.back,
                        Direction = side == BattleSide.Attacker ? "the siege camp" : "the inner courtyard",
                    });
                }
            }
            ResetSiegeAi();
            return plan;
        }

        /// <summary>Siege slots are computed in the fortress frame and converted to the same world
        /// points TABS uses for every other battle, so navigation is never mixed across coordinate systems.</summary>
        private UnityEngine.Vector3 SiegeSlot(FieldZone zone, TabsBannerlord.Core.Battle.Combatant troop, bool reinforcement)
        {
            float radius = Spacing(troop) * 0.5f;
            // Only defending ranged troops at first deployment, with workload under 3 and a range
            // that is not short, try the wall-walk first. If every post is taken they fall through
            // to the inner floor.
            if (!reinforcement && troop.Side == TabsBannerlord.Core.Battle.BattleSide.Defender && troop.Role == TabsBannerlord.Core.Content.TroopRole.Ranged
                && troop.Workload < 3d && !ShortRange(BlueprintShotRange(troop)))
            {
                if (TryWallArcherSlot(troop, out UnityEngine.Vector3 wallSlot))
                {
                    return wallSlot;
                }
            }
            // Attackers stand on the negative z side of the origin, defenders on the positive
            // side.
            float direction = troop.Side == TabsBannerlord.Core.Battle.BattleSide.Attacker ? -1f : 1f;
            // Attackers may take post anywhere from the siege lines to their own
            // deployment marker; the marker remains the formation centre, not a clip.
            // The closest clear post is selected below. Defenders stand on the inner
            // floor (not the wall crest, which has its own archer posts).
            float near = troop.Side == TabsBannerlord.Core.Battle.BattleSide.Attacker ? 60.5f : 22f;
            float requestedZ = reinforcement
                ? (troop.Side == TabsBannerlord.Core.Battle.BattleSide.Attacker ? 76f : 60f)
                : near;
            float far = troop.Side == TabsBannerlord.Core.Battle.BattleSide.Attacker ? 92f : 64f;
            // Rows step 2 m from the requested row. First deployment goes outward: attackers 60.5
            // to 90.5, defenders 22 to 64. Reinforcements go inward: attackers 76 to 66, defenders
            // 60 to 50. Rows outside near to far are skipped.
            for (int depth = 0; depth < 32; depth++)
            {
                float z = reinforcement ? requestedZ - depth * 2f : requestedZ + depth * 2f;
                if (z < near || z > far)
                {
                    continue;
                }
                if (reinforcement && depth > 5)
                {
                    continue; // Nearby spots only. A late troop filling a far hole reads as a hole closing behind it.
                }
                for (int sampleIndex = 0; sampleIndex < 63; sampleIndex++)
                {
                    // Lanes fan out from the centre in 2 m steps, left first: indices 0, 1, 2, 3,
                    // 4 give 0, -2, 2, -4, 4, up to ±62. Integer division makes (i + 1) / 2 the
                    // ring number.
                    float lane = sampleIndex == 0 ? 0 : (sampleIndex + 1) / 2 * 2 * (sampleIndex % 2 == 1 ? -1 : 1);
                    if (reinforcement)
                    {
                        if (System.Math.Abs(lane) > 16f) // Only close the squad up: never lengthen its frontage, or walls stop being clear.
                        {
                            continue;
                        }
                        lane += zone.Center.x;
                    }
                    UnityEngine.Vector3 local = new(lane, 0.05f, direction * z);
                    UnityEngine.Vector3 candidate = SiegeOrigin + local;
                    // A body must fit on flat, walkable ground and stay within 65 m of the centre
                    // line, its radius included.
                    if (!_siegeNavigation.IsFlatDeploymentGround(candidate, radius) || System.Math.Abs(lane) + radius > 65f || !_siegeNavigation.IsWalkable(candidate, radius))
                        continue;
                    // A reinforcement does not appear within ten metres of an enemy.
                    bool blocked = reinforcement && _actors.Any((KeyValuePair<int, Unit> actor) =>
                    {
                        if (TabsAdapter.IsDown(actor.Value) || _actorOwners[actor.Key].Side == troop.Side)
                        {
                            return false;
                        }
                        // 10 m, compared squared.
                        return (TabsAdapter.Position(actor.Value) - candidate).sqrMagnitude < 100f;
                    });
                    // Nor on a post someone is already standing on.
                    if (reinforcement && _actors.Any((KeyValuePair<int, Unit> actor) => !TabsAdapter.IsDown(actor.Value)
                        && (TabsAdapter.Position(actor.Value) - candidate).sqrMagnitude < System.Math.Pow(radius + Spacing(_actorOwners[actor.Key]) * 0.5f + 0.3f, 2)))
                    {
                        continue;
                    }
                    if (!blocked)
                    {
                        foreach (var living in _units)
                        {
                            if (TabsAdapter.IsDown(living.Value))
                            {
                                continue;
                            }
                            Combatant living_troop = Manifest.Get(living.Key);
                            // Reinforcements must work out where the living men actually stand, not where
                            // they were first placed.
                            Vector3 his = reinforcement || !_siegeSpawnPoints.TryGetValue(living.Key, out var spawn)
                                ? TabsAdapter.Position(living.Value)
                                : spawn;
                            // Heights are levelled so a man on a step or slope still counts as
                            // overlapping.
                            his.y = candidate.y;
                            if ((his - candidate).sqrMagnitude < System.Math.Pow(radius + Spacing(living_troop) * 0.5f + 0.3f, 2))
                            {
                                blocked = true;
                                break;
                            }
                        }
                    }
                    if (blocked)
                    {
                        continue;
                    }
                    // Recorded so later placements see this slot as taken.
                    _siegeSpawnPoints[troop.Id] = candidate;
                    return candidate;
                }
            }
            // Running out of slots is never silent: the caller gets the exception.
            throw new System.InvalidOperationException("No clear siege deployment slot remains for " + troop.UnitId + ".");
        }

        /// <summary>Every wall-walk archer post, those nearest a ladder, a tower lane or the middle
        /// first, followed by the waiting posts behind them.</summary>
        private System.Collections.Generic.List<UnityEngine.Vector3> WallArcherPosts()
        {
            // The middle always counts as a threat, whether or not a tower stands there.
            var threats = new System.Collections.Generic.List<float>(SiegePresentation.SiegeLayout.LadderXs) { 0f };
            // Tower lanes count as threats only where a tower stands.
            foreach (int side in new[] { -1, 1 })
            {
                if (_siegeLayout.HasTower(side))
                {
                    threats.Add(SiegePresentation.SiegeLayout.TowerLaneX(side));
                }
            }
            // OrderBy is stable, so posts equally close to a threat keep the CrenelCentres order.
            var centres = SiegePresentation.SiegeLayout.CrenelCentres(_siegeLayout.LeftBreach, _siegeLayout.RightBreach,
                    _siegeLayout.HasTower(-1), _siegeLayout.HasTower(1))
                .OrderBy((float x) => threats.Min((float t) => System.Math.Abs(t - x)))
                .ToList();
            // Every front post comes before any waiting post, so the line behind fills only once
            // the crest is full.
            return centres.Select((float x) => SiegeWorld(x, 8.05f, -1.3f))
                .Concat(SiegePresentation.SiegeLayout.ArcherWaitingXs(centres).Select((float x) => SiegeWorld(x, 8.05f, 1.6f)))
                .ToList();
        }

        /// <summary>Weapon range, looked up once per unit type rather than once per man.</summary>
        private float BlueprintShotRange(TabsBannerlord.Core.Battle.Combatant troop)
        {
            if (_blueprintShotRanges.TryGetValue(troop.UnitId, out float cached))
            {
                return cached;
            }
            var def = _campaign.Content.Units.Get(troop.UnitId);
            var blueprint = def == null ? null : TabsAdapter.Blueprint(def.TabsUnitId);
            // A unit with no definition or blueprint caches 0 and is not looked up again.
            return _blueprintShotRanges[troop.UnitId] = blueprint == null ? 0 : TabsAdapter.WeaponRange(blueprint);
        }

        private bool TryWallArcherSlot(TabsBannerlord.Core.Battle.Combatant troop, out UnityEngine.Vector3 slot)
        {
            slot = UnityEngine.Vector3.zero;
            // The post list is rebuilt on each call. A post counts as taken when another troop's
            // slot lies within 1 m. The troop's own earlier slot does not block it, so placing him
            // again returns the same post.
            foreach (UnityEngine.Vector3 post in WallArcherPosts())
            {
                if (_siegeSpawnPoints.Any((KeyValuePair<int, UnityEngine.Vector3> p) => p.Key != troop.Id && (p.Value - post).sqrMagnitude < 1f))
                {
                    continue;
                }
                _siegeSpawnPoints[troop.Id] = post;
                slot = post;
                return true;
            }
            return false;
        }

        /// <summary>Looks in over the wall towards the centre of the fort, whichever side the
        /// player is on, so the walls, gate and towers all read rather than vanishing behind.</summary>
        private void FrameSiegeCamera()
        {
            if (!IsSiegeBattle)
            {
                return;
            }
            var camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null)
            {
                throw new System.InvalidOperationException("The siege camera is unavailable.");
            }
            // Attackers look from z -96, defenders from +96, both 52 m up, aimed 6 m above a point
            // 4 m into the viewer's own side.
            float sign = Plan.PlayerSide == TabsBannerlord.Core.Battle.BattleSide.Attacker ? -1 : 1;
            UnityEngine.Vector3 position = SiegeOrigin + new UnityEngine.Vector3(0, 52, sign * 96);
            camera.transform.position = position;
            camera.transform.rotation = UnityEngine.Quaternion.LookRotation(SiegeOrigin + new UnityEngine.Vector3(0, 6, sign * 4) - position);
            // Clearing the velocity stops leftover motion carrying the camera off the new frame.
            if (camera.GetComponent<CameraMovement>() is CameraMovement movement)
            {
                movement.Velocity = UnityEngine.Vector3.zero;
            }
            // The placement camera keeps its own cached start position and free-look rotation;
            // overwrite those too, or the camera snaps back to them.
            HarmonyLib.AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, position);
            // A field that cannot be found is skipped through the null check, and the camera still
            // moves.
            HarmonyLib.AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, position);
            HarmonyLib.AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(camera, camera.transform.rotation);
        }

        private UnityEngine.Vector3 SiegeLocal(UnityEngine.Vector3 world)
        {
            return world - SiegeOrigin;
        }

        private void UpdateSiege(float dt)
        {
            if (_siegeAssault == null || _siegeEngines == null)
            {
                return;
            }
            long started = BattlePerf.Start();
            ScanSiegeUnits();
            BattlePerf.Stop(BattlePerf.Part.SiegeScan, started);
            started = BattlePerf.Start();
            UpdateSiegeAssignments();
            BattlePerf.Stop(BattlePerf.Part.SiegePlan, started);
            started = BattlePerf.Start();
            ReportEnginePresence();
            // With a ram, only its crew counts, and only once it is docked. Without one, the men
            // at the gate count.
            int body = _siegeEngines.HasRam
                ? (_siegeEngines.RamDocked ? _siegeEngines.RamCrew : 0)
                : GateCrewAtGate();
            // When Tick reports the gate broken, navigation and geometry open together. Transforms
            // are synced so physics sees the open gate at once.
            if (_siegeAssault.Tick(dt, body, DefendersContestingGate(), Fighting))
            {
                _siegeNavigation.SetGateOpen(true);
                _siegeGeometry.SetGateOpen(true);
                Physics.SyncTransforms();
                Log("The gate has been broken. The passage is open.");
            }
            // Engines tick after the assault so they see this frame's gate state.
            _siegeEngines.Tick(dt, SiegeGateOpen, _siegeAssault.RamWorking);
            // Climb checks every 0.15 s and unsticking every 0.5 s run on their own timers rather
            // than every frame.
            if (BattleSeconds >= _nextClimbScan)
            {
                _nextClimbScan = BattleSeconds + 0.15f;
                StartClimbs();
            }
            if (BattleSeconds >= _nextUnstick)
            {
                _nextUnstick = BattleSeconds + 0.5f;
                FreeSoldiersTrappedByTowers();
                FreeStuckSoldiers();
            }
            if (BattleSeconds >= _nextArrowSillCheck)
            {
                _nextArrowSillCheck = BattleSeconds + (BattleSeconds < 15f ? 5f : 30f);
                UpdateArrowSillLayer();
            }
            UpdateSiegeArtillery(dt);
            BattlePerf.Stop(BattlePerf.Part.SiegeWork, started);
        }

        internal int SiegeTriangles => _siegeGeometry == null ? 0 : _siegeGeometry.TriangleCount;

        private void UseTerrainLayerForGround()
        {
            int map = LayerMask.NameToLayer("Map");
            if (map < 0)
            {
                _plugin.Log.LogWarning("[siege] no Map layer: fliers will not find the siege ground.");
                return;
            }
            // Ground moves to the Map layer only if layers 0 and 14 collide with it. Otherwise
            // soldiers would pass through, so the ground keeps its own layer.
            if (Physics.GetIgnoreLayerCollision(0, map)
                || Physics.GetIgnoreLayerCollision(14, map))
            {
                _plugin.Log.LogWarning("[siege] soldiers do not collide with the Map layer; the siege ground keeps its own layer.");
                return;
            }
            foreach (var collider in _siegeGeometry.GroundColliders)
            {
                if (collider != null)
                {
                    collider.gameObject.layer = map;
                }
            }
        }
    }
}
