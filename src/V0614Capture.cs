/*
 * Drives one scripted check pass through the game as a coroutine. Run first clears or plants saved
 * story progress in PlayerPrefs and rebuilds the title menu to test its primary Play button. It
 * then launches chapter 2 and pushes the Minyan, Kehillah, Shabbos and M01Letter statics into set
 * states, waiting frames or wall-clock time before each assertion. Every assertion goes through
 * Check, which bumps the shared pass and fail counters and logs a tagged line, and Shot names
 * screenshots from the shared dir and prefix, so Run must set those first. Most minyan sections
 * call Minyan.ResetForTest and restage the men so each scenario starts from a reset window.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

// v0.6.14 verification.
//
// Checks the minyan system at Worms:
//   - a scheduled window opens and the count/clock are readable on the HUD;
//   - the Gather the minyan button is visible and tappable;
//   - men sent by hand, or already in the shul or Beis Medrash, count;
//   - a living Shamash calls with the approved clip and walks idle men in;
//   - reaching the needed count grants exactly +2 Kehillah Trust, ONCE per window,
//     and no work-speed bonus; a short window grants 0 and shows no fail card;
//   - the clock freezes under Shabbos, in a raid and during a story mission.
//
// Story, task and Kehillah cards must not overlap, expanded or collapsed.
//
// The title screen must Play into Rashi's Teachers (The Worms) and never show Bishop,
// both on a fresh install and after a 0.6.12 upgrade.
//
// Logs `[V0614] ` lines and screenshots <prefix>_*.png into the supplied directory.
public static class V0614Capture
{
    /// <summary>
    /// Set only at the start of Run and read by Shot, so screenshots taken before Run has started
    /// have no directory or prefix.
    /// </summary>
    static string dir, prefix;
    /// <summary>
    /// Tallies of Check results, zeroed at the start of Run and printed in the closing DONE line.
    /// </summary>
    static int pass, fail;

    static void Shot(string tag)
    {
        var path = System.IO.Path.Combine(dir, $"{prefix}_{tag}.png");
        // The screenshot is written at the end of the frame, so the log line below can appear
        // before the file exists on disk.
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log($"[V0614] shot {path}");
    }

    static void Check(string what, bool ok)
    {
        // A failed check never stops the run; it only adds to the fail count, so later sections
        // still execute after an early failure.
        if (ok) pass++; else fail++;
        Debug.Log($"[V0614] {(ok ? "PASS" : "FAIL")} {what}");
    }
    /// <summary>
    /// Waits exactly n rendered frames; n of zero or less returns at once.
    /// </summary>
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
    /// <summary>
    /// Waits until cond holds or max seconds of wall-clock time pass, timed by a Stopwatch so
    /// Time.timeScale has no effect. cond is tested before the first yield, so a condition that is
    /// already true costs no frame. It does not report a timeout; callers re-test the same
    /// condition in a later Check.
    /// </summary>
    static IEnumerator Real(System.Func<bool> cond, float max)
    {
        var sw = Stopwatch.StartNew();
        while (!cond() && sw.Elapsed.TotalSeconds < max) yield return null;
    }

    static string OnScreenText()
    {
        // Gathers the text of every active and enabled TMP_Text, joined by newlines, so callers
        // can search the whole screen for a phrase regardless of which panel shows it.
        var all = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None);
        return string.Join("\n", all.Where(t => t && t.isActiveAndEnabled).Select(t => t.text));
    }
    /// <summary>
    /// Does nothing when no camera rig exists, so the screenshots that follow are then taken from
    /// wherever the camera is.
    /// </summary>
    static void Look(Vector3 p, float dist) { if (CameraRig.I) CameraRig.I.SnapTo(p, dist); }

    /// <summary>
    /// Measures the height of the text's rect from its world corners, not the height of the glyphs,
    /// after forcing the mesh so layout is current; a missing text gives 0 and fails the size
    /// check.
    /// </summary>
    static float TextScreenPx(TMP_Text tmp)
    {
        if (!tmp) return 0;
        tmp.ForceMeshUpdate();
        var c = new Vector3[4]; tmp.rectTransform.GetWorldCorners(c);
        return Mathf.Abs(c[2].y - c[0].y);
    }
    /// <summary>
    /// Returns the smaller side, so a button must be large on both axes; for example a 200x140 rect
    /// gives 140.
    /// </summary>
    static float RectMinPx(RectTransform rt)
    {
        if (!rt) return 0;
        var c = new Vector3[4]; rt.GetWorldCorners(c);
        return Mathf.Min(Mathf.Abs(c[2].x - c[0].x), Mathf.Abs(c[2].y - c[0].y));
    }
    /// <summary>
    /// Scans every Button, including inactive ones, and returns the first match in unspecified
    /// order: object name, the name with a Btn_ prefix, or a child label equal to or starting with
    /// the text. A root limits the search to that subtree.
    /// </summary>
    static Button FindBtn(string nameOrLabel, Transform root = null)
    {
        foreach (var b in Object.FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!b) continue;
            if (root && !b.transform.IsChildOf(root) && b.transform != root) continue;
            if (b.gameObject.name == nameOrLabel || b.gameObject.name == "Btn_" + nameOrLabel) return b;
            var tmp = b.GetComponentInChildren<TMP_Text>(true);
            // StartsWith lets a label carrying extra trailing text still match the requested
            // wording.
            if (tmp && (tmp.text == nameOrLabel || (tmp.text != null && tmp.text.StartsWith(nameOrLabel)))) return b;
        }
        return null;
    }

    /// <summary>
    /// Wipes story progress for chapters 1 and 2, their town saves, the unlock flags and goal
    /// hints, then turns off debug Shabbos and resets the minyan, so each title-screen scenario
    /// sees only the keys planted after it.
    /// </summary>
    static void ClearStory()
    {
        foreach (var ch in new[] { 1, 2 })
        {
            // Builds keys such as shum_ch2_prog for chapter 2 and field prog; the done field here
            // also clears the shum_ch2_done flag set later in Run.
            foreach (var f in new[] { "task", "done", "prog", "raid1" })
                PlayerPrefs.DeleteKey($"shum_ch{ch}_{f}");
            TownSave.Clear(ch);
        }
        PlayerPrefs.DeleteKey("shum_ch2_unlocked");
        PlayerPrefs.DeleteKey("shum_speyer_unlocked");
        PlayerPrefs.DeleteKey("shum_ch2_learn");
        PlayerPrefs.DeleteKey("shum_m01_done");
        TownSave.ClearM01();
        GoalHint.ResetAll(Campaign.TaskCount);
        // Flushes the deletions to disk before the menu is rebuilt.
        PlayerPrefs.Save();
        Shabbos.SetDebug(false);
        Minyan.ResetForTest();
    }

    // A complete Shul; if there is none, one is placed beside the first player home.
    static Building EnsureShul()
    {
        var game = Game.I;
        var shul = Minyan.Shul;
        // Only a finished Shul is reused; an unfinished one causes a second Synagogue to be
        // placed.
        if (shul && shul.complete) return shul;
        var home = game.buildings.FirstOrDefault(b => b && b.kind == BuildKind.House && b.team == Team.Player);
        // Places it 14 units along x and 8 along z from the first player house, or at a fixed spot
        // when the player has no house.
        var pos = home ? home.transform.position + new Vector3(14, 0, 8) : new Vector3(8, 0, 8);
        shul = game.PlaceBuilding(BuildKind.Synagogue, pos, 0, true, Team.Player);
        return shul;
    }

    /// <summary>
    /// Spawns villagers in front of the Shul until Minyan.LivingMen reaches n, with at most 24
    /// attempts so failing spawns cannot loop forever.
    /// </summary>
    static void EnsureMen(int n)
    {
        var game = Game.I;
        if (!game) return;
        var shul = EnsureShul();
        // The spawn grid starts 8 units out along the Shul's forward axis, or at the world origin
        // when no Shul could be made.
        var anchor = shul ? shul.transform.position + shul.transform.forward * 8 : Vector3.zero;
        int i = 0;
        while (Minyan.LivingMen < n && i++ < 24)
        {
            // i is incremented before use, so the first man uses i=1: x=1*2.2-5=-2.8, z=0; i=6
            // starts a second row at x=-5, z=2.2.
            var p = anchor + new Vector3((i % 6) * 2.2f - 5f, 0, (i / 6) * 2.2f);
            var u = game.SpawnUnit(UnitKind.Villager, p, Team.Player);
            // Stopped at once so fresh villagers stand idle instead of taking up work.
            if (u) u.CmdStop();
        }
    }

    // Empty the shul and the hall and stand every man idle, away from the door.
    static void ScatterMen()
    {
        var shul = Minyan.Shul;
        // Men are emptied out of both buildings before warping so none of them stays counted as
        // present.
        if (shul) shul.ExitAll();
        if (Minyan.Hall) Minyan.Hall.ExitAll();
        // Men line up 14 units toward -z from the door in rows of five, x from -4 to +4 and 2
        // units apart; without a Shul a fixed corner of the map is used.
        var far = Minyan.Door + new Vector3(0, 0, -14);
        if (!shul) far = new Vector3(-16, 0, -16);
        int i = 0;
        // A list snapshot is walked because warping and stopping units could change what
        // Minyan.Men yields.
        foreach (var u in Minyan.Men().ToList())
        {
            var p = far + new Vector3((i % 5) * 2f - 4f, 0, (i / 5) * 2f);
            i++;
            u.WarpTo(p);
            u.CmdStop();
        }
    }

    // Send up to n men who are not yet counted into the Shul by hand.
    static void SendMenByHand(int n)
    {
        var shul = Minyan.Shul;
        if (!shul) return;
        int sent = 0;
        // Picks men who are not yet counted and not hurt, nearest the world origin first rather
        // than nearest the Shul, and orders up to n of them to garrison; with fewer eligible men
        // all of them are sent.
        foreach (var u in Minyan.Men().Where(u => !Minyan.Counts(u) && !u.hurt)
                                      .OrderBy(u => (u.transform.position).sqrMagnitude).ToList())
        {
            u.CmdGarrison(shul);
            if (++sent >= n) return;
        }
    }

    /// <summary>
    /// Any current Kehillah card counts as a fail card, as does any of the three failure phrases
    /// anywhere on screen.
    /// </summary>
    static bool FailCardUp()
        => Kehillah.Current != null
           || OnScreenText().Contains("minyan failed") || OnScreenText().Contains("Missed the minyan")
           || OnScreenText().Contains("no minyan");

    /// <summary>
    /// Takes the min and max of the bottom-left and top-right corners so a flipped or rotated rect
    /// still yields a positive width and height.
    /// </summary>
    static Rect ScreenRect(RectTransform rt)
    {
        if (!rt) return Rect.zero;
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        float x0 = Mathf.Min(c[0].x, c[2].x), x1 = Mathf.Max(c[0].x, c[2].x);
        float y0 = Mathf.Min(c[0].y, c[2].y), y1 = Mathf.Max(c[0].y, c[2].y);
        return Rect.MinMaxRect(x0, y0, x1, y1);
    }

    /// <summary>
    /// Missing or inactive rects, and rects under 4 px on a side, never count as overlapping. Each
    /// rect is shrunk by pad on every side first, so cards that only touch pass; a 100x50 rect at
    /// (0,0) with pad 2 becomes 96x46 at (2,2).
    /// </summary>
    static bool Intersects(RectTransform a, RectTransform b, float pad = 2f)
    {
        if (!a || !b || !a.gameObject.activeInHierarchy || !b.gameObject.activeInHierarchy) return false;
        var ar = ScreenRect(a);
        var br = ScreenRect(b);
        if (ar.width < 4 || ar.height < 4 || br.width < 4 || br.height < 4) return false;
        ar = new Rect(ar.xMin + pad, ar.yMin + pad, Mathf.Max(0, ar.width - 2 * pad), Mathf.Max(0, ar.height - 2 * pad));
        br = new Rect(br.xMin + pad, br.yMin + pad, Mathf.Max(0, br.width - 2 * pad), Mathf.Max(0, br.height - 2 * pad));
        return ar.Overlaps(br);
    }

    /// <summary>
    /// Passes only when all three cards are showing and no pair overlaps, so a hidden card fails
    /// here even though Intersects would call it clear. The sizes are put in the message to show
    /// which card was missing or tiny.
    /// </summary>
    static void CheckNoCardOverlap(string state)
    {
        var story = M01Letter.I ? M01Letter.I.QuestCard : null;
        var task = Campaign.I ? Campaign.I.QuestCard : null;
        var keh = HUD.I ? HUD.I.KehBadge : null;
        bool storyUp = story && story.gameObject.activeInHierarchy;
        bool taskUp = task && task.gameObject.activeInHierarchy;
        bool kehUp = keh && keh.gameObject.activeInHierarchy;
        var sr = ScreenRect(story);
        var tr = ScreenRect(task);
        var kr = ScreenRect(keh);
        bool ok =
            !Intersects(story, task)
            && !Intersects(story, keh)
            && !Intersects(task, keh);
        Check($"Story, task and Kehillah cards do not overlap ({state}; story={storyUp} {sr.width:0}x{sr.height:0}, task={taskUp} {tr.width:0}x{tr.height:0}, keh={kehUp} {kr.width:0}x{kr.height:0})",
              storyUp && taskUp && kehUp && ok);
    }

    /// <summary>
    /// Waits up to 30 s for the story and task cards, then checks the stack with both expanded,
    /// with the story collapsed and with both collapsed, and finally expands both again. Each
    /// toggle is followed by a wait, a Layout call and two more frames so positions are settled
    /// before they are measured.
    /// </summary>
    static IEnumerator CheckCardStack()
    {
        yield return Real(() => M01Letter.I && M01Letter.I.QuestCard
                                && M01Letter.I.QuestCard.gameObject.activeInHierarchy
                                && Campaign.I && Campaign.I.QuestCard
                                && Campaign.I.QuestCard.gameObject.activeInHierarchy, 30);
        yield return Frames(4);
        HudCardStack.Layout();
        yield return Frames(2);
        // Toggling only when collapsed makes each toggle act as "expand"; an unconditional toggle
        // would collapse a card that was already open.
        if (M01Letter.I && M01Letter.I.QuestCollapsed) M01Letter.I.ToggleQuestCard();
        if (Campaign.I && Campaign.I.CardCollapsed) Campaign.I.ToggleQuestCard();
        yield return Frames(3);
        HudCardStack.Layout();
        yield return Frames(2);
        CheckNoCardOverlap("story expanded");
        Shot("cards_expanded");

        if (M01Letter.I && !M01Letter.I.QuestCollapsed) M01Letter.I.ToggleQuestCard();
        yield return Frames(3);
        HudCardStack.Layout();
        yield return Frames(2);
        CheckNoCardOverlap("story collapsed");
        Shot("cards_collapsed");

        if (Campaign.I && !Campaign.I.CardCollapsed) Campaign.I.ToggleQuestCard();
        yield return Frames(3);
        HudCardStack.Layout();
        yield return Frames(2);
        CheckNoCardOverlap("story and task collapsed");

        // Restores both cards to expanded so later sections see the default layout.
        if (Campaign.I && Campaign.I.CardCollapsed) Campaign.I.ToggleQuestCard();
        if (M01Letter.I && M01Letter.I.QuestCollapsed) M01Letter.I.ToggleQuestCard();
        yield return Frames(2);
    }

    /// <summary>
    /// Destroys the current menu and clears its instance so Show builds new labels after each save
    /// change, then waits up to 30 s for it to show and 8 more frames for the labels to fill in.
    /// </summary>
    static IEnumerator RebuildMenu()
    {
        if (MainMenu.I) { Object.Destroy(MainMenu.I.gameObject); MainMenu.I = null; }
        yield return Frames(2);
        MainMenu.Show();
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 30);
        yield return Frames(8);
    }

    // "Bishop" must never appear anywhere on the title screen.
    static bool LabelsHaveBishop(string[] labels, string screen)
    {
        // A null label array is treated as empty; the search is ordinal and case-insensitive over
        // every label and then the whole screen text.
        foreach (var s in labels ?? new string[0])
            if (!string.IsNullOrEmpty(s) && s.IndexOf("Bishop", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return !string.IsNullOrEmpty(screen) && screen.IndexOf("Bishop", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // The local save a v0.6.12 build leaves behind: Rashi's Teachers (Worms) part-way through.
    static void Plant0612WormsSave()
    {
        // Clears first so only the keys planted here shape the menu; the check below expects the
        // label "Task 3 of" for the stored task value 2.
        ClearStory();
        PlayerPrefs.SetInt("shum_ch2_task", 2);
        PlayerPrefs.SetString("shum_ch2_town",
            "{\"v\":1,\"wood\":80,\"stone\":40,\"grain\":20,\"silver\":10,\"trust\":40}");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Entry coroutine; d is the screenshot directory and an empty pfx falls back to "v614".
    /// </summary>
    public static IEnumerator Run(string d, string pfx)
    {
        // A local constant compared with GameVersion.Build, so both the version string and the
        // build number must match for the first check.
        const int versionCode = 40;
        dir = d;
        prefix = string.IsNullOrEmpty(pfx) ? "v614" : pfx;
        pass = fail = 0;
        Debug.Log($"[V0614] start {prefix} {Screen.width}x{Screen.height} ver={Application.version} vc={versionCode}");

        // ---- build identity ------------------------------------------------
        Check($"version label matches the build ({Application.version}, {versionCode})",
              Application.version == "0.6.14" && versionCode == GameVersion.Build);

        // ---- a fresh install opens straight into Rashi's Teachers (The Worms)
        ClearStory();
        // Waits up to 60 s for the first menu, then rebuilds it so the labels reflect the storage
        // just cleared.
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60);
        yield return Frames(4);
        yield return RebuildMenu();
        var primary = MainMenu.I ? MainMenu.I.ButtonLabels() : new string[0];
        var fresh = OnScreenText();
        Debug.Log("[V0614] title fresh: " + string.Join(" || ", primary));
        // Requires PrimaryKind 4 and a Play label naming both the chapter and Worms, with no
        // Speyer in it.
        Check($"a fresh install Play opens Worms and the label shows Worms (kind={(MainMenu.I ? MainMenu.I.PrimaryKind : -1)}, play={(primary.Length > 0 ? primary[0] : "")})",
              MainMenu.I && MainMenu.I.PrimaryKind == 4
              && primary.Length > 0 && primary[0].StartsWith("Play")
              && primary[0].Contains("Worms") && primary[0].Contains("Rashi's Teachers")
              && !primary[0].Contains("Speyer"));
        Check($"a fresh title has no Bishop on titles or button labels (screenBishop={LabelsHaveBishop(primary, fresh)})",
              !LabelsHaveBishop(primary, fresh));
        Shot("title_fresh");
        yield return Frames(2);

        // ---- the v0.6.12 upgrade lock --------------------------------------
        Plant0612WormsSave();
        yield return RebuildMenu();
        primary = MainMenu.I ? MainMenu.I.ButtonLabels() : new string[0];
        var upgrade = OnScreenText();
        Debug.Log("[V0614] title 0.6.12 upgrade: " + string.Join(" || ", primary));
        Check($"upgrading a 0.6.12 Worms save keeps Play on Worms (kind={(MainMenu.I ? MainMenu.I.PrimaryKind : -1)}, play={(primary.Length > 0 ? primary[0] : "")})",
              MainMenu.I && MainMenu.I.PrimaryKind == 2
              && primary.Length > 0 && primary[0].StartsWith("Play")
              && primary[0].Contains("Worms") && primary[0].Contains("Task 3 of")
              && !primary[0].Contains("Speyer"));
        Check($"a 0.6.12-upgrade title has no Bishop on titles or button labels (screenBishop={LabelsHaveBishop(primary, upgrade)})",
              !LabelsHaveBishop(primary, upgrade));
        Shot("title_upgrade");
        yield return Frames(2);

        // ---- after Worms the Bishop line stops being primary ---------------
        ClearStory();
        // Marks chapter 2 and the M01 mission done; the check then accepts either of two kinds and
        // either of two label wordings.
        PlayerPrefs.SetInt("shum_ch2_done", 1);
        PlayerPrefs.SetInt("shum_m01_done", 1);
        PlayerPrefs.Save();
        yield return RebuildMenu();
        primary = MainMenu.I ? MainMenu.I.ButtonLabels() : new string[0];
        var after = OnScreenText();
        Debug.Log("[V0614] title after Worms: " + string.Join(" || ", primary));
        Check($"after Worms, Play uses the town's charter wording and never Bishop (kind={(MainMenu.I ? MainMenu.I.PrimaryKind : -1)}, play={(primary.Length > 0 ? primary[0] : "")})",
              MainMenu.I && (MainMenu.I.PrimaryKind == 3 || MainMenu.I.PrimaryKind == 5)
              && primary.Length > 0 && primary[0].StartsWith("Play")
              && (primary[0].Contains("The Town's Charter · Speyer 1084") || primary[0].Contains("The Letter to Mainz"))
              && !LabelsHaveBishop(primary, after));

        ClearStory();
        yield return RebuildMenu();
        // Starts chapter 2 as a new game through the menu when it exists, otherwise directly, then
        // waits up to 180 s for the game, the HUD and Roads.Worms with the menu gone.
        if (MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.New, 2);
        else Campaign.Launch(2, Campaign.StartMode.New);
        yield return Real(() => Game.I && HUD.I && !MainMenu.Showing && Roads.Worms, 180);
        yield return Frames(8);

        // ---- a complete Shul at Worms with at least 10 men -----------------
        var shul = EnsureShul();
        EnsureMen(10);
        yield return Frames(4);
        Check($"Worms has a complete Shul and at least 10 men (shul={(shul ? "yes" : "no")}, men={Minyan.LivingMen}, worms={Roads.Worms})",
              shul && shul.complete && Minyan.LivingMen >= 10 && Roads.Worms);

        // ---- men find their own way: an uninterrupted scheduled window -----
        Minyan.ResetForTest();
        // Clearing the open window, the time left and the forced flag means the window that opens
        // next can only come from the day schedule.
        Minyan.DayT = 479.8f;        // just before Mincha
        Minyan.Open = Minyan.Kind.None; Minyan.Left = 0; Minyan.Forced = false;
        ScatterMen();
        yield return Real(() => Minyan.Open == Minyan.Kind.Mincha, 30);
        Check($"a scheduled window opens at the Systems time (open={Minyan.Open}, day={Minyan.DayT:0.0})",
              Minyan.Open == Minyan.Kind.Mincha);
        yield return Frames(3);

        // Count/clock readability on the HUD.
        var countTxt = HUD.I ? HUD.I.MinyanCountText : null;
        var clockTxt = HUD.I ? HUD.I.MinyanClockText : null;
        // Both the count and the clock text must measure at least 36 units high; the orientation
        // flag is only logged.
        float countPx = TextScreenPx(countTxt), clockPx = TextScreenPx(clockTxt);
        bool land = Screen.width > Screen.height;
        Check($"the minyan count is visible and ≥36 px (count={countPx:0.0}, clock={clockPx:0.0}, land={land}, text={Minyan.CountText})",
              Minyan.WindowOpen && HUD.I && HUD.I.MinyanHud && HUD.I.MinyanHud.gameObject.activeInHierarchy
              && countPx >= 36f && clockPx >= 36f);

        // ---- Gather the minyan is still visible and tappable ---------------
        Game.I.SelectBuilding(shul);
        yield return Frames(3);
        // Passes when the button's smaller side is at least 132, or when its grid cell is at least
        // 160x176, so a scaled-down button in a large cell still counts as tappable.
        var gather = FindBtn("Gather the minyan");
        float gm = RectMinPx(gather ? gather.transform as RectTransform : null);
        var grid = gather ? gather.GetComponentInParent<GridLayoutGroup>() : null;
        var cell = grid ? grid.cellSize : Vector2.zero;
        bool cellFits = cell.x >= 160f && cell.y >= 176f;
        Check($"Gather the minyan is visible and tappable (screen={gm:0.0}, cell={cell.x:0}x{cell.y:0}, interactable={gather && gather.interactable})",
              gather && gather.gameObject.activeInHierarchy && gather.interactable && ((gm >= 132f) || cellFits));

        // ---- hand men in: the count met is +2 Trust exactly once ------------
        if (ShamashHire.HasLiving)
            foreach (var shamash in Game.I.units.Where(u => u && u.shamash).ToList()) shamash.hp = 0f;
        // Any living Shamash has just had its hp zeroed, so this window runs without one and no
        // bark may play.
        Minyan.ResetForTest();
        ScatterMen();
        yield return Frames(2);
        // Baselines for the reward check: Trust must rise by exactly 2 and GatherMul must not
        // change.
        int trust0 = Kehillah.Trust;
        float mul0 = Kehillah.GatherMul;
        Minyan.ForceWindow(Minyan.Kind.Shacharis, -1f);
        yield return Frames(4);
        Check("without a Shamash the approved bark does not play",
              !ShamashHire.HasLiving && string.IsNullOrEmpty(Minyan.LastBark));
        Look(Minyan.Door, 22f);
        // Exactly Needed men are sent, then up to 240 s of real time is allowed for them to walk
        // in and meet the count.
        SendMenByHand(Minyan.Needed);
        yield return Real(() => Minyan.Met, 240);
        yield return Frames(6);
        Shot("minyan");
        Check($"sending men by hand can make the minyan (present={Minyan.Present}, needed={Minyan.Needed}, outcome={Minyan.LastOutcome})",
              Minyan.Met && Minyan.LastOutcome == "met");
        Check($"reaching the needed count grants Trust +2 once and no work-speed bonus (trust {trust0}->{Kehillah.Trust}, mul={Kehillah.GatherMul:0.00}, rewards={Minyan.RewardsGiven})",
              Kehillah.Trust == trust0 + 2 && Mathf.Approximately(Kehillah.GatherMul, mul0)
              && Minyan.RewardsGiven == 1);

        // Trust after the reward; eight more frames in the same window must leave it and
        // RewardsGiven unchanged.
        int trust1 = Kehillah.Trust;
        yield return Frames(8);
        Check("the same window does not grant Trust again",
              Kehillah.Trust == trust1 && Minyan.RewardsGiven == 1);

        // ---- the Beis Medrash counts too -----------------------------------
        Minyan.ResetForTest();
        ScatterMen();
        // Reuses the existing hall or places one 12 units toward -x from the Shul.
        var hall = Minyan.Hall ?? Game.I.PlaceBuilding(BuildKind.BeisMedrash, shul.transform.position + new Vector3(-12, 0, 0), 0, true, Team.Player);
        yield return Frames(2);
        int intoHall = 0;
        // Up to four men are put straight into the hall; Enter reports success, and intoHall
        // counts only those accepted.
        foreach (var u in Minyan.Men().Take(4).ToList())
            if (hall && hall.Enter(u)) intoHall++;
        // Present is read before the window opens, so the check can show that opening it does not
        // drop men already inside.
        int already = Minyan.Present;
        Minyan.ForceWindow(Minyan.Kind.Mincha, 60f);
        yield return Frames(3);
        Check($"men already in the shul or Beis Medrash count (inHall={intoHall}, present={Minyan.Present})",
              intoHall >= 1 && Minyan.Present >= already && Minyan.Present >= intoHall);

        // ---- the Shamash calls them: stragglers come in, then the minyan ----
        Minyan.ResetForTest();
        ScatterMen();
        yield return Frames(2);
        // Make sure a Shamash lives (hire one, or dress a new villager as one).
        if (!ShamashHire.HasLiving)
        {
            // Grain and silver are added so the hire can be paid; if it still fails, a villager is
            // spawned at the Shul's approach point and dressed as the Shamash.
            Game.I.res[Res.Grain] += 40f;
            Game.I.res[Res.Silver] += 60f;
            var shamash = ShamashHire.TryHire(shul);
            if (!shamash)
            {
                var p = shul.ApproachPoint(shul.transform.position + shul.transform.forward * 4f);
                shamash = Game.I.SpawnUnit(UnitKind.Villager, p, Team.Player);
                if (shamash) ShamashHire.Dress(shamash);
            }
        }
        yield return Frames(3);
        Check($"a Shamash lives before the call (n={ShamashHire.LivingCount})", ShamashHire.HasLiving);

        // Stop the men who are not inside, so they stand idle outside before the call.
        foreach (var u in Minyan.Men().Where(u => !u.shamash && !u.inside).Take(8).ToList()) u.CmdStop();
        yield return Frames(2);
        // Number of idle, uncounted men just before the call; it is only logged next to the walked
        // count.
        int idleBefore = Minyan.Men().Count(u => u.state == Unit.State.Idle && !Minyan.Counts(u));
        Minyan.ForceWindow(Minyan.Kind.Maariv, -1f);
        yield return Frames(6);
        // The bark must contain the lower-case "minyen", since Contains is case-sensitive, and
        // must be flagged as played for this window.
        Check($"if a Shamash lives, the approved Minyen! Minyen! clip plays once (bark={Minyan.LastBark}, once={Minyan.BarkPlayedThisWindow})",
              Minyan.BarkPlayedThisWindow && Minyan.LastBark != null && Minyan.LastBark.Contains("minyen"));
        // Also passes when enough men are already present, since the call then has no one left to
        // walk in.
        Check($"the Shamash call walks idle men in (walked={Minyan.LastWalked}, idleBefore={idleBefore})",
              Minyan.LastWalked > 0 || Minyan.Present >= Minyan.Needed);
        Look(Minyan.Door, 22f);
        yield return Real(() => Minyan.Met, 240);
        yield return Frames(4);
        Check($"after the Shamash call the needed count can be reached (present={Minyan.Present}/{Minyan.Needed})",
              Minyan.Met);

        // ---- an expiring SHORT window: 0 Trust, no fail card ---------------
        Minyan.ResetForTest();
        ScatterMen();
        yield return Frames(2);
        int trust2 = Kehillah.Trust;
        var cardBefore = Kehillah.Current;
        // Opens a short window and waits up to 20 s for it to close; the outcome must be "missed"
        // with Trust unchanged and the same Kehillah card reference as before.
        Minyan.ForceShortWindow(Minyan.Kind.Shacharis, 0.35f);
        yield return Real(() => !Minyan.WindowOpen, 20);
        yield return Frames(4);
        Check($"a short window grants 0, with no fail card and no Trust loss (trust {trust2}->{Kehillah.Trust}, outcome={Minyan.LastOutcome}, card={(Kehillah.Current != null)})",
              Kehillah.Trust == trust2 && Minyan.LastOutcome == "missed"
              && Kehillah.Current == cardBefore && !FailCardUp());

        // ---- Shabbos freezes everything -------------------------------------
        Minyan.ResetForTest();
        // Men are sent first so someone is present, which shows Shabbos withholds the reward even
        // with men inside.
        SendMenByHand(Minyan.Needed);
        yield return Real(() => Minyan.Present >= 1, 30);
        int trustS = Kehillah.Trust;
        Shabbos.SetDebug(true);
        // The bark state is cleared so any call made under Shabbos would show up in the check.
        Minyan.LastBark = null;
        Minyan.BarkPlayedThisWindow = false;
        yield return Frames(2);
        float dayS = Minyan.DayT;
        Minyan.ForceWindow(Minyan.Kind.Mincha, 60f);
        // WalkIdleMen is called directly and must walk no one while Shabbos is on.
        int walkedS = Minyan.WalkIdleMen();
        yield return Frames(8);
        float dayS2 = Minyan.DayT;
        // DayT may move by less than 0.05 across the eight frames to count as frozen.
        Check($"under Shabbos the clock freezes, there is no call, no gather, and no reward (day {dayS:0.00}->{dayS2:0.00}, bark={Minyan.LastBark}, walked={walkedS}, trust {trustS}->{Kehillah.Trust})",
              Mathf.Abs(dayS2 - dayS) < 0.05f && string.IsNullOrEmpty(Minyan.LastBark)
              && walkedS == 0 && Kehillah.Trust == trustS);
        Shabbos.SetDebug(false);
        yield return Frames(2);

        // ---- a raid in the town pauses the window, and it does not decay ----
        Minyan.ResetForTest();
        Minyan.ForceWindow(Minyan.Kind.Shacharis, 90f);
        yield return Frames(2);
        // A non-attacking raider spawned 80 units off on both axes from the Shul; RaidInTown must
        // be true, and DayT and Left must not move over 1.2 s of real time.
        var raider = Game.I.SpawnUnit(UnitKind.Raider, shul.transform.position + new Vector3(-80, 0, -80), Team.Enemy);
        if (raider) raider.noAttack = true;
        yield return Frames(3);
        float dayR = Minyan.DayT, leftR = Minyan.Left;
        yield return new WaitForSecondsRealtime(1.2f);
        yield return Frames(4);
        Check($"the clock pauses in a raid (day {dayR:0.00}->{Minyan.DayT:0.00}, left {leftR:0.00}->{Minyan.Left:0.00}, raid={Minyan.RaidInTown})",
              Minyan.RaidInTown && Mathf.Abs(Minyan.DayT - dayR) < 0.05f && Mathf.Abs(Minyan.Left - leftR) < 0.05f);
        // The raider is killed and the run waits up to 10 s for the raid flag to clear, so the
        // next section starts without a raid pause.
        if (raider && !raider.dead) raider.Damage(9999, null);
        yield return Real(() => !Minyan.RaidInTown, 10);

        // ---- a story MISSION pauses it too, and no minyan sentence is invented
        Minyan.ResetForTest();
        Minyan.ForceWindow(Minyan.Kind.Mincha, 90f);
        yield return Frames(2);
        if (HUD.I) HUD.I.ClearToast();
        // Resets the mission, offers it, waits up to 120 s for the offer, accepts it as a retry
        // and waits for timed play with its card visible before measuring the clock.
        M01Letter.ResetForRetry();
        yield return Frames(3);
        M01Letter.OfferOrResume(false);
        yield return Real(() => M01Letter.I && M01Letter.State == M01Letter.Phase.Offered, 120);
        if (M01Letter.I) { M01Letter.I.Retrying = true; M01Letter.I.Accept(); }
        yield return Real(() => M01Letter.InTimedPlay && M01Letter.I && M01Letter.I.QuestCard
                                && M01Letter.I.QuestCard.gameObject.activeInHierarchy, 60);
        yield return Frames(6);
        float dayM = Minyan.DayT, leftM = Minyan.Left;
        yield return new WaitForSecondsRealtime(1.2f);
        yield return Frames(4);
        Check($"the clock pauses during an active story mission (state={M01Letter.State}, day {dayM:0.00}->{Minyan.DayT:0.00})",
              M01Letter.Active && Mathf.Abs(Minyan.DayT - dayM) < 0.05f && Mathf.Abs(Minyan.Left - leftM) < 0.05f);
        // The card stack is checked while the mission is running, so the story card exists to be
        // measured.
        yield return CheckCardStack();

        // ---- the selected skiff SHOWS its approved name "Reb Chaim's skiff"
        //      (never "Fishing boat") ----------------------------------------
        var boat = M01Letter.I ? M01Letter.I.Boat : null;
        // With no boat the check is recorded as a failure rather than skipped.
        if (boat)
        {
            Look(boat.transform.position, 16f);
            Game.I.Select(new[] { boat });
            yield return Frames(6);
            // The selection text is the whole screen's text, so the name counts wherever it
            // appears on screen.
            var selText = (HUD.I && HUD.I.GetType() != null) ? OnScreenText() : "";
            bool approved = boat.DisplayName == "Reb Chaim's skiff" && selText.Contains("Reb Chaim's skiff");
            Check($"the skiff panel reads Reb Chaim's skiff, not Fishing boat (name={boat.DisplayName})",
                  approved && !selText.Contains("Fishing boat"));
            Shot("skiff");
        }
        else Check("the skiff panel reads Reb Chaim's skiff, not Fishing boat (no boat)", false);
        var screen = OnScreenText();
        // The three phrases are searched across all on-screen text, not only minyan panels.
        Check("no new hire/story sentence was invented for the minyan",
              !screen.Contains("Come to shul") && !screen.Contains("Minyan is ready") && !screen.Contains("The minyan is complete"));

        // ---- reaching the count is NOT a work-speed reward -----------------
        Check($"GatherMul is still the ordinary rate (mul={Kehillah.GatherMul:0.00}, kosher={Kehillah.KosherLeft:0.0})",
              Mathf.Approximately(Kehillah.GatherMul, 1f) || Kehillah.KosherLeft > 0f);

        // Debug Shabbos is turned off again so it does not outlast the run.
        Shabbos.SetDebug(false);
        Debug.Log($"[V0614] DONE pass={pass} fail={fail}");
        yield return Frames(4);
    }
}
