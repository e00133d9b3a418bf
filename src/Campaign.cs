/*
 * Runs a guided nine-task campaign for each of two towns. The static Launch and Begin methods load
 * the right scene, reset or keep the saved keys, and create one Campaign object. Its Awake picks
 * the chapter's task list, restores the counters from PlayerPrefs and builds a top-left card.
 * Start resumes the town file, gives way to a finished chapter or the M01 letter, and may play a
 * cinematic before StartTasks runs the current task's enter hook. Each Update runs task logic (the
 * robber countdown, the scholar escort), redraws the card, runs the first-raid lesson and the hint
 * finger, and calls Complete once the task's done test passes. Complete pays the reward and either
 * advances and saves, or ends the chapter behind a paused summary card.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>A short guided campaign for each town: one goal at a time, shown on
/// a slim COLLAPSIBLE tab at the top-left, so it never hides the resources.</summary>
public class Campaign : MonoBehaviour
{
    /// <summary>
    /// The live campaign, set in Awake. Active, TaskInfo and the Teaches checks read it, and every
    /// Update in this class relies on it. It is null when no campaign is running, for example in
    /// free play.
    /// </summary>
    public static Campaign I;
    // The two towns of the game, as the saves key them.
    public const int WormsTown = 2;
    public const int SpeyerTown = 1;
    public const string WormsTitle = "Rashi's Teachers";
    public const string WormsPlaySub = "Rashi's Teachers · Worms, about 1065";
    /// <summary>
    /// A legacy unlock flag. It still counts toward SpeyerUnlocked, so a save that holds it opens
    /// Speyer.
    /// </summary>
    const string KUnlock2 = "shum_ch2_unlocked"; // Worms, the second story
    const string KUnlockSpeyer = "shum_speyer_unlocked";
    public const string SpeyerTitle = "The Town's Charter";
    public const string SpeyerPlaySub = "The Town's Charter · Speyer 1084";

    /// <summary>
    /// The scene Launch loads when Worms is asked for and the current map is not Worms.
    /// </summary>
    public const string WormsScene = "Worms1060";
    /// <summary>
    /// Launch sets these before it loads a new scene, so the chosen town and start mode survive the
    /// scene change.
    /// </summary>
    public static int PendingChapter; public static StartMode PendingMode;
    /// <summary>
    /// True whenever the last Launch asked for Worms, including when no scene reload was needed.
    /// </summary>
    public static bool ForceWorms;            // set by Launch
    /// <summary>
    /// One step of the campaign. Its delegates take the running Campaign so they can read its
    /// counters, such as houses, wood and scouts.
    /// </summary>
    class Task {
        public string title;
        public string text;
        public string codex;            // page unlocked on completion (null = none)
        /// <summary>
        /// Builds the progress line for the card. Frac also parses this text: any "a/b" pairs in it
        /// are summed into the percentage, so the format matters.
        /// </summary>
        public Func<Campaign, string> progress;
        /// <summary>
        /// Checked once per Update, after the card is drawn. The first frame it returns true,
        /// Complete runs.
        /// </summary>
        public Func<Campaign, bool> done;
        public Cost reward;
        public Action<Campaign> enter;  // optional setup when the task starts
    }
    // The two worlds stay separate: Speyer (chapter 1) and Worms (chapter 2).
    // Saves: one entry per chapter in the Town's Sefer.
    public static int Chapter = 1;
    /// <summary>
    /// Free skips the guided tasks entirely. Continue loads the town file. New and Cinematic wipe
    /// the chapter's saved keys first.
    /// </summary>
    public enum StartMode { New, Continue, Free, Cinematic }

    /// <summary>
    /// True exactly while a Campaign component exists and has set I.
    /// </summary>
    public static bool Active { get { return I != null; } }
    /// <summary>
    /// Returns an empty string until StartTasks has run, or when the index is past the end.
    /// Otherwise it gives a 1-based label; index 2 shows as "Task 3: …".
    /// </summary>
    public static string TaskInfo {
        get {
            if (!I || !I.started || I.tasks == null || I.idx >= I.tasks.Length) return "";
            return string.Format("Task {0}: {1}", I.idx + 1, I.tasks[I.idx].title);
        }
    }

    /// <summary>
    /// Filled in Awake with Ch1Tasks or Ch2Tasks, depending on Chapter. Both lists hold nine tasks.
    /// </summary>
    Task[] tasks;
    /// <summary>
    /// Zero-based index of the current task. Many checks compare it against fixed numbers, so it
    /// must match the order of the arrays below.
    /// </summary>
    int idx;
    float wood, stone;            // gathered this task
    int houses, palisades, scouts, gates; // built this task
    /// <summary>
    /// alarmRung latches once Game.alarm is seen during the robber task. robbersSent becomes true
    /// when that task's wave spawns.
    /// </summary>
    bool alarmRung, robbersSent;
    /// <summary>
    /// Countdown to the robber wave on the last task. Each robber task's enter sets it to 14 s.
    /// </summary>
    float robberTimer;
    /// <summary>
    /// Set by StartTasks, or by Start when the card must stay hidden. Until then Update does
    /// nothing.
    /// </summary>
    bool started;
    /// <summary>
    /// Set when the last task completes, or when the chapter was already finished. After that
    /// Update and the saves stop.
    /// </summary>
    bool done;
    /// <summary>
    /// How long the card stays at full height showing the task text. The timer restarts on each new
    /// task and each time the card is reopened.
    /// </summary>
    const float ExpandTime = 9f;  // the task text shows at its fullest this long
    float expandT;                // …then the card collapses itself

    // Task indexes with their own progress.
    public const int EscortIdx = 7;
    /// <summary>
    /// Worms task indexes with special handling: gates resets its counters when entered, and rov
    /// has its own percentage formula. ShochetIdx is the Speyer shochet task.
    /// </summary>
    public const int Ch2GatesIdx = 5;
    public const int ShochetIdx = 6;
    public const int RovIdx = 4;
    public static bool Ch2Unlocked { get { return true; } }
    /// <summary>
    /// Speyer opens if any one of these holds: its own flag; Worms finished; Speyer already started
    /// or finished; the legacy flag; or the -unlockch2 command-line argument.
    /// </summary>
    public static bool SpeyerUnlocked {
        get { return PlayerPrefs.GetInt(KUnlockSpeyer, 0) == 1 || SavedDoneOf(WormsTown)
            || StartedOf(SpeyerTown) || SavedDoneOf(SpeyerTown)
            || PlayerPrefs.GetInt(KUnlock2, 0) == 1 || Array.IndexOf(Environment.GetCommandLineArgs(), "-unlockch2") >= 0; }
    }
    /// <summary>
    /// Stores the flag at once with PlayerPrefs.Save, so a quit right after the Worms chapter still
    /// keeps Speyer open.
    /// </summary>
    public static void UnlockSpeyer() { PlayerPrefs.SetInt(KUnlockSpeyer, 1); PlayerPrefs.Save(); }
    static readonly Color Cream = HUD.Cream, Gold = HUD.Gold;
    /// <summary>
    /// World position of the gold ring ShowSite draws for the Worms beis medrash. Its height is
    /// taken from the terrain at runtime.
    /// </summary>
    public static readonly Vector3 BeisMedrashSite = new Vector3(18f, 0f, 26f);
    /// <summary>
    /// Where the two ambush raiders appear during the escort, spaced 2.5 units apart along x.
    /// </summary>
    public static readonly Vector3 RobberSide = new Vector3(46f, 0f, 34f);
    public static Vector3 RiverLanding { get { return Roads.Landing; } }  // landing follows the map in use
    /// <summary>
    /// Waypoints the scholar walks in order, from the landing to the beis medrash. TickEscort moves
    /// to the next one once he is within 3.2 units on the ground plane.
    /// </summary>
    static readonly Vector3[] EscortPath = new[] {
        new Vector3(54f, 0f, 42f),   // landing tip, just outside the wall
        new Vector3(54f, 0f, 28f),
        new Vector3(52f, 0f, 16f),
        new Vector3(46f, 0f, 8f),
        new Vector3(30f, 0f, 4f),    // towpath by the water
        new Vector3(22f, 0f, 16f),
        new Vector3(18f, 0f, 26f)    // the beis medrash door
    };
    /// <summary>
    /// Fixed at 9, the length of both task arrays.
    /// </summary>
    public static int TaskCount { get { return 9; } }
    /// <summary>
    /// The scout task sits at index 6 in Worms and 7 in Speyer, because Worms places its escort at
    /// 7. The robber task is last (8) in both.
    /// </summary>
    public static int ScoutIdx { get { return Chapter == WormsTown ? 6 : 7; } }
    public static int RobberIdx { get { return 8; } }

    // One-time shift of saved task indexes after a task was inserted (v0.5.0).
    const string KTaskV = "shum_tasks_v050";
    /// <summary>
    /// Runs once per install, guarded by its flag. For each town a saved index at or past the
    /// inserted slot moves up by one; in Speyer (slot 6) a saved 6 becomes 7, in Worms (slot 4) a
    /// saved 4 becomes 5. Finished chapters are left alone.
    /// </summary>
    static void MigrateTasks() {
        if (PlayerPrefs.GetInt(KTaskV, 0) == 1) return;
        foreach (int ch in new[] { SpeyerTown, WormsTown }) {
            int task = PlayerPrefs.GetInt("shum_ch" + ch + "_task", 0), n = ch == SpeyerTown ? 6 : 4;
            if (task >= n && !SavedDoneOf(ch)) PlayerPrefs.SetInt("shum_ch" + ch + "_task", task + 1);
        }
        PlayerPrefs.SetInt(KTaskV, 1); PlayerPrefs.Save();
    }
    /// <summary>
    /// Read-only view of the current task index for other classes.
    /// </summary>
    public int Index { get { return idx; } }

    /// <summary>Menu entry point: loads the right town's scene first, then starts.</summary>
    public static void Launch(int ch, StartMode m) {
        // Three cases: Worms asked for but another map is loaded; Speyer asked for while the Worms
        // map is loaded; or the loaded map already fits, so Begin runs directly.
        ForceWorms = (ch == WormsTown);
        // If the Worms scene cannot be loaded, scene 0 is loaded instead. The pending values are
        // still set first.
        if (ch == WormsTown && !Roads.Worms) {
            PendingChapter = WormsTown; PendingMode = m;
            if (Application.CanStreamedLevelBeLoaded(WormsScene)) SceneManager.LoadScene(WormsScene);
            else SceneManager.LoadScene(0);
            return;
        }
        // Going from the Worms map back to Speyer always goes through scene 0.
        if (ch == SpeyerTown && Roads.Worms) {
            PendingChapter = SpeyerTown; PendingMode = m;
            SceneManager.LoadScene(0); // title → Game → Intro → Speyer
            return;
        }
        // The right map is already loaded, so the campaign starts in this scene.
        Begin(m, ch);
    }

    /// <summary>
    /// Free play only starts the tutorial and creates no Campaign, so Active stays false. New and
    /// Cinematic clear the task index, done flag, counters, town file, first-raid flag, and for
    /// Worms the learning key, before the object is made.
    /// </summary>
    public static void Begin(StartMode m, int ch = SpeyerTown) {
        Chapter = ch;
        if (m == StartMode.Free) { Tutorial.TryStart(); return; }
        if (m == StartMode.New || m == StartMode.Cinematic) {
            PlayerPrefs.SetInt(K(ch, "task"), 0); PlayerPrefs.SetInt(K(ch, "done"), 0);
            PlayerPrefs.DeleteKey(K(ch, "prog"));
            TownSave.Clear(ch); // a new chapter's FILE too, or it resurrects itself
            if (ch == WormsTown) PlayerPrefs.DeleteKey("shum_ch2_learn"); // Worms' teaching follows its own save
            PlayerPrefs.DeleteKey(K(ch, "raid1"));
            PlayerPrefs.Save();
        }
        // AddComponent calls Awake at once, before mode is assigned. Awake must therefore not read
        // mode; Start runs later and does.
        var go = new GameObject("Campaign"); go.AddComponent<Campaign>().mode = m;
    }
    StartMode mode;

    /// <summary>
    /// Runs inside AddComponent in Begin. The chapter must already be set here, because it chooses
    /// the task list and the shul removal.
    /// </summary>
    void Awake() {
        I = this;
        // Hold the timed raids off. The campaign starts its own first raid in TickFirstRaid.
        RaidDirector.hold = true; // first raid comes from the campaign, not a timer
        Unit.GentleRaid = false;
        Building.RaidHp.Clear();
        // Must run before LoadProgress, which reads task keys that the migration may move.
        MigrateTasks();

        // Chapter 1's task is to build the shul, so a player shul already
        // standing here is removed.
        if (Chapter == SpeyerTown)
            foreach (var b in Game.I.buildings.Where(b => b.kind == BuildKind.Synagogue && b.team == Team.Player).ToList())
            { Game.I.buildings.Remove(b); Destroy(b.gameObject); }
        CodexUI.Ensure();
        tasks = Chapter == WormsTown ? Ch2Tasks() : Ch1Tasks();
        // Restores wood, stone and the build counters of the current task. Without it, a Continue
        // would show them as zero.
        LoadProgress();
        BuildCard();

        Game g = Game.I;
        // Houses, wall pieces and gates are counted no matter which task is current. Each build
        // also saves the counters at once.
        g.onBuilt += b => {
            if (b.kind == BuildKind.House || b.kind == BuildKind.StoneHouse) houses++;
            if (b.kind == BuildKind.Palisade) palisades++;
            if (b.kind == BuildKind.Gate) gates++;
            Save();
        };
        // Deposits only count while the gather task (index 1) is current. Complete sets both
        // totals to zero when that task starts.
        g.onDeposit += (r, a) => { if (idx == 1) { if (r == Res.Wood) wood += a; if (r == Res.Stone) stone += a; } };
        // Scouts only count while the scout task is current, so a scout trained earlier does not
        // fill that task.
        g.onTrained += k => { if (k == UnitKind.Scout && idx == ScoutIdx) scouts++; };
        // The card stays hidden until StartTasks, so it does not show during the cinematic.
        card.gameObject.SetActive(false);
    }

    /// <summary>
    /// A coroutine. It waits one frame, then sets up the town and decides whether the guided tasks
    /// run at all.
    /// </summary>
    IEnumerator Start() {
        yield return null;
        Game g = Game.I;
        g.EnsureBeisMedrash();
        if (Chapter == WormsTown) { g.ClearMikvehHint(true); FrameWorms(); }
        // Only a Continue start loads the saved town, and only if TownSave.Load reports success.
        bool resumed = mode == StartMode.Continue && TownSave.Load(Chapter);
        // A fresh Worms town gets its shochet seeded. A resumed one keeps whatever the file
        // restored.
        if (Chapter == WormsTown && !resumed) g.SeedWormsShochet();
        bool m1Seek = M01Letter.ShouldStart(Chapter); // M01 owns this scene/time
        // If the chapter is done or the M01 letter takes over, started and done are both set. This
        // stops Update and the saves, and the card stays hidden.
        if (SavedDoneOf(Chapter) || m1Seek) {
            // A finished chapter (or the M01 letter, which runs alone) never
            // puts this card back up.
            started = true; done = true; if (card) card.gameObject.SetActive(false);
            if (m1Seek) M01Letter.OfferOrResume(false);
            yield break;
        }
        // The -nocine argument skips the opening cinematic of a New start; Cinematic always plays it.
        if (mode == StartMode.Cinematic || (mode == StartMode.New && Array.IndexOf(Environment.GetCommandLineArgs(), "-nocine") < 0))
            Cinematic.Play(() => StartTasks(), Chapter);
        else StartTasks();
        if (resumed) g.Toast("Your town is as you left it.");
    }

    /// <summary>
    /// Speyer's nine tasks, in index order. HintTarget, Frac and the index constants assume this
    /// order.
    /// </summary>
    Task[] Ch1Tasks() {
        return new Task[] {
            new Task { title="The families arrive", text="Families from Mainz need homes. Build 2 houses.",
                reward=new Cost(100,40,0,60), codex="charter",
                progress = c => string.Format("Houses {0}/2", Mathf.Min(c.houses,2)),
                done = c => c.houses>=2 },
            new Task { title="Timber and stone", text="Gather wood and stone for the wall of the quarter.",
                reward=new Cost(120,20,40,80), codex="bishop",
                progress = c => string.Format("Wood {0}/150   Stone {1}/100", Mathf.Min(150,Mathf.FloorToInt(c.wood)), Mathf.Min(100,Mathf.FloorToInt(c.stone))),
                done = c => c.wood>=150f && c.stone>=100f },
            new Task { title="Finish the wall of the quarter", text="Close the gaps (gold rings): Build > Wall, drag the line. Put a gate on a road.",
                reward=new Cost(40,80,0,60), codex="judenhof",
                enter = c => { WallTool.Ensure(); WallTool.I.ShowGapMarkers=true; Game.I.Toast("Select villagers, tap Build, then Wall. Drag across a gap."); },
                progress = c => { var wt=WallTool.I;
                    // GapsOpen below zero is read as "not counted yet", so a placeholder is shown
                    // in place of a count.
                    if (!wt || wt.GapsOpen<0) return "Gaps left …";
                    return string.Format("Gaps left {0}   Gate {1}/1", wt.GapsOpen, Mathf.Min(wt.GatesDone,1))
                        + (wt.WallsBuilding>0 ? string.Format("   Building {0}", wt.WallsBuilding) : ""); },
                // The gap markers go off once the wall is closed.
                done = c => { var wt=WallTool.I; bool f = wt!=null && wt.GapsOpen==0 && wt.WallsBuilding==0 && wt.GatesDone>=1;
                    // done switches the gap markers off as a side effect, the first time the wall
                    // counts as closed.
                    if (f) wt.ShowGapMarkers = false; return f; } },
            new Task { title="A house of prayer", text="Build the shul, the heart of the kehillah. (Build, then Shul)",
                reward=new Cost(40,60,0,60), codex="shul",
                progress = c => Has(BuildKind.Synagogue) ? "Shul 1/1"
                    : UnderWay(BuildKind.Synagogue) ? "Shul: being built" : "Shul 0/1",
                done = c => Has(BuildKind.Synagogue) },
            new Task { title="Taharah for the families", text="Build the mikveh so the community can grow. (Build, then Mikveh)",
                reward=new Cost(60,0,60,60), codex="mikveh",
                progress = c => Has(BuildKind.Mikveh) ? "Mikveh 1/1"
                    : UnderWay(BuildKind.Mikveh) ? "Mikveh: being built" : "Mikveh 0/1",
                done = c => Has(BuildKind.Mikveh) },
            new Task { title="The kehillah grows", text="Train villagers and welcome new families. Reach population 15.",
                reward=new Cost(60,40,40,60), codex="gershom",
                progress = c => string.Format("Population {0}/15", Mathf.Min(Game.I.PopUsed,15)),
                done = c => Game.I.PopUsed>=15 },
            new Task { title="A shochet for the kehillah", text="Appoint a shochet and give the families a proper table. Build his house, then appoint him.", codex="shochet",
                reward=new Cost(40,0,40,40),
                enter = c => Game.I.Toast("Build > Shochet. When it stands, tap it and Appoint."),
                progress = c => "Shochet's House " + (Has(BuildKind.ShochetHouse) ? "built" : (UnderWay(BuildKind.ShochetHouse) ? "being built" : "not built"))
                    + "   Shochet " + (Kehillah.HasShochet ? "appointed" : "not appointed"),
                done = c => Has(BuildKind.ShochetHouse) && Kehillah.HasShochet },
            new Task { title="The river road", text="Train a scout at the Town Center, then explore north-east to the Rhine landing for trade.", codex=null,
                reward=new Cost(0,0,0,150),
                progress = c => string.Format("Scout trained {0}/1   Landing {1}", Mathf.Min(c.scouts,1), LandingFound && c.scouts>0 ? "found" : "not found"),
                done = c => c.scouts>=1 && LandingFound },
            new Task { title="Robbers on the road", text="Robbers are coming! Ring the alarm to shelter your men, then drive them off.", codex=null,
                enter = c => { c.robberTimer=14f; c.robbersSent=false; c.alarmRung=false; Game.I.Toast("Watchmen see robbers on the road. Get ready."); GameSpeed.ToNormal("watchmen warning"); },
                progress = c => c.robbersSent ? string.Format("Alarm {0}   Robbers left {1}", c.alarmRung?"rung":"not rung", RobbersLeft)
                                              : string.Format("Robbers arrive in {0} s", Mathf.CeilToInt(c.robberTimer)),
                done = c => c.robbersSent && c.alarmRung && RobbersLeft==0 },
        };
    }

    /// <summary>
    /// Worms' nine tasks, in index order. The constants EscortIdx 7, Ch2GatesIdx 5, RovIdx 4 and
    /// ScoutIdx 6 must match it.
    /// </summary>
    Task[] Ch2Tasks() {
        return new[] {
            new Task { title="Students at the gate", text="Students are coming to learn in Worms. Build 2 houses for them.", codex="worms_shul",
                reward=new Cost(100,40,0,60),
                progress = c => string.Format("Houses {0}/2", Mathf.Min(c.houses,2)),
                done = c => c.houses>=2 },
            new Task { title="Timber for the beis medrash", text="Gather wood and stone to raise a house of learning beside the old shul.", codex="yaakov",
                reward=new Cost(0,0,40,80),
                progress = c => string.Format("Wood {0}/150   Stone {1}/100", Mathf.Min(150,Mathf.FloorToInt(c.wood)), Mathf.Min(100,Mathf.FloorToInt(c.stone))),
                done = c => c.wood>=150f && c.stone>=100f },
            new Task { title="A house of learning", text="Build a beis medrash beside the shul (gold ring), so the students have a place to sit and learn. (Build, then Beis Med.)", codex="rashi",
                reward=new Cost(40,80,0,60),
                enter = c => { c.ShowSite(true); Game.I.Toast("Select villagers, tap Build, then Beis Med. Place it by the gold ring."); },
                progress = c => Has(BuildKind.BeisMedrash) ? "Beis medrash 1/1"
                    : UnderWay(BuildKind.BeisMedrash) ? "Beis medrash: being built" : "Beis medrash 0/1",
                done = c => { bool f = Has(BuildKind.BeisMedrash); if (f) c.ShowSite(false); return f; } },
            new Task { title="Sit and learn", text="Send 4 men into the beis medrash (select it, tap Learn) and let the learning grow.", codex="gershom_takanos",
                reward=new Cost(40,40,40,60),
                enter = c => Game.I.Toast("Tap the beis medrash, then Learn. Men inside learn while they sit."),
                progress = c => string.Format("Men learning {0}/4   Learning {1}/100", Mathf.Min(MenLearning,4), Mathf.Min(100,Mathf.FloorToInt(Building.Learning))),
                done = c => MenLearning>=4 && Building.Learning>=100f },
            new Task { title="A rov for Worms", text="The students need a rov to guide the kehillah. Appoint him at the shul or the beis medrash.", codex="rov",
                reward=new Cost(40,40,40,80),
                enter = c => Game.I.Toast("Tap the shul or the beis medrash, then Appoint rov."),
                progress = c => string.Format("Rov {0}   Learning {1}/80", Kehillah.HasRov?"appointed":"not appointed",
                    Mathf.Min(80,Mathf.FloorToInt(Building.Learning))) + (Kehillah.Tier>=2 ? "   Tier 2" : string.Format("   Pop {0}/18", Mathf.Min(Game.I.PopUsed,18))),
                done = c => Kehillah.HasRov && Kehillah.Tier>=2 },
            new Task { title="Gates on the river roads", text="Finish the wall of the quarter and set gates on the roads (gold rings), so traders can pass and raiders cannot.", codex="kalonymus",
                reward=new Cost(40,80,0,60),
                enter = c => { WallTool.Ensure(); WallTool.I.ShowGapMarkers=true;
                    Game.I.Toast("Build > Wall: close the gaps. Build > Gate: tap a road ring."); },
                progress = c => string.Format("Wall sections {0}/3   Gates {1}/2", Mathf.Min(c.palisades,3), Mathf.Min(c.gates,2)),
                done = c => c.palisades>=3 && c.gates>=2 },
            new Task { title="The river road", text="Train a scout at the Town Center, then explore east along the towpath to the Rhine landing, where barges come in from Mainz.", codex=null,
                reward=new Cost(0,0,0,150),
                progress = c => string.Format("Scout trained {0}/1   Landing {1}", Mathf.Min(c.scouts,1), LandingFound && c.scouts>0 ? "found" : "not found"),
                done = c => c.scouts>=1 && LandingFound },
            new Task { title="A student from Troyes", text="A young scholar has come up the river. Escort him from the landing to the beis medrash. Guard the towpath.", codex="rashi_chapel",
                reward=new Cost(60,40,40,60),
                enter = c => c.BeginEscort(),
                progress = c => "Scholar " + c.EscortStatus,
                done = c => c.ScholarArrived },
            new Task { title="Robbers on the towpath", text="Robbers are coming up from the river! Ring the alarm to shelter your men, keep the scholar safe, then drive them off.", codex=null,
                enter = c => { c.robberTimer=14f; c.robbersSent=false; c.alarmRung=false; c.EnsureScholarInside();
                    Game.I.Toast("Watchmen see robbers on the towpath. Get ready."); GameSpeed.ToNormal("watchmen warning"); },
                progress = c => c.robbersSent ? string.Format("Alarm {0}   Robbers left {1}   Scholar {2}", c.alarmRung?"rung":"not rung", RobbersLeft, c.ScholarAlive?"safe":"hurt")
                                              : string.Format("Robbers arrive in {0} s", Mathf.CeilToInt(c.robberTimer)),
                done = c => c.robbersSent && c.alarmRung && RobbersLeft==0 && c.ScholarAlive },
        };
    }

    /// <summary>
    /// Sums LearnerCount over every living player beis medrash, finished or not. The learning task
    /// needs 4.
    /// </summary>
    static int MenLearning {
        get { return Game.I.buildings.Where(b => b && !b.dead && b.team == Team.Player && b.kind == BuildKind.BeisMedrash).Sum(b => b.LearnerCount); }
    }
    /// <summary>
    /// The first finished, living player beis medrash, or null. The escort uses it as the scholar's
    /// destination.
    /// </summary>
    static Building BeisMedrash {
        get { return Game.I.buildings.FirstOrDefault(b => b && !b.dead && b.complete && b.team == Team.Player && b.kind == BuildKind.BeisMedrash); }
    }
    /// <summary>
    /// The landing counts as found once the fog reports its point explored. It is false if no Fog
    /// exists.
    /// </summary>
    public static bool LandingFound { get { return Fog.I && Fog.I.IsExplored(RiverLanding); } }

    void LayoutWorms() { FrameWorms(); }

    /// <summary>
    /// Opens the camera on Worms. On a portrait screen (height greater than width) it also centres
    /// on the player Town Center at distance 130.
    /// </summary>
    static void FrameWorms() {
        if (!CameraRig.I) return;
        CameraRig.I.OpenWorms();
        // On landscape screens, or with no Game yet, the camera is only opened, not moved.
        if (Screen.height <= Screen.width || !Game.I) return;
        var anchor = Game.I.buildings.FirstOrDefault(b => b && b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
        if (anchor) CameraRig.I.SnapTo(anchor.transform.position, 130f);
    }

    GameObject siteMark;
    /// <summary>
    /// The ring is created the first time it is shown and kept afterwards; later calls only switch
    /// it on or off.
    /// </summary>
    void ShowSite(bool on) {
        if (on && !siteMark) {
            siteMark = Fx.MakeRing(null, 1.0f, new Color(1.6f, 1.2f, 0.35f, 0.95f), Game.I.ringMaterial);
            siteMark.name = "BeisMedrashSite";
            var p = BeisMedrashSite;
            // Raises the ring to the terrain surface plus 0.2, so it is not buried under ground.
            if (Terrain.activeTerrain) p.y = Terrain.activeTerrain.SampleHeight(p) + Terrain.activeTerrain.transform.position.y + 0.2f;
            siteMark.transform.position = p;
            siteMark.transform.localScale = Vector3.one * 11f;
        }
        if (siteMark) siteMark.SetActive(on);
    }

    /// <summary>
    /// The escorted villager. TickEscort and EnsureScholarInside replace it when it has died.
    /// </summary>
    public Unit scholar;
    /// <summary>
    /// Index of the next EscortPath point. Once it equals the path length, the scholar heads for
    /// the door.
    /// </summary>
    int wp;
    /// <summary>
    /// True once the towpath ambush has spawned, so it spawns only once per trip.
    /// </summary>
    bool escortRobbers;
    /// <summary>
    /// Countdown in seconds until the next move order is given again: 0.8 s while fleeing, 2 s
    /// while walking.
    /// </summary>
    float escortRepath;
    int respawns;
    /// <summary>
    /// True while an enemy is within 13 units of the walking scholar. The warning toast shows only
    /// when this turns on.
    /// </summary>
    bool danger;

    public bool ScholarAlive { get { return scholar && !scholar.dead; } }
    /// <summary>
    /// He has arrived when he is sheltered inside a beis medrash. A shul counts only when no
    /// finished beis medrash exists.
    /// </summary>
    public bool ScholarArrived {
        get { return ScholarAlive && scholar.inside && scholar.shelter
                && (scholar.shelter.kind == BuildKind.BeisMedrash
                    || (!BeisMedrash && scholar.shelter.kind == BuildKind.Synagogue)); }
    }
    /// <summary>
    /// With seven waypoints the path is split into eighths. At wp 4 the bar shows 4/8 = 0.5; it
    /// jumps to 1 only on arrival.
    /// </summary>
    public float EscortFrac {
        get { if (!ScholarAlive) return 0f; return ScholarArrived ? 1f : Mathf.Clamp01(wp / (float)(EscortPath.Length + 1)); }
    }
    /// <summary>
    /// The checks run in order of priority, so a dead or sheltered scholar is reported before
    /// danger or position.
    /// </summary>
    public string EscortStatus {
        get {
            if (!ScholarAlive) return "resting, back at the landing soon";
            if (ScholarArrived) return "arrived";
            if (scholar.inside) return "sheltering";
            if (danger) return "in danger! Guard him";
            if (wp == 0) return "at the landing";
            if (wp < EscortPath.Length) return "on the towpath";
            return "at the beis medrash door";
        }
    }

    /// <summary>
    /// Makes a player villager marked as the scholar with 160 hp. He is given a brown book mesh and
    /// a gold ring so he is easy to pick out.
    /// </summary>
    Unit SpawnScholar(Vector3 at) {
        Unit s = Game.I.SpawnUnit(UnitKind.Villager, at, Team.Player);
        // maxHp and hp get the same value, so he spawns at full health.
        s.scholar = true; s.name = "Scholar"; s.maxHp = s.hp = 160f;
        // Learning token: a flat book in his right hand (scale divided by the
        // hand's lossyScale so it keeps its size).
        Transform hand = s.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name.EndsWith("RightHand"));
        var book = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The book has no collider, so it does not block clicks or physics around the scholar.
        Destroy(book.GetComponent<Collider>());
        book.name = "Book";
        Renderer r = book.GetComponent<Renderer>();
        // Uses the URP Lit shader by name. The colour and smoothness are set through its
        // _BaseColor and _Smoothness properties.
        var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        mat.SetColor("_BaseColor", new Color(0.36f, 0.12f, 0.08f));
        mat.SetFloat("_Smoothness", 0.25f);
        r.sharedMaterial = mat;
        if (hand) {
            book.transform.SetParent(hand, false);
            Vector3 ls = hand.lossyScale;
            // Divides by the hand's world scale so the book keeps the same world size. With a hand
            // scale of 0.01, local x becomes 34, which is 0.34 in world units. The 0.001 floor
            // avoids dividing by zero.
            book.transform.localScale = new Vector3(0.34f / Mathf.Max(0.001f, ls.x),
                                                   0.44f / Mathf.Max(0.001f, ls.y),
                                                   0.12f / Mathf.Max(0.001f, ls.z));
            book.transform.localPosition = Vector3.zero;
        } else {   // no hand bone: book on the chest
            book.transform.SetParent(s.transform, false);
            book.transform.localScale = new Vector3(0.34f, 0.44f, 0.12f);
            book.transform.localPosition = new Vector3(0.45f, 1.8f, 0.25f);
        }
        // The ring is parented to the scholar, so it follows him.
        var ring = Fx.MakeRing(s.transform, 1.5f, new Color(1.7f, 1.25f, 0.35f, 1f), Game.I.ringMaterial);
        ring.name = "ScholarRing"; ring.SetActive(true);
        return s;
    }

    /// <summary>
    /// Called from the escort task's enter hook. It resets the walk, ambush, danger and knock-down
    /// state so a resumed task starts cleanly from the landing.
    /// </summary>
    void BeginEscort() {
        wp = 0; escortRobbers = false; danger = false; respawns = 0; scholarDownAt = -1f;
        // A scholar still alive, for example after a resume, is kept rather than spawned twice.
        if (!ScholarAlive) scholar = SpawnScholar(RiverLanding + new Vector3(-2f, 0f, -3f));
        Game.I.Toast("A student from Troyes has come ashore. Bring him to the beis medrash.");
        Fx.Ping(scholar.transform.position, new Color(1f, 0.85f, 0.35f), Game.I.ringMaterial);
    }

    /// <summary>
    /// Used by the robber task, whose done test needs a living scholar. It puts a new one inside
    /// the beis medrash if there is one.
    /// </summary>
    void EnsureScholarInside() {
        if (ScholarAlive) return;                       // still with us: nothing to do
        Building bm = BeisMedrash;
        // He spawns at the approach point 20 units behind the beis medrash and is sent to
        // garrison. With no beis medrash he appears at the landing.
        Vector3 at = bm ? bm.ApproachPoint(bm.transform.position + Vector3.back * 20f) : RiverLanding;
        scholar = SpawnScholar(at);
        if (bm) scholar.CmdGarrison(bm);
    }

    /// <summary>
    /// Runs each Update during the escort. In order: knock-down and respawn, sheltering, fleeing a
    /// nearby enemy, the ambush, then walking the waypoints.
    /// </summary>
    void TickEscort() {
        Game g = Game.I;
        if (!ScholarAlive) {
            // Hurt: carried back to the landing. Retries from the landing in 6 s.
            if (scholarDownAt < 0f) {
                // On the first frame after he falls, the time is stored. The next branch then
                // waits 6 s of game time before he spawns again.
                scholarDownAt = g.gameTime; respawns++;
                g.Toast("The student was hurt and carried back to the landing. Guard the towpath, then try again.");
            } else if (g.gameTime - scholarDownAt > 6f) {
                // He starts again from the first waypoint.
                scholarDownAt = -1f; wp = 0;
                // The ambush stays spent only while some enemy is still alive. If all are gone, it
                // fires again on the next trip.
                escortRobbers = escortRobbers && RobbersLeft > 0;
                scholar = SpawnScholar(RiverLanding + new Vector3(-2f, 0f, -3f));
                g.Toast("The student sets out again from the landing.");
            }
            return;
        }
        // While he is inside or garrisoned, no move orders are given, so a shelter is not broken.
        if (scholar.inside || scholar.state == Unit.State.Garrison) { danger = false; return; }

        // A robber close by: he backs away from it.
        Vector3 sp = scholar.transform.position;
        // Starts at 13 squared, so only enemies nearer than 13 units can become the threat.
        Unit threat = null; float best = 13f * 13f;
        foreach (var u in g.units) {
            if (!u || u.dead || u.team != Team.Enemy) continue;
            float d = (u.transform.position - sp).sqrMagnitude;
            if (d < best) { best = d; threat = u; }
        }
        if (threat) {
            if (!danger) g.Toast("Robbers near the student! Send men to guard him.");
            danger = true;
            // Fleeing gives a new move order every 0.8 s, 9 units directly away from the nearest
            // enemy on the ground plane.
            if ((escortRepath -= Time.deltaTime) <= 0f) {
                escortRepath = 0.8f;
                Vector3 away = sp - threat.transform.position; away.y = 0f;
                scholar.CmdMove(sp + away.normalized * 9f);
            }
            return;
        }
        danger = false;

        // Ambush as he reaches the far side of the road.
        if (!escortRobbers && wp >= 2) {
            escortRobbers = true;
            for (int k = 0; k < 2; k++) {
                // Two raiders spaced 2.5 units apart on x, each with a random z jitter of up to
                // ±2.
                g.SpawnUnit(UnitKind.Raider, RobberSide + new Vector3(k * 2.5f, 0f, UnityEngine.Random.Range(-2f, 2f)), Team.Enemy);
            }
            g.Toast("Two robbers come out of the trees by the towpath!");
            Sfx.Play("sfx_horn", 0.8f, 1f);
        }

        // Past the last waypoint he only garrisons if the door building has room. Otherwise this
        // is checked again each frame.
        if (wp >= EscortPath.Length) {
            // Short last stretch, then straight inside (shul if no beis yet).
            Building door = BeisMedrash ?? g.buildings.FirstOrDefault(b => b && !b.dead && b.team == Team.Player && b.kind == BuildKind.Synagogue);
            if (door && door.Room > 0) scholar.CmdGarrison(door);
            return;
        }
        Vector3 wpos = EscortPath[wp];
        Vector3 dxz = wpos - sp; dxz.y = 0f;
        // Within 3.2 units of the waypoint it moves to the next one. The timer is set to zero so
        // the next point is ordered on the following frame.
        if (dxz.magnitude < 3.2f) { wp++; escortRepath = 0f; return; }
        // The move order is given again every 2 s, or at once if he went idle.
        if ((escortRepath -= Time.deltaTime) <= 0f || scholar.state == Unit.State.Idle) {
            escortRepath = 2f; scholar.CmdMove(wpos);
        }
    }

    /// <summary>
    /// Game time when the scholar fell, or -1 while he is alive or has just spawned again.
    /// </summary>
    float scholarDownAt = -1f;

    /// <summary>
    /// Has counts only finished, living player buildings of the kind. UnderWay counts only
    /// unfinished ones. The progress texts use both.
    /// </summary>
    static bool Has(BuildKind k) { return Game.I.buildings.Any(b => b.team == Team.Player && b.kind == k && b.complete && !b.dead); }
    static bool UnderWay(BuildKind k) { return Game.I.buildings.Any(b => b.team == Team.Player && b.kind == k && !b.complete && !b.dead); }
    /// <summary>
    /// Counts every living enemy unit, not only those spawned by the campaign.
    /// </summary>
    static int RobbersLeft { get { return Game.I.units.Count(u => u.team == Team.Enemy && !u.dead); } }

    /// <summary>
    /// Starts the saved task. Its enter hook runs here on resume too, so a resumed robber task
    /// starts its 14 s countdown over.
    /// </summary>
    public void StartTasks() {
        // Called after any cinematic has finished (or straight away without one).
        started = true; card.gameObject.SetActive(true);
        // A saved index out of range is clamped to 0..8; a stored 12 becomes task 9, the robber
        // task.
        idx = Mathf.Clamp(SavedTaskOf(Chapter), 0, tasks.Length - 1);
        tasks[idx].enter?.Invoke(this);
        flash = 1.2f; expandT = ExpandTime;
        GoalHint.Ensure();  // the glowing finger that names what to do next
        if (Chapter == WormsTown) FrameWorms();
        Game.I.Toast(string.Format("{0} · Task {1}: {2}", TownName(Chapter), idx + 1, tasks[idx].title));
    }
    void LoadProgress() {
        string[] p = PlayerPrefs.GetString(K(Chapter, "prog"), "").Split(','); var inv = System.Globalization.CultureInfo.InvariantCulture;
        const System.Globalization.NumberStyles RT = System.Globalization.NumberStyles.Float;
        // The first five fields load only if at least five are present. Gates, added as a sixth
        // field, is read only when present. Shorter strings leave the zero defaults.
        if (p.Length >= 5) {
            float.TryParse(p[0], RT, inv, out wood); float.TryParse(p[1], RT, inv, out stone);
            int.TryParse(p[2], out houses); int.TryParse(p[3], out palisades); int.TryParse(p[4], out scouts);
        }
        if (p.Length >= 6) int.TryParse(p[5], out gates);
    }
    void Save() {
        PlayerPrefs.SetInt(K(Chapter, "task"), idx);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Stored as wood,stone,houses,palisades,scouts,gates. Floats use the invariant culture so
        // LoadProgress can parse them back on any locale.
        PlayerPrefs.SetString(K(Chapter, "prog"), string.Join(",",
            wood.ToString(inv), stone.ToString(inv), houses, palisades, scouts, gates));
        PlayerPrefs.Save();
    }
    /// <summary>
    /// These read the per-chapter PlayerPrefs keys, with 0 as the default.
    /// </summary>
    public static bool SavedDoneOf(int ch) { return PlayerPrefs.GetInt(K(ch, "done"), 0) == 1; }
    /// <summary>Started (kept going) and NOT finished: the menu offers Continue.</summary>
    public static bool StartedOf(int ch) { return SavedTaskOf(ch) > 0 || TownSave.Has(ch); }
    public static int SavedTaskOf(int ch) { return PlayerPrefs.GetInt(K(ch, "task"), 0); }
    public static int SavedTask { get { return SavedTaskOf(SpeyerTown); } }
    public static bool SavedDone { get { return SavedDoneOf(SpeyerTown); } }
    /// <summary>
    /// Worms is story 1 and any other town is story 2. TownOfStory maps back the other way.
    /// </summary>
    public static int StoryNo(int town) { return town == WormsTown ? 1 : 2; }
    public static string TownName(int town) { return town == WormsTown ? "Worms" : "Speyer"; }
    public static int TownOfStory(int story) { return story == 1 ? WormsTown : SpeyerTown; }
    /// <summary>
    /// Builds keys such as "shum_ch1_task" for chapter 1.
    /// </summary>
    static string K(int ch, string s) { return "shum_ch" + ch + "_" + s; }
    /// <summary>
    /// Saves the town file when the app is paused or quit, but only while a chapter is running and
    /// not finished.
    /// </summary>
    void OnApplicationPause(bool p) { if (p && started && !done) TownSave.Save(Chapter); }
    void OnApplicationQuit() { if (started && !done) TownSave.Save(Chapter); }

    // ---------- the card (slim, collapsible, top-left) ----------
    RectTransform card, cardFill;
    TMP_Text cardHead, cardTitle, cardText, cardProg, cardCount;
    Image cardImg, cardFillImg;
    /// <summary>
    /// Seconds of card pulse left. StartTasks sets it to 1.2 and each new task to 1.6.
    /// </summary>
    float flash;
    /// <summary>
    /// Counts down in unscaled time, so the town file is saved every 12 s even while the game is
    /// paused.
    /// </summary>
    float townSaveTimer = 12f;
    /// <summary>
    /// The last shown percentage and progress text, kept for other classes to read.
    /// </summary>
    public float LastCardFrac;
    public string LastCardProg = "";

    /// <summary>
    /// Builds the card once, in Awake. Update later sets its size and which children are visible.
    /// </summary>
    void BuildCard() {
        HUD h = HUD.I;
        card = h.NewRt("QuestCard", h.SafeRoot);
        cardImg = h.MakeKitPlate(card, "panel_task"); cardImg.raycastTarget = false;
        // Anchored and pivoted at the top-left corner, so changing the height in Update grows the
        // card downward only.
        card.anchorMin = card.anchorMax = new Vector2(0f, 1f); card.pivot = new Vector2(0f, 1f);
        card.sizeDelta = new Vector2(700f, 330f);
        card.anchoredPosition = new Vector2(8f, -218f);   // below the top-left icons
        h.Corners(card, 62f, 4f);

        cardHead = h.MakeTextF(card, "", 30, HUD.F.Semi, TextAnchor.UpperLeft, Gold);
        HUD.StretchRt(cardHead.rectTransform, 40, 0, 34, 30);
        cardTitle = h.MakeTextF(card, "", 38, HUD.F.Title, TextAnchor.UpperLeft, Cream);
        HUD.StretchRt(cardTitle.rectTransform, 40, 0, 34, 60);
        cardTitle.textWrappingMode = TextWrappingModes.Normal;

        h.Divider(card, -118f, 40, 34);

        cardText = h.MakeTextF(card, "", 27, HUD.F.Reg, TextAnchor.UpperLeft, new Color(0.9f, 0.86f, 0.78f));
        HUD.StretchRt(cardText.rectTransform, 40, 84, 34, 134);
        cardText.enableAutoSizing = true; cardText.fontSizeMin = 30f; cardText.fontSizeMax = 32f; cardText.fontSize = 30f;

        // Progress line, always shown on the open card.
        cardProg = h.MakeTextF(card, "", 24, HUD.F.Semi, TextAnchor.LowerLeft, Gold);
        HUD.StretchRt(cardProg.rectTransform, 40, 62, 34, 0);
        cardProg.textWrappingMode = TextWrappingModes.NoWrap;
        cardProg.enableAutoSizing = true; cardProg.fontSizeMin = 30f; cardProg.fontSizeMax = 32f; cardProg.fontSize = 30f;
        // Shortens the progress line by 110 on the right so it does not overlap cardCount's
        // percentage.
        cardProg.rectTransform.offsetMax = new Vector2(-110, cardProg.rectTransform.offsetMax.y); // room for the %

        cardCount = h.MakeTextF(card, "", 30, HUD.F.Bold, TextAnchor.LowerRight, Cream);
        HUD.StretchRt(cardCount.rectTransform, 40, 62, 38, 0);

        var bar = h.NewRt("Progress", card);
        bar.anchorMin = new Vector2(0, 0); bar.anchorMax = new Vector2(1, 0); bar.pivot = new Vector2(0.5f, 0);
        bar.offsetMin = new Vector2(34, 24); bar.offsetMax = new Vector2(-30, 60);
        cardFill = h.MakeProgress(bar, out cardFillImg);

        // The whole card toggles on click.
        cardImg.raycastTarget = true;
        // No transition is set, so a click only toggles the card and does not tint it.
        Button b = card.gameObject.AddComponent<Button>(); b.transition = Selectable.Transition.None;
        b.onClick.AddListener(ToggleQuestCard);
    }

    /// <summary>
    /// Heights and tab size Update uses: full while the text shows, compact after the timer ends,
    /// and a 440×148 tab when collapsed.
    /// </summary>
    public const float CompactH = 214f, FullH = 340f, TabW = 440f, TabH = 148f;
    bool cardCollapsed;
    // Seconds of play before the first raid is announced.
    public static float FirstRaidAt = 360f;
    int firstRaid;              // 0 waiting, 1 incoming, 2 running, 3 done
    float firstRaidT;
    float firstRaidClock;       // seconds since the 2 robbers arrived
    /// <summary>
    /// After 75 s of the warned pair still alive, the robbers are made to flee.
    /// </summary>
    public const float FirstRaidGiveUp = 75f;
    /// <summary>
    /// Size of the first-raid wave. The card's "left/total" count uses it too.
    /// </summary>
    int firstRaidN = 2;
    public const string FirstRaidWarn = "Watchmen see two robbers on the road. Keep your men near the Town Center.";

    /// <summary>
    /// True while the full text timer is still running.
    /// </summary>
    public bool Expanded { get { return expandT > 0f; } }
    public bool CardCollapsed { get { return cardCollapsed; } }
    public RectTransform QuestCard { get { return card; } }   // reserve layout for the build panel
    /// <summary>
    /// A click flips the collapsed state. Reopening restarts the 9 s full view.
    /// </summary>
    public void ToggleQuestCard() {
        cardCollapsed = !cardCollapsed;
        if (!cardCollapsed) expandT = ExpandTime;
        Sfx.Play("sfx_click", 0.5f, 0.06f, 0.06f);
    }
    /// <summary>
    /// Returns the card's 0..1 completion. Special chapter and task cases come first, then a "being
    /// built" text gives 0.5, then the scout and robber formulas, and last a sum of the "a/b"
    /// pairs.
    /// </summary>
    float Frac(int i, string prog) {
        if (Chapter == SpeyerTown && i == 2) {   // the wall of the quarter
            var wt = WallTool.I;
            if (!wt || wt.GapsOpen < 0) return 0f;
            int n = Mathf.Max(1, wt.GapDirs.Count);
            // The wall is 80% gaps closed and 20% gate. With 4 gaps and 1 still open, and no gate:
            // 0.8 × 3/4 = 0.6.
            return 0.8f * (n - wt.GapsOpen) / n + 0.2f * Mathf.Min(wt.GatesDone, 1);
        }
        if (Chapter == WormsTown && i == EscortIdx) return EscortFrac;
        // Shochet: 0.5 for the house (0.25 while it is going up), plus 0.5 once he is appointed.
        if (Chapter == SpeyerTown && i == ShochetIdx)
            return (Has(BuildKind.ShochetHouse) ? 0.5f : UnderWay(BuildKind.ShochetHouse) ? 0.25f : 0f) + (Kehillah.HasShochet ? 0.5f : 0f);
        // Rov: 0.4 for appointing him, 0.3 scaled by learning up to 80, and 0.3 for tier 2 or
        // scaled by population up to 18. With no rov, learning 40 and pop 9: 0.15 + 0.15 = 0.3.
        if (Chapter == WormsTown && i == RovIdx)
            return (Kehillah.HasRov ? 0.4f : 0f) + 0.3f * Mathf.Min(1f, Building.Learning / 80f)
                 + (Kehillah.Tier >= 2 ? 0.3f : 0.3f * Mathf.Min(1f, Game.I.PopUsed / 18f));

        // Any task whose text says "being built" shows 0.5, whatever else the text holds.
        if (prog.Contains("being built")) return 0.5f;
        // The scout task is half for training the scout and half for finding the landing. "not
        // found" is excluded because it also contains "found".
        if (i == ScoutIdx) return (scouts > 0 ? 0.5f : 0f) + (prog.Contains("found") && !prog.Contains("not found") ? 0.5f : 0f);
        // Robbers: 0.4 for the alarm, and 0.6 scaled by the enemy count capped at 4. With the
        // alarm rung and 1 left: 0.4 + 0.6 × 0.75 = 0.85.
        if (i == RobberIdx) return robbersSent ? (alarmRung ? 0.4f : 0f) + 0.6f * (1f - Mathf.Min(RobbersLeft, 4) / 4f) : 0f;
        float got = 0, need = 0;
        // Each "a/b" adds min(a,b) to got and b to need. "Wood 90/150   Stone 100/100" gives
        // 190/250 = 0.76. Text with no pairs gives 0.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(prog, @"(\d+)/(\d+)")) {
            float a = float.Parse(m.Groups[1].Value), b = float.Parse(m.Groups[2].Value);
            got += Mathf.Min(a, b); need += b;
        }
        return need > 0 ? got / need : 0f;
    }

    /// <summary>
    /// Does nothing before StartTasks, after the chapter is done, or once the game is over.
    /// </summary>
    void Update() {
        if (!started || done) return;
        Game g = Game.I; if (g.gameOver) return;
        Task t = tasks[idx];
        // On the robber task the wave of 4 spawns once the 14 s countdown runs out. The alarm is
        // latched once rung. In Worms a dead scholar is replaced inside so the task can still
        // finish.
        if (idx == RobberIdx) {
            if (!robbersSent && (robberTimer -= Time.deltaTime) <= 0f) {
                robbersSent = true;
                RaidDirector.I.SpawnWave(4, Chapter == WormsTown ? "Robbers on the towpath! Ring the alarm." : "Robbers on the road! Ring the alarm.");
            }
            if (g.alarm) alarmRung = true;
            if (Chapter == WormsTown && !ScholarAlive) EnsureScholarInside();
        }
        // The escort logic only runs while the escort task is current.
        if (Chapter == WormsTown && idx == EscortIdx) TickEscort();
        cardHead.text = string.Format("{0}  ·  TASK {1} OF {2}", TownName(Chapter).ToUpperInvariant(), idx + 1, tasks.Length);
        cardTitle.text = t.title;
        cardText.text = t.text;
        // The card text and percentage are rebuilt every frame from the live game state.
        string prog = t.progress(this);
        cardProg.text = prog;   // always shown
        float fr = Frac(idx, prog);
        // One live message at a time: during a raid the card SAYS robbers.
        if (RaidCardShowing) {
            int left = RobbersLeft;
            cardTitle.text = "Robbers on the road";
            cardText.text = "Drive them off. Ring the alarm or send your men at them. The wall waits.";
            prog = string.Format("Robbers left {0}/{1}", left, firstRaidN);
            cardProg.text = prog;
            // During the first raid the bar shows how many of the pair have been driven off; with
            // 1 of 2 left it shows 0.5.
            fr = firstRaidN > 0 ? 1f - Mathf.Min(left, firstRaidN) / (float)firstRaidN : 0f;
        }
        // The percentage is rounded to a whole number, so 0.756 shows as 76%.
        cardCount.text = Mathf.RoundToInt(fr * 100f) + "%";
        HUD.SetProgress(cardFill, fr); LastCardFrac = fr; LastCardProg = prog;

        // Collapse to a thin tab a few seconds after a change, or on demand.
        if (expandT > 0f) expandT -= Time.deltaTime;
        // Looks up the divider and progress bar by their child names, so it depends on those
        // names.
        Transform tdiv = card.Find("Divider"), tprog = card.Find("Progress");
        // The collapsed tab keeps only the header visible.
        if (cardCollapsed) {
            card.sizeDelta = new Vector2(TabW, TabH);
            if (cardTitle) cardTitle.gameObject.SetActive(false);
            if (cardText) cardText.gameObject.SetActive(false);
            if (cardProg) cardProg.gameObject.SetActive(false);
            if (cardCount) cardCount.gameObject.SetActive(false);
            if (tdiv) tdiv.gameObject.SetActive(false);
            if (tprog) tprog.gameObject.SetActive(false);
        } else {
            if (cardTitle) cardTitle.gameObject.SetActive(true);
            if (cardProg) cardProg.gameObject.SetActive(true);
            if (cardCount) cardCount.gameObject.SetActive(true);
            if (tdiv) tdiv.gameObject.SetActive(true);
            if (tprog) tprog.gameObject.SetActive(true);
            // Open card: full height with the task text while the timer runs, then compact height
            // with the text hidden.
            bool full = expandT > 0f;
            float target = full ? FullH : CompactH;
            card.sizeDelta = new Vector2(700f, target);
            cardText.gameObject.SetActive(full);
        }

        // Both run before the done check, so the hint and raid state are up to date in the frame a
        // task completes.
        TickFirstRaid(g);
        TickHint(fr);

        if (flash > 0f) {
            // Uses unscaled time so the pulse still plays when the game is paused. The abs(sin)
            // term makes it flicker as it fades.
            flash -= Time.unscaledDeltaTime;
            cardImg.color = Color.Lerp(Color.white, new Color(1f, 0.85f, 0.5f), Mathf.Clamp01(flash) * Mathf.Abs(Mathf.Sin(flash * 9f)));
        }
        // Every 12 unscaled seconds the town file is written, so a crash loses at most about that
        // much.
        if ((townSaveTimer -= Time.unscaledDeltaTime) <= 0f) { townSaveTimer = 12f; TownSave.Save(Chapter); }
        // The done test runs last, after the card shows the final state. Complete may then change
        // the task index.
        if (t.done(this)) Complete();
    }

    /// <summary>Worms is taught once its chapter is done or its first raid has run.</summary>
    public static bool WormsTaught { get { return SavedDoneOf(WormsTown) || PlayerPrefs.GetInt(K(WormsTown, "raid1"), 0) == 1; } }
    /// <summary>The campaign is teaching: always in Chapter 2, and in Chapter 1
    /// until Worms has been taught.</summary>
    public static bool Teaches { get { return Active && (Chapter == WormsTown || (Chapter == SpeyerTown && !WormsTaught)); } }

    // ---------- soft guidance ----------
    /// The finger points at ONE concrete next action and vanishes the moment
    /// the player acts (the signal carries the live state, so any change in
    /// it re-evaluates). Nothing here blocks, ends a run or costs anything.
    void TickHint(float fr) {
        var gh = GoalHint.I; if (!gh) return;
        Game g = Game.I;
        // The finger is cleared when not teaching or while the first raid runs.
        if (!Teaches || firstRaid == 2) { gh.Tick(null, 0); return; }   // no hint while the first raid runs
        // A rough fingerprint of the state the player can change: progress (500 × 31 for half
        // done), selection size, open build menu, placement, a selected building and unfinished
        // buildings. GoalHint gets it with a key for each chapter and task.
        int sig = Mathf.RoundToInt(fr * 1000f) * 31
            + g.selection.Count * 7
            + (HUD.I.BuildMenuOpen ? 3 : 0) + (g.placing.HasValue ? 5 : 0)
            + (g.selectedBuilding ? 11 : 0)
            + g.buildings.Count(b => b.team == Team.Player && !b.complete) * 13;
        gh.Tick("c" + Chapter + "_t" + idx, sig, HintTarget());
    }
    /// <summary>
    /// Picks the one thing the finger should point at for the current Speyer task. Worms is handed
    /// to its own method. Null means no hint.
    /// </summary>
    object HintTarget() {
        Game g = Game.I;
        if (Chapter == WormsTown) return WormsHintTarget();
        switch (idx) {
            case 0: // houses
                // Unfinished houses count toward the two, so the hint stops once enough are
                // placed, not only once they are finished.
                if (houses + g.buildings.Count(b => b.team == Team.Player && (b.kind == BuildKind.House || b.kind == BuildKind.StoneHouse) && !b.complete && !b.dead) < 2)
                    return GoalHint.BuildStep(BuildKind.House);
                return null;
            case 1: // gather
                bool stoneWork = g.units.Any(u => u.team == Team.Player && u.gatherNode && u.gatherNode.type == Res.Stone
                    && (u.state == Unit.State.Gather || u.state == Unit.State.Return));
                bool woodWork = g.units.Any(u => u.team == Team.Player && u.gatherNode && u.gatherNode.type == Res.Wood
                    && (u.state == Unit.State.Gather || u.state == Unit.State.Return));
                // Stone is hinted first. A resource is hinted only when no player unit is
                // gathering or carrying it and its total is below the goal.
                if (!stoneWork && stone < 100f) return GoalHint.GatherStep(Res.Stone);
                if (!woodWork && wood < 150f) return GoalHint.GatherStep(Res.Wood);
                return null;
            case 2: return null; // the gap rings point the way, not a Build button
            case 3: // shul
                if (!Has(BuildKind.Synagogue) && !UnderWay(BuildKind.Synagogue)) return GoalHint.BuildStep(BuildKind.Synagogue);
                return null;
            case 4: // mikveh
                if (!Has(BuildKind.Mikveh) && !UnderWay(BuildKind.Mikveh)) return GoalHint.BuildStep(BuildKind.Mikveh);
                return null;
            case 5: // population: train from the Town Center, or just raise the cap
                Building tc = g.buildings.FirstOrDefault(b => b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
                // Suggests training a villager only when the Town Center's queue is empty and
                // there is room in the population. Otherwise it suggests a house to raise the cap.
                if (!tc || tc.queue.Count <= 0) {
                    if (g.PopUsed < g.PopCap) return GoalHint.TrainStep(BuildKind.TownCenter, "Villager");
                    return GoalHint.BuildStep(BuildKind.House);
                }
                return null;
            case 6: // shochet
                if (!Has(BuildKind.ShochetHouse)) {
                    if (!UnderWay(BuildKind.ShochetHouse)) return GoalHint.BuildStep(BuildKind.ShochetHouse);
                    return null; // being built: nothing to press
                }
                // The Appoint hint is skipped while any shochet's house already has something
                // queued.
                if (!Kehillah.HasShochet && !g.buildings.Any(b => b.kind == BuildKind.ShochetHouse && b.queue.Count > 0))
                    return GoalHint.TrainStep(BuildKind.ShochetHouse, "Appoint");
                return null;
            case 7: // scout: train one, then send it east to the landing
                if (scouts == 0) {
                    if (!g.buildings.Any(b => b.kind == BuildKind.TownCenter && b.queue.Count > 0))
                        return GoalHint.TrainStep(BuildKind.TownCenter, "Scout");
                    return null; // already training
                }
                Unit sc = g.units.FirstOrDefault(u => u.team == Team.Player && u.kind == UnitKind.Scout && !u.dead);
                // No hint once the scout is exploring or the landing is found. Otherwise the scout
                // itself is the target until it is selected, then the Explore button.
                if (!sc || sc.state == Unit.State.Explore || LandingFound) return null;
                if (!g.selection.Contains(sc)) return sc; // select it: its world ring names it
                return HUD.I.FindButton("Explore");          // then the button that sends it
            case 8: // robbers: ring the alarm
                // The bell is pointed at only after the robbers arrive and until the alarm rings.
                if (!robbersSent || alarmRung) return null;
                return HUD.I.BellButton;
            default: return null;
        }
    }

    /// <summary>The teaching path on Worms ground: houses, timber, beis medrash,
    /// learning men, rov, gates, scout, scholar escort, then the towpath raid.</summary>
    object WormsHintTarget() {
        // The same rules as HintTarget for the steps the two towns share. Index 5 (gates) and the
        // escort index give no finger.
        Game g = Game.I;
        switch (idx) {
            case 0: // students' houses
                if (houses + g.buildings.Count(b => b.team == Team.Player && (b.kind == BuildKind.House || b.kind == BuildKind.StoneHouse) && !b.complete && !b.dead) < 2)
                    return GoalHint.BuildStep(BuildKind.House);
                return null;
            case 1: // timber for the beis medrash
                bool stoneWork = g.units.Any(u => u.team == Team.Player && u.gatherNode && u.gatherNode.type == Res.Stone
                    && (u.state == Unit.State.Gather || u.state == Unit.State.Return));
                bool woodWork = g.units.Any(u => u.team == Team.Player && u.gatherNode && u.gatherNode.type == Res.Wood
                    && (u.state == Unit.State.Gather || u.state == Unit.State.Return));
                if (!stoneWork && stone < 100f) return GoalHint.GatherStep(Res.Stone);
                if (!woodWork && wood < 150f) return GoalHint.GatherStep(Res.Wood);
                return null;
            case 2: // beis medrash, beside the shul
                if (!Has(BuildKind.BeisMedrash) && !UnderWay(BuildKind.BeisMedrash))
                    return GoalHint.BuildStep(BuildKind.BeisMedrash);
                return null;
            case 3: // sit and learn
                // Sends the player to the beis medrash's Learn button until four men are learning.
                // Only the count of men is hinted, not the learning total.
                if (MenLearning < 4) return GoalHint.TrainStep(BuildKind.BeisMedrash, "Learn");
                return null;
            case 4: // a rov
                // Points at the shul's Appoint rov button. The tier and population parts of the
                // task get no hint.
                if (!Kehillah.HasRov) return GoalHint.TrainStep(BuildKind.Synagogue, "Appoint rov");
                return null;
            case 5: // the two road rings
                // The gold road rings mark the gates, so no button is pointed at.
                return null;
            case 6: // a scout up the river
                if (scouts == 0) {
                    if (!g.buildings.Any(b => b.kind == BuildKind.TownCenter && b.queue.Count > 0)) return GoalHint.TrainStep(BuildKind.TownCenter, "Scout");
                    return null;
                }
                Unit sc = g.units.FirstOrDefault(u => u.team == Team.Player && u.kind == UnitKind.Scout && !u.dead);
                if (!sc || sc.state == Unit.State.Explore || LandingFound) return null;
                if (!g.selection.Contains(sc)) return sc;
                return HUD.I.FindButton("Explore");
            case 8: // the towpath raid
                if (!robbersSent || alarmRung) return null;
                return HUD.I.BellButton;
            default: return null;
        }
    }

    // ---------- first raid as a lesson ----------
    public float FirstRaidClock { get { return firstRaidClock; } }
    public int FirstRaidState { get { return firstRaid; } }
    // While the warned robbers of the first raid still live, the CARD shows
    // them (except on the robber task, which has its own progress text).
    public bool RaidCardShowing { get { return Teaches && firstRaid == 2 && idx != RobberIdx && RobbersLeft > 0; } }
    /// <summary>
    /// The card's current title text, or an empty string before the card exists.
    /// </summary>
    public string CardTitle { get { return cardTitle ? cardTitle.text : ""; } }
    /// <summary>
    /// A state machine for one mild raid for each chapter save: 0 waiting, 1 warned (25 s), 2
    /// running, 3 over. It only runs while the campaign teaches.
    /// </summary>
    void TickFirstRaid(Game g) {
        // State 3 is final for this run. The raid1 key carries it across runs.
        if (!Teaches || firstRaid >= 3) return;
        if (firstRaid == 0) {
            // Once per chapter save.
            if (PlayerPrefs.GetInt(K(Chapter, "raid1"), 0) == 1) { firstRaid = 3; return; }
            // Only between task 2 and the robber task, and in Worms only before the escort.
            if (idx >= RobberIdx || idx < 1 || (Chapter == WormsTown && idx >= EscortIdx)) return;
            // From task 3 on it fires once game time passes FirstRaidAt (360 s). From task 4 on,
            // 60 s is enough. Task 2 alone never triggers it.
            if ((idx >= 2 && g.gameTime >= FirstRaidAt) || (idx >= 3 && g.gameTime >= 60f)) {
                // The 25 s warning gives the player time to gather the men before the pair spawns.
                firstRaid = 1; firstRaidT = 25f;
                g.Toast(FirstRaidWarn);
                Sfx.Play("sfx_horn", 0.5f, 1f); GameSpeed.ToNormal("watchmen warning");
            }
        } else if (firstRaid == 1) {
            // State 1: once the warning runs out, the pair spawns. This happens only once.
            firstRaidT -= Time.deltaTime; if (firstRaidT > 0f) return;
            firstRaid = 2;
            // Takes the enemy list before spawning. Units not in it afterwards are the new pair,
            // and only they are weakened.
            List<Unit> before = g.units.Where(u => u.team == Team.Enemy).ToList();
            RaidDirector.I.SpawnWave(firstRaidN, "Two robbers on the road! Select your men and tap a robber, or ring the alarm.");
            // Each robber gets 46 hp and 45% damage and flees at 40% health, so the lesson stays
            // mild.
            foreach (var r in g.units.Where(u => u.team == Team.Enemy && !before.Contains(u))) {
                r.hp = r.maxHp = 46f; r.dmgMul = 0.45f; r.fleeFrac = 0.4f;   // the warned pair is modest
            }
            // GentleRaid holds while the pair is alive. State 3 turns it off again.
            Unit.GentleRaid = true;              // robbers grab and run; the houses are not the point
            Building.RaidHp.Clear();
            firstRaidClock = 0f;
            GameSpeed.ToNormal("raid");   // at least hold the lesson speed up
        } else if (firstRaid == 2 && RobbersLeft > 0 && (firstRaidClock += Time.deltaTime) > FirstRaidGiveUp) {
            bool said = true;
            // The list is copied with ToList first, because Flee may change the unit collection
            // while it is looped over.
            foreach (var r in g.units.Where(u => u.team == Team.Enemy && !u.dead && !u.fleeing).ToList()) {
                r.Flee(said ? "The robbers find little worth taking and run off" : null);
                said = false;   // ONE line for the pair, not one per robber
            }
        } else if (firstRaid == 2 && RobbersLeft == 0) {
            // All enemies gone: the raid is marked done in the save, hurt men get up, buildings
            // are repaired, and a gift of 60 wood, 40 food and 20 gold is paid.
            firstRaid = 3;
            PlayerPrefs.SetInt(K(Chapter, "raid1"), 1); PlayerPrefs.Save();
            Unit.GentleRaid = false;
            // This lesson is a WIN: the people stand up and the buildings are mended free.
            int stood = 0;
            // Loops over a copy so GetUp can change unit state safely during the loop.
            foreach (var u in g.units.ToList()) if (u && u.hurt) { u.GetUp(); stood++; }
            int fixedN = Building.RepairAfterRaid();
            Debug.Log("[Raid1] all clear: " + stood + " men get up, " + fixedN + " buildings mended free");
            var thanks = new Cost(60, 0, 40, 20);
            // Refund adds the thanks to the stockpile. The toast text states the same amounts.
            g.Refund(thanks);
            g.Toast((Chapter == WormsTown ? "Worms holds!" : "Speyer holds!") + " The families bring thanks: +60 wood, +40 food, +20 gold");
            AudioManager.Stinger();
            Debug.Log("[Campaign] first raid driven off");
        }
    }
    /// <summary>QA: finish the current task now.</summary>
    public void DebugComplete() {
        // The same as a real completion: reward, codex page, advance. It is ignored before the
        // start or after the end.
        if (started && !done) Complete();
    }

    /// <summary>QA: the two robbers of the first raid arrive right away.</summary>
    public void DebugFirstRaidNow() { if (firstRaid < 2) { firstRaid = 1; firstRaidT = 0.1f; } }

    /// <summary>
    /// Read-only state for other classes: done after the last task, started once StartTasks has
    /// run.
    /// </summary>
    public bool Done { get { return done; } }
    public bool Started { get { return started; } }

    /// <summary>Flush the live card numbers and the town file, so "Continue"
    /// resumes the same goal.</summary>
    public void SaveProgress() {
        // Does nothing before the start or after the end, like the pause and quit handlers.
        if (!started || done) return;
        Save(); TownSave.Save(Chapter);
    }

    // ---------- next task / chapter character ----------
    void Complete() {
        // Pays and announces the current task, then advances or ends the chapter. Update calls it
        // once done holds; DebugComplete also calls it.
        Task t = tasks[idx];
        Game g = Game.I;
        Sfx.Play("task_complete", 1f, 0.5f);
        AudioManager.Stinger();
        // Refund is used to pay the task's reward.
        g.Refund(t.reward);
        string extra = "";
        // Only NOW does the finished task earn its codex page.
        if (t.codex != null && CodexData.Unlock(t.codex)) { CodexUI.I.MarkNew(t.codex); extra = "  New page in the Sefer."; }
        g.Toast("Task complete: " + t.title + "." + extra);
        // Retires this task's hint key so GoalHint does not show the finger for it again.
        GoalHint.Retire("c" + Chapter + "_t" + idx);
        if (GoalHint.I) GoalHint.I.Hide();   // the finger leaves WITH the goal it named
        Debug.Log("[Campaign] ch" + Chapter + " task " + (idx + 1) + " complete: " + t.title);

        // Last task: the chapter is marked done and the task index saved as 0.
        if (idx + 1 >= tasks.Length) {
            done = true;
            PlayerPrefs.SetInt(K(Chapter, "done"), 1);
            // Saved immediately, so a quit during the 2.5 s delay still counts the chapter as
            // finished.
            PlayerPrefs.SetInt(K(Chapter, "task"), 0); PlayerPrefs.Save();
            if (Chapter == WormsTown) UnlockSpeyer();
            // A finished Worms town is kept on disk. A finished Speyer town file is removed.
            if (Chapter == WormsTown) TownSave.Save(Chapter);   // keep the finished town
            else TownSave.Clear(Chapter);
            // Invoke uses scaled time, so the summary appears 2.5 s of game time later.
            Invoke("ChapterDone", 2.5f);
        } else {
            // Moves to the next task. Its counters are reset only where the task needs its own
            // count.
            idx++;
            // The gather task counts fresh deposits only. Wood and stone from task 1 do not carry
            // over.
            if (idx == 1) { wood = 0f; stone = 0f; }
            // The Worms gates task counts only wall pieces and gates built after it starts.
            if (Chapter == WormsTown && idx == Ch2GatesIdx) { palisades = 0; gates = 0; }
            // Saved before enter runs, so the stored index is the new task even if enter starts
            // something that ends the run.
            Save();
            // The new task's setup runs here, for example the wall markers or the escort.
            tasks[idx].enter?.Invoke(this);
            flash = 1.6f; expandT = ExpandTime; cardCollapsed = false;
            // The town file is written at each task change, so Continue resumes with the new
            // task's world.
            TownSave.Save(Chapter);                             // a break can land between tasks
        }
    }

    /// <summary>
    /// Set once a chapter summary has been shown.
    /// </summary>
    public static bool CardShown;

    /// <summary>
    /// Shows the paused end-of-chapter panel over everything. The buttons decide whether play goes
    /// on or returns to the menu.
    /// </summary>
    void ChapterDone() {
        CardShown = true;
        card.gameObject.SetActive(false);
        HUD h = HUD.I;
        // Stops game time. Keep building restores it through GameSpeed.Apply, and Main menu sets
        // it back to 1.
        Time.timeScale = 0f;
        var cgo = new GameObject("ChapterCard");
        var cc = cgo.AddComponent<Canvas>(); cc.renderMode = RenderMode.ScreenSpaceOverlay; cc.sortingOrder = 45;
        var cs = cgo.AddComponent<CanvasScaler>(); cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Scales to 1080×1080 reference. Portrait screens match width (0) and landscape ones match
        // height (1), so the panel fits either way.
        cs.referenceResolution = new Vector2(1080, 1080); cs.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        cgo.AddComponent<GraphicRaycaster>();
        var dim = h.NewRt("Dim", cgo.transform); HUD.StretchRt(dim, 0, 0, 0, 0);
        dim.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

        var panel = h.NewRt("Panel", cgo.transform);
        h.MakeKitPlate(panel, "panel_task");
        h.Corners(panel, 72, 4);
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(940, 760);

        // fin is true for Speyer. Only Speyer gets a Main menu button, and the body text ends
        // differently.
        bool fin = Chapter == SpeyerTown;
        HUD.StretchRt(h.MakeText(panel, TownName(Chapter).ToUpperInvariant() + " COMPLETE", 34, true, TextAnchor.UpperCenter, Gold).rectTransform, 30, 0, 30, 44);
        HUD.StretchRt(h.MakeTextF(panel, Chapter == WormsTown ? WormsTitle : SpeyerTitle, 62, HUD.F.Title, TextAnchor.UpperCenter, Cream).rectTransform, 30, 0, 30, 96);
        // Worms points ahead to Speyer. Speyer says the next part is still being written.
        string body = !fin
            ? "The kehillah of Worms stands: homes, a beis medrash beside the old shul, gates on the river roads, and a house of learning that received a student from Troyes.\n\n<color=#FFD27A><b>Next: The Town's Charter</b></color>\nSpeyer, 1084, where the bishop invited Jewish families to build a new kehillah."
            : "The kehillah of Speyer stands: homes, a wall, a shul and a mikveh, and the river road to trade. Its men learned to shelter together when danger came.\n\n<color=#FFD27A><b>Next</b></color>\nStill being written. Your Sefer keeps every page you have opened.";
        var hist = h.MakeText(panel, body, 31, false, TextAnchor.UpperCenter, new Color(0.95f, 0.9f, 0.8f));
        hist.richText = true; HUD.StretchRt(hist.rectTransform, 60, 170, 60, 190);

        var row = h.NewRt("Row", panel);
        row.anchorMin = new Vector2(0, 0); row.anchorMax = new Vector2(1, 0); row.pivot = new Vector2(0.5f, 0);
        row.sizeDelta = new Vector2(-80, 140); row.anchoredPosition = new Vector2(0, 30);
        var hl = row.gameObject.AddComponent<HorizontalLayoutGroup>(); hl.spacing = 18; hl.childForceExpandWidth = true; hl.childForceExpandHeight = true;
        // Opens the Sefer over the panel and leaves the panel in place.
        h.MakeBig(row, "Read the Sefer", null, () => CodexUI.I.Open(), false);
        // Closes the panel and restores game speed. After Worms it also offers the M01 letter if
        // that has not been completed.
        h.MakeBig(row, "Keep building", null, () => { Destroy(cgo); GameSpeed.Apply(); if (Chapter == WormsTown && !M01Letter.Completed) M01Letter.Offer(); }, !fin);
        // Resets game speed and time scale before loading scene 0, so the menu does not open
        // paused.
        if (fin) h.MakeBig(row, "Main menu", null, () => { GameSpeed.Reset(); Time.timeScale = 1f; SceneManager.LoadScene(0); }, true);
        // All button labels are set to size 30 after they are made.
        foreach (var x in row.GetComponentsInChildren<TMP_Text>()) x.fontSize = 30f;
    }
}
