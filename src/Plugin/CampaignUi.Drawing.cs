using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TabsBannerlord.Plugin;


// A bitmap font: an atlas texture with a glyph and kerning table, read from name.png and
// name.txt and drawn glyph by glyph.
sealed class DisplayFace {
    readonly Dictionary<char, Glyph> _glyphs = new Dictionary<char, Glyph>();
    readonly Dictionary<int, float> _kerning = new Dictionary<int, float>();
    public Texture2D Atlas { get; private set; }
    public float Em { get; private set; }
    public float CapHeight { get; private set; }    // cap height in font units, for fitted single letterforms
    public float XHeight { get; private set; }
    public float Descent { get; private set; }
    public static DisplayFace Load(string directory, string name,
        List<Texture2D> owned, out string error) {
        error = "";
        try {
            string png = Path.Combine(directory, name + ".png"),
                txt = Path.Combine(directory, name + ".txt");
            if (!File.Exists(png) || !File.Exists(txt)) { error = "missing " + name; return null; }
            DisplayFace face = new DisplayFace();
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) {
                name = "Bannerlord.Lettering." + name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.wrapMode = TextureWrapMode.Clamp;
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(png))) {
                error = "unreadable " + name; return null;
            }
            tex.filterMode = FilterMode.Trilinear;    // smooth at every scale
            tex.anisoLevel = 4;
            // Thin strokes hold their weight a little further down the mip chain.
            tex.mipMapBias = -0.25f;
            // The texture joins owned before the table is read, so it stays with the caller even
            // when Load later returns null.
            owned.Add(tex);
            face.Atlas = tex;
            float width = 1f, height = 1f, pad = 0f;
            foreach (string raw in File.ReadAllLines(txt)) {
                if (raw.Length == 0) continue;
                string[] f = raw.Split(' ');
                if (f[0] == "font") {
                    for (int i = 2; i + 1 < f.Length; i += 2) {
                        // Every value is parsed before its key is checked, so a non-numeric value
                        // under any key fails the whole load.
                        float v = F(f[i + 1]);
                        if (f[i] == "em") face.Em = v;
                        else if (f[i] == "descent") face.Descent = v;
                        else if (f[i] == "width") width = v;
                        else if (f[i] == "height") height = v;
                        else if (f[i] == "pad") pad = v;
                    }
                } else if (f[0] == "g" && f.Length >= 9) {
                    char c = (char)int.Parse(f[1], CultureInfo.InvariantCulture);
                    float px = F(f[2]), py = F(f[3]), w = F(f[4]), h = F(f[5]);
                    // The file counts pixel rows from the top and Unity UVs start at the bottom,
                    // hence 1 - (py + h) / height. In a 512×256 atlas, a 30×40 glyph at px 10, py
                    // 20 maps to (0.0195, 0.7656, 0.0586, 0.1563).
                    face._glyphs[c] = new Glyph {
                        Uv = new Rect(px / width, 1f - (py + h) / height, w / width, h / height),
                        W = w, H = h, Ox = F(f[6]), Oy = F(f[7]), Advance = F(f[8]),
                        Ink = w > 0f,
                    };
                } else if (f[0] == "k" && f.Length >= 4) {
                    // The previous char goes in the high 16 bits and the next in the low 16. A
                    // char fits in 16 bits, so pairs never collide: 'A' (65) then 'V' (86) gives
                    // 65 << 16 | 86 = 4259926.
                    face._kerning[int.Parse(f[1], CultureInfo.InvariantCulture) << 16
                        | int.Parse(f[2], CultureInfo.InvariantCulture)] = F(f[3]);
                }
            }
            // When 'H' or 'x' has no glyph, cap height falls back to 0.7 em and x-height to 0.68
            // of cap height.
            face.CapHeight = face._glyphs.TryGetValue('H', out Glyph hg)
                ? hg.Oy - pad : face.Em * 0.7f;
            face.XHeight = face._glyphs.TryGetValue('x', out Glyph xg)
                ? xg.Oy - pad : face.CapHeight * 0.68f;
            // Em stays 0 when no font line sets it. Rejecting that face keeps size / Em finite in
            // Measure and Draw.
            if (face.Em <= 0f || face._glyphs.Count == 0) {
                error = "empty " + name; return null;
            }
            return face;
        } catch (Exception e) { error = name + ": " + e.Message; return null; }
    }
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    struct Glyph { public Rect Uv; public float W, H, Ox, Oy, Advance; public bool Ink; }
    public bool Covers(string text) {
        if (string.IsNullOrEmpty(text)) return true;
        foreach (char c in text) if (c != '\n' && !_glyphs.ContainsKey(c)) return false;
        return true;
    }
    public bool Has(char c) { return _glyphs.ContainsKey(c); }
    public float Measure(string text, float size) {
        if (string.IsNullOrEmpty(text)) return 0f;
        float k = size / Em, w = 0f; char prev = '\0';
        foreach (char c in text) {
            // A glyph missing from the atlas adds nothing and leaves prev unchanged, so kerning
            // pairs across it. Draw does the same, which keeps the measured width equal to the
            // drawn one.
            if (!_glyphs.TryGetValue(c, out Glyph g)) continue;
            if (prev != 0 && _kerning.TryGetValue(prev << 16 | c, out float kr)) w += kr;
            w += g.Advance;
            prev = c;
        }
        return w * k;
    }
    public float Draw(Rect r, string text, float size, Color colour, TextAnchor anchor) {
        if (string.IsNullOrEmpty(text)) return 0f;
        float k = size / Em, width = Measure(text, size);
        float x = r.x;
        switch (anchor) {
            case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter:
            case TextAnchor.LowerCenter: x = r.x + (r.width - width) / 2f; break;
            case TextAnchor.UpperRight: case TextAnchor.MiddleRight:
            case TextAnchor.LowerRight: x = r.xMax - width; break;
        }
        // The baseline sits on the cap height for either line (capitals and digits).
        float cap = CapHeight * k;
        float baseline;
        if (anchor == TextAnchor.UpperLeft || anchor == TextAnchor.UpperCenter
            || anchor == TextAnchor.UpperRight) baseline = r.y + cap + size * 0.12f;
        else if (anchor == TextAnchor.LowerLeft || anchor == TextAnchor.LowerCenter
            || anchor == TextAnchor.LowerRight) baseline = r.yMax - Descent * k * 0.6f;
        else baseline = r.y + (r.height + cap) / 2f;
        // Layout runs in every event, so the returned width is the same outside Repaint; only the
        // glyph quads wait for it.
        if (Event.current == null || Event.current.type != EventType.Repaint) return width;
        Color was = GUI.color; GUI.color = colour;
        char prev = '\0';
        foreach (char c in text) {
            if (!_glyphs.TryGetValue(c, out Glyph g)) continue;
            if (prev != 0 && _kerning.TryGetValue(prev << 16 | c, out float kr)) x += kr * k;
            if (g.Ink) GUI.DrawTextureWithTexCoords(
                new Rect(x + g.Ox * k, baseline - g.Oy * k, g.W * k, g.H * k), Atlas, g.Uv);
            x += g.Advance * k;
            prev = c;
        }
        GUI.color = was;
        return width;
    }
    // One letterform, fitted to the box and centred in it.
    public void DrawFitted(Rect box, char c, Color colour, float fill = 0.78f) {
        if (!_glyphs.TryGetValue(c, out Glyph g) || !g.Ink
            || Event.current == null || Event.current.type != EventType.Repaint) return;
        // The smaller ratio keeps the glyph's aspect. A 20×40 glyph in a 50×50 box at fill 0.78
        // gives k = min(1.95, 0.975), so it is drawn 19.5×39.
        float k = Mathf.Min(box.width * fill / g.W, box.height * fill / g.H);
        float w = g.W * k, h = g.H * k;
        Color was = GUI.color; GUI.color = colour;
        GUI.DrawTextureWithTexCoords(new Rect(box.center.x - w / 2f, box.center.y - h / 2f, w, h),
            Atlas, g.Uv);
        GUI.color = was;
    }
}
