/*
 * Runs three scripted screenshot sessions as coroutines: a camera flicker probe, a per-animation
 * yaw measurement on a frozen villager, and a check of how well working units and a fishing boat
 * face their work targets. Each session first stores the output folder and file prefix in the
 * shared static fields, which `Shot` reads for every capture, then waits on game time and skips
 * any tutorial or main menu. Measurements go to the log, and captures are PNG files named from
 * that prefix and a tag.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Non-interactive diagnostic screenshot runs: camera flicker probe, animation yaw and work facing.
/// </summary>
public static class DiagCapture {
    static string dir, prefix;

    /// <summary>
    /// Builds `dir/prefix_tag.png`; for example, prefix "run" and tag "pan_03" give
    /// "run_pan_03.png".
    /// </summary>
    static void Shot(string tag) {
        var p = Path.Combine(dir, prefix + "_" + tag + ".png");
        ScreenCapture.CaptureScreenshot(p);
        Debug.Log("[Diag] " + p);
    }
    /// <summary>
    /// Waits n rendered frames; zero or a negative n returns at once.
    /// </summary>
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
    /// <summary>
    /// Polls until `Game.I.gameTime` has moved on by s seconds, so it only finishes while game time
    /// advances.
    /// </summary>
    static IEnumerator WaitGame(float s) { float t0 = Game.I.gameTime; while (Game.I.gameTime - t0 < s) yield return null; }
    /// <summary>
    /// Toggles only screen-space overlay canvases, inactive ones included; camera-space and
    /// world-space canvases stay visible in captures.
    /// </summary>
    static void HideHud(bool hide) {
        foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (c.renderMode == RenderMode.ScreenSpaceOverlay) c.enabled = !hide;
    }

    /// <summary>
    /// Pauses time and moves the camera rig between captures, so any difference between frames
    /// comes from the camera and not from scene motion.
    /// </summary>
    public static IEnumerator FlickerProbe(string d, string p) {
        dir = d; prefix = p;
        var g = Game.I; var cam = CameraRig.I;
        yield return WaitGame(2f);
        if (Tutorial.Active) Tutorial.I.Skip();
        if (MainMenu.Showing && MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.Free, 1);
        yield return WaitGame(1f);
        FlickerFix.Report("probe");
        HideHud(true);
        // Kept so the rig can be put back where it started at the end.
        var f0 = cam.focus; float d0 = cam.distance;

        // --- idle, paused ---
        Time.timeScale = 0f; yield return Frames(3);
        // Captures after end of frame, then steps one more frame, so each of the six paused shots
        // lands on its own frame.
        for (int i = 0; i < 6; i++) { yield return new WaitForEndOfFrame(); Shot($"idle_{i:00}"); yield return null; }

        // --- idle, but the rig target changes every frame (A) vs held (B) ---
        for (int i = 0; i < 10; i++) {
            // Even steps use the start focus and odd steps add (0.6, 0, 0.35), so the target flips
            // between two points every capture.
            var tgt = f0 + (i % 2 == 0 ? Vector3.zero : new Vector3(0.6f, 0f, 0.35f));
            // Two frames after each snap give the rig time to settle before the capture.
            cam.SnapTo(tgt, d0); yield return Frames(2);
            yield return new WaitForEndOfFrame(); Shot($"ab_{i:00}"); yield return null;
        }

        // --- continuous drift ---
        for (int i = 0; i < 12; i++) {
            // Focus drifts linearly; step 11 sits at an offset of (2.75, 0, 1.32).
            cam.SnapTo(f0 + new Vector3(0.25f * i, 0f, 0.12f * i), d0); yield return Frames(2);
            yield return new WaitForEndOfFrame(); Shot($"pan_{i:00}"); yield return null;
        }

        cam.SnapTo(f0, d0);
        // Resets the time scale to 1 whatever it was before the probe.
        Time.timeScale = 1f; HideHud(false);
        Debug.Log("[Diag] flicker probe done");
    }

    /// <summary>Signed deg between body facing and an XZ target, from the upper-leg bones when the skeleton is readable.</summary>
    static float BodyYawError(Unit u, Vector3 target) {
        // Flattens the left-to-right hip line to the ground; its cross product with up points to
        // the body's front. The signed angle about up is 0 when the target is straight ahead and
        // positive when it lies to the right. Without a humanoid skeleton or either hip bone, the
        // root's forward is used instead.
        var an = u.GetComponentInChildren<Animator>();
        var to = target - u.transform.position; to.y = 0f;
        if (an && an.isHuman) {
            var leftHip = an.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            var rightHip = an.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            if (leftHip && rightHip) {
                var fwd = rightHip.position - leftHip.position; fwd.y = 0f;
                return Vector3.SignedAngle(Vector3.Cross(fwd, Vector3.up), to, Vector3.up);
            }
        }
        return Vector3.SignedAngle(u.transform.forward.WithY(0), to, Vector3.up);
    }

    /// <summary>
    /// Spawns a villager 14 units toward negative Z from the player's town center, or from the
    /// origin when there is none.
    /// </summary>
    public static IEnumerator AnimYaw(string d, string p) {
        dir = d; prefix = p;
        var g = Game.I; var cam = CameraRig.I;
        yield return WaitGame(1.5f);
        if (Tutorial.Active) Tutorial.I.Skip();
        if (MainMenu.Showing && MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.Free, 1);

        var tc = g.buildings.FirstOrDefault(b => b && b.team == Team.Player && b.kind == BuildKind.TownCenter);
        var at = (tc ? tc.transform.position : Vector3.zero) + new Vector3(0f, 0f, -14f);
        var u = g.SpawnUnit(UnitKind.Villager, at, Team.Player);
        u.enabled = false;                                          /* hold it still so RootMotion doesn't walk it away */
        var ag = u.GetComponent<NavMeshAgent>(); if (ag) ag.enabled = false;
        // Identity rotation points the root along world +Z, the same direction as the target at 5
        // units ahead used below, so the measured error is the animation's own yaw.
        u.transform.rotation = Quaternion.identity;
        var ua = u.GetComponent<UnitAnim>();
        var an = ua.body;

        cam.SnapTo(at, 14f);
        foreach (var a in new[] {UnitAnim.A.Idle, UnitAnim.A.Walk, UnitAnim.A.Carry, UnitAnim.A.Chop,
                                 UnitAnim.A.Mine, UnitAnim.A.Farm, UnitAnim.A.Build, UnitAnim.A.Fight}) {
            ua.Play(a, 1.4f);
            yield return WaitGame(1f);
            // Min and max start at ±999 so the first sample replaces both.
            float mean = 0f, mn = 999f, mx = -999f; int n = 0;
            string hips = "";
            // Takes nine samples 0.2 s apart after a 1 s settle, and captures at samples 0, 4 and
            // 8.
            for (int i = 0; i < 9; i++) {
                yield return WaitGame(0.2f);
                float ay = BodyYawError(u, u.transform.position + Vector3.forward * 5f);
                mn = Mathf.Min(mn, ay); mx = Mathf.Max(mx, ay); mean += ay; n++;
                var h = an.GetBoneTransform(HumanBodyBones.LeftUpperLeg).position;
                var fwd = an.GetBoneTransform(HumanBodyBones.RightUpperLeg).position - h; fwd.y = 0f;
                // Records the same hip-based angle toward +Z for each sample, rounded to whole
                // degrees, so the log shows how it changes over the clip.
                hips += Vector3.SignedAngle(Vector3.Cross(fwd, Vector3.up), Vector3.forward, Vector3.up).ToString("0") + " ";
                if (i % 4 == 0) Shot("yaw_" + a + "_" + i);
            }
            // Names the first clip playing on layer 0, or "?" when none is.
            var clips = an.GetCurrentAnimatorClipInfo(0);
            Debug.Log($"[AnimYaw] {a} clip={(clips.Length > 0 ? clips[0].clip.name : "?")} shoulders mean={mean / n:0} min={mn:0} max={mx:0} hips=[{hips}]");
        }
        Debug.Log("[AnimYaw] done");
    }

    public static IEnumerator Facing(string d, string p) {
        dir = d; prefix = p;
        var g = Game.I; var cam = CameraRig.I;
        yield return WaitGame(1.5f);
        if (Tutorial.Active) Tutorial.I.Skip();
        if (MainMenu.Showing && MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.Free, 1);
        yield return WaitGame(0.5f);

        // Collects living player villagers and tops the list up to six with new spawns, which use
        // the town center for position.
        var men = g.units.Where(u => u && !u.dead && u.team == Team.Player && u.kind == UnitKind.Villager).ToList();
        var tc = g.buildings.FirstOrDefault(b => b && b.team == Team.Player && b.kind == BuildKind.TownCenter);
        while (men.Count < 6) men.Add(g.SpawnUnit(UnitKind.Villager, (tc ? tc.transform.position : Vector3.zero) + new Vector3(men.Count * 1.5f - 4f, 0f, -9f), Team.Player));
        var tcPos = tc ? tc.transform.position : Vector3.zero;
        // The house is requested southwest of the town center and placed at a rotation of 180;
        // both builders are assigned only if placement returned a building.
        var hs = g.FindBuildSpot(BuildKind.House, tcPos + new Vector3(-6f, 0f, -16f));
        var house = g.PlaceBuilding(BuildKind.House, hs, 180f, false, Team.Player);
        // Builders are warped to opposite sides of the house, 7 south and 8 east, so two approach
        // angles are tested.
        men[0].WarpTo(hs + new Vector3(0, 0, -7)); if (house) men[0].CmdBuild(house);
        men[1].WarpTo(hs + new Vector3(8, 0, 1)); if (house) men[1].CmdBuild(house);
        // Each resource job searches within 150 units of its own worker; a missing node leaves
        // that job skipped later.
        var wood = g.NearestNode(men[2].transform.position, Res.Wood, 150f);   if (wood) men[2].CmdGather(wood);
        var stone = g.NearestNode(men[3].transform.position, Res.Stone, 150f); if (stone) men[3].CmdGather(stone);
        var grain = g.NearestNode(men[4].transform.position, Res.Grain, 150f); if (grain) men[4].CmdGather(grain);
        Unit boat = null;
        // The boat spawns 9 units along +Z from the nearest shoal within 400 of the origin and is
        // snapped to the water.
        var shoal = g.NearestShoal(Vector3.zero, 400f);
        if (shoal) {
            boat = g.SpawnUnit(UnitKind.FishingBoat, BoatMotor.SnapWater(shoal.transform.position + new Vector3(0, 0, 9)), Team.Player);
            boat.transform.rotation = Quaternion.Euler(0f, 0f, 0f);     /* force a bad heading so a snap is unmistakable */
            boat.CmdGather(shoal);
        }
        Debug.Log($"[Facing] house={(house ? house.name : "none")} wood={(wood ? wood.name : "-")} stone={(stone ? stone.name : "-")} grain={(grain ? grain.name : "-")} shoal={(shoal ? shoal.name : "-")} oldFacing={Unit.OldFacing}");

        var jobs = new[] {
            (u: men[0], tag: "build_a", on: (Component)house, at: new System.Func<Vector3>(() => house.ClosestPoint(men[0].transform.position))),
            (u: men[1], tag: "build_b", on: (Component)house, at: new System.Func<Vector3>(() => house.ClosestPoint(men[1].transform.position))),
            (u: men[2], tag: "chop",    on: (Component)wood,  at: new System.Func<Vector3>(() => wood.transform.position)),
            (u: men[3], tag: "mine",    on: (Component)stone, at: new System.Func<Vector3>(() => stone.transform.position)),
            (u: men[4], tag: "farm",    on: (Component)grain, at: new System.Func<Vector3>(() => grain.transform.position)),
        };
        // Target points are lambdas so they are re-evaluated after the worker has moved.
        foreach (var j in jobs) {
            // Skips a unit that has been destroyed, or a job whose house or node was not found.
            if (!j.u || !j.on) continue;
            // Polls every 0.25 s until IsWorking has held for six checks in a row; any idle check
            // resets the count. It gives up after 30 s.
            for (float worked = 0f, t = 0f; t < 30f && worked < 1.5f; t += 0.25f) { yield return WaitGame(0.25f); worked = j.u.IsWorking ? worked + 0.25f : 0f; }
            // Body error right after work has settled; the second reading, 0.6 s later, shows
            // whether the body turned mid-task.
            float e1 = BodyYawError(j.u, j.at());
            yield return WaitGame(0.6f);                            /* still - the snap happens during work, not while walking */
            float e2 = BodyYawError(j.u, j.at());
            /* What the character root faces, as opposed to the body. */
            float rootErr = Vector3.SignedAngle(j.u.transform.forward.WithY(0),
                (j.at() - j.u.transform.position).WithY(0), Vector3.up);
            /* Frame the worker */
            cam.SnapTo(j.u.transform.position + new Vector3(0f, 0f, 1f), 11f);
            yield return WaitGame(0.3f);
            // Root error again, taken 0.3 s after the earlier reading; the log shows both as
            // before and after values.
            float aligned = Vector3.SignedAngle(j.u.transform.forward.WithY(0), (j.at() - j.u.transform.position).WithY(0), Vector3.up);
            Debug.Log($"[Facing] {j.tag} state={j.u.state} working={j.u.IsWorking} rootErr={rootErr:0}->{aligned:0}deg bodyErr={e1:0}->{e2:0}deg");
            // Two captures 0.8 s apart show whether the pose is stable.
            Shot(j.tag);
            yield return WaitGame(0.8f); Shot(j.tag + "_2");
        }
        // Compares the boat's root heading with the direction to the shoal, after it was spawned
        // at a fixed rotation.
        if (boat && shoal) {
            var bm = boat.GetComponent<BoatMotor>();
            float err = Vector3.SignedAngle(boat.transform.forward.WithY(0), (shoal.transform.position - boat.transform.position).WithY(0), Vector3.up);
            Debug.Log($"[Facing] fish job={(bm ? bm.job.ToString() : "-")} rootErr={err:0}deg");
            cam.SnapTo(boat.transform.position, 24f);
            yield return WaitGame(0.5f);
            Shot("fish");
        }
        Debug.Log("[Facing] done");
    }
}
