// Stand-in for the Unity engine (UnityEngine IMGUI): GUI, GUIUtility, GUIStyle, GUIContent, GUISkin. Controls answer events as Unity's do, and what a Repaint draws is recorded in GUI.Drawn for the host to print.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    /// <summary>One thing drawn during a Repaint: kind (Label, Button, TextField, Box, Texture), text, tooltip and its rect on screen.</summary>
    public sealed class GUIDrawn
    {
        public string Kind, Text, Tooltip;
        public Rect Rect;
        public bool Enabled;
        public int Id;
        public override string ToString() =>
            Kind + " \"" + Text + "\"" + (string.IsNullOrEmpty(Tooltip) ? "" : " [" + Tooltip + "]") + (Enabled ? "" : " (disabled)") +
            string.Format(System.Globalization.CultureInfo.InvariantCulture, " at {0:0},{1:0} {2:0}x{3:0}", Rect.x, Rect.y, Rect.width, Rect.height);
    }

    public static class GUI
    {
        struct Clip { public Rect Area; public Vector2 Offset; }
        static readonly Stack<Clip> Clips = new Stack<Clip>();
        static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        static string _nextName, _focusName;
        static GUISkin _skin;
        internal static bool InPass;
        internal static int NextId;

        /// <summary>What the last Repaint drew, in drawing order; cleared when a Repaint starts.</summary>
        public static readonly List<GUIDrawn> Drawn = new List<GUIDrawn>();
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true, changed;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static string tooltip = "";
        public static GUISkin skin { get => _skin ??= new GUISkin(); set => _skin = value; }

        internal static void BeginEvent(Event e)
        {
            Event.current = e; InPass = true; NextId = 0; tooltip = "";
            if (e.type == EventType.Repaint) Drawn.Clear();
        }
        internal static void ResetState()
        {
            Clips.Clear(); matrix = Matrix4x4.identity; color = backgroundColor = contentColor = Color.white; enabled = true; changed = false;
        }
        internal static void EndEvent()
        {
            var e = Event.current;
            if (e.type == EventType.MouseUp) GUIUtility.hotControl = 0;
            InPass = false; Clips.Clear(); Event.current = null;
        }

        // Coordinates: local (inside groups and scroll views) -> GUI space (+ clip offsets) -> screen (GUI.matrix).
        static Vector2 Offset => Clips.Count > 0 ? Clips.Peek().Offset : Vector2.zero;
        internal static Vector2 ScreenToLocal(Vector2 screen, bool mouseEvent)
        {
            var p = (Vector2)matrix.inverse.MultiplyPoint3x4(screen);
            if (mouseEvent && Clips.Count > 0 && !Clips.Peek().Area.Contains(p)) return new Vector2(-10000, -10000);
            return p - Offset;
        }
        static Rect ToGui(Rect local) => new Rect(local.x + Offset.x, local.y + Offset.y, local.width, local.height);
        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin);
            return Rect.MinMaxRect(x0, y0, Math.Max(x0, Math.Min(a.xMax, b.xMax)), Math.Max(y0, Math.Min(a.yMax, b.yMax)));
        }
        /// <summary>A GUI-space rect on screen: the box around its corners under GUI.matrix.</summary>
        static Rect GuiToScreen(Rect g)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var p = matrix.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? g.xMin : g.xMax, (i & 2) == 0 ? g.yMin : g.yMax));
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }
        internal static Vector2 LocalToScreen(Vector2 p) => GuiToScreen(ToGui(new Rect(p.x, p.y, 0, 0))).position;
        static void PushClip(Rect local, Vector2 scroll)
        {
            var area = ToGui(local);
            if (Clips.Count > 0) area = Intersect(area, Clips.Peek().Area);
            Clips.Push(new Clip { Area = area, Offset = ToGui(local).position - scroll });
        }
        /// <summary>Notes a control drawn by a Repaint, with the part of it that its groups and scroll views leave visible.</summary>
        static void Record(string kind, Rect r, GUIContent c, int id)
        {
            if (Event.current?.type != EventType.Repaint) return;
            var g = ToGui(r);
            if (Clips.Count > 0) { g = Intersect(g, Clips.Peek().Area); if (g.width <= 0 || g.height <= 0) return; }
            Drawn.Add(new GUIDrawn { Kind = kind, Text = c?.text ?? "", Tooltip = c?.tooltip ?? "", Rect = GuiToScreen(g), Enabled = enabled, Id = id });
        }
        static void Hover(Rect r, GUIContent c)
        {
            if (c != null && !string.IsNullOrEmpty(c.tooltip) && Event.current != null && r.Contains(Event.current.mousePosition)) tooltip = c.tooltip;
        }
        static GUIContent C(string text) => new GUIContent(text);
        static GUIContent C(Texture image) => new GUIContent(image);

        public static void Label(Rect r, string text) => Label(r, C(text), skin.label);
        public static void Label(Rect r, string text, GUIStyle style) => Label(r, C(text), style);
        public static void Label(Rect r, Texture image) => Label(r, C(image), skin.label);
        public static void Label(Rect r, GUIContent content) => Label(r, content, skin.label);
        /// <summary>
        /// The style is not used, so its font, padding and alignment never reach the record and the
        /// whole rect is noted, whereas Unity draws the content with the style.
        /// </summary>
        public static void Label(Rect r, GUIContent content, GUIStyle style) { Hover(r, content); Record(content?.image != null && string.IsNullOrEmpty(content.text) ? "Image" : "Label", r, content, 0); }
        public static void Box(Rect r, string text) => Box(r, C(text), skin.box);
        public static void Box(Rect r, string text, GUIStyle style) => Box(r, C(text), style);
        public static void Box(Rect r, GUIContent content) => Box(r, content, skin.box);
        public static void Box(Rect r, GUIContent content, GUIStyle style) { Hover(r, content); Record("Box", r, content, 0); }

        public static bool Button(Rect r, string text) => Button(r, C(text), skin.button);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, C(text), style);
        public static bool Button(Rect r, Texture image) => Button(r, C(image), skin.button);
        public static bool Button(Rect r, Texture image, GUIStyle style) => Button(r, C(image), style);
        public static bool Button(Rect r, GUIContent content) => Button(r, content, skin.button);
        /// <summary>True on the MouseUp that ends a press that began on this button, as Unity's.</summary>
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            // The style argument is ignored here, unlike Unity, which draws the button with it and
            // with its hover and active states.
            var id = GUIUtility.GetControlID(FocusType.Passive, r);
            var e = Event.current;
            Hover(r, content);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (r.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0; e.Use();
                        if (r.Contains(e.mousePosition)) { changed = true; return true; }
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.Repaint:
                    Record("Button", r, content, id);
                    break;
            }
            return false;
        }


        public static string TextField(Rect r, string text) => TextField(r, text, -1, skin.textField);
        public static string TextField(Rect r, string text, int maxLength) => TextField(r, text, maxLength, skin.textField);
        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text, -1, style);
        /// <summary>Takes focus on MouseDown; while focused, KeyDown characters are appended and Backspace deletes.</summary>
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            var id = GUIUtility.GetControlID(FocusType.Keyboard, r);
            if (_nextName != null) { Names[id] = _nextName; if (_focusName == _nextName) { GUIUtility.keyboardControl = id; _focusName = null; } _nextName = null; }
            else Names.Remove(id);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (r.Contains(e.mousePosition)) { GUIUtility.hotControl = id; GUIUtility.keyboardControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                // Only two edits are modelled: appending a printable character and deleting the
                // last one with Backspace. There is no caret, selection, Delete, arrow keys or
                // clipboard, unlike Unity's TextField, and the style is ignored.
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id || !enabled) break;
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); changed = true; e.Use(); }
                    else if (e.character >= ' ' && e.character != 127)
                    {
                        if (maxLength < 0 || text.Length < maxLength) { text += e.character; changed = true; }
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Record("TextField", r, C(text), id);
                    break;
            }
            return text;
        }

        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => Names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";
        public static void FocusControl(string name)
        {
            foreach (var kv in Names) if (kv.Value == name) { GUIUtility.keyboardControl = kv.Key; return; }
            GUIUtility.keyboardControl = 0; _focusName = name;
        }

        public static void DrawTexture(Rect r, Texture image) => DrawTexture(r, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode) => DrawTexture(r, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(r, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// Scale mode, alpha blending and aspect are ignored, and the whole rect is recorded with
        /// the texture's name as text. Unity's ScaleToFit and ScaleAndCrop draw inside that rect or
        /// cropped to it.
        /// </summary>
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => Record("Texture", r, new GUIContent(image?.name ?? ""), 0);
        /// <summary>
        /// Colour, border width and border radius are ignored as well, while Unity tints the
        /// texture and draws the border and rounded corners from them.
        /// </summary>
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => Record("Texture", r, new GUIContent(image?.name ?? ""), 0);
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) => Record("Texture", r, new GUIContent(image?.name ?? ""), 0);
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) => Record("Texture", r, new GUIContent(image?.name ?? ""), 0);

        public static void BeginGroup(Rect r) => PushClip(r, Vector2.zero);
        /// <summary>
        /// The style is ignored, while Unity draws it as the group's background.
        /// </summary>
        public static void BeginGroup(Rect r, GUIStyle style) => PushClip(r, Vector2.zero);
        public static void EndGroup() { if (Clips.Count > 0) Clips.Pop(); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>A clipped view onto <paramref name="viewRect"/>; the wheel over it scrolls (20 px a notch, as Unity's).</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // No scrollbars are drawn or dragged, so only the wheel moves the view, unlike Unity,
            // which draws and handles both bars. Even so, 16 px are still taken off the client
            // area for each bar that would show.
            GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            bool v = alwaysShowVertical || viewRect.height > position.height, h = alwaysShowHorizontal || viewRect.width > position.width;
            var client = new Rect(position.x, position.y, position.width - (v ? 16 : 0), position.height - (h ? 16 : 0));
            var maxScroll = new Vector2(Math.Max(0, viewRect.width - client.width), Math.Max(0, viewRect.height - client.height));
            if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                var s = scrollPosition + e.delta * 20f;
                s = new Vector2(Mathf.Clamp(s.x, 0, maxScroll.x), Mathf.Clamp(s.y, 0, maxScroll.y));
                if (s != scrollPosition) { scrollPosition = s; changed = true; e.Use(); }
            }
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0, maxScroll.x), Mathf.Clamp(scrollPosition.y, 0, maxScroll.y));
            PushClip(client, scrollPosition + viewRect.position);
            return scrollPosition;
        }
        /// <summary>
        /// Both scrollbar styles are ignored, and neither bar is forced on.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static void EndScrollView() => EndGroup();
        /// <summary>
        /// The argument is ignored, and the wheel is read only in BeginScrollView.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel) => EndGroup();
    }

    public static class GUIUtility
    {
        public static int hotControl, keyboardControl;
        /// <summary>
        /// In all four overloads the hint, focus type and rect are ignored. Ids count up from 1 in
        /// call order and restart with each event, so a control keeps its id only while the same
        /// controls are called in the same order; Unity also uses the hint to keep ids stable.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++GUI.NextId;
        public static int GetControlID(int hint, FocusType focus) => ++GUI.NextId;
        public static int GetControlID(FocusType focus, Rect position) => ++GUI.NextId;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++GUI.NextId;
        public static void RotateAroundPivot(float angle, Vector2 pivot) => AroundPivot(Quaternion.Euler(0, 0, angle), Vector3.one, pivot);
        static void AroundPivot(Quaternion q, Vector3 s, Vector2 pivot)
        {
            var p = GUIToScreenPoint(pivot);
            GUI.matrix = Matrix4x4.TRS(p, q, s) * Matrix4x4.TRS(-(Vector3)p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static Vector2 GUIToScreenPoint(Vector2 p) => GUI.LocalToScreen(p);
    }

    public class GUIContent
    {
        public string text, tooltip;
        public Texture image;
        /// <summary>
        /// Each read gives a new empty content, while Unity's none is one shared instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public GUIContent() : this("") { }
        public GUIContent(string text) : this(text, null, "") { }
        public GUIContent(string text, string tooltip) : this(text, null, tooltip) { }
        public GUIContent(Texture image) : this("", image, "") { }
        public GUIContent(Texture image, string tooltip) : this("", image, tooltip) { }
        public GUIContent(string text, Texture image) : this(text, image, "") { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) : this(src.text, src.image, src.tooltip) { }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    /// <summary>Text style. Sizes are measured with a plain font model: a character is 0.55 em wide, a line 1.2 em high.</summary>
    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public ImagePosition imagePosition;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border); overflow = Copy(other.overflow);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
        public static GUIStyle none => new GUIStyle { name = "none" };

        float Em => fontSize > 0 ? fontSize : (font != null && font.fontSize > 0 ? font.fontSize : 13);
        float CharWidth => Em * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        public float lineHeight => Mathf.Round(Em * 1.2f);
        string Plain(string t) => richText ? Regex.Replace(t ?? "", "</?(b|i|size|color|material|quad)(=[^>]*)?>", "") : t ?? "";

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Plain(content?.text).Split('\n');
            float w = 0; foreach (var l in lines) w = Math.Max(w, l.Length * CharWidth);
            var size = new Vector2(Mathf.Ceil(w) + padding.horizontal, lines.Length * lineHeight + padding.vertical);
            if (content?.image != null) size = new Vector2(size.x + content.image.width, Math.Max(size.y, content.image.height + padding.vertical));
            if (fixedWidth > 0) size.x = fixedWidth;
            if (fixedHeight > 0) size.y = fixedHeight;
            return size;
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            var text = Plain(content?.text);
            if (!wordWrap) return text.Split('\n').Length * lineHeight + padding.vertical;
            var perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int lines = 0;
            foreach (var para in text.Split('\n'))
            {
                int n = 1, len = 0;
                foreach (var word in para.Split(' '))
                {
                    var wl = word.Length;
                    if (len > 0 && len + 1 + wl > perLine) { n++; len = 0; }
                    while (wl > perLine) { n++; wl -= perLine; }
                    len += (len > 0 ? 1 : 0) + wl;
                }
                lines += n;
            }
            return lines * lineHeight + padding.vertical;
        }
    }

    public class GUISkin : ScriptableObject
    {
        /// <summary>
        /// Only these four styles exist, unlike Unity's GUISkin, which also holds toggle, window,
        /// scrollbar and other styles.
        /// </summary>
        public GUIStyle box = S("box", TextAnchor.UpperCenter, 4), label = S("label", TextAnchor.UpperLeft, 2, true), button = S("button", TextAnchor.MiddleCenter, 4),
            textField = S("textfield", TextAnchor.UpperLeft, 3);
        static GUIStyle S(string name, TextAnchor a, int pad, bool wrap = false) =>
            new GUIStyle { name = name, alignment = a, wordWrap = wrap, padding = new RectOffset(pad, pad, pad, pad), normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }
}
