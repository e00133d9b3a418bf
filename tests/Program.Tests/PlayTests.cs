/*
 * Runs xUnit play tests: each test boots Free Play through GameHost.FreePlay, arranges a town with
 * the static Town helpers, and then drives the game through simulated pointer input and direct
 * calls. GameHost.Frames, Seconds and Until advance the game. Every test ends with
 * GameHost.NoExceptions. Town.InFrame queues an action into the next frame, where the game's own
 * input runs, so taps, drags and tool confirmations go through it. Statics such as Kehillah,
 * Building.Learning, ShamashHire and RaidDirector are shared across the game, and Dispose resets
 * the Shabbos freeze and game speed after each test.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Play in the town (JOBS 2.4–2.8, 2.10, 2.11, 2.16): selecting and commanding, placement, walls
/// and gates, boats, animals, the kehillah, the Shamash and the raids. Each test starts Free Play from the
/// title and drives the game through its own taps and calls.</summary>
public class PlayTests : System.IDisposable
{
    // Statics a test may set that the next boot would inherit.
    public void Dispose() { Shabbos.DebugFreeze = false; GameSpeed.Reset(); }

    // ---------- 2.4 selecting and commanding ----------

    [Fact]
    public void Tap_SelectsOwnUnit_ReplacingTheLast_NeverAnEnemy()
    {
        // Each test boots its own game, so stores, units and buildings start from the Free Play
        // setup.
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        // The tap aims one unit above the villager's root, not at the ground under him.
        Town.TapAt(v[0].transform.position + Vector3.up);
        Assert.Equal(new[] { v[0] }, g.selection);
        Town.TapAt(v[1].transform.position + Vector3.up);
        // A plain tap replaces the selection rather than adding to it, so only the second man
        // remains.
        Assert.Equal(new[] { v[1] }, g.selection);
        // a raider is never taken: with no men selected, the tap on him clears a selected building
        var tc = Town.Tc(g);
        // A building is selected and no men are, so the raider tap's only effect to check is on
        // selectedBuilding.
        g.SelectBuilding(tc);
        // Town.Raider marks him noAttack and reveals the fog around him before the tap.
        var r = Town.Raider(g, new Vector3(-30f, 0f, 20f));
        Town.TapAt(r.transform.position + Vector3.up);
        Assert.Empty(g.selection);
        Assert.Null(g.selectedBuilding);
        GameHost.NoExceptions();
    }

    [Fact]
    public void BoxDrag_SelectsOwnUnitsInside_EmptyBoxClears_TinyBoxIsATap()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        // The raider stands among the villagers so the box below covers him as well.
        var r = Town.Raider(g, new Vector3(0f, 0f, -10f));
        Input2.Look(new Vector3(0f, 0f, -6f));
        // Screen points of every villager and the raider. The box is their bounding rectangle
        // grown by 25 px on each side, so it encloses all of them.
        var pts = v.Select(u => Input2.Screen(u.transform.position + Vector3.up)).Append(Input2.Screen(r.transform.position + Vector3.up)).ToList();
        // BoxCount goes up by one for each drag the controller treats as a box rather than a tap.
        int boxes = Game.BoxCount;
        Town.Drag(new Vector2(pts.Min(p => p.x) - 25f, pts.Min(p => p.y) - 25f), new Vector2(pts.Max(p => p.x) + 25f, pts.Max(p => p.y) + 25f));
        Assert.Equal(boxes + 1, Game.BoxCount);
        // Ids sorts instance IDs, so the order in which units were selected does not matter.
        Assert.Equal(Town.Ids(v), Town.Ids(g.selection));          // the raider in the box is left out

        // A 120 px box around empty ground holds no units, and releasing it clears the selection.
        var empty = Input2.Screen(new Vector3(16f, 0f, -16f));
        Town.Drag(empty - new Vector2(60f, 60f), empty + new Vector2(60f, 60f));
        Assert.Empty(g.selection);

        // a Shift-box under 20 px is a tap: it takes the villager's kind nearby
        var at = Input2.Screen(v[0].transform.position + Vector3.up);
        // The drag covers only about 8.5 px diagonally, under the box threshold, so with Shift it
        // acts as a kind-select tap and picks up every villager but not the scout.
        Town.Drag(at, at + new Vector2(6f, 6f), shift: true);
        Assert.Equal(Town.Ids(v), Town.Ids(g.selection));
        GameHost.NoExceptions();
    }

    [Fact]
    public void LongPress_SelectsTheSameKindWithin30m_AMiddleHoldDoesNothing()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        // One new villager 25 m away, inside the 30 m reach, and one 35 m away, outside it.
        var near = g.SpawnUnit(UnitKind.Villager, v[0].transform.position + new Vector3(0f, 0f, 25f), Team.Player);
        var far = g.SpawnUnit(UnitKind.Villager, v[0].transform.position + new Vector3(35f, 0f, 0f), Team.Player);
        Input2.Look(v[0].transform.position);
        var p = Input2.Screen(v[0].transform.position + Vector3.up);
        // held longer than a tap, shorter than a long press
        Town.Hold(p, 10);
        Assert.Empty(g.selection);
        // LongPressCount counts long presses the controller recognised; fifteen frames must add
        // exactly one.
        int presses = TouchController.LongPressCount;
        Town.Hold(p, 15);
        Assert.Equal(presses + 1, TouchController.LongPressCount);
        // The selection is the starting villagers plus the near one; it is compared by sorted IDs.
        Assert.Equal(Town.Ids(v.Append(near)), Town.Ids(g.selection));   // not the scout, not the far one
        Assert.DoesNotContain(far, g.selection);
        GameHost.NoExceptions();
    }

    [Fact]
    public void TapOnGround_MovesTheSelectionInAGrid_ALoneManToTheSpot()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        // Every villager is selected, so the tap gives a group move order.
        g.Select(v);
        var spot = new Vector3(-12f, 0f, 12f);
        Town.TapAt(spot);
        Assert.All(v, u => Assert.Equal(Unit.State.Move, u.state));
        var d = v.Select(u => Town.Flat(u.MoveDest)).ToList();
        // The group spreads in a grid: every destination lies within 2.75 m of the tap and every
        // pair stays more than 1.89 m apart.
        Assert.All(d, x => Assert.True((x - Town.Flat(spot)).magnitude < 2.75f, "dest " + x));
        for (int i = 0; i < d.Count; i++)
            for (int j = i + 1; j < d.Count; j++) Assert.True((d[i] - d[j]).magnitude > 1.89f, d[i] + " " + d[j]);
        // Until fails with the message if the condition does not hold within 20 s of game time.
        GameHost.Until(() => v.All(u => u.state == Unit.State.Idle), 20f, "the men there");
        // Each man stops within 1 m of his own grid slot.
        Assert.All(v, u => Assert.True((Town.Flat(u.transform.position) - Town.Flat(u.MoveDest)).magnitude < 1f));

        g.Select(new[] { v[0] });
        var spot2 = new Vector3(-20f, 0f, 4f);
        Town.TapAt(spot2);
        // A lone man is sent to the tapped point itself, within 0.3 m, not to a grid slot.
        Assert.True((Town.Flat(v[0].MoveDest) - Town.Flat(spot2)).magnitude < 0.3f, "dest " + v[0].MoveDest);
        GameHost.NoExceptions();
    }

    [Fact]
    public void RightClick_OrdersTheSelectionToThePoint_ARightDragPansWithoutAnOrder()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g)[0];
        g.Select(new[] { v });
        var spot = new Vector3(-20f, 0f, 4f);
        Input2.Look(spot);
        var p = Input2.Screen(spot);
        // A right press and release at the same screen point count as a click and give a move
        // order.
        Town.InFrame(() => TouchController.I.SimulateRightDrag(true, false, p));
        Town.InFrame(() => TouchController.I.SimulateRightDrag(false, true, p));
        Assert.Equal(Unit.State.Move, v.state);
        Assert.True((Town.Flat(v.MoveDest) - Town.Flat(spot)).magnitude < 0.3f, "dest " + v.MoveDest);

        var cam = CameraRig.I.transform.position;
        // Press, move by (150, 60) px and release at (300, 120) px make a right drag; it moves the
        // camera, and the earlier order and selection stay as they were.
        Town.InFrame(() => TouchController.I.SimulateRightDrag(true, false, p));
        Town.InFrame(() => TouchController.I.SimulateRightDrag(false, false, p + new Vector2(150f, 60f)));
        Town.InFrame(() => TouchController.I.SimulateRightDrag(false, true, p + new Vector2(300f, 120f)));
        Assert.True((CameraRig.I.transform.position - cam).magnitude > 1f, "the drag pans");
        Assert.True((Town.Flat(v.MoveDest) - Town.Flat(spot)).magnitude < 0.3f, "dest " + v.MoveDest);
        Assert.Equal(new[] { v }, g.selection);                 // never a box
        GameHost.NoExceptions();
    }

    [Fact]
    public void TapOnEnemy_SelectedMenAttack_NotTheShamash_AndGiveUpBeyond30m()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        var r = Town.Raider(g, new Vector3(-4f, 0f, -13f));
        // The third man is dressed as the Shamash; he stays Idle while the other two attack.
        ShamashHire.Dress(v[2]);
        g.Select(new[] { v[0], v[1], v[2] });
        Town.TapAt(r.transform.position + Vector3.up);
        Assert.Equal(Unit.State.Attack, v[0].state);
        Assert.Equal(Unit.State.Attack, v[1].state);
        Assert.Equal(Unit.State.Idle, v[2].state);
        // Waiting for the raider's hp to drop proves the attackers reached and struck him.
        GameHost.Until(() => r.hp < r.maxHp, 10f, "the raider struck");
        // he gets away: the men do not chase him past 30 m
        r.WarpTo(new Vector3(-4f, 0f, -55f));
        // Three frames are enough for both attackers to drop the order and go Idle.
        GameHost.Frames(3);
        Assert.Equal(Unit.State.Idle, v[0].state);
        Assert.Equal(Unit.State.Idle, v[1].state);
        GameHost.NoExceptions();
    }

    [Fact]
    public void TapOnUnfinishedBuilding_EveryBuilderAddsProgress()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        // The house is placed unfinished so builders have progress to add.
        var house = Town.Put(g, BuildKind.House, new Vector3(-14f, 0f, 10f), complete: false);
        g.Select(new[] { v[0], v[1] });
        Town.TapAt(house.transform.position + Vector3.up);
        Assert.Equal(Unit.State.Build, v[0].state);
        Assert.Equal(Unit.State.Build, v[1].state);
        // Measuring starts only once both builders are working, so walking time is not counted.
        GameHost.Until(() => v[0].IsWorking && v[1].IsWorking, 20f, "both at work");
        float p0 = house.progress;
        GameHost.Seconds(1f);
        // Each working builder adds 1/buildTime per second. With two builders over one second the
        // gain is 2/buildTime; for example, with a 20 s build time that is 0.1.
        Assert.Equal(2f / house.def.buildTime, house.progress - p0, 0.01f);
        GameHost.Until(() => house.complete, 10f, "the house built");
        Assert.Contains("House complete", GameHost.Toasts);
        GameHost.NoExceptions();
    }

    [Fact]
    public void TapOnShelter_SendsAsManyAsFit_FullRefuses_GoodsLandAndMenHeal()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        // The scout and the villagers make six men; the toast shows the tower takes five and turns
        // one away, and the last villager is the one left outside.
        var scout = g.units.First(u => u.team == Team.Player && u.kind == UnitKind.Scout);
        var tower = g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.Tower);
        g.Select(new[] { scout }.Concat(v));
        Town.TapAt(tower.transform.position + Vector3.up * 2f);
        Assert.Contains("5 men to the Watchtower, 1 have no room", GameHost.Toasts);
        // Sending men into a shelter clears the selection.
        Assert.Empty(g.selection);
        GameHost.Until(() => tower.garrison.Count == 5, 30f, "five in the tower");
        Assert.False(v[4].inside);
        // Room is the number of free places left; it reaches 0 when the garrison is full.
        Assert.Equal(0, tower.Room);

        // the sixth man finds the tower full; the Town Center takes him and his load, and he heals there
        var last = v[4];
        g.Select(new[] { last });
        Town.TapAt(tower.transform.position + Vector3.up * 2f);
        Assert.Contains("Watchtower is full", GameHost.Toasts);
        // He is given 6 wood to carry and 20 hp, so the Town Center's unloading and healing can be
        // measured.
        last.carryType = Res.Wood; last.carryAmount = 6f; last.hp = 20f;
        float wood = g.res[Res.Wood];
        var tc = Town.Tc(g);
        g.Select(new[] { last });
        Town.TapAt(tc.transform.position + Vector3.up * 3f);
        Assert.Contains("1 man to the Town Center", GameHost.Toasts);
        GameHost.Until(() => last.inside, 20f, "the man inside");
        // The carried wood is added to the stores when he goes inside.
        Assert.Equal(wood + 6f, g.res[Res.Wood], 0.01f);
        float hp = last.hp;
        GameHost.Seconds(2f);
        // Two seconds inside add 1.6 hp, which is 0.8 hp per second, within 0.05.
        Assert.Equal(hp + 1.6f, last.hp, 0.05f);
        GameHost.NoExceptions();
    }

    [Fact]
    public void TapOnAnimal_WithVillagersTendsTheFlock_WithoutSelectsIt()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        var farm = Town.Put(g, BuildKind.Farm, new Vector3(-16f, 0f, 14f));
        // The cow belongs to the farm's pen; two frames let it settle before the baseline is
        // measured.
        var cow = g.SpawnAnimal(AnimalKind.Cow, farm);
        GameHost.Frames(2);
        float f0 = g.res[Res.Grain];
        GameHost.Seconds(3f);
        // plain is the grain gained in three untended seconds, the base rate for the comparisons
        // below.
        float plain = g.res[Res.Grain] - f0;

        // With no men selected, a tap on the animal selects it.
        Town.TapAt(cow.transform.position + Vector3.up * 0.7f);
        Assert.Same(cow, g.selectedAnimal);
        g.Select(v);
        // With villagers selected, the same tap orders them to tend the flock, and they first move
        // to it.
        Town.TapAt(cow.transform.position + Vector3.up * 0.7f);
        Assert.Contains("Tend the flock", GameHost.Toasts);
        Assert.All(v, u => Assert.Equal(Unit.State.Move, u.state));
        f0 = g.res[Res.Grain];
        GameHost.Seconds(3f);
        // Tending multiplies the gain by 1.33; for example, if plain were 0.9, these three seconds
        // must give about 1.197, within 0.05.
        Assert.Equal(plain * 1.33f, g.res[Res.Grain] - f0, 0.05f);
        // the tending lasts 25 s
        GameHost.Seconds(22.2f);
        f0 = g.res[Res.Grain];
        GameHost.Seconds(3f);
        Assert.Equal(plain, g.res[Res.Grain] - f0, 0.05f);
        GameHost.NoExceptions();
    }

    // ---------- 2.5 placement ----------

    [Fact]
    public void Placement_TapPaysAndStartsTheBuilding_AtTheGhostsYaw_WithTheSelectedBuilders()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        g.Select(new[] { v[0], v[1] });
        float wood = g.res[Res.Wood], silver = g.res[Res.Silver];
        // Placement begins and the ghost turns 90 degrees in the same frame.
        Town.InFrame(() => { g.BeginPlacement(BuildKind.House); g.RotateGhost(90f); });
        GameHost.Frames(3);
        // Showing the ghost costs nothing; the cost is paid only on the confirming tap.
        Assert.Equal(wood, g.res[Res.Wood]);                           // nothing paid for the ghost
        var spot = new Vector3(-14f, 0f, 10f);
        Town.TapAt(spot);
        var house = g.buildings.Single(b => b.kind == BuildKind.House);
        Assert.Equal(wood - 50f, g.res[Res.Wood]);
        // The stores name Silver as Gold in messages. The 30 is paid, but income in the frames
        // between the reads makes the net drop land between 29.8 and 30.
        Assert.InRange(silver - g.res[Res.Silver], 29.8f, 30f);      // 30 Gold, less the trickle
        Assert.False(house.complete);
        Assert.Equal(Town.Flat(spot), Town.Flat(house.transform.position));
        // After the 90-degree turn the finished building has a yaw of 270 degrees.
        Assert.Equal(270f, house.transform.eulerAngles.y, 0.1f);
        // A successful tap ends placement mode.
        Assert.Null(g.placing);
        Assert.Contains("House started", GameHost.Toasts);
        Assert.Equal(Unit.State.Build, v[0].state);
        Assert.Equal(Unit.State.Build, v[1].state);
        GameHost.NoExceptions();
    }

    [Fact]
    public void Ghost_RefusedOnABuildingOrTheMapEdge_FarmAwayFromTheRiver_DockOnTheWestBank()
    {
        var g = GameHost.FreePlay();
        // Rich sets all four stores to 1000, so cost never refuses a placement in this test.
        Town.Rich(g);
        Town.Put(g, BuildKind.House, new Vector3(-14f, 0f, 10f));       // opens the Farm
        int count = g.buildings.Count;

        // over the Town Center: the tap says so and the ghost stays out
        Town.InFrame(() => g.BeginPlacement(BuildKind.House));
        // A tap on the Town Center is refused with a toast, and the ghost stays out.
        Town.TapAt(Town.Tc(g).transform.position);
        Assert.False(g.GhostOk);
        Assert.Equal("Can't build there", GameHost.Toasts.Last());
        // After a refused tap placement stays active, so the next taps still place a House.
        Assert.Equal(BuildKind.House, g.placing);
        // 4 m inside the map edge
        Fog.I.Reveal(new Vector3(-96f, 0f, 30f), 8f);
        // At x = -97 the tap is refused, and at x = -95 it builds, so the edge margin lies between
        // them.
        Town.TapAt(new Vector3(-97f, 0f, 30f));
        Assert.Equal(count, g.buildings.Count);
        Town.TapAt(new Vector3(-95f, 0f, 30f));
        Assert.Equal(count + 1, g.buildings.Count);

        // a Farm keeps 3 m from the river where a House may stand
        var byRiver = new Vector3(Roads.RiverX(60f) - 8.5f, 0f, 60f);
        Fog.I.Reveal(byRiver, 12f);
        Town.InFrame(() => g.BeginPlacement(BuildKind.Farm));
        Town.TapAt(byRiver);
        Assert.False(g.GhostOk);
        // The refused Farm ghost is cancelled before a House is tried on the same spot.
        Town.InFrame(g.CancelPlacement);
        Town.InFrame(() => g.BeginPlacement(BuildKind.House));
        Town.TapAt(byRiver);
        // The House stands where the Farm could not, so the count is two above the start.
        Assert.Equal(count + 2, g.buildings.Count);

        // a Dock snaps to the west bank at its own yaw, whatever the tap and the turn
        Fog.I.Reveal(Roads.Landing, 6f);
        Fog.I.Reveal(new Vector3(50f, 0f, -20f), 14f);
        Town.InFrame(() => g.BeginPlacement(BuildKind.Dock));
        // The 45-degree turn happens outside InFrame, after placement has begun, and the dock
        // ignores it.
        g.RotateGhost(45f);
        // The tap is at x = 44; the dock snaps to the bank wherever the tap falls.
        Town.TapAt(new Vector3(44f, 0f, -20f));
        var dock = g.buildings.Single(b => b.kind == BuildKind.Dock);
        var p = dock.transform.position;
        // The dock always has a yaw of 90 degrees.
        Assert.Equal(90f, dock.transform.eulerAngles.y, 0.1f);
        Assert.Equal(-20f, p.z, 0.1f);
        // The dock sits west of the river line and within 5 m of the river.
        Assert.True(p.x < Roads.RiverX(p.z) && Roads.NearRiver(p, 5f), "dock at " + p);
        // 3.4 m west of the dock is dry ground.
        Assert.False(Roads.InWater(p + Vector3.left * 3.4f), "dock at " + p);
        // The dock's height is tied to the water surface, 0.35 above it.
        Assert.Equal(BoatMotor.WaterHeight + 0.35f, p.y, 0.01f);
        GameHost.NoExceptions();
    }

    [Fact]
    public void BeginPlacement_RefusesLockedKindsBeforeCost_ShortStoresAtStartAndOnTheTap()
    {
        var g = GameHost.FreePlay();
        // All stores are zeroed, so only a refusal given before the cost check can show the lock
        // messages.
        foreach (var r in new[] { Res.Wood, Res.Stone, Res.Grain, Res.Silver }) g.res[r] = 0;
        // Each pair is a locked kind and the exact toast it must give; none may open placement.
        foreach (var (k, why) in new[] {
            (BuildKind.BeisDin, "The kehillah needs a rov first."), (BuildKind.Dock, "Find the Rhine landing first."),
            (BuildKind.Farm, "The kehillah is not ready for this yet."), (BuildKind.ShochetHouse, "The kehillah is not ready for this yet.") })
        {
            Town.InFrame(() => g.BeginPlacement(k));
            Assert.Equal(why, GameHost.Toasts.Last());
            Assert.Null(g.placing);
        }
        Town.InFrame(() => g.BeginPlacement(BuildKind.House));
        // An unlocked kind with empty stores is refused at the start, and the message lists the
        // missing amounts separated by two spaces.
        Assert.Equal("Need 30 Gold  50 Wood", GameHost.Toasts.Last());
        Assert.Null(g.placing);

        // a finished House opens the Farm; stores that fall while the ghost is out end the placement
        Town.Rich(g);
        Town.Put(g, BuildKind.House, new Vector3(-14f, 0f, 10f));
        Town.InFrame(() => g.BeginPlacement(BuildKind.Farm));
        Assert.Equal(BuildKind.Farm, g.placing);
        // Wood drops while the Farm ghost is out; the check on the tap catches it.
        g.res[Res.Wood] = 0;
        // FindBuildSpot gives a spot the farm may use, so the refusal comes from the stores alone.
        Town.TapAt(g.FindBuildSpot(BuildKind.Farm, new Vector3(-24f, 0f, 20f)));
        Assert.Equal("Need 20 Gold  60 Wood  10 Stone", GameHost.Toasts.Last());
        Assert.Null(g.placing);
        Assert.DoesNotContain(g.buildings, b => b.kind == BuildKind.Farm);
        GameHost.NoExceptions();
    }

    // ---------- 2.6 walls and gates ----------

    [Fact]
    public void WallDrag_ConfirmPaysThePlan_PostsAtBothEnds_SkipsTheBlocked_BuilderGoesOnToTheNext()
    {
        var g = GameHost.FreePlay();
        var builder = Town.Villagers(g)[0];
        // A finished House at x = -16 sits on the line from -36 to -12 along z = -8, so one
        // section of the line is blocked.
        g.PlaceBuilding(BuildKind.House, new Vector3(-16f, 0f, -8f), 180f, true);   // in the line's way
        Vector3 a = new Vector3(-36f, 0f, -8f), b = new Vector3(-12f, 0f, -8f);
        // Centring the camera on the middle of the line puts both handles on screen for dragging.
        Input2.Look(new Vector3(-24f, 0f, -8f));
        Town.InFrame(() => WallTool.I.Begin(WallTool.Mode.Wall));
        Town.DragHandle(WallTool.I.A, a);
        Town.DragHandle(WallTool.I.B, b);
        Assert.Equal(Town.Flat(a), Town.Flat(WallTool.I.A));
        Assert.Equal(Town.Flat(b), Town.Flat(WallTool.I.B));
        // The plan summary counts the buildable sections and their wood, and lists the blocked
        // section apart.
        Assert.Equal("2 sections  ·  30W  ·  1 blocked (red, skipped)", WallTool.I.Summary());

        float wood = g.res[Res.Wood];
        // Twenty wood is short of the 30 needed: the confirm is refused and the tool stays open.
        g.res[Res.Wood] = 20;
        Town.InFrame(() => WallTool.I.Confirm());
        Assert.Equal("Need 30 Wood", GameHost.Toasts.Last());
        Assert.True(WallTool.Active);
        g.res[Res.Wood] = wood;
        // The builder is selected before the real confirm so the new sections are given to him.
        g.Select(new[] { builder });
        // New buildings are appended, so the pieces are the ones past this count.
        int before = g.buildings.Count;
        Town.InFrame(() => WallTool.I.Confirm());
        Assert.False(WallTool.Active);
        Assert.Equal(wood - 30f, g.res[Res.Wood]);
        Assert.Equal("Wall started: 2 sections (1 blocked skipped)", GameHost.Toasts.Last());
        var walls = g.buildings.Skip(before).ToList();
        Assert.Equal(2, walls.Count);
        Assert.All(walls, w => Assert.True(w.kind == BuildKind.Palisade && !w.complete));
        // Each piece carries one post in its extras, the first at end A and the second at end B.
        Assert.Equal(Town.Flat(a), Town.Flat(walls[0].extras.Single().transform.position));
        Assert.Equal(Town.Flat(b), Town.Flat(walls[1].extras.Single().transform.position));
        // one builder: the first piece, then on to the next
        GameHost.Until(() => walls.All(w => w.complete), 40f, "both pieces built");
        GameHost.NoExceptions();
    }

    [Fact]
    public void Gate_OnARoadCrossing_AcrossTheRoad_OrInPlaceOfAWallSection()
    {
        var g = GameHost.FreePlay();
        Town.Rich(g);
        // Crossings give a Vector2 point, where y is world z, and a road direction; this picks one
        // with x below -40.
        var cross = Roads.RingCrossings().First(c => c.p.x < -40f);
        var at = new Vector3(cross.p.x, 0f, cross.p.y);
        Town.InFrame(() => WallTool.I.Begin(WallTool.Mode.Gate));
        // A gate far from any wall or road opening is refused on confirm.
        Town.InFrame(() => WallTool.I.SetGateAt(new Vector3(0f, 0f, -20f)));                 // nowhere near a wall or a road ring
        Town.InFrame(() => WallTool.I.Confirm());
        Assert.Equal("Drag the gate onto a wall section or a road opening", GameHost.Toasts.Last());
        // A point 2 m and 1 m off the crossing still counts as on the road; the gate lands within
        // 0.1 m of the crossing.
        Town.InFrame(() => WallTool.I.SetGateAt(at + new Vector3(2f, 0f, 1f)));
        Assert.Equal("Gate 30W 10St  (on the road)", WallTool.I.Summary());
        float wood = g.res[Res.Wood], stone = g.res[Res.Stone];
        Town.InFrame(() => WallTool.I.Confirm());
        var gate = g.buildings.Last();
        Assert.Equal(BuildKind.Gate, gate.kind);
        Assert.False(gate.complete);
        Assert.True((Town.Flat(gate.transform.position) - Town.Flat(at)).magnitude < 0.1f, "gate at " + gate.transform.position);
        var right = gate.transform.right;
        // The dot product of the gate's right axis with the road direction is 0, so the gate's
        // width is perpendicular to the road.
        Assert.Equal(0f, right.x * cross.dir.x + right.z * cross.dir.y, 0.01f);   // its width lies across the road
        Assert.Equal(wood - 30f, g.res[Res.Wood]);
        Assert.Equal(stone - 10f, g.res[Res.Stone]);
        Assert.Equal("Gate started. Send villagers to build it.", GameHost.Toasts.Last());

        // Picks the palisade section nearest (-44, 0, 12).
        var seg = g.buildings.Where(b => b.kind == BuildKind.Palisade)
            .OrderBy(b => (Town.Flat(b.transform.position) - new Vector3(-44f, 0f, 12f)).magnitude).First();
        var segAt = Town.Flat(seg.transform.position);
        Town.InFrame(() => WallTool.I.Begin(WallTool.Mode.Gate));
        // Aimed 1 m off the section's centre, the gate still takes the section's exact place.
        Town.InFrame(() => WallTool.I.SetGateAt(segAt + new Vector3(1f, 0f, 0f)));
        Assert.Equal("Gate 30W 10St  (replaces this wall section)", WallTool.I.Summary());
        Town.InFrame(() => WallTool.I.Confirm());
        // Unity destroys the object at the end of the frame, and a destroyed object then compares
        // equal to null.
        GameHost.Frames(1);
        Assert.True(seg == null, "the section is still standing");
        var gate2 = g.buildings.Last();
        Assert.Equal(BuildKind.Gate, gate2.kind);
        Assert.Equal(segAt, Town.Flat(gate2.transform.position));
        GameHost.NoExceptions();
    }

    [Fact]
    public void GapTracking_GapsOpenFalls_AsAGateAndAWallCloseTheirGaps()
    {
        var g = GameHost.FreePlay();
        // The ring starts with four open gaps; up to 3 s are allowed for them to be counted.
        GameHost.Until(() => WallTool.I.GapsOpen == 4, 3f, "four gaps in the ring");
        var west = Roads.RingCrossings().First(c => c.p.x < -40f);
        Town.InFrame(() => WallTool.I.Begin(WallTool.Mode.Gate));
        Town.InFrame(() => WallTool.I.SetGateAt(new Vector3(west.p.x, 0f, west.p.y)));
        Town.InFrame(() => WallTool.I.Confirm());
        var gate = g.buildings.Last();
        // A second passes so the counters update before they are read.
        GameHost.Seconds(1f);
        Assert.Equal(1, WallTool.I.WallsBuilding);
        Assert.Equal(0, WallTool.I.GatesDone);
        // Adding a full build time of progress finishes the gate outright.
        gate.AddProgress(gate.def.buildTime);
        GameHost.Seconds(1f);
        Assert.Equal(3, WallTool.I.GapsOpen);
        Assert.Equal(0, WallTool.I.WallsBuilding);
        Assert.Equal(1, WallTool.I.GatesDone);
        // a palisade laid across the south road gap shuts the way through it
        g.PlaceBuilding(BuildKind.Palisade, new Vector3(0f, 0f, -46f), 0f, true);
        GameHost.Seconds(1f);
        Assert.Equal(2, WallTool.I.GapsOpen);
        GameHost.NoExceptions();
    }

    // ---------- 2.7 boats ----------

    [Fact]
    public void Boat_FishesAShoal_KeepsTheCatchWithoutADock_ADockTrainsABoat_AndTakesTheCatch()
    {
        var g = GameHost.FreePlay();
        Town.Rich(g);
        // The shoal whose z is within 1 m of 40.
        var shoal = g.nodes.First(n => n.isShoal && Mathf.Abs(n.transform.position.z - 40f) < 1f);
        // The boat starts 14 m south of the shoal.
        var boat = g.SpawnUnit(UnitKind.FishingBoat, shoal.transform.position + new Vector3(0f, 0f, -14f), Team.Player);
        var motor = boat.GetComponent<BoatMotor>();
        g.Select(new[] { boat });
        Town.TapAt(shoal.transform.position);
        Assert.Equal(BoatMotor.Job.Fish, motor.job);
        float food = g.res[Res.Grain];
        // With no dock the boat fills its hold, goes Idle and asks for a dock. Up to 30 s are
        // allowed.
        GameHost.Until(() => GameHost.Toasts.Contains("Build a dock to land the catch."), 30f, "a full hold");
        // The hold carries 12 catch, within 0.5, and none of it has reached the food stores.
        Assert.Equal(12f, motor.carry, 0.5f);
        Assert.Equal(BoatMotor.Job.Idle, motor.job);
        Assert.Equal(food, g.res[Res.Grain]);

        // SnapDock moves the point to the bank; the dock is placed finished with yaw 90.
        var dock = g.PlaceBuilding(BuildKind.Dock, g.SnapDock(new Vector3(50f, 0f, 12f)), 90f, true);
        // Train returns true when the order is accepted.
        Assert.True(dock.Train(UnitKind.FishingBoat));
        GameHost.Until(() => GameHost.Toasts.Contains("Fishing boat ready"), 13f, "the boat trained");
        // The newest FishingBoat in the unit list is the one just trained.
        var trained = g.units.Last(u => u.kind == UnitKind.FishingBoat);
        Assert.NotSame(boat, trained);
        Assert.True(Roads.InWater(trained.transform.position), "boat at " + trained.transform.position);
        // The trained boat appears in water at water height.
        Assert.Equal(BoatMotor.WaterHeight, trained.transform.position.y, 0.1f);

        // sent to another shoal with its hold full, the first boat lands the catch at the dock
        g.Select(new[] { boat });
        // A second shoal, this one near z = 0.
        Town.TapAt(g.nodes.First(n => n.isShoal && Mathf.Abs(n.transform.position.z) < 1f).transform.position);
        GameHost.Until(() => GameHost.Toasts.Contains("A catch comes in."), 30f, "the catch landed");
        // At least the full hold of 12 is added; other income may add more.
        Assert.True(g.res[Res.Grain] >= food + 12f, "food " + g.res[Res.Grain]);
        GameHost.NoExceptions();
    }

    // ---------- 2.8 animals ----------

    [Fact]
    public void BuyAnimal_RefusesUnfinishedFarmShortStoresAndAFullPen_ArrivesAfterItsWalk_NotToALostFarm()
    {
        var g = GameHost.FreePlay();
        Town.Rich(g);
        var farm = Town.Put(g, BuildKind.Farm, new Vector3(-16f, 0f, 14f), complete: false);
        // An unfinished farm refuses to buy.
        Assert.False(g.BuyAnimal(farm, AnimalKind.Sheep));
        farm.AddProgress(farm.def.buildTime);
        // Ten grain is short of the 25 food the animal costs.
        g.res[Res.Grain] = 10;
        Assert.False(g.BuyAnimal(farm, AnimalKind.Sheep));
        Assert.Equal("Need 20 Gold  25 Food", GameHost.Toasts.Last());
        g.res[Res.Grain] = 1000;

        Assert.True(g.BuyAnimal(farm, AnimalKind.Cow));
        Assert.Equal("A cow is coming from the barn", GameHost.Toasts.Last());
        // At 9.5 s the cow has not yet arrived, and by 10.5 s it has, so its walk ends between the
        // two.
        GameHost.Seconds(9.5f);
        Assert.Equal(0, Animal.InPen(farm));
        GameHost.Seconds(1f);
        Assert.Equal(1, Animal.InPen(farm));
        Assert.Contains("A cow joins the pen", GameHost.Toasts);
        // One cow and seven sheep fill the pen.
        for (int i = 0; i < 7; i++) g.SpawnAnimal(AnimalKind.Sheep, farm);
        float grain = g.res[Res.Grain];
        Assert.False(g.BuyAnimal(farm, AnimalKind.Sheep));
        Assert.Equal("The pen is full", GameHost.Toasts.Last());
        // A refused buy takes nothing from the stores.
        Assert.Equal(grain, g.res[Res.Grain]);

        var farm2 = Town.Put(g, BuildKind.Farm, new Vector3(-30f, 0f, 4f));
        Assert.True(g.BuyAnimal(farm2, AnimalKind.Sheep));
        // 1e5 damage destroys the second farm while its sheep is still on the way.
        farm2.Damage(1e5f);
        GameHost.Seconds(9f);
        Assert.DoesNotContain("A sheep joins the pen", GameHost.Toasts);
        // No animal is left belonging to the lost farm.
        Assert.DoesNotContain(Animal.All, a => a.farm == farm2);
        GameHost.NoExceptions();
    }

    [Fact]
    public void FarmIncome_MilkIsFood_WoolWaitsForAMarket_LambsGiveNothing()
    {
        var g = GameHost.FreePlay();
        // A market is placed first, then destroyed below, so wool held from before is sold and the
        // count starts from zero.
        var market = Town.Put(g, BuildKind.Market, new Vector3(-10f, 0f, 16f));
        var farm = Town.Put(g, BuildKind.Farm, new Vector3(-26f, 0f, 6f));
        g.SpawnAnimal(AnimalKind.Cow, farm);
        g.SpawnAnimal(AnimalKind.Sheep, farm);
        g.SpawnAnimal(AnimalKind.Sheep, farm, adult: false);
        GameHost.Frames(2);                     // any wool held from before goes to the market
        // With the market gone, wool income is held, not paid out.
        market.Damage(1e5f);
        GameHost.Frames(1);
        float food = g.res[Res.Grain], silver = g.res[Res.Silver];
        GameHost.Seconds(5f);
        // Only the cow gives food: 0.28 a second for five seconds is 1.4.
        Assert.Equal(0.28f * 5f, g.res[Res.Grain] - food, 0.05f);          // the cow's milk
        // Silver rises only by the 0.35-per-second trickle, 1.75 over five seconds.
        Assert.Equal(0.35f * 5f, g.res[Res.Silver] - silver, 0.05f);       // the town's trickle only: the wool is held
        silver = g.res[Res.Silver];
        Town.Put(g, BuildKind.Market, new Vector3(-10f, 0f, 16f));
        // A new market pays out the held wool at once, about five seconds' worth from the one
        // adult sheep; the lamb adds nothing.
        Assert.InRange(g.res[Res.Silver] - silver, 0.57f, 0.68f);   // one sheep's five seconds of wool
        GameHost.NoExceptions();
    }

    [Fact]
    public void Breeding_EachPenKeepsItsOwnTimer_ALambIn180sWhereTwoAdultsStand()
    {
        var g = GameHost.FreePlay();
        // The first raid is pushed 1e4 s away so no raiders arrive during the three-minute wait.
        RaidDirector.I.StartIn(1e4f);
        var a = Town.Put(g, BuildKind.Farm, new Vector3(-16f, 0f, 14f));
        var b = Town.Put(g, BuildKind.Farm, new Vector3(-30f, 0f, 4f));
        g.SpawnAnimal(AnimalKind.Sheep, a);
        g.SpawnAnimal(AnimalKind.Sheep, a);
        g.SpawnAnimal(AnimalKind.Sheep, b);                     // one sheep alone breeds nothing
        // At 178 s pen A still has its two sheep; by 182 s a lamb has joined, so the timer ends
        // near 180 s.
        GameHost.Seconds(178f);
        Assert.Equal(2, Animal.InPen(a));
        GameHost.Seconds(4f);
        Assert.Equal(3, Animal.InPen(a));
        // Pen B's single sheep breeds nothing, and its timer does not affect pen A.
        Assert.Equal(1, Animal.InPen(b));
        GameHost.NoExceptions();
    }

    [Fact]
    public void Shochet_RefusesWithoutShochetAnimalOrHouse_OneAtATime_ThenFoodOrGold()
    {
        var g = GameHost.FreePlay();
        Town.Rich(g);
        var farm = Town.Put(g, BuildKind.Farm, new Vector3(-16f, 0f, 14f));
        // The refusals come in order: no shochet, then no animal, then no Shochet's House.
        Assert.Null(g.CallAnimalToShochet());
        Assert.Equal("The kehillah needs a shochet.", GameHost.Toasts.Last());
        g.SpawnUnit(UnitKind.Shochet, new Vector3(-8f, 0f, 8f), Team.Player);
        Assert.Null(g.CallAnimalToShochet());
        Assert.Equal("No animal to bring", GameHost.Toasts.Last());
        var sheep = g.SpawnAnimal(AnimalKind.Sheep, farm);
        g.CallAnimalToShochet();
        Assert.Equal("Build a Shochet's House first.", GameHost.Toasts.Last());
        // A refused call leaves the animal where it is.
        Assert.False(sheep.goingToShochet);

        var house = Town.Put(g, BuildKind.ShochetHouse, farm.transform.position + new Vector3(12f, 0f, 0f));
        Assert.Same(sheep, g.CallAnimalToShochet());
        Assert.True(sheep.goingToShochet);
        // A ShochetWait component stays on the house while an animal is there.
        GameHost.Until(() => house.GetComponent<ShochetWait>() != null, 20f, "the sheep at the shochet's");
        int trust = Kehillah.Trust;
        // The trust, stores and game time are saved before the roll to measure it.
        float food = g.res[Res.Grain], silver = g.res[Res.Silver], t0 = g.gameTime;
        var second = g.SpawnAnimal(AnimalKind.Sheep, farm);
        // While one animal is being handled, a second call is refused.
        g.CallAnimalToShochet();
        Assert.Equal("The shochet is already at work.", GameHost.Toasts.Last());
        Assert.False(second.goingToShochet);

        // the roll: fit gives meat and trust, not fit sells for gold
        GameHost.Until(() => house.GetComponent<ShochetWait>() == null, 8f, "the shochet's work");
        bool fit = GameHost.Toasts.Contains("Fit for our table. A blessing on the kehillah.");
        // Exactly one of the two outcome messages appears.
        Assert.NotEqual(fit, GameHost.Toasts.Any(t => t.StartsWith("It was not fit for our table")));
        if (fit)
        {
            // A fit result gives 40 food and 2 trust, and sets KosherActive.
            Assert.Equal(food + 40f, g.res[Res.Grain], 0.1f);
            Assert.Equal(trust + 2, Kehillah.Trust);
            Assert.True(Kehillah.KosherActive);
        }
        else
        {
            // The trickle of 0.35 a second over the elapsed time is taken out; for example, after
            // 10 s that is 3.5, and what is left is the sale, 24 to 32.
            float gold = g.res[Res.Silver] - silver - 0.35f * (g.gameTime - t0);
            Assert.InRange(gold, 23.9f, 32.1f);
            Assert.Equal(trust, Kehillah.Trust);
            Assert.False(Kehillah.KosherActive);
        }
        GameHost.NoExceptions();
    }

    // ---------- 2.10 the kehillah ----------

    [Fact]
    public void Tier_RisesWhenItsRulesHold_PaysEachRise_FallsWhenOneLapses_AndFloorsTrustAtTier3()
    {
        var g = GameHost.FreePlay();
        Town.Rich(g);
        var house = Town.Put(g, BuildKind.ShochetHouse, new Vector3(-14f, 0f, 10f));
        var shochet = g.SpawnUnit(UnitKind.Shochet, house.transform.position + new Vector3(0f, 0f, -6f), Team.Player);
        Town.Put(g, BuildKind.Farm, new Vector3(-26f, 0f, 6f));
        Town.Spawn(g, 4);                                              // 11 people
        Assert.Equal(0, Kehillah.Tier);
        float food = g.res[Res.Grain];
        // Reaching 12 people, with a shochet, his house and a farm, raises the tier to 1.
        Town.Spawn(g, 1);                                              // 12
        Assert.Equal(1, Kehillah.Tier);
        // Each rise pays 40 food.
        Assert.Equal(food + 40f, g.res[Res.Grain], 0.1f);
        Assert.Contains("A first table. The kehillah has a shochet.", GameHost.Toasts);
        Assert.Equal("with a shochet", Kehillah.BadgeSub);

        // the shochet dies: the tier falls; a new one raises it, and it pays again
        shochet.Damage(1000f);
        GameHost.Frames(1);
        Assert.Equal(0, Kehillah.Tier);
        food = g.res[Res.Grain];
        g.SpawnUnit(UnitKind.Shochet, house.transform.position + new Vector3(0f, 0f, -6f), Team.Player);
        GameHost.Frames(1);
        Assert.Equal(1, Kehillah.Tier);
        // Rising again pays a second time.
        Assert.Equal(food + 40f, g.res[Res.Grain], 0.1f);

        // 18 people, a shul, learning 80 and a rov
        Town.Put(g, BuildKind.Synagogue, new Vector3(-20f, 0f, -14f));
        g.SpawnUnit(UnitKind.Rov, new Vector3(0f, 0f, -8f), Team.Player);
        Town.Spawn(g, 5);
        // Building.Learning is a static; 79 is one short of what tier 2 needs, and 80 reaches it.
        Building.Learning = 79f;
        GameHost.Frames(1);
        Assert.Equal(1, Kehillah.Tier);
        Building.Learning = 80f;
        GameHost.Frames(1);
        Assert.Equal(2, Kehillah.Tier);
        Assert.Contains("A rov stands at the head of the kehillah.", GameHost.Toasts);

        // 24 people, learning 200, a beis din and three dayanim with the rov
        Town.Put(g, BuildKind.BeisDin, new Vector3(18f, 0f, 14f));
        g.SpawnUnit(UnitKind.Dayan, new Vector3(0f, 0f, -8f), Team.Player);
        g.SpawnUnit(UnitKind.Dayan, new Vector3(0f, 0f, -8f), Team.Player);
        // The two dayanim and four more villagers bring the count to 24.
        Town.Spawn(g, 4);
        Building.Learning = 200f;
        GameHost.Frames(1);
        Assert.Equal(3, Kehillah.Tier);
        Assert.Contains("Three dayanim sit. The kehillah has a beis din.", GameHost.Toasts);
        // At tier 3, trust cannot fall below 40.
        Kehillah.AddTrust(-100);
        Assert.Equal(40, Kehillah.Trust);
        GameHost.NoExceptions();
    }

    [Fact]
    public void Trust_LowSlowsTrainingDrainsTheShulsSilverAndWarns_HighSpeedsTraining()
    {
        var g = GameHost.FreePlay();
        Town.Rich(g);
        Town.Put(g, BuildKind.Synagogue, new Vector3(-20f, 0f, -14f));
        var tc = Town.Tc(g);
        // Below tier 3, trust floors at 0.
        Kehillah.AddTrust(-100);
        Assert.Equal(0, Kehillah.Trust);
        float t0 = g.gameTime;
        // SilverRate checks income over five seconds: the 0.35 trickle plus 0.8, less 0.08 at zero
        // trust.
        Town.SilverRate(g, 0.35f + 0.8f - 0.08f);
        // At zero trust a villager takes 7 s × 1.1 = 7.7 s to train.
        Town.TrainTime(g, tc, 7f * 1.1f);
        GameHost.Until(() => GameHost.Toasts.Contains("The kehillah is uneasy. Tend to your people."), 40f, "the warning");
        // The warning comes 45 s after t0; that time includes the five seconds of silver measuring
        // and the training, so the 40 s wait needs less than its full span.
        Assert.InRange(g.gameTime - t0, 45f, 45.2f);

        // Trust stops at 100 however much is added.
        Kehillah.AddTrust(200);
        Assert.Equal(100, Kehillah.Trust);
        Town.SilverRate(g, 0.35f + 0.8f + 0.08f);
        // At full trust, training takes 7 s × 0.9 = 6.3 s.
        Town.TrainTime(g, tc, 7f * 0.9f);
        GameHost.NoExceptions();
    }

    [Fact]
    public void EventCards_StudentWantsStores_ScalesCheckedInFiveSeconds_DisputePutOffComesBackIn25s()
    {
        var g = GameHost.FreePlay();
        var rov = g.SpawnUnit(UnitKind.Rov, new Vector3(0f, 0f, -8f), Team.Player);
        int trust = Kehillah.Trust;
        g.res[Res.Grain] = 10;
        // DebugRuling(2) brings up the "student" card.
        Kehillah.DebugRuling(2);
        Assert.Equal("student", Kehillah.Current.id);
        // Choosing A without 20 food is refused, and the card stays up.
        Kehillah.ChooseA();
        Assert.Equal("Need 20 Food and 20 Gold", GameHost.Toasts.Last());
        Assert.NotNull(Kehillah.Current);
        g.res[Res.Grain] = 100;
        float learning = Building.Learning, silver = g.res[Res.Silver];
        Kehillah.ChooseA();
        Assert.Null(Kehillah.Current);
        // Option A pays 20 food and 20 silver for 25 learning and 6 trust.
        Assert.Equal(learning + 25f, Building.Learning, 0.01f);
        Assert.Equal(80f, g.res[Res.Grain]);
        Assert.Equal(silver - 20f, g.res[Res.Silver]);
        Assert.Equal(trust + 6, Kehillah.Trust);
        Kehillah.DebugRuling(2);
        // Option B on the same card takes 3 trust back from the new level, leaving trust 3 above
        // the start.
        Kehillah.ChooseB();
        Assert.Null(Kehillah.Current);
        Assert.Equal(trust + 3, Kehillah.Trust);

        Kehillah.DebugRuling(1);
        Kehillah.ChooseA();
        Assert.Equal("scales_check", Kehillah.Current.id);
        // Choosing A on ruling 1 sends the rov walking.
        Assert.Equal(Unit.State.Move, rov.state);
        Kehillah.ChooseA();
        // While the check runs, further choices are ignored.
        Kehillah.ChooseB();
        Assert.Equal("scales_check", Kehillah.Current.id);
        // After 5.1 s the check is done and the follow-up card shows.
        GameHost.Seconds(5.1f);
        Assert.Equal("scales_done", Kehillah.Current.id);
        float food = g.res[Res.Grain];
        Kehillah.ChooseA();
        Assert.Null(Kehillah.Current);
        Assert.Equal(food + 15f, g.res[Res.Grain], 0.01f);
        // The follow-up adds 15 food and 4 trust, bringing trust to 7 above the start.
        Assert.Equal(trust + 7, Kehillah.Trust);

        Kehillah.DebugOffer(dispute: true);
        // Putting the dispute off costs 2 trust, leaving it 5 above the start.
        Kehillah.ChooseB();
        Assert.Equal(trust + 5, Kehillah.Trust);
        // The questions already counted, so only a new one is measured.
        int questions = GameHost.Toasts.Count(t => t == "A question for the rov.");
        // At 24.5 s no card is up; by 25.5 s the dispute is back and has been announced once more.
        GameHost.Seconds(24.5f);
        Assert.Null(Kehillah.Current);
        GameHost.Seconds(1f);
        Assert.NotNull(Kehillah.Current);
        Assert.Equal(questions + 1, GameHost.Toasts.Count(t => t == "A question for the rov."));
        GameHost.NoExceptions();
    }

    // ---------- 2.11 the Shamash ----------

    [Fact]
    public void ShamashHire_RefusedShortPausedOnShabbosOrFull_OneAtATime_UpkeepEvery30sUnlessNoSilver()
    {
        var g = GameHost.FreePlay();
        Town.Rich(g);
        var shul = Town.Put(g, BuildKind.Synagogue, new Vector3(-20f, 0f, -14f));
        // Clears the hire state left by other tests.
        ShamashHire.ResetForTest();
        // When the real clock reads the rest day, no hire happens and the test ends here.
        if (Shabbos.Active)
        {
            // the real clock's rest day: no hire, whatever else holds
            Assert.Null(ShamashHire.TryHire(shul));
            Assert.False(ShamashHire.HasLiving);
            return;
        }
        // Forty-nine silver is one short of the 50 a hire costs.
        g.res[Res.Silver] = 49;
        Assert.Null(ShamashHire.TryHire(shul));
        g.res[Res.Silver] = 1000;
        // TogglePause pauses the game, and a second call resumes it.
        GameSpeed.TogglePause();
        Assert.Null(ShamashHire.TryHire(shul));
        GameSpeed.TogglePause();
        Shabbos.SetDebug(true);
        Assert.Null(ShamashHire.TryHire(shul));
        Shabbos.SetDebug(false);
        // The villagers spawned fill the population to 10, so a hire has no room until a House is
        // added; the refusal costs no grain.
        Town.Spawn(g, 10 - g.PopUsed);
        Assert.Null(ShamashHire.TryHire(shul));
        Assert.Equal(1000f, g.res[Res.Grain]);
        Town.Put(g, BuildKind.House, new Vector3(-14f, 0f, 10f));

        float grain = g.res[Res.Grain], silver = g.res[Res.Silver];
        var sh = ShamashHire.TryHire(shul);
        Assert.NotNull(sh);
        Assert.True(sh.shamash);
        Assert.Equal(140f, sh.hp);
        Assert.Equal("Shamash", sh.DisplayName);
        // A hire costs 30 food and 50 silver.
        Assert.Equal(grain - 30f, g.res[Res.Grain]);
        Assert.Equal(silver - 50f, g.res[Res.Silver]);
        // Only one Shamash may be hired at a time.
        Assert.Null(ShamashHire.TryHire(shul));

        // No upkeep is taken at 29.9 s, and the first is taken by 30.1 s.
        GameHost.Seconds(29.9f);
        Assert.Equal(0, ShamashHire.UpkeepTaken);
        GameHost.Seconds(0.2f);
        Assert.Equal(1, ShamashHire.UpkeepTaken);
        GameHost.Seconds(29.7f);
        // Silver is emptied just before the 60 s mark, so the second upkeep is skipped and the
        // count stays at 1.
        g.res[Res.Silver] = 0;
        GameHost.Seconds(0.3f);
        Assert.Equal(1, ShamashHire.UpkeepTaken);
        GameHost.NoExceptions();
    }

    // ---------- 2.16 raids ----------

    [Fact]
    public void Raid_FirstWaveAtItsTime_WavesGrowAndLandInTurn_VictoryOnceAllAreBeaten()
    {
        var g = GameHost.FreePlay();
        var rd = RaidDirector.I;
        // The first wave is due in three seconds.
        rd.StartIn(3f);
        GameHost.Seconds(2.5f);
        Assert.Empty(Town.Raiders(g));
        // With 0.5 s left, the countdown shows 0:01.
        Assert.Equal("Raid 1/5 in 0:01", rd.StatusText());
        GameHost.Seconds(1f);
        Assert.Equal(3, Town.Raiders(g).Count);
        // Raiders land within 7 m of the wave's spawn point, the first for wave 1.
        Assert.All(Town.Raiders(g), u => Assert.True((Town.Flat(u.transform.position) - rd.spawnPoints[0]).magnitude < 7f));
        Assert.Contains("Raiders from the fog! (3)", GameHost.Toasts);
        Assert.Equal("Raiders! 3 left", rd.StatusText());

        // the first wave beaten, the next is still to come
        Town.KillRaiders(g);
        GameHost.Frames(2);
        Assert.False(g.gameOver);
        // Once wave 1 is beaten the game goes on, and wave 2 is 1:50 away.
        Assert.Equal("Raid 2/5 in 1:50", rd.StatusText());
        // SpawnNow brings in the next wave at once.
        rd.SpawnNow();
        GameHost.Frames(1);
        Assert.Equal(4, Town.Raiders(g).Count);
        Assert.All(Town.Raiders(g), u => Assert.True((Town.Flat(u.transform.position) - rd.spawnPoints[1]).magnitude < 7f));
        for (int w = 0; w < 3; w++) { rd.SpawnNow(); GameHost.Frames(1); }
        // Waves 2 to 5 have 4, 5, 6 and 7 raiders, one more each time.
        Assert.Equal(4 + 5 + 6 + 7, Town.Raiders(g).Count);
        // A noAttack raider is left out of Town.Raiders, so it is not killed and does not block
        // the victory.
        Town.Raider(g, new Vector3(-40f, 0f, -60f));               // a calm one does not hold the victory
        Town.KillRaiders(g);
        GameHost.Frames(2);
        Assert.True(g.gameOver && g.won);
        Assert.Equal("Speyer holds! The raiders are driven off.", GameHost.Toasts.Last());
        Assert.Equal("Raids over", rd.StatusText());
        GameHost.NoExceptions();
    }

    [Fact]
    public void Defeat_WhenTheTownCenterFalls_TheClockTricklesAndMenStop_TheWallToolCloses()
    {
        var g = GameHost.FreePlay();
        var v = Town.Villagers(g);
        // The wall tool is opened so the defeat can be seen to close it.
        Town.InFrame(() => WallTool.I.Begin(WallTool.Mode.Wall));
        v[0].CmdGather(g.NearestNode(v[0].transform.position, Res.Wood));
        v[1].CmdMove(new Vector3(-30f, 0f, 20f));
        GameHost.Seconds(1f);
        // 1e6 damage destroys the Town Center.
        Town.Tc(g).Damage(1e6f);
        GameHost.Frames(2);
        Assert.True(g.gameOver);
        Assert.False(g.won);
        Assert.Contains("The Town Center has fallen.", GameHost.Toasts);
        Assert.Equal("Defeat", RaidDirector.I.StatusText());
        Assert.False(WallTool.Active);
        float time = g.gameTime, silver = g.res[Res.Silver];
        var states = v.Select(u => u.state).ToList();
        GameHost.Seconds(2f);
        // After the defeat, game time stops, income stops, and unit states stay as they were.
        Assert.Equal(time, g.gameTime);
        Assert.Equal(silver, g.res[Res.Silver]);
        Assert.Equal(states, v.Select(u => u.state));
        // Taps no longer select anything.
        Town.TapAt(v[2].transform.position + Vector3.up);
        Assert.Empty(g.selection);
        GameHost.NoExceptions();
    }
}

/// <summary>What the tests need to set a town up and give input.</summary>
static class Town
{
    /// <summary>
    /// The first player Town Center in the building list.
    /// </summary>
    public static Building Tc(Game g) => g.buildings.First(b => b.team == Team.Player && b.kind == BuildKind.TownCenter);

    public static List<Unit> Villagers(Game g)
        => g.units.Where(u => u.team == Team.Player && u.kind == UnitKind.Villager).ToList();

    public static void Rich(Game g)
    {
        // A thousand of each store, enough for any cost in these tests.
        foreach (var r in new[] { Res.Wood, Res.Stone, Res.Grain, Res.Silver }) g.res[r] = 1000;
    }

    /// <summary>
    /// Sorted instance IDs, so two sets of units compare regardless of order.
    /// </summary>
    public static IEnumerable<int> Ids(IEnumerable<Unit> us) => us.Select(u => u.GetInstanceID()).OrderBy(i => i);
    /// <summary>
    /// Drops the height so positions compare on the ground plane.
    /// </summary>
    public static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    /// <summary>
    /// Living enemies that may attack; noAttack ones are left out.
    /// </summary>
    public static List<Unit> Raiders(Game g) => g.units.Where(u => u.team == Team.Enemy && !u.dead && !u.noAttack).ToList();
    /// <summary>
    /// 1e4 damage each is enough to kill them.
    /// </summary>
    public static void KillRaiders(Game g) { foreach (var u in Raiders(g)) u.Damage(1e4f); }

    /// <summary>More villagers by the Town Center, one frame later.</summary>
    public static void Spawn(Game g, int n)
    {
        // Men go in a row along z = -8, 2 m apart at x = -6 to 4; the seventh goes back to -6, on
        // top of the first.
        for (int i = 0; i < n; i++) g.SpawnUnit(UnitKind.Villager, new Vector3(-6f + i % 6 * 2f, 0f, -8f), Team.Player);
        // One frame lets the new units register before the caller counts them.
        GameHost.Frames(1);
    }

    /// <summary>Silver over five seconds comes in at the given rate a second.</summary>
    public static void SilverRate(Game g, float perSecond)
    {
        float s0 = g.res[Res.Silver];
        GameHost.Seconds(5f);
        // Compares the five-second gain to the rate times five, within 0.05.
        Assert.Equal(perSecond * 5f, g.res[Res.Silver] - s0, 0.05f);
    }

    /// <summary>A villager ordered at the building comes out after the given seconds.</summary>
    public static void TrainTime(Game g, Building at, float seconds)
    {
        // A unit count greater than n marks the moment the trained villager appears.
        int n = g.units.Count;
        float t0 = g.gameTime;
        Assert.True(at.Train(UnitKind.Villager));
        GameHost.Until(() => g.units.Count > n, seconds + 1f, "the villager trained");
        // The training time must match within 0.05 s; the wait allows one second more than that.
        Assert.InRange(g.gameTime - t0, seconds - 0.05f, seconds + 0.05f);
    }

    /// <summary>A raider that stands still (noAttack), so it keeps its place while a test taps.</summary>
    public static Unit Raider(Game g, Vector3 at)
    {
        var r = g.SpawnUnit(UnitKind.Raider, at, Team.Enemy);
        r.noAttack = true;
        // The ground around the raider is revealed, and one frame passes so he can be tapped at
        // once.
        Fog.I.Reveal(at, 8f);
        GameHost.Frames(1);
        return r;
    }

    /// <summary>A player building on a free spot found from the seed.</summary>
    public static Building Put(Game g, BuildKind k, Vector3 seed, bool complete = true)
    {
        // FindBuildSpot turns the seed into a free spot; the building gets a fixed yaw of 180.
        var b = g.PlaceBuilding(k, g.FindBuildSpot(k, seed), 180f, complete);
        GameHost.Frames(1);
        return b;
    }

    /// <summary>Runs the action inside the next frame, where the game's own input and buttons run: what it
    /// destroys goes at the end of that frame, as in the engine.</summary>
    public static void InFrame(System.Action a)
    {
        // The coroutine yields once, so the action runs during the next frame, and Frames(1)
        // advances to that frame.
        Game.I.StartCoroutine(Next(a));
        GameHost.Frames(1);
    }
    static System.Collections.IEnumerator Next(System.Action a) { yield return null; a(); }

    /// <summary>
    /// Each pointer event takes its own frame through InFrame.
    /// </summary>
    static void Pointer(bool began, bool ended, Vector2 p) => InFrame(() => TouchController.I.SimulatePointer(began, ended, p));

    /// <summary>Centres the camera on the point and taps it.</summary>
    public static void TapAt(Vector3 world)
    {
        // The camera is centred before the point is projected, so the screen point is on screen.
        Input2.Look(world);
        var p = Input2.Screen(world);
        Pointer(true, false, p);
        // Press and release at the same point, one frame apart, make a tap.
        Pointer(false, true, p);
    }

    /// <summary>Presses at a screen point, holds for the given frames and lets go.</summary>
    public static void Hold(Vector2 p, int frames)
    {
        Pointer(true, false, p);
        // The release comes the given number of frames after the press, since each Pointer call
        // takes one frame.
        GameHost.Frames(frames - 1);
        Pointer(false, true, p);
    }

    /// <summary>A left-button drag, as the mouse gives it.</summary>
    public static void Drag(Vector2 from, Vector2 to, bool shift = false)
    {
        InFrame(() => TouchController.I.SimulateLeft(true, false, from, shift));
        InFrame(() => TouchController.I.SimulateLeft(false, false, to, shift));
        // Press, move and release take a frame each; the Shift flag goes with every step.
        InFrame(() => TouchController.I.SimulateLeft(false, true, to, shift));
    }

    /// <summary>Drags the wall tool's handle from where it lies to a world point.</summary>
    public static void DragHandle(Vector3 handle, Vector3 to)
    {
        // Both ends are projected to screen space once, before the drag starts.
        var a = Input2.Screen(handle);
        var b = Input2.Screen(to);
        Pointer(true, false, a);
        // The move goes through the halfway point before reaching the target, then the release.
        Pointer(false, false, Vector2.Lerp(a, b, 0.5f));
        Pointer(false, false, b);
        Pointer(false, true, b);
    }
}
