/*
 * Runs a scripted, self-checking pass over the camera and touch controls. It clears saved story
 * state, starts a new game from the main menu, then feeds simulated fingers, mouse drags and key
 * input through TouchController and inspects CameraRig, HUD, WallTool and Game state after each
 * gesture. Helpers wait in frames, in real time or on a capped camera clock, build two-finger
 * poses from a centre, radius and angle, and measure UI rectangles and near-black screen pixels.
 * Each Check updates the shared pass and fail counts and logs a line, and Shot writes PNGs named
 * from the run's directory and prefix. Run must be driven as a coroutine, because every step
 * yields frames between input and inspection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

/// <summary>v0.6.14.1 — touch camera &amp; compass.</summary>
public static class V06141Capture
{
    /// <summary>
    /// dir and prefix are set at the start of Run and read by Shot to build file names. pass and
    /// fail are reset there and reported in the final log line, so they count only the current run.
    /// </summary>
    static string dir, prefix; static int pass, fail;
    /// <summary>
    /// The file name is prefix, an underscore, the tag and ".png" inside dir; prefix "v6141" with
    /// tag "north" gives "v6141_north.png". Callers yield a couple of frames after each Shot before
    /// moving the view again.
    /// </summary>
    static void Shot(string tag) { var p = Path.Combine(dir, prefix + "_" + tag + ".png"); ScreenCapture.CaptureScreenshot(p); Debug.Log("[V06141] shot " + p); }
    /// <summary>
    /// A failed check only increments fail and logs a FAIL line. It never stops the run, so later
    /// sections still execute against whatever state earlier ones left behind.
    /// </summary>
    static void Check(string what, bool ok) { if (ok) pass++; else fail++; Debug.Log("[V06141] " + (ok ? "PASS" : "FAIL") + " " + what); }
    static void Note(string s) { Debug.Log("[V06141] note " + s); }
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
    /// <summary>
    /// Timed by a Stopwatch, so the wait ignores Time.timeScale. It returns when the condition
    /// holds or max real seconds pass, and does not report which of the two ended it.
    /// </summary>
    static IEnumerator Real(Func<bool> c, float max) { var sw = Stopwatch.StartNew(); while (!c() && sw.Elapsed.TotalSeconds < max) yield return null; }
    /// <summary>
    /// Shared by CamWait and its callers: CamWait resets it to zero and advances it, and callers
    /// read it afterwards to learn how long the camera took, as the release-inertia and
    /// compass-easing checks do.
    /// </summary>
    static float camClock;
    /// <summary>
    /// Each frame adds unscaled delta time capped at 0.1 s, so one long frame cannot jump the
    /// clock, and the guard stops the loop after 400 frames whatever the clock says. Example: with
    /// maxCam 3 at about 0.0167 s per frame, the clock reaches 3 after about 180 frames, inside the
    /// guard.
    /// </summary>
    static IEnumerator CamWait(Func<bool> c, float maxCam) { camClock = 0; int guard = 0; while (!c() && camClock < maxCam && guard++ < 400) { yield return null; camClock += Mathf.Min(Time.unscaledDeltaTime, 0.1f); } }
    static IEnumerator WaitReal(float s) { var sw = Stopwatch.StartNew(); while (sw.Elapsed.TotalSeconds < s) yield return null; }

    /// <summary>
    /// These shortcuts read the singletons on every access, so they pick up instances created once
    /// the game has loaded; Run waits for them to be non-null before using them.
    /// </summary>
    static CameraRig Rig => CameraRig.I;
    static TouchController TC => TouchController.I;
    static Camera Cam => Camera.main;
    /// <summary>
    /// Center and Short are recomputed from Screen on every read. Gesture sizes and offsets are
    /// given as fractions of Short so they scale with the shorter screen side.
    /// </summary>
    static Vector2 Center => new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    static float Short => Mathf.Min(Screen.width, Screen.height);

    static IEnumerator LookAt(Vector3 p, float dist, float yaw)
    {
        // The pose is applied, three frames run, then it is applied again with three more frames,
        // so after LookAt returns the rig sits at the requested focus, distance and yaw with those
        // frames already rendered.
        Rig.SnapTo(p, dist);
        Rig.SetYawNow(yaw);
        yield return Frames(3);
        Rig.SnapTo(p, dist);
        Rig.SetYawNow(yaw);
        yield return Frames(3);
    }
    static IEnumerator Settle()
    {
        // Waits on the capped camera clock until the eased yaw is within 0.05° of the rig's target
        // yaw, for at most 3 camera seconds, then yields two frames so the following readings come
        // after further updates.
        yield return CamWait(() => Mathf.Abs(Rig.yaw - YawTarget()) < 0.05f, 3f);
        yield return Frames(2);
    }
    static float YawTarget()
    {
        return Rig.TargetYaw;
    }
    /// <summary>
    /// The implicit Vector3-to-Vector2 conversion drops depth, so a point behind the camera still
    /// yields a screen position; only the box-select block below tests the z value.
    /// </summary>
    static Vector2 Scr(Vector3 w) => Cam.WorldToScreenPoint(w);
    /// <summary>
    /// Screen angle in degrees measured counter-clockwise from +x: (0,1) gives 90, (-1,0) gives
    /// 180, (0,-1) gives -90.
    /// </summary>
    static float Ang(Vector2 v) => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    static Vector2 Rot(Vector2 v, float deg)
    { float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r); return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c); }
    static TouchController.SimFinger[] Pair(Vector2 c, float r, float ang, bool began = false)
    {
        // Fingers 10 and 11 sit at c minus and c plus this offset, so they are 2r apart on a line
        // at angle ang. Example: c=(500,300), r=100, ang=90 puts them at (500,200) and (500,400).
        // began marks both as new contacts.
        var off = Rot(new Vector2(r, 0), ang);
        return new[] { new TouchController.SimFinger(10, c - off, began, false), new TouchController.SimFinger(11, c + off, began, false) };
    }
    /// <summary>
    /// Sends both fingers down at startDeg, then over steps frames interpolates the angle to
    /// startDeg+totalDeg and the radius to r*spread; 90° over 18 steps turns 5° per frame. With
    /// lift false the fingers stay down, so callers can read TC.Lock before lifting themselves.
    /// </summary>
    static IEnumerator TwoFinger(Vector2 c, float r, float totalDeg, float spread, int steps = 12, bool lift = true, float startDeg = 0)
    {
        TC.SimulateTouches(Pair(c, r, startDeg, true)); yield return null;
        for (int i = 1; i <= steps; i++)
        {
            float k = (float)i / steps;
            TC.SimulateTouches(Pair(c, r * Mathf.Lerp(1f, spread, k), startDeg + totalDeg * k));
            yield return null;
        }
        var hold = Stopwatch.StartNew();
        // The final pose is held for at least 0.15 s of real time, and the do-while sends it at
        // least once even if that time has already passed.
        do { TC.SimulateTouches(Pair(c, r * spread, startDeg + totalDeg)); yield return null; } while (hold.Elapsed.TotalSeconds < 0.15);
        if (lift) { TC.SimulateTouches(Array.Empty<TouchController.SimFinger>()); yield return null; }
    }
    /// <summary>
    /// Sends a began and an ended event for finger 1 at the same point before yielding, so the
    /// contact has no movement and lasts a single frame.
    /// </summary>
    static IEnumerator Tap(Vector2 p)
    {
        TC.SimulateTouches(new[] { new TouchController.SimFinger(1, p, true, false) });
        TC.SimulateTouches(new[] { new TouchController.SimFinger(1, p, false, true) });
        yield return null;
    }
    static Rect ScreenRect(RectTransform rt)
    {
        // A missing transform gives Rect.zero, which fails the size tests in Visible.
        if (!rt) return Rect.zero;
        var c = new Vector3[4]; rt.GetWorldCorners(c);
        // Min and max of the opposite corners 0 and 2 keep the rectangle's width and height
        // positive even if those corners come back swapped.
        return Rect.MinMaxRect(Mathf.Min(c[0].x, c[2].x), Mathf.Min(c[0].y, c[2].y), Mathf.Max(c[0].x, c[2].x), Mathf.Max(c[0].y, c[2].y));
    }
    /// <summary>
    /// An element must be active in the hierarchy and more than 4 px in both dimensions, so
    /// collapsed or hidden HUD parts never count as overlapping.
    /// </summary>
    static bool Visible(RectTransform rt) { return rt && rt.gameObject.activeInHierarchy && ScreenRect(rt).width > 4 && ScreenRect(rt).height > 4; }
    static bool Intersects(RectTransform a, RectTransform b, float pad = 2f)
    {
        // A rect compared with itself is never a hit, which lets callers pass the compass's own
        // siblings list without filtering it first.
        if (!Visible(a) || !Visible(b) || a == b) return false;
        Rect ra = ScreenRect(a), rb = ScreenRect(b);
        // Both rects shrink by pad on every side before Overlaps, so a shared strip narrower than
        // twice pad is ignored. Example: with pad 2 and 3 px of overlap, the shrunken rects are 1
        // px apart and no hit is reported. Width and height are clamped at zero for tiny rects.
        ra = new Rect(ra.xMin + pad, ra.yMin + pad, Mathf.Max(0, ra.width - 2 * pad), Mathf.Max(0, ra.height - 2 * pad));
        rb = new Rect(rb.xMin + pad, rb.yMin + pad, Mathf.Max(0, rb.width - 2 * pad), Mathf.Max(0, rb.height - 2 * pad));
        return ra.Overlaps(rb);
    }
    static bool OverUI(Vector2 p)
    {
        // Any raycast result from any raycaster counts as UI under the point; with no EventSystem
        // the point is reported as not over UI.
        if (!EventSystem.current) return false;
        var rr = new List<RaycastResult>();
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = p }, rr);
        return rr.Count > 0;
    }
    static Unit FreeVillager(Vector3 near)
    {
        // Nearest player villager that is alive, outside, unhurt, not shamash and visible to the
        // player; FirstOrDefault returns null when none qualifies. Ordering by sqrMagnitude keeps
        // the same order as true distance without a square root.
        return Game.I.units.Where(u => u
            && u.team == Team.Player && u.kind == UnitKind.Villager
            && !u.dead && !u.inside && !u.hurt && !u.shamash && u.visibleToPlayer)
            .OrderBy(u => (u.transform.position - near).sqrMagnitude).FirstOrDefault();
    }
    static (int tap, int conf, int box, int wallUp, int lp) Counters()
    {
        // Snapshot of five static counters. Sections take one before and one after a gesture and
        // compare every field to show it fired no tap, confirm, box select, wall-end lift or long
        // press.
        return (Game.TapCount, Game.ConfirmCount, Game.BoxCount, WallTool.UpCount, TouchController.LongPressCount);
    }
    static string CStr((int tap, int conf, int box, int wallUp, int lp) c)
    {
        return $"tap={c.tap} confirm={c.conf} box={c.box} wallUp={c.wallUp} long={c.lp}";
    }
    static HashSet<Building> Walls()
    {
        // Live palisades and gates only. A set taken before a placement and one taken after give
        // the newly placed pieces by difference.
        return new HashSet<Building>(Game.I.buildings.Where(b => b && !b.dead
            && (b.kind == BuildKind.Palisade || b.kind == BuildKind.Gate)));
    }
    /// <summary>
    /// Distance in the XZ plane from p to segment ab, ignoring height. t is the projection clamped
    /// to [0,1], so a point past an end measures to that end; a segment shorter than about 0.01 m
    /// measures to a. Example: a=(0,0,0), b=(10,0,0), p=(12,5,0) clamps t to 1 and returns 2.
    /// </summary>
    static float DistToSeg(Vector3 p, Vector3 a, Vector3 b)
    {
        var pa = new Vector2(p.x, p.z);
        var da = new Vector2(a.x, a.z);
        var ab = new Vector2(b.x, b.z) - da;
        float t = ab.sqrMagnitude < .0001f ? 0 : Mathf.Clamp01(Vector2.Dot(pa - da, ab) / ab.sqrMagnitude);
        return Vector2.Distance(pa, da + ab * t);
    }
    static IEnumerator HandleInView()
    {
        var want = new Vector2(Screen.width * 0.6f, Screen.height * 0.5f);
        // Pans so the wall tool's B handle lands at 60% of the width and half the height;
        // ApplyPose moves the camera now so the next Scr(wt.B) reads the new position.
        Rig.PanPixels(want - Scr(WallTool.I.B));
        Rig.ApplyPose();
        yield return Frames(2);
    }
    /// <summary>
    /// A house build spot near seed; the wall and ghost sections use it to find free ground.
    /// </summary>
    static Vector3 Spot(Vector3 seed) => Game.I.FindBuildSpot(BuildKind.House, seed);

    static void ClearStory()
    {
        // For chapters 1 and 2 deletes the task, done, prog and raid1 keys and the town save; c=2
        // with "prog" gives "shum_ch2_prog". Then it clears the unlock and M01 keys, resets goal
        // hints, saves PlayerPrefs and turns Shabbos debug off, so the new session begins with no
        // story progress.
        for (int c = 1; c <= 2; c++)
        {
            foreach (var f in new[] { "task", "done", "prog", "raid1" })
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
        Shabbos.SetDebug(false);
    }
    static IEnumerator MeasureBlack()
    {
        // Waiting for end of frame lets the capture contain the fully rendered frame.
        yield return new WaitForEndOfFrame();
        var tex = ScreenCapture.CaptureScreenshotAsTexture();
        var px = tex.GetPixels32();
        int n = 0, dark = 0;
        // Samples every 37th pixel and counts as near-black any whose r+g+b is below 12; the
        // sampled fraction goes into lastBlack, or 1 when no pixel was sampled. Example: 10,000
        // samples with 150 dark give 0.015. The texture is destroyed afterwards so repeated calls
        // do not pile up textures.
        for (int i = 0; i < px.Length; i += 37)
        {
            n++;
            var c = px[i];
            if (c.r + c.g + c.b < 12) dark++;
        }
        Object.Destroy(tex);
        lastBlack = n > 0 ? (float)dark / n : 1f;
    }
    /// <summary>
    /// Starts at -1 and means nothing until MeasureBlack has run; every check that reads it calls
    /// MeasureBlack immediately before.
    /// </summary>
    static float lastBlack = -1f;
    /// <summary>
    /// The numbered sections run in fixed order and share state: the town-centre start point,
    /// shortDist, the added resources and the HUD reference. Most sections reset yaw, zoom,
    /// selection or tool state before the next one begins.
    /// </summary>
    public static IEnumerator Run(string d, string pfx)
    {
        var g = default(Game);
        // An empty or null prefix falls back to "v6141".
        dir = d; prefix = string.IsNullOrEmpty(pfx) ? "v6141" : pfx;
        pass = fail = 0;
        Debug.Log($"[V06141] start {prefix} {Screen.width}x{Screen.height} ver={Application.version} vc={GameVersion.Build}");
        // Only the version string is checked; the build number appears in the log and label only.
        Check($"version label matches the build ({Application.version}, {GameVersion.Build})",
              Application.version == "0.6.14.1");

        ClearStory();
        // Waits up to 60 real seconds for the main menu, then starts a new game on chapter 2
        // through the menu, or launches directly when no menu instance exists.
        yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60f);
        yield return Frames(4);
        if (MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.New, 2);
        else Campaign.Launch(2, Campaign.StartMode.New);
        // Waits up to 180 s for the game, HUD, rig and touch controller to exist, the menu to
        // close and Roads.Worms to hold, then up to 60 s for any cinematic to finish.
        yield return Real(() => Game.I && HUD.I && Rig && TC && !MainMenu.Showing && Roads.Worms, 180f);
        yield return Frames(10);
        yield return Real(() => !Cinematic.Playing, 60f);
        yield return Frames(4);
        g = Game.I;
        var hud = HUD.I;
        // Routes simulated fingers into the controller. It is switched off around the simulated
        // mouse drags, back on after them, and off at the end of the run.
        TouchController.SimTouchActive = true;
        // Adds wood, stone, grain and silver on top of the starting stock before the wall and
        // house placements in section 7.
        g.res[Res.Wood] += 3000; g.res[Res.Stone] += 600; g.res[Res.Grain] += 600; g.res[Res.Silver] += 600;
        hud.ClearToast();

        // DeltaAngle makes a yaw of 359.995 count as north as well as 0.
        Check($"a new session starts at north and the compass is hidden (yaw={Rig.yaw:0.0}, compass={hud.CompassButton != null})",
              Mathf.Abs(Mathf.DeltaAngle(0f, Rig.yaw)) < 0.01f && hud.CompassButton == null);

        // --- 1. two-finger twist: yaw changes, compass appears, no snap, no zoom ---
        var mh = g.buildings.FirstOrDefault(b => b && b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
        var start = mh ? mh.transform.position : Vector3.zero;
        // Camera distance used for most views: 58 in portrait, 46 in landscape.
        float shortDist = Screen.height > Screen.width ? 58f : 46f;
        yield return LookAt(start + new Vector3(-6, 0, -10), shortDist, 0);
        hud.ClearToast();
        var focus0 = Rig.focus;
        float dist0 = Rig.distance;
        float pitch0 = Cam.transform.eulerAngles.x;
        // Ground point a quarter of Short right of centre; after a 90° counter-clockwise twist it
        // should appear straight above centre, at screen angle about 90.
        var pivot = Rig.GroundAtScreen(Center + new Vector2(Short * 0.25f, 0)).Value;
        yield return TwoFinger(Center, Short * 0.22f, 90f, 1.0f, 18);
        yield return Settle();
        var scr = Scr(pivot) - Center;
        Check($"a two-finger twist orbits the camera (yaw 0 -> {Rig.yaw:0.0}, expected ~90, lock={TC.Lock})",
              Mathf.Abs(Mathf.DeltaAngle(90f, Rig.yaw)) < 4f);
        // Compares focus only in X and Z with a 0.6 m tolerance, so height changes from terrain do
        // not count as drift.
        Check($"the twist pivots on the screen-centre ground point (focus moved {Vector3.Distance(focus0, Rig.focus):0.00} m)",
              Vector3.Distance(new Vector3(focus0.x, 0, focus0.z), new Vector3(Rig.focus.x, 0, Rig.focus.z)) < 0.6f);
        // The distance tolerance is 5% of the start distance, 2.3 at 46; pitch may move by less
        // than 0.2°.
        Check($"pitch stays fixed ({pitch0:0.0} -> {Cam.transform.eulerAngles.x:0.0}) and the twist does not zoom ({dist0:0.0} -> {Rig.distance:0.0})",
              Mathf.Abs(Mathf.DeltaAngle(pitch0, Cam.transform.eulerAngles.x)) < .2f && Mathf.Abs(Rig.distance - dist0) < .05f * dist0);
        Check($"the town turns with the fingers (ground point right of centre is now above it, angle {Ang(scr):0})",
              Mathf.Abs(Mathf.DeltaAngle(90f, Ang(scr))) < 25f);
        Check($"the compass appears when off north (yaw {Rig.yaw:0.0})", hud.CompassButton != null);
        yield return WaitReal(.3f);
        Shot("rotated");
        yield return Frames(2);

        // --- 2. twist rotates continuously past 90° — never clamps or reverses ---
        float start2 = Rig.yaw;
        // Three more 90° twists, each lifting, add 270°. The net test subtracts raw yaws, so yaw
        // must keep counting past 360 rather than wrap: from 90 the end is near 360, which
        // DeltaAngle also reads as north.
        for (int s = 0; s < 3; s++)
        {
            yield return TwoFinger(Center, Short * 0.22f, 90f, 1.0f, 14, true);
        }
        yield return Settle();
        Check($"twist keeps going all the way round, 360° (yaw {start2:0} -> {Rig.yaw:0}, net {Rig.yaw - start2:0})",
              Mathf.Abs(Mathf.DeltaAngle(0f, Rig.yaw)) < 6f
              && Mathf.Abs(Rig.yaw - start2 - 270f) < 12f);
        // Back to north before the pinch tests.
        Rig.SetYawNow(0f);
        yield return Frames(2);

        // --- 3. pinch zooms, horizontal fingers, does not yaw; wrong-axis pair never twists ---
        float distBefore = Rig.distance, yawBefore = Rig.yaw;
        // 5° of turn with the radius growing to 1.35 times should lock as Pinch. lift is false so
        // TC.Lock is read while both fingers are still down, and the lift follows by hand.
        yield return TwoFinger(Center, Short * 0.2f, 5f, 1.35f, 10, false);
        var lk1 = TC.Lock; TC.SimulateTouches(Array.Empty<TouchController.SimFinger>()); yield return Frames(2);
        yield return Settle();
        Check($"a pinch locks as Pinch and does not yaw (lock={lk1}, yaw {yawBefore:0.0}->{Rig.yaw:0.0}, dist target {distBefore:0.0}->{Rig.TargetDist:0.0})",
              lk1 == TouchController.TwoLock.Pinch && Mathf.Abs(Rig.yaw - yawBefore) < .01f && Mathf.Abs(Rig.TargetDist - distBefore) > 0.5f);
        Rig.SetZoom(shortDist);
        yield return WaitReal(.6f);

        distBefore = Rig.TargetDist; yawBefore = Rig.yaw;
        // 30° of turn with only 7% spread should lock as Twist, yaw by about 30 within 3°, and
        // leave the target distance unchanged.
        yield return TwoFinger(Center, Short * 0.2f, 30f, 1.07f, 10, false);   // twist + small zoom
        var lk2 = TC.Lock; TC.SimulateTouches(Array.Empty<TouchController.SimFinger>()); yield return Frames(2);
        yield return Settle();
        Check($"a twist with a small spread locks as Twist and does not zoom (lock={lk2}, yaw {yawBefore:0.0}->{Rig.yaw:0.0}, dist target {distBefore:0.0}->{Rig.TargetDist:0.0})",
              lk2 == TouchController.TwoLock.Twist && Mathf.Abs(Rig.yaw - yawBefore - 30) < 3 && Mathf.Abs(Rig.TargetDist - distBefore) < .01f);

        // The lock holds for the whole contact — a turn after the pinch never yaws.
        yawBefore = Rig.yaw;
        TC.SimulateTouches(Pair(Center, Short * 0.2f, 0f, true));
        yield return null;
        // The spread grows 6% per frame to 1.36 times in six frames, then eight frames turn 6°
        // each, 48° in all; the lock read after each phase must stay Pinch and yaw must not move.
        for (int s = 1; s <= 6; s++) { TC.SimulateTouches(Pair(Center, Short * 0.2f * (1 + 0.06f * s), 0)); yield return null; }
        var lk3 = TC.Lock;
        for (int s = 1; s <= 8; s++) { TC.SimulateTouches(Pair(Center, Short * 0.2f * 1.36f, 6f * s)); yield return null; }
        var lk4 = TC.Lock;
        TC.SimulateTouches(Array.Empty<TouchController.SimFinger>()); yield return Frames(2);
        yield return Settle();
        Check($"the lock holds for the whole contact (pinch then a 48° turn: {lk3} -> {lk4}, yaw {yawBefore:0.0}->{Rig.yaw:0.0})",
              lk3 == TouchController.TwoLock.Pinch && lk4 == TouchController.TwoLock.Pinch && Mathf.Abs(Rig.yaw - yawBefore) < .01f);
        Rig.SetZoom(shortDist);
        yield return WaitReal(.6f);

        // Below both thresholds: nothing fires, viewpoint untouched.
        distBefore = Rig.TargetDist; yawBefore = Rig.yaw;
        // 10° of turn and 5% spread, below both thresholds named in the check, so the lock must
        // stay None and neither yaw nor distance may change.
        yield return TwoFinger(Center, Short * 0.2f, 10f, 1.05f, 8, false);
        var lk5 = TC.Lock; TC.SimulateTouches(Array.Empty<TouchController.SimFinger>()); yield return Frames(2);
        yield return Settle();
        Check($"under 12° and under the pinch threshold nothing locks (lock={lk5}, yaw {yawBefore:0.0}->{Rig.yaw:0.0}, dist {distBefore:0.0}->{Rig.TargetDist:0.0})",
              lk5 == TouchController.TwoLock.None && Mathf.Abs(Rig.yaw - yawBefore) < .01f && Mathf.Abs(Rig.TargetDist - distBefore) < .01f);

        // Threshold boundary: the pinch needs max(10%, 28 px); +20 / +32 px straddle it.
        TC.SimulateTouches(Pair(Center, 50f, 0, true)); yield return null;
        TC.SimulateTouches(Pair(Center, 60f, 0)); yield return null;
        var lk6 = TC.Lock;
        TC.SimulateTouches(Pair(Center, 66f, 0)); yield return null;
        var lk7 = TC.Lock;
        TC.SimulateTouches(Array.Empty<TouchController.SimFinger>()); yield return Frames(2);
        Check($"pinch needs max(10%, 28 px): +20 px on a 100 px start = {lk6}, +32 px = {lk7}",
              lk6 == TouchController.TwoLock.None && lk7 == TouchController.TwoLock.Pinch);
        Rig.SetZoom(shortDist);
        yield return WaitReal(.6f);

        // --- 4. release inertia: a released spin carries yaw a little and stops ---
        Rig.SetYawNow(20f);
        yield return null;
        Rig.ReleaseSpin(200f);
        // The camClock > 0.05 term stops the wait from ending on the first frame, when yaw may
        // still equal its target. The check wants yaw between 25 and 56 and rest within one camera
        // second.
        yield return CamWait(() => camClock > 0.05f && Mathf.Abs(Rig.yaw - YawTarget()) < 0.05f, 3f);
        float t1 = camClock;
        Check($"release inertia carries a little and comes to rest quickly (yaw 20 -> {Rig.yaw:0.0}, rest after {t1:0.00}s)",
              Rig.yaw > 25 && Rig.yaw < 56 && t1 < 1.0f);

        // --- 5. finger, key and edge pan stay screen-relative at every yaw ---
        foreach (float yaw in new[] { 0f, 90f, 180f, 270f, 45f })
        {
            yield return LookAt(start + new Vector3(-6, 0, -10), shortDist, yaw);
            var from = Center + new Vector2(-Short * 0.1f, -Short * 0.05f);
            var drag = new Vector2(Short * 0.2f, Short * 0.12f);
            // Ground point under the finger where it lands; after the drag it must project back
            // within 6% of Short of where the finger ended.
            var world = Rig.GroundAtScreen(from).Value;
            TC.SimulateTouches(new[] { new TouchController.SimFinger(2, from, true, false) }); yield return null;
            for (int s = 1; s <= 6; s++) { TC.SimulateTouches(new[] { new TouchController.SimFinger(2, from + drag * (s / 6f), false, false) }); yield return null; }
            TC.SimulateTouches(new[] { new TouchController.SimFinger(2, from + drag, false, true) });
            yield return null;
            // ApplyPose moves the camera before projecting, so Scr sees the pan from this frame.
            Rig.ApplyPose();
            var off = Scr(world) - (from + drag);

            var center = Rig.GroundAtScreen(Center).Value;
            var centerScr = Scr(center);
            // A key pan of (-1,0)*3; the check expects the centre ground point to move toward
            // screen angle 180, leftward, by more than a pixel at every yaw.
            TC.SimulateKeyPan(new Vector2(-1, 0) * 3f);
            Rig.ApplyPose();
            var key = Scr(center) - centerScr;

            var ground = Rig.GroundAtScreen(Center).Value;
            var groundScr = Scr(ground);
            var yaw0 = Rig.yaw;
            // Four edge-pan ticks with the pointer 2 px from the left edge at mid height. The
            // ground point may stay put within 0.5 px or move toward screen angle 0, but yaw must
            // not change.
            for (int i = 0; i < 4; i++) TC.EdgePanTick(new Vector2(2, Screen.height * 0.5f), true);
            Rig.ApplyPose();
            var edge = Scr(ground) - groundScr;

            Check($"pan is screen-relative at yaw {yaw:0} (finger keeps its ground point: off by {off.magnitude:0} px; D-key moves the world {Ang(key):0}°; left edge moves it {Ang(edge):0}°, edge pan yaw {yaw0:0.0}->{Rig.yaw:0.0})",
                  off.magnitude < Short * 0.06f
                  && Mathf.Abs(Mathf.DeltaAngle(180f, Ang(key))) < 20f && key.magnitude > 1f
                  && (edge.magnitude < 0.5f || Mathf.Abs(Mathf.DeltaAngle(0f, Ang(edge))) < 20f)
                  && Mathf.Abs(Rig.yaw - yaw0) < .001f);
            yield return null;
        }

        // --- 6. compass: appears only off north, points north, north tap eases back, one tick ---
        yield return LookAt(start + new Vector3(-6, 0, -10), shortDist, 2f);
        yield return Frames(2);
        bool wasHidden = hud.CompassButton == null;
        Rig.SetYawNow(4f); yield return Frames(2);
        bool nowShown = hud.CompassButton != null;
        Check($"the compass shows only off north (>3°): at 2° shown={!wasHidden}, at 4° shown={nowShown}",
              wasHidden && nowShown);

        yield return LookAt(start + new Vector3(-6, 0, -10), shortDist, 0);
        // A 120° twist puts the view well off north so the compass is on screen for the layout
        // checks.
        yield return TwoFinger(Center, Short * 0.22f, 120f, 1.0f, 18);
        yield return Settle();
        yield return Frames(3);
        var cr = hud.CompassButton;
        // The canvas-pixel diameter is only logged; the pass condition uses the on-screen
        // rectangle, at least 132 px on its shorter side.
        float diam = cr ? Mathf.Min(cr.rect.width, cr.rect.height) : 0f;
        var sr = ScreenRect(cr);
        Check($"the compass roundel is a >=132 px tap target ({diam:0} canvas px, {Mathf.Min(sr.width, sr.height):0} screen px at scale {hud.CanvasScale:0.00})",
              Mathf.Min(sr.width, sr.height) >= 132);
        // Any entry may be null or hidden, and Intersects treats those as no hit.
        var others = new List<(string, RectTransform)> {
            ("menu", hud.MenuButton), ("idle", hud.IdleButton), ("pause", hud.PauseButton), ("speed", hud.SpeedButton),
            ("bell", hud.BellButton), ("info plate", hud.InfoPlate), ("action bar", hud.ActionGrid),
            ("toast", hud.ToastRect), ("minyan", hud.MinyanHud), ("kehillah", hud.KehBadge),
            ("task card", Campaign.I ? Campaign.I.QuestCard : null), ("story card", M01Letter.I ? M01Letter.I.QuestCard : null)
        };
        // Every sibling under the compass's parent that carries a Button is added too, named by
        // its GameObject name, skipping the compass itself.
        if (cr && cr.parent) foreach (var tr in cr.parent) if ((RectTransform)tr != cr && ((Transform)tr).GetComponent<Button>() != null) others.Add((((Transform)tr).name, (RectTransform)tr));
        // Distinct collapses names that appear more than once, such as a sibling already listed
        // under the same name.
        var hits = others.Where(o => Intersects(cr, o.Item2)).Select(o => o.Item1).Distinct().ToList();
        Check($"the compass sits on the roundel rail by Menu and covers nothing (hits: {string.Join(",", hits)}; rect {sr})",
              cr && hits.Count == 0 && cr.parent == hud.MenuButton.parent);
        Check("the compass adds no text label (no new hint text)",
              cr && cr.GetComponentsInChildren<TMPro.TMP_Text>(true).Length == 0
                 && cr.GetComponentsInChildren<UnityEngine.UI.Text>(true).Length == 0);

        // Screen direction of world +Z, taken from the focus to a point 6 m north of it.
        var north = Scr(Rig.focus + Vector3.forward * 6f) - Scr(Rig.focus);
        float needle = hud.CompassNeedle ? hud.CompassNeedle.eulerAngles.z : -999f;
        // The needle's rest direction is taken as screen up, so its z rotation is added to 90: a z
        // rotation of 30 expects north at 120°. A missing needle gives -999, which fails the 15°
        // tolerance unless north happens to lie there.
        float expect = 90f + needle;
        Check($"the needle points to world north on screen (needle {Mathf.Repeat(expect, 360f):0}°, north {Mathf.Repeat(Ang(north), 360f):0}°)",
              Mathf.Abs(Mathf.DeltaAngle(expect, Ang(north))) < 15f);

        float yawBeforeTap = Rig.yaw;
        int snapsBefore = CameraRig.SnapCount;
        var ev = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = sr.center };
        // The click is sent straight to the compass object through ExecuteEvents at the centre of
        // its on-screen rect.
        ExecuteEvents.Execute(cr.gameObject, ev, ExecuteEvents.pointerClickHandler);
        yield return null;
        // One frame after the click the rig must still be snapping and more than 3° from north,
        // which shows the return is eased rather than instant.
        bool stillSnapping = Rig.SnappingNorth && Mathf.Abs(Mathf.DeltaAngle(0, Rig.yaw)) > 3f;
        yield return CamWait(() => !Rig.OffNorth && !Rig.SnappingNorth, 3f);
        // The reported time is camClock plus 0.1 s and must lie between 0.12 and 0.6 s; SnapCount
        // must rise by exactly one and yaw end within 0.01° of zero.
        float eased = camClock + .1f;
        yield return Frames(2);
        Check($"a compass tap eases back to north (yaw {yawBeforeTap:0} -> {Rig.yaw:0.0}, easing={stillSnapping}, {eased:0.00}s, snaps {snapsBefore}->{CameraRig.SnapCount})",
              CameraRig.SnapCount == snapsBefore + 1 && stillSnapping && Mathf.Abs(Rig.yaw) < .01f && eased > .12f && eased < .6f);
        Check($"the compass hides again at north ({hud.CompassButton == null})", hud.CompassButton == null);

        yield return WaitReal(.3f);
        Shot("north");
        yield return Frames(2);

        // A new twist interrupts the snap (does not continue toward north).
        Rig.SetYawNow(100f); yield return null;
        // A snap from 100° gets two frames to start before the twist.
        Rig.SnapNorth(); yield return null;
        yield return null;
        Rig.TwistBy(10f);
        // Read in the same frame as TwistBy, so the snap flag must clear at once; half a second
        // later yaw must still be off north.
        bool snapStopped = !Rig.SnappingNorth;
        yield return WaitReal(.5f);
        Check($"a new twist interrupts the snap (snapping stopped={snapStopped}, yaw stays off north {Rig.yaw:0})",
              snapStopped && Rig.OffNorth);
        Rig.SetYawNow(0f);
        yield return Frames(2);

        // Q / E yaw the camera at 90°/s.
        yield return LookAt(start + new Vector3(-6, 0, -10), shortDist, 0);
        // Ten 0.1 s ticks in direction +1 make one second, 90° at 90°/s; five ticks in direction
        // -1 then bring it back to about 45. Both results allow 1°.
        for (int s = 0; s < 10; s++) TC.KeyYaw(1, 0.1f);     // 1.0 s at 90°/s
        yield return Settle();
        float afterQ = Rig.yaw;
        for (int s = 0; s < 5; s++) TC.KeyYaw(-1, 0.1f);     // back 0.5 s
        yield return Settle();
        Check($"Q / E yaw the camera at {TouchController.KeyYawSpeed:0}°/s (Q 1 s -> {afterQ:0.0}, then E 0.5 s -> {Rig.yaw:0.0})",
              Mathf.Abs(afterQ - 90f) < 1f && Mathf.Abs(Rig.yaw - 45f) < 1f);

        // Right-drag without Alt still pans and never yaws.
        TouchController.SimTouchActive = false;
        var panFocus = Rig.focus;
        float yawBeforeRight = Rig.TargetYaw;
        TC.SimulateRightDrag(began: true, ended: false, p: Center);
        yield return null;
        // Five steps of 4% of Short, then release at 20% to the right; focus must move more than 1
        // m while target yaw stays put.
        for (int s = 1; s <= 5; s++)
        { TC.SimulateRightDrag(false, false, Center + new Vector2(Short * 0.04f * s, 0)); yield return null; }
        TC.SimulateRightDrag(false, true, Center + new Vector2(Short * 0.2f, 0));
        yield return null;
        Check($"right-drag without Alt still pans and never yaws (focus moved {Vector3.Distance(panFocus, Rig.focus):0.0} m, yaw {yawBeforeRight:0.0}->{Rig.yaw:0.0})",
              Vector3.Distance(panFocus, Rig.focus) > 1f && Mathf.Abs(Rig.TargetYaw - yawBeforeRight) < .001f && Mathf.Abs(Rig.yaw - yawBeforeRight) < .1f);

        // Left-drag still box-selects and never yaws.
        int boxBefore = Game.BoxCount;
        var boxStart = Center + new Vector2(-Short * 0.15f, -Short * 0.1f);
        TC.SimulateLeft(began: true, ended: false, p: boxStart, shift: false);
        yield return null;
        for (int s = 1; s <= 5; s++)
        { TC.SimulateLeft(false, false, boxStart + new Vector2(Short * 0.06f * s, Short * 0.04f * s), false); yield return null; }
        TC.SimulateLeft(false, true, boxStart + new Vector2(Short * 0.3f, Short * 0.2f), false);
        yield return null;
        Check($"left-drag still box-selects and never yaws (box {boxBefore}->{Game.BoxCount}, yaw {Rig.yaw:0.0})",
              Game.BoxCount == boxBefore + 1 && Mathf.Abs(Rig.TargetYaw - yawBeforeRight) < .001f && Mathf.Abs(Rig.yaw - yawBeforeRight) < .1f);
        TouchController.SimTouchActive = true;
        g.ClearSelection();

        // --- 7. wall handle drag and placement under yaw; a second finger during a handle drag ---
        WallTool wt = WallTool.I;
        // ti spreads the wall spots 15 m apart in x, alternating 6 m in z, so each yaw places on
        // fresh ground; ti=2 seeds at (-4, 0, -38) from the start point.
        int ti = 0;
        foreach (float yaw in new[] { 0f, 90f, 180f, 270f, 45f })
        {
            var wallSpot = Spot(start + new Vector3(-34 + 15 * ti, 0, -38 + 6 * (ti % 2)));
            ti++;
            yield return LookAt(wallSpot, shortDist, yaw);
            hud.ClearToast();
            wt.Begin(WallTool.Mode.Wall);
            yield return Frames(2);
            yield return HandleInView();
            var before = Walls();
            var grabAt = Scr(wt.B);
            // Drag target 40% of the way from the handle toward centre, then 8% of Short upward.
            var dragTo = grabAt + (Center - grabAt) * 0.4f + new Vector2(0, Short * 0.08f);
            TC.SimulateTouches(new[] { new TouchController.SimFinger(3, grabAt, true, false) });
            yield return null;
            // Read one frame after the finger lands on the handle.
            bool grabbed = wt.Grabbing;
            for (int s = 1; s <= 6; s++)
            { TC.SimulateTouches(new[] { new TouchController.SimFinger(3, Vector2.Lerp(grabAt, dragTo, s / 6f), false, false) }); yield return null; }
            TC.SimulateTouches(new[] { new TouchController.SimFinger(3, dragTo, false, true) });
            yield return null;

            // err is the X/Z gap between the handle's final B and the ground under the finger's
            // end point.
            var wantWorld = Rig.GroundAtScreen(dragTo).Value;
            float err = Vector2.Distance(new Vector2(wt.B.x, wt.B.z), new Vector2(wantWorld.x, wantWorld.z));
            float handlePx = Vector2.Distance(Scr(wt.B), dragTo);
            // A, B and PlanOk are copied before Confirm, which is expected to close the tool.
            var lineA = wt.A;
            var lineB = wt.B;
            bool planOk = wt.PlanOk;
            wt.Confirm();
            yield return Frames(3);

            var added = Walls().Where(b => !before.Contains(b)).ToList();
            // Largest distance of any new piece from the planned line; 99 when nothing was placed,
            // so the check fails.
            float worst = added.Count > 0 ? added.Max(b => DistToSeg(b.transform.position, lineA, lineB)) : 99f;
            // A piece whose local +x runs along the line has y rotation equal to minus atan2(dz,
            // dx). Example: a line along +z gives atan2 90 and lineYaw -90, the same as 270.
            float lineYaw = -Mathf.Atan2(lineB.z - lineA.z, lineB.x - lineA.x) * Mathf.Rad2Deg;
            // Doubling the difference, wrapping it and halving makes a piece turned 180° count as
            // aligned. Example: a difference of 179 becomes 358, wraps to -2, and gives 1° of
            // error.
            float yawErr = added.Count > 0
                ? added.Max(b => Mathf.Abs(Mathf.DeltaAngle(0f, Mathf.DeltaAngle(lineYaw, b.transform.eulerAngles.y) * 2f)) / 2f)
                : 99f;
            // B counts as joined when it lies within 0.05 m of either end of an existing wall,
            // with ends at half length along transform.right: 4.6 for a gate, 4.1 for a palisade,
            // times the x scale.
            bool joined = before.Any(b =>
            {
                float half = (b.kind == BuildKind.Gate ? 4.6f : 4.1f) * b.transform.localScale.x;
                return new[] { b.transform.position + b.transform.right * half, b.transform.position - b.transform.right * half }
                    .Any(e => Vector2.Distance(new Vector2(e.x, e.z), new Vector2(lineB.x, lineB.z)) < 0.05f);
            });
            // Otherwise B must sit on whole-metre X and Z within 0.01 m to count as snapped.
            bool snapped = joined || (Mathf.Abs(lineB.x - Mathf.Round(lineB.x)) < 0.01f && Mathf.Abs(lineB.z - Mathf.Round(lineB.z)) < 0.01f);
            if (joined) Note($"yaw {yaw:0}: far end joined an existing wall end (WallTool.Snap, 3.5 m)");
            string label = $"wall at camera yaw {yaw:0}: handle drag (grab={grabbed}) puts the end under the finger ({err:0.0} m, handle {handlePx:0} px off), snapped={snapped} joined={joined}, placed {added.Count} on the world line (worst {worst:0.00} m, yaw err {yawErr:0.0}°, planOk={planOk})";
            // A joined end may sit up to 3.6 m from the finger, as the note logs a snap of 3.5 m;
            // an unjoined end must be within 1.2 m and its handle within half of GrabPx on screen.
            Check(label, grabbed && snapped && (joined ? err < 3.6f : err < 1.2f && handlePx < WallTool.GrabPx * 0.5f)
                       && added.Count > 0 && worst < 0.6f && yawErr < 2f && !WallTool.Active);
            // Closes the tool if Confirm left it open, so the next yaw starts clean.
            if (WallTool.Active) wt.End();
            yield return null;
        }

        // A second finger during a handle drag turns or zooms the view and keeps the plan.
        foreach (string mode in new[] { "twist", "pinch" })
        {
            // The pinch run seeds 16 m further along x so the two modes do not share ground.
            var modeSpot = Spot(start + new Vector3(-30 + (mode == "pinch" ? 16 : 0), 0, -58));
            yield return LookAt(modeSpot, shortDist, 30f);
            hud.ClearToast();
            wt.Begin(WallTool.Mode.Wall);
            yield return Frames(2);
            yield return HandleInView();
            var before = Walls();
            var c0 = Counters();
            float viewYaw = Rig.yaw, viewDist = Rig.TargetDist;
            var grab = Scr(wt.B);
            var hold = grab + (Center - grab) * 0.3f;
            TC.SimulateTouches(new[] { new TouchController.SimFinger(3, grab, true, false) });
            yield return null;
            for (int s = 1; s <= 4; s++)
            { TC.SimulateTouches(new[] { new TouchController.SimFinger(3, Vector2.Lerp(grab, hold, s / 4f), false, false) }); yield return null; }
            // The plan is recorded after the first finger has dragged and before the second lands;
            // A and B must still match it after the second finger's gesture and the first finger's
            // later move and lift.
            var endB = wt.B;
            var endA = wt.A;
            var second = hold + new Vector2(Short * 0.25f, 0);
            TC.SimulateTouches(new[] { new TouchController.SimFinger(3, hold, false, false), new TouchController.SimFinger(4, second, true, false) });
            yield return null;
            for (int s = 1; s <= 10; s++)
            {
                // The twist turns the second finger 4° per frame, 40° in all; the pinch scales its
                // offset by 1 + 0.05 per frame, up to 1.5 times.
                var off = Rot(second - hold, mode == "twist" ? 4f * s : 0f) * (mode == "pinch" ? 1f + 0.05f * s : 1f);
                TC.SimulateTouches(new[] { new TouchController.SimFinger(3, hold, false, false), new TouchController.SimFinger(4, hold + off, false, false) });
                yield return null;
            }
            // The second finger lifts first, then the lone first finger moves 12% of Short and
            // lifts; this must not move the plan, place a wall or change any counter.
            TC.SimulateTouches(new[] { new TouchController.SimFinger(3, hold, false, false) });
            yield return null;
            for (int s = 1; s <= 4; s++)
            { TC.SimulateTouches(new[] { new TouchController.SimFinger(3, hold + new Vector2(Short * 0.03f * s, 0), false, false) }); yield return null; }
            TC.SimulateTouches(new[] { new TouchController.SimFinger(3, hold + new Vector2(Short * 0.12f, 0), false, true) });
            yield return null;

            var c1 = Counters();
            int placed = Walls().Count(b => !before.Contains(b));
            bool kept = (wt.B - endB).sqrMagnitude < 0.0001f && (wt.A - endA).sqrMagnitude < 0.0001f;
            // A twist must change yaw by more than 15°; a pinch must change the target distance by
            // more than 1.
            bool viewChanged = mode == "twist" ? Mathf.Abs(Rig.yaw - viewYaw) > 15f : Mathf.Abs(Rig.TargetDist - viewDist) > 1f;
            Check($"wall handle drag + second finger {mode}, then lift: tool still open={WallTool.Active}, plan kept at last snap={kept}, placed {placed}, {CStr(c0)} -> {CStr(c1)}, view changed={viewChanged}",
                  WallTool.Active && kept && placed == 0
                  && c1.tap == c0.tap && c1.conf == c0.conf && c1.box == c0.box && c1.wallUp == c0.wallUp && c1.lp == c0.lp
                  && viewChanged);
            wt.Confirm();
            yield return Frames(3);
            int placedLater = Walls().Count(b => !before.Contains(b));
            // Confirm after the interrupted drag must still place the kept plan and close the
            // tool.
            Check($"a later Confirm still places that plan ({mode}: {placedLater} placed)", placedLater > 0 && !WallTool.Active);
            if (WallTool.Active) wt.End();
            Rig.SetZoom(shortDist);
            yield return WaitReal(.4f);
        }

        // With a house ghost up, a two-finger twist yaws the camera and leaves the ghost.
        var spot = Spot(start + new Vector3(-20, 0, -22));
        yield return LookAt(spot, shortDist, 30f);
        hud.ClearToast();
        g.BeginPlacement(BuildKind.House);
        yield return Frames(2);
        // Pointing the ghost at the spot's screen position places it there, and three frames let
        // it update.
        g.ghostPointer = Scr(spot);
        yield return Frames(3);
        // Falls back to the origin when no ghost position exists.
        var worldSpot = g.GhostPosition ?? Vector3.zero;
        float yawOnGhost = g.placeYaw;
        var c6 = Counters();
        float yawStart = Rig.yaw;
        var p5 = Scr(worldSpot);
        // Finger 5 holds on the ghost while finger 6 lands a quarter of Short right and slightly
        // up, then circles 4° per frame to 40°. Finger 6 lifts, finger 5 stays 0.2 s longer and
        // lifts on its own.
        TC.SimulateTouches(new[] { new TouchController.SimFinger(5, p5, true, false) });
        yield return null;
        var p6 = p5 + new Vector2(Short * 0.25f, Short * 0.05f);
        TC.SimulateTouches(new[] { new TouchController.SimFinger(5, p5, false, false), new TouchController.SimFinger(6, p6, true, false) });
        yield return null;
        for (int s = 1; s <= 10; s++)
        { TC.SimulateTouches(new[] { new TouchController.SimFinger(5, p5, false, false), new TouchController.SimFinger(6, p5 + Rot(p6 - p5, 4f * s), false, false) }); yield return null; }
        TC.SimulateTouches(new[] { new TouchController.SimFinger(5, p5, false, false) });
        yield return null;
        yield return WaitReal(.2f);
        TC.SimulateTouches(new[] { new TouchController.SimFinger(5, p5, false, true) });
        yield return null;
        yield return Settle();
        yield return Frames(2);
        // A missing ghost falls back to 999 so the position check fails.
        var gpAfter = g.GhostPosition ?? Vector3.one * 999;
        var cAfter = Counters();
        // Camera yaw must move more than 25° while the ghost's placeYaw stays within 0.01°.
        Check($"with a ghost up, a two-finger twist yaws the camera ({yawStart:0}->{Rig.yaw:0}) and not the ghost (placeYaw {yawOnGhost:0}->{g.placeYaw:0})",
              Mathf.Abs(Rig.yaw - yawStart) > 25 && Mathf.Abs(Mathf.DeltaAngle(yawOnGhost, g.placeYaw)) < 0.01f);
        Check($"the ghost stays on its world cell ({worldSpot.x:0.0},{worldSpot.z:0.0} -> {gpAfter.x:0.0},{gpAfter.z:0.0}) and finger-up did not confirm ({CStr(c6)} -> {CStr(cAfter)}, placing={g.placing})",
              Vector2.Distance(new Vector2(worldSpot.x, worldSpot.z), new Vector2(gpAfter.x, gpAfter.z)) < 0.01f
              && cAfter.tap == c6.tap && cAfter.conf == c6.conf && cAfter.box == c6.box && cAfter.wallUp == c6.wallUp && cAfter.lp == c6.lp
              && g.placing == BuildKind.House);

        // Rotate (90°) and Turn (15°) still turn the ghost.
        var rotBtn = hud.FindButton("Rotate"); var turnBtn = hud.FindButton("Turn");
        float yawBeforeBtn = g.placeYaw;
        // Invokes each button's onClick directly; the check wants +90 from Rotate and then +15
        // from Turn, and fails if either button was not found.
        if (rotBtn) rotBtn.GetComponent<Button>().onClick.Invoke();
        yield return null;
        float after90 = g.placeYaw;
        if (turnBtn) turnBtn.GetComponent<Button>().onClick.Invoke();
        yield return null;
        float after15 = g.placeYaw;
        Check($"Rotate (90°) and Turn (15°) still turn the ghost ({yawBeforeBtn:0} -> {after90:0} -> {after15:0}); R / Shift+R use the same RotateGhost",
              rotBtn && turnBtn && Mathf.Abs(Mathf.DeltaAngle(yawBeforeBtn + 90, after90)) < .01f
              && Mathf.Abs(Mathf.DeltaAngle(after90 + 15, after15)) < .01f);

        int housesBefore = g.buildings.Count(b => b && b.kind == BuildKind.House);
        // Taps the ghost's current screen position; exactly one more house must exist and
        // placement must end.
        yield return Tap(Scr(g.GhostPosition ?? spot));
        yield return Frames(3);
        int housesAfter = g.buildings.Count(b => b && b.kind == BuildKind.House);
        Check($"a later intentional tap still places it (houses {housesBefore}->{housesAfter}, placing={g.placing})", housesAfter == housesBefore + 1 && g.placing == null);
        // Cancels any placement still open so section 8 starts without a ghost.
        if (g.placing != null) g.CancelPlacement();

        // --- 8. camera after a rotate feeds tap-unit, tap-ground and box selection correctly ---
        var vill = FreeVillager(start);
        // Yaw 135 makes screen picking run through the rotated camera.
        yield return LookAt(vill ? vill.transform.position : start, 34f, 135f);
        // Clear any stale selection and toast left over from the previous section.
        hud.ClearToast(); g.ClearSelection();
        yield return Frames(2);

        // Aims at the villager's mid height rather than its feet.
        var unitAt = vill ? Scr(vill.transform.position + Vector3.up * vill.height * 0.5f) : Center;
        yield return Tap(unitAt);
        yield return Frames(2);
        bool selVill = vill && g.selection.Contains(vill);
        Check($"after a rotate a one-finger tap still selects a man (yaw {Rig.yaw:0}, selected={selVill})", selVill);
        // Pick the candidate nearest the centre that misses every man, every building, every animal and keeps off the HUD.
        Vector2 emptyTap = Vector2.zero; Vector3 wantPoint = Vector3.zero; bool foundEmpty = false;
        var offsets = new List<Vector2>();
        // A 7 by 9 grid of offsets in steps of 7% of Short, centre excluded: 62 candidates, tried
        // nearest first. The first that is off the HUD, hits a TerrainCollider within 1000 units
        // and has no unit or animal within 70 px is used.
        for (int rr = -4; rr <= 4; rr++) for (int ss = -3; ss <= 3; ss++)
            if (ss != 0 || rr != 0) offsets.Add(new Vector2(ss * 0.07f, rr * 0.07f));
        foreach (var sp in offsets.OrderBy(o => o.sqrMagnitude))
        {
            var cand = Center + sp * Short;
            if (!OverUI(cand) && Physics.Raycast(Cam.ScreenPointToRay(cand), out var hit, 1000f) && hit.collider is TerrainCollider
                && Game.I.PickUnit(cand, 70f) == null && Animal.Pick(cand, 70f) == null)
            {
                emptyTap = cand; wantPoint = hit.point; foundEmpty = true;
                break;
            }
        }
        // With no clear ground or no selected villager the move check is logged as failed.
        if (foundEmpty && selVill)
        {
            yield return Tap(emptyTap);
            yield return Frames(2);
            // MoveDest is compared with the tapped ground point in X and Z only; the villager must
            // also be in the Move state.
            float d1 = Vector2.Distance(new Vector2(vill.MoveDest.x, vill.MoveDest.z), new Vector2(wantPoint.x, wantPoint.z));
            Check($"after a rotate a tap on empty ground moves him to the tapped world point ({d1:0.00} m off, state={vill.state})",
                  d1 < 1.0f && vill.state == Unit.State.Move);
        }
        else Check($"after a rotate a tap on empty ground moves him to the tapped world point (no clear ground found={foundEmpty}, sel={selVill})", false);

        // A building of the player's with no man near it, at yaw 225 (the manor if none).
        var bldAt = g.buildings.Where(b => b && !b.dead && b.complete && b.team == Team.Player && b.kind != BuildKind.Palisade && b.kind != BuildKind.Gate)
            .FirstOrDefault(b => !g.units.Any(u => u && !u.dead && !u.inside && (u.transform.position - b.transform.position).sqrMagnitude < 12 * 12))
            ?? mh;
        g.ClearSelection();
        if (bldAt)
        {
            yield return LookAt(bldAt.transform.position, 40f, 225f);
            hud.ClearToast();
            yield return Tap(Scr(bldAt.transform.position + Vector3.up * 2f));
            yield return Frames(2);
            Check($"after a rotate a tap still selects a building (yaw {Rig.yaw:0}, selected={g.selectedBuilding})",
                  g.selectedBuilding == bldAt);
        }

        // Box selection after a rotate. Make sure there are a few villagers in frame to box.
        g.ClearSelection();
        Unit boxVill = FreeVillager(start);
        var near = g.units.Where(u => u && u.team == Team.Player && !u.dead && !u.inside && boxVill
            && (u.transform.position - boxVill.transform.position).sqrMagnitude < 20 * 20).ToList();
        // Tops up to at least four nearby player units by spawning villagers 2 m apart in x and 3
        // m north of boxVill; CmdStop keeps each in place. The loop stops if a spawn fails or no
        // villager was found.
        while (near.Count < 4 && boxVill)
        {
            var probe = g.SpawnUnit(UnitKind.Villager, boxVill.transform.position + new Vector3(near.Count * 2f, 0, 3f), Team.Player);
            if (!probe) break;
            probe.CmdStop();
            near.Add(probe);
        }
        yield return LookAt(boxVill ? boxVill.transform.position : start, 34f, 200f);
        hud.ClearToast();
        yield return Frames(4);

        // The men in front of the camera whose screen point falls inside a fixed box round the centre.
        var boxR = new Rect(Center.x - Short * 0.18f, Center.y - Short * 0.12f, Short * 0.36f, Short * 0.24f);
        var expected = new HashSet<Unit>(g.units.Where(u => u && !u.dead && !u.inside && u.team == Team.Player && !u.scholar)
            .Where(u =>
            {
                // Each player unit (scholars excluded) is projected at 40% of its height and must
                // lie in front of the camera, z > 0, and inside the box to be expected.
                var pt = Cam.WorldToScreenPoint(u.transform.position + Vector3.up * u.height * 0.4f);
                return pt.z > 0 && boxR.Contains((Vector2)pt);
            }));
        // The box is drawn with the simulated left mouse from min to max corner, so the touch path
        // is turned off for it.
        TouchController.SimTouchActive = false;
        TC.SimulateLeft(true, false, boxR.min, false); yield return null;
        for (int s = 1; s <= 5; s++) { TC.SimulateLeft(false, false, Vector2.Lerp(boxR.min, boxR.max, s / 5f), false); yield return null; }
        TC.SimulateLeft(false, true, boxR.max, false); yield return null;
        TouchController.SimTouchActive = true;
        var afterBox = new HashSet<Unit>(g.selection);
        // The selection must equal the expected set exactly, and at least one unit must be
        // expected.
        Check($"a screen-space box after a rotate (yaw {Rig.yaw:0}) picks the men inside that screen rectangle (expected {expected.Count}, got {afterBox.Count}, same={afterBox.SetEquals(expected)})",
              expected.Count > 0 && afterBox.SetEquals(expected));
        g.ClearSelection();

        // --- 9. two fingers that were never pinch/twist intent, then the other lifts later → no action ---
        Unit vPin = FreeVillager(start);
        yield return LookAt(vPin ? vPin.transform.position : start, 34f, 60f);
        hud.ClearToast(); g.ClearSelection();
        yield return Frames(2);
        var vScr = vPin ? Scr(vPin.transform.position + Vector3.up * vPin.height * 0.5f) : Center;
        var c8 = Counters();
        TC.SimulateTouches(new[] { new TouchController.SimFinger(7, vScr, true, false) });
        yield return null;
        var second8 = vScr + new Vector2(Short * 0.2f, 0);
        // The second finger lands 20% of Short right of the man and spreads 6% per frame, 1.48
        // times after eight frames.
        TC.SimulateTouches(new[] { new TouchController.SimFinger(7, vScr, false, false), new TouchController.SimFinger(8, second8, true, false) });
        yield return null;
        for (int s = 1; s <= 8; s++)
        { TC.SimulateTouches(new[] { new TouchController.SimFinger(7, vScr, false, false), new TouchController.SimFinger(8, vScr + (second8 - vScr) * (1f + 0.06f * s), false, false) }); yield return null; }
        // Lift the second finger and hold the first past the long-press time.
        TC.SimulateTouches(new[] { new TouchController.SimFinger(7, vScr, false, false) });
        var lpHold = Stopwatch.StartNew();
        // Holds the first finger still for 0.7 s of real time before lifting it.
        while (lpHold.Elapsed.TotalSeconds < 0.7f) { TC.SimulateTouches(new[] { new TouchController.SimFinger(7, vScr, false, false) }); yield return null; }
        TC.SimulateTouches(new[] { new TouchController.SimFinger(7, vScr, false, true) });
        yield return null;
        TC.SimulateTouches(Array.Empty<TouchController.SimFinger>());
        yield return Frames(2);
        var c9 = Counters();
        // No counter may change and nothing may be selected.
        Check($"pinch with finger 1 left on a man and held past long-press: nothing fires ({CStr(c8)} -> {CStr(c9)}, selected {g.selection.Count})",
              c9.tap == c8.tap && c9.conf == c8.conf && c9.box == c8.box && c9.wallUp == c8.wallUp && c9.lp == c8.lp && g.selection.Count == 0);

        // A twist, then the first finger lifts and the other stays down and lifts later → nothing fires.
        Rig.SetZoom(34f); yield return WaitReal(0.4f);
        vScr = Scr(vPin.transform.position + Vector3.up * vPin.height * 0.5f);
        c8 = Counters();
        // Both fingers land in one frame; finger 8 then circles the man 4° per frame to 32°, after
        // which finger 7 lifts and finger 8 drifts up 4 px per frame before lifting alone.
        TC.SimulateTouches(new[] { new TouchController.SimFinger(7, vScr, true, false), new TouchController.SimFinger(8, vScr + new Vector2(Short * 0.2f, 0), true, false) });
        yield return null;
        for (int s = 1; s <= 8; s++)
        { TC.SimulateTouches(new[] { new TouchController.SimFinger(7, vScr, false, false), new TouchController.SimFinger(8, vScr + Rot(new Vector2(Short * 0.2f, 0), 4f * s), false, false) }); yield return null; }
        var end8 = vScr + Rot(new Vector2(Short * 0.2f, 0), 32f);
        TC.SimulateTouches(new[] { new TouchController.SimFinger(8, end8, false, false) });
        yield return null;
        for (int s = 0; s < 4; s++)
        { TC.SimulateTouches(new[] { new TouchController.SimFinger(8, end8 + new Vector2(0, 4f * s), false, false) }); yield return null; }
        TC.SimulateTouches(new[] { new TouchController.SimFinger(8, end8, false, true) });
        yield return null;
        TC.SimulateTouches(Array.Empty<TouchController.SimFinger>());
        yield return Frames(2);
        var c10 = Counters();
        Check($"twist, then the other finger stays and lifts later: nothing fires ({CStr(c8)} -> {CStr(c10)}, selected {g.selection.Count})",
              c10.tap == c8.tap && c10.conf == c8.conf && c10.box == c8.box && c10.wallUp == c8.wallUp && c10.lp == c8.lp && g.selection.Count == 0);

        // In wall mode a twist and a leftover finger never confirm a wall end.
        wt.Begin(WallTool.Mode.Wall); yield return Frames(2);
        var wA0 = wt.A; var wB0 = wt.B; var c11 = Counters();
        // A 40° twist in wall mode with the fingers left down; finger 11, the second of the pair,
        // then stays alone and lifts at the same point.
        yield return TwoFinger(Center, Short * 0.2f, 40f, 1.0f, 10, lift: false);
        TC.SimulateTouches(new[] { Pair(Center, Short * 0.2f, 40f)[1] });
        yield return null;
        TC.SimulateTouches(new[] { new TouchController.SimFinger(11, Pair(Center, Short * 0.2f, 40f)[1].p, false, true) });
        yield return null;
        TC.SimulateTouches(Array.Empty<TouchController.SimFinger>()); yield return Frames(2);
        var c12 = Counters();
        // Both wall ends must stay within 0.01 m of where the tool began, with every counter
        // unchanged and the tool still open.
        bool wallKept = (wt.A - wA0).sqrMagnitude < 0.0001f && (wt.B - wB0).sqrMagnitude < 0.0001f;
        Check($"in wall mode a twist + leftover finger never lifts a wall end ({CStr(c11)} -> {CStr(c12)}, plan kept={wallKept})",
              c12.tap == c11.tap && c12.conf == c11.conf && c12.box == c11.box && c12.wallUp == c11.wallUp && c12.lp == c11.lp
              && WallTool.Active && wallKept);
        wt.End();

        // --- 10. side views: authored shaders + no black void ---
        foreach (float yaw in new[] { 90f, 180f, 270f })
        {
            // Views at 0.7 times the usual distance at three side yaws; each needs _ShumCamYaw
            // within 0.5° of the rig's yaw and under 3% near-black samples.
            yield return LookAt(start + new Vector3(-30, 0, -30), shortDist * 0.7f, yaw);
            hud.ClearToast();
            yield return Frames(4);
            // The global holds radians; Mathf.Rad2Deg converts it to degrees for comparison with
            // Rig.yaw.
            float camYaw = Shader.GetGlobalFloat("_ShumCamYaw");
            yield return MeasureBlack();
            Check($"side view at yaw {yaw:0}: grass tufts turn with the camera (_ShumCamYaw {camYaw * Mathf.Rad2Deg:0.0}°) and no black void ({lastBlack * 100:0.0}% near-black)",
                  Mathf.Abs(Mathf.DeltaAngle(camYaw * Mathf.Rad2Deg, Rig.yaw)) < 0.5f && lastBlack < 0.03f);
            Shot($"side{yaw:0}");
            yield return Frames(2);
        }

        // --- 11. diagonal corner view stays on authored ground (no black clear) ---
        yield return LookAt(new Vector3(-100, 0, 100), 110f, 135f);
        yield return Frames(4);
        yield return MeasureBlack();
        Check($"a side view at the map corner stays on authored ground ({lastBlack*100:0.0}% near-black)", lastBlack < 0.05f);
        Shot("corner135");
        yield return Frames(2);

        // --- 12. Shabbos compass works too (it applies to the shared camera rig) ---
        Shabbos.SetDebug(true); yield return Frames(3);
        yield return LookAt(start + new Vector3(-6, 0, -10), shortDist, 0);
        yield return TwoFinger(Center, Short * 0.22f, 40f, 1.0f, 12, true);
        yield return Settle();
        float sbYaw = Rig.yaw;
        var cReg = hud.CompassControl;
        if (hud.CompassButton)
            ExecuteEvents.Execute(hud.CompassButton.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
        yield return CamWait(() => !Rig.OffNorth && !Rig.SnappingNorth, 3f);
        var shab = Rig.focus; TC.SimulateKeyPan(new Vector2(1, 0) * 3f);
        Check($"under Shabbos the view still turns ({sbYaw:0}°), the compass still returns north ({Rig.yaw:0.0}) and pan still works ({Vector3.Distance(shab, Rig.focus):0.0} m)",
              Shabbos.Active && Mathf.Abs(sbYaw - 40f) < 4f && Mathf.Abs(Rig.yaw) < 0.01f && Vector3.Distance(shab, Rig.focus) > 0.5f);
        Shabbos.SetDebug(false); yield return Frames(2);

        // Yaw is session only: FocusOn keeps it, OpenWorms and a scripted SnapTo start north.
        Rig.SetYawNow(120f);
        Rig.FocusOn(start + new Vector3(4, 0, 4));
        yield return Frames(3);
        float afterFocusOn = Rig.TargetYaw;
        Rig.SetYawNow(120f);
        Rig.OpenWorms();
        yield return Frames(2);
        float afterWorms = Rig.yaw;
        Rig.SetYawNow(120f);
        Rig.SnapTo(start, 40f);
        yield return Frames(2);
        float afterSnap = Rig.yaw;
        // TownSave holds no camera field, neither in its nested types nor as its own fields.
        bool noCamField = !typeof(TownSave).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                              .SelectMany(t => t.GetFields()).Any(f => f.Name.ToLowerInvariant().Contains("cam"))
                          && !typeof(TownSave).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                              .Any(f => f.Name.ToLowerInvariant().Contains("cam"));
        Check($"yaw is session only: FocusOn keeps it ({afterFocusOn:0}), OpenWorms ({afterWorms:0}) and scripted SnapTo ({afterSnap:0}) start north, TownSave has no camera field ({noCamField})",
              Mathf.Abs(afterFocusOn - 120) < .01f && Mathf.Abs(afterWorms) < .01f && Mathf.Abs(afterSnap) < .01f && noCamField);
        // Leaves the simulated touch path off and logs the final totals before a few closing
        // frames.
        TouchController.SimTouchActive = false;
        Debug.Log($"[V06141] DONE pass={pass} fail={fail}");
        yield return Frames(4);
    }
}
