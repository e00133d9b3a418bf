using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Mission 1, "The Letter to Mainz" (M01Letter.cs), as JOBS 2.14 describes it: offered once Worms is done, Accept,
/// the intro, the Shamash walks out and boards the skiff, the skiff carries him north to Mainz, the success card
/// pays its reward, the outro, and the mission is saved as done; or the clock runs out, the late card, and Retry.
/// Under the real-clock Shabbos (Shabbos.RealWorldRest, Friday evening to Saturday night) the mission's play is
/// frozen by the game itself: the tests then check that the clock stands still under the rest plate and skip the
/// steps that need the world to run.
/// </summary>
public class LetterTests
{
    [Fact]
    public void AfterWorms_TheSkiffCarriesTheLetterToMainz_PaysTheCard_AndIsSavedDone()
    {
        // The title's one Play button goes to the letter once Worms is done; the offer, Accept, the intro skipped
        var m = Letter.FromTitle();
        Assert.Equal("Yekusiel", m.Shamash.name);
        Assert.Equal("M01Skiff", m.Boat.name);
        Letter.AcceptSkippingTheIntro();
        Assert.Contains(m.Shamash, Game.I.selection);
        if (Letter.RestDay(m)) return;

        // the quest card folds to a tab; he walks out by the quiet track west of the open towpath, then down to
        // the landing, and boards by himself
        m.QuestCard.GetComponent<Button>().onClick.Invoke();
        Assert.True(m.QuestCollapsed);
        Letter.WalkTo(m, M01Letter.QuietTrack[7]);
        Letter.WalkTo(m, M01Letter.QuietTrack[8]);
        Letter.TapGround(Roads.Landing);
        GameHost.Until(() => m.Boarded, 20f, "the Shamash boards the skiff");
        Assert.False(m.RoadRobbers);
        Assert.False(m.Shamash.gameObject.activeSelf);
        Assert.Equal(new[] { m.Boat }, Game.I.selection);
        Assert.Contains("Yekusiel sets out.", Letter.Toasts);
        Assert.Contains("Reb Chaim's skiff is loaned for the day.", Letter.Toasts);

        // quit aboard ("Leave the town?" Quit saves) and come back: Play on the title resumes the ride at once,
        // aboard, with the skiff selected and the clock where it stood
        float left = m.ClockLeft;
        DesktopQuit.Ask();
        GameHost.Click("Quit");
        GameHost.Boot(sameProfile: true);
        GameHost.Until(() => MainMenu.Showing, 20f, "the title screen");
        GameHost.Click("Play");
        GameHost.Until(() => M01Letter.I != null && M01Letter.State == M01Letter.Phase.Play, 20f, "the ride resumed");
        m = M01Letter.I;
        Letter.Listen();
        Assert.True(m.Boarded);
        Assert.False(Cinematic.Playing);
        Assert.InRange(m.ClockLeft, left - 0.5f, left);
        Assert.Equal(new[] { m.Boat }, Game.I.selection);

        // a tap on the river steers the skiff north; Shabbos on the way stops the world and the clock
        m.QuestCard.GetComponent<Button>().onClick.Invoke();
        Letter.TapGround(new Vector3(Roads.RiverX(80f), 0, 80f));
        Assert.Equal(BoatMotor.Job.Move, m.Boat.GetComponent<BoatMotor>().job);
        GameHost.Until(() => m.NorthToast, 20f, "the current carries him north");
        Shabbos.SetDebug(true);
        GameHost.Frames(2);
        float clock = m.ClockLeft, z = m.Boat.transform.position.z;
        GameHost.Seconds(1);
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(clock, m.ClockLeft);
        Assert.Equal(z, m.Boat.transform.position.z, 2);
        Assert.Contains("The town is at rest.", Letter.OnScreen());
        Shabbos.SetDebug(false);
        GameHost.Seconds(1);
        Assert.True(m.ClockLeft < clock - 0.5f);

        // off Mainz, won by boat: after the hold, the success card and its reward
        float[] before = null;
        int trust = 0;
        GameHost.Until(() =>
        {
            if (M01Letter.State == M01Letter.Phase.SuccessCard) return true;
            before = Letter.Stores(); trust = Kehillah.Trust;
            return false;
        }, 90f, "the success card");
        Assert.Contains(GameHost.Log, l => l.StartsWith("[M01] win by boat"));
        var card = Letter.OnScreen();
        Assert.Contains(M01Letter.SuccessText, card);
        Assert.Contains("Trust +8  ·  80 Gold  ·  40 Food  ·  40 Wood", card);
        Assert.Equal(trust + 8, Kehillah.Trust);
        var after = Letter.Stores();
        Assert.Equal(new[] { 40f, 40f, 80f }, after.Zip(before, (a, b) => Mathf.Round(a - b)));
        Assert.Contains("letters_rhine", CodexData.Unlocked());
        Assert.Contains("A new page in the Sefer: Letters of the Rhine.", card);

        // Continue: the outro plays through, the mission is done and saved; he stays, the skiff goes
        GameHost.Click("Continue");
        Assert.Equal(M01Letter.Phase.Outro, M01Letter.State);
        Assert.True(Cinematic.Playing);
        GameHost.Until(() => M01Letter.State == M01Letter.Phase.Done, 60f, "the outro");
        Assert.Equal(1, PlayerPrefs.GetInt("shum_m01_done", 0));
        Assert.Equal(3, TownSave.PeekM01().m01);
        Assert.Contains(Game.I.units, u => u && u.shamash && !u.dead && u.gameObject.activeSelf);
        Assert.DoesNotContain(Game.I.units, u => u && u.name == "M01Skiff");
        GameHost.NoExceptions();
    }

    [Fact]
    public void RiverFoam_ABitPastTheEndOfTheRiverStartsAgainAtItsTopAndDriftsOn()
    {
        var m = Letter.FromTitle();
        Letter.AcceptSkippingTheIntro();
        if (Letter.RestDay(m)) return;
        var rc = m.GetComponentInChildren<RhineCurrent>();
        var field = typeof(RhineCurrent).GetField("bits", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var bits = (System.Array)field.GetValue(rc);
        object bit = bits.GetValue(0);
        var t = bit.GetType();
        t.GetField("z0").SetValue(bit, 95f);                    // one step from the river's end
        t.GetField("age").SetValue(bit, 1f);
        t.GetField("life").SetValue(bit, 12f);
        bits.SetValue(bit, 0);
        var foam = (Transform)t.GetField("t").GetValue(bit);
        GameHost.Frames(1);
        Assert.InRange(foam.position.z, 32f, 33f);
        GameHost.Seconds(2f);
        Assert.True(foam.position.z > 35f, "the foam stands at z " + foam.position.z);
        GameHost.NoExceptions();
    }

    [Fact]
    public void WormsKeepBuilding_TheLetterRunsLate_RetryRestartsTheFullClockWithoutTheIntro()
    {
        // Worms played to its end: the chapter card's "Keep building" offers the letter; the intro plays through
        GameHost.BootToTitle();
        GameHost.Click("Play");
        GameHost.Until(() => Cinematic.Playing, 5f, "the Worms opening");
        GameHost.Click("Skip");
        GameHost.Until(() => Campaign.I && Campaign.I.Started, 10f, "the Worms tasks");
        for (int i = 0; i < 20 && !Campaign.I.Done; i++) { Campaign.I.DebugComplete(); GameHost.Frames(2); }
        GameHost.Until(() => GameHost.FindButton("Keep building") != null, 5f, "the chapter card");
        Assert.Null(M01Letter.I);
        GameHost.Click("Keep building");
        Assert.Equal(M01Letter.Phase.Offered, M01Letter.State);
        var m = M01Letter.I;
        Letter.Listen();
        GameHost.Click("Accept");
        GameHost.Until(() => M01Letter.State == M01Letter.Phase.Play, 60f, "the intro played through");
        Assert.Equal(4, Cinematic.SeenSubtitles.Count);
        if (Letter.RestDay(m)) return;

        // out of the east gap along the open towpath: two robbers come out of the trees; walked on into them,
        // he sits for a while, then gets up and walks back
        m.QuestCard.GetComponent<Button>().onClick.Invoke();
        Letter.TapGround(M01Letter.TowpathOut[5]);
        GameHost.Until(() => m.RoadRobbers, 30f, "the road robbers");
        Assert.Equal(2, m.Robbers.Count(r => r && r.noAttack && r.dmgMul == 0f));
        Assert.Contains("Men in the trees. Not this way.", Letter.Toasts);
        Letter.TapGround(new Vector3(53f, 0, 38f));
        GameHost.Until(() => m.ShamashResting, 20f, "the robbers stop him");
        GameHost.Seconds(5);
        Assert.True(m.ShamashResting);
        GameHost.Until(() => !m.ShamashResting && m.Shamash.state == Unit.State.Move, 2f, "he walks back");

        // the clock runs out (shortened): the late card costs 3 Trust
        int trust = Kehillah.Trust;
        m.DebugSetLeft(0.5f);
        GameHost.Until(() => M01Letter.State == M01Letter.Phase.Late, 2f, "the late card");
        Assert.Contains(M01Letter.FailCardText, Letter.OnScreen());
        Assert.Contains("The stores of the kehillah are unchanged.", Letter.OnScreen());
        Assert.Equal(trust - 3, Kehillah.Trust);

        // Retry: straight back into play with the full clock, no intro, the robbers gone, him up by the hall
        GameHost.Click("Retry");
        Assert.Equal(M01Letter.Phase.Play, M01Letter.State);
        Assert.False(Cinematic.Playing);
        Assert.InRange(m.ClockLeft, M01Letter.Duration - 0.2f, M01Letter.Duration);
        Assert.Null(GameHost.FindButton("Retry"));
        Assert.Empty(m.Robbers);
        Assert.False(m.ShamashResting || m.RoadRobbers || m.Boarded);
        Assert.InRange(Vector3.Distance(m.Shamash.transform.position, Campaign.BeisMedrashSite), 0f, 8f);
        Assert.Contains(m.Shamash, Game.I.selection);
        GameHost.Seconds(1);
        Assert.InRange(m.ClockLeft, M01Letter.Duration - 1.2f, M01Letter.Duration - 0.8f);
        GameHost.NoExceptions();
    }
}

/// <summary>The letter's own steps: the offer from the title, taps on the ground, what is on screen.</summary>
public static class Letter
{
    public static readonly List<string> Toasts = new List<string>();

    /// <summary>Worms saved as done before the title shows; its Play button brings the offer.</summary>
    public static M01Letter FromTitle()
    {
        GameHost.Boot();
        PlayerPrefs.SetInt("shum_ch2_done", 1);
        PlayerPrefs.SetInt("shum_speyer_unlocked", 1);
        GameHost.Until(() => MainMenu.Showing, 20f, "the title screen");
        GameHost.Click("Play");
        GameHost.Until(() => M01Letter.State == M01Letter.Phase.Offered, 20f, "the offer");
        Assert.Contains("The Shamash will carry a letter to Mainz before Shabbos.", OnScreen());
        Listen();
        return M01Letter.I;
    }

    /// <summary>Accept on the offer, the intro skipped, until play.</summary>
    public static void AcceptSkippingTheIntro()
    {
        GameHost.Click("Accept");
        GameHost.Until(() => Cinematic.Playing && M01Letter.State == M01Letter.Phase.Intro, 5f, "the intro");
        GameHost.Click("Skip");
        GameHost.Until(() => M01Letter.State == M01Letter.Phase.Play, 5f, "play");
    }

    public static void Listen() { Toasts.Clear(); Game.I.onToast += Toasts.Add; }

    /// <summary>On the real rest day the world stands still as soon as play starts: the clock holds under the
    /// plate. True if so, and the caller stops there.</summary>
    public static bool RestDay(M01Letter m)
    {
        if (!Shabbos.RealWorldRest()) return false;
        GameHost.Seconds(1);
        Assert.Equal(M01Letter.Duration, m.ClockLeft);
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("The town is at rest.", OnScreen());
        return true;
    }

    public static void TapGround(Vector3 p)
    {
        Input2.Look(p);
        Input2.Tap(Input2.Screen(p));
    }

    public static void WalkTo(M01Letter m, Vector3 p)
    {
        TapGround(p);
        GameHost.Until(() => Vector3.Distance(m.Shamash.transform.position.WithY(0), p) < 2f, 30f, "the walk to " + p);
    }

    public static string OnScreen() => string.Join("\n",
        Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.isActiveAndEnabled).Select(t => t.text));

    /// <summary>Wood, Food and Gold in the stores.</summary>
    public static float[] Stores() => new[] { Game.I.res[Res.Wood], Game.I.res[Res.Grain], Game.I.res[Res.Silver] };
}
