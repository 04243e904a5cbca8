// Stand-in for the Unity engine (UnityEngine input): KeyCode, Input (fed by the host), Event and EventType, Screen, Cursor.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ContextClick = 16
    }

    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    /// <summary>
    /// Keyboard and mouse state. The host feeds it (FeedKey, FeedText, FeedMouseMove, FeedMouseButton, FeedScroll)
    /// before a frame; each feed also queues the matching IMGUI event, and <see cref="EndFrame"/> clears the per-frame flags.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        static readonly List<Event> Queue = new List<Event>();
        static Vector3 _mouse;
        static Vector2 _scroll;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => Down.Count > 0;
        /// <summary>Mouse position in pixels, origin at the bottom left, as in Unity.</summary>
        public static Vector3 mousePosition => _mouse;
        public static Vector2 mouseScrollDelta => _scroll;
        /// <summary>The mouse in IMGUI screen space (origin top left).</summary>
        internal static Vector2 GuiMouse => new Vector2(_mouse.x, Screen.height - _mouse.y);

        static EventModifiers Mods =>
            (Held.Contains(KeyCode.LeftShift) || Held.Contains(KeyCode.RightShift) ? EventModifiers.Shift : 0) |
            (Held.Contains(KeyCode.LeftControl) || Held.Contains(KeyCode.RightControl) ? EventModifiers.Control : 0) |
            (Held.Contains(KeyCode.LeftAlt) || Held.Contains(KeyCode.RightAlt) ? EventModifiers.Alt : 0);
        static void Enqueue(Event e) { e.modifiers = Mods; e.mousePosition = GuiMouse; Queue.Add(e); }

        /// <summary>Presses or releases a key; a press queues a KeyDown event carrying the key's character.</summary>
        public static void FeedKey(KeyCode key, bool down)
        {
            if (down) { if (Held.Add(key)) Down.Add(key); }
            else if (Held.Remove(key)) Up.Add(key);
            if (key >= KeyCode.Mouse0) return;
            Enqueue(new Event { type = down ? EventType.KeyDown : EventType.KeyUp, keyCode = key, character = down ? CharOf(key) : '\0' });
        }
        static char CharOf(KeyCode k)
        {
            bool shift = Held.Contains(KeyCode.LeftShift) || Held.Contains(KeyCode.RightShift);
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)(shift ? 'A' + (k - KeyCode.A) : (int)k);
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k == KeyCode.Space) return (char)k;
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            return k == KeyCode.Return || k == KeyCode.KeypadEnter ? '\n' : '\0';
        }
        /// <summary>Types text: one KeyDown event per character (keyCode None), as Unity sends for text input.</summary>
        public static void FeedText(string text)
        {
            foreach (var ch in text) Enqueue(new Event { type = EventType.KeyDown, keyCode = KeyCode.None, character = ch });
        }
        /// <summary>Moves the mouse to a point in IMGUI screen space (origin top left); queues MouseDrag (with the held button) while a button is held, else MouseMove.</summary>
        public static void FeedMouseMove(Vector2 guiPoint)
        {
            var old = GuiMouse;
            _mouse = new Vector3(guiPoint.x, Screen.height - guiPoint.y, 0);
            int held = Held.Contains(KeyCode.Mouse0) ? 0 : Held.Contains(KeyCode.Mouse1) ? 1 : Held.Contains(KeyCode.Mouse2) ? 2 : -1;
            Enqueue(new Event { type = held >= 0 ? EventType.MouseDrag : EventType.MouseMove, button = Math.Max(held, 0), delta = guiPoint - old });
        }
        /// <summary>Presses or releases a mouse button where the mouse is; queues MouseDown/MouseUp.</summary>
        public static void FeedMouseButton(int button, bool down)
        {
            FeedKey(KeyCode.Mouse0 + button, down);
            Enqueue(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = button, clickCount = 1 });
        }
        /// <summary>Turns the wheel: Input.mouseScrollDelta gets <paramref name="delta"/>, IMGUI a ScrollWheel event (y down = positive, as Unity).</summary>
        public static void FeedScroll(Vector2 delta)
        {
            _scroll += delta;
            Enqueue(new Event { type = EventType.ScrollWheel, delta = new Vector2(delta.x, -delta.y) * 3f });
        }
        /// <summary>The IMGUI events fed since the last call, in order.</summary>
        public static List<Event> TakeEvents() { var list = new List<Event>(Queue); Queue.Clear(); return list; }
        /// <summary>Clears this frame's key-down/up flags and scroll.</summary>
        public static void EndFrame() { Down.Clear(); Up.Clear(); _scroll = Vector2.zero; }
    }

    public sealed class Event
    {
        Vector2 _mouse;
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public int button, clickCount;
        public Vector2 delta;
        public EventModifiers modifiers;
        /// <summary>The event being handled by OnGUI.</summary>
        public static Event current { get; set; }
        /// <summary>In the coordinates of the current group or scroll view, as in Unity; set in screen space.</summary>
        public Vector2 mousePosition
        {
            get => this == current && GUI.InPass ? GUI.ScreenToLocal(_mouse, IsMouse) : _mouse;
            set => _mouse = value;
        }
        internal Vector2 ScreenMouse => _mouse;
        bool IsMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove || type == EventType.ScrollWheel;
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        /// <summary>The type as one control sees it: mouse events go to the hot control only, key events to the focused one.</summary>
        public EventType GetTypeForControl(int controlID)
        {
            if (IsMouse && type != EventType.ScrollWheel)
            {
                if (!GUI.enabled) return EventType.Ignore;
                if (GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID) return EventType.Ignore;
            }
            if ((type == EventType.KeyDown || type == EventType.KeyUp) && GUIUtility.keyboardControl != 0 && GUIUtility.keyboardControl != controlID) return EventType.Ignore;
            return type;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        /// <summary>Sets the window size (the host calls it to choose the screen the plug-in draws on).</summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
