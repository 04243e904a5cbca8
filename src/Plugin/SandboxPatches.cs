using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>While a sandbox runs, TABS's placement camera hovers over its map, never off it or under it.</summary>
    [HarmonyPatch(typeof(SandboxPlacementCamera), "Update")]
    internal static class SandboxHoverPatch
    {
        static void Postfix(SandboxPlacementCamera __instance)
        {
            var sandbox = SandboxScene.Active;
            if (sandbox == null || !sandbox.Built || TabsAdapter.Possession?.IsPossessing == true) return;
            sandbox.Hover(__instance.transform);
        }
    }

    /// <summary>
    /// While a sandbox runs, the placement brush's pointer ray lands on the map's ground or a unit on
    /// it, through props, roofs and banners; off the map it finds nothing and the brush stays idle.
    /// </summary>
    [HarmonyPatch(typeof(UnitPlacementBrush), "Update")]
    internal static class SandboxCursorPatch
    {
        static readonly MethodInfo PointerRay = AccessTools.Method(typeof(Physics), nameof(Physics.Raycast),
            new[] { typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int found = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(PointerRay)) { instruction.operand = AccessTools.Method(typeof(SandboxCursorPatch), nameof(Raycast)); found++; }
                yield return instruction;
            }
            // Without the cast there is nothing to redirect: the patch fails instead of doing nothing.
            if (found == 0) throw new InvalidOperationException("UnitPlacementBrush.Update casts no pointer ray.");
        }

        static bool Raycast(Ray ray, out RaycastHit hit, float distance, int mask, QueryTriggerInteraction triggers)
        {
            var sandbox = SandboxScene.Active;
            return sandbox != null && sandbox.Built ? sandbox.Cast(ray, out hit, distance) : Physics.Raycast(ray, out hit, distance, mask, triggers);
        }
    }

    /// <summary>
    /// While a sandbox runs, a unit is placed only on its map's ground and on its own side's half (blue
    /// south, red north), turned to face the other side.
    /// </summary>
    [HarmonyPatch(typeof(UnitPlacementBrush), nameof(UnitPlacementBrush.PlaceUnitInternal))]
    internal static class SandboxPlacePatch
    {
        static bool Prefix(Vector3 position, ref Quaternion rotation, Team team, ref Unit __result)
        {
            var sandbox = SandboxScene.Active;
            if (sandbox == null || !sandbox.Built) return true;
            if (!sandbox.MayPlace(team, position)) { __result = null; return false; }
            rotation = sandbox.Facing(team);
            return true;
        }
    }
}
