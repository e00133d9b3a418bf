/*
 * Tests that drive the game the way a player does, through the title and its choices, the
 * campaign's chapters and tasks, the Sefer book, a chapter's intro, the tutorial and the saved
 * town. GameHost boots the game, clicks buttons by label, steps frames or seconds and waits on
 * conditions with a time limit. Story.Title seeds PlayerPrefs from a "key=value;..." string after
 * the boot and then waits for the title. Chapter1, Record, Build, Stock and Paid build on it to
 * start Speyer, catch toasts and check rewards against a snapshot. Tests that change static fields
 * (Campaign.FirstRaidAt, DesktopQuit.SuppressQuit, the Worms routing) restore them in finally
 * blocks so later boots do not see them.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The story around the town: the title's choices, the campaign's chapters and tasks, the Sefer, the
/// chapter intro, the tutorial, and the saved town that Continue brings back.</summary>
public class StoryTests
{
    // ---------------------------------------------------------------- 2.1 the title

    /// <summary>Play offers what the saves hold, and the title's own button starts that.</summary>
    [Theory]
    [InlineData("", 4, "Rashi's Teachers · Worms, about 1065", 2, true, 0)]
    [InlineData("shum_ch2_task=3", 2, "Worms · Task 4 of 9", 2, false, 3)]
    [InlineData("shum_ch2_task=3;shum_ch1_task=2", 1, "Speyer · Task 3 of 9", 1, false, 2)]
    [InlineData("shum_ch2_done=1", 5, "The Letter to Mainz", 2, false, -1)]
    [InlineData("shum_ch2_done=1;shum_m01_done=1", 3, "The Town's Charter · Speyer 1084", 1, true, 0)]
    [InlineData("shum_ch2_done=1;shum_m01_done=1;shum_ch1_done=1", 6, "The Town's Charter · Speyer 1084", 1, false, -1)]
    public void Play_StartsWhatTheSavesOffer(string prefs, int kind, string sub, int chapter, bool intro, int task)
    {
        // The finally runs for every row: it always undoes the Worms routing, and it resets the
        // letter's state only for the kind 5 row, which leaves it offered.
        try
        {
            // Every row adds shum_tasks_v050=1, so the task-index shift that MigrateTasks tests is
            // treated as done and the seeded numbers are read as they are. For example, row two's
            // shum_ch2_task=3 stays index 3 and shows as "Task 4 of 9".
            Story.Title(prefs + ";shum_tasks_v050=1");
            // PrimaryKind is the menu's code for what Play offers. The rows pair it with the
            // saves: 4 for an empty profile, 2 for Worms mid-chapter, 1 for Speyer mid-chapter, 5
            // for the offered letter, 3 for a new Speyer and 6 when all three flags are set.
            Assert.Equal(kind, MainMenu.I.PrimaryKind);
            // The subtitle is checked as part of the button's label entry, after "Play | ".
            Assert.Contains("Play | " + sub, MainMenu.I.ButtonLabels());

            GameHost.Click("Play");
            // The wait accepts a started campaign or a live Cinematic, because a New start keeps
            // Started false while its intro plays. Waiting on Started alone would time out on the
            // intro rows.
            GameHost.Until(() => Campaign.I && (Campaign.I.Started || Cinematic.I), 20f, "the chosen chapter");
            Assert.False(MainMenu.Showing);
            // Chapter 2 is Worms: the Worms1060 scene with Roads.Worms set. Chapter 1 is the
            // Speyer1084 scene.
            Assert.Equal(chapter, Campaign.Chapter);
            Assert.Equal(chapter == 2, Roads.Worms);
            Assert.Equal(chapter == 2 ? "Worms1060" : "Speyer1084", SceneManager.GetActiveScene().name);
            // Cinematic.I is a Unity object, so the cast uses Unity's bool test, which is true
            // only while the object exists.
            Assert.Equal(intro, (bool)Cinematic.I);             // a New start opens with the chapter's intro
            if (intro) GameHost.Click("Skip");
            // A task of -1 marks rows with no task index to check: the offered letter and the
            // finished Speyer.
            if (task >= 0) Assert.Equal(task, Campaign.I.Index);
            if (kind == 5) Assert.Equal(M01Letter.Phase.Offered, M01Letter.State);   // the letter is offered, not a task
            if (kind == 6) Assert.True(Campaign.I.Done);        // a finished Speyer puts no task back up
            GameHost.NoExceptions();
        }
        finally { Story.LeaveWorms(); if (kind == 5) M01Letter.ResetForRetry(); }
    }

    /// <summary>
    /// Free Play on a profile that has finished the tutorial: no campaign or tutorial runs, and the
    /// raid clock starts at once.
    /// </summary>
    [Fact]
    public void FreePlay_WithTheTutorialDone_RunsTheRaidClock_WithoutACampaign()
    {
        // shum_tut_done=1 keeps the tutorial off; with it on, the raids wait ("Raids: after
        // training" in the tutorial test).
        Story.Title("shum_tut_done=1");
        GameHost.Click("Free Play");
        GameHost.Seconds(2f);
        Assert.False(MainMenu.Showing);
        // The title runs with timeScale 0, so 1 here shows Free Play lifted that pause.
        Assert.Equal(1f, Time.timeScale);
        Assert.Null(Campaign.I);
        Assert.Null(Tutorial.I);
        Assert.False(Roads.Worms);
        // After 2 s of the 150 s clock, 148 s remain, which is 2:28. Only "2:2" is matched so
        // small frame timing drift still passes.
        Assert.StartsWith("Raid 1/5 in 2:2", RaidDirector.I.StatusText());   // 150 s, already counting down
    }

    /// <summary>
    /// From the title, on an empty profile, the Sefer opens with 0 of 18 pages, Next has nothing to
    /// turn to, and closing leaves the title paused.
    /// </summary>
    [Fact]
    public void TitleSefer_OpensTheEmptyBook_AndClosingKeepsTheTitleStill()
    {
        Story.Title("");
        GameHost.Click("Sefer");
        Assert.True(CodexUI.I.IsOpen);
        Assert.Contains("Sefer of ShUM", Story.BookText());
        Assert.Contains("0/18 pages", Story.BookText());
        GameHost.Click("Next");                                // nothing to turn to
        Assert.Contains("0/18 pages", Story.BookText());
        // OnTop checks that the book's Close button is not covered by the title; the message text
        // describes the failure.
        Assert.True(GameHost.OnTop(Story.BookButton("Close")), "the book opens under the title");
        GameHost.Click("Close");
        Assert.False(CodexUI.I.IsOpen);
        Assert.True(MainMenu.Showing);
        // Closing the book from the title keeps timeScale 0, unlike closing it in Free Play, where
        // the Sefer test expects 1.
        Assert.Equal(0f, Time.timeScale);
    }

    /// <summary>
    /// The Quit button opens a confirm card. Stay, or a tap on the dim backdrop, closes it; Quit
    /// either counts and logs a request or ends the run, depending on SuppressQuit.
    /// </summary>
    [Fact]
    public void TitleQuit_AsksFirst_StayKeepsTheGame_QuitEndsIt()
    {
        // The request counter is static. It is captured so the asserts can compare against it and
        // the finally can put it back.
        int requests = DesktopQuit.QuitRequests;
        try
        {
            Story.Title("");
            GameHost.Click("Quit");
            Assert.True(DesktopQuit.ConfirmOpen);
            Assert.Equal("Leave the town?", DesktopQuit.TitleText.text);
            Assert.Equal("Your progress is saved.", DesktopQuit.BodyText.text);
            // a tap on the dim backdrop is Stay
            DesktopQuit.Card.transform.Find("Dim").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            // Two frames let the confirm card close before it is checked.
            GameHost.Frames(2);
            Assert.False(DesktopQuit.ConfirmOpen);
            Assert.Equal(requests, DesktopQuit.QuitRequests);

            // Quit while the game suppresses quitting for tests: counted and logged, the game goes on
            DesktopQuit.SuppressQuit = true;
            GameHost.Click("Quit");
            DesktopQuit.QuitButton.onClick.Invoke();
            // Engine.Step returns true while the run goes on. With SuppressQuit set, the request
            // is counted and logged but the run continues.
            Assert.True(Engine.Step(2));
            Assert.Equal(requests + 1, DesktopQuit.QuitRequests);
            Assert.Contains("[DesktopQuit] leaving the town, progress saved", GameHost.Log);
            Assert.False(DesktopQuit.ConfirmOpen);

            // the real Quit ends the run
            DesktopQuit.SuppressQuit = false;
            GameHost.Click("Quit");
            DesktopQuit.QuitButton.onClick.Invoke();
            // Without suppression the quit goes through, and Step returns false because the run
            // has ended.
            Assert.False(Engine.Step(2));
        }
        finally { DesktopQuit.SuppressQuit = false; DesktopQuit.QuitRequests = requests; }
    }

    /// <summary>
    /// The title is checked in portrait and then in landscape. In each, the Choices column must
    /// stay on screen and the wordmark text must sit inside its Title band.
    /// </summary>
    [Fact]
    public void Title_FollowsARotation_ItsColumnStaysOnScreen_AndTheWordmarkInItsBand()
    {
        Story.Title("");
        var canvas = MainMenu.I.transform.Find("MenuCanvas");
        var band = (RectTransform)canvas.Find("Title");
        var mark = band.GetComponentInChildren<TMP_Text>().rectTransform;
        foreach (var (w, h) in new[] { (1080, 1920), (1920, 1080) })
        {
            // Each tuple is width and height: 1080x1920 is portrait, 1920x1080 is landscape.
            Screen.SetResolution(w, h, true);
            // Two frames let the layout rebuild after the resolution change.
            GameHost.Frames(2);
            Assert.True(Hud.OnScreen((RectTransform)canvas.Find("Choices")), "the choices run off a " + w + "x" + h + " screen");
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0
            // holds the bottom y and index 1 the top y.
            Vector3[] b = new Vector3[4], m = new Vector3[4];
            band.GetWorldCorners(b);
            mark.GetWorldCorners(m);
            // The wordmark may reach up to 0.5 world units past the band on either side before
            // this fails.
            Assert.True(m[0].y >= b[0].y - 0.5f && m[1].y <= b[1].y + 0.5f, "the wordmark spills out of its band at " + w + "x" + h);
        }
    }

    /// <summary>
    /// Each Click("Title") is a tap on the wordmark. The fifth one sets shum_speyer_unlocked and
    /// builds a new title in place of the old one.
    /// </summary>
    [Fact]
    public void FiveTapsOnTheWordmark_UnlockSpeyer_AndRebuildTheTitle()
    {
        Story.Title("");
        var first = MainMenu.I;
        // Four taps change nothing: the pref stays 0 and MainMenu.I is still the same instance.
        for (int i = 0; i < 4; i++) GameHost.Click("Title");
        Assert.Equal(0, PlayerPrefs.GetInt("shum_speyer_unlocked", 0));
        Assert.Same(first, MainMenu.I);
        GameHost.Click("Title");
        Assert.Equal(1, PlayerPrefs.GetInt("shum_speyer_unlocked", 0));
        // The fifth tap replaces the instance, while the new title still shows with time paused.
        Assert.NotSame(first, MainMenu.I);
        Assert.True(MainMenu.Showing);
        Assert.Equal(0f, Time.timeScale);
        // Unity destroys objects at the end of a frame, so the old menu compares false only after
        // these frames.
        GameHost.Frames(2);
        Assert.False(first);                                   // the old title is gone, one title shows
    }

    // ---------------------------------------------------------------- 2.9 the campaign

    [Fact]
    public void Speyer_StartsWithItsCard_AndTwoHousesCompleteTheFirstTask()
    {
        // Chapter1 records toasts from before the campaign starts, so the first task's opening
        // toast is already in the list.
        var toasts = Story.Chapter1();
        var c = Campaign.I;
        Assert.Contains("Speyer · Task 1: The families arrive", toasts);
        Assert.True(c.QuestCard.gameObject.activeInHierarchy);
        Assert.Contains("SPEYER  ·  TASK 1 OF 9", Story.Texts(c.QuestCard));
        Assert.Equal("The families arrive", c.CardTitle);
        Assert.Equal("Peaceful days", RaidDirector.I.StatusText());   // the campaign holds the raids

        var g = Game.I;
        // Story.Build places the house near that offset from the origin and works it to completion
        // at once.
        Story.Build(g, BuildKind.House, new Vector3(-14f, 0f, -10f));
        GameHost.Frames(2);
        // One house of two leaves the task at index 0, with the card showing "Houses 1/2".
        Assert.Equal(0, c.Index);
        Assert.Equal("Houses 1/2", c.LastCardProg);
        // The stock is snapshotted just before the second house, so Paid measures only the task's
        // reward: 100 wood, 40 stone, no grain and 60 silver.
        var before = Story.Stock(g);
        Story.Build(g, BuildKind.House, new Vector3(14f, 0f, -10f));
        GameHost.Frames(2);
        Assert.Equal(1, c.Index);
        Assert.Equal("Timber and stone", c.CardTitle);
        // The new task index is saved to PlayerPrefs as soon as the task completes.
        Assert.Equal(1, PlayerPrefs.GetInt("shum_ch1_task"));
        Story.Paid(before, g, 100, 40, 0, 60);
        Assert.Contains("charter", CodexData.Unlocked());
        Assert.Contains("Task complete: The families arrive.  New page in the Sefer.", toasts);
        Assert.Contains("[Campaign] ch1 task 1 complete: The families arrive", GameHost.Log);
        // The task unlocked the "charter" page, so the Sefer badge shows.
        Assert.True(Story.Badge().activeInHierarchy);
        GameHost.NoExceptions();
    }

    [Fact]
    public void Speyer_LastTask_ShowsTheChapterCard_AndMainMenuGoesBackToTheTitle()
    {
        Story.Chapter1();
        var c = Campaign.I;
        // Each DebugComplete finishes the current task. TaskCount calls from index 0 reach the
        // end, and two frames after each let the campaign move on.
        for (int i = 0; i < Campaign.TaskCount; i++) { c.DebugComplete(); GameHost.Frames(2); }
        Assert.True(c.Done);
        Assert.Equal(1, PlayerPrefs.GetInt("shum_ch1_done"));
        Assert.False(TownSave.Has(1));                         // Speyer's town file ends with its story
        GameHost.Until(() => GameObject.Find("ChapterCard"), 5f, "the chapter card");
        var card = GameObject.Find("ChapterCard").transform;
        Assert.Contains("SPEYER COMPLETE", Story.Texts(card));
        Assert.Contains("The Town's Charter", Story.Texts(card));
        // The chapter card pauses the game and hides the quest card.
        Assert.Equal(0f, Time.timeScale);
        Assert.False(c.QuestCard.gameObject.activeSelf);
        Assert.NotNull(GameHost.FindButton("Keep building"));
        GameHost.Click("Read the Sefer");
        Assert.True(CodexUI.I.IsOpen);
        // The Sefer opened from the chapter card must not be covered by the card.
        Assert.True(GameHost.OnTop(Story.BookButton("Close")), "the book opens under the card");
        GameHost.Click("Close");
        Assert.False(CodexUI.I.IsOpen);

        // Main menu reloads the title. Kind 6 is the kind the Play theory expects once Speyer is
        // finished.
        GameHost.Click("Main menu");
        GameHost.Until(() => MainMenu.I && MainMenu.Showing, 20f, "the title");
        Assert.Equal(6, MainMenu.I.PrimaryKind);
        GameHost.NoExceptions();
    }

    /// <summary>
    /// The first raid: a warning toast after the second task, then two weak robbers who flee when
    /// struck. Driving them off saves shum_ch1_raid1 and pays a reward.
    /// </summary>
    [Fact]
    public void FirstRaid_Warns_TwoRobbersCome_TheTownHolds_AndTheLessonIsSaved()
    {
        try
        {
            var toasts = Story.Chapter1();
            var c = Campaign.I; var g = Game.I;
            Campaign.FirstRaidAt = 0f;                         // as the game's own V067 run: no waiting for 6 minutes
            // Two completed tasks, with FirstRaidAt set to 0, bring state 1 (warned, no robbers
            // yet). State 2 means the robbers are on the map and 3 means they were driven off.
            c.DebugComplete(); GameHost.Frames(2);
            c.DebugComplete(); GameHost.Frames(2);
            Assert.Equal(1, c.FirstRaidState);
            Assert.Contains(Campaign.FirstRaidWarn, toasts);
            Assert.Empty(Story.Robbers(g));

            c.DebugFirstRaidNow();                             // the game's QA call: skip the 25 s wait
            GameHost.Until(() => c.FirstRaidState == 2, 5f, "the robbers");
            GameHost.Frames(2);
            var robbers = Story.Robbers(g);
            Assert.Equal(2, robbers.Count);
            // Each robber has 46 hp, so the 30 damage below leaves it alive and fleeing instead of
            // dead.
            Assert.All(robbers, r => Assert.Equal(46f, r.maxHp));
            Assert.True(Unit.GentleRaid);
            Assert.True(c.RaidCardShowing);
            Assert.Equal("Robbers on the road", c.CardTitle);
            Assert.Equal("Robbers left 2/2", c.LastCardProg);

            var before = Story.Stock(g);
            foreach (var r in robbers) r.Damage(30f, null);    // struck, each turns and runs
            Assert.All(robbers, r => Assert.True(r.fleeing));
            // The robbers are given up to 60 s to run off the map.
            GameHost.Until(() => c.FirstRaidState == 3, 60f, "the robbers gone");
            Assert.Equal(1, PlayerPrefs.GetInt("shum_ch1_raid1"));
            Assert.False(Unit.GentleRaid);
            Assert.Contains(toasts, t => t.StartsWith("Speyer holds! The families bring thanks"));
            // The reward for holding the town: 60 wood, no stone, 40 grain and 20 silver.
            Story.Paid(before, g, 60, 0, 40, 20);
            Assert.Contains("[Campaign] first raid driven off", GameHost.Log);
            GameHost.NoExceptions();
        }
        finally { Campaign.FirstRaidAt = 360f; }
    }

    /// <summary>The lesson comes once a profile: not again once saved, and not in Speyer once Worms taught it.</summary>
    [Theory]
    [InlineData("shum_ch1_raid1=1")]
    [InlineData("shum_ch2_raid1=1")]
    public void FirstRaid_IsNotTaughtTwice(string prefs)
    {
        // FirstRaidAt is static, so the finally puts back its 360 s default even when an assert
        // fails.
        try
        {
            // Either saved flag blocks the lesson: Speyer's own, or the Worms one from the other
            // chapter.
            var toasts = Story.Chapter1(prefs);
            var c = Campaign.I;
            Campaign.FirstRaidAt = 0f;
            c.DebugComplete(); GameHost.Frames(2);
            // A full second, rather than two frames, gives a warning the time to appear if it were
            // going to.
            c.DebugComplete(); GameHost.Seconds(1f);
            // Only the warned state is ruled out; the test does not pin which other state the raid
            // is in.
            Assert.NotEqual(1, c.FirstRaidState);
            Assert.DoesNotContain(Campaign.FirstRaidWarn, toasts);
        }
        finally { Campaign.FirstRaidAt = 360f; }
    }

    /// <summary>Worms: the beis medrash task (its gold ring, its rule, its reward and page), then the escort of
    /// the student from Troyes into it, then the chapter card that unlocks Speyer.</summary>
    [Fact]
    public void Worms_BeisMedrashTask_TheEscortReachesIt_AndTheChapterEnds()
    {
        // The finally clears the static Worms routing that starting chapter 2 sets.
        try
        {
            // shum_ch2_task=2 puts Worms at task index 2, the beis medrash task.
            Story.Title("shum_ch2_task=2;shum_tasks_v050=1");
            GameHost.Click("Play");
            GameHost.Until(() => Campaign.I && Campaign.I.Started, 20f, "Worms");
            var g = Game.I; var c = Campaign.I;
            // Recording starts after the campaign has begun, so only toasts from this point on are
            // caught.
            var toasts = Story.Record(g);
            Assert.Equal(2, c.Index);
            var site = GameObject.Find("BeisMedrashSite");
            // The site is tested as a Unity object before activeSelf, so a missing site fails the
            // assert instead of throwing.
            Assert.True(site && site.activeSelf);              // the gold ring names the place

            var before = Story.Stock(g);
            // The beis medrash is built at the campaign's marked site, which completes task 2 and
            // hides the ring.
            var bm = Story.Build(g, BuildKind.BeisMedrash, Campaign.BeisMedrashSite);
            GameHost.Frames(2);
            Assert.Equal(3, c.Index);
            Assert.False(site.activeSelf);
            // The reward: 40 wood, 80 stone, no grain and 60 silver.
            Story.Paid(before, g, 40, 80, 0, 60);
            Assert.Contains("rashi", CodexData.Unlocked());

            // The tasks between here and the escort are skipped with DebugComplete.
            while (c.Index < Campaign.EscortIdx) { c.DebugComplete(); GameHost.Frames(2); }
            Assert.Contains("A student from Troyes has come ashore. Bring him to the beis medrash.", toasts);
            var scholar = c.scholar;
            Assert.True(scholar && scholar.scholar);
            // ambush records that robbers did show up on the way.
            bool ambush = false;
            // The condition runs on every check: it strikes any robber that is not yet fleeing and
            // passes once the index moves past the escort task.
            GameHost.Until(() =>
            {
                // the town's men meet the robbers on the towpath: each struck robber runs
                foreach (var r in Story.Robbers(g).Where(r => !r.fleeing)) { ambush = true; r.Damage(30f, null); }
                return c.Index == Campaign.EscortIdx + 1;
            }, 150f, "the scholar at the beis medrash");
            Assert.True(ambush);
            // The escorted scholar ends up inside the beis medrash built above.
            Assert.True(scholar.inside);
            Assert.Same(bm, scholar.shelter);
            Assert.Contains("rashi_chapel", CodexData.Unlocked());

            // One more completion finishes the chapter and brings up its card.
            c.DebugComplete();
            GameHost.Until(() => GameObject.Find("ChapterCard"), 5f, "the chapter card");
            Assert.Contains("WORMS COMPLETE", Story.Texts(GameObject.Find("ChapterCard").transform));
            // Unlike Speyer's card, the Worms card has no Main menu button.
            Assert.Null(GameHost.FindButton("Main menu"));      // the story goes on in Speyer
            Assert.Equal(1, PlayerPrefs.GetInt("shum_ch2_done"));
            Assert.Equal(1, PlayerPrefs.GetInt("shum_speyer_unlocked"));
            Assert.True(TownSave.Has(2));                       // the finished Worms stays
            GameHost.NoExceptions();
        }
        finally { Story.LeaveWorms(); }
    }

    // ---------------------------------------------------------------- 2.12 the Sefer

    [Fact]
    public void Sefer_NewPagesRaiseTheBadge_OpenShowsTheNewest_PagesWrap_CloseResumes()
    {
        // Free Play with the tutorial done, so nothing else unlocks pages or covers the book.
        Story.Title("shum_tut_done=1");
        GameHost.Click("Free Play");
        GameHost.Frames(2);
        Assert.False(Story.Badge().activeInHierarchy);
        // UnlockNew adds three pages and marks them new, which raises the badge.
        foreach (var id in new[] { "shul", "charter", "rov" }) CodexData.UnlockNew(id);
        GameHost.Frames(1);
        Assert.True(Story.Badge().activeInHierarchy);

        // Round_book is the HUD's Sefer button, the same object that holds the badge.
        GameHost.Click("Round_book");
        Assert.True(CodexUI.I.IsOpen);
        Assert.Equal(0f, Time.timeScale);
        string Page() => Story.BookText();
        Assert.Contains("Page 3 of 3  ·  3/18 unlocked", Page());   // the newest page, in the book's order
        Assert.Contains(CodexData.All.First(e => e.id == "rov").title, Page());
        // The pages wrap both ways: Next from page 3 goes to 1, and Prev from 1 goes back to 3.
        // Page order follows the book, not the order of unlocking, so "charter" is page 1 and
        // "rov" page 3.
        GameHost.Click("Next");
        Assert.Contains("Page 1 of 3", Page());
        Assert.Contains(CodexData.All.First(e => e.id == "charter").title, Page());
        GameHost.Click("Prev");
        Assert.Contains("Page 3 of 3", Page());
        GameHost.Click("Prev");
        Assert.Contains("Page 2 of 3", Page());

        GameHost.Click("Close");
        Assert.False(CodexUI.I.IsOpen);
        // Closing the book resumes play at timeScale 1 and clears the badge.
        Assert.Equal(1f, Time.timeScale);
        Assert.False(Story.Badge().activeInHierarchy);
        CodexData.UnlockNew("rov");                            // a page already in the book raises nothing
        GameHost.Frames(1);
        Assert.False(Story.Badge().activeInHierarchy);
    }

    // ---------------------------------------------------------------- 2.13 the chapter intro

    [Fact]
    public void NewChapter_PlaysItsIntro_SubtitlesAdvance_SkipHandsBackTheTown()
    {
        Story.Title("");
        // PickForShot starts Speyer in New mode straight from the title, so its intro plays
        // without going through Play.
        MainMenu.I.PickForShot(Campaign.StartMode.New, 1);
        GameHost.Frames(3);
        Assert.True(Cinematic.Playing);
        Assert.Equal(0f, Time.timeScale);
        Assert.False(Campaign.I.Started);                       // the tasks wait for the story
        // The count is taken first so only subtitles shown during this test are counted.
        int seen = Cinematic.SeenSubtitles.Count;
        // At 2 s the first subtitle shows. By 8 s the second has replaced it, so the seen list
        // grew by two.
        GameHost.Seconds(2f);
        Assert.StartsWith("In the year 1084", Cinematic.CurrentSubtitle);
        GameHost.Seconds(6f);
        Assert.StartsWith("Families who had lost their homes", Cinematic.CurrentSubtitle);
        Assert.Equal(2, Cinematic.SeenSubtitles.Count - seen);

        // Skip ends the intro, restores timeScale, unhides the HUD's story, starts the campaign
        // and removes the Cinematic object.
        GameHost.Click("Skip");
        Assert.False(Cinematic.Playing);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(HUD.I.StoryHidden);
        Assert.True(Campaign.I.Started);
        Assert.Null(GameObject.Find("Cinematic"));
        GameHost.Seconds(1f);
        // One second after Skip the HUD's story alpha has faded back to 1, checked to 2 decimals.
        Assert.Equal(1f, HUD.I.StoryAlpha, 2);
    }

    // ---------------------------------------------------------------- 2.15 the tutorial

    [Fact]
    public void FreePlay_StartsTheTutorial_AStepAdvances_SkipSavesItDone()
    {
        // On an empty profile, Free Play starts the tutorial at step 0, and the tutorial holds the
        // raids back.
        Story.Title("");
        GameHost.Click("Free Play");
        GameHost.Frames(2);
        Assert.True(Tutorial.Active);
        Assert.Equal(0, Tutorial.I.StepIndex);
        var panel = GameObject.Find("TutPanel").transform;
        // The panel counts steps as "n/11".
        Assert.Contains("1/11", Story.Texts(panel));
        Assert.Equal("Raids: after training", RaidDirector.I.StatusText());

        // Tapping a player villager selects him, which completes step 0 and moves the panel to
        // "2/11".
        var v = Game.I.units.First(u => u.kind == UnitKind.Villager && u.team == Team.Player);
        Input2.Look(v.transform.position);
        Input2.Tap(Input2.Screen(v.transform.position + Vector3.up));
        GameHost.Frames(1);
        Assert.Equal(1, Tutorial.I.StepIndex);
        Assert.Contains("2/11", Story.Texts(panel));

        // Skip ends the tutorial, removes its panel and saves shum_tut_done.
        GameHost.Click("Skip");
        Assert.False(Tutorial.Active);
        Assert.Null(GameObject.Find("TutPanel"));
        Assert.Equal(1, PlayerPrefs.GetInt("shum_tut_done"));
        Assert.Equal("Raid 1/5 in 1:30", RaidDirector.I.StatusText());   // released, the first raid in 90 s
    }

    // ---------------------------------------------------------------- 2.19 saving the town

    [Fact]
    public void SavedTown_ComesBackOnContinue()
    {
        // The town is changed, saved by hand under chapter 1, then compared after a restart on the
        // same profile.
        Story.Chapter1();
        var g = Game.I;
        Story.Build(g, BuildKind.House, new Vector3(-14f, 0f, -10f));
        g.SpawnUnit(UnitKind.Scout, new Vector3(6f, 0f, -8f), Team.Player);
        // Each resource gets a different value so a swapped or reset stock would show.
        g.res[Res.Wood] = 321; g.res[Res.Stone] = 45; g.res[Res.Grain] = 67; g.res[Res.Silver] = 89;
        GameHost.Frames(2);
        TownSave.Save(1);
        // Buildings and units are snapshotted as sorted strings, so the comparison ignores list
        // order.
        var buildings = Story.Buildings(g);
        var units = Story.Units(g);

        Story.Restart();
        Assert.Equal(1, MainMenu.I.PrimaryKind);                // the menu offers the saved Speyer
        // Restart builds a new Game, so g has to be fetched again before toasts are recorded.
        g = Game.I;
        var toasts = Story.Record(g);
        GameHost.Click("Play");
        GameHost.Until(() => Campaign.I && Campaign.I.Started, 10f, "Continue");
        GameHost.Frames(2);
        Assert.Contains("Your town is as you left it.", toasts);
        Assert.Equal(buildings, Story.Buildings(g));
        Assert.Equal(units, Story.Units(g));
        // A precision of 0 compares the values rounded to whole numbers.
        Assert.Equal(321f, g.res[Res.Wood], 0);
        Assert.Equal(45f, g.res[Res.Stone], 0);
        Assert.Equal(67f, g.res[Res.Grain], 0);
        Assert.Equal(89f, g.res[Res.Silver], 0);
        Assert.Contains(GameHost.Log, l => l.StartsWith("[TownSave] ch1 restored"));
        GameHost.NoExceptions();
    }

    /// <summary>A broken file, or one with no buildings, leaves the map as it is; a finished run is never saved.</summary>
    [Fact]
    public void TownSave_LeavesTheMap_ForABadFile_AndNeverSavesAFinishedRun()
    {
        // The stored town is cut off in the middle of an object, so it cannot be parsed.
        const string bad = "{\"v\":1,\"b\":[{\"k\":";
        // A stored town key alone makes Play offer the saved Speyer (kind 1), even though it will
        // not load.
        Story.Title("shum_ch1_town=" + bad);
        Assert.Equal(1, MainMenu.I.PrimaryKind);
        var g = Game.I;
        var toasts = Story.Record(g);
        GameHost.Click("Play");
        GameHost.Until(() => Campaign.I && Campaign.I.Started, 10f, "Continue");
        Assert.DoesNotContain("Your town is as you left it.", toasts);
        Assert.Contains(g.buildings, b => b.team == Team.Player && b.kind == BuildKind.TownCenter);
        Assert.Equal(5, g.units.Count(u => u.team == Team.Player && u.kind == UnitKind.Villager));   // the new town's men

        var buildings = Story.Buildings(g);
        // This file parses but holds no buildings, so Load returns false and leaves the map as it
        // is.
        PlayerPrefs.SetString("shum_ch1_town", "{\"v\":1,\"b\":[]}");
        Assert.False(TownSave.Load(1));
        Assert.Equal(buildings, Story.Buildings(g));

        // The broken string goes back in, so a Save on the finished run is seen by it staying
        // unchanged.
        PlayerPrefs.SetString("shum_ch1_town", bad);
        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter);
        // Damage beyond the Town Center's max hp destroys it, which ends the game.
        tc.Damage(tc.maxHp + 1f);
        Assert.True(g.gameOver);
        TownSave.Save(1);
        Assert.Equal(bad, PlayerPrefs.GetString("shum_ch1_town"));
        GameHost.NoExceptions();
    }

    [Fact]
    public void MigrateTasks_ShiftsAnOldTaskIndexOnce()
    {
        // No shum_tasks_v050 flag is seeded, so the migration runs. Speyer's task 6 shifts by one
        // to 7, while finished Worms keeps its 5.
        Story.Title("shum_ch1_task=6;shum_ch2_task=5;shum_ch2_done=1");
        GameHost.Click("Play");
        GameHost.Until(() => Campaign.I && Campaign.I.Started, 10f, "Continue");
        Assert.Equal(7, Campaign.I.Index);                      // an old save's task 7 is task 8 since v0.5.0
        Assert.Equal(7, PlayerPrefs.GetInt("shum_ch1_task"));
        Assert.Equal(5, PlayerPrefs.GetInt("shum_ch2_task"));   // a finished chapter is left alone
        Assert.Equal(1, PlayerPrefs.GetInt("shum_tasks_v050"));

        // The title is reloaded and the game continued again. The index stays 7 because the saved
        // flag now stops a second shift.
        SceneManager.LoadScene(0);
        GameHost.Until(() => MainMenu.I && MainMenu.Showing, 20f, "the title");
        GameHost.Click("Play");
        GameHost.Until(() => Campaign.I && Campaign.I.Started, 10f, "Continue");
        Assert.Equal(7, Campaign.I.Index);
    }
}

/// <summary>Steps of the story tests that several of them take.</summary>
static class Story
{
    /// <summary>Boots with a profile that holds the given saves ("key=value;..."), to the title it builds.</summary>
    public static void Title(string prefs)
    {
        // Prefs are written after GameHost.Boot and before the wait, so the title that shows reads
        // them.
        GameHost.Boot();
        // Each entry is split at its first '=' only, so a value may contain '=' or JSON. Empty
        // entries, such as the one a leading ';' leaves, are dropped.
        foreach (var kv in prefs.Split(';').Where(s => s.Length > 0).Select(s => s.Split(new[] { '=' }, 2)))
        {
            // A value that parses as an int is stored as an int ("3" → 3); anything else, such as
            // a JSON town, is stored as a string.
            if (int.TryParse(kv[1], out int n)) PlayerPrefs.SetInt(kv[0], n);
            else PlayerPrefs.SetString(kv[0], kv[1]);
        }
        GameHost.Until(() => MainMenu.I && MainMenu.Showing, 20f, "the title screen");
    }

    /// <summary>Speyer's campaign from the title, with no intro, at its first task. Returns the toasts.</summary>
    public static List<string> Chapter1(string prefs = "")
    {
        Title(prefs);
        // Toasts are recorded before the campaign starts so its first task's toast is caught.
        var toasts = Record(Game.I);
        // Continue mode for chapter 1 starts Speyer without its intro, as the New mode in the
        // intro test does not.
        MainMenu.I.PickForShot(Campaign.StartMode.Continue, 1);
        GameHost.Until(() => Campaign.I && Campaign.I.Started, 10f, "the campaign");
        GameHost.Frames(2);
        return toasts;
    }

    /// <summary>Quits and starts the game again on the same profile, to its title.</summary>
    public static void Restart()
    {
        // sameProfile keeps the PlayerPrefs, so the saves written before the restart are still
        // there.
        GameHost.Boot(sameProfile: true);
        GameHost.Until(() => MainMenu.I && MainMenu.Showing, 20f, "the title screen");
    }

    /// <summary>The next boot is a new process for the game: Launch's "go to Worms" must not outlive the test.</summary>
    public static void LeaveWorms() { Campaign.ForceWorms = false; Campaign.PendingChapter = 0; Campaign.Chapter = 1; }

    /// <summary>
    /// Adds the list's Add to onToast and hands back the list, which then collects every toast the
    /// Game raises; it is never unsubscribed.
    /// </summary>
    public static List<string> Record(Game g)
    {
        var l = new List<string>();
        g.onToast += l.Add;
        return l;
    }

    /// <summary>A building raised the way builders raise it: laid down, then worked to the end.</summary>
    public static Building Build(Game g, BuildKind k, Vector3 near)
    {
        // The building is laid at a free spot near the given point, given a frame to set up, then
        // handed its full buildTime of progress so it completes.
        var b = g.PlaceBuilding(k, g.FindBuildSpot(k, near), 180f, false);
        GameHost.Frames(1);
        b.AddProgress(Defs.Builds[k].buildTime);
        return b;
    }

    /// <summary>
    /// Index order is wood, stone, grain, silver; Paid relies on it.
    /// </summary>
    public static float[] Stock(Game g) => new[] { g.res[Res.Wood], g.res[Res.Stone], g.res[Res.Grain], g.res[Res.Silver] };

    /// <summary>The stock grew by the reward (gold trickles in a little meanwhile).</summary>
    public static void Paid(float[] before, Game g, float w, float s, float f, float gold)
    {
        // Wood, stone and grain must match the reward to whole numbers. Silver may come in up to 1
        // over, because it trickles in meanwhile: before 100 with a reward of 60 passes from 160
        // to 161.
        var now = Stock(g);
        Assert.Equal(before[0] + w, now[0], 0);
        Assert.Equal(before[1] + s, now[1], 0);
        Assert.Equal(before[2] + f, now[2], 0);
        Assert.InRange(now[3] - before[3], gold, gold + 1f);
    }

    /// <summary>
    /// Every living enemy unit counts, fleeing ones included.
    /// </summary>
    public static List<Unit> Robbers(Game g) => g.units.Where(u => u && u.team == Team.Enemy && !u.dead).ToList();

    /// <summary>
    /// Each live player building becomes "kind x,z complete", with x and z rounded to whole units,
    /// sorted so two snapshots compare in the same order.
    /// </summary>
    public static List<string> Buildings(Game g) => g.buildings.Where(b => b && !b.dead && b.team == Team.Player)
        .Select(b => b.kind + " " + Mathf.RoundToInt(b.transform.position.x) + "," + Mathf.RoundToInt(b.transform.position.z) + " " + b.complete)
        .OrderBy(s => s).ToList();

    /// <summary>
    /// Only the kinds of living player units are kept, sorted, so a restore must bring back the
    /// same mix of units.
    /// </summary>
    public static List<string> Units(Game g) => g.units.Where(u => u && !u.dead && u.team == Team.Player)
        .Select(u => u.kind.ToString()).OrderBy(s => s).ToList();

    /// <summary>
    /// Joins, with newlines, the text of every active TMP_Text under root; inactive children are
    /// skipped by GetComponentsInChildren's default.
    /// </summary>
    public static string Texts(Transform root) => string.Join("\n", root.GetComponentsInChildren<TMP_Text>().Select(t => t.text));

    /// <summary>
    /// The book's text is everything shown under the CodexUI object.
    /// </summary>
    public static string BookText() => Texts(CodexUI.I.transform);

    /// <summary>
    /// Returns the first button in the book with a child text exactly equal to label; First throws
    /// if there is none.
    /// </summary>
    public static Button BookButton(string label) => CodexUI.I.GetComponentsInChildren<Button>()
        .First(b => b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label));

    /// <summary>The "!" on the HUD's Sefer button.</summary>
    public static GameObject Badge() => GameObject.Find("Round_book").transform.Find("Badge").gameObject;
}
