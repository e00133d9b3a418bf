using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

// In-editor proof for v0.6.2.
//
// A raid that knocks every man down without killing him, the rov checking a catch in doubt as itself,
// and the two-button stall card. The rules:
//   * "all of the people are knocked down but not killed" -- a man at hp 0 is HURT, not dead;
//   * hurt men stop walking and cannot be ordered;
//   * the first raid is GENTLE on everyone's health: robbers flee before anyone is killed or before
//     any building falls below half health;
//   * hurt is temporary: after the all clear the men get up and the buildings are mended;
//   * a catch in doubt is shown to the village as the rov checking the fish -- no "clearly kosher" and
//     no sell option; the outcome is a fixed one -> food.
//
// Mode (argument -raidmode, default "hurt"): in "hurt" the alarm is rung while the men are down.
// The first-raid clock is held at zero during the raid so that it does not end the raid early.

public static class V062Capture
{
    static string dir, prefix;
    static int pass, fail;

    static void Shot(string tag)
    {
        string p = System.IO.Path.Combine(dir, prefix + "_" + tag + ".png");
        ScreenCapture.CaptureScreenshot(p);
        Debug.Log("[V062] shot " + p);
    }
    static void Check(string what, bool ok) { if (ok) pass++; else fail++; Debug.Log("[V062] " + (ok ? "PASS" : "FAIL") + " " + what); }

    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }

    static IEnumerator Game(float s)
    {
        float t0 = global::Game.I.gameTime;
        float guard = 0f;
        // The real-time guard allows s*40+30 seconds, so a paused or slowed game cannot hang the
        // run. For s = 10.5 that is 450 s.
        while (global::Game.I.gameTime - t0 < s && guard < s * 40f + 30f)
        { guard += Time.unscaledDeltaTime; yield return null; }
    }
    static IEnumerator Until(System.Func<bool> c, float maxGame)
    {
        // Besides the game-time limit, the wait gives up after 40000 frames, so it also ends when
        // game time stands still.
        float t0 = global::Game.I.gameTime; int f = 0;
        while (!c() && global::Game.I.gameTime - t0 < maxGame && f++ < 40000) yield return null;
    }

    static string Arg(string n)
    {
        string[] a = Environment.GetCommandLineArgs();
        // The loop stops one short of the end because a flag given last has no value. It then
        // yields null, and "-raidmode" falls back to "hurt".
        for (int i = 0; i < a.Length - 1; i++) if (a[i] == n) return a[i + 1];
        return null;
    }

    // private state the code does not surface
    static Unit AttackTarget(Unit u) { return typeof(Unit).GetField("attackTarget", NP)?.GetValue(u) as Unit; }
    static NavMeshAgent Agent(Unit u) { return typeof(Unit).GetField("agent", NP)?.GetValue(u) as NavMeshAgent; }
    /// <summary>
    /// This only holds the clock for the frame it runs in, so the raid loops call it every frame.
    /// </summary>
    static void HoldGiveUp(Campaign c) { typeof(Campaign).GetField("firstRaidClock", NP)?.SetValue(c, 0f); }
    // Keep Kehillah from drawing regular event cards over the test.
    static void SetEventTimer(float v) { typeof(Kehillah).GetField("eventTimer", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.SetValue(null, v); }

    const System.Reflection.BindingFlags NP = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    // a man's lean off the ground, degrees from upright (0 = standing, 90 = flat)
    static float Tilt(Unit u) { return Vector3.Angle(u.transform.up, Vector3.up); }

    // visible Kehillah card button labels, in order
    static List<string> CardButtons()
    {
        // This takes the first active "Choices" panel. With none showing, the list is empty, the
        // same as a card with no buttons.
        var panel = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "Choices" && t.gameObject.activeInHierarchy);
        var list = new List<string>();
        if (!panel) return list;
        foreach (Transform ch in panel)
        {
            // Hidden buttons are skipped. A button without text is listed as "?" so the count
            // stays right.
            if (!ch.gameObject.activeSelf) continue;
            var tmp = ch.GetComponentInChildren<TMPro.TMP_Text>();
            list.Add(tmp ? tmp.text : "?");
        }
        return list;
    }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        Game g = global::Game.I;
        CameraRig cam = CameraRig.I;
        string mode = Arg("-raidmode") ?? "hurt";
        bool land = Screen.width > Screen.height;
        Debug.Log(string.Format("[V062] start mode={0} screen={1}x{2} land={3}", mode, Screen.width, Screen.height, land));

        // the storyline: wait for the campaign, then clear the tutorial's first two lessons
        yield return Until(() => Campaign.I && Campaign.I.Started, 30);
        var c = Campaign.I;
        Check("campaign started", c && c.Started);
        // The DONE line is still logged so the run always reports its counts.
        if (!c || !c.Started) { Debug.Log(string.Format("[V062] DONE pass={0} fail={1} (no campaign)", pass, fail)); yield break; }
        Check("no unapproved TTS voice clip loaded (unapproved=" + AudioManager.NonAriVoiceClips + ")",
              AudioManager.NonAriVoiceClips == 0);

        // keep regular Kehillah cards out of the picture
        Kehillah.Quiet = true;
        if (Kehillah.Current != null) Kehillah.ChooseA();

        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
        // The rov is spawned 12 units in front of the town center. The camera finds it there for
        // the rov-checking shot.
        var rov = g.SpawnUnit(UnitKind.Rov, tc.transform.position + tc.transform.forward * 12f, Team.Player);
        while (c.Index < 2) { c.DebugComplete(); yield return Frames(3); }
        yield return Game(10.5f);
        if (Kehillah.Current != null) Kehillah.ChooseA();
        // A large timer pushes the next regular card past the end of the test.
        SetEventTimer(999f);
        // The counters are reset here so the checks count only this raid.
        Unit.PlayerDeaths = 0; Unit.HurtCount = 0; Unit.FledCount = 0; Building.Destroyed = 0;

        // the village before the raid
        var men = g.units.Where(u => u.team == Team.Player && !u.dead && u.kind == UnitKind.Villager).ToList();
        // This snapshot of each building's hp feeds both the half-health floor and the mended
        // check.
        var pre = g.buildings.Where(b => b && b.team == Team.Player && !b.dead).ToDictionary(b => b, b => b.hp);
        // From here on men must not be empty: men[0], Min and First throw on an empty list, and
        // the centroid divides by zero.
        Debug.Log(string.Format("[V062] men {0}, buildings {1}", men.Count, pre.Count));

        // trigger the first raid
        Campaign.FirstRaidAt = 0f;
        // Deleting the stored keys lets the raid start again on every run.
        PlayerPrefs.DeleteKey("shum_ch2_raid1"); PlayerPrefs.DeleteKey("shum_ch2_done");
        yield return Until(() => c.FirstRaidState >= 1, 15);
        c.DebugFirstRaidNow();
        yield return Until(() => g.units.Any(u => u.team == Team.Enemy && !u.dead), 15);
        var robbers = g.units.Where(u => u.team == Team.Enemy && !u.dead).ToList();
        // State 2 is taken as the raid running. It also requires GentleRaid and at least one
        // robber.
        Check(string.Format("first raid started, GentleRaid on ({0} robbers)", robbers.Count),
              c.FirstRaidState == 2 && Unit.GentleRaid && robbers.Count > 0);
        float raidStart = g.gameTime;

        // ---------------------------------------------------------------- hurt, not killed
        // Men are set to 1 hp and sent at the robbers so that the knockdowns come from the robbers.
        // A man who has not gone down when the time is up is taken to 0 hp afterwards.
        foreach (var m in men) m.hp = 1f;
        float tEnd = g.gameTime + 25f;
        float nextOrder = 0f;
        while (g.gameTime < tEnd && men.Any(m => !m.hurt && !m.dead))
        {
            HoldGiveUp(c);
            if (g.gameTime >= nextOrder)
            {
                // Orders go out every 3 game seconds, not every frame.
                nextOrder = g.gameTime + 3f;
                foreach (var m in men.Where(m => !m.hurt && !m.dead))
                {
                    var r = robbers.Where(u => u && !u.dead && !u.fleeing)
                                   .OrderBy(u => (u.transform.position - m.transform.position).sqrMagnitude).FirstOrDefault();
                    if (!r) continue;
                    // Each order sets hp back to 1, so the next robber hit takes the man down.
                    m.hp = 1f;
                    // A man more than 22 units off is walked to a point 4 units short of the
                    // robber, on his own side. Nearer men are ordered to attack.
                    if ((r.transform.position - m.transform.position).magnitude > 22f)
                        m.CmdMove(r.transform.position + (m.transform.position - r.transform.position).normalized * 4f);
                    else m.CmdAttack(r);
                }
            }
            yield return null;
        }
        int natural = men.Count(m => m.hurt);
        // if a man has not gone down, take him to 0 hp: that is the same hit that would
        // have killed him, and is how the raid knocks a man out without killing him
        var anyRobber = robbers.FirstOrDefault(u => u && !u.dead);
        // Damage of hp+50 always passes zero. The source is null if no robber is left alive.
        foreach (var m in men.Where(m => !m.hurt && !m.dead)) m.Damage(m.hp + 50f, anyRobber);
        Debug.Log(string.Format("[V062] men knocked down by robbers: {0}/{1}; forced: {2}", natural, men.Count, men.Count - natural));
        // The hurt state gets 1.5 game seconds to settle before tilt and agents are read.
        yield return Game(1.5f);

        Check(string.Format("every man at 0 hp is hurt, not killed (hurt {0}/{1}, dead {2}, deaths {3})",
              men.Count(m => m.hurt), men.Count, men.Count(m => m.dead), Unit.PlayerDeaths),
              men.All(m => m.hurt && !m.dead) && Unit.PlayerDeaths == 0);
        Check(string.Format("hurt men lie down (tilt min {0:F0} deg)", men.Min(Tilt)),
              men.All(m => Tilt(m) > 70f));
        Check(string.Format("hurt men keep hp > 0 (min {0:F1})", men.Min(m => m.hp)),
              men.All(m => m.hp > 0f));
        Check("hurt men's agents are off (they do not walk)",
              men.All(m => { var a = Agent(m); return a && !a.enabled; }));
        Check("hurt men drop out of the selection",
              men.All(m => !g.selection.Contains(m)));

        // a hurt man ignores a move order
        var walker = men[0];
        int nIgn = 0;
        {
            var ignored = walker;
            nIgn = 0;
            Vector3 pos0 = ignored.transform.position;
            ignored.CmdMove(pos0 + Vector3.right * 8f);
            yield return Game(1f);
            // The man counts as ignoring the order if he moved less than 0.5 units in one game
            // second.
            nIgn = (ignored.transform.position - pos0).magnitude < 0.5f ? 1 : 0;
        }
        Check("a hurt man ignores a move order", nIgn == 1);

        // alarm with hurt men down: they lie where they are
        if (mode == "hurt") g.RingAlarm();
        // This check runs in every mode, rung alarm or not.
        Check("alarm leaves hurt men lying where they are", men.All(m => m.hurt && !m.inside));

        // the village on screen while the robbers finish off whatever they can
        var ctr = men.Aggregate(Vector3.zero, (a, m) => a + m.transform.position) / men.Count;
        // The camera snaps to the man nearest the centroid, so it lands on someone even when the
        // group is spread out.
        cam.SnapTo(men.OrderBy(m => (m.transform.position - ctr).sqrMagnitude).First().transform.position, 26f);
        yield return Frames(30);
        Shot("03_men_hurt");

        // ---------------------------------------------------------------- damage, not destruction
        float minRatio = 9f;
        bool robberHitHurt = false;
        float t2 = g.gameTime + 15f;
        float nextDiag = 0f; int fr = 0;
        // Besides the 15 game seconds, the siege gets at most 240 real seconds.
        float rt0 = Time.realtimeSinceStartup;
        Debug.Log(string.Format("[V062] siege phase start gameTime {0:F1} timeScale {1} paused {2}", g.gameTime, Time.timeScale, GameSpeed.Paused));
        while (g.gameTime < t2 && robbers.Any(r => r && !r.dead && !r.fleeing) && Time.realtimeSinceStartup - rt0 < 240f)
        {
            HoldGiveUp(c); fr++;
            if (Time.realtimeSinceStartup >= nextDiag)
            {
                nextDiag = Time.realtimeSinceStartup + 15f;
                Debug.Log(string.Format("[V062] siege t {0:F1}/{1:F1} frames {2} real {3:F0}s timeScale {4} paused {5} robbers: ",
                    g.gameTime, t2, fr, Time.realtimeSinceStartup - rt0, Time.timeScale, GameSpeed.Paused) +
                    string.Join("; ", robbers.Where(r => r && !r.dead).Select(r => string.Format("hp {0:F0} {1}", r.hp, r.state))));
            }
            foreach (var r in robbers) if (r && !r.dead)
            {
                var tgt = AttackTarget(r);
                // One frame with a robber aimed at a hurt man fails the check.
                if (tgt && tgt.hurt) robberHitHurt = true;
            }
            foreach (var kv in pre)
            {
                if (!kv.Key || kv.Key.dead) continue;
                // The floor is half of maxHp, or the pre-raid hp if that was already lower. With
                // maxHp 400, pre 300 gives a floor of 200 and pre 150 gives 150. A ratio under 1
                // means below the floor.
                float floor = Mathf.Min(kv.Value, kv.Key.maxHp * 0.5f);
                if (floor > 0f) minRatio = Mathf.Min(minRatio, kv.Key.hp / floor);
            }
            yield return null;
        }
        Check("robbers do not keep attacking hurt men", !robberHitHurt);
        Check(string.Format("buildings struck: {0}, none below its floor (min hp/floor {1:F2})",
              Building.RaidHp.Count, minRatio), minRatio >= 0.999f);

        // a direct hit carries a building to exactly half and no lower (we cannot wait out a real fight)
        var house = pre.Keys.Where(b => b && !b.dead && b != tc).OrderByDescending(b => b.maxHp).FirstOrDefault() ?? tc;
        float hp0 = house.hp;
        // A blow of three times maxHp is well past what any building can take.
        house.Damage(house.maxHp * 3f);
        float floorFor = Mathf.Min(hp0, house.maxHp * 0.5f);
        Check(string.Format("a crushing blow leaves {0} at half (hp {1:F0}/{2:F0}, want {3:F0}, dead {4})",
              house.def.name, house.hp, house.maxHp, floorFor, house.dead),
              !house.dead && Mathf.Abs(house.hp - floorFor) < 0.5f);
        cam.SnapTo(house.transform.position, 34f);
        yield return Frames(8);
        Shot("04_building_half");

        // ---------------------------------------------------------------- robbers flee at 40 %
        var runners = robbers.Where(u => u && !u.dead && !u.fleeing).ToList();
        foreach (var r in runners)
        {
            int guard = 0;
            while (!r.fleeing && !r.dead && guard++ < 200) r.Damage(3f, null);
            float pct = r.hp / r.maxHp;
            Check(string.Format("robber runs at 40 % (hp {0:F1}/{1:F0} = {2:P0}, fleeing {3}, dead {4})",
                  r.hp, r.maxHp, pct, r.fleeing, r.dead), r.fleeing && !r.dead && pct <= 0.401f && pct > 0.4f - 3f / r.maxHp - 0.001f);
        }
        float tFlee = g.gameTime;
        yield return Until(() => c.FirstRaidState == 3, 40);
        Check(string.Format("robbers leave the map and the raid ends ({0:F0} s after they ran; {1:F0} s total)",
              g.gameTime - tFlee, g.gameTime - raidStart), c.FirstRaidState == 3);
        // Every robber counted at the start must be counted as fled.
        Check("no robber was killed (fled, not slain)", Unit.FledCount >= robbers.Count);

        // ---------------------------------------------------------------- all clear recovers them
        if (g.alarm) g.AllClear();
        yield return Game(2.5f);
        Check(string.Format("every hurt man gets up ({0} still down)", men.Count(m => m.hurt)), men.All(m => !m.hurt));
        Check(string.Format("they stand upright (tilt max {0:F1} deg)", men.Max(Tilt)), men.All(m => Tilt(m) < 3f));
        Check(string.Format("they are back on the navmesh (agents on: {0}/{1})",
              men.Count(m => { var a = Agent(m); return a && a.enabled && a.isOnNavMesh; }), men.Count),
              men.All(m => { var a = Agent(m); return a && a.enabled && a.isOnNavMesh; }));
        Check(string.Format("they have at least half their health (min {0:P0})", men.Min(m => m.hp / m.maxHp)),
              men.All(m => m.hp >= m.maxHp * 0.5f - 0.01f));
        Check(string.Format("0 men died (deaths {0}, men alive {1}/{2})", Unit.PlayerDeaths,
              men.Count(m => m && !m.dead), men.Count), Unit.PlayerDeaths == 0 && men.All(m => m && !m.dead));

        var mv = men.Where(m => m && !m.dead).Take(3).ToList();
        var p0 = mv.Select(m => m.transform.position).ToList();
        for (int i = 0; i < mv.Count; i++)
            mv[i].CmdMove(tc.transform.position + Quaternion.Euler(0, i * 120, 0) * Vector3.forward * 14f);
        yield return Game(4f);
        int mvGone = 0; for (int i = 0; i < mv.Count; i++) if ((mv[i].transform.position - p0[i]).magnitude > 2f) mvGone++;
        Check(string.Format("men who got up answer a move order ({0}/{1})", mvGone, mv.Count), mvGone == mv.Count);

        Check(string.Format("0 buildings lost ({0})", Building.Destroyed), Building.Destroyed == 0);
        // This counts buildings still more than 0.5 hp under their snapshot. It must be zero.
        int unmended = pre.Count(kv => kv.Key && !kv.Key.dead && kv.Key.hp < kv.Value - 0.5f);
        Check(string.Format("buildings mended to their pre-raid hp after the all clear ({0} below; {1} {2:F0}/{3:F0})",
              unmended, house.def.name, house.hp, hp0), unmended == 0 && Building.RaidHp.Count == 0);
        Check("GentleRaid is off after the first raid", !Unit.GentleRaid);
        cam.SnapTo(ctr, 30f);
        yield return Frames(20);
        Shot("05_men_up");

        // ---------------------------------------------------------------- the rulings
        SetEventTimer(999f);
        yield return Game(1f);
        if (Kehillah.Current != null) Kehillah.ChooseA();
        yield return Frames(3);
        cam.SnapTo(tc.transform.position, 50f);

        // stall: two buttons only, and the text without the word 'poor'
        Kehillah.DebugRuling(0);
        // Ten frames let the card's buttons appear before they are read.
        yield return Frames(10);
        var card = Kehillah.Current;
        var bt = CardButtons();
        Check("stall card offers only din / pesharah ([" + string.Join(" | ", bt) + "])",
              card != null && card.id == "stall" && bt.Count == 2 && bt[0] == "Rule by the din" && bt[1] == "Suggest a pesharah" &&
              !card.body.ToLower().Contains("poor"));
        Shot("06_stall_card");
        // Unity writes a screenshot at the end of the frame. Waiting one frame lets it catch the
        // card before the choice closes it.
        yield return null;
        Kehillah.ChooseB();
        yield return Frames(3);
        Check("pesharah closes the card", Kehillah.Current == null);

        // catch in doubt: one button, the rov checks the fish
        float food0 = g.res[Res.Grain], silver0 = g.res[Res.Silver];
        Kehillah.DebugRuling(1);
        yield return Frames(10);
        card = Kehillah.Current;
        bt = CardButtons();
        Check("catch-in-doubt card has one button, no 'clearly kosher' / sell ([" + string.Join(" | ", bt) + "])",
              card != null && card.id == "scales" && bt.Count == 1 && bt[0] == "The rov checks the fish" && card.optB == null);
        Shot("07_scales_card");
        yield return null;

        Kehillah.ChooseA();
        yield return Frames(6);
        card = Kehillah.Current;
        bt = CardButtons();
        Check(string.Format("the rov is shown checking the fish (card '{0}', buttons {1}, rov walking {2})",
              card != null ? card.id : null, bt.Count, Kehillah.ScalesRov ? "yes" : "no"),
              card != null && card.id == "scales_check" && bt.Count == 0);
        if (rov) cam.SnapTo(rov.transform.position, 34f);
        yield return Frames(10);
        Shot("08_rov_checking");

        yield return null;
        // The check card moves on by itself. This waits up to 12 game seconds for the outcome
        // card.
        yield return Until(() => Kehillah.Current != null && Kehillah.Current.id == "scales_done", 12);
        yield return Frames(6);
        card = Kehillah.Current;
        bt = CardButtons();
        Check("one fixed outcome ('" + (card != null ? card.title : null) + "', [" + string.Join(" | ", bt) + "])",
              card != null && card.id == "scales_done" && bt.Count == 1);
        Shot("09_scales_done");
        yield return null;

        // Food and silver are read again just before the choice.
        food0 = g.res[Res.Grain]; silver0 = g.res[Res.Silver];
        Kehillah.ChooseA();
        // The deltas are read before any frame passes, so only the choice itself is counted, not
        // gathering.
        float dFood = g.res[Res.Grain] - food0, dSilver = g.res[Res.Silver] - silver0;
        yield return Frames(3);
        Check(string.Format("outcome: +15 Food, no silver from a sale (food +{0:F1}, silver +{1:F1})", dFood, dSilver),
              Kehillah.Current == null && Mathf.Abs(dFood - 15f) < 0.01f && Mathf.Abs(dSilver) < 0.01f);

        Debug.Log(string.Format("[V062] RESULT mode={0} layout={1} men={2} natural={3} deaths={4} hurt={5} fled={6} buildingsLost={7}",
            mode, land ? "landscape" : "portrait", men.Count, natural, Unit.PlayerDeaths, Unit.HurtCount, Unit.FledCount, Building.Destroyed));
        Debug.Log(string.Format("[V062] DONE pass={0} fail={1}", pass, fail));
    }
}
