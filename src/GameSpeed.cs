/*
 * Keeps the game tempo in static fields: a speed of 1 or 2 and a pause flag, combined into Scale
 * and written into Unity's Time.timeScale by Apply. The toggles and ToNormal change the fields and
 * then call Apply, while Reset only clears the fields. Also draws three icon sprites pixel by
 * pixel and caches them.
 */
using UnityEngine;

/// <summary>Two tempos. The world runs at 1x unless the player turns it up. Pause stops it all.</summary>
public static class GameSpeed
{
    public static int Speed = 1;        // 1 normal, 2 fast
    public static bool Paused;
    /// <summary>
    /// Pause wins over speed: while paused the scale is 0 whatever Speed holds.
    /// </summary>
    public static float Scale => Paused ? 0f : Speed;

    public static void Apply() => Time.timeScale = Scale;

    /// <summary>Hard reset for a restart.</summary>
    public static void Reset()
    {
        // Only the fields change here. Time.timeScale keeps its old value until Apply runs.
        Paused = false;
        Speed = 1;
    }

    public static void TogglePause()
    {
        Paused = !Paused;
        Apply();
        Sfx.Play("sfx_click", 0.7f, 0.06f, 0.06f);
    }

    public static void Resume()
    {
        if (!Paused) return;
        Paused = false;
        Apply();
        Sfx.Play("sfx_click", 0.7f, 0.06f, 0.06f);
    }

    /// <summary>Drops to normal speed are counted, with the reason for the last one.</summary>
    public static int Drops;
    public static string LastDrop;
    public static void ToNormal(string why)
    {
        // Returns early at 1x, so Drops counts only real changes of speed.
        if (Speed == 1) return;
        Speed = 1;
        Drops++;
        LastDrop = why;
        // Applies only while the clock runs faster than normal. When paused, timeScale is 0, so
        // the pause holds and the new speed takes effect at the next Apply.
        if (Time.timeScale > 1.01f) Apply();
        DropAt = Time.unscaledTime;
        Debug.Log("[Speed] -> 1x (" + why + ")");
    }

    public static void ToggleFast()
    {
        // Flips between 1 and 2 and always unpauses.
        Speed = Speed == 1 ? 2 : 1;
        Paused = false;
        Apply();
        Sfx.Play("sfx_click", 0.7f, 0.06f, 0.06f);
    }

    public static float DropAt = -99f;   // realtime of the last drop to normal

    // three flat glyphs drawn in code: pause, fast, play
    static Sprite pause, fast, play;

    /// <summary>
    /// Each icon is drawn on first access and reused afterwards.
    /// </summary>
    public static Sprite PauseIcon => pause ??= Glyph(0);
    public static Sprite FastIcon => fast ??= Glyph(1);
    public static Sprite PlayIcon => play ??= Glyph(2);

    static Sprite Glyph(int kind)
    {
        const int S = 128; const float c = 64f;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        var px = new Color32[S * S];
        // 0 pause ||, 1 fast >>, 2 play ►
        bool Tri(float x, float y, float x0, float pad)
        {
            float w = 44f;
            if (x < x0 - pad || x > x0 + w + pad) return false;
            // A right-pointing triangle whose flat side sits at x0 and which is 44 px wide. Its
            // half-height is 40 plus pad at the base, shrinking linearly to pad at the tip. At
            // x0+22 it is 20+pad.
            float half = (1f - (x - x0) / w) * 40f + pad;
            return Mathf.Abs(y - 64f) < half;
        }
        bool In(float x, float y, float pad)
        {
            if (kind == 0) return (Mathf.Abs(x - 44f) < 14f + pad || Mathf.Abs(x - 84f) < 14f + pad)
                                  && Mathf.Abs(y - 64f) < 40f + pad;
            if (kind == 1) return Tri(x, y, 18f, pad) || Tri(x, y, 62f, pad);
            return Tri(x, y, 42f, pad);
        }
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                bool inIn = In(x + .5f, y + .5f, 0f);
                // A pixel inside the pad-5 shape but outside the exact one becomes the dark 5 px
                // halo, and pixels outside both stay transparent.
                bool inHalo = In(x + .5f, y + .5f, 5f);
                // Fill brightness runs from 0.8 at the bottom row to just under 1.0 at the top.
                float sh = .8f + .2f * (y / (float)S);
                px[y * S + x] = inIn
                    ? new Color32((byte)(255 * sh), (byte)(214 * sh), (byte)(120 * sh), 255)
                    : (inHalo ? new Color32(36, 24, 12, 230) : new Color32(0, 0, 0, 0));
            }
        tex.SetPixels32(px);
        tex.Apply();
        tex.wrapMode = TextureWrapMode.Clamp;
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
    }
}
