using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        private static readonly RaycastHit[] LiftHits = new RaycastHit[64];
        private static readonly Vector3 FieldOrigin = new Vector3(0f, 60f, 0f);
        private static readonly Vector3 SiegeOrigin = new Vector3(0f, 60f, 0f);
        private static readonly Vector3 ArenaOrigin = new Vector3(0f, 60f, 0f);
        private static readonly Vector3 ShotGravity = new Vector3(0f, -9.81f, 0f);
        private static readonly Vector3 TownOrigin = new Vector3(0f, 60f, 0f);

        private sealed class StuckWatch
        {
            public Vector3 ProgressAt;
            public float ProgressTime;
            public float WedgedSince = -1f;
            public float SunkSince = -1f;
            public float LastFreed = -100f;
        }

        private sealed class DeploymentFormationSettings
        {
            public int[] Selected = null!;
            public DeploymentFormation Formation;
            public int Columns;
            public double Spacing;
        }

        private sealed class PendingDeploymentFormation
        {
            public string? Key;
            public List<DeploymentPlacement>? Shape;
            public DeploymentFormationSettings? Settings;
            public double Heading;
        }

        private DeploymentFormationSettings? SelectedDeploymentFormation
        {
            get
            {
                // A pending, not-yet-placed formation for this exact selection overrides the
                // stored settings, so the controls show what was last asked for.
                if (PendingFormationFor(DeploymentSelection) is { } pending) return pending.Settings;
                _deploymentFormationSettings.TryGetValue(DeploymentSelectionKey(DeploymentSelection), out var settings);
                return settings;
            }
        }

        public DeploymentFormation? CurrentDeploymentFormation => SelectedDeploymentFormation?.Formation;

        /// <summary>
        /// With no stored settings, the width shown is the default Line width for the selection. An
        /// empty selection gives 0.
        /// </summary>
        public int DeploymentFormationColumns => SelectedDeploymentFormation?.Columns
            ?? (DeploymentSelection.Count != 0
                ? DeploymentLayout.DefaultColumns(DeploymentFormation.Line, DeploymentSelection.Count)
                : 0);

        public double DeploymentFormationSpacing => SelectedDeploymentFormation?.Spacing ?? 1d;

        /// <summary>
        /// Circle, Square and Wedge derive their own width, so only spacing can resize them.
        /// </summary>
        public bool DeploymentFormationCanChangeWidth =>
            DeploymentSelection.Count > 0 &&
            CurrentDeploymentFormation.GetValueOrDefault() != DeploymentFormation.Circle &&
            CurrentDeploymentFormation.GetValueOrDefault() != DeploymentFormation.Square &&
            CurrentDeploymentFormation.GetValueOrDefault() != DeploymentFormation.Wedge;

        public bool ApplyDeploymentFormation(DeploymentFormation formation)
        {
            if (!TryDeploymentFormationSelection(out var selected))
                return false;
            // Rejects integer values cast to the enum that name no formation.
            if (!Enum.IsDefined(typeof(DeploymentFormation), formation))
            {
                DeploymentFeedback = "Choose an available formation.";
                return false;
            }
            var current = SelectedDeploymentFormation;
            // Width and spacing carry over only when the same formation is picked again. Switching
            // shape resets them to that shape's defaults.
            var columns = current?.Formation == formation
                ? current.Columns
                : DeploymentLayout.DefaultColumns(formation, selected.Length);
            var spacing = current?.Formation == formation ? current.Spacing : 1d;
            return ReformatDeployment(selected, formation, columns, spacing);
        }

        public bool ChangeDeploymentFormationWidth(int delta)
        {
            if (!TryDeploymentFormationSelection(out var selected))
                return false;
            if (!DeploymentFormationCanChangeWidth)
            {
                DeploymentFeedback = "Use spacing to resize this formation.";
                return false;
            }

            var formation = CurrentDeploymentFormation.GetValueOrDefault();
            // The sum is done in long so an extreme delta cannot overflow. It is then clamped to
            // 1..selection size: with 5 soldiers, 4 columns and delta +3, the result is 5.
            var columns = (int)Math.Max(1L, Math.Min(selected.Length, DeploymentFormationColumns + (long)delta));
            // An unchanged width is only a no-op once a formation exists. Without one, the first
            // press still forms the default layout.
            if (columns == DeploymentFormationColumns && CurrentDeploymentFormation.HasValue)
                return false;
            return ReformatDeployment(selected, formation, columns, DeploymentFormationSpacing);
        }

        public bool AdjustDeploymentFormationSpacing(double delta)
        {
            if (!TryDeploymentFormationSelection(out var selected))
                return false;
            if (!DeploymentLayout.IsFinite(delta))
            {
                DeploymentFeedback = "Choose valid formation spacing.";
                return false;
            }

            // Spacing stays within 0.75..2, so 1.9 + 0.25 becomes 2. Further presses at a limit
            // then fail the equality check below and change nothing.
            var spacing = Math.Max(0.75d, Math.Min(2d, DeploymentFormationSpacing + delta));
            if (Math.Abs(spacing - DeploymentFormationSpacing) < 0.00000001d && CurrentDeploymentFormation.HasValue)
                return false;
            return ReformatDeployment(selected, CurrentDeploymentFormation.GetValueOrDefault(), DeploymentFormationColumns, spacing);
        }

        private bool ReformatDeployment(
            int[] selected,
            DeploymentFormation formation,
            int columns,
            double spacing)
        {
            var selection = new HashSet<int>(selected);
            var current = _deployment.Values.Where(p => selection.Contains(p.CombatantId)).ToList();
            var centroid = DeploymentLayout.Centroid(current);
            var preferredHeading = DeploymentSelectionHeading(selected);
            var formed = DeploymentLayout.TryForm(
                _deployment.Values.ToList(), selected,
                centroid, preferredHeading,
                formation, columns, spacing, _deploymentArea!,
                out var proposed, out var error);
            // A formation that spills past the zone edge is formed again around a centre moved by
            // the fit shift, rather than failing outright.
            if (proposed != null && TryFitDeploymentFormation(proposed, selection, out var formationShift))
                formed = DeploymentLayout.TryForm(
                    _deployment.Values.ToList(), selected,
                    centroid + formationShift, preferredHeading,
                    formation, columns, spacing, _deploymentArea!,
                    out proposed, out error);

            var ground = new Dictionary<int, Vector3>();
            if (proposed != null)
            {
                // Grounding runs even after a failed form, so the preview can still show the
                // proposed spots. Its error replaces the message only when forming itself had
                // succeeded, so the first failure is the one reported.
                var grounded = DeploymentGround(proposed, selected, ground, out var groundError);
                if (formed && !grounded) error = groundError;
                formed &= grounded;
            }
            DeploymentPreviewValid = formed;
            // The preview is replaced on failure as well, showing where the rejected layout would
            // stand.
            _deploymentPreview.Clear();
            foreach (var p in ground)
                _deploymentPreview[p.Key] = p.Value;
            var settings = new DeploymentFormationSettings
            {
                Selected = selected,
                Formation = formation,
                Columns = columns,
                Spacing = spacing
            };
            if (!formed)
            {
                DeploymentFeedback = error;
                // With no proposed layout there is nothing to remember for a later placement.
                if (proposed == null) return false;
                // Remember what they asked for, where they put it: when they pick
                // up their point, it is formed over there instead of snapping back.
                _pendingFormation = new PendingDeploymentFormation
                {
                    Key = DeploymentSelectionKey(selected),
                    Shape = proposed.Where(p => selection.Contains(p.CombatantId)).ToList(),
                    Settings = settings,
                    Heading = preferredHeading
                };
                _nextDeploymentPreview = UnityEngine.Time.unscaledTime + 0.6f;
                DeploymentFeedback = error + " Right-click clear ground to form up there.";
                return false;
            }
            // If applying fails, neither the settings nor the headings are recorded, so the
            // previous formation stays current.
            if (!ApplyDeployment(proposed!, ground, selected))
            {
                DeploymentPreviewValid = false;
                return false;
            }
            // Only a pending formation for this same selection is cleared. A pending one for
            // another group survives.
            if (PendingFormationFor(selected) != null) _pendingFormation = null;
            _deploymentFormationSettings[DeploymentSelectionKey(selected)] = settings;
            // Each soldier keeps the group heading, so the next reformat faces the same way
            // instead of drifting to placement yaw.
            foreach (var id in selected)
                _deploymentFormationHeadings[id] = preferredHeading;
            return true;
        }

        private bool TryFitDeploymentFormation(
            List<DeploymentPlacement> proposed,
            HashSet<int> selected,
            out Vec2 shift)
        {
            shift = Vec2.Zero;
            if (_deploymentArea == null) return false;
            var minRight = double.PositiveInfinity;
            var maxRight = double.NegativeInfinity;
            var minForward = double.PositiveInfinity;
            var maxForward = double.NegativeInfinity;
            foreach (var placement in proposed.Where(p => selected.Contains(p.CombatantId)))
            {
                var relative = placement.Position - _deploymentArea.Center;
                var right = Vec2.Dot(relative, _deploymentArea.Right);
                var forward = Vec2.Dot(relative, _deploymentArea.Forward);
                minRight = Math.Min(minRight, right - placement.Radius);
                maxRight = Math.Max(maxRight, right + placement.Radius);
                minForward = Math.Min(minForward, forward - placement.Radius);
                maxForward = Math.Max(maxForward, forward + placement.Radius);
            }
            // Measures the selected soldiers in the zone's right/forward frame, padded by each
            // radius. A formation wider than 2 * HalfWidth, or deeper than BackDepth - FrontGap,
            // cannot fit anywhere, so no shift is offered.
            if (maxRight - minRight > _deploymentArea.HalfWidth * 2d + 0.0000001d ||
                maxForward - minForward > _deploymentArea.BackDepth - _deploymentArea.FrontGap + 0.0000001d)
                return false;
            // Slides the block sideways just far enough to come back inside. With HalfWidth 10 and
            // maxRight 12, dx is -2. The left edge is tested first; both edges cannot be out at
            // once, because the width check above already passed.
            var dx = minRight < -_deploymentArea.HalfWidth
                ? -_deploymentArea.HalfWidth - minRight
                : maxRight > _deploymentArea.HalfWidth
                    ? _deploymentArea.HalfWidth - maxRight
                    : 0d;
            // The allowed forward band is negative, from -BackDepth to -FrontGap, so the zone lies
            // behind its centre line. With BackDepth 20, FrontGap 4 and maxForward -1, dy is -3.
            var dy = minForward < -_deploymentArea.BackDepth
                ? -_deploymentArea.BackDepth - minForward
                : maxForward > -_deploymentArea.FrontGap
                    ? -_deploymentArea.FrontGap - maxForward
                    : 0d;
            shift = _deploymentArea.Right * dx + _deploymentArea.Forward * dy;
            // Returns true only when a real shift is needed. An already-fitting formation is not
            // formed a second time.
            return Math.Abs(dx) + Math.Abs(dy) > 0.0000001d;
        }

        private bool TryDeploymentFormationSelection(out int[] selected)
        {
            // Sorting makes the same set of soldiers always give the same array, whatever the
            // click order. The array feeds both the settings key and Settings.Selected.
            selected = DeploymentSelection.OrderBy(static id => id).ToArray();
            if (Phase != BattlePhase.Deploying) return false;
            if (selected.Length == 0)
            {
                DeploymentFeedback = "Select the soldiers to form up.";
                return false;
            }
            // Every selected soldier must be commandable, present in the deployment and backed by
            // a live unit. A single exception blocks the whole change.
            if (selected.Any(id => !IsCommandable(Manifest.Get(id)) || !_deployment.ContainsKey(id) || UnitOf(id) == null))
            {
                DeploymentFeedback = "Only your deployed soldiers can change formation.";
                return false;
            }
            return true;
        }

        private double DeploymentHeading(int id)
        {
            // Soldiers never formed up fall back to their placement yaw.
            return _deploymentFormationHeadings.TryGetValue(id, out var heading)
                ? heading
                : _deployment[id].YawDegrees;
        }

        private double DeploymentSelectionHeading(int[] selected)
        {
            double x = 0d;
            double y = 0d;
            foreach (var id in selected)
            {
                // Headings are averaged as unit vectors, so 350° and 10° give 0° rather than 180°.
                // Sin goes to x and cos to y, matching Atan2(x, y) below.
                var radians = DeploymentHeading(id) * Math.PI / 180d;
                x += Math.Sin(radians);
                y += Math.Cos(radians);
            }
            // Opposite headings such as 0° and 180° cancel out. The zone's forward direction is
            // used in their place, because Atan2(0, 0) has no meaningful angle.
            if (Math.Abs(x) + Math.Abs(y) < 0.0000001d)
            {
                x = _deploymentArea!.Forward.X;
                y = _deploymentArea.Forward.Y;
            }
            return DeploymentLayout.NormalizeDegrees(Math.Atan2(x, y) * 180d / Math.PI);
        }

        private void InvalidateOverlappingDeploymentFormations(int[] selected)
        {
            var key = DeploymentSelectionKey(selected);
            var ids = new HashSet<int>(selected);
            // Any other stored formation sharing even one soldier with this selection is dropped,
            // since its layout no longer describes those soldiers.
            foreach (var existing in _deploymentFormationSettings
                         .Where(p => p.Key != key && p.Value.Selected.Any(ids.Contains))
                         .Select(p => p.Key).ToArray())
                _deploymentFormationSettings.Remove(existing);
        }

        private void TrackMountedHero(Combatant owner, Landfall.TABS.Unit rider, List<Landfall.TABS.Unit> bodies)
        {
            if (owner == null || owner.Id <= 0 || !owner.IsHero || owner.Mount == null || rider == null)
                return;
            var blueprint = _equipment.MountOf(owner.Id);
            if (blueprint == null)
                return;
            // The horse is searched first among the bodies spawned with the rider, matched by
            // blueprint and never the rider itself.
            var horse = bodies.FirstOrDefault(b => b != null && b != rider && b.unitBlueprint == blueprint)
                        ?? HorseBlueprints.FindMount(rider, blueprint);
            // The hero is recorded even when no horse is found, so the result can report no mount
            // outcome instead of a lost horse.
            _mountedHeroes[owner.Id] = new MountedHero { Owner = owner, Rider = rider, Horse = horse };
            if (horse != null)
            {
                HorseBlueprints.Tint(horse, owner.Mount.Coat);
                _plugin.Log.LogInfo($"[horses] {owner.HeroId} rides {owner.Mount.Name} into battle.");
                return;
            }
            _plugin.Log.LogWarning($"[horses] {owner.HeroId}'s horse was not found after spawning.");
        }

        private static bool BodyDown(Landfall.TABS.Unit? body)
        {
            // A missing body counts as down.
            return body == null || ActorDown(body);
        }

        private void UpdateMountedHeroes()
        {
            foreach (var hero in _mountedHeroes.Values)
            {
                if (hero.Ended)
                    continue;
                // The horse's fall is latched, because a downed body may later become null or be
                // removed and must still count as down.
                if (!hero.HorseDown && hero.Horse != null && BodyDown(hero.Horse))
                    hero.HorseDown = true;
                if (!BodyDown(hero.Rider))
                    continue;
                // Ended is set before the actor check, so a fallen rider is handled once even when
                // no actors remain.
                hero.Ended = true;
                var actors = _actorRegistry.GetActors(hero.Owner.Id);
                if (actors.Length == 0)
                    continue;
                foreach (var actorId in actors)
                {
                    _actorRegistry.RemoveActor(actorId, out _, out _);
                    _actors.Remove(actorId);
                    Orders.UntrackActor(actorId);
                }
                // The rider's fall is reported as Downed whatever happened to the horse.
                Scheduler.OnExited(hero.Owner.Id, CombatOutcome.Downed);
                _units.Remove(hero.Owner.Id);
                _lastCasualtyTime = BattleSeconds;
            }
        }

        private void ApplyMountOutcomes(BattleResult result)
        {
            if (result?.Outcomes == null)
                return;
            foreach (var outcome in result.Outcomes)
            {
                if (!_mountedHeroes.TryGetValue(outcome.Id, out var hero))
                    continue;
                // After the rider ends, the horse is no longer watched. Its outcome is whatever
                // was latched when the rider fell.
                var horseDown = hero.HorseDown || hero.Horse != null && !hero.Ended && BodyDown(hero.Horse);
                // No horse found means None. Otherwise the horse is reported Downed or Survived.
                outcome.MountOutcome = hero.Horse == null
                    ? CombatOutcome.None
                    : horseDown ? CombatOutcome.Downed : CombatOutcome.Survived;
            }
        }

        private sealed class MountedHero
        {
            public Combatant Owner = null!;
            public Landfall.TABS.Unit Rider = null!;
            public Landfall.TABS.Unit? Horse;
            public bool HorseDown;
            public bool Ended;
        }

        internal sealed class NativeSpawnTicket
        {
            public BattleSession? Battle;
            public Landfall.TABS.Unit? Source;
            public Landfall.TABS.Unit? Result;
            public Combatant? Owner;
            public int Token;
            public bool Replacement;
            public bool ProvisionalHandoff;
            public bool HandoffObserved;
            public bool Completed;
        }

        private sealed class ProjectileOwner
        {
            public TeamHolder? Holder;
            public Combatant Owner = null!;
        }

        /// <summary>
        /// Compares by object identity only, bypassing any overridden Equals or ==. The identity
        /// hash keeps dictionary lookups consistent with that.
        /// </summary>
        private sealed class NativeReferenceComparer<T> : IEqualityComparer<T>
            where T : class
        {
            public bool Equals(T? x, T? y) => ReferenceEquals(x, y);
            public int GetHashCode(T obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        private sealed class Corpse
        {
            public Landfall.TABS.Unit Unit = null!;
            public float DiedAt;
        }

        private sealed class SiegeOrderRoute
        {
            public Vector3 Goal;
            public Vector3 Waypoint;
            public float NextCheck;
            public bool Open;
            public bool Valid;
        }

        private sealed class SiegeGun
        {
            public SiegeEngineKind Kind;
            public BattleSide Side;
            public Vector3 Muzzle;
            public float Next;
            public bool Fired;
        }

        private sealed class SiegeShot
        {
            public SiegeGun Gun = null!;
            public GameObject? Body;
            public Vector3 P;
            public Vector3 V;
            public float Age;
            public bool Debris;
        }

        private sealed class SiegeTask
        {
            public SiegeJob Job;
            public int Target;
            public int Slot;
            public bool Engaging;
            public bool Returning;
        }

        private sealed class QueuedDeploymentOrder
        {
            public GroupOrder Order;
            public Vector3? Point;
            public int Revision;
        }

        internal sealed class SiegeUnitInfo
        {
            public Combatant C = null!;
            public Landfall.TABS.Unit U = null!;
            public Vector3 P;
            public Vector3 Local;
            public bool Inside;
            public bool OnWall;
            public bool Large;
            public bool Cavalry;
            public bool Ranged;
            public bool Flies;
            public bool Ai;
            /// <summary>A walker that may run to an access point: no crew, not large.</summary>
            public bool Runner => !Large && !Flies && !Cavalry;
        }

        private sealed class SiegeSteer
        {
            public int Frame;
            public bool Handled;
            public bool Steer;
            public Vector3 Direction;
            public Vector3 Goal;
            public Vector3 Waypoint;
            public float Speed;
            public float NextPath;
            public bool PathValid;
            public bool Holding;
        }

        private sealed class SiegeBody
        {
            public float Lift;
            public float Next;
            public int LiftStreak;
            public bool Flies;
            public float ShotRange;
            public bool Mounted;
            public float MountedNext = -1f;
        }

        private sealed class TownPerson
        {
            public int CombatantId;
            public Landfall.TABS.Unit Unit = null!;
            public int ApiId;
            public bool HasPost;
            public Vector3 Post;
            public Vector3 PostFacing;
            public Vector3 Spawn;
            public Vector3 SpawnFacing;
            public bool Walking;
            public int RouteIndex;
            public float IdleUntil;
            public float BestDistance;
            public float ProgressAt;
            public float Speed;
            public bool Hostile;
            public bool Native;
            public bool Prisoner;
            public bool Follower;
            public bool OutOfCell;
            public float Suspicion;
            public float NextGlance;
            public float LookUntil;
            public string Role = "";
            public string HeroId = "";
            public List<Vector3> Route = new();
            public int Spot = -1;
            public Vector3 Look = Vector3.forward;

            public bool Child => Role == "visit.child";
            public bool Hidden => Role == "visit.hidden";
        }

        private sealed class KeepSteer
        {
            public int Frame;
            public float NextTarget;
            public Vector3 Target;
            public bool HasTarget;
            public bool Redirected;
            public Vector3 Direction;
        }

        private sealed class EnemyBody
        {
            public Landfall.TABS.Unit Unit = null!;
            public Vector3 P;
            public string Group = null!;
        }

        private sealed class NightScene
        {
            private readonly List<(Light Light, float Intensity, Color Color)> _suns = new();
            private UnityEngine.Rendering.AmbientMode _mode;
            private Color _ambient;
            private Color _sky;
            private Color _equator;
            private Color _ground;
            private Color _fog;
            private float _ambientIntensity;
            private float _reflection;
            private bool _fogOn;

            /// <summary>
            /// Originals are saved before each change so Restore can put them back. Directional
            /// lights under the town object are left untouched.
            /// </summary>
            public static NightScene Apply(GameObject? town, BepInEx.Logging.ManualLogSource? log)
            {
                var scene = new NightScene();
                try
                {
                    foreach (var light in UnityEngine.Object.FindObjectsOfType<Light>())
                    {
                        if (light == null || light.type != LightType.Directional)
                            continue;
                        if (town != null && light.transform.IsChildOf(town.transform))
                            continue;
                        scene._suns.Add((light, light.intensity, light.color));
                        // Sunlight drops to a quarter of its strength and is tinted blue.
                        light.intensity *= 0.25f;
                        light.color = new Color(0.55f, 0.64f, 0.92f);
                    }
                    scene._mode = RenderSettings.ambientMode;
                    scene._ambient = RenderSettings.ambientLight;
                    scene._sky = RenderSettings.ambientSkyColor;
                    scene._equator = RenderSettings.ambientEquatorColor;
                    scene._ground = RenderSettings.ambientGroundColor;
                    scene._ambientIntensity = RenderSettings.ambientIntensity;
                    scene._reflection = RenderSettings.reflectionIntensity;
                    scene._fogOn = RenderSettings.fog;
                    scene._fog = RenderSettings.fogColor;
                    var night = new Color(0.16f, 0.19f, 0.28f);
                    RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
                    RenderSettings.ambientSkyColor = night * 1.3f;
                    RenderSettings.ambientEquatorColor = night;
                    RenderSettings.ambientGroundColor = night * 0.6f;
                    RenderSettings.ambientLight = night;
                    RenderSettings.ambientIntensity = 0.7f;
                    RenderSettings.reflectionIntensity = 0.3f;
                    // Fog colour is darkened only where fog was already on; the fog switch itself
                    // is never turned on here.
                    if (scene._fogOn)
                        RenderSettings.fogColor = new Color(0.08f, 0.1f, 0.16f);
                }
                catch (Exception e)
                {
                    log?.LogWarning($"[crime] night could not fall: {e.Message}");
                }
                return scene;
            }

            public void Restore()
            {
                foreach (var sun in _suns)
                {
                    // A light destroyed since Apply compares equal to null in Unity and is
                    // skipped.
                    if (sun.Light != null)
                    {
                        sun.Light.intensity = sun.Intensity;
                        sun.Light.color = sun.Color;
                    }
                }
                RenderSettings.ambientMode = _mode;
                RenderSettings.ambientLight = _ambient;
                RenderSettings.ambientSkyColor = _sky;
                RenderSettings.ambientEquatorColor = _equator;
                RenderSettings.ambientGroundColor = _ground;
                RenderSettings.ambientIntensity = _ambientIntensity;
                RenderSettings.reflectionIntensity = _reflection;
                RenderSettings.fog = _fogOn;
                RenderSettings.fogColor = _fog;
            }
        }

        private bool IsDeploymentSelected(TabsBannerlord.Core.Battle.Combatant t)
        {
            return DeploymentSelection.Contains(t.Id);
        }
    }
}
