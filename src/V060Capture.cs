using UnityEngine;
using System.Linq;
using System.Collections;
using System.IO;

// Scripted check and screenshot run of the early campaign: objective card, goal hints,
// pause and 2x speed, shelters and the first raid.
public static class V060Capture {
  static string dir, prefix;
  static int pass, fail;
  static bool pendingShot;
  /// <summary>
  /// The file is written at the end of the frame, so each shot is followed by a yield before the
  /// scene moves on.
  /// </summary>
  static void Shot(string tag) {
    pendingShot = true;
    var file = Path.Combine(dir, prefix + "_" + tag + ".png");
    ScreenCapture.CaptureScreenshot(file);
    Debug.Log("[V060] shot " + file);
  }
  /// <summary>
  /// A failing check is counted and logged but never stops the run; the totals are logged at the
  /// end.
  /// </summary>
  static void Check(string what, bool ok) {
    if (ok) pass++; else fail++;
    Debug.Log("[V060] " + (ok ? "PASS" : "FAIL") + " " + what);
  }
  static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
  // Waits gameplay time, so 2x games and pauses keep their real meaning.
  static IEnumerator Game(float s) {
    float t0 = global::Game.I.gameTime, guard = 0;
    // The guard counts real seconds, so a frozen clock can't hang the run: Game(10) gives up after
    // 10 * 40 + 30 = 430 s.
    while (global::Game.I.gameTime - t0 < s && guard < s * 40 + 30) { guard += Time.unscaledDeltaTime; yield return null; }
  }
  static IEnumerator Until(System.Func<bool> c, float maxGame) {
    // The frame cap ends the wait even when game time is frozen.
    float t0 = global::Game.I.gameTime; int f = 0;
    while (!c() && global::Game.I.gameTime - t0 < maxGame && f++ < 20000) yield return null;
  }

  public static IEnumerator Run(string d, string p) {
    dir = d; prefix = p;
    pass = fail = 0;
    var g = global::Game.I; var cam = CameraRig.I;
    GoalHint.ResetAll(Campaign.TaskCount);

    // first day
    yield return Until(() => Campaign.I && Campaign.I.Started, 30);
    Check("campaign started", Campaign.I && Campaign.I.Started);
    var c = Campaign.I;

    // 1. the objective card opens full, then folds to one line
    yield return Frames(20);
    Check("objective card opens full", c.Expanded);
    Shot("01_goal_full");
    yield return null;
    yield return Game(10f);
    Check("objective card folds to one line", !c.Expanded);
    Shot("02_goal_compact");
    yield return null;

    // 2. quiet spell -> soft ring round the next goal
    yield return Until(() => GoalHint.Showing, 20);
    Check("soft ring appears after a quiet spell", GoalHint.Showing);
    Debug.Log("[V060] ring target " + GoalHint.CurrentTarget);
    Shot("03_soft_ring_villager");
    yield return null;
    //    select the ringed villager, or any of the player's villagers
    var ring = GoalHint.CurrentTarget as Unit;
    if (ring == null)
      ring = g.units.First(u => u.team == Team.Player && u.kind == UnitKind.Villager);
    g.Select(new[] { ring });
    yield return Frames(4);
    Check("ring hides as soon as the player acts", !GoalHint.Showing);
    // force the wait past, then prove the next ring follows the task rather than
    // repeating what was just done
    GoalHint.ForceNow = true;
    yield return Frames(6);
    Check("next ring is on Build",
      GoalHint.CurrentTarget is RectTransform tgt && tgt.name == "Btn_Build");
    Shot("04_soft_ring_build");
    yield return null;
    // Cleared so later hints keep their normal wait.
    GoalHint.ForceNow = false;

    // 3. pause freezes game time
    var gt0 = g.gameTime;
    GameSpeed.TogglePause();
    // Waits in real time, since game time is frozen and Game() would end only on its guard.
    float u0 = Time.unscaledTime;
    while (Time.unscaledTime - u0 < 1.5f) yield return null;
    Check("pause stops the clock (dt=" + (g.gameTime - gt0).ToString("F3") + ")",
      g.gameTime - gt0 < 0.001f && Time.timeScale == 0);
    Shot("05_paused");
    yield return null;
    GameSpeed.Resume();
    yield return Frames(3);

    // 4. 2x doubles the rate (compare gameplay time across equal frame counts)
    gt0 = g.gameTime;
    // Game time per frame varies with frame length, hence the tolerance of 5% plus 0.01: one = 0.5
    // needs fast within 1.0 ± 0.035.
    yield return Frames(30);
    float one = g.gameTime - gt0;
    GameSpeed.ToggleFast();
    // Two frames let the new time scale take hold before measuring.
    yield return Frames(2);
    gt0 = g.gameTime;
    yield return Frames(30);
    float fast = g.gameTime - gt0;
    Check("2x doubles game time per frame (" + one.ToString("F3") + " vs " + fast.ToString("F3") + ")",
      Mathf.Abs(fast - 2 * one) < 0.05f * one + 0.01f);
    Shot("06_speed_2x");
    yield return null;

    // ... and 2x survives a visit to the Sefer
    if (CodexUI.I) {
      CodexUI.I.Open();
      yield return Frames(3);
      CodexUI.I.Close();
      yield return Frames(2);
      Check("closing the Sefer keeps 2x", Mathf.Abs(Time.timeScale - 2) < 0.01f);
    }
    GameSpeed.ToggleFast();   // back to 1x for the rest

    // ===== 5. shelter in the Town Center, driven the way a player drives it =====
    // select the shochet, TAP the Town Center.
    g.ClearSelection();
    var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
    Vector3 near = tc.transform.position + tc.transform.forward * 12;
    var sh = g.SpawnUnit(UnitKind.Shochet, near, Team.Player);
    var rov = g.SpawnUnit(UnitKind.Rov, near + Vector3.right * 2.5f, Team.Player);
    var dayan = g.SpawnUnit(UnitKind.Dayan, near + Vector3.left * 2.5f, Team.Player);
    // An existing live scout is reused; one is spawned only if none is found.
    var scout = g.units.FirstOrDefault(u => u.team == Team.Player && u.kind == UnitKind.Scout
      && !u.dead) ?? g.SpawnUnit(UnitKind.Scout, near + Vector3.back * 3, Team.Player);

    Kehillah.Quiet = true;
    // Any open question is answered with A, so none is pending during the taps.
    if (Kehillah.Current != null) Kehillah.ChooseA();
    cam.SnapTo(tc.transform.position + tc.transform.forward * 6, 46);
    yield return Frames(10);
    g.Select(new[] { sh });
    yield return Frames(3);
    // A point 3 above the Town Center, projected with the snapped camera. It is projected again
    // before the next tap.
    Vector3 sp = Camera.main.WorldToScreenPoint(tc.transform.position + Vector3.up * 3);
    g.OnTap(sp);                                   // same path the real screen tap takes
    yield return Until(() => sh.inside, 25);
    Check("selected shochet + tap the Town Center = he takes shelter",
      sh.inside && sh.shelter == tc);
    g.SelectBuilding(tc);
    yield return Frames(4);
    Shot("07_shochet_sheltered");
    yield return null;
    g.AllClear();
    yield return Game(3f);
    Check("shochet comes out on All clear", !sh.inside);

    // the scout can take shelter by tap too
    g.Select(new[] { scout });
    yield return Frames(2);
    sp = Camera.main.WorldToScreenPoint(tc.transform.position + Vector3.up * 3);
    g.OnTap(sp);
    yield return Until(() => scout.inside, 40);
    Check("scout can take shelter by tap", scout.inside);
    g.AllClear();
    yield return Game(2f);

    // the alarm shelters the shochet, the rov and the dayan, but leaves the scout out
    scout.CmdMove(near + Vector3.forward * 20);
    yield return Game(1f);
    g.RingAlarm();
    yield return Until(() => sh.inside && rov.inside && dayan.inside, 40);
    Check("alarm shelters the shochet, rov and dayan",
      sh.inside && rov.inside && dayan.inside);
    Check("alarm leaves the scout outside (he can still lead raiders past the towers)",
      !scout.inside && scout.state != Unit.State.Garrison);
    Shot("08_alarm_everyone_in");
    yield return null;
    g.AllClear();
    yield return Game(4f);
    Check("shochet's house shelter capacity 4", Defs.Builds.ContainsKey(BuildKind.ShochetHouse)
      && ShochetCap() == 4);

    // ===== 6. the first raid: a small group, handled after the wall task =====
    if (Kehillah.Current != null) Kehillah.ChooseA();
    // complete tasks through the campaign API up to the wall task
    while (c.Index < 2) {
      // Advances one task at a time up to index 2. Three frames let each completion register
      // before Index is read again.
      c.DebugComplete();
      yield return Frames(3);
    }
    yield return Game(1f);
    // Going by the check texts, state 0 is before the raid and 3 is after it is driven off.
    Check("first raid not yet (wall task just began)", c.FirstRaidState == 0);
    c.DebugFirstRaidNow();
    yield return Frames(3);
    yield return Until(() => g.units.Any(u => u.team == Team.Enemy && !u.dead), 10);
    int foeN = g.units.Count(u => u.team == Team.Enemy && !u.dead);
    Check("first raid is small (" + foeN + " robbers)", foeN == 2);

    // capture: let them come, then make sure the town fights back
    var foe = g.units.FirstOrDefault(u => u.team == Team.Enemy && !u.dead);
    // 2x only shortens the approach; it is toggled back once the raiders are gone.
    GameSpeed.ToggleFast();
    yield return Until(() => !foe || (foe.transform.position - tc.transform.position).magnitude < 40, 60);
    if (foe) cam.SnapTo(foe.transform.position, 40);
    yield return Frames(6);
    Shot("09_first_raid");
    yield return null;
    // Snapshot with ToList before the orders go out. Sheltered villagers stay in, and every other
    // villager attacks its nearest live raider.
    foreach (var u in g.units.Where(u => u.team == Team.Player && u.kind == UnitKind.Villager
      && !u.dead && !u.inside).ToList()) {
      var target = g.units.Where(x => x.team == Team.Enemy && !x.dead)
        .OrderBy(x => (x.transform.position - u.transform.position).sqrMagnitude).FirstOrDefault();
      if (target) u.CmdAttack(target);
    }
    // Gives up after 120 game seconds; the checks below then report what is left.
    yield return Until(() => !g.units.Any(u => u.team == Team.Enemy && !u.dead), 120);
    GameSpeed.ToggleFast();
    yield return Frames(4);
    Check("no question for the rov while raiders are in town", Kehillah.Current == null);
    Check("the town drives off the first raid",
      c.FirstRaidState == 3 && !g.units.Any(u => u.team == Team.Enemy && !u.dead));
    if (Kehillah.Current != null) Kehillah.ChooseA();
    // The label carries the count, and at least three villagers must survive.
    Check("men alive after first raid " + g.units.Count(u => u.team == Team.Player
      && u.kind == UnitKind.Villager && !u.dead), g.units.Count(u => u.team == Team.Player
      && u.kind == UnitKind.Villager && !u.dead) >= 3);
    cam.SnapTo(tc.transform.position, 50);
    yield return Frames(8);
    Shot("10_raid_reward");
    yield return null;
    Debug.Log("[V060] DONE pass=" + pass + " fail=" + fail);
  }

  // how many can hide in the shochet's own house
  static int ShochetCap() {
    // Built, read and destroyed at once. DestroyImmediate removes it in the same frame.
    var go = new GameObject("capprobe");
    var probe = go.AddComponent<Building>();
    probe.kind = BuildKind.ShochetHouse; probe.team = Team.Player;
    int cap = probe.GarrisonCap;
    Object.DestroyImmediate(go);
    return cap;
  }
}
