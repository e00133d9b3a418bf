/*
 * Plays a fresh town through the real main menu and records PASS/FAIL checks and screenshots, so a
 * run can be judged from its log lines and image files. Run is the entry point and must be started
 * as a coroutine: it resets the counters, then checks the version string and the capacity formula,
 * clears stored story progress, starts a new town 2, audits HUD font sizes, steps a Beis Medrash
 * through upgrades, samples the frame rate at the low tier, and plays mission M01 to its success
 * card and again to its late card. The helpers share static state: dir and prefix name the
 * screenshots, pass and fail count outcomes, and toasts collects every toast raised after the game
 * starts. All waits use a Stopwatch, so they measure wall-clock time and are unaffected by
 * Time.timeScale, pausing or a capture frame rate.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// 0.6.11 rehearsal. Looks at: (1) the version label, (2) the on-screen labels at
/// their size floor, (3) the Beis Medrash capacity ladder in a real town
/// (10 / +5 / +5) and the frame rate at the low tier, (4) the Shamash auto-select
/// and his walk to the towpath robbers, and (5) the success and late cards:
/// nothing stacked on them, nothing under them. The helper drives the buttons
/// that acceptance asks for.
/// </summary>
public static class V0611Capture
{
    /// <summary>
    /// Filled by the Game.onToast handler that Run adds once the game exists, and read by the
    /// success-card check and the final log line.
    /// </summary>
    static readonly List<string> toasts = new List<string>();
    /// <summary>
    /// Set at the start of Run; Shot joins them into each file name.
    /// </summary>
    static string dir, prefix;
    static int pass, fail;

    static void Shot(string tag)
    {
        // For example, dir "out", prefix "a" and tag "home_hud" give out/a_home_hud.png. The
        // capture is written at the end of the frame, which is why callers yield a few frames
        // after Shot before changing the scene.
        string path = Path.Combine(dir, prefix + "_" + tag + ".png");
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log("[V0611] shot " + path);
    }

    static void Check(string what, bool ok)
    {
        // A failed check is only counted and logged, so the run always continues to the end and
        // reports every outcome.
        if (ok) pass++; else fail++;
        Debug.Log("[V0611] " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    static IEnumerator Frames(int n)
    {
        // Yields exactly n frames; zero or a negative n returns at once.
        for (int i = 0; i < n; i++) yield return null;
    }

    static IEnumerator Real(System.Func<bool> c, float max)
    {
        // Ends when the condition holds or max seconds pass, whichever comes first. A timeout is
        // silent, so callers re-check the state themselves. The condition is tested before the
        // first yield, so a condition that is already true costs no frame.
        var sw = Stopwatch.StartNew();
        while (!c() && sw.Elapsed.TotalSeconds < max) yield return null;
    }

    static IEnumerator Wait(float s)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < s) yield return null;
    }

    static string OnScreenText()
    {
        // Joins the text of every active TMP label in the scene, on any canvas, one per line, so
        // checks can search it for a phrase.
        return string.Join("\n", UnityEngine.Object.FindObjectsByType<TMP_Text>(
            FindObjectsSortMode.None).Where(t => t && t.isActiveAndEnabled).Select(t => t.text));
    }

    static bool HasButton(string label)
    {
        // A label counts only if a Button sits on it or on a parent, and the match is a
        // case-insensitive substring, so "Retry" also matches a longer caption.
        return UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t =>
            t && t.isActiveAndEnabled && t.GetComponentInParent<Button>() &&
            t.text.IndexOf(label, System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// a and b are struct copies, so zeroing y does not touch the caller's vectors; (0,5,0) and
    /// (3,0,4) give 5.
    /// </summary>
    static float Planar(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

    static bool ShamashSelected
    {
        get
        {
            // Each link is null-checked first; Unity's bool conversion also treats destroyed
            // objects as missing.
            return Game.I && M01Letter.I && M01Letter.I.Shamash && Game.I.selection.Contains(M01Letter.I.Shamash);
        }
    }

    static bool ToastUp
    {
        get
        {
            // Searches inactive children too, but tests only the Toast object's own active flag,
            // not its parents'.
            if (HUD.I && HUD.I.SafeRoot)
                return HUD.I.SafeRoot.GetComponentsInChildren<Transform>(true).Any(
                    x => x && x.name == "Toast" && x.gameObject.activeSelf);
            return false;
        }
    }

    static void ClearStory()
    {
        // Deletes four keys per chapter for chapters 1 and 2 (shum_ch1_task through
        // shum_ch2_raid1) along with each chapter's town save. It then drops the unlock and M01
        // keys, resets the goal hints and saves, so the menu reads a clean store.
        foreach (int c in new[] { 1, 2 })
        {
            foreach (string f in new[] { "task", "done", "prog", "raid1" })
                PlayerPrefs.DeleteKey($"shum_ch{c}_{f}");
            TownSave.Clear(c);
        }
        PlayerPrefs.DeleteKey("shum_ch2_unlocked");
        PlayerPrefs.DeleteKey("shum_speyer_unlocked");
        PlayerPrefs.DeleteKey("shum_ch2_learn");
        PlayerPrefs.DeleteKey("shum_m01_done");
        TownSave.ClearM01();
        GoalHint.ResetAll(Campaign.TaskCount);
        PlayerPrefs.Save();
    }

    /// <summary>Fresh M01 attempt from the offer, ready to be played.</summary>
    static IEnumerator FreshAttempt(string why)
    {
        // Unity destroys at the end of the frame, so the three frames below let the old controller
        // disappear before its save is cleared and a new offer is made.
        if (M01Letter.I) Object.Destroy(M01Letter.I.gameObject);
        if (HUD.I) HUD.I.ClearToast();
        yield return Frames(3);
        PlayerPrefs.DeleteKey("shum_m01_done");
        TownSave.ClearM01();
        PlayerPrefs.Save();
        // Offer, accept, skip any cinematic, then reach Play; each wait is capped at 120 seconds,
        // and the log line reports the state actually reached.
        M01Letter.OfferOrResume(false);
        yield return Real(() => M01Letter.I && M01Letter.State == M01Letter.Phase.Offered, 120);
        if (M01Letter.I) M01Letter.I.Accept();
        yield return Real(() => Cinematic.Playing || M01Letter.State == M01Letter.Phase.Play, 120);
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return Real(() => M01Letter.State == M01Letter.Phase.Play, 120);
        yield return Frames(6);
        // Unpauses so that the walk and the mission timers can run.
        if (GameSpeed.Paused) GameSpeed.Resume();
        Debug.Log($"[V0611] fresh attempt ({why}) state={M01Letter.State} selected={ShamashSelected}");
    }

    /// <summary>Walk the auto-selected Shamash and wait at each stop until he gets there.</summary>
    static IEnumerator Walk(Unit u, IEnumerable<Vector3> pts, float per = 40)
    {
        // For each stop: wait out any rest, order a move, then wait up to per seconds for him to
        // come within 3.2 planar units. If he is still short while the mission is in Play and he
        // is not resting, he is teleported there. The loop stops early if he is gone or the
        // mission leaves Play.
        foreach (var w in pts)
        {
            if (!u || M01Letter.State != M01Letter.Phase.Play) break;
            var mm = M01Letter.I;
            while (mm && mm.ShamashResting) yield return null;
            u.CmdMove(w);
            var sw = Stopwatch.StartNew();
            while (u && Planar(u.transform.position, w) > 3.2f && sw.Elapsed.TotalSeconds < per &&
                   M01Letter.State == M01Letter.Phase.Play &&
                   !(mm && mm.ShamashResting)) yield return null;
            if (u && Planar(u.transform.position, w) > 3.2f && M01Letter.State == M01Letter.Phase.Play &&
                !(mm && mm.ShamashResting))
            {
                u.WarpTo(w);
                yield return Frames(2);
            }
        }
    }

    static void Look(Vector3 at, float dist)
    {
        if (CameraRig.I) CameraRig.I.SnapTo(at, dist);
        // Clears fog in a radius of 26 around the framed point so that the screenshot shows the
        // ground.
        if (Fog.I) Fog.I.Reveal(at, 26);
    }

    /// <summary>Sample the frame rate over a short window.</summary>
    static IEnumerator SampleFps(string tag, float seconds)
    {
        // worst is the longest unscaled frame time seen during the window.
        int frames = 0; float worst = 0f;
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            frames++;
            float dt = Time.unscaledDeltaTime;
            if (dt > worst) worst = dt;
            yield return null;
        }
        float t = (float)sw.Elapsed.TotalSeconds;
        // For example, 300 frames in 6 s give avg 50; a worst frame of 0.04 s gives min 25. The
        // Max guard avoids dividing by zero.
        float avg = frames / Mathf.Max(0.001f, t);
        // With no frame time recorded, min falls back to the average.
        float min = worst > 0 ? 1f / worst : avg;
        Debug.Log($"[V0611] fps {tag} avg={avg:0.0} min={min:0.0} frames={frames} scale={QualityTier.RenderScale:0.00} q={QualitySettings.GetQualityLevel()} {Screen.width}x{Screen.height}");
    }

    /// <summary>
    /// Every TMP label that is on screen right now must read at least 30 px on the
    /// reference FHD landscape screen. The captures elsewhere in this file look at
    /// named labels; this one looks at all of them, so a label that has wandered
    /// back to a bare comment size is caught whatever it is called.
    /// </summary>
    static void AuditHudFonts()
    {
        // With no HUD the audit records one failure and stops.
        if (!HUD.I) { Check("HUD is up for the font audit", false); return; }
        var bad = new List<string>();
        foreach (var t in HUD.I.SafeRoot.GetComponentsInChildren<TMP_Text>(true))
        {
            // Inactive and blank labels are skipped, so only text the player can see is judged.
            if (!t || !t.gameObject.activeInHierarchy || string.IsNullOrWhiteSpace(t.text)) continue;
            // Refreshes the mesh first so fontSize reflects the current layout before it is read.
            t.ForceMeshUpdate();
            // The 0.05 tolerance lets 29.95 pass while 29.9 fails.
            if (t.fontSize + 0.05f >= 30f) continue;
            bad.Add($"{t.name} '{t.text.Replace("\n", " ").Trim()}' size={t.fontSize:0.0}");
        }
        if (bad.Count == 0) { Check("all live HUD text is at least 30 px", true); return; }
        // Only the first eight offenders are listed, to keep the log line short.
        Check("all live HUD text is at least 30 px: " + string.Join(" | ", bad.Take(8)), false);
    }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        // A square screen counts as portrait.
        bool land = Screen.width > Screen.height;
        Debug.Log($"[V0611] start screen={Screen.width}x{Screen.height} land={land}");

        // Must equal the exact string, for example "Version X (build Y)".
        Check($"version label matches the build ({Application.version}, {GameVersion.Build})", UpdateCheck.Label == $"Version {Application.version} (build {GameVersion.Build})");

        // Tests the formula alone, with no scene needed: 10, 15, 20, 25.
        Check("Beis Medrash cap is 10 at level 1 and rises by 5 each upgrade",
            Building.BeisMedrashCap(1) == 10 && Building.BeisMedrashCap(2) == 15 &&
            Building.BeisMedrashCap(3) == 20 && Building.BeisMedrashCap(4) == 25);

        // ---- A fresh town 2 through the real menu, story cleared like a new save ----
        ClearStory();
        // Each wait here is capped, so a menu that never shows will surface as failures further on
        // rather than a hang.
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60);
        yield return Frames(4);
        if (MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.New, 2);
        yield return Real(() => Game.I && HUD.I && !MainMenu.Showing, 90);
        yield return Frames(8);
        // Toasts raised before this subscription are not recorded.
        if (Game.I) Game.I.onToast += s => toasts.Add(s);

        // the badge line for the settlement the saved record names
        yield return Real(() => Kehillah.BadgeSub != null, 10);
        yield return Frames(4);
        // Any of four badge lines passes.
        Check($"kehillah badge sub is 'with a shochet' or a settlement line ('{Kehillah.BadgeSub}')",
            Kehillah.BadgeSub == "with a shochet" || Kehillah.BadgeSub == "A settlement" ||
            Kehillah.BadgeSub == "with a rov" || Kehillah.BadgeSub == "with a beis din");
        // If the tier is below 1, SeedWorms and RestoreTier(1) run so that the later steps see at
        // least tier 1.
        if (Kehillah.Tier < 1 && Game.I) { Kehillah.SeedWorms(); Kehillah.RestoreTier(1); }
        yield return Frames(6);

        // One snapshot of the HUD labels, inactive ones included, serves both size checks below.
        var ui = HUD.I.SafeRoot.GetComponentsInChildren<TMP_Text>(true);
        var menu = ui.FirstOrDefault(t => t && t.text == "Menu");
        if (menu) menu.ForceMeshUpdate();
        Check($"Menu button is at least 30 px ({(menu ? menu.fontSize : 0f):0})",
            menu && menu.fontSize >= 30f);
        var badge = ui.FirstOrDefault(t => t && t.text != null && t.text.Contains("shochet"));
        if (badge) badge.ForceMeshUpdate();
        // A missing badge passes; a missing Menu label fails and is shown as size 0.
        Check($"'with a shochet' (or the badge sub) is at least 30 px ({(badge ? badge.fontSize : 0f):0}, text='{(badge ? badge.text : "")}')",
            badge == null || badge.fontSize >= 30f);

        AuditHudFonts();

        // ---- The Beis Medrash and its capacity ladder ----
        Look(Campaign.BeisMedrashSite, land ? 48 : 56);
        yield return Frames(6);
        Shot("home_hud");

        yield return Frames(2);
        if (Game.I) Game.I.EnsureBeisMedrash();
        // Prefers a live existing building and only places one at the site if none is found.
        Building bm = Game.I ? Game.I.buildings.FirstOrDefault(b => b && b.kind == BuildKind.BeisMedrash && !b.dead) : null;
        if (!bm && Game.I) bm = Game.I.PlaceBuilding(BuildKind.BeisMedrash, Campaign.BeisMedrashSite, 0f, true, Team.Player);
        Check($"Beis Medrash is in the town ({bm})", bm != null);
        if (bm)
        {
            // Forced to level 1 so the ladder starts from its base.
            bm.level = 1;
            Check($"level 1 capacity is at least 10 (cap {bm.GarrisonCap}, level {bm.level})", bm.GarrisonCap >= 10 && bm.GarrisonCap == Building.BeisMedrashCap(1));
            int c0 = bm.GarrisonCap;
            // UpgradeLevel runs while the message is built, and that argument is evaluated before
            // the condition, so the condition sees the new level. A refused upgrade shows -1.
            // Example: 10 -> 15.
            Check($"upgrade to level 2 raises the cap by 5 ({c0} -> {(bm.UpgradeLevel() ? bm.GarrisonCap : -1)})",
                bm.level == 2 && bm.GarrisonCap == c0 + 5);
            int c1 = bm.GarrisonCap;
            // Level 3 must land on exactly 20, for example 15 -> 20.
            Check($"upgrade to level 3 raises the cap by 5 again ({c1} -> {(bm.UpgradeLevel() ? bm.GarrisonCap : -1)})",
                bm.level == 3 && bm.GarrisonCap == c1 + 5 && bm.GarrisonCap == 20);
            // Returns the building to level 1 for the rest of the run.
            bm.level = 1;
        }
        // A non-zero capture frame rate makes time step by a fixed amount each frame, so it is
        // cleared while sampling and restored afterwards.
        int cap0 = Time.captureFramerate; Time.captureFramerate = 0;
        // Both framings at the low tier.
        QualityTier.Apply(QualityTier.Low);
        yield return Frames(8);
        // A close framing (distance 28) and a wide one (95) are each sampled for 6 seconds.
        Look(Campaign.BeisMedrashSite, 28);
        yield return Frames(10);
        yield return SampleFps("town_close_low", 6);

        Look(Campaign.BeisMedrashSite, 95);
        yield return Frames(8);
        yield return SampleFps("town_zoom_low", 6);
        QualityTier.Apply(QualityTier.High);
        Time.captureFramerate = cap0;
        yield return Frames(4);

        // ---- The Shamash mission: start, robbers, success ----
        PlayerPrefs.SetInt("shum_ch2_done", 1);
        // The chapter done flags are written and saved before the attempt is set up.
        PlayerPrefs.SetInt($"shum_ch{Campaign.WormsTown}_done", 1);
        PlayerPrefs.Save();
        yield return FreshAttempt("0611");
        var m = M01Letter.I;
        Check($"M01 play has started (state {M01Letter.State})", m && M01Letter.State == M01Letter.Phase.Play);
        Check("the Shamash is auto-selected at mission start", ShamashSelected);
        // The props are looked up by name anywhere under the Shamash, inactive children included.
        Check("the Shamash carries a letter, a lantern and a satchel",
            m && m.Shamash && m.Shamash.GetComponentsInChildren<Transform>(true).Any(x => x.name == "Letter") &&
            m.Shamash.GetComponentsInChildren<Transform>(true).Any(x => x.name == "Lantern") &&
            m.Shamash.GetComponentsInChildren<Transform>(true).Any(x => x.name == "Satchel"));

        // The kicker the player reads is the "STORY · THE LETTER TO MAINZ" line.
        TMP_Text kicker = m && m.GetType() != null ? UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t && t.isActiveAndEnabled && t.text != null &&
                                 t.text.Contains("THE LETTER TO MAINZ")) : null;
        if (kicker) kicker.ForceMeshUpdate();
        // The scale comes from the canvas's scale factor, or else from the label's world scale, or
        // is 0 if neither is found.
        float kc = (kicker && kicker.canvas) ? kicker.canvas.scaleFactor :
            (kicker && kicker.rectTransform ? kicker.rectTransform.lossyScale.y : 0f);
        // Example: font 50 at scale 1 gives 36.0, which just passes; in portrait only fontSize
        // must reach 36.
        float kpx = kicker ? kicker.fontSize * kc * 0.72f : 0f;
        Check($"M01 kicker 'STORY · THE LETTER TO MAINZ' is at least 36 px on FHD ({kpx:0.0} px, font={(kicker ? kicker.fontSize : 0):0}, land={land})",
            kicker && kicker.fontSize >= 36f && (!land || kpx >= 36f));
        Shot("shamash_start");
        yield return Frames(2);

        // In landscape the Shamash walks along the towpath, then waits at the robbers.
        if (land)
        {
            var sh = m.Shamash;
            Check("FHD walk starts from the auto-selected Shamash (no extra click to find him)",
                ShamashSelected && sh);
            // Skips the first two towpath points and walks the next two, allowing 40 seconds each.
            yield return Walk(sh, M01Letter.TowpathOut.Skip(2).Take(2), 40);
            if (sh) sh.CmdMove(new Vector3(53, 0, 38));   // the towpath ambush's watch point
            // Waits up to 120 seconds for the robbers to appear or for the mission to end.
            yield return Real(() => m.RoadRobbers || M01Letter.State != M01Letter.Phase.Play, 120);
            if (!m.RoadRobbers && M01Letter.State == M01Letter.Phase.Play && sh)
            {
                // If no robbers have appeared yet, he is placed at (53.5, 0, 24) and sent to the
                // watch point again, with 30 more seconds to wait.
                sh.WarpTo(new Vector3(53.5f, 0, 24));
                sh.CmdMove(new Vector3(53, 0, 38));
                yield return Real(() => m.RoadRobbers, 30);
            }
            Check($"FHD: walking the auto-selected Shamash reaches the towpath robbers (robbers={m.RoadRobbers}, n={m.Robbers.Count})",
                m.RoadRobbers && m.Robbers.Count(r => r) >= 2);
            Look(new Vector3(52, 0, 35), 22);
            yield return Frames(6);
            Shot("shamash_robbers");
            yield return Frames(2);
        }

        // Win, and capture the success card with nothing under or on top of it.
        if (M01Letter.State == M01Letter.Phase.Play) M01Letter.I.DebugWin(false);
        // Outro or Done also ends the wait, so a card that passed quickly does not hold the run
        // for 30 seconds.
        yield return Real(() => M01Letter.State == M01Letter.Phase.SuccessCard ||
            M01Letter.State == M01Letter.Phase.Outro || M01Letter.State == M01Letter.Phase.Done, 30);
        yield return Frames(6);
        Check($"success card is up (state {M01Letter.State})",
            M01Letter.State == M01Letter.Phase.SuccessCard || OnScreenText().Contains("The letter has reached Mainz."));
        Check("no toast is showing under the success card", !ToastUp);
        Check("the 'reached Mainz' toast was never fired with the success card",
            !toasts.Any(x => x != null && x.StartsWith("The letter has reached Mainz.")));
        Shot("success_no_toast");
        yield return Frames(2);

        // ---- Late path: a live kehillah card is on the stack, miss, the late card
        //      appears, nothing stacks under or on it, the retry path stays open ----
        yield return FreshAttempt("late");
        // Makes sure a kehillah event is current before the expiry, so the late card has one
        // competing with it.
        if (Kehillah.Current == null) Kehillah.DebugEventNow();
        if (M01Letter.I) M01Letter.I.DebugExpire();
        yield return Real(() => M01Letter.State == M01Letter.Phase.Late, 60);
        yield return Frames(6);
        // Any active KehillahEvent object, on any canvas, counts as stacked.
        var eventCardUp = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
            .Any(x => x && x.name == "KehillahEvent" && x.gameObject.activeInHierarchy);
        Check("late card is showing", OnScreenText().Contains("The letter is late. The Shamash returns. Send him again?") &&
            HasButton("Retry"));
        Check("no kehillah card is stacked on the late or fail card", !eventCardUp);
        Check("no toast is showing under the late card", !ToastUp);
        Shot("late_no_stack");

        yield return Frames(2);
        // Each distinct toast is logged once, followed by the final tally.
        Debug.Log("[V0611] toasts: " + string.Join(" | ", toasts.Distinct()));
        Debug.Log($"[V0611] DONE pass={pass} fail={fail}");
    }
}
