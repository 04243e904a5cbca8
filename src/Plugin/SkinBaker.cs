/*
 * Turns the figure's skinned meshes that no walked bone moves into static meshes in their current
 * pose. The constructor checks every skinned renderer under the root. A renderer with no mesh, or
 * with any bone under a posed transform, stays skinned. Every other one gets a baked copy on a new
 * child object with the same materials and layer, and the skinned renderer is switched off. Walked
 * counts the affected bones, Bake applies the bone weights in the skin's own space, and
 * DescribeSkins only reports.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Bakes the map figure's skinned meshes that no walked limb moves into plain meshes in their
    /// present pose, so only the parts the walk swings stay skinned. Report says what was done.
    /// </summary>
    internal sealed class SkinBaker
    {
        private readonly List<string> _report = new List<string>();

        internal SkinBaker(Transform root, HashSet<Transform> posed)
        {
            // Inactive children are included.
            foreach (SkinnedMeshRenderer skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                string path = HeroFigureDump.PathOf(skin.transform, root);
                if (skin.sharedMesh == null || Walked(skin, posed) > 0)
                {
                    _report.Add("kept skinned: " + path);
                    continue;
                }
                Mesh baked = Bake(skin);
                GameObject part = new GameObject(skin.name + " (baked)") { layer = skin.gameObject.layer };
                // The child sits at the skin's own transform with an identity local pose, so
                // vertices baked in the skin's space line up.
                part.transform.SetParent(skin.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = baked;
                part.AddComponent<MeshRenderer>().sharedMaterials = skin.sharedMaterials;
                skin.enabled = false;
                _report.Add("baked: " + path + ", " + baked.vertexCount + " vertices");
            }
        }

        internal IEnumerable<string> Report => _report;

        /// <summary>One line per skinned mesh under root: mesh, size, bones, and how many the walk moves.</summary>
        internal IEnumerable<string> DescribeSkins(Transform root, HashSet<Transform> posed)
        {
            return root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(s => HeroFigureDump.PathOf(s.transform, root)
                + ": " + (s.sharedMesh == null ? "no mesh" : s.sharedMesh.name + ", " + s.sharedMesh.vertexCount + " vertices")
                + ", " + s.bones.Length + " bones, " + Walked(s, posed) + " walked" + (s.enabled ? "" : " (off)"));
        }

        // The skin's bones that a posed part moves: the part itself or anything below it.
        private static int Walked(SkinnedMeshRenderer skin, HashSet<Transform> posed)
        {
            // With no posed set, every count is 0 and every skin that has a mesh is baked.
            // IsChildOf is also true for the posed transform itself.
            return posed == null ? 0 : skin.bones.Count(b => b != null && posed.Any(p => p != null && b.IsChildOf(p)));
        }

        // The mesh as the bones hold it now, in the skin's own space.
        private static Mesh Bake(SkinnedMeshRenderer skin)
        {
            Mesh source = skin.sharedMesh;
            Vector3[] vertices = source.vertices;
            BoneWeight[] weights = source.boneWeights;
            Matrix4x4[] bind = source.bindposes;
            Matrix4x4 toLocal = skin.transform.worldToLocalMatrix;
            Transform[] bones = skin.bones;
            Vector3[] posed = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                posed[i] = vertices[i];
                // If the weight count doesn't match the vertex count, every vertex keeps its
                // bind-pose position.
                if (weights.Length != vertices.Length)
                {
                    continue;
                }
                BoneWeight w = weights[i];
                Vector3 sum = Vector3.zero;
                float total = 0f;
                foreach ((int bone, float weight) in new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) })
                {
                    if (weight > 0f && bone < bones.Length && bone < bind.Length && bones[bone] != null)
                    {
                        // The bind pose takes the vertex into the bone's space, the bone's matrix
                        // takes it to world space, and toLocal brings it back into the skin's
                        // space.
                        sum += toLocal.MultiplyPoint3x4((bones[bone].localToWorldMatrix * bind[bone]).MultiplyPoint3x4(vertices[i])) * weight;
                        total += weight;
                    }
                }
                if (total > 0f)
                {
                    // The sum is divided by the weights actually used. Weights of 0.6 and 0.4
                    // where the second bone is missing leave the vertex fully on the first bone.
                    posed[i] = sum / total;
                }
            }
            // Only the first UV set and the colours are copied. Normals are recomputed from the
            // new positions rather than transformed.
            Mesh baked = new Mesh { name = source.name + " (baked)", hideFlags = HideFlags.DontSave, vertices = posed, uv = source.uv, colors = source.colors };
            baked.subMeshCount = source.subMeshCount;
            // Submeshes are kept in order so that each copied material still lands on its own
            // triangles.
            for (int s = 0; s < source.subMeshCount; s++)
            {
                baked.SetTriangles(source.GetTriangles(s), s);
            }
            baked.RecalculateNormals();
            baked.RecalculateBounds();
            return baked;
        }
    }
}
