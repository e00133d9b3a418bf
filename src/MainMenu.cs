using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// The first screen. Nothing runs behind it and time stands still until you
/// choose: play or resume, free play, the codex, and on desktops Quit.
/// </summary>
public class MainMenu : MonoBehaviour
{
    public static bool Showing;
    public static MainMenu I;
    private RectTransform col;
    private TMP_Text title;
    private CanvasScaler scaler;
    public TMP_Text verText;
    private static readonly Color Gold = HUD.Gold;
    private static readonly Color Cream = HUD.Cream;
    private int titleTaps;
    public int PrimaryKind;
    public float PlateTop;
    private float colH;
    public float TitleBottom = 9999f;
    public readonly List<TMP_Text> SubTexts = new List<TMP_Text>();  // every secondary line

    public static void Show()
    {
        if (!I) new GameObject("MainMenu").AddComponent<MainMenu>();
    }

    private void Awake()
    {
        I = this; Showing = true;
        // A second Awake after the secret unlock stops the clock again.
        Time.timeScale = 0;                           // no world, no time, until you say
        HUD hud = HUD.I;
        GameObject cgo = new GameObject("MenuCanvas");
        cgo.transform.SetParent(transform, false);
        Canvas c = cgo.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 50;
        CanvasScaler sc = scaler = cgo.AddComponent<CanvasScaler>();
        sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        sc.referenceResolution = new Vector2(1080, 1080);
        // Portrait matches width and landscape matches height (Update follows a rotation).
        // Landscape layout maths below therefore works on a 1080-high canvas.
        sc.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        cgo.AddComponent<GraphicRaycaster>();
        // Backdrop image filling the screen at 16:9, toned down, with a soft
        // dark shade laid flat over it so the logo and the buttons read.
        RectTransform bg = hud.NewRt("Backdrop", cgo.transform);
        HUD.StretchRt(bg, 0, 0, 0, 0);
        RawImage bgi = bg.gameObject.AddComponent<RawImage>();
        bgi.texture = Resources.Load<Texture2D>("Cinematic/cin07_quarter");
        bgi.color = new Color(0.62f, 0.58f, 0.54f);
        AspectRatioFitter arf = bg.gameObject.AddComponent<AspectRatioFitter>();
        arf.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
        arf.aspectRatio = 16f / 9f;
        RectTransform shade = hud.NewRt("Shade", cgo.transform);
        HUD.StretchRt(shade, 0, 0, 0, 0);
        shade.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.03f, 0.02f, 0.38f);

        // The wordmark sits in its own band at the top of the screen.
        float titleH = 300f;
        RectTransform tr = hud.NewRt("Title", cgo.transform);
        tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1);
        tr.pivot = new Vector2(0.5f, 1); tr.sizeDelta = new Vector2(0, titleH);
        tr.anchoredPosition = new Vector2(0, -40);
        title = hud.MakeTextF(tr, "ShUM\n<size=50>The Kehilos of the Rhine" +
            "</size>", 150, HUD.F.Title, TextAnchor.MiddleCenter, Gold);
        title.richText = true;

        // The choices, stacked in one column.
        col = hud.NewRt("Choices", cgo.transform);
        hud.MakeKitPlate(col, "panel_task");   // the kit's metal plate behind the column, not flat ink
        hud.Corners(col, 72f, 4f);
        col.anchorMin = col.anchorMax = new Vector2(0.5f, 0.42f);
        col.sizeDelta = new Vector2(820, 640);
        VerticalLayoutGroup vg = col.gameObject.AddComponent<VerticalLayoutGroup>();
        vg.padding = new RectOffset(48, 48, 48, 48); vg.spacing = 14;
        vg.childControlHeight = vg.childControlWidth = true;
        vg.childForceExpandHeight = false;

        // Continue leads the screen whenever you have something to resume.
        int wtDone = Campaign.SavedTaskOf(2), spDone = Campaign.SavedTaskOf(1);
        // The branches below are tried in order and the first match wins. A Speyer story in
        // progress outranks one in Worms.
        bool mainActive = Campaign.StartedOf(2) && !Campaign.SavedDoneOf(2);
        bool spUnlocked = Campaign.SpeyerUnlocked;
        bool spActive = spUnlocked && Campaign.StartedOf(1)
                        && !Campaign.SavedDoneOf(1);

        // kind 1/2/3/4/5/6 names which state the Play button offers.
        bool L = Screen.width > Screen.height;
        float lgh = L ? 160 : 180;
        float lsub = L ? 136f : 150f;
        int kind;
        if (spActive)
        {
            kind = 1;
            // Shown one-based: a saved value of 0 reads as "Task 1".
            Btn("Play", string.Format("Speyer · Task {0} of {1}", spDone + 1,
                Campaign.TaskCount), () => Pick(1, Campaign.StartMode.Continue),
                true, lgh);
        }
        else if (mainActive)
        {
            kind = 2;
            Btn("Play", string.Format("Worms · Task {0} of {1}", wtDone + 1,
                Campaign.TaskCount), () => Pick(2, Campaign.StartMode.Continue),
                true, lgh);
        }
        else if (Campaign.SavedDoneOf(2) && !M01Letter.Completed)
        {
            // The letter follows a finished Worms story.
            kind = 5;
            Btn("Play", "The Letter to Mainz", () => Pick(2, Campaign.StartMode.Continue),
                true, lgh);
        }
        else if (spUnlocked && Campaign.SavedDoneOf(2) && !Campaign.SavedDoneOf(1))
        {
            kind = 3;
            Btn("Play", "The Town's Charter · Speyer 1084",
                () => Pick(1, Campaign.StartMode.New), true, lgh);
        }
        else if (Campaign.SavedDoneOf(1))
        {
            // Speyer ended: Play continues the one you're in.
            kind = 6;
            Btn("Play", "The Town's Charter · Speyer 1084",
                () => Pick(1, Campaign.StartMode.Continue), true, lgh);
        }
        else
        {
            kind = 4;
            Btn("Play", "Rashi's Teachers · Worms, about 1065",
                () => Pick(2, Campaign.StartMode.New), true, lgh);
        }
        PrimaryKind = kind;
        Btn("Free Play", "Build and defend Speyer",
            () => Pick(1, Campaign.StartMode.Free), false, lsub);
        Btn("Sefer", "History pages you have unlocked", () =>
            { CodexUI.Ensure(); CodexUI.I.Open(); }, false, lsub);
        // Quit only where the device is a desktop.
        if (DisplaySettings.ShowDesktopOptions)
            Btn("Quit", "Leave the game", () => DesktopQuit.Ask(), false, lsub);

        // The version label, bottom centre.
        RectTransform vrt = hud.NewRt("Version", cgo.transform);
        vrt.anchorMin = new Vector2(0, 0); vrt.anchorMax = new Vector2(1, 0);
        vrt.pivot = new Vector2(0.5f, 0); vrt.sizeDelta = new Vector2(0, 60);
        vrt.anchoredPosition = new Vector2(0, 28);
        verText = hud.MakeTextF(vrt, UpdateCheck.Label, 34, HUD.F.Semi,
            TextAnchor.MiddleCenter, Cream);
        verText.name = "VersionLabel";
        // The transparent Image gives the title a raycast target, so taps reach the Button without
        // anything showing.
        Button titleButton = tr.gameObject.AddComponent<Button>();
        titleButton.transition = Selectable.Transition.None;
        Image clickShield = tr.gameObject.AddComponent<Image>();
        clickShield.color = new Color(0, 0, 0, 0);
        titleButton.targetGraphic = clickShield;
        titleButton.onClick.AddListener(() =>
        {
            titleTaps++;
            // Counts only while Speyer is locked. Once it is unlocked, further taps do nothing.
            if (titleTaps >= 5 && !Campaign.SpeyerUnlocked)
            {
                // The undocumented secret: five quiet taps on the title.
                Campaign.UnlockSpeyer();
                Destroy(gameObject);
                I = null;
                Show();
            }
        });
    }

    public static float SubFontSize(bool land)
    {
        return land ? 30f : 32f;
    }

    private Button Btn(string label, string sub, Action a, bool primary, float hgt)
    {
        // A null action becomes a no-op.
        Button b = HUD.I.MakeBig(col, label, sub, a ?? (() => { }), primary, null);
        b.gameObject.AddComponent<LayoutElement>().preferredHeight = hgt;
        // Sub-lines stay on one line and shrink a little before they wrap;
        // the label is a touch smaller on landscape screens.
        bool menuL = Screen.width > Screen.height;
        foreach (TMP_Text t in b.GetComponentsInChildren<TMP_Text>())
        {
            // Any text differing from the label is styled as the sub-line. A sub-line equal to its
            // label would be sized as a label.
            if (t.text != label)
            {
                t.fontSize = SubFontSize(menuL); t.fontStyle = FontStyles.Bold;
                t.color = primary ? HUD.Ink : HUD.Cream;
                t.rectTransform.offsetMin = new Vector2(
                    t.rectTransform.offsetMin.x, 14f);
                t.enableAutoSizing = true;
                t.fontSizeMax = t.fontSize;
                // Portrait gives max 32 and min 30. Landscape gives 30 and 30, so it never shrinks
                // there.
                t.fontSizeMin = Mathf.Max(30f, t.fontSize - 4f);
                t.textWrappingMode = TextWrappingModes.NoWrap;
                SubTexts.Add(t);
                continue;
            }
            // A primary label on landscape gets 44 × 0.9 = 39.6.
            t.fontSize = (primary ? 44 : 38) * (menuL ? 0.9f : 1f);
        }
        // The 14 matches the layout group's spacing. It is counted once per button, including the
        // last.
        colH += hgt + 14f;  // track for self-centring
        return b;
    }

    private void Update()
    {
        bool port = Screen.height > Screen.width;
        scaler.matchWidthOrHeight = port ? 0f : 1f;
        // colH + 82 equals the heights plus the gaps between buttons plus 96 of padding. 82 + 14
        // is the padding, with the surplus final gap taken off.
        col.sizeDelta = port ? new Vector2(920, colH + 82) : new Vector2(980, colH + 82);
        col.anchorMin = col.anchorMax = new Vector2(0.5f, port ? 0.4f : 0.34f);

        // Landscape: when the column runs tall, the wordmark steps down to its
        // second size and the column may sit lower.
        if (!port)
        {
            float plateH = colH + 82;
            float ceiling = 740;
            // Above 720 reference units the column counts as tall.
            bool tall = plateH > ceiling - 20f;
            if (title)
            {
                RectTransform trr = (RectTransform)title.transform.parent;   // the band, not its text
                trr.sizeDelta = new Vector2(0, tall ? 236 : 300);
                trr.anchoredPosition = new Vector2(0, tall ? -10 : -40);
                string mark = tall ? "ShUM\n<size=40>The Kehilos of the Rhine" +
                    "</size>" : "ShUM\n<size=50>The Kehilos of the Rhine</size>";
                // Set only when the text differs, so TextMeshPro doesn't rebuild the mesh every
                // frame.
                if (title.text != mark)
                {
                    title.fontSize = tall ? 112 : 150;
                    title.text = mark;                // re-wrap at the new size, not the old one
                }
            }
            if (tall) ceiling = 830;
            // Heights are in reference units from the bottom of the 1080 canvas. With four
            // landscape buttons, 160 + 3 × 136 + 56 + 82 gives plateH = 706. Top is then
            // min(max(367.2, 373), 740 − 353) = 373, and PlateTop is 726.
            float top = Mathf.Min(Mathf.Max(367.2f, 0.5f * plateH + 20f), ceiling - 0.5f * plateH);
            col.anchorMin = col.anchorMax = new Vector2(0.5f, top / 1080);
            PlateTop = top + 0.5f * plateH;
            TitleBottom = 1080 - (tall ? 246f : 340f);
        }
        // The codex opened over the menu keeps the clock stopped.
        if (CodexUI.I && CodexUI.I.IsOpen) Time.timeScale = 0;
        if (verText)
        {
            // Portrait: bottom centre. Landscape: bottom right.
            RectTransform vrt = (RectTransform)verText.transform.parent;
            // Both anchors at x = 1 give a zero-width anchor on the right edge, so the 640 of
            // sizeDelta becomes the label's width.
            vrt.anchorMin = new Vector2(port ? 0f : 1f, 0);
            vrt.anchorMax = new Vector2(1, 0);
            vrt.pivot = new Vector2(port ? 0.5f : 1f, 0);
            vrt.sizeDelta = new Vector2(port ? 0 : 640, 60);
            vrt.anchoredPosition = new Vector2(port ? 0 : -36, 28);
            verText.alignment = port ? TextAlignmentOptions.Bottom
                : TextAlignmentOptions.BottomRight;
        }
    }

    /// <summary>Test hook (-menushot): launch mode without mocking a button press.</summary>
    public void PickForShot(Campaign.StartMode m, int ch = 1) => Pick(ch, m);
    /// <summary>Button labels for the wide-menu layout/overlap assertions.</summary>
    public string[] ButtonLabels()
    {
        List<string> s = new List<string>();
        foreach (Button b in col.GetComponentsInChildren<Button>(true))
        {
            TMP_Text[] texts = b.GetComponentsInChildren<TMP_Text>();
            s.Add(string.Join(" | ", texts.Select(t => t.text))
                + (b.interactable ? "" : " [locked]"));
        }
        return s.ToArray();
    }

    private void Pick(int ch, Campaign.StartMode m)
    {
        // Cleared before launching, so anything checking Showing during the launch sees the menu
        // gone.
        Showing = false;
        Destroy(gameObject);
        GameSpeed.Reset();            // a Fast choice from the run before does not survive the menu
        GameSpeed.Apply();
        if (CameraRig.I) CameraRig.I.ResetYaw();
        Campaign.Launch(ch, m);
    }
}

/// <summary>
/// The ground beyond the terrain: a skirt ring from the terrain's own edge
/// down and outwards, the far-frustum globals every game camera publishes
/// before it renders, and the cameras' clear colour.
/// </summary>
public static class MapHorizon
{
    /// <summary>
    /// Inner lies 0.4 outside the 110 terrain half-width, and Outer reaches 340. EdgeY assumes the
    /// terrain spans ±110 about the world origin.
    /// </summary>
    private const float TerrainHalf = 110f,
        Inner = 110.4f, Outer = 340f;                                // the ring's two half-widths
    private const int Segs = 40;                                     // segments per side
    private static UnityEngine.Texture2D skirtTex;
    private static GameObject skirt;                                 // goes with its scene

    /// <summary>True when the -flickerbefore command-line switch is given.</summary>
    public static bool LegacyRequested
    {
        get
        {
            foreach (string a in System.Environment.GetCommandLineArgs())
                if (a == "-flickerbefore") return true;
            return false;
        }
    }

    // One hook: every game camera uploads its own frustum before it renders.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void HookCameras()
    {
        // Removing first keeps the handler single if this runs again without a domain reload.
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
    }

    private static void OnBeginCamera(ScriptableRenderContext ctx, UnityEngine.Camera cam)
    {
        // Scene and preview cameras are left alone.
        if (!cam || cam.cameraType != CameraType.Game)
            return;
        UploadFrustum(cam);
    }

    public static void UploadFrustum(UnityEngine.Camera cam)
    {
        Vector3[] c = new Vector3[4];
        // The corners come back in camera space as bottom-left, top-left, top-right, bottom-right.
        // They are converted to world space before upload.
        cam.CalculateFrustumCorners(new Rect(0, 0, 1, 1), cam.farClipPlane, Camera.MonoOrStereoscopicEye.Mono, c);
        Transform t = cam.transform;
        Shader.SetGlobalVector("_ShumFarBL", t.TransformPoint(c[0]));
        Shader.SetGlobalVector("_ShumFarTL", t.TransformPoint(c[1]));
        Shader.SetGlobalVector("_ShumFarTR", t.TransformPoint(c[2]));
        Shader.SetGlobalVector("_ShumFarBR", t.TransformPoint(c[3]));
        // Camera position in xyz; .w is the ground height under the rig's
        // focus, or the terrain's base when there is no rig.
        float foot = 0f;
        Terrain tr = Terrain.activeTerrain;
        if (CameraRig.I)
        {
            Vector3 f = CameraRig.I.focus;
            foot = tr ? tr.SampleHeight(f) + tr.transform.position.y : 0f;
        }
        else if (tr) foot = tr.transform.position.y;
        Vector3 p = t.position;
        Shader.SetGlobalVector("_ShumCamPos", new Vector4(p.x, p.y, p.z, foot));
        // 1 on platforms whose UV origin is top-left.
        Shader.SetGlobalFloat("_ShumUvYFlip", SystemInfo.graphicsUVStartsAtTop ? 1f : 0f);
    }

    // Solid clear colour behind the skirt.
    public static readonly Color HorizonClear = new Color(0.18f, 0.13f, 0.09f);

    public static void ApplyCameraClear()
    {
        Shader.SetGlobalColor("_ShumHorizonClear", HorizonClear);
        // Every live camera clears to the same solid colour, so no skybox shows.
        foreach (UnityEngine.Camera cam in UnityEngine.Camera.allCameras)
        {
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = HorizonClear;
        }
    }

    /// <summary>Builds the skirt around the active terrain, once per scene; without a terrain it does nothing.</summary>
    public static void Ensure()
    {
        Terrain t = Terrain.activeTerrain;
        // A skirt from an earlier scene was destroyed with it, so the test is per scene.
        if (skirt || !t) return;
        skirt = new GameObject("MapHorizon");
        // Build gives world coordinates, so the object stays at the origin.
        skirt.AddComponent<MeshFilter>().sharedMesh = Build(t);
        skirt.AddComponent<MeshRenderer>().sharedMaterial = MakeMat();
    }

    private static Material MakeMat()
    {
        Material m = new Material(
            Shader.Find("Universal Render Pipeline/Unlit")
            ?? Shader.Find("Universal Render Pipeline/Lit"));
        // Built once and cached. After its upload the texture can no longer be written.
        if (skirtTex == null) skirtTex = BuildSkirtTex();
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", skirtTex);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", skirtTex);
        // Double-sided.
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
        if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 0f);
        m.SetInt("_Cull", 0);
        // Drawn in the opaque geometry queue despite the unlit shader.
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
        return m;
    }

    // The skirt's own colours: dark bank tone easing into a lighter far tone.
    private static Texture2D BuildSkirtTex()
    {
        const int W = 8, H = 32;
        Color bank = new Color(0.07f, 0.058f, 0.045f), far = new Color(0.11f, 0.09f, 0.07f);
        Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
            name = "MapHorizonTex"
        };
        for (int v = 0; v < H; v++)
        {
            // Squaring keeps the bank tone longer. At the mid row w is only about 0.25.
            float w = v / (H - 1f);
            w *= w;                                   // ease into the far tone
            Color c = Color.Lerp(bank, far, w);
            for (int u = 0; u < W; u++)
            {
                // Tiny grain so it reads as a surface, not a flat colour.
                float g = ((u * 13 + v * 7) % 11) / 11f * 0.02f - 0.01f;
                t.SetPixel(u, v, new Color(
                    Mathf.Clamp01(c.r + g), Mathf.Clamp01(c.g + g * 0.8f),
                    Mathf.Clamp01(c.b + g * 0.6f)));
            }
        }
        // Passing true drops the CPU copy, so SetPixel on this texture would fail from here on.
        t.Apply(false, true);                         // no longer readable after upload
        return t;
    }

    /// <summary>World height the skirt's inner edge should sit at: the
    /// terrain's own height clamped to the square, dropped just under it.</summary>
    private static float EdgeY(Terrain t, float x, float z)
    {
        float cx = Mathf.Clamp(x, -TerrainHalf + 0.5f, TerrainHalf - 0.5f);
        float cz = Mathf.Clamp(z, -TerrainHalf + 0.5f, TerrainHalf - 0.5f);
        return t ? t.SampleHeight(new Vector3(cx, 0, cz)) + t.transform.position.y - 0.08f
            : -0.08f;
    }

    /// <summary>One ring, two rows: the inner row on the terrain's edge and
    /// the outer row lower and further out. Four sides, both windings.</summary>
    private static Mesh Build(Terrain t)
    {
        // 4 sides × 40 segments gives 160 vertices per row. The inner row takes indices 0..159 and
        // the outer row 160..319.
        int splits = 4, rowVerts = splits * Segs;
        var verts = new Vector3[rowVerts * 2];
        var uvs = new Vector2[rowVerts * 2];
        for (int s = 0; s < splits; s++)
            for (int i = 0; i < Segs; i++)
            {
                // f stops one step short of 1. Each side's missing end is the next side's first
                // vertex, so the corners are shared rather than doubled.
                float f = i / (float)Segs;
                Vector2 inner, outer;
                if (s == 0)
                {
                    inner = new Vector2(Mathf.Lerp(-Inner, Inner, f), Inner);
                    outer = new Vector2(Mathf.Lerp(-Outer, Outer, f), Outer);
                }
                else if (s == 1)
                {
                    inner = new Vector2(Inner, Mathf.Lerp(Inner, -Inner, f));
                    outer = new Vector2(Outer, Mathf.Lerp(Outer, -Outer, f));
                }
                else if (s == 2)
                {
                    inner = new Vector2(Mathf.Lerp(Inner, -Inner, f), -Inner);
                    outer = new Vector2(Mathf.Lerp(Outer, -Outer, f), -Outer);
                }
                else
                {
                    inner = new Vector2(-Inner, Mathf.Lerp(-Inner, Inner, f));
                    outer = new Vector2(-Outer, Mathf.Lerp(-Outer, Outer, f));
                }
                int k = s * Segs + i;
                // Only the inner edge follows the terrain. The outer row hangs a flat 2.5 below
                // it.
                float y0 = EdgeY(t, inner.x, inner.y), y1 = y0 - 2.5f;
                verts[k] = new Vector3(inner.x, y0, inner.y);
                verts[k + rowVerts] = new Vector3(outer.x, y1, outer.y);
                uvs[k] = new Vector2(f, 0);
                // V runs 0 on the bank and 1 far out, matching the texture's dark-to-light rows.
                uvs[k + rowVerts] = new Vector2(f, 1);
            }
        var tri = new int[rowVerts * 12];    // both windings, gap-free over closed rings
        int n = 0;
        for (int i = 0; i < rowVerts; i++)
        {
            // The modulo joins the last segment back to vertex 0, closing the ring.
            int j = (i + 1) % rowVerts;
            tri[n++] = i; tri[n++] = i + rowVerts; tri[n++] = j;
            tri[n++] = j; tri[n++] = i + rowVerts; tri[n++] = j + rowVerts;
            // The same two triangles again with reversed winding, so the skirt shows from either
            // side whatever the culling.
            tri[n++] = i; tri[n++] = j; tri[n++] = i + rowVerts;
            tri[n++] = j; tri[n++] = j + rowVerts; tri[n++] = i + rowVerts;
        }
        var m = new Mesh { name = "MapHorizon" };
        m.SetVertices(verts);
        m.SetUVs(0, uvs);
        m.SetTriangles(tri, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
