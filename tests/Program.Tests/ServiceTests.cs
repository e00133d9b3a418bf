/*
 * Tests drive the game's bug report, update check, display settings, touch, key and wheel
 * controls, audio and sunset clock through their public statics, then check game state,
 * PlayerPrefs and the log that GameHost collects. The helper classes below the tests do the input
 * work: Report finds and taps panel buttons by label, Finger feeds simulated touches one frame at
 * a time, Sound waits for the audio's next periodic log line, and Versions rewrites a single
 * version.json. ReportReceiver is a loopback HTTP listener on a background thread that records
 * what it is sent and answers with a status code the test can change. Several tests boot again
 * with the same profile, so whatever was written to PlayerPrefs or persistent data before that
 * boot is what the next start reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The services around play (JOBS 2.17, 2.20–2.24): the bug report, the update check, the display
/// settings, the controls, the audio and the Shabbos clock. Each test boots afresh and drives the game through
/// its own calls; the report server and the version file are this machine's own (127.0.0.1, file://).</summary>
public class ServiceTests
{
    // ---------------------------------------------------------------- 2.21 the bug report

    [Fact]
    public void BugReport_SendAsksForWords_ThenPostsWhatTheGameBuilds_AndThanks()
    {
        var g = GameHost.FreePlay();
        using (var server = new ReportReceiver())
        {
            // The URL is pointed at this test's own listener before the panel opens, so the send
            // below reaches the receiver rather than the configured endpoint.
            BugReport.Url = server.Url;
            Report.Open();
            // A draft of only spaces counts as empty, so Send shows the prompt instead of posting
            // anything.
            BugReport.I.Draft = "   ";
            Report.Tap("Send");
            Assert.Contains("Please write a few words first.", Report.Texts());

            Report.Tap("Idea");
            BugReport.I.Draft = "The ferry sank";
            // Wood and player unit counts are taken just before Send, because the payload's stats
            // must match the game at the moment the report is built; a unit counts only if its
            // object still exists, is not dead and is on the player's team.
            int wood = Mathf.FloorToInt(g.res[Res.Wood]);
            int units = g.units.Count(u => u && !u.dead && u.team == Team.Player);
            Report.Tap("Send");
            // The post runs asynchronously, so the test waits in real time for the thanks text
            // before it looks at what the receiver recorded.
            Hud.UntilRealTime(() => Report.Texts().Contains("Thanks! Sent to the ShUM team."), "the thanks");
            Assert.Single(server.Got);
            var got = server.Got.First();
            Assert.Equal("YOUR_APP_KEY", got.key);
            Assert.StartsWith("application/json", got.type);
            // The recorded body is parsed back with the game's own Payload type, so every field
            // checked below is exactly what the game serialised.
            var p = JsonUtility.FromJson<BugReport.Payload>(got.body);
            Assert.Equal("The ferry sank", p.text);
            Assert.Equal("Idea", p.category);
            Assert.Equal(Application.version, p.version);
            Assert.Equal(BugReport.VersionCode, p.versionCode);
            Assert.Equal("1920x1080", p.screen);
            Assert.Equal("landscape", p.orientation);
            Assert.Equal("Speyer1084", p.scene);
            Assert.Equal(wood, p.stats.wood);
            Assert.Equal(units, p.stats.units);
            Assert.Equal(0, p.stats.raid);
            Assert.False(string.IsNullOrEmpty(p.screenshot));                       // the screenshot goes along
            Assert.Contains(p.logs, l => l.StartsWith("[BugReport] screenshot"));
            Assert.Equal(PlayerPrefs.GetString("shum_install_id"), p.installId);
            // The install id sent must be the one persisted in PlayerPrefs, and its length must be
            // 32 characters.
            Assert.Equal(32, p.installId.Length);
            Assert.Equal(1, BugReport.Sent);

            // the thanks stays 2.4 s, then the panel closes and time runs again
            GameHost.Seconds(2.6f);
            Assert.False(BugReport.IsOpen);
            Assert.Equal(1f, Time.timeScale);
            GameHost.NoExceptions();
        }
    }

    [Fact]
    public void BugReport_WithNoHudToBuildOn_ClosesAgain_AndTimeRuns()
    {
        GameHost.FreePlay();
        // With the HUD destroyed, the panel has nothing to attach to; the test then waits six
        // frames for it to give up.
        UnityEngine.Object.Destroy(HUD.I.gameObject);
        GameHost.Frames(1);
        BugReport.Open();
        GameHost.Frames(6);
        Assert.False(BugReport.IsOpen);
        // Time must run at full speed again, so a failed open does not leave the game paused.
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void BugReport_WithoutAConnection_IsSaved_AndTheNextLaunchSendsIt()
    {
        GameHost.FreePlay();
        // FreePort hands back a port that was just released and has no listener, so the post fails
        // to connect and the report takes the offline path.
        BugReport.Url = "http://127.0.0.1:" + ReportReceiver.FreePort() + "/api/report";   // nothing listens there
        Report.Open();
        BugReport.I.Draft = "No network on the boat";
        Report.Tap("Send");
        // A failed connection counts as no network, so the report is written to the queue folder
        // rather than dropped.
        Hud.UntilRealTime(() => BugReport.QueueCount == 1, "the saved report");
        Assert.Contains("No connection right now. Saved on your phone; it will be sent the next time you open ShUM.", Report.Texts());
        // Exactly one queued .json file must exist; its text is kept to compare byte for byte with
        // what the next launch sends.
        var file = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "report_queue"), "*.json").Single();
        var saved = File.ReadAllText(file);
        Assert.Equal("No network on the boat", JsonUtility.FromJson<BugReport.Payload>(saved).text);

        // the next launch, online: the saved report goes out as it was built, a few seconds in
        int port = ReportReceiver.FreePort();
        var folder = Path.Combine(Application.persistentDataPath, "received");
        using (new ReportServer(port, folder))                          // the report service's stand-in
        {
            // Booting with the same profile keeps persistent data, so the queued file survives
            // into the new start just as it would on a phone.
            GameHost.Boot(sameProfile: true);
            BugReport.Url = "http://localhost:" + port + "/api/report";
            // After 2.5 s nothing has arrived yet, but by 3.5 s the queue must flush, which places
            // the start's send between those two times.
            GameHost.Seconds(2.5f);
            Assert.Empty(Directory.GetFiles(folder));                   // the first screen shows first
            GameHost.Seconds(1f);
            Hud.UntilRealTime(() => BugReport.QueueCount == 0, "the queue flushed");
            // The server's saved file must equal the queued text, so a queued report is sent as
            // stored and is never rebuilt.
            Assert.Equal(saved, File.ReadAllText(Directory.GetFiles(folder).Single()));
            Assert.Contains(GameHost.Log, l => l.StartsWith("[BugReport] queued " + Path.GetFileName(file) + " -> sent"));
            GameHost.NoExceptions();
        }
    }

    [Fact]
    public void BugReport_ARejectedReportIsDropped_ButABusyServerGetsItLater()
    {
        GameHost.FreePlay();
        GameHost.Seconds(3f);                                           // past the start's queue flush
        using (var server = new ReportReceiver())
        {
            BugReport.Url = server.Url;
            Report.Open();
            BugReport.I.Draft = "Wall will not close";
            // A 400 from the server counts as a refusal: the panel shows the code, the queue stays
            // empty and the draft is kept.
            server.Code = 400;
            Report.Tap("Send");
            Hud.UntilRealTime(() => Report.Texts().Contains("The report could not be sent (400)."), "the refusal");
            Assert.Equal(0, BugReport.QueueCount);
            Assert.Equal("Wall will not close", BugReport.I.Draft);     // the text stays for another try

            // A 429 counts as busy rather than refused, so the report is queued; the 2.6 s wait
            // lets the thanks close the panel before it is reopened.
            server.Code = 429;
            Report.Tap("Send");
            Hud.UntilRealTime(() => BugReport.QueueCount == 1, "429 saved");
            GameHost.Seconds(2.6f);

            server.Code = 503;
            Report.Open();
            BugReport.I.Draft = "Still busy";
            Report.Tap("Send");
            Hud.UntilRealTime(() => BugReport.QueueCount == 2, "503 saved");
            // The receiver got all three posts (400, 429, 503), yet Sent stays 0, because only a
            // success answer counts as sent.
            Assert.Equal(3, server.Got.Count);
            Assert.Equal(0, BugReport.Sent);
            GameHost.NoExceptions();
        }
    }

    // ---------------------------------------------------------------- 2.22 the update check

    [Fact]
    public void UpdateCheck_AtStart_AnEqualBuildIsUpToDate_AndATapChecksAgainInsteadOfOpeningTheStore()
    {
        GameHost.Boot();
        UpdateCheck.OverrideUrl = Versions.Write("{\"version\":\"" + Application.version + "\",\"versionCode\":" + GameVersion.Build + "}");
        Hud.UntilRealTime(() => UpdateCheck.Status == UpdateCheck.State.UpToDate, "the start's check");
        Assert.Equal("Up to date", UpdateCheck.ButtonText);
        Assert.Contains(GameHost.Log, l => l == "[Update] live " + Application.version + " (" + GameVersion.Build + "), this build "
            + Application.version + " (" + GameVersion.Build + ") -> UpToDate");
        int checks = UpdateCheck.Checks;
        // When the check says up to date, a tap runs a new check instead of opening anything; the
        // second tap lands while the first is still checking, so Checks goes up by one only.
        UpdateCheck.Tap();
        UpdateCheck.Tap();                                              // a second tap while checking is ignored
        Assert.Equal("Checking...", UpdateCheck.ButtonText);
        Hud.UntilRealTime(() => UpdateCheck.Status == UpdateCheck.State.UpToDate, "the check again");
        Assert.Equal(checks + 1, UpdateCheck.Checks);
        // An empty LastOpenedUrl shows that no store link was opened by these taps.
        Assert.Equal("", UpdateCheck.LastOpenedUrl);
        GameHost.NoExceptions();
    }

    [Fact]
    public void UpdateCheck_ABadFileOrAFailureKeepsWhatWasKnown_WithNothingKnownItFails()
    {
        GameHost.Boot();
        // Write is used only to get the address; the file is then deleted, so the first check
        // fails because nothing is there to read.
        var url = Versions.Write("{}");
        File.Delete(new Uri(url).LocalPath);
        UpdateCheck.OverrideUrl = url;                                  // no file yet
        Hud.UntilRealTime(() => UpdateCheck.Status == UpdateCheck.State.Failed, "the failed check");
        Assert.Contains(GameHost.Log, l => l == "[Update] check failed quietly: ConnectionError");
        Assert.Equal("Check for update", UpdateCheck.ButtonText);

        // This rewrites the same path the override already points to, so the tap reads the new
        // file; a versionCode one above this build gives Newer.
        Versions.Write("{\"version\":\"9.9.9\",\"versionCode\":" + (GameVersion.Build + 1) + "}");
        UpdateCheck.Tap();
        Hud.UntilRealTime(() => UpdateCheck.Status == UpdateCheck.State.Newer, "the newer build");
        // Each bad file must log once and keep the known Newer state and button text: unparsable
        // text, an empty version, and a versionCode of 0.
        foreach (var bad in new[] { "not json at all", "{\"version\":\"\",\"versionCode\":99}", "{\"version\":\"9.9.10\",\"versionCode\":0}" })
        {
            int lines = GameHost.Log.Count(l => l == "[Update] bad version.json, ignored");
            Versions.Write(bad);
            UpdateCheck.I.Check();
            Hud.UntilRealTime(() => UpdateCheck.Status != UpdateCheck.State.Checking, "the check of " + bad);
            Assert.Equal(lines + 1, GameHost.Log.Count(l => l == "[Update] bad version.json, ignored"));
            Assert.Equal(UpdateCheck.State.Newer, UpdateCheck.Status);
            Assert.Equal("Update to 9.9.9", UpdateCheck.ButtonText);
        }
        // A read failure after a success keeps the last known answer, so Status stays Newer and
        // LatestCode stays Build + 1.
        File.Delete(new Uri(url).LocalPath);
        UpdateCheck.I.Check();
        Hud.UntilRealTime(() => UpdateCheck.Status != UpdateCheck.State.Checking, "the failing check");
        Assert.Equal(UpdateCheck.State.Newer, UpdateCheck.Status);
        Assert.Equal(GameVersion.Build + 1, UpdateCheck.LatestCode);
        GameHost.NoExceptions();
    }

    [Fact]
    public void UpdateCheck_OnWindows_OpensTheFilesBuildLink_OnlyWhenItIsHttpsUnderBuilds()
    {
        GameHost.Boot();
        // ForceWindows makes the check take the file's windows link instead of a store page.
        UpdateCheck.ForceWindows = true;
        const string good = "https://updates.example/builds-7e3f/ShUM-9.9.9.zip";
        UpdateCheck.OverrideUrl = Versions.Write("{\"version\":\"9.9.9\",\"versionCode\":99,\"windows\":\"" + good + "\"}");
        Hud.UntilRealTime(() => UpdateCheck.Status == UpdateCheck.State.Newer, "the newer build");
        UpdateCheck.Tap();
        Assert.Equal(good, UpdateCheck.LastOpenedUrl);
        Assert.Contains(GameHost.Log, l => l == "[Update] open store " + good);

        // The same link over plain http is rejected, so a tap falls back to the fixed WindowsUrl
        // rather than the file's link.
        Versions.Write("{\"version\":\"9.9.9\",\"versionCode\":99,\"windows\":\"http://updates.example/builds-7e3f/x.zip\"}");
        UpdateCheck.I.Check();
        Hud.UntilRealTime(() => UpdateCheck.Status == UpdateCheck.State.Newer, "the second check");
        UpdateCheck.Tap();
        Assert.Equal(UpdateCheck.WindowsUrl, UpdateCheck.LastOpenedUrl);
        GameHost.NoExceptions();
    }

    // ---------------------------------------------------------------- 2.23 display settings

    [Fact]
    public void Display_SavedWindowSizeAndUiScale_AreRestoredAtTheNextStart()
    {
        GameHost.Boot();
        // Windowed mode 0 with 1280×720 and a UI scale of 150 are the saved values the next
        // same-profile boot must restore.
        PlayerPrefs.SetInt("shum_win_mode", 0);
        PlayerPrefs.SetInt("shum_win_w", 1280);
        PlayerPrefs.SetInt("shum_win_h", 720);
        PlayerPrefs.SetInt("shum_ui_scale", 150);
        GameHost.Boot(sameProfile: true);
        // The test waits for the title screen and the HUD, because the button texts below exist
        // only once the HUD is built.
        GameHost.Until(() => MainMenu.Showing && HUD.I, 20f, "the title screen");
        Assert.Equal(1280, Screen.width);
        Assert.Equal(720, Screen.height);
        Assert.False(DisplaySettings.Fullscreen);
        Assert.Equal(150, DisplaySettings.UiScalePct);
        Assert.Equal("Display: Windowed", HUD.I.DisplayButtonText);
        Assert.Equal("Resolution 1280×720", HUD.I.ResolutionButtonText);
        Assert.Equal("UI size 150%", HUD.I.UiScaleButtonText);
        GameHost.NoExceptions();
    }

    [Fact]
    public void Display_ASmallSavedSizeIsIgnored_UiScaleClampsTo80To200_AndCyclesItsSteps()
    {
        GameHost.Boot();
        Assert.True(DisplaySettings.Fullscreen);                        // a first start fills the screen
        PlayerPrefs.SetInt("shum_win_mode", 0);
        PlayerPrefs.SetInt("shum_win_w", 1024);
        PlayerPrefs.SetInt("shum_win_h", 560);                          // under 600 high
        // The saved height of 560 is under the 600 minimum, so the size is ignored and the screen
        // stays 1920×1080; the scale of 300 clamps down to 200.
        PlayerPrefs.SetInt("shum_ui_scale", 300);
        GameHost.Boot(sameProfile: true);
        Assert.Equal(1920, Screen.width);
        Assert.Equal(1080, Screen.height);
        Assert.False(DisplaySettings.Fullscreen);                       // the mode still comes back
        Assert.Equal(200, DisplaySettings.UiScalePct);

        // Because 200 is not one of the steps, the cycle restarts at 100 and then runs 125, 150,
        // 175, 80 and back to 100.
        DisplaySettings.CycleUiScale();                                 // 200 is no step: the next is 100
        var seen = new List<int> { DisplaySettings.UiScalePct };
        for (int i = 0; i < 5; i++) { DisplaySettings.CycleUiScale(); seen.Add(DisplaySettings.UiScalePct); }
        Assert.Equal(new[] { 100, 125, 150, 175, 80, 100 }, seen);
        // 40 clamps up to 80, and the clamped value is what gets saved to PlayerPrefs.
        DisplaySettings.SetUiScale(40);
        Assert.Equal(80, DisplaySettings.UiScalePct);
        Assert.Equal(80, PlayerPrefs.GetInt("shum_ui_scale", 0));
    }

    // ---------------------------------------------------------------- 2.24 controls

    [Fact]
    public void OneFinger_DragPansWithoutAnOrder_ATapOrdersAMoveWithoutMovingTheView()
    {
        var g = GameHost.FreePlay();
        // SimTouchActive lets the simulated fingers stand in for real touch input.
        TouchController.SimTouchActive = true;
        var v = Town.Villagers(g)[0];
        g.Select(new[] { v });
        var spot = new Vector3(-12f, 0f, 12f);
        // Look centres the view on the spot, so the drag starts on the ground the later tap will
        // target.
        Input2.Look(spot);
        var c = Input2.Screen(spot);
        var f0 = CameraRig.I.focus;
        // A drag over six frames moves the focus by more than 2 m and must not give the selected
        // villager a move order.
        Finger.Drag(c, c + new Vector2(200f, 120f));
        Assert.True((CameraRig.I.focus - f0).magnitude > 2f, "the drag panned " + (CameraRig.I.focus - f0).magnitude + " m");
        Assert.NotEqual(Unit.State.Move, v.state);

        Input2.Look(spot);
        f0 = CameraRig.I.focus;
        // A tap on the same ground spot orders a move there, within half a metre, and over the
        // next ten frames the focus must not move more than 0.01.
        Finger.Tap(Input2.Screen(spot));
        Assert.Equal(Unit.State.Move, v.state);
        Assert.True((Town.Flat(v.MoveDest) - Town.Flat(spot)).magnitude < 0.5f, "dest " + v.MoveDest);
        GameHost.Frames(10);
        Assert.True((CameraRig.I.focus - f0).magnitude < 0.01f, "the view drifted");
        GameHost.NoExceptions();
    }

    [Fact]
    public void TwoFingers_LockOnce_TwistPast12Degrees_PinchPastTenPercentOr28Pixels()
    {
        GameHost.FreePlay();
        TouchController.SimTouchActive = true;
        var rig = CameraRig.I;
        var tc = TouchController.I;
        var c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        GameHost.Seconds(1f);                                           // the view settled
        float yaw0 = rig.TargetYaw, zoom0 = rig.TargetDist;

        // The first call puts both fingers down 400 px apart at 0°; a turn to 10° stays under the
        // 12° threshold, so no lock is taken and the yaw does not change.
        Finger.Two(c, 200f, 0f, true);
        Finger.Two(c, 200f, 10f);
        Assert.Equal(TouchController.TwoLock.None, tc.Lock);
        Assert.Equal(yaw0, rig.TargetYaw);
        // At 13° the twist locks and the yaw follows the whole 13°, not just the part past the
        // threshold.
        Finger.Two(c, 200f, 13f);
        Assert.Equal(TouchController.TwoLock.Twist, tc.Lock);
        Assert.Equal(yaw0 + 13f, rig.TargetYaw, 2);
        // Once twist is locked, spreading from 200 to 260 px radius leaves the zoom alone; the
        // lock lasts until the fingers lift.
        Finger.Two(c, 260f, 20f);                                       // a spread now: still a twist
        Assert.Equal(yaw0 + 20f, rig.TargetYaw, 2);
        Assert.Equal(zoom0, rig.TargetDist);
        Finger.Up();
        rig.SetYawNow(0f);

        // 100 px apart the 28 px floor rules; 400 px apart, 10 %
        foreach (var (r, under, over) in new[] { (50f, 60f, 66f), (200f, 215f, 222f) })
        {
            float z = rig.distance;
            Finger.Two(c, r, 0f, true);
            Finger.Two(c, under, 0f);
            Assert.Equal(TouchController.TwoLock.None, tc.Lock);
            Assert.Equal(z, rig.TargetDist, 3);
            Finger.Two(c, over, 0f);
            Assert.Equal(TouchController.TwoLock.Pinch, tc.Lock);
            // The pinch scales the distance by the ratio of the old to the new spread, for example
            // z·200/222, clamped to the 14–110 m range.
            Assert.Equal(Mathf.Clamp(z * r / over, 14f, 110f), rig.TargetDist, 2);
            Finger.Two(c, over, 30f);                                   // a turn now: still a pinch
            Assert.Equal(0f, rig.TargetYaw);
            Finger.Up();
            // After each pinch the zoom is reset to 31 and the view settles for a second, so the
            // next case starts from a known distance.
            rig.SetZoom(31f);
            GameHost.Seconds(1f);
        }
        GameHost.NoExceptions();
    }

    [Fact]
    public void Zoom_PinchStaysWithin14And110m_TheWheelZoomsTowardTheCursor()
    {
        GameHost.FreePlay();
        TouchController.SimTouchActive = true;
        var rig = CameraRig.I;
        var c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Finger.Two(c, 40f, 0f, true);
        // Spreading from 40 to 400 px radius asks for a tenth of the distance, which clamps at 14
        // m; pinching from 400 to 20 asks for twenty times, which clamps at 110 m.
        Finger.Two(c, 400f, 0f);
        Assert.Equal(14f, rig.TargetDist);
        Finger.Up();
        GameHost.Seconds(1f);
        Finger.Two(c, 400f, 0f, true);
        Finger.Two(c, 20f, 0f);
        Assert.Equal(110f, rig.TargetDist);
        Finger.Up();

        rig.SnapTo(new Vector3(-10f, 0f, 0f), 40f);
        GameHost.Frames(2);
        var at = new Vector2(Screen.width * 0.7f, Screen.height * 0.35f);
        // The ground point under the cursor is taken before the scroll; zooming toward the cursor
        // must keep that same point under it within 5 cm.
        var ground = rig.GroundAtScreen(at).Value;
        TouchController.I.SimulateScroll(at, 1f);
        // One wheel step in scales the distance by 0.88 (40 → 35.2) and one step out by 1.14 (35.2
        // → 40.128), so in and out do not cancel exactly.
        Assert.Equal(40f * 0.88f, rig.distance, 2);
        Assert.True((rig.GroundAtScreen(at).Value - ground).magnitude < 0.05f, "the ground under the cursor moved");
        TouchController.I.SimulateScroll(at, -1f);
        Assert.Equal(40f * 0.88f * 1.14f, rig.distance, 2);
        Assert.True((rig.GroundAtScreen(at).Value - ground).magnitude < 0.05f, "the ground under the cursor moved");
        GameHost.NoExceptions();
    }

    [Fact]
    public void KeyYaw_Turns90DegreesASecond_AStepCountsAtMostATenthOfASecond()
    {
        GameHost.FreePlay();
        var rig = CameraRig.I;
        // At 90° a second, five 0.1 s steps turn 45°.
        for (int i = 0; i < 5; i++) TouchController.I.KeyYaw(1f, 0.1f);            // Q for half a second
        Assert.Equal(45f, rig.TargetYaw, 3);
        // A 0.5 s step counts as only 0.1 s, so E turns back 9°, from 45 to 36.
        TouchController.I.KeyYaw(-1f, 0.5f);                                        // E over a long frame
        Assert.Equal(36f, rig.TargetYaw, 3);
        GameHost.Seconds(1f);
        // After a second the actual yaw has eased onto the target of 36.
        Assert.Equal(36f, rig.yaw, 1);
    }

    [Fact]
    public void Escape_CancelsPlacement_ThenEndsTheWallTool_ThenClosesOrOpensTheSettings()
    {
        var g = GameHost.FreePlay();
        Town.Rich(g);
        // Placement, the wall tool and the settings panel are all opened together, so each Escape
        // press can be seen to close one layer.
        WallTool.I.Begin(WallTool.Mode.Wall);
        g.BeginPlacement(BuildKind.House);
        HUD.I.OpenSettings();
        GameHost.Frames(1);
        Assert.True(g.placing.HasValue && WallTool.Active && HUD.I.SettingsOpen);
        var tc = TouchController.I;
        // Escape closes placement first, then the wall tool, then the settings; with nothing left
        // open it opens the settings.
        tc.DoEscape();
        Assert.False(g.placing.HasValue);
        Assert.True(WallTool.Active && HUD.I.SettingsOpen);
        tc.DoEscape();
        Assert.False(WallTool.Active);
        Assert.True(HUD.I.SettingsOpen);
        tc.DoEscape();
        Assert.False(HUD.I.SettingsOpen);
        tc.DoEscape();
        Assert.True(HUD.I.SettingsOpen);
        GameHost.Frames(2);
        GameHost.NoExceptions();
    }

    [Fact]
    public void Pan_KeysMove900PixelsASecond_TheEdgePansOnlyInFullscreenInItsBandWithNothingOpen()
    {
        GameHost.FreePlay();
        var rig = CameraRig.I;
        var tc = TouchController.I;
        rig.SnapTo(new Vector3(-10f, 0f, 0f), 40f);
        GameHost.Frames(2);
        // Key pan runs at 900 px a second, so one frame at 30 frames a second is 30 px; this is
        // turned into metres as 2·40·tan 16° over the screen height, with the camera 40 m out.
        float step = 900f / 30f * 2f * 40f * Mathf.Tan(16f * Mathf.Deg2Rad) / Screen.height;   // one frame's pixels in metres
        var f0 = rig.focus;
        // The pan vector (-1, 0) stands for D and moves the focus to +x by one frame's step, with
        // no change in z.
        tc.SimulateKeyPan(new Vector2(-1f, 0f));                        // D: the view goes east
        Assert.Equal(f0.x + step, rig.focus.x, 3);
        Assert.Equal(f0.z, rig.focus.z, 3);

        var edge = new Vector2(4f, Screen.height * 0.5f);
        f0 = rig.focus;
        // Neither windowed mode nor a cursor 40 px from the edge, outside the 28 px band, may pan;
        // the cursor at 4 px in fullscreen pans by one step toward -x.
        tc.EdgePanTick(edge, false);                                    // windowed
        tc.EdgePanTick(new Vector2(40f, Screen.height * 0.5f), true);   // past the 28 px band
        Assert.Equal(f0, rig.focus);
        tc.EdgePanTick(edge, true);
        Assert.Equal(f0.x - step, rig.focus.x, 3);

        f0 = rig.focus;
        // With the settings open, and then with touch-only on, the edge tick must not move the
        // view.
        HUD.I.OpenSettings();
        tc.EdgePanTick(edge, true);
        HUD.I.CloseSettings();
        TouchController.SetTouchOnly(true);
        tc.EdgePanTick(edge, true);
        Assert.Equal(f0, rig.focus);
        // ForceEdgePan overrides touch-only, so the same tick pans one step again.
        DisplaySettings.ForceEdgePan = true;                            // the forced host pans even touch-only
        tc.EdgePanTick(edge, true);
        Assert.Equal(f0.x - step, rig.focus.x, 3);

        // the mouse's own edge pan asks the window mode
        TouchController.SetTouchOnly(false);
        DisplaySettings.ForceEdgePan = false;
        // EdgePanAllowed follows the fullscreen setting, off when windowed and on again in
        // fullscreen.
        DisplaySettings.SetFullscreen(false);
        Assert.False(DisplaySettings.EdgePanAllowed);
        DisplaySettings.SetFullscreen(true);
        Assert.True(DisplaySettings.EdgePanAllowed);
        GameHost.NoExceptions();
    }

    // ---------------------------------------------------------------- 2.20 audio

    [Fact]
    public void Music_FollowsTheState_TitleStoryRaid_AndTheRaidsEndCallsTheAllClear()
    {
        GameHost.BootToTitle();
        Assert.Equal("Title", Sound.NextTrack());                       // the report at 4 s
        MainMenu.I.PickForShot(Campaign.StartMode.New, 1);
        GameHost.Until(() => Cinematic.Playing, 5f, "the intro");
        Assert.Equal("Story", Sound.NextTrack());                       // 24 s
        GameHost.Click("Skip");
        var g = Game.I;
        var toasts = new List<string>();
        g.onToast += toasts.Add;
        // An enemy raider spawned in play switches the music to Raid at the next report.
        var raider = g.SpawnUnit(UnitKind.Raider, new Vector3(-70f, 0f, 60f), Team.Enemy);
        Assert.Equal("Raid", Sound.NextTrack());                        // 44 s
        int allClear = AudioManager.CountPrefix("bark_allclear_");
        // Damage far beyond any health kills the raider; within three frames the all-clear toast
        // appears and exactly one more all-clear bark is counted.
        raider.Damage(1e4f);
        GameHost.Frames(3);
        Assert.Contains("All clear. The raiders are gone", toasts);
        Assert.Equal(allClear + 1, AudioManager.CountPrefix("bark_allclear_"));
        GameHost.NoExceptions();
    }

    [Fact]
    public void Volumes_AndMute_ComeBackAtTheNextStart_TheFirstStartSavesTheDefaults()
    {
        GameHost.BootToTitle();
        // The first boot writes the default volumes to PlayerPrefs, so they can be read back even
        // though no one set them.
        Assert.Equal(0.6f, PlayerPrefs.GetFloat("shum_vol_music053", -1f), 3);
        Assert.Equal(0.8f, PlayerPrefs.GetFloat("shum_vol_voices053", -1f), 3);
        Assert.Equal(0.8f, PlayerPrefs.GetFloat("shum_vol_sfx053", -1f), 3);
        Assert.Equal(1f, PlayerPrefs.GetFloat("shum_vol", -1f), 3);
        Assert.Equal(1f, AudioListener.volume);
        // These values are written after the first boot so the same-profile boot below has to load
        // them.
        PlayerPrefs.SetFloat("shum_vol", 0.4f);
        PlayerPrefs.SetFloat("shum_vol_music053", 0.2f);
        PlayerPrefs.SetFloat("shum_vol_voices053", 0.6f);
        PlayerPrefs.SetFloat("shum_vol_sfx053", 0f);
        PlayerPrefs.SetInt("shum_mute", 1);

        GameHost.Boot(sameProfile: true);
        GameHost.Until(() => AudioManager.I, 5f, "the audio");
        Assert.Equal(0.4f, Sfx.Master, 3);
        Assert.Equal(0.2f, Sfx.Music, 3);
        Assert.Equal(0.6f, Sfx.Voices, 3);
        Assert.Equal(0f, Sfx.Effects, 3);
        Assert.True(Sfx.Muted);
        // While muted, the listener volume is 0 whatever the master volume is.
        Assert.Equal(0f, AudioListener.volume);
        Assert.Contains(GameHost.Log, l => l.StartsWith("[Audio] loaded") && l.EndsWith("vol music=0.20 voices=0.60 sfx=0.00 muted=True"));
        // Unmuting and saving applies the master volume of 0.4 to the listener again.
        Sfx.Muted = false;
        Sfx.Save();
        Assert.Equal(0.4f, AudioListener.volume, 3);
    }

    [Fact]
    public void Barks_KeepAGapOf1_5s_NeverRepeatTheLastLine_OneShotsOfAClipKeepTheirOwnGap()
    {
        var g = GameHost.FreePlay();
        var heard = new List<string>();
        // Every sound name played is recorded, so the test can count plays rather than just calls.
        AudioManager.OnSound += (n, v) => heard.Add(n);
        var scout = g.units.First(u => u.team == Team.Player && u.kind == UnitKind.Scout);
        GameHost.Seconds(2f);                                           // past the start's own barks
        var barks = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            heard.Clear();
            g.Select(new[] { scout });
            Assert.Single(heard);
            barks.Add(heard[0]);
            // One second after a select bark the gap of 1.5 s has not passed, so a second select
            // plays nothing; a further 0.6 s brings it to 1.6 s.
            GameHost.Seconds(1f);                                       // the line is over, the gap is not
            g.Select(new[] { scout });
            Assert.Single(heard);
            GameHost.Seconds(0.6f);
        }
        Assert.All(barks, b => Assert.StartsWith("bark_scout_select_", b));
        // The gap between barks alone does not prove variety: each bark must also differ from the
        // one just before it.
        for (int i = 1; i < barks.Count; i++) Assert.NotEqual(barks[i - 1], barks[i]);
        Sfx.Muted = true;
        // A select while muted adds nothing to what was heard, so mute stops barks from playing at
        // all.
        g.Select(new[] { scout });
        Assert.Single(heard);
        Sfx.Muted = false;

        // one-shots: the same clip again within its gap is counted but not played; another clip plays
        // (the build ships no sound-effect clips, so two bark clips stand in: the limit goes by clip name)
        const string a = "bark_work_wood_ari_01", b2 = "bark_work_stone_ari_01";
        heard.Clear();
        // The second play of the same clip within its gap is counted but not heard; a different
        // clip plays at once, because the gap is kept per clip name.
        Sfx.Play(a); Sfx.Play(a); Sfx.Play(b2);
        Assert.Equal(new[] { a, b2 }, heard);
        Assert.Equal(2, AudioManager.Count(a));
        GameHost.Frames(2);                                             // 0.067 s, past the 0.06 s gap
        Sfx.Play(a);
        Assert.Equal(new[] { a, b2, a }, heard);
        GameHost.NoExceptions();
    }

    // ---------------------------------------------------------------- 2.17 Shabbos

    [Fact]
    public void ApproxSunset_SwingsAbout1830_LateAtMidsummer_EarlyAtMidwinter()
    {
        var off = TimeSpan.FromHours(-4);
        // The comparisons work on TotalMinutes of the result, so each sunset is checked as minutes
        // after midnight, to within a minute or less.
        Assert.Equal(1110 + 117, Shabbos.ApproxSunset(new DateTimeOffset(2025, 6, 21, 12, 0, 0, off)).TotalMinutes, 1); // day 172: 20:27
        Assert.Equal(993, Shabbos.ApproxSunset(new DateTimeOffset(2025, 12, 21, 12, 0, 0, TimeSpan.FromHours(-5))).TotalMinutes, 0);
        // For this date only a range is checked, 1100 to 1112 minutes.
        Assert.InRange(Shabbos.ApproxSunset(new DateTimeOffset(2025, 3, 20, 12, 0, 0, off)).TotalMinutes, 1100, 1112);
    }
}

/// <summary>Helpers for ServiceTests: the report panel, fingers on the screen, the audio report and a small
/// local report server.</summary>
static class Report
{
    public static void Open()
    {
        BugReport.Open();
        // Open only starts the panel; the wait for Ready lets Tap and Texts find its buttons and
        // labels.
        GameHost.Until(() => BugReport.I.Ready, 5f, "the report panel");
    }

    /// <summary>
    /// All TMP texts under the panel are joined by newlines, so Contains matches any one label or
    /// message.
    /// </summary>
    public static string Texts() => string.Join("\n", BugReport.I.GetComponentsInChildren<TMP_Text>().Select(t => t.text));

    /// <summary>A button of the report panel, tapped as a player taps it.</summary>
    public static void Tap(string label)
    {
        // A button is found by any child label equal to the given text; if none matches the assert
        // fails and names the label.
        var b = BugReport.I.GetComponentsInChildren<Button>()
            .FirstOrDefault(x => x.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label));
        Assert.True(b != null, "no report button '" + label + "'");
        Hud.Tap(b);
    }
}

static class Versions
{
    /// <summary>Writes this boot's version.json and gives its file:// address.</summary>
    public static string Write(string json)
    {
        // Every call writes to the same path, so a URL obtained earlier keeps pointing at whatever
        // was written last.
        var path = Path.Combine(Application.persistentDataPath, "version.json");
        File.WriteAllText(path, json);
        return "file://" + path;
    }
}

static class Finger
{
    /// <summary>One finger down, moved over six frames, and lifted.</summary>
    public static void Drag(Vector2 from, Vector2 to)
    {
        One(from, true, false);
        // The finger moves through six even steps, one frame each, between the down frame and the
        // lift frame, eight frames in all.
        for (int s = 1; s <= 6; s++) One(Vector2.Lerp(from, to, s / 6f), false, false);
        One(to, false, true);
    }

    public static void Tap(Vector2 p) { One(p, true, false); One(p, false, true); }

    static void One(Vector2 p, bool began, bool ended)
    {
        // Finger id 1 is used for single touches; Two uses ids 10 and 11.
        TouchController.I.SimulateTouches(new TouchController.SimFinger(1, p, began, ended));
        GameHost.Frames(1);
    }

    /// <summary>Two fingers mirrored about c, r from it, at the given angle; one frame.</summary>
    public static void Two(Vector2 c, float r, float deg, bool began = false)
    {
        // The offset is r along the given angle, and the fingers sit at c minus it and c plus it,
        // so they are 2r apart and turn about c.
        var off = new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad)) * r;
        TouchController.I.SimulateTouches(new TouchController.SimFinger(10, c - off, began), new TouchController.SimFinger(11, c + off, began));
        GameHost.Frames(1);
    }

    /// <summary>
    /// Passing no fingers lifts every finger, which ends the current two-finger lock.
    /// </summary>
    public static void Up() { TouchController.I.SimulateTouches(); GameHost.Frames(1); }
}

static class Sound
{
    /// <summary>The track named by the audio's next periodic report (4 s after it woke, then every 20 s).</summary>
    public static string NextTrack()
    {
        // Lines already in the log are counted first, so the line returned is the first report
        // after the call; the wait allows up to 21 s, one 20 s period plus a margin.
        int n = GameHost.Log.Count(l => l.StartsWith("[Audio] t="));
        GameHost.Until(() => GameHost.Log.Count(l => l.StartsWith("[Audio] t=")) > n, 21f, "the audio report");
        var line = GameHost.Log.Where(l => l.StartsWith("[Audio] t=")).ElementAt(n);
        // The report line is split on spaces and the word starting with track= is kept without
        // that prefix, so track=Raid gives Raid.
        return line.Split(' ').First(w => w.StartsWith("track=")).Substring(6);
    }
}

/// <summary>A report server on 127.0.0.1 at a free port: answers each request with Code and keeps what it got,
/// headers too, for the answers and checks the report service's stand-in (stubs/ReportServer) doesn't give.
/// It serves at most 20 requests and stops when disposed.</summary>
sealed class ReportReceiver : IDisposable
{
    readonly HttpListener http = new HttpListener();
    public readonly string Url;
    /// <summary>
    /// The field is volatile because the test thread sets it while the server thread reads it for
    /// each answer.
    /// </summary>
    public volatile int Code = 200;
    /// <summary>
    /// A concurrent queue lets the server thread add requests while the test reads Got.
    /// </summary>
    public readonly ConcurrentQueue<(string body, string key, string type)> Got = new ConcurrentQueue<(string, string, string)>();

    public ReportReceiver()
    {
        int port = FreePort();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Url = "http://127.0.0.1:" + port + "/api/report";
        // The serving loop runs on a background thread, so it cannot keep the process alive after
        // the tests finish.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        // Port 0 asks the system for any free loopback port; the port is read from the bound
        // endpoint and the listener is then stopped.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    void Serve()
    {
        for (int i = 0; i < 20; i++)
        {
            HttpListenerContext c;
            // GetContext throws once Dispose closes the listener, and the catch ends the thread.
            try { c = http.GetContext(); } catch { return; }
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                Got.Enqueue((r.ReadToEnd(), c.Request.Headers["x-shum-key"], c.Request.ContentType ?? ""));
            c.Response.StatusCode = Code;
            var ok = Encoding.UTF8.GetBytes("ok");
            c.Response.OutputStream.Write(ok, 0, ok.Length);
            c.Response.Close();
        }
    }

    /// <summary>
    /// Closing the listener makes any pending GetContext fail, which ends Serve; an error while
    /// closing is ignored.
    /// </summary>
    public void Dispose() { try { http.Close(); } catch { } }
}
