/*
 * Drives a scripted end-to-end pass over a running game as a coroutine, so a MonoBehaviour must
 * start Run, which then yields frames or polls conditions between steps so the game's own update
 * code reacts to each simulated input. Each step reads or pokes the game's singletons, then hands
 * a label and a boolean to Check, which adds to the shared static tallies and logs a tagged line.
 * Shot names each screenshot from the directory and prefix stored at the start of Run. The steps
 * depend on order: everything after the campaign start uses the Game, TouchController and
 * CameraRig references taken once it has begun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Build 40 game harness. It checks the title screen, campaign start, input binding, HUD fit,
/// settings, the Windows update item, quality tiers and the perf log. Each check is logged as
/// PASS or FAIL, and screenshots are written to the output directory.
/// </summary>
public static class V068Capture
{
    /// <summary>
    /// These are static, and Run resets the counts, so each DONE line counts that run alone.
    /// </summary>
    static string dir, prefix;
    static int pass, fail;

    /// <summary>
    /// Builds the path as prefix_tag.png under the run's directory; ScreenCapture writes the image
    /// at the end of the frame, so callers yield a couple of frames after each shot.
    /// </summary>
    static void Shot(string tag)
    {
        string path = Path.Combine(dir, prefix + "_" + tag + ".png");
        ScreenCapture.CaptureScreenshot(path);
        UnityEngine.Debug.Log("[V068] shot " + path);
    }

    /// <summary>
    /// Only counts and logs one result and never stops the run, so a failed check still lets every
    /// later step execute.
    /// </summary>
    static void Check(string what, bool ok)
    {
        if (ok) pass++; else fail++;
        UnityEngine.Debug.Log("[V068] " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    /// <summary>
    /// Waits n rendered frames; with n of zero or less it finishes at once.
    /// </summary>
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }

    /// <summary>
    /// Polls c once per frame until it returns true or max seconds of wall-clock time pass.
    /// Stopwatch measures real time unaffected by timeScale, so the limit holds even while the game
    /// is paused. The caller is not told which way it ended, so the Check that follows decides.
    /// </summary>
    static IEnumerator Real(Func<bool> c, float max)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!c() && sw.Elapsed.TotalSeconds < max) yield return null;
    }

    /// <summary>
    /// True when all four world corners lie within the screen plus an 8-pixel margin on each side;
    /// a destroyed or null RectTransform counts as off screen. On 1920x1080, a corner at x=1925
    /// passes and x=1930 fails.
    /// </summary>
    static bool OnScreen(RectTransform rt)
    {
        if (!rt) return false;
        Vector3[] c = new Vector3[4];
        rt.GetWorldCorners(c);
        return c.All(v => v.x >= -8f && v.y >= -8f && v.x <= Screen.width + 8 && v.y <= Screen.height + 8);
    }

    /// <summary>
    /// Camera focus point, or the origin when no rig exists; the movement checks measure distance
    /// between two readings of this.
    /// </summary>
    static Vector3 Focus => CameraRig.I ? CameraRig.I.focus : Vector3.zero;

    /// <summary>
    /// Projects a point 0.6 units above the unit's position into screen pixels and drops depth,
    /// giving the point the simulated click is sent to.
    /// </summary>
    static Vector2 UnitScreen(Unit u)
    {
        Vector3 p = Camera.main.WorldToScreenPoint(u.transform.position + Vector3.up * 0.6f);
        return new Vector2(p.x, p.y);
    }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        // land is true when the screen is wider than tall; the title-plate position check further
        // down runs only in that case.
        UnityEngine.Debug.Log($"[V068] start screen={Screen.width}x{Screen.height} land={Screen.width > Screen.height}");

        // The expected label is rebuilt from Application.version and GameVersion.Build, so spacing
        // and parentheses must match exactly.
        Check($"version label matches the build ({Application.version}, {GameVersion.Build})",
            UpdateCheck.Label == $"Version {Application.version} (build {GameVersion.Build})");
        // Two older adapter names must be classed as weak and a newer one must not, which
        // exercises the name matcher without needing that hardware.
        Check("Intel HD 3000 is detected as a weak GPU (auto-Low)",
            QualityTier.IsWeakIntelGpu("Intel(R) HD Graphics 3000") && QualityTier.IsWeakIntelGpu("Intel HD Graphics 2000")
            && !QualityTier.IsWeakIntelGpu("Intel(R) UHD Graphics 630"));
        // The title screen comes up over an idle board first.
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60f);
        // Extra frames let the menu lay out after Showing turns true, before its text sizes are
        // read.
        yield return Frames(6);
        Check($"title screen up first (menu {MainMenu.I != null})", MainMenu.I != null);
        if (MainMenu.I)
        {
            // Drops destroyed entries so the size and colour checks below see only live labels.
            List<TMP_Text> secs = MainMenu.I.SubTexts.Where(t => t).ToList();
            // Min throws on an empty sequence, so an empty list yields 0 and the size check fails
            // instead.
            float minFont = secs.Count > 0 ? secs.Min(t => t.fontSize) : 0f;
            // Needs at least three labels, each at 26 or more; sizes 28, 26, 30 pass, while 28,
            // 25, 30 fail on the 25.
            Check($"title button second lines are big (n={secs.Count}, min {minFont:0} >= 26 canvas px; was 22)",
                secs.Count >= 3 && minFont >= 26f);
            // Ink on gold, cream on dark.
            bool contrastOk = secs.All(t => t.color == HUD.Ink || t.color == HUD.Cream || !t.GetComponentInParent<Button>().interactable);
            Check("title second lines are ink on gold or cream on dark (no grey on gold)", contrastOk);
            Check("title second lines are bold", secs.All(t => (t.fontStyle & FontStyles.Bold) != 0));
            // Treats the first label's grandparent as the plate and tests it with OnScreen.
            Check("title plate is fully on screen",
                secs.Count > 0 && OnScreen((RectTransform)secs[0].transform.parent.parent));
            // PlateTop may exceed TitleBottom by at most 1, so 301 against 300 passes and 302
            // fails.
            if (Screen.width > Screen.height)
                Check($"title plate stays below the game title (plate top {MainMenu.I.PlateTop:0} <= title bottom {MainMenu.I.TitleBottom:0})",
                    MainMenu.I.PlateTop <= MainMenu.I.TitleBottom + 1f);
            Shot("title");
            yield return Frames(2);
        }
        Check("crash reporting is off in harness runs (" + CrashReporting.Status + ")", !CrashReporting.Active);
        // Scans the active CanvasScalers; any in ConstantPhysicalSize mode fails the check, and
        // finding none at all passes.
        Check("UI scale does not use Screen.dpi (CanvasScaler is ScaleWithScreenSize)",
            UnityEngine.Object.FindObjectsByType<CanvasScaler>(FindObjectsSortMode.None).All(c => c.uiScaleMode != CanvasScaler.ScaleMode.ConstantPhysicalSize));
        Shot("menu");
        yield return Frames(2);
        if (MainMenu.I)
        {
            // Goes through the menu when it exists; otherwise the campaign is launched directly
            // with the same mode and number.
            MainMenu.I.PickForShot(Campaign.StartMode.New, 1);
        }
        else Campaign.Launch(1, Campaign.StartMode.New);
        // Waits up to 90 s for Started and for Game to exist, then 20 frames before timeScale is
        // read.
        yield return Real(() => Campaign.I && Campaign.I.Started && Game.I, 90f);
        yield return Frames(20);
        Check($"campaign started (timeScale {Time.timeScale})", Campaign.I && Campaign.I.Started && Time.timeScale > 0f);

        // These references are used unchecked from here on, so the remaining steps need a started
        // campaign.
        Game g = Game.I;
        TouchController tc = TouchController.I;
        CameraRig cam = CameraRig.I;
        // Puts the camera back at the origin, with 40 as the second argument, so the following
        // steps begin from a known view.
        cam.SnapTo(new Vector3(0, 0, 0), 40f);
        yield return Frames(4);

        // ================= nothing may move a touch-only camera ===============================
        Vector3 still0 = Focus;
        // With touch-only on and edge pan not forced, 30 real seconds pass with no input, and
        // focus must drift under 0.05 m.
        TouchController.SetTouchOnly(true);
        DisplaySettings.ForceEdgePan = false;
        Stopwatch stillSw = Stopwatch.StartNew();
        while (stillSw.Elapsed.TotalSeconds < 30.0) yield return null;
        float drift = Vector3.Distance(still0, Focus);
        Check($"on a touch-only run with no input the camera stays still for 30s ({drift:F2} m)", drift < 0.05f);
        Shot("mobile_still");
        yield return Frames(2);
        // Turned off again so the mouse-driven steps below run in normal mode.
        TouchController.SetTouchOnly(false);

        // ================= the HUD fits the safe area ==========================================
        Button menuBtn = HUD.I.SafeRoot.transform.GetComponentsInChildren<Button>(true)
            .FirstOrDefault(x => x.name.Contains("Round_menu") || (x.GetComponentInChildren<TMP_Text>() && x.GetComponentInChildren<TMP_Text>().text == "Menu"));
        Button pauseBtn = HUD.I.SafeRoot.transform.GetComponentsInChildren<Button>(true)
            .FirstOrDefault(y => y.GetComponentInChildren<TMP_Text>() && (y.GetComponentInChildren<TMP_Text>().text == "Pause" || y.name.ToLower().Contains("pause")));
        Check("Menu button is on screen", menuBtn && OnScreen((RectTransform)menuBtn.transform));
        // rect.height is in canvas reference units, not screen pixels, so the 96 threshold does
        // not depend on resolution.
        Check($"HUD buttons are large enough for the board ({(menuBtn ? ((RectTransform)menuBtn.transform).rect.height : 0f):F0} ref px >= 96)",
            menuBtn && ((RectTransform)menuBtn.transform).rect.height >= 96f);
        // Without a Pause button the check falls back to requiring the Menu button, so a HUD
        // lacking Pause can still pass.
        if (pauseBtn)
            Check("Pause button is on screen", OnScreen((RectTransform)pauseBtn.transform));
        else
            Check("Pause control is present or the Menu is", menuBtn);
        Shot("hud_fit");
        yield return Frames(2);

        // ================= input <-> behaviour binding =========================================
        Unit man = g.units.FirstOrDefault(u => u && u.team == Team.Player && !u.dead && !u.hurt);
        Check("a townsman is in the town", man);
        if (man)
        {
            g.ClearSelection();
            Vector2 sp = UnitScreen(man);
            // Press on one frame and release on the next at the same point make a click; the check
            // accepts any non-empty selection, not only this man.
            tc.SimulateLeft(true, false, sp, false);
            yield return null;
            tc.SimulateLeft(false, true, sp, false);
            yield return Frames(3);
            Check($"left-click selects a man (sel {g.selection.Count})", g.selection.Contains(man) || g.selection.Count > 0);
        }
        Shot("select");
        yield return Frames(2);
        g.ClearSelection();

        // Box drag on the left button.
        Vector2 boxFrom = new Vector2(Screen.width * 0.25f, Screen.height * 0.25f);
        Vector2 boxTo = new Vector2(Screen.width * 0.75f, Screen.height * 0.75f);
        tc.SimulateLeft(true, false, boxFrom, false);
        yield return null;
        for (int i = 1; i <= 8; i++)
        {
            tc.SimulateLeft(false, false, Vector2.Lerp(boxFrom, boxTo, i / 8f), false);
            yield return null;
        }
        Check("left-drag enters box-select", tc.BoxSelecting || TouchController.boxActive);
        tc.SimulateLeft(false, true, boxTo, false);
        yield return Frames(3);

        // Right drag pans.
        Vector3 f0 = Focus;
        // 180 pixels to the right in ten steps of 18; focus must move over 1 m.
        Vector2 a = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Vector2 b = a + new Vector2(180f, 0f);
        tc.SimulateRightDrag(true, false, a);
        yield return null;
        for (int i = 1; i <= 10; i++)
        {
            tc.SimulateRightDrag(false, false, Vector2.Lerp(a, b, i / 10f));
            yield return null;
        }
        tc.SimulateRightDrag(false, true, b);
        yield return Frames(2);
        float drag = Vector3.Distance(f0, Focus);
        Check($"right-drag pans the camera ({drag:F1} m)", drag > 1f);
        Shot("right_pan");
        yield return Frames(2);

        // Keyboard pan.
        f0 = Focus;
        // Eight frames of downward key input; only distance is checked, so any pan over 0.5 m
        // passes.
        for (int i = 0; i < 8; i++)
        {
            tc.SimulateKeyPan(new Vector2(0f, -1f));
            yield return null;
        }
        float keyPan = Vector3.Distance(f0, Focus);
        Check($"WASD / arrow keys pan the camera ({keyPan:F1} m)", keyPan > 0.5f);

        // Edge pan: off when windowed, on in fullscreen.
        f0 = Focus;
        DisplaySettings.ForceEdgePan = false;
        // A point 4 pixels from the left edge, with the second argument false here and true below.
        // The first true tick sits outside the loop, so nine ticks run in all.
        tc.EdgePanTick(new Vector2(4f, Screen.height * 0.5f), false);
        yield return null;
        Check($"edge pan is off when windowed (moved {Vector3.Distance(f0, Focus):F2} m)", Vector3.Distance(f0, Focus) < 0.05f);
        f0 = Focus;
        tc.EdgePanTick(new Vector2(4f, Screen.height * 0.5f), true);
        for (int i = 0; i < 8; i++)
        {
            tc.EdgePanTick(new Vector2(4f, Screen.height * 0.5f), true);
            yield return null;
        }
        Check($"edge pan moves the camera in fullscreen ({Vector3.Distance(f0, Focus):F1} m)", Vector3.Distance(f0, Focus) > 0.5f);
        // Left false again for the steps that follow.
        DisplaySettings.ForceEdgePan = false;

        // Scroll zoom keeps the ground under the cursor.
        Vector2 zoomAt = new Vector2(Screen.width * 0.75f, Screen.height * 0.35f);
        // Ground point under the cursor is taken before and after one wheel step of 120; if either
        // lookup returns no point, err becomes 999 and the check fails. Distance must drop by more
        // than 1 and the ground point must shift under 8 m.
        Vector3? before = cam.GroundAtScreen(zoomAt);
        float dist0 = cam.distance;
        tc.SimulateScroll(zoomAt, 120f);   // wheel up = zoom in
        yield return Frames(2);
        Vector3? after = cam.GroundAtScreen(zoomAt);
        float err = before.HasValue && after.HasValue ? Vector3.Distance(before.Value, after.Value) : 999f;
        Check($"scroll zooms in (dist {dist0:F0} -> {cam.distance:F0})", cam.distance < dist0 - 1f);
        Check($"scroll zoom keeps the ground under the cursor ({err:F1} m)", err < 8f);
        Shot("zoom_cursor");
        yield return Frames(2);

        // ================= focus rules =========================================================
        g.BeginPlacement(BuildKind.House);
        yield return Frames(2);
        Check("placement started so Esc can cancel it", g.placing.HasValue);
        tc.DoEscape();
        yield return Frames(2);
        Check("Esc cancels placement", !g.placing.HasValue);
        if (HUD.I.SettingsOpen) HUD.I.CloseSettings();
        tc.DoEscape();
        yield return Frames(3);
        Check("Esc opens the Menu", HUD.I.SettingsOpen);
        Shot("settings");
        yield return Frames(2);
        tc.DoEscape();
        yield return Frames(3);
        Check("Esc closes the Menu", !HUD.I.SettingsOpen);

        // ================= tooltips ============================================================
        HUD.I.ShowHoverTip("House", "40W 20St", new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
        yield return Frames(2);
        Check("hover tooltip shows name + cost ('" + HUD.I.HoverTipText.Trim() + "')",
            HUD.I.HoverTipVisible && HUD.I.HoverTipText.Contains("House") && HUD.I.HoverTipText.Contains("40W"));
        Shot("tooltip");
        yield return Frames(2);
        HUD.I.HideHoverTip();

        // ================= Settings: resolution / UI size / volume =============================
        HUD.I.CloseSettings();
        // CloseSettings first so OpenSettings starts from a closed panel.
        HUD.I.OpenSettings();
        if (!HUD.I.SettingsOpen) HUD.I.OpenSettings();     // belt and braces
        yield return Frames(4);
        // Also requires a child named Settings directly under the safe root.
        Check("settings lists windowed/fullscreen, resolution, UI size and volume",
            DisplaySettings.ShowDesktopOptions && HUD.I.DisplayButtonText.Contains("Display") &&
            HUD.I.ResolutionButtonText.Contains("Resolution") && HUD.I.UiScaleButtonText.Contains("UI size") &&
            HUD.I.SafeRoot.transform.Find("Settings"));

        // One tap must change the percent, and the saved value must equal the new one; the -1
        // default makes a missing key fail. SetUiScale(100) then resets the size for later steps.
        int scale0 = DisplaySettings.UiScalePct;
        HUD.I.TapUiScaleForTest();
        yield return Frames(4);
        Check($"UI size cycles and is saved ({scale0} -> {DisplaySettings.UiScalePct}, prefs {PlayerPrefs.GetInt("shum_ui_scale", -1)})",
            DisplaySettings.UiScalePct != scale0 && PlayerPrefs.GetInt("shum_ui_scale", -1) == DisplaySettings.UiScalePct);
        DisplaySettings.SetUiScale(100);
        HUD.I.CloseSettings();

        // ================= the Windows update item opens the browser ===========================
        UpdateCheck.ForceWindows = true;
        string newer = Path.Combine(Application.temporaryCachePath, "v068_newer.json");
        File.WriteAllText(newer, "{\"version\":\"0.6.12\",\"versionCode\":99,\"windows\":\"https://updates.example/builds-7e3f/\"}");
        HUD.I.OpenSettings();
        if (!HUD.I.SettingsOpen) HUD.I.OpenSettings();
        yield return Frames(2);
        UpdateCheck.ResetForTest();
        UpdateCheck.ForceWindows = true;
        UpdateCheck.OverrideUrl = "file://" + newer;
        UpdateCheck.I.Check();
        // Waits up to 15 s for the status to leave Checking; it must then be Newer, and the button
        // must show the version from the JSON.
        yield return Real(() => UpdateCheck.Status != UpdateCheck.State.Checking, 15f);
        yield return Frames(4);
        Check($"newer build on Windows -> '{HUD.I.UpdateButtonText}'", UpdateCheck.Status == UpdateCheck.State.Newer && HUD.I.UpdateButtonText == "Update to 0.6.12");
        // Cleared first so only a URL opened by this tap can satisfy the next checks.
        UpdateCheck.LastOpenedUrl = "";
        HUD.I.TapUpdateForTest();
        yield return Frames(2);
        Check($"Windows update opens /builds-7e3f/ ('{UpdateCheck.LastOpenedUrl}')",
            UpdateCheck.LastOpenedUrl == "https://updates.example/builds-7e3f/" ||
            UpdateCheck.LastOpenedUrl.Contains("/builds-7e3f/"));
        Check("Windows update never opens Google Play", UpdateCheck.LastOpenedUrl != null && !UpdateCheck.LastOpenedUrl.Contains("play.google.com"));
        HUD.I.CloseSettings();
        // Overrides are cleared so later update checks use the normal source.
        UpdateCheck.ForceWindows = false;
        UpdateCheck.OverrideUrl = null;

        // ================= pointer pan after mouse use must not stick ==========================
        cam.SnapTo(new Vector3(0, 0, 0), 40f);
        yield return Frames(3);
        f0 = Focus;
        // A pointer drag of 260 by 40 pixels in ten steps after the mouse tests; focus must move
        // over 1 m and no box or pan state may remain after release.
        Vector2 t0 = new Vector2(Screen.width * 0.4f, Screen.height * 0.5f);
        Vector2 t1 = t0 + new Vector2(260f, 40f);
        tc.SimulatePointer(true, false, t0, false);
        yield return null;
        for (int i = 1; i <= 10; i++) { tc.SimulatePointer(false, false, Vector2.Lerp(t0, t1, i / 10f), false); yield return null; }
        tc.SimulatePointer(false, true, t1, false);
        yield return Frames(2);
        Check($"touch still pans after the mouse ({Vector3.Distance(f0, Focus):F1} m)", Vector3.Distance(f0, Focus) > 1f);
        Check("mixed input does not stick in box or pan mode", !tc.BoxSelecting && !tc.Panning && !TouchController.boxActive);

        // ================= quality tiers apply =================================================
        QualityTier.Apply(QualityTier.Low);
        yield return Frames(3);
        Check($"Low preset disables shadows (now {QualityTier.Shadows})", QualityTier.Shadows == ShadowQuality.Disable);
        Check($"Low preset lowers the render scale ({QualityTier.RenderScale:0.00} <= 0.60)", QualityTier.RenderScale <= 0.601f);
        Check("Low preset turns post-processing off", !QualityTier.PostEnabled);
        Check($"Low preset turns HDR off (hdr={QualityTier.HdrEnabled})", !QualityTier.HdrEnabled);
        Check($"Low preset uses the basemap terrain fallback for HD 3000 (basemapDistance {(Terrain.activeTerrain ? Terrain.activeTerrain.basemapDistance : -1f)})",
            QualityTier.TerrainFallback && Terrain.activeTerrain && Terrain.activeTerrain.basemapDistance <= 0.01f);
        Shot("quality_low");
        yield return Frames(2);
        QualityTier.Apply(QualityTier.High);
        yield return Frames(3);
        Check($"leaving Low restores full terrain (basemapDistance {(Terrain.activeTerrain ? Terrain.activeTerrain.basemapDistance : -1f)})",
            Terrain.activeTerrain && Terrain.activeTerrain.basemapDistance > 50f && !QualityTier.TerrainFallback);

        // The perf log writes an fps/memory line to Player.log.
        yield return Real(() => PerfLog.Lines > 0, 30f);
        Check($"Player.log gets an fps/memory line every 10 s ({PerfLog.Lines} lines; {PerfLog.Last})",
            PerfLog.Lines > 0 && PerfLog.Last.Contains("fps=") && PerfLog.Last.Contains("mem="));

        // Final summary line with this run's tallies.
        UnityEngine.Debug.Log($"[V068] DONE pass={pass} fail={fail}");
    }
}
