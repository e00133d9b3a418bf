using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The branches that the mends of issue 3 opened and that a job rests on: a gate that opens for our men
/// and shuts against raiders, tower arrows, the version label, a trained villager's first task, the cinematic
/// start.</summary>
public class MendTests
{
    [Fact]
    public void Gate_OpensForOurVillager_AndShutsAgainstARaider()
    {
        var g = GameHost.FreePlay();
        // A finished gate in the ring's west gap, laid across the road as the wall tool lays it.
        var c = Roads.RingCrossings().First(x => x.p.x < -40f);
        var gp = new Vector3(c.p.x, 0f, c.p.y); gp.y = Game.GroundY(gp);
        var gate = g.PlaceBuilding(BuildKind.Gate, gp, -Mathf.Atan2(c.dir.x, -c.dir.y) * Mathf.Rad2Deg, true);
        var gt = gate.GetComponent<Gate>();
        var outDir = new Vector3(gp.x, 0f, gp.z).normalized;
        GameHost.Frames(10);
        Assert.False(gt.IsOpen);

        // A villager inside walks out: the gate swings open as he nears, its door obstacle is off, and he
        // leaves the ring through it.
        var v = g.units.First(u => u.kind == UnitKind.Villager && u.team == Team.Player);
        v.WarpTo(gp - outDir * 9f);
        v.CmdMove(gp + outDir * 14f);
        float closest = float.MaxValue; bool openNear = false;
        GameHost.Until(() =>
        {
            float d = MendTown.Flat(v.transform.position - gp).magnitude;
            closest = Mathf.Min(closest, d);
            if (gt.IsOpen && d < 7f) openNear = true;
            Assert.False(gt.IsOpen && gt.door.enabled, "an open gate still blocks the way");
            return MendTown.Flat(v.transform.position).magnitude > Roads.TownR + 6f;
        }, 20f, "the villager out through the gate");
        Assert.True(openNear, "the gate did not open for our villager");
        Assert.True(closest < 3f, "the villager went round, not through the gate (closest " + closest + " m)");

        // Our man stands by it inside, and it stands open; a raider comes near outside, and it shuts.
        v.WarpTo(gp - outDir * 5f);
        v.CmdStop();
        GameHost.Seconds(1f);
        Assert.True(gt.IsOpen);
        g.SpawnUnit(UnitKind.Raider, gp + outDir * 11f, Team.Enemy);
        GameHost.Seconds(1f);
        Assert.True(gt.NavClosed);
        Assert.True(gt.door.enabled, "the shut gate's door obstacle is off");
        Assert.False(gt.IsOpen);
        GameHost.NoExceptions();
    }

    [Fact]
    public void Tower_ShootsARaiderInRange()
    {
        var g = GameHost.FreePlay();
        // The west watchtower; the spot is in its 24 m range and out of the other tower's and the Town Center's.
        var tower = g.buildings.Where(b => b.kind == BuildKind.Tower && b.team == Team.Player).OrderBy(b => b.transform.position.x).First();
        var raider = g.SpawnUnit(UnitKind.Raider, tower.transform.position + new Vector3(0f, 0f, -21f), Team.Enemy);
        Assert.DoesNotContain(g.buildings, b => b != tower && b.def.dmg > 0
            && MendTown.Flat(b.transform.position - raider.transform.position).magnitude < b.def.range);
        float hp0 = raider.hp;
        GameHost.Until(() => raider.hp < hp0, 3f, "a tower arrow");
        Assert.Equal(hp0 - tower.def.dmg, raider.hp, 3);
        GameHost.NoExceptions();
    }

    [Fact]
    public void VersionLabel_CarriesTheBuildNumber_OnTheTitleAndTheMenuPage()
    {
        GameHost.BootToTitle();
        Assert.False(string.IsNullOrEmpty(Application.version));
        var expect = "Version " + Application.version + " (build " + GameVersion.Build + ")";
        Assert.Equal(expect, GameObject.Find("VersionLabel").GetComponent<TMP_Text>().text);
        PlayerPrefs.SetInt("shum_tut_done", 1);
        GameHost.Click("Free Play");
        GameHost.Click("Menu");
        Assert.True(HUD.I.SettingsOpen);
        Assert.Equal(expect, HUD.I.VersionLabelText);
    }

    [Fact]
    public void TrainedVillager_WalksToTheNearestWood()
    {
        var g = GameHost.FreePlay();
        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter);
        var before = g.units.ToList();
        g.SelectBuilding(tc);
        GameHost.Frames(2);
        GameHost.Click("Villager");
        GameHost.Until(() => g.units.Count > before.Count, 15f, "the villager trained");
        var v = g.units.Except(before).Single();
        Assert.Equal(UnitKind.Villager, v.kind);
        Assert.Equal(Unit.State.Gather, v.state);
        Assert.Same(g.NearestNode(v.transform.position, Res.Wood, 50f), v.gatherNode);
        float d0 = MendTown.Flat(v.transform.position - v.gatherNode.transform.position).magnitude;
        GameHost.Seconds(2f);
        Assert.True(MendTown.Flat(v.transform.position - v.gatherNode.transform.position).magnitude < d0 - 3f, "he does not walk to the wood");
    }

    [Fact]
    public void CinematicStart_PlaysTheIntro_OnANewChapter()
    {
        GameHost.BootToTitle();
        // A chapter part done: the cinematic start begins it anew.
        PlayerPrefs.SetInt("shum_ch1_task", 3);
        MainMenu.I.PickForShot(Campaign.StartMode.Cinematic, 1);
        GameHost.Until(() => Cinematic.Playing && Cinematic.I, 3f, "the cinematic");
        Assert.Equal(0f, Time.timeScale);
        // Skip hands the town back, at the chapter's first task.
        GameHost.Click("Skip");
        Assert.False(Cinematic.Playing);
        Assert.True(Time.timeScale > 0f);
        Assert.Equal(0, Campaign.I.Index);
        GameHost.NoExceptions();
    }
}

/// <summary>Helpers for MendTests and WorldTests.</summary>
public static class MendTown
{
    public static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
}
