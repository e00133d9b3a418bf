using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The town's interface: one overlay canvas built in code, the kit every other screen builds its
/// UI with, and the read-outs, buttons and panels of play. The scene places it; it sets I in
/// Awake, so the codex, the menu and the campaign find it when Bootstrap.Start runs.
/// </summary>
public class HUD : MonoBehaviour
{
    public static HUD I { get; private set; }

    /// <summary>The kit's faces. There are no font assets, so each is a TMP style.</summary>
    public enum F { Reg, Semi, Bold, Title }
    /// <summary>Button skins whose normal and chosen looks SetSelected swaps.</summary>
    public enum BK { Menu, Round }

    public static readonly Color Cream = new Color(0.96f, 0.91f, 0.8f);
    public static readonly Color Gold = new Color(0.93f, 0.76f, 0.38f);
    public static readonly Color Ink = new Color(0.16f, 0.1f, 0.05f);

    // Rail roundels: a 116 disc and a 6 gap, so CodexUI's Sefer at (0, -122) sits just under Menu.
    // The rail's column, its six roundels and the 140 compass, is RailTall from Menu's top to Idle's foot.
    const float Round = 116f, Step = 122f, RailW = 140f, Cell = 176f, RailTall = 6 * Step + 140f;

    Canvas canvas;
    CanvasScaler scaler;
    CanvasGroup group;
    RectTransform topBar, rail, toast, minyan, eventCard, choices, settings, settingsGrid, pauseLayer, tip, compass, needle;
    GridLayoutGroup actionLayout, gridLayout;
    TMP_Text statusText, trustText, badgeName, badgeSub, toastText, infoTitle, infoDetail, eventTitle, eventBody, tipText;
    TMP_Text bellLabel, versionText, displayLabel, resolutionLabel, uiScaleLabel, checkLabel;
    readonly TMP_Text[] resText = new TMP_Text[5];
    Image pauseIcon;
    Button speedBtn, bellBtn, compassBtn, uiScaleBtn, checkBtn;
    float toastT, toastY = -218f;
    bool storyHidden, buildOpen;
    Game hooked;
    Func<string> infoTitleF, infoDetailF;
    (int, UnityEngine.Object, bool, bool, int) selKey = (-1, null, false, false, 0);
    // Texts and buttons that follow the game each frame: settings values, affordable builds.
    readonly List<(TMP_Text, Func<string>)> liveText = new List<(TMP_Text, Func<string>)>();
    readonly List<(Button, Func<bool>)> liveButtons = new List<(Button, Func<bool>)>();

    static readonly string[] ResNames = { "Wood", "Stone", "Food", "Gold" };
    static readonly Res[] ResOrder = { Res.Wood, Res.Stone, Res.Grain, Res.Silver };

    public RectTransform SafeRoot { get; private set; }
    public RectTransform Row2 { get; private set; }
    public RectTransform KehBadge { get; private set; }
    public RectTransform MenuButton { get; private set; }
    public RectTransform PauseButton { get; private set; }
    public RectTransform SpeedButton { get; private set; }
    public RectTransform BellButton { get; private set; }
    public RectTransform IdleButton { get; private set; }
    public RectTransform InfoPlate { get; private set; }
    public RectTransform ActionGrid { get; private set; }
    public TMP_Text MinyanCountText { get; private set; }
    public TMP_Text MinyanClockText { get; private set; }
    public RectTransform ToastRect => toast;
    public RectTransform MinyanHud => minyan;
    /// <summary>Null while the view faces north: the roundel only shows off north.</summary>
    public RectTransform CompassButton => CameraRig.I && CameraRig.I.OffNorth ? compass : null;
    public RectTransform CompassNeedle => needle;
    public Button CompassControl => compassBtn;
    public float CanvasScale => canvas ? canvas.scaleFactor : 1f;

    public bool SettingsOpen => settings && settings.gameObject.activeSelf;
    public bool BuildMenuOpen => buildOpen;
    public bool StoryHidden => storyHidden;
    public float StoryAlpha => group ? group.alpha : 1f;
    public bool HoverTipVisible => tip && tip.gameObject.activeSelf;
    public string HoverTipText => tipText ? tipText.text : "";
    public string UpdateButtonText => checkLabel ? checkLabel.text : UpdateCheck.ButtonText;
    public string VersionLabelText => versionText ? versionText.text : "";
    public string DisplayButtonText => displayLabel ? displayLabel.text : "";
    public string ResolutionButtonText => resolutionLabel ? resolutionLabel.text : "";
    public string UiScaleButtonText => uiScaleLabel ? uiScaleLabel.text : "";

    void Awake()
    {
        I = this;
        var cgo = new GameObject("HudCanvas");
        cgo.transform.SetParent(transform, false);
        canvas = cgo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Under every other screen: board 30, cards and title 50, codex 55, quit and reports 80.
        canvas.sortingOrder = 10;
        scaler = cgo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        ApplyScale();
        cgo.AddComponent<GraphicRaycaster>();
        SafeRoot = NewRt("SafeRoot", cgo.transform);
        StretchRt(SafeRoot);
        // The story fade works on this group, so every card parented here goes with the HUD.
        group = SafeRoot.gameObject.AddComponent<CanvasGroup>();

        BuildTop();
        BuildRail();
        BuildPanels();
        BuildSettings();
        BuildPause();
        Kehillah.onEvent += ShowEvent;
        ShowEvent();
        HookToasts();
        Layout();
    }

    void Start() => HookToasts();

    void OnDestroy()
    {
        Kehillah.onEvent -= ShowEvent;
        if (hooked) hooked.onToast -= Toast;
        if (I == this) I = null;
    }

    /// <summary>Game may wake after the HUD, so the first call that sees it subscribes, once.</summary>
    void HookToasts()
    {
        if (!Game.I || hooked == Game.I) return;
        hooked = Game.I;
        hooked.onToast += Toast;
    }

    void ApplyScale()
    {
        // The 1080 reference meets the shorter side, as on every other screen, and the player's
        // UI size scales the whole HUD.
        scaler.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        scaler.referenceResolution = Vector2.one * (1080f / DisplaySettings.UiScale);
    }

    // ---------------------------------------------------------------- building the HUD

    void BuildTop()
    {
        var top = topBar = At(NewRt("TopBar", SafeRoot), new Vector2(0, 1), new Vector2(8, -8), new Vector2(860, 56));
        Plate(top, false);
        for (int i = 0; i < resText.Length; i++)
        {
            resText[i] = MakeTextF(top, "", 30, F.Semi, TextAnchor.MiddleLeft, Cream);
            Band(resText[i].rectTransform, new Vector2(i / 5f, 0), new Vector2((i + 1) / 5f, 1), 12, 0);
        }
        // The status row: raid clock and trust.
        Row2 = At(NewRt("Row2", SafeRoot), new Vector2(0, 1), new Vector2(8, -70), new Vector2(860, 50));
        Plate(Row2, false);
        statusText = MakeTextF(Row2, "", 30, F.Semi, TextAnchor.MiddleLeft, Gold);
        StretchRt(statusText.rectTransform, 12, 0, 300, 0);
        trustText = MakeTextF(Row2, "", 30, F.Semi, TextAnchor.MiddleRight, Cream);
        StretchRt(trustText.rectTransform, 560, 0, 12, 0);
        // The badge ends at -204, so the cards' first place (-218) is below the top-left block.
        var badge = MakeBig(SafeRoot, Kehillah.BadgeName, Kehillah.BadgeSub, () => Toast(KehillahHint()));
        badge.name = "KehBadge";
        KehBadge = At((RectTransform)badge.transform, new Vector2(0, 1), new Vector2(8, -126), new Vector2(420, 78));
        var texts = badge.GetComponentsInChildren<TMP_Text>(true);
        badgeName = texts[0]; badgeSub = texts[1];
        badgeName.fontSize = 32; badgeSub.fontSize = 30;
    }

    void BuildRail()
    {
        // A column down the right edge; Pause is placed at mid-height in landscape.
        rail = NewRt("Rail", SafeRoot);
        rail.anchorMin = new Vector2(1, 0); rail.anchorMax = rail.pivot = Vector2.one;
        rail.sizeDelta = new Vector2(RailW, -24); rail.anchoredPosition = new Vector2(-12, -12);
        MenuButton = (RectTransform)AddRound("menu", "Menu", OpenSettings, Vector2.zero, out _).transform;
        var pause = Roundel("Btn_Pause", Round, GameSpeed.TogglePause);
        PauseButton = (RectTransform)pause.transform;
        pauseIcon = Icon(pause, GameSpeed.PauseIcon);
        speedBtn = Roundel("Btn_Speed", Round, GameSpeed.ToggleFast);
        SpeedButton = (RectTransform)speedBtn.transform;
        Icon(speedBtn, GameSpeed.FastIcon);
        // 140 across keeps the compass a full tap target; it carries a needle and no words.
        compassBtn = Roundel("Round_compass", 140, () => { if (CameraRig.I) CameraRig.I.SnapNorth(); });
        compass = (RectTransform)compassBtn.transform;
        needle = NewRt("Needle", compass);
        needle.sizeDelta = new Vector2(34, 112);
        var ni = needle.gameObject.AddComponent<Image>();
        ni.sprite = K("needle"); ni.raycastTarget = false;
        compass.gameObject.SetActive(false);
        bellBtn = AddRound("bell", "Alarm", RingBell, Vector2.zero, out bellLabel);
        BellButton = (RectTransform)bellBtn.transform;
        IdleButton = (RectTransform)AddRound("idle", "Idle", () => { if (Game.I) Game.I.SelectAllIdleVillagers(); },
            Vector2.zero, out _).transform;
    }

    void BuildPanels()
    {
        toast = NewRt("Toast", SafeRoot);
        Plate(toast, false);
        toastText = MakeTextF(toast, "", 34, F.Semi, TextAnchor.MiddleCenter, Cream);
        StretchRt(toastText.rectTransform, 24, 8, 24, 8);
        AutoSize(toastText, 34);
        toast.gameObject.SetActive(false);

        minyan = NewRt("MinyanHud", SafeRoot);
        minyan.sizeDelta = new Vector2(420, 120);
        Plate(minyan, false);
        MinyanCountText = MakeTextF(minyan, "", 40, F.Title, TextAnchor.MiddleCenter, Gold);
        Band(MinyanCountText.rectTransform, new Vector2(0, 0.5f), Vector2.one, 12, 0);
        MinyanClockText = MakeTextF(minyan, "", 36, F.Semi, TextAnchor.MiddleCenter, Cream);
        Band(MinyanClockText.rectTransform, Vector2.zero, new Vector2(1, 0.5f), 12, 0);
        minyan.gameObject.SetActive(false);

        InfoPlate = NewRt("InfoPlate", SafeRoot);
        Plate(InfoPlate, true);
        infoTitle = MakeTextF(InfoPlate, "", 36, F.Title, TextAnchor.UpperLeft, Gold);
        StretchRt(infoTitle.rectTransform, 20, 0, 20, 10);
        infoTitle.rectTransform.anchorMin = Vector2.up;
        infoTitle.rectTransform.offsetMin = new Vector2(20, -60);
        infoDetail = MakeTextF(InfoPlate, "", 30, F.Reg, TextAnchor.UpperLeft, Cream);
        StretchRt(infoDetail.rectTransform, 20, 10, 20, 62);
        InfoPlate.gameObject.SetActive(false);

        ActionGrid = NewRt("ActionGrid", SafeRoot);
        actionLayout = ActionGrid.gameObject.AddComponent<GridLayoutGroup>();
        actionLayout.cellSize = new Vector2(Cell, Cell);
        actionLayout.spacing = new Vector2(10, 10);
        actionLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        ActionGrid.gameObject.SetActive(false);

        eventCard = NewRt("KehillahEvent", SafeRoot);
        Plate(eventCard, true);
        Corners(eventCard, 56, 4);
        eventTitle = MakeTextF(eventCard, "", 42, F.Title, TextAnchor.UpperCenter, Gold);
        StretchRt(eventTitle.rectTransform, 40, 0, 40, 30);
        eventBody = MakeTextF(eventCard, "", 32, F.Reg, TextAnchor.UpperLeft, Cream);
        StretchRt(eventBody.rectTransform, 44, 176, 44, 96);
        choices = Row(eventCard, "Choices");
        eventCard.gameObject.SetActive(false);

        tip = NewRt("HoverTip", SafeRoot);
        tip.anchorMin = tip.anchorMax = new Vector2(0.5f, 0.5f); tip.pivot = Vector2.zero;
        tip.sizeDelta = new Vector2(460, 120);
        Plate(tip, false);
        tipText = MakeTextF(tip, "", 30, F.Semi, TextAnchor.MiddleLeft, Cream);
        StretchRt(tipText.rectTransform, 20, 8, 20, 8);
        tip.gameObject.SetActive(false);
    }

    void BuildSettings()
    {
        // The in-game Menu: sound, display, update, reports, Quit on desktops.
        settings = NewRt("Settings", SafeRoot);
        settings.anchorMin = settings.anchorMax = new Vector2(0.5f, 0.5f);
        Plate(settings, true);
        Corners(settings, 64, 4);
        StretchRt(MakeTextF(settings, "Menu", 48, F.Title, TextAnchor.UpperCenter, Gold).rectTransform, 32, 0, 32, 24);
        settingsGrid = NewRt("Grid", settings);
        gridLayout = settingsGrid.gameObject.AddComponent<GridLayoutGroup>();
        gridLayout.spacing = new Vector2(16, 16);
        gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        Volume("Master", () => Sfx.Master, v => Sfx.Master = v);
        Volume("Music", () => Sfx.Music, v => Sfx.Music = v);
        Volume("Voices", () => Sfx.Voices, v => Sfx.Voices = v);
        Volume("Effects", () => Sfx.Effects, v => Sfx.Effects = v);
        Setting("Mute", () => { Sfx.Muted = !Sfx.Muted; Sfx.Save(); }, () => "Mute: " + (Sfx.Muted ? "On" : "Off"));
        if (DisplaySettings.ShowDesktopOptions)
        {
            displayLabel = Label(Setting("Display", () => DisplaySettings.SetFullscreen(!DisplaySettings.Fullscreen),
                () => "Display: " + (DisplaySettings.Fullscreen ? "Fullscreen" : "Windowed")));
            resolutionLabel = Label(Setting("Resolution", DisplaySettings.CycleResolution,
                () => "Resolution " + DisplaySettings.ResolutionLabel));
        }
        uiScaleBtn = Setting("UI size", DisplaySettings.CycleUiScale, () => "UI size " + DisplaySettings.UiScalePct + "%");
        uiScaleLabel = Label(uiScaleBtn);
        checkBtn = Setting("Check for update", UpdateCheck.Tap, () => UpdateCheck.ButtonText);
        checkLabel = Label(checkBtn);
        Setting("Report a problem", BugReport.Open, null);
        if (DesktopQuit.Available) Setting("Quit", DesktopQuit.Ask, null);
        Setting("Close", CloseSettings, null);
        versionText = MakeTextF(settings, UpdateCheck.Label, 30, F.Semi, TextAnchor.MiddleCenter, Cream);
        versionText.rectTransform.anchorMax = Vector2.right;
        versionText.rectTransform.offsetMin = new Vector2(32, 20);
        versionText.rectTransform.offsetMax = new Vector2(-32, 76);
        settings.gameObject.SetActive(false);
    }

    void BuildPause()
    {
        // Nothing but the plate takes a tap, so the layer itself never covers the town.
        pauseLayer = NewRt("PauseLayer", SafeRoot);
        StretchRt(pauseLayer);
        var plate = At(NewRt("Plate", pauseLayer), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(680, 380));
        Plate(plate, true);
        Corners(plate, 56, 4);
        StretchRt(MakeTextF(plate, "Paused", 52, F.Title, TextAnchor.UpperCenter, Gold).rectTransform, 32, 0, 32, 40);
        var row = Row(plate, "Row");
        MakeBig(row, "Resume", null, GameSpeed.Resume, true);
        if (DesktopQuit.Available) MakeBig(row, "Quit", null, DesktopQuit.Ask);
        pauseLayer.gameObject.SetActive(false);
    }

    Button Setting(string name, Action onClick, Func<string> label)
    {
        var b = MakeBig(settingsGrid, name, null, onClick);
        AutoSize(Label(b), 34);
        if (label != null) Live(Label(b), label);
        return b;
    }

    /// <summary>A volume steps by a fifth per tap and wraps to silent after full.</summary>
    void Volume(string name, Func<float> get, Action<float> set)
    {
        Setting(name, () => { set((Mathf.Round(get() * 5f) + 1) % 6 / 5f); Sfx.Save(); },
            () => name + " " + Mathf.RoundToInt(get() * 100) + "%");
    }

    void Live(TMP_Text t, Func<string> f)
    {
        t.text = f();
        liveText.Add((t, f));
    }

    // ---------------------------------------------------------------- every frame

    void Update()
    {
        HookToasts();
        ApplyScale();
        var g = Game.I;
        if (g)
        {
            for (int i = 0; i < 4; i++) Set(resText[i], ResNames[i] + " " + Mathf.FloorToInt(g.res[ResOrder[i]]));
            Set(resText[4], "Pop " + g.PopUsed + "/" + g.PopCap);
            Set(statusText, RaidDirector.I ? RaidDirector.I.StatusText() : "");
            Set(bellLabel, g.alarm ? "All clear" : "Alarm");
            SetSelected(bellBtn, BK.Round, g.alarm);
        }
        Set(trustText, "Trust " + Kehillah.Trust);
        Set(badgeName, Kehillah.BadgeName);
        Set(badgeSub, Kehillah.BadgeSub);
        pauseIcon.sprite = GameSpeed.Paused ? GameSpeed.PlayIcon : GameSpeed.PauseIcon;
        SetSelected(speedBtn, BK.Round, GameSpeed.Speed == 2 && !GameSpeed.Paused);

        bool win = Minyan.WindowOpen;
        if (minyan.gameObject.activeSelf != win) minyan.gameObject.SetActive(win);
        if (win)
        {
            int s = Mathf.Max(0, Mathf.CeilToInt(Minyan.Left));
            Set(MinyanCountText, "Minyan " + Minyan.CountText);
            Set(MinyanClockText, Minyan.Open + "  " + s / 60 + ":" + (s % 60).ToString("00"));
        }

        // The mission's own cards stand alone: no toast or question under them.
        if (toast.gameObject.activeSelf && ((toastT -= Time.unscaledDeltaTime) <= 0f || M01Letter.HidesToasts))
            toast.gameObject.SetActive(false);
        bool ev = Kehillah.Current != null && !M01Letter.HidesToasts;
        if (eventCard.gameObject.activeSelf != ev) eventCard.gameObject.SetActive(ev);
        bool paused = GameSpeed.Paused && !SettingsOpen && !MainMenu.Showing;
        if (pauseLayer.gameObject.activeSelf != paused)
        {
            pauseLayer.gameObject.SetActive(paused);
            if (paused) pauseLayer.SetAsLastSibling();
        }
        // The fade back after a story; hiding is at once.
        if (!storyHidden && group.alpha < 1f) group.alpha = Mathf.MoveTowards(group.alpha, 1f, Time.unscaledDeltaTime / 0.35f);

        SelectionTick();
        if (infoTitleF != null) { Set(infoTitle, infoTitleF()); Set(infoDetail, infoDetailF()); }
        foreach (var (t, f) in liveText) Set(t, f());
        foreach (var (b, can) in liveButtons) if (b) b.interactable = can();
    }

    void LateUpdate()
    {
        // After the rig has turned this frame: north on the needle is north on screen.
        bool off = CameraRig.I && CameraRig.I.OffNorth;
        if (compass.gameObject.activeSelf != off) compass.gameObject.SetActive(off);
        if (off) needle.localRotation = Quaternion.Euler(0, 0, CameraRig.I.yaw);
        Layout();
        // The card column runs whenever a card can be up; it also puts the toast under it.
        if (Campaign.I || M01Letter.I) HudCardStack.Layout();
    }

    void Layout()
    {
        bool port = Screen.height > Screen.width;
        Vector2 size = SafeRoot.rect.size, top = Vector2.one, mid = new Vector2(1, 0.5f);
        // Where the screen is shorter than the rail's column, the rail shrinks from its top
        // corner until Idle's foot is on screen; its height in its own units grows to match.
        float railH = size.y - 24, railFit = Mathf.Min(1f, railH / RailTall), clearOfRail = size.x - RailW - 24;
        rail.localScale = Vector3.one * railFit;
        rail.sizeDelta = new Vector2(RailW, (railH /= railFit) - size.y);
        // Portrait stacks the rail down from Menu and Sefer; landscape centres Pause on the
        // right edge and hangs the rest below it, with the compass under Sefer. On a short rail
        // Pause goes down until its group is clear of the compass's place.
        if (port)
        {
            Rail(PauseButton, top, -2 * Step); Rail(SpeedButton, top, -3 * Step); Rail(compass, top, -4 * Step);
            Rail(BellButton, top, -4 * Step - 146); Rail(IdleButton, top, -5 * Step - 146);
        }
        else
        {
            float y = Mathf.Min(0f, railH / 2 - (2 * Step + 146 + Round / 2));
            Rail(compass, top, -2 * Step); Rail(PauseButton, mid, y); Rail(SpeedButton, mid, y - Step);
            Rail(BellButton, mid, y - 2 * Step); Rail(IdleButton, mid, y - 3 * Step);
        }
        // The resource rows shrink to the width left of the rail; the status row stays under them.
        float rowFit = Mathf.Min(1f, (clearOfRail - 8) / topBar.sizeDelta.x);
        topBar.localScale = Row2.localScale = Vector3.one * rowFit;
        Row2.anchoredPosition = new Vector2(8, -8 - 62 * rowFit);
        // The left column the cards use; toasts and questions keep to it, clear of the rail.
        float colW = size.x - HudCardStack.Left - HudCardStack.RightPad;
        At(toast, new Vector2(0, 1), new Vector2(HudCardStack.Left, ToastTop), new Vector2(Mathf.Min(900, colW), 112));
        float ew = Mathf.Min(900, colW);
        At(eventCard, new Vector2(0, 0.5f), new Vector2(HudCardStack.Left + (colW - ew) / 2, 40), new Vector2(ew, 480));
        // The minyan window stands right of the rows (of the badge in portrait) while it fits clear
        // of the rail; else under the badge, shrunk to end by -304, where the card column's gap begins.
        var mp = port ? new Vector2(440, -126) : new Vector2(880, -8);
        bool beside = mp.x + minyan.sizeDelta.x <= clearOfRail;
        At(minyan, new Vector2(0, 1), beside ? mp : new Vector2(8, -210), minyan.sizeDelta);
        minyan.localScale = Vector3.one * (beside ? 1f : (304 - 210) / minyan.sizeDelta.y);

        // Selection: the plate bottom-left (across the bottom in portrait), the actions beside
        // or above it, never under the rail.
        At(InfoPlate, Vector2.zero, new Vector2(12, 12), port ? new Vector2(size.x - 24, 180) : new Vector2(440, 220));
        int n = Shown(ActionGrid);
        float step = Cell + 10, x0 = port ? 12 : 464, y0 = port ? 204 : 12, xMax = size.x - (port ? 12 : RailW + 20);
        int cols = Mathf.Clamp(Mathf.FloorToInt((xMax - x0 + 10) / step), 1, 7);
        float Tall(int c) => Mathf.CeilToInt(n / (float)c) * step - 10;   // the grid's height in c columns
        float gridFit = 1f;
        // The grid's top is under every top-left panel that reaches over its columns, and in
        // portrait under the rail, or beside the rail, narrower.
        float head = 0f;
        foreach (var panel in new[] { Row2, KehBadge, minyan })
            if (panel.gameObject.activeSelf && panel.anchoredPosition.x + panel.sizeDelta.x * panel.localScale.x > x0)
                head = Mathf.Max(head, -panel.anchoredPosition.y + panel.sizeDelta.y * panel.localScale.y);
        var room = port ? new List<(float x, float xMax, float yMax)> { (x0, xMax, size.y - 22 - RailTall * railFit),
                                                                       (x0, clearOfRail, size.y - head - 10) }
                        : new List<(float x, float xMax, float yMax)> { (x0, xMax, size.y - head - 10) };
        // It keeps clear of the left column's cards (the quest cards) too: below them or right of them.
        if (Cards(out float cardsTop, out float cardsBottom, out float cardsRight) && cardsRight > x0)
            room = room.SelectMany(r => new[] { (r.x, r.xMax, Mathf.Min(r.yMax, cardsBottom - 10)),
                                                (cardsRight + 10, r.xMax, Mathf.Min(r.yMax, cardsTop)) }).ToList();
        // Where its rows would reach past the first room's top, it goes to the room that lets it
        // stay biggest, and shrinks to fit there.
        if (y0 + Tall(cols) > room[0].yMax)
        {
            float best = 0f;
            for (int c = 1; c <= 7; c++)
                foreach (var (x, xm, yMax) in room)
                {
                    float s = Mathf.Min(1f, (xm - x) / (c * step - 10), (yMax - y0) / Tall(c));
                    if (s > best) { best = gridFit = s; cols = c; x0 = x; }
                }
        }
        actionLayout.constraintCount = cols;
        At(ActionGrid, Vector2.zero, new Vector2(x0, y0), new Vector2(Mathf.Min(n, cols) * step - 10, Tall(cols)));
        ActionGrid.localScale = Vector3.one * gridFit;

        int sc = port ? 2 : 4, m = Shown(settingsGrid);
        // Settings cells stay 140 tall: a board-size tap target.
        gridLayout.cellSize = new Vector2(port ? 440 : 320, 140);
        gridLayout.constraintCount = sc;
        float gw = sc * gridLayout.cellSize.x + (sc - 1) * 16, gh = Mathf.CeilToInt(m / (float)sc) * 156 - 16;
        At(settingsGrid, new Vector2(0.5f, 1), new Vector2(0, -100), new Vector2(gw, gh));
        settings.sizeDelta = new Vector2(gw + 64, gh + 196);
        // A large UI size shrinks the panel until it fits on screen clear of the Menu roundel:
        // between the rails, or across the width below the roundel's band, whichever is bigger.
        float fit = Mathf.Max(Mathf.Min(1f, (size.x - 2 * (RailW + 24)) / (gw + 64), (size.y - 48) / (gh + 196)),
                              Mathf.Min(1f, (size.x - 48) / (gw + 64), (size.y - 2 * (Round + 36)) / (gh + 196)));
        settings.localScale = Vector3.one * fit;
    }

    /// <summary>The box the left column's cards (the quest cards) take, in safe-root units from the
    /// bottom-left; false when none is up.</summary>
    bool Cards(out float top, out float bottom, out float right)
    {
        top = 0f; bottom = float.MaxValue; right = 0f;
        foreach (var card in new[] { M01Letter.I ? M01Letter.I.QuestCard : null, Campaign.I ? Campaign.I.QuestCard : null })
            if (card && card.gameObject.activeInHierarchy)
            {
                float y = SafeRoot.rect.height + card.anchoredPosition.y;   // HudCardStack pins each by its top-left
                top = Mathf.Max(top, y); bottom = Mathf.Min(bottom, y - card.sizeDelta.y * card.localScale.y);
                right = Mathf.Max(right, card.anchoredPosition.x + card.sizeDelta.x * card.localScale.x);
            }
        return right > 0f;
    }

    void Rail(RectTransform rt, Vector2 anchor, float y) => At(rt, anchor, new Vector2(0, y), rt.sizeDelta);

    // ---------------------------------------------------------------- the selection panel

    /// <summary>Rebuilds the plate and the actions when what they are for changes.</summary>
    void SelectionTick()
    {
        var g = Game.I;
        if (!g) return;
        // The build menu gives way to what it started and to a building chosen instead.
        if (buildOpen && (g.placing.HasValue || WallTool.Active || g.selectedBuilding)) buildOpen = false;
        var b = g.selectedBuilding;
        int mode = WallTool.Active ? 1 : g.placing.HasValue ? 2 : buildOpen ? 3 : b ? 4
            : g.selection.Count > 0 ? 5 : g.selectedAnimal ? 6 : 0;
        var key = (mode, mode == 4 ? b : mode == 6 ? (UnityEngine.Object)g.selectedAnimal : null,
            mode == 4 ? b.complete : mode == 5 && g.selection.Any(u => u && u.kind == UnitKind.Villager),
            mode == 5 && g.selection.Any(u => u && u.kind != UnitKind.FishingBoat),
            mode == 1 ? (int)WallTool.I.mode : mode == 2 ? (int)g.placing.Value : mode == 3 && Roads.Worms ? 1 : 0);
        if (key.Equals(selKey)) return;
        selKey = key;

        foreach (Transform c in ActionGrid) { c.gameObject.SetActive(false); Destroy(c.gameObject); }
        liveButtons.Clear();
        infoTitleF = infoDetailF = null;
        switch (mode)
        {
            case 1:
                Info(() => WallTool.I.mode == WallTool.Mode.Gate ? "Gate" : "Wall", () => WallTool.I.Summary());
                Act("Confirm", null, () => WallTool.I.Confirm());
                Act("Cancel", null, () => WallTool.I.End());
                break;
            case 2:
                var pd = Defs.Builds[g.placing.Value];
                Info(() => pd.name, () => pd.cost.ToString());
                Act("Rotate", "90°", () => g.RotateGhost(90f));
                Act("Turn", "15°", () => g.RotateGhost(15f));
                Act("Cancel", null, g.CancelPlacement);
                break;
            case 3:
                foreach (var k in Defs.BuildMenu)
                {
                    var d = Defs.Builds[k];
                    Act(d.shortName, d.cost.Short(), () => Begin(k), () => Game.I.CanAfford(d.cost), d.cost.Short() + "  " + d.desc);
                }
                Act("Back", null, () => buildOpen = false);
                break;
            case 4: BuildingActions(b); break;
            case 5: UnitActions(g.selection); break;
            case 6:
                var a = g.selectedAnimal;
                Info(() => a ? a.DisplayName : "", () => a && a.farm ? "In the pen " + Animal.InPen(a.farm) + "/" + Animal.Cap : "");
                Act("Bring to the shochet", null, () => Game.I.CallAnimalToShochet());
                break;
        }
        InfoPlate.gameObject.SetActive(infoTitleF != null);
        ActionGrid.gameObject.SetActive(Shown(ActionGrid) > 0);
    }

    /// <summary>Wall and Gate lay lines with the wall tool; everything else is a placed ghost.</summary>
    static void Begin(BuildKind k)
    {
        if (k == BuildKind.Palisade || k == BuildKind.Gate)
        {
            WallTool.Ensure();
            WallTool.I.Begin(k == BuildKind.Gate ? WallTool.Mode.Gate : WallTool.Mode.Wall);
        }
        else Game.I.BeginPlacement(k);
    }

    void BuildingActions(Building b)
    {
        var d = b.def;
        Info(() => d.name + (b.kind == BuildKind.BeisMedrash ? " · level " + b.level : ""), () => Detail(b));
        if (b.team != Team.Player || !b.complete) return;
        switch (b.kind)
        {
            case BuildKind.TownCenter: Train(b, UnitKind.Villager, "Villager"); Train(b, UnitKind.Scout, "Scout"); break;
            case BuildKind.Dock: Train(b, UnitKind.FishingBoat, "Boat"); break;
            case BuildKind.ShochetHouse:
                Appoint(b, UnitKind.Shochet, "Appoint");
                Act("Bring to the shochet", null, () => Game.I.CallAnimalToShochet());
                break;
            case BuildKind.Synagogue:
                Appoint(b, UnitKind.Rov, "Appoint rov");
                Act("Hire a Shamash", ShamashHire.Cost.Short(), () => ShamashHire.TryHire(b), () => ShamashHire.CanHire);
                Act("Gather the minyan", null, () => Minyan.WalkIdleMen(), () => Minyan.WindowOpen);
                break;
            case BuildKind.BeisDin: Appoint(b, UnitKind.Dayan, "Appoint dayan"); break;
            case BuildKind.BeisMedrash:
                Act("Learn", null, () => Learn(b), () => b.Room > 0);
                Act("Upgrade", "+5 seats", () => b.UpgradeLevel(), () => b.level < Building.MaxLevel);
                break;
            case BuildKind.Farm:
                Act("Buy sheep", null, () => Game.I.BuyAnimal(b, AnimalKind.Sheep));
                Act("Buy cow", null, () => Game.I.BuyAnimal(b, AnimalKind.Cow));
                break;
        }
    }

    void Train(Building b, UnitKind k, string label) => Act(label, Defs.Units[k].cost.Short(), () => b.Train(k));
    void Appoint(Building b, UnitKind k, string label) => Act(label, Defs.Units[k].cost.Short(), () => Game.I.Appoint(k, b));

    void UnitActions(List<Unit> sel)
    {
        Info(() => sel.Count == 1 && sel[0] ? sel[0].DisplayName : sel.Count + " selected",
            () => sel.Count == 1 && sel[0] ? "HP " + Mathf.CeilToInt(sel[0].hp) + "/" + Mathf.CeilToInt(sel[0].maxHp) : "");
        if (sel.Any(u => u && u.kind == UnitKind.Villager)) Act("Build", null, OpenBuildMenu);
        if (sel.Any(u => u && u.kind != UnitKind.FishingBoat))
            Act("Explore", null, () => { foreach (var u in sel.ToList()) if (u && u.kind != UnitKind.FishingBoat) u.CmdExplore(); });
        Act("Stop", null, () => { foreach (var u in sel.ToList()) if (u) u.CmdStop(); });
    }

    static string Detail(Building b)
    {
        if (!b) return "";
        if (!b.complete) return "Being built " + Mathf.RoundToInt(b.progress * 100) + "%";
        var s = "HP " + Mathf.CeilToInt(b.hp) + "/" + Mathf.CeilToInt(b.maxHp);
        if (b.GarrisonCap > 0) s += "\nInside " + b.garrison.Count + "/" + b.GarrisonCap;
        if (b.queue.Count > 0)
        {
            var u = Defs.Units[b.queue[0]];
            s += "\nTraining " + u.name + " " + Mathf.RoundToInt(100f * b.trainTimer / (u.train * Game.I.TrainMul)) + "%"
                + (b.queue.Count > 1 ? " · " + (b.queue.Count - 1) + " more" : "");
        }
        if (b.kind == BuildKind.Farm) s += "\nIn the pen " + Animal.InPen(b) + "/" + Animal.Cap;
        return s;
    }

    /// <summary>Men go in to sit and learn: idle ones first, then the nearest, four a tap, never
    /// more than the seats left.</summary>
    static void Learn(Building hall)
    {
        var g = Game.I;
        var men = g.units.Where(u => u && !u.dead && !u.hurt && !u.inside && !u.shamash && !u.scholar
                && u.team == Team.Player && u.kind == UnitKind.Villager && u.state != Unit.State.Garrison)
            .OrderBy(u => u.state == Unit.State.Idle ? 0 : 1)
            .ThenBy(u => (u.transform.position - hall.transform.position).sqrMagnitude)
            .Take(Mathf.Min(hall.Room, 4)).ToList();
        foreach (var u in men) u.CmdGarrison(hall);
        g.Toast(men.Count == 0 ? "No one is free to learn" : men.Count + (men.Count == 1 ? " man goes" : " men go") + " in to learn");
    }

    void Info(Func<string> title, Func<string> detail) { infoTitleF = title; infoDetailF = detail; }

    Button Act(string label, string sub, Action onClick, Func<bool> can = null, string tip = null)
    {
        var b = MakeBig(ActionGrid, label, sub, onClick, false, tip);
        foreach (var t in b.GetComponentsInChildren<TMP_Text>(true)) AutoSize(t, 32);
        if (can != null) { liveButtons.Add((b, can)); b.interactable = can(); }
        return b;
    }

    // ---------------------------------------------------------------- actions and read-outs

    void RingBell()
    {
        var g = Game.I;
        if (!g) return;
        if (g.alarm) g.AllClear(); else g.RingAlarm();
    }

    public void OpenBuildMenu()
    {
        buildOpen = true;
        SelectionTick();
    }

    /// <summary>Rebuilds the selection panel now (reached by SendMessage).</summary>
    public void ForceRebuild()
    {
        selKey = (-1, null, false, false, 0);
        SelectionTick();
    }

    /// <summary>The Menu button: opens the menu, or closes it when it is up.</summary>
    public void OpenSettings()
    {
        if (SettingsOpen) { CloseSettings(); return; }
        settings.gameObject.SetActive(true);
        settings.SetAsLastSibling();
        HideHoverTip();
    }

    public void OpenSettingsOrToggle() => OpenSettings();
    public void ToggleSettings() => OpenSettings();
    public void CloseSettings() => settings.gameObject.SetActive(false);
    public void TapUiScaleForTest() => uiScaleBtn.onClick.Invoke();
    public void TapUpdateForTest() => checkBtn.onClick.Invoke();

    /// <summary>Game.onToast lands here. The line stays a few seconds, longer for long lines.</summary>
    public void Toast(string msg)
    {
        if (string.IsNullOrEmpty(msg) || M01Letter.HidesToasts) return;
        toastText.text = msg;
        toastT = 3.5f + 0.05f * msg.Length;
        toast.gameObject.SetActive(true);
    }

    public void ClearToast() => toast.gameObject.SetActive(false);

    public void ClearToastIf(Func<string, bool> pred)
    {
        if (toast.gameObject.activeSelf && pred(toastText.text)) ClearToast();
    }

    /// <summary>Where the toast's top sits below the safe root's top.</summary>
    /// <summary>A toast under a long card column still ends on screen.</summary>
    float ToastTop => Mathf.Max(toastY, 124 - SafeRoot.rect.height);

    public void SetToastOffset(float y)
    {
        toastY = y;
        toast.anchoredPosition = new Vector2(toast.anchoredPosition.x, ToastTop);
    }

    /// <summary>What the badge is and what the next tier asks for.</summary>
    public string KehillahHint()
    {
        string next = Kehillah.Tier == 0 ? "Next: a shochet in his house, 12 people, and a shul, mikveh or farm."
            : Kehillah.Tier == 1 ? "Next: a rov, a shul, 18 people and learning 80."
            : Kehillah.Tier == 2 ? "Next: a beis din of three, 24 people and learning 200."
            : "The kehillah stands whole.";
        return Kehillah.BadgeName + " (" + Kehillah.BadgeSub + "), trust " + Kehillah.Trust + ". " + next;
    }

    /// <summary>Draws the question Kehillah.Current asks, one button a choice. A question is
    /// read at normal speed, so a card opening drops 2x.</summary>
    void ShowEvent()
    {
        foreach (Transform c in choices) { c.gameObject.SetActive(false); Destroy(c.gameObject); }
        var card = Kehillah.Current;
        if (card == null) return;
        GameSpeed.ToNormal("kehillah card");
        eventTitle.text = card.title;
        eventBody.text = card.body;
        if (card.optA != null) AutoSize(Label(MakeBig(choices, card.optA, null, Kehillah.ChooseA, true)), 34);
        if (card.optB != null) AutoSize(Label(MakeBig(choices, card.optB, null, Kehillah.ChooseB)), 34);
        eventCard.SetAsLastSibling();
    }

    public void ShowHoverTip(string title, string detail, Vector2 screenPos)
    {
        tipText.text = string.IsNullOrEmpty(detail) ? title : title + "\n" + detail;
        tip.gameObject.SetActive(true);
        tip.SetAsLastSibling();
        // Screen pixels to safe-root units, beside the pointer and kept on screen.
        var p = (screenPos - (Vector2)SafeRoot.position) / SafeRoot.lossyScale.x + new Vector2(18, 18);
        var r = SafeRoot.rect;
        tip.anchoredPosition = new Vector2(Mathf.Min(p.x, r.xMax - tip.sizeDelta.x), Mathf.Min(p.y, r.yMax - tip.sizeDelta.y));
    }

    public void HideHoverTip() => tip.gameObject.SetActive(false);

    /// <summary>A story hides the live HUD at once and fades it back when it ends.</summary>
    public void HideForStory(bool hide)
    {
        storyHidden = hide;
        group.blocksRaycasts = !hide;
        if (hide) { group.alpha = 0f; HideHoverTip(); }
    }

    /// <summary>An active button under the HUD by its label or its object name, or null.</summary>
    public RectTransform FindButton(string labelOrName)
    {
        if (!canvas) return null;
        foreach (var b in canvas.GetComponentsInChildren<Button>())
        {
            var t = b.GetComponentInChildren<TMP_Text>();
            if (b.name == labelOrName || b.name == "Btn_" + labelOrName || (t && t.text == labelOrName))
                return (RectTransform)b.transform;
        }
        return null;
    }

    // ---------------------------------------------------------------- the kit

    public RectTransform NewRt(string name, Transform parent)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        return rt;
    }

    public static void StretchRt(RectTransform rt, float left = 0, float bottom = 0, float right = 0, float top = 0)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(left, bottom); rt.offsetMax = new Vector2(-right, -top);
    }

    public TMP_Text MakeText(RectTransform parent, string text, float size, bool bold, TextAnchor anchor, Color color)
        => MakeTextF(parent, text, size, bold ? F.Bold : F.Reg, anchor, color);

    /// <summary>A text filling its parent. It takes no taps (anything under UI counts as over UI
    /// for the town's input), and carries the HUD's dark edge so it reads over the town.</summary>
    public TMP_Text MakeTextF(RectTransform parent, string text, float size, F font, TextAnchor anchor, Color color)
    {
        var rt = NewRt("Text", parent);
        StretchRt(rt);
        var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.fontStyle = font == F.Reg ? FontStyles.Normal : FontStyles.Bold;
        t.alignment = Align(anchor);
        t.color = color;
        t.textWrappingMode = TextWrappingModes.Normal;
        t.raycastTarget = false;
        var edge = rt.gameObject.AddComponent<Outline>();
        edge.effectColor = new Color(0, 0, 0, 0.6f);
        edge.effectDistance = new Vector2(1.5f, -1.5f);
        return t;
    }

    /// <summary>The text's material: "Page" is plain print on paper, without the HUD's edge.</summary>
    public void SetMat(TMP_Text t, string style)
    {
        var edge = t ? t.GetComponent<Outline>() : null;
        if (edge) edge.enabled = style != "Page";
    }

    static TextAlignmentOptions Align(TextAnchor a)
    {
        switch (a)
        {
            case TextAnchor.UpperLeft: return TextAlignmentOptions.TopLeft;
            case TextAnchor.UpperCenter: return TextAlignmentOptions.Top;
            case TextAnchor.UpperRight: return TextAlignmentOptions.TopRight;
            case TextAnchor.MiddleLeft: return TextAlignmentOptions.Left;
            case TextAnchor.MiddleRight: return TextAlignmentOptions.Right;
            case TextAnchor.LowerLeft: return TextAlignmentOptions.BottomLeft;
            case TextAnchor.LowerCenter: return TextAlignmentOptions.Bottom;
            case TextAnchor.LowerRight: return TextAlignmentOptions.BottomRight;
            default: return TextAlignmentOptions.Center;
        }
    }

    public Image MakeKitPlate(RectTransform rt, string kitSprite)
    {
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = K(kitSprite);
        return img;
    }

    /// <summary>A big plate button named Btn_label: the label, an optional sub-line under it, and
    /// the press sink. A tip shows on mouse hover.</summary>
    public Button MakeBig(Transform parent, string label, string sub, Action onClick, bool primary = false, string tip = null)
    {
        var rt = NewRt("Btn_" + label, parent);
        rt.sizeDelta = new Vector2(360, 120);
        var img = MakeKitPlate(rt, primary ? "btn_menu_primary_normal" : "btn_menu_normal");
        var b = rt.gameObject.AddComponent<Button>();
        b.targetGraphic = img;
        if (onClick != null) b.onClick.AddListener(() => onClick());
        var col = primary ? Ink : Cream;
        var t = MakeTextF(rt, label, 40, F.Semi, TextAnchor.MiddleCenter, col);
        t.name = "Label";
        StretchRt(t.rectTransform, 14, 6, 14, 6);
        if (sub != null)
        {
            t.rectTransform.anchorMin = new Vector2(0, 0.42f);
            var s = MakeTextF(rt, sub, 30, F.Reg, TextAnchor.UpperCenter, col);
            s.name = "Sub";
            s.rectTransform.anchorMax = new Vector2(1, 0.42f);
        }
        rt.gameObject.AddComponent<PressShift>();
        if (tip != null) HoverHint.Attach(b, label, tip);
        return b;
    }

    /// <summary>The smaller carved plate of cards and panels.</summary>
    public Button MakeCarved(RectTransform parent, string label, Action onClick, bool primary)
    {
        var b = MakeBig(parent, label, null, onClick, primary);
        ((Image)b.targetGraphic).sprite = K(primary ? "btn_carved_primary" : "btn_carved");
        ((RectTransform)b.transform).sizeDelta = new Vector2(300, 110);
        Label(b).fontSize = 36;
        return b;
    }

    /// <summary>A labelled roundel on the rail, named Round_icon, placed at pos under the rail's top.</summary>
    public Button AddRound(string icon, string label, Action onClick, Vector2 pos, out TMP_Text labelText)
    {
        var b = Roundel("Round_" + icon, Round, onClick);
        ((RectTransform)b.transform).anchoredPosition = pos;
        labelText = MakeTextF((RectTransform)b.transform, label, 30, F.Semi, TextAnchor.MiddleCenter, Cream);
        StretchRt(labelText.rectTransform, 6, 6, 6, 6);
        return b;
    }

    Button Roundel(string name, float size, Action onClick)
    {
        var rt = At(NewRt(name, rail), Vector2.one, Vector2.zero, new Vector2(size, size));
        var b = rt.gameObject.AddComponent<Button>();
        b.targetGraphic = MakeKitPlate(rt, "round");
        b.onClick.AddListener(() => onClick());
        return b;
    }

    Image Icon(Button b, Sprite s)
    {
        var rt = NewRt("Icon", b.transform);
        StretchRt(rt, 22, 22, 22, 22);
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = s;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>A small round mark on a button's top-right corner, such as the Sefer's "!".</summary>
    public RectTransform AddBadge(Button b, string text)
    {
        var rt = At(NewRt("Badge", b.transform), Vector2.one, new Vector2(17, 17), new Vector2(50, 50));
        MakeKitPlate(rt, "badge").raycastTarget = false;
        MakeTextF(rt, text, 34, F.Bold, TextAnchor.MiddleCenter, Cream);
        return rt;
    }

    public void SetSelected(Button b, BK kind, bool on)
    {
        var img = b ? b.targetGraphic as Image : null;
        if (img) img.sprite = K(kind == BK.Menu ? (on ? "btn_menu_primary_normal" : "btn_menu_normal") : (on ? "round_primary" : "round"));
    }

    /// <summary>Four gold corner marks, each size across, inset from the edges.</summary>
    public void Corners(RectTransform rt, float size, float inset)
    {
        for (int i = 0; i < 4; i++)
        {
            // 0 top-left, 1 top-right, 2 bottom-right, 3 bottom-left: the sprite's L turns with it.
            var a = new Vector2(i == 1 || i == 2 ? 1 : 0, i < 2 ? 1 : 0);
            var c = NewRt("Corner" + i, rt);
            c.anchorMin = c.anchorMax = a;
            c.sizeDelta = new Vector2(size, size);
            c.anchoredPosition = new Vector2(a.x > 0 ? -1 : 1, a.y > 0 ? -1 : 1) * (inset + size / 2);
            c.localRotation = Quaternion.Euler(0, 0, -90f * i);
            MakeKitPlate(c, "corner").raycastTarget = false;
        }
    }

    /// <summary>A thin gold rule across parent, y below its top, inset left and right.</summary>
    public void Divider(RectTransform parent, float y, float left, float right)
    {
        var d = NewRt("Divider", parent);
        d.anchorMin = Vector2.up; d.anchorMax = Vector2.one;
        d.offsetMin = new Vector2(left, y - 1.5f); d.offsetMax = new Vector2(-right, y + 1.5f);
        var img = d.gameObject.AddComponent<Image>();
        img.color = new Color(Gold.r, Gold.g, Gold.b, 0.55f);
        img.raycastTarget = false;
    }

    /// <summary>A track filling parent and its fill, returned for SetProgress.</summary>
    public RectTransform MakeProgress(RectTransform parent, out Image fill)
    {
        var track = NewRt("Track", parent);
        StretchRt(track);
        var bg = track.gameObject.AddComponent<Image>();
        bg.color = new Color(0, 0, 0, 0.45f); bg.raycastTarget = false;
        var f = NewRt("Fill", track);
        StretchRt(f);
        fill = f.gameObject.AddComponent<Image>();
        fill.color = Gold; fill.raycastTarget = false;
        SetProgress(f, 0f);
        return f;
    }

    public static void SetProgress(RectTransform fill, float frac)
    {
        if (fill) fill.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);
    }

    static readonly Dictionary<string, Sprite> kit = new Dictionary<string, Sprite>();

    /// <summary>Kit sprite by name. There is no art: each is a small texture drawn once in code (a
    /// framed plate, a disc, a corner, a needle) and cached.</summary>
    public Sprite K(string name)
    {
        if (kit.TryGetValue(name, out var s) && s) return s;
        const int S = 64; const float R = S / 2f;
        var edge = new Color32(201, 156, 78, 255);
        var fill = name.Contains("primary") ? new Color32(222, 178, 92, 255)
            : name.StartsWith("panel") ? new Color32(30, 22, 15, 222)
            : name == "badge" ? new Color32(176, 48, 36, 255)
            : name.Contains("carved") ? new Color32(84, 58, 34, 240) : new Color32(64, 44, 27, 238);
        var px = new Color32[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float dx = x + .5f - R, dy = y + .5f - R, r = Mathf.Sqrt(dx * dx + dy * dy);
                Color32 c;
                if (name == "corner") c = x < 5 || y >= S - 5 ? edge : default;            // an L, top-left
                else if (name == "needle")                                                   // north half red
                    c = Mathf.Abs(dx) < 6f * (1f - Mathf.Abs(dy) / R) ? (dy > 0 ? new Color32(214, 64, 48, 255) : new Color32(236, 226, 204, 255)) : default;
                else if (name.StartsWith("round") || name == "badge") c = r < R - 3 ? fill : r < R ? edge : default;
                else c = x < 3 || y < 3 || x >= S - 3 || y >= S - 3 ? edge : fill;
                px[y * S + x] = c;
            }
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply();
        tex.wrapMode = TextureWrapMode.Clamp;
        s = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
        s.name = name;
        kit[name] = s;
        return s;
    }

    // ---------------------------------------------------------------- small helpers

    static RectTransform At(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    static void Band(RectTransform rt, Vector2 min, Vector2 max, float side, float pad)
    {
        rt.anchorMin = min; rt.anchorMax = max;
        rt.offsetMin = new Vector2(side, pad); rt.offsetMax = new Vector2(-side, -pad);
    }

    /// <summary>A plate; a blocking one keeps taps on it from reaching the town.</summary>
    void Plate(RectTransform rt, bool block) => MakeKitPlate(rt, "panel_info").raycastTarget = block;

    /// <summary>A row of equal buttons along the bottom of a card.</summary>
    RectTransform Row(RectTransform card, string name)
    {
        var row = NewRt(name, card);
        row.anchorMin = Vector2.zero; row.anchorMax = Vector2.right; row.pivot = new Vector2(0.5f, 0);
        row.sizeDelta = new Vector2(-80, 130); row.anchoredPosition = new Vector2(0, 30);
        var hl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        hl.spacing = 18;
        hl.childControlWidth = hl.childControlHeight = true;
        hl.childForceExpandWidth = hl.childForceExpandHeight = true;
        return row;
    }

    /// <summary>Children shown (those on their way out are already hidden).</summary>
    static int Shown(Transform t)
    {
        int n = 0;
        foreach (Transform c in t) if (c.gameObject.activeSelf) n++;
        return n;
    }

    static TMP_Text Label(Button b) => b.GetComponentInChildren<TMP_Text>(true);

    /// <summary>Shrinks to fit, never under the 30 px floor every HUD text keeps.</summary>
    static TMP_Text AutoSize(TMP_Text t, float max)
    {
        t.enableAutoSizing = true;
        t.fontSizeMin = 30;
        t.fontSizeMax = t.fontSize = max;
        return t;
    }

    /// <summary>Only a changed text is set, so TextMeshPro does not rebuild every frame.</summary>
    static void Set(TMP_Text t, string s)
    {
        if (t && t.text != s) t.text = s;
    }
}
