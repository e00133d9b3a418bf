using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The prayer quorum (Minyan.cs) in the Worms chapter, started from the title: ten men in the Shul
/// make a window and pay +2 Trust once; a short window pays nothing and shows no card; the clock
/// stands still under Shabbos and in a raid; the state comes back with the town save.
/// Under the real-clock Shabbos the minyan is frozen, so the tests that need it running then only
/// check that it stands still (MinyanTown.FrozenToday).
/// </summary>
public class MinyanTests : System.IDisposable
{
    // Launching Worms sets Campaign.ForceWorms, a static the next boot would read and so skip the title.
    public void Dispose() { Campaign.ForceWorms = false; Campaign.PendingChapter = 0; Shabbos.DebugFreeze = false; }

    [Fact]
    public void WindowOnTheDayClock_MetByMenWalkedIn_PaysTwoTrustOnce()
    {
        var shul = MinyanTown.Start(11);
        // Just before Mincha (DayT 480): the day clock opens the window itself
        Minyan.DayT = 479.5f;
        if (MinyanTown.FrozenToday()) return;
        GameHost.Until(() => Minyan.Open == Minyan.Kind.Mincha, 2f, "Mincha on the day clock");
        Assert.False(Minyan.Forced);
        Assert.InRange(Minyan.Left, 58f, 60f);

        // "Gather the minyan" on the Shul walks the idle men in, no more than the ten needed
        int trust0 = Kehillah.Trust;
        MinyanTown.Gather(shul);
        Assert.Equal(Minyan.Needed, Minyan.LastWalked);
        GameHost.Until(() => Minyan.Met, 60f, "the minyan met");
        Assert.Equal(trust0 + 2, Kehillah.Trust);
        Assert.Equal("met", Minyan.LastOutcome);

        // the rest of the window, the men still inside, pays nothing more
        GameHost.Seconds(3);
        Assert.True(Minyan.WindowOpen);
        Assert.Equal(trust0 + 2, Kehillah.Trust);
        Assert.Equal(1, Minyan.RewardsGiven);
        // no Shamash, no call
        Assert.Null(Minyan.LastBark);
        Assert.DoesNotContain(GameHost.Log, l => l.Contains("the Shamash calls"));

        // the next window pays again, once
        Minyan.ForceWindow(Minyan.Kind.Maariv, 10f);
        GameHost.Seconds(1);
        Assert.Equal(trust0 + 4, Kehillah.Trust);
        Assert.Equal(2, Minyan.RewardsGiven);
        GameHost.NoExceptions();
    }

    [Fact]
    public void ShortWindow_RunsOut_PaysNothing_AndShowsNoCard()
    {
        // only the chapter's own men (fewer than ten): the window cannot be met
        var shul = MinyanTown.Start(0);
        Assert.InRange(Minyan.LivingMen, 1, Minyan.Needed - 1);
        var toasts = new List<string>();
        Game.I.onToast += toasts.Add;
        int trust0 = Kehillah.Trust;
        Minyan.ForceWindow(Minyan.Kind.Shacharis, 4f);
        if (MinyanTown.FrozenToday()) return;
        MinyanTown.Gather(shul);
        Assert.True(Minyan.LastWalked > 0);
        GameHost.Until(() => !Minyan.WindowOpen, 6f, "the window to run out");
        GameHost.Seconds(1);

        Assert.Equal("missed", Minyan.LastOutcome);
        Assert.Equal(trust0, Kehillah.Trust);
        Assert.Equal(0, Minyan.RewardsGiven);
        Assert.Null(Kehillah.Current);
        Assert.DoesNotContain(toasts, t => t.ToLowerInvariant().Contains("minyan"));
        Game.I.ClearSelection();
        GameHost.Frames(2);
        Assert.DoesNotContain(MinyanTown.ScreenText(), t => t.ToLowerInvariant().Contains("minyan"));
        GameHost.NoExceptions();
    }

    [Fact]
    public void DayClockAndWindow_StandStill_UnderShabbos_AndInARaid()
    {
        var shul = MinyanTown.Start(10);
        Minyan.ForceWindow(Minyan.Kind.Mincha, 30f);
        GameHost.Frames(2);
        int trust0 = Kehillah.Trust;
        try
        {
            // Shabbos (the game's own debug switch): ten men walked in by hand count for nothing
            Shabbos.SetDebug(true);
            float day = Minyan.DayT, left = Minyan.Left;
            MinyanTown.Gather(shul);
            Assert.Equal(0, Minyan.LastWalked);
            foreach (var u in Minyan.Men().ToList()) u.CmdGarrison(shul);
            GameHost.Until(() => Minyan.Present >= Minyan.Needed, 60f, "ten men in the Shul");
            GameHost.Seconds(1);
            Assert.Equal(day, Minyan.DayT);
            Assert.Equal(left, Minyan.Left);
            Assert.False(Minyan.Met);
            Assert.Equal(trust0, Kehillah.Trust);
        }
        finally { Shabbos.SetDebug(false); }
        if (MinyanTown.FrozenToday()) return;
        // after Shabbos the window goes on and pays
        GameHost.Frames(2);
        Assert.True(Minyan.Met);
        Assert.Equal(trust0 + 2, Kehillah.Trust);

        // a raid: the next window, the men still inside, stands still until the raiders are gone
        RaidDirector.I.SpawnWave(1, "A raider on the road!");
        GameHost.Frames(2);
        Assert.True(Minyan.RaidInTown);
        Minyan.ForceWindow(Minyan.Kind.Maariv, 30f);
        float dayR = Minyan.DayT, leftR = Minyan.Left;
        GameHost.Seconds(1);
        Assert.Equal(dayR, Minyan.DayT);
        Assert.Equal(leftR, Minyan.Left);
        Assert.False(Minyan.Met);
        Assert.Equal(trust0 + 2, Kehillah.Trust);
        foreach (var r in Game.I.units.Where(u => u && u.team == Team.Enemy).ToList()) r.Damage(9999f);
        GameHost.Until(() => Minyan.Met, 2f, "the minyan after the raid");
        Assert.Equal(trust0 + 4, Kehillah.Trust);
        Assert.True(Minyan.DayT > dayR);
        GameHost.NoExceptions();
    }

    [Fact]
    public void ShamashCalls_OncePerWindow_AndWalksIdleMenIn()
    {
        var shul = MinyanTown.Start(0);
        // hired at the Shul, then enough idle men besides him
        Game.I.SelectBuilding(shul);
        GameHost.Frames(2);
        GameHost.Click("Hire a Shamash");
        Game.I.ClearSelection();
        if (MinyanTown.FrozenToday()) return;   // no hiring under Shabbos either
        Assert.True(ShamashHire.HasLiving);
        MinyanTown.Men(Minyan.Needed + 1);
        int trust0 = Kehillah.Trust;

        Minyan.ForceWindow(Minyan.Kind.Shacharis, 40f);
        GameHost.Frames(2);
        Assert.True(Minyan.BarkPlayedThisWindow);
        Assert.Contains("minyen", Minyan.LastBark);
        // the idle men nearest the door, as many as needed; the Shamash stays out
        Assert.Equal(Minyan.Needed, Minyan.LastWalked);
        Assert.False(ShamashHire.Living.state == Unit.State.Garrison);
        GameHost.Until(() => Minyan.Met, 60f, "the minyan after the call");
        Assert.Equal(trust0 + 2, Kehillah.Trust);
        Assert.Single(GameHost.Log, l => l.Contains("the Shamash calls"));
        GameHost.NoExceptions();
    }

    [Fact]
    public void DayClockWindowAndPaidFlag_ComeBackWithTheTownSave()
    {
        var shul = MinyanTown.Start(10);
        Minyan.ForceWindow(Minyan.Kind.Mincha, 40f);
        if (MinyanTown.FrozenToday()) return;
        MinyanTown.Gather(shul);
        GameHost.Until(() => Minyan.Met, 60f, "the minyan met");
        GameHost.Seconds(1);
        int trust = Kehillah.Trust;
        TownSave.Save(2);
        float day = Minyan.DayT, left = Minyan.Left;

        // the scene is torn down (Game.Awake resets the minyan) and Worms comes back as Continue,
        // which loads the town file
        GameHost.Log.Clear();
        SceneManager.LoadScene(0);
        GameHost.Until(() => GameHost.Log.Any(l => l.StartsWith("[TownSave] ch2 restored")), 10f, "the town restored");
        Assert.Equal(Minyan.Kind.Mincha, Minyan.Open);
        Assert.InRange(Minyan.DayT, day, day + 0.5f);
        Assert.InRange(Minyan.Left, left - 0.5f, left);
        Assert.True(Minyan.Met);
        Assert.Equal(trust, Kehillah.Trust);

        // the men come back outside; walked in again, the window does not pay twice
        MinyanTown.Gather(Minyan.Shul);
        GameHost.Until(() => Minyan.Present >= Minyan.Needed, 60f, "ten men back in the Shul");
        GameHost.Frames(3);
        Assert.Equal(trust, Kehillah.Trust);
        Assert.Equal(0, Minyan.RewardsGiven);
        GameHost.NoExceptions();
    }
}

/// <summary>A Worms town with its Shul and enough men, as the title's Play starts it.</summary>
public static class MinyanTown
{
    /// <summary>Play on a fresh title (Rashi's Teachers, Worms), the opening skipped, and men spawned until there
    /// are at least n, standing idle in front of the Shul.</summary>
    public static Building Start(int n)
    {
        GameHost.BootToTitle();
        GameHost.Click("Play");
        GameHost.Until(() => Cinematic.Playing, 5f, "the opening");
        GameHost.Click("Skip");
        GameHost.Until(() => !Cinematic.Playing && Time.timeScale > 0f && Campaign.I, 10f, "the Worms town");
        var shul = Minyan.Shul;
        Assert.True(Roads.Worms && shul, "no Shul in Worms");
        Men(n);
        return shul;
    }

    /// <summary>Spawns idle men in rows 14 m in front of the Shul door until n men besides a Shamash live.</summary>
    public static void Men(int n)
    {
        var anchor = Minyan.Door + new Vector3(0f, 0f, -14f);
        for (int i = 0; Minyan.Men().Count(u => !u.shamash) < n; i++)
            Game.I.SpawnUnit(UnitKind.Villager, anchor + new Vector3((i % 6) * 2.2f - 5.5f, 0f, -(i / 6) * 2.2f), Team.Player).CmdStop();
        GameHost.Frames(2);
    }

    /// <summary>Selects the Shul and taps its "Gather the minyan" action.</summary>
    public static void Gather(Building shul)
    {
        Game.I.SelectBuilding(shul);
        GameHost.Frames(2);
        GameHost.Click("Gather the minyan");
        Game.I.ClearSelection();
    }

    /// <summary>Under the real-clock Shabbos the minyan must stand still: checks that and returns true.</summary>
    public static bool FrozenToday()
    {
        if (!Shabbos.Active) return false;
        float day = Minyan.DayT, left = Minyan.Left;
        int trust = Kehillah.Trust;
        GameHost.Seconds(1);
        Assert.Equal(day, Minyan.DayT);
        Assert.Equal(left, Minyan.Left);
        Assert.Equal(trust, Kehillah.Trust);
        return true;
    }

    public static IEnumerable<string> ScreenText()
        => Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None).Where(t => t && t.isActiveAndEnabled).Select(t => t.text);
}
