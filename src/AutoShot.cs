/*
 * Drives the running game through scripted scenes for screenshots, frame sequences and automated
 * checks, all chosen by command-line flags. Awake on the scene's Game object decides whether a
 * persistent copy must be made so that runs which reload the scene keep one driver. Start, on
 * whichever copy stays enabled, reads the output folder, file prefix, video length and frame rate
 * and starts Run. Run picks the first scenario whose flag is present, in a fixed priority order,
 * and quits the application when that scenario ends. Scenarios share the dir and prefix fields
 * through Shot and Snap, and pace themselves with WaitGame, which counts game time, or WaitReal
 * and Frames, which do not.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Screenshot harness: run with `-shot <dir>` and it frames interesting moments
/// using the real game's cameras and UI, then quits. Also exercises auto-exploration.
/// </summary>
public class AutoShot : MonoBehaviour
{
    /// <summary>
    /// Output folder taken from `-shot`. Every screenshot, frame folder and log written here is
    /// combined with it, and Start disables the component when it is missing.
    /// </summary>
    string dir;
    /// <summary>
    /// File name prefix, replaced by `-shotname`. Shot joins it to the tag with an underscore.
    /// </summary>
    string prefix = "shot";
    /// <summary>
    /// Frames per second used both for Time.captureFramerate and for turning the video length into
    /// a frame count in Record.
    /// </summary>
    int fps = 30;
    /// <summary>
    /// Length in seconds of the optional frame sequence. It stays 0 unless `-video` is given, and
    /// the default tour starts Record only when it is above 0.
    /// </summary>
    float video;
    /// <summary>
    /// True while Record is writing frames. The default tour polls it so that it does not quit in
    /// the middle of a sequence.
    /// </summary>
    bool recording;

    /// <summary>
    /// Returns the word that follows the first exact match of flag n on the command line, or null
    /// when the flag is absent. For `-shot out -fps 60`, Arg("-fps") gives "60".
    /// </summary>
    static string Arg(string n)
    {
        var a = System.Environment.GetCommandLineArgs();
        // The loop stops one short of the end, so a flag given as the very last argument has no
        // value and counts as absent here, even though Has still finds it.
        for (int i = 0; i < a.Length - 1; i++)
            if (a[i] == n) return a[i + 1];
        return null;
    }

    // The scene reloads on every restart, which destroys plain scene objects.
    // Re-attach once so captures frame the second, rebuilt world as well.
    static bool Has(string n) => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), n) >= 0;

    /// <summary>
    /// Runs on every AutoShot, both the one in the scene and the one added to the persistent host.
    /// Whichever copy is left enabled gets Start, because Unity calls Start only on enabled
    /// behaviours.
    /// </summary>
    void Awake()
    {
        // Without `-shot`, or on the host copy, which has no Game component, Awake does nothing,
        // so the host copy stays enabled and runs Start. Scenarios not listed below also run
        // straight from the scene object.
        if (Arg("-shot") == null || GetComponent<Game>() == null) return;
        // Only these flags hand control to a copy that survives scene loads. Has matches whole
        // arguments, so `-v0614` and `-v06141` are told apart.
        if (!Has("-ch2shots") && !Has("-escort") && !Has("-explore") && !Has("-ch2open")
            && !Has("-v050worms") && !Has("-v066") && !Has("-v067") && !Has("-v068") && !Has("-v069") && !Has("-v0610")
            && !Has("-v0611") && !Has("-v0612") && !Has("-v0613") && !Has("-v0614") && !Has("-v06141")) return;
        // After a reload the host already exists, so the scene's fresh copy turns itself off and
        // the persistent one keeps its running coroutine.
        if (GameObject.Find("AutoShotPersist") != null) { enabled = false; return; }
        // Fresh boot: create a dontDestroy copy that survives scene reloads.
        var host = new GameObject("AutoShotPersist");
        Object.DontDestroyOnLoad(host);
        host.AddComponent<AutoShot>();
        // Disabling the scene copy stops its Start from running, so only the host starts a Run.
        enabled = false;
    }

    /// <summary>
    /// Reads the run settings and starts Run. Invalid numbers for `-video` or `-fps` make the parse
    /// throw here, so no scenario starts.
    /// </summary>
    void Start()
    {
        dir = Arg("-shot");
        if (dir == null) { enabled = false; return; }
        prefix = Arg("-shotname") ?? prefix;
        // InvariantCulture makes "2.5" parse the same on machines whose locale uses a comma as
        // decimal separator.
        if (Arg("-video") != null)
            video = float.Parse(Arg("-video"), System.Globalization.CultureInfo.InvariantCulture);
        if (Arg("-fps") != null) fps = int.Parse(Arg("-fps"));
        // CreateDirectory does nothing when the folder already exists and creates missing parent
        // folders.
        System.IO.Directory.CreateDirectory(dir);
        // With captureFramerate set, each rendered frame advances game time by exactly 1/fps, so
        // at 30 fps a WaitGame(1f) spans 30 frames however slow the rendering is. ExploreShots
        // sets it back to 0 to let time run freely.
        Time.captureFramerate = fps;
        StartCoroutine(Run());
    }

    /// <summary>
    /// Finishes once Game.I.gameTime has moved s seconds past its value at the call. If game time
    /// does not advance, for example while the time scale is zero, the wait continues, which is why
    /// menus and popups use WaitReal instead. With s at 0 or below it ends without yielding.
    /// </summary>
    IEnumerator WaitGame(float s)
    {
        // Wait on game time so sim speed drives captures.
        float t0 = Game.I.gameTime;
        while (Game.I.gameTime - t0 < s) yield return null;
    }

    /// <summary>
    /// Writes dir/prefix_tag.png; with dir "out", prefix "shot" and tag "01_open" the file is
    /// out/shot_01_open.png. Unity takes the capture at the end of the current frame, so the
    /// callers yield a frame or two afterwards before changing the scene.
    /// </summary>
    void Shot(string tag)
    {
        var path = System.IO.Path.Combine(dir, prefix + "_" + tag + ".png");
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log("[AutoShot] " + path);
    }

    /// <summary>
    /// Applies the optional camera zoom, then runs exactly one scenario and quits. The if chain is
    /// a priority list: when several flags are given, the earliest test that matches wins, so `-ui`
    /// beats `-walls` and `-v0614` beats `-v060`.
    /// </summary>
    IEnumerator Run()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        // Applied before the dispatch, so `-camdist` sets the starting zoom for every scenario,
        // though most of them set their own zoom later.
        if (Arg("-camdist") != null)
            cam.SetZoom(float.Parse(Arg("-camdist"), System.Globalization.CultureInfo.InvariantCulture));
        // UI-only mode: build the canvases and capture them without playing out a game.
        if (Arg("-ui") != null) { yield return UiShots(); Application.Quit(); yield break; }
        // Arg flags are tested for a following word, Has flags only for presence. Either kind ends
        // the run with Application.Quit once its coroutine finishes.
        if (Arg("-walls") != null) { yield return WallShots(); Application.Quit(); yield break; }
        if (Arg("-zoom") != null) { yield return ZoomShots(); Application.Quit(); yield break; }
        if (Arg("-story") != null) { yield return StoryShots(); Application.Quit(); yield break; }
        if (Has("-ch2shots")) { yield return Ch2Shots(); Application.Quit(); yield break; }
        if (Has("-ch2open")) { yield return Ch2OpenShots(); Application.Quit(); yield break; }
        if (Has("-escort")) { yield return EscortShots(); Application.Quit(); yield break; }
        if (Has("-explore")) { yield return ExploreShots(); Application.Quit(); yield break; }
        // These branches pass the output folder and prefix to static capture routines in other
        // classes, which write their own files into the same folder.
        if (Has("-flickerprobe")) { yield return DiagCapture.FlickerProbe(dir, prefix); Application.Quit(); yield break; }
        if (Has("-animyaw")) { yield return DiagCapture.AnimYaw(dir, prefix); Application.Quit(); yield break; }
        if (Has("-facing")) { yield return DiagCapture.Facing(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v06141")) { yield return V06141Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v0614")) { yield return V0614Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v0613")) { yield return V0613Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v0612")) { yield return V0612Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v0611")) { yield return V0611Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v0610")) { yield return V0610Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v069")) { yield return V069Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v068")) { yield return V068Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v067")) { yield return V067Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v066")) { yield return V066Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v065")) { yield return V065Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v064")) { yield return V064Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v063")) { yield return V063Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v062")) { yield return V062Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v061")) { yield return V061Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-v060")) { yield return V060Capture.Run(dir, prefix); Application.Quit(); yield break; }
        if (Has("-trailer")) { yield return TrailerCapture.Run(dir); Application.Quit(); yield break; }
        if (Has("-v054")) { yield return V054Shots(); Application.Quit(); yield break; }
        if (Has("-v053")) { yield return V053Shots(); Application.Quit(); yield break; }
        // V051 is true for `-v051` or `-v052`, and both reuse V050Shots. AnimBurst and a few extra
        // shots inside it check V051 again.
        if (Has("-v050") || V051()) { yield return V050Shots(); Application.Quit(); yield break; }
        if (Has("-v050worms")) { yield return V050WormsShots(); Application.Quit(); yield break; }
        if (Has("-pan")) { yield return PanTest(); Application.Quit(); yield break; }
        // `-flicker` runs the touch check first, which also leaves the menu and tutorial behind,
        // then the edge captures.
        if (Has("-flicker"))
        {
            yield return PanTest();
            yield return FlickerShots();
            Application.Quit();
            yield break;
        }
        // The default tour and the `-animtest` and `-tut` branches below start after 1.5 s of game
        // time, so units and buildings are in place.
        yield return WaitGame(1.5f);
        if (Arg("-animtest") != null) { yield return AnimTest(); Application.Quit(); yield break; }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-tut") >= 0)
        { yield return TutShots(); Application.Quit(); yield break; }
        // The default tour indexes vs[0], vs[1], vs[2] and, in QuickShots-like paths, more, so it
        // expects a player start with at least three villagers.
        var vs = g.units.Where(u => u.kind == UnitKind.Villager).ToList();
        var scout = g.units.FirstOrDefault(u => u.kind == UnitKind.Scout);

        // A single selected villager makes the opening frame show a selection and its panel.
        g.Select(new System.Collections.Generic.List<Unit> { vs[0] });
        yield return WaitGame(0.5f);
        Shot("01_open");
        // The empty yields let the screenshot queued by Shot finish before the next command
        // changes the view.
        yield return null; yield return null;

        // `-garrison` and `-mikonly` reuse the opening shot, then replace the rest of the tour
        // with their own sequence.
        if (Arg("-garrison") != null)
        {
            yield return GarrisonShots(vs);
            Application.Quit();
            yield break;
        }
        if (Arg("-mikonly") != null)
        {
            yield return MikvehShots();
            Application.Quit();
            yield break;
        }

        // A short variant: the same job assignment as the full tour, one work shot after 3 s, then
        // quit.
        if (Arg("-quick") != null)
        {
            for (int i = 0; i < vs.Count; i++)
            {
                // Villagers 0 and 1 take wood, 2 and 3 grain, the rest stone; with six villagers
                // that is two of each. A villager with no matching node within 120 m of it is left
                // idle.
                Res want = i < 2 ? Res.Wood : (i < 4 ? Res.Grain : Res.Stone);
                var n = g.NearestNode(vs[i].transform.position, want, 120f);
                if (n) vs[i].CmdGather(n);
            }
            g.Select(vs.Take(3).ToList());
            yield return WaitGame(3.0f);
            Shot("02_work");
            yield return null; yield return null; yield return null;
            Application.Quit();
            yield break;
        }

        // Put most of the village onto resources so the town is busy.
        for (int i = 0; i < vs.Count; i++)
        {
            // Same split as the quick variant. It runs before the camera moves so the work shot
            // seven seconds later finds villagers already in the Gather state.
            Res want = i < 2 ? Res.Wood : (i < 4 ? Res.Grain : Res.Stone);
            var n = g.NearestNode(vs[i].transform.position, want, 120f);
            if (n) vs[i].CmdGather(n);
        }
        // The scout is only sent when the start has one; FirstOrDefault leaves it null otherwise
        // and every later scout step is skipped.
        if (scout) scout.CmdExplore();
        g.Select(vs.Take(3).ToList());

        // Record runs alongside the tour as its own coroutine. The tour's last step waits on the
        // recording flag, so the frame sequence always completes before Quit.
        if (video > 0) StartCoroutine(Record());
        yield return WaitGame(7f);
        // Frame a villager who is actually gathering.
        var worker = vs.Skip(2).FirstOrDefault(v => v && !v.dead && v.state == Unit.State.Gather)
                  ?? vs.FirstOrDefault(v => v && !v.dead && v.state == Unit.State.Gather)
                  ?? vs[0];
        // The worker is the first gathering villager from index 2 onward, else any gathering
        // villager, else vs[0], so the shot has someone even if nobody has reached a node yet.
        cam.FocusOn(worker.transform.position);
        cam.SetZoom(30f);
        yield return WaitGame(2f);
        Shot("02_work");
        yield return null; yield return null;

        // A house with a builder, so the scaffolding is on screen.
        g.Select(new System.Collections.Generic.List<Unit> { vs[1] });
        yield return WaitGame(0.3f);
        // FindBuildSpot searches for a legal house site near the given point; its result is used
        // both for the building and, later, as the occupied spot for the red ghost.
        var spot = g.FindBuildSpot(BuildKind.House, new Vector3(-5, 0, -20));
        var b = g.PlaceBuilding(BuildKind.House, spot, 180f, false, Team.Player);
        // Cost is spent and the builder ordered only when PlaceBuilding returned a building, so a
        // failed placement leaves resources untouched and the shot shows an empty site.
        if (b) { g.Spend(b.def.cost); vs[1].CmdBuild(b); cam.FocusOn(spot + new Vector3(2, 0, 3)); cam.SetZoom(34f); }
        yield return WaitGame(6f);
        Shot("03_build");
        yield return null; yield return null;

        // Placement ghost: a free spot, then the occupied one.
        g.Select(new System.Collections.Generic.List<Unit> { vs[2] });
        // Placement mode is entered first and a frame passes before ghostPointer is set, so the
        // ghost exists when the pointer position is applied.
        g.BeginPlacement(BuildKind.House);
        yield return null;
        // A second spot 9 m east and 2 m north of the house gives a free site for the valid ghost.
        var ok = g.FindBuildSpot(BuildKind.House, spot + new Vector3(9, 0, 2));
        g.ghostPointer = Camera.main.WorldToScreenPoint(ok);
        yield return WaitGame(0.6f);
        Shot("03g_ghost_ok");
        yield return null; yield return null;
        // Pointing at the site of the house just placed gives an overlapping, rejected ghost for
        // the second shot.
        g.ghostPointer = Camera.main.WorldToScreenPoint(spot);
        yield return WaitGame(0.4f);
        Shot("03h_ghost_bad");
        yield return null; yield return null;
        // Leaving placement mode and clearing selection keeps the ghost and panel out of the later
        // shots.
        g.CancelPlacement();
        g.ClearSelection();

        // The scout, framed at map scale.
        if (scout)
        {
            // The camera is focused again after 2.5 s because the scout keeps moving while
            // exploring.
            g.Select(new System.Collections.Generic.List<Unit> { scout });
            cam.FocusOn(scout.transform.position); cam.SetZoom(55f);
        }
        yield return WaitGame(2.5f);
        if (scout) cam.FocusOn(scout.transform.position);
        yield return WaitGame(0.4f);
        Shot("04_explore");
        yield return null; yield return null;

        // Back to an establishing view over the camp, then raid it.
        cam.FocusOn(new Vector3(-6, 0, -6)); cam.SetZoom(40f);
        // SpawnNow starts a raid at once; the 8 s wait lets the raiders approach before the search
        // below.
        RaidDirector.I.SpawnNow();
        yield return WaitGame(8f);
        // Wait until a raider is visible and near the town, not just spawned.
        Unit target = null;
        // Polls up to 25 times, 1 s of game time apart, for the visible enemy closest to the world
        // origin, stopping early once it is within 34 m of the origin. The whole search can
        // therefore take up to 33 s after the spawn.
        for (int i = 0; i < 25; i++)
        {
            target = g.units.Where(u => u.team == Team.Enemy && !u.dead && u.visibleToPlayer)
                            .OrderBy(u => u.transform.position.sqrMagnitude).FirstOrDefault();
            if (target && target.transform.position.magnitude < 34f) break;
            yield return WaitGame(1f);
        }
        // If no raider was ever visible, any living enemy is framed instead, even one under fog.
        if (!target) target = g.units.FirstOrDefault(u => u.team == Team.Enemy && !u.dead);
        if (target)
        {
            // Lerp 0.3 towards the origin puts part of the town in frame: a raider at (40, 0, 0)
            // gives a focus of (28, 0, 0).
            cam.FocusOn(Vector3.Lerp(target.transform.position, Vector3.zero, 0.3f));
            cam.SetZoom(38f);
            Debug.Log($"[AutoShot] raid frame on raider at {target.transform.position} visible={target.visibleToPlayer}");
        }
        g.ClearSelection();
        yield return WaitGame(2.0f);
        Shot("05_raid");
        yield return null; yield return null;

        // A close view of the town centre area with nothing selected.
        cam.FocusOn(new Vector3(0, 0, 3.5f));
        cam.SetZoom(30f);
        g.ClearSelection();
        yield return WaitGame(1.5f);
        Shot("06_close");
        yield return null; yield return null;

        // A working villager, close up.
        var who = vs.Skip(2).FirstOrDefault(v => v && !v.dead && v.state == Unit.State.Gather)
               ?? vs.FirstOrDefault(v => v && !v.dead && v.state == Unit.State.Gather)
               ?? vs.FirstOrDefault(v => v && !v.dead);
        // Same fallback order as the work shot, but the last choice is any living villager, so a
        // dead vs[0] is never framed.
        if (who)
        {
            cam.FocusOn(who.transform.position);
            cam.SetZoom(16f);
        }
        yield return WaitGame(1.2f);
        // Refocused after the wait because the villager may have walked on.
        if (who) cam.FocusOn(who.transform.position);
        yield return WaitGame(0.3f);
        Shot("07_villager");
        yield return null; yield return null;

        // The mikveh sequence runs inside the full tour and also alone under `-mikonly`.
        yield return MikvehShots();

        // The scout may have died during the raid, so its close-up is skipped then.
        if (scout && !scout.dead)
        {
            cam.FocusOn(scout.transform.position); cam.SetZoom(20f);
            yield return WaitGame(0.6f);
            cam.FocusOn(scout.transform.position);
            yield return WaitGame(0.3f);
            Shot("08_scout");
            yield return null; yield return null;
        }

        while (recording) yield return null;
        // Two final frames let the last screenshot be written before the application quits.
        yield return null; yield return null;
        Application.Quit();
    }

    /// <summary>
    /// Waits exactly n rendered frames, whatever the time scale.
    /// </summary>
    IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
    /// <summary>
    /// Counts unscaled frame time, so it keeps running when game time is paused or stretched, which
    /// menus, popups and the codex rely on.
    /// </summary>
    IEnumerator WaitReal(float s)
    {
        float t = 0;
        while (t < s) { t += Time.unscaledDeltaTime; yield return null; }
    }

    /// <summary>
    /// Shot followed by three frames; used by every scenario after UiShots as the standard capture
    /// step.
    /// </summary>
    IEnumerator Snap(string tag) { Shot(tag); yield return null; yield return null; yield return null; }

    /// <summary>
    /// Point on the town ring at the given angle, measured from +x towards +z. RingPt(90) is (0, 0,
    /// Roads.TownR), and RingPt(0) is (Roads.TownR, 0, 0).
    /// </summary>
    static Vector3 RingPt(float deg)
    {
        float a = deg * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Roads.TownR;
    }

    /// <summary>
    /// Inverse of RingPt's angle: a direction (0, 1) gives 90, (−1, 0) gives 180, in the range −180
    /// to 180.
    /// </summary>
    static float AngOf(Vector2 d) => Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;

    /// <summary>Main menu, HUD on the town centre, build menu (also greyed out
    /// and pressed), wall and gate tools, rotated placement, the alarm, the
    /// settings popup and the codex.</summary>
    IEnumerator UiShots()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        // Verbose makes the wall tool log more while the wall and gate shots run.
        WallTool.Verbose = true;
        // Unlock two codex entries and set the chapel task progress so the
        // codex and task screens show mid-chapter content.
        CodexData.Reset();
        // Resetting and then unlocking two entries gives a codex with a known set of pages,
        // independent of earlier saves.
        CodexData.Unlock("charter");
        CodexData.Unlock("bishop");
        PlayerPrefs.SetInt("shum_ch1_task", 2);
        PlayerPrefs.SetInt("shum_ch1_done", 0);
        PlayerPrefs.Save();
        Game.AlarmUsed = false;
        // A few frames let the pref and codex changes reach whatever reads them before the menu
        // opens.
        yield return Frames(4);

        // 1. Main menu.
        MainMenu.Show();
        yield return WaitReal(1.5f);
        yield return Snap("u00_menu");

        // 2. The status panel on a town with garrisoned villagers.
        MainMenu.I.PickForShot(Campaign.StartMode.Continue, 1);
        yield return WaitGame(3.5f);
        // Resources are raised so the build menu shows buttons that can be afforded before the
        // poor state is forced.
        g.res[Res.Wood] += 300; g.res[Res.Stone] += 120;
        var tc = g.buildings.First(b => b.kind == BuildKind.TownCenter && b.team == Team.Player);
        foreach (var v in g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player).Take(3))
            v.CmdGarrison(tc);
        // Waits up to 15 s of game time for the three villagers to be inside the town centre.
        for (int i = 0; i < 30 && tc.garrison.Count < 3; i++) yield return WaitGame(0.5f);
        cam.FocusOn(tc.transform.position); cam.SetZoom(44f);
        g.SelectBuilding(tc);
        yield return WaitGame(1.2f);
        yield return Snap("u01_hud_tc");
        g.ClearSelection();

        // 3. Build menu on desktop: select builders, open Bauen.
        var free = g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player && !u.inside).ToList();
        // Builders are picked only from villagers outside buildings, since garrisoned ones cannot
        // be ordered to build.
        g.Select(free.Take(2).ToList());
        HUD.I.OpenBuildMenu();
        yield return WaitGame(0.8f);
        yield return Snap("u02_build_menu");

        // Too poor: force the greyed buttons and a shortage.
        float w0 = g.res[Res.Wood], s0 = g.res[Res.Stone];
        // The saved amounts are restored after the pressed-button shot, so later shots still have
        // the raised resources.
        g.res[Res.Wood] = 60; g.res[Res.Stone] = 35;
        // SendMessage reaches ForceRebuild by name on the HUD object; renaming that method breaks
        // this call only at run time.
        HUD.I.SendMessage("ForceRebuild");
        yield return WaitGame(0.4f);
        // FindButton may return nothing, in which case the pressed-disabled shot is skipped and
        // the resources are still restored.
        var hb = HUD.I.FindButton("House");
        if (hb)
        {
            // Press the greyed button so the pressed state of a disabled
            // button shows in the screenshot.
            var ped = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left };
            // Enter and down are sent through the event system, as a real pointer would, so the
            // button draws its hover and pressed states.
            UnityEngine.EventSystems.ExecuteEvents.Execute(hb.gameObject, ped,
                UnityEngine.EventSystems.ExecuteEvents.pointerEnterHandler);
            UnityEngine.EventSystems.ExecuteEvents.Execute(hb.gameObject, ped,
                UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
            yield return WaitReal(0.3f);
            yield return Snap("u02b_pressed_disabled");
            // Up and exit are sent afterwards so the button is not left stuck in the pressed state
            // for the later shots.
            UnityEngine.EventSystems.ExecuteEvents.Execute(hb.gameObject, ped,
                UnityEngine.EventSystems.ExecuteEvents.pointerUpHandler);
            UnityEngine.EventSystems.ExecuteEvents.Execute(hb.gameObject, ped,
                UnityEngine.EventSystems.ExecuteEvents.pointerExitHandler);
        }
        g.res[Res.Wood] = w0; g.res[Res.Stone] = s0;

        // 4. Wall planning close up: the line tool drawn on the ring.
        var wt = WallTool.I;
        // The first open gap sets the angle; with no gaps the tool is shown at 50 degrees on the
        // ring.
        float a0 = wt.GapDirs.Count > 0 ? AngOf(wt.GapDirs[0]) : 50f;
        // Focusing at 0.9 of the ring radius places the camera slightly inside the wall line.
        cam.FocusOn(RingPt(a0) * 0.9f); cam.SetZoom(40f);
        yield return WaitGame(1.5f);
        wt.Begin(WallTool.Mode.Wall);
        // The line spans 10.5 degrees either side of the gap, a chord of about 0.36 times the ring
        // radius.
        wt.SetLine(RingPt(a0 - 10.5f), RingPt(a0 + 10.5f));
        yield return WaitGame(0.6f);
        yield return Snap("u03_wall_tool");
        wt.End();

        // 5. Gate mode: the gate snapped onto the palisade ring.
        yield return WaitGame(0.3f);
        // The completed palisade closest to the ring point at 160 degrees is the anchor for the
        // gate.
        var wall = g.buildings.Where(b => b.kind == BuildKind.Palisade && b.complete)
                                .OrderBy(b => Vector3.Distance(b.transform.position, RingPt(160))).FirstOrDefault();
        if (wall)
        {
            wt.Begin(WallTool.Mode.Gate);
            // The camera follows GatePos, where the tool snapped the gate, rather than the
            // palisade's own position.
            wt.SetGateAt(wall.transform.position);
            yield return WaitGame(0.3f);
            cam.FocusOn(wt.GatePos); cam.SetZoom(40f);
            yield return WaitGame(1.0f);
            yield return Snap("u04_gate_ring");
            wt.End();
        }

        // 6. Rotated placement: a house ghost turned 105 deg.
        cam.FocusOn(new Vector3(-10, 0, -14)); cam.SetZoom(36f);
        g.ClearSelection();
        g.Select(free.Take(1).ToList());
        yield return WaitGame(1.0f);
        g.BeginPlacement(BuildKind.House);
        // RotateGhost calls add up: 90 plus 15 gives the 105 degrees of this shot.
        g.RotateGhost(90f);
        g.RotateGhost(15f);
        yield return WaitGame(0.6f);
        yield return Snap("u05_place_rotate");
        g.CancelPlacement();
        g.ClearSelection();

        // 7. The alarm button in its rung state.
        RaidDirector.I.SpawnWave(3, "Raiders on the west road!");
        yield return WaitGame(1.0f);
        // The town centre is selected after ringing so the alarm button in its panel shows the
        // rung state.
        g.RingAlarm();
        g.SelectBuilding(tc);
        cam.FocusOn(tc.transform.position);
        yield return WaitGame(1.0f);
        yield return Snap("u06_alarm");
        g.ClearSelection();

        // 8. The settings popup, and the Sefer open on the charter.
        HUD.I.SendMessage("ToggleSettings");
        yield return WaitReal(0.5f);
        yield return Snap("u07_settings");
        HUD.I.SendMessage("ToggleSettings");
        // The codex opens on a page unlocked at the start of UiShots.
        CodexUI.I.Open("charter");
        yield return WaitReal(0.6f);
        yield return Snap("u08_sefer");
        CodexUI.I.Close();

        Debug.Log("[UiShots] done");
    }

    /// <summary>Chapter 1 walls: close every gap with the line tool, a
    /// rotated ghost, a villager through a gate, raiders at the shut gate,
    /// and gate mode on the ring.</summary>
    IEnumerator WallShots()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        WallTool.Verbose = true;
        CodexData.Reset();
        // Deleting the task keys makes chapter 1 start from its first task.
        PlayerPrefs.DeleteKey("shum_ch1_task");
        PlayerPrefs.DeleteKey("shum_ch1_done");
        yield return Frames(3);

        // A new chapter 1 game; the two DebugComplete calls with waits between them move it past
        // its opening steps.
        Campaign.Begin(Campaign.StartMode.New, 1);
        yield return WaitGame(1.0f);
        Campaign.I.DebugComplete();    // skip title -> started
        yield return WaitGame(0.5f);
        Campaign.I.DebugComplete();
        yield return WaitGame(3.5f);
        // Generous wood and stone so every wall plan can be paid for.
        g.res[Res.Wood] += 900; g.res[Res.Stone] += 300;

        var wt = WallTool.I;
        Debug.Log($"[Walls] gaps={wt.GapDirs.Count} open={wt.GapsOpen}");
        var vs = g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player).ToList();
        // Picks the gap whose angle is nearest 50 degrees; DeltaAngle wraps, so a gap at 350
        // counts as 60 away. First throws when there are no gaps, so the scene needs at least one.
        float n = wt.GapDirs.Select(AngOf).OrderBy(a => Mathf.Abs(Mathf.DeltaAngle(a, 50f))).First();
        // gc is the ring point of that gap, used again for the finished-wall shot.
        var gc = RingPt(n);
        cam.FocusOn(gc * 0.9f); cam.SetZoom(40f);
        g.Select(vs.Take(3).ToList()); yield return WaitGame(2.5f);

        // Close the north gap with the line tool, exactly as a player would.
        wt.Begin(WallTool.Mode.Wall);
        // Same ±10.5 degree line as a player drag across the gap.
        wt.SetLine(RingPt(n - 10.5f), RingPt(n + 10.5f));
        yield return WaitGame(0.6f);
        Debug.Log("[Walls] plan: " + wt.Summary());
        yield return Snap("w1_wall_drag");
        // Confirm turns the drawn plan into blueprints; the five seconds after it give builders
        // time to start.
        wt.Confirm();
        yield return WaitGame(5f);                     // blueprints placed
        yield return Snap("w1b_wall_building");        // walls rising

        // Close the other gaps the same way.
        foreach (var d in wt.GapDirs.ToList())
        {
            // GapDirs is copied with ToList before the loop, so changes to the list while gaps are
            // confirmed do not affect the iteration.
            float deg = AngOf(d);
            // The gap already closed above is skipped; angles within one degree count as the same
            // gap.
            if (Mathf.Abs(Mathf.DeltaAngle(deg, n)) < 1f) continue;
            wt.Begin(WallTool.Mode.Wall);
            wt.SetLine(RingPt(deg - 10.5f), RingPt(deg + 10.5f));
            // If the wide line hits something, the plan is redrawn at ±5.2 degrees, about half the
            // length.
            if (wt.PlanBlocked > 0) wt.SetLine(RingPt(deg - 5.2f), RingPt(deg + 5.2f));
            Debug.Log($"[Walls] gap {deg:0} plan: " + wt.Summary());
            wt.Confirm();
            yield return WaitGame(0.3f);
        }
        yield return WaitGame(1f);
        // Every unfinished palisade and gate gets 1000 progress, which the shot relies on to show
        // the ring complete.
        foreach (var w in g.buildings.Where(b => !b.complete && (b.kind == BuildKind.Palisade || b.kind == BuildKind.Gate)).ToList())
            w.AddProgress(1000);       // builders "finish" them for the shot
        yield return WaitGame(3f);
        // Logs the gap and building counts and the campaign's task number, shown counting from 1.
        Debug.Log($"[Walls] after closing: open={wt.GapsOpen} building={wt.WallsBuilding} gates={wt.GatesDone} task={Campaign.I.Index + 1}");
        cam.FocusOn(gc * 0.9f);
        yield return WaitGame(2f);
        yield return Snap("w1c_wall_done");

        // Rotated placement: a house ghost turned 120 deg.
        cam.FocusOn(new Vector3(-10, 0, -14)); cam.SetZoom(34f);
        g.Select(vs.Take(1).ToList());
        yield return WaitGame(2f);
        g.BeginPlacement(BuildKind.House);
        g.RotateGhost(90f); g.RotateGhost(15f); g.RotateGhost(15f);   // 120 deg
        yield return WaitGame(0.6f);
        yield return Snap("w2_rotated_ghost");
        g.CancelPlacement();
        g.ClearSelection();

        // A villager walks out through the southmost gate, then raiders try it.
        var gate = g.buildings.Where(b => b.kind == BuildKind.Gate).OrderBy(b => b.transform.position.z).FirstOrDefault();
        // The southmost gate, the one with the lowest z, is used; without any gate this whole part
        // is skipped.
        if (gate)
        {
            var gp = gate.transform.position;
            // outDir points from the world origin through the gate on the ground plane, so adding
            // it moves outward across the ring.
            var outDir = new Vector3(gp.x, 0, gp.z).normalized;
            cam.FocusOn(gp - outDir * 2f); cam.SetZoom(30f);
            var v = vs[3];
            // Warp puts the villager 9 m inside the gate without walking, then the move order
            // sends him 14 m beyond it.
            v.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(gp - outDir * 9f);
            v.CmdMove(gp + outDir * 14f);
            var gt = gate.GetComponent<Gate>();
            float w = 0f;
            // Polls every 0.2 s for up to 20 s of game time until the gate is open and the
            // villager is within 3.5 m of it.
            while (w < 20f && (!gt.IsOpen || Vector3.Distance(v.transform.position, gp) >= 3.5f))
            {
                w += 0.2f;
                yield return WaitGame(0.2f);
            }
            Debug.Log($"[Walls] villager at gate: dist={Vector3.Distance(v.transform.position, gp):0.0} open={gt.IsOpen} navClosed={gt.NavClosed} t={w:0.0}");
            yield return Snap("w3_gate_open_villager");
            yield return WaitGame(4f);
            Debug.Log($"[Walls] villager passed: r={new Vector3(v.transform.position.x, 0, v.transform.position.z).magnitude:0.0} (ring 46)");
            // The villager is brought back 10 m inside before raiders appear.
            v.CmdMove(gp - outDir * 10f);
            yield return WaitGame(5f);
            g.RingAlarm();
            // Four raiders 26 m outside the gate, 1.5 m apart along x, with z alternating between
            // 0 and 1.
            for (int i = 0; i < 4; i++)
                g.SpawnUnit(UnitKind.Raider, gp + outDir * 26f + new Vector3(i * 1.5f, 0, i % 2), Team.Enemy);
            cam.FocusOn(gp + outDir * 3f); cam.SetZoom(34f);
            yield return WaitGame(12f);
            var raiders = g.units.Where(u => u.team == Team.Enemy && !u.dead).ToList();
            // A raider counts as inside when its distance from the origin on the ground plane is
            // under 44.
            int inside = raiders.Count(r => new Vector3(r.transform.position.x, 0, r.transform.position.z).magnitude < 44f);
            Debug.Log($"[Walls] raiders: n={raiders.Count} inside={inside} gateHp={gate.hp:0}/{gate.maxHp:0} navClosed={gt.NavClosed} open={gt.IsOpen}");
            yield return Snap("w4_gate_shut_raiders");
            yield return WaitGame(8f);
            raiders = g.units.Where(u => u.team == Team.Enemy && !u.dead).ToList();
            inside = raiders.Count(r => new Vector3(r.transform.position.x, 0, r.transform.position.z).magnitude < 44f);
            // The gate may have been destroyed by now, so its hp is read only if it still exists,
            // else −1 is logged.
            Debug.Log($"[Walls] raiders +8s: inside={inside} gateHp={(gate ? gate.hp : -1f):0}");
        }

        // Gate mode on the ring.
        cam.FocusOn(RingPt(150f) * 0.92f); cam.SetZoom(40f);
        yield return WaitGame(1.5f);
        // Gate mode placed at 150 degrees on the ring, then framed from the tool's snapped
        // position.
        wt.Begin(WallTool.Mode.Gate);
        wt.SetGateAt(RingPt(150f));
        yield return WaitGame(0.3f);
        cam.FocusOn(wt.GatePos);
        yield return WaitGame(0.8f);
        yield return Snap("w5_gate_mode");
        wt.End();
    }

    /// <summary>Three zoom heights over a row of fresh buildings, then a mid
    /// view over the town.</summary>
    IEnumerator ZoomShots()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        // Eight building kinds placed as finished buildings in two rows of four.
        var defs = new[] {
            BuildKind.House, BuildKind.House, BuildKind.StoneHouse, BuildKind.Granary,
            BuildKind.Mill, BuildKind.Mikveh, BuildKind.Tower, BuildKind.House,
        };
        var anchor = new Vector3(-6, 0, -22);
        var placed = new System.Collections.Generic.List<Vector3>();
        for (int i = 0; i < defs.Length; i++)
        {
            // Columns sit at −19.5, −6.5, 6.5 and 19.5 m from the anchor and rows at 0 and −14 m.
            // For i = 5 the target is the anchor plus (−6.5, 0, −14), which is (−12.5, 0, −36);
            // FindBuildSpot then moves it to a free site.
            var pos = g.FindBuildSpot(defs[i], anchor + new Vector3((i % 4 - 1.5f) * 13f, 0, -(i / 4) * 14f));
            g.PlaceBuilding(defs[i], pos, 180f, true, Team.Player);
            placed.Add(pos);
        }
        yield return WaitGame(1.0f);
        // All three zoom heights are taken over the first building's spot, so the only change
        // between them is the height.
        var focus = placed[0];
        Debug.Log("[Zoom] placed " + string.Join(" ", placed));

        // Heights 15, 45 and 110 for close, mid and far.
        foreach (var (h, tag) in new[] { (15f, "z1_close"), (45f, "z2_mid"), (110f, "z3_far") })
        {
            cam.FocusOn(focus); cam.SetZoom(h);
            yield return WaitGame(2.5f);
            yield return Snap(tag);
        }
        // A last view over the origin at height 70.
        cam.FocusOn(new Vector3(0, 0, 0)); cam.SetZoom(70f);
        yield return WaitGame(2.5f);
        yield return Snap("z4_town_mid");
    }

    /// <summary>Chapter 1 from the menu: cinematic, quest card, the first
    /// houses, the codex, the robbers and the alarm, and the chapter card.</summary>
    IEnumerator StoryShots()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        CodexData.Reset();
        PlayerPrefs.DeleteKey("shum_ch1_task");
        PlayerPrefs.DeleteKey("shum_ch1_done");
        // Clearing the alarm flag and chapter prefs makes the story start as a first play.
        Game.AlarmUsed = false;
        yield return Frames(4);
        MainMenu.Show();
        yield return WaitReal(1.2f);
        yield return Snap("s00_menu");
        // PickForShot starts a new chapter 1 the way the menu would, which plays the opening
        // cinematic.
        MainMenu.I.PickForShot(Campaign.StartMode.New, 1);
        yield return Frames(2);

        // Each pair is a cinematic time and a tag. The loop waits until the cinematic reaches that
        // time, and if it ends early the remaining tags are skipped rather than captured.
        foreach (var (tt, tag) in new[] {
            (3.2f, "s01_cine_title"), (10.5f, "s02_cine_journey"), (22.5f, "s03_cine_charter"),
            (31.5f, "s04_cine_rights"), (45f, "s05_cine_quarter") })
        {
            while (Cinematic.Playing && Cinematic.I.T < tt) yield return null;
            if (Cinematic.Playing) yield return Snap(tag);
        }
        // Finish ends a cinematic that is still running after the last tag, so the game scenes
        // follow.
        if (Cinematic.Playing) Cinematic.I.Finish();
        yield return WaitGame(2f);

        var camp = Campaign.I;
        cam.FocusOn(new Vector3(-4, 0, -6));
        cam.SetZoom(40f);
        yield return WaitGame(3.2f);
        yield return Snap("s06_quest_card");
        var vs = g.units.Where(u => u.kind == UnitKind.Villager).ToList();
        // The first two villagers each build a house near z −18, 11 m apart. vs[0] and vs[1] must
        // exist.
        for (int i = 0; i < 2; i++)
        {
            var p = g.FindBuildSpot(BuildKind.House, new Vector3(-6 + i * 11, 0, -18));
            var b = g.PlaceBuilding(BuildKind.House, p, 180f, false, Team.Player);
            vs[i].CmdBuild(b);
        }
        yield return WaitGame(1.0f);
        // Finishing the houses at once gives the completed-task card for the next shot.
        foreach (var house in g.buildings.Where(b => !b.complete && b.kind == BuildKind.House).ToList())
            house.AddProgress(1000);                   // builders "finish" them for the shot
        yield return WaitGame(0.4f);
        yield return Snap("s07_task_complete");
        yield return WaitGame(1.5f);
        yield return Snap("s07b_next_task");

        // Walk the remaining chapter-1 objectives, bounded.
        for (int i = 0; i < 7 && camp.Index < Campaign.RobberIdx; i++)
        { camp.DebugComplete(); yield return WaitGame(0.3f); }
        // After reaching the robber task, two codex pages are captured with real-time waits.
        yield return WaitGame(0.8f);
        CodexUI.I.Open("mikveh");
        yield return WaitReal(0.6f);
        yield return Snap("s08_codex_mikveh");
        CodexUI.I.Open("charter");
        yield return WaitReal(0.6f);
        yield return Snap("s08b_codex_charter");
        CodexUI.I.Close();

        // More villagers out at work before the robbers come.
        yield return WaitGame(0.5f);
        // Eight extra villagers spaced 4 m apart from x −14 to 14, alternating wood and grain, so
        // the town looks busy when the robbers come.
        for (int i = 0; i < 8; i++)
        {
            var w = g.SpawnUnit(UnitKind.Villager, new Vector3(-14 + i * 4, 0, -12), Team.Player);
            var n = g.NearestNode(w.transform.position, i % 2 == 0 ? Res.Wood : Res.Grain, 120f);
            if (n) w.CmdGather(n);
        }
        yield return WaitGame(16f);
        cam.FocusOn(new Vector3(-6, 0, -4)); cam.SetZoom(46f);
        yield return WaitGame(1f);
        yield return Snap("s09_robbers_task");

        g.RingAlarm();
        // Waits up to 40 s of game time while any villager is still walking to shelter, in the
        // Garrison state but not yet inside.
        for (int i = 0; i < 80 && g.units.Any(u => u.team == Team.Player && u.kind == UnitKind.Villager &&
                                                   !u.dead && u.state == Unit.State.Garrison && !u.inside); i++)
            yield return WaitGame(0.5f);
        // The counts compare villagers inside against total shelter capacity, and the log lists
        // each building that holds anyone.
        int total = g.units.Count(u => u.team == Team.Player && u.kind == UnitKind.Villager && !u.dead);
        int sheltered = g.units.Count(u => u.team == Team.Player && u.kind == UnitKind.Villager && !u.dead && u.inside);
        int idleOut = g.units.Count(u => u.team == Team.Player && u.kind == UnitKind.Villager && !u.dead && !u.inside && u.state == Unit.State.Idle);
        int capacity = g.buildings.Where(b => b.CanGarrison).Sum(b => b.GarrisonCap);
        Debug.Log($"[AlarmCheck] villagers={total} inside={sheltered} idleOutside={idleOut} capacity={capacity} :: "
                  + string.Join(", ", g.buildings.Where(b => b.garrison.Count > 0)
                                                 .Select(b => b.def.shortName + " " + b.garrison.Count + "/" + b.GarrisonCap)));
        yield return Snap("s10_alarm_sheltered");
        // Every enemy is killed so the robber task can complete.
        foreach (var e in g.units.Where(u => u.team == Team.Enemy).ToList()) e.Damage(999f, null);

        float guard = 0f;
        // Waits up to 15 s of real time for the campaign to report done, then up to 200 frames for
        // the chapter card.
        while (!camp.Done && guard < 15f) { guard += 0.5f; yield return WaitReal(0.5f); }
        for (int i = 0; i < 200 && !Campaign.CardShown; i++) yield return null;
        yield return Frames(8);
        yield return Snap("s11_chapter_complete");
    }

    /// <summary>Raid, alarm and garrison: villagers shelter in the town
    /// centre, then the towers are manned and fire on a second wave, and the
    /// all-clear sends everyone back out.</summary>
    IEnumerator GarrisonShots(System.Collections.Generic.List<Unit> vs)
    {
        var g = Game.I; var cam = CameraRig.I;
        var tc = g.buildings.First(b => b.kind == BuildKind.TownCenter);
        // Towers are ordered by x so the villagers fill them from west to east.
        var towers = g.buildings.Where(b => b.kind == BuildKind.Tower).OrderBy(b => b.transform.position.x).ToList();
        foreach (var v in vs)
        {
            // Villagers at even indexes take wood, odd ones grain; IndexOf finds each villager's
            // place in the list passed in.
            var n = g.NearestNode(v.transform.position, vs.IndexOf(v) % 2 == 0 ? Res.Wood : Res.Grain, 120f);
            if (n) v.CmdGather(n);
        }
        g.ClearSelection();
        yield return WaitGame(5f);
        // Six more villagers 4 m apart in front of the town centre, alternating grain and stone.
        for (int i = 0; i < 6; i++)
        {
            var v = g.SpawnUnit(UnitKind.Villager, tc.transform.position + new Vector3(-12 + i * 4, 0, -14), Team.Player);
            var n = g.NearestNode(v.transform.position, i % 2 == 0 ? Res.Grain : Res.Stone, 120f);
            if (n) v.CmdGather(n);
        }
        yield return WaitGame(4f);
        // Four raiders appear 44 m west of the town centre, each placed randomly within 3 m of
        // that point.
        var c = tc.transform.position + new Vector3(-44, 0, 4);
        for (int i = 0; i < 4; i++)
            g.SpawnUnit(UnitKind.Raider, c + new Vector3(Random.Range(-3f, 3f), 0, Random.Range(-3f, 3f)), Team.Enemy);
        cam.FocusOn(tc.transform.position + new Vector3(-6, 0, -4)); cam.SetZoom(44f);
        yield return WaitGame(1.2f);
        g.Toast("Ring the alarm to shelter your villagers");
        yield return WaitGame(0.4f);
        Shot("00_raid_hint");
        yield return null; yield return null;
        // Ringing the alarm and selecting the town centre shows the rung alarm in its panel.
        g.RingAlarm();
        g.SelectBuilding(tc);
        yield return WaitGame(2.2f);
        Shot("01_alarm");
        yield return null; yield return null;
        // Waits up to 15 s of game time for villagers still walking to shelter.
        for (int w = 0; w < 30 && g.units.Any(u => u.team == Team.Player && u.kind == UnitKind.Villager &&
                                                   !u.dead && u.state == Unit.State.Garrison && !u.inside); w++)
            yield return WaitGame(0.5f);
        g.SelectBuilding(tc);
        cam.FocusOn(tc.transform.position + new Vector3(0, 0, -2)); cam.SetZoom(36f);
        yield return WaitGame(1.2f);
        Shot("02_garrison_plate");
        yield return null; yield return null;
        Debug.Log($"[AutoShot] garrison: TC {tc.garrison.Count}/{tc.GarrisonCap}; total inside {g.Garrisoned}; buildings "
                  + string.Join(", ", g.buildings.Where(b => b.garrison.Count > 0).Select(b => b.def.name + " " + b.garrison.Count)));

        // Move the sheltered villagers into the towers.
        var held = g.buildings.SelectMany(b => b.garrison).ToList();
        // held is collected before emptying, so the same villagers can be moved. ToArray copies
        // the building list so the loop sees a fixed set.
        foreach (var b in g.buildings.ToArray()) b.ExitAll(false);
        int k = 0;
        // Up to five villagers enter each tower in x order; with nine held and two towers, the
        // first gets five and the second four.
        foreach (var t in towers)
            for (int j = 0; j < 5 && k < held.Count; j++) t.Enter(held[k++]);
        // The first wave is removed so the tower shots show only the second.
        foreach (var e in g.units.Where(u => u.team == Team.Enemy).ToList()) e.Damage(999f, null);

        // A second wave in front of the towers.
        var mid = towers.Count > 0
            ? towers.Aggregate(Vector3.zero, (a, t) => a + t.transform.position) / towers.Count
            : new Vector3(0, 0, -46);
        // Seven raiders 17 m south of the towers' average position, spread ±8 m in x and ±3 m in
        // z. With no towers the average is replaced by (0, 0, −46).
        for (int i = 0; i < 7; i++)
            g.SpawnUnit(UnitKind.Raider, mid + new Vector3(Random.Range(-8f, 8f), 0, -17f + Random.Range(-3f, 3f)), Team.Enemy);
        cam.FocusOn(mid + new Vector3(0, 0, -8)); cam.SetZoom(38f);
        if (towers.Count > 0) g.SelectBuilding(towers[0]);
        yield return WaitGame(2f);
        // Four captures 0.35 s apart catch arrows at different points of flight.
        for (int i = 0; i < 4; i++)
        {
            Shot($"03_towers_fire_{i}");
            yield return null; yield return null;
            yield return WaitGame(0.35f);
        }
        Debug.Log("[AutoShot] towers: " + string.Join(", ", towers.Select(t => $"{t.garrison.Count}/{t.GarrisonCap} bonus {t.BonusArrows}")));
        yield return WaitGame(6f);
        foreach (var e in g.units.Where(u => u.team == Team.Enemy).ToList()) e.Damage(999f, null);
        // The alarm flag is set directly before AllClear is called, whatever its state after the
        // fighting.
        g.alarm = true;
        g.AllClear();
        g.ClearSelection();
        cam.FocusOn(tc.transform.position + new Vector3(-4, 0, -6)); cam.SetZoom(44f);
        yield return WaitGame(2.5f);
        Shot("04_allclear");
        yield return null; yield return null; yield return null;
    }

    /// <summary>The mikveh placed in town, filmed wide, close and selected.
    /// `-mikx`/`-mikz` move the spot.</summary>
    IEnumerator MikvehShots()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        // `-mikx` and `-mikz` override the default target (18, 0, −10); FindBuildSpot then moves
        // it to a legal site.
        var mikx = Arg("-mikx") != null
            ? float.Parse(Arg("-mikx"), System.Globalization.CultureInfo.InvariantCulture) : 18f;
        var mikz = Arg("-mikz") != null
            ? float.Parse(Arg("-mikz"), System.Globalization.CultureInfo.InvariantCulture) : -10f;
        // Placed as a finished building. If placement fails, the wide and close shots still run at
        // the spot and the selected shot is skipped.
        var mp = g.FindBuildSpot(BuildKind.Mikveh, new Vector3(mikx, 0, mikz));
        var mb = g.PlaceBuilding(BuildKind.Mikveh, mp, 180f, true, Team.Player);
        g.ClearSelection();
        Debug.Log($"[AutoShot] mikveh at {mp} ok={mb != null}");
        // The town view lies 45 percent of the way from the mikveh to (15.5, 0, 3), moved by (−2,
        // 0, −1). A spot at (18, 0, −10) gives a focus of about (14.9, 0, −5.2).
        cam.FocusOn(Vector3.Lerp(mp, new Vector3(15.5f, 0, 3), 0.45f) + new Vector3(-2, 0, -1));
        cam.SetZoom(34f);
        yield return WaitGame(1.5f);
        Shot("09_mikveh_town");
        yield return null; yield return null;
        cam.FocusOn(mp + new Vector3(0, 0, -2.5f));
        cam.SetZoom(19f);
        yield return WaitGame(1.5f);
        Shot("10_mikveh_close");
        yield return null; yield return null;
        // The selected shot needs the building itself.
        if (mb)
        {
            cam.SetZoom(34f);
            g.SelectBuilding(mb);
            yield return WaitGame(1f);
            Shot("11_mikveh_selected");
            yield return null; yield return null;
            g.ClearSelection();
        }
    }

    /// <summary>Walks the tutorial step by step, acting for the player and
    /// capturing each card.</summary>
    IEnumerator TutShots()
    {
        var g = Game.I;
        yield return WaitGame(0.5f);
        var tut = Tutorial.I;
        if (!tut) { Debug.LogError("[AutoShot] no tutorial"); yield break; }
        var vs = g.units.Where(u => u.kind == UnitKind.Villager).ToList();
        var scout = g.units.FirstOrDefault(u => u.kind == UnitKind.Scout);
        var tc = g.buildings.FirstOrDefault(b => b.kind == BuildKind.TownCenter);
        // The loop stops when the tutorial ends or after 20 steps, whichever comes first.
        int guard = 0;
        while (Tutorial.Active && guard++ < 20)
        {
            // The step index is read before acting, so the card shot is named after the step it
            // shows.
            int s = tut.StepIndex;
            yield return WaitGame(0.8f);
            Shot($"tut_{s:00}");
            yield return null; yield return null;
            // Each case does what that tutorial step asks of the player, assuming the steps come
            // in this order. Indexes above 9 only wait.
            switch (s)
            {
                case 0:
                    g.Select(new List<Unit> { vs[0] });
                    break;
                case 1:
                    vs[0].CmdGather(g.NearestNode(vs[0].transform.position, Res.Wood, 80f));
                    break;
                case 2:
                    g.Select(new List<Unit> { vs[1] });
                    yield return null;
                    HUD.I.OpenBuildMenu();
                    break;
                case 3:
                {
                    // The ghost is pointed at a free house site so the placement step shows a
                    // valid ghost.
                    g.BeginPlacement(BuildKind.House);
                    yield return null;
                    var spot = g.FindBuildSpot(BuildKind.House, new Vector3(-5, 0, -20));
                    g.ghostPointer = Camera.main.WorldToScreenPoint(spot);
                    break;
                }
                case 4:
                {
                    g.CancelPlacement();
                    // The house is placed, paid for and built through code, because the tutorial's
                    // own placement was cancelled first.
                    var b = g.PlaceBuilding(BuildKind.House, g.FindBuildSpot(BuildKind.House, new Vector3(-5, 0, -20)), 180f, false, Team.Player);
                    g.Spend(b.def.cost);
                    vs[1].CmdBuild(b);
                    break;
                }
                case 5:
                    g.Select(new List<Unit> { scout });
                    break;
                case 6:
                    scout.CmdExplore();
                    break;
                case 7:
                    g.SelectBuilding(tc);
                    break;
                case 8:
                    tc.Train(UnitKind.Villager);
                    break;
                case 9:
                {
                    float t0 = g.gameTime;
                    // Waits up to 60 s of game time for a visible raider, then captures it and
                    // kills every enemy.
                    while (!g.units.Any(u => u.team == Team.Enemy && !u.dead && u.visibleToPlayer) && g.gameTime - t0 < 60f)
                        yield return null;
                    yield return WaitGame(3f);
                    Shot("tut_09b_raid");
                    yield return null; yield return null;
                    // The 21 s wait afterwards gives the tutorial time to notice the raid is over.
                    foreach (var e in g.units.Where(u => u.team == Team.Enemy).ToList()) e.Damage(9999f, null);
                    yield return WaitGame(21f);
                    break;
                }
                default:
                    yield return WaitGame(6f);
                    break;
            }
            // Waits up to 8 s of frame time for the tutorial to move past step s. If the step
            // never changes, the loop captures the same step again.
            float tw = 0f;
            while (Tutorial.Active && tut.StepIndex == s && tw < 8f)
            {
                tw += Time.deltaTime;
                yield return null;
            }
        }
        yield return WaitGame(0.5f);
        Shot("tut_end");
        yield return null; yield return null;
    }

    /// <summary>Chapter 2: build menu, menu, the arrival cinematic, the
    /// learning house, codex pages, save and restore, then the escort.</summary>
    IEnumerator Ch2Shots()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        // Chapter 2 is unlocked and its save and task prefs cleared, while chapter 1 is marked
        // done, so the run starts chapter 2 fresh.
        Campaign.UnlockSpeyer();
        TownSave.Clear(2);
        PlayerPrefs.DeleteKey("shum_ch2_task");
        PlayerPrefs.DeleteKey("shum_ch2_done");
        PlayerPrefs.DeleteKey("shum_ch2_prog");
        PlayerPrefs.DeleteKey("shum_ch2_learn");
        PlayerPrefs.SetInt("shum_ch1_done", 1);
        PlayerPrefs.DeleteKey("shum_ch1_task");
        PlayerPrefs.Save();
        // Six frames let the pref changes settle before anything reads them.
        yield return Frames(6);
        // The build menu is captured once on the current map before the menu starts chapter 2.
        g.res[Res.Wood] += 400; g.res[Res.Stone] += 200; g.res[Res.Silver] += 200; g.res[Res.Grain] += 80;
        var vs = g.units.Where(u => u && !u.dead && u.kind == UnitKind.Villager && u.team == Team.Player).ToList();
        if (vs.Count > 0)
        {
            g.Select(vs.Take(2).ToList());
            HUD.I.OpenBuildMenu();
            yield return WaitGame(1f);
            yield return Snap("build_menu");
            g.ClearSelection();
        }
        MainMenu.Show();
        yield return WaitReal(1.3f);
        yield return Snap("menu_ch2");
        // Picking chapter 2 loads its map, which replaces the game objects found so far.
        MainMenu.I.PickForShot(Campaign.StartMode.New, 2);
        float wait = 0f;
        // Waits up to 20 s of real time for a Game to exist and the map to report Worms.
        while ((Game.I == null || !Roads.Worms) && wait < 20f)
        {
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        // g and cam are fetched again because the loaded scene has new instances.
        g = Game.I;
        cam = CameraRig.I;
        Debug.Log($"[Ch2Shots] arrived Worms={Roads.Worms} cine={Cinematic.Playing} campaign={Campaign.I != null}");
        wait = 0f;
        // The cinematic may start a few frames after the load, so the loop waits up to 8 s of real
        // time for it.
        while (!Cinematic.Playing && wait < 8f)
        {
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        // Same cinematic pattern as the story: wait for each time, capture while it still plays.
        foreach (var (tt, tag) in new[] { (3.2f, "cine_title"), (10.5f, "cine_rhine"), (37f, "cine_shul") })
        {
            while (Cinematic.Playing && Cinematic.I && Cinematic.I.T < tt) yield return null;
            if (Cinematic.Playing) yield return Snap(tag);
        }
        if (Cinematic.Playing) Cinematic.I.Finish();
        yield return WaitGame(2.2f);
        // The opening view, the task shot and the landing are captured by SnapWormsOpening.
        yield return SnapWormsOpening();

        g.res[Res.Wood] += 400; g.res[Res.Stone] += 200; g.res[Res.Silver] += 200;
        vs = g.units.Where(u => u && !u.dead && u.kind == UnitKind.Villager && u.team == Team.Player && !u.inside).ToList();
        if (vs.Count > 0)
        {
            g.Select(vs.Take(2).ToList());
            HUD.I.OpenBuildMenu();
            yield return WaitGame(0.9f);
            yield return Snap("build_menu_worms");
            g.ClearSelection();
        }

        // The learning house is placed finished at the campaign's site, turned to 175 degrees.
        var site = g.FindBuildSpot(BuildKind.BeisMedrash, Campaign.BeisMedrashSite);
        var bm = g.PlaceBuilding(BuildKind.BeisMedrash, site, 175f, true, Team.Player);
        if (bm)
        {
            if (cam) { cam.FocusOn(bm.transform.position); cam.SetZoom(34f); }
            // Up to four villagers who were outside buildings are sent into it.
            foreach (var v in vs.Take(4)) v.CmdGarrison(bm);
            // Waits up to 16 s of game time for three learners.
            for (int i = 0; i < 40 && bm.LearnerCount < 3; i++) yield return WaitGame(0.4f);
            // Learning is raised to at least 80 and never lowered, so a higher value from play is
            // kept.
            Building.Learning = Mathf.Max(Building.Learning, 80f);
            g.SelectBuilding(bm);
            yield return WaitGame(1f);
            yield return Snap("learning");
        }

        // Six codex keys are unlocked so the two pages shown have their links available.
        foreach (var key in new[] { "worms_shul", "rashi", "yaakov", "rashi_chapel", "gershom_takanos", "kalonymus" })
            CodexData.Unlock(key);
        // Ensure is called before Open because on the new map the codex UI may not exist yet.
        CodexUI.Ensure();
        CodexUI.I.Open("rashi_chapel");
        yield return WaitReal(0.8f);
        yield return Snap("sefer_chapel");
        CodexUI.I.Open("worms_shul");
        yield return WaitReal(0.7f);
        yield return Snap("sefer_shul");
        CodexUI.I.Close();

        // Save with an extra house, remove it, and load it back.
        yield return WaitGame(0.4f);
        // An extra finished house near (−6, 0, 12) gives the save something visible to restore.
        var hp = g.FindBuildSpot(BuildKind.House, new Vector3(-6, 0, 12));
        var extra = g.PlaceBuilding(BuildKind.House, hp, 180f, true, Team.Player);
        // The save is taken with the house present; LastBuildings reports how many buildings it
        // stored.
        TownSave.Save(2);
        if (cam) { cam.FocusOn(hp); cam.SetZoom(36f); }
        yield return WaitGame(0.7f);
        yield return Snap("save_before");
        int saved = TownSave.LastBuildings;
        // The house is removed from the building list and its extra objects and game object are
        // destroyed, so only the load can bring it back.
        if (extra)
        {
            g.buildings.Remove(extra);
            foreach (var x in extra.extras)
                if (x) Object.Destroy(x);
            Object.Destroy(extra.gameObject);
        }
        yield return WaitGame(0.4f);
        // The log compares saved with the player's building count after loading.
        bool ok = TownSave.Load(2);
        yield return WaitGame(1f);
        if (cam) { cam.FocusOn(hp); cam.SetZoom(36f); }
        yield return Snap("save_restored");
        Debug.Log($"[Ch2Shots] save/restore ok={ok} saved={saved} now={g.buildings.Count(b => b && b.team == Team.Player)}");

        yield return PlayEscort("ch2");
        yield return WaitReal(1.5f);
        yield return Frames(8);
    }

    IEnumerator EscortShots()
    {
        Campaign.UnlockSpeyer();
        TownSave.Clear(2);
        // Same load wait as Ch2Shots, with up to 25 s of real time.
        float wait = 0f;
        while ((Game.I == null || !Roads.Worms) && wait < 25f)
        {
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        wait = 0f;
        // The cinematic is finished repeatedly for up to 4 s of real time, until it reports that
        // it has stopped.
        while (Cinematic.Playing && wait < 4f)
        {
            if (Cinematic.I) Cinematic.I.Finish();
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        yield return WaitGame(1.2f);
        yield return SnapWormsOpening();
        yield return PlayEscort("escort");
        yield return WaitReal(1.5f);
        yield return Frames(8);
    }

    /// <summary>
    /// Ch2OpenShots is EscortShots without the escort: it waits for the chapter 2 map, skips the
    /// cinematic and captures only the opening views.
    /// </summary>
    IEnumerator Ch2OpenShots()
    {
        Campaign.UnlockSpeyer();
        TownSave.Clear(2);
        float wait = 0f;
        while ((Game.I == null || !Roads.Worms) && wait < 25f)
        {
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        wait = 0f;
        while (Cinematic.Playing && wait < 4f)
        {
            if (Cinematic.I) Cinematic.I.Finish();
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        yield return WaitGame(1f);
        yield return SnapWormsOpening();
        yield return WaitReal(1.5f);
        yield return Frames(8);
    }

    /// <summary>
    /// Logs the camera rig's distance, focus and field of view. −1, "?" and 0 stand in for each
    /// value when the rig or its camera is missing.
    /// </summary>
    void LogCam(string tag)
    {
        var rig = CameraRig.I;
        var c = rig ? rig.GetComponent<Camera>() : null;
        Debug.Log($"[AutoShot] {tag} dist={(rig ? rig.distance : -1f):0.0} focus={(rig ? rig.focus.ToString() : "?")} fov={(c ? c.fieldOfView : 0f):0.0} worms={Roads.Worms}");
    }

    /// <summary>
    /// OpenWorms sets the chapter 2 opening view. The two snaps back to back give the same frame
    /// under two names, the second showing the task.
    /// </summary>
    IEnumerator SnapWormsOpening()
    {
        var cam = CameraRig.I;
        if (cam) cam.OpenWorms();
        yield return WaitGame(1f);
        LogCam("worms_open");
        yield return Snap("worms_open");
        yield return Snap("worms_task");
        // The landing is kept revealed with a 28 m radius so fog does not hide it in the close
        // view.
        if (Fog.I) Fog.I.KeepRevealed(Roads.Landing, 28f);
        if (cam) cam.SnapTo(Roads.Landing, 56f);
        yield return WaitGame(0.5f);
        LogCam("worms_landing");
        yield return Snap("worms_landing");
    }

    /// <summary>The scholar's escort from the landing to the learning house:
    /// start, the first danger, and the arrival.</summary>
    IEnumerator PlayEscort(string prefix)
    {
        // Runs the escort from start to arrival and captures three moments. Every file name starts
        // with the given prefix, so it can be called from more than one scenario.
        var g = Game.I;
        var cam = CameraRig.I;
        var camp = Campaign.I;
        if (!g || !camp) { Debug.LogError("[AutoShot] escort: no game/campaign"); yield break; }
        var site = Campaign.BeisMedrashSite;
        var spot = g.FindBuildSpot(BuildKind.BeisMedrash, site);
        // An existing learning house is reused; one is placed only if none exists.
        var bm = g.buildings.FirstOrDefault(b => b && !b.dead && b.kind == BuildKind.BeisMedrash && b.team == Team.Player);
        if (!bm) bm = g.PlaceBuilding(BuildKind.BeisMedrash, spot, 175f, true, Team.Player);
        // The landing and four points towards the site are revealed, each with a 16 m radius, so
        // the escort's path is visible.
        if (Fog.I)
        {
            Fog.I.Reveal(Roads.Landing, 28f);
            foreach (var p in new[] { new Vector3(54, 0, 28), new Vector3(52, 0, 16), new Vector3(46, 0, 8), new Vector3(30, 0, 4), site })
                Fog.I.Reveal(p, 16f);
        }
        // DebugComplete is called up to 12 times until the campaign reaches the escort task.
        int n = 0;
        while (camp.Index < Campaign.EscortIdx && n++ < 12) camp.DebugComplete();
        yield return WaitGame(0.6f);
        var scholar = camp.scholar;
        // The scholar may not have spawned yet, in which case the landing is framed.
        if (cam) cam.SnapTo(scholar ? scholar.transform.position : Roads.Landing, 36f);
        yield return WaitGame(0.8f);
        yield return Snap(prefix + "_escort_start");

        // For up to 40 s of game time the camera follows the scholar. The first enemy seen ends
        // the loop with a shot of the midpoint between the scholar and that enemy.
        float t0 = g.gameTime;
        bool sawDanger = false;
        while (g.gameTime - t0 < 40f)
        {
            scholar = camp.scholar;
            var foes = g.units.Where(u => u && !u.dead && u.team == Team.Enemy).ToList();
            if (scholar && cam) cam.FocusOn(scholar.transform.position);
            if (foes.Count > 0)
            {
                sawDanger = true;
                if (cam && scholar) cam.SnapTo((scholar.transform.position + foes[0].transform.position) * 0.5f, 32f);
                yield return WaitGame(0.6f);
                yield return Snap(prefix + "_escort_danger");
                break;
            }
            yield return WaitGame(0.3f);
        }
        Debug.Log($"[AutoShot] escort danger={sawDanger} scholar={(camp.scholar && !camp.scholar.dead)} idx={camp.Index}");
        // All enemies are killed afterwards, whether or not one was seen, so the escort can
        // finish.
        foreach (var e in g.units.Where(u => u && !u.dead && u.team == Team.Enemy).ToList()) e.Damage(999f, null);

        t0 = g.gameTime;
        // Follows the scholar for up to 80 s of game time or until the campaign reports arrival.
        while (g.gameTime - t0 < 80f && !camp.ScholarArrived)
        {
            scholar = camp.scholar;
            if (scholar && cam) cam.FocusOn(scholar.transform.position);
            yield return WaitGame(0.4f);
        }
        if (cam)
        {
            Vector3 look;
            // The final view lies 40 percent of the way from the scholar to the learning house, 8
            // m towards −z. If either is missing, the one that exists or the site itself is used.
            if (camp.scholar && bm)
                look = Vector3.Lerp(camp.scholar.transform.position, bm.transform.position, 0.4f) + new Vector3(0, 0, -8);
            else
                look = camp.scholar ? camp.scholar.transform.position : bm ? bm.transform.position : Campaign.BeisMedrashSite;
            cam.SnapTo(look, 48f);
        }
        yield return WaitGame(0.8f);
        yield return Snap(prefix + "_escort_done");
        Debug.Log($"[AutoShot] escort arrived={camp.ScholarArrived} status={camp.EscortStatus} t={g.gameTime:0.0}");
    }

    /// <summary>Auto-exploration at 8x: the scout explores for 110 s of game
    /// time and the run fails if it stands still by the river for over 5 s.
    /// Writes its trace next to the screenshots.</summary>
    IEnumerator ExploreShots()
    {
        // captureFramerate 0 frees game time from the fixed step, and a time scale of 8 runs the
        // world at eight times speed.
        Time.captureFramerate = 0;
        Time.timeScale = 8f;
        var g = Game.I;
        var cam = CameraRig.I;
        float wait = 0f;
        // Waits up to 15 s of real time for a Game with units, reading Game.I again each frame.
        while ((g == null || g.units.Count == 0) && wait < 15f)
        {
            wait += Time.unscaledDeltaTime;
            yield return null;
            g = Game.I;
        }
        // A cinematic would hold up the scout, so it is finished first.
        if (Cinematic.Playing && Cinematic.I) Cinematic.I.Finish();
        yield return WaitGame(1f);
        g = Game.I;
        cam = CameraRig.I;
        // Only a living player scout is used; without one, the run logs an error and ends.
        var scout = g.units.FirstOrDefault(u => u && !u.dead && u.kind == UnitKind.Scout && u.team == Team.Player);
        if (!scout)
        {
            Debug.LogError("[Explore] no scout");
            yield return WaitReal(0.5f);
            yield break;
        }
        g.Select(new List<Unit> { scout });
        scout.CmdExplore();
        if (cam) cam.SnapTo(scout.transform.position, 46f);
        yield return WaitGame(0.6f);
        yield return Snap("explore_start");

        var log = new System.Text.StringBuilder();
        log.AppendLine($"map={(Roads.Worms ? "Worms" : "Speyer")} start={scout.transform.position}");
        float t0 = g.gameTime;
        // stillRiver is the current still-by-river time, maxStillRiver its peak and riverTime the
        // total time near the river.
        float stillRiver = 0f, maxStillRiver = 0f, riverTime = 0f;
        int ticks = 0, nearTicks = 0, moved = 0;
        // last is a checkpoint that moves only when the scout is more than 2 m from it, and moved
        // counts those jumps.
        var last = scout.transform.position;
        // The mid and late shots are taken once each, at 35 and 70 s of game time.
        float shotA = 35f, shotB = 70f;
        bool mid = false, late = false;
        while (g.gameTime - t0 < 110f && scout && !scout.dead)
        {
            var p = scout.transform.position;
            var agent = scout.GetComponent<UnityEngine.AI.NavMeshAgent>();
            float speed = agent ? agent.velocity.magnitude : 0f;
            bool near = Roads.NearRiver(p, 4f);
            bool water = Roads.InWater(p);
            // Still means under 0.2 m/s and within 0.35 m of the last checkpoint.
            bool still = speed < 0.2f && (p - last).magnitude < 0.35f;
            // The still time adds the current frame's deltaTime on each tick near the river and
            // resets to zero as soon as the scout moves or leaves the river.
            if (near && still) stillRiver += Time.deltaTime;
            else stillRiver = 0f;
            if (near) { riverTime += Time.deltaTime; nearTicks++; }
            maxStillRiver = Mathf.Max(maxStillRiver, stillRiver);
            // Jumps over 2 m count a move and reset the checkpoint.
            if ((p - last).magnitude > 2f) { moved++; last = p; }
            // Every eighth tick, about every 4 s of game time, one line goes to the trace.
            if (ticks % 8 == 0)
                log.AppendLine($"t={g.gameTime - t0:0.00} pos={p.x:0.0},{p.z:0.0} v={speed:0.00} near={near} water={water} stillRiver={stillRiver:0.00} reroutes={scout.ExploreReroutes} state={scout.state}");
            if (cam) cam.FocusOn(p);
            // Both time settings are reapplied each tick, so anything else that changes them
            // during the run is overridden.
            Time.captureFramerate = 0;
            Time.timeScale = 8f;
            // Each flag ensures its shot happens once, even though the time check stays true
            // afterwards.
            if (!mid && g.gameTime - t0 >= shotA) { mid = true; yield return Snap("explore_mid"); }
            if (!late && g.gameTime - t0 >= shotB) { late = true; yield return Snap("explore_late"); }
            ticks++;
            yield return WaitGame(0.5f);
        }
        if (cam && scout) cam.SnapTo(scout.transform.position, 50f);
        yield return WaitGame(0.4f);
        yield return Snap("explore_end");
        // The run fails when the longest still-by-river stretch exceeded 5 s.
        bool fail = maxStillRiver > 5f;
        int reroutes = scout ? scout.ExploreReroutes : -1;
        log.AppendLine($"done t={g.gameTime - t0:0.00} movedChunks={moved} nearTicks={nearTicks} riverTime={riverTime:0.00} maxStillRiver={maxStillRiver:0.00} reroutes={reroutes} fail={fail} end={(scout ? scout.transform.position.ToString() : "?")}");
        // The trace goes to dir/prefix_explore_log.txt and is also echoed with the verdict in the
        // log.
        var path = System.IO.Path.Combine(dir, prefix + "_explore_log.txt");
        System.IO.File.WriteAllText(path, log.ToString());
        Debug.Log("[Explore] " + (fail ? "FAIL" : "PASS") + " maxStillRiver=" + maxStillRiver.ToString("0.00")
                  + " riverTime=" + riverTime.ToString("0.00") + " reroutes=" + (scout ? scout.ExploreReroutes : -1)
                  + " log=" + path + "\n" + log);
        Time.timeScale = 1f;
        yield return WaitReal(1.2f);
        yield return Frames(8);
    }

    /// <summary>Poses up to four villagers in work animations, five phases
    /// each, and logs where the held tools end up. `-animtest 1` uses the
    /// built-in list, otherwise a comma-separated list of states.</summary>
    IEnumerator AnimTest()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        var terrain = Terrain.activeTerrain;
        var vs = g.units.Where(u => u.kind == UnitKind.Villager).ToList();
        // `-animtest 1` uses the built-in state list, any other value is split on commas as the
        // list itself.
        var states = (Arg("-animtest") == "1"
            ? "Charged_Axe_Chop,Work_ChopTree,MiningOneHand01_R - Ground,Work_MinePick,Work_HoeFarm,HammeringGround01_L - Loop,Work_BuildHammer,Reaping_Swing,Gathering01,FarmingWithPlow01_R - Loop,Male_Bend_Over_Pick_Up,Heavy_Hammer_Swing"
            : Arg("-animtest")).Split(',');
        // Disabling each villager's Unit and NavMeshAgent stops AI and pathing from moving the
        // posed figures.
        foreach (var v in vs)
        {
            v.enabled = false;
            var agent = v.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent) agent.enabled = false;
        }
        // Up to four villagers are posed at a time; twelve states with four villagers take three
        // batches.
        int n = Mathf.Min(vs.Count, 4);
        for (int batch = 0; batch * n < states.Length; batch++)
        {
            for (int i = 0; i < n; i++)
            {
                var v = vs[i];
                int si = batch * n + i;
                // Villagers without a state in this batch are hidden: with ten states, batch 2 has
                // states 8 and 9, and villagers 2 and 3 are deactivated.
                v.gameObject.SetActive(si < states.Length);
                if (si < states.Length)
                {
                    // The poses stand 3 m apart at x −4.5, −1.5, 1.5 and 4.5, z −10, on the active
                    // terrain's height there. The scene needs an active terrain.
                    float x = -4.5f + i * 3f, z = -10f;
                    v.transform.position = new Vector3(x, terrain.SampleHeight(new Vector3(x, 0, z)) + terrain.transform.position.y, z);
                    v.transform.rotation = Quaternion.Euler(0, 200f, 0);
                }
            }
            cam.FocusOn(new Vector3(0, 0, -10));
            cam.SetZoom(14f);
            for (int p = 0; p < 5; p++)
            {
                for (int i = 0; i < n; i++)
                {
                    int si = batch * n + i;
                    if (si >= states.Length) continue;
                    var anim = vs[i].GetComponent<UnitAnim>();
                    var st = states[si];
                    // The tool is chosen by the first matching fragment in this order: "Chop"
                    // gives an axe, "Min" a pickaxe, "Hoe" or "Plow" a hoe, "Hammer" a hammer,
                    // otherwise no tool.
                    anim.SetTool(st.Contains("Chop") ? UnitAnim.Tool.Axe
                               : st.Contains("Min") ? UnitAnim.Tool.Pickaxe
                               : st.Contains("Hoe") || st.Contains("Plow") ? UnitAnim.Tool.Hoe
                               : st.Contains("Hammer") ? UnitAnim.Tool.Hammer
                               : UnitAnim.Tool.None, false);
                    // Speed 0 freezes the animator. Play jumps to normalized time p/5 + 0.05,
                    // which gives 0.05, 0.25, 0.45, 0.65 and 0.85 over the five phases, and
                    // Update(0) applies the pose at once.
                    anim.body.speed = 0f;
                    anim.body.Play(st, 0, p / 5f + 0.05f);
                    anim.body.Update(0f);
                }
                yield return null; yield return null;
                // At phase 1 only, the world position of each shown tool's renderers is logged
                // next to the right hand's, so gaps can be read from the log.
                if (p == 1)
                {
                    for (int i = 0; i < n; i++)
                    {
                        var anim = vs[i].GetComponent<UnitAnim>();
                        if (!vs[i].gameObject.activeSelf) continue;
                        // The hand is found by a transform name ending in "RightHand"; if none is
                        // found, Vector3.zero is logged.
                        var hand = anim.GetComponentsInChildren<Transform>().FirstOrDefault(tr => tr.name.EndsWith("RightHand"));
                        foreach (var tool in new[] { anim.axe, anim.pickaxe, anim.hoe, anim.hammer })
                        {
                            if (!tool || !tool.activeInHierarchy) continue;
                            foreach (var r in tool.GetComponentsInChildren<Renderer>())
                                Debug.Log($"[AnimTest] v{i} {states[batch * n + i]} {tool.name} hand {(hand ? hand.position : Vector3.zero)} bc {r.bounds.center} bs {r.bounds.size} vis {r.isVisible} en {r.enabled}");
                        }
                    }
                }
                Shot($"anim_b{batch}_p{p}");
                yield return null; yield return null;
            }
            // Names the states of each batch so the anim_b shot files can be matched to them.
            Debug.Log($"[AnimTest] batch {batch}: " + string.Join(" | ", states.Skip(batch * n).Take(n)));
        }
    }

    /// <summary>Touch check: a drag must pan the camera without ordering the
    /// selected villager, and a tap on clear ground must move him without
    /// moving the camera. Writes pan_test.txt.</summary>
    IEnumerator PanTest()
    {
        QualityTier.Apply(1);
        // The tutorial is skipped and a free game picked from the menu, so the test runs on a
        // plain map.
        if (Tutorial.Active) Tutorial.I.Skip();
        if (MainMenu.Showing && MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.Free, 1);
        yield return WaitGame(1.2f);
        var g = Game.I;
        var cam = CameraRig.I;
        var touch = TouchController.I;
        var v = g.units.Find(u => u && !u.dead && u.team == Team.Player && u.kind == UnitKind.Villager);
        var log = new System.Text.StringBuilder();
        // lg writes each line both to the console and to the text that ends up in pan_test.txt.
        void lg(string s) { Debug.Log("[PanTest] " + s); log.AppendLine(s); }
        // A missing villager, camera rig or touch controller fails the test at once, and the file
        // is still written.
        if (!v || !cam || !touch)
        {
            lg($"FAIL missing v={v} cam={cam} tc={touch}");
        }
        else
        {
            // The villager is stopped and selected, so any later move can only come from the
            // simulated pointer.
            v.CmdStop();
            g.Select(new List<Unit> { v });
            cam.SnapTo(v.transform.position, 36f);
            yield return WaitGame(0.4f);
            // The start focus, state and move target are the baseline for deciding whether the
            // drag moved the camera or issued an order.
            var startFocus = cam.focus;
            var state0 = v.state;
            var dest0 = v.MoveDest;
            // The drag starts just below mid-screen and moves 160 pixels up.
            var from = new Vector2(Screen.width * 0.5f, Screen.height * 0.45f);
            var to = from + new Vector2(0, 160f);
            lg($"slop={TouchController.TapSlop:F1} screen={Screen.width}x{Screen.height} startFocus={startFocus} state={state0}");

            // Drag across the screen.
            touch.SimulatePointer(true, false, from, false);
            yield return null;
            // Ten moves, one per frame, bring the pointer in even steps to the end point before
            // the release.
            for (int i = 1; i <= 10; i++)
            {
                touch.SimulatePointer(false, false, Vector2.Lerp(from, to, i / 10f), false);
                yield return null;
            }
            touch.SimulatePointer(false, true, to, false);
            yield return WaitGame(0.35f);
            // Camera movement is measured on the ground plane only, so changes in height are
            // ignored.
            float camMove = Vector3.Distance(new Vector3(cam.focus.x, 0, cam.focus.z), new Vector3(startFocus.x, 0, startFocus.z));
            // No order means the state is unchanged and, if moving, the target shifted less than
            // 0.1 m, since 0.01 is 0.1 squared.
            bool noOrder = v.state == state0 && (v.state != Unit.State.Move || (v.MoveDest - dest0).sqrMagnitude < 0.01f);
            // An idle villager after the drag counts as not ordered, even if the state changed.
            if (v.state == Unit.State.Idle) noOrder = true;
            // A villager who starts moving during the drag counts as ordered.
            if (state0 != Unit.State.Move && v.state == Unit.State.Move) noOrder = false;
            // The camera must have moved more than 0.4 m for the drag to count as a pan.
            bool camOk = camMove > 0.4f;
            lg($"drag camMove={camMove:F2}m camOk={camOk} state {state0}->{v.state} dest={v.MoveDest} noOrder={noOrder}");

            // Hide the overlay UI so taps reach the ground.
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c.renderMode == RenderMode.ScreenSpaceOverlay && !c.GetComponentInParent<AutoShot>() && !c.GetComponent<AutoShot>())
                    c.gameObject.SetActive(false);
            yield return null;

            // Tap on clear ground away from the villager.
            var unitSp = (Vector2)Camera.main.WorldToScreenPoint(v.transform.position);
            var tap = default(Vector2);
            bool found = false;
            RaycastHit hit = default;
            // Candidate taps are offsets around a point a little below mid-screen, tried in order.
            var centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.42f);
            // Five candidates in fixed order: right, left, up, up-right, and the centre last.
            var candidates = new List<Vector2>
            {
                centre + new Vector2(220f, -80f),
                centre + new Vector2(-220f, -80f),
                centre + new Vector2(0f, 280f),
                centre + new Vector2(180f, 180f),
                centre,
            };
            foreach (var p in candidates)
            {
                // Points within 60 pixels of the screen edge are skipped.
                if (p.x < 60f || p.x > Screen.width - 60 || p.y < 60f || p.y > Screen.height - 60) continue;
                // Points within 140 pixels of the villager on screen are skipped, since 19600 is
                // 140 squared.
                if ((p - unitSp).sqrMagnitude < 19600f) continue;
                // The tap must hit a collider within 1000 m that is not part of a unit. hit keeps
                // the last ray test's result for the log.
                if (!Physics.Raycast(Camera.main.ScreenPointToRay(p), out hit, 1000f) || hit.collider.GetComponentInParent<Unit>()) continue;
                tap = p;
                found = true;
                break;
            }
            if (!found)
            {
                lg("FAIL no clear ground tap");
            }
            else
            {
                lg($"tap at {tap} unitSp={unitSp} hit={hit.collider.name} {hit.point}");
                // The focus before the tap is the baseline for drift; the tap passes only if the
                // camera moved less than 0.35 m.
                var before = cam.focus;
                // Press and release in the same frame at the same point, a tap with no movement
                // between.
                touch.SimulatePointer(true, false, tap, false);
                touch.SimulatePointer(false, true, tap, false);
                yield return WaitGame(0.4f);
                bool tapMove = v.state == Unit.State.Move;
                float drift = Vector3.Distance(new Vector3(cam.focus.x, 0, cam.focus.z), new Vector3(before.x, 0, before.z));
                lg($"tap state={v.state} dest={v.MoveDest} tapMove={tapMove} camDrift={drift:F2}m stillSelected={g.selection.Count}");
                // PASS requires a pan from the drag, no order from it, a move order from the tap
                // and little camera drift.
                lg(camOk && noOrder && tapMove && drift < 0.35f ? "PASS" : "FAIL");
            }
        }
        // Without `-shot` the file goes to /tmp. A failed write is logged as a warning and does
        // not stop the run.
        var outDir = Arg("-shot") ?? "/tmp";
        try
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "pan_test.txt"), log.ToString());
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[PanTest] write " + e.Message);
        }
    }

    /// <summary>Map edges north and west, twelve consecutive frames each,
    /// with the overlay UI hidden. `-flickerwest` skips the north edge.</summary>
    IEnumerator FlickerShots()
    {
        QualityTier.Apply(1);
        FlickerFix.ApplyCamera();
        FlickerFix.ApplyOverlays();
        FlickerFix.ApplyShadows();
        if (!MapHorizon.LegacyRequested) MapHorizon.Ensure();
        if (Tutorial.Active) Tutorial.I.Skip();
        if (MainMenu.Showing && MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.Free, 1);
        // Overlay canvases are hidden so the frames show only the world at the map edge.
        foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (c.renderMode == RenderMode.ScreenSpaceOverlay) c.gameObject.SetActive(false);
        var cam = CameraRig.I;
        // The camera bounds are widened to ±130 so it can reach the edges at ±108.
        cam.boundsMin = new Vector2(-130f, -130f);
        cam.boundsMax = new Vector2(130f, 130f);
        // Without `-flickerwest` the north edge, at z 108, is captured first.
        if (!Has("-flickerwest"))
        {
            cam.SnapTo(new Vector3(0, 0, 108), 52f);
            yield return WaitGame(1f);
            Shot("flicker_north");
            // WaitForEndOfFrame before each Shot gives twelve frames in a row at the same view.
            for (int i = 0; i < 12; i++)
            {
                yield return new WaitForEndOfFrame();
                Shot($"flicker_n_{i:00}");
            }
        }
        cam.SnapTo(new Vector3(-108, 0, 20), 52f);
        yield return WaitGame(0.8f);
        Shot("flicker_west");
        for (int i = 0; i < 12; i++)
        {
            yield return new WaitForEndOfFrame();
            Shot($"flicker_w_{i:00}");
        }
        Debug.Log("[AutoShot] flicker edge sequence done");
    }

    /// <summary>
    /// Snaps the camera to p at the given distance and waits t of game time, then snaps again and
    /// waits 0.2 s, so the view is back on p if anything moved it during the first wait.
    /// </summary>
    IEnumerator Look(Vector3 p, float dist, float t = 0.9f)
    {
        var cam = CameraRig.I;
        if (cam) cam.SnapTo(p, dist);
        yield return WaitGame(t);
        if (cam) cam.SnapTo(p, dist);
        yield return WaitGame(0.2f);
    }

    static void FaceCam(Unit u)
    {
        if (!u || !Camera.main) return;
        // The direction from the unit towards the camera, flattened to the ground.
        var d = -Camera.main.transform.forward;
        d.y = 0f;
        // When the camera looks straight down, the flattened direction is near zero and the unit
        // is left as it is. Otherwise it faces the camera turned 25 degrees for a three-quarter
        // view.
        if (d.sqrMagnitude > 0.01f)
            u.transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up) * Quaternion.Euler(0, 25f, 0);
    }

    /// <summary>
    /// One log line with the community values the V050 and V050W logs compare before and after each
    /// step.
    /// </summary>
    static string K050() =>
        $"tier={Kehillah.Tier} trust={Kehillah.Trust} pop={Game.I.PopUsed} learning={Building.Learning:0} shochet={Kehillah.HasShochet} rov={Kehillah.HasRov} dayanim={Kehillah.Dayanim} kosher={Kehillah.KosherLeft:0}";

    /// <summary>
    /// Closes the codex popup if open, and sets a zero time scale back to 1 unless the menu, the
    /// report panel or a cinematic is showing.
    /// </summary>
    static void Unstick054()
    {
        if (CodexUI.I && CodexUI.I.IsOpen)
        {
            Debug.Log("[V054] closing Sefer popup");
            CodexUI.I.Close();
        }
        if (Time.timeScale == 0f && !MainMenu.Showing && !BugReport.IsOpen && !Cinematic.Playing)
        {
            Debug.Log("[V054] unpause");
            Time.timeScale = 1f;
        }
    }

    /// <summary>Stone placement, work sounds and barks, the settings popup
    /// and two bug reports sent through the report panel. `-stoneonly` stops
    /// after the stone shots; `-queuetest` also checks the offline queue.</summary>
    IEnumerator V054Shots()
    {
        var g = Game.I;
        yield return WaitGame(1.5f);
        // EnsureV050Prefabs is called before any V050 content is placed.
        g.EnsureV050Prefabs();
        var tc = g.buildings.First(b => b.kind == BuildKind.TownCenter);
        if (Fog.I) Fog.I.KeepRevealed(tc.transform.position, 70f);
        var men = g.units.Where(u => u && !u.dead && u.team == Team.Player && u.kind == UnitKind.Villager && !u.inside).ToList();
        ResourceNode wood = null, stone = null;
        // Living villagers outside buildings alternate wood and stone. The first node of each kind
        // is remembered to frame its sound later.
        for (int i = 0; i < men.Count; i++)
        {
            var want = i % 2 == 0 ? Res.Wood : Res.Stone;
            var node = g.NearestNode(men[i].transform.position, want, 120f);
            if (!node) continue;
            men[i].CmdGather(node);
            if (want == Res.Wood && !wood) wood = node;
            if (want == Res.Stone && !stone) stone = node;
        }
        var cam = CameraRig.I;
        g.ClearSelection();
        yield return WaitReal(0.5f);

        // Stone nodes are sorted by distance from the town centre; the nearest one is framed
        // close, then the whole spread from 95 m.
        var stones = g.nodes.Where(n => n && n.type == Res.Stone)
                            .OrderBy(n => (n.transform.position - tc.transform.position).sqrMagnitude).ToList();
        // The count of stones within 40 m and all distances go to the log next to StoneFinder's
        // own counts.
        int within40 = stones.Count(n => Vector3.Distance(n.transform.position, tc.transform.position) < 40f);
        Debug.Log($"[V055] stones={stones.Count} placed={StoneFinder.Placed} nearTown={StoneFinder.NearTown} within40m={within40} dists="
                  + string.Join(",", stones.Select(n => Vector3.Distance(n.transform.position, tc.transform.position).ToString("0"))));
        if (cam && stones.Count > 0)
        {
            cam.SnapTo(stones[0].transform.position, 26f);
            yield return WaitReal(1.2f);
            yield return Snap("s01_stone_natural");
        }
        if (cam)
        {
            cam.SnapTo(tc.transform.position, 95f);
            yield return WaitReal(1.5f);
            yield return Snap("s02_stone_spread");
        }
        // `-stoneonly` ends here, after the stone log and shots.
        if (Has("-stoneonly")) { Debug.Log("[V054] done"); yield break; }

        Debug.Log($"[V054] gatherers={men.Count} wood={(wood ? wood.name : "none")} stone={(stone ? stone.name : "none")}");
        // The original time scale and maximum delta time are saved and restored after the
        // fast-forward.
        float ts0 = Time.timeScale;
        float md0 = Time.maximumDeltaTime;
        // A cap of 0.34 s on a frame's delta time keeps each step of the fast-forward to no more
        // than 0.34 s of game time.
        Time.maximumDeltaTime = 0.34f;
        Time.timeScale = 4f;
        // Run fast until both the chopping and the mining sounds have played.
        for (int k = 0; k < 20 && (AudioManager.Count("chop_wood") == 0 || AudioManager.Count("mine_stone") == 0); k++)
        {
            // While no chopping sound has played, even rounds frame the wood node and odd rounds
            // the stone node. Without the needed node the stone node or the town centre is framed.
            var look = AudioManager.Count("chop_wood") == 0 && k % 2 == 0 && wood ? wood.transform.position
                     : stone ? stone.transform.position
                     : tc.transform.position;
            if (cam) cam.SnapTo(look, 26f);
            // Each round lasts 7 s of real time. With up to 20 rounds, the fast-forward lasts at
            // most 140 s.
            float t = 0f;
            while (t < 7f)
            {
                // The popup and pause guards run every frame, and the time scale is pushed back to
                // 4 unless paused or the report panel is open.
                Unstick054();
                if (Time.timeScale > 0f && !BugReport.IsOpen) Time.timeScale = 4f;
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            Debug.Log($"[V054] t={g.gameTime:0} chop_wood={AudioManager.Count("chop_wood")} mine_stone={AudioManager.Count("mine_stone")} hammer={AudioManager.Count("hammer_build")}");
        }
        // A saved time scale of 0 is replaced by 1, so the run does not resume paused.
        Time.timeScale = ts0 > 0f ? ts0 : 1f;
        Time.maximumDeltaTime = md0;
        Unstick054();
        if (cam) cam.SnapTo(tc.transform.position, 40f);
        yield return WaitReal(1f);

        // Barks, one after another.
        AudioManager.BarkWork(men.Count > 0 ? men[0] : null, Res.Wood);
        yield return WaitReal(1.8f);
        AudioManager.BarkWork(men.Count > 0 ? men[0] : null, Res.Stone);
        yield return WaitReal(1.8f);
        AudioManager.BarkWork(men.Count > 0 ? men[0] : null, Res.Grain);
        yield return WaitReal(1.8f);
        AudioManager.BarkPrefix("bark_merchant_buy_");
        var sc = g.units.FirstOrDefault(u => u && u.kind == UnitKind.Scout && u.team == Team.Player);
        yield return WaitReal(1.8f);
        // The scout's bark uses its own role when a scout exists, else the role name "scout".
        bool scoutMove = AudioManager.Bark(sc ? AudioManager.Role(sc) : "scout", "move");
        Debug.Log($"[V054] scout move bark played={scoutMove} ari={AudioManager.CountPrefix("bark_scout_move_")}");
        if (men.Count > 0)
        {
            yield return WaitReal(1.8f);
            AudioManager.BarkWork(men[0], "build");
        }
        yield return WaitReal(1.8f);
        AudioManager.BarkPrefix("bark_shechten");

        var vv = Game.I.units.FirstOrDefault(x => x && !x.dead && x.kind == UnitKind.Villager && x.team == Team.Player);
        yield return WaitReal(1.8f);
        // Each bark is spaced 1.8 s of real time apart so they do not overlap.
        bool sel = vv && AudioManager.Bark(vv, "select");
        yield return WaitReal(1.8f);
        bool mv = vv && AudioManager.Bark(vv, "move");
        Debug.Log($"[V054] villager select={sel} ({AudioManager.CountPrefix("bark_villager_select_")}) move_silent={!mv}");
        yield return WaitReal(1.8f);
        AudioManager.BarkPrefix("bark_builder_complete_");
        Debug.Log($"[V054] fartik={AudioManager.CountPrefix("bark_builder_complete_")}");
        vv = Game.I.units.FirstOrDefault(x => x && !x.dead && x.kind == UnitKind.Rov);
        yield return WaitReal(1.8f);
        // Without a living rov unit, the bark is played by role name instead.
        sel = vv ? AudioManager.Bark(vv, "select") : AudioManager.Bark("rov", "select");
        yield return WaitReal(1.8f);
        bool rovMove = vv ? AudioManager.Bark(vv, "move") : AudioManager.Bark("rov", "move");

        // Selecting a tower plays its bark; with no tower, the bark is played by prefix.
        var tw = Game.I.buildings.FirstOrDefault(b => b && b.team == Team.Player && b.kind == BuildKind.Tower);
        yield return WaitReal(1.8f);
        if (tw) Game.I.SelectBuilding(tw);
        else AudioManager.BarkPrefix("bark_watchtower_");
        Game.I.ClearSelection();
        yield return WaitReal(1.8f);
        // The alarm flag is set before AllClear is called, so its bark has an alarm to end.
        Game.I.alarm = true;
        Game.I.AllClear();
        Debug.Log($"[V054] rov shaloim={sel}/{AudioManager.CountPrefix("bark_rov_select_")} shabbis={rovMove}/{AudioManager.CountPrefix("bark_rov_work_")} tower(hitzich)={AudioManager.CountPrefix("bark_watchtower_")} (tower present={tw != null}) shoin={AudioManager.CountPrefix("bark_allclear_")} old rov TTS={AudioManager.CountPrefix("rov_")}");

        yield return WaitReal(1.8f);
        AudioManager.BarkPrefix("bark_work_fish_");
        Debug.Log($"[V054] fish barks={AudioManager.CountPrefix("bark_work_fish_")}");
        Debug.Log($"[V054] build barks={AudioManager.CountPrefix("bark_work_build_")} shechten={AudioManager.CountPrefix("bark_shechten")}");
        Debug.Log($"[V054] merchant buy barks={AudioManager.CountPrefix("bark_merchant_buy_")} (0 until the file lands)");
        Debug.Log($"[V054] work barks wood={AudioManager.CountPrefix("bark_work_wood_")} stone={AudioManager.CountPrefix("bark_work_stone_")} food={AudioManager.CountPrefix("bark_work_food_")} bezras={AudioManager.Count("villager_work_02")}");

        // OpenSettings is called twice: once to open the popup for the shot, once to close it
        // again.
        HUD.I.OpenSettings();
        yield return WaitReal(0.6f);
        yield return Snap("c01_settings");
        HUD.I.OpenSettings();
        yield return WaitReal(0.4f);

        // Two reports through the real panel.
        var texts = new[]
        {
            "Test report 1 (Linux build, " + (Screen.width > Screen.height ? "landscape" : "portrait") + "): a villager stopped chopping when I tapped the Idle button twice. I expected him to keep working.",
            "Test report 2: the raid horn is louder than the music. Could it be a little softer?",
        };
        var cats = new[] { "Gameplay", "Sound" };
        // Two reports in a row, each with its own category and text; the second is sent without a
        // screenshot.
        for (int k = 0; k < 2; k++)
        {
            BugReport.Open();
            float w0 = 0f;
            // Waits up to 10 s of real time for the panel to report Ready before filling it in.
            while (w0 < 10f && !BugReport.I.Ready)
            {
                yield return null;
                w0 += Time.unscaledDeltaTime;
            }
            yield return WaitReal(0.5f);
            BugReport.I.SetCategory(cats[k]);
            BugReport.I.Draft = texts[k];
            if (k == 1) BugReport.I.SetIncludeShot(false);
            yield return WaitReal(0.4f);
            yield return Snap(k == 0 ? "c02_report_panel" : "c04_report_panel2");
            Debug.Log($"[V054] paused timeScale={Time.timeScale}");
            // LastResult is reset first, so the loop below waits for the result of this send and
            // not an earlier one. The wait lasts up to 40 s of real time.
            BugReport.LastResult = "";
            BugReport.I.DoSend();
            float t = 0f;
            while (BugReport.LastResult == "" && t < 40f)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return WaitReal(0.3f);
            // The thank-you screen is captured only after the first report.
            if (k == 0) yield return Snap("c03_thanks");
            Debug.Log($"[V054] report {k + 1} result: {BugReport.LastResult}");
            t = 0f;
            // Waits up to 6 s of real time for the panel to close by itself.
            while (BugReport.IsOpen && t < 6f)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            Debug.Log($"[V054] closed={!BugReport.IsOpen} timeScale={Time.timeScale}");
        }

        if (Has("-queuetest"))
        {
            // Send to an unreachable address so the report lands in the queue,
            // then flush it against the real one.
            string good = BugReport.Url;
            BugReport.Url = "http://127.0.0.1:9/api/report";
            BugReport.Open();
            float w0 = 0f;
            while (w0 < 10f && !BugReport.I.Ready)
            {
                yield return null;
                w0 += Time.unscaledDeltaTime;
            }
            yield return WaitReal(0.5f);
            BugReport.I.SetCategory("Bug");
            BugReport.I.Draft = "Offline queue test: sent while offline, retried later.";
            BugReport.LastResult = "";
            BugReport.I.DoSend();
            float t = 0f;
            while (BugReport.LastResult == "" && t < 40f)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return WaitReal(0.3f);
            yield return Snap("c05_offline_saved");
            Debug.Log($"[V054] offline result: {BugReport.LastResult} queue={BugReport.QueueCount}");
            t = 0f;
            while (BugReport.IsOpen && t < 6f)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            // The real address is restored before FlushQueue, so the queued report is retried
            // against it.
            BugReport.Url = good;
            yield return BugReport.I.FlushQueue(0f);
            Debug.Log($"[V054] after flush queue={BugReport.QueueCount} sent={BugReport.Sent}");
        }
        Debug.Log("[V054] done");
    }

    /// <summary>Banners, selection outlines, audio settings, the raid and
    /// peace music switch, and the title screen.</summary>
    IEnumerator V053Shots()
    {
        var g = Game.I;
        yield return WaitGame(1.5f);
        g.EnsureV050Prefabs();
        var tc = g.buildings.First(b => b.kind == BuildKind.TownCenter);
        if (Fog.I) Fog.I.KeepRevealed(tc.transform.position, 60f);
        Debug.Log($"[V053] music={AudioManager.I != null} vol {AudioManager.Music:0.00}/{AudioManager.Voices:0.00}/{AudioManager.Effects:0.00}");
        // The villager closest to the town centre, outside buildings, is the one selected for the
        // banner shots.
        var vu = g.units.Where(u => u && !u.dead && u.team == Team.Player && u.kind == UnitKind.Villager && !u.inside)
                        .OrderBy(u => Vector3.Distance(u.transform.position, tc.transform.position)).FirstOrDefault();
        if (vu)
        {
            g.Select(new List<Unit> { vu });
            yield return Look(vu.transform.position, 13f, 0.6f);
            // FaceCam is applied after Look, so the villager faces the settled camera.
            FaceCam(vu);
        }
        g.Toast("The town's charter reaches to the wharf. You may build a dock here.");
        // Three frames let the banner appear before the shot.
        yield return Frames(3);
        yield return Snap("a01_banner_selected");
        g.Toast("Raid in 2:00. Bring the men inside the walls, then ring the alarm bell when the riders come over the hill.");
        yield return Frames(3);
        yield return Snap("a02_banner_long");

        foreach (var v in g.units.Where(u => u && !u.dead && u.team == Team.Player && u.kind == UnitKind.Villager && !u.inside).Take(4).ToList())
        {
            var node = g.NearestNode(v.transform.position, Res.Wood, 80f);
            if (node) v.CmdGather(node);
        }
        // Sfx.Ack and Sfx.Play give audio cues just after the gather orders; the log after 10 s
        // reports whether a bark is playing.
        Sfx.Ack("work");
        Sfx.Play("sfx_click", 0.9f, 0.06f, 0.06f);
        if (vu)
        {
            var node = g.NearestNode(vu.transform.position, Res.Wood, 80f);
            if (node) yield return Look(node.transform.position, 24f, 0.5f);
        }
        // Ten seconds of game time for villagers to reach the trees and barks to play.
        yield return WaitGame(10f);
        Debug.Log($"[V053] after gather: barkPlaying={AudioManager.VoicePlaying}");

        g.ClearSelection();
        g.SelectBuilding(tc);
        yield return Look(tc.transform.position, 34f, 0.8f);
        yield return Snap("a03_outline_tc");
        g.ClearSelection();
        var house = g.buildings.Where(b => b && b.team == Team.Player && b.kind == BuildKind.House && b.complete)
                               .OrderBy(b => Vector3.Distance(b.transform.position, tc.transform.position)).FirstOrDefault();
        if (house)
        {
            g.SelectBuilding(house);
            yield return Look(house.transform.position, 20f, 0.8f);
            yield return Snap("a04_outline_house");
            g.ClearSelection();
        }

        // The audio settings are opened for the shot and closed by calling OpenSettings again; the
        // log then shows volumes and the stored music pref, −1 if unset.
        HUD.I.OpenSettings();
        yield return WaitReal(0.6f);
        yield return Snap("a05_settings_audio");
        HUD.I.OpenSettings();
        Debug.Log($"[V053] after settings vol {AudioManager.Music:0.00}/{AudioManager.Voices:0.00}/{AudioManager.Effects:0.00} prefs music={PlayerPrefs.GetFloat("shum_vol_music053", -1f):0.00}");

        // One raider 40 m away in x and z is enough to switch the music, and killing all enemies
        // switches it back.
        g.SpawnUnit(UnitKind.Raider, tc.transform.position + new Vector3(40, 0, 40), Team.Enemy);
        yield return WaitGame(4f);
        Debug.Log("[V053] raid spawned; expect [Audio] music -> Raid");
        foreach (var e in g.units.Where(u => u && u.team == Team.Enemy).ToList()) e.Damage(9999f, null);
        yield return WaitGame(5f);
        Debug.Log("[V053] raid cleared; expect [Audio] music -> Peaceful");
        AudioManager.Stinger();
        yield return WaitReal(1f);
        // The title screen is shown after the stinger for the last shot.
        MainMenu.Show();
        yield return WaitReal(2.5f);
        yield return Snap("a06_title");
        Debug.Log("[V053] done");
    }

    /// <summary>
    /// True for `-v051` or `-v052`; both flags add extra animation shots to V050Shots.
    /// </summary>
    static bool V051() => Has("-v051") || Has("-v052");

    /// <summary>Logs the animators' state and takes three frames of them
    /// (only in the `-v051`/`-v052` runs).</summary>
    IEnumerator AnimBurst(string tag, IEnumerable<Animator> source)
    {
        // Outside those runs, AnimBurst returns at once, so the V050 calls to it cost nothing.
        if (!V051()) yield break;
        // Only animators that have a controller are logged and shot.
        var ans = source.Where(a => a && a.runtimeAnimatorController).ToList();
        foreach (var an in ans)
            Debug.Log($"[V051TEST] {tag} {an.name} avatar={(an.avatar && an.avatar.isValid)} human={an.isHuman} state={an.GetCurrentAnimatorStateInfo(0).shortNameHash}");
        for (int i = 0; i < 3; i++)
        {
            yield return WaitGame(0.4f);
            // For tags containing "walk", the camera follows the first animator at its current
            // distance between frames.
            if (tag.Contains("walk") && ans.Count > 0 && CameraRig.I)
                CameraRig.I.SnapTo(ans[0].transform.position, CameraRig.I.distance);
            yield return Frames(1);
            yield return Snap(tag + "_anim" + i);
        }
    }

    /// <summary>The community's growth: farm and animals, the shochet,
    /// fishing from the dock, the rov and the beis din, tier badges, the
    /// build menu, save and restore, and the codex pages.</summary>
    IEnumerator V050Shots()
    {
        var g = Game.I;
        var cam = CameraRig.I;
        CodexData.Reset();
        // The saved chapter 1 town is deleted, so the run starts from the scene's default town.
        PlayerPrefs.DeleteKey("shum_ch1_town");
        yield return WaitGame(1.5f);
        g.EnsureV050Prefabs();
        Debug.Log($"[V050] start ready={Game.V050Ready} {K050()}");
        // Large amounts of every resource, so placing and appointing never fail for lack of funds.
        g.res[Res.Wood] += 900; g.res[Res.Stone] += 600; g.res[Res.Grain] += 900; g.res[Res.Silver] += 1200;
        var tc = g.buildings.First(b => b.kind == BuildKind.TownCenter);
        if (Fog.I)
        {
            Fog.I.KeepRevealed(tc.transform.position, 60f);
            Fog.I.KeepRevealed(Roads.Landing, 34f);
        }
        yield return Frames(3);
        yield return Look(tc.transform.position, 70f, 0.9f);
        yield return Snap("v00_badge_yishuv");

        // `-v052` adds a close shot of the selected villager nearest the town centre.
        if (Has("-v052"))
        {
            var vu = g.units.Where(u => u && !u.dead && u.team == Team.Player && u.kind == UnitKind.Villager && !u.inside)
                            .OrderBy(u => Vector3.Distance(u.transform.position, tc.transform.position)).FirstOrDefault();
            if (vu)
            {
                g.Select(new List<Unit> { vu });
                yield return Look(vu.transform.position, 13f, 0.6f);
                FaceCam(vu);
                yield return Frames(2);
                yield return Snap("v00b_villager_selected");
                g.ClearSelection();
            }
        }

        // Farm with animals.
        var farmSpot = g.FindBuildSpot(BuildKind.Farm, tc.transform.position + new Vector3(-22, 0, -16));
        // The farm is placed finished, rotated 200 degrees, near 22 m west and 16 m south of the
        // town centre.
        var farm = g.PlaceBuilding(BuildKind.Farm, farmSpot, 200f, true, Team.Player);
        Debug.Log($"[V050] farm at {farmSpot} ok={farm != null}");
        if (farm)
        {
            // Three sheep and two cows are spawned on the farm.
            for (int i = 0; i < 3; i++) g.SpawnAnimal(AnimalKind.Sheep, farm, true);
            for (int i = 0; i < 2; i++) g.SpawnAnimal(AnimalKind.Cow, farm, true);
            // The three-second Look lets the animals settle before the farm is selected.
            yield return Look(farm.transform.position, 30f, 3f);
            g.SelectBuilding(farm);
            yield return WaitGame(0.6f);
            yield return Snap("v01_farm");
            g.ClearSelection();
            yield return Look(farm.transform.position, 17f, 1.2f);
            yield return Snap("v02_farm_close");
            // AnimBurst is fed every animator on every living animal.
            yield return AnimBurst("v02_farm", Animal.All.Where(a => a).SelectMany(a => a.GetComponentsInChildren<Animator>()));
            var sh = Animal.All.FirstOrDefault(a => a && a.kind == AnimalKind.Sheep);
            if (sh)
            {
                g.SelectAnimal(sh);
                yield return WaitGame(0.5f);
                yield return Look(sh.transform.position, 20f, 0.5f);
                yield return Snap("v03_sheep_selected");
                g.ClearSelection();
            }
        }

        // The shochet's house, the shochet, and an animal brought to him.
        var houseSpot = g.FindBuildSpot(BuildKind.ShochetHouse, (farm ? farm.transform.position : tc.transform.position) + new Vector3(10, 0, 6));
        var house = g.PlaceBuilding(BuildKind.ShochetHouse, houseSpot, 200f, true, Team.Player);
        // The shochet is appointed only if the house was placed.
        var shochet = house ? g.Appoint(UnitKind.Shochet, house) : null;
        yield return WaitGame(0.5f);
        if (house)
        {
            g.SelectBuilding(house);
            yield return Look(house.transform.position, 28f, 0.8f);
            yield return Snap("v04_shochet_house");
            g.ClearSelection();
            if (shochet)
            {
                g.Select(new List<Unit> { shochet });
                yield return Look(shochet.transform.position, 14f, 0.6f);
                FaceCam(shochet);
                yield return Frames(2);
                yield return Snap("v05_shochet");
                yield return AnimBurst("v05_shochet_idle", shochet.GetComponentsInChildren<Animator>());
                // In the V051 runs the shochet walks 7 m to the camera's right, and his walking is
                // captured.
                if (V051())
                {
                    var right = Camera.main.transform.right;
                    right.y = 0f;
                    shochet.CmdMove(shochet.transform.position + right.normalized * 7f);
                    yield return WaitGame(0.6f);
                    yield return AnimBurst("v05_shochet_walk", shochet.GetComponentsInChildren<Animator>());
                }
                g.ClearSelection();
            }
            // An adult sheep is sent to the shochet. The shots follow only if BringToShochet
            // accepted it.
            var beast = Animal.All.FirstOrDefault(x => x && x.kind == AnimalKind.Sheep && x.adult);
            if (beast && beast.BringToShochet())
            {
                yield return Look(Vector3.Lerp(beast.transform.position, house.transform.position, 0.5f), 26f, 1.6f);
                yield return Snap("v06_to_shochet");
                // Waits up to 15 s of game time for the house to get a ShochetWait component, then
                // up to 10 s for it to go away.
                for (int w = 0; w < 60 && !house.GetComponent<ShochetWait>(); w++) yield return WaitGame(0.25f);
                g.SelectBuilding(house);
                yield return WaitGame(0.8f);
                yield return Snap("v07_shochet_wait");
                g.ClearSelection();
                for (int w = 0; w < 40 && house.GetComponent<ShochetWait>(); w++) yield return WaitGame(0.25f);
                yield return WaitGame(0.6f);
                yield return Snap("v08_shochet_result");
            }
        }

        // Villagers are spawned in rows of five, 1.6 m apart in front of the town centre, until
        // the population reaches 13 or 20 have been added. x offsets run −3, −1.4, 0.2, 1.8 and
        // 3.4.
        for (int i = 0; g.PopUsed < 13 && i < 20; i++)
            g.SpawnUnit(UnitKind.Villager, tc.transform.position + tc.transform.forward * 9f + new Vector3(i % 5 * 1.6f - 3f, 0, i / 5 * 1.6f), Team.Player);
        yield return WaitGame(1.2f);
        Debug.Log("[V050] after pop12 " + K050());
        yield return Look(tc.transform.position, 70f, 0.8f);
        yield return Snap("v09_badge_tier1");

        // Dock and a fishing boat, followed out and back.
        var dockSpot = g.SnapDock(Roads.Landing + new Vector3(0, 0, -6));
        // The dock spot is snapped from a point 6 m south of the landing, and DockYaw gives its
        // rotation.
        var dock = g.PlaceBuilding(BuildKind.Dock, dockSpot, g.DockYaw(dockSpot), true, Team.Player);
        Debug.Log($"[V050] dock at {dockSpot} ok={dock != null}");
        if (dock)
        {
            // The boat is spawned 3 m past the dock's front edge; footprint.y is the dock's depth.
            var boat = g.SpawnUnit(UnitKind.FishingBoat, dock.transform.position + dock.transform.forward * (dock.footprint.y * 0.5f + 3f), Team.Player);
            var shoal = g.NearestShoal(dock.transform.position, 200f);
            Debug.Log($"[V050] boat={boat != null} shoal={(shoal ? shoal.transform.position.ToString() : "none")} shoals={g.nodes.Count(n => n && n.isShoal)}");
            if (boat && shoal) boat.CmdGather(shoal);
            if (Fog.I) Fog.I.KeepRevealed(dock.transform.position, 40f);
            yield return Look(dock.transform.position + new Vector3(2, 0, 0), 30f, 1.5f);
            g.SelectBuilding(dock);
            yield return WaitGame(0.5f);
            yield return Snap("v10_dock");
            g.ClearSelection();
            if (boat)
            {
                // Waits up to 10 s of game time for the boat to be fishing, then up to 7.5 s for
                // it to be within 4 m of the shoal.
                for (int w = 0; w < 40 && boat.GetComponent<BoatMotor>().job != BoatMotor.Job.Fish; w++) yield return WaitGame(0.25f);
                for (int w = 0; w < 30 && (!shoal || (boat.transform.position - shoal.transform.position).sqrMagnitude > 16f); w++) yield return WaitGame(0.25f);
                yield return WaitGame(2f);
                g.Select(new List<Unit> { boat });
                yield return Look(boat.transform.position, 22f, 0.6f);
                yield return Snap("v11_boat_fishing");
                g.ClearSelection();
                // The grain amount before the catch is the baseline for foodDelta in the log.
                float food0 = g.res[Res.Grain];
                // Waits up to 30 s of game time for the boat to head back.
                for (int w = 0; w < 120 && boat.GetComponent<BoatMotor>().job != BoatMotor.Job.Return; w++) yield return WaitGame(0.25f);
                // Then up to 30 s more while it still carries fish, with the camera following the
                // boat.
                for (int w = 0; w < 120 && boat.GetComponent<BoatMotor>().carry > 0f; w++)
                {
                    if (cam) cam.FocusOn(boat.transform.position);
                    yield return WaitGame(0.25f);
                }
                yield return Look(dock.transform.position + new Vector3(3, 0, 0), 26f, 0.4f);
                yield return Snap("v12_catch_landed");
                Debug.Log($"[V050] catch landed: job={boat.GetComponent<BoatMotor>().job} foodDelta={g.res[Res.Grain] - food0:0}");
            }
        }

        // The shul and its rov.
        var shul = g.buildings.FirstOrDefault(b => b && b.kind == BuildKind.Synagogue && b.team == Team.Player);
        // An existing synagogue is reused; one is placed only if none exists.
        if (!shul)
        {
            var shulSpot = g.FindBuildSpot(BuildKind.Synagogue, tc.transform.position + new Vector3(-18, 0, 26));
            shul = g.PlaceBuilding(BuildKind.Synagogue, shulSpot, 175f, true, Team.Player);
        }
        // The rov is appointed only to a synagogue that exists.
        var rov = shul ? g.Appoint(UnitKind.Rov, shul) : null;
        // Learning is raised to at least 85 and the population to 19, then the log compares the
        // community values.
        Building.Learning = Mathf.Max(Building.Learning, 85f);
        for (int i = 0; g.PopUsed < 19 && i < 20; i++)
            g.SpawnUnit(UnitKind.Villager, tc.transform.position + tc.transform.forward * 12f + new Vector3(i % 5 * 1.6f - 3f, 0, i / 5 * 1.6f), Team.Player);
        yield return WaitGame(1.2f);
        Debug.Log("[V050] after rov " + K050());
        if (rov)
        {
            g.Select(new List<Unit> { rov });
            yield return Look(rov.transform.position, 16f, 0.8f);
            FaceCam(rov);
            yield return Frames(2);
            yield return Snap("v13_rov");
            yield return AnimBurst("v13_rov_idle", rov.GetComponentsInChildren<Animator>());
            g.ClearSelection();
        }
        // DebugOffer raises a ruling for the shot and ChooseA answers it with the first choice.
        Kehillah.DebugOffer(false);
        yield return WaitGame(0.6f);
        yield return Look(tc.transform.position, 60f, 0.4f);
        yield return Snap("v14_rov_ruling");
        Kehillah.ChooseA();
        yield return WaitGame(0.6f);

        // The beis din with two dayanim and the rov in front of it.
        var dinSpot = g.FindBuildSpot(BuildKind.BeisDin, (shul ? shul.transform.position : tc.transform.position) + new Vector3(12, 0, -4));
        // The beis din stands 12 m east and 4 m south of the synagogue, or of the town centre if
        // there is no synagogue.
        var din = g.PlaceBuilding(BuildKind.BeisDin, dinSpot, 180f, true, Team.Player);
        var dayanim = new List<Unit>();
        if (din)
        {
            // Two dayanim are appointed; one that fails to appear is simply left out of the list.
            for (int i = 0; i < 2; i++)
            {
                var dayan = g.Appoint(UnitKind.Dayan, din);
                if (dayan) dayanim.Add(dayan);
            }
        }
        // Learning at least 205 and population 25 come before the tier 3 badge shot.
        Building.Learning = Mathf.Max(Building.Learning, 205f);
        for (int i = 0; g.PopUsed < 25 && i < 20; i++)
            g.SpawnUnit(UnitKind.Villager, tc.transform.position + tc.transform.forward * 15f + new Vector3(i % 5 * 1.6f - 3f, 0, i / 5 * 1.6f), Team.Player);
        if (din)
        {
            // front is 3.5 m beyond the beis din's front edge.
            var front = din.transform.position + din.transform.forward * (din.footprint.y * 0.5f + 3.5f);
            var three = new List<Unit>(dayanim);
            // The rov is inserted at index 1 so he stands in the middle of the line.
            if (rov) three.Insert(1, rov);
            // Slots lie at (i − 1) × 2.2 m along the building's right: −2.2, 0 and 2.2 for three
            // people.
            for (int i = 0; i < three.Count; i++)
                three[i].CmdMove(front + din.transform.right * ((i - 1) * 2.2f));
            yield return WaitGame(5f);
            Debug.Log("[V050] after beis din " + K050());
            yield return Look(front, 22f, 0.8f);
            g.Select(three);
            yield return WaitGame(0.4f);
            foreach (var member in three) FaceCam(member);
            yield return Frames(2);
            yield return Snap("v15_beis_din");
            yield return AnimBurst("v15_beis_din_idle", three.SelectMany(u => u.GetComponentsInChildren<Animator>()));
            g.ClearSelection();
            g.SelectBuilding(din);
            yield return WaitGame(0.4f);
            yield return Snap("v16_beis_din_selected");
            g.ClearSelection();
        }
        yield return Look(tc.transform.position, 70f, 0.6f);
        yield return Snap("v17_badge_tier3");
        HUD.I.Toast(HUD.I.KehillahHint());
        yield return WaitGame(0.3f);
        var builders = g.units.Where(u => u && !u.dead && u.kind == UnitKind.Villager && !u.inside).Take(2).ToList();
        if (builders.Count > 0)
        {
            g.Select(builders);
            HUD.I.OpenBuildMenu();
            yield return WaitGame(0.8f);
            yield return Snap("v18_build_menu");
            g.ClearSelection();
        }

        // Save, remove the animals, and load.
        int an0 = Animal.All.Count(a => a && !a.dead);
        // Animals and appointed units and boats are counted before the save, so the log can
        // compare them after the load.
        int off0 = g.units.Count(u => u && !u.dead && (u.kind == UnitKind.Shochet || u.kind == UnitKind.Rov || u.kind == UnitKind.Dayan || u.kind == UnitKind.FishingBoat));
        int t0 = Kehillah.Tier;
        // Save slot 1 is used for this town.
        TownSave.Save(1);
        // Animals are destroyed after the save, so any restored after the load can only come from
        // it.
        foreach (var animal in Animal.All.ToList())
            if (animal) Object.Destroy(animal.gameObject);
        yield return WaitGame(0.4f);
        // Loading slot 1; the log compares animals, offices and tier before and after and checks
        // that the farm, dock and beis din exist.
        bool ok = TownSave.Load(1);
        yield return WaitGame(1.5f);
        int an1 = Animal.All.Count(a => a && !a.dead);
        int off1 = g.units.Count(u => u && !u.dead && (u.kind == UnitKind.Shochet || u.kind == UnitKind.Rov || u.kind == UnitKind.Dayan || u.kind == UnitKind.FishingBoat));
        var restoredFarm = g.buildings.FirstOrDefault(b => b && b.kind == BuildKind.Farm);
        bool hasDock = g.buildings.Any(b => b && b.kind == BuildKind.Dock);
        bool hasDin = g.buildings.Any(b => b && b.kind == BuildKind.BeisDin);
        Debug.Log($"[V050] save/restore ok={ok} animals {an0}->{an1} offices+boats {off0}->{off1} tier {t0}->{Kehillah.Tier} farm={restoredFarm != null} dock={hasDock} din={hasDin}");
        if (restoredFarm)
        {
            yield return Look(restoredFarm.transform.position, 28f, 1.2f);
            yield return Snap("v19_restored_farm");
        }
        CodexUI.Ensure();
        CodexUI.I.Open("shochet");
        yield return WaitReal(0.8f);
        yield return Snap("v20_sefer_shochet");
        CodexUI.I.Open("fishing");
        yield return WaitReal(0.6f);
        yield return Snap("v21_sefer_fishing");
        CodexUI.I.Close();
        yield return WaitGame(0.3f);
        // The title screen shot is taken only in the V051 runs.
        if (V051())
        {
            MainMenu.Show();
            yield return WaitReal(1.5f);
            yield return Snap("v22_title_menu");
        }
        yield return WaitReal(1.5f);
        yield return Frames(8);
    }

    IEnumerator V050WormsShots()
    {
        Campaign.UnlockSpeyer();
        TownSave.Clear(2);
        float wait = 0f;
        while ((Game.I == null || !Roads.Worms) && wait < 25f)
        {
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        wait = 0f;
        while (Cinematic.Playing && wait < 4f)
        {
            if (Cinematic.I) Cinematic.I.Finish();
            wait += Time.unscaledDeltaTime;
            yield return null;
        }
        yield return WaitGame(1.5f);
        var g = Game.I;
        Debug.Log($"[V050W] worms ready={Game.V050Ready} {K050()} shochetHouse={g.buildings.Any(b => b && b.kind == BuildKind.ShochetHouse)}");
        yield return SnapWormsOpening();
        if (Fog.I) Fog.I.KeepRevealed(Roads.Landing, 30f);
        yield return Look(Roads.Landing + new Vector3(6, 0, 0), 24f, 0.8f);
        yield return Snap("w01_landing_close");
        var house = g.buildings.FirstOrDefault(b => b && b.kind == BuildKind.ShochetHouse);
        if (house)
        {
            if (Fog.I) Fog.I.KeepRevealed(house.transform.position, 20f);
            g.SelectBuilding(house);
            yield return Look(house.transform.position, 26f, 0.8f);
            yield return Snap("w02_shochet_house");
            g.ClearSelection();
        }
        var camp = Campaign.I;
        int guard = 0;
        // The campaign is advanced up to eight times, 0.3 s apart, until it reaches the rov task.
        while (camp && camp.Started && camp.Index < Campaign.RovIdx && guard++ < 8)
        {
            camp.DebugComplete();
            yield return WaitGame(0.3f);
        }
        yield return WaitGame(0.8f);
        yield return Look(new Vector3(0, 0, 8), 70f, 0.6f);
        yield return Snap("w03_rov_task");
        Debug.Log($"[V050W] task idx={(camp ? camp.Index : -1)} {K050()}");
        yield return WaitReal(1.5f);
        yield return Frames(8);
    }

    /// <summary>
    /// Writes a numbered frame sequence into dir/prefix_frames, one PNG per rendered frame.
    /// </summary>
    IEnumerator Record()
    {
        recording = true;
        var fd = System.IO.Path.Combine(dir, prefix + "_frames");
        System.IO.Directory.CreateDirectory(fd);
        // The frame count is the video length times fps: 10 s at 30 fps gives 300 files, f00000 to
        // f00299. With captureFramerate set, each frame is 1/fps of game time, so the sequence
        // plays back at game speed.
        int frames = Mathf.RoundToInt(video * fps);
        for (int i = 0; i < frames; i++)
        {
            // Waiting for the end of each frame gives one capture per rendered frame, taken after
            // that frame is drawn.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(fd, $"f{i:00000}.png"));
        }
        recording = false;
    }
}
