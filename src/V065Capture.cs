using System.Collections;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// V0.6.5 proof: the plan wall drags and pans -- one finger on the ground
/// pans while the planning tool stays open with the wall untouched; dragging
/// from a wall handle moves it under the finger; holding a handle at the
/// edge pans and moves the far end with the moving edge.
/// Opt-in via -v065cap [dir]
public static class V065Capture
{
    /// <summary>
    /// Run resets pass and fail, so each DONE line counts that run alone.
    /// </summary>
    static string dir, prefix;
    static int pass, fail;

    static void Shot(string tag)
    {
        var path = Path.Combine(dir, prefix + "_" + tag + ".png");
        // Unity writes the screenshot at the end of the frame, which is why callers yield a few
        // frames after each Shot.
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log("[V065] shot " + path);
    }

    static void Check(string what, bool ok)
    {
        if (ok) pass++; else fail++;
        Debug.Log("[V065] " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }

    /// <summary>
    /// Ground distance with height ignored: (3, 5, 4) gives 5, not about 7.07.
    /// </summary>
    static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

    static Vector2 Scr(Vector3 w)
    {
        var p = Camera.main.WorldToScreenPoint(w);
        return new Vector2(p.x, p.y);
    }

    /// Press at a screen spot, drag to another over the given frames, then hold.
    static IEnumerator Drag(Vector2 from, Vector2 to, int steps, int holdFrames = 0)
    {
        // The finger is pressed and never released here; callers follow with Release. With steps 0
        // it only presses, and the loop never divides by zero.
        var tc = TouchController.I;
        tc.SimulatePointer(began: true, ended: false, from);
        yield return null;
        for (int i = 1; i <= steps; i++)
        {
            // The last step lands exactly on `to`. With 12 steps, step 6 is halfway.
            tc.SimulatePointer(began: false, ended: false, Vector2.Lerp(from, to, (float)i / steps));
            yield return null;
        }
        // The same position is repeated so the controller still sees a finger held down.
        for (int i = 0; i < holdFrames; i++)
        {
            tc.SimulatePointer(began: false, ended: false, to);
            yield return null;
        }
    }

    static IEnumerator Release(Vector2 at)
    {
        TouchController.I.SimulatePointer(began: false, ended: true, at);
        yield return null;
    }

    /// A screen point well within the middle band, away from UI and from
    /// the given screen points (the two wall handles). Prefers points away
    /// from the avoided ones so a pan there cannot drift a handle onto them.
    static Vector2 FreeSpot(params Vector2[] avoid)
    {
        // If every grid point is over UI, this falls back to the screen centre.
        var best = new Vector2(Screen.width * .5f, Screen.height * .5f);
        // Distances are never negative, so the first point not over UI always replaces this.
        float bestScore = -1f;
        var es = EventSystem.current;
        // Grid in about 5% steps, kept inside the middle band of the screen.
        for (float y = .30f; y <= .70f; y += .05f)
            for (float x = .20f; x <= .80f; x += .05f)
            {
                var c = new Vector2(Screen.width * x, Screen.height * y);
                if (es)
                {
                    var rs = new System.Collections.Generic.List<RaycastResult>();
                    es.RaycastAll(new PointerEventData(es) { position = c }, rs);
                    // A point over UI is skipped so the press reaches the ground and not a panel.
                    if (rs.Count > 0) continue;
                }
                // Score is the distance to the nearest avoided point. Linq Min throws on an empty
                // sequence, so at least one point must be passed.
                float score = avoid.Min(a => Vector2.Distance(a, c));
                if (score > bestScore) { bestScore = score; best = c; }
            }
        return best;
    }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        bool land = Screen.width > Screen.height;
        Debug.Log($"[V065] start screen={Screen.width}x{Screen.height} land={land}");
        Check($"version label matches the build ({Application.version}, {GameVersion.Build}; wall fix since 0.6.5 build 29)",
            UpdateCheck.Label == $"Version {Application.version} (build {GameVersion.Build})");

        // Unless -nohurt is given, the V0.6.2 checks run first, to completion, inside this
        // coroutine.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nohurt") < 0)
            yield return V062Capture.Run(d, p);

        // Waits up to 60 s of real time, unaffected by timeScale. The run goes on even if the
        // campaign never starts.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while ((!Campaign.I || !Campaign.I.Started) && waited.Elapsed.TotalSeconds < 60) yield return null;
        yield return Frames(10);
        var g = Game.I;
        var cam = CameraRig.I;
        WallTool.Ensure();
        var w = WallTool.I;
        Debug.Log($"[V065] wall test: game={g != null} cam={cam != null} wall={w != null} touch={TouchController.I != null} campaign={Campaign.I != null}");

        g.res[Res.Wood] += 2000; g.res[Res.Stone] += 600; g.res[Res.Silver] += 300;
        Kehillah.Quiet = true;
        if (Kehillah.Current != null) Kehillah.ChooseA();
        var keep = g.buildings.FirstOrDefault(b => b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
        // The camera is placed 18 m south of the player's keep, or of the origin if there is none.
        cam.SnapTo((keep ? keep.transform.position : Vector3.zero) + new Vector3(0, 0, -18), land ? 60 : 70);
        yield return Frames(10);
        g.ClearSelection();

        w.Begin(WallTool.Mode.Wall);
        yield return Frames(5);
        Check("wall mode on with a line and two handles", WallTool.Active && w.HasLine);
        Shot("wall_start");
        yield return Frames(3);

        // --- 1: one-finger pan-drag on the ground keeps wall mode and the line ---
        var a0 = w.A; var b0 = w.B; var f0 = cam.focus;
        var hA = Scr(a0); var hB = Scr(b0);
        // The pan starts far from both handles so the press cannot grab one.
        var from = FreeSpot(hA, hB);
        // Moves 20% of the width toward the centre and 10% up, so the end stays on screen. A start
        // at 0.2W ends at 0.4W.
        var to1 = from + new Vector2(from.x < Screen.width * .5f ? Screen.width * .2f : -Screen.width * .2f,
                                    Screen.height * .1f);
        Debug.Log($"[V065] pan from {from} (A {hA}, B {hB})");
        yield return Drag(from, to1, 12);
        // Sampled while the finger is still down, before the release.
        bool panning = TouchController.I.Panning;
        yield return Release(to1);
        float moved = Flat(cam.focus - f0);
        Check($"one-finger drag off the handles pans the camera (moved {moved:F1} m, pan mode {panning})",
            moved > 2f && panning);
        // The ends may move by no more than 1 cm.
        Check($"wall line kept after the pan (a moved {Flat(w.A - a0):F2} m, b moved {Flat(w.B - b0):F2} m)",
            Flat(w.A - a0) < .01f && Flat(w.B - b0) < .01f && WallTool.Active);
        Shot("wall_after_pan");

        // Repeat with three more pans (the report was several pans losing the wall).
        yield return Frames(3);
        for (int rep = 0; rep < 3; rep++)
        {
            // Handle screen points are recomputed each time because every pan moves them.
            var s = FreeSpot(Scr(w.A), Scr(w.B));
            // Each pan heads toward the centre on both axes, keeping the finger on screen.
            var e = s + new Vector2((s.x > Screen.width * .5f ? -1 : 1) * Screen.width * .1f,
                                    (s.y > Screen.height * .5f ? -1 : 1) * Screen.height * .15f);
            yield return Drag(s, e, 8);
            yield return Release(e);
        }
        Check($"three more pans, line unchanged ({Flat(w.A - a0):F2}/{Flat(w.B - b0):F2} m)",
            Flat(w.A - a0) < .01f && Flat(w.B - b0) < .01f && WallTool.Active);

        // --- 2: pinch-zoom still works with wall mode open ---
        cam.SnapTo((a0 + b0) * .5f, land ? 60 : 70);
        yield return Frames(6);
        float z0 = cam.distance;
        var c = new Vector2(Screen.width * .5f, Screen.height * .4f);
        // The fingers start 160 px apart and spread 15 px per side each frame, reaching 400 px
        // after 8 frames.
        TouchController.I.SimulatePinch(c - new Vector2(80, 0), c + new Vector2(80, 0), false);
        yield return null;
        for (int i = 1; i <= 8; i++)
        {
            TouchController.I.SimulatePinch(
                c - new Vector2(80 + i * 15, 0), c + new Vector2(80 + i * 15, 0), false);
            yield return null;
        }
        TouchController.I.SimulatePinch(Vector2.zero, Vector2.zero, end: true);
        yield return Frames(20);
        float z1 = cam.distance;
        Check($"pinch zooms ({z0:F1} -> {z1:F1}) and keeps wall mode + line",
            Mathf.Abs(z1 - z0) > 1f && WallTool.Active && Flat(w.A - a0) < .01f && Flat(w.B - b0) < .01f);

        // --- 3: dragging a wall handle moves that end under the finger ---
        cam.SnapTo((a0 + b0) * .5f, land ? 60 : 70);
        yield return Frames(6);
        // Re-read after SnapTo, which moved both handles on screen.
        hB = Scr(w.B); hA = Scr(w.A);
        // which side is B on: push that side further out, to the screen edge
        bool rightSide = hB.x >= hA.x;
        // 3% in from the edge on B's side, with y clamped into the middle band.
        var edge = new Vector2(rightSide ? Screen.width * .97f : Screen.width * .03f,
                               Mathf.Clamp(hB.y, Screen.height * .3f, Screen.height * .7f));
        var f1 = cam.focus; var b1 = w.B;
        yield return Drag(hB, edge, 10);
        // Read before the hold and the release, while the handle is still held.
        bool grabbing = w.Grabbing;
        var fMid = cam.focus;
        Shot("wall_edgepan_start");
        yield return Frames(1);
        for (int i = 0; i < 25; i++)
        {
            // keep holding the handle at the edge and watch the camera go on its own
            TouchController.I.SimulatePointer(began: false, ended: false, edge);
            yield return null;
        }
        var fEnd = cam.focus; var bEnd = w.B;
        Shot("wall_edgepan");
        yield return Frames(1);
        yield return Release(edge);
        float panM = Flat(fEnd - f1), bMoveM = Flat(bEnd - b1);
        var camRight = Camera.main.transform.right; camRight.y = 0; camRight.Normalize();
        // A dot above .7 means the pan ran within about 45 degrees of the screen side B was pushed
        // to.
        float along = Vector3.Dot((fEnd - f1).normalized, rightSide ? camRight : -camRight);
        Check($"handle drag grabbed B (grab={grabbing})", grabbing);
        Check($"holding the handle at the edge pans the camera that way (moved {panM:F1} m, dir {along:F2}, last step {w.LastEdgePan})",
            panM > 3f && along > .7f);
        // fMid is taken right after the drag, so this needs over 1 m of travel during the hold
        // alone.
        Check($"edge-pan is smooth: more than 1 frame of travel and no jump (mid {Flat(fMid - f1):F1} m, end {panM:F1} m)",
            Flat(fEnd - fMid) > 1f);
        Check($"handle B followed the finger past the old view ({bMoveM:F1} m)", bMoveM > 3f);
        // A gets a 0.6 m tolerance, looser than the 1 cm used while panning.
        Check($"handle A stayed put ({Flat(w.A - a0):F2} m)", Flat(w.A - a0) < .6f);

        // --- 3b: a quick tap off the ends still moves the far end (V0.6.4) ---
        cam.SnapTo((w.A + w.B) * .5f, land ? 60 : 70);
        yield return Frames(6);
        var farBefore = w.B;
        hA = Scr(w.A); hB = Scr(w.B);
        // tap off the line, above its middle, still over the ground
        var tap = Vector2.Lerp(hA, hB, .5f) + new Vector2(0, Screen.height * .12f);
        Debug.Log($"[V065] tap at {tap} (A {hA}, B {hB}, grab radius {WallTool.GrabPx:F0}, over UI {EventSystem.current && EventSystem.current.IsPointerOverGameObject()})");
        // Down and up on consecutive frames make the tap quick.
        TouchController.I.SimulatePointer(began: true, ended: false, tap);
        yield return null;
        TouchController.I.SimulatePointer(began: false, ended: true, tap);
        yield return Frames(3);
        Check($"quick tap moves the far end ({Flat(w.B - farBefore):F1} m)", Flat(w.B - farBefore) > 1f && WallTool.Active);

        // --- 4: set a line, then confirm it places the wall ---
        var mid = (a0 + b0) * .5f;
        var cr = Camera.main.transform.right; cr.y = 0; cr.Normalize();
        // A 24 m line across the screen, centred on the first line's midpoint.
        w.SetLine(mid - cr * 12f, mid + cr * 12f);
        cam.SnapTo(mid, land ? 55 : 65);
        yield return Frames(6);
        Debug.Log($"[V065] plan: {w.Summary()}");
        int before = g.buildings.Count(b => b.kind == BuildKind.Palisade || b.kind == BuildKind.Gate);
        // The line is shifted once, 10 m along world forward, and not checked again.
        if (w.PlanBlocked > 0)
        {
            // move the line further along so it does not sit on a blocked spot
            w.SetLine(mid - cr * 12f + Vector3.forward * 10, mid + cr * 12f + Vector3.forward * 10);
            Debug.Log($"[V065] moved line: {w.Summary()}");
        }
        Shot("wall_ready");
        yield return Frames(3);
        w.Confirm();
        yield return Frames(10);
        // Counts every palisade and gate, not only the sections from this line.
        int after = g.buildings.Count(b => b.kind == BuildKind.Palisade || b.kind == BuildKind.Gate);
        Check($"wall placed ({before} -> {after} sections)", after > before);
        Shot("wall_placed");
        yield return Frames(3);
        Debug.Log($"[V065] DONE pass={pass} fail={fail}");
    }
}
