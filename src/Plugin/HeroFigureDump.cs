/*
 * Writes a plain-text report of a hero model: the walk summary, descriptions of the skinned parts,
 * and an indented transform tree with components, active state and model-space positions.
 * Everything runs inside one try block. Any exception is logged as a warning, and in that case no
 * file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// Writes the map hero figure's hierarchy and skinned parts to
    /// BepInEx/TabsBannerlord-hero-dump.txt.
    internal static class HeroFigureDump
    {
        /// <summary>
        /// Returns the slash-joined names from just below root down to t. For example, root → Body
        /// → Arm gives "Body/Arm", t equal to root gives the root's name, and a null t gives
        /// "(none)".
        /// </summary>
        public static string PathOf(Transform t, Transform root)
        {
            if (t == null) return "(none)";
            var stack = new List<string>();
            for (var cur = t; cur != null && cur != root; cur = cur.parent) stack.Add(cur.name);
            if (stack.Count == 0) return root == null ? t.name : root.name;
            stack.Reverse();
            return string.Join("/", stack.ToArray());
        }

        public static void Write(GameObject model, HeroWalk walk, SkinBaker skin)
        {
            try
            {
                var root = model.transform;
                // An empty set stands in when there is no walk, so the Contains check below needs
                // no null test.
                var posed = walk?.PosedParts ?? new HashSet<Transform>();
                var lines = new List<string>
                {
                    "TABS Bannerlord map hero dump, " + DateTime.UtcNow.ToString("o"), "",
                    "== Walk (" + (walk == null ? "none" : walk.Legs + " legs, " + walk.Arms + " arms") + ")"
                };
                if (walk != null) lines.AddRange(walk.Describe());
                lines.Add("");
                lines.Add("== Skinned parts");
                if (skin != null)
                {
                    lines.AddRange(skin.DescribeSkins(root, posed));
                    lines.AddRange(skin.Report);
                }
                lines.Add("");
                lines.Add("== Hierarchy (model space positions; * = posed by the walk)");
                // Inactive children are included, and at most 900 transforms are listed.
                foreach (var t in model.GetComponentsInChildren<Transform>(true).Take(900))
                {
                    var depth = 0;
                    // The depth counts parent steps up to root, so the root itself gets no indent
                    // and each level adds two spaces.
                    for (var cur = t; cur != null && cur != root; cur = cur.parent) depth++;
                    // Null components are skipped. A MeshFilter shows its shared mesh name or "-",
                    // and a disabled Renderer is tagged "(off)".
                    var comps = t.GetComponents<Component>().Where(c => c != null && c is not Transform)
                        .Select(c => c is MeshFilter mf ? "MeshFilter(" + (mf.sharedMesh != null ? mf.sharedMesh.name : "-") + ")"
                           : c is Renderer roo ? c.GetType().Name + (roo.enabled ? "" : "(off)") : c.GetType().Name).ToArray();
                    // Positions are expressed in the root's local space, so they don't depend on
                    // where the hero stands on the map.
                    var p = root.InverseTransformPoint(t.position);
                    lines.Add(new string(' ', depth * 2) + (posed.Contains(t) ? "* " : "") + t.name
                        + (comps.Length > 0 ? " [" + string.Join(", ", comps) + "]" : "")
                        + (t.gameObject.activeSelf ? "" : " (inactive)")
                        + string.Format(" @({0:0.###}, {1:0.###}, {2:0.###})", p.x, p.y, p.z));
                }
                var file = Path.Combine(Paths.BepInExRootPath, "TabsBannerlord-hero-dump.txt");
                // Overwrites the same file on every call.
                File.WriteAllLines(file, lines.ToArray());
                BannerlordPlugin.Instance?.Log.LogInfo("[map] hero figure details written to " + file);
            }
            catch (Exception e) { BannerlordPlugin.Instance?.Log.LogWarning("[map] could not write the hero figure dump: " + e.Message); }
        }
    }
}
