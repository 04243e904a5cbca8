// Stand-in for the Unity engine (UnityEngine rendering): textures with pixels (PNG decoding), render textures, meshes, materials, shaders, renderers, Camera with real projection maths, Light, RenderSettings, GL, Font, Sprite. Nothing is rasterised: a render clears its target.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    /// <summary>A texture holds its pixels (bottom row first, as Unity's).</summary>
    public class Texture : Object
    {
        internal Color32[] Pixels = new Color32[0];
        internal int W, H;
        public int width => W;
        public int height => H;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
        public float mipMapBias;
        internal void Allocate(int w, int h) { W = w; H = h; Pixels = new Color32[Math.Max(0, w * h)]; }
        internal void Fill(Color c) { Color32 k = c; for (int i = 0; i < Pixels.Length; i++) Pixels[i] = k; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and no mip levels are kept, unlike Unity, where true gives the
        /// texture a full mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Allocate(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public Color GetPixel(int x, int y) => Pixels.Length == 0 ? new Color(0, 0, 0, 0) : Pixels[Wrap(y, height) * width + Wrap(x, width)];
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Max(0, Math.Min(n - 1, v));
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = c; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Pixels.Length && i < colors.Length; i++) Pixels[i] = colors[i]; }
        /// <summary>
        /// Apply does nothing in this stub because the pixel array is the only storage. In Unity it
        /// uploads the changed pixels to the GPU, and a render uses them only after that.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { Allocate(w, h); return true; }
        /// <summary>Copies a block of RenderTexture.active (bottom-left origin) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    // With no active render texture this stub reads opaque black, unlike Unity,
                    // which reads from the screen. Pixels outside the source also come out black
                    // here, where Unity logs an error instead.
                    var c = src != null && sx >= 0 && sy >= 0 && sx < src.width && sy < src.height ? src.Pixels[sy * src.width + sx] : new Color32(0, 0, 0, 255);
                    if (destX + x < width && destY + y < height) Pixels[(destY + y) * width + destX + x] = c;
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (8-bit grey, grey-alpha, RGB, RGBA or palette; not interlaced) into the texture.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                // This stub accepts only PNG (8-bit, not interlaced), whereas Unity's LoadImage
                // also decodes JPG. Any other data gives false.
                if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P') return false;
                int w = 0, h = 0, depth = 0, type = 0, pos = 8; var idat = new MemoryStream(); byte[] palette = null, trns = null;
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    var kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4); int at = pos + 8;
                    if (kind == "IHDR")
                    {
                        w = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                        h = (data[at + 4] << 24) | (data[at + 5] << 16) | (data[at + 6] << 8) | data[at + 7];
                        depth = data[at + 8]; type = data[at + 9];
                        if (depth != 8 || data[at + 12] != 0) return false;
                    }
                    else if (kind == "PLTE") palette = data.Skip(at).Take(len).ToArray();
                    else if (kind == "tRNS") trns = data.Skip(at).Take(len).ToArray();
                    else if (kind == "IDAT") idat.Write(data, at, len);
                    else if (kind == "IEND") break;
                    pos = at + len + 4;
                }
                int bpp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (bpp == 0 || w <= 0 || h <= 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream(); using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var buf = raw.ToArray(); int stride = w * bpp; var prev = new byte[stride]; var cur = new byte[stride];
                tex.Reinitialize(w, h);
                for (int y = 0; y < h; y++)
                {
                    int f = buf[y * (stride + 1)]; Array.Copy(buf, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        cur[i] = (byte)(cur[i] + f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * bpp; Color32 px;
                        switch (type)
                        {
                            case 0: px = new Color32(cur[i], cur[i], cur[i], 255); break;
                            case 4: px = new Color32(cur[i], cur[i], cur[i], cur[i + 1]); break;
                            case 2: px = new Color32(cur[i], cur[i + 1], cur[i + 2], 255); break;
                            case 3: int k = cur[i]; px = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); break;
                            default: px = new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]); break;
                        }
                        tex.Pixels[(h - 1 - y) * w + x] = px;
                    }
                    var t = prev; prev = cur; cur = t;
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class RenderTexture : Texture
    {
        bool _created;
        public static RenderTexture active { get; set; }
        public int depth;
        public RenderTextureFormat format;
        public int antiAliasing = 1;
        public bool useMipMap, autoGenerateMips = true;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// readWrite is ignored, so no sRGB or linear choice is kept, unlike Unity, where it sets
        /// the colour space of the render texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { W = width; H = height; this.depth = depth; this.format = format; }
        public new int width { get => W; set => W = value; }
        public new int height { get => H; set => H = value; }
        public bool IsCreated() => _created;
        public bool Create() { if (!_created) { Allocate(width, height); _created = true; } return true; }
        public void Release() { _created = false; Pixels = new Color32[0]; }
        internal void Clear(Color c) { Create(); Fill(c); }
        internal void Clear(Color c, Rect area)
        {
            Create(); Color32 k = c;
            for (int y = Math.Max(0, (int)area.y); y < (int)Math.Min(height, area.yMax); y++)
                for (int x = Math.Max(0, (int)area.x); x < (int)Math.Min(width, area.xMax); x++) Pixels[y * width + x] = k;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Font : Object
    {
        public int fontSize;
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Find fills this cache with a new shader for any name it has not seen, unlike Unity's
        /// Shader.Find, which gives null when no shader has that name.
        /// </summary>
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>Every name is taken to be a shader in the build.</summary>
        public static Shader Find(string name) { if (name == null) return null; if (!Known.TryGetValue(name, out var s) || !s) Known[name] = s = new Shader { name = name }; return s; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var kv in source._props) _props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// This stub answers from the properties set so far plus _Color and _MainTex, unlike Unity,
        /// which asks whether the material's shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        T Get<T>(string n, T d) => _props.TryGetValue(n, out var v) && v is T t ? t : d;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetColor(string n, Color c) => _props[n] = c;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetFloat(string n, float f) => _props[n] = f;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetTexture(string n, Texture t) => _props[n] = t;
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        readonly List<int[]> _subs = new List<int[]> { new int[0] };
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public Bounds bounds;
        public Rendering.IndexFormat indexFormat;
        public int vertexCount => vertices.Length;
        public int subMeshCount { get => _subs.Count; set { while (_subs.Count < value) _subs.Add(new int[0]); while (_subs.Count > Math.Max(1, value)) _subs.RemoveAt(_subs.Count - 1); } }
        public int[] triangles { get => _subs.SelectMany(s => s).ToArray(); set { _subs.Clear(); _subs.Add(value ?? new int[0]); } }
        public int[] GetTriangles(int sub) => (int[])_subs[sub].Clone();
        public void SetTriangles(int[] tris, int sub) { subMeshCount = Math.Max(subMeshCount, sub + 1); _subs[sub] = tris; }
        public void Clear() { vertices = normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; _subs.Clear(); _subs.Add(new int[0]); bounds = default; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length]; var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        /// <summary>The built-in primitives as boxes of their size (a plane is flat, a quad faces -z).</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var size = type switch { PrimitiveType.Capsule => new Vector3(1, 2, 1), PrimitiveType.Cylinder => new Vector3(1, 2, 1), PrimitiveType.Plane => new Vector3(10, 0, 10), PrimitiveType.Quad => new Vector3(1, 1, 0), _ => Vector3.one };
            var m = new Mesh { name = type.ToString() };
            var h = size * 0.5f; var v = new List<Vector3>(); var tris = new List<int>();
            foreach (var (n, u, r) in new[] { (Vector3.up, Vector3.forward, Vector3.right), (Vector3.down, Vector3.back, Vector3.right), (Vector3.forward, Vector3.up, Vector3.left), (Vector3.back, Vector3.up, Vector3.right), (Vector3.right, Vector3.up, Vector3.forward), (Vector3.left, Vector3.up, Vector3.back) })
            {
                var c = Vector3.Scale(n, h); var du = Vector3.Scale(u, h); var dr = Vector3.Scale(r, h); int b = v.Count;
                v.AddRange(new[] { c - dr - du, c - dr + du, c + dr + du, c + dr - du });
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            m.vertices = v.ToArray(); m.triangles = tris.ToArray(); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        Material[] _materials = new Material[0];
        bool _own;
        /// <summary>A copy of the renderer's materials, as Unity's getter gives.</summary>
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
        /// <summary>This renderer's own copies of its materials, made on first use as Unity does.</summary>
        public Material[] materials
        {
            get { if (!_own) { _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); _own = true; } return (Material[])_materials.Clone(); }
            set { sharedMaterials = value; _own = true; }
        }
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        internal virtual Bounds LocalBox { get { var m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? m.bounds : default; } }
        /// <summary>World-space box around the mesh.</summary>
        public Bounds bounds
        {
            get => WorldBounds(transform, LocalBox);
        }
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents; var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        Bounds? _localBounds;
        /// <summary>The box in the renderer's own space; the mesh's until set.</summary>
        public Bounds localBounds { get => _localBounds ?? (sharedMesh != null ? sharedMesh.bounds : default); set => _localBounds = value; }
        internal override Bounds LocalBox => localBounds;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, orthographicSize = 5f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
        public bool orthographic, useOcclusionCulling = true, allowHDR = true, allowMSAA = true;
        float? _aspect;
        public float aspect { get => _aspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => _aspect = value; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

        public void CopyFrom(Camera o)
        {
            fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane; farClipPlane = o.farClipPlane; depth = o.depth; orthographicSize = o.orthographicSize;
            cullingMask = o.cullingMask; clearFlags = o.clearFlags; backgroundColor = o.backgroundColor; targetTexture = o.targetTexture; orthographic = o.orthographic;
            useOcclusionCulling = o.useOcclusionCulling; allowHDR = o.allowHDR; allowMSAA = o.allowMSAA; _aspect = o._aspect;
            transform.position = o.transform.position; transform.rotation = o.transform.rotation;
        }
        /// <summary>Nothing is drawn: the target is cleared as the clear flags say.</summary>
        public void Render()
        {
            var rt = targetTexture;
            if (rt != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)) rt.Clear(clearFlags == CameraClearFlags.SolidColor ? backgroundColor : RenderSettings.ambientSkyColor);
        }

        // Camera space: x right, y up, z forward (Unity's view space has z backward; the result is the same).
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var v = transform.InverseTransformDirection(world - transform.position);
            if (orthographic) return new Vector3(0.5f + v.x / (2 * orthographicSize * aspect), 0.5f + v.y / (2 * orthographicSize), v.z);
            var t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); var z = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            return new Vector3(0.5f + v.x / (z * t * aspect) * 0.5f, 0.5f + v.y / (z * t) * 0.5f, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world) { var v = WorldToViewportPoint(world); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            if (orthographic) return transform.position + transform.rotation * new Vector3((p.x - 0.5f) * 2 * orthographicSize * aspect, (p.y - 0.5f) * 2 * orthographicSize, p.z);
            var t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return transform.position + transform.rotation * new Vector3((p.x - 0.5f) * 2 * t * aspect * p.z, (p.y - 0.5f) * 2 * t * p.z, p.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Ray ViewportPointToRay(Vector3 p)
        {
            if (orthographic) { var o = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)); return new Ray(o, transform.forward); }
            var near = ViewportToWorldPoint(new Vector3(p.x, p.y, 1f));
            return new Ray(transform.position, near - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f, range = 10f, spotAngle = 30f, shadowStrength = 1f, bounceIntensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode = Rendering.AmbientMode.Skybox;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f), ambientSkyColor = new Color(0.2f, 0.2f, 0.2f), ambientEquatorColor = new Color(0.11f, 0.12f, 0.13f), ambientGroundColor = new Color(0.05f, 0.04f, 0.04f);
        public static float ambientIntensity = 1f, reflectionIntensity = 1f, fogDensity = 0.01f, fogStartDistance, fogEndDistance = 300f;
        public static bool fog;
        public static Color fogColor = Color.gray;
    }

    public static class GL
    {
        static Rect _viewport = new Rect(0, 0, int.MaxValue, int.MaxValue);
        /// <summary>Sets the pixel rect that GL.Clear is limited to.</summary>
        public static void Viewport(Rect pixelRect) { _viewport = pixelRect; }
        /// <summary>Clears the viewport of RenderTexture.active to the colour (depth has no storage here).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { if (clearColor) RenderTexture.active?.Clear(backgroundColor, _viewport); }
    }
}
