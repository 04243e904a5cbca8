// Stand-in for the Unity engine (UnityEngine objects): Object, GameObject, Component, Transform, Behaviour, ScriptableObject, HideFlags, PrimitiveType, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>Base of everything the engine owns. Destroyed objects compare equal to null, as in Unity.</summary>
    public class Object
    {
        static int _nextId;
        static readonly List<WeakReference<Object>> _all = new List<WeakReference<Object>>();
        int _id;
        string _name;
        internal bool _destroyed;
        public HideFlags hideFlags;

        public Object() { _id = --_nextId * 2; lock (_all) { if (_all.Count > 4096 && (_all.Count & 1023) == 0) _all.RemoveAll(w => !w.TryGetTarget(out var o) || o._destroyed); _all.Add(new WeakReference<Object>(this)); } }
        internal void ResetIdentity() { _id = --_nextId * 2; _destroyed = false; lock (_all) _all.Add(new WeakReference<Object>(this)); }
        public virtual string name { get => _name ?? ""; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object o) => o is Object x ? x == this : o == null && _destroyed;
        static bool IsNull(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && (object)a == b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Every object that is alive (not destroyed and still referenced).</summary>
        internal static List<Object> LiveObjects()
        {
            var list = new List<Object>();
            lock (_all) foreach (var w in _all) if (w.TryGetTarget(out var o) && !o._destroyed) list.Add(o);
            return list;
        }

        // Destruction: Destroy waits for the end of the frame (or t seconds), DestroyImmediate acts now.
        internal static readonly List<(Object obj, float at)> PendingDestroy = new List<(Object, float)>();
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) PendingDestroy.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, so any non-null object is
        /// destroyed. Unity refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj) obj.DestroyNow(); }
        internal virtual void DestroyNow() => _destroyed = true;
        /// <summary>Carries out the Destroy calls that are due; the frame loop calls it at the end of each frame.</summary>
        public static void FlushDestroyed()
        {
            var due = PendingDestroy.Where(p => p.at <= Time.time).ToList();
            PendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) if (p.obj) p.obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity applies DontDestroyOnLoad only to a root GameObject or a component on one, and
            // otherwise just warns. This stub instead moves the whole root of the target's
            // hierarchy to the don't-destroy scene.
            if (go) go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyOnLoadHandle);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // This is a shallow copy, so arrays, lists and other reference fields stay shared
                // between the original and the clone. Unity's Instantiate gives the clone its own
                // copies of serialized arrays and lists.
                var copy = (Object)original.MemberwiseClone();
                copy.ResetIdentity(); copy._name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = srcGo.CopyTree(map);
            root.name = srcGo.name + "(Clone)";
            foreach (var o in map.Values) if (o is Component c) Remap(c, map);
            var t = root.transform;
            Vector3 p = srcGo.transform.position; Quaternion q = srcGo.transform.rotation;
            if (pose.HasValue) (p, q) = pose.Value;
            if (parent != null)
            {
                if (worldStays || pose.HasValue) { t.SetParent(parent, false); t.position = p; t.rotation = q; }
                else t.SetParent(parent, false);
            }
            else { t.localPosition = p; t.localRotation = q; }
            root.AwakeTree();
            return original is GameObject ? root : map[original];
        }

        // References between members of the copied tree are pointed at the copies, as Unity does.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string) || f.IsLiteral) continue;
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var n)) copy.SetValue(n, i);
                        f.SetValue(c, copy);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) copy.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                        f.SetValue(c, copy);
                    }
                }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (var c in go.Components)
                    if (type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) list.Add(c);
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
                list.AddRange(LiveObjects().Where(o => type.IsInstanceOfType(o) && !(o is GameObject) && !(o is Component)));
            return list.ToArray();
        }
    }

    /// <summary>Plain data assets made with CreateInstance.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake"); Messages.Send(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        internal int SceneHandle;
        public int layer;
        /// <summary>
        /// This is a plain field here, so any string is accepted. Unity's tag setter throws for a
        /// tag that is not defined in the project.
        /// </summary>
        public string tag = "Untagged";
        public bool isStatic;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            SceneHandle = SceneManager.GetActiveScene().handle;
            All.Add(this);
            Attach(new Transform());
            foreach (var t in components) AddComponent(t);
        }
        GameObject(bool bare) { All.Add(this); }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public Scene scene => new Scene(transform.root.gameObject.SceneHandle);
        internal void MoveToScene(int handle) { SceneHandle = handle; }
        public bool activeSelf => _active;
        /// <summary>False for assets (prefabs the host registered with Resources.Register), as they are in no scene.</summary>
        public bool activeInHierarchy => !_destroyed && _active && (transform.parent == null ? SceneHandle != 0 : transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            var was = activeInHierarchy;
            var live = was ? LiveBehaviours() : null;
            _active = value;
            if (!was && activeInHierarchy) AwakeTree();
            else if (was) foreach (var b in live) Messages.Send(b, "OnDisable");
        }

        /// <summary>The behaviours under this object that are awake, enabled and active now.</summary>
        internal List<Behaviour> LiveBehaviours() => transform.SelfAndDescendants(false).SelectMany(t => t.gameObject.Components.OfType<Behaviour>()).Where(b => b.Awoken && b.enabled).ToList();

        /// <summary>Sends Awake (first time) and OnEnable to the behaviours under this object that are now active.</summary>
        internal void AwakeTree()
        {
            foreach (var t in transform.SelfAndDescendants().ToList())
                if (t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Components.ToList()) c.Activate();
        }

        T Attach<T>(T c) where T : Component { c.gameObject = this; Components.Add(c); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => !c._destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => Components.Where(c => !c._destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (var go in All.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    var path = name.TrimStart('/'); var first = path.Split('/')[0];
                    if (go.transform.parent == null && go.name == first)
                    {
                        var rest = path.Substring(first.Length).TrimStart('/');
                        var hit = rest.Length == 0 ? go.transform : go.transform.Find(rest);
                        if (hit != null && hit.gameObject.activeInHierarchy) return hit.gameObject;
                    }
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = name, layer = layer, tag = tag, isStatic = isStatic, _active = _active, hideFlags = hideFlags, SceneHandle = SceneManager.GetActiveScene().handle };
            map[this] = copy;
            foreach (var c in Components)
            {
                if (c._destroyed) continue;
                var n = c.CloneFor(copy);
                map[c] = n;
            }
            foreach (var child in transform.Children.ToList())
            {
                var cc = child.gameObject.CopyTree(map);
                cc.transform.ParentRaw = copy.transform; copy.transform.Children.Add(cc.transform);
            }
            return copy;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var b in LiveBehaviours()) Messages.Send(b, "OnDisable");
            foreach (var t in transform.SelfAndDescendants(true).Reverse().ToList())
            {
                foreach (var c in t.gameObject.Components.ToList()) if (!c._destroyed) { if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.Awoken) Messages.Send(mb, "OnDestroy"); } c._destroyed = true; }
                t.gameObject._destroyed = true;
                All.Remove(t.gameObject);
            }
            transform.parent?.Children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal virtual void Activate() { }
        internal virtual Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.ResetIdentity(); c.gameObject = owner; owner.Components.Add(c);
            return c;
        }
        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // Unity refuses to destroy a Transform on its own and reports an error. This stub
            // destroys the whole GameObject instead.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b && b.Awoken && b.enabled && gameObject.activeInHierarchy) Messages.Send(b, "OnDisable");
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.Awoken) Messages.Send(mb, "OnDestroy"); }
            _destroyed = true; gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool Awoken;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!gameObject.activeInHierarchy || !Awoken) { if (value && gameObject.activeInHierarchy) Activate(); return; }
                Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !_destroyed && _enabled && gameObject.activeInHierarchy;
        internal override void Activate()
        {
            if (!Awoken) { Awoken = true; Messages.Send(this, "Awake"); }
            if (_enabled && !_destroyed && gameObject.activeInHierarchy) Messages.Send(this, "OnEnable");
        }
        internal override Component CloneFor(GameObject owner) { var c = (Behaviour)base.CloneFor(owner); c.Awoken = false; if (c is MonoBehaviour m) m.Started = false; return c; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform ParentRaw;
        internal List<Transform> Children = new List<Transform>();
        Vector3 _lp, _ls = Vector3.one;
        Quaternion _lr = Quaternion.identity;

        internal override Component CloneFor(GameObject owner) { var t = (Transform)base.CloneFor(owner); t.ParentRaw = null; t.Children = new List<Transform>(); return t; }
        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive = true)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in Children.ToList()) foreach (var d in c.SelfAndDescendants(includeInactive)) yield return d;
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 position
        {
            get => ParentRaw == null ? _lp : ParentRaw.TransformPoint(_lp);
            set => _lp = ParentRaw == null ? value : ParentRaw.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => ParentRaw == null ? _lr : ParentRaw.rotation * _lr;
            set => _lr = ParentRaw == null ? value : Quaternion.Inverse(ParentRaw.rotation) * value;
        }
        public Vector3 lossyScale => ParentRaw == null ? _ls : Vector3.Scale(ParentRaw.lossyScale, _ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => ParentRaw == null ? Matrix4x4.TRS(_lp, _lr, _ls) : ParentRaw.localToWorldMatrix * Matrix4x4.TRS(_lp, _lr, _ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) { var w = _lr * Vector3.Scale(_ls, p) + _lp; return ParentRaw == null ? w : ParentRaw.TransformPoint(w); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (ParentRaw != null) p = ParentRaw.InverseTransformPoint(p);
            var v = Quaternion.Inverse(_lr) * (p - _lp);
            return new Vector3(Div(v.x, _ls.x), Div(v.y, _ls.y), Div(v.z, _ls.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform parent { get => ParentRaw; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.ParentRaw != null) t = t.ParentRaw; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            var scene = root.gameObject.SceneHandle;
            ParentRaw?.Children.Remove(this);
            ParentRaw = p;
            p?.Children.Add(this);
            if (p == null) gameObject.MoveToScene(scene);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null) { var s = p.lossyScale; _ls = new Vector3(Div(ws.x, s.x), Div(ws.y, s.y), Div(ws.z, s.z)); } else _ls = ws;
            }
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.ParentRaw) if (t == p) return true; return false; }
        public int GetSiblingIndex() => ParentRaw == null ? 0 : ParentRaw.Children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (ParentRaw == null) return;
            var list = ParentRaw.Children; list.Remove(this); list.Insert(Math.Max(0, Math.Min(i, list.Count)), this);
        }
        /// <summary>Finds a descendant by name or by a path of names ("a/b/c").</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    /// <summary>Calls Unity's messages (Awake, Start, Update, OnGUI...) by name, public or not, as the engine does.</summary>
    public static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();
        public static MethodInfo Find(Type type, string name, Type arg = null)
        {
            if (Cache.TryGetValue((type, name + arg), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arg == null ? Type.EmptyTypes : new[] { arg }, null);
            return Cache[(type, name + arg)] = m;
        }
        /// <summary>Calls the message if the object has it (with the argument, when the method takes one); an exception is logged, not thrown, as in Unity.</summary>
        public static bool Send(object target, string name, object arg = null)
        {
            var m = arg == null ? Find(target.GetType(), name) : Find(target.GetType(), name, arg.GetType()) ?? Find(target.GetType(), name);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            return true;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
        /// <summary>Assets the host has put under a Resources path with <see cref="Register"/>.</summary>
        static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        /// <summary>Makes an object an asset that Load finds; a GameObject leaves its scene and becomes a prefab (inactive in hierarchy, found only by FindObjectsOfTypeAll, live again in its Instantiate copies).</summary>
        public static void Register(string path, Object asset)
        {
            Assets[path] = asset;
            if (asset is GameObject go && go.transform.parent == null)
            {
                foreach (var b in go.LiveBehaviours()) Messages.Send(b, "OnDisable");
                go.MoveToScene(0);
            }
        }
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var o) ? o as T : null;
        public static Object Load(string path) => Assets.TryGetValue(path, out var o) ? o : null;
    }
}
