/*
 * Resets stored story progress, rebuilds the main menu and compares its button labels and the
 * active TextMeshPro text against the expected chapter wording. Run goes through its stages in a
 * fixed order: a fresh menu, a seeded legacy save, continuing that save, a new Worms launch played
 * task by task with DebugComplete, subtitles read by reflection, and the menu after Worms. Stages
 * 2b and 6 build on the state left by the stage before, while the others start again from
 * ClearStory. Every stage feeds the shared pass and fail counters through Check, and the final
 * DONE line reports them.
 */
using System.Collections;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

/// V0.6.6 proof: Worms is Chapter 1, Speyer is Chapter 2. The main menu's
/// primary action and its status lines say so (fresh and after Worms), the
/// Worms chapter runs through its tasks to the finishing card with no
/// on-screen Speyer or 1084, and a legacy Speyer save still continues as
/// Chapter 2, Task 5.
/// Opt-in via -v066cap [dir].
public static class V066Capture
{
    /// <summary>
    /// Run resets pass and fail, so each DONE line counts that run alone.
    /// </summary>
    static string dir, prefix;
    static int pass, fail;

    static void Shot(string tag)
    {
        var path = Path.Combine(dir, prefix + "_" + tag + ".png");
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log("[V066] shot " + path);
    }

    static void Check(string what, bool ok)
    {
        if (ok) pass++; else fail++;
        Debug.Log("[V066] " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    /// <summary>
    /// Each yield null waits one frame, so n = 0 finishes at once.
    /// </summary>
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }

    /// <summary>
    /// Polls the condition once per frame until it holds or max seconds have passed. A Stopwatch
    /// measures real time, so Time.timeScale does not affect the wait. A timeout ends quietly, and
    /// the Check that follows reports the failure.
    /// </summary>
    static IEnumerator Real(System.Func<bool> c, float max)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!c() && sw.Elapsed.TotalSeconds < max) yield return null;
    }

    /// <summary>
    /// Deletes the four per-chapter keys for chapters 1 and 2 (for example shum_ch1_task through
    /// shum_ch2_raid1) and each chapter's TownSave, then the three unlock and learn flags. Save
    /// writes the result at once.
    /// </summary>
    static void ClearStory()
    {
        foreach (int c in new[] { 1, 2 })
        {
            foreach (var f in new[] { "task", "done", "prog", "raid1" })
                PlayerPrefs.DeleteKey($"shum_ch{c}_{f}");
            TownSave.Clear(c);
        }
        PlayerPrefs.DeleteKey("shum_ch2_unlocked");
        PlayerPrefs.DeleteKey("shum_speyer_unlocked");
        PlayerPrefs.DeleteKey("shum_ch2_learn");
        PlayerPrefs.Save();
    }

    /// Close the menu and rebuild it from the current save.
    static IEnumerator FreshMenu()
    {
        // Object.Destroy is deferred to the end of the frame, so the yield lets the old menu go
        // before Show builds a new one from the current prefs. The four frames after Show give it
        // time to lay out.
        if (MainMenu.I) Object.Destroy(MainMenu.I.gameObject);
        yield return null;
        MainMenu.Show();
        yield return Frames(4);
    }

    /// The button labels the main menu shows.
    static string[] Labels()
    {
        // With no menu this returns an empty array, so the callers' Length > 0 checks fail instead
        // of throwing.
        if (!MainMenu.I) return new string[0];
        return MainMenu.I.ButtonLabels();
    }

    /// Every active TextMeshPro text on screen (the intro dialogue and objectives).
    static string OnScreenText()
    {
        // Only texts that are active and enabled count. They are joined with newlines so the
        // checks can search them as one string.
        return string.Join("\n", Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.isActiveAndEnabled).Select(t => t.text));
    }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        bool land = Screen.width > Screen.height;
        Debug.Log($"[V066] start screen={Screen.width}x{Screen.height} land={land}");
        // The expected version and build are fixed here, so this check fails on any other build.
        Check($"version 0.6.6 build 30 ({Application.version}, {GameVersion.Build})", Application.version == "0.6.6" && GameVersion.Build == 30);
        Check($"story numbers: Worms = Chapter {Campaign.StoryNo(Campaign.WormsTown)}, Speyer = Chapter {Campaign.StoryNo(Campaign.SpeyerTown)}",
            Campaign.StoryNo(Campaign.WormsTown) == 1 && Campaign.StoryNo(Campaign.SpeyerTown) == 2);

        // --- 1: fresh menu, nothing unlocked ---
        ClearStory();
        yield return FreshMenu();
        var fresh = Labels();
        Debug.Log("[V066] fresh menu: " + string.Join(" / ", fresh));
        Check("fresh: primary is Begin the Story · Chapter 1 · Rashi's Teachers · Worms, about 1065",
            fresh.Length > 0 && fresh[0].Contains("Begin the Story")
              && fresh[0].Contains("Chapter 1 · Rashi's Teachers · Worms, about 1065"));
        Check("fresh: Chapter 2 · Locked · Finish Chapter 1 to open Speyer",
            fresh.Any(l => l.Contains("Chapter 2 · Locked") && l.Contains("open Speyer") && l.Contains("[locked]")));
        Check("fresh: Free Play stays Speyer", fresh.Any(l => l.Contains("Free Play") && l.Contains("Speyer")));
        Check("fresh: Speyer locked", !Campaign.SpeyerUnlocked);
        Shot("menu_fresh");
        yield return Frames(3);

        // --- 2: a legacy Speyer save still continues there ---
        ClearStory();
        // Only a chapter 1 task index of 4 is written. The checks expect this to be read as a
        // legacy Speyer save, with zero-based index 4 shown as Task 5 of 9.
        PlayerPrefs.SetInt("shum_ch1_task", 4);
        PlayerPrefs.Save();
        yield return FreshMenu();
        var legacy = Labels();
        Debug.Log("[V066] legacy menu: " + string.Join(" / ", legacy));
        Check("legacy Speyer save: Speyer stays open", Campaign.SpeyerUnlocked);
        Check("legacy Speyer save: Continue the Story · Chapter 2 · Task 5 of 9",
            legacy.Length > 0 && legacy[0].Contains("Continue the Story") && legacy[0].Contains("Chapter 2 · Task 5 of 9"));
        Check("legacy: Worms offered as New Chapter 1", legacy.Any(l => l.Contains("New Chapter 1") && l.Contains("Worms")));
        Shot("menu_legacy");
        yield return Frames(3);

        // --- 2b: continue that save; the card names the legacy chapter ---
        MainMenu.I.PickForShot(Campaign.StartMode.Continue, Campaign.SpeyerTown);
        yield return Real(() => Campaign.I && Campaign.I.Started, 30);
        yield return Frames(10);
        var ch = Campaign.I;
        string onScreen = OnScreenText();
        Check($"legacy Speyer continues at task 5 (town {Campaign.Chapter}, index {(ch ? ch.Index : -1)})",
            ch && Campaign.Chapter == Campaign.SpeyerTown && ch.Index == 4 && !Roads.Worms);
        // The card text has two spaces on each side of the middle dot.
        Check("Speyer card reads CHAPTER 2 · TASK 5 OF 9", onScreen.Contains("CHAPTER 2  ·  TASK 5 OF 9"));
        Shot("speyer_continue_ch2");
        yield return Frames(3);

        // --- 3: Worms (-worms / New Story) loads Chapter 1 ---
        ClearStory();
        Campaign.Launch(Campaign.WormsTown, Campaign.StartMode.New);
        // The campaign continued in 2b is already Started, so the wait also needs Roads.Worms.
        // Without it, the wait could pass on the old instance at once.
        yield return Real(() => Roads.Worms && Campaign.I && Campaign.I.Started, 60);
        yield return Frames(20);
        ch = Campaign.I;
        onScreen = OnScreenText();
        Check($"Worms loads as Chapter 1 (worms={Roads.Worms}, town {Campaign.Chapter})", ch && Roads.Worms && Campaign.Chapter == Campaign.WormsTown);
        Check("Worms card reads CHAPTER 1 · TASK 1 OF 9", onScreen.Contains("CHAPTER 1  ·  TASK 1 OF 9"));
        Check("no on-screen Speyer / 1084 in Worms at the start", !onScreen.Contains("Speyer") && !onScreen.Contains("1084"));
        Shot("worms_ch1");
        yield return Frames(3);

        // --- 4: play every Worms task; reach the card ---
        _ = Game.I;
        Kehillah.Quiet = true;
        bool clean = true;
        string bad = "";
        // The loop stops after TaskCount tasks, when the chapter reports Done, or when the
        // campaign is gone. Each task's text is scanned before DebugComplete moves on, and bad
        // collects one-based task numbers such as " task3".
        for (int i = 0; i < Campaign.TaskCount && ch && !ch.Done; i++)
        {
            yield return Frames(4);
            string text = OnScreenText();
            if (text.Contains("Speyer") || text.Contains("1084"))
            { clean = false; bad += $" task{ch.Index + 1}"; }
            // Index 6 is the seventh task, photographed before it is completed.
            if (ch.Index == 6) { Shot("worms_river_road"); yield return Frames(3); }
            ch.DebugComplete();
        }
        Check("no on-screen Speyer / 1084 through the Worms tasks" + bad, clean);
        // This waits up to 120 seconds for both the CardShown flag and an object named
        // ChapterCard.
        yield return Real(() => Campaign.CardShown && GameObject.Find("ChapterCard") != null, 120);
        yield return Frames(6);
        Debug.Log($"[V066] card shown={Campaign.CardShown} timeScale={Time.timeScale}");
        var card = OnScreenText();
        Check("Worms complete card: CHAPTER 1 COMPLETE + Next: Chapter 2 · The Bishop's Charter",
            card.Contains("CHAPTER 1 COMPLETE") && card.Contains("Next: Chapter 2 · The Bishop's Charter"));
        Check("finishing Worms unlocks Speyer", Campaign.SpeyerUnlocked && Campaign.SavedDoneOf(Campaign.WormsTown));
        Shot("worms_complete");
        yield return Frames(3);

        // --- 5: the Worms intro window has no Speyer (static text, no render needed) ---
        var subs = typeof(Cinematic).GetField("Subs2",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // Subs2 is a non-public static field of Cinematic, and each element's public "text" field
        // is read. If the field is not found, arr stays null and the check fails. The check also
        // needs more than five lines.
        var arr = subs != null ? (System.Array)subs.GetValue(null) : null;
        string joined = "";
        if (arr != null)
            foreach (var s in arr)
                joined += s.GetType().GetField("text").GetValue(s) + "\n";
        Check($"Worms intro subtitles name no Speyer / ShUM ({(arr != null ? arr.Length : 0)} lines)",
            arr != null && arr.Length > 5 && !joined.Contains("Speyer") && !joined.Contains("ShUM"));

        // --- 6: after Worms completes, the menu offers Begin Chapter 2 ---
        if (GameObject.Find("ChapterCard")) Object.Destroy(GameObject.Find("ChapterCard"));
        // The chapter card is removed before the menu is rebuilt from the unlocked save.
        yield return FreshMenu();
        var afterWorms = Labels();
        Debug.Log("[V066] after-worms menu: " + string.Join(" / ", afterWorms));
        Check("after Worms: Begin Chapter 2 · The Bishop's Charter · Speyer 1084",
            afterWorms.Length > 0 && afterWorms[0].Contains("Begin Chapter 2") && afterWorms[0].Contains("Speyer 1084"));
        Shot("menu_after_worms");
        yield return Frames(3);
        // The stored progress is cleared again, so no story state from this run stays in
        // PlayerPrefs.
        ClearStory();
        Debug.Log($"[V066] DONE pass={pass} fail={fail}");
    }
}
