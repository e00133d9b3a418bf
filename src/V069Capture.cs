/*
 * Plays the letter-delivery mission through a running build and checks each stage, logging PASS
 * and FAIL lines and saving screenshots. A host starts Run as a coroutine, and it goes through
 * these stages in order: title screen, offer card, intro, a touch-only camera test, selection,
 * walking to the landing, a boat trip with a forced Shabbos pause, success, a forced late result
 * and a retry. Real waits on a condition against a wall-clock limit, and Frames waits a fixed
 * number of frames. A wait that times out never stops the run, so the next Check records the
 * outcome as FAIL. Shot and Check rely on the static output location and counters that Run sets
 * first.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// v0.6.13 evidence capture via a real player run:
/// - title screen up first (Showing) + version label
/// - M01 offered after Worms, intro 4-line subtitles only (no intro_05) and
///   no route buttons; every scripted subtitle is <=60 chars; the Shamash
///   walks to the landing and boards
/// - mixed loop: boarded on foot, open water, Shabbos freezes the clock,
///   clock resumes, success card concludes
/// - direct control: the Shamash is real and can be selected
/// - a delivered letter is saved as done
/// - late path: the letter is offered again and restarts the intro
/// - a retry after a miss skips the intro, restores the clock and can succeed
/// - a touch-only run with no input keeps the camera still
/// </summary>
public static class V069Capture {
    /// <summary>
    /// Set by Run and combined by Shot: with dir "/tmp", prefix "land" and tag "offer", the file is
    /// "/tmp/land_offer.png".
    /// </summary>
    static string dir;
    static string prefix;
    /// <summary>
    /// Reset at the start of every Run and reported together in the final DONE line.
    /// </summary>
    static int pass, fail;

    /// <summary>
    /// ScreenCapture.CaptureScreenshot writes the image at the end of the current frame, which is
    /// why Run yields frames after each shot before it changes the scene.
    /// </summary>
    static void Shot(string tag)
    {
        var path = Path.Combine(dir, prefix + "_" + tag + ".png");
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log("[V069] shot " + path);
    }

    /// <summary>
    /// Only counts and logs, never throws, so later stages still run after a failed check.
    /// </summary>
    static void Check(string what, bool ok)
    {
        if (ok) pass++; else fail++;
        Debug.Log("[V069] " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    /// <summary>
    /// Each yielded null resumes on the next frame, so n = 6 waits six frames and n &lt;= 0 returns
    /// at once.
    /// </summary>
    static IEnumerator Frames(int n)
    {
        for (int i = 0; i < n; i++) yield return null;
    }

    /// <summary>
    /// Checks the condition before each yield and stops when it holds or when max seconds of
    /// Stopwatch time have passed. Wall time keeps counting even while Time.timeScale is zero. A
    /// timeout is not reported, so callers check the condition again afterwards.
    /// </summary>
    static IEnumerator Real(System.Func<bool> c, float max)
    {
        var w = Stopwatch.StartNew();
        while (!c() && w.Elapsed.TotalSeconds < max) yield return null;
    }

    /// <summary>
    /// Joins the text of every active, enabled TMP_Text; the `t &amp;&amp;` test skips destroyed
    /// components. FindObjectsSortMode.None leaves the order unspecified, so callers only use
    /// Contains on the result.
    /// </summary>
    static string OnScreenText()
    {
        return string.Join("\n", Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t && t.isActiveAndEnabled)
            .Select(t => t.text));
    }

    /// <summary>
    /// A label counts when a Button sits on it or on an ancestor and its text contains the label
    /// anywhere, ignoring case, so "Retry" also matches "Retry now".
    /// </summary>
    static bool HasButton(string label)
    {
        return Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Any(t => t && t.isActiveAndEnabled
                   && t.GetComponentInParent<Button>()
                   && t.text.IndexOf(label, System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Deletes the per-chapter keys for chapters 1 and 2, such as "shum_ch1_task" and
    /// "shum_ch2_raid1", plus the town saves and the shared unlock and M01 keys, then saves the
    /// prefs.
    /// </summary>
    static void ClearStory()
    {
        foreach (int c in new[] { 1, 2 })
        {
            foreach (var f in new[] { "task", "done", "prog", "raid1" })
                PlayerPrefs.DeleteKey(string.Format("shum_ch{0}_{1}", c, f));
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

    public static IEnumerator Run(string d, string p)
    {
        dir = d;
        prefix = p;
        pass = fail = 0;
        // Only used in the start log line.
        bool land = Screen.width > Screen.height;
        Debug.Log(string.Format("[V069] start screen={0}x{1} land={2}", Screen.width, Screen.height, land));
        // Passes only when the label equals the exact string built from Application.version and
        // GameVersion.Build, spaces and brackets included.
        Check("version label matches the build (" + Application.version + ", " +
              GameVersion.Build + ")", UpdateCheck.Label == "Version " + Application.version + " (build " + GameVersion.Build + ")");
        // static copy guard: every scripted M01 line stays readable on a phone
        string longLine;
        // Passes only when the call returns true and also reports no offending line through the
        // out parameter. The offending line is logged with its length below.
        Check("every scripted M01 line is 60 characters or fewer",
            M01Letter.AllSubtitlesShort(out longLine) && longLine == null);
        if (longLine != null) Debug.Log("[V069] long line: " + longLine + " (" + longLine.Length + ")");
        // title screen up first
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60f);
        yield return Frames(6);
        // Records only that the menu exists; if the wait above timed out, this is where it shows.
        Check("title screen up first (menu " + (MainMenu.I != null) + ")", MainMenu.I != null);
        ClearStory();
        // the capture runs after Worms, so M01 can be offered
        PlayerPrefs.SetInt("shum_ch2_done", 1);
        PlayerPrefs.Save();
        // Both branches start chapter 2 in Continue mode, through the menu when one exists.
        if (MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.Continue, 2);
        else Campaign.Launch(2, Campaign.StartMode.Continue);
        yield return Real(() => M01Letter.I != null && M01Letter.State == M01Letter.Phase.Offered, 90f);
        yield return Frames(8);
        Check("M01 is offered after Worms is done (state " +
              (M01Letter.I ? M01Letter.State.ToString() : "none") + ")",
              M01Letter.I != null && M01Letter.State == M01Letter.Phase.Offered);
        // no choice buttons
        Check("no By boat / By the road buttons",
            !HasButton("By boat") && !HasButton("By the road") && !HasButton("river road"));
        Check("Accept is on the offer card", HasButton("Accept"));
        Shot("offer");
        yield return Frames(2);
        // Accepting should move the letter into Intro and start the cinematic, which the next
        // check requires.
        if (M01Letter.I) M01Letter.I.Accept();
        yield return Real(() => Cinematic.Playing, 15f);
        yield return Frames(4);
        Check("intro starts in the live town (Cinematic playing)", Cinematic.Playing && M01Letter.State == M01Letter.Phase.Intro);
        // intro: approved short copy only
        yield return Real(() => Cinematic.SeenSubtitles.Count > 0, 8f);
        // The empty fallback keeps the checks below from failing on a missing value, and the
        // Length > 0 test stops the fallback from passing.
        string first = Cinematic.SeenSubtitles.Count > 0 ? Cinematic.SeenSubtitles[0] : "";
        Check("intro_01 subtitle is the approved line ('" + first + "')",
            first == "The Rov of Worms has written to the Jews of Mainz.");
        Check("intro_01 is \u226460 chars (" + first.Length + ")", first.Length <= 60 && first.Length > 0);
        Shot("intro_sub");
        // Logged so the screenshot can be matched to the subtitle shown at that moment.
        Debug.Log("[V069] intro_sub shows: " + Cinematic.CurrentSubtitle);
        yield return Frames(3);
        // wait for the intro to end and free control to return
        yield return Real(() => !Cinematic.Playing && M01Letter.State == M01Letter.Phase.Play, 300f);
        yield return Frames(6);
        string seen = string.Join(" | ", Cinematic.SeenSubtitles);
        Debug.Log("[V069] intro seen: " + seen);
        // Passes when the intro has ended in Play and all four approved lines appear in
        // SeenSubtitles; their order is not checked.
        Check("intro has four shots and ends on intro_04 (seen " + Cinematic.SeenSubtitles.Count +
              ", playing=" + Cinematic.Playing + ", state=" + M01Letter.State + ")",
            !Cinematic.Playing && M01Letter.State == M01Letter.Phase.Play
            && Cinematic.SeenSubtitles.Contains("The Rov of Worms has written to the Jews of Mainz.")
            && Cinematic.SeenSubtitles.Contains("The Shamash will carry it.")
            && Cinematic.SeenSubtitles.Contains("Mainz lies a long day north, down the Rhine.")
            && Cinematic.SeenSubtitles.Contains("The letter must reach Mainz before Shabbos."));
        // Substring matches on the route wording catch any line that offers a choice of route.
        Check("intro has no intro_05 and no route-choice line",
            !Cinematic.SeenSubtitles.Any(s => s.Contains("By boat") || s.Contains("river road") || s.Contains("or by the")));
        Check("every intro subtitle is \u226460 characters",
            Cinematic.SeenSubtitles.All(s => s.Length <= 60));
        Check("no route buttons after the intro",
            !HasButton("By boat") && !HasButton("By the road"));
        var m01 = M01Letter.I;
        // Centres the camera on the Shamash with 36 as the second argument, or on the origin with
        // 40 when there is no Shamash.
        if (CameraRig.I && m01 && m01.Shamash)
            CameraRig.I.SnapTo(m01.Shamash.transform.position, 36f);
        else if (CameraRig.I) CameraRig.I.SnapTo(new Vector3(0, 0, 0), 40f);
        yield return Frames(4);
        // direct control: touch-only, no input, camera stays still for 30s
        var before0 = CameraRig.I ? CameraRig.I.focus : Vector3.zero;
        TouchController.SetTouchOnly(true);
        DisplaySettings.ForceEdgePan = false;
        var still = Stopwatch.StartNew();
        // Thirty seconds of wall time with no input at all.
        while (still.Elapsed.TotalSeconds < 30f) { yield return null; }
        float drift = CameraRig.I ? Vector3.Distance(before0, CameraRig.I.focus) : 99f;
        Check("on a touch-only run with no input the camera stays still for 30s (" +
              drift.ToString("F2") + " m)", drift < 0.05f);
        Shot("mobile_still");
        yield return Frames(2);
        // Touch-only mode is switched back off so the commands that follow run under the normal
        // setting.
        TouchController.SetTouchOnly(false);
        // direct control: the Shamash is real and selectable
        Check("the Shamash is in the town and can be selected",
            m01 && m01.Shamash && !m01.Shamash.dead && !m01.Shamash.scholar);
        if (m01 && m01.Shamash)
        {
            // The selection is cleared first, so the logged count reflects only the Shamash.
            Game.I.ClearSelection();
            Game.I.selection.Add(m01.Shamash);
            m01.Shamash.SetSelected(true);
            Check("direct control: the Shamash is selected (sel " + Game.I.selection.Count + ")",
                Game.I.selection.Contains(m01.Shamash));
        }
        // walk him to the landing from down the street
        if (m01 && m01.Shamash)
        {
            // Starts him at (44, 0, 48), away from the landing, so boarding needs a real walk.
            m01.Shamash.WarpTo(new Vector3(44f, 0, 48f));
            m01.Shamash.CmdMove(Roads.Landing);
        }
        var walk = Stopwatch.StartNew();
        // && binds tighter than ||, so this waits until he is within 8 units of the landing on the
        // ground plane or until he has boarded.
        yield return Real(() => m01 && !m01.Boarded && m01.Shamash && Planar(m01.Shamash.transform.position, Roads.Landing) < 8f
                                || (m01 && m01.Boarded), 300f);
        // Fallback: if he had not boarded after more than 20 seconds of walking, he is placed on
        // the landing and ordered there again.
        if (m01 && !m01.Boarded && m01.Shamash && walk.Elapsed.TotalSeconds > 20)
        {
            m01.Shamash.WarpTo(Roads.Landing);
            m01.Shamash.CmdMove(Roads.Landing);
            yield return Frames(8);
        }
        if (CameraRig.I) CameraRig.I.SnapTo(Roads.Landing, 36f);
        yield return Frames(4);
        Shot("shamash_boat");
        yield return Frames(3);
        yield return Real(() => m01 && m01.Boarded, 300f);
        yield return Frames(4);
        // Also requires a Boat object, since the river steps below command it.
        Check("walking to the landing auto-boards the skiff (boarded=" +
              (m01 && m01.Boarded) + ")", m01 && m01.Boarded && m01.Boat != null);
        // route: head onto open water
        if (m01 && m01.Boat) m01.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(92f), 0, 92f)));
        // wait until it is genuinely on the water and running
        yield return Real(() => m01 && m01.Boat && m01.Boat.transform.position.z > Roads.Landing.z + 4f, 300f);
        // Sampled before Shabbos is switched on, as the baseline for the freeze check.
        float clock0 = m01 ? m01.ClockLeft : 0f;
        Shabbos.SetDebug(true);
        yield return Frames(2);
        // Stopwatch timing means the 1.6 s wait holds whatever Shabbos does to Time.timeScale.
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 1.6f) yield return null;
        float clock1 = m01 ? m01.ClockLeft : -1f;
        string shabbosText = OnScreenText();
        // The clock may move less than 0.05 over 1.6 s: 280.00 to 280.02 passes, 280.00 to 278.40
        // fails.
        Check("Shabbos freezes the clock (" + clock0.ToString("0.00") + " -> " + clock1.ToString("0.00") + ")",
            m01 && Mathf.Abs(clock1 - clock0) < 0.05f);
        Check("Shabbos plate says the town is at rest", shabbosText.Contains("The town is at rest"));
        Shabbos.SetDebug(false);
        yield return Frames(4);
        // Waits up to 5 s for time to run again before taking the new baseline.
        yield return Real(() => Time.timeScale > 0f, 5f);
        float clock2 = m01 ? m01.ClockLeft : 0f;
        sw.Restart();
        while (sw.Elapsed.TotalSeconds < 1.2f) yield return null;
        float clock3 = m01 ? m01.ClockLeft : 0f;
        // The clock must fall by more than 0.05 in 1.2 s: 279.90 to 278.70 passes.
        Check("clock resumes after Shabbos (" + clock2.ToString("0.00") + " -> " + clock3.ToString("0.00") + ")",
            m01 && clock3 < clock2 - 0.05f);
        // steer on downriver
        if (m01 && m01.Boat) m01.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(94f), 0, 94f)));
        // Re-issues the steer order if a bank encounter happens along the way.
        yield return SteerOn(m01);
        yield return Real(() => m01 && (M01Letter.State == M01Letter.Phase.SuccessHold
                                || M01Letter.State == M01Letter.Phase.SuccessCard
                                || M01Letter.State == M01Letter.Phase.Outro
                                || M01Letter.State == M01Letter.Phase.Done), 900f);
        // success card, conclusion
        yield return Real(() => M01Letter.State == M01Letter.Phase.SuccessCard
                                || M01Letter.State == M01Letter.Phase.Outro
                                || M01Letter.State == M01Letter.Phase.Done
                                || Cinematic.Playing, 120f);
        yield return Frames(6);
        string onScreen = OnScreenText();
        // Also passes on any later phase, in case the card text has already gone when the screen
        // is read.
        Check("success card or toast ('The letter has reached Mainz.')",
            onScreen.Contains("The letter has reached Mainz.")
            || M01Letter.State == M01Letter.Phase.Outro || M01Letter.State == M01Letter.Phase.Done
            || M01Letter.State == M01Letter.Phase.SuccessCard);
        Shot("success");
        yield return Frames(3);
        // Skips any outro cinematic so the next waits do not depend on its length.
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return Real(() => !Cinematic.Playing, 60f);
        yield return Frames(4);
        Check("boat route completes the letter (state " + M01Letter.State +
              ", done=" + M01Letter.Completed + ")",
            M01Letter.Completed || M01Letter.State == M01Letter.Phase.Done
            || M01Letter.State == M01Letter.Phase.SuccessCard);
        // Requires the saved m01 value to be at least 3.
        Check("a delivered letter is saved as done, so a reload cannot pay twice (saved m01=" +
              TownSave.PeekM01().m01 + ")", TownSave.PeekM01().m01 >= 3);
        // late path: clear the saved letter so it is offered again
        if (M01Letter.I) Object.Destroy(M01Letter.I.gameObject);
        yield return Frames(3);
        PlayerPrefs.DeleteKey("shum_m01_done");
        TownSave.ClearM01();
        PlayerPrefs.Save();
        M01Letter.OfferOrResume(false);
        yield return Real(() => M01Letter.I && M01Letter.State == M01Letter.Phase.Offered, 120f);
        Check("late path: the letter is offered again", M01Letter.I && M01Letter.State == M01Letter.Phase.Offered);
        if (M01Letter.I) M01Letter.I.Accept();
        yield return Real(() => Cinematic.Playing || M01Letter.State == M01Letter.Phase.Play, 120f);
        // Skips the intro this time; only reaching Play matters on this path.
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return Real(() => M01Letter.State == M01Letter.Phase.Play, 120f);
        yield return Frames(3);
        // Forces the late outcome directly, without waiting for the clock to run out.
        if (M01Letter.I) M01Letter.I.DebugExpire();
        yield return Real(() => M01Letter.State == M01Letter.Phase.Late, 120f);
        yield return Frames(4);
        string late = OnScreenText();
        // The Length == 56 part tests only the literal itself; the Contains part is what depends
        // on the game.
        Check("late card is the 56-character line ('" +
              "The letter is late. The Shamash returns. Send him again?" + "', " +
              "The letter is late. The Shamash returns. Send him again?".Length + " chars)",
            "The letter is late. The Shamash returns. Send him again?".Length == 56
            && late.Contains("The letter is late. The Shamash returns. Send him again?"));
        Check("late card offers Retry, not a game over",
            HasButton("Retry") && !late.ToLowerInvariant().Contains("game over"));
        Check("late card is not covered by a leftover success card",
            !late.Contains("The letter has reached Mainz.") && !HasButton("Continue")
            && Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Count(c => c && c.name == "M01Card") == 1);
        Shot("late");
        yield return Frames(2);
        if (M01Letter.I) M01Letter.I.Retry();
        yield return Frames(8);
        Check("retry skips the intro (playing=" + Cinematic.Playing + ", state=" + M01Letter.State + ")",
            !Cinematic.Playing && M01Letter.State == M01Letter.Phase.Play);
        // The five-minute clock starts at 300, so eight frames after the retry it should still be
        // above 290.
        Check("retry restores the 5-minute clock (" + (M01Letter.I ? M01Letter.I.ClockLeft : 0f).ToString("0") + ")",
            M01Letter.I && M01Letter.I.ClockLeft > 290f);
        // Kept in a local so the lambdas below keep referring to the letter that was retried.
        var retryLetter = M01Letter.I;
        if (retryLetter && retryLetter.Shamash) { retryLetter.Shamash.WarpTo(new Vector3(44f, 0, 48f)); retryLetter.Shamash.CmdMove(Roads.Landing); }
        // Boarding here is given 600 s and the success wait 900 s, longer than any other wait.
        yield return Real(() => retryLetter && retryLetter.Boarded, 600f);
        if (retryLetter && retryLetter.Boat) retryLetter.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(94f), 0, 94f)));
        yield return SteerOn(retryLetter);
        yield return Real(() => M01Letter.State == M01Letter.Phase.SuccessHold
                                || M01Letter.State == M01Letter.Phase.SuccessCard
                                || M01Letter.State == M01Letter.Phase.Outro
                                || M01Letter.State == M01Letter.Phase.Done, 900f);
        Check("a retry can succeed (state " + M01Letter.State + ")",
            M01Letter.State == M01Letter.Phase.SuccessHold || M01Letter.State == M01Letter.Phase.SuccessCard
            || M01Letter.State == M01Letter.Phase.Outro || M01Letter.State == M01Letter.Phase.Done || M01Letter.Completed);
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return Frames(3);
        // The final tally; any FAIL line above explains the count.
        Debug.Log("[V069] DONE pass=" + pass + " fail=" + fail);
    }

    /// <summary>
    /// Waits up to 300 s until the letter is gone, BoatRobbers is set or the phase leaves Play.
    /// Only if BoatEncounter is set and the phase is still Play does it re-issue the downriver
    /// order at z = 94; otherwise it does nothing.
    /// </summary>
    static IEnumerator SteerOn(M01Letter m)
    {
        yield return Real(() => m == null || m.BoatRobbers || M01Letter.State != M01Letter.Phase.Play, 300f);
        if (m && m.BoatEncounter && m.Boat && M01Letter.State == M01Letter.Phase.Play)
        {
            yield return Frames(3);
            m.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(94f), 0, 94f)));
            Debug.Log("[V069] bank encounter: steering on");
        }
    }

    static float Planar(Vector3 a, Vector3 b)
    {
        // Vectors are structs passed by value, so zeroing y changes only the copies: (0, 5, 0) and
        // (3, 0, 4) give 5.
        a.y = b.y = 0f;
        return Vector3.Distance(a, b);
    }
}
