/*
 * Runs a scripted first-session tour as an ordered array of steps. Each step has a caption, a
 * target supplier, a completion test and an optional entry action. TryStart spawns the component,
 * and Start builds the overlay, holds back raids, defines the steps and enters the first one. Each
 * Update polls the current step's completion test and advances when it passes; after five seconds
 * in a step, Point places a bouncing arrow and a pulsing ring on its target. Finish runs after the
 * last step or on Skip: it stores completion in PlayerPrefs, releases raids and destroys the
 * overlay and the component.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// First-session guided tour. A scripted path through the core loop:
// select a villager, gather, build a house, send the scout, train a man, fight a raid.
// Completed once (PlayerPrefs), or anytime with the -tut launch flag.
public class Tutorial : MonoBehaviour
{
    /// <summary>
    /// Set in Start. Active and BlocksGarrison read the tour through it, and Unity's bool check on
    /// a destroyed component makes Active false.
    /// </summary>
    public static Tutorial I;
    /// <summary>
    /// Stores 1 once the tour finishes or is skipped. TryStart then skips the tour unless -tut is
    /// passed, and Reset deletes the key.
    /// </summary>
    const string Key = "shum_tut_done";
    class Step
    {
        public string text;
        /// <summary>
        /// Polled every frame once the step is five seconds old; null hides the pointer.
        /// </summary>
        public Func<object> target; // Unit / Building / ResourceNode / Vector3 / UI RectTransform
        public Func<bool> done;
        /// <summary>
        /// Runs once in Go when the step becomes current, before its done test is first polled.
        /// </summary>
        public Action enter;
    }
    Step[] steps;
    /// <summary>
    /// Stays -1 until Go(0) and becomes steps.Length on finish; both values make Active false.
    /// </summary>
    int step = -1;
    /// <summary>
    /// Seconds since the current step was entered. It gates the pointer and the timed done tests.
    /// </summary>
    float stepTime;
    RectTransform panel, arrow, ring;
    TMP_Text label, counter;
    Image arrowImg, ringImg;
    /// <summary>
    /// Current vertical offset of the panel, eased toward a target each frame in Point.
    /// </summary>
    float panelY = -244f;
    int housesAtStart;
    int villagersAtStart;
    /// <summary>
    /// Set when the raid step is entered, so Finish doesn't schedule a second raid.
    /// </summary>
    bool raidReleased;
    /// <summary>
    /// Cached so the build spot is searched only once and the arrow holds still.
    /// </summary>
    Vector3? housePt;
    static readonly Color Cream = HUD.Cream, Gold = HUD.Gold;
    public int StepIndex => step;
    public int StepCount => steps.Length;
    public static bool Active => I && I.step >= 0 && I.step < I.steps.Length;

    // Steps during which garrisoning units inside the Town Center is blocked.
    public static bool BlocksGarrison => Active &&
        (I.steps[I.step].text.Contains("Town Center") ||
         I.steps[I.step].text.Contains("Villager to train"));

    /// <summary>
    /// Clears the completion flag so TryStart will run the tour again.
    /// </summary>
    public static void Reset()
    {
        PlayerPrefs.DeleteKey(Key);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// With only -shot, no tour; -tut forces it even after completion. Game.I and HUD.I must exist,
    /// because BuildUI and the steps use them.
    /// </summary>
    public static void TryStart()
    {
        var args = Environment.GetCommandLineArgs();
        bool forced = Array.IndexOf(args, "-tut") >= 0;
        bool shot = Array.IndexOf(args, "-shot") >= 0;
        if (shot && !forced) return;
        if (!forced && PlayerPrefs.GetInt(Key, 0) == 1) return;
        if (!Game.I || !HUD.I) return;
        new GameObject("Tutorial").AddComponent<Tutorial>();
    }

    Game G => Game.I;

    /// <summary>
    /// Picks the living, ungarrisoned player villager nearest the camera rig, or null if there is
    /// none.
    /// </summary>
    Unit FirstVillager() => G.units.Where(u => u.team == Team.Player && u.kind == UnitKind.Villager
            && !u.dead && !u.inside)
        .OrderBy(u => (u.transform.position - CameraRig.I.transform.position).sqrMagnitude).FirstOrDefault();
    Unit Scout() => G.units.FirstOrDefault(u => u.team == Team.Player && u.kind == UnitKind.Scout && !u.dead);
    Building TC() => G.buildings.FirstOrDefault(b => b.team == Team.Player && b.kind == BuildKind.TownCenter && !b.dead);
    bool VillagerSelected => G.selection.Any(u => u.kind == UnitKind.Villager);
    /// <summary>
    /// Points at t only once a villager is selected; otherwise it points back at a villager to
    /// select.
    /// </summary>
    object SelVillagerOr(object t) => VillagerSelected ? t : FirstVillager();

    void Start()
    {
        I = this;
        // Released on the raid step or in Finish.
        RaidDirector.hold = true;       // no raid until the tour reaches it
        villagersAtStart = -1;
        BuildUI();
        // Each target falls back to the earliest missing prerequisite; with the build menu closed,
        // it points at Build or at a villager. Training counts as done once the queue is
        // non-empty. The raid step's 20-second minimum is longer than the 18 passed to StartIn, so
        // the no-enemies check waits at least that long.
        steps = new[]
        {
            new Step { text = "Welcome to Speyer, 1084.\nTap a villager to select him.",
                target = () => FirstVillager(),
                done = () => VillagerSelected },
            new Step { text = "Now tap a tree.\nHe will cut wood and bring it home.",
                target = () => SelVillagerOr(NearestTree()),
                done = () => G.units.Any(u => u.team == Team.Player && u.kind == UnitKind.Villager
                    && u.state == Unit.State.Gather && u.gatherNode && u.gatherNode.type == Res.Wood) },
            new Step { text = "Wood is coming in. Let's build a house.\nTap a villager, then tap Build.",
                target = () => VillagerSelected ? HUD.I.FindButton("Build") : (object)FirstVillager(),
                done = () => HUD.I.BuildMenuOpen || G.placing != null },
            new Step { text = "Pick the House.",
                target = () => HUD.I.BuildMenuOpen ? HUD.I.FindButton("House")
                    : (VillagerSelected ? HUD.I.FindButton("Build") : (object)FirstVillager()),
                done = () => G.placing == BuildKind.House },
            new Step { text = "Tap open ground to place it.\nGreen fits, red is blocked.",
                target = () => G.placing == BuildKind.House ? (object)HousePoint()
                    : (VillagerSelected ? (HUD.I.BuildMenuOpen ? HUD.I.FindButton("House")
                        : HUD.I.FindButton("Build")) : (object)FirstVillager()),
                enter = () => housesAtStart = CountHouses(),
                done = () => CountHouses() > housesAtStart },
            new Step { text = "Now tap your scout on horseback.",
                target = () => Scout(),
                done = () => G.selection.Any(u => u.kind == UnitKind.Scout) },
            new Step { text = "Tap Explore.\nHe rides out and lifts the fog.",
                target = () => G.selection.Any(u => u.kind == UnitKind.Scout) ? HUD.I.FindButton("Explore") : (object)Scout(),
                done = () => Scout() && Scout().state == Unit.State.Explore },
            new Step { text = "Tap the Town Center.",
                target = () => TC(),
                done = () => G.selectedBuilding && G.selectedBuilding.kind == BuildKind.TownCenter },
            new Step { text = "Tap Villager to train a new man.",
                target = () => (G.selectedBuilding && G.selectedBuilding.kind == BuildKind.TownCenter) ? HUD.I.FindButton("Villager") : (object)TC(),
                enter = () => villagersAtStart = CountVillagers(),
                done = () => (TC() && TC().queue.Count > 0) || CountVillagers() > villagersAtStart },
            new Step { text = "A raid is coming! When raiders appear,\nselect your men, then tap a raider to fight.",
                target = () => FirstRaider() ? (object)FirstRaider() : (object)TC(),
                enter = () => { RaidDirector.hold = false; RaidDirector.I.StartIn(18f); raidReleased = true; },
                done = () => raidReleased && stepTime > 20f
                    && !G.units.Any(u => u.team == Team.Enemy && !u.dead) },
            new Step { text = "Speyer holds! You know the way now.\nGather, build, train and defend.",
                target = () => null, done = () => stepTime > 5f },
        };
        // Starts the tour at the first step.
        Go(0);
    }

    int CountHouses() => G.buildings.Count(b => b.team == Team.Player && b.kind == BuildKind.House && !b.dead);
    int CountVillagers() => G.units.Count(u => u.team == Team.Player && u.kind == UnitKind.Villager && !u.dead);
    /// <summary>
    /// Only raiders visible to the player count; the one nearest the world origin is chosen.
    /// </summary>
    Unit FirstRaider() => G.units.Where(u => u.team == Team.Enemy && !u.dead && u.visibleToPlayer)
        .OrderBy(u => u.transform.position.sqrMagnitude).FirstOrDefault();

    ResourceNode NearestTree()
    {
        // Prefers a selected villager and falls back to the one nearest the camera.
        var v = G.selection.FirstOrDefault(u => u.kind == UnitKind.Villager) ?? FirstVillager();
        // Searches for wood within 80 units; with no villager at all, there is no target.
        return v ? G.NearestNode(v.transform.position, Res.Wood, 80f) : null;
    }

    Vector3 HousePoint()
    {
        // Searches around the fixed anchor point once, then reuses the result.
        housePt ??= G.FindBuildSpot(BuildKind.House, new Vector3(-5, 0, -20));
        return housePt.Value;
    }

    void Go(int i)
    {
        step = i;
        stepTime = 0f;
        // An index past the end finishes the tour instead of entering a step.
        if (step >= steps.Length) { Finish(); return; }
        // Runs first so baselines such as housesAtStart are taken the moment the step begins.
        steps[step].enter?.Invoke();
        label.text = steps[step].text;
        // Entering index 0 of the 11 steps shows "1/11".
        counter.text = (step + 1) + "/" + steps.Length;
        Sfx.Play("sfx_click", 0.5f, 0.06f, 0.06f);
    }

    void Finish()
    {
        // Saved at once so a crash after the tour still counts as completion.
        PlayerPrefs.SetInt(Key, 1);
        PlayerPrefs.Save();
        RaidDirector.hold = false;
        // A skip before the raid step still schedules a raid, 90 seconds out.
        if (!raidReleased) RaidDirector.I.StartIn(90f);
        // Puts the toast back where Update had moved it.
        HUD.I.SetToastOffset(-210f);
        Destroy(panel.gameObject);
        Destroy(arrow.gameObject);
        Destroy(ring.gameObject);
        Destroy(gameObject);
    }

    /// <summary>
    /// Moves step past the end before Finish so Active turns false right away.
    /// </summary>
    public void Skip() { step = steps.Length; Finish(); }

    void Update()
    {
        if (!Active) return;
        stepTime += Time.deltaTime;
        var s = steps[step];
        // Go may have called Finish, so Active is checked again; s then switches to the new step
        // so this frame points at its target.
        if (s.done()) { Go(step + 1); if (!Active) return; s = steps[step]; }
        // sit clear of the contextual tap hint / bottom HUD, and of the selection learn card which
        // floats above a selected unit - keep the tutorial panel in the sky
        bool portrait = Screen.height > Screen.width;
        // Set every frame so a rotated screen picks up the matching offset.
        HUD.I.SetToastOffset(portrait ? -520f : -470f);
        // Passing null for the first five seconds hides the arrow and ring, giving the player time
        // to read.
        Point(stepTime > 5f ? s.target() : null);
    }

    void Point(object t)
    {
        Vector2? screen = null;
        float size = 70f;
        var safe = HUD.I.SafeRoot;
        // Converts between screen pixels and the safe root's anchored units.
        float scale = safe.lossyScale.x;          // screen px = anchored px * this
        // Corners 0 and 2 are bottom-left and top-right. A 200 by 100 pixel button at scale 2
        // gives size 200 * 0.62 / 2 = 62.
        if (t is RectTransform r && r)
        {
            var c = new Vector3[4];
            r.GetWorldCorners(c);
            screen = (c[0] + c[2]) * 0.5f;
            size = Mathf.Max(c[2].x - c[0].x, c[2].y - c[0].y) * 0.62f / scale;
        }
        else
        {
            // The "when" guards use Unity's bool check, so destroyed objects yield null; each kind
            // is raised to roughly its visible centre.
            Vector3? w = t switch
            {
                Unit u when u => u.transform.position + Vector3.up * u.height * 0.5f,
                Building b when b => b.transform.position + Vector3.up * 3f,
                ResourceNode n when n => n.transform.position + Vector3.up * 2f,
                Vector3 v => v,
                _ => null,
            };
            if (w.HasValue)
            {
                var sp = Camera.main.WorldToScreenPoint(w.Value);
                // A point behind the camera has z <= 0 and gets no pointer.
                if (sp.z > 0)
                {
                    // snap the view to the target so the player can actually see what to tap
                    if (sp.x < 0 || sp.x > Screen.width || sp.y < 0 || sp.y > Screen.height)
                        CameraRig.I.FocusOn(w.Value.WithY(0f));
                    screen = sp;
                    // Larger rings for buildings and ground spots than for units or trees.
                    size = t is Building ? 150f : (t is Vector3 ? 110f : 80f);
                }
            }
        }
        bool hasTarget = screen != null;
        arrow.gameObject.SetActive(hasTarget);
        ring.gameObject.SetActive(hasTarget);

        // Targets above 42% of screen height push the panel toward the bottom. A 1920-unit safe
        // rect and a 210-unit panel give -(1920 - 250 - 210) = -1460.
        float wanted = hasTarget && screen.Value.y > Screen.height * 0.42f ? -(safe.rect.height - 250f - panel.sizeDelta.y) : -244f;
        // Exponential easing that is independent of frame rate; unscaled time keeps it moving
        // while the game is paused.
        panelY = Mathf.Lerp(panelY, wanted, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 10f));
        panel.anchoredPosition = new Vector2(0f, panelY);

        if (!hasTarget) return;
        // Offsets the screen point from the safe root's position, then divides by scale to get
        // anchored units.
        Vector2 p = (screen.Value - (Vector2)safe.position) / scale;
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
        ring.anchoredPosition = p;
        // Diameter is twice size and swells by up to 12% as pulse goes from 0 to 1.
        ring.sizeDelta = Vector2.one * size * 2f * (1f + 0.12f * pulse);
        ringImg.color = new Color(1f, 0.85f, 0.4f, 0.55f + 0.45f * pulse);

        float bounce = 18f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3.2f));
        // Near the top (above 78% of height), the arrow flips and sits below the target, pointing
        // up.
        bool below = screen.Value.y > Screen.height * 0.78f;
        arrow.localRotation = Quaternion.Euler(0, 0, below ? 180f : 0f);
        // Keeps the arrow size + 70 units clear of the centre, plus up to 18 of bounce.
        arrow.anchoredPosition = p + new Vector2(0f, (below ? -1f : 1f) * (size + 70f + bounce));
    }

    // --- UI ---
    void BuildUI()
    {
        var safe = HUD.I.SafeRoot;
        panel = new GameObject("TutPanel", typeof(RectTransform)).GetComponent<RectTransform>();
        panel.SetParent(safe, false);
        HUD.I.MakeKitPlate(panel, "panel_info");
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
        panel.pivot = new Vector2(0.5f, 1f);
        panel.sizeDelta = new Vector2(980, 210);        // up high, clear of the screen middle
        panel.anchoredPosition = new Vector2(0f, -244f);   // clears the wordmark + top bar

        label = HUD.I.MakeText(panel, "", 40, true, TextAnchor.MiddleLeft, Cream);
        // The 250-unit right inset leaves room for the counter and the Skip button.
        Stretch(label.rectTransform, 40f, 20f, 250f, 20f);
        counter = HUD.I.MakeText(panel, "", 26, true, TextAnchor.UpperRight, Gold);
        Stretch(counter.rectTransform, 0f, 0f, 36f, 22f);

        // The button calls Skip, which finishes the tour at once.
        var skip = HUD.I.MakeCarved(panel, "Skip", Skip, false).transform;
        var skipRt = (RectTransform)skip;
        skipRt.anchorMin = skipRt.anchorMax = new Vector2(1f, 0f); skipRt.pivot = new Vector2(1f, 0f);
        skipRt.sizeDelta = new Vector2(210, 110);
        skipRt.anchoredPosition = new Vector2(-28f, 24f);

        ring = new GameObject("TutRing", typeof(RectTransform)).GetComponent<RectTransform>();
        ring.SetParent(safe, false);
        ringImg = ring.gameObject.AddComponent<Image>();
        ringImg.sprite = RingSprite();
        // Not raycast targets, so taps pass through the ring to the units and buttons beneath.
        ringImg.raycastTarget = false;

        arrow = new GameObject("TutArrow", typeof(RectTransform)).GetComponent<RectTransform>();
        arrow.SetParent(safe, false);
        arrowImg = arrow.gameObject.AddComponent<Image>();
        arrowImg.sprite = ArrowSprite();
        arrowImg.raycastTarget = false;
        arrow.sizeDelta = new Vector2(96, 120);
        foreach (var rt in new[] { ring, arrow })
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
        }
        // Sibling order draws the panel, then the ring, then the arrow on top of the other HUD
        // children.
        panel.SetAsLastSibling();
        ring.SetAsLastSibling();
        arrow.SetAsLastSibling();
    }

    /// <summary>
    /// Anchors fill the parent; l, b, r and t are insets from its edges.
    /// </summary>
    static void Stretch(RectTransform rt, float l, float b, float r, float t)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(l, b); rt.offsetMax = new Vector2(-r, -t);
    }

    public static Sprite RingSprite()
    {
        const int N = 256;
        var tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
        var pix = new Color32[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Normalized distance from the centre, reaching 1 at the middle of each edge.
                float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(N / 2f, N / 2f)) / (N / 2f);
                // The band peaks at r = 0.9 and fades out at ±0.07. At r = 0.95 the band is about
                // 0.29 and the halo about 0.26, so alpha takes the band's 0.29.
                float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.07f);
                float halo = Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.2f) * 0.35f;
                pix[y * N + x] = new Color32(255, (byte)(225 + 30 * band), (byte)(150 + 80 * band),
                    (byte)(255 * Mathf.Max(band, halo)));
            }
        tex.SetPixels32(pix);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f));
    }

    static Sprite ArrowSprite()
    {
        const int W = 96, H = 120;
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
        var pix = new Color32[W * H];
        // A shaft runs from y 52 to H - 4 with half-width 17, and a head widens from 0 at y 4 to
        // 44 at y 60. Row 0 is the bottom, so the tip points down; pad grows the shape to make the
        // outline.
        bool Inside(float x, float y, float pad)
        {
            if (y > 52 - pad && y < H - 4 + pad && Mathf.Abs(x - W / 2f) < 17f + pad) return true;
            if (y >= 4 - pad && y <= 60 + pad)
            {
                float half = (y - 4f) / 56f * (W / 2f - 4f) + pad;
                return Mathf.Abs(x - W / 2f) < half;
            }
            return false;
        }
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                bool core = Inside(x + 0.5f, y + 0.5f, 0f);
                bool ring = Inside(x + 0.5f, y + 0.5f, 5f);
                // Brightness rises from 0.82 at the left edge to 1 at the right.
                float shade = 0.82f + 0.18f * (x / (float)W);
                // Gold fill inside the shape, a dark 5-pixel outline around it, and transparent
                // elsewhere.
                pix[y * W + x] = core ? new Color32((byte)(255 * shade), (byte)(206 * shade), (byte)(92 * shade), 255)
                    : (ring ? new Color32(36, 24, 12, 235) : new Color32(0, 0, 0, 0));
            }
        tex.SetPixels32(pix);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f));
    }
}
