/*
 * Plays timed story scenes: a chapter intro (chapter 1 or 2) that cross-fades panned and zoomed
 * stills under subtitles and one narration clip, and two M01 scenes that move the camera rig or
 * show stills with one voice clip per beat. A static Play method sets the shared static kind and
 * Chapter, then adds this component to a new GameObject, so Awake reads those statics to build the
 * overlay canvas. Awake sets Time.timeScale to 0, so Update advances its own clock t with unscaled
 * time and looks up the shot, subtitle and fades from fixed time tables. When t reaches Length,
 * Finish runs: it resets the static state, destroys the object and invokes onDone. Static fields
 * expose progress for tests.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>Deterministic story shorts. Still art with restrained motion, subtitles, voice, music.</summary>
public class Cinematic : MonoBehaviour
{
    /// <summary>
    /// Awake sets this true and Finish sets it false. Finish returns early when it is false, so the
    /// timer firing after a Skip press cannot run onDone a second time.
    /// </summary>
    public static bool Playing;
    /// <summary>Which segment to play. Defaults to Chapter 1.</summary>
    public static int Chapter = 1;
    /// <summary>
    /// Points at the most recent instance whose Awake has run.
    /// </summary>
    public static Cinematic I;
    /// <summary>
    /// Called once by Finish, after the object has been queued for destruction.
    /// </summary>
    public Action onDone;

    /// <summary>
    /// Static because the factory must set it before AddComponent runs Awake. Play resets it to
    /// Chapter; the M01 factories leave Chapter unchanged.
    /// </summary>
    private static Kind kind = Kind.Chapter;
    private RawImage a, b;
    private TMP_Text sub, cap;
    private CanvasGroup capGroup, fade;
    private AudioSource vo;
    /// <summary>
    /// Seconds since the scene started, in real time, because Awake freezes timeScale.
    /// </summary>
    private float t;

    /// <summary>
    /// Parallel to S: entry i is shot i's still, or null if the resource was not found, in which
    /// case Place leaves that image untouched.
    /// </summary>
    private Texture2D[] tex;

    private CanvasGroup stillGroup;
    private RawImage stillImg;
    private Texture2D mapTex;
    private Texture2D outroA;
    private Texture2D outroB;
    /// <summary>
    /// Voice stems for the M01 beats; beat i plays shotVo[i].
    /// </summary>
    private string[] shotVo;
    /// <summary>
    /// True while a clip is assigned but not yet played because its audio data is still loading;
    /// CheckVo retries it every frame.
    /// </summary>
    private bool voPending;
    /// <summary>
    /// Unscaled time for the one playback diagnostic; 0 means none is pending.
    /// </summary>
    private float voCheckAt;
    /// <summary>
    /// Counts M01 voice clips that actually started, across all scenes.
    /// </summary>
    public static int VoStarted;

    /// <summary>
    /// Any Chapter value other than 2 uses the chapter 1 tables.
    /// </summary>
    private Shot[] S => Chapter == 2 ? Shots2 : Shots;
    /// <summary>
    /// Chapter 1's 43.35 equals its last shot's t1. Chapter 2's 58.5 runs just past its last shot's
    /// 58.36. The M01 intro's 20 equals its last cut.
    /// </summary>
    private float Length => kind == Kind.M01Intro ? 20f : kind == Kind.M01Outro ? 10f : Chapter == 2 ? 58.5f : 43.35f;
    public float T => t;

    /// <summary>Which subtitle is on now. Empty when none. For tests.</summary>
    public static string CurrentSubtitle { get; private set; } = "";
    /// <summary>Index of the shot photo currently shown, or -1 for an M01 still cut. For tests.</summary>
    public static int ShotIndex { get; private set; } = -1;
    /// <summary>Every distinct subtitle this beat has shown, in order. For tests.</summary>
    public static readonly System.Collections.Generic.List<string> SeenSubtitles = new System.Collections.Generic.List<string>();

    /// <summary>
    /// The statics must be set before AddComponent, because Awake runs inside that call and reads
    /// them.
    /// </summary>
    public static Cinematic Play(Action done, int chapter = 1)
    {
        kind = Kind.Chapter;
        Chapter = chapter;
        var go = new GameObject("Cinematic");
        var c = go.AddComponent<Cinematic>();
        c.onDone = done;
        return c;
    }

    /// <summary>Non-interactive M01 opener with three-second beats.</summary>
    public static Cinematic PlayM01Intro(Action done, bool skip = false)
    {
        // With skip, done runs synchronously and null is returned, so callers must accept a null
        // result.
        if (skip)
        {
            done?.Invoke();
            return null;
        }
        kind = Kind.M01Intro;
        var go = new GameObject("Cinematic");
        var c = go.AddComponent<Cinematic>();
        c.onDone = done;
        return c;
    }

    /// <summary>Non-interactive M01 closing scene before chapter results.</summary>
    public static Cinematic PlayM01Outro(Action done)
    {
        kind = Kind.M01Outro;
        var go = new GameObject("Cinematic");
        var c = go.AddComponent<Cinematic>();
        c.onDone = done;
        return c;
    }

    /// <summary>Preload the M01 letter and Mainz cinematic VO. Loading decompresses the WAV files.</summary>
    public static int PreloadM01Vo()
    {
        // Counts every clip found, whether or not it was already loaded; LoadAudioData is called
        // only on clips still Unloaded.
        int n = 0;
        var stems = new[] {
            "vo_m01_intro_01", "vo_m01_intro_02", "vo_m01_intro_03", "vo_m01_intro_04",
            "vo_m01_outro_01", "vo_m01_outro_02", "vo_m01_success", "vo_m01_late",
            "bark_shamash_letter_depart", "bark_shamash_robbers"
        };
        foreach (var stem in stems)
        {
            var clip = LoadNamedVo(stem);
            if (clip)
            {
                if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                n++;
            }
        }
        Debug.Log($"[VO] preloaded {n} M01 clips");
        return n;
    }

    /// <summary>Named clip loader: the stem itself first, then its voice-suffixed alternates.</summary>
    public static AudioClip LoadNamedVo(string stem)
    {
        if (string.IsNullOrEmpty(stem)) return null;
        // Candidates are tried in order, and every directory is checked for one candidate before
        // the next candidate is tried. For example, "bark_shamash_robbers" tries itself, then _el,
        // _ari, _el_01, _ari_01, so the plain stem in any directory wins over a suffixed file in
        // the first directory.
        var candidates = new System.Collections.Generic.List<string> { stem };
        // This is a substring test anywhere in the stem, so a stem already carrying either voice
        // tag gets no alternates.
        if (!stem.Contains("_el") && !stem.Contains("_ari"))
        {
            candidates.Add(stem + "_el");
            candidates.Add(stem + "_ari");
            // Barks without a number also try the first numbered alternate.
            if (stem.StartsWith("bark_") && !stem.EndsWith("_01"))
            {
                candidates.Add(stem + "_el_01");
                candidates.Add(stem + "_ari_01");
            }
        }
        var dirs = new[] { "Audio/v1/vo/", "Audio/v1/barks/", "Audio/", "Audio/v1/vo/" };
        foreach (var c in candidates)
        {
            foreach (var d in dirs)
            {
                var clip = Resources.Load<AudioClip>(d + c);
                if (clip) return clip;
            }
        }
        return null;
    }

    void Awake()
    {
        // Game time stops here. That is why every timer in this class reads unscaled time.
        I = this;
        Playing = true;
        Time.timeScale = 0f;
        // Lowers the music while narration plays; it is set back to 1 below if no clip is found,
        // and by Finish.
        Sfx.Duck = 0.45f;
        CurrentSubtitle = "";
        ShotIndex = -1;
        // Each scene starts its own list.
        SeenSubtitles.Clear();

        // M01 scenes build their own layout and return before the chapter stills, caption and
        // narration are set up.
        if (kind == Kind.M01Intro) { SetupM01(true); return; }
        if (kind == Kind.M01Outro) { SetupM01(false); return; }

        var hud = HUD.I;
        var canvasGo = new GameObject("CineCanvas");
        canvasGo.transform.SetParent(transform, false);
        var cv = canvasGo.AddComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        cv.sortingOrder = 60;
        var sc = canvasGo.AddComponent<CanvasScaler>();
        sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        sc.referenceResolution = new Vector2(1080, 1080);
        // Portrait screens match width and landscape screens match height, so the 1080 reference
        // always maps to the shorter screen side.
        sc.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        canvasGo.AddComponent<GraphicRaycaster>();

        var bg = hud.NewRt("Black", canvasGo.transform);
        HUD.StretchRt(bg);
        bg.gameObject.AddComponent<Image>().color = Color.black;

        // a shows the current shot and b fades the next one in. b is created second, so it draws
        // on top.
        a = Img(canvasGo.transform, "A");
        b = Img(canvasGo.transform, "B");
        // S is re-read every Update, so these indices line up only while Chapter keeps the value
        // it had here.
        tex = new Texture2D[S.Length];
        for (int i = 0; i < S.Length; i++)
        {
            tex[i] = Resources.Load<Texture2D>("Cinematic/" + S[i].img);
        }

        // subtitle band at the bottom
        var bandGo = hud.NewRt("SubBand", canvasGo.transform);
        bandGo.anchorMin = new Vector2(0, 0); bandGo.anchorMax = new Vector2(1, 0);
        bandGo.pivot = new Vector2(0.5f, 0); bandGo.sizeDelta = new Vector2(0, 230);
        var band = bandGo.gameObject.AddComponent<Image>();
        // Subtitle legibility: a transparent band with a dark scrim behind the text.
        band.color = new Color(0f, 0f, 0f, 0f);
        band.raycastTarget = false;
        var scrimGo = hud.NewRt("Grad", bandGo);
        HUD.StretchRt(scrimGo);
        var scrim = scrimGo.gameObject.AddComponent<Image>();
        scrim.color = new Color(0.03f, 0.02f, 0.01f, 0.72f);
        scrim.raycastTarget = false;
        sub = hud.MakeText(bandGo, "", 50, true, TextAnchor.MiddleCenter, new Color(0.98f, 0.95f, 0.88f));
        HUD.StretchRt(sub.rectTransform, 70, 26, 70, 26);

        // Chapter caption over the first shot.
        var capGo = hud.NewRt("Caption", canvasGo.transform);
        capGo.anchorMin = capGo.anchorMax = new Vector2(0.5f, 0.62f);
        capGo.sizeDelta = new Vector2(1400, 260);
        capGroup = capGo.gameObject.AddComponent<CanvasGroup>();
        capGroup.blocksRaycasts = false;
        cap = hud.MakeText(capGo,
            Chapter == 2 ? "<size=76>Rashi's Teachers</size>\n<size=40>Worms, about 1065</size>"
                         : "<size=76>The Town's Charter</size>\n<size=40>Speyer, 1084</size>",
            34, true, TextAnchor.MiddleCenter, HUD.Gold);
        cap.richText = true;

        // Skip calls Finish directly, so skipping takes the same cleanup path as the timer.
        var skip = hud.MakeBig(canvasGo.transform, "Skip", null, Finish);
        var sr = (RectTransform)skip.transform;
        sr.anchorMin = sr.anchorMax = new Vector2(1, 1);
        sr.pivot = new Vector2(1, 1);
        sr.sizeDelta = new Vector2(230, 116);
        // y-down convention like every other anchored control: -30 is 30 px BELOW
        // the top. +30 put it off-screen.
        sr.anchoredPosition = new Vector2(-30, -30);

        // single fade layer over everything (skip stays visible through the fade)
        var fadeGo = hud.NewRt("Fade", canvasGo.transform);
        HUD.StretchRt(fadeGo);
        var fi = fadeGo.gameObject.AddComponent<Image>();
        fi.color = Color.black;
        fi.raycastTarget = false;
        fade = fadeGo.gameObject.AddComponent<CanvasGroup>();
        fade.blocksRaycasts = false;
        // The fade layer was added after Skip and would cover it, so Skip is moved to the end of
        // the sibling list. The fade does not block raycasts, so Skip stays clickable.
        skip.transform.SetAsLastSibling();

        vo = gameObject.AddComponent<AudioSource>();
        // Volume is Voices × 1.1 clamped to 1: Voices 0.8 gives 0.88, and 0.95 gives 1.0.
        vo.clip = LoadIntroVo(Chapter);
        vo.spatialBlend = 0f;
        vo.volume = Sfx.Muted ? 0f : Mathf.Clamp01(Sfx.Voices * 1.1f);
        // Keeps the narration audible even if AudioListener.pause is set.
        vo.ignoreListenerPause = true;
        // With no clip there is nothing to talk over, so the music ducking is removed.
        if (vo.clip) vo.Play(); else Sfx.Duck = 1f;
        // Used only for the log line below.
        string why = vo.clip == null ? "none (music + subtitles)" :
            vo.clip.name.Contains("_ari") ? vo.clip.length.ToString("0.0") + "s (Ari)" :
            vo.clip.name.Contains("godfry") ? vo.clip.length.ToString("0.0") + "s (Godfry)" :
            vo.clip.length.ToString("0.0") + "s (" + vo.clip.name + ")";
        Debug.Log($"[Cinematic] start, stills {Array.FindAll(tex, x => x).Length}/{S.Length}, vo {why}");
    }

    /// <summary>Chapter intro narration: the _ari clip, with the _godfry clip as its fallback.</summary>
    static AudioClip LoadIntroVo(int chapter)
    {
        // Any chapter other than 2 loads the ch1 narration.
        var ch = chapter == 2 ? "ch2" : "ch1";
        // Both _ari paths are tried before either _godfry path, so an _ari clip always wins when
        // present.
        var candidates = new[] {
            "Audio/vo_" + ch + "_intro_ari", "Audio/v1/vo/vo_" + ch + "_intro_ari",
            "Audio/vo_" + ch + "_intro_godfry", "Audio/v1/vo/vo_" + ch + "_intro_godfry"
        };
        foreach (var p in candidates)
        {
            var c = Resources.Load<AudioClip>(p);
            if (c) return c;
        }
        return null;
    }

    void SetupM01(bool intro)
    {
        var hud = HUD.I;
        // The HUD is hidden only for M01 scenes; Finish un-hides it after every scene kind.
        hud.HideForStory(true);
        var canvasGo = new GameObject("CineCanvas");
        canvasGo.transform.SetParent(transform, false);
        var cv = canvasGo.AddComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        cv.sortingOrder = 60;
        var sc = canvasGo.AddComponent<CanvasScaler>();
        sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        sc.referenceResolution = new Vector2(1080, 1080);
        sc.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        canvasGo.AddComponent<GraphicRaycaster>();

        // Map/still layer.
        var stillGo = hud.NewRt("Still", canvasGo.transform);
        HUD.StretchRt(stillGo);
        stillImg = stillGo.gameObject.AddComponent<RawImage>();
        stillImg.raycastTarget = false;
        // Starts invisible; UpdateM01Intro and UpdateM01Outro set the alpha every frame.
        stillImg.color = new Color(1f, 1f, 1f, 0f);
        stillGroup = stillGo.gameObject.AddComponent<CanvasGroup>();
        stillGroup.blocksRaycasts = false;
        // The intro uses only the map and the outro uses only outroA and outroB, but all three are
        // loaded for either scene.
        mapTex = Resources.Load<Texture2D>("Cinematic/cin_m01_route_map");
        outroA = Resources.Load<Texture2D>("Cinematic/cin06_river_trade");
        outroB = Resources.Load<Texture2D>("Cinematic/cin02_rhine_journey");

        var bandGo = hud.NewRt("SubBand", canvasGo.transform);
        bandGo.anchorMin = new Vector2(0, 0); bandGo.anchorMax = new Vector2(1, 0);
        bandGo.pivot = new Vector2(0.5f, 0); bandGo.sizeDelta = new Vector2(0, 230);
        var scrimGo = hud.NewRt("Grad", bandGo);
        HUD.StretchRt(scrimGo);
        var scrim = scrimGo.gameObject.AddComponent<Image>();
        scrim.color = new Color(0.03f, 0.02f, 0.01f, 0.72f);
        scrim.raycastTarget = false;
        sub = hud.MakeText(bandGo, "", 50, true, TextAnchor.MiddleCenter, new Color(0.98f, 0.95f, 0.88f));
        HUD.StretchRt(sub.rectTransform, 70, 26, 70, 26);

        var capGo = hud.NewRt("Caption", canvasGo.transform);
        capGo.anchorMin = capGo.anchorMax = new Vector2(0.5f, 0.72f);
        capGo.sizeDelta = new Vector2(1400, 220);
        capGroup = capGo.gameObject.AddComponent<CanvasGroup>();
        capGroup.blocksRaycasts = false;
        cap = hud.MakeText(capGo,
            intro ? "THE LETTER TO MAINZ\n<size=40>Worms, about 1065</size>" : "",
            34, true, TextAnchor.MiddleCenter, HUD.Gold);
        cap.richText = true;

        var skip = hud.MakeBig(canvasGo.transform, "Skip", null, Finish);
        var sr = (RectTransform)skip.transform;
        sr.anchorMin = sr.anchorMax = new Vector2(1, 1);
        sr.pivot = new Vector2(1, 1);
        sr.sizeDelta = new Vector2(230, 116);
        sr.anchoredPosition = new Vector2(-30, -30);

        var fadeGo = hud.NewRt("Fade", canvasGo.transform);
        HUD.StretchRt(fadeGo);
        var fi = fadeGo.gameObject.AddComponent<Image>();
        fi.color = Color.black;
        fi.raycastTarget = false;
        fade = fadeGo.gameObject.AddComponent<CanvasGroup>();
        fade.blocksRaycasts = false;
        skip.transform.SetAsLastSibling();

        vo = gameObject.AddComponent<AudioSource>();
        vo.spatialBlend = 0f;
        vo.volume = Sfx.Muted ? 0f : Mathf.Clamp01(Sfx.Voices * 1.1f);
        vo.ignoreListenerPause = true;
        shotVo = intro
            ? new[] { "vo_m01_intro_01", "vo_m01_intro_02", "vo_m01_intro_03", "vo_m01_intro_04" }
            : new[] { "vo_m01_outro_01", "vo_m01_outro_02" };
        // Poses the camera at the end of beat 0; the first Update then moves it to the pose
        // matching t. For the outro, AimM01 returns at once.
        AimM01(0, 1f);
        // Sets voShot to 0, so the first Update, which also wants beat 0, does not restart the
        // clip.
        PlayShotVo(0);
        Debug.Log($"[Cinematic] M01 {(intro ? "intro" : "outro")} start, map {(mapTex ? "yes" : "missing")}, vo0 {(vo.clip ? vo.clip.name : "none")}");
    }

    void PlayShotVo(int i)
    {
        // Recorded before the source check, so Update asks for each beat only once even without a
        // source.
        voShot = i;
        if (!vo) return;
        vo.Stop();
        // An index outside shotVo gives a null clip, which leaves the beat silent with the music
        // unducked.
        var clip = shotVo != null && i >= 0 && i < shotVo.Length ? LoadNamedVo(shotVo[i]) : null;
        vo.clip = clip;
        // Reset the source on every shot so a muted, low-priority or
        // effect-routed source cannot silence the VO.
        vo.volume = Sfx.Muted ? 0f : Mathf.Clamp01(Sfx.Voices * 1.1f);
        vo.mute = false;
        vo.bypassListenerEffects = true;
        vo.priority = 0;
        vo.pitch = 1f;
        if (clip)
        {
            Sfx.Duck = 0.45f; // do not let music mask the speech
            // Loading can be asynchronous. TryStartVo plays the clip at once if it is already
            // loaded; otherwise CheckVo keeps retrying it each frame.
            if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
            voPending = true;
            // Schedules a single check 0.6 s after the start attempt.
            voCheckAt = Time.unscaledTime + 0.6f;
            TryStartVo();
        }
        else
        {
            Sfx.Duck = 1f;
            voPending = false;
        }
    }

    void TryStartVo()
    {
        // Unloaded or Loading leaves voPending true, so the next frame tries again.
        if (!voPending || !vo || !vo.clip) return;
        var st = vo.clip.loadState;
        if (st == AudioDataLoadState.Loaded)
        {
            vo.Play();
            voPending = false;
            VoStarted++;
            Debug.Log($"[VO] play {vo.clip.name} len {vo.clip.length:0.0}s vol {vo.volume:0.00} listener {AudioListener.volume:0.00} paused {AudioListener.pause}");
        }
        else if (st == AudioDataLoadState.Failed)
        {
            // A failed load ends the retries for this beat; the beat then runs without voice.
            voPending = false;
            Debug.Log($"[VO] FAILED to load {vo.clip.name}");
        }
    }

    void CheckVo()
    {
        TryStartVo();
        // One diagnostic, shortly after the clip was started: is it actually playing?
        if (voCheckAt > 0f && Time.unscaledTime >= voCheckAt && vo && vo.clip)
        {
            // Cleared first, so each beat logs at most one report.
            voCheckAt = 0f;
            LastVoReport = $"{vo.clip.name} playing={vo.isPlaying} t={vo.time:0.00} state={vo.clip.loadState}";
            Debug.Log("[VO] check " + LastVoReport);
        }
    }

    /// <summary>Last playback attempt: "clip playing=true t=0.12 state=Loaded". Diagnostics.</summary>
    public static string LastVoReport = "";

    // M01 beat timings.
    static readonly Sub[] M01IntroSubs = {
        new Sub { t0 = 0.3f, t1 = 5.0f, text = "The Rov of Worms has written to the Jews of Mainz." },
        new Sub { t0 = 5.0f, t1 = 10.0f, text = "The Shamash will carry it." },
        new Sub { t0 = 10.0f, t1 = 14.0f, text = "Mainz lies a long day north, down the Rhine." },
        new Sub { t0 = 14.0f, t1 = 20.0f, text = "The letter must reach Mainz before Shabbos." }
    };
    /// <summary>
    /// Five bounds for four beats. Update reads only indices 0 to 3 as the current beat, so want +
    /// 1 is at most 4 and stays in range.
    /// </summary>
    static readonly float[] M01IntroCuts = { 0f, 5f, 10f, 14f, 20f };

    // M01 closing: the same Worms-to-Mainz story from the result side.
    static readonly Sub[] M01OutroSubs = {
        new Sub { t0 = 0.3f, t1 = 5.0f, text = "By evening he stood at the gate of Mainz." },
        new Sub { t0 = 5.0f, t1 = 10.0f, text = "Worms and Mainz would settle the matter together." }
    };

    void UpdateM01Intro()
    {
        int want = 0;
        // The last cut at or before t wins; for example, t = 12 passes 0, 5 and 10, giving beat 2.
        for (int i = 0; i < 4; i++) if (t >= M01IntroCuts[i]) want = i;
        ShotIndex = want;
        if (want != voShot) PlayShotVo(want);

        // Fraction of the way through the beat, clamped by InverseLerp: t = 12 in [10, 14] gives
        // 0.5.
        float local = Mathf.InverseLerp(M01IntroCuts[want], M01IntroCuts[want + 1], t);
        AimM01(want, local);
        if (stillImg && mapTex)
        {
            // The route map fades in and out over the third beat only.
            bool mapBeat = want == 2;
            // The map is placed every frame, even outside its beat; only its alpha decides whether
            // it shows.
            PlaceTex(stillImg, mapTex, local, new Vector2(-0.020f, 0.010f), new Vector2(0.020f, -0.010f), 1.04f, 1.12f);
            float mapAlpha = 0f;
            if (mapBeat)
            {
                // Rises over 10.0–10.4, holds at 1, and falls over 13.6–14.0. For example, t =
                // 13.8 gives 1 − 0.5 = 0.5.
                mapAlpha = t < 10.4f ? Mathf.InverseLerp(10.0f, 10.4f, t) :
                               t > 13.6f ? 1f - Mathf.InverseLerp(13.6f, 14.0f, t) : 1f;
            }
            stillImg.color = new Color(1, 1, 1, mapAlpha);
        }
        string line = "";
        foreach (var s in M01IntroSubs) if (t >= s.t0 && t < s.t1) line = s.text;
        SetSub(line);
        if (capGroup)
        {
            // Fades in over 0.5 s, holds until 3.2, and is gone by 4.0: t = 3.6 gives 1 − 0.4/0.8
            // = 0.5.
            capGroup.alpha = t < 0.5f ? t / 0.5f : t < 3.2f ? 1f : Mathf.Clamp01(1f - (t - 3.2f) / 0.8f);
            // The caption object is switched off once it is effectively invisible.
            if (cap) cap.transform.parent.gameObject.SetActive(capGroup.alpha > 0.01f);
        }
        // Black clears over the first 0.8 s and returns over the last 0.8 s: t = 19.6 gives (19.6
        // − 19.2)/0.8 = 0.5.
        if (fade) fade.alpha = t < 0.8f ? 1f - t / 0.8f : t > Length - 0.8f ? (t - (Length - 0.8f)) / 0.8f : 0f;
    }

    // Shot 1: arrival, gate of Mainz. Shot 2: the long letter. The change
    // happens at 5 seconds where the narration's changeover sentence begins.
    void UpdateM01Outro()
    {
        int want = t < 5.0f ? 0 : 1;
        ShotIndex = want;
        if (want != voShot) PlayShotVo(want);
        Texture2D src = want == 0 ? outroA : outroB;
        if (stillImg && src)
        {
            // Each still gets its own 0-to-1 progress, so the second one starts its pan and zoom
            // from the beginning at 5 s.
            float k = want == 0 ? Mathf.InverseLerp(0f, 5f, t) : Mathf.InverseLerp(5f, 10f, t);
            PlaceTex(stillImg, src, k, new Vector2(-0.020f, 0.010f), new Vector2(0.020f, -0.010f), 1.06f, 1.14f);
            // Hold the first still fully visible up to the changeover.
            float a = t < 0.5f ? t / 0.5f : t > Length - 0.6f ? 1f - (t - (Length - 0.6f)) / 0.6f : 1f;
            if (t > 4.4f && t < 5.4f && want == 0) a = 1f;
            stillImg.color = new Color(1, 1, 1, Mathf.Clamp01(a));
        }
        string line = "";
        foreach (var s in M01OutroSubs) if (t >= s.t0 && t < s.t1) line = s.text;
        SetSub(line);
        // The black overlay clears over the first 0.5 s and darkens over the same last 0.6 s as
        // the still fades, reaching 0.5 at t = 9.7.
        if (fade) fade.alpha = t < 0.5f ? 1f - t / 0.5f : t > Length - 0.6f ? (t - (Length - 0.6f)) / 0.6f : 0f;
    }

    /// <summary>
    /// Moves the camera rig for M01 intro beats only, easing from a start pose to an end pose for
    /// each beat. Beat 2, under the map, holds a fixed pose, and beat 3 moves to a separate area.
    /// </summary>
    void AimM01(int shot, float k)
    {
        if (kind != Kind.M01Intro) return;
        var c = CameraRig.I;
        if (!c) return;
        Vector3 fromC, toC; float fromO, toO;
        if (shot <= 0)
        {
            fromC = new Vector3(20f, 0f, 24f); toC = new Vector3(18f, 0f, 26f);
            fromO = 36f; toO = 28f;
        }
        else if (shot == 1)
        {
            fromC = new Vector3(18f, 0f, 26f); toC = new Vector3(17f, 0f, 25f);
            fromO = 26f; toO = 22f;
        }
        else if (shot == 2)
        {
            fromC = new Vector3(17f, 0f, 25f); toC = new Vector3(17f, 0f, 25f);
            fromO = 22f; toO = 22f;
        }
        else
        {
            fromC = new Vector3(40f, 0f, 28f); toC = new Vector3(54f, 0f, 42f);
            fromO = 48f; toO = 40f;
        }
        // Smoothstep, the same curve as Ease: k = 0.25 gives 0.15625, and k = 0.5 gives 0.5.
        float k2 = k * k * (3f - 2f * k);
        c.SnapTo(Vector3.Lerp(fromC, toC, k2), Mathf.Lerp(fromO, toO, k2));
    }

    void SetSub(string s)
    {
        // Null becomes empty, so CurrentSubtitle is never null.
        CurrentSubtitle = s ?? "";
        if (sub)
        {
            sub.text = CurrentSubtitle;
            // The band is hidden whenever there is no line.
            if (sub.transform.parent) sub.transform.parent.gameObject.SetActive(CurrentSubtitle.Length > 0);
        }
        // A line is added only when it differs from the last recorded entry, and empty lines are
        // never added. So a line held for many frames is recorded once, and A, then a gap, then A
        // again also records A only once.
        if (!string.IsNullOrEmpty(CurrentSubtitle) &&
            (SeenSubtitles.Count == 0 || SeenSubtitles[SeenSubtitles.Count - 1] != CurrentSubtitle))
            SeenSubtitles.Add(CurrentSubtitle);
    }

    /// <summary>
    /// Images start fully transparent; Update sets a to opaque and controls b's alpha.
    /// </summary>
    RawImage Img(Transform p, string n)
    {
        var r = HUD.I.NewRt(n, p);
        HUD.StretchRt(r);
        var img = r.gameObject.AddComponent<RawImage>();
        img.raycastTarget = false;
        img.color = new Color(1, 1, 1, 0);
        return img;
    }

    /// <summary>Ken Burns cover-crop plus slow pan for one shot.</summary>
    void Place(RawImage r, int i, float k)
    {
        var sh = S[i]; var tx = tex[i];
        if (!tx) return;
        r.texture = tx;
        // This cover crop assumes 16:9 stills. On a 1080×1920 portrait screen, aspect 0.5625 <
        // 1.778, so uw = 0.316 and uh = 1; a zoom of 1.1 then gives uw 0.287 and uh 0.909.
        float aspect = (float)Screen.width / Screen.height;
        float imgAspect = 1920f / 1080f;
        // cover: fill the viewport
        float uw = 1f, uh = 1f;
        if (aspect > imgAspect) uh = imgAspect / aspect; else uw = aspect / imgAspect;
        float zoom = Mathf.Lerp(sh.z0, sh.z1, Ease(k));
        uw /= zoom; uh /= zoom;
        Vector2 pan = Vector2.Lerp(sh.pan0, sh.pan1, Ease(k));
        // The clamp keeps the rect inside the texture, so a pan larger than the leftover margin
        // stops at the image edge. In the example above, u is held within [0, 0.713].
        float u = Mathf.Clamp(0.5f - uw / 2 + pan.x, 0f, 1f - uw);
        float v = Mathf.Clamp(0.5f - uh / 2 + pan.y, 0f, 1f - uh);
        r.uvRect = new Rect(u, v, uw, uh);
    }

    /// <summary>Same Ken Burns crop as the main stills, aimed with pan0->pan1.</summary>
    void PlaceTex(RawImage r, Texture2D tx, float k, Vector2 pan0, Vector2 pan1, float z0, float z1)
    {
        if (!r || !tx) return;
        r.texture = tx;
        float aspect = (float)Screen.width / Screen.height;
        float imgAspect = 1920f / 1080f;
        float uw = 1f, uh = 1f;
        if (aspect > imgAspect) uh = imgAspect / aspect; else uw = aspect / imgAspect;
        float zoom = Mathf.Lerp(z0, z1, Ease(k));
        uw /= zoom; uh /= zoom;
        Vector2 pan = Vector2.Lerp(pan0, pan1, Ease(k));
        float u = Mathf.Clamp(0.5f - uw / 2 + pan.x, 0f, 1f - uw);
        float v = Mathf.Clamp(0.5f - uh / 2 + pan.y, 0f, 1f - uh);
        r.uvRect = new Rect(u, v, uw, uh);
    }

    /// <summary>
    /// Smoothstep with no clamp; every caller passes a k already limited to 0..1 by InverseLerp or
    /// a constant.
    /// </summary>
    static float Ease(float k) => k * k * (3f - 2f * k);

    void Update()
    {
        // M01 scenes cap each step at 0.25 s, while chapter scenes take the raw delta, so a long
        // frame can jump a chapter scene forward.
        t += (kind == Kind.M01Intro || kind == Kind.M01Outro)
            ? Mathf.Min(Time.unscaledDeltaTime, 0.25f) // real seconds, capped so a hitch cannot skip a beat
            : Time.unscaledDeltaTime;
        // Finish runs before anything is drawn for a frame at or past the end.
        if (t >= Length) { Finish(); return; }

        if (kind == Kind.M01Intro || kind == Kind.M01Outro) CheckVo();
        if (kind == Kind.M01Intro) { UpdateM01Intro(); return; }
        if (kind == Kind.M01Outro) { UpdateM01Outro(); return; }

        int shot = 0;
        // The last shot whose t0 has passed is current; this relies on the table being sorted by
        // t0.
        for (int i = 0; i < S.Length; i++) if (t >= S[i].t0) shot = i;
        ShotIndex = shot;
        var cur = S[shot];
        float k = Mathf.InverseLerp(cur.t0, cur.t1, t);
        Place(a, shot, k);
        // When the shot advances, a takes over the still that b had already brought to full alpha
        // at t0, so the switch is not visible.
        a.color = Color.white;
        // The next still fades in over the 1.4 s before its t0. In chapter 1 at t = 5.6 the next
        // t0 is 6.3, so alpha = (5.6 − 4.9)/1.4 = 0.5. Its k is clamped to 0 until t0, so it holds
        // its starting crop while it fades in.
        if (shot + 1 < S.Length && t > S[shot + 1].t0 - 1.4f)
        {
            Place(b, shot + 1, Mathf.InverseLerp(S[shot + 1].t0, S[shot + 1].t1, t));
            b.color = new Color(1, 1, 1, Mathf.InverseLerp(S[shot + 1].t0 - 1.4f, S[shot + 1].t0, t));
        }
        else
        {
            b.color = new Color(1, 1, 1, 0);
        }

        string line = "";
        // Times between subtitle entries give an empty line, which hides the band.
        foreach (var s in (Chapter == 2 ? Subs2 : Subs)) if (t >= s.t0 && t < s.t1) line = s.text;
        SetSub(line);
        // Fades in over 0.6 s, holds until 4.5, and is gone by 5.7.
        capGroup.alpha = t < 0.6f ? t / 0.6f : t < 4.5f ? 1f : Mathf.Clamp01(1f - (t - 4.5f) / 1.2f);
        cap.transform.parent.gameObject.SetActive(capGroup.alpha > 0.01f);
        // Black clears over 1.2 s and returns over the last 1.5 s, which is 41.85–43.35 in chapter
        // 1.
        fade.alpha = t < 1.2f ? 1f - t / 1.2f : t > Length - 1.5f ? (t - (Length - 1.5f)) / 1.5f : 0f;
    }

    public void Finish()
    {
        // Skip and the timer both end here; the guard makes any later call a no-op.
        if (!Playing) return;
        Playing = false;
        Sfx.Duck = 1f;
        if (HUD.I) HUD.I.HideForStory(false);
        if (vo) vo.Stop();
        CurrentSubtitle = "";
        ShotIndex = -1;
        GameSpeed.Apply();
        // The callback runs last, after all static state is reset, so code it starts sees Playing
        // false and no subtitle.
        var done = onDone;
        Destroy(gameObject);
        done?.Invoke();
    }

    private int shotIdx = -1;
    /// <summary>
    /// The M01 beat whose voice was last requested; -1 until the first request.
    /// </summary>
    private int voShot = -1;

    enum Kind { Chapter, M01Intro, M01Outro }

    /// <summary>
    /// Over t0..t1, progress runs from 0 to 1 and eases pan from pan0 to pan1 and zoom from z0 to
    /// z1. A zoom above 1 shrinks the UV rect, which magnifies the image.
    /// </summary>
    struct Shot { public string img; public float t0, t1; public Vector2 pan0, pan1; public float z0, z1; }

    /// <summary>
    /// Shown while t0 &lt;= t &lt; t1.
    /// </summary>
    struct Sub { public float t0, t1; public string text; }

    /// <summary>
    /// Back to back: each t1 equals the next t0, and the last ends at 43.35, the chapter 1 Length.
    /// </summary>
    static readonly Shot[] Shots = new[]
    {
        new Shot { img = "cin01_mainz_fire",   t0 = 0.00f, t1 = 6.30f, pan0 = new Vector2(-.03f,.02f), pan1 = new Vector2(.03f,-.01f), z0 = 1.06f, z1 = 1.16f },
        new Shot { img = "cin02_journey",      t0 = 6.30f, t1 = 11.30f, pan0 = new Vector2(.04f,0),   pan1 = new Vector2(-.03f,.01f), z0 = 1.14f, z1 = 1.06f },
        new Shot { img = "cin03_bishop",       t0 = 11.30f, t1 = 16.70f, pan0 = new Vector2(.03f,.01f), pan1 = new Vector2(-.02f,.02f), z0 = 1.05f, z1 = 1.15f },
        new Shot { img = "cin04_charter",      t0 = 16.70f, t1 = 22.55f, pan0 = new Vector2(-.04f,.02f), pan1 = new Vector2(.02f,-.02f), z0 = 1.10f, z1 = 1.22f },
        new Shot { img = "cin06_building",     t0 = 22.55f, t1 = 33.28f, pan0 = new Vector2(-.03f,0), pan1 = new Vector2(.03f,.01f), z0 = 1.12f, z1 = 1.05f },
        new Shot { img = "cin05_speyer",       t0 = 33.28f, t1 = 36.00f, pan0 = new Vector2(.04f,.02f), pan1 = new Vector2(-.04f,-.01f), z0 = 1.16f, z1 = 1.07f },
        new Shot { img = "cin07_quarter",      t0 = 36.00f, t1 = 43.35f, pan0 = new Vector2(0,.02f),  pan1 = new Vector2(.02f,-.02f), z0 = 1.04f, z1 = 1.14f },
    };

    /// <summary>
    /// Each line starts a little after its shot's t0 and ends at that shot's t1, so the text
    /// changes with the still.
    /// </summary>
    static readonly Sub[] Subs = new[]
    {
        new Sub { t0 = 1.22f, t1 = 6.30f, text = "In the year 1084, a fire swept through the Jewish street of Mainz." },
        new Sub { t0 = 6.58f, t1 = 11.30f, text = "Families who had lost their homes looked for a new place to live and learn Torah." },
        new Sub { t0 = 11.76f, t1 = 16.70f, text = "Rüdiger Huzmann, Bishop of Speyer, wished to turn his village into a city." },
        new Sub { t0 = 17.00f, t1 = 22.55f, text = "He wrote that by bringing in Jews, he would raise the honor of the town a thousandfold." },
        new Sub { t0 = 22.81f, t1 = 27.00f, text = "His charter gave them a quarter of their own, enclosed by a wall." },
        new Sub { t0 = 27.25f, t1 = 33.28f, text = "It granted them the right to trade freely, and to judge disputes among themselves under their own leader." },
        new Sub { t0 = 33.54f, t1 = 36.00f, text = "Land was given for a burial ground." },
        new Sub { t0 = 36.18f, t1 = 41.85f, text = "So a new kehillah began on the Rhine. Now, it is yours to build." },
    };

    // Chapter 2 beat: Rashi's Torah years (Worms and Mainz).
    static readonly Shot[] Shots2 = new[]
    {
        new Shot { img = "cin01_troyes_departure", t0 = 0.00f, t1 = 8.00f, pan0 = new Vector2(-.03f,.02f), pan1 = new Vector2(.03f,-.01f), z0 = 1.06f, z1 = 1.16f },
        new Shot { img = "cin02_rhine_journey", t0 = 8.00f, t1 = 13.8f, pan0 = new Vector2(.04f,0), pan1 = new Vector2(-.03f,.01f), z0 = 1.14f, z1 = 1.06f },
        new Shot { img = "cin03_mainz_yeshiva", t0 = 13.8f, t1 = 24.00f, pan0 = new Vector2(.02f,.01f), pan1 = new Vector2(-.02f,.02f), z0 = 1.05f, z1 = 1.14f },
        new Shot { img = "cin04_learning", t0 = 24.00f, t1 = 35.4f, pan0 = new Vector2(-.03f,.02f), pan1 = new Vector2(.02f,-.02f), z0 = 1.08f, z1 = 1.18f },
        // The Worms shul, shown under the shul lines of the subtitles.
        new Shot { img = "cin05_worms_shul",  t0 = 35.4f, t1 = 42f, pan0 = new Vector2(.04f,.02f), pan1 = new Vector2(-.03f,-.01f), z0 = 1.16f, z1 = 1.07f },
        new Shot { img = "cin06_river_trade",  t0 = 42.00f, t1 = 48.20f, pan0 = new Vector2(-.03f,0), pan1 = new Vector2(.03f,.01f), z0 = 1.12f, z1 = 1.05f },
        new Shot { img = "cin07_return_troyes", t0 = 48.20f, t1 = 58.36f, pan0 = new Vector2(0,.02f),  pan1 = new Vector2(.02f,-.02f), z0 = 1.04f, z1 = 1.14f },
    };

    /// <summary>
    /// Several lines end exactly where the next begins, so the text swaps with no empty frame. The
    /// last line ends at 55.86, leaving the band hidden until Length.
    /// </summary>
    static readonly Sub[] Subs2 = new[]
    {
        new Sub { t0 = 1.50f, t1 = 6.23f, text = "Around the year 1065, a young scholar named Shlomo, later called Rashi," },
        new Sub { t0 = 6.23f, t1 = 12.55f, text = "had left Troyes and come to the Rhine to learn Torah in its yeshivos." },
        new Sub { t0 = 13.75f, t1 = 22.41f, text = "In Mainz he sat before Rabbi Yaakov ben Yakar, a disciple of Rabbeinu Gershom, the Light of the Exile," },
        new Sub { t0 = 22.41f, t1 = 27.00f, text = "whose takanos still guided the kehillos of Ashkenaz." },
        new Sub { t0 = 27.00f, t1 = 34.14f, text = "After his teacher's passing he learned from Rabbi Yitzchak ben Yehudah, then went on to Worms." },
        // Worms shul line, under the shul still.
        new Sub { t0 = 35.34f, t1 = 38.85f, text = "There stood the shul founded in 1034." },
        new Sub { t0 = 38.85f, t1 = 41.92f, text = "There he learned from Rabbi Yitzchak HaLevi." },
        // River line, over the river and trade still.
        new Sub { t0 = 41.92f, t1 = 47.00f, text = "Along the river, Worms and Mainz traded goods and shared Torah." },
        // Return, under the return still.
        new Sub { t0 = 48.20f, t1 = 52.69f, text = "When he returned to Troyes, the learning of the Rhine went with him." },
        new Sub { t0 = 52.69f, t1 = 55.86f, text = "Now the kehillah that received him is yours to build." },
    };
}
