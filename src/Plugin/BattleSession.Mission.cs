using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using TabsBannerlord.SceneBuilder;
using Landfall.TABS;

namespace TabsBannerlord.Plugin
{
    /// <summary>Town fights at night: breaking a comrade out of the gaol,
    /// and taking an alley from its gang.</summary>
    internal sealed partial class BattleSession
    {
        /// <summary>
        /// A null mission reads as empty, so the checks below can use Length.
        /// </summary>
        public string Mission { get { return Plan.Encounter.Mission ?? ""; } }

        /// <summary>A town visit with a mission attached.</summary>
        public bool IsCrimeMission { get { return IsTownVisit && Mission.Length > 0; } }
        public bool IsPrisonBreak { get { return IsCrimeMission && Mission.StartsWith("prison:", StringComparison.Ordinal); } }
        public bool IsAlleyFight { get { return IsCrimeMission && Mission.StartsWith("alley:", StringComparison.Ordinal); } }
        public bool AlarmRaised { get; private set; }
        public bool PrisonerFreed { get; private set; }
        public bool PrisonerDown { get; private set; }

        public bool MissionHeroDown { get; private set; }
        public bool GangBeaten { get; private set; }

        private void PrepareMission(Settlement town)
        {
            if (!IsCrimeMission) return;
            // Executions and ceremonies return before the night scene and start spot are set up.
            if (IsExecution) { PrepareExecution(); return; }
            if (IsCeremony) { PrepareCeremony(); return; }
            _night = NightScene.Apply(_townRoot, _plugin.Log);
            SiegeBattleGeometry map = _townGeometry;
            if (IsPrisonBreak)
            {
                // Your hero starts some way from the gaol door; the cell door is shut.
                _prisonerHeroId = Mission.Substring(7);
                PrisonerName = _campaign.State.Heroes.Get(_prisonerHeroId)?.Name ?? "the prisoner";
                MissionTitle = "Break " + PrisonerName + " out";
                map.SetNightLights(true, -1);
                map.SetGaolCellDoor(0f);
                // Picks a walk node 18–45 m from the gaol door, outside the keep and gaol, and at
                // least 14 m from every gaoler and guard post. The node nearest 26 m that has a
                // route to the door wins. For example, a node at 24 m scores 2 and beats one at 30
                // m scoring 4.
                if (map.TownWalk != null && map.HasGaol)
                {
                    // Keep clear of the gaoler's and the guards' posts.
                    List<Vector3> crowded = map.TownPosts
                        .Where(p => p.Kind == TownPostKind.Gaoler || p.Kind == TownPostKind.GaolGuard)
                        .Select(p => p.Position).ToList();
                    Vector3 door = map.GaolDoorFront;
                    float best = float.MaxValue;
                    foreach (var node in map.TownWalk.Nodes)
                    {
                        float ring = (node - door).magnitude;
                        if (ring < 18f || ring > 45f || map.InsideKeep(node) || map.InsideGaol(node)
                            || crowded.Any(w => (w - node).magnitude < 14f)) continue;
                        float score = Mathf.Abs(ring - 26f);
                        if (score < best && map.TownWalk.Route(node, door).Count > 0)
                        { best = score; _missionStart = node; _missionStartSet = true; }
                    }
                }
            }
            else
            {
                // 6 is the length of "alley:".
                var alley = _campaign.Alley(Mission.Substring(6));
                // An unknown alley uses index 0. The clamp keeps the index within TownAlleys; when
                // that list is empty, the check below skips placement.
                _alleyIndex = alley == null ? 0 : Mathf.Clamp(alley.Index, 0, Math.Max(0, map.TownAlleys.Count - 1));
                MissionTitle = alley == null ? "The alley" : "Take " + alley.Name + " from " + alley.GangName;
                map.SetNightLights(false, _alleyIndex);
                if (_alleyIndex < map.TownAlleys.Count && map.TownWalk != null)
                {
                    Vector3 market = map.TownAlleys[_alleyIndex].Position;
                    float best2 = float.MaxValue;
                    // The same search around the alley, from 16 m to 30 m out, preferring
                    // nodes nearest 22 m.
                    foreach (var node in map.TownWalk.Nodes)
                    {
                        float ring = (node - market).magnitude;
                        if (ring < 16f || ring > 30f || map.InsideKeep(node) || map.InsideGaol(node)) continue;
                        float score = Mathf.Abs(ring - 22f);
                        if (score < best2 && map.TownWalk.Route(node, market).Count > 0)
                        { best2 = score; _missionStart = node; _missionStartSet = true; }
                    }
                }
            }
        }

        private void ReleaseMission()
        {
            // Each restore runs in its own try, so one failing does not skip the rest. _night is
            // cleared either way.
            try { _night?.Restore(); }
            catch (Exception ex) { _plugin.Log.LogWarning("[crime] restoring the daylight: " + ex.Message); }
            _night = null;
            try { ReleaseExecution(); }
            catch (Exception ex) { _plugin.Log.LogWarning("[execution] cleanup: " + ex.Message); }
            _peopleByHandler.Clear();
            _heroHandlers.Clear();
        }

        /// <summary>Where the hero starts a crime mission, if a spot was found.</summary>
        private bool MissionHeroStart(out Vector3 local)
        {
            // local holds _missionStart even on false, so it is only meaningful when true is
            // returned.
            local = _missionStart; return IsCrimeMission && _missionStartSet;
        }
    }
}
