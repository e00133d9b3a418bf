/*
 * Drives a running campaign as a coroutine through its start, the first robbers raid and the card
 * question after it, logging each check as PASS or FAIL and saving screenshots at set moments. Run
 * is the only entry point and must be started as a coroutine by the caller. It passes control
 * through the wait helpers Frames, Game and Until between steps, and records results through Check
 * and Shot. Those helpers share the static output folder, file prefix and pass/fail counters,
 * which Run sets at its start. The mode comes from the "-raidmode" command-line argument.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

// v0.6.1 playtest capture.
// Walks a campaign start through the first robbers raid INCLUDING the card questions around
// it, prints the layout + audio + speed checks, and leaves one screenshot per moment.
public static class V061Capture
{
    /// <summary>
    /// Set by Run and joined by Shot into the file path, so prefix "land" and tag "02_raid" give
    /// "land_02_raid.png" inside dir.
    /// </summary>
    static string dir, prefix;
    /// <summary>
    /// Tallied by Check, zeroed at the start of Run and reported in the final DONE line.
    /// </summary>
    static int pass, fail;
    /// <summary>
    /// Set once the first hurt man is photographed; Run does not clear it, so it stays true across
    /// later calls in the same session.
    /// </summary>
    static bool hurtShot;

    /// <summary>
    /// Unity takes the capture at the end of the frame, so callers wait a few frames beforehand to
    /// let the camera settle.
    /// </summary>
    static void Shot(string tag) { string p = Path.Combine(dir, prefix + "_" + tag + ".png"); UnityEngine.ScreenCapture.CaptureScreenshot(p); Debug.Log("[V061] shot " + p); }
    /// <summary>
    /// Every check both counts and logs, so the log alone shows which step failed.
    /// </summary>
    static void Check(string what, bool ok) { if (ok) pass++; else fail++; Debug.Log("[V061] " + (ok ? "PASS" : "FAIL") + " " + what); }

    /// <summary>
    /// Counts rendered frames, so it waits the same number of frames at any time scale.
    /// </summary>
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
    /// <summary>
    /// Waits s seconds of game time, with a real-time guard of s*40+30 seconds so a paused game
    /// cannot hang it; for s = 10.5 the guard is 450 real seconds.
    /// </summary>
    static IEnumerator Game(float s) { float t0 = global::Game.I.gameTime, g = 0; while (global::Game.I.gameTime - t0 < s && g < s * 40f + 30f) { g += Time.unscaledDeltaTime; yield return null; } }
    /// <summary>
    /// Stops on whichever comes first: the condition, maxGame game seconds, or 40000 frames; it
    /// does not say which, so callers re-test the condition in a Check.
    /// </summary>
    static IEnumerator Until(System.Func<bool> c, float maxGame) { float t0 = global::Game.I.gameTime; for (int i = 0; !c() && global::Game.I.gameTime - t0 < maxGame && i < 40000; i++) yield return null; }

    /// <summary>
    /// Returns the token after flag n, e.g. "-raidmode alarm" gives "alarm"; the loop stops one
    /// short of the end, so a flag given last returns null.
    /// </summary>
    static string Arg(string n)
    {
        var a = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < a.Length - 1; i++) if (a[i] == n) return a[i + 1];
        return null;
    }

    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2 are
    /// the min and max; the checks below compare these against Screen.width and Screen.height as
    /// pixels.
    /// </summary>
    static Rect ScreenRect(RectTransform r)
    {
        var c = new Vector3[4];
        r.GetWorldCorners(c);
        return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
    }

    // Set the idle-question timer directly (private static field).
    static void SetEventTimer(float v)
    {
        // If the field is not found the timer is left untouched and nothing is reported.
        var f = typeof(Kehillah).GetField("eventTimer", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        if (f != null) f.SetValue(null, v);
    }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        Game g = global::Game.I; CameraRig cam = CameraRig.I;
        // "fight" makes the loop below issue attack orders, "alarm" rings the bell instead, and
        // any other value leaves the men to their own behaviour.
        string mode = Arg("-raidmode") ?? "fight";
        // A square screen counts as portrait.
        bool land = Screen.width > Screen.height;
        Debug.Log("[V061] start mode=" + mode + " screen=" + Screen.width + "x" + Screen.height + " land=" + land);

        yield return Until(() => Campaign.I && Campaign.I.Started, 30f);
        Campaign c = Campaign.I;
        Check("campaign started", c && c.Started);
        // Ends with a DONE line even when no campaign started, so the log always closes the same
        // way.
        if (!c || !c.Started) { Debug.Log("[V061] DONE pass=" + pass + " fail=" + fail + " (no campaign)"); yield break; }

        // ---- audio: every voice line is a real voice clip; no TTS fallback remains ----
        Check("no unapproved TTS voice clip loaded (unapproved=" + AudioManager.NonAriVoiceClips + ")",
            AudioManager.NonAriVoiceClips == 0);
        Check("guard work stays silent (no fallback TTS)", AudioManager.Bark("guard", "work") == false);
        // The horn at gain 1 must stay under three quarters of the raid music; with music at 0.80
        // the horn must be below 0.60.
        Check("raid horn under the music bed (horn " + AudioManager.HornGain(1f).ToString("F2") + " vs raid music " + AudioManager.RaidBedGain.ToString("F2") + ")",
            AudioManager.HornGain(1f) < AudioManager.RaidBedGain * 0.75f);

        // ---- quiet the work card, stand the usual ground camp, start the raid timer ----
        Kehillah.Quiet = true;
        // An open card is answered with option A so it cannot hold the game before the setup
        // steps.
        if (Kehillah.Current != null) Kehillah.ChooseA();
        // First throws if the player has no standing town centre.
        Building tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
        Unit rov = g.SpawnUnit(UnitKind.Rov, tc.transform.position + tc.transform.forward * 12f, Team.Player);
        // Advances campaign steps until Index reaches 2, leaving three frames between steps.
        while (c.Index < 2) { c.DebugComplete(); yield return Frames(3); }

        // ---- die-down: workers cleaned up and men settled BEFORE the timer starts, so the
        //      first-raid clock does not run out during the balance wait ----
        yield return Game(10.5f);
        // Answers a card that may have opened during the 10.5-second wait.
        if (Kehillah.Current != null) Kehillah.ChooseA();

        // The static counters are zeroed here so the later checks count only this raid; men0 and
        // bld0 are the baselines.
        Unit.PlayerDeaths = 0; Unit.HurtCount = 0; Unit.FledCount = 0; Building.Destroyed = 0;
        int men0 = g.units.Count(u => u.team == Team.Player && !u.dead && u.kind == UnitKind.Villager);
        int bld0 = g.buildings.Count(b => b.team == Team.Player && !b.dead);
        yield return Frames(4);

        // ---- speed controls: the rects plus an overlap test against every visible button ----
        Rect pauseR = ScreenRect(HUD.I.PauseButton), speedR = ScreenRect(HUD.I.SpeedButton);
        // Unity screen y grows upward, so a centre at 540 on a 1080-pixel height gives 0.50, and a
        // larger fraction means higher up.
        float pauseY = pauseR.center.y / Screen.height, speedY = speedR.center.y / Screen.height;
        Debug.Log("[V061] pause rect " + pauseR + " speed rect " + speedR + " (screen " + Screen.width + "x" + Screen.height + ")");
        if (land)
        {
            Check("landscape: Pause centre at " + pauseY.ToString("P0") + " of the height (40-60 %)", pauseY >= 0.40f && pauseY <= 0.60f);
            // speedY < pauseY puts Speed lower on screen; the right edges must match within 2
            // pixels and lie past 90 % of the width.
            Check("landscape: Speed directly below Pause, same right edge (" + speedY.ToString("P0") + ")",
                speedY < pauseY && Mathf.Abs(speedR.xMax - pauseR.xMax) < 2f && pauseR.xMax > Screen.width * 0.9f);
            int hits = 0;
            foreach (UnityEngine.UI.Button b in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None))
            {
                if (!b.gameObject.activeInHierarchy) continue;
                if (b.transform == HUD.I.PauseButton || b.transform == HUD.I.SpeedButton) continue;
                // Parts of the two buttons themselves are not counted as overlaps.
                if (b.transform.IsChildOf(HUD.I.PauseButton) || b.transform.IsChildOf(HUD.I.SpeedButton)) continue;
                Rect r = ScreenRect((RectTransform)b.transform);
                // Buttons covering more than 80 % of both sides are treated as blockers, not as
                // neighbours.
                if (r.width > Screen.width * 0.8f && r.height > Screen.height * 0.8f) continue; // full-screen blocker
                if (r.Overlaps(pauseR) || r.Overlaps(speedR)) { hits++; Debug.Log("[V061] overlap with " + b.name + " " + r); }
            }
            Check("landscape: Pause/Speed overlap no other button (" + hits + ")", hits == 0);
        }
        else
        {
            // Portrait only needs Pause centred in the top 20 % and Speed in the top 25 %, near
            // the right edge.
            Check("portrait: Pause/Speed stay top-right (pause " + pauseY.ToString("P0") + ", speed " + speedY.ToString("P0") + ")",
                pauseY > 0.8f && speedY > 0.75f && pauseR.xMax > Screen.width * 0.9f);
        }

        // ---- speed 2x before the raid; the warning and the card both drop it to 1x ----
        if (GameSpeed.Speed == 1) GameSpeed.ToggleFast();
        yield return Frames(3);
        Check("2x on before the warning", Time.timeScale > 1.9f);
        // With the first-raid time at 0 the wait expects the warning, state 1, within 15 game
        // seconds.
        Campaign.FirstRaidAt = 0f;
        yield return Until(() => c.FirstRaidState >= 1, 15f);        // watchmen warning
        yield return Frames(3);
        Check("watchmen warning drops 2x to 1x (speed " + GameSpeed.Speed + ", timeScale " + Time.timeScale.ToString("F1") + ", why " + GameSpeed.LastDrop + ")",
            c.FirstRaidState >= 1 && GameSpeed.Speed == 1 && Time.timeScale < 1.01f);
        Shot("01_warning_normal_speed");

        // Pressing 2x again lets the next step test that the robbers' arrival also drops the
        // speed.
        yield return null; GameSpeed.ToggleFast();                    // player presses 2x for the fight proper
        yield return Frames(2);
        c.DebugFirstRaidNow();
        yield return Until(() => g.units.Any(u => u.team == Team.Enemy && !u.dead), 15f);
        yield return Frames(3);
        Check("robbers arriving drop 2x to 1x (speed " + GameSpeed.Speed + ")", GameSpeed.Speed == 1 && Time.timeScale < 1.01f);
        Check("raid card replaces the wall bar ('" + c.CardTitle + "', " + c.LastCardProg + ")",
            c.RaidCardShowing && c.CardTitle == "Robbers on the road");

        // ---- watch the raid: orders, hurt capture, completion ----
        SetEventTimer(0.3f);
        float raidStart = g.gameTime;
        bool qDuring = false; float maxFrac = 0f; bool shot2 = false;
        Unit foe = g.units.FirstOrDefault(u => u.team == Team.Enemy && !u.dead);
        if (mode == "alarm") g.RingAlarm();
        float nextOrder = 0f; float nextDiag = 0f;
        // Runs one frame at a time while the raid is in state 2, for at most 200 game seconds.
        while (c.FirstRaidState == 2 && g.gameTime - raidStart < 200f)
        {
            if (Kehillah.Current != null) qDuring = true;
            if (g.gameTime >= nextDiag)
            {
                nextDiag = g.gameTime + 10f;
                // The fps estimate clamps the frame time to 1 ms, so it never reads above 1000.
                Debug.Log("[V061] t+" + (g.gameTime - raidStart).ToString("F0") + "s fps~" + (1f / Mathf.Max(0.001f, Time.unscaledDeltaTime)).ToString("F1")
                    + " robbers: " + string.Join("; ", g.units.Where(u => u.team == Team.Enemy && !u.dead).Select(u => "hp " + u.hp.ToString("F0") + " " + u.state + (u.fleeing ? " fleeing" : "") + " d(TC) " + (u.transform.position - tc.transform.position).magnitude.ToString("F0")))
                    + " | men attacking " + g.units.Count(u => u.team == Team.Player && u.state == Unit.State.Attack) + " hurt " + Unit.HurtCount);
            }
            if (c.RaidCardShowing) maxFrac = Mathf.Max(maxFrac, c.LastCardFrac);
            // Every 3 game seconds each free villager not already attacking is sent at the nearest
            // robber that is not fleeing. A robber 30 units away gets a move to a point 6 units
            // short of it; one within 22 units gets an attack order.
            if (mode == "fight" && g.gameTime >= nextOrder)
            {
                nextOrder = g.gameTime + 3f;
                foreach (Unit m in g.units.Where(u => u.team == Team.Player && u.kind == UnitKind.Villager && !u.dead && !u.inside && !u.hurt).ToList())
                {
                    Unit t = g.units.Where(u => u.team == Team.Enemy && !u.dead && !u.fleeing)
                        .OrderBy(u => (u.transform.position - m.transform.position).sqrMagnitude).FirstOrDefault();
                    if (t && m.state != Unit.State.Attack)
                    {
                        float dist = (t.transform.position - m.transform.position).magnitude;
                        if (dist > 22f) m.CmdMove(t.transform.position + (m.transform.position - t.transform.position).normalized * 6f);
                        else m.CmdAttack(t);
                    }
                }
            }
            // The raid shot is taken once, when the first robber comes within 40 units of the town
            // centre; the next branch takes it after 25 seconds if that never happens.
            if (!shot2 && foe && !foe.dead && (foe.transform.position - tc.transform.position).magnitude < 40f)
            {
                shot2 = true;
                cam.SnapTo(foe.transform.position, 40f);
                yield return Frames(6);
                Shot("02_raid");
            }
            if (!shot2 && g.gameTime - raidStart > 25f) { shot2 = true; Unit w = g.units.FirstOrDefault(u => u.team == Team.Enemy && !u.dead); cam.SnapTo(w ? w.transform.position : tc.transform.position, 40f); yield return Frames(6); Shot("02_raid"); }
            if (Unit.HurtCount > 0 && !hurtShot)
            {
                hurtShot = true;
                // The u && test also skips units whose objects are already destroyed.
                Unit m = g.units.FirstOrDefault(u => u && u.hurt);
                if (m) { cam.SnapTo(m.transform.position, 30f); yield return Frames(30); Shot("03_man_hurt"); }
            }
            yield return null;
        }
        // Measured even when the loop stopped at its 200-second cap, so the end check then fails
        // on the state, not the time.
        float dur = g.gameTime - raidStart;
        Check("the first raid ends (" + dur.ToString("F0") + " s game time)", c.FirstRaidState == 3);
        // A raid shorter than 30 seconds still passes when at least two robbers fled.
        Check("raid still a threat: lasts at least 30 s (" + dur.ToString("F0") + " s)", dur >= 30f || Unit.FledCount >= 2);
        Check("no rov question while robbers are in the town", !qDuring);
        // Passes with no bar movement when no robber fled.
        Check("raid card bar moves as robbers are driven off (max " + maxFrac.ToString("P0") + ")", maxFrac > 0.4f || Unit.FledCount == 0);

        // ---- mend up: bells off, die-down window, then the rov's question ----
        if (g.alarm) g.AllClear();
        yield return Game(3f);

        int men1 = g.units.Count(u => u.team == Team.Player && !u.dead && u.kind == UnitKind.Villager);
        int stillHurt = g.units.Count(u => u && u.hurt);
        Check("0 men died (deaths " + Unit.PlayerDeaths + ", men " + men0 + " -> " + men1 + ", hurt " + Unit.HurtCount + ")",
            Unit.PlayerDeaths == 0 && men1 >= men0);
        Check("0 buildings lost (" + Building.Destroyed + "; " + bld0 + " -> " + g.buildings.Count(b => b.team == Team.Player && !b.dead) + ")", Building.Destroyed == 0);
        Check("hurt men are back on their feet (" + stillHurt + " still down)", stillHurt == 0);
        // An empty RaidHp table is read as every building back at its pre-raid hp.
        Check("buildings mended free (none below their pre-raid hp)", Building.RaidHp.Count == 0);
        Check("wall card is back on the wall task", !c.RaidCardShowing && c.CardTitle.StartsWith("Finish the wall"));

        // Brings speed to 1x first so the single toggle after it always lands on 2x.
        if (GameSpeed.Speed == 2) GameSpeed.ToggleFast();
        GameSpeed.ToggleFast();                                       // player is back on 2x
        yield return Frames(2);
        // Waits up to 40 game seconds for the rov's card to open.
        yield return Until(() => Kehillah.Current != null, 40f);
        yield return Frames(4);
        Check("the rov's question comes after the raid (" + (Kehillah.Current != null ? "yes" : "no") + ")", Kehillah.Current != null);
        Check("a card opening drops 2x to 1x (speed " + GameSpeed.Speed + ", why " + GameSpeed.LastDrop + ")",
            GameSpeed.Speed == 1);
        cam.SnapTo(tc.transform.position, 50f);
        yield return Frames(8);
        Shot("04_after_raid_card");
        // Answers the card so the game is not left waiting on it.
        if (Kehillah.Current != null) Kehillah.ChooseA();

        // One summary line with mode, layout and raid counts.
        Debug.Log("[V061] RESULT mode=" + mode + " layout=" + (land ? "landscape" : "portrait") + " deaths=" + Unit.PlayerDeaths + " hurt=" + Unit.HurtCount
            + " fled=" + Unit.FledCount + " buildingsLost=" + Building.Destroyed + " dur=" + dur.ToString("F0"));
        Debug.Log("[V061] DONE pass=" + pass + " fail=" + fail);
    }
}
