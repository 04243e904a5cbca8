// Stand-in for the Unity engine (UnityEngine runtime): MonoBehaviour and coroutines, yield instructions, Time, Application, Debug, scenes, and the frame loop the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inside it) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        internal object Wait;
        internal float WaitUntilTime;
        internal bool Done;
        int _frame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Root = routine; Stack.Push(routine); }

        /// <summary>Advances the coroutine if what it waits for is over; <paramref name="phase"/> is the yield kind being served (null for the Update pass).</summary>
        internal void Step(Type phase)
        {
            if (Done) return;
            switch (Wait)
            {
                case WaitForSeconds _ when Time.time < WaitUntilTime: return;
                case WaitForEndOfFrame _ when phase != typeof(WaitForEndOfFrame): return;
                case WaitForFixedUpdate _ when phase != typeof(WaitForFixedUpdate): return;
                case Coroutine c when !c.Done: return;
                case AsyncOperation op when !op.isDone: return;
            }
            if (phase != null && !(Wait is WaitForEndOfFrame || Wait is WaitForFixedUpdate)) return;
            if (phase == null && _frame == Time.frameCount && Stack.Count > 0) return;
            _frame = Time.frameCount;
            Wait = null;
            while (Stack.Count > 0)
            {
                var top = Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Done = true; Stack.Clear(); return; }
                if (!more) { Stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { Stack.Push(nested); continue; }
                if (y is CustomYieldInstruction cy) { if (!cy.keepWaiting) continue; Stack.Push(cy); return; }
                Wait = y;
                if (y is WaitForSeconds w) WaitUntilTime = Time.time + w.Seconds;
                return;
            }
            Done = true;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal bool Started;
        public bool useGUILayout = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            c.Step(null);
            if (!c.Done) Running.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; Running.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Running.Where(c => c.Owner == this && c.Root == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in Running.Where(c => c.Owner == this).ToList()) StopCoroutine(c); }

    }

    /// <summary>
    /// The engine's frame loop, for the host to drive: <see cref="Frame"/> runs one whole frame, or the host
    /// calls the steps itself (Time.Advance, Send("Update"), RunCoroutines, GUI passes, Object.FlushDestroyed, Input.EndFrame).
    /// </summary>
    public static class PlayerLoop
    {
        static float _fixedDebt;

        /// <summary>Live, active and enabled behaviours in creation order.</summary>
        public static List<MonoBehaviour> Behaviours() =>
            GameObject.All.ToArray().SelectMany(g => g.Components.OfType<MonoBehaviour>()).Where(b => b.isActiveAndEnabled && b.Awoken).ToList();

        /// <summary>Calls a message on every live behaviour; Start goes out first to any behaviour that has not had it.</summary>
        public static void Send(string message)
        {
            foreach (var b in Behaviours())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.Started) { b.Started = true; Messages.Send(b, "Start"); if (!b.isActiveAndEnabled) continue; }
                Messages.Send(b, message);
            }
        }

        /// <summary>Steps coroutines after Update (phase null), after FixedUpdate (typeof(WaitForFixedUpdate)) or at the frame's end (typeof(WaitForEndOfFrame)).</summary>
        public static void RunCoroutines(Type phase = null)
        {
            foreach (var c in MonoBehaviour.Running.ToList())
            {
                if (c.Done || !c.Owner || !c.Owner.gameObject.activeInHierarchy) { MonoBehaviour.Running.Remove(c); continue; }
                c.Step(phase);
                if (c.Done) MonoBehaviour.Running.Remove(c);
            }
        }

        /// <summary>Sends one IMGUI event to every OnGUI: Event.current is set, the GUI state reset per behaviour.</summary>
        public static void OnGUI(Event e)
        {
            GUI.BeginEvent(e);
            foreach (var b in Behaviours())
            {
                if (Messages.Find(b.GetType(), "OnGUI") == null) continue;
                GUI.ResetState();
                Messages.Send(b, "OnGUI");
            }
            GUI.EndEvent();
        }

        /// <summary>
        /// One whole frame of <paramref name="dt"/> seconds: time, Start, FixedUpdate (as many as fit), Update,
        /// coroutines, LateUpdate, OnGUI (Layout and each queued input event, then Layout and Repaint), end-of-frame
        /// coroutines, pending Destroy calls, and the input's per-frame flags.
        /// </summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            _fixedDebt += Time.deltaTime;
            while (_fixedDebt >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0)
            {
                _fixedDebt -= Time.fixedDeltaTime;
                Time.InFixed = true;
                Send("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                RunCoroutines(typeof(WaitForFixedUpdate));
                Time.InFixed = false;
            }
            Send("Update");
            RunCoroutines();
            Send("LateUpdate");
            foreach (var e in Input.TakeEvents()) { OnGUI(new Event { type = EventType.Layout, mousePosition = e.mousePosition }); OnGUI(e); }
            var mouse = Input.GuiMouse;
            OnGUI(new Event { type = EventType.Layout, mousePosition = mouse });
            OnGUI(new Event { type = EventType.Repaint, mousePosition = mouse });
            RunCoroutines(typeof(WaitForEndOfFrame));
            Object.FlushDestroyed();
            SceneManager.FinishLoads();
            Input.EndFrame();
        }
    }

    /// <summary>Engine time; the host moves it on with <see cref="Advance"/> once a frame.</summary>
    public static class Time
    {
        internal static bool InFixed;
        static float _dt, _udt, _time, _utime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float deltaTime => InFixed ? fixedDeltaTime : _dt;
        public static float unscaledDeltaTime => _udt;
        public static float time => _time;
        public static float unscaledTime => _utime;
        public static float realtimeSinceStartup => _utime;
        public static int frameCount { get; private set; }
        /// <summary>Starts a new frame that is <paramref name="unscaledDt"/> seconds after the last.</summary>
        public static void Advance(float unscaledDt)
        {
            _udt = unscaledDt; _utime += unscaledDt;
            _dt = Math.Min(unscaledDt, maximumDeltaTime) * timeScale; _time += _dt;
            frameCount++;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        static string _dataPath;
        public static bool isPlaying => true;
        public static string unityVersion => "2021.3.0f1";
        /// <summary>The game's data folder; the host may set it before the plug-in loads.</summary>
        public static string dataPath { get => _dataPath ?? Path.Combine(AppContext.BaseDirectory, "Game_Data"); set => _dataPath = value; }
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");
        /// <summary>Set by Quit; the host ends its loop when it sees it.</summary>
        public static bool QuitRequested { get; private set; }
        public static event Action quitting;
        public static void Quit() { if (QuitRequested) return; QuitRequested = true; quitting?.Invoke(); }
        /// <summary>URLs the plug-in asked to open, for the host to show.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) { OpenedUrls.Add(url); Debug.Log("[OpenURL] " + url); }
    }

    public static class Debug
    {
        static void Write(LogType type, object message, Object context = null)
        {
            var text = message?.ToString() ?? "Null";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception ex) => Write(LogType.Exception, ex);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (var l in _listeners.ToList()) l(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        public int handle => _handle;
        public string name => SceneManager.Info(_handle)?.Name;
        public int buildIndex => SceneManager.Info(_handle)?.BuildIndex ?? -1;
        public bool IsValid() => SceneManager.Info(_handle) != null;
        public GameObject[] GetRootGameObjects() { var h = _handle; return GameObject.All.Where(g => !g._destroyed && g.transform.parent == null && g.SceneHandle == h).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public bool Equals(Scene o) => _handle == o._handle;
        public override bool Equals(object o) => o is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    /// <summary>
    /// Scenes by name. The host sets the build list with <see cref="SetBuildScenes"/> and fills each loaded scene
    /// from <see cref="SceneBuilder"/>, which is called with the new scene active.
    /// </summary>
    public static class SceneManager
    {
        internal sealed class SceneInfo { public string Name, Path; public int BuildIndex; public bool Loaded; }
        static readonly Dictionary<int, SceneInfo> Scenes = new Dictionary<int, SceneInfo>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> Pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        static string[] _build = { "Main" };
        static int _nextHandle = 1, _active;
        internal const int DontDestroyOnLoadHandle = -1;
        public static Action<Scene> SceneBuilder;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager()
        {
            Scenes[DontDestroyOnLoadHandle] = new SceneInfo { Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true };
            _active = NewScene(_build[0], 0);
        }
        static int NewScene(string name, int index) { var h = _nextHandle++; Scenes[h] = new SceneInfo { Name = name, Path = "Assets/Scenes/" + name + ".unity", BuildIndex = index, Loaded = true }; return h; }
        internal static SceneInfo Info(int handle) => Scenes.TryGetValue(handle, out var i) ? i : null;

        /// <summary>The scenes in build order; the first is the one that is open at start.</summary>
        public static void SetBuildScenes(params string[] names)
        {
            _build = names;
            var first = Scenes[_active];
            first.Name = names[0]; first.Path = "Assets/Scenes/" + names[0] + ".unity"; first.BuildIndex = 0;
        }
        public static Scene GetActiveScene() => new Scene(_active);

        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode) => Pending.Add((name, mode, new AsyncOperation()));
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode) { var op = new AsyncOperation(); Pending.Add((name, mode, op)); return op; }

        /// <summary>Carries out the loads asked for this frame (the frame loop calls it at the frame's end, as Unity does).</summary>
        public static void FinishLoads()
        {
            while (Pending.Count > 0)
            {
                var (name, mode, op) = Pending[0]; Pending.RemoveAt(0);
                var index = Array.IndexOf(_build, name);
                if (index < 0) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings."); continue; }
                if (mode == LoadSceneMode.Single)
                {
                    foreach (var kv in Scenes.Where(s => s.Key != DontDestroyOnLoadHandle && s.Value.Loaded).ToList())
                    {
                        foreach (var go in new Scene(kv.Key).GetRootGameObjects()) go.DestroyNow();
                        kv.Value.Loaded = false;
                    }
                }
                var scene = new Scene(NewScene(name, index));
                if (mode == LoadSceneMode.Single) _active = scene.handle;
                var keep = _active; _active = scene.handle;
                SceneBuilder?.Invoke(scene);
                _active = keep;
                sceneLoaded?.Invoke(scene, mode);
                op.isDone = true;
            }
        }
    }
}
