using UnityEngine;

/// <summary>
/// Runtime display mode for desktop players: fullscreen or windowed, resolution and UI scale,
/// saved in PlayerPrefs and restored at startup.
/// </summary>
public static class DisplaySettings {
    const string KMode = "shum_win_mode";   /* 1 = fullscreen, 0 = windowed */
    const string KWres = "shum_win_w";
    const string KHres = "shum_win_h";
    const string KScale = "shum_ui_scale";  /* 80..200 percent */

    /// <summary>
    /// Lets edge panning run in windowed mode.
    /// </summary>
    public static bool ForceEdgePan;

    /* HUD text and panels share one scale. */
    public static float UiScale => UiScalePct / 100f;
    public static int UiScalePct { get; private set; } = 100;

    /// <summary>
    /// A fullScreen flag with Windowed mode still counts as windowed.
    /// </summary>
    public static bool Fullscreen => Screen.fullScreen && Screen.fullScreenMode != FullScreenMode.Windowed;

    static bool Has(string n) { foreach (var a in System.Environment.GetCommandLineArgs()) if (a == n) return true; return false; }

    /* One of these flags means the launch owns the display; the saved mode is then not restored, and the
     * player's own options menu can still change it afterwards. */
    static bool CliSetsScreen => Has("-screen-width") || Has("-screen-height") || Has("-screen-fullscreen");

    /* The options menu is a desktop-build feature: editor and standalone players only. */
    public static bool ShowDesktopOptions => Application.isEditor || Application.platform == RuntimePlatform.WindowsPlayer
        || Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.OSXPlayer;

    /// <summary>
    /// Never on touch-only devices. Otherwise only fullscreen unless forced.
    /// </summary>
    public static bool EdgePanAllowed => !TouchController.IsTouchOnly && (ForceEdgePan || Fullscreen);

    /// <summary>
    /// Runs before the first scene loads, so the first frame already uses the saved mode.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Init() {
        /* Load the UI scale BEFORE any early return, so it applies on every build and launch. */
        UiScalePct = Mathf.Clamp(PlayerPrefs.GetInt(KScale, 100), 80, 200);
        if (!ShowDesktopOptions || CliSetsScreen) return;
        bool fs = PlayerPrefs.GetInt(KMode, 1) == 1;
        int w = PlayerPrefs.GetInt(KWres, 0), h = PlayerPrefs.GetInt(KHres, 0);
        // A saved size below 800×600, including unset zeros, restores only the mode and keeps the
        // current size. A saved 640×480 is accepted by SetResolution but not restored here.
        if (w >= 800 && h >= 600) Screen.SetResolution(w, h, fs ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        else Screen.fullScreenMode = fs ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
    }

    public static void SetFullscreen(bool fs) {
        PlayerPrefs.SetInt(KMode, fs ? 1 : 0); PlayerPrefs.Save();
        // Fullscreen takes the monitor's current resolution, while windowed keeps the current
        // window size. The size is not saved here.
        var r = Screen.currentResolution;
        int w = Screen.width, h = Screen.height;
        if (fs) { w = r.width; h = r.height; }
        Screen.SetResolution(w, h, fs ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public static void SetResolution(int w, int h) {
        // Sizes below 640×480 are ignored and nothing is saved.
        if (w < 640 || h < 480) return;
        PlayerPrefs.SetInt(KWres, w); PlayerPrefs.SetInt(KHres, h); PlayerPrefs.Save();
        Screen.SetResolution(w, h, Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    /* Next entry in the monitor's supported list, or in a fixed preset list when the monitor reports none */
    public static void CycleResolution() {
        var list = Screen.resolutions;
        if (list == null || list.Length == 0) {
            (int w, int h)[] presets = { (1280, 720), (1920, 1080), (2560, 1440), (3840, 2160) };
            // If the current size is not a preset, cur stays 0 and the next pick is 1920×1080.
            int cur = 0;
            for (int i = 0; i < presets.Length; i++)
                if (presets[i].w == Screen.width && presets[i].h == Screen.height) cur = i;
            var pick = presets[(cur + 1) % presets.Length];
            SetResolution(pick.w, pick.h);
            return;
        }
        // Picks the entry nearest the current size by summed width and height difference. On a tie
        // the first entry wins.
        int at = 0, best = int.MaxValue;
        for (int i = 0; i < list.Length; i++) {
            int d = Mathf.Abs(list[i].width - Screen.width) + Mathf.Abs(list[i].height - Screen.height);
            if (d < best) { best = d; at = i; }
        }
        var next = list[(at + 1) % list.Length];
        // Skips entries of the same size, such as other refresh rates, at most once around the
        // list. If every entry has the same size, the result is unchanged.
        for (int k = 2; k <= list.Length && next.width == list[at].width && next.height == list[at].height; k++)
            next = list[(at + k) % list.Length];
        SetResolution(next.width, next.height);
    }

    /* Next UI scale step, in percent */
    public static void CycleUiScale() {
        int[] steps = { 80, 100, 125, 150, 175 };
        int at = 0;
        // A value outside the steps, such as 110 or 200, leaves at 0, so the next step is 100.
        for (int i = 0; i < steps.Length; i++) if (steps[i] == UiScalePct) at = i;
        SetUiScale(steps[(at + 1) % steps.Length]);
    }

    public static void SetUiScale(int pct) {
        UiScalePct = Mathf.Clamp(pct, 80, 200);
        PlayerPrefs.SetInt(KScale, UiScalePct); PlayerPrefs.Save();
    }

    public static string ResolutionLabel => $"{Screen.width}×{Screen.height}";
}
