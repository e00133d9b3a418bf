/*
 * Holds the fixed game data tables. Cost is a four-resource amount that adds field by field, reads
 * one resource through a Res value and formats itself for display. UnitDef and BuildDef are plain
 * stat records, filled in by the Units and Builds dictionaries keyed by kind. BuildMenu returns
 * one of two fixed orderings of buildable kinds, chosen by Roads.Worms on every read.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public struct Cost
{
    /// <summary>
    /// Get maps Res values onto these fields. Any value other than Grain, Stone or Wood reads
    /// silver.
    /// </summary>
    public int wood, stone, grain, silver;
    public Cost(int w, int s, int g, int si) { wood = w; stone = s; grain = g; silver = si; }
    /// <summary>
    /// Plain int addition with no clamping, so negative amounts pass through. For example,
    /// (50,0,0,30) + (20,60,0,40) gives (70,60,0,70).
    /// </summary>
    public static Cost operator +(Cost x, Cost y)
        => new Cost(x.wood + y.wood, x.stone + y.stone, x.grain + y.grain, x.silver + y.silver);
    public int Get(Res r) => r switch { Res.Grain => grain, Res.Stone => stone, Res.Wood => wood, _ => silver };
    /// <summary>
    /// Lists silver first, labelled Gold, then wood, stone, and grain labelled Food. Amounts of
    /// zero or below are skipped and the rest are joined with two spaces. House's cost (50,0,0,30)
    /// prints "30 Gold  50 Wood", and an all-zero cost prints an empty string.
    /// </summary>
    public override string ToString()
    {
        var t = new List<string>();
        if (silver > 0) t.Add(silver + " Gold");
        if (wood > 0) t.Add(wood + " Wood");
        if (stone > 0) t.Add(stone + " Stone");
        if (grain > 0) t.Add(grain + " Food");
        return string.Join("  ", t);
    }
    /// <summary>
    /// Keeps the same order as ToString but uses short suffixes and single spaces, so Stone House's
    /// (20,60,0,40) gives "40S 20W 60St".
    /// </summary>
    public string Short()
    {
        var t = new List<string>();
        if (silver > 0) t.Add(silver + "S");
        if (wood > 0) t.Add(wood + "W");
        if (stone > 0) t.Add(stone + "St");
        if (grain > 0) t.Add(grain + "G");
        return string.Join(" ", t);
    }
}

/// <summary>
/// Per-unit stats. Fields an entry leaves unset stay zero, so Raider has an all-zero cost and zero
/// train and pop.
/// </summary>
public class UnitDef
{
    public string name;
    public float hp, speed, dmg, range, cd, los;
    public Cost cost;
    public float train;
    public int pop;
}

/// <summary>
/// Per-building stats. Defence fields stay zero unless set, and of the entries below only Town
/// Center and Tower set dmg, range and cd.
/// </summary>
public class BuildDef
{
    public string name, shortName, desc;
    public float hp, buildTime, los;
    public Cost cost;
    public int pop;                 // population capacity added
    public bool dropAll;            // accepts every resource drop
    /// <summary>
    /// Defaults to an empty array rather than null, so a building that sets no drops still has a
    /// zero-length list.
    /// </summary>
    public Res[] drops = new Res[0];
    /// <summary>
    /// True unless an entry sets it off. Town Center is the only entry that does.
    /// </summary>
    public bool buildable = true;
    public float trickle;           // trickle rate
    public Res trickleRes;          // what it makes
    public float dmg, range, cd;    // defence
}

public static class Defs
{
    /// <summary>
    /// Seven unit kinds. Indexing with a kind not listed here throws KeyNotFoundException, as with
    /// any Dictionary.
    /// </summary>
    public static readonly Dictionary<UnitKind, UnitDef> Units = new Dictionary<UnitKind, UnitDef>
    {
        [UnitKind.Villager] = new UnitDef { name="Villager", hp=50, speed=3.4f, dmg=3f, range=1.6f, cd=1.2f, los=16f,
            cost=new Cost(0,0,20,40), train=7, pop=1 },
        [UnitKind.Scout] = new UnitDef { name="Scout", hp=90, speed=7.5f, dmg=4, range=2.2f, cd=1.0f, los=34f,
                  cost=new Cost(0,0,15,45), train=7, pop=1 },
        [UnitKind.Raider] = new UnitDef { name="Raider", hp=88, speed=3f, dmg=9, range=1.8f, cd=1.1f, los=16f },
        [UnitKind.FishingBoat] = new UnitDef { name="Fishing boat", hp=60, speed=4.2f, dmg=1, range=1.5f, cd=1.6f, los=18f,
                  cost=new Cost(50,0,0,20), train=12, pop=1 },
        [UnitKind.Shochet] = new UnitDef { name="Shochet", hp=70, speed=3.2f, dmg=3, range=1.6f, cd=1.2f, los=16f,
                  cost=new Cost(0,0,30,40), train=10, pop=1 },
        [UnitKind.Rov] = new UnitDef { name="Rov", hp=70, speed=3f, dmg=2, range=1.6f, cd=1.3f, los=16f,
                  cost=new Cost(0,0,50,80), train=12, pop=1 },
        [UnitKind.Dayan] = new UnitDef { name="Dayan", hp=70, speed=3f, dmg=2, range=1.6f, cd=1.3f, los=16f,
                  cost=new Cost(0,0,40,60), train=10, pop=1 },
    };

    /// <summary>
    /// Town Center is the only entry with dropAll. Granary trickles grain, while Mill, Synagogue
    /// and Market trickle silver. Indexing with an unlisted kind throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<BuildKind, BuildDef> Builds = new Dictionary<BuildKind, BuildDef>
    {
        [BuildKind.TownCenter] = new BuildDef { name="Town Center", shortName="Town Ctr",
            desc="Drops every store. Trains villagers and scouts.",
            hp=900, buildTime=40, los=26f, cost=new Cost(180,100,0,200), pop=10, dropAll=true,
            dmg=6f, range=20f, cd=1.4f, buildable=false },
        [BuildKind.House] = new BuildDef { name="House", shortName="House", desc="+5 population.",
            hp=220, buildTime=14, los=12f, cost=new Cost(50,0,0,30), pop=5 },
        [BuildKind.StoneHouse] = new BuildDef { name="Stone House", shortName="Stone Hs", desc="+6 population. Sturdy.",
            hp=400, buildTime=20, los=12f, cost=new Cost(20,60,0,40), pop=6 },
        [BuildKind.Granary] = new BuildDef { name="Granary", shortName="Granary",
            desc="Drop grain here. Slowly makes grain.",
            hp=280, buildTime=15, los=14f, cost=new Cost(40,30,0,30), drops=new[]{Res.Grain}, trickle=0.6f, trickleRes=Res.Grain },
        [BuildKind.Mill] = new BuildDef { name="Mill", shortName="Mill",
            desc="Drop wood and grain. Makes silver.",
            hp=300, buildTime=18, los=14f, cost=new Cost(60,40,0,40), drops=new[]{Res.Wood,Res.Grain}, trickle=0.5f, trickleRes=Res.Silver },
        [BuildKind.Synagogue] = new BuildDef { name="Synagogue", shortName="Shul",
            desc="Heart of the kehillah. Brings silver.",
            hp=620, buildTime=24, los=20f, cost=new Cost(80,80,20,80), trickle=0.8f, trickleRes=Res.Silver },
        [BuildKind.Tower] = new BuildDef { name="Watchtower", shortName="Tower",
            desc="Shoots raiders. Wide sight.",
            hp=420, buildTime=18, los=30f, cost=new Cost(40,80,0,60), dmg=12, range=24f, cd=1.15f },
        [BuildKind.Palisade] = new BuildDef { name="Palisade", shortName="Wall",
            desc="A wooden wall section. Drag to lay a whole wall line.",
            hp=300, buildTime=6, los=10f, cost=new Cost(15,0,0,0) },
        [BuildKind.Gate] = new BuildDef { name="Gate", shortName="Gate",
            desc="Opens for our men, shuts against raiders.",
            hp=520, buildTime=10, los=8f, cost=new Cost(30,10,0,0) },
        [BuildKind.Mikveh] = new BuildDef { name="Mikveh", shortName="Mikveh",
            desc="Mikveh: grows the community. +6 pop, +10 max pop, villagers train 25% faster, a new family joins every 60 s.",
            hp=520, buildTime=22, los=14f, cost=new Cost(40,90,0,40), pop=6 },
        [BuildKind.Market] = new BuildDef { name="Market", shortName="Market",
            desc="Drop all stores. Makes silver.",
            hp=200, buildTime=12, los=12f, cost=new Cost(40,0,0,20), drops=new[]{Res.Wood,Res.Stone,Res.Grain}, trickle=0.6f, trickleRes=Res.Silver },
        [BuildKind.BeisMedrash] = new BuildDef { name="Beis Medrash", shortName="Beis Med.",
            desc="House of learning. A minyan of 10 can learn here. Enlarging adds five seats.",
            hp=560, buildTime=22, los=16f, cost=new Cost(70,70,0,60) },
        [BuildKind.Dock] = new BuildDef { name="Dock", shortName="Dock",
            desc="On the Rhine bank. Drops Food. Trains a fishing boat.",
            hp=360, buildTime=18, los=16f, cost=new Cost(70,20,0,40), drops=new[]{Res.Grain} },
        [BuildKind.Farm] = new BuildDef { name="Farm", shortName="Farm",
            desc="A pen for sheep and cows. Milk is Food. Wool sells for Gold.",
            hp=320, buildTime=16, los=14f, cost=new Cost(60,10,0,20), drops=new[]{Res.Grain} },
        [BuildKind.ShochetHouse] = new BuildDef { name="Shochet's House", shortName="Shochet",
            desc="Appoint a shochet. Bring an animal for a kosher table.",
            hp=300, buildTime=16, los=14f, cost=new Cost(40,30,0,40) },
        [BuildKind.BeisDin] = new BuildDef { name="Beis Din", shortName="Beis Din",
            desc="A chamber of three dayanim. Shelters 6.",
            hp=480, buildTime=22, los=16f, cost=new Cost(70,70,20,80) },
    };

    /// <summary>
    /// Fourteen kinds in menu order, leaving out Town Center and Beis Medrash.
    /// </summary>
    static readonly BuildKind[] MenuSpeyer = { BuildKind.House, BuildKind.Farm, BuildKind.Mikveh, BuildKind.Granary,
        BuildKind.Mill, BuildKind.ShochetHouse, BuildKind.Tower, BuildKind.StoneHouse, BuildKind.Market,
        BuildKind.Palisade, BuildKind.Gate, BuildKind.Synagogue, BuildKind.Dock, BuildKind.BeisDin };

    /// <summary>
    /// Also fourteen kinds in a different order, leaving out Town Center and Synagogue instead.
    /// </summary>
    static readonly BuildKind[] MenuWorms = { BuildKind.House, BuildKind.Farm, BuildKind.ShochetHouse, BuildKind.BeisMedrash,
        BuildKind.BeisDin, BuildKind.StoneHouse, BuildKind.Granary, BuildKind.Mill,
        BuildKind.Tower, BuildKind.Market, BuildKind.Palisade, BuildKind.Gate, BuildKind.Mikveh, BuildKind.Dock };

    /// <summary>
    /// Returns the shared static array itself, not a copy, so writing into the result changes the
    /// menu for every later read.
    /// </summary>
    public static BuildKind[] BuildMenu => Roads.Worms ? MenuWorms : MenuSpeyer;
}
