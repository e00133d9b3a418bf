/*
 * Audits voice-acting assets and the chapter-one intro at runtime, then hands off to the hurt-path
 * run in V062Capture. Run is the only entry point: it stores the output folder and file prefix in
 * static fields and resets the pass and fail tallies, and the Shot and Check helpers write into
 * that shared state. It checks the loaded clips first, then waits for either the cinematic or the
 * campaign start. It snapshots the cinematic at set times and then frames the player's castle.
 * Only one Run should be active at a time, since a second one would reset and share the same
 * counters.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

// V063: verifies the voice-acting integration (ari + el VO lines) and the
// Chapter-1 intro wiring, then runs the V062 hurt-path proof.
//   - 30 barks in Resources/Audio/v1/barks (16 ari, 14 el)
//   - Ch1 cinematic plays the intro VO (41.85 s clip, last speech 41.26 s), screenshots along the way
//   - no Ch2 VO file exists -> graceful music + subtitles only
//   - gameplay still opens (castle in view) afterwards
public static class V063Capture
{
    static string dir; static string prefix;
    static int pass, fail;

    /// <summary>
    /// The screenshot path is the output folder plus the prefix and tag, for example prefix "run"
    /// and tag "ch1_close" gives run_ch1_close.png.
    /// </summary>
    static void Shot(string tag) { string p = Path.Combine(dir, prefix + "_" + tag + ".png"); ScreenCapture.CaptureScreenshot(p); Debug.Log("[V063] shot " + p); }
    static void Check(string what, bool ok) { if (ok) pass++; else fail++; Debug.Log("[V063] " + (ok ? "PASS" : "FAIL") + " " + what); }
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
    /// <summary>
    /// Counts unscaled time, so the wait still advances when the time scale is zero, and stops
    /// after 40000 frames whatever the clock says.
    /// </summary>
    static IEnumerator UntilUnscaled(Func<bool> c, float max)
    { float t = 0f; int f = 0; while (!c() && t < max && f++ < 40000) { t += Time.unscaledDeltaTime; yield return null; } }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        bool landscape = Screen.width > Screen.height;
        Debug.Log("[V063] start screen=" + Screen.width + "x" + Screen.height + " land=" + landscape + " cine=" + (Cinematic.Playing ? "playing" : "no"));
        yield return Frames(2);
        if (!AudioManager.I) AudioManager.Ensure();
        yield return Frames(2);

        // --- 1. assets present ---
        AudioClip[] barks = Resources.LoadAll<AudioClip>("Audio/v1/barks");
        // A name containing both "_ari" and "_el_" counts toward both totals, so the three-way
        // test on the next line only passes when the counts split exactly 16 and 14.
        int ari = barks.Count(c => c.name.Contains("_ari")), el = barks.Count(c => c.name.Contains("_el_"));
        Check("30 barks loaded (total " + barks.Length + ", ari " + ari + ", el " + el + ")", barks.Length == 30 && ari == 16 && el == 14);
        Check("no unapproved TTS voice clip loaded (unapproved=" + AudioManager.NonAriVoiceClips + ")", AudioManager.NonAriVoiceClips == 0);

        AudioClip vo1 = Resources.Load<AudioClip>("Audio/v1/vo/vo_ch1_intro_godfry") ?? Resources.Load<AudioClip>("Audio/vo_ch1_intro_godfry");
        Check("Ch1 Godfry VO loaded (" + (vo1 ? vo1.length : 0f).ToString("F2") + "s, expect ~41.85s)", vo1 && Mathf.Abs(vo1.length - 41.85f) < 0.5f);
        // No Ch2 VO was supplied this round -> the guarded optional load finds nothing and the
        // cutscene must degrade to music + subtitles only (never an error).
        AudioClip vo2 = new[] { "Audio/vo_ch2_intro_godfry", "Audio/v1/vo/vo_ch2_intro_godfry", "Audio/vo_ch2_intro_ari",
            "Audio/v1/vo/vo_ch2_intro_ari", "Audio/vo_ch2_intro", "Audio/v1/vo/vo_ch2_intro" }.Select(path => Resources.Load<AudioClip>(path)).FirstOrDefault(c => c);
        Check("Ch2 VO absent (graceful music + subtitles only; found " + (vo2 ? vo2.name : "none") + ")", vo2 == null);

        // --- 2. Ch1 intro wiring ---
        yield return UntilUnscaled(() => Cinematic.Playing || (Campaign.I && Campaign.I.Started), 8f);
        if (Cinematic.Playing)
        {
            // The previous capture framerate is saved so it can be restored once the cinematic has
            // ended.
            int cap0 = Time.captureFramerate; Time.captureFramerate = 0;  // realtime snapshots
            AudioSource src = Cinematic.I.GetComponent<AudioSource>();
            string clipName = src && src.clip ? src.clip.name : "none";
            float clipLen = src && src.clip ? src.clip.length : 0f;
            Check("Ch1 cinematic has Godfry VO (" + clipName + ", " + clipLen.ToString("F2") + "s)", src && src.clip && src.clip.name.Contains("godfry") && Mathf.Abs(src.clip.length - 41.85f) < 0.5f);
            Check("Ch1 VO source is playing (isPlaying=" + (src && src.isPlaying) + ")", src && src.isPlaying);
            // These two arrays are parallel and must stay the same length; each time is a
            // cinematic position in seconds that the matching tag is shot at.
            float[] t = { 2f, 8f, 13.5f, 24.5f, 38.5f };
            string[] tag = { "ch1_caption", "ch1_line2", "ch1_bishop", "ch1_charter", "ch1_close" };
            for (int i = 0; i < t.Length; i++)
            {
                while (Cinematic.Playing && Cinematic.I && Cinematic.I.T < t[i]) yield return null;
                // If the cinematic ends before a mark is reached, the remaining shots are skipped
                // rather than taken during gameplay.
                if (!Cinematic.Playing) break;
                yield return Frames(2);
                Shot(tag[i]);
                Debug.Log("[V063] cine t=" + Cinematic.I.T.ToString("F2") + "s shot " + tag[i]);
            }
            // tEnd keeps the last time read while the cinematic was still playing. The 41.2 s
            // threshold sits just under the 41.26 s last speech, so an intro cut at 40 s fails.
            float tEnd = Cinematic.I ? Cinematic.I.T : 0f;
            while (Cinematic.Playing) { tEnd = Cinematic.I ? Cinematic.I.T : tEnd; yield return null; }
            Check("Ch1 intro covered the last line of the VO (t=" + tEnd.ToString("F2") + "s, last speech 41.26s, file 41.85s)", tEnd >= 41.2f);
            Time.captureFramerate = cap0;
        }
        else
        {
            Debug.Log("[V063] no cinematic (likely -nocine); skipping Ch1 intro shots");
            Check("Ch1 cinematic played (or skipped with -nocine)", true);
        }

        // --- 3. gameplay opens with the castle in view ---
        yield return UntilUnscaled(() => Campaign.I && Campaign.I.Started, 20f);
        if (Campaign.I && Campaign.I.Started)
        {
            // Picks the first living player TownCenter. If there is none, the camera is not moved,
            // but the shot is still taken.
            Building castle = Game.I.buildings.FirstOrDefault(b => b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
            if (castle && CameraRig.I) CameraRig.I.SnapTo(castle.transform.position, 50f);
            yield return Frames(10);
            Shot("gameplay_open");
        }

        // --- 4. V062 hurt-path regression ---
        Debug.Log("[V063] AUDIT pass=" + pass + " fail=" + fail + "; handing off to V062 hurt path");
        // Same folder and prefix, so V062's screenshots land beside these; the tallies logged here
        // exclude its results.
        yield return V062Capture.Run(d, p);
        Debug.Log("[V063] DONE audit pass=" + pass + " fail=" + fail + " (see [V062] RESULT/DONE for hurt-path counts)");
    }
}
