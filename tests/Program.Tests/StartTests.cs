using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The start: the player boots to the title, picks Free Play, and the town works.</summary>
public class StartTests
{
    [Fact]
    public void FreePlay_VillagerGathersWood_AndVillagersBuildAHouse()
    {
        var g = GameHost.FreePlay();
        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter);
        var v = g.units.First(u => u.kind == UnitKind.Villager && u.team == Team.Player);

        // select the villager, then tap the nearest tree: he chops and carries the wood home
        Input2.Look(v.transform.position);
        Input2.Tap(Input2.Screen(v.transform.position + Vector3.up));
        Assert.Contains(v, g.selection);
        var tree = g.NearestNode(v.transform.position, Res.Wood);
        Input2.Look(tree.transform.position);
        Input2.Tap(Input2.Screen(tree.transform.position + Vector3.up));
        float wood0 = g.res[Res.Wood];
        GameHost.Until(() => g.res[Res.Wood] > wood0, 120f, "wood delivered");

        // Build, House, then a tap on open ground beside the Town Center places it, and the
        // selected villagers build it to the end
        g.Select(g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player));
        GameHost.Click("Build");
        GameHost.Click("House");
        Assert.Equal(BuildKind.House, g.placing);
        var spot = g.FindBuildSpot(BuildKind.House, tc.transform.position + new Vector3(-14f, 0f, -10f));
        Input2.Look(spot);
        Input2.Tap(Input2.Screen(spot));
        var house = g.buildings.FirstOrDefault(b => b && b.kind == BuildKind.House && b.team == Team.Player);
        Assert.NotNull(house);
        Assert.False(house.complete);
        GameHost.Until(() => house.complete, 120f, "the house built");
        GameHost.NoExceptions();
    }
}
