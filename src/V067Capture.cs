    /*
     * Drives a scripted play-through as a Unity coroutine, logging PASS or FAIL lines and taking
     * screenshots as it goes. Run clears the saved story, launches town 2 and advances its tasks
     * through the campaign's debug hooks. It then forces the first raid and plays it out by
     * ordering villagers to attack, until the raid ends or a wall-clock cap passes. Afterwards it
     * launches town 1 twice: once with the town 2 lesson marked done, and once from a cleared
     * story. Static fields hold the output folder, file prefix and pass/fail counts, which Run
     * sets before Shot or Check use them.
     */
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using Debug = UnityEngine.Debug;

    public static class V067Capture
    {
        /// <summary>
        /// Set at the start of Run. Shot builds file paths from them, so it gives bad paths if
        /// called before Run.
        /// </summary>
        static string dir, prefix;
        static int pass, fail;

        static void Shot(string tag)
        {
            // With dir "out" and prefix "p", the tag "x" gives out/p_x.png. Unity captures the
            // screenshot at the end of the frame, so the frames yielded after each Shot let the
            // capture finish before the scene moves on.
            string f = Path.Combine(dir, prefix + "_" + tag + ".png");
            ScreenCapture.CaptureScreenshot(f);
            Debug.Log("[V067] shot " + f);
        }

        static void Check(string what, bool ok)
        {
            // A failed check only adds to the count and never stops the run, so every later step
            // still executes.
            if (ok) pass++; else fail++;
            Debug.Log("[V067] " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        static IEnumerator Frames(int n)
        {
            // Each null yield waits one frame under a Unity coroutine; an n of zero or less
            // returns at once.
            for (int i = 0; i < n; i++) yield return null;
        }

        static IEnumerator Real(Func<bool> c, float max)
        {
            // Times the wait with a Stopwatch, so a low or zero timeScale cannot stretch it. It
            // gives no sign of whether the condition came true or the time ran out, which is why
            // callers test the state again afterwards.
            var sw = Stopwatch.StartNew();
            while (!c() && sw.Elapsed.TotalSeconds < max) yield return null;
        }

        static void ClearStory()
        {
            // Deletes the per-chapter keys for chapters 1 and 2, from shum_ch1_task through
            // shum_ch2_raid1, and clears each chapter's TownSave.
            foreach (int ch in new[] { 1, 2 })
            {
                foreach (string f in new[] { "task", "done", "prog", "raid1" })
                    PlayerPrefs.DeleteKey($"shum_ch{ch}_{f}");
                TownSave.Clear(ch);
            }
            PlayerPrefs.DeleteKey("shum_ch2_unlocked");
            PlayerPrefs.DeleteKey("shum_speyer_unlocked");
            PlayerPrefs.DeleteKey("shum_ch2_learn");
            GoalHint.ResetAll(Campaign.TaskCount);
            PlayerPrefs.Save();
        }

        static string OnScreenText()
        {
            // Objects come back in no set order, so callers only test the joined text with
            // Contains.
            return string.Join("\n", UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t.isActiveAndEnabled)
                .Select(t => t.text));
        }

        /// <summary>Wall clock cap on the robbers' raid, seconds. -raidcap sets it.</summary>
        static double RaidCap
        {
            get
            {
                var a = Environment.GetCommandLineArgs();
                // Stops one short of the end because the flag needs a value after it. The first
                // -raidcap with a number that parses wins; with "-raidcap 600" the cap is 600.
                // With no such pair, it is 5400 seconds.
                for (int i = 0; i < a.Length - 1; i++)
                    if (a[i] == "-raidcap" && double.TryParse(a[i + 1], out double c)) return c;
                return 5400;
            }
        }

        static int Enemies
        {
            get
            {
                if (!Game.I) return 0;
                // Unity's bool test on u also skips destroyed units. Returns 0 when no Game
                // instance exists.
                return Game.I.units.Count(u => u && u.team == Team.Enemy && !u.dead);
            }
        }

        static int PlayerBuildingsDead
        {
            get
            {
                if (!Game.I) return 0;
                // Counts dead player buildings in total, so Run records a baseline and compares
                // the difference.
                return Game.I.buildings.Count(b => b && b.team == Team.Player && b.dead);
            }
        }

        static IEnumerator Launch(int town)
        {
            if (MainMenu.I) MainMenu.I.PickForShot(Campaign.StartMode.New, town);
            else Campaign.Launch(town, Campaign.StartMode.New);
            yield return Real(() => Campaign.I && Campaign.I.Started
                && Campaign.Chapter == town && town == 2 == Roads.Worms, 90);
            yield return Frames(20);
            Kehillah.Quiet = true;
        }

        public static IEnumerator Run(string d, string p)
        {
            dir = d; prefix = p;
            pass = fail = 0;
            // Only logged, never used in a check.
            bool land = Screen.width > Screen.height;
            Debug.Log($"[V067] start screen={Screen.width}x{Screen.height} land={land}");

            Check($"version label matches the build ({Application.version}, {GameVersion.Build})",
                UpdateCheck.Label == $"Version {Application.version} (build {GameVersion.Build})");

            // Title screen first, before anything else starts.
            yield return Real(() => MainMenu.I != null && MainMenu.Showing, 60);
            yield return Frames(6);
            Check($"title screen up first (menu {MainMenu.I != null})", MainMenu.I != null);

            // Wipes saved progress so the town 2 launch counts as a fresh start. It also makes the
            // first raid due immediately and forces goal hints on until the end of Run.
            ClearStory();
            Campaign.FirstRaidAt = 0;
            GoalHint.ForceNow = true;

            // Chapter 2, Worms first (must teach).
            yield return Launch(2);
            var ch = Campaign.I;
            Check($"fresh Worms is Chapter 1 and teaches (town {Campaign.Chapter}, teaches={Campaign.Teaches})",
                ch && Roads.Worms && Campaign.Teaches);
            Check($"game is running (timeScale {Time.timeScale})", Time.timeScale > 0f);
            yield return Real(() => GoalHint.Showing, 40);
            yield return Frames(4);
            Check($"goal ring on 'Students at the gate' (target {GoalHint.CurrentTarget})",
                GoalHint.Showing && GoalHint.CurrentTarget != null && ch.Index == 0);
            Shot("worms_ring_houses");

            yield return Frames(3);

            // Skip the first two tasks.
            int deaths0 = Unit.PlayerDeaths;
            int lost0 = PlayerBuildingsDead;
            // Two completions with short waits should leave index 2; the next Check confirms it.
            ch.DebugComplete();
            yield return Frames(4);
            ch.DebugComplete();
            yield return Frames(4);
            Check($"at the beis medrash task (index {ch.Index})", ch.Index == 2);

            // Warning/text stage first, no attack yet.
            yield return Real(() => ch.FirstRaidState >= 1, 30);
            yield return Frames(3);
            string onscreen = OnScreenText();
            Check($"watchmen warning in Worms (state {ch.FirstRaidState})",
                ch.FirstRaidState >= 1 && onscreen.Contains("two robbers"));

            // Now skip toward the attack, which is the slow part.
            ch.DebugFirstRaidNow();
            yield return Real(() => ch.FirstRaidState >= 2, 240);
            yield return Frames(10);
            // At most two living robbers are allowed, and the gentle-raid flag must be on.
            Check($"two robbers come, gentle raid on (state {ch.FirstRaidState}, enemies {Enemies}, gentle {Unit.GentleRaid})",
                ch.FirstRaidState == 2 && Enemies >= 1 && Enemies <= 2 && Unit.GentleRaid);
            Check("raid card shows in Worms", ch.RaidCardShowing);
            Shot("worms_first_raid");
            yield return Frames(3);

            // Wait for the raid to end, up to the wall clock cap.
            string mid = "";
            var sw = Stopwatch.StartNew();
            var gg = Game.I;
            // Both timers start at zero, so the first loop pass logs a diagnostic and issues
            // orders straight away.
            float nextOrder = 0;
            double nextDiag = 0;
            // Leaves the loop when the raid reaches state 3, the campaign object is destroyed, or
            // RaidCap real seconds pass. RaidCap is read again on every pass.
            while (ch && ch.FirstRaidState < 3 && sw.Elapsed.TotalSeconds < RaidCap)
            {
                if (sw.Elapsed.TotalSeconds >= nextDiag)
                {
                    // Diagnostics run on real time, once every 30 seconds; orders run on game
                    // time.
                    nextDiag = sw.Elapsed.TotalSeconds + 30;
                    Debug.Log($"[V067] raid t {(gg ? gg.gameTime : 0):F1} real {sw.Elapsed.TotalSeconds:0}s clock {ch.FirstRaidClock:F1} robbers: "
                        + (gg ? string.Join("; ", gg.units.Where(u => u && u.team == Team.Enemy && !u.dead)
                            .Select(u => $"hp {u.hp:F0} {u.state} flee {u.fleeing}")) : "")
                        + $" | men hurt {Unit.HurtCount}");
                }
                // Every 3 seconds of game time, send each unhurt villager at the
                // nearest robber that is not fleeing.
                if (gg && gg.gameTime >= nextOrder)
                {
                    nextOrder = gg.gameTime + 3;
                    var theirs = gg.units.Where(u => u && u.team == Team.Enemy && !u.dead && !u.fleeing).ToList();
                    // Hurt villagers and other unit kinds get no order. If every robber is
                    // fleeing, theirs is empty and no attack is issued.
                    foreach (var mine in gg.units.Where(u => u && u.team == Team.Player && !u.dead && !u.hurt && u.kind == UnitKind.Villager).ToList())
                    {
                        // Uses squared distance to rank targets, which gives the same nearest
                        // robber without a square root.
                        var t = theirs.OrderBy(u => (u.transform.position - mine.transform.position).sqrMagnitude).FirstOrDefault();
                        if (t) mine.CmdAttack(t);
                    }
                }

                yield return null;
            }
            yield return Frames(2);
            mid = OnScreenText();
            Debug.Log($"[V067] raid over after {sw.Elapsed.TotalSeconds:0}s real, deaths {Unit.PlayerDeaths - deaths0}, hurt {Unit.HurtCount}, fled {Unit.FledCount}, buildings lost {PlayerBuildingsDead - lost0}");
            Check($"first raid ends (state {ch.FirstRaidState})", ch.FirstRaidState == 3);
            // Deaths and lost buildings are measured against the counts taken before the tasks
            // were skipped.
            Check($"nobody dies in the Worms lesson ({Unit.PlayerDeaths - deaths0})", Unit.PlayerDeaths - deaths0 == 0);
            Check($"no building lost ({PlayerBuildingsDead - lost0})", PlayerBuildingsDead - lost0 == 0);
            Check("'Worms holds!' toast (no Speyer)", mid.Contains("Worms holds!") && !mid.Contains("Speyer holds"));
            Check("Worms lesson saved by town", PlayerPrefs.GetInt("shum_ch2_raid1", 0) == 1 && Campaign.WormsTaught);
            Shot("worms_all_clear");
            yield return Frames(3);

            // The beis medrash stays reachable and gets its ring.
            yield return Real(() => GoalHint.Showing, 40);
            yield return Frames(4);
            Check($"goal ring on 'A house of learning' (target {GoalHint.CurrentTarget})",
                ch.Index == 2 && GoalHint.Showing && GoalHint.CurrentTarget != null);
            Shot("worms_ring_beis_medrash");

            yield return Frames(3);
            ch.DebugComplete();
            yield return Frames(6);
            // Waits either for the next ring or for the task index to move past 3, whichever comes
            // first.
            yield return Real(() => GoalHint.Showing || ch.Index != 3, 40);
            yield return Frames(4);
            Check($"'Sit and learn' has a ring or is done (index {ch.Index}, ring {GoalHint.Showing})",
                ch.Index != 3 || GoalHint.Showing);

            // Speyer after Worms does not teach again.
            PlayerPrefs.SetInt("shum_ch2_done", 1);
            PlayerPrefs.Save();
            yield return Launch(1);
            ch = Campaign.I;
            Check($"Speyer after Worms does not teach again (teaches={Campaign.Teaches})",
                ch && !Roads.Worms && !Campaign.Teaches);
            ch.DebugComplete();
            yield return Frames(4);
            ch.DebugComplete();
            yield return Frames(4);
            ch.DebugComplete();
            yield return Frames(4);
            // After three completions, waits 15 seconds; the raid state must stay at 0 for the
            // next check to pass.
            yield return Real(() => ch.FirstRaidState >= 1, 15);
            Check($"no first raid in Speyer after Worms (state {ch.FirstRaidState}, index {ch.Index})", ch.FirstRaidState == 0);
            Check("no goal ring in Speyer after Worms", !GoalHint.Showing);
            Shot("speyer_after_worms");
            yield return Frames(3);

            // A Speyer player with no Worms lesson still gets it.
            ClearStory();
            PlayerPrefs.SetInt("shum_speyer_unlocked", 1);
            PlayerPrefs.Save();
            yield return Launch(1);
            Check($"legacy Speyer player (no Worms lesson) still taught (teaches={Campaign.Teaches})",
                Campaign.I && Campaign.Teaches);

            Debug.Log($"[V067] DONE pass={pass} fail={fail}");
            // ForceNow is only reset here, at the end of Run.
            GoalHint.ForceNow = false;
        }
    }
