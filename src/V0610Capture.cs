/*
 * Runs an in-game proof of the M01 letter mission and the title screen. It records each result as
 * a PASS or FAIL log line and takes real screenshots along the way. Run is the only entry point:
 * it sets the shared output folder, prefix and counters, then steps through the sections in order,
 * each one building on the game state the previous one left. Frames, Real and Wait are the only
 * ways it waits; Real and Wait count wall-clock time, so they still advance while game time is
 * paused. A failed check only bumps the fail count and logs; it never stops the run, and the last
 * log line reports the totals.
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

// Proof for v0.6.10. Every screenshot is a real ScreenCapture photo.
// Honesty rule: no check may fail-open.
public static class V0610Capture
{
    /// <summary>
    /// Shared by every helper during one Run. Run sets dir and prefix and resets pass and fail to
    /// zero before the first check.
    /// </summary>
    static string dir, prefix; static int pass, fail;
    /// <summary>
    /// Builds the file name as dir/prefix_tag.png. ScreenCapture writes the image at the end of the
    /// frame, which is why callers yield a frame or two after Shot before changing the scene.
    /// </summary>
    static void Shot(string tag) { var p = Path.Combine(dir, prefix + "_" + tag + ".png"); ScreenCapture.CaptureScreenshot(p); Debug.Log("[V0610] shot " + p); }
    /// <summary>
    /// Never throws or returns early. A false result is only counted and logged, so every later
    /// section still runs.
    /// </summary>
    static void Check(string what, bool ok)
    {
        if (ok) pass++; else fail++;
        Debug.Log("[V0610] " + (ok ? "PASS " : "FAIL ") + what);
    }
    /// <summary>
    /// Each null yield in a Unity coroutine waits one frame, so Frames(4) resumes four frames
    /// later.
    /// </summary>
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
    /// <summary>
    /// Polls the condition once per frame until it holds or max seconds of wall-clock time pass. A
    /// timeout ends the wait silently, and the caller's following Check decides pass or fail.
    /// Stopwatch keeps counting while Time.timeScale is zero, so this also works during pauses.
    /// </summary>
    static IEnumerator Real(Func<bool> c, float max)
    { var sw = Stopwatch.StartNew(); while (!c() && sw.Elapsed.TotalSeconds < max) yield return null; }
    /// <summary>
    /// A fixed wall-clock delay, unaffected by the game's pause or speed. The clock tests rely on
    /// this to see whether game time moved during the wait.
    /// </summary>
    static IEnumerator Wait(float s)
    { var sw = Stopwatch.StartNew(); while (sw.Elapsed.TotalSeconds < s) yield return null; }

    /// <summary>
    /// Joins the text of every active, enabled TMP label with newlines. Substring checks against
    /// the result therefore search everything visible at once.
    /// </summary>
    static string OnScreenText()
    {
        return string.Join("\n", UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t && t.isActiveAndEnabled).Select(t => t.text).ToArray());
    }
    /// <summary>
    /// A label counts as a button only when a Button component sits on it or one of its parents.
    /// The match is a case-insensitive substring, so "Retry" would also match a longer label that
    /// contains it.
    /// </summary>
    static bool HasButton(string label)
    {
        return UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t =>
            t && t.isActiveAndEnabled && t.transform.GetComponentInParent<Button>()
              && t.text.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
    }
    /// <summary>
    /// Height is zeroed on the parameter copies, so only x and z count. For example, (0,5,0) and
    /// (3,0,4) give 5.
    /// </summary>
    static float Planar(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
    /// <summary>
    /// True in any of the four phases that follow a delivered letter, so a check does not depend on
    /// how far the success sequence has got.
    /// </summary>
    static bool Won { get { return M01Letter.State == M01Letter.Phase.SuccessHold || M01Letter.State == M01Letter.Phase.SuccessCard
            || M01Letter.State == M01Letter.Phase.Outro || M01Letter.State == M01Letter.Phase.Done; } }

    /// <summary>
    /// For chapters 1 and 2 it deletes the task, done, prog and raid1 keys (for example
    /// shum_ch2_done) and that chapter's town save. It then removes the unlock and M01 flags and
    /// resets goal hints. Save flushes everything, so the title sees a brand-new player.
    /// </summary>
    static void ClearStory()
    {
        foreach (int c in new[] { 1, 2 })
        {
            foreach (var f in new[] { "task", "done", "prog", "raid1" }) PlayerPrefs.DeleteKey("shum_ch" + c + "_" + f);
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

    /// <summary>
    /// Starts a clean M01 attempt from any state: it removes the current mission, wipes the M01
    /// save so OfferOrResume offers rather than resumes, accepts, skips the intro and waits until
    /// Play. Each wait is capped at 120 s, so a stuck step lets the run continue to its checks.
    /// </summary>
    static IEnumerator FreshAttempt(string why)
    {
        // Destroy takes effect at the end of the frame, hence the three frames before the save is
        // cleared and a new mission is built.
        if (M01Letter.I) UnityEngine.Object.Destroy(M01Letter.I.gameObject);
        if (HUD.I) HUD.I.ClearToast();
        yield return Frames(3);
        PlayerPrefs.DeleteKey("shum_m01_done");
        TownSave.ClearM01();
        PlayerPrefs.Save();
        M01Letter.OfferOrResume(false);
        yield return Real(() => M01Letter.I && M01Letter.State == M01Letter.Phase.Offered, 120);
        if (M01Letter.I) M01Letter.I.Accept();
        yield return Real(() => Cinematic.Playing || M01Letter.State == M01Letter.Phase.Play, 120);
        // Finishing the cinematic lands the attempt straight in Play instead of watching the intro
        // again.
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return Real(() => M01Letter.State == M01Letter.Phase.Play, 120);
        yield return Frames(4);
        // Earlier steps can leave the game paused (the board section pauses on purpose). Resuming
        // here keeps the mission clock running for the new attempt.
        if (GameSpeed.Paused) GameSpeed.Resume();
        Debug.Log("[V0610] fresh attempt (" + why + ") state=" + M01Letter.State + " clock=" + (M01Letter.I ? M01Letter.I.ClockLeft : 0f).ToString("0"));
    }

    // Drive the hero with the real playtest path. If a walk is interrupted by
    // a bail, stop where he is: the proof must report what actually happened,
    // not warp him onto a check.
    static IEnumerator Walk(Unit u, IEnumerable<Vector3> pts, float per = 40f)
    {
        // For each waypoint: wait out any rest, order the move, then poll until he is within 3.2
        // planar units, per seconds pass, the phase leaves Play, or he starts resting. With per =
        // 40 a single waypoint can take at most 40 s.
        foreach (var w in pts)
        {
            // Leaves the whole walk, not just one waypoint, once the hero is gone or the mission
            // has left Play (won, late and so on).
            if (!u || M01Letter.State != M01Letter.Phase.Play) break;
            var mm = M01Letter.I;
            while (mm && mm.ShamashResting) yield return null;    // don't fight the settle tween
            u.CmdMove(w);
            var sw = Stopwatch.StartNew();
            while (u && Planar(u.transform.position, w) > 3.2f && sw.Elapsed.TotalSeconds < per
                   && M01Letter.State == M01Letter.Phase.Play && !(mm && mm.ShamashResting)) yield return null;
            // The reseat happens only after a plain timeout. Leaving Play or starting to rest
            // skips it.
            if (u && Planar(u.transform.position, w) > 3.2f && M01Letter.State == M01Letter.Phase.Play
                  && !(mm && mm.ShamashResting))
            { u.WarpTo(w); yield return Frames(2); }    // stuck at a corner: reseat
        }
    }

    /// <summary>
    /// Snaps the camera onto the point and clears fog within 26 units, so the next screenshot shows
    /// the spot.
    /// </summary>
    static void Look(Vector3 at, float dist)
    {
        if (CameraRig.I) CameraRig.I.SnapTo(at, dist);
        if (Fog.I) Fog.I.Reveal(at, 26f);
    }

    /// <summary>
    /// d is the screenshot folder and p the file prefix. The sections run in a fixed order because
    /// later ones reuse the mission, the toast list and the death baseline set up by earlier ones.
    /// </summary>
    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        // Landscape decides, together with the desktop option, whether the settings grid is
        // checked at the end.
        bool land = Screen.width > Screen.height;
        Debug.Log("[V0610] start screen=" + Screen.width + "x" + Screen.height + " land=" + land);

        string Got = Application.version;
        // The label must read exactly "Version " + application version + " (build " + build + ")".
        Check("version label matches the build (" + Got + ", " + GameVersion.Build + ")", UpdateCheck.Label == "Version " + Got + " (build " + GameVersion.Build + ")");
        string bad;
        // Both conditions are required: AllSubtitlesShort must return true and must leave bad as
        // null.
        Check("every scripted M01 line is 60 characters or fewer", M01Letter.AllSubtitlesShort(out bad) && bad == null);
        // Compares by prefix, so a scripted line that merely begins with a proposed toast still
        // fails this check.
        Check("none of the four proposed new toasts is in the build",
              !M01Letter.AllLines.Any(l => Proposed.Any(x => l.StartsWith(x))));

        // ---- a brand-new player on the board: Play, Free Play and Sefer
        ClearStory();
        // Waits up to 60 s for the title. The menu is then destroyed and shown again so it is
        // rebuilt from the prefs ClearStory just wiped.
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60);
        yield return Frames(6);
        if (MainMenu.I)
        {
            // MainMenu.I is set to null by hand so Show builds a new menu rather than reusing the
            // destroyed one.
            UnityEngine.Object.Destroy(MainMenu.I.gameObject); MainMenu.I = null;
            yield return Frames(2);
            MainMenu.Show();
            yield return Frames(8);
        }
        // Falls back to an empty array when there is no menu, so TitleButtonsOk returns false
        // instead of the run stopping.
        var labels0 = MainMenu.I ? MainMenu.I.ButtonLabels() : new string[0];
        Debug.Log("[V0610] title buttons: " + string.Join(" || ", labels0));
            Check("title has Play, Free Play and Sefer" + (labels0.Length == 4 ? " (and Quit on desktop)" : "") + " (" + labels0.Length + ")",
            TitleButtonsOk(labels0));
        var onScreen = OnScreenText();
        Check("no 'Chapter' anywhere on the main screen", onScreen.IndexOf("Chapter", StringComparison.OrdinalIgnoreCase) < 0);
        // Only buttons with a LayoutElement are measured. Their smallest preferredHeight must be
        // at least 132 and there must be 3 or 4 of them; for example, heights 140, 132 and 150
        // pass with a minimum of 132.
        var hi = MainMenu.I ? MainMenu.I.GetComponentsInChildren<Button>(true).Where(b => b.GetComponent<LayoutElement>()).ToList() : new List<Button>();
        float mh = hi.Count > 0 ? hi.Min(b => b.GetComponent<LayoutElement>().preferredHeight) : 0;
        Check("title buttons are at least 132 tall (min " + mh.ToString("0") + ")", hi.Count >= 3 && hi.Count <= 4 && mh >= 132);
        Shot("home");
        yield return Frames(2);

        // ---- after Worms: Play is the one button and it goes to the letter
        PlayerPrefs.SetInt("shum_ch2_done", 1); PlayerPrefs.Save();
        UnityEngine.Object.Destroy(MainMenu.I.gameObject); MainMenu.I = null;
        yield return Frames(2);
        MainMenu.Show();
        yield return Frames(8);
        var labels1 = MainMenu.I.ButtonLabels();
        Debug.Log("[V0610] title after Worms: " + string.Join(" || ", labels1));
        Check("after Worms the one Play button goes to the letter (kind " + MainMenu.I.PrimaryKind + ")",
              TitleButtonsOk(labels1) && labels1[0].StartsWith("Play") && MainMenu.I.PrimaryKind == 5
              && !OnScreenText().Contains("Chapter"));
        Shot("home_after_worms");
        yield return Frames(2);

        // ---- Play goes straight to the mission: no By boat / By the road
        MainMenu.I.PickForShot(Campaign.StartMode.Continue, 2);
        yield return Real(() => M01Letter.I != null && M01Letter.State == M01Letter.Phase.Offered, 90);
        yield return Frames(8);
        // Subscribed only here, so toasts are recorded from the offer onward. The proposed-toast
        // checks later read this list.
        Game.I.onToast += s => toasts.Add(s);
        Check("M01 is offered (state " + M01Letter.State + ")", M01Letter.I && M01Letter.State == M01Letter.Phase.Offered);
        Check("no By boat / By the road buttons", !HasButton("By boat") && !HasButton("By the road"));

        // ---- the quest card and its Accept row
        var acceptBtn = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b =>
            b.isActiveAndEnabled && b.GetComponentInChildren<TMP_Text>()
            && b.GetComponentInChildren<TMP_Text>().text == "Accept");
        float barH = acceptBtn ? ((RectTransform)acceptBtn.transform.parent).rect.height : 0;
        Check("Accept row is at least 132 tall (" + barH.ToString("0") + ")", barH >= 132);
        // Catches the uppercase word anywhere, and the mixed-case word only when a space follows
        // it.
        Check("quest card text has no 'Chapter'", !OnScreenText().Contains("CHAPTER") && !OnScreenText().Contains("Chapter "));

        // ---- accept: the intro plays, with the live stack out of the way
        if (M01Letter.I) M01Letter.I.Accept();
        yield return Real(() => Cinematic.Playing, 15);
        yield return Frames(4);
        Check("intro is playing (state " + M01Letter.State + ")", Cinematic.Playing && M01Letter.State == M01Letter.Phase.Intro);
        Check("live HUD hidden during the intro (hidden=" + (HUD.I && HUD.I.StoryHidden) + ", alpha " + (HUD.I ? HUD.I.StoryAlpha : -1).ToString("0.0") + ")",
              HUD.I && HUD.I.StoryHidden && HUD.I.StoryAlpha < 0.01f);
        // Gives the voice-over 2.5 s of real time to load and the first subtitles time to show
        // before they are checked.
        yield return Wait(2.5f);
        Debug.Log("[V0610] VO: started=" + Cinematic.VoStarted + " report='" + Cinematic.LastVoReport + "'");
        Check("intro VO is loaded and playing (" + Cinematic.LastVoReport + ")",
              Cinematic.VoStarted > 0 && Cinematic.LastVoReport.Contains("playing=True") && Cinematic.LastVoReport.Contains("state=Loaded"));
        Debug.Log("[V0610] intro seen so far: " + string.Join(" | ", Cinematic.SeenSubtitles.ToArray()));
        Check("first subtitle keeps 'the Jews of Mainz'",
              Cinematic.SeenSubtitles.Count > 0
              && Cinematic.SeenSubtitles[0] == "The Rov of Worms has written to the Jews of Mainz.");
        Shot("intro");
        yield return Frames(2);
        // No Finish call here: the intro plays out in full, with up to 300 s allowed.
        yield return Real(() => !Cinematic.Playing && M01Letter.State == M01Letter.Phase.Play, 300);
        // The HUD fades back in, so the run waits until its alpha passes 0.99 rather than only
        // until it is unhidden.
        yield return Real(() => HUD.I && !HUD.I.StoryHidden && HUD.I.StoryAlpha > 0.99f, 30);
        yield return Frames(6);
        Check("HUD back after the intro (hidden=" + (HUD.I && HUD.I.StoryHidden) + ")", HUD.I && !HUD.I.StoryHidden && HUD.I.StoryAlpha > 0.99f);

        // ---- the clock must fit on one line, and nothing else in play is big and clipped
        var m = M01Letter.I;
        yield return Frames(4);
        var cl = m ? m.ClockText : null;
        // Forces a mesh rebuild so textBounds, textInfo and the overflow flag describe the current
        // clock text before they are measured.
        if (cl) cl.ForceMeshUpdate(true, true);
        Check("M01 clock is at least 36 px (" + (cl ? cl.fontSize : 0).ToString("0") + ")", cl && cl.fontSize >= 36f);
        // over starts true, so a missing clock label fails the fit check instead of passing by
        // default.
        float cw = 0, bw = 0; int lines = 0; bool over = true;
        if (cl) { bw = cl.rectTransform.rect.width; cw = cl.textBounds.size.x; lines = cl.textInfo != null ? cl.textInfo.lineCount : 0; over = cl.isTextOverflowing; }
        // Allows 2 px of slack; for example, text 401 wide in a 400-wide rect still passes.
        Check("M01 clock line fits on one line (" + cw.ToString("0") + " <= " + bw.ToString("0") + ", font="
              + (cl ? cl.fontSize : 0).ToString("0") + ", lines=" + lines + ", overflow=" + over + ")",
              cl && !over && lines <= 1 && cw <= bw + 2f);
        // Information only: labels under 30 px are logged, at most 30 of them and each cut to 24
        // characters, but not checked.
        var small = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t && t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text) && t.fontSize < 30f).ToList();
        Debug.Log("[V0610] INFO TMP labels under 30 on screen in play: " + small.Count + " "
                  + string.Join(" ; ", small.Select(t => t.name + ":" + t.fontSize.ToString("0") + ":'" + (t.text.Length > 24 ? t.text.Substring(0, 24) : t.text).Replace("\n", " ") + "'").Take(30).ToArray()));

        // ---- no question for the rov can interrupt this
        bool evNow0 = Kehillah.DebugEventNow();
        yield return Frames(6);
        Check("no question for the rov while the letter runs (current=" + (Kehillah.Current != null ? Kehillah.Current.id : "none") + ")",
              !evNow0 && Kehillah.Current == null);
        Check("the event card is not drawn over the mission", !OnScreenText().Contains("A catch in doubt") && !OnScreenText().Contains("A QUESTION FOR THE ROV"));

        // Framing: this shot is the mission proof.
        Look(m.Shamash ? m.Shamash.transform.position : Roads.Landing, 34f);
        yield return Frames(4);
        Shot("m01_no_popup");
        yield return Frames(2);

        // ---- the clock pauses under Settings and under the pause gate
        HUD.I.OpenSettingsOrToggle();
        yield return Frames(3);
        // Two readings 1.5 s of real time apart must differ by less than 0.02 while Settings is
        // open.
        float c0 = m.ClockLeft; yield return Wait(1.5f); float c1 = m.ClockLeft;
        Check("clock stops while Settings is open (" + c0.ToString("0.00") + " -> " + c1.ToString("0.00") + ")",
              HUD.I.SettingsOpen && Mathf.Abs(c1 - c0) < 0.02f);
        HUD.I.CloseSettings();
        yield return Frames(3);
        float c2 = m.ClockLeft; yield return Wait(1.5f);
        // After closing, the clock must drop by more than 0.05 over the same 1.5 s.
        Check("clock runs again after Settings closes (" + c2.ToString("0.00") + " -> " + m.ClockLeft.ToString("0.00") + ")",
              m.ClockLeft < c2 - 0.05f);
        // One Esc mid-mission pauses and does nothing else.
        TouchController.I.DoEscape(); yield return Frames(3);
        float p0 = m.ClockLeft; yield return Wait(1.2f);
        Check("one Esc during the mission pauses and does not open Settings (paused=" + GameSpeed.Paused
              + ", settings=" + HUD.I.SettingsOpen + ", clock " + p0.ToString("0.00") + "->" + m.ClockLeft.ToString("0.00") + ")",
              GameSpeed.Paused && !HUD.I.SettingsOpen && Mathf.Abs(m.ClockLeft - p0) < 0.02f);
        TouchController.I.DoEscape(); yield return Frames(3);
        Check("second Esc goes on (paused=" + GameSpeed.Paused + ")", !GameSpeed.Paused && !HUD.I.SettingsOpen);

        // ---- walking into the pair: he sits, holds the clock
        var sh = m.Shamash;
        // Baselines for the no-harm checks: player deaths and the Shamash's hp before any robber
        // appears.
        int deaths0 = Unit.PlayerDeaths; float hp0 = sh ? sh.hp : 0;
        if (GameSpeed.Speed != 1) GameSpeed.ToggleFast();
        // The third and fourth towpath waypoints, followed by a move north toward (53, 0, 38)
        // where the robbers are expected.
        yield return Walk(sh, M01Letter.TowpathOut.Skip(2).Take(2), 40f);
        sh.CmdMove(new Vector3(53f, 0, 38f));
        yield return Real(() => m.RoadRobbers || M01Letter.State != M01Letter.Phase.Play, 120);
        // If 120 s pass with no robbers while still in Play, he is reseated at (53.5, 0, 24) and
        // sent north again, with 30 s more to wait.
        if (!m.RoadRobbers && M01Letter.State == M01Letter.Phase.Play)
        { sh.WarpTo(new Vector3(53.5f, 0, 24f)); sh.CmdMove(new Vector3(53f, 0, 38f)); yield return Real(() => m.RoadRobbers, 30); }
        // Needs exactly two live robbers and exactly one road encounter.
        Check("open towpath: two robbers come out (" + m.Robbers.Count + ", encounters " + m.RoadEncounters + ")",
              m.RoadRobbers && m.Robbers.Count(r => r) == 2 && m.RoadEncounters == 1);
        // Each live robber must satisfy all four conditions: noAttack set, zero damage multiplier,
        // flee fraction of at least 1, and the Raider kind.
        Check("road robbers carry no attack (noAttack, damage 0, flee when struck)",
              m.Robbers.Where(r => r).All(r => r.noAttack && r.dmgMul == 0 && r.fleeFrac >= 1f && r.kind == UnitKind.Raider));
        Check("no proposed robber toast was shown", !toasts.Any(t => Proposed.Any(x => t.StartsWith(x))));

        yield return Real(() => m.ShamashResting || M01Letter.State != M01Letter.Phase.Play, 90);
        Check("walking into them stops the Shamash; he sits, the clock keeps running (resting=" + m.ShamashResting + ")",
              m.ShamashResting);
        float r0 = m.ClockLeft; yield return Wait(1.0f);
        Check("clock keeps running while he sits (" + r0.ToString("0.0") + " -> " + m.ClockLeft.ToString("0.0") + ")",
              m.ClockLeft < r0);

        Look(new Vector3(52f, 0, 35f), 22f);
        yield return Frames(6);
        Check("no raid banner or bell for the road robbers (" + RaidDirector.I?.StatusText() + ")",
              !RaidDirector.I || !RaidDirector.I.StatusText().StartsWith("Raiders"));
        Shot("road_robbers");
        yield return Frames(2);
        yield return Wait(3.0f);
        // Read after 3 s of real time beside the robbers. Any robber in the Attack state fails the
        // check, as does any lost hp or any new death.
        bool swung = m.Robbers.Where(r => r).Any(r => r.state == Unit.State.Attack);
        Check("robbers never swing (no attack state; Shamash hp " + hp0.ToString("0") + " -> "
              + (sh ? sh.hp : 0).ToString("0") + "; deaths " + (Unit.PlayerDeaths - deaths0) + ")",
              !swung && sh && sh.hp >= hp0 && Unit.PlayerDeaths == deaths0);

        // The rescuer is the first living player unit that is not the Shamash, a scholar, a
        // fishing boat, the Rov, or inside a building.
        var rescuer = Game.I.units.FirstOrDefault(u => u && !u.dead && u.team == Team.Player
                      && !u.shamash && !u.scholar && u.kind != UnitKind.FishingBoat && u.kind != UnitKind.Rov && !u.inside);
        int fled0 = Unit.FledCount;
        if (rescuer)
        {
            var one = m.Robbers.FirstOrDefault(r => r && !r.dead);
            if (one)
            {
                rescuer.WarpTo(one.transform.position + new Vector3(-3f, 0, -2f));
                rescuer.CmdAttack(one);
            }
            // Up to 40 s for every robber to be gone, dead or fleeing.
            yield return Real(() => m.Robbers.All(r => !r || r.dead || r.fleeing), 40);
            // ToList snapshots the robbers still standing. Each one gets the first living
            // non-Shamash player unit warped beside it and ordered to attack, so one unit can
            // serve more than once.
            foreach (var rb in m.Robbers.Where(r => r && !r.dead && !r.fleeing).ToList())
            {
                var backup = Game.I.units.FirstOrDefault(u => u && !u.dead && u.team == Team.Player && !u.shamash);
                if (backup) { backup.WarpTo(rb.transform.position + new Vector3(-2f, 0, -2f)); backup.CmdAttack(rb); }
            }
            yield return Real(() => m.Robbers.All(r => !r || r.dead || r.fleeing), 40);
        }
        // At least one robber must have fled, and no player unit may have died.
        Check("struck robbers flee and are not killed (fled " + (Unit.FledCount - fled0) + ", deaths "
              + (Unit.PlayerDeaths - deaths0) + ")",
              m.Robbers.All(r => !r || r.fleeing || r.dead) && (Unit.FledCount - fled0) >= 1 && Unit.PlayerDeaths == deaths0);

        // ---- walk on to the gate
        yield return Real(() => !m.ShamashResting, 30);
        // The route passes close to the skiff on the way to the road exit. The checks below
        // require that he was never boarded.
        yield return Walk(sh, new[] { new Vector3(54, 0, 36), Roads.Landing + new Vector3(-3.5f, 0, 2f),
            new Vector3(50, 0, 56), new Vector3(48, 0, 72), M01Letter.RoadExitPoint }, 60f);
        yield return Real(() => Won || M01Letter.State != M01Letter.Phase.Play, 120);
        Check("the letter arrives by road after the robbers (state " + M01Letter.State + ", boarded=" + m.Boarded + ")",
              Won && !m.Boarded);
        Check("walking past the skiff did not board him", !m.Boarded);
        yield return Real(() => M01Letter.State == M01Letter.Phase.SuccessCard, 30);
        yield return Frames(4);
        Shot("road_success");
        yield return Frames(2);

        // ---- one card, Late, no leftover success card
        yield return FreshAttempt("late");
        // FreshAttempt destroyed the old mission, so any canvas still named M01Card counts as
        // leftover.
        int cards = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Count(c => c && c.name == "M01Card");
        Check("no M01 card left over from the last run (" + cards + ")", cards == 0);
        // DebugExpire forces the timeout so the Late card can be checked without waiting out the
        // clock.
        if (M01Letter.I) M01Letter.I.DebugExpire();
        yield return Real(() => M01Letter.State == M01Letter.Phase.Late, 60);
        yield return Frames(4);
        var onLate = OnScreenText();
        // The late card must show its line and a Retry button, with neither the success line nor a
        // Continue button present.
        Check("late card is the 56-character line and the success card is gone",
              onLate.Contains("The letter is late. The Shamash returns. Send him again?") &&
              !onLate.Contains("The letter has reached Mainz.") && !HasButton("Continue") && HasButton("Retry"));
        Shot("late");
        yield return Frames(2);

        // ---- Retry skips the intro
        if (M01Letter.I) M01Letter.I.Retry();
        yield return Frames(6);
        // m and sh are read again so every later step acts on the instance that is current after
        // Retry.
        m = M01Letter.I; sh = m.Shamash;
        Check("retry skips the intro (state " + M01Letter.State + ")", M01Letter.State == M01Letter.Phase.Play && !Cinematic.Playing);

        // ---- a road run saves the road split, so a reload stays on the road
        yield return Walk(sh, M01Letter.QuietTrack.Skip(2).Take(4), 40f);
        // SendMessage calls any method named Persist on the mission's GameObject, so the save is
        // written now rather than on the mission's own schedule.
        m.SendMessage("Persist");
        var saved = TownSave.PeekM01();
        // Both the saved m01 value and the saved route must be 2, and the saved time left must be
        // above zero.
        Check("a road run saves route 2 with its time left (route " + saved.m01Route + ", left " + saved.m01Left.ToString("0") + ")",
              saved.m01 == 2 && saved.m01Route == 2 && saved.m01Left > 0);

        // ---- pausing mid-road holds the clock too
        float beforePause = m.ClockLeft;
        // Shabbos stays on for 1.4 s of real time. The clock may move by at most 0.05, and the
        // rest plate must be on screen.
        Shabbos.SetDebug(true); yield return Frames(2); yield return Wait(1.4f);
        Check("Shabbos mid-road holds the time (" + beforePause.ToString("0.00") + " -> " + m.ClockLeft.ToString("0.00") + ") and shows the rest plate",
              Mathf.Abs(m.ClockLeft - beforePause) < 0.05f && OnScreenText().Contains("The town is at rest"));
        Shabbos.SetDebug(false); yield return Frames(4);
        // Real counts wall-clock time, so this wait works even while timeScale is still zero. It
        // allows up to 5 s for play to resume.
        yield return Real(() => Time.timeScale > 0, 5);

        // ---- quiet track: no robber, letter arrives at the edge
        yield return Walk(sh, M01Letter.QuietTrack.Skip(6).Concat(new[] { new Vector3(48, 0, 72), M01Letter.RoadExitPoint }), 60f);
        yield return Real(() => Won || M01Letter.State != M01Letter.Phase.Play, 120);
        Check("quiet track: no robbers spawn (robbers " + m.Robbers.Count + ", roadRobbers=" + m.RoadRobbers + ")",
              !m.RoadRobbers && m.Robbers.Count == 0);
        Check("quiet track: the letter arrives at the road edge (state " + M01Letter.State + ")", Won && !m.Boarded);
        Look(new Vector3(42f, 0, 34f), 30f);
        yield return Frames(4);
        Shot("quiet_track");
        yield return Frames(2);

        // ---- the skiff: approach, board, terrain-correct motion, encounters
        yield return FreshAttempt("board");
        m = M01Letter.I; sh = m.Shamash;
        // Paused before the warp, so the Board button can be measured and shot with the game
        // still. Real counts wall-clock time, so it still advances while paused.
        if (!GameSpeed.Paused) GameSpeed.TogglePause();
        sh.WarpTo(Roads.Landing + new Vector3(-3.2f, 0, -1.5f));
        sh.CmdStop();
        yield return Frames(4);
        yield return Real(() => m.BoardButton != null || m.Boarded, 10);
        float bh = m.BoardButton ? m.BoardButton.rect.height : 0;
        Check("Board button shows inside the radius and is at least 132 tall (" + bh.ToString("0") + ")",
              m.BoardButton && bh >= 132 && !m.Boarded);
        Look(Roads.Landing, 24f);
        yield return Frames(3);
        Shot("board_button");
        yield return Frames(1);
        m.TapBoard();
        yield return Frames(3);
        if (GameSpeed.Paused) GameSpeed.Resume();
        Check("tapping Board puts him aboard (boarded=" + m.Boarded + ", button gone=" + (m.BoardButton == null) + ")",
              m.Boarded && m.BoardButton == null);

        // SnapWater puts a mid-river point at z 46 onto the water. If the boat is still 2.5 units
        // away or more after 120 s, it is placed there directly.
        Vector3 mid0 = BoatMotor.SnapWater(new Vector3(Roads.RiverX(46), 0, 46));
        m.Boat.CmdMove(mid0);
        yield return Real(() => Planar(m.Boat.transform.position, mid0) < 2.5f, 120);
        if (Planar(m.Boat.transform.position, mid0) >= 2.5f) { m.Boat.transform.position = mid0; yield return Frames(2); }
        // The boat then heads to mid-river at z 60, and the run waits for the robber trigger to
        // see which outcome it picked.
        m.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(60), 0, 60)));
        yield return Real(() => m.BoatRobbers, 120);
        Check("mid-channel: he slips past (slipped=" + m.Slipped + ", encounter=" + m.BoatEncounter + ")",
              m.Slipped && !m.BoatEncounter);
        Check("slip line is the approved one", toasts.Contains("The Shamash slips past on the water."));
        // The water exit is taken as the mid-river point at z 94, with up to 600 s allowed for the
        // boat to arrive.
        m.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(94), 0, 94)));
        yield return Real(() => Won, 600);
        Check("boat arrives at the water exit (state " + M01Letter.State + ")", Won && m.Boarded);

        // ---- a bank encounter still lets the boat arrive
        yield return FreshAttempt("bank");
        m = M01Letter.I; sh = m.Shamash;
        // No TapBoard here: he is walked onto the landing to show that boarding happens on its
        // own.
        sh.WarpTo(Roads.Landing + new Vector3(-3.2f, 0, -1.5f));
        yield return Frames(2);
        sh.CmdMove(Roads.Landing);
        yield return Real(() => m.Boarded, 60);
        if (!m.Boarded)
        {
            // If the walk did not reach the skiff, seat him on it and wait.
            sh.WarpTo(Roads.Landing); sh.CmdStop();
            yield return Real(() => m.Boarded, 20);
        }
        Check("auto-board still works when he waits at the skiff (boarded=" + m.Boarded + ")", m.Boarded);
        // Right up against the west bank so the channel check fails.
        Vector3 bank0 = new Vector3(Roads.RiverX(44) - Roads.RiverHalf + 1.4f, 0, 44);
        m.Boat.CmdMove(bank0);
        yield return Real(() => Planar(m.Boat.transform.position, bank0) < 2.5f, 120);
        if (Planar(m.Boat.transform.position, bank0) >= 2.5f) { m.Boat.transform.position = bank0; yield return Frames(2); }
        // Keeps the same 1.4-unit offset from the west edge at z 60 while waiting for the robber
        // trigger.
        m.Boat.CmdMove(new Vector3(Roads.RiverX(60) - Roads.RiverHalf + 1.4f, 0, 60));
        yield return Real(() => m.BoatRobbers, 120);
        Check("hugging the bank: an encounter starts (encounter=" + m.BoatEncounter + ", slipped=" + m.Slipped + ")",
              m.BoatEncounter && !m.Slipped);
        Look(m.Boat.transform.position, 24f);
        yield return Frames(4);
        Shot("bank_encounter");
        yield return Frames(2);
        m.Boat.CmdMove(BoatMotor.SnapWater(new Vector3(Roads.RiverX(94), 0, 94)));
        yield return Real(() => Won, 600);
        Check("after the bank encounter the letter can still arrive (state " + M01Letter.State + ")", Won);
        Check("no proposed toast was ever shown", !toasts.Any(t => Proposed.Any(x => t.StartsWith(x))));
        // Compares against the baseline taken before the road robbers, so it covers every attempt
        // after that point.
        Check("nobody died (" + (Unit.PlayerDeaths - deaths0) + ")", Unit.PlayerDeaths == deaths0);

        // Runs only on a landscape screen where the desktop options are shown.
        if (land && DisplaySettings.ShowDesktopOptions)
        {
            HUD.I.OpenSettingsOrToggle();
            yield return Frames(4);
            // Measure the settings grid's cell size, since the buttons are its children.
            var grid = HUD.I.GetComponentsInChildren<GridLayoutGroup>(true).FirstOrDefault(g => g.name == "Grid");
            Check("settings cells are at least 132 tall on the board (" + (grid ? grid.cellSize.y : 0).ToString("0") + ")",
                  grid && grid.cellSize.y >= 132);
            Shot("settings");
            yield return Frames(2);
            HUD.I.CloseSettings();
            yield return Frames(2);
        }

        // Distinct logs each toast text once, however many times it appeared.
        Debug.Log("[V0610] toasts: " + string.Join(" | ", toasts.Distinct().ToArray()));
        Debug.Log("[V0610] DONE pass=" + pass + " fail=" + fail);
    }

    /// <summary>
    /// Matched with StartsWith, so each entry also catches any longer line that begins with it, as
    /// the last, shorter entry does.
    /// </summary>
    static readonly string[] Proposed = { "Robbers on the towpath.", "The quiet track is clear.",
        "The road runs north along the river.", "The Shamash sits. Bring him back" };
    /// <summary>
    /// Filled by the toast handler attached in Run and read by the proposed-toast checks and the
    /// final log.
    /// </summary>
    static readonly List<string> toasts = new List<string>();

    // Play, Free Play and Sefer on the title, plus Quit where the board offers it.
    static bool TitleButtonsOk(string[] labels)
    {
        if (labels == null || labels.Length < 3 || labels.Length > 4) return false;
        if (!labels[0].StartsWith("Play") || !labels[1].StartsWith("Free Play") || !labels[2].StartsWith("Sefer")) return false;
        if (labels.Length == 4 && !labels[3].StartsWith("Quit")) return false;
        return true;
    }
}
