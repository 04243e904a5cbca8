/*
 * Draws the campaign interface's stroke glyphs and the small widgets built on them. Art strings
 * from the host's IconArt table are parsed once per glyph into cached point lists. Icon scales
 * those lists from a 24-unit square into the target rect and draws each segment as a rotated
 * filled bar, or each circle as a ring. The framed buttons fill and outline a rect, draw a glyph
 * and an optional label through the host, then read the click from an invisible button that plays
 * a sound. The value rows and stat cards share two text styles that EnsureIconStyles creates once
 * on the host.
 */
using System.Collections.Generic;
using System.Globalization;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Stroke icons drawn from CampaignUi.IconArt (24x24 polylines separated by ';', "@x,y,r" a
    /// circle), and the icon buttons, values and bars built on them. A glyph with no art is a
    /// plain ring.
    /// </summary>
    internal sealed class IconsPanel
    {
        readonly CampaignUi Ui;
        /// <summary>
        /// Parsed strokes keyed by glyph, filled on first draw; nothing here removes an entry, so
        /// each glyph is parsed at most once per panel.
        /// </summary>
        readonly Dictionary<UiIcon, List<Vector3[]>> _strokes = new Dictionary<UiIcon, List<Vector3[]>>();
        internal IconsPanel(CampaignUi host) { Ui = host; }

        internal void EnsureIconStyles()
        {
            // The styles live on the host and are built only on the first call. They copy the
            // host's _label and _small styles, so those must already be set.
            if (Ui._iconText != null) return;
            Ui._iconText = new GUIStyle(Ui._label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            Ui._iconCaption = new GUIStyle(Ui._small) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
        }

        internal void Hint(Rect r, string tooltip)
        {
            // An empty label drawn with GUIStyle.none shows nothing, but it gives IMGUI the
            // tooltip for r. A null or empty tooltip registers none.
            if (!string.IsNullOrEmpty(tooltip)) GUI.Label(r, new GUIContent("", tooltip), GUIStyle.none);
        }

        // Parsed once per glyph: a point list per stroke, or one (x, y, r) entry for a circle.
        List<Vector3[]> Strokes(UiIcon icon)
        {
            if (_strokes.TryGetValue(icon, out var list)) return list;
            list = new List<Vector3[]>();
            if (CampaignUi.IconArt.TryGetValue(icon, out string art))
                foreach (string stroke in art.Split(';'))
                {
                    // A piece starting with '@' is a circle: "@12,12,4" becomes the single entry
                    // (12, 12, 4), with the radius in z.
                    if (stroke.StartsWith("@"))
                    {
                        string[] c = stroke.Substring(1).Split(',');
                        list.Add(new[] { new Vector3(F(c[0]), F(c[1]), F(c[2])) });
                        continue;
                    }
                    // Points are space-separated "x,y" pairs, and empty pieces from doubled spaces
                    // are skipped. z is -1 so that Icon can tell a polyline point from a circle's
                    // radius of zero or more.
                    var pts = new List<Vector3>();
                    foreach (string p in stroke.Split(' '))
                        if (p.Length > 0) { string[] c = p.Split(','); pts.Add(new Vector3(F(c[0]), F(c[1]), -1f)); }
                    list.Add(pts.ToArray());
                }
            // An empty list is cached too, so a glyph with no art is looked up once and is then
            // drawn as the fallback ring.
            return _strokes[icon] = list;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same under any system locale. A malformed
        /// number throws FormatException out of the draw.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        internal void Icon(Rect r, UiIcon icon, Color? tint, string tooltip)
        {
            Hint(r, tooltip);
            // Hint runs on every event so the tooltip keeps working, but drawing happens only on
            // Repaint.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Color c = tint ?? (GUI.enabled ? Ui._label.normal.textColor : Ui.Muted);
            // k maps art units to pixels. A 48x36 rect gives k = 36/24 = 1.5 and a stroke width of
            // max(1.5, 3) = 3. A 12-pixel rect gives k = 0.5, and the width is held at 1.5.
            float k = Mathf.Min(r.width, r.height) / 24f, w = Mathf.Max(1.5f, 2f * k);
            // o is the top-left of the centred 24k square. For the rect (0, 0, 48, 36) with k =
            // 1.5, the centre is (24, 18), so o = (6, 0).
            var o = new Vector2(r.center.x - 12f * k, r.center.y - 12f * k);
            List<Vector3[]> strokes = Strokes(icon);
            if (strokes.Count == 0) { Ui._skin.Ring(new Rect(o.x + 4 * k, o.y + 4 * k, 16 * k, 16 * k), c); return; }
            foreach (Vector3[] s in strokes)
            {
                // Only a one-entry stroke with z >= 0 is a circle. A one-point polyline has z =
                // -1, falls through, and draws nothing, because the loop starts at 1.
                if (s.Length == 1 && s[0].z >= 0f)
                {
                    // The scaled radius grows by half the stroke width. With r = 4, k = 1.5 and w
                    // = 3, rad = 7.5, so the ring's square is 15 pixels wide.
                    float rad = s[0].z * k + w / 2;
                    Ui._skin.Ring(new Rect(o.x + s[0].x * k - rad, o.y + s[0].y * k - rad, rad * 2, rad * 2), c);
                    continue;
                }
                for (int i = 1; i < s.Length; i++) Line(o + new Vector2(s[i - 1].x, s[i - 1].y) * k, o + new Vector2(s[i].x, s[i].y) * k, w, c);
            }
        }

        void Line(Vector2 a, Vector2 b, float width, Color c)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // A segment shorter than 0.01 pixels has no usable direction and is skipped.
            if (len < 0.01f) return;
            Matrix4x4 was = GUI.matrix;
            // Rotating GUI.matrix about a turns an axis-aligned fill into the segment. The
            // rotation composes with any scale already on the matrix, and restoring the matrix
            // afterwards keeps later drawing unrotated.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            // The bar starts half a width before a and runs len + width. Its square ends overlap
            // at the joints, so polyline corners show no notches.
            Ui.Fill(new Rect(a.x - width / 2, a.y - width / 2, len + width, width), c);
            GUI.matrix = was;
        }

        bool Press(Rect r, string tooltip, bool enabled, bool danger)
        {
            bool was = GUI.enabled;
            Ui.DenyIfPressed(r, was, enabled);
            // The button is live only if both the surrounding GUI and this button are enabled. The
            // outer state is restored right after, so later controls are unaffected.
            GUI.enabled = was && enabled;
            bool press = GUI.Button(r, new GUIContent("", tooltip), GUIStyle.none);
            GUI.enabled = was;
            // Only an actual press plays a sound: Deny for danger buttons, Click for the rest.
            if (press) Ui.PlayUi(danger ? UiSound.Deny : UiSound.Click);
            return press;
        }

        // A framed button: the icon at the left, the text after it.
        bool Framed(Rect r, UiIcon icon, string text, string tooltip, bool enabled, Color face, Color ink, bool danger)
        {
            EnsureIconStyles();
            // Hover counts only when the button is enabled and the pointer is inside it; the face
            // is then lightened 12% toward white.
            bool over = enabled && Event.current != null && r.Contains(Event.current.mousePosition);
            Ui.Fill(r, over ? Color.Lerp(face, Color.white, 0.12f) : face);
            Ui.Outline(r, enabled ? Ui.Brass : Ui.Muted, 1f);
            // Disabled ink keeps its colour at 45% alpha.
            Color tint = enabled ? ink : new Color(ink.r, ink.g, ink.b, 0.45f);
            // The glyph is at most 24 pixels with a 5-pixel margin, so a 44-high button gets 24
            // and a 30-high one gets 20.
            float size = Mathf.Min(24f, r.height - 10f);
            bool bare = string.IsNullOrEmpty(text);
            Ui.Icon(new Rect(bare ? r.center.x - size / 2 : r.x + 10f, r.center.y - size / 2, size, size), icon, tint);
            if (!bare)
            {
                // _iconText is shared, so its colour is swapped for the label and then put back.
                Color old = Ui._iconText.normal.textColor; Ui._iconText.normal.textColor = tint;
                // The text begins after the 10-pixel inset, the glyph and an 8-pixel gap, and
                // stops 6 pixels short of the right edge.
                GUI.Label(new Rect(r.x + size + 18f, r.y, r.width - size - 24f, r.height), text, Ui._iconText);
                Ui._iconText.normal.textColor = old;
            }
            return Press(r, tooltip, enabled, danger);
        }

        static readonly Color Wood = new Color(0.22f, 0.15f, 0.09f), Accent = new Color(0.42f, 0.18f, 0.1f), Danger = new Color(0.55f, 0.12f, 0.08f);

        /// <summary>
        /// Danger takes precedence over accent for the face. Either one gives gold ink; otherwise
        /// the ink is paper.
        /// </summary>
        internal bool IconButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled, bool accent, bool danger = false)
            => Framed(r, icon, text, tooltip, enabled, danger ? Danger : accent ? Accent : Wood, accent || danger ? UiSkin.GoldLeaf : Ui.Paper, danger);

        internal bool BlueButton(Rect r, UiIcon icon, string text, string tooltip)
            => Framed(r, icon, text, tooltip, true, UiSkin.Lapis, Ui.Paper, false);

        internal bool TabButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled, bool selected)
        {
            bool press = Framed(r, icon, text, tooltip, enabled, selected ? Accent : Wood, selected ? UiSkin.GoldLeaf : Ui.Paper, false);
            // A selected tab gets a 3-pixel gold strip along its bottom edge, drawn over the
            // frame.
            if (selected) Ui.Fill(new Rect(r.x, r.yMax - 3f, r.width, 3f), UiSkin.GoldLeaf);
            return press;
        }

        internal void IconValue(Rect r, UiIcon icon, string value, string tooltip, Color? tint)
        {
            EnsureIconStyles();
            float size = Mathf.Min(22f, r.height - 4f);
            Ui.Icon(new Rect(r.x, r.center.y - size / 2, size, size), icon, tint ?? Ui.Brass);
            Color old = Ui._iconText.normal.textColor;
            // The value text takes the tint when one is given, otherwise the label colour. The
            // shared colour is restored afterwards.
            if (tint.HasValue) Ui._iconText.normal.textColor = tint.Value;
            else Ui._iconText.normal.textColor = Ui._label.normal.textColor;
            GUI.Label(new Rect(r.x + size + 6f, r.y, r.width - size - 6f, r.height), value, Ui._iconText);
            Ui._iconText.normal.textColor = old;
            Hint(r, tooltip);
        }

        internal void IconStatCard(Rect r, UiIcon icon, string value, string label, string tooltip)
        {
            EnsureIconStyles();
            Ui.Surface(r);
            Ui.Icon(new Rect(r.x + 12f, r.center.y - 16f, 32f, 32f), icon, Ui.Brass);
            // The value fills the upper 55% in the heading style, and the caption takes the next
            // 40%.
            GUI.Label(new Rect(r.x + 54f, r.y + 6f, r.width - 62f, r.height * 0.55f), value, Ui._heading);
            GUI.Label(new Rect(r.x + 54f, r.y + r.height * 0.55f, r.width - 62f, r.height * 0.4f), label, Ui._iconCaption);
            Hint(r, tooltip);
        }

        internal void ProgressBar(Rect r, float fraction, Color? tint)
        {
            Ui.Fill(r, new Color(0f, 0f, 0f, 0.35f));
            // The fraction is clamped to 0..1 inside a 1-pixel border. On a 102-wide bar, 0.5
            // fills 50 pixels.
            Ui.Fill(new Rect(r.x + 1f, r.y + 1f, (r.width - 2f) * Mathf.Clamp01(fraction), r.height - 2f), tint ?? Ui.Brass);
        }

        /// <summary>The glyph for a troop: its role, or a horse when it rides.</summary>
        internal UiIcon UnitIcon(string unitId)
        {
            // With no campaign or an unknown id, the glyph is Person.
            UnitDef unit = Ui.C?.UnitDef(unitId);
            if (unit == null) return UiIcon.Person;
            // Mounted is checked before the role, so a mounted archer shows a horse, not a bow.
            if (unit.Mounted) return UiIcon.Horse;
            return unit.Role switch
            {
                TroopRole.Ranged => UiIcon.Bow,
                TroopRole.Support => UiIcon.Surgeon,
                TroopRole.Cavalry => UiIcon.Horse,
                TroopRole.Monster => UiIcon.Monster,
                _ => UiIcon.Sword,
            };
        }
    }
}
