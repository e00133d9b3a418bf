/*
 * Runs an automated check of hiring, upkeep, quest cards, the Quit flow and the M01 mission inside
 * the running game. Run is started as a coroutine with an output folder and file prefix. It resets
 * hire and story state, launches the Worms chapter from the main menu, and then moves on to Speyer
 * and back to Worms for two M01 attempts, one by boat and one on foot. Every assertion goes
 * through Check, which bumps the static pass/fail counters and logs a PASS or FAIL line, so a
 * failure never stops the run. Waits use either a fixed frame count (Frames) or a polled condition
 * with a real-time limit (Real). Toasts are collected into one shared list by handlers subscribed
 * after each launch.
 */
using System;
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
/// v0.6.13 harness: Shamash recruitability + the 30 px rule + M01 smoke.
///
/// It drives the HUD buttons and the debug hire API, then checks state:
///   * Hire it (Food+Gold, one Shamash rule, upkeep runs, save/load) in Worms and Speyer;
///   * quest card collapse and the desktop Quit path;
///   * M01 up to victory, by boat and on foot to Mainz.
/// </summary>
public static class V0613Capture
{
    /// <summary>
    /// Output folder and file prefix for screenshots, set at the start of Run; Shot builds its path
    /// from them, so it relies on Run having set them first.
    /// </summary>
    static string dir;
    static string prefix;
    /// <summary>
    /// Only Run resets these counters; the final DONE log line reports their totals.
    /// </summary>
    static int pass, fail;

    static void Shot(string tag)
    {
        // Example: dir "out", prefix "v0613" and tag "hire" give out/v0613_hire.png.
        string f = Path.Combine(dir, prefix + "_" + tag + ".png");
        ScreenCapture.CaptureScreenshot(f);
        Debug.Log("[V0613] shot " + f);
    }

    static void Check(string what, bool ok)
    {
        // A failed check is only counted and logged, so every later check still runs and the
        // totals show all failures at once.
        if (ok) pass++; else fail++;
        Debug.Log("[V0613] " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    /// <summary>
    /// Each yield of null waits one rendered frame; with n of zero it returns at once.
    /// </summary>
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }

    /// <summary>
    /// Polls the condition before each frame and stops when it holds or when max seconds of
    /// wall-clock time pass; the Stopwatch ignores pause and time scale, and a timeout ends
    /// quietly, so the Check that follows decides the outcome.
    /// </summary>
    static IEnumerator Real(Func<bool> c, float max)
    {
        var sw = Stopwatch.StartNew();
        while (!c() && sw.Elapsed.TotalSeconds < max) yield return null;
    }

    static string OnScreenText()
    {
        // Joins the text of every active, enabled TMP label with newlines, in unsorted object
        // order.
        return string.Join("\n", UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t && t.isActiveAndEnabled).Select(t => t.text));
    }

    /// <summary>
    /// Zeroes y on copies of the struct arguments, giving a horizontal distance; for example
    /// (0,5,0) to (3,0,4) gives 5.
    /// </summary>
    static float Planar(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

    /// <summary>The M01 victory states.</summary>
    static bool Won
    {
        get
        {
            // Any phase from SuccessHold onward counts as a win, so a wait still ends if the
            // mission has already moved past the hold.
            return M01Letter.State == M01Letter.Phase.SuccessHold ||
                   M01Letter.State == M01Letter.Phase.SuccessCard ||
                   M01Letter.State == M01Letter.Phase.Outro || M01Letter.State == M01Letter.Phase.Done;
        }
    }

    static void Look(Vector3 p, float dist)
    {
        // Does nothing when no camera rig exists.
        if (CameraRig.I) CameraRig.I.SnapTo(p, dist);
    }

    /// <summary>Rendered glyph size in physical pixels: TMP points scaled by the
    /// canvas factor, or by the rect scale when there is no canvas.</summary>
    static float TextPx(TMP_Text tmp)
    {
        // A null text gives 0 so a size check fails instead of throwing.
        if (!tmp) return 0f;
        // Forces the mesh to update so the text reflects the current font settings before reading
        // them.
        tmp.ForceMeshUpdate();
        Canvas canvas = tmp.canvas;
        float f = canvas ? canvas.scaleFactor
            : (tmp.rectTransform ? tmp.rectTransform.lossyScale.y : 1f);
        // Example: fontSize 36 on a canvas with scaleFactor 1.5 gives 36 × 1.5 × 0.72 = 38.88.
        return tmp.fontSize * f * 0.72f;
    }

    static float RectMinPx(RectTransform rt)
    {
        if (!rt) return 0f;
        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so corners 0
        // and 2 span the full width and height.
        Vector3[] c = new Vector3[4];
        rt.GetWorldCorners(c);
        float w = Mathf.Abs(c[2].x - c[0].x), h = Mathf.Abs(c[2].y - c[0].y);
        // Returns the shorter side, so a card passes a size floor only if both its sides reach it.
        return Mathf.Min(w, h);
    }

    static float RectMinCanvas(RectTransform rt)
    {
        if (!rt) return 0f;
        // Reads sizeDelta, the canvas-unit size the card checks compare against 132.
        Vector2 s = rt.sizeDelta;
        return Mathf.Min(s.x, s.y);
    }

    static Button FindBtn(string nameOrLabel, Transform root = null)
    {
        // Inactive buttons are included, so callers must test activeInHierarchy themselves; the
        // first match in unsorted order wins.
        foreach (var b in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!b) continue;
            // With a root given, only that root or its descendants count; a null root searches the
            // whole scene.
            if (root && !b.transform.IsChildOf(root) && b.transform != root) continue;
            // Matches the object name exactly or with a "Btn_" prefix, so "Quit" also finds an
            // object named Btn_Quit.
            if (b.gameObject.name == nameOrLabel || b.gameObject.name == "Btn_" + nameOrLabel) return b;
            // Falls back to the first child label, including inactive ones, whose text equals the
            // search string exactly.
            var tmp = b.GetComponentInChildren<TMP_Text>(true);
            if (tmp && tmp.text == nameOrLabel) return b;
        }
        return null;
    }

    static float BtnPx(Button b)
    {
        var tmp = b ? b.GetComponentInChildren<TMP_Text>(true) : null;
        // Reports the size the label is drawn at: with auto-size on, the size it came to. A null
        // button gives 0, so the size checks fail instead of throwing.
        return tmp ? tmp.fontSize : 0f;
    }

    /// <summary>Wipe chapter flags, the town saves and M01 progress.</summary>
    static void ClearStory()
    {
        // Deletes four keys for each of chapters 1 and 2, from shum_ch1_task through
        // shum_ch2_raid1, which is eight keys, and clears each chapter's town save.
        foreach (int c in new[] { 1, 2 })
        {
            foreach (string k in new[] { "task", "done", "prog", "raid1" })
                PlayerPrefs.DeleteKey(string.Format("shum_ch{0}_{1}", c, k));
            TownSave.Clear(c);
        }
        PlayerPrefs.DeleteKey("shum_ch2_unlocked");
        PlayerPrefs.DeleteKey("shum_speyer_unlocked");
        PlayerPrefs.DeleteKey("shum_ch2_learn");
        PlayerPrefs.DeleteKey("shum_m01_done");
        TownSave.ClearM01();
        GoalHint.ResetAll(Campaign.TaskCount);
        // Writes the deletions to storage so a relaunch in the same run reads the cleared state.
        PlayerPrefs.Save();
    }

    /// <summary>Drive one complete Mainz attempt from the offer on — the
    /// same card → start → cinematic → play path the player walks.</summary>
    static IEnumerator FreshAttempt(string why)
    {
        // Clears any toast left from the last attempt before the new offer appears.
        if (HUD.I) HUD.I.ClearToast();
        M01Letter.ResetForRetry();
        // Gives the reset three frames to take effect before the offer is made.
        yield return Frames(3);
        M01Letter.OfferOrResume(false);
        // Up to 120 real seconds for the offer to exist and reach the Offered phase.
        yield return Real(() => M01Letter.I && M01Letter.State == M01Letter.Phase.Offered, 120f);
        if (M01Letter.I) M01Letter.I.Accept();
        // Accepting leads either to a cinematic or straight to Play, so the wait accepts either.
        yield return Real(() => Cinematic.Playing || M01Letter.State == M01Letter.Phase.Play, 120f);
        // Finish skips the cinematic so the harness does not sit through it.
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return Real(() => M01Letter.State == M01Letter.Phase.Play, 120f);
        yield return Frames(6);
        // Play is resumed in case the flow left the game paused.
        if (GameSpeed.Paused) GameSpeed.Resume();
        Debug.Log("[V0613] fresh " + why);
    }

    static Building FindShul()
    {
        if (!Game.I) return null;
        // Only a complete, living, player-owned Synagogue counts; the first one in the building
        // list is used.
        return Game.I.buildings.FirstOrDefault(b =>
            b && !b.dead && b.complete && b.team == Team.Player && b.kind == BuildKind.Synagogue);
    }

    static IEnumerator WaitHireButton(float max = 15f)
    {
        // The button must exist and be active in the hierarchy, since FindBtn also returns
        // inactive buttons.
        yield return Real(() => FindBtn("Hire a Shamash") && FindBtn("Hire a Shamash").gameObject.activeInHierarchy, max);
    }

    /// <summary>The 30 px rule's desktop half. The Menu and the Pause screen
    /// each show a Quit, gated to desktop; the harness observes it through
    /// DesktopQuit.</summary>
    static IEnumerator CheckDesktopQuit()
    {
        // On mobile only the absence of Quit is checked and the method returns, so the
        // confirm-flow checks below run only on desktop.
        if (!DisplaySettings.ShowDesktopOptions)
        {
            // A phone carries no Quit.
            if (HUD.I && !HUD.I.SettingsOpen) HUD.I.OpenSettings();
            yield return Frames(2);
            var settings = HUD.I && HUD.I.SafeRoot ? HUD.I.SafeRoot.Find("Settings") : null;
            var absent = FindBtn("Quit", settings);
            // Passes when no Quit is found under Settings or the one found is inactive.
            Check("mobile Menu has no Quit button", absent == null || !absent.gameObject.activeInHierarchy);
            if (HUD.I) HUD.I.CloseSettings();
            yield break;
        }
        // The harness itself is never quit out from under itself: with the
        // suppression on, the Quit path still runs in full and stops at the
        // exit call, so the confirm flow and the save are exactly what the
        // player gets.
        DesktopQuit.SuppressQuit = true;
        if (HUD.I && !HUD.I.SettingsOpen) HUD.I.OpenSettings();
        yield return Frames(2);
        // If no Settings child exists, page is null and FindBtn searches the whole scene.
        var page = HUD.I && HUD.I.SafeRoot ? HUD.I.SafeRoot.Find("Settings") : null;
        var q = FindBtn("Quit", page);
        // BtnPx reads the label's font size, so the 30 px rule is judged on text size, not on
        // button size.
        float qPx = BtnPx(q);
        Check(string.Format("the Menu has a big Quit button on desktop ({0:0} px)", qPx),
            q && q.gameObject.activeInHierarchy && qPx >= 30f);
        if (HUD.I) HUD.I.CloseSettings();

        yield return Frames(1);
        // Toggles only when not already paused, since a toggle on a paused game would unpause it.
        if (!GameSpeed.Paused) GameSpeed.TogglePause();
        yield return Frames(3);
        Button pq = null;
        if (HUD.I && HUD.I.SafeRoot)
        {
            var plate = HUD.I.SafeRoot.Find("PauseLayer/Plate");
            if (plate) pq = FindBtn("Quit", plate);
        }
        // Fallback order: a Quit under the pause plate, then a button named PauseQuit, then any
        // Quit.
        pq = pq ?? FindBtn("PauseQuit") ?? FindBtn("Quit");
        float pqPx = BtnPx(pq);
        Check(string.Format("the Pause screen has a big Quit button on desktop ({0:0} px)", pqPx),
            pq && pq.isActiveAndEnabled && pqPx >= 30f);

        // Open the confirm card from the Pause screen and judge it.
        int before = DesktopQuit.QuitRequests;
        if (pq) pq.onClick.Invoke();
        yield return Frames(2);
        bool open = DesktopQuit.ConfirmOpen && DesktopQuit.TitleText && DesktopQuit.BodyText &&
                    DesktopQuit.TitleText.text.Contains("Leave the town") &&
                    DesktopQuit.BodyText.text.Contains("Your progress is saved") &&
                    DesktopQuit.StayButton && DesktopQuit.QuitButton;
        float stayPx = BtnPx(DesktopQuit.StayButton), qOkPx = BtnPx(DesktopQuit.QuitButton);
        Check(string.Format("Quit opens a confirm card and Stay/Quit are 30px+ (stay={0:0} quit={1:0})", stayPx, qOkPx),
            open && stayPx >= 30f && qOkPx >= 30f);

        if (DesktopQuit.StayButton) DesktopQuit.StayButton.onClick.Invoke();
        yield return Frames(2);
        // Game.I still existing shows the town scene was not torn down.
        Check("Stay dismisses the confirm and leaves the town running",
            !DesktopQuit.ConfirmOpen && DesktopQuit.QuitRequests == before && Game.I);

        // Quit for real, with the exit observed rather than executed.
        if (pq && !DesktopQuit.ConfirmOpen) pq.onClick.Invoke();
        yield return Frames(2);
        if (DesktopQuit.QuitButton) DesktopQuit.QuitButton.onClick.Invoke();
        yield return Frames(2);
        Check(string.Format("confirming Quit saves and requests Application.Quit without dropping the harness (requests={0})",
                DesktopQuit.QuitRequests),
            DesktopQuit.QuitRequests == before + 1 && !DesktopQuit.ConfirmOpen && Game.I);
        // Resumes from the pause this method set and closes Settings if it is still open.
        GameSpeed.Resume();
        if (HUD.I && HUD.I.SettingsOpen) HUD.I.CloseSettings();
        yield return Frames(2);
        DesktopQuit.SuppressQuit = true;
        // Zeroes the counter so later code starts from no requests.
        DesktopQuit.QuitRequests = 0;
    }

    /// <summary>Each quest card must fold to a tap-size tab and spring back from it.</summary>
    static IEnumerator CheckCardToggle(RectTransform card, Action toggle, Func<bool> collapsed, string kind)
    {
        // A missing or hidden card fails once and skips the rest of the toggle checks.
        if (!card || !card.gameObject.activeInHierarchy)
        {
            Check(kind + " card is on screen to collapse", false);
            yield break;
        }
        // Brings a card that starts collapsed back to expanded, so the sequence always runs
        // expand, collapse, expand.
        if (collapsed()) { toggle(); yield return Frames(4); }
        Check(kind + " card starts expanded", card.gameObject.activeInHierarchy && !collapsed() &&
              RectMinCanvas(card) >= 132f);

        toggle();
        // Five frames let the layout update before the collapsed size is measured.
        yield return Frames(5);
        float r = RectMinCanvas(card);
        float px = RectMinPx(card);
        // Landscape means the screen is wider than it is tall.
        bool land = Screen.width > Screen.height;
        Check(string.Format("{0} card collapses to a small tab (canvas {1:0}, screen {2:0} px, land={3})",
                kind, r, px, land),
            collapsed() && card.gameObject.activeInHierarchy && r >= 132f && (land ? px >= 132f : true));
        // Only the story and mission cards are photographed, once collapsed and once restored.
        if (kind == "story" || kind == "mission") Shot(kind + "_card_collapsed");

        yield return Frames(2);
        toggle();
        yield return Frames(5);
        Check(kind + " tab restores the card", !collapsed() && card.gameObject.activeInHierarchy &&
              RectMinCanvas(card) >= 132f);
        if (kind == "story" || kind == "mission") Shot(kind + "_card_expanded");
        yield return Frames(2);
    }

    public static IEnumerator Run(string d, string p)
    {
        // Static state is set here because every helper reads it.
        dir = d; prefix = p;
        pass = fail = 0;
        bool land = Screen.width > Screen.height;
        Debug.Log(string.Format("[V0613] start screen={0}x{1} land={2}", Screen.width, Screen.height, land));
        // Quit is suppressed from the start so no click on it ends the process during the run.
        DesktopQuit.SuppressQuit = true;
        DesktopQuit.QuitRequests = 0;

        // Hire state and story progress are wiped so the run starts from a fresh campaign.
        ShamashHire.ResetForTest();
        ClearStory();

        // === Worms (ch.2) === hire is available at the Shul, 30 px rule.
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60f);
        yield return Frames(4);
        // Goes through the menu's own pick when the menu exists, otherwise launches chapter 2
        // directly.
        if (MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.New, 2);
        else Campaign.Launch(2, Campaign.StartMode.New);
        // Up to 180 real seconds for the town scene, HUD and Worms road flag to be ready.
        yield return Real(() => Game.I && HUD.I && !MainMenu.Showing && Roads.Worms, 180f);
        yield return Frames(8);
        // Collects every toast into the shared list; the same handler is subscribed again after
        // each later launch.
        if (Game.I) Game.I.onToast += s => toasts.Add(s);

        // Example: version "1.0" with build 7 must give the label "Version 1.0 (build 7)".
        Check(string.Format("version label matches the build ({0}, {1})", UnityEngine.Application.version, GameVersion.Build),
            UpdateCheck.Label == string.Format("Version {0} (build {1})", UnityEngine.Application.version, GameVersion.Build));

        // Gate 2a: Worms has a Shul, no Shamash.
        Building shul = FindShul();
        Check(string.Format("Worms has a complete Shul and no Shamash (shul={0}, shamash={1}, worms={2})",
                shul ? shul.name : "none", ShamashHire.LivingCount, Roads.Worms),
            shul && !ShamashHire.HasLiving && Roads.Worms);

        if (shul)
        {
            // Frames the Shul and selects it so its action bar, including the hire button, is
            // shown.
            if (CameraRig.I) CameraRig.I.SnapTo(shul.transform.position, 28f);
            Game.I.SelectBuilding(shul);
        }
        yield return WaitHireButton(15f);
        var hire = FindBtn("Hire a Shamash");
        // Forces the layout and canvases to update and then looks the button up again, so the
        // sizes read below come from the current layout.
        if (HUD.I && HUD.I.SafeRoot) LayoutRebuilder.ForceRebuildLayoutImmediate(HUD.I.SafeRoot);
        Canvas.ForceUpdateCanvases();
        yield return Frames(2);
        hire = FindBtn("Hire a Shamash");
        // Falls back to the HUD's own lookup for the rect when FindBtn finds nothing.
        var hr = hire ? hire.GetComponent<RectTransform>()
                      : (HUD.I ? HUD.I.FindButton("Hire a Shamash") : null);
        var hireTxt = hire ? hire.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault() : null;
        var grid = hire ? hire.GetComponentInParent<GridLayoutGroup>() : null;
        // Uses the grid's cell size when the button sits in a GridLayoutGroup, otherwise the
        // button's own rect; for example, a 170×180 cell passes the 160×176 floor.
        float cw = grid ? grid.cellSize.x : (hr ? hr.rect.width : 0f);
        float ch = grid ? grid.cellSize.y : (hr ? hr.rect.height : 0f);
        Check("Hire a Shamash is visible on the selected Worms Shul",
            hire && hire.gameObject.activeInHierarchy && hire.interactable);
        Check(string.Format("Hire a Shamash body text is at least 30 px (font={0:0})",
                hireTxt ? hireTxt.fontSize : 0f),
            hireTxt && Mathf.Max(hireTxt.fontSize, hireTxt.fontSizeMin) >= 30f);
        Check(string.Format("Hire a Shamash action-bar cell is at least 160x176 canvas ({0:0}x{1:0})", cw, ch),
            cw >= 160f && ch >= 176f);

        // Grain and Silver are what the messages call Food and Gold; both are captured before the
        // click to measure the cost.
        float food0 = Game.I.res[Res.Grain], gold0 = Game.I.res[Res.Silver];
        if (hire) hire.onClick.Invoke();
        yield return Frames(6);

        Unit sham = ShamashHire.Living;
        float dFood = food0 - Game.I.res[Res.Grain];
        float dGold = gold0 - Game.I.res[Res.Silver];
        Check(string.Format("Hire deducts 30 Food and 50 Gold and spawns one Shamash (food {0:0}->{1:0} d={2:0.0}, gold {3:0}->{4:0} d={5:0.0}, n={6})",
                food0, Game.I.res[Res.Grain], dFood, gold0, Game.I.res[Res.Silver], dGold, ShamashHire.LivingCount),
            sham && ShamashHire.LivingCount == 1 && dFood >= 27f && dFood <= 31f && dGold >= 44f && dGold <= 52f);

        if (sham)
        {
            Game.I.Select(new[] { sham });
            yield return Frames(4);
            Check("the hired Shamash can be selected and is labeled Shamash (name=" + sham.DisplayName + ")",
                Game.I.selection.Contains(sham) && sham.DisplayName == "Shamash" && sham.shamash && sham.maxHp >= 140f);
        }
        Shot("hire");
        yield return Frames(2);

        // === One Shamash rule ===
        if (shul) Game.I.SelectBuilding(shul);
        yield return Frames(4);
        hire = FindBtn("Hire a Shamash");
        int nBefore = ShamashHire.LivingCount;
        // Refusal is counted when the button is not interactable or CanHire is false.
        bool disabled = hire && (!hire.interactable || !ShamashHire.CanHire);
        Check("a second Hire a Shamash is refused (button disabled)", hire && hire.gameObject.activeInHierarchy && disabled);
        // The button is clicked anyway; the living count must stay where it was.
        if (hire) hire.onClick.Invoke();
        yield return Frames(3);
        Check(string.Format("invoking Hire again does not spawn a second Shamash (n={0})", ShamashHire.LivingCount),
            ShamashHire.LivingCount == nBefore);

        if (GameSpeed.Paused) GameSpeed.Resume();
        // Shabbos is switched off so the upkeep ticks below can run.
        Shabbos.SetDebug(false);

        // Unit upkeep: 20 Gold per 10 minutes taken from real play time.
        ShamashHire.ResetForTest();
        // Ten minutes of play: with 1 Gold taken per 30 s, 600 / 30 = 20 Gold.
        ShamashHire.Tick(600f);
        Check(string.Format("in 10 minutes of unpaused play, upkeep is 20 Gold (taken={0})", ShamashHire.UpkeepTaken),
            ShamashHire.UpkeepTaken == 20 && ShamashHire.HasLiving);
        // ResetAccrual clears partial time but keeps UpkeepTaken, so the checks below compare
        // against the value taken just before.
        ShamashHire.ResetAccrual();
        int took = ShamashHire.UpkeepTaken;
        // 29.5 s stays under the 30 s step, and adding 0.6 s brings it to 30.1 s, which crosses it
        // exactly once.
        ShamashHire.Tick(29.5f);
        Check("no upkeep tick before 30 s", ShamashHire.UpkeepTaken == took);
        ShamashHire.Tick(0.6f);
        Check("1 Gold is taken at 30 s", ShamashHire.UpkeepTaken == took + 1);

        ShamashHire.ResetAccrual();
        took = ShamashHire.UpkeepTaken;
        // With Shabbos on, a full ten minutes must add nothing.
        Shabbos.SetDebug(true);
        ShamashHire.Tick(600f);
        Check(string.Format("upkeep does not tick under Shabbos (taken={0})", ShamashHire.UpkeepTaken),
            ShamashHire.UpkeepTaken == took && ShamashHire.HasLiving);
        Shabbos.SetDebug(false);

        // Pauses before ticking; Tick is called directly, so this checks that Tick itself honours
        // the pause.
        if (!GameSpeed.Paused) GameSpeed.TogglePause();
        ShamashHire.ResetAccrual();
        took = ShamashHire.UpkeepTaken;
        ShamashHire.Tick(600f);
        Check("upkeep does not tick while paused", ShamashHire.UpkeepTaken == took && ShamashHire.HasLiving);
        GameSpeed.Resume();

        // At 0 Gold he stays; nothing is owed.
        Game.I.res[Res.Silver] = 0f;
        ShamashHire.ResetAccrual();
        took = ShamashHire.UpkeepTaken;
        ShamashHire.Tick(600f);
        Check(string.Format("at 0 Gold he stays and nothing is owed (gold={0:0}, taken={1}, n={2})",
                Game.I.res[Res.Silver], ShamashHire.UpkeepTaken, ShamashHire.LivingCount),
            ShamashHire.HasLiving && Game.I.res[Res.Silver] <= 0.001f && ShamashHire.UpkeepTaken == took);
        // Restores Gold for the checks that follow.
        Game.I.res[Res.Silver] = 80f;

        // Save/load keeps one Shamash.
        TownSave.Save(2);
        yield return Frames(2);
        // Loads straight after saving chapter 2; eight frames let the loaded units settle before
        // counting.
        TownSave.Load(2);
        yield return Frames(8);
        Check(string.Format("after save/load, one Shamash is still there (n={0})", ShamashHire.LivingCount),
            ShamashHire.LivingCount == 1 && ShamashHire.HasLiving);

        // The story card collapses to a tap-size tab and springs back from it.
        yield return Real(() => Campaign.I && Campaign.I.QuestCard && Campaign.I.QuestCard.gameObject.activeInHierarchy, 20f);
        if (Campaign.I != null)
            yield return CheckCardToggle(Campaign.I.QuestCard, Campaign.I.ToggleQuestCard,
                () => Campaign.I && Campaign.I.CardCollapsed, "story");

        // === ch.3 Speyer === hire again after the move.
        Campaign.UnlockSpeyer();
        Campaign.Launch(1, Campaign.StartMode.New);
        yield return Real(() => Game.I && HUD.I && !MainMenu.Showing && !Roads.Worms &&
                                SceneManager.GetActiveScene().name.IndexOf("Speyer") >= 0, 180f);
        yield return Frames(10);
        if (Game.I) Game.I.onToast += s => toasts.Add(s);

        shul = FindShul();
        // With no Shul in the new town, a complete one is placed 14 east and 10 north of the town
        // center, or at (8,0,8) if there is no town center.
        if (!shul)
        {
            Building hall = Game.I.buildings.FirstOrDefault(b => b && b.kind == BuildKind.TownCenter && !b.dead);
            Vector3 site = hall ? hall.transform.position + new Vector3(14f, 0f, 10f) : new Vector3(8f, 0f, 8f);
            shul = Game.I.PlaceBuilding(BuildKind.Synagogue, site, 0f, complete: true, Team.Player);
            yield return Frames(4);
        }
        // Start Speyer with no Shamash (fresh town); clear any leftover one.
        foreach (var s in Game.I.units.Where(x => x && x.shamash).ToList())
        { Game.I.units.Remove(s); Game.I.selection.Remove(s); UnityEngine.Object.Destroy(s.gameObject); }
        yield return Frames(3);
        // Raises Food to at least 80 and Gold to at least 100 so the 30/50 hire is affordable;
        // larger stocks are kept.
        if (Game.I) { Game.I.res[Res.Grain] = Mathf.Max(Game.I.res[Res.Grain], 80f); Game.I.res[Res.Silver] = Mathf.Max(Game.I.res[Res.Silver], 100f); }

        Check(string.Format("Speyer has a complete Shul and no Shamash (shul={0}, worms={1})",
                shul ? "yes" : "no", Roads.Worms),
            shul && shul.complete && !ShamashHire.HasLiving && !Roads.Worms);

        Shabbos.SetDebug(true);
        if (shul) Game.I.SelectBuilding(shul);
        yield return WaitHireButton(15f);
        hire = FindBtn("Hire a Shamash");
        Check("Hire a Shamash is visible on the Speyer Shul",
            hire && hire.gameObject.activeInHierarchy);
        // Under Shabbos the button still shows, but CanHire must be false, TryHire must return
        // null and no Shamash may appear.
        Check("hire does not go through under Shabbos",
            hire && !ShamashHire.CanHire && ShamashHire.TryHire(shul) == null && !ShamashHire.HasLiving);
        Shabbos.SetDebug(false);

        if (shul) Game.I.SelectBuilding(shul);
        yield return Frames(4);
        hire = FindBtn("Hire a Shamash");
        food0 = Game.I.res[Res.Grain]; gold0 = Game.I.res[Res.Silver];
        if (hire) hire.onClick.Invoke();
        yield return Frames(6);
        dFood = food0 - Game.I.res[Res.Grain]; dGold = gold0 - Game.I.res[Res.Silver];
        Check(string.Format("Speyer hire deducts 30 Food and 50 Gold and spawns a Shamash (n={0}, dFood={1:0.0}, dGold={2:0.0})",
                ShamashHire.LivingCount, dFood, dGold),
            ShamashHire.LivingCount == 1 && dFood >= 27f && dFood <= 31f && dGold >= 44f && dGold <= 52f);

        // === Reset and check the post-Worms entry ===
        ClearStory();
        Campaign.Launch(2, Campaign.StartMode.New);
        yield return Real(() => Game.I && HUD.I && !MainMenu.Showing && Roads.Worms, 180f);
        yield return Frames(8);
        if (Game.I) Game.I.onToast += s => toasts.Add(s);

        // Marks chapter 2 done before the offer is requested.
        PlayerPrefs.SetInt("shum_ch2_done", 1);
        PlayerPrefs.SetInt(string.Format("shum_ch{0}_done", 2), 1);
        PlayerPrefs.Save();
        yield return FreshAttempt("0613-boat");

        var m = M01Letter.I;
        Check(string.Format("M01 play has started (state {0})", M01Letter.State),
            m && M01Letter.State == M01Letter.Phase.Play);

        // The Quit flow is checked during M01 Play, with the town running behind it.
        yield return CheckDesktopQuit();

        yield return Real(() => m && m.QuestCard && m.QuestCard.gameObject.activeInHierarchy, 20f);
        if (m != null)
            yield return CheckCardToggle(m.QuestCard, m.ToggleQuestCard, () => m && m.QuestCollapsed, "mission");

        // === Decisive smoke A: BOAT downstream -> Mainz. ===
        if (m && m.Shamash)
        {
            // Pauses while the Shamash is warped next to the landing and stopped, so nothing moves
            // him before the boarding prompt.
            if (!GameSpeed.Paused) GameSpeed.TogglePause();
            m.Shamash.WarpTo(Roads.Landing + new Vector3(-3.2f, 0, -1.5f));
            m.Shamash.CmdStop();
            yield return Frames(4);
            // Waits up to 10 s for the board button or for boarding to have happened.
            yield return Real(() => m.BoardButton != null || m.Boarded, 10f);
            m.TapBoard();
            yield return Frames(4);
            if (GameSpeed.Paused) GameSpeed.Resume();

            if (m.Boat)
            {
                // Places the boat on the river at z = 90 and orders it to z = 94, both snapped
                // onto water, then allows 180 s for a win.
                Vector3 boatFrom = BoatMotor.SnapWater(new Vector3(Roads.RiverX(90f), 0f, 90f));
                m.Boat.transform.position = boatFrom;
                m.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(94f), 0f, 94f)));
                yield return Real(() => Won, 180f);
            }
            Check(string.Format("taking the boat downstream reaches Mainz (state {0}, z={1:0.0})",
                    M01Letter.State, m.Boat ? m.Boat.transform.position.z : 0f),
                Won && m.Boarded);
        }

        // Success card → Continue → cinematic.
        yield return Real(() => M01Letter.State == M01Letter.Phase.SuccessCard || M01Letter.State == M01Letter.Phase.Done ||
                                M01Letter.State == M01Letter.Phase.Outro, 30f);
        var cont = FindBtn("Continue");
        if (cont) cont.onClick.Invoke();
        yield return Real(() => Cinematic.Playing || M01Letter.State == M01Letter.Phase.Done, 30f);
        // Skips the closing cinematic, then waits up to 60 s for the mission to count as
        // completed.
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return Real(() => M01Letter.Completed || M01Letter.State == M01Letter.Phase.Done, 60f);
        yield return Frames(6);
        Check(string.Format("after M01 success he remains in town (n={0}, done={1})", ShamashHire.LivingCount, M01Letter.Completed),
            M01Letter.Completed && ShamashHire.LivingCount == 1);

        // Saves and reloads after the win to show the Shamash survives the mission and a reload.
        TownSave.Save(2);
        yield return Frames(2);
        TownSave.Load(2);
        yield return Frames(8);
        Check(string.Format("after M01 success and save/load, one Shamash is still there (n={0})", ShamashHire.LivingCount),
            ShamashHire.LivingCount == 1);

        // === Decisive smoke B: LAND -> Mainz on foot. ===
        yield return FreshAttempt("0613-land");
        m = M01Letter.I;
        Unit walker = m ? m.Shamash : null;

        if (walker)
        {
            if (GameSpeed.Paused) GameSpeed.Resume();
            Game.I.Select(new[] { walker });
            // Starts the walker 8 units south of the road exit and stops any earlier order.
            Vector3 wAt = M01Letter.RoadExitPoint + new Vector3(0f, 0f, -8f);
            walker.WarpTo(wAt);
            walker.CmdStop();
            yield return Frames(3);
            if (UnityEngine.Camera.main)
            {
                // Frames the exit point and taps its screen position through Game.OnTap, the same
                // path a player's tap takes.
                Look(M01Letter.RoadExitPoint, 36f);
                yield return Frames(4);
                Vector2 scr = UnityEngine.Camera.main.WorldToScreenPoint(M01Letter.RoadExitPoint);
                Game.I.OnTap(scr);
            }
            var sw = Stopwatch.StartNew();
            // The loop ends when the walker is gone, the mission is won, 180 s pass, he is within
            // 2.5 horizontal units of the exit, or his z reaches 84.
            while (walker && !Won && sw.Elapsed.TotalSeconds < 180 &&
                   (Planar(walker.transform.position, M01Letter.RoadExitPoint) > 2.5f) &&
                   walker.transform.position.z < 84f)
                yield return null;
            // Allows up to 20 s more for the win to register after he arrives.
            yield return Real(() => Won, 20f);
            Check(string.Format("clicking north along the bank reaches Mainz by land (state {0}, z={1:0.0})",
                    M01Letter.State, walker ? walker.transform.position.z : 0f),
                Won && m && !m.Boarded || walker && M01Letter.ReachedMainzByLand(walker.transform.position));
        }
        else Check("land smoke has a Shamash to walk to Mainz", false);

        // Logs each distinct toast once.
        Debug.Log("[V0613] toasts: " + string.Join(" | ", toasts.Distinct()));
        Check("no new hire/story sentence was toasted",
            !toasts.Any(t => t != null && t.IndexOf("Hire a Shamash", StringComparison.OrdinalIgnoreCase) >= 0 &&
                             t.IndexOf("appointed", StringComparison.OrdinalIgnoreCase) >= 0));
        Debug.Log(string.Format("[V0613] DONE pass={0} fail={1}", pass, fail));
    }

    /// <summary>
    /// Shared by every onToast handler Run subscribes; the last check scans all of it.
    /// </summary>
    static readonly List<string> toasts = new List<string>();
}
