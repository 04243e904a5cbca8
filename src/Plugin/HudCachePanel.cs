// The battle HUD cache: each panel draws into a screen-sized render texture,
// which is then blitted every frame until the panel needs redrawing. A panel
// under the mouse draws live, so IMGUI's input handling sees the real controls.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class HudCachePanel
{
    /// <summary>
    /// The panel keeps no state of its own. The cache texture, the flip flag and the per-key panel
    /// records all live on the host.
    /// </summary>
    private readonly CampaignUi Ui;

    internal HudCachePanel(CampaignUi host) => Ui = host;

    private bool _hudBroken => Ui._hudBroken;
    private bool _hudCalibrated => Ui._hudCalibrated;
    private bool _hudFlip => Ui._hudFlip;
    private int _hudInputFrame => Ui._hudInputFrame;
    private Dictionary<string, CampaignUi.HudPanel> _hudPanels => Ui._hudPanels;
    private float _hudScale => Ui._hudScale;
    private RenderTexture _hudTexture => Ui._hudTexture;
    private BannerlordPlugin _p => Ui._p;
    private float _scale => Ui._scale;
    private UiSkin _skin => Ui._skin;

    // Draws into the cached render texture at most once per `interval` (and
    // again whenever `version` changes or the panel has just taken input), then
    // blits that every frame. Input events and a panel under the mouse draw live.
    internal void CachedPanel(string key, Rect rect, float interval, object version, bool shadow, Action draw)
    {
        // This runs once per IMGUI event, and a repaint is only one of those events.
        var current = Event.current;
        // A non-repaint event is handled only over the panel, or for a mouse release while some
        // control is held. A drag that ends outside the panel still gets its release.
        if (current.type != EventType.Repaint) // input: only the panel under the cursor, or a release while a control is held
        {
            bool hover = rect.Contains(current.mousePosition);
            if (!hover && !(current.type == EventType.MouseUp && GUIUtility.hotControl != 0)) return;
            // Real input over the panel records the frame, which forces the cached copy to redraw
            // on this repaint and the next.
            if (hover && (current.type == EventType.MouseDown || current.type == EventType.MouseUp
                          || current.type == EventType.KeyDown || current.type == EventType.ScrollWheel))
                Ui._hudInputFrame = Time.frameCount;
            draw();
            return;
        }
        // A repaint under the mouse, or one with no usable cache, draws live and marks any cached
        // copy invalid. The cache is redrawn once the cursor leaves.
        if (!HudCacheReady() || rect.Contains(current.mousePosition))
        {
            draw();
            if (_hudPanels.TryGetValue(key, out var invalidated)) invalidated.Valid = false;
            return;
        }
        // A key is first given a record on its first cached repaint.
        if (!_hudPanels.TryGetValue(key, out var panel)) _hudPanels[key] = panel = new CampaignUi.HudPanel();
        float now = Time.unscaledTime;
        // The panel redraws when it is invalid, when its timer has run out, or when the version
        // differs (Equals also handles null and boxed values). It also redraws when input came
        // this frame or the one before: input on frame 100 redraws on repaints of frames 100 and
        // 101.
        if (!panel.Valid || now >= panel.NextRefresh || !Equals(panel.Version, version)
            || _hudInputFrame >= Time.frameCount - 1)
        {
            RenderIntoHud(() => { ClearHudArea(rect); draw(); });
            panel.Valid = true;
            panel.Version = version;
            // Staggered, so panels with the same interval don't all redraw on one frame.
            panel.NextRefresh = now + interval * (0.8f + 0.4f * UnityEngine.Random.value);
        }
        // The shadow is drawn live under the blit, because RenderIntoHud suppresses shadows in the
        // cache.
        if (shadow) _skin.Shadow(rect, 8, 0.55f, new Vector2(2, 5));
        BlitHud(rect);
    }

    // Lazily builds the HUD cache (screen size + scale) and calibrates the blit's
    // vertical flip. False on any failure, which turns into a permanent fall back
    // to live drawing.
    internal bool HudCacheReady()
    {
        // Once the cache is broken or switched off in config, every call returns false before any
        // texture work.
        if (_hudBroken || !_p.CfgHudCache.Value) return false;
        int width = Screen.width, height = Screen.height;
        // The texture is rebuilt on a screen resize, on a lost texture (IsCreated false), or on a
        // change of UI scale.
        if (_hudTexture == null || _hudTexture.width != width || _hudTexture.height != height
            || !_hudTexture.IsCreated() || !Mathf.Approximately(_hudScale, _scale))
        {
            ReleaseHudCache();
            try
            {
                // No depth buffer: the HUD is flat 2D drawing. Point filtering,
                // since it is blitted back pixel for pixel.
                Ui._hudTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
                {
                    name = "Bannerlord HUD cache", hideFlags = HideFlags.HideAndDontSave,
                };
                _hudTexture.filterMode = FilterMode.Point;
                _hudTexture.useMipMap = false; // no mip chain
                if (!_hudTexture.Create()) throw new InvalidOperationException("the render texture could not be created");
            }
            catch (Exception exception)
            {
                DisableHudCache(exception.Message);
                return false;
            }
            // The texture is new, so the scale is recorded, the flip must be found again, and
            // every panel must redraw.
            Ui._hudScale = _scale;
            Ui._hudCalibrated = false;
            foreach (var panel in _hudPanels.Values) panel.Valid = false;
        }
        // Calibration can disable the cache, so the result is read from the flag rather than
        // assumed.
        if (!_hudCalibrated) CalibrateHud();
        return !_hudBroken;
    }

    // Render textures may come back flipped, depending on the driver, so the
    // blit has to know which way up to read the cache. A red-over-green block
    // is drawn into the HUD texture, then copied into a check texture once
    // unflipped and once flipped, next to a reference block drawn directly.
    // Both the top and the bottom rows are read back, and whichever copy matches
    // the reference says which way round uv.y is; BlitHud uses the answer.
    internal void CalibrateHud()
    {
        var saved = RenderTexture.active;
        RenderTexture check = null;
        Texture2D block = null;
        try
        {
            int width = _hudTexture.width, height = _hudTexture.height;
            // At scale 2, one pixel is 0.5 GUI units, so 8 * px covers 8 pixels.
            float px = 1f / _scale; // one pixel, in GUI units
            RenderTexture.active = _hudTexture;
            GL.Clear(false, true, new Color(0, 0, 0, 0));
            UiSkin.Fill(new Rect(0, 0, 8 * px, 8 * px), Color.red);
            UiSkin.Fill(new Rect(0, 8 * px, 8 * px, 8 * px), Color.green);
            check = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
                { hideFlags = HideFlags.HideAndDontSave };
            check.filterMode = FilterMode.Point;
            check.useMipMap = false;
            if (!check.Create()) throw new InvalidOperationException("the check texture could not be created");
            RenderTexture.active = check; // a fresh RT's contents are undefined, not black
            GL.Clear(false, true, new Color(0, 0, 0, 0));
            // This covers the 16-pixel-square block at the origin: red on top, green below.
            var whole = new Rect(0, 0, 16 * px, 16 * px);
            var colour = GUI.color;
            GUI.color = Color.white;
            // The unflipped copy lands at pixels 0–16, the flipped copy at 16–32, and the
            // reference block at 32–48.
            GUI.DrawTextureWithTexCoords(new Rect(0, 0, 16 * px, 16 * px), _hudTexture, HudUv(whole, false), false);
            GUI.DrawTextureWithTexCoords(new Rect(16 * px, 0, 16 * px, 16 * px), _hudTexture, HudUv(whole, true), false);
            GUI.color = colour;
            UiSkin.Fill(new Rect(32 * px, 0, 8 * px, 8 * px), Color.red);
            UiSkin.Fill(new Rect(32 * px, 8 * px, 8 * px, 8 * px), Color.green);
            // The 48-by-16 strip spans the two copies and the reference.
            block = new Texture2D(48, 16, TextureFormat.RGBA32, false);
            int flip = -1; // which of the two copies matches, if either
            foreach (int y in new[] { 0, height - 16 })
            {
                block.ReadPixels(new Rect(0, y, 48, 16), 0, 0, false);
                // Column 36 lies inside the reference block, so a strip without red and green
                // there does not hold the drawing.
                if (!Marked(block, 36)) continue; // this row doesn't hold the drawing
                // Columns 4 and 20 sit at the same offset within their copies as column 36 does in
                // the reference.
                bool leftRight = SameColumn(block, 4, 36); // the unflipped copy
                bool rightLeft = SameColumn(block, 20, 36); // the flipped copy
                // Only a one-sided match decides. If both strips decide, the later one wins.
                if (leftRight != rightLeft) flip = rightLeft ? 1 : 0; // else neither reading is trustworthy
            }
            RenderTexture.active = _hudTexture;
            GL.Clear(false, true, new Color(0, 0, 0, 0)); // leave no test blocks in the cache
            // An undecided check disables the cache for the session rather than risk drawing
            // panels upside down.
            if (flip < 0) { DisableHudCache("the copy check did not match either way up"); return; }
            Ui._hudFlip = flip == 1;
            Ui._hudCalibrated = true;
            _p.Log.LogInfo("[ui] battle HUD cache on (" + width + "x" + height
                + (_hudFlip ? ", flipped" : "") + ").");
        }
        catch (Exception exception)
        {
            DisableHudCache(exception.Message);
        }
        finally
        {
            // The finally block restores the target and destroys both temporary textures, even
            // after a failure.
            RenderTexture.active = saved;
            if (block != null) UnityEngine.Object.Destroy(block);
            if (check != null) { check.Release(); UnityEngine.Object.Destroy(check); }
        }
    }

    // Saturated red in one row of the column and green in another.
    internal static bool Marked(Texture2D block, int x)
    {
        bool red = false, green = false;
        for (int y = 0; y < block.height; y++)
        {
            var pixel = block.GetPixel(x, y);
            // Loose thresholds accept blended or rounded colours while keeping red and green
            // distinct.
            if (pixel.r > 0.6f && pixel.g < 0.3f) red = true;
            if (pixel.g > 0.6f && pixel.r < 0.3f) green = true;
        }
        return red && green;
    }

    // Compares two columns pixel for pixel, skipping the first and last rows,
    // with a loose tolerance for the copy's rounding.
    internal static bool SameColumn(Texture2D block, int a, int b)
    {
        for (int y = 1; y < block.height - 1; y++)
        {
            var pixelA = block.GetPixel(a, y);
            var pixelB = block.GetPixel(b, y);
            // Only red and green are compared. Blue and alpha are ignored.
            if (Mathf.Abs(pixelA.r - pixelB.r) > 0.25f || Mathf.Abs(pixelA.g - pixelB.g) > 0.25f) return false;
        }
        return true;
    }

    // Screen rect -> normalized texture coords. With `flip` the UV rect has a
    // negative height, reading the texture the other way up.
    internal Rect HudUv(Rect r, bool flip)
    {
        // Traced: at scale 1 with a 1000×500 texture, rect (100, 50, 200, 100) gives x 0.1, width
        // 0.2 and height 0.2. Unflipped, y is 1 − 150/500 = 0.7. Flipped, y is 0.3 with height
        // −0.2, which reads rows 0.3 down to 0.1.
        float scale = _scale, texWidth = _hudTexture.width, texHeight = _hudTexture.height;
        float x = r.x * scale / texWidth, width = r.width * scale / texWidth, height = r.height * scale / texHeight;
        return flip
            ? new Rect(x, r.yMax * scale / texHeight, width, -height)
            : new Rect(x, 1f - r.yMax * scale / texHeight, width, height);
    }

    // Paints one panel into the HUD texture, then restores the previous render
    // target and GUI colour.
    internal void RenderIntoHud(Action draw)
    {
        var saved = RenderTexture.active;
        var colour = GUI.color;
        UiSkin.SuppressShadows = true; // soft shadows are live-only screen effects
        try
        {
            RenderTexture.active = _hudTexture;
            // The panel's GUI calls land in the HUD texture while it is active.
            draw();
        }
        finally
        {
            // The target and colour are restored even if draw throws, so later drawing never lands
            // in the cache.
            RenderTexture.active = saved;
            UiSkin.SuppressShadows = false;
            GUI.color = colour;
        }
    }

    // Clears the cached pixels for `rect`, one pixel wider on every side, so a
    // redraw starts from transparent. Must run while the HUD texture is active.
    private void ClearHudArea(Rect rect)
    {
        var uv = HudUv(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), _hudFlip);
        float texWidth = _hudTexture.width, texHeight = _hudTexture.height;
        GL.Viewport(new Rect(uv.x * texWidth, Mathf.Min(uv.y, uv.y + uv.height) * texHeight,
            uv.width * texWidth, Mathf.Abs(uv.height) * texHeight));
        GL.Clear(false, true, new Color(0, 0, 0, 0));
        GL.Viewport(new Rect(0, 0, texWidth, texHeight));
    }

    // Draws the cached pixels for `rect`, one pixel wider on every side, in
    // plain white so the current tint isn't applied a second time.
    internal void BlitHud(Rect rect)
    {
        var whole = new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2);
        // The UV rect is computed from the same enlarged rect, so the texels line up with the
        // screen area they are drawn into.
        var uv = HudUv(whole, _hudFlip);
        var colour = GUI.color;
        GUI.color = Color.white;
        GUI.DrawTextureWithTexCoords(whole, _hudTexture, uv, false);
        GUI.color = colour;
    }

    // One-way off switch so a single bad Unity call does not repeat every
    // frame for the whole session; the HUD draws live from then on.
    internal void DisableHudCache(string reason)
    {
        // The flag is set before release, and HudCacheReady tests it first, so the cache is never
        // rebuilt this session.
        Ui._hudBroken = true;
        ReleaseHudCache();
        _p.Log.LogWarning("[ui] battle HUD cache off, drawing live: " + reason);
    }

    internal void ReleaseHudCache()
    {
        if (_hudTexture == null) return;
        if (RenderTexture.active == _hudTexture) RenderTexture.active = null; // never leave a dangling target bound
        _hudTexture.Release();
        UnityEngine.Object.Destroy(_hudTexture);
        // Clearing the reference makes HudCacheReady see null and build a fresh texture next time.
        Ui._hudTexture = null;
    }
}
