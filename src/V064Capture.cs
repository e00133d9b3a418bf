using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

// V064: update-availability check + player-facing Settings; then the V062 hurt-path proof.
//   - lightweight version.json check (versionCode/version), comparison against the installed build,
//     silent offline failure, bad-data ignored, tap opens the store page only
//   - main menu and in-game Menu both show a version label; Menu panel fits; buttons tappable
public static class V064Capture
{
    static string dir; static string prefix;
    static int pass, fail;

    static void Shot(string tag) { string p = Path.Combine(dir, prefix + "_" + tag + ".png"); ScreenCapture.CaptureScreenshot(p); Debug.Log("[V064] shot " + p); }
    static void Check(string what, bool ok) { if (ok) pass++; else fail++; Debug.Log("[V064] " + (ok ? "PASS" : "FAIL") + " " + what); }
    static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
    /// <summary>
    /// Stopwatch measures wall-clock time, so timeScale and captureFramerate do not stretch the
    /// network wait.
    /// </summary>
    static IEnumerator Real(Func<bool> c, float max)   // real-time wait for network / coroutines
    { System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew(); while (!c() && sw.Elapsed.TotalSeconds < max) yield return null; }

    static bool OnScreen(RectTransform rt)
    {
        Vector3[] w = new Vector3[4]; rt.GetWorldCorners(w);
        // Corners are compared with pixel bounds, with 1 px of slack on each edge.
        return w.All(v => v.x >= -1f && v.y >= -1f && v.x <= Screen.width + 1 && v.y <= Screen.height + 1);
    }

    static IEnumerator CheckUrl(string url, string tag)
    {
        // Resetting before each URL keeps state from the previous check out of this one.
        UpdateCheck.ResetForTest();
        UpdateCheck.OverrideUrl = url;
        UpdateCheck.I.Check();
        // After 15 s the wait gives up. A status still at Checking then fails the checks that
        // follow.
        yield return Real(() => UpdateCheck.Status != UpdateCheck.State.Checking, 15f);
        yield return Frames(4);
        Debug.Log("[V064] " + tag + ": status=" + UpdateCheck.Status + " button='" + HUD.I.UpdateButtonText + "'");
    }

    public static IEnumerator Run(string d, string p)
    {
        dir = d; prefix = p;
        pass = fail = 0;
        bool landscape = Screen.width > Screen.height;
        Debug.Log("[V064] start screen=" + Screen.width + "x" + Screen.height + " land=" + landscape);

        string expect = "Version " + Application.version + " (build " + GameVersion.Build + ")";
        // Version and build are hard-coded here and must change together with each release.
        Check("version strings agree (" + expect + ")", Application.version == "0.6.4" && GameVersion.Build == 28);

        // --- 1. main menu carries a version label, visible and on screen ---
        yield return Real(() => MainMenu.I && MainMenu.I.verText, 10f);
        yield return Frames(6);
        MainMenu m = MainMenu.I;
        Check("MainMenu shows version label '" + (m && m.verText ? m.verText.text : "none") + "'", m && m.verText && m.verText.text == expect);
        Check("MainMenu label is big (font " + (m && m.verText ? m.verText.fontSize : 0f) + " >= 30) and on screen",
            m && m.verText && m.verText.fontSize >= 30f && OnScreen(m.verText.rectTransform));
        Shot("menu_version");
        yield return Frames(3);

        // --- 2. go in; open the Menu; version there too ---
        m.PickForShot(Campaign.StartMode.New, 1);
        yield return Real(() => Campaign.I && Campaign.I.Started, 20f);
        yield return Frames(20);
        HUD.I.OpenSettings();
        yield return Frames(6);
        Check("in-game Menu shows version label '" + HUD.I.VersionLabelText + "'", HUD.I.VersionLabelText == expect);

        // layout: the panel fits
        RectTransform panel = HUD.I.SafeRoot.Find("Settings") as RectTransform;
        Check("Menu panel fits on screen", panel && OnScreen(panel));
        Button btn = panel ? panel.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name.StartsWith("Btn_Check")) : null;
        Check("Update button exists and is on screen", btn && OnScreen(btn.transform as RectTransform));
        // Height is in rect (reference) units, not device pixels.
        Check("Update button is a big tap target (" + (btn ? (btn.transform as RectTransform).rect.height : 0f).ToString("F0") + " ref px >= 96)", btn && (btn.transform as RectTransform).rect.height >= 96f);

        // --- 3. the check states ---
        string cache = Application.temporaryCachePath;
        string newer = Path.Combine(cache, "v064_newer.json"), same = Path.Combine(cache, "v064_same.json"), junk = Path.Combine(cache, "v064_junk.json");
        // versionCode 99 is above build 28. same repeats 0.6.4 / 28 so it compares as equal.
        File.WriteAllText(newer, "{\"version\":\"0.7.0\",\"versionCode\":99}");
        File.WriteAllText(same, "{\"version\":\"0.6.4\",\"versionCode\":28}");
        File.WriteAllText(junk, "<html>not json</html>");

        // offline: fails silently, label unchanged
        yield return CheckUrl("http://127.0.0.1:9/version.json", "offline");
        Check("offline fails silently: '" + HUD.I.UpdateButtonText + "'", UpdateCheck.Status == UpdateCheck.State.Failed && HUD.I.UpdateButtonText == "Check for update");
        // Cleared so that any URL the tap opens shows up.
        UpdateCheck.LastOpenedUrl = "";
        HUD.I.TapUpdateForTest(); yield return Real(() => UpdateCheck.Status != UpdateCheck.State.Checking, 15f); yield return Frames(4);
        Check("offline tap re-checks and opens nothing (checks=" + UpdateCheck.Checks + ", opened='" + UpdateCheck.LastOpenedUrl + "')",
            UpdateCheck.LastOpenedUrl == "" && HUD.I.UpdateButtonText == "Check for update");
        Shot("menu_offline");
        yield return Frames(3);

        // junk: invalid data ignored
        yield return CheckUrl("file://" + junk, "junk");
        Check("bad json ignored: '" + HUD.I.UpdateButtonText + "'", HUD.I.UpdateButtonText == "Check for update");

        // same build: up to date
        yield return CheckUrl("file://" + same, "same");
        Check("same build -> '" + HUD.I.UpdateButtonText + "'", UpdateCheck.Status == UpdateCheck.State.UpToDate && HUD.I.UpdateButtonText == "Up to date");
        Shot("menu_uptodate");
        yield return Frames(3);

        // newer build: shows it, button becomes the update CTA
        yield return CheckUrl("file://" + newer, "newer");
        Check("newer build -> '" + HUD.I.UpdateButtonText + "'", UpdateCheck.Status == UpdateCheck.State.Newer && HUD.I.UpdateButtonText == "Update to 0.7.0");
        Shot("menu_update");
        yield return Frames(3);

        // tap -> store page only (never a direct download)
        HUD.I.TapUpdateForTest();
        yield return Frames(2);
        Check("tap opens the store page only ('" + UpdateCheck.LastOpenedUrl + "')", UpdateCheck.LastOpenedUrl == "https://play.google.com/store/apps/details?id=com.mimeria.shum" && !UpdateCheck.LastOpenedUrl.Contains(".apk"));

        // live check against the deployed version.json finishes quietly
        yield return CheckUrl("https://updates.game.example/version.json", "live");
        Check("live check finished quietly (status=" + UpdateCheck.Status + ")", UpdateCheck.Status != UpdateCheck.State.Checking);
        // Cleared so later checks go back to the default URL.
        UpdateCheck.OverrideUrl = null;

        Debug.Log("[V064] AUDIT pass=" + pass + " fail=" + fail);

        // close the menu and run the V062 hurt-path proof
        HUD.I.OpenSettings(); yield return Frames(2);
        if (HUD.I.SettingsOpen) HUD.I.OpenSettings();
        // The -nohurt launch argument skips the V062 hand-off.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nohurt") < 0)
            yield return V062Capture.Run(d, p);
        Debug.Log("[V064] DONE audit pass=" + pass + " fail=" + fail + " (see [V062] RESULT/DONE for hurt-path counts)");
    }
}
