/*
 * Runs one timed story mission as a singleton component. OfferOrResume creates it and Boot either
 * resumes a saved stage or shows an offer card. From there it moves through Offered, Intro, Play,
 * SuccessHold, SuccessCard and Outro to Done, or from Play to Late and a retry. During Play,
 * Update drains a clock that waits for Shabbos, pauses and modals, and follows the Shamash on foot
 * (idle hint, road robbers, auto-boarding by the landing) or the skiff on the water (bank robbers,
 * arrival off Mainz). Either arrival leads to rewards, an outro cinematic and a PlayerPrefs flag,
 * while a spent clock leads to a retry card. Progress goes to TownSave every 8 unscaled seconds
 * and on pause or quit, and a later Boot reads it back.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// Mission 1 — The Letter to Mainz: offer, intro, timed play, then success or a late retry.
public class M01Letter : MonoBehaviour
{
    /// <summary>
    /// The one live instance. Boot sets it, ResetForRetry nulls it, and OnDestroy clears it only if
    /// it still points here. Most static queries below return false while it is null.
    /// </summary>
    public static M01Letter I;
    /// <summary>
    /// Update does nothing in None, Done, Offered, Late or Intro. The clock runs only in Play,
    /// while SuccessHold, SuccessCard and Outro still get the Shabbos check and the periodic save.
    /// </summary>
    public enum Phase { None, Offered, Intro, Play, SuccessHold, SuccessCard, Outro, Late, Done }

    public const string FailCardText = "The letter is late. The Shamash returns. Send him again?";
    public const string SuccessText = "The letter has reached Mainz.";
    public const string ClockLine = "The letter must arrive before Shabbos";
    /// <summary>
    /// Counted down with Time.deltaTime, so the allowance is game time and a faster game speed
    /// spends it faster; 300 shows as 5:00 on the quest card.
    /// </summary>
    public const float Duration = 300f;
    /// <summary>
    /// PlayerPrefs key that FinishSuccess sets to 1 and ResetForRetry deletes. While it is 1,
    /// Completed, ShouldStart and Boot treat the mission as finished whatever TownSave holds.
    /// </summary>
    const string KDone = "shum_m01_done";
    /// <summary>
    /// Planar radius around the landing that counts as being by the skiff; the skiff itself gets a
    /// wider 7.5.
    /// </summary>
    const float BoardR = 5.5f;
    /// <summary>
    /// Caps how far north FrameBoatDownstream may put the camera focus.
    /// </summary>
    const float RoadExitZ = 86f;
    /// <summary>
    /// Arrival line: on water at or north of this z the delivery counts, and on the west bank it
    /// counts too.
    /// </summary>
    public const float BoatExitZ = 84f;
    // Road robbers come out of the same trees west of the towpath as the escort's ambush.
    public static readonly Vector3 RobberSide = Campaign.RobberSide;
    // Campaign's EscortPath walked the other way: hall door, through town, the east gap (46,8),
    // then the towpath up the bank to the landing.
    public static readonly Vector3[] TowpathOut =
    {
        new Vector3(18f, 0, 26f), new Vector3(22f, 0, 16f), new Vector3(30f, 0, 4f), new Vector3(46f, 0, 8f),
        new Vector3(52f, 0, 16f), new Vector3(54f, 0, 28f), new Vector3(54f, 0, 42f)
    };
    // Leaves town by the towpath's gap, then forks into the trees between the wall and the open
    // towpath (x under 45.5 while z is 18..39, so no robbers), well west of the landing, and
    // meets the road north of it. The strip is drawn from the gap ([3]) on.
    public static readonly Vector3[] QuietTrack = TowpathOut.Take(4).Concat(new[]
    {
        new Vector3(46.5f, 0, 12f), new Vector3(43f, 0, 21f), new Vector3(42f, 0, 28f),
        new Vector3(42f, 0, 36f), new Vector3(45f, 0, 46f), new Vector3(50f, 0, 56f)
    }).ToArray();
    /// <summary>
    /// Static, so it outlives the instance. After a destroy without ResetForRetry it still reads
    /// Done, which keeps Completed true.
    /// </summary>
    public static Phase State { get; private set; } = Phase.None;

    public Unit Shamash;
    public Unit Boat;
    public Unit Rov;
    /// <summary>
    /// True while the Shamash is hidden and the skiff is the unit in play; PutAboard sets it and
    /// Unboard clears it.
    /// </summary>
    public bool Boarded;
    public bool DepartBark;
    public bool HintShown;
    public bool OneMinuteToast;
    public bool NorthToast;
    public bool IdleRingOn;
    /// <summary>
    /// Makes Accept skip the intro cinematic; saved as m01Retry so a reload keeps the skip.
    /// </summary>
    public bool Retrying;
    /// <summary>
    /// One-shot guard so the towpath ambush spawns once per attempt; Retry clears it.
    /// </summary>
    public bool RoadRobbers;
    /// <summary>
    /// One-shot guard for the bank ambush on the water, set once the boat is 6 units north of the
    /// landing.
    /// </summary>
    public bool BoatRobbers;
    /// <summary>
    /// Records that the boat passed the bank robbers mid-channel without stopping.
    /// </summary>
    public bool Slipped;
    /// <summary>
    /// Records that the boat was stopped by the bank robbers.
    /// </summary>
    public bool BoatEncounter;
    /// <summary>
    /// While true, TickRoad holds him still and the Board button stays hidden.
    /// </summary>
    public bool ShamashResting;
    /// <summary>
    /// Counts towpath ambushes; Retry does not reset it.
    /// </summary>
    public int RoadEncounters;
    public RectTransform BoardButton;
    /// <summary>
    /// Seconds he has spent waiting by the skiff, or arriving at it; at 1.5 he boards.
    /// </summary>
    float boardInT;
    /// <summary>
    /// Seconds of sitting left after a robber got within reach.
    /// </summary>
    float restT;
    /// <summary>
    /// Seconds after he stands up during which robber contact is ignored.
    /// </summary>
    float graceT;
    /// <summary>
    /// Static, so it totals spawns across attempts and instances.
    /// </summary>
    public static int RobbersSpawnedTotal;
    public static int RobbersFledTotal;
    // Every line the mission shows: cards, quest card, toasts, labels and buttons, and the M01
    // intro/outro caption and subtitles as Cinematic.cs writes them.
    public static readonly List<string> AllLines = new List<string>
    {
        "The Letter to Mainz", "The Shamash will carry a letter to Mainz before Shabbos.", "Accept",
        FailCardText, "The stores of the kehillah are unchanged.", "Retry",
        SuccessText, "Trust +8  ·  80 Gold  ·  40 Food  ·  40 Wood",
        "A new page in the Sefer: Letters of the Rhine.", "Continue",
        "STORY  ·  THE LETTER TO MAINZ", "Bring the letter to Mainz", ClockLine,
        "The town is at rest.", "Board", "Mainz",
        "The sun is high. Shabbos is coming.", "Yekusiel sets out.", "Mid-river is safer than the bank.",
        "The current carries him north.", "Reb Chaim's skiff is loaned for the day.",
        "Men in the trees. Not this way.", "The Shamash slips past on the water.",
        "THE LETTER TO MAINZ\n<size=40>Worms, about 1065</size>", "Skip",
        "The Rov of Worms has written to the Jews of Mainz.", "The Shamash will carry it.",
        "Mainz lies a long day north, down the Rhine.", "The letter must reach Mainz before Shabbos.",
        "By evening he stood at the gate of Mainz.", "Worms and Mainz would settle the matter together."
    };
    /// <summary>
    /// Quest card root, parented under HUD.SafeRoot rather than under this object like the overlay
    /// canvases.
    /// </summary>
    RectTransform card;
    RectTransform offer;
    RectTransform fail;
    RectTransform success;
    RectTransform restPlate;
    TMP_Text cardHead;
    TMP_Text cardTitle;
    TMP_Text cardText;
    TMP_Text cardProg;
    TMP_Text restText;
    Image cardImg;
    GameObject ring;
    /// <summary>
    /// Seconds standing still on foot; movement resets it and the hint fires at 20.
    /// </summary>
    float idleT;
    /// <summary>
    /// Unscaled seconds left in SuccessHold before the success card appears.
    /// </summary>
    float holdT;
    float voT;
    bool shamashFrozen;
    AudioSource vo;
    GameObject guideGo;
    /// <summary>
    /// Restored from the save on resume; a value of 0 or less is replaced with the full Duration
    /// when play begins.
    /// </summary>
    public float ClockLeft = Duration;
    /// <summary>
    /// Robbers spawned in the current attempt; ClearRobbers destroys them and empties the list.
    /// </summary>
    public readonly List<Unit> Robbers = new List<Unit>();
    /// <summary>
    /// Unscaled countdown to the next periodic Persist, so saving continues while timeScale is 0
    /// under Shabbos.
    /// </summary>
    float saveT = 8f;

    /// <summary>
    /// Holds without an instance: either the PlayerPrefs flag or the static phase is enough.
    /// </summary>
    public static bool Completed => PlayerPrefs.GetInt(KDone, 0) == 1 || State == Phase.Done;

    /// <summary>
    /// Same test as HoldsEvents: an instance exists and the phase is neither None nor Done.
    /// </summary>
    public static bool Active =>
        I != null && State != Phase.None && State != Phase.Done;

    public static void SaveIfActive()
    {
        // The null check repeats what Active already guarantees.
        if (Active && I != null) I.Persist();
    }

    // ---------------------------------------------------------------- gateway API

    public static bool ShouldStart(int chapter)
    {
        // The mission belongs only to chapter 2. It needs chapter 2 saved as done, or the
        // -missionletter launch argument, and never starts again once KDone is 1.
        if (chapter != 2) return false;
        if (!Campaign.SavedDoneOf(2) && !HasArg("-missionletter")) return false;
        return PlayerPrefs.GetInt(KDone, 0) != 1;
    }

    /// <summary>
    /// Matches a whole command-line argument exactly, not a prefix.
    /// </summary>
    public static bool HasArg(string n) =>
        System.Array.IndexOf(System.Environment.GetCommandLineArgs(), n) >= 0;

    public static bool IsMissionBoat(Unit u) => I != null && I.Boat != null && u == I.Boat;

    public static void ResetForRetry()
    {
        if (I != null) { Destroy(I.gameObject); I = null; }
        State = Phase.None;
        PlayerPrefs.DeleteKey(KDone);
        TownSave.ClearM01();
        PlayerPrefs.Save();
    }

    /// <summary>
    /// A point 0.8 units along +x from the west bank at z 90, used as the dock position, a fog
    /// reveal and an arrival zone.
    /// </summary>
    public static Vector3 MainzDock => new Vector3(Game.WestBankX(90f) + 0.8f, 0, 90f);
    /// <summary>
    /// Five units further along -x than the river's west edge at z 90, where the bank route leaves
    /// the map.
    /// </summary>
    public static Vector3 RoadExitPoint => new Vector3(Roads.RiverX(90f) - Roads.RiverHalf - 5f, 0, 90f);
    public static bool HoldsEvents => I != null && State != Phase.None && State != Phase.Done;
    /// <summary>
    /// True only in the success card, the late card and the outro, so game toasts do not cover
    /// them.
    /// </summary>
    public static bool HidesToasts =>
        I != null && (State == Phase.SuccessCard || State == Phase.Late || State == Phase.Outro);
    public static bool InTimedPlay => I != null && State == Phase.Play;
    /// <summary>
    /// Planar box test that excludes water, so only a position on foot on the exposed strip east of
    /// x 45.5 matches; reaching it triggers the towpath ambush once.
    /// </summary>
    public static bool OnOpenTowpath(Vector3 p) => p.x >= 45.5f && p.z >= 18f && p.z <= 39f && !Roads.InWater(p);

    public static M01Letter OfferOrResume(bool autoAccept = false)
    {
        if (Completed) return I;
        if (I == null)
        {
            var go = new GameObject("M01Letter");
            I = go.AddComponent<M01Letter>();
        }
        I.Boot(autoAccept);
        return I;
    }

    /// <summary>
    /// Shows the offer card without accepting it.
    /// </summary>
    public static void Offer() => OfferOrResume(false);

    void Boot(bool autoAccept)
    {
        // Set first so SpawnCast's reuse test reads this instance's Boat.
        I = this;
        vo = GetComponent<AudioSource>();
        if (vo == null) vo = gameObject.AddComponent<AudioSource>();
        // Built at most once; the guard lives in BuildQuietTrack.
        BuildQuietTrack();
        Cinematic.PreloadM01Vo();
        vo.spatialBlend = 0;
        vo.ignoreListenerPause = true;

        // The hall and the Rov must exist before the save is read, since HallPos and SpawnCast
        // place the cast around them.
        EnsureTown();
        // Stage codes as M01Rec writes them: 0 none, 1 offered, 2 intro, play, hold or late, 3
        // done.
        var saved = TownSave.PeekM01();
        if (saved.m01 >= 3 || PlayerPrefs.GetInt(KDone, 0) == 1)
        {
            State = Phase.Done;
            return;
        }
        // Stage 2 resumes straight into Play, skipping the offer and the intro, even if the save
        // was made in Intro or Late.
        if (saved.m01 == 2)
        {
            // Mid-mission resume after quit/reload: re-create Shamash/boat.
            Retrying = saved.m01Retry > 0;
            // A save taken after the clock ran out stores 0, so a reload from the late card
            // restarts with the full 300 seconds.
            ClockLeft = saved.m01Left > 0f ? saved.m01Left : Duration;
            SpawnCast(true, saved);
            BeginPlay(true);
            return;
        }
        // A fresh offer still honours a saved retry flag, so accepting skips the intro.
        Retrying = saved.m01Retry > 0;
        ClockLeft = Duration;
        SpawnCast(false, null);
        State = Phase.Offered;
        ShowOffer();
        // The automatic accept reuses the same Accept guard as the card button.
        if (autoAccept) Accept();
    }

    // ---------------------------------------------------------------- world

    void EnsureTown()
    {
        var g = Game.I;
        // Without a running Game nothing is ensured and Boot continues.
        if (g == null) return;
        g.EnsureBeisMedrash();
        bool hasHall = g.buildings.Any(b => b && b.kind == BuildKind.BeisMedrash && b.complete && !b.dead);
        // If no complete, living hall exists even after EnsureBeisMedrash, a finished one is
        // placed at the campaign site.
        if (!hasHall)
            g.PlaceBuilding(BuildKind.BeisMedrash, Campaign.BeisMedrashSite, 0f, true, Team.Player);
        if (!Kehillah.HasRov)
        {
            // Quiet is raised only around the spawn and then restored to its earlier value, not
            // forced off.
            bool wasQuiet = Kehillah.Quiet;
            Kehillah.Quiet = true;
            Vector3 hall = HallPos();
            // Spawned beside the hall; PoseForIntro moves him again before the intro.
            g.SpawnUnit(UnitKind.Rov, hall + new Vector3(-2.2f, 0, 1.4f), Team.Player);
            Kehillah.Quiet = wasQuiet;
        }
    }

    static Vector3 HallPos()
    {
        // Takes the first hall that is not dead, finished or not, and falls back to the campaign
        // site.
        var g = Game.I;
        var hall = g != null ? g.buildings.FirstOrDefault(b => b && b.kind == BuildKind.BeisMedrash && !b.dead) : null;
        return hall != null ? hall.transform.position : Campaign.BeisMedrashSite;
    }

    void SpawnCast(bool restore, TownSave.Town t)
    {
        var g = Game.I;
        // Any living unit flagged shamash is reused; a new one is spawned only when none exists.
        Shamash = g.units.FirstOrDefault(u => u && u.shamash && !u.dead);
        if (Shamash == null)
        {
            // t is read only when restoring. A saved position with both x and z within 0.1 of zero
            // counts as unset and falls back to the spot beside the hall.
            Vector3 at = restore && (Mathf.Abs(t.m01Sx) > 0.1f || Mathf.Abs(t.m01Sz) > 0.1f)
                ? new Vector3(t.m01Sx, t.m01Sy, t.m01Sz)
                : HallPos() + new Vector3(2.4f, 0, 0.6f);
            Shamash = SpawnShamash(at);
        }

        // The Rov is looked up only; EnsureTown is what spawns one when missing.
        Rov = g.units.FirstOrDefault(u => u && u.kind == UnitKind.Rov && !u.dead);

        // On restore any living fishing boat is adopted. Otherwise only the boat this instance
        // already holds qualifies, so a first Boot leaves other fishing boats alone and spawns its
        // own skiff.
        Boat = g.units.FirstOrDefault(u => u && u.kind == UnitKind.FishingBoat && !u.dead
                                           && (restore || I.Boat == u));
        if (Boat == null)
        {
            // Default berth: 3 units along +x from the landing.
            Vector3 at = Roads.Landing + Vector3.right * 3f;
            if (restore && (Mathf.Abs(t.m01Bx) > 0.1f || Mathf.Abs(t.m01Bz) > 0.1f))
                at = new Vector3(t.m01Bx, t.m01By, t.m01Bz);
            Boat = g.SpawnUnit(UnitKind.FishingBoat, at, Team.Player);
            Boat.name = "M01Skiff";
        }
        FaceDownstream();
        EnsureRiverGuide();

        // A saved boarded state hides the Shamash again without the boarding toast.
        if (restore && t.m01Boarded == 1) PutAboard(false);
        // Does nothing for a Shamash already aboard.
        PoseForIntro();
    }

    Unit SpawnShamash(Vector3 at)
    {
        // A dressed villager with 140 hit points stands in as the mission's Shamash.
        var u = Game.I.SpawnUnit(UnitKind.Villager, at, Team.Player);
        ShamashHire.Dress(u);
        u.name = "Yekusiel";
        u.maxHp = u.hp = 140f;
        return u;
    }

    // Letter in one hand, a lantern in the other and a satchel at the hip, parented to the
    // rig's bones so they follow the walk.
    public static void DressProps(Unit u)
    {
        // Returns early if he already carries a letter or a lantern, so repeated calls add
        // nothing.
        if (u == null) return;
        var existing = u.GetComponentsInChildren<Transform>(true);
        if (existing.Any(t => t.name == "Letter" || t.name == "Lantern")) return;
        PutProp(u, "RightHand", "Letter", new Color(0.92f, 0.82f, 0.58f),
            new Vector3(0.38f, 0.10f, 0.24f), Vector3.zero); // local space of the hand bone
        // Colour values above 1 give the lantern's emission an over-bright glow.
        PutProp(u, "LeftHand", "Lantern", new Color(1.3f, 0.95f, 0.4f),
            new Vector3(0.26f, 0.32f, 0.26f), Vector3.zero, true);
        PutProp(u, "Hips", "Satchel", new Color(0.42f, 0.26f, 0.14f),
            new Vector3(0.28f, 0.22f, 0.18f), new Vector3(-0.22f, 0.05f, 0.08f));
    }

    // We pass the intended WORLD scale and convert out the bone's lossy scale.
    static void PutProp(Unit u, string handName, string name, Color col, Vector3 scale, Vector3 local,
        bool glow = false)
    {
        // EndsWith lets rig bone names carry a prefix; the first match wins and null means the rig
        // has no such bone.
        var hand = u.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.EndsWith(handName));
        var go = GameObject.CreatePrimitive(glow ? PrimitiveType.Sphere : PrimitiveType.Cube);
        // The prop's collider is removed so it cannot block units or pointer hits.
        Object.Destroy(go.GetComponent<Collider>());
        go.name = name;
        var ren = go.GetComponent<Renderer>();
        // Each prop gets its own material instance.
        var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        mat.SetColor("_BaseColor", col);
        mat.SetFloat("_Smoothness", glow ? 0.6f : 0.2f);
        if (glow)
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", col * 1.6f);
        }
        ren.sharedMaterial = mat;
        if (hand != null)
        {
            go.transform.SetParent(hand, false);
            // Divides out the bone's world scale. A bone at lossy scale 0.01 asked for a 0.38
            // letter gets local scale 38, so the world size stays 0.38; the 0.001 floor guards
            // against a zero scale.
            Vector3 ls = hand.lossyScale;
            go.transform.localScale = new Vector3(scale.x / Mathf.Max(0.001f, ls.x),
                scale.y / Mathf.Max(0.001f, ls.y), scale.z / Mathf.Max(0.001f, ls.z));
            go.transform.localPosition = local;
        }
        else
        {
            // Without the bone the prop hangs off the unit root at shoulder height, the letter on
            // +x and the others on -x.
            go.transform.SetParent(u.transform, false);
            go.transform.localScale = scale;
            go.transform.localPosition = new Vector3(name == "Letter" ? 0.4f : -0.4f, 1.7f, 0.2f);
        }
    }

    void PoseForIntro()
    {
        // Places the Rov and the Shamash facing each other either side of the hall for the intro;
        // neither is moved once he is aboard.
        Vector3 hall = HallPos();
        if (Rov != null && !Boarded)
        {
            Rov.CmdStop();
            Rov.WarpTo(hall + new Vector3(-1.2f, 0, 0.3f));
            // Yaw 90 faces +x, toward the Shamash standing 2.6 units east of him.
            Rov.transform.rotation = Quaternion.Euler(0, 90, 0);
        }
        if (Shamash != null && !Boarded)
        {
            Shamash.CmdStop();
            Shamash.WarpTo(hall + new Vector3(1.4f, 0, 0.3f));
            Shamash.transform.rotation = Quaternion.Euler(0, 270, 0); // facing Rov
        }
    }

    // ---------------------------------------------------------------- phases

    public void Accept()
    {
        // Works from the offer or the late card only; both cards are hidden whichever one called
        // it.
        if (State != Phase.Offered && State != Phase.Late) return;
        HideOffer();
        HideFail();
        // Read before State changes. A retry goes straight to BeginPlay, which calls with
        // skippedIntro true.
        bool skipIntro = Retrying;
        State = Phase.Intro;
        if (skipIntro)
        {
            BeginPlay(true);
            return;
        }
        PoseForIntro();
        // Cinematic calls OnIntroDone when the intro ends.
        Cinematic.PlayM01Intro(OnIntroDone, false);
    }

    // Cinematic fires this when the intro finishes; the mission then begins.
    void OnIntroDone()
    {
        // Ignores a late callback if the mission finished meanwhile.
        if (State == Phase.Done) return;
        BeginPlay(false);
    }

    void BeginPlay(bool skippedIntro)
    {
        // The order matters: phase first, then the quest card, game speed, the Shamash's spot, the
        // camera and the guide, and a save last so it records stage 2.
        State = Phase.Play;
        // Keeps a positive restored clock and restarts a spent one from full.
        if (ClockLeft <= 0f) ClockLeft = Duration;
        ShowQuest();
        GameSpeed.Apply();
        // Skipped when he is restored aboard the skiff.
        PlaceShamashForPlay();
        FrameShamashAndPath();
        EnsureRiverGuide();
        Persist();
        Debug.Log($"[M01] play start clock={ClockLeft:0.0} skipIntro={skippedIntro} retry={Retrying}");
    }

    void Update()
    {
        if (State == Phase.None || State == Phase.Done || State == Phase.Offered
            || State == Phase.Late) return;
        // During Intro the cinematic callback drives progress, and any playing cinematic freezes
        // every tick below, the save timer included.
        if (State == Phase.Intro) return;
        if (Cinematic.Playing) return;

        TickShabbos();
        if (State == Phase.Play)
        {
            LayoutQuest();
            TickPlay();
        }
        else if (State == Phase.SuccessHold)
        {
            // Unscaled, so the 2-second hold ends even while timeScale is 0.
            holdT -= Time.unscaledDeltaTime;
            if (holdT <= 0f) ShowSuccess();
        }

        // Saves every 8 unscaled seconds through Play, SuccessHold, SuccessCard and Outro.
        if ((saveT -= Time.unscaledDeltaTime) <= 0f)
        {
            saveT = 8f;
            Persist();
        }
    }

    /// <summary>
    /// Last state acted on, so timeScale changes only when Shabbos starts or ends.
    /// </summary>
    bool shabbosWas;

    // The clock belongs to the day, so the world stops while Shabbos falls during play,
    // and the game speed is restored when it ends.
    void TickShabbos()
    {
        // Counts only in Play. If the phase leaves Play under Shabbos, the next tick sees an off
        // edge and restores the speed.
        bool on = Shabbos.Active && State == Phase.Play;
        if (on != shabbosWas)
        {
            shabbosWas = on;
            if (on)
            {
                // Leaves timeScale alone when the game is already paused, a menu is up or a
                // cinematic plays.
                if (!GameSpeed.Paused && !MainMenu.Showing && !Cinematic.Playing) Time.timeScale = 0;
                ShowRest(true);
            }
            else
            {
                ShowRest(false);
                // Speed comes back only if nothing else is holding the world still.
                if (!GameSpeed.Paused && !MainMenu.Showing
                    && !Cinematic.Playing && !BugReport.IsOpen)
                    GameSpeed.Apply();
            }
        }
        else if (on && Time.timeScale > 0f && !Cinematic.Playing)
        {
            // Something else resumed the world under Shabbos — put it back.
            Time.timeScale = 0;
        }
    }

    // ------------------------------------------------------------- play loop

    void TickPlay()
    {
        // Game-time drain clamped at 0. It waits while Shabbos is active, the game is paused or a
        // modal is open.
        if (!Shabbos.Active && !GameSpeed.Paused && !ModalOpen)
            ClockLeft = Mathf.Max(0f, ClockLeft - Time.deltaTime);
        RefreshQuest();
        // Fires once per attempt when a minute or less remains; Retry resets the flag.
        if (ClockLeft <= 60f && !OneMinuteToast)
        {
            OneMinuteToast = true;
            Game.I.Toast("The sun is high. Shabbos is coming.");
        }
        // The late card replaces everything else this tick.
        if (ClockLeft <= 0f)
        {
            OnLate();
            return;
        }

        if (Shamash != null && !Boarded)
        {
            var moveAgent = Shamash.GetComponent<NavMeshAgent>();
            // Counts as moving while in the Move state or while the nav agent still has a path,
            // which covers the gap before the state flips.
            bool moving = Shamash.state == Unit.State.Move
                          || (moveAgent != null && moveAgent.hasPath);
            if (moving)
            {
                idleT = 0f;
                // The first movement of an attempt plays the departure bark and toast once.
                if (!DepartBark)
                {
                    DepartBark = true;
                    PlayBark("bark_shamash_letter_depart");
                    Game.I.Toast("Yekusiel sets out.");
                }
                ShowIdleRing(false);
            }
            else
            {
                idleT += Time.deltaTime;
                // After 20 seconds standing still the ring appears, once per attempt. Movement
                // resets idleT but not HintShown.
                if (idleT >= 20f && !HintShown)
                {
                    HintShown = true;
                    ShowIdleRing(true);
                    // The mid-river tip is given only when he is by the skiff.
                    if (NearSkiff(Shamash.transform.position))
                        Game.I.Toast("Mid-river is safer than the bank.");
                }
            }

            // Boarding is checked before the road, so reaching the skiff beats a robber contact in
            // the same frame.
            TickBoarding(moving);
            TickRoad();

            // From the Mainz bank he is done without the skiff.
            Vector3 sp = Shamash.transform.position;
            // On-foot arrival on the Mainz bank wins without the skiff.
            if (Shamash && !Boarded && ReachedMainzByLand(sp))
            {
                OnWin(false);
                return;
            }
        }
        else
        {
            // No Shamash, or he is aboard: the on-foot Board button is removed.
            ShowBoardButton(false);
        }

        if (Boarded && Boat != null && !Boat.dead)
        {
            Vector3 bp = Boat.transform.position;
            // Once the boat is more than 6 units north of the landing the drift toast fires once.
            if (!NorthToast && bp.z > Roads.Landing.z + 6f)
            {
                NorthToast = true;
                Game.I.Toast("The current carries him north.");
            }
            // The bank ambush is checked before arrival, so a boat in the zone that frame is still
            // tested for robbers first.
            TickBoatRobbers(bp);
            if (ReachedMainz(bp))
            {
                OnWin(true);
                return;
            }
        }
    }

    // While a modal is open the clock waits.
    public static bool ModalOpen => (HUD.I != null && HUD.I.SettingsOpen)
                                   || (CodexUI.I != null && CodexUI.I.IsOpen)
                                   || BugReport.IsOpen
                                   || MainMenu.Showing;

    /// <summary>
    /// Near means within BoardR of the landing or 7.5 of the skiff, so the radius follows a skiff
    /// that drifted from its berth.
    /// </summary>
    bool NearSkiff(Vector3 p) =>
        Planar(p, Roads.Landing) < BoardR
        || (Boat != null && Planar(p, Boat.transform.position) < 7.5f);

    void TickBoarding(bool moving)
    {
        // Nothing to board, or already aboard: no button and no timer.
        if (Boarded || Shamash == null || Boat == null)
        {
            ShowBoardButton(false);
            return;
        }
        Vector3 sp = Shamash.transform.position;
        bool near = NearSkiff(sp);
        // The button shows only by the skiff, outside Shabbos and when he is not sitting after a
        // robber stop.
        ShowBoardButton(near && !Shabbos.Active && !ShamashResting);
        if (!near)
        {
            // Stepping away resets the wait.
            boardInT = 0f;
            return;
        }

        // Board only when he is waiting by the skiff, or was sent to it and his path ends
        // close to the landing or the boat.
        var agent = Shamash.GetComponent<NavMeshAgent>();
        // Sent to the skiff means his path ends within 2.5 of the landing or 3 of the boat.
        bool arrived = moving && agent != null && agent.hasPath &&
                       (Planar(agent.destination, Roads.Landing) < 2.5f
                        || Planar(agent.destination, Boat.transform.position) < 3f);
        // Walking past the landing toward somewhere else resets the wait, so he never boards on
        // the way through.
        if (moving && !arrived)
        {
            boardInT = 0f;
            return;
        }
        // The 1.5 seconds are game time. At normal speed and 60 fps that is about 90 frames; a
        // faster game speed shortens it in real time.
        boardInT += Time.deltaTime;
        if (boardInT >= 1.5f)
        {
            Debug.Log($"[M01] auto-board ({(arrived ? "sent to the skiff" : "waited by it")}) at {sp.x:0.0},{sp.z:0.0}");
            PutAboard(true);
        }
    }

    /// <summary>
    /// Button path: the same checks as auto-boarding, without the wait, and only during Play.
    /// </summary>
    public void TapBoard()
    {
        if (State == Phase.Play && !Boarded && Shamash != null && Boat != null && NearSkiff(Shamash.transform.position))
            PutAboard(true);
    }

    void ShowBoardButton(bool on)
    {
        if (!on)
        {
            // Off destroys the button's whole overlay canvas; on builds it only if none exists.
            if (BoardButton) Destroy(BoardButton.gameObject);
            BoardButton = null;
            return;
        }
        if (BoardButton) return;
        var hud = HUD.I;
        // Without a HUD nothing is built, and later ticks try again.
        if (hud == null) return;

        var go = new GameObject("M01Board");
        go.transform.SetParent(transform, false);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 30 keeps the button under the rest plate (48) and the centre cards (50).
        canvas.sortingOrder = 30;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1080, 1080);
        // Portrait screens scale by width (0) and landscape by height (1).
        scaler.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        go.AddComponent<GraphicRaycaster>();

        var box = hud.NewRt("BoardHolder", go.transform);
        // On a portrait screen the button is wider and sits higher above the bottom edge.
        bool phone = Screen.height > Screen.width;
        box.anchorMin = box.anchorMax = new Vector2(0.5f, 0);
        box.pivot = new Vector2(0.5f, 0);
        box.sizeDelta = new Vector2(phone ? 460 : 420, 150);
        box.anchoredPosition = new Vector2(0, phone ? 330f : 190f);
        var b = hud.MakeBig(box, "Board", null, TapBoard, true);
        var rt = b.transform as RectTransform;
        // The button fills its holder box.
        HUD.StretchRt(rt, 0, 0, 0, 0);
        // The caption is at least 48pt.
        foreach (var t in b.GetComponentsInChildren<TMPro.TMP_Text>())
            t.fontSize = Mathf.Max(t.fontSize, 48f);
        BoardButton = rt;
    }

    void TickRoad()
    {
        if (Shamash == null || Boarded) return;
        Vector3 p = Shamash.transform.position;

        // Sitting after a robber stop: the countdown runs and he is held still until it ends.
        if (ShamashResting)
        {
            restT -= Time.deltaTime;
            if (restT <= 0f)
            {
                ShamashResting = false;
                graceT = 5f;
                // He stands up and walks 8 units directly away from the nearest active robber, or
                // toward the town gap (46,8) if none is left. A Shamash at (52,34) with a robber
                // at (52,31) is sent to (52,42).
                var threat = Robbers.Where(r => r && !r.dead && !r.fleeing)
                    .OrderBy(r => Planar(r.transform.position, p)).FirstOrDefault();
                Vector3 from = threat != null ? p - threat.transform.position
                    : new Vector3(46f, 0, 8f) - p;
                from.y = 0;
                // A zero direction, when he shares the robber's spot, falls back to -z.
                if (from.sqrMagnitude < 0.01f) from = Vector3.back;
                Shamash.CmdMove(p + from.normalized * 8f);
                Debug.Log("[M01] the Shamash gets up and walks back");
            }
            else
            {
                // He holds still while resting.
                if (Shamash.state == Unit.State.Move) Shamash.CmdStop();
                return;
            }
        }

        // Stepping onto the open towpath spawns two robbers once per attempt, at spots up the bank
        // near z 34 to 36.
        if (!RoadRobbers && OnOpenTowpath(p))
        {
            RoadRobbers = true;
            RoadEncounters++;
            SpawnRobbers(new[]
            {
                new Vector3(52.5f, 0, 34f), new Vector3(51f, 0f, 36.5f)
            }, RobberSide);
            // Drops a sped-up game back to normal speed so the ambush can be seen.
            GameSpeed.ToNormal("road robbers");
            PlayBark("bark_shamash_robbers");
            Game.I.Toast("Men in the trees. Not this way.");
            Debug.Log($"[M01] road robbers at the towpath (shamash {p.x:0.0},{p.z:0.0})");
        }

        // A grace period after he gets up lets him walk out of the robbers' reach.
        if (graceT > 0f)
        {
            graceT -= Time.deltaTime;
            return;
        }
        foreach (var r in Robbers)
        {
            if (r == null || r.dead || r.fleeing) continue;
            // Any active robber within 3.2 makes him sit for 6 seconds. Robbers deal no damage, so
            // the lost time is the only cost.
            if (Planar(r.transform.position, p) < 3.2f)
            {
                ShamashResting = true;
                restT = 6f;
                Shamash.CmdStop();
                Debug.Log("[M01] the Shamash is stopped by the robbers and sits");
                break;
            }
        }
    }

    void TickBoatRobbers(Vector3 p)
    {
        // The bank ambush happens once per attempt, needs a boat with a BoatMotor, and waits until
        // the boat is more than 6 units north of the landing.
        if (BoatRobbers || Boat == null) return;
        var motor = Boat.GetComponent<BoatMotor>();
        if (motor == null || p.z <= Roads.Landing.z + 6f) return;
        BoatRobbers = true;

        // Robbers gather on the bank a little ahead of the boat.
        float riverX = Roads.RiverX(p.z);
        // Distance from the channel centre at the boat's depth decides the outcome below.
        float off = Mathf.Abs(p.x - riverX);
        // Robbers stand 8 units ahead of the boat, 2.2 outside the river's west edge, and walk in
        // from 6 units further along -x. A boat at z 50 meets them at z 58.
        float zMid = p.z + 8f;
        float bankX = Roads.RiverX(zMid) - Roads.RiverHalf - 2.2f;
        var at = new Vector3(bankX, 0, zMid);
        SpawnRobbers(new[] { at, at + new Vector3(-1.5f, 0, 2.5f) },
            at + new Vector3(-6f, 0, 0));
        // Mid-channel and under way, he slips past; otherwise the boat stops.
        if (off <= 2.5f && motor.job == BoatMotor.Job.Move)
        {
            Slipped = true;
            Game.I.Toast("The Shamash slips past on the water.");
            Debug.Log($"[M01] boat slips past mid-channel (off {off:0.0})");
        }
        else
        {
            BoatEncounter = true;
            motor.Stop();
            GameSpeed.ToNormal("bank robbers");
            PlayBark("bark_shamash_robbers");
            Game.I.Toast("Men in the trees. Not this way.");
            Debug.Log($"[M01] boat hugs the bank (off {off:0.0}): robbers on the bank, boat stops");
        }
    }

    /// <summary>
    /// Each robber starts in a line from `from`, 2.5 apart on x with up to 2 units of random z
    /// jitter, cannot attack or deal damage, flees at any damage fraction and walks to its spot. A
    /// spawn that returns null is skipped and not counted.
    /// </summary>
    void SpawnRobbers(Vector3[] at, Vector3 from)
    {
        var g = Game.I;
        if (g == null) return;
        for (int i = 0; i < at.Length; i++)
        {
            Vector3 gate = from + new Vector3(i * 2.5f, 0, Random.Range(-2f, 2f));
            var r = g.SpawnUnit(UnitKind.Raider, gate, Team.Enemy);
            if (r == null) continue;
            r.noAttack = true;
            r.dmgMul = 0f;
            r.fleeFrac = 1f;
            r.name = "M01Robber";
            r.CmdMove(at[i]);
            Robbers.Add(r);
            RobbersSpawnedTotal++;
        }
    }

    /// <summary>
    /// Living robbers leave Game.I.units before their deferred destroy, so other systems stop
    /// seeing them this frame; dead ones are only dropped from the list.
    /// </summary>
    void ClearRobbers()
    {
        foreach (var r in Robbers)
        {
            if (r != null && !r.dead)
            {
                if (Game.I != null) Game.I.units.Remove(r);
                Destroy(r.gameObject);
            }
        }
        Robbers.Clear();
    }

    GameObject quietTrackGo;

    /// <summary>
    /// Only on the Worms map and only once. Sampling starts at index 3, the gap, so the town
    /// streets get no strip.
    /// </summary>
    void BuildQuietTrack()
    {
        if (quietTrackGo != null || !Roads.Worms) return;
        var t = Terrain.activeTerrain;
        var verts = new List<Vector3>();
        var tris = new List<int>();
        var pts = new List<Vector3>();
        for (int i = 3; i < QuietTrack.Length - 1; i++)
        {
            Vector3 a = QuietTrack[i], b = QuietTrack[i + 1];
            // Every 1.2 units, at least 2 samples per segment. The segment (46,8)-(46.5,12) is
            // about 4.03 long, which gives 4 samples.
            int steps = Mathf.Max(2, Mathf.CeilToInt(Vector3.Distance(a, b) / 1.2f));
            for (int k = 0; k < steps; k++) pts.Add(Vector3.Lerp(a, b, k / (float)steps));
        }
        // Lerp stops short of each segment's end, so the final point is added by hand.
        pts.Add(QuietTrack[QuietTrack.Length - 1]);
        quietTrackGo = new GameObject("M01QuietTrack");
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 p = pts[i];
            // Each sample points at the next one, and the last reuses the direction from the one
            // before.
            Vector3 dir = (i + 1 < pts.Count ? pts[i + 1] - p : p - pts[i - 1]);
            dir.y = 0; dir.Normalize();
            // The half-width wanders between 0.7 and 1.0 along the length, so the strip's edges
            // look worn rather than ruled.
            Vector3 side = new Vector3(-dir.z, 0, dir.x) * (0.85f + 0.15f * Mathf.Sin(i * 1.7f));
            Vector3 v0 = p + side, v1 = p - side;
            if (t != null)
            {
                // Each edge vertex sits 0.04 above the terrain so the strip does not flicker into
                // the ground.
                v0.y = t.SampleHeight(v0) + t.transform.position.y + 0.04f;
                v1.y = t.SampleHeight(v1) + t.transform.position.y + 0.04f;
            }
            verts.Add(v0); verts.Add(v1);
            if (i > 0)
            {
                int b0 = i * 2;
                // Two triangles join the previous left/right pair to the current pair.
                tris.AddRange(new[] { b0 - 2, b0, b0 - 1, b0 - 1, b0, b0 + 1 });
            }
        }
        var mesh = new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray() };
        mesh.RecalculateNormals();
        quietTrackGo.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = quietTrackGo.AddComponent<MeshRenderer>();
        var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        mat.SetColor("_BaseColor", new Color(0.36f, 0.28f, 0.19f));
        mat.SetFloat("_Smoothness", 0.05f);
        mr.sharedMaterial = mat;
        // Shadows are off, so the flat strip casts none.
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    void BuildBankPath()
    {
        // A dry track from the landing to Mainz, worn darker than the grass.
        if (!Roads.Worms || guideGo == null || guideGo.transform.Find("M01BankPath")) return;
        var pts = new List<Vector3>();
        pts.Add(Roads.Landing + new Vector3(-3.2f, 0, 0.6f));
        // Seven points in all: one beside the landing, then z 50, 58, 66, 74, 82 and 90, each 3.2
        // outside the river's west edge.
        for (float z = 50f; z <= 90f; z += 8f)
            pts.Add(new Vector3(Roads.RiverX(z) - Roads.RiverHalf - 3.2f, 0, z));
        var t = Terrain.activeTerrain;
        var verts = new List<Vector3>();
        var tris = new List<int>();
        var path = new GameObject("M01BankPath");
        path.transform.SetParent(guideGo.transform, false);
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 p = pts[i];
            Vector3 dir = (i + 1 < pts.Count ? pts[i + 1] - p : p - pts[i - 1]);
            dir.y = 0; dir.Normalize();
            // Slightly wider than the quiet track, with a half-width of 0.93 to 1.17.
            Vector3 side = new Vector3(-dir.z, 0, dir.x) * (1.05f + 0.12f * Mathf.Sin(i * 1.4f));
            Vector3 v0 = p + side, v1 = p - side;
            if (t != null)
            {
                v0.y = t.SampleHeight(v0) + t.transform.position.y + 0.04f;
                v1.y = t.SampleHeight(v1) + t.transform.position.y + 0.04f;
            }
            verts.Add(v0); verts.Add(v1);
            if (i > 0)
            {
                int b = i * 2;
                tris.AddRange(new[] { b - 2, b, b - 1, b - 1, b, b + 1 });
            }
        }
        var mesh = new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray() };
        mesh.RecalculateNormals();
        var mf = path.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        var mr = path.AddComponent<MeshRenderer>();
        var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        mat.SetColor("_BaseColor", new Color(0.36f, 0.28f, 0.19f));
        mat.SetFloat("_Smoothness", 0.05f);
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    void TryBoard()
    {
        // Boards at once, without the wait, when he is within BoardR of the landing or 7.5 of the
        // skiff.
        if (Boarded || Shamash == null || Boat == null) return;
        Vector3 sp = Shamash.transform.position;
        bool atLand = Planar(sp, Roads.Landing) < BoardR;
        bool atBoat = Planar(sp, Boat.transform.position) < 7.5f;
        if (atLand || atBoat) PutAboard(true);
    }

    void PutAboard(bool toast)
    {
        // Clears the sitting state and the wait so they do not carry over to the next time he is
        // on foot.
        Boarded = true;
        ShamashResting = false;
        boardInT = 0f;
        ShowBoardButton(false);
        if (Shamash != null)
        {
            Shamash.CmdStop();
            // He leaves the selection before being hidden, and the skiff is selected instead so
            // the player's commands go to it.
            if (Game.I.selection.Contains(Shamash))
            {
                Game.I.selection.Remove(Shamash);
                Shamash.SetSelected(false);
            }
            // Hidden rather than destroyed; his transform still feeds the save and Unboard.
            Shamash.gameObject.SetActive(false);
        }
        if (Boat != null)
        {
            if (Game.I != null) Game.I.Select(new[] { Boat }, false);
            FaceDownstream();
            FrameBoatDownstream();
        }
        ShowIdleRing(false);
        // Only a player or timer boarding shows the toast; a restore boards silently.
        if (toast) Game.I.Toast("Reb Chaim's skiff is loaned for the day.");
        Debug.Log("[M01] boarded");
    }

    void Unboard(Vector3 at)
    {
        // Puts him back on foot at `at`, stopped, and returns the skiff to its berth 3 units along
        // +x from the landing, snapped to the water surface.
        Boarded = false;
        if (Shamash != null)
        {
            Shamash.gameObject.SetActive(true);
            Shamash.WarpTo(at);
            Shamash.CmdStop();
        }
        if (Boat != null)
        {
            var mot = Boat.GetComponent<BoatMotor>();
            if (mot != null) mot.Stop();
            Boat.transform.position = BoatMotor.SnapWater(Roads.Landing + Vector3.right * 3f);
        }
    }

    // ---------------------------------------------------------------- success

    void OnWin(bool byBoat)
    {
        // Only from Play, so a second arrival or a debug call cannot pay twice. A 2-second hold
        // follows with the camera on the boat, on the Shamash, or on the landing if neither
        // exists.
        if (State != Phase.Play) return;
        State = Phase.SuccessHold;
        holdT = 2f;
        if (CameraRig.I != null)
            CameraRig.I.FocusOn(byBoat && Boat != null ? Boat.transform.position :
                (Shamash != null ? Shamash.transform.position : Roads.Landing));
        Debug.Log($"[M01] win by {(byBoat ? "boat" : "road")}, clock left {ClockLeft:0.0}");
    }

    void ShowSuccess()
    {
        // Leaving SuccessHold first means the rewards below are granted once.
        State = Phase.SuccessCard;
        PlayVo("vo_m01_success");
        int trustBefore = Kehillah.Trust;
        Kehillah.AddTrust(8);
        Game.I.Refund(new Cost(40, 0, 40, 80));
        // True only for a newly unlocked page, and only then does the card mention it.
        bool page = CodexData.Unlock("letters_rhine");
        if (page && CodexUI.I) CodexUI.I.MarkNew("letters_rhine");
        AudioManager.Stinger();
        if (HUD.I != null) HUD.I.ClearToast();
        HideQuest();
        ShowBoardButton(false);
        BuildCenterCard(out success, SuccessText,
            $"Trust +8  ·  80 Gold  ·  40 Food  ·  40 Wood" +
            (page ? "\nA new page in the Sefer: Letters of the Rhine." : ""),
            "Continue", () =>
            {
                if (success) Destroy(success.gameObject);
                success = null;
                BeginOutro();
            });
        // Writes stage 3 at once, so quitting during the card or the outro resumes as done. The
        // record holds no positions.
        PersistDonePrep();
        Debug.Log($"[M01] success rewards trust {trustBefore}->{Kehillah.Trust} page={page}");
    }

    void BeginOutro()
    {
        State = Phase.Outro;
        // The outro cinematic calls FinishSuccess when it ends.
        Cinematic.PlayM01Outro(FinishSuccess);
    }

    void FinishSuccess()
    {
        // The phase is still Outro here, so CleanupMissionUnits keeps the Shamash and removes only
        // the skiff.
        CleanupMissionUnits();
        ClearRobbers();
        PlayerPrefs.SetInt(KDone, 1);
        PlayerPrefs.Save();
        // Done is set before Persist, so the record saved is stage 3.
        State = Phase.Done;
        Persist();
        GameSpeed.Apply();
        Debug.Log("[M01] done");
    }

    void OnLate()
    {
        // Only from Play. Late stops Update, which halts the clock, the Shabbos checks and the
        // periodic save until Retry.
        if (State != Phase.Play) return;
        State = Phase.Late;
        PlayVo("vo_m01_late");
        Kehillah.AddTrust(-3);
        HideQuest();
        ShowRest(false);
        ShowBoardButton(false);
        if (HUD.I != null) HUD.I.ClearToast();
        ShowFail();
        Persist();
        Debug.Log($"[M01] late, trust now {Kehillah.Trust}");
    }

    public void Retry()
    {
        // Only from the late card. Every per-attempt flag, the clock and the robbers are reset,
        // and he is put back on foot by the hall.
        if (State != Phase.Late) return;
        HideFail();
        Retrying = true;
        ClockLeft = Duration;
        OneMinuteToast = NorthToast = HintShown = false;
        idleT = 0f;
        DepartBark = false;
        ClearRobbers();
        RoadRobbers = BoatRobbers = Slipped = BoatEncounter = ShamashResting = false;
        boardInT = 0;
        Unboard(HallPos() + new Vector3(2.4f, 0, 0.6f));
        PoseForIntro();
        // Offered lets Accept's guard pass, and Retrying makes Accept skip the intro and go
        // straight to BeginPlay, which moves him to the play spot.
        State = Phase.Offered;
        Accept();
    }

    // ---------------------------------------------------------------- cast lifecycle

    void CleanupMissionUnits()
    {
        // He is kept through the success phases or once the done flag is set. Otherwise, as when
        // ResetForRetry destroys the mission mid-play, he is removed; the skiff is removed in
        // every case.
        bool keepShamash = State == Phase.Outro || State == Phase.SuccessCard
                           || State == Phase.SuccessHold || State == Phase.Done
                           || PlayerPrefs.GetInt(KDone, 0) == 1;
        if (Shamash != null)
        {
            if (keepShamash)
            {
                // A Shamash still aboard reappears at his hidden transform's position.
                if (Boarded) Unboard(Shamash.transform.position);
            }
            else
            {
                if (Game.I != null) { Game.I.units.Remove(Shamash); Game.I.selection.Remove(Shamash); }
                if (Shamash) Destroy(Shamash.gameObject);
            }
            // The reference is dropped either way, so later ticks see no Shamash.
            Shamash = null;
        }
        if (Boat != null)
        {
            if (Game.I != null) { Game.I.units.Remove(Boat); Game.I.selection.Remove(Boat); }
            if (Boat) Destroy(Boat.gameObject);
            Boat = null;
        }
        ShowIdleRing(false);
    }

    // ---------------------------------------------------------------- UI

    void ShowOffer()
    {
        // Accepting goes through the same guarded Accept as autoAccept.
        BuildCenterCard(out offer, "The Letter to Mainz",
            "The Shamash will carry a letter to Mainz before Shabbos.", "Accept", Accept);
    }

    void HideOffer() { if (offer) Destroy(offer.gameObject); offer = null; }

    void ShowFail()
    {
        // The card's button calls Retry.
        BuildCenterCard(out fail, FailCardText, "The stores of the kehillah are unchanged.", "Retry", Retry);
    }

    void HideFail() { if (fail) Destroy(fail.gameObject); fail = null; }

    public void HideSuccess() { if (success) Destroy(success.gameObject); success = null; }

    void OnDestroy()
    {
        // Removes every overlay, robber and mission unit. The guide, as a child, goes with this
        // object, but the quiet track is not parented and is destroyed by hand.
        HideOffer();
        HideFail();
        HideSuccess();
        HideQuest();
        ShowRest(false);
        ShowIdleRing(false);
        ShowBoardButton(false);
        ClearRobbers();
        CleanupMissionUnits();
        if (quietTrackGo) Destroy(quietTrackGo);
        if (I == this) I = null;
    }

    void BuildCenterCard(out RectTransform root, string title, string body, string btn,
        System.Action on, bool primary = true)
    {
        // HUD.I must exist; it is used without a check.
        var hud = HUD.I;
        var box = new GameObject("M01Card");
        // Each card is its own overlay canvas at order 50, above the button and the rest plate,
        // and the caller destroys it through the returned root.
        box.transform.SetParent(transform, false);
        var canvas = box.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        var scaler = box.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1080, 1080);
        scaler.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        box.AddComponent<GraphicRaycaster>();

        var dim = hud.NewRt("Dim", box.transform);
        HUD.StretchRt(dim, 0, 0, 0, 0);
        // A half-black backdrop over the whole screen.
        dim.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.5f);

        var panel = hud.NewRt("Panel", box.transform);
        hud.MakeKitPlate(panel, "panel_task");
        hud.Corners(panel, 72f, 4f);
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(940, 620);
        var head = hud.MakeTextF(panel, title, 46, HUD.F.Title, TextAnchor.UpperCenter, HUD.Cream);
        HUD.StretchRt(head.rectTransform, 40, 0, 40, 50);
        head.textWrappingMode = TextWrappingModes.Normal;
        var b = hud.MakeTextF(panel, body, 32, HUD.F.Reg, TextAnchor.UpperCenter,
            new Color(0.95f, 0.9f, 0.8f));
        // Body insets leave 160 units at the bottom for the button row.
        HUD.StretchRt(b.rectTransform, 50, 80, 50, 160);

        var row = hud.NewRt("Row", panel);
        row.anchorMin = new Vector2(0, 0); row.anchorMax = new Vector2(1, 0);
        // The row spans the panel width minus 80 and is 140 tall, 30 up from the bottom edge.
        row.pivot = new Vector2(0.5f, 0); row.sizeDelta = new Vector2(-80, 140);
        row.anchoredPosition = new Vector2(0, 30);
        var rl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        rl.spacing = 18; rl.childForceExpandWidth = true; rl.childForceExpandHeight = true;
        hud.MakeBig(row, btn, null, on, primary);
        root = (RectTransform)box.transform;
    }

    // ---------------------------------------------------------------- quest card

    void ShowQuest()
    {
        // Built once; a second call while the card exists does nothing.
        if (card) return;
        var hud = HUD.I;
        card = hud.NewRt("M01Quest", hud.SafeRoot);
        cardImg = hud.MakeKitPlate(card, "panel_task");
        // The whole plate takes clicks, and the Button on it toggles between the full card and the
        // collapsed tab.
        cardImg.raycastTarget = true;
        hud.Corners(card, 62f, 4f);

        cardHead = hud.MakeTextF(card, "STORY  ·  THE LETTER TO MAINZ", 52f, HUD.F.Semi,
            TextAnchor.UpperLeft, HUD.Gold);
        HUD.StretchRt(cardHead.rectTransform, 36f, 0, 28f, 16);
        // The header stays at a fixed 52 without wrapping, while the clock line auto-sizes between
        // 36 and 52 to fit one line.
        cardHead.enableAutoSizing = false;
        cardHead.fontSize = 52;
        cardHead.textWrappingMode = TextWrappingModes.NoWrap;
        cardTitle = hud.MakeTextF(card, "Bring the letter to Mainz", 46f, HUD.F.Title,
            TextAnchor.UpperLeft, HUD.Cream);
        HUD.StretchRt(cardTitle.rectTransform, 36f, 0, 28f, 80);
        cardProg = hud.MakeTextF(card, "", 50f, HUD.F.Semi,
            TextAnchor.LowerLeft, HUD.Gold);
        HUD.StretchRt(cardProg.rectTransform, 36f, 36f, 28f, 0);
        cardProg.textWrappingMode = TextWrappingModes.NoWrap;
        cardProg.enableAutoSizing = true;
        cardProg.fontSizeMin = 36f;
        cardProg.fontSizeMax = 52f;

        var btn = card.gameObject.AddComponent<Button>();
        // No tint or scale feedback on click.
        btn.transition = Selectable.Transition.None;
        btn.onClick.AddListener(ToggleQuestCard);
        // Every new card starts expanded.
        questCollapsed = false;
        LayoutQuest();
        RefreshQuest();
    }

    void HideQuest()
    {
        if (card) Destroy(card.gameObject);
        card = null;
        // A hidden card also resets the collapse state, so the next ShowQuest starts full.
        questCollapsed = false;
        if (HUD.I != null) HUD.I.SetToastOffset(-218f);
    }

    /// <summary>
    /// Size of the collapsed tab; its width is also capped by the expanded width.
    /// </summary>
    public const float QuestTabW = 520f;
    public const float QuestTabH = 148f;
    bool questCollapsed;
    public bool QuestCollapsed => questCollapsed;
    public RectTransform QuestCard => card;

    public void ToggleQuestCard()
    {
        questCollapsed = !questCollapsed;
        LayoutQuest();
        Sfx.Play("sfx_click", 0.5f, 0.06f, 0.06f);
    }

    public const float QuestW = 1010f;
    public const float QuestWLand = 980f;
    public const float QuestH = 300f;

    /// <summary>
    /// Called every Play frame so the card follows rotation and resizing. In landscape the width is
    /// the screen width in reference units minus 180, clamped to 640..980: a 1920 screen at scale
    /// factor 1.5 gives 1280 - 180 = 1100, clamped to 980. Portrait uses 900.
    /// </summary>
    public void LayoutQuest()
    {
        if (!card) return;
        bool land = Screen.width > Screen.height;
        // The title is hidden when collapsed, leaving the header and the clock.
        if (cardTitle) cardTitle.gameObject.SetActive(!questCollapsed);
        if (land)
        {
            float scale = 1f;
            var can = card.GetComponentInParent<Canvas>();
            if (can) scale = can.scaleFactor;
            float refW = Mathf.Clamp(Screen.width / Mathf.Max(0.01f, scale) - 8f - 172f, 640f,
                QuestWLand);
            card.sizeDelta = new Vector2(refW, QuestH);
        }
        else
            card.sizeDelta = new Vector2(Mathf.Min(QuestW, 900f), QuestH);
        // Collapsed, the card shrinks to 148 tall and at most 520 wide.
        if (questCollapsed)
        {
            float w = land ? Mathf.Min(QuestTabW, card.sizeDelta.x) : Mathf.Min(QuestTabW, 900f);
            card.sizeDelta = new Vector2(w, QuestTabH);
        }
    }

    public TMP_Text ClockText => cardProg;

    void RefreshQuest()
    {
        if (!cardProg) return;
        // Rounds up, so the display shows 0:00 only when no time is left. A clock of 61.2 becomes
        // 62 seconds, shown as 1:02.
        int s = Mathf.CeilToInt(Mathf.Max(0, ClockLeft));
        int m = s / 60;
        string time = $"{m}:{s % 60:00}";
        cardProg.text = $"The letter must arrive before Shabbos · {time} left";
    }

    // ---------------------------------------------------------------- overlays

    bool restShown;

    void ShowRest(bool on)
    {
        // Records the request even when the plate already exists.
        restShown = on;
        if (!on)
        {
            if (restPlate) Destroy(restPlate.gameObject);
            restPlate = null;
            return;
        }
        // Built only once while shown; its canvas sits at order 48, under the centre cards.
        if (restPlate) return;
        var hud = HUD.I;
        var box = new GameObject("M01Rest");
        box.transform.SetParent(transform, false);
        var canvas = box.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 48;
        var scaler = box.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1080, 1080);
        scaler.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        restPlate = hud.NewRt("Plate", box.transform);
        restPlate.anchorMin = restPlate.anchorMax = new Vector2(0.5f, 1f);
        restPlate.pivot = new Vector2(0.5f, 1f);
        restPlate.sizeDelta = new Vector2(820, 110);
        // A dark band 820 by 110, hung 40 units below the top edge.
        restPlate.anchoredPosition = new Vector2(0f, -40f);
        restPlate.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.04f, 0.02f, 0.82f);
        restText = hud.MakeTextF(restPlate, "The town is at rest.", 40, HUD.F.Title,
            TextAnchor.MiddleCenter, HUD.Cream);
        HUD.StretchRt(restText.rectTransform, 16, 10, 16, 10);
    }

    void ShowIdleRing(bool on)
    {
        // With no change requested, the existing ring only follows his visibility, so it hides
        // while he is hidden aboard.
        if (on == IdleRingOn && ring)
        {
            if (on && ring && Shamash) ring.SetActive(Shamash.gameObject.activeInHierarchy);
            return;
        }
        IdleRingOn = on;
        if (!on)
        {
            if (ring) Destroy(ring);
            ring = null;
            return;
        }
        // Without a Shamash or a Game no ring is made, though IdleRingOn is already set.
        if (Shamash == null || Game.I == null) return;
        // Parented to his transform so it follows him as he walks.
        ring = Fx.MakeRing(Shamash.transform, 1.5f, new Color(1.7f, 1.25f, 0.35f, 1f), Game.I.ringMaterial);
        if (ring != null)
        {
            ring.name = "ShamashRing";
            ring.SetActive(true);
        }
    }

    void PlayVo(string stem)
    {
        // Shares one AudioSource with the barks, so a new line cuts off the one playing.
        var clip = Cinematic.LoadNamedVo(stem);
        {
            if (vo == null) vo = gameObject.AddComponent<AudioSource>();
            vo.clip = clip;
            // Voice volume gets a 1.1 boost clamped to 1, and muting silences it.
            // ignoreListenerPause keeps it audible through an AudioListener pause.
            vo.volume = Sfx.Muted ? 0f : Mathf.Clamp01(Sfx.Voices * 1.1f);
            vo.ignoreListenerPause = true;
            vo.spatialBlend = 0;
            vo.priority = 0;
            if (clip != null)
            {
                // Clip data that is not loaded yet is requested before Play.
                if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                vo.Play();
                Debug.Log($"[VO] play {clip.name} ({clip.loadState})");
            }
        }
    }

    // One stage bark: the Shamash's own voice at a moment he is in trouble.
    void PlayBark(string stem)
    {
        var clip = Cinematic.LoadNamedVo(stem);
        if (clip == null) return;  // barks are garnish, never a reason to stop the world
        // Same source and settings as PlayVo, so a bark also interrupts any VO.
        if (vo == null) vo = gameObject.AddComponent<AudioSource>();
        vo.clip = clip;
        vo.volume = Sfx.Muted ? 0f : Mathf.Clamp01(Sfx.Voices * 1.1f);
        vo.ignoreListenerPause = true;
        vo.spatialBlend = 0;
        vo.priority = 0;
        if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        vo.Play();
        Debug.Log($"[VO] bark {clip.name} ({clip.loadState})");
    }

    public static bool AllSubtitlesShort(out string longOne)
    {
        // Finds the first line over 60 characters, skipping nulls. It returns false with that
        // line, or true with null when every line fits.
        longOne = AllLines.FirstOrDefault(s => s != null && s.Length > 60);
        return longOne == null;
    }

    // ---------------------------------------------------------------- debug

    public void DebugExpire()
    {
        // Only during Play; it runs the late path at once.
        if (State != Phase.Play) return;
        ClockLeft = 0f;
        OnLate();
    }

    public void DebugSetLeft(float s)
    {
        // Negative values clamp to 0. A 0 does not end the mission here; the next TickPlay runs
        // OnLate.
        ClockLeft = Mathf.Max(0f, s);
    }

    public void DebugWin(bool byBoat = false)
    {
        // Same guard as a real arrival, so it pays once and only during Play.
        if (State != Phase.Play) return;
        OnWin(byBoat);
    }

    // ---------------------------------------------------------------- helpers

    void PlaceShamashForPlay()
    {
        // On foot only; a Shamash already aboard stays put.
        if (Shamash == null || Boarded) return;
        // Away from the Beis HaMedrash foundation.
        Vector3 at = HallPos() + new Vector3(-5.2f, 0, -3.2f);
        Shamash.WarpTo(at);
        // Yaw 0 faces +z.
        Shamash.transform.rotation = Quaternion.Euler(0, 0, 0);
        Shamash.CmdStop();
    }

    // ---------------------------------------------------------------- camera / select

    public void FrameShamashAndPath()
    {
        // Selects him and snaps the camera 2.5 along +x and 11 along +z from him, with 52 as the
        // same distance argument FrameBoatDownstream passes.
        if (Shamash == null || Boarded) return;
        if (Game.I != null) Game.I.Select(new[] { Shamash }, false);
        if (CameraRig.I == null) return;
        Vector3 at = Shamash.transform.position;
        CameraRig.I.SnapTo(at + new Vector3(2.5f, 0, 11f), 52f);
    }

    void Persist()
    {
        // Without a Game nothing is written.
        if (Game.I == null) return;
        TownSave.WriteM01(M01Rec());
        TownSave.Save(2);
    }

    void PersistDonePrep()
    {
        // A bare done record: stage 3, the clock and the retry flag, with no positions.
        var t = new TownSave.Town { m01 = 3, m01Left = ClockLeft, m01Retry = Retrying ? 1 : 0 };
        TownSave.WriteM01(t);
        TownSave.Save(2);
    }

    TownSave.Town M01Rec()
    {
        var t = new TownSave.Town();
        // SuccessHold still saves as 2, so a reload during the 2-second hold resumes into Play.
        bool done = State == Phase.Done || State == Phase.SuccessCard || State == Phase.Outro;
        t.m01 = done ? 3 : (State == Phase.Offered ? 1 : (State == Phase.None ? 0 : 2));
        t.m01Left = ClockLeft;
        t.m01Retry = Retrying ? 1 : 0;
        t.m01Boarded = Boarded ? 1 : 0;
        // Route 1 means aboard, 2 means on foot after his first move this attempt, and 0 covers
        // everything else.
        t.m01Route = Boarded ? 1 : (State == Phase.Play && DepartBark ? 2 : 0);
        // Positions are written even while he is hidden aboard, from his last transform.
        if (Shamash != null)
        {
            var sp = Shamash.transform.position;
            t.m01Sx = sp.x; t.m01Sy = sp.y; t.m01Sz = sp.z;
        }
        if (Boat != null)
        {
            var bp = Boat.transform.position;
            t.m01Bx = bp.x; t.m01By = bp.y; t.m01Bz = bp.z;
        }
        return t;
    }

    /// <summary>
    /// Saves when the app is sent to the background, and again on quit, but only while the mission
    /// is active.
    /// </summary>
    void OnApplicationPause(bool p) { if (p && Active) Persist(); }
    void OnApplicationQuit() { if (Active) Persist(); }

    // ---------------------------------------------------------------- targeting + camera

    static float Planar(Vector3 a, Vector3 b)
    {
        // Parameters are copies, so flattening y here leaves the caller's vectors untouched.
        a.y = b.y = 0; return Vector3.Distance(a, b);
    }

    // Delivery counts only once he is on the waters off Mainz.
    public static bool ReachedMainz(Vector3 p) =>
        Roads.InWater(p) && (p.z >= BoatExitZ || Planar(p, MainzDock) < 10f);

    // The Mainz bank: out of the water, on the west side of the channel, and far enough north
    // or near the road exit.
    public static bool ReachedMainzByLand(Vector3 p) =>
        !Roads.InWater(p)
        && p.x < Roads.RiverX(p.z) - Roads.RiverHalf + 1.8f
        && (p.z >= BoatExitZ || Planar(p, RoadExitPoint) < 10f);

    // Where the skiff is commanded to steer: the river centre at the given depth, clamped
    // inside the map.
    public static Vector3 BoatTarget(Vector3 p)
    {
        // Targets stay 6 units inside the map's z bounds, or within ±94 without a Game. A press at
        // z 120 on a map whose max is 100 steers to z 94 at the river centre.
        float lo = Game.I != null ? Game.I.mapMin.y + 6f : -94f;
        float hi = Game.I != null ? Game.I.mapMax.y - 6f : 94f;
        float tz = Mathf.Clamp(p.z, lo, hi);
        return BoatMotor.SnapWater(new Vector3(Roads.RiverX(tz), 0, tz));
    }

    // A press aboard steers the skiff, never the Shamash: the ground point under the press
    // becomes a mid-river target at that depth.
    public static void SteerBoatFromScreen(Vector2 screen)
    {
        // Only while aboard with a living skiff; a press that hits no ground does nothing.
        if (I == null || !I.Boarded || I.Boat == null || I.Boat.dead) return;
        var g = CameraRig.I != null ? CameraRig.I.GroundAtScreen(screen) : null;
        if (g == null) return;
        I.Boat.CmdMove(BoatTarget(g.Value));
    }

    public void FaceDownstream()
    {
        // Yaw 0 points the hull along +z.
        if (Boat == null) return;
        // This asset faces north (+z) while RhineCurrent carries northward.
        Boat.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
    }

    // Camera on the ride looks ahead along the current; the further Mainz still lies, the
    // further the camera pulls back, within per-orientation bounds.
    public void FrameBoatDownstream()
    {
        // In landscape with the boat at z 40, focus is min(62, 86) = 62 and the dynamic distance
        // is max(48, 56 / 0.56 = 100) = 100, capped to 68. In portrait at z 60, focus is 78 and
        // the distance is max(32, 25.8) = 32, under the cap of 38.
        if (Boat == null || CameraRig.I == null) return;
        Vector3 bp = Boat.transform.position;
        bool phone = Screen.height > Screen.width;
        float lookAhead = phone ? 18f : 22f;
        float focusZ = Mathf.Min(bp.z + lookAhead, RoadExitZ);
        float alongPerDist = phone ? 1.55f : 0.56f;
        float farZ = 118f;
        float dynDist = Mathf.Max(phone ? 32f : 48f, (farZ - focusZ) / Mathf.Max(0.2f, alongPerDist));
        float dist = Mathf.Min(phone ? 38f : 68f, dynDist);
        CameraRig.I.SnapTo(new Vector3(Roads.RiverX(focusZ), 0, focusZ), dist);
        Debug.Log($"[M01] frame downstream boat={bp.z:0.0} focus={focusZ:0.0} dist={dist:0.0} port={phone}");
    }

    /// <summary>
    /// True once this instance has built its river guide.
    /// </summary>
    public static bool GuideReady => I != null && I.guideGo != null;

    public void EnsureRiverGuide()
    {
        // Built once per instance. guideGo must exist before BuildBankPath, which checks for it,
        // and the current component goes on last.
        if (guideGo != null) return;
        guideGo = new GameObject("M01RiverGuide");
        // Parented to this object, so destroying the mission removes the dock, the skyline, the
        // sign, the bank path and the current with it.
        guideGo.transform.SetParent(transform, false);
        SetRiverFlowNorth();
        RevealRiverNorth();
        BuildMainzDock();
        BuildMainzSkyline();
        BuildLandingSign();
        BuildBankPath();
        guideGo.AddComponent<RhineCurrent>();
    }

    static void SetRiverFlowNorth()
    {
        var river = GameObject.Find("River");
        if (river == null) return;
        var renderer = river.GetComponent<Renderer>();
        if (renderer == null) return;
        // Renderer.material gives the river its own material instance before the flow vector is
        // set.
        renderer.material.SetVector("_Flow", new Vector4(0.04f, 1f, 0.14f, 0.2f));
    }

    /// <summary>
    /// Keeps six spots along the river centre (z 36 to 96, every 12) and six along the bank path (z
    /// 42 to 92, every 10) clear of fog, plus the dock, the landing and the road exit.
    /// </summary>
    static void RevealRiverNorth()
    {
        if (Fog.I == null) return;
        for (float z = 36f; z <= 96f; z += 12f)
        {
            Fog.I.KeepRevealed(new Vector3(Roads.RiverX(z), 0, z), 16f);
        }
        for (float z = 42f; z <= 92f; z += 10f)
        {
            Fog.I.KeepRevealed(new Vector3(Roads.RiverX(z) - Roads.RiverHalf - 3.2f, 0, z), 14f);
        }
        Fog.I.KeepRevealed(MainzDock, 18f);
        Fog.I.KeepRevealed(Roads.Landing, 14f);
        Fog.I.KeepRevealed(RoadExitPoint, 16f);
    }

    void BuildMainzDock()
    {
        var dock = new GameObject("MainzDock");
        dock.transform.SetParent(guideGo.transform, false);
        Vector3 p = MainzDock;
        Game.GroundY(p);
        // The pier deck sits just above the water surface, and its three posts sit 0.4 below it.
        float water = BoatMotor.WaterHeight + 0.12f;
        var pier = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pier.name = "Pier";
        pier.transform.SetParent(dock.transform, false);
        pier.transform.position = new Vector3(p.x + 2.4f, water + 0.12f, p.z);
        pier.transform.localScale = new Vector3(6.2f, 0.22f, 1.7f);
        NoCollider(pier);
        Paint(pier, new Color(0.42f, 0.30f, 0.18f));
        for (int i = 0; i < 3; i++)
        {
            var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            post.name = "Post";
            post.transform.SetParent(dock.transform, false);
            // Posts stand 2 units apart along x, with the middle one offset to +z and the outer
            // two to -z.
            float x = p.x + 0.4f + i * 2f;
            post.transform.position = new Vector3(x, water - 0.4f, p.z + (i == 1 ? 0.7f : -0.7f));
            post.transform.localScale = new Vector3(0.22f, 0.7f, 0.22f);
            NoCollider(post);
            Paint(post, new Color(0.32f, 0.22f, 0.13f));
        }
        dock.transform.position = new Vector3(0f, 0f, 0f);
    }

    /// <summary>
    /// Four collider-free boxes stand beside the dock on the -x side, set on the ground by half
    /// their height, turned -8, 0, 8 and 16 degrees, with alternating wall colours.
    /// </summary>
    void BuildMainzSkyline()
    {
        var sky = new GameObject("MainzSkyline");
        sky.transform.SetParent(guideGo.transform, false);
        Vector3[] lots =
        {
            new Vector3(-3.5f, 0, -2.2f), new Vector3(-6.2f, 0, 1.4f),
            new Vector3(-9f, 0, -0.6f), new Vector3(-5f, 0, 4f)
        };
        Vector3[] dims =
        {
            new Vector3(3.2f, 3.4f, 4f), new Vector3(2.6f, 2.8f, 3.2f),
            new Vector3(3.6f, 3f, 2.8f), new Vector3(2.4f, 2.6f, 2.6f)
        };
        Vector3 d = MainzDock;
        for (int i = 0; i < lots.Length; i++)
        {
            Vector3 p = d + lots[i];
            float g = Game.GroundY(p);
            var house = GameObject.CreatePrimitive(PrimitiveType.Cube);
            house.name = "House";
            house.transform.SetParent(sky.transform, false);
            house.transform.position = new Vector3(p.x, g + dims[i].y * 0.5f, p.z);
            house.transform.localScale = dims[i];
            house.transform.rotation = Quaternion.Euler(0, 8f * (i - 1), 0);
            NoCollider(house);
            Paint(house, i % 2 == 0 ? new Color(0.62f, 0.55f, 0.42f) : new Color(0.55f, 0.48f, 0.36f));
            var roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
            roof.name = "Roof";
            roof.transform.SetParent(house.transform, false);
            // In the house's local space the roof sits just above the unit cube's top face,
            // slightly wider than the walls.
            roof.transform.localPosition = new Vector3(0f, 0.55f, 0f);
            roof.transform.localScale = new Vector3(1.08f, 0.22f, 1.08f);
            roof.transform.localRotation = Quaternion.Euler(0, 0, 0);
            NoCollider(roof);
            Paint(roof, new Color(0.28f, 0.18f, 0.12f));
        }
    }

    /// <summary>
    /// A signpost 2.2 units toward -x and 1.2 toward +z from the landing, with a board at 2.05
    /// height, a pointer reaching along +z and a world-space label.
    /// </summary>
    void BuildLandingSign()
    {
        Vector3 land = Roads.Landing;
        float g = Game.GroundY(land + new Vector3(-2.2f, 0, 1.2f));
        var sign = new GameObject("MainzSign");
        sign.transform.SetParent(guideGo.transform, false);
        Vector3 basePos = new Vector3(land.x - 2.2f, g, land.z + 1.2f);
        var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        post.name = "Post";
        post.transform.SetParent(sign.transform, false);
        post.transform.position = basePos + Vector3.up * 1.1f;
        post.transform.localScale = new Vector3(0.16f, 1.1f, 0.16f);
        NoCollider(post);
        Paint(post, new Color(0.32f, 0.22f, 0.13f));
        var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
        board.name = "Board";
        board.transform.SetParent(sign.transform, false);
        board.transform.position = basePos + new Vector3(0, 2.05f, 0.15f);
        board.transform.localScale = new Vector3(1.7f, 0.7f, 0.08f);
        board.transform.rotation = Quaternion.Euler(0, 0, 0);
        NoCollider(board);
        Paint(board, new Color(0.4f, 0.28f, 0.15f));
        var pointer = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pointer.name = "Pointer";
        pointer.transform.SetParent(sign.transform, false);
        pointer.transform.position = basePos + new Vector3(0, 2.05f, 0.55f);
        pointer.transform.localScale = new Vector3(0.35f, 0.16f, 0.7f);
        NoCollider(pointer);
        Paint(pointer, new Color(0.4f, 0.28f, 0.15f));
        var labelGo = new GameObject("Label");
        labelGo.transform.SetParent(sign.transform, false);
        labelGo.transform.position = basePos + new Vector3(0, 2.05f, 0.2f);
        labelGo.transform.rotation = Quaternion.Euler(0, 180, 0);
        var t = labelGo.AddComponent<TMPro.TextMeshPro>();
        t.text = "Mainz";
        t.fontSize = 3.2f;
        t.alignment = TMPro.TextAlignmentOptions.Center;
        t.color = new Color(0.93f, 0.84f, 0.62f);
        t.fontStyle = TMPro.FontStyles.Bold;
        t.rectTransform.sizeDelta = new Vector2(1.6f, 0.6f);
        // Sort order 2 draws the label over the board it sits on.
        t.sortingOrder = 2;
    }

    static void NoCollider(GameObject go)
    {
        // Removes the primitive's collider so the prop cannot block units or pointer hits.
        var c = go.GetComponent<Collider>();
        if (c) Destroy(c);
    }

    static void Paint(GameObject go, Color col)
    {
        // Falls back to a copy of the existing material if the URP Lit shader cannot be found, and
        // does nothing if neither is available; shadows are turned off either way.
        var r = go.GetComponent<Renderer>();
        if (r == null) return;
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        Material m = shader != null ? new Material(shader)
            : (r.sharedMaterial != null ? new Material(r.sharedMaterial) : null);
        if (m == null) return;
        m.SetColor("_BaseColor", col);
        m.SetFloat("_Smoothness", 0.08f);
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
}
