/*
 * Drives the game's HUD the way a player does and checks the game state behind each button. Each
 * test boots fresh through GameHost.FreePlay or a story start, then sets up what the button needs
 * with Hud.Rich and Hud.Place. It then calls Hud.Tap, which waits one frame, finds the shown
 * button under HUD.I.SafeRoot by name, "Btn_" name or label text, sends it a pointer click, steps
 * two frames and fails on any logged exception. The layout tests loop over screen sizes and UI
 * scales, and for each combination check Hud.OnScreen and GameHost.OnTop.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>The HUD's buttons: each is found by its label and tapped as a player taps it, and the game
/// state it drives is checked.</summary>
public class HudTests
{
    [Fact]
    public void Pause_StopsTime_AndResumeStartsIt()
    {
        GameHost.FreePlay();
        Hud.Tap("Pause");
        Assert.True(GameSpeed.Paused);
        // Pause is read from both sides: the GameSpeed flag and the engine's time scale must
        // agree.
        Assert.Equal(0f, Time.timeScale);
        Hud.Tap("Resume");
        Assert.False(GameSpeed.Paused);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void Speed_TogglesTwiceAsFast()
    {
        GameHost.FreePlay();
        Hud.Tap("Speed");
        Assert.Equal(2, GameSpeed.Speed);
        Assert.Equal(2f, Time.timeScale);
        // A second tap brings the speed back to 1x rather than raising it further, so Speed is a
        // two-way toggle.
        Hud.Tap("Speed");
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void Idle_SelectsTheIdleVillagers()
    {
        var g = GameHost.FreePlay();
        var men = g.units.Where(u => u.team == Team.Player && u.kind == UnitKind.Villager).ToList();
        men[0].CmdExplore();                     // one busy man stays out of it
        Hud.Tap("Idle");
        // Both sides are sorted by instance ID, so selection order does not matter. The check
        // needs exactly the player's villagers except the first, so a selection that includes the
        // busy man or misses an idle one fails.
        Assert.Equal(men.Skip(1).OrderBy(u => u.GetInstanceID()), g.selection.OrderBy(u => u.GetInstanceID()));
    }

    [Fact]
    public void Alarm_SendsMenToShelter_AndAllClearBringsThemOut()
    {
        var g = GameHost.FreePlay();
        Hud.Tap("Alarm");
        Assert.True(g.alarm);
        // Only one sheltering man is needed here, but after All clear none may be left in
        // Garrison.
        Assert.Contains(g.units, u => u.team == Team.Player && u.state == Unit.State.Garrison);
        Hud.Tap("All clear");
        Assert.False(g.alarm);
        Assert.DoesNotContain(g.units, u => u.team == Team.Player && u.state == Unit.State.Garrison);
        // The label goes back from "All clear" to "Alarm", so the same button slot can raise the
        // alarm again.
        Assert.NotNull(Hud.Find("Alarm"));
    }

    [Fact]
    public void Menu_OpensTheSettings_AndCloseShutsThem()
    {
        GameHost.FreePlay();
        Hud.Tap("Menu");
        Assert.True(HUD.I.SettingsOpen);
        Hud.Tap("Close");
        Assert.False(HUD.I.SettingsOpen);
    }

    [Fact]
    public void Compass_ShowsOffNorth_AndSnapsTheViewNorth()
    {
        GameHost.FreePlay();
        // The compass shows only when the view is off north, so it starts hidden.
        Assert.Null(Hud.Find("Round_compass"));
        CameraRig.I.TwistBy(90f);
        // One game second lets the twist settle and the HUD bring the compass up before it is
        // tapped.
        GameHost.Seconds(1f);
        Hud.Tap("Round_compass");
        // Half a second for the snap back to north, after which the compass hides again.
        GameHost.Seconds(0.5f);
        Assert.False(CameraRig.I.OffNorth);
        Assert.Null(Hud.Find("Round_compass"));
    }

    [Fact]
    public void Sefer_OpensTheBook()
    {
        GameHost.FreePlay();
        Hud.Tap("Sefer");
        Assert.True(CodexUI.I.IsOpen);
    }

    [Fact]
    public void Build_House_RotateTurnCancel_PlaceTheGhost()
    {
        var g = GameHost.FreePlay();
        g.Select(g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player));
        g.res[Res.Wood] = 0;
        Hud.Tap("Build");
        Assert.True(HUD.I.BuildMenuOpen);
        GameHost.Frames(1);
        Assert.False(Hud.Find("House").interactable);    // a house the town cannot afford is off
        g.res[Res.Wood] = 500;
        // Wood is raised before this tap, and Hud.Tap waits a frame first, so the House button has
        // been refreshed as affordable.
        Hud.Tap("House");
        Assert.Equal(BuildKind.House, g.placing);
        Assert.False(HUD.I.BuildMenuOpen);
        float yaw = g.placeYaw;
        Hud.Tap("Rotate");
        // Rotate turns the placement by 90 degrees and wraps into 0..360. For example, a yaw of
        // 300 becomes Repeat(390, 360) = 30.
        Assert.Equal(Mathf.Repeat(yaw + 90f, 360f), g.placeYaw);
        Hud.Tap("Turn");
        // Turn adds a further 15 degrees. Continuing the example, 30 becomes 45, which matches
        // Repeat(300 + 105, 360).
        Assert.Equal(Mathf.Repeat(yaw + 105f, 360f), g.placeYaw);
        Hud.Tap("Cancel");
        Assert.Null(g.placing);
        Assert.Null(g.GhostPosition);
    }

    [Fact]
    public void Build_WithTheQuestCardOpen_EveryBuildButtonTakesItsClick()
    {
        // Chapter1 is used instead of FreePlay so that the quest card is on screen next to the
        // build menu.
        Story.Chapter1();
        var g = Game.I;
        g.Select(g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player));
        Hud.Tap("Build");
        Assert.True(HUD.I.BuildMenuOpen);
        Assert.True(Campaign.I.QuestCard.gameObject.activeInHierarchy);
        foreach (var pct in new[] { 100, 175 })                 // beside the card; and shrunk, as big as fits
        {
            DisplaySettings.SetUiScale(pct);
            GameHost.Frames(2);
            // Each entry in the build menu is looked up by its short name. A missing button gives
            // null, and OnTop then throws.
            foreach (var b in Defs.BuildMenu.Select(k => Hud.Find(Defs.Builds[k].shortName)))
                Assert.True(GameHost.OnTop(b) && Hud.OnScreen((RectTransform)b.transform), b.name + " lies under a card or off screen at " + pct + "%");
        }
    }

    [Fact]
    public void Build_Wall_ConfirmLaysSections_AndGateCancelEndsTheTool()
    {
        var g = GameHost.FreePlay();
        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter);
        // Rich makes the wall plan affordable, and the camera is centred on a point offset from
        // the Town Center before the tool opens.
        Hud.Rich(g);
        Input2.Look(tc.transform.position + new Vector3(-30f, 0f, -20f));
        g.Select(g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player));
        Hud.Tap("Build");
        Hud.Tap("Wall");
        Assert.True(WallTool.Active);
        Assert.Equal(WallTool.Mode.Wall, WallTool.I.mode);
        // Summary is passed as the message, so a failed plan shows the tool's own account of why.
        Assert.True(WallTool.I.PlanOk, WallTool.I.Summary());
        Hud.Tap("Confirm");
        Assert.False(WallTool.Active);
        // Confirm lays the sections as unfinished sites, so at least one incomplete player
        // Palisade must exist.
        Assert.Contains(g.buildings, b => b.kind == BuildKind.Palisade && b.team == Team.Player && !b.complete);

        Hud.Tap("Build");
        Hud.Tap("Gate");
        Assert.Equal(WallTool.Mode.Gate, WallTool.I.mode);
        Hud.Tap("Cancel");
        Assert.False(WallTool.Active);
    }

    [Fact]
    public void Explore_SendsTheUnitOut_AndStopHaltsIt()
    {
        var g = GameHost.FreePlay();
        // First throws if the free-play start has no player scout.
        var scout = g.units.First(u => u.team == Team.Player && u.kind == UnitKind.Scout);
        g.Select(new[] { scout });
        Hud.Tap("Explore");
        Assert.Equal(Unit.State.Explore, scout.state);
        Hud.Tap("Stop");
        Assert.Equal(Unit.State.Idle, scout.state);
    }

    [Fact]
    public void Train_VillagerScoutAndBoat_JoinTheQueues()
    {
        var g = GameHost.FreePlay();
        Hud.Rich(g);
        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter);
        g.SelectBuilding(tc);
        Hud.Tap("Villager");
        Hud.Tap("Scout");
        // Only the first two queue entries are compared.
        Assert.Equal(new[] { UnitKind.Villager, UnitKind.Scout }, tc.queue.Take(2));
        // Place returns an already finished dock, so it can train at once.
        var dock = Hud.Place(g, BuildKind.Dock);
        g.SelectBuilding(dock);
        Hud.Tap("Boat");
        Assert.Equal(new[] { UnitKind.FishingBoat }, dock.queue);
    }

    [Fact]
    public void Appoint_ShochetRovAndDayan_StandUp()
    {
        var g = GameHost.FreePlay();
        Hud.Rich(g);
        // Each entry pairs a building kind, the label of its appoint button and the unit kind that
        // button should produce.
        foreach (var (k, label, unit) in new[] {
            (BuildKind.ShochetHouse, "Appoint", UnitKind.Shochet), (BuildKind.Synagogue, "Appoint rov", UnitKind.Rov),
            (BuildKind.BeisDin, "Appoint dayan", UnitKind.Dayan) })
        {
            g.SelectBuilding(Hud.Place(g, k));
            Hud.Tap(label);
            // One tap appoints exactly one unit of that kind.
            Assert.Equal(1, Kehillah.CountKind(unit));
        }
    }

    [Fact]
    public void HireAShamash_AtTheShul()
    {
        var g = GameHost.FreePlay();
        Hud.Rich(g);
        g.SelectBuilding(Hud.Place(g, BuildKind.Synagogue));
        Hud.Tap("Hire a Shamash");
        // Shabbos freezes the hire: the button is off and nobody comes.
        Assert.Equal(!Shabbos.Active, ShamashHire.HasLiving);
    }

    [Fact]
    public void BeisMedrash_LearnSendsMenIn_AndUpgradeAddsSeats()
    {
        var g = GameHost.FreePlay();
        var hall = Hud.Place(g, BuildKind.BeisMedrash);
        g.SelectBuilding(hall);
        Hud.Tap("Learn");
        // Learn must send exactly four men, counted by their Garrison state and their target being
        // this hall.
        Assert.Equal(4, g.units.Count(u => u.state == Unit.State.Garrison && u.garrisonTarget == hall));
        Hud.Tap("Upgrade");
        Assert.Equal(2, hall.level);
        // The upgraded hall's capacity is compared with the level-1 capacity that BeisMedrashCap
        // reports.
        Assert.True(hall.GarrisonCap > Building.BeisMedrashCap(1));
    }

    [Fact]
    public void Farm_BuySheepAndCow_ComeToThePen()
    {
        var g = GameHost.FreePlay();
        Hud.Rich(g);
        var farm = Hud.Place(g, BuildKind.Farm);
        g.SelectBuilding(farm);
        float grain = g.res[Res.Grain], silver = g.res[Res.Silver];
        Hud.Tap("Buy sheep");
        Hud.Tap("Buy cow");
        // The two purchases together cost 65 grain and 60 silver. The 0.5 tolerance absorbs float
        // rounding.
        Assert.Equal(grain - 65, g.res[Res.Grain], 0.5f);
        Assert.Equal(silver - 60, g.res[Res.Silver], 0.5f);
        // The animals walk to the pen, so the test waits up to 12 game seconds for both.
        GameHost.Until(() => Animal.InPen(farm) == 2, 12f, "the sheep and the cow in the pen");
    }

    [Fact]
    public void BringToTheShochet_FromTheAnimal_AndFromHisHouse()
    {
        var g = GameHost.FreePlay();
        Hud.Rich(g);
        var house = Hud.Place(g, BuildKind.ShochetHouse);
        // The shochet is appointed directly, without the HUD, so only the two "Bring" taps are
        // tested.
        g.Appoint(UnitKind.Shochet, house);
        var farm = Hud.Place(g, BuildKind.Farm);
        var a = g.SpawnAnimal(AnimalKind.Sheep, farm);
        var b = g.SpawnAnimal(AnimalKind.Sheep, farm);
        g.SelectAnimal(a);
        Hud.Tap("Bring to the shochet");
        Assert.True(a.goingToShochet);
        // Tapped on an animal, the order moves only the selected sheep.
        Assert.False(b.goingToShochet);
        g.SelectBuilding(house);
        Hud.Tap("Bring to the shochet");
        // Tapped at the shochet's house, the order moves the sheep still left at the farm.
        Assert.True(b.goingToShochet);
    }

    [Fact]
    public void GatherTheMinyan_WalksIdleMenToTheShul()
    {
        var g = GameHost.FreePlay();
        var shul = Hud.Place(g, BuildKind.Synagogue);
        g.SelectBuilding(shul);
        // A Mincha window forced open for 60 s makes the gather button available.
        Minyan.ForceWindow(Minyan.Kind.Mincha, 60f);
        Hud.Tap("Gather the minyan");
        // Shabbos holds the minyan: the button is off and nobody walks.
        // A man who stood at the door is already in.
        int walking = g.units.Count(u => u.state == Unit.State.Garrison && u.garrisonTarget == shul) + shul.garrison.Count;
        if (Shabbos.Active) Assert.Equal(0, walking); else Assert.True(walking >= 5, "walking " + walking);
    }

    [Fact]
    public void KehillahCard_ChoicesRuleAndCloseTheCard()
    {
        var g = GameHost.FreePlay();
        int trust = Kehillah.Trust;
        float silver = g.res[Res.Silver];
        Kehillah.DebugRuling(0);
        Hud.Tap("Rule by the din");
        Assert.Null(Kehillah.Current);
        // Ruling by the din adds 5 trust and 12 silver and closes the card.
        Assert.Equal(trust + 5, Kehillah.Trust);
        Assert.Equal(silver + 12, g.res[Res.Silver], 0.5f);
        // The other choice is gone with the card, so it cannot be tapped twice.
        Assert.Null(Hud.Find("Suggest a pesharah"));
        Kehillah.DebugRuling(0);
        Hud.Tap("Suggest a pesharah");
        Assert.Null(Kehillah.Current);
        // The pesharah adds 6 more trust, so the total is 5 + 6 = 11 over the starting value.
        Assert.Equal(trust + 11, Kehillah.Trust);
    }

    [Fact]
    public void Settings_VolumesAndMute_StepAndAreSaved()
    {
        GameHost.FreePlay();
        Hud.Tap("Menu");
        Hud.Tap("Master");                       // full wraps to silent
        Hud.Tap("Music");                        // 60% steps to 80%
        Hud.Tap("Voices");
        Hud.Tap("Effects");
        Assert.Equal(0f, Sfx.Master);
        Assert.Equal(0.8f, Sfx.Music, 3);
        Assert.Equal(1f, Sfx.Voices, 3);
        // A single tap leaves both Voices and Effects at full.
        Assert.Equal(1f, Sfx.Effects, 3);
        Assert.NotNull(Hud.Find("Music 80%"));
        // Each default is chosen to differ from the expected value, so a key that was never saved
        // fails the check.
        Assert.Equal(0f, PlayerPrefs.GetFloat("shum_vol", 1f));
        Assert.Equal(0.8f, PlayerPrefs.GetFloat("shum_vol_music053", 0f), 3);
        Assert.Equal(1f, PlayerPrefs.GetFloat("shum_vol_voices053", 0f), 3);
        Assert.Equal(1f, PlayerPrefs.GetFloat("shum_vol_sfx053", 0f), 3);
        Hud.Tap("Mute");
        Assert.True(Sfx.Muted);
        Assert.Equal(1, PlayerPrefs.GetInt("shum_mute", 0));
        // The button label shows the mute state.
        Assert.NotNull(Hud.Find("Mute: On"));
    }

    [Fact]
    public void Settings_DisplayResolutionAndUiSize_Change()
    {
        GameHost.FreePlay();
        Hud.Tap("Menu");
        bool fs = DisplaySettings.Fullscreen;
        Hud.Tap("Display");
        // Display toggles fullscreen, whichever mode the test started in.
        Assert.Equal(!fs, DisplaySettings.Fullscreen);
        int w = Screen.width;
        Hud.Tap("Resolution");
        Assert.NotEqual(w, Screen.width);
        // The new width is saved in prefs as well as applied.
        Assert.Equal(Screen.width, PlayerPrefs.GetInt("shum_win_w", 0));
        float scale = HUD.I.CanvasScale;
        Hud.Tap("UI size");
        Assert.Equal(125, DisplaySettings.UiScalePct);
        Assert.Equal("UI size 125%", HUD.I.UiScaleButtonText);
        // A larger UI percentage must give a larger canvas scale than before the tap.
        Assert.True(HUD.I.CanvasScale > scale);
    }

    [Fact]
    public void Settings_AtEveryUiSize_InLandscapeAndPortrait_LieOnScreen_ClearOfTheMenuRoundel()
    {
        GameHost.FreePlay();
        Hud.Tap("Menu");
        // The settings panel is found by its object name under the safe root.
        var panel = (RectTransform)HUD.I.SafeRoot.Find("Settings");
        // Two orientations at five scales give ten layouts. Each is applied, then given two frames
        // to lay out.
        foreach (var (w, h) in new[] { (1920, 1080), (1080, 1920) })
            foreach (var pct in new[] { 80, 100, 125, 150, 175 })
            {
                Screen.SetResolution(w, h, true);
                DisplaySettings.SetUiScale(pct);
                GameHost.Frames(2);
                // Every button in the panel is checked, and the panel itself is appended so its
                // frame is checked too.
                foreach (var rt in panel.GetComponentsInChildren<Button>().Select(b => (RectTransform)b.transform).Append(panel))
                    Assert.True(Hud.OnScreen(rt), rt.name + " off screen at " + w + "x" + h + " " + pct + "%");
                // The Menu button must stay the top hit at its centre, so the open panel never
                // blocks the way to close it.
                Assert.True(GameHost.OnTop(Hud.Find("Menu")), "the panel covers Menu at " + w + "x" + h + " " + pct + "%");
            }
    }

    [Fact]
    public void Hud_AtEveryUiSize_OnEveryScreen_BuildMenuAndRailTakeTheirClicks_AndEveryPanelLiesOnScreen()
    {
        // Free Play with a minyan window open, no card; then Worms with its quest card up
        try
        {
            foreach (var worms in new[] { false, true })
            {
                // The Worms pass starts at step 0. The free-play pass forces a 600 s minyan
                // window, so the window stays up through every layout.
                if (worms) MinyanTown.Start(0); else { GameHost.FreePlay(); Minyan.ForceWindow(Minyan.Kind.Mincha, 600f); }
                var g = Game.I;
                g.Select(g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player));
                Hud.Tap("Build");
                // Campaign.I is tested first, so free play without a campaign gives false rather
                // than reading a missing card.
                Assert.Equal(worms, Campaign.I && Campaign.I.QuestCard.gameObject.activeInHierarchy);
                // Three screens times five scales gives fifteen layouts for each of the two
                // passes.
                foreach (var (w, h) in new[] { (1280, 720), (1920, 1080), (1080, 1920) })
                    foreach (var pct in new[] { 80, 100, 125, 150, 175 })
                    {
                        Screen.SetResolution(w, h, true);
                        DisplaySettings.SetUiScale(pct);
                        GameHost.Frames(2);
                        string at = " at " + w + "x" + h + " " + pct + "%" + (worms ? " in Worms" : "");
                        Assert.True(HUD.I.BuildMenuOpen && (worms || HUD.I.MinyanHud.gameObject.activeSelf), "the menu or the minyan window is gone" + at);
                        // The action grid's buttons and the buttons next to Menu (its parent's
                        // children) must each be on screen and the top hit.
                        foreach (var b in HUD.I.ActionGrid.GetComponentsInChildren<Button>().Concat(HUD.I.MenuButton.parent.GetComponentsInChildren<Button>()))
                            Assert.True(Hud.OnScreen((RectTransform)b.transform) && GameHost.OnTop(b), b.name + " off screen or covered" + at);
                        // Each direct child of the safe root is checked, and inactive children are
                        // skipped.
                        foreach (RectTransform rt in HUD.I.SafeRoot)
                            Assert.True(!rt.gameObject.activeSelf || Hud.OnScreen(rt), rt.name + " off screen" + at);
                    }
            }
        }
        finally { Story.LeaveWorms(); }
    }

    [Fact]
    public void CheckForUpdate_FindsANewerBuild_ThenOpensTheStore()
    {
        GameHost.FreePlay();
        // The boot's own check goes to the published address, which is not served here.
        Hud.UntilRealTime(() => UpdateCheck.Status == UpdateCheck.State.Failed, "the boot's check");
        var json = Path.Combine(Application.persistentDataPath, "version.json");     // this boot's own folder
        // A versionCode one above the running build makes the file report a newer build.
        File.WriteAllText(json, "{\"version\":\"9.9.9\",\"versionCode\":" + (GameVersion.Build + 1) + "}");
        UpdateCheck.OverrideUrl = "file://" + json;
        Hud.Tap("Menu");
        Hud.Tap("Check for update");
        // The request runs on another thread, so the wait is on the wall clock, not game frames.
        Hud.UntilRealTime(() => UpdateCheck.Status == UpdateCheck.State.Newer, "the player's check");
        // The button's label carries the version string read from the file.
        Hud.Tap("Update to 9.9.9");
        Assert.Equal(UpdateCheck.PlayUrl, UpdateCheck.LastOpenedUrl);
    }

    [Fact]
    public void ReportAProblem_OpensTheReport()
    {
        GameHost.FreePlay();
        Hud.Tap("Menu");
        Hud.Tap("Report a problem");
        // The report panel is not open right after the tap, so the test waits up to 5 s for its
        // Cancel button.
        GameHost.Until(() => GameHost.FindButton("Cancel") != null, 5f, "the report panel");
        Assert.True(BugReport.IsOpen);
        Assert.False(HUD.I.SettingsOpen);
        // The report stops game time.
        Assert.Equal(0f, Time.timeScale);
        // The Button overload is used because this Cancel was found anywhere in the scene, not
        // only under the HUD's safe root.
        Hud.Tap(GameHost.FindButton("Cancel"));
        Assert.False(BugReport.IsOpen);
    }

    [Fact]
    public void Quit_SavesAndAsks()
    {
        GameHost.FreePlay();
        Hud.Tap("Menu");
        Hud.Tap("Quit");
        Assert.True(DesktopQuit.ConfirmOpen);
        // Quitting saves the town for the current chapter before it asks.
        Assert.True(TownSave.Has(Campaign.Chapter));
        Hud.Tap(DesktopQuit.StayButton);
        Assert.False(DesktopQuit.ConfirmOpen);
        // Choosing to stay must not leave any quit request behind.
        Assert.Equal(0, DesktopQuit.QuitRequests);
    }

    [Fact]
    public void Toast_ShowsTheLine_ForAFewSeconds()
    {
        var g = GameHost.FreePlay();
        g.Toast("A line for the town");
        // One frame lets the HUD show the toast.
        GameHost.Frames(1);
        var text = HUD.I.ToastRect.GetComponentInChildren<TMPro.TMP_Text>();
        Assert.True(HUD.I.ToastRect.gameObject.activeInHierarchy);
        Assert.Equal("A line for the town", text.text);
        // Six seconds is 180 frames at 30 per second, and the toast must have hidden by then.
        GameHost.Seconds(6f);
        Assert.False(HUD.I.ToastRect.gameObject.activeInHierarchy);
    }
}

/// <summary>Taps on the HUD as a player makes them: the pointer click goes to the button's object, so a
/// hidden or disabled button does nothing.</summary>
static class Hud
{
    /// <summary>A shown HUD button whose label or object name is the given text, or null.</summary>
    public static Button Find(string label)
        => HUD.I.SafeRoot.GetComponentsInChildren<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy
            && (b.name == label || b.name == "Btn_" + label
                || b.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == label)));

    /// <summary>
    /// GetWorldCorners gives the corners in the order bottom-left, top-left, top-right,
    /// bottom-right. Index 0 and 2 bound the rect, and they are compared as screen pixels.
    /// </summary>
    public static bool OnScreen(RectTransform rt)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        return c[0].x >= 0 && c[0].y >= 0 && c[2].x <= Screen.width && c[2].y <= Screen.height;
    }

    /// <summary>Taps what the last frame drew: one frame first, so a new selection has its panel.</summary>
    public static void Tap(string label)
    {
        GameHost.Frames(1);
        var b = Find(label);
        Assert.True(b != null, "no HUD button '" + label + "'");
        // The frame stepped first lets a new selection build its panel before the search.
        Tap(b);
    }

    public static void Tap(Button b)
    {
        // The click goes straight to the button's object, with no raycast. A covered button still
        // receives it, but a non-interactable Button ignores the click.
        ExecuteEvents.Execute(b.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
            ExecuteEvents.pointerClickHandler);
        GameHost.Frames(2);
        // Any exception logged during the click's frames fails the tap there.
        GameHost.NoExceptions();
    }

    /// <summary>Steps frames until the condition holds, for work on another thread (a web request): the
    /// frames run faster than real time, so the wait is on the wall clock, up to 10 s.</summary>
    public static void UntilRealTime(System.Func<bool> cond, string what)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Each pass steps one frame and sleeps 5 ms, giving the request thread time to finish.
        while (!cond() && clock.Elapsed.TotalSeconds < 10) { GameHost.Frames(1); System.Threading.Thread.Sleep(5); }
        Assert.True(cond(), "timed out waiting for " + what);
    }

    public static void Rich(Game g)
    {
        // All four resources are set to 1000, so buildings, training and purchases are affordable.
        foreach (var r in new[] { Res.Wood, Res.Stone, Res.Grain, Res.Silver }) g.res[r] = 1000;
    }

    /// <summary>A finished building of the player's on a free spot near the Town Center.</summary>
    public static Building Place(Game g, BuildKind k)
    {
        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter);
        // The spot is searched near a point 16 m west and 12 m south of the Town Center, and the
        // building is placed facing 180 degrees.
        var b = g.PlaceBuilding(k, g.FindBuildSpot(k, tc.transform.position + new Vector3(-16f, 0f, -12f)), 180f, true);
        Assert.True(b != null, "no prefab for " + k);
        // One frame lets the new building settle before it is selected.
        GameHost.Frames(1);
        return b;
    }
}
