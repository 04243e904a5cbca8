/*
 * Builds a self-contained camera, light and model rig on layer 31 and renders a forge weapon
 * design into a reusable RenderTexture. Show turns a weapon class and part list into a signature
 * string and rebuilds the mesh only when that string changes. Rebuild reorients and centers the
 * geometry and records its points, and FitDistance uses those points to pick a camera distance
 * that keeps the model in frame at any rotation. Rotate, ResetView and Rebuild mark the view
 * dirty, and Render draws only when something is dirty or the texture had to be recreated. Dispose
 * tears everything down once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin
{
  internal sealed class WeaponPreview : IDisposable
  {
    const int Layer = 31;
    const float FieldOfView = 18f, Margin = 1.12f;
    public const float DefaultYaw = -16f, DefaultRoll = -22f;
    readonly GameObject _root;
    readonly Transform _pivot;
    readonly Camera _camera;
    readonly MeshFilter _filter;
    readonly MeshRenderer _renderer;
    Mesh _mesh;
    Material[] _fallback;
    RenderTexture _texture;
    float _yaw = DefaultYaw, _roll = DefaultRoll, _distance = 1f, _fitAspect = -1f;
    Vector3[] _points = new Vector3[0];
    string _signature;
    bool _dirty = true, _disposed;
    public Texture Texture { get { return _texture; } }
    public string Error { get; private set; } = "";
    public bool HasModel { get { return _mesh != null; } }
    public bool Ready { get { return _mesh != null && _texture != null && Error.Length == 0; } }

    public WeaponPreview()
    {
      _root = new GameObject("Bannerlord weapon preview") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
      // A distant pocket keeps the rig away from the main scene; its camera
      // is never enabled for normal rendering.
      _root.transform.position = new Vector3(0f, -28000f, 0f);
      // The rig stays inactive and is switched on only for the duration of Render, so its objects
      // are not drawn the rest of the time.
      _root.SetActive(false);
      // DontDestroyOnLoad is applied only while playing, so the rig survives scene loads in play
      // mode.
      if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(_root);

      GameObject pivot = new GameObject("Weapon preview pivot") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
      pivot.transform.SetParent(_root.transform, false);
      _pivot = pivot.transform;

      GameObject model = new GameObject("Weapon preview model") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
      model.transform.SetParent(_pivot, false);
      _filter = model.AddComponent<MeshFilter>();
      _renderer = model.AddComponent<MeshRenderer>();
      _renderer.shadowCastingMode = ShadowCastingMode.Off;
      _renderer.receiveShadows = false;
      _renderer.enabled = false;

      GameObject cameraObject = new GameObject("Weapon preview camera") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
      cameraObject.transform.SetParent(_root.transform, false);
      _camera = cameraObject.AddComponent<Camera>();
      _camera.enabled = false;
      _camera.fieldOfView = FieldOfView;
      _camera.clearFlags = CameraClearFlags.SolidColor;
      _camera.backgroundColor = new Color(.11f, .14f, .15f, 1f);
      // int.MinValue has only bit 31 set, which matches Layer.
      _camera.cullingMask = int.MinValue; // only this layer
      _camera.useOcclusionCulling = false;
      _camera.allowHDR = false;
      _camera.nearClipPlane = .01f;
      _camera.farClipPlane = 50f;

      AddLight("Weapon preview key light", Quaternion.Euler(18f, 28f, 0f), 1.1f, new Color(1f, .96f, .9f));
      AddLight("Weapon preview fill light", Quaternion.Euler(12f, -40f, 0f), .45f, new Color(.8f, .88f, 1f));
      AddLight("Weapon preview rim light", Quaternion.Euler(25f, 200f, 0f), .5f, new Color(1f, .95f, .85f));
    }

    void AddLight(string name, Quaternion rotation, float intensity, Color color)
    {
      GameObject obj = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
      obj.transform.SetParent(_root.transform, false);
      obj.transform.localRotation = rotation;
      Light light = obj.AddComponent<Light>();
      light.type = LightType.Directional;
      light.intensity = intensity;
      light.color = color;
      light.shadows = LightShadows.None;
      light.cullingMask = int.MinValue;
    }

    public void Show(Campaign campaign, WeaponClass weaponClass, IList<string> parts)
    {
      if (_disposed) return;
      // The key joins the class number, every part with nulls as empty text, and whether a
      // campaign exists with a ready database. For example, parts ["a", null] give "N|a||True". A
      // database that becomes ready later therefore changes the key and forces a rebuild.
      string next = ((int)weaponClass) + "|" + string.Join("|", (parts ?? new string[0]).Select(p => p ?? "").ToArray()) + "|" + (campaign != null && TabsAdapter.DatabaseReady);
      if (next == _signature) return;
      _signature = next;
      Rebuild(campaign, weaponClass, parts);
    }

    public void Rotate(float yaw, float roll)
    {
      // Repeat keeps each angle in [0, 360), so 350 plus 20 becomes 10.
      _yaw = Mathf.Repeat(_yaw + yaw, 360f);
      _roll = Mathf.Repeat(_roll + roll, 360f);
      ApplyTransform();
    }

    public void ResetView()
    {
      _yaw = DefaultYaw;
      _roll = DefaultRoll;
      ApplyTransform();
    }

    // Render immediately, but only spend GPU work when rebuilding or panning.
    public void Render(int width, int height)
    {
      if (_disposed || _mesh == null) return;
      // Sizes are clamped to 32..2048 before the texture is compared, so repeated out-of-range
      // requests do not recreate it each time.
      width = Mathf.Clamp(width, 32, 2048);
      height = Mathf.Clamp(height, 32, 2048);
      // A texture that lost its contents (IsCreated false) is rebuilt the same way as one with a
      // new size, and the forced dirty flag makes sure the fresh texture is drawn.
      if (_texture == null || !_texture.IsCreated() || _texture.width != width || _texture.height != height)
      {
        ReleaseTexture();
        _texture = new RenderTexture(width, height, depth: 24, RenderTextureFormat.ARGB32)
        {
          name = "Bannerlord weapon preview",
          hideFlags = HideFlags.HideAndDontSave,
          antiAliasing = 4
        };
        _texture.filterMode = FilterMode.Bilinear;
        _texture.wrapMode = TextureWrapMode.Clamp;
        if (!_texture.Create())
        {
          ReleaseTexture();
          // Ready reports false until a later Rebuild clears this message.
          Error = "The graphics device could not create the preview image.";
          return;
        }
        _camera.targetTexture = _texture;
        _dirty = true;
      }
      // When nothing is dirty, the texture keeps the last drawn frame.
      if (!_dirty) return;

      Frame((float)width / height);
      RenderTexture previous = RenderTexture.active;
      try
      {
        _root.SetActive(true);
        _camera.Render();
        _dirty = false;
      }
      finally
      {
        _root.SetActive(false);
        // Restoring the previously active render target keeps Camera.Render from leaving this
        // texture bound for other drawing.
        RenderTexture.active = previous;
      }
    }

    void Rebuild(Campaign campaign, WeaponClass weaponClass, IList<string> parts)
    {
      DestroyMesh();
      Error = "";
      // An invalid design leaves no mesh but also no Error. Callers can tell this case apart
      // through HasModel.
      if (parts == null || Smithing.DesignReason(weaponClass, parts).Length > 0)
        return;
      try
      {
        CraftedWeaponMesh.Geometry geometry = CraftedWeaponMesh.Build(weaponClass, parts);
        Material[] materials = CraftedWeaponTemplates.PreviewMaterials(campaign, weaponClass);
        if (materials == null || materials.Length == 0) materials = FallbackMaterials();
        for (int i = 0; i < materials.Length; i++)
          if (materials[i] == null) materials[i] = FallbackMaterials()[i == 0 && materials.Length > 1 ? 0 : (i > 0 && i == materials.Length - 1 ? 1 : 0)];

        // The matrix starts at all zeros. Each column below gives the model-space image of one
        // source axis. The default branch swaps x and y and flips z.
        Matrix4x4 axes = new Matrix4x4();
        if (Smithing.ClassDef(weaponClass).Family == WeaponFamily.Shield)
        {
          axes.SetColumn(0, new Vector4(1f, 0f, 0f, 0f));
          axes.SetColumn(1, new Vector4(0f, 1f, 0f, 0f));
          axes.SetColumn(2, new Vector4(0f, 0f, -1f, 0f));
        }
        else if (Smithing.ClassDef(weaponClass).Family == WeaponFamily.Crossbow)
        {
          axes.SetColumn(0, new Vector4(0f, 0f, 1f, 0f));
          axes.SetColumn(1, new Vector4(1f, 0f, 0f, 0f));
          axes.SetColumn(2, new Vector4(0f, -1f, 0f, 0f));
        }
        else
        {
          axes.SetColumn(0, new Vector4(0f, 1f, 0f, 0f));
          axes.SetColumn(1, new Vector4(1f, 0f, 0f, 0f));
          axes.SetColumn(2, new Vector4(0f, 0f, -1f, 0f));
        }
        // The translation is set to zero first, so the next MultiplyPoint3x4 returns only the
        // rotated bounds center.
        axes.SetColumn(3, new Vector4(0f, 0f, 0f, 1f));
        // Seeding the bounds with the first vertex rather than the origin keeps the origin out of
        // the box unless the geometry reaches it.
        Bounds p = new Bounds(geometry.Vertices.Count > 0 ? geometry.Vertices[0] : Vector3.zero, Vector3.zero);
        foreach (Vector3 v in geometry.Vertices) p.Encapsulate(v);
        Vector3 center = axes.MultiplyPoint3x4(p.center);
        // Translating by minus the rotated center puts the model's middle on the pivot, so
        // rotation spins it in place.
        axes.SetColumn(3, new Vector4(-center.x, -center.y, -center.z, 1f));
        _mesh = Smithing.IsArms(weaponClass)
          ? CraftedWeaponMesh.ToMesh(geometry, axes, materials.Length, CraftedWeaponMesh.SlotsByName(materials), "Forged weapon preview")
          : CraftedWeaponMesh.ToMesh(geometry, axes, materials.Length, "Forged weapon preview");
        _mesh.hideFlags = HideFlags.HideAndDontSave;
        // Duplicate points are removed because FitDistance tests every point against every turn.
        _points = geometry.Vertices.Select(v => axes.MultiplyPoint3x4(v)).Distinct().ToArray();
        _fitAspect = -1f;
        _filter.sharedMesh = _mesh;
        _renderer.sharedMaterials = materials;
        _renderer.enabled = true;
        ApplyTransform();
      }
      catch (Exception e)
      {
        DestroyMesh();
        Error = "Preview unavailable: " + e.Message;
        var plugin = BannerlordPlugin.Instance;
        // The full exception goes to the log, while Error keeps only the message for display.
        if (plugin != null) plugin.Log.LogWarning("[smithy] weapon preview failed: " + e);
      }
    }

    Material[] FallbackMaterials()
    {
      // Both fallback materials are created once and reused. Dispose destroys them, but materials
      // from PreviewMaterials are never destroyed here.
      if (_fallback != null) return _fallback;
      // Each shader name is tried in turn, so the fallbacks work even when Standard is absent.
      Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Unlit/Color");
      Material metal = new Material(shader) { name = "Weapon preview metal", hideFlags = HideFlags.HideAndDontSave, color = new Color(.72f, .74f, .78f) };
      Material wood = new Material(shader) { name = "Weapon preview wood", hideFlags = HideFlags.HideAndDontSave, color = new Color(.45f, .30f, .19f) };
      if (metal.HasProperty("_Metallic")) metal.SetFloat("_Metallic", .75f);
      if (metal.HasProperty("_Glossiness")) metal.SetFloat("_Glossiness", .55f);
      if (wood.HasProperty("_Glossiness")) wood.SetFloat("_Glossiness", .15f);
      _fallback = new[] { metal, wood };
      return _fallback;
    }

    void ApplyTransform()
    {
      _dirty = true;
      // The yaw and roll are composed in the same order as the turns in FitDistance.
      _pivot.localRotation = Quaternion.AngleAxis(_yaw, Vector3.up) * Quaternion.AngleAxis(_roll, Vector3.right);
    }

    void Frame(float aspect)
    {
      // Very narrow aspects are raised to 0.2 so the horizontal fit never collapses toward zero.
      aspect = Mathf.Max(.2f, aspect);
      // The distance is recomputed only when the aspect changes or after a rebuild resets
      // _fitAspect to -1. Plain rotation reuses the cached value.
      if (Math.Abs(aspect - _fitAspect) > .0001f)
      {
        _fitAspect = aspect;
        _distance = FitDistance(aspect);
      }
      _camera.aspect = aspect;
      _camera.transform.localPosition = new Vector3(0f, 0f, -_distance);
      _camera.transform.localRotation = Quaternion.identity;
      // The far plane grows with the distance so the parts of the model behind the pivot stay
      // inside the clip range.
      _camera.farClipPlane = _distance * 2f + 1f;
    }

    // Fit every model for all view directions in 15-degree steps, so turning it
    // never clips. Caching keeps ordinary pan repaints cheap.
    static Quaternion[] _turns;
    /// <summary>
    /// Uses 24 by 24, or 576, turns built once and shared by every instance.
    /// </summary>
    float FitDistance(float aspect)
    {
      if (_turns == null)
      {
        List<Quaternion> turns = new List<Quaternion>();
        for (int y = 0; y < 360; y += 15)
          for (int x = 0; x < 360; x += 15)
            turns.Add(Quaternion.AngleAxis(y, Vector3.up) * Quaternion.AngleAxis(x, Vector3.right));
        _turns = turns.ToArray();
      }
      // v is the half-height slope of the view, shrunk by Margin, so tan(9°)/1.12 is about 0.141.
      // h widens it by the aspect.
      float v = Mathf.Tan(FieldOfView * Mathf.Deg2Rad * .5f) / Margin;
      float h = v * aspect;
      float required = .05f;
      foreach (Quaternion turn in _turns)
      {
        foreach (Vector3 point in _points)
        {
          Vector3 p = turn * point;
          // The camera sits at -distance on z, so a point's depth is distance + p.z. It fits when
          // |p.y| <= v*(distance + p.z), which gives distance >= |p.y|/v - p.z. For example, point
          // (0, 0.5, 0) needs about 3.54.
          required = Mathf.Max(required, Mathf.Max(Mathf.Abs(p.x) / h, Mathf.Abs(p.y) / v) - p.z);
        }
      }
      // The result is never below 0.05, which is also what an empty point set returns.
      return required;
    }

    void DestroyMesh()
    {
      // The renderer and filter are checked before use because this also runs from Dispose.
      if (_renderer != null) _renderer.enabled = false;
      if (_filter != null) _filter.sharedMesh = null;
      if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
      _mesh = null;
      _points = new Vector3[0];
      _fitAspect = -1f;
      // Resetting the points and _fitAspect forces a fresh fit for the next model.
      _dirty = true;
    }

    void ReleaseTexture()
    {
      if (_camera != null) _camera.targetTexture = null;
      if (_texture != null)
      {
        // The GPU memory is released before the texture object is destroyed, after the camera lets
        // go of it.
        _texture.Release();
        UnityEngine.Object.Destroy(_texture);
      }
      _texture = null;
    }

    public void Dispose()
    {
      // Repeated calls do nothing, and Show and Render also stop once this flag is set.
      if (_disposed) return;
      _disposed = true;
      DestroyMesh();
      ReleaseTexture();
      if (_fallback != null)
        foreach (Material material in _fallback) if (material != null) UnityEngine.Object.Destroy(material);
      _fallback = null;
      // Destroying the root also destroys the pivot, model, camera and lights parented under it.
      if (_root != null) UnityEngine.Object.Destroy(_root);
    }
  }
}
