/*
 * Collects a player's free-text report with a chosen category, a downscaled screenshot, device and
 * game-state details and the recent log lines, and posts it as JSON. Ensure creates one persistent
 * instance, hooks the log callback and starts FlushQueue. Open captures the screen, freezes time
 * and builds the panel; DoSend assembles the Payload through Build and sends it with Post. A
 * connection-class failure writes the JSON to a queue directory, and FlushQueue retries those
 * files oldest first on a later launch. IsOpen, set in CaptureThenOpen and cleared in Close, stops
 * a second Open from starting another capture while one is under way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Bug/idea reporter. Opening it freezes the world (Time.timeScale = 0) and grabs a
// thumbnail of what you're looking at; the user picks a category, types a line and
// taps Send. POSTs JSON to the report endpoint; reports that hit no connection are
// saved and retried on the next launch.
//
// Built under its own Canvas at sortingOrder 80, so it sits on top of whatever
// screen you're on.
public class BugReport : MonoBehaviour
{
    // Build identifier reported up with every bug.
    public const int VersionCode = 40;

    // Must match the key on the server.
    private const string AppKey = "YOUR_APP_KEY";

    /// <summary>
    /// The array order is the chip order from left to right, and the default category "Bug" is its
    /// first entry; the selected string is sent as-is in the category field.
    /// </summary>
    public static readonly string[] Cats = { "Bug", "Gameplay", "Looks", "Sound", "Idea" };
    /// <summary>
    /// Written by OnLog and copied by Build, both under lock(logLines); it never holds more than 30
    /// entries.
    /// </summary>
    private static readonly Queue<string> logLines = new Queue<string>();

    /// <summary>
    /// Set only by Ensure; the GameObject is kept across scene loads, so one instance serves the
    /// whole session.
    /// </summary>
    public static BugReport I;
    // The report address (the queue flush posts there too), read like UpdateCheck's: the
    // value set here (tests and scripted runs) wins, then the -reporturl command-line
    // argument, then the default. Setting null goes back to the other two.
    static string overrideUrl;
    public static string Url {
        // Only null falls through the ?? chain, so an empty-string override still wins over the
        // argument and the default.
        get { return overrideUrl ?? UpdateCheck.Arg("-reporturl") ?? "https://bugreport-api.example/api/report"; }
        set { overrideUrl = value; }
    }
    public static string LastResult = ""; // last send's server reply

    /// <summary>
    /// Set before the first yield in CaptureThenOpen, so a second Open in the same frame already
    /// sees it and does nothing.
    /// </summary>
    public static bool IsOpen; // re-entrancy guard
    public static int Sent;     // succeeded this session
    public static int Queued;   // saved for later this session

    /// <summary>
    /// Stays null when the capture failed; RefreshToggle then shows Off and DoSend sends no image,
    /// whatever includeShot says.
    /// </summary>
    private byte[] shotJpg;       // the screenshot, regardless of the toggle
    private Texture2D thumbTex;   // the thumb shown in the panel

    // Called at session start so the reporter exists early: the log buffer + the
    // offline-queue flush both live here.
    public static void Ensure() {
        // Unity's bool conversion treats a destroyed instance as absent, so in that case a new one
        // is created.
        if (I) return;
        var go = new GameObject("BugReport"); DontDestroyOnLoad(go);
        I = go.AddComponent<BugReport>();
        Application.logMessageReceived += OnLog;
        I.StartCoroutine(I.FlushQueue(3f)); // a few seconds in, so the first screen shows first
    }

    // Every Unity log line so the next report carries the breadcrumb trail. First line
    // only, capped — keeps the buffer and the payload small.
    static void OnLog(string msg, string stack, LogType type) {
        if (string.IsNullOrEmpty(msg)) return;
        // Only the first line is kept, e.g. an exception message followed by its stack lines
        // becomes just the message, and a 500-character line is cut to 300.
        int nl = msg.IndexOf('\n');
        if (nl >= 0) msg = msg.Substring(0, nl);
        if (msg.Length > 300) msg = msg.Substring(0, 300);
        lock (logLines) {
            // Plain Log entries get no prefix; other types are prefixed with the enum name, e.g.
            // "Warning: ..." or "Error: ...". Dequeuing from the front keeps the 30 most recent
            // lines.
            logLines.Enqueue((type == LogType.Log ? "" : type + ": ") + msg);
            while (logLines.Count > 30) logLines.Dequeue();
        }
    }

    // ── Payload ──────────────────────────────────────────────────────────────
    [Serializable] public class Stats {
        /// <summary>
        /// Resource amounts are floored to ints in Build; the gold field is filled from Res.Silver.
        /// </summary>
        public string town; public int wood; public int stone; public int grain; public int gold;
        public int pop; public int popCap; public int tier; public int trust; public int buildings; public int units; public int raid;
    }
    /// <summary>
    /// JsonUtility uses these field names as the JSON keys, so renaming a field changes what the
    /// server receives.
    /// </summary>
    [Serializable] public class Payload {
        public string text; public string category; public string screenshot;
        public string version; public int versionCode; public string device; public string os;
        public string screen; public string orientation; public string scene; public int chapter; public string task;
        public Stats stats; public float gameTime; public string[] logs; public string installId;
    }
    // Per-install anonymous id. Generated on first run, then stable — never a name,
    // email or device id.
    public static string InstallId {
        get {
            string id = PlayerPrefs.GetString("shum_install_id", "");
            // Any stored id shorter than 8 characters, including the empty default, is replaced by
            // a 32-character hex GUID and saved at once, so later reads return the same value.
            if (id.Length < 8) { id = Guid.NewGuid().ToString("N"); PlayerPrefs.SetString("shum_install_id", id); PlayerPrefs.Save(); }
            return id;
        }
    }
    /// <summary>
    /// Each queued report is one .json file named by its UTC tick count; the names have equal
    /// length, so a plain string sort orders them by time.
    /// </summary>
    private static string QueueDir => Path.Combine(Application.persistentDataPath, "report_queue");

    /// <summary>
    /// Everything is gathered at send time, not at capture time. Without a Game instance gameTime
    /// is 0 and stats stays null. The screenshot is Base64 text, about 4/3 of the JPEG size, so a
    /// 600 KB image adds roughly 800 KB to the body.
    /// </summary>
    static BugReport.Payload Build(string text, string cat, byte[] jpg) {
        var g = Game.I;
        var p = new Payload {
            text = text, category = cat,
            screenshot = jpg != null ? Convert.ToBase64String(jpg) : "",
            version = Application.version, versionCode = VersionCode,
            device = SystemInfo.deviceModel, os = SystemInfo.operatingSystem,
            screen = Screen.width + "x" + Screen.height,
            orientation = Screen.width > Screen.height ? "landscape" : "portrait",
            scene = SceneManager.GetActiveScene().name + (MainMenu.Showing ? " (title)" : ""),
            chapter = Campaign.Chapter, task = Campaign.TaskInfo,
            gameTime = g ? g.gameTime : 0f,
            installId = InstallId
        };
        // A snapshot of the log buffer is taken under the lock, so lines logged later do not
        // change this payload.
        lock (logLines) p.logs = logLines.ToArray();
        if (g) {
            var res = g.res;
            // buildings counts live player buildings, units counts player units not dead, and raid
            // is 1 when any living enemy unit exists, else 0.
            p.stats = new Stats {
                town = Game.TownName, wood = Mathf.FloorToInt(res[Res.Wood]), stone = Mathf.FloorToInt(res[Res.Stone]),
                grain = Mathf.FloorToInt(res[Res.Grain]), gold = Mathf.FloorToInt(res[Res.Silver]), pop = g.PopUsed, popCap = g.PopCap,
                tier = Kehillah.Tier, trust = Kehillah.Trust,
                buildings = g.buildings.FindAll(b => b && b.team == Team.Player).Count,
                units = g.units.FindAll(u => u && !u.dead && u.team == Team.Player).Count,
                raid = g.units.Exists(u => u && !u.dead && u.team == Team.Enemy) ? 1 : 0
            };
        }
        return p;
    }

    // result: 0 = sent, 1 = no connection (queue), 2 = the server rejected the payload
    // outright — drop it, re-sending the same bytes can never succeed.
    private static IEnumerator Post(string json, Action<int, string> done) {
        // Url is read on every call, so an override applies both to fresh sends and to queue
        // flushes.
        using (var req = new UnityWebRequest(Url, "POST")) {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("content-type", "application/json");
            req.SetRequestHeader("x-shum-key", AppKey);
            // A timeout ends with responseCode 0, which the checks below class as 1, so the report
            // is queued rather than dropped.
            req.timeout = 25;
            yield return req.SendWebRequest();
            long code = req.responseCode;
            // The body is read before the using block disposes the request.
            string body = req.downloadHandler != null ? req.downloadHandler.text : "";
            // Only 200 counts as sent; 503 or 429 gives 1 (queue), while 400, 403 or even 201
            // gives 2 (drop). done is called exactly once per Post.
            if (req.result == UnityWebRequest.Result.Success && code == 200) done(0, body);
            else if (req.result == UnityWebRequest.Result.ConnectionError || code == 0 || code == 429 || code >= 500) done(1, req.error + " " + code);
            else done(2, code + " " + body);
        }
    }

    private static void Enqueue(string json) {
        Directory.CreateDirectory(QueueDir);
        var files = Directory.GetFiles(QueueDir, "*.json");
        // Example: with ten files present, the sorted first name is the oldest tick, it is
        // deleted, and the new write brings the count back to ten.
        if (files.Length >= 10) { Array.Sort(files); File.Delete(files[0]); } // keep the 10 newest
        File.WriteAllText(Path.Combine(QueueDir, DateTime.UtcNow.Ticks + ".json"), json);
        // Counts saves made this session; QueueCount reports the files actually on disk.
        Queued++;
    }
    public static int QueueCount { get { return Directory.Exists(QueueDir) ? Directory.GetFiles(QueueDir, "*.json").Length : 0; } }

    // Retry saved reports on launch. While a transient failure remains the loop simply
    // ends — the files wait for the next launch.
    public IEnumerator FlushQueue(float delay = 0f) {
        // Realtime wait, so the delay still passes while timeScale is 0.
        if (delay > 0f) yield return new WaitForSecondsRealtime(delay);
        if (!Directory.Exists(QueueDir)) yield break;
        var files = Directory.GetFiles(QueueDir, "*.json"); Array.Sort(files); // oldest first
        foreach (var f in files) {
            string json;
            // A file that cannot be read is skipped and left on disk for a later run.
            try { json = File.ReadAllText(f); } catch { continue; }
            int res = -1; string info = "";
            // Yielding the nested IEnumerator runs Post inside this coroutine, and its callback
            // has set res and info before the next line runs.
            yield return Post(json, (r, s) => { res = r; info = s; });
            if (res == 0 || res == 2) { try { File.Delete(f); } catch { } } // sent, or rejected → drop
            Debug.Log("[BugReport] queued " + Path.GetFileName(f) + " -> " + (res == 0 ? "sent" : res == 2 ? "rejected" : "kept") + " " + info);
            if (res == 0) Sent++;
            // A rejected file was already deleted and the loop moves on; only a connection-class
            // result stops the pass.
            if (res == 1) break; // still offline — try again next launch
        }
    }

    // ── UI ───────────────────────────────────────────────────────────────────
    private readonly List<(Button b, string c)> chips = new List<(Button, string)>();
    /// <summary>
    /// cgo is the panel's canvas root; null means no panel is built, which Update, DoSend's
    /// callback and BuildUI all check.
    /// </summary>
    private GameObject cgo; private RectTransform panel;
    private TMP_InputField input; private TMP_Text status, toggleLbl;
    /// <summary>
    /// draft holds the text across rebuilds and when no input field exists; thanksT is the seconds
    /// of unscaled time left on the thank-you view.
    /// </summary>
    private string cat = "Bug"; private string draft = ""; private bool includeShot = true, sending, portrait; private float thanksT;
    private float prevScale = 1f;

    public static void Open() {
        Ensure();
        // An Open while a capture or panel is already active does nothing.
        if (!IsOpen) I.StartCoroutine(I.CaptureThenOpen());
    }

    private IEnumerator CaptureThenOpen() {
        IsOpen = true;
        if (HUD.I && HUD.I.SettingsOpen) HUD.I.OpenSettings();
        // Two frames plus end-of-frame let the screen render before ScreenCapture reads it, since
        // that call needs a finished frame.
        yield return null;
        yield return null;
        yield return new WaitForEndOfFrame();
        Texture2D full = ScreenCapture.CaptureScreenshotAsTexture();
        // The running speed is stored only when time is not already frozen, so a repeat freeze
        // does not overwrite it with 0.
        if (Time.timeScale != 0f) { prevScale = Time.timeScale; Time.timeScale = 0f; }
        yield return null;
        shotJpg = null;
        if (full) {
            int sw = full.width, sh = full.height;
            // The pixels are copied out so the full-size texture can be destroyed before scaling.
            Color32[] raw = full.GetPixels32();
            Destroy(full);
            yield return null;
            if (thumbTex) Destroy(thumbTex);
            // Example: a 2400x1080 capture becomes a 960x432 thumbnail.
            thumbTex = PointScale(raw, sw, sh, 960);
            yield return null;
            byte[] jpg = thumbTex.EncodeToJPG(70);
            // 614400 bytes is 600 KB; above that the image is re-encoded once at quality 50 and
            // that result is kept whatever its size.
            if (jpg != null && jpg.Length > 614400) jpg = thumbTex.EncodeToJPG(50);
            shotJpg = jpg;
        }
        Debug.Log("[BugReport] screenshot " + (shotJpg != null ? (shotJpg.Length / 1024) + " KB" : "none"));
        BuildUI();
    }

    // Nearest-neighbour downscale so the longest side is at most maxSide.
    private static Texture2D PointScale(Color32[] src, int sw, int sh, int maxSide) {
        // k is capped at 1, so an 800x600 screen stays 800x600; for 2400x1080, k = 0.4, giving w =
        // 960 and h = 432.
        float k = Mathf.Min(1f, (float)maxSide / Mathf.Max(sw, sh));
        int w = Mathf.Max(2, Mathf.RoundToInt(sw * k));
        int h = Mathf.Max(2, Mathf.RoundToInt(sh * k));
        var dst = new Color32[w * h];
        for (int y = 0; y < h; y++) {
            // Integer division picks the source row; e.g. with h = 432 and sh = 1080, y = 431 maps
            // to row 1077. The clamp keeps the index inside the source.
            int sy = y * sh / h; if (sy >= sh) sy = sh - 1;
            int srow = sy * sw, drow = y * w;
            for (int x = 0; x < w; x++) {
                int sx = x * sw / w; if (sx >= sw) sx = sw - 1;
                dst[drow + x] = src[srow + sx];
            }
        }
        // RGB24 drops alpha. Apply(false, false) uploads without mipmaps and keeps the texture
        // readable, which EncodeToJPG needs.
        var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
        tex.SetPixels32(dst);
        tex.Apply(false, false);
        return tex;
    }

    /// <summary>
    /// Reads the live field while the panel exists, otherwise the stored string; the setter updates
    /// both.
    /// </summary>
    public string Draft {
        get { return input ? input.text : draft; }
        set { draft = value; if (input) input.text = value; }
    }
    public void SetCategory(string c) { cat = c; RefreshChips(); }
    public void SetIncludeShot(bool on) { includeShot = on; RefreshToggle(); }

    private void BuildUI() {
        var hud = HUD.I;
        // Without a HUD nothing is built. Close clears IsOpen, so a later Open can try again, and
        // gives back the time that the capture froze.
        if (!hud) { Close(); return; }
        // Only the first build freezes time; on a rebuild cgo is still set and Update is already
        // holding timeScale at 0.
        if (cgo == null) {
            if (Time.timeScale != 0f) prevScale = Time.timeScale;
            Time.timeScale = 0f;
        }
        // A rebuild throws away the old canvas and chip list, so chips never point at destroyed
        // buttons.
        if (cgo) Destroy(cgo);
        chips.Clear();
        portrait = Screen.height > Screen.width;

        cgo = new GameObject("BugReportCanvas");
        cgo.transform.SetParent(transform, false);
        var canvas = cgo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 80;
        var scaler = cgo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1080f, 1080f);
        // Portrait matches width and landscape matches height, so the 1080 reference maps to the
        // shorter screen side.
        scaler.matchWidthOrHeight = portrait ? 0f : 1f;
        cgo.AddComponent<GraphicRaycaster>();

        var dim = hud.NewRt("Dim", cgo.transform);
        HUD.StretchRt(dim, 0f, 0f, 0f, 0f);
        var dimImg = dim.gameObject.AddComponent<Image>();
        dimImg.color = new Color(0f, 0f, 0f, 0.62f);
        // The full-screen dim image catches clicks, so the UI beneath cannot be used while the
        // panel is up.
        dimImg.raycastTarget = true;

        panel = hud.NewRt("Panel", cgo.transform);
        hud.MakeKitPlate(panel, "panel_task").raycastTarget = true;
        hud.Corners(panel, 72f, 4f);
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = portrait ? new Vector2(1010f, 1560f) : new Vector2(1760f, 940f);
        float pw = panel.sizeDelta.x, ph = panel.sizeDelta.y, pad = 48f;

        HUD.StretchRt(hud.MakeTextF(panel, "Report a problem", portrait ? 56 : 52, HUD.F.Title, TextAnchor.UpperCenter, HUD.Gold).rectTransform, 40f, 0f, 40f, 34f);

        // Category chips
        var row = hud.NewRt("Chips", panel);
        row.anchorMin = new Vector2(0f, 1f); row.anchorMax = new Vector2(1f, 1f); row.pivot = new Vector2(0.5f, 1f);
        row.sizeDelta = new Vector2(-2f * pad, 96f);
        row.anchoredPosition = new Vector2(0f, -116f);
        var hl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        hl.spacing = 12f;
        hl.childForceExpandWidth = true; hl.childForceExpandHeight = true;
        hl.childControlWidth = true; hl.childControlHeight = true;
        foreach (string c in Cats) {
            // Each chip's lambda captures its own category string.
            string cc = c;
            var b = hud.MakeBig(row, c, null, () => SetCategory(cc), false, null);
            foreach (var t in b.GetComponentsInChildren<TMP_Text>()) {
                t.fontSize = portrait ? 32 : 34;
                t.enableAutoSizing = true;
                t.fontSizeMin = 30f;
                t.fontSizeMax = portrait ? 32 : 34;
            }
            chips.Add((b, c));
        }

        // Text box
        float top = 236f, bottom = 190f;
        // Portrait uses the full inner width. In landscape with pw = 1760: inW = 1056 - 48 = 1008
        // and inH = 940 - 236 - 190 = 514.
        float inW = portrait ? pw - 2f * pad : pw * 0.6f - pad;
        float inH = portrait ? 560f : ph - top - bottom;
        input = MakeInput(panel, new Vector2(pad, -top), new Vector2(inW, inH));
        input.text = draft;

        // Screenshot thumb
        float tx = portrait ? pad : pad + inW + 32f;
        // Landscape puts the thumb right of the input: tx = 1088, tw = 624, th = 404. Portrait
        // puts it below: ty = 820, tw = 914, th = 1560 - 820 - 190 - 110 = 440.
        float ty = portrait ? top + inH + 24f : top;
        float tw = portrait ? pw - 2f * pad : pw - tx - pad;
        float th = portrait ? ph - ty - bottom - 110f : inH - 110f;
        var thumb = hud.NewRt("Thumb", panel);
        thumb.anchorMin = thumb.anchorMax = new Vector2(0f, 1f);
        thumb.pivot = new Vector2(0f, 1f);
        thumb.anchoredPosition = new Vector2(tx, -ty);
        thumb.sizeDelta = new Vector2(tw, th);
        var thumbBg = thumb.gameObject.AddComponent<Image>();
        thumbBg.color = new Color(0.04f, 0.035f, 0.03f, 0.9f);
        thumbBg.raycastTarget = false;
        var imgRt = hud.NewRt("Img", thumb);
        HUD.StretchRt(imgRt, 8f, 8f, 8f, 8f);
        var raw = imgRt.gameObject.AddComponent<RawImage>();
        raw.texture = thumbTex;
        raw.raycastTarget = false;
        var fit = imgRt.gameObject.AddComponent<AspectRatioFitter>();
        fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        // The fitter keeps the thumbnail's own aspect ratio inside the frame; with no texture it
        // falls back to square.
        fit.aspectRatio = thumbTex ? (float)thumbTex.width / thumbTex.height : 1f;
        if (!thumbTex) hud.MakeTextF(thumb, "No screenshot", 30f, HUD.F.Semi, TextAnchor.MiddleCenter, HUD.Cream);

        // Screenshot toggle
        var toggle = hud.MakeBig(panel, "Include screenshot: On", null, () => SetIncludeShot(!includeShot), false, null);
        var trt = (RectTransform)toggle.transform;
        trt.anchorMin = trt.anchorMax = new Vector2(0f, 1f);
        trt.pivot = new Vector2(0f, 1f);
        // The toggle sits 14 units under the thumb, inside the 110 units reserved below it.
        trt.anchoredPosition = new Vector2(tx, -(ty + th + 14f));
        trt.sizeDelta = new Vector2(tw, 96f);
        toggleLbl = toggle.GetComponentInChildren<TMP_Text>();
        toggleLbl.fontSize = 32f;

        status = hud.MakeTextF(panel, "", 30f, HUD.F.Semi, TextAnchor.MiddleCenter, HUD.Cream);
        var srt = status.rectTransform;
        srt.anchorMin = new Vector2(0f, 0f); srt.anchorMax = new Vector2(1f, 0f); srt.pivot = new Vector2(0.5f, 0f);
        srt.sizeDelta = new Vector2(-2f * pad, 44f);
        // 150 units from the bottom puts the status line above the Send and Cancel buttons, which
        // span from 30 to 150.
        srt.anchoredPosition = new Vector2(0f, 150f);

        // Send / Cancel
        var send = hud.MakeBig(panel, "Send", null, DoSend, true, null);
        var cancel = hud.MakeBig(panel, "Cancel", null, Close, false, null);
        // Portrait width example: (1010 - 96 - 24) / 2 = 445; the buttons sit at ±(bw/2 + 12),
        // leaving a 24-unit gap between them.
        float bw = portrait ? (pw - 2f * pad - 24f) / 2f : 420f;
        foreach (var (btn, side) in new[] { (cancel, 0), (send, 1) }) {
            var brt = (RectTransform)btn.transform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 0f);
            brt.pivot = new Vector2(0.5f, 0f);
            brt.sizeDelta = new Vector2(bw, 120f);
            brt.anchoredPosition = new Vector2((side == 0 ? -1 : 1) * (bw / 2f + 12f), 30f);
            foreach (var t in btn.GetComponentsInChildren<TMP_Text>()) t.fontSize = 42f;
        }

        RefreshChips();
        RefreshToggle();
    }

    private TMP_InputField MakeInput(RectTransform parent, Vector2 pos, Vector2 size) {
        var hud = HUD.I;
        var go = new GameObject("Input", typeof(RectTransform));
        // Built inactive so the field's OnEnable runs only after its viewport, text component and
        // placeholder are assigned at the end.
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        var bg = go.AddComponent<Image>();
        bg.color = new Color(0.05f, 0.045f, 0.04f, 0.95f);

        var frame = hud.NewRt("Frame", rt);
        HUD.StretchRt(frame, -3f, -3f, -3f, -3f);
        var outline = frame.gameObject.AddComponent<Outline>();
        var frameImg = frame.gameObject.AddComponent<Image>();
        frameImg.color = new Color(0f, 0f, 0f, 0f);
        frameImg.raycastTarget = false;
        outline.effectColor = new Color(0.86f, 0.66f, 0.3f, 0.9f);
        outline.effectDistance = new Vector2(3f, -3f);

        var area = hud.NewRt("Text Area", rt);
        HUD.StretchRt(area, 26f, 20f, 26f, 20f);
        // Clips text that runs past the box.
        area.gameObject.AddComponent<RectMask2D>();
        var ph = hud.MakeTextF(area, "What happened? What did you expect?", portrait ? 38 : 36, HUD.F.Reg, TextAnchor.UpperLeft, new Color(0.72f, 0.68f, 0.6f));
        ph.fontStyle = FontStyles.Italic;
        var txt = hud.MakeTextF(area, "", portrait ? 38 : 36, HUD.F.Reg, TextAnchor.UpperLeft, HUD.Cream);

        var field = go.AddComponent<TMP_InputField>();
        field.textViewport = area;
        field.textComponent = txt;
        field.placeholder = ph;
        field.targetGraphic = bg;
        field.lineType = TMP_InputField.LineType.MultiLineNewline;
        // Same 2000 limit that DoSend applies when it truncates.
        field.characterLimit = 2000;
        // With rich text off, typed tags are shown and sent literally.
        field.richText = false;
        field.caretWidth = 3;
        field.caretColor = HUD.Gold;
        field.selectionColor = new Color(0.86f, 0.66f, 0.3f, 0.35f);
        field.pointSize = txt.fontSize;
        go.SetActive(true);
        return field;
    }

    private void RefreshChips() {
        if (!HUD.I) return;
        // All chips are reset to the unselected style first; if the primary sprite is missing,
        // only the text colour marks the chosen one.
        foreach (var (b, _) in chips) if (b) HUD.I.SetSelected(b, HUD.BK.Menu, false);
        foreach (var (b, c) in chips) {
            if (!b) continue;
            var img = (Image)b.targetGraphic;
            var on = HUD.I.K("btn_menu_primary_normal");
            if (c == cat && on) img.sprite = on;
            foreach (var t in b.GetComponentsInChildren<TMP_Text>()) t.color = c == cat ? HUD.Ink : HUD.Cream;
        }
    }

    private void RefreshToggle() {
        // Shows Off when there is no screenshot, even with includeShot true, which matches what
        // DoSend will send.
        if (toggleLbl) toggleLbl.text = "Include screenshot: " + (includeShot && shotJpg != null ? "On" : "Off");
    }

    /// <summary>
    /// True only while a panel with its input field exists; once Thanks destroys the field, Ready
    /// turns false and further Sends are ignored.
    /// </summary>
    public bool Ready { get { return cgo != null && input != null; } }

    public void DoSend() {
        if (sending || !Ready) return;
        // Trimmed first, so text made only of whitespace counts as empty.
        string text = (input ? input.text : draft).Trim();
        if (text.Length == 0) {
            status.text = "Please write a few words first.";
            status.color = new Color(1f, 0.6f, 0.5f);
            return;
        }
        if (text.Length > 2000) text = text.Substring(0, 2000);
        // The trimmed text is kept, so a rotation rebuild during the send restores it; Thanks
        // clears it after success or queuing.
        draft = text;
        sending = true;
        status.color = HUD.Cream;
        status.text = "Sending…";
        // The toggle is read at send time; when it is off, the screenshot field is empty.
        string json = JsonUtility.ToJson(Build(text, cat, includeShot ? shotJpg : null));
        // The coroutine runs on the persistent object, so it finishes even if the panel is closed
        // meanwhile.
        StartCoroutine(Post(json, (r, info) => {
            sending = false;
            LastResult = r + " " + info;
            Debug.Log("[BugReport] send -> " + (r == 0 ? "sent" : r == 1 ? "queued" : "rejected") + " " + info);
            // A panel closed while the send was out is gone; the report is still counted or queued.
            if (r == 0) { Sent++; if (cgo) Thanks("Thanks! Sent to the ShUM team."); return; }
            // The queued file holds the exact body just attempted, screenshot included.
            if (r == 1) { Enqueue(json); if (cgo) Thanks("No connection right now. Saved on your phone; it will be sent the next time you open ShUM."); return; }
            if (!cgo) return;
            // On rejection info begins with the status code, so "400 bad key" is shown as "(400)".
            status.text = "The report could not be sent (" + info.Split(' ')[0] + ").";
            status.color = new Color(1f, 0.6f, 0.5f);
        }));
    }

    private void Thanks(string msg) {
        var hud = HUD.I;
        // Every child is removed and the panel shrinks to a small message plate.
        foreach (Transform k in panel) Destroy(k.gameObject);
        panel.sizeDelta = portrait ? new Vector2(900f, 460f) : new Vector2(1100f, 420f);
        hud.Corners(panel, 72f, 4f);
        // Messages under 40 characters use size 54; longer ones use 40 to fit.
        HUD.StretchRt(hud.MakeTextF(panel, msg, msg.Length < 40 ? 54 : 40, HUD.F.Title, TextAnchor.MiddleCenter, HUD.Gold).rectTransform, 60f, 40f, 60f, 40f);
        draft = "";
        // Update counts this down in unscaled time and then calls Close.
        thanksT = 2.4f;
    }

    public void Close() {
        if (cgo) Destroy(cgo);
        cgo = null;
        IsOpen = false;
        thanksT = 0f;
        sending = false;
        // Time stays frozen if the title menu or codex is showing; otherwise it resumes at
        // GameSpeed.Scale.
        Time.timeScale = MainMenu.Showing || (CodexUI.I && CodexUI.I.IsOpen) ? 0f : GameSpeed.Scale;
    }

    private void Update() {
        if (!IsOpen || !cgo) return;
        if (thanksT > 0f) {
            // Each frame counts at most 0.25 s, so one long hitch cannot skip the message.
            thanksT -= Mathf.Min(Time.unscaledDeltaTime, 0.25f);
            if (thanksT <= 0f) Close();
            return;
        }
        // Re-frozen every frame in case other code changed timeScale while the panel is open.
        if (Time.timeScale != 0f) Time.timeScale = 0f;
        // Rebuild on rotation, keeping what was typed.
        if ((Screen.height > Screen.width) != portrait && !sending) {
            // A rotation during a send waits for the reply, because sending blocks the rebuild.
            draft = input ? input.text : draft;
            BuildUI();
        }
    }
}
