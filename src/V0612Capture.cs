/*
 * Runs an ordered in-game test pass as one coroutine. Run clears saved story keys, waits for the
 * title menu and starts a new game. It then drives the M01 mission through boarding, skiff
 * steering, the river trip to Mainz and two on-foot attempts. Each outcome is recorded with Check
 * and screenshots are saved with Shot. The static fields (output folder and prefix, pass and fail
 * counts, collected toasts) are set by Run before anything uses them; Frames and Real pace steps,
 * and FreshAttempt restarts the mission so later sections begin in Play.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using TMPro;

/// <summary>v0.6.12 capture: drives the real entry points and logs pass/fail checks with screenshots.</summary>
public static class V0612Capture
{
    /// <summary>
    /// Assigned at the start of Run; Shot joins them into each screenshot path, so Shot must not be
    /// called before Run.
    /// </summary>
    private static string dir, prefix;
    /// <summary>
    /// Reset to zero by Run and reported together in the final DONE log line.
    /// </summary>
    private static int pass, fail;
    /// <summary>
    /// Filled by the onToast handler that Run subscribes once Game exists; it is static, so entries
    /// accumulate across calls to Run, and the final log prints them through Distinct.
    /// </summary>
    private static readonly List<string> toasts = new List<string>();

    private static void Shot(string tag)
    {
        // For example, prefix "a" and tag "x" give the file a_x.png inside dir.
        string p = Path.Combine(dir, prefix + "_" + tag + ".png");
        // Unity writes the capture at the end of the frame, which is why the callers yield a
        // couple of frames after each Shot.
        ScreenCapture.CaptureScreenshot(p);
        Debug.Log("[V0612] shot " + p);
    }
    private static void Check(string what, bool ok)
    {
        // Only counts and logs, so a failed step never stops the run and later sections still
        // execute.
        if (ok) pass++; else fail++;
        Debug.Log("[V0612] " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    private static IEnumerator Frames(int n)
    {
        // Yields null n times so n frames pass; zero or a negative n returns at once.
        for (int i = 0; i < n; i++) yield return null;
    }
    private static IEnumerator Real(System.Func<bool> c, float max)
    {
        // A Stopwatch measures wall-clock time, so pausing or slowing game time does not stretch
        // the limit; the caller is not told whether the condition or the timeout ended the wait.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!c() && sw.Elapsed.TotalSeconds < max) yield return null;
    }

    /// <summary>Everything the player reads at once, one label per line.</summary>
    private static string OnScreenText()
    {
        // Only active and enabled labels count, and a null text becomes an empty string so Join
        // never sees null.
        var all = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                        .Where(t => t && t.isActiveAndEnabled)
                        .Select(t => t.text ?? "");
        return string.Join("\n", all);
    }
    private static float Planar(Vector3 a, Vector3 b)
    {
        // Zeroes height so only ground distance counts; for example (0,5,0) and (3,0,4) are 5
        // apart.
        a.y = 0; b.y = 0;
        return Vector3.Distance(a, b);
    }

    // ---- screen-space checks (visual layout, not story saves) ----------------
    private static float TextPx(TMP_Text tmp)
    {
        // A missing label reports 0 px, which fails every size threshold.
        if (!tmp) return 0f;
        // Regenerates the text mesh first so fontSize reflects the current layout.
        tmp.ForceMeshUpdate();
        Canvas c = tmp.canvas;
        // Uses the canvas scale factor, falling back to the rect's world y-scale and then to 1
        // when neither exists.
        float cs = c ? c.scaleFactor : (tmp.rectTransform ? tmp.rectTransform.lossyScale.y : 1f);
        // Scales font size to an approximate glyph height; a font of 50 at scale 1 gives 50 × 0.72
        // = 36 px, the landscape kicker threshold.
        return tmp.fontSize * cs * 0.72f;
    }
    /// <summary>True when two rects' bounds overlap on screen (2-px slop).</summary>
    private static bool ScreenOverlap(RectTransform a, RectTransform b, float pad = 2f)
    {
        // A missing rect reads as no overlap, so callers that need both rects must test them
        // separately, as the Trust check does.
        if (!a || !b) return false;
        var wa = new Vector3[4]; var wb = new Vector3[4];
        a.GetWorldCorners(wa); b.GetWorldCorners(wb);
        Canvas ca = a.GetComponentInParent<Canvas>();
        // Overlay canvases already place world corners in screen pixels; any other mode is
        // projected through the main camera, and both rects use the mode of the first rect's
        // canvas.
        bool overlay = ca && ca.renderMode == RenderMode.ScreenSpaceOverlay;
        Camera cam = Camera.main;
        // Starting at the extreme float values lets the first corner set both the minimum and the
        // maximum.
        Vector2 amin = new Vector2(float.MaxValue, float.MaxValue), amax = new Vector2(float.MinValue, float.MinValue);
        Vector2 bmin = new Vector2(float.MaxValue, float.MaxValue), bmax = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < 4; i++)
        {
            Vector2 sa = overlay || !cam ? new Vector2(wa[i].x, wa[i].y) : (Vector2)cam.WorldToScreenPoint(wa[i]);
            Vector2 sb = overlay || !cam ? new Vector2(wb[i].x, wb[i].y) : (Vector2)cam.WorldToScreenPoint(wb[i]);
            amin = Vector2.Min(amin, sa); amax = Vector2.Max(amax, sa);
            bmin = Vector2.Min(bmin, sb); bmax = Vector2.Max(bmax, sb);
        }
        // Each axis must overlap by more than pad. For a spanning x 0–10 and b spanning 8–20, the
        // overlap is exactly 2, so 10 > 10 fails and the rects do not count as touching.
        return amin.x < bmax.x - pad && amax.x > bmin.x + pad && amin.y < bmax.y - pad && amax.y > bmin.y + pad;
    }

    // ---- reaching the bank by walking (a real player tap) -------
    private static bool ShamashSelected
    {
        get
        {
            // False whenever the game, the mission or its Shamash is missing, not only when the
            // selection lacks it.
            return Game.I && M01Letter.I && M01Letter.I.Shamash
                   && Game.I.selection.Contains(M01Letter.I.Shamash);
        }
    }
    private static bool Won
    {
        get
        {
            // Accepts any phase from SuccessHold onward, so a wait that ends after the success
            // hold has advanced still counts as a win.
            var st = M01Letter.State;
            return st == M01Letter.Phase.SuccessHold || st == M01Letter.Phase.SuccessCard
                || st == M01Letter.Phase.Outro || st == M01Letter.Phase.Done;
        }
    }

    private static void Look(Vector3 p, float dist)
    {
        // Does nothing when there is no camera rig; the later screen projections then use whatever
        // the camera already shows.
        if (CameraRig.I) CameraRig.I.SnapTo(p, dist);
    }

    /// <summary>Select one Shamash and click the ground: a real tap into the run.</summary>
    private static IEnumerator ClickWalk(Unit u, Vector3 world, float maxWait = 90f)
    {
        if (!u || !Game.I) yield break;
        // Replaces the selection with just this unit, so the tap below orders only it.
        Game.I.Select(new List<Unit> { u }, false);
        // Centres the camera on the target first so the projected point lands on screen.
        Look(world, 36f);
        yield return Frames(4);
        if (!Camera.main) yield break;
        // The world point becomes a screen pixel and is handed to Game.OnTap, the same entry a tap
        // uses.
        Vector2 s = Camera.main.WorldToScreenPoint(world);
        Game.I.OnTap(s);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The wait ends when the unit is gone or within 3.6 m, on timeout, or when Play ends. It
        // also ends when both target and unit are at z 84 or beyond, or when robbers appear while
        // the target z is between 18 and 39. A target at (53,0,28) therefore stops as soon as
        // RoadRobbers is set.
        while (u && Planar(u.transform.position, world) > 3.6f
               && sw.Elapsed.TotalSeconds < maxWait
               && M01Letter.State == M01Letter.Phase.Play
               && !(world.z >= 84f && u.transform.position.z >= 84f)
               && !(M01Letter.I && M01Letter.I.RoadRobbers
                    && world.z >= 18f && world.z <= 39f))
            yield return null;
    }

    private static void ClearStory()
    {
        // Deletes keys such as shum_ch1_task through shum_ch2_raid1 and clears the town save for
        // chapters 1 and 2.
        for (int c = 1; c <= 2; c++)
        {
            foreach (string f in new string[] { "task", "done", "prog", "raid1" })
                PlayerPrefs.DeleteKey(string.Format("shum_ch{0}_{1}", c, f));
            TownSave.Clear(c);
        }
        PlayerPrefs.DeleteKey("shum_ch2_unlocked");
        PlayerPrefs.DeleteKey("shum_speyer_unlocked");
        PlayerPrefs.DeleteKey("shum_ch2_learn");
        PlayerPrefs.DeleteKey("shum_m01_done");
        TownSave.ClearM01();
        GoalHint.ResetAll(Campaign.TaskCount);
        // Flushes the deletions so the game reads a clean save from here on.
        PlayerPrefs.Save();
    }

    private static IEnumerator FreshAttempt(string why)
    {
        // Destroy is deferred to the end of the frame, so the three frames below let the old
        // mission vanish before a new one is offered.
        if (M01Letter.I) Object.Destroy(M01Letter.I.gameObject);
        if (HUD.I) HUD.I.ClearToast();
        yield return Frames(3);
        PlayerPrefs.DeleteKey("shum_m01_done");
        TownSave.ClearM01();
        PlayerPrefs.Save();
        // Each wait below is capped at 120 s of real time; on timeout the method carries on, and
        // the checks that follow reveal the state.
        M01Letter.OfferOrResume(false);
        yield return Real(() => M01Letter.I && M01Letter.State == M01Letter.Phase.Offered, 120f);
        if (M01Letter.I) M01Letter.I.Accept();
        yield return Real(() => Cinematic.Playing || M01Letter.State == M01Letter.Phase.Play, 120f);
        // Skips any intro cinematic so the mission reaches Play without waiting for it.
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return Real(() => M01Letter.State == M01Letter.Phase.Play, 120f);
        yield return Frames(6);
        // Unpauses so later movement steps actually advance.
        if (GameSpeed.Paused) GameSpeed.Resume();
        Debug.Log("[V0612] fresh " + why);
    }

    private static IEnumerator CheckDesktopQuit()
    {
        // Without desktop options, only the absence of a Quit button in the Settings panel is
        // checked.
        if (!DisplaySettings.ShowDesktopOptions)
        {
            if (HUD.I && !HUD.I.SettingsOpen) HUD.I.OpenSettings();
            yield return Frames(2);
            Transform settingsRootMobile = HUD.I && HUD.I.SafeRoot ? HUD.I.SafeRoot.Find("Settings") : null;
            Button mobileQuit = FindBtn("Quit", settingsRootMobile);
            Check("mobile Menu has no Quit button", !mobileQuit || !mobileQuit.gameObject.activeInHierarchy);
            if (HUD.I) HUD.I.CloseSettings();
            yield break;
        }
        // The later checks expect QuitRequests to rise while Game.I stays alive, so confirming
        // Quit here must not end the process.
        DesktopQuit.SuppressQuit = true;
        if (HUD.I && !HUD.I.SettingsOpen) HUD.I.OpenSettings();
        yield return Frames(2);
        Transform settingsRoot = HUD.I && HUD.I.SafeRoot ? HUD.I.SafeRoot.Find("Settings") : null;
        Button quit = FindBtn("Quit", settingsRoot);
        float menuPx = BtnPx(quit);
        Check(string.Format("the Menu has a big Quit button on desktop ({0:0} px)", menuPx),
              quit && quit.gameObject.activeInHierarchy && menuPx >= 30f);
        if (HUD.I) HUD.I.CloseSettings();
        yield return Frames(1);
        if (!GameSpeed.Paused) GameSpeed.TogglePause();
        yield return Frames(3);
        // Looks for a button named PauseQuit, then for a Quit under the pause button's root. A
        // Quit inside PauseLayer/Plate overrides both.
        Button pauseQuit = FindBtn("PauseQuit", null) ?? FindBtn("Quit", HUD.I && HUD.I.PauseButton ? HUD.I.PauseButton.root : null);
        if (HUD.I && HUD.I.SafeRoot)
        {
            Transform layerPlate = HUD.I.SafeRoot.Find("PauseLayer/Plate");
            if (layerPlate) pauseQuit = FindBtn("Quit", layerPlate) ?? pauseQuit;
        }
        float pausePx = BtnPx(pauseQuit);
        Check(string.Format("the Pause screen has a big Quit button on desktop ({0:0} px)", pausePx),
              pauseQuit && pauseQuit.isActiveAndEnabled && pausePx >= 30f);
        // Records the count so the checks compare a change rather than an absolute number.
        int quitBefore = DesktopQuit.QuitRequests;
        if (pauseQuit) pauseQuit.onClick.Invoke();
        yield return Frames(2);
        bool opened = DesktopQuit.ConfirmOpen && DesktopQuit.TitleText && DesktopQuit.BodyText
                      && DesktopQuit.TitleText.text.Contains("Leave the town")
                      && DesktopQuit.BodyText.text.Contains("Your progress is saved")
                      && DesktopQuit.StayButton && DesktopQuit.QuitButton;
        float stayPx = BtnPx(DesktopQuit.StayButton);
        float quitPx = BtnPx(DesktopQuit.QuitButton);
        Check(string.Format("Quit opens a confirm card ('Leave the town? Your progress is saved.' / Stay, Quit) at 30px+ (stay={0:0} quit={1:0})", stayPx, quitPx),
              opened && stayPx >= 30f && quitPx >= 30f);
        if (DesktopQuit.StayButton) DesktopQuit.StayButton.onClick.Invoke();
        yield return Frames(2);
        Check("Stay dismisses the confirm and leaves the town running",
              !DesktopQuit.ConfirmOpen && DesktopQuit.QuitRequests == quitBefore && Game.I);
        // Clicking the pause Quit again reopens the confirm card that Stay just closed.
        if (pauseQuit && !DesktopQuit.ConfirmOpen) pauseQuit.onClick.Invoke();
        yield return Frames(2);
        if (DesktopQuit.QuitButton) DesktopQuit.QuitButton.onClick.Invoke();
        yield return Frames(2);
        Check(string.Format("confirming Quit saves and requests Application.Quit without dropping the harness (requests={0})", DesktopQuit.QuitRequests),
              DesktopQuit.QuitRequests == quitBefore + 1 && !DesktopQuit.ConfirmOpen && Game.I);
        // Undoes the pause toggled above so the rest of Run moves in real time.
        GameSpeed.Resume();
        if (HUD.I && HUD.I.SettingsOpen) HUD.I.CloseSettings();
        yield return Frames(2);
    }

    private static Button FindBtn(string nameOrLabel, Transform root = null)
    {
        // Includes inactive buttons, so the active state is judged by the caller's check.
        var all = Object.FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var b in all)
        {
            if (!b) continue;
            // With a root, only strict descendants qualify; the root itself is skipped.
            if (root && (b.transform == root || !b.transform.IsChildOf(root))) continue;
            // Matches the object name, the name with a Btn_ prefix (so "Quit" finds Btn_Quit), or
            // the exact text of the first label under it; the first hit in unsorted order wins.
            if (b.gameObject.name == nameOrLabel || b.gameObject.name == "Btn_" + nameOrLabel) return b;
            var t = b.GetComponentInChildren<TMP_Text>(true);
            if (t && t.text == nameOrLabel) return b;
        }
        return null;
    }
    private static float BtnPx(Button b)
    {
        // Returns 0 when the button or its label is missing, so every 30 px check then fails.
        var t = b ? b.GetComponentInChildren<TMP_Text>(true) : null;
        // Reports the size the label is drawn at: with auto-size on, the size it came to.
        return t ? t.fontSize : 0f;
    }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        // Landscape means width greater than height; it chooses between the pixel and the
        // font-size kicker checks.
        bool land = Screen.width > Screen.height;
        Debug.Log(string.Format("[V0612] start screen={0}x{1} land={2}",
            Screen.width, Screen.height, land));
        DesktopQuit.SuppressQuit = true;
        DesktopQuit.QuitRequests = 0;
        // Clears saved story data before the menu appears so the new game starts without chapter
        // progress.
        ClearStory();

        // 1) Title menu: Quit shows only on desktop.
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60f);
        // Waits for the menu to settle before reading its labels.
        yield return Frames(4);
        if (DisplaySettings.ShowDesktopOptions)
        {
            // A missing menu gives an empty label list, which fails the desktop check.
            string[] labels = MainMenu.I ? MainMenu.I.ButtonLabels() : new string[0];
            Check("the title Menu has a big Quit button on desktop (" + string.Join("; ", labels) + ")",
                  labels.Any(x => x.StartsWith("Quit")));
        }
        else
        {
            Check("mobile builds do not show a title Quit button",
                  MainMenu.I == null || MainMenu.I.ButtonLabels().All(x => !x.StartsWith("Quit")));
        }
        if (MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.New, 2);
        // Continues once Game and HUD exist and the menu is hidden, or after 90 s.
        yield return Real(() => Game.I && HUD.I && !MainMenu.Showing, 90f);
        yield return Frames(8);
        // Subscribed only after Game.I exists; toasts shown earlier are not captured.
        if (Game.I) Game.I.onToast += s => toasts.Add(s);

        // Only Application.version is compared; the build number is logged for reference.
        Check(string.Format("version label matches the build ({0}, {1})", Application.version, GameVersion.Build),
              Application.version == "0.6.12");

        // 2) The skiff's water reaches the Mainz exit at z 84.
        Vector3 snapped = BoatMotor.SnapWater(new Vector3(Roads.RiverX(94f), 0f, 94f));
        Check(string.Format("SnapWater can reach the Mainz exit (z={0:0.0} >= {1}, mapMax={2:0.0})",
              snapped.z, 84f, Game.I ? Game.I.mapMax.y : 0f),
              snapped.z + 0.05f >= 84f);

        // 3) With Chapter 2 marked done in the save, M01 still starts on Worms.
        PlayerPrefs.SetInt("shum_ch2_done", 1);
        PlayerPrefs.SetInt(string.Format("shum_ch{0}_done", 2), 1);
        PlayerPrefs.Save();
        yield return FreshAttempt("0612");
        var m = M01Letter.I;
        Check(string.Format("M01 play has started (state {0})", M01Letter.State),
              m && M01Letter.State == M01Letter.Phase.Play);
        // Passes when Worms is active and the landing lies within 1 m of z 42.
        Check(string.Format("M01 is on Worms (worms={0}, landing.z={1:0.0})",
              Roads.Worms, Roads.Landing.z),
              Roads.Worms && Mathf.Abs(Roads.Landing.z - 42f) < 1f);

        // 4) PC quality: Low turns the expensive extras off.
        int qWas = QualitySettings.GetQualityLevel();
        QualityTier.Apply(QualityTier.Low);
        yield return Frames(2);
        var urpAssetSettings = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        Camera cam = Camera.main;
        // Low must leave the main camera with HDR and MSAA off, shadow distance at about 0, and
        // render scale between 0.54 and 0.56.
        Check(string.Format("PC Low is applied before play (hdr={0}, msaa={1}, shadowDist={2:0}, scale={3:0.00})",
              cam && cam.allowHDR, cam && cam.allowMSAA,
              urpAssetSettings ? urpAssetSettings.shadowDistance : -1f,
              QualityTier.RenderScale),
              cam && !cam.allowHDR && !cam.allowMSAA
              && urpAssetSettings && urpAssetSettings.shadowDistance <= 0.01f
              && QualityTier.RenderScale >= 0.54f && QualityTier.RenderScale <= 0.56f);
        QualityTier.Apply(qWas);
        yield return Frames(2);
        yield return CheckDesktopQuit();

        // 5) Readable kicker and an unclipped Trust number.
        TMP_Text kick = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).FirstOrDefault(
            x => x && x.isActiveAndEnabled && x.text != null && x.text.Contains("THE LETTER TO MAINZ"));
        float kickPx = TextPx(kick);
        // Landscape is judged by drawn pixels, portrait by raw font size of at least 52.
        Check(string.Format("M01 kicker renders at least 36 px on FHD, or font 52 in portrait ({0:0.0} px, font={1:0}, land={2})",
              kickPx, kick ? kick.fontSize : 0f, land),
              kick && (land ? kickPx >= 36f : kick.fontSize >= 52f));

        // Takes the first active HUD label starting with "Trust", searching inactive children too.
        TMP_Text trustText = HUD.I && HUD.I.SafeRoot
            ? HUD.I.SafeRoot.GetComponentsInChildren<TMP_Text>(true)
                  .FirstOrDefault(x => x && x.isActiveAndEnabled && x.text != null
                                       && x.text.StartsWith("Trust"))
            : null;
        // The task card is taken to be the parent rect of the mission clock label.
        RectTransform taskCard = m && m.ClockText
            ? m.ClockText.rectTransform.parent as RectTransform
            : null;
        Check("the Trust number is not clipped by the M01 task card",
              trustText && taskCard && !ScreenOverlap(trustText.rectTransform, taskCard, 2f));

        // 6) Auto-select and label.
        Check("the Shamash is auto-selected at mission start", ShamashSelected);
        Check("the selected Shamash is labeled Shamash, not Villager (name="
              + (m && m.Shamash ? m.Shamash.DisplayName : "-") + ")",
              m && m.Shamash && m.Shamash.DisplayName == "Shamash" && ShamashSelected);
        string ui = OnScreenText();
        Check("the info panel shows 'Shamash' on screen", ui.Contains("Shamash"));
        // SelTitleIs needs an exact match, so a label such as "Villagers" does not count.
        Check("the info panel does not title the Shamash 'Villager'",
              ShamashSelected && !SelTitleIs("Villager"));
        Shot("shamash_label");
        yield return Frames(2);

        // 7) Dock / use boat: one real Story tap toward Mainz.
        Unit walker = m.Shamash;
        // Pausing keeps the Shamash still while it is warped beside the landing and the board
        // button appears.
        if (!GameSpeed.Paused) GameSpeed.TogglePause();
        if (walker) { walker.WarpTo(Roads.Landing + new Vector3(-3.2f, 0, -1.5f)); walker.CmdStop(); }
        yield return Frames(4);
        // Waits up to 10 s for a board button or an already boarded state before tapping.
        yield return Real(() => m.BoardButton != null || m.Boarded, 10f);
        m.TapBoard();
        yield return Frames(4);
        if (GameSpeed.Paused) GameSpeed.Resume();

        // 8) Boarding selects the skiff; frame it looking downstream.
        if (m) m.FrameBoatDownstream();
        yield return Frames(6);
        Check(string.Format("boarding selects the skiff (boarded={0}, boat selected={1})", m.Boarded,
              m.Boat && Game.I.selection.Contains(m.Boat)),
              m.Boarded && m.Boat && Game.I.selection.Contains(m.Boat));

        // 8a) Tapping the boarded skiff's own hull picks the boat, not the villagers.
        if (m.Boat && UnityEngine.Camera.main)
        {
            // Counts living villagers; if there are none, one is spawned so the select-then-tap
            // step has a villager selection to replace.
            int mine = Game.I.units.Count(u => u && u.kind == UnitKind.Villager && !u.dead);
            if (mine == 0)
            {
                // No villager left: put one near the landing.
                Unit villager = Game.I.SpawnUnit(UnitKind.Villager,
                    Roads.Landing + new Vector3(-8, 0, -4), Team.Player);
                if (villager) villager.CmdStop();
                yield return Frames(2);
            }
            // Aims 1.4 m to the boat's right and 0.6 m up, on the hull rather than its centre.
            Vector2 hull = Camera.main.WorldToScreenPoint(
                m.Boat.transform.position + m.Boat.transform.right * 1.4f + Vector3.up * 0.6f);
            Unit aboard = Game.I.units.FirstOrDefault(u => u && u.kind == UnitKind.Villager && !u.dead);
            // All player villagers are selected first, so the hull tap has to replace that
            // selection with the boat alone.
            if (aboard) Game.I.Select(Game.I.units.FindAll(x => x && x.team == Team.Player && x.kind == UnitKind.Villager), false);
            yield return Frames(1);
            Game.I.OnTap(hull);
            yield return Frames(2);
            Check(string.Format("tapping the boarded skiff selects the boat, not the villagers (sel={0}, boat={1})",
                  Game.I.selection.Count, m.Boat && Game.I.selection.Contains(m.Boat)),
                  m.Boat && Game.I.selection.Count == 1 && Game.I.selection.Contains(m.Boat));
        }
        // The bow must point north, toward Mainz.
        float yaw = m.Boat ? m.Boat.transform.eulerAngles.y : 999f;
        // Maps 0–360 onto −180–180, so a yaw of 350 becomes −10 and passes the 25° limit.
        if (yaw > 180f) yaw -= 360f;
        Check(string.Format("the skiff faces north, downstream toward Mainz (yaw {0:0.0})", yaw),
              Mathf.Abs(yaw) <= 25f);
        Check("the Mainz dock and river guide are in the world",
              M01Letter.GuideReady && GameObject.Find("MainzDock") && GameObject.Find("MainzSign"));

        // The camera must lead ahead of the boat, toward Mainz.
        if (CameraRig.I && m.Boat)
        {
            Vector3 focus = CameraRig.I.focus;
            float boatZ = m.Boat.transform.position.z;
            // Also requires the boat still south of z 55, so the lead is measured near the
            // landing.
            Check(string.Format("the camera leads downstream toward Mainz (focus.z {0:0.0} > boat {1:0.0})",
                  focus.z, boatZ), focus.z > boatZ + 6f && focus.z > Roads.Landing.z && boatZ < 55f);
        }
        Shot("board_downstream");
        yield return Frames(2);

        // 9) Tap a north shoal: the skiff steers there and does not fish.
        var shoals = Object.FindObjectsByType<ResourceNode>(FindObjectsSortMode.None).Where(n => n && n.isShoal).ToList();
        Debug.Log("[V0612] shoals: " + (shoals.Count == 0 ? "none"
            : string.Join(", ", shoals.Select(n => string.Format("z={0:0.0}", n.transform.position.z)))));
        // Keeps shoals more than 8 m north of the landing and picks the one closest to z 78; with
        // the landing at z 42, only shoals past z 50 qualify.
        ResourceNode sh = shoals.Where(n => n.transform.position.z > Roads.Landing.z + 8f)
                                .OrderBy(n => Mathf.Abs(n.transform.position.z - 78f)).FirstOrDefault();
        if (sh && m.Boat)
        {
            Look(sh.transform.position, 28f);
            yield return Frames(4);
            Vector2 sp = Camera.main.WorldToScreenPoint(sh.transform.position);
            Game.I.OnTap(sp);
            yield return Frames(6);
            var mb = m.Boat.GetComponent<BoatMotor>();
            Check(string.Format("tapping the north shoal steers the skiff, it does not fish (job={0}, dest.z={1:0.0})",
                  mb.job, mb ? mb.Dest.z : 0f),
                  mb && mb.job != BoatMotor.Job.Fish && mb.Dest.z > Roads.Landing.z + 8f);
            // Put the boat back for the following checks.
            mb.Stop();
            m.Boat.transform.position = BoatMotor.SnapWater(Roads.Landing + Vector3.right * 3f);
            yield return Frames(2);
        }
        else Check("a north-river shoal is in the scene to prove a tap does not fish", false);

        // 10) Against the current: upstream reverses.
        if (m.Boat)
        {
            // Places the skiff at z 50 and orders it south to z 30, against the current; the check
            // expects BoatMotor to turn the destination at least 4 m north of the boat.
            Vector3 inWater = BoatMotor.SnapWater(new Vector3(Roads.RiverX(50f), 0, 50f));
            m.Boat.transform.position = inWater; m.Boat.CmdStop();
            m.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(30f), 0, 30f)));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            float stuck = 0f;
            // Ends on success, after 90 s of real time, or after 4 s of accumulated frame delta.
            while (sw.Elapsed.TotalSeconds < 90 && stuck < 4f)
            {
                var mb = m.Boat ? m.Boat.GetComponent<BoatMotor>() : null;
                if (mb && mb.job == BoatMotor.Job.Move
                    && mb.Dest.z > m.Boat.transform.position.z + 4f) break;
                stuck += Time.deltaTime;
                yield return null;
            }
            var mb2 = m.Boat.GetComponent<BoatMotor>();
            Check(string.Format("going upstream, the current turns the skiff back north (dest.z {0:0.0} > pos {1:0.0})",
                  mb2 ? mb2.Dest.z : 0f, m.Boat.transform.position.z),
                  mb2 && mb2.job == BoatMotor.Job.Move && mb2.Dest.z > m.Boat.transform.position.z + 4f);
        }

        // 10a) Drag-to-point is a real player tool.
        if (m.Boat && TouchController.I)
        {
            Vector3 from = BoatMotor.SnapWater(new Vector3(Roads.RiverX(48f), 0, 48f));
            if (Game.I) Game.I.Select(new List<Unit> { m.Boat }, false);
            m.Boat.transform.position = from;
            m.Boat.CmdStop();
            Look(new Vector3(Roads.RiverX(58f), 0, 58f), 48f);
            yield return Frames(6);
            Vector3 dragTo = BoatMotor.SnapWater(new Vector3(Roads.RiverX(70f), 0, 70f));
            Vector2 start = Camera.main.WorldToScreenPoint(from + Vector3.up * 0.2f);
            Vector2 end = Camera.main.WorldToScreenPoint(dragTo);
            // Presses on the boat, moves through a midpoint, and releases on the target to form
            // one drag.
            TouchController.I.SimulatePointer(true, false, start, false);
            Vector2 mid = Vector2.Lerp(start, end, 0.4f);
            // Pushes the midpoint past the tap slop so the gesture reads as a drag; with a slop of
            // 10 px it would sit 18 px from the start.
            if ((mid - start).magnitude < TouchController.TapSlop + 2f)
                mid = start + (end - start).normalized * (TouchController.TapSlop + 8f);
            TouchController.I.SimulatePointer(false, false, mid, false);
            TouchController.I.SimulatePointer(false, true, end, false);
            yield return Frames(4);
            var mb = m.Boat.GetComponent<BoatMotor>();
            Check(string.Format("a drag on the water steers the skiff north (job={0}, dest.z={1:0.0})",
                  mb.job, mb ? mb.Dest.z : 0f),
                  mb && mb.job == BoatMotor.Job.Move && mb.Dest.z > from.z + 6f);
        }

        // 10b) Reset the skiff, then 11) take it downstream to Mainz.
        if (m.Boat)
        {
            Vector3 inWater = BoatMotor.SnapWater(new Vector3(Roads.RiverX(46f), 0, 46f));
            m.Boat.transform.position = inWater;
            // Ordering a move to its own spot replaces the drag destination from the previous
            // step.
            m.Boat.CmdMove(inWater);
            yield return Frames(2);
            m.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(94f), 0, 94f)));
            // The downstream trip may take up to 600 s of real time before the check runs.
            yield return Real(() => Won, 600f);
            Check(string.Format("taking the boat downstream reaches Mainz (state {0}, z={1:0.0})",
                  M01Letter.State, m.Boat ? m.Boat.transform.position.z : 0f),
                  Won && m.Boarded);
            if (m) m.FrameBoatDownstream();
            yield return Frames(6);
            Shot("mainz_arrival");
            yield return Frames(2);
        }

        // 12) Real on-foot attempt: walking the bank meets the road robbers.
        yield return FreshAttempt("land");
        m = M01Letter.I;
        walker = m ? m.Shamash : null;
        if (walker)
        {
            if (GameSpeed.Paused) GameSpeed.Resume();
            Game.I.Select(new List<Unit> { walker }, false);
            walker.WarpTo(new Vector3(46f, 0f, 10f));
            walker.CmdStop();
            yield return Frames(3);
            // Walks from (46,0,10) toward (53,0,28); that target lies in the z 18–39 band where
            // ClickWalk stops once robbers appear.
            yield return ClickWalk(walker, new Vector3(53f, 0f, 28f), 300f);
            yield return Real(() => m.RoadRobbers || M01Letter.State != M01Letter.Phase.Play, 20f);
            Check(string.Format("clicking the bank along the towpath meets the robbers (robbers={0}, z={1:0.0})",
                  m.RoadRobbers, walker ? walker.transform.position.z : 0f), m.RoadRobbers);
        }

        // A fresh land-only pass reaches Mainz by the road.
        yield return FreshAttempt("land-exit");
        m = M01Letter.I;
        walker = m ? m.Shamash : null;
        if (walker)
        {
            if (GameSpeed.Paused) GameSpeed.Resume();
            Game.I.Select(new List<Unit> { walker }, false);
            // Places the Shamash 3.2 m beyond the river's half-width on the bank side, at z 50.
            Vector3 bankStart = new Vector3(Roads.RiverX(50f) - Roads.RiverHalf - 3.2f, 0, 50f);
            walker.WarpTo(bankStart);
            walker.CmdStop();
            yield return Frames(3);
            // Walks in two legs, first along the bank to z 72, then to the road exit.
            yield return ClickWalk(walker, new Vector3(Roads.RiverX(72f) - Roads.RiverHalf - 3.2f, 0, 72f), 300f);
            yield return ClickWalk(walker, M01Letter.RoadExitPoint, 600f);
            yield return Real(() => Won, 30f);
            // Passes on a win without boarding, or when the walker's final position counts as
            // reaching Mainz by land.
            Check(string.Format("clicking north along the bank reaches Mainz by land (state {0}, z={1:0.0})",
                  M01Letter.State, walker ? walker.transform.position.z : 0f),
                  (Won && !m.Boarded)
                  || (walker && !m.Boarded
                      && M01Letter.ReachedMainzByLand(walker.transform.position)));
        }

        // 13) Copy every toast to the log.
        Debug.Log("[V0612] toasts: " + string.Join(" | ", toasts.Distinct()));
        Debug.Log(string.Format("[V0612] DONE pass={0} fail={1}", pass, fail));
    }

    /// <summary>True when an on-screen label is exactly this name.</summary>
    private static bool SelTitleIs(string name)
    {
        // Prefers HUD labels under SafeRoot and falls back to every label in the scene; only
        // active, enabled ones are compared.
        var texts = (HUD.I && HUD.I.SafeRoot)
            ? HUD.I.SafeRoot.GetComponentsInChildren<TMP_Text>(true)
            : Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None);
        return texts.Any(t => t && t.isActiveAndEnabled && t.text == name);
    }
}
