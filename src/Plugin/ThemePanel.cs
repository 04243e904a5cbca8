/*
 * Draws the interface's wood, paper and iron look and the styles its panels share. UiSkin paints
 * flat tinted rectangles and two generated textures, a disc and a ring, and does so only during
 * repaint events. ThemePanel builds every GUIStyle on the host CampaignUi and combines UiSkin's
 * primitives into boards, documents, headings, stat cards and tooltips. It also tracks whether
 * drawing is on dark wood or on paper, and recolours the shared text styles to match.
 * InitializeTheme must run before any drawing, because it creates the skin and the styles. Dispose
 * releases the textures gathered in the host's owned list and the previews the host holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The wood, paper and iron look. Everything is flat fills and two generated shapes (a disc and
    /// a ring); the gothic lettering comes from PluginDir/fonts when it is there, and titles fall
    /// back to the plain heading style when it is not.
    /// </summary>
    internal sealed class UiSkin
    {
        /// <summary>
        /// Shared palette entries that other classes read, for example as the rubric colour and the
        /// accent button text.
        /// </summary>
        internal static readonly Color Vermilion = new Color(0.78f, 0.22f, 0.14f), Lapis = new Color(0.17f, 0.31f, 0.6f),
            Sepia = new Color(0.45f, 0.31f, 0.17f), GoldLeaf = new Color(0.87f, 0.69f, 0.3f);
        /// <summary>
        /// Private surface tones, used only by UiSkin's own primitives.
        /// </summary>
        static readonly Color Wood = new Color(0.27f, 0.18f, 0.11f), WoodDark = new Color(0.15f, 0.1f, 0.06f),
            Iron = new Color(0.2f, 0.2f, 0.21f);
        /// <summary>Set while the HUD cache renders: soft shadows are live-only.</summary>
        internal static bool SuppressShadows;
        /// <summary>
        /// These textures are static, so every UiSkin shares them. The disc and ring are created by
        /// the first constructor, and the 1x1 white texture is created by the first Fill.
        /// </summary>
        static Texture2D _white, _disc, _ring;

        internal DisplayFace Gothic { get; }

        internal UiSkin(string fontDir, List<Texture2D> owned)
        {
            // Gothic can be null when no font is found, so callers ask CanTitle first and Title
            // uses a null-conditional call.
            Gothic = DisplayFace.Load(fontDir, "gothic", owned, out _);
            // A hole of 0 gives a solid disc, and 0.78 gives a ring whose inner edge sits at 78%
            // of the radius.
            _disc ??= Shape(owned, 0f);
            _ring ??= Shape(owned, 0.78f);
        }

        // A 64 px white disc, or a ring whose hole is the given fraction of the radius.
        static Texture2D Shape(List<Texture2D> owned, float hole)
        {
            // HideAndDontSave keeps the texture out of scene saves and unloads, so it stays alive
            // until it is destroyed explicitly.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // d is the pixel's distance from the centre of the 64 px grid (31.5, 31.5),
                    // divided by the 32 px radius: 0 at the centre and 1 at the rim.
                    float d = Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) / 32f;
                    // Each edge fades over 1/32 of the radius, about one pixel, which anti-aliases
                    // it. At d 0.99 the outer alpha is 0.32. For the ring, d 0.79 gives an inner
                    // factor of 0.32, and anything below 0.78 is fully transparent.
                    float a = Mathf.Clamp01((1f - d) * 32f) * (hole > 0f ? Mathf.Clamp01((d - hole) * 32f) : 1f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            // Apply uploads the pixels written with SetPixel, so the texture draws with them.
            t.Apply();
            // Adding the texture to the owned list is what lets ThemePanel.Dispose destroy it
            // later.
            owned.Add(t);
            return t;
        }

        internal static void Fill(Rect r, Color c)
        {
            // The white texture is made the first time Fill is called and is not added to any
            // owned list.
            if (_white == null) { _white = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            Tinted(r, _white, c);
        }

        static void Tinted(Rect r, Texture2D t, Color c)
        {
            // Drawing happens only on Repaint, so layout and input passes, and calls made outside
            // OnGUI, draw nothing.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // GUI.color is restored so that later controls are not left tinted.
            Color was = GUI.color; GUI.color = c; GUI.DrawTexture(r, t); GUI.color = was;
        }

        /// <summary>
        /// The four strips lie inside r and overlap at the corners, so translucent colours come out
        /// darker there.
        /// </summary>
        static void Frame(Rect r, Color c, float w)
        {
            Fill(new Rect(r.x, r.y, r.width, w), c); Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            Fill(new Rect(r.x, r.y, w, r.height), c); Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
        }

        internal void Dim(Rect r) => Fill(r, new Color(0f, 0f, 0f, 0.55f));

        internal void TableTop(Rect r, Vector2 light)
        {
            Fill(r, WoodDark);
            // A wood-coloured disc, 90% of the table's size and centred on the light point,
            // lightens the dark wood around that point.
            Tinted(new Rect(light.x - r.width * 0.45f, light.y - r.height * 0.45f, r.width * 0.9f, r.height * 0.9f), _disc, new Color(Wood.r, Wood.g, Wood.b, 0.8f));
        }

        /// <summary>
        /// The rect is grown by width on every side, so the frame sits just outside r.
        /// </summary>
        internal void TableFrame(Rect r, int width) => Frame(new Rect(r.x - width, r.y - width, r.width + 2 * width, r.height + 2 * width), WoodDark, width);

        internal void Board(Rect r, bool brackets, int depth)
        {
            // The shadow scales with depth: depth 1 gives a 4 px spread and a 2 px drop.
            Shadow(r, 4f * depth, 0.4f, new Vector2(0f, 2f * depth));
            Fill(r, Wood);
            Frame(r, WoodDark, 2f);
            if (!brackets) return;
            // Four 14 px iron squares are placed inside r's corners.
            foreach (var c in new[] { r.position, new Vector2(r.xMax - 14, r.y), new Vector2(r.x, r.yMax - 14), new Vector2(r.xMax - 14, r.yMax - 14) })
                IronStrap(new Rect(c.x, c.y, 14, 14));
        }

        /// <summary>
        /// A dark disc is drawn first, then the colour disc inset 2 px, which leaves a 2 px dark
        /// rim.
        /// </summary>
        internal void Token(Rect r, Color c) { Tinted(r, _disc, WoodDark); Tinted(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), _disc, c); }
        internal void Ring(Rect r, Color c) => Tinted(r, _ring, c);
        internal void IronStrap(Rect r) { Fill(r, Iron); Frame(r, new Color(0.08f, 0.08f, 0.09f), 1f); }
        /// <summary>
        /// A dark wash with a darker 2 px band along the top edge.
        /// </summary>
        internal void Recess(Rect r) { Fill(r, new Color(0f, 0f, 0f, 0.3f)); Fill(new Rect(r.x, r.y, r.width, 2f), new Color(0f, 0f, 0f, 0.35f)); }

        internal void Shadow(Rect r, float spread, float alpha, Vector2 offset)
        {
            if (SuppressShadows) return;
            // The shadow rect is grown by spread, centred on r and shifted by offset, at half the
            // given alpha. With spread 8 and offset (2, 5), it starts 2 px right and 1 px below
            // r's corner and is 8 px larger each way.
            Fill(new Rect(r.x + offset.x - spread / 2, r.y + offset.y - spread / 2, r.width + spread, r.height + spread), new Color(0f, 0f, 0f, alpha * 0.5f));
        }

        /// <summary>
        /// Note, and any unlisted kind, falls to the default tone.
        /// </summary>
        internal static Color PaperTone(PaperKind kind) => kind switch
        {
            PaperKind.Codex => new Color(0.9f, 0.84f, 0.7f),
            PaperKind.Charter => new Color(0.93f, 0.88f, 0.75f),
            PaperKind.Missive => new Color(0.91f, 0.87f, 0.78f),
            PaperKind.Muster => new Color(0.85f, 0.8f, 0.67f),
            PaperKind.Proclamation => new Color(0.95f, 0.9f, 0.76f),
            PaperKind.Ledger => new Color(0.88f, 0.85f, 0.74f),
            _ => new Color(0.92f, 0.88f, 0.79f),
        };

        internal void Document(Rect r, PaperKind kind, Color ribbon)
        {
            Shadow(r, 8f, 0.5f, new Vector2(2f, 5f));
            Fill(r, PaperTone(kind));
            Frame(r, new Color(0.55f, 0.45f, 0.3f, 0.8f), 1f);
            // A transparent or exactly white ribbon draws nothing. Otherwise the ribbon is an 18
            // by 56 px strip starting 36 px from the left edge.
            if (ribbon.a > 0f && ribbon != Color.white) Fill(new Rect(r.x + 36f, r.y, 18f, 56f), ribbon);
        }

        internal Rect Pennant(Rect r, Color c)
        {
            Shadow(r, 4f, 0.4f, new Vector2(1f, 3f));
            Fill(r, c);
            Frame(r, GoldLeaf, 2f);
            // The return value is a square of width minus 12, inset 6 px from the sides and 8 px
            // from the top, for whatever sits on the pennant.
            return new Rect(r.x + 6f, r.y + 8f, r.width - 12f, r.width - 12f);
        }

        /// <summary>
        /// A 2 px line centred vertically in r.
        /// </summary>
        internal void Rule(Rect r, Color c) => Fill(new Rect(r.x, r.center.y - 1f, r.width, 2f), c);
        /// <summary>
        /// True only when the font loaded and covers every character of the text.
        /// </summary>
        internal bool CanTitle(string text) => Gothic != null && Gothic.Covers(text);
        internal void Title(Rect r, string text, float size, Color c, TextAnchor anchor) => Gothic?.Draw(r, text, size, c, anchor);
    }

    /// <summary>Styles, surfaces, headings and tooltips shared by every panel.</summary>
    internal sealed class ThemePanel
    {
        readonly CampaignUi Ui;
        internal ThemePanel(CampaignUi host) { Ui = host; }

        internal Color Paper => new Color(0.93f, 0.88f, 0.77f);
        /// <summary>
        /// Muted follows the current surface, as set by OnWood and OnPaper.
        /// </summary>
        internal Color Muted => _onPaper ? new Color(0.42f, 0.36f, 0.28f) : new Color(0.72f, 0.66f, 0.56f);
        internal Color Brass => new Color(0.8f, 0.64f, 0.32f);
        internal Color Ink => new Color(0.16f, 0.12f, 0.08f);
        internal Color Edge => new Color(0.5f, 0.4f, 0.27f);
        internal Color Rubric => UiSkin.Vermilion;
        internal Color Loss => new Color(0.72f, 0.2f, 0.15f);
        /// <summary>
        /// Set only by OnWood and OnPaper, and read by Muted, Surface, Title and through them by
        /// the panels.
        /// </summary>
        bool _onPaper;

        /// <summary>
        /// Each call builds a new style copied from the source, so changing one style leaves the
        /// others untouched.
        /// </summary>
        static GUIStyle Style(GUIStyle from, int size, FontStyle weight = FontStyle.Normal, TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
            => new GUIStyle(from) { fontSize = size, fontStyle = weight, alignment = anchor, wordWrap = wrap, clipping = TextClipping.Clip };

        internal void InitializeTheme()
        {
            var skin = ScriptableObject.CreateInstance<GUISkin>();
            GUIStyle label = skin.label;
            Ui._guiSkin = skin;
            // A null PluginDir leaves only the relative path "fonts".
            Ui._skin = new UiSkin(Path.Combine(Ui._p.PluginDir ?? "", "fonts"), Ui._uiTextures);
            Ui._label = Style(label, 16, wrap: true);
            Ui._heading = Style(label, 22, FontStyle.Bold);
            Ui._title = Style(label, 30, FontStyle.Bold);
            Ui._small = Style(label, 13, wrap: true);
            // This matches _small except for its colour, which Colour sets separately.
            Ui._muted = Style(label, 13, wrap: true);
            Ui._italic = Style(label, 14, FontStyle.Italic, wrap: true);
            Ui._value = Style(label, 16, FontStyle.Bold, TextAnchor.MiddleRight);
            Ui._eyebrow = Style(label, 12, FontStyle.Bold);
            Ui._field = Style(skin.textField, 16);
            Ui._field.normal.background = Ui._white;
            Ui._button = Style(skin.button, 15, FontStyle.Bold, TextAnchor.MiddleCenter);
            // This copies _button, so it has to come after the line above.
            Ui._accentButton = Style(Ui._button, 15, FontStyle.Bold, TextAnchor.MiddleCenter);
            Ui._mapTag = Style(label, 13, FontStyle.Bold, TextAnchor.MiddleCenter);
            Ui._mapEnemyTag = Style(Ui._mapTag, 13, FontStyle.Bold, TextAnchor.MiddleCenter);
            Ui._mapLabel = Style(label, 14, FontStyle.Bold, TextAnchor.MiddleCenter);
            Ui._toastText = Style(label, 14, anchor: TextAnchor.MiddleLeft, wrap: true);
            Ui._battleFeedLabel = Style(label, 14, wrap: true);
            // These styles are not touched by Colour, so they stay light on both wood and paper.
            Ui._button.normal.textColor = Ui._mapTag.normal.textColor = Ui._mapLabel.normal.textColor = Ui._toastText.normal.textColor
                = Ui._battleFeedLabel.normal.textColor = Paper;
            Ui._accentButton.normal.textColor = UiSkin.GoldLeaf;
            Ui._mapEnemyTag.normal.textColor = new Color(1f, 0.7f, 0.62f);
            Ui._field.normal.textColor = Ink;
            Ui._box = Style(skin.box, 14);
            // Sets the starting text colours for a wood surface.
            OnWood();
        }

        // Text on dark wood is light; on paper it is ink.
        void Colour(Color text, Color muted)
        {
            // Styles that do not exist yet are skipped, so Colour can run before InitializeTheme.
            foreach (var s in new[] { Ui._label, Ui._heading, Ui._title, Ui._small, Ui._italic, Ui._value })
                if (s != null) s.normal.textColor = text;
            if (Ui._muted != null) Ui._muted.normal.textColor = muted;
            // The eyebrow stays rubric on both surfaces.
            if (Ui._eyebrow != null) Ui._eyebrow.normal.textColor = Rubric;
        }

        internal void OnWood() { _onPaper = false; Colour(Paper, new Color(0.72f, 0.66f, 0.56f)); }
        internal void OnPaper() { _onPaper = true; Colour(Ink, new Color(0.42f, 0.36f, 0.28f)); }

        /// <summary>
        /// With wash the board is drawn in wood, without it only an edge outline. Either way the
        /// text switches to light colours for the labels that follow.
        /// </summary>
        internal void Board(Rect r, bool brackets, bool wash = true)
        {
            if (wash) Ui._skin.Board(r, brackets, 1);
            else Outline(r, Edge, 2f);
            OnWood();
        }

        internal void Surface(Rect r, bool elevated)
        {
            if (elevated) Ui._skin.Shadow(r, 4f, 0.35f, new Vector2(0f, 2f));
            // A faint darkening on paper and a faint lightening on wood.
            Ui.Fill(r, _onPaper ? new Color(0f, 0f, 0f, 0.06f) : new Color(1f, 1f, 1f, 0.06f));
            Outline(r, new Color(Edge.r, Edge.g, Edge.b, 0.5f), 1f);
        }

        internal void Divider(float x, float y, float width) => Ui.Fill(new Rect(x, y, width, 1f), new Color(Edge.r, Edge.g, Edge.b, 0.6f));

        internal void Outline(Rect r, Color color, float weight)
        {
            Ui.Fill(new Rect(r.x, r.y, r.width, weight), color); Ui.Fill(new Rect(r.x, r.yMax - weight, r.width, weight), color);
            Ui.Fill(new Rect(r.x, r.y, weight, r.height), color); Ui.Fill(new Rect(r.xMax - weight, r.y, weight, r.height), color);
        }

        internal void SectionLabel(Rect r, string text)
        {
            GUI.Label(r, text, Ui._eyebrow);
            // The divider sits 2 px above the label's bottom edge.
            Divider(r.x, r.yMax - 2f, r.width);
        }

        internal void DocTitle(Rect r, string title, UiIcon? icon, string tooltip, float lead)
        {
            // The icon is 32 px and centred vertically. lead is how far the title starts from r.x
            // when an icon is present.
            if (icon.HasValue) Ui.Icon(new Rect(r.x, r.y + (r.height - 32f) / 2f, 32f, 32f), icon.Value, Rubric, tooltip);
            float x = icon.HasValue ? r.x + lead : r.x;
            GUI.Label(new Rect(x, r.y, r.xMax - x, r.height), new GUIContent(title, tooltip), Ui._heading);
        }

        internal void Title(Rect r, string text, bool tight)
        {
            // Gothic lettering at size 40 is used only for non-tight titles the font fully covers.
            // Otherwise the title uses the heading style when tight and the title style when not.
            if (!tight && Ui._skin.CanTitle(text)) Ui._skin.Title(r, text, 40f, _onPaper ? Ink : Paper, TextAnchor.MiddleLeft);
            else GUI.Label(r, text, tight ? Ui._heading : Ui._title);
        }

        internal void TextExtent(Rect r, string text, GUIStyle style, out float x, out float width, out float top, out float baseline)
        {
            // Example: r is 100 wide, the text measures 60, and the anchor is MiddleCenter, so
            // width is 60 and x is r.x + 20.
            Vector2 size = style.CalcSize(new GUIContent(text));
            width = Mathf.Min(size.x, r.width);
            TextAnchor a = style.alignment;
            x = a is TextAnchor.UpperCenter or TextAnchor.MiddleCenter or TextAnchor.LowerCenter ? r.x + (r.width - width) / 2f
                : a is TextAnchor.UpperRight or TextAnchor.MiddleRight or TextAnchor.LowerRight ? r.xMax - width : r.x;
            top = a is TextAnchor.UpperLeft or TextAnchor.UpperCenter or TextAnchor.UpperRight ? r.y
                : a is TextAnchor.LowerLeft or TextAnchor.LowerCenter or TextAnchor.LowerRight ? r.yMax - size.y : r.y + (r.height - size.y) / 2f;
            // The baseline is estimated at 80% of the measured text height below the top.
            baseline = top + size.y * 0.8f;
        }

        internal void PanelHeading(Rect r, string eyebrow, string title, string subtitle)
        {
            // Headings use 32 px side margins: the eyebrow at 22 px, the title at 42 px (44 px
            // tall) and the subtitle at 88 px.
            GUI.Label(new Rect(r.x + 32f, r.y + 22f, r.width - 64f, 20f), (eyebrow ?? "").ToUpperInvariant(), Ui._eyebrow);
            Title(new Rect(r.x + 32f, r.y + 42f, r.width - 64f, 44f), title, false);
            if (!string.IsNullOrEmpty(subtitle)) GUI.Label(new Rect(r.x + 32f, r.y + 88f, r.width - 64f, 36f), subtitle, Ui._muted);
        }

        /// <summary>
        /// A footer divider 80 px above the bottom, inset 24 px on each side.
        /// </summary>
        internal void PanelFooter(Rect r) => Divider(r.x + 24f, r.yMax - 80f, r.width - 48f);

        internal void StatCard(Rect r, string label, string value, string detail)
        {
            Surface(r, false);
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, 18f), (label ?? "").ToUpperInvariant(), Ui._eyebrow);
            GUI.Label(new Rect(r.x + 12f, r.y + 28f, r.width - 24f, 30f), value, Ui._heading);
            // The detail takes the height left below 60 px, less 6 px.
            if (!string.IsNullOrEmpty(detail)) GUI.Label(new Rect(r.x + 12f, r.y + 60f, r.width - 24f, r.height - 66f), detail, Ui._muted);
        }

        internal void ViewBackdrop(Rect view) { Ui.Fill(view, new Color(0.1f, 0.08f, 0.06f)); Outline(view, Edge, 1f); }

        internal void DrawTooltip(float w, float h)
        {
            // GUI.tooltip holds the tooltip of the control under the mouse in this OnGUI pass, so
            // this call belongs after every other control.
            string tip = GUI.tooltip;
            if (string.IsNullOrEmpty(tip) || Event.current == null) return;
            GUIStyle style = Ui._small;
            // Width is the text's width plus 24 px of padding, capped at 360. Height is the
            // wrapped height at the inner width plus 16.
            float width = Mathf.Min(360f, style.CalcSize(new GUIContent(tip)).x + 24f);
            float height = style.CalcHeight(new GUIContent(tip), width - 24f) + 16f;
            Vector2 m = Event.current.mousePosition;
            // The box sits 18 px right of and 22 px below the cursor, kept 4 px inside w and h.
            // With w 1920, width 200 and the mouse at x 1800, x clamps from 1818 to 1716.
            var r = new Rect(Mathf.Clamp(m.x + 18f, 4f, w - width - 4f), Mathf.Clamp(m.y + 22f, 4f, h - height - 4f), width, height);
            // Passing white means no ribbon is drawn.
            Ui._skin.Document(r, PaperKind.Note, Color.white);
            // _small may hold a light wood colour, so it is switched to ink for the tip and
            // restored afterwards, leaving the shared style unchanged.
            Color was = style.normal.textColor; style.normal.textColor = Ink;
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, r.height - 16f), tip, style);
            style.normal.textColor = was;
        }

        internal void Document(Rect r, PaperKind kind, Color? ribbon)
        {
            Ui._docKind = kind;
            // A null ribbon becomes transparent, which UiSkin.Document draws as no ribbon.
            Ui._skin.Document(r, kind, ribbon ?? new Color(0f, 0f, 0f, 0f));
            // Later text is drawn in ink, to suit the paper.
            OnPaper();
        }

        /// <summary>Releases the textures the interface made and the previews it holds.</summary>
        internal void Dispose()
        {
            foreach (IDisposable d in new IDisposable[] { Ui._sandboxPreview, Ui._creationPreview, Ui._heroPreview, Ui._encPreview, Ui._talkPreview, Ui._weaponPreview, Ui._menuBackdrop, Ui._mapView })
                try { d?.Dispose(); } catch (Exception) { }
            Ui._sandboxPreview = null; Ui._creationPreview = Ui._heroPreview = Ui._encPreview = Ui._talkPreview = null;
            Ui._weaponPreview = null; Ui._menuBackdrop = null; Ui._mapView = null;
            Ui.DisposePartyFigures();
            // This destroys every texture the skin generated, including the shared disc and ring,
            // then empties the list.
            foreach (Texture2D t in Ui._uiTextures) if (t != null) UnityEngine.Object.Destroy(t);
            Ui._uiTextures.Clear();
            Ui._box = null;
        }
    }
}
