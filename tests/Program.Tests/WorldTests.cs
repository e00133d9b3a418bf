using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

/// <summary>The world parts of issue 4: the fog and the scout's Explore, placement in the fog, the quality
/// presets, the town's stones, the float text of a deposit and chimney smoke; then the rules of Fog's frontier search.</summary>
public class WorldTests
{
    [Fact]
    public void Scout_ExploresUntilTheLandIsExplored()
    {
        var g = GameHost.FreePlay();
        var scout = g.units.First(u => u.kind == UnitKind.Scout && u.team == Team.Player);
        g.Select(new[] { scout });
        GameHost.Frames(2);
        GameHost.Click("Speed");
        GameHost.Click("Explore");
        Assert.Equal(Unit.State.Explore, scout.state);
        GameHost.Until(() => GameHost.Toasts.Contains("The land is explored"), 150f, "the land explored");
        Assert.Equal(Unit.State.Idle, scout.state);
        // All the scout's bank is open, but by the river and at the map's edge.
        for (float x = -94f; x <= 94f; x += 4f)
            for (float z = -94f; z <= 94f; z += 4f)
            {
                var p = new Vector3(x, 0f, z);
                if (Roads.SameBank(p, scout.transform.position) && !Roads.NearRiver(p, 8f))
                    Assert.True(Fog.I.IsExplored(p), "still in fog: " + p);
            }
        GameHost.NoExceptions();
    }

    [Fact]
    public void Placement_IsRefusedInTheFog_AndTakenOnceTheGroundIsExplored()
    {
        var g = GameHost.FreePlay();
        g.Select(g.units.Where(u => u.kind == UnitKind.Villager && u.team == Team.Player));
        GameHost.Frames(2);
        GameHost.Click("Build");
        GameHost.Click("House");
        var spot = new Vector3(-80f, 0f, 70f); spot.y = Game.GroundY(spot);
        Assert.False(Fog.I.IsExplored(spot));
        Input2.Look(spot);
        Input2.Tap(Input2.Screen(spot));
        // Live buildings only: a click between frames lets the ghost's stripped Building start and list itself
        // before its Destroy lands (see the report).
        Assert.DoesNotContain(g.buildings, b => b && b.kind == BuildKind.House && b.team == Team.Player);
        Assert.Equal(BuildKind.House, g.placing);
        Assert.Contains("Can't build there", GameHost.Toasts);

        Fog.I.Reveal(spot, 10f);
        Input2.Tap(Input2.Screen(spot));
        var house = g.buildings.Single(b => b && b.kind == BuildKind.House && b.team == Team.Player);
        Assert.False(house.complete);
        Assert.True(MendTown.Flat(house.transform.position - spot).magnitude < 1.5f);
        GameHost.NoExceptions();
    }

    [Fact]
    public void QualityTier_LowAndHigh_SetTheirPresets()
    {
        GameHost.FreePlay();
        // A pipeline asset with its own settings, which High must give back after Low.
        var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        asset.shadowDistance = 90f; asset.supportsHDR = true; asset.msaaSampleCount = 8;
        GraphicsSettings.defaultRenderPipeline = asset;
        var cam = Camera.main;
        var camData = cam.GetComponent<UniversalAdditionalCameraData>();
        var terrain = Terrain.activeTerrain;

        QualityTier.Apply(QualityTier.Low);
        Assert.Equal(QualityTier.Low, QualitySettings.GetQualityLevel());
        Assert.Equal(0.55f, QualityTier.RenderScale);
        Assert.Equal(0.55f, asset.renderScale);
        Assert.Equal(ShadowQuality.Disable, QualityTier.Shadows);
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(0f, asset.shadowDistance);
        Assert.False(QualityTier.HdrEnabled);
        Assert.False(asset.supportsHDR);
        Assert.False(cam.allowHDR);
        Assert.False(cam.allowMSAA);
        Assert.Equal(1, asset.msaaSampleCount);
        Assert.False(QualityTier.PostEnabled);
        Assert.False(camData.renderPostProcessing);
        Assert.True(QualityTier.TerrainFallback);
        Assert.Equal(0f, terrain.basemapDistance);

        // High gives the asset its own values back.
        QualityTier.Apply(QualityTier.High);
        Assert.Equal(QualityTier.High, QualitySettings.GetQualityLevel());
        Assert.Equal(1f, QualityTier.RenderScale);
        Assert.Equal(1f, asset.renderScale);
        Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
        Assert.Equal(90f, asset.shadowDistance);
        Assert.True(QualityTier.HdrEnabled);
        Assert.True(asset.supportsHDR);
        Assert.True(cam.allowHDR);
        Assert.True(cam.allowMSAA);
        Assert.Equal(8, asset.msaaSampleCount);
        Assert.True(camData.renderPostProcessing);
        Assert.False(QualityTier.TerrainFallback);
        Assert.Equal(1000f, terrain.basemapDistance);
    }

    [Fact]
    public void StoneFinder_PlacesStonesNearTown_WhenTheTownHasTooFew()
    {
        var g = GameHost.FreePlay();
        // The scene's own stones are near town: none placed at the start.
        Assert.Equal(0, StoneFinder.Placed);
        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter).transform.position;
        foreach (var n in Object.FindObjectsByType<ResourceNode>(FindObjectsSortMode.None).Where(n => n.type == Res.Stone))
            Object.Destroy(n.gameObject);
        GameHost.Frames(1);

        StoneFinder.Ensure();
        Assert.Equal(3, StoneFinder.Placed);
        Assert.Equal(3, StoneFinder.NearTown);
        GameHost.Frames(1);
        var stones = Object.FindObjectsByType<ResourceNode>(FindObjectsSortMode.None).Where(n => n.type == Res.Stone).ToList();
        Assert.Equal(3, stones.Count);
        foreach (var s in stones)
        {
            var p = s.transform.position;
            float d = MendTown.Flat(p - tc).magnitude;
            Assert.InRange(d, 26f, 38.01f);
            Assert.True(Roads.SameBank(p, tc) && !Roads.NearRiver(p, 4f) && Roads.Dist(new Vector2(p.x, p.z)) >= 5f, "stone at " + p);
            Assert.True(NavMesh.SamplePosition(p, out _, 1.5f, NavMesh.AllAreas), "stone off the walkable ground at " + p);
            Assert.True(s.amount > 0f && !s.depleted);
            Assert.All(stones.Where(o => o != s), o => Assert.True(MendTown.Flat(o.transform.position - p).magnitude >= 6f));
        }
        // The villagers find them to quarry, and the next start finds enough.
        Assert.Contains(g.NearestNode(tc, Res.Stone, 40f), stones);
        StoneFinder.Ensure();
        Assert.Equal(0, StoneFinder.Placed);
        GameHost.NoExceptions();
    }

    [Fact]
    public void Deposit_ShowsAFloatText_ThatGoesAfterItsTime()
    {
        var g = GameHost.FreePlay();
        var tc = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter).transform.position;
        var tree = g.NearestNode(tc, Res.Wood);
        var v = g.units.First(u => u.kind == UnitKind.Villager && u.team == Team.Player);
        v.WarpTo(tree.transform.position + (tc - tree.transform.position).normalized * 2.5f);
        v.CmdGather(tree);
        float wood0 = g.res[Res.Wood];
        GameHost.Until(() => g.res[Res.Wood] > wood0, 60f, "wood delivered");
        var text = "+" + Mathf.RoundToInt(g.res[Res.Wood] - wood0) + " Wood";
        var ft = Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None).SingleOrDefault(t => t.name == "FloatText");
        Assert.NotNull(ft);
        Assert.Equal(text, ft.text);
        Assert.True(MendTown.Flat(ft.transform.position - v.transform.position).magnitude < 1f);
        GameHost.Seconds(1.7f);
        Assert.True(ft == null, "the float text is still there");
    }

    [Fact]
    public void ChimneySmoke_RisesFromAFinishedHouse_NotFromOneBeingBuilt()
    {
        var g = GameHost.FreePlay();
        var done = Town.Put(g, BuildKind.House, new Vector3(-16f, 0f, 14f));
        var site = Town.Put(g, BuildKind.House, new Vector3(-30f, 0f, 4f), complete: false);
        GameHost.Seconds(2f);
        Assert.True(done.smoke.activeInHierarchy);
        Assert.True(done.smoke.GetComponent<ParticleSystem>().particleCount > 0);
        Assert.False(site.smoke.activeInHierarchy);
        site.AddProgress(site.def.buildTime);
        GameHost.Frames(2);
        Assert.True(site.smoke.activeInHierarchy);
    }

    [Fact]
    public void FindFrontier_TakesTheNearestCellBesideExploredGround_OnTheUnitsSide_AwayFromTheRiver()
    {
        GameHost.FreePlay();
        var fog = Fog.I;
        // A patch opened in the fog north-west of town: from the fog above it, the goal is the patch's edge,
        // not the unexplored ground the unit stands on.
        fog.Reveal(new Vector3(-70f, 0f, 60f), 6f);
        var from = Ground(-70f, 76f);
        Assert.True(fog.FindFrontier(from, out var goal, default, 0f));
        Assert.True(MendTown.Flat(goal - new Vector3(-70f, 0f, 67f)).magnitude < 1.5f, "goal " + goal);
        Assert.False(fog.IsExplored(goal));
        Assert.True(fog.IsExplored(goal + Vector3.back * 2f));

        // A patch by the river: the fog 3.5 m east toward the water is nearer, but the goal keeps 6 m off it.
        float r = Roads.RiverX(80f);
        fog.Reveal(new Vector3(r - 20f, 0f, 80f), 7.5f);
        from = Ground(r - 14f, 80f);
        Assert.True(fog.IsExplored(from) && !fog.IsExplored(from + Vector3.right * 3.5f));
        Assert.True(fog.FindFrontier(from, out goal, default, 0f));
        Assert.False(Roads.NearRiver(goal, 6f), "goal by the river " + goal);
        Assert.True(MendTown.Flat(goal - from).magnitude < 8f, "goal " + goal);

        // This bank all open and the far bank open to 14 m past the river line: the far bank's fog is no
        // goal for a unit on this side, and the land counts as explored.
        for (float z = -100f; z <= 100f; z += 2f)
            for (float x = -100f; x < Roads.RiverX(z) + 14f; x += 2f)
                fog.Reveal(new Vector3(x, 0f, z), 1.5f);
        from = Ground(0f, 0f);
        Assert.False(fog.FindFrontier(from, out goal, default, 0f));
        Assert.Equal(from, goal);
        var east = Ground(Roads.RiverX(0f) + 22f, 0f);
        Assert.True(fog.FindFrontier(east, out goal, default, 0f));
        Assert.True(goal.x > Roads.RiverX(goal.z) + 13f, "goal " + goal);
        fog.Reveal(Vector3.zero, 150f);
        Assert.False(fog.FindFrontier(east, out _, default, 0f));
    }

    [Fact]
    public void FindFrontier_SearchesWithinReachOfTheAnchor_SkipsItsSpot_AndWidensWhenNoneIsThere()
    {
        GameHost.FreePlay();
        var fog = Fog.I;
        var a = new Vector3(-70f, 0f, 60f); var b = new Vector3(-40f, 0f, 80f);
        fog.Reveal(a, 6f);
        fog.Reveal(b, 6f);
        var from = Ground(-70f, 70f);
        Assert.True(fog.FindFrontier(from, out var free, default, 0f));
        Assert.True(MendTown.Flat(free - a).magnitude < 9f, "goal " + free);

        // Anchored at the other patch, the search keeps within reach of it.
        Assert.True(fog.FindFrontier(from, out var goal, b, 14f));
        Assert.True(MendTown.Flat(goal - b).magnitude < 9f, "goal " + goal);

        // Anchored on a frontier cell (a stuck explorer's last goal), that spot is skipped.
        var stuck = Ground(-41f, 87f);
        Assert.True(!fog.IsExplored(stuck) && fog.IsExplored(stuck + Vector3.back * 2f));
        Assert.True(fog.FindFrontier(stuck, out goal, stuck, 14f));
        float d = MendTown.Flat(goal - stuck).magnitude;
        Assert.True(d >= 3f && d <= 14f, "goal " + goal);

        // Nothing within reach of the anchor: the whole map is searched.
        Assert.True(fog.FindFrontier(from, out goal, Ground(-90f, -90f), 8f));
        Assert.Equal(free, goal);
    }

    static Vector3 Ground(float x, float z) { var p = new Vector3(x, 0f, z); p.y = Game.GroundY(p); return p; }
}
