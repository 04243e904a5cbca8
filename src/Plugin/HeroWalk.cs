using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The map hero figure's walk: the leg and arm transforms of the figure model it swings. A limb
    /// is the topmost transform below the root, without a renderer, whose name holds "leg" or
    /// "thigh", or "arm" (but not armour or an armature).
    /// </summary>
    internal sealed class HeroWalk
    {
        private readonly Transform _root;
        private readonly List<Transform> _legs = new List<Transform>();
        private readonly List<Transform> _arms = new List<Transform>();

        internal HeroWalk(Transform root)
        {
            _root = root;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string kind = Kind(t);
                if (t == root || kind == null || t.GetComponent<Renderer>() != null)
                {
                    continue;
                }
                // A limb inside a limb of the same kind (a knee, a forearm) moves with its parent.
                bool inner = false;
                for (Transform up = t.parent; up != null && up != root; up = up.parent)
                {
                    inner |= Kind(up) == kind;
                }
                if (!inner)
                {
                    (kind == "leg" ? _legs : _arms).Add(t);
                }
            }
            PosedParts = new HashSet<Transform>(_legs.Concat(_arms));
        }

        internal HashSet<Transform> PosedParts { get; }
        internal int Legs => _legs.Count;
        internal int Arms => _arms.Count;

        /// <summary>One line per limb: its path, model-space position and the joints below it.</summary>
        internal IEnumerable<string> Describe()
        {
            return _legs.Select(t => Line("leg", t)).Concat(_arms.Select(t => Line("arm", t)));
        }

        private string Line(string kind, Transform t)
        {
            Vector3 p = _root.InverseTransformPoint(t.position);
            int joints = t.GetComponentsInChildren<Transform>(true).Length - 1;
            return string.Format("{0} {1} @({2:0.###}, {3:0.###}, {4:0.###}), {5} joints below", kind, HeroFigureDump.PathOf(t, _root), p.x, p.y, p.z, joints);
        }

        private static string Kind(Transform t)
        {
            string n = (t.name ?? "").ToLowerInvariant();
            return n.Contains("leg") || n.Contains("thigh") ? "leg"
                : n.Contains("arm") && !n.Contains("armo") && !n.Contains("armature") ? "arm" : null;
        }
    }
}
