using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

/// Builds the build's scenes in code: index 0, the boot scene, and the towns "Speyer1084" and
/// "Worms1060", with the prefabs Game's inspector fields hold. Models are plain primitives in the
/// game's colours.
/// Prefabs are templates under one inactive "Prefabs" object, so they never run themselves;
/// Instantiate gives an active copy.
public static class SceneBuilder
{
    // Ground lies at y 0; the terrain spans ±110 m about the origin (CameraRig, MapHorizon).
    const float Half = 110f, Floor = -4f, Depth = 8f;
    const int HeightRes = 257;
    // Bed of the river and the pond, below the water surface (BoatMotor.WaterHeight, -0.84).
    const float RiverBed = -2.5f, PondBed = -1.5f;

    /// Build index 0: BootLoader loads the town from here.
    public static void Boot() => new GameObject("BootLoader").AddComponent<BootLoader>();

    /// A town: Speyer, or Worms (chapter 2) with the other river and road layout when the scene's
    /// name says so or chapter 2 is on its way.
    public static void Town()
    {
        // Game.Awake settles the layout the same way; the river bed and the ring's gaps need it now.
        Roads.Worms = SceneManager.GetActiveScene().name.Contains("Worms") || Campaign.PendingChapter == Campaign.WormsTown || Campaign.ForceWorms;

        // Created first so its Awake runs before any other; the harness must sit on the same object.
        var g = new GameObject("Game").AddComponent<Game>();
        g.gameObject.AddComponent<AutoShot>();
        g.ringMaterial = Mat(new Color(1f, .84f, .42f, .8f));
        g.ghostMaterial = Mat(new Color(.55f, 1f, .6f, .55f));
        g.arrowMaterial = Mat(new Color(.95f, .85f, .6f));

        var cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.transform.SetPositionAndRotation(new Vector3(0f, 22f, -20f), Quaternion.Euler(46f, 0f, 0f));
        cam.AddComponent<Camera>();
        cam.AddComponent<UniversalAdditionalCameraData>();
        cam.AddComponent<AudioListener>();
        cam.AddComponent<CameraRig>();

        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.shadows = LightShadows.Soft;
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        RenderSettings.sun = sun;

        new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        Ground();
        River();
        var chicken = Prefabs(g);

        // Buildings and nodes come before Bootstrap, so they register in their Start before a
        // campaign begins in Bootstrap.Start.
        Put(g, BuildKind.TownCenter, 0f, 0f);
        Put(g, BuildKind.Tower, -9f, -39f);
        Put(g, BuildKind.Tower, 9f, -39f);
        Ring(g);
        // Worms keeps its old shul and mikveh.
        if (Roads.Worms) { Put(g, BuildKind.Synagogue, -2f, 30f); Put(g, BuildKind.Mikveh, 14f, -14f); }
        Nodes(g);

        // The river landing comes ashore on the town's bank: its default point lies in the water,
        // beyond the 8 m a spawn looks for ground, or on the far bank across the river from the town.
        var raids = new GameObject("RaidDirector").AddComponent<RaidDirector>();
        raids.spawnPoints[3] = new Vector3(Roads.RiverX(95f) - 12f, 0f, 95f);
        new GameObject("TouchController").AddComponent<TouchController>();
        // HUD starts before Bootstrap, whose Start opens the menu or the campaign through it.
        new GameObject("HUD").AddComponent<HUD>();
        new GameObject("Fog").AddComponent<Fog>();
        new GameObject("Bootstrap").AddComponent<Bootstrap>();
        var amb = new GameObject("Ambient").AddComponent<Ambient>();
        amb.villagerPrefab = g.villagerPrefab;
        amb.chickenPrefab = chicken;
        new GameObject("Birds").AddComponent<Birds>().material = Mat(new Color(.2f, .17f, .14f));
    }

    // ---------- ground and water ----------

    /// Flat ground at y 0, the river channel along Roads.RiverX below the water line (the boats'
    /// 11.6 m lane, rising to dry ground just past Roads.RiverHalf) and, in Speyer, the pond.
    static void Ground()
    {
        var data = new TerrainData();
        data.heightmapResolution = HeightRes;
        data.size = new Vector3(2f * Half, Depth, 2f * Half);
        var h = new float[HeightRes, HeightRes];
        float step = 2f * Half / (HeightRes - 1);
        for (int zi = 0; zi < HeightRes; zi++)
            for (int xi = 0; xi < HeightRes; xi++)
            {
                float x = -Half + xi * step, z = -Half + zi * step;
                float y = Mathf.Lerp(RiverBed, 0f, Mathf.InverseLerp(5.8f, 8f, Mathf.Abs(x - Roads.RiverX(z))));
                if (!Roads.Worms) y = Mathf.Min(y, Mathf.Lerp(PondBed, 0f, Mathf.InverseLerp(0f, 1.5f, Roads.PondDist(new Vector2(x, z)))));
                h[zi, xi] = (y - Floor) / Depth;
            }
        data.SetHeights(0, 0, h);
        Terrain.CreateTerrainGameObject(data).transform.position = new Vector3(-Half, Floor, -Half);
    }

    /// The water surface over the river, a ribbon along Roads.RiverX. M01Letter finds it by name
    /// and turns its "_Flow" north.
    static void River()
    {
        const int n = 56;
        var v = new Vector3[2 * (n + 1)];
        var t = new int[6 * n];
        for (int i = 0; i <= n; i++)
        {
            float z = -Half + i * 2f * Half / n, x = Roads.RiverX(z);
            v[2 * i] = new Vector3(x - Roads.RiverHalf, BoatMotor.WaterHeight, z);
            v[2 * i + 1] = new Vector3(x + Roads.RiverHalf, BoatMotor.WaterHeight, z);
            if (i == n) break;
            int a = 2 * i;
            t[6 * i] = a; t[6 * i + 1] = a + 2; t[6 * i + 2] = a + 1;
            t[6 * i + 3] = a + 1; t[6 * i + 4] = a + 2; t[6 * i + 5] = a + 3;
        }
        var mesh = new Mesh { name = "River" };
        mesh.vertices = v;
        mesh.triangles = t;
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var go = new GameObject("River");
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var m = Mat(new Color(.24f, .36f, .42f));
        m.SetVector("_Flow", new Vector4(0f, 1f, 0.1f, 0.15f));
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
    }

    // ---------- prefabs ----------

    /// Game's prefab fields and its parallel buildKinds/buildPrefabs lists. ShochetHouse, BeisDin
    /// and BeisMedrash are left to Game's own fallbacks (House, StoneHouse). Returns Ambient's
    /// chicken.
    static GameObject Prefabs(Game g)
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var p = holder.transform;
        Material cloth = Mat(new Color(.45f, .36f, .26f)), dark = Mat(new Color(.2f, .18f, .2f)),
            red = Mat(new Color(.5f, .16f, .12f)), wood = Mat(new Color(.42f, .3f, .18f)),
            stone = Mat(new Color(.62f, .6f, .55f)), plaster = Mat(new Color(.86f, .8f, .68f)),
            roof = Mat(new Color(.55f, .25f, .18f)), iron = Mat(new Color(.35f, .35f, .38f));

        var vil = Person(p, "Villager", cloth);
        vil.axe = Tool(vil, "axe", iron); vil.pickaxe = Tool(vil, "pickaxe", iron);
        vil.hoe = Tool(vil, "hoe", iron); vil.hammer = Tool(vil, "hammer", iron);
        g.villagerPrefab = vil.gameObject;
        var raider = Person(p, "Raider", red);
        raider.club = Tool(raider, "club", wood);
        g.raiderPrefab = raider.gameObject;
        g.shochetPrefab = Person(p, "Shochet", dark, true).gameObject;
        g.rovPrefab = Person(p, "Rov", dark, true).gameObject;
        g.dayanPrefab = Person(p, "Dayan", dark, true).gameObject;

        // The scout rides: the horse and the rider each have an Animator, and UnitAnim keeps the
        // rider's hips on the saddle.
        var scout = Empty("Scout", p, Vector3.zero).gameObject;
        scout.AddComponent<Unit>();
        var horse = Empty("Horse", scout.transform, Vector3.zero);
        Part(PrimitiveType.Cube, horse, new Vector3(0f, 1.1f, 0f), new Vector3(.6f, .8f, 1.8f), wood);
        var ua = scout.AddComponent<UnitAnim>();
        ua.horse = horse.gameObject.AddComponent<Animator>();
        ua.saddle = Empty("Saddle", horse, new Vector3(0f, 1.5f, 0f));
        ua.rider = Empty("Rider", scout.transform, new Vector3(0f, .6f, 0f));
        ua.body = Figure(ua.rider, cloth);
        ua.riderHips = ua.body.transform.Find("Hips");
        g.scoutPrefab = scout;

        // The boat runs on BoatMotor over the water, never on the NavMesh.
        var boat = Empty("FishingBoat", p, Vector3.zero).gameObject;
        boat.AddComponent<Unit>();
        boat.GetComponent<NavMeshAgent>().enabled = false;
        Part(PrimitiveType.Cube, Empty("Model", boat.transform, Vector3.zero), new Vector3(0f, .2f, 0f), new Vector3(1.4f, .5f, 3.6f), wood);
        g.fishingBoatPrefab = boat;

        g.sheepPrefab = AnimalPrefab(p, "Sheep", new Vector3(.6f, .6f, 1f), Mat(new Color(.9f, .88f, .82f)));
        g.cowPrefab = AnimalPrefab(p, "Cow", new Vector3(.9f, 1.1f, 2f), Mat(new Color(.5f, .35f, .24f)));
        var post = Empty("Post", p, Vector3.zero);
        Part(PrimitiveType.Cylinder, post, new Vector3(0f, 1.4f, 0f), new Vector3(.35f, 1.4f, .35f), wood);
        g.postPrefab = post.gameObject;
        g.shoalPrefab = Shoal(p);

        Chimney(BuildingPrefab(g, p, BuildKind.TownCenter, new Vector2(8f, 8f), 6f, stone));
        Chimney(BuildingPrefab(g, p, BuildKind.House, new Vector2(5f, 5f), 3.5f, plaster));
        Chimney(BuildingPrefab(g, p, BuildKind.StoneHouse, new Vector2(5f, 5f), 4f, stone));
        BuildingPrefab(g, p, BuildKind.Granary, new Vector2(5f, 5f), 4f, wood);
        BuildingPrefab(g, p, BuildKind.Mill, new Vector2(5f, 5f), 6f, plaster);
        BuildingPrefab(g, p, BuildKind.Synagogue, new Vector2(10f, 10f), 7f, stone);
        BuildingPrefab(g, p, BuildKind.Tower, new Vector2(4f, 4f), 10f, stone);
        BuildingPrefab(g, p, BuildKind.Market, new Vector2(4f, 4f), 3f, roof);
        BuildingPrefab(g, p, BuildKind.Mikveh, new Vector2(7f, 7f), 3.5f, stone);
        // The pen is open ground for its flock, and the quay stands over the water.
        BuildingPrefab(g, p, BuildKind.Farm, new Vector2(10f, 9f), .4f, wood, false);
        BuildingPrefab(g, p, BuildKind.Dock, new Vector2(6f, 8f), .4f, wood, false);

        // A wall piece is WallTool.SegLen long and stretched along its x.
        BuildingPrefab(g, p, BuildKind.Palisade, new Vector2(WallTool.SegLen, .8f), 3f, wood);

        // The gate: one collider over the whole gateway for taps, two posts, two leaves on hinges,
        // and the door obstacle that Gate switches off while it stands open.
        var gate = BuildingPrefab(g, p, BuildKind.Gate, new Vector2(9.2f, 1f), 0f, wood, false);
        var gm = gate.model;
        var tap = gate.gameObject.AddComponent<BoxCollider>();
        tap.center = new Vector3(0f, 1.75f, 0f); tap.size = new Vector3(9.2f, 3.5f, 1f);
        var gc = gate.gameObject.AddComponent<Gate>();
        gc.hingeL = Empty("HingeL", gm, new Vector3(-4f, 0f, 0f));
        gc.hingeR = Empty("HingeR", gm, new Vector3(4f, 0f, 0f));
        Part(PrimitiveType.Cube, gm, new Vector3(-4.3f, 1.75f, 0f), new Vector3(.6f, 3.5f, .8f), wood);
        Part(PrimitiveType.Cube, gm, new Vector3(4.3f, 1.75f, 0f), new Vector3(.6f, 3.5f, .8f), wood);
        Part(PrimitiveType.Cube, gc.hingeL, new Vector3(2f, 1.5f, 0f), new Vector3(4f, 3f, .2f), wood);
        Part(PrimitiveType.Cube, gc.hingeR, new Vector3(-2f, 1.5f, 0f), new Vector3(4f, 3f, .2f), wood);
        gc.door = Block(Empty("Door", gate.transform, Vector3.zero).gameObject, new Vector3(9.2f, 3f, .8f));
        return AnimalPrefab(p, "Chicken", new Vector3(.3f, .3f, .4f), plaster);
    }

    /// A figure with a Unit (and its NavMeshAgent) and UnitAnim on the root. The offices carry
    /// theirs under a "Model" child, as LodFix expects.
    static UnitAnim Person(Transform holder, string name, Material m, bool model = false)
    {
        var root = Empty(name, holder, Vector3.zero).gameObject;
        root.AddComponent<Unit>();
        var ua = root.AddComponent<UnitAnim>();
        ua.body = Figure(model ? Empty("Model", root.transform, Vector3.zero) : root.transform, m);
        return ua;
    }

    /// "Body": a humanoid Animator over a small bone chain (Hips, legs, Spine, hands) and one
    /// capsule. Props and tools find the bones by the end of their names; DiagCapture reads the
    /// upper legs through the avatar.
    static Animator Figure(Transform parent, Material m)
    {
        var body = Empty("Body", parent, Vector3.zero);
        var hips = Empty("Hips", body, new Vector3(0f, 1f, 0f));
        Empty("LeftUpperLeg", hips, new Vector3(-.12f, -.05f, 0f));
        Empty("RightUpperLeg", hips, new Vector3(.12f, -.05f, 0f));
        var spine = Empty("Spine", hips, new Vector3(0f, .3f, 0f));
        Empty("LeftHand", spine, new Vector3(-.38f, 0f, .1f));
        Empty("RightHand", spine, new Vector3(.38f, 0f, .1f));
        Part(PrimitiveType.Capsule, body, new Vector3(0f, .9f, 0f), new Vector3(.6f, .9f, .6f), m);
        var an = body.gameObject.AddComponent<Animator>();
        var bones = new[] { "Hips", "LeftUpperLeg", "RightUpperLeg", "Spine", "LeftHand", "RightHand" };
        var human = new HumanBone[bones.Length];
        for (int i = 0; i < bones.Length; i++) human[i] = new HumanBone { boneName = bones[i], humanName = bones[i] };
        an.avatar = AvatarBuilder.BuildHumanAvatar(body.gameObject, new HumanDescription { human = human });
        return an;
    }

    /// A tool in the right hand; UnitAnim shows one at a time.
    static GameObject Tool(UnitAnim ua, string name, Material m)
    {
        var go = Part(PrimitiveType.Cube, ua.body.transform.Find("Hips/Spine/RightHand"), new Vector3(0f, -.2f, .15f), new Vector3(.08f, .6f, .08f), m);
        go.name = name;
        return go;
    }

    /// Sheep, cow and chicken: a body under the root (Chicken bobs its first child); Game adds
    /// Animal and ProceduralBob to the animals.
    static GameObject AnimalPrefab(Transform holder, string name, Vector3 size, Material m)
    {
        var root = Empty(name, holder, Vector3.zero);
        Part(PrimitiveType.Cube, root, new Vector3(0f, size.y * .5f + .2f, 0f), size, m).name = "Body";
        return root.gameObject;
    }

    /// A building prefab: Building on the root, its "Model" (which Building grows while it is
    /// built) with one box whose collider takes taps and blocks placement (none at height 0), and a
    /// carving obstacle.
    static Building BuildingPrefab(Game g, Transform holder, BuildKind k, Vector2 foot, float height, Material m, bool block = true)
    {
        var root = Empty(k.ToString(), holder, Vector3.zero).gameObject;
        var b = root.AddComponent<Building>();
        b.kind = k; b.footprint = foot;
        b.model = Empty("Model", root.transform, Vector3.zero);
        if (height > 0f) Part(PrimitiveType.Cube, b.model, new Vector3(0f, height * .5f, 0f), new Vector3(foot.x, height, foot.y), m, true);
        if (block) Block(root, new Vector3(foot.x, height, foot.y));
        g.buildKinds.Add(k); g.buildPrefabs.Add(root);
        return b;
    }

    /// Chimney smoke on a dwelling's roof: a ParticleSystem rising from a "Smoke" child, kept off the
    /// camera by SmokeGuard; Building shows it while the building stands finished.
    static void Chimney(Building b)
    {
        float top = b.model.GetChild(0).localScale.y;      // the model's one box stands on the ground
        var s = Empty("Smoke", b.transform, new Vector3(b.footprint.x * .25f, top + .4f, b.footprint.y * .25f));
        s.localRotation = Quaternion.Euler(-90f, 0f, 0f);      // particles leave along +Z: up
        var ps = s.gameObject.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startLifetime = 5f; main.startSpeed = .6f; main.startSize = .8f; main.maxParticles = 30;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission;
        em.rateOverTime = 3f;
        s.gameObject.AddComponent<SmokeGuard>();
        b.smoke = s.gameObject;
    }

    static NavMeshObstacle Block(GameObject go, Vector3 size)
    {
        var o = go.AddComponent<NavMeshObstacle>();
        o.shape = NavMeshObstacleShape.Box;
        o.center = new Vector3(0f, size.y * .5f, 0f);
        o.size = size;
        o.carving = true;
        return o;
    }

    // ---------- the town ----------

    static Building Put(Game g, BuildKind k, float x, float z)
        => Object.Instantiate(g.PrefabFor(k), new Vector3(x, 0f, z), Quaternion.Euler(0f, 180f, 0f)).GetComponent<Building>();

    /// The palisade ring at Roads.TownR, with a gap one piece wide centred where each road crosses
    /// it (WallTool's gaps, which the chapter's wall task closes). Each arc between two gaps is
    /// split evenly into pieces of about WallTool.SegLen.
    static void Ring(Game g)
    {
        var gaps = Roads.RingCrossings().Select(c => Mathf.Atan2(c.p.y, c.p.x)).OrderBy(a => a).ToList();
        float half = WallTool.SegLen * .5f / Roads.TownR;
        for (int k = 0; k < gaps.Count; k++)
        {
            float from = gaps[k] + half, to = (k + 1 < gaps.Count ? gaps[k + 1] : gaps[0] + 2f * Mathf.PI) - half;
            // A road that ends on the ring is listed twice, once per segment: no arc between.
            if (to <= from) continue;
            int n = Mathf.Max(1, Mathf.RoundToInt((to - from) * Roads.TownR / WallTool.SegLen));
            float step = (to - from) / n, chord = 2f * Roads.TownR * Mathf.Sin(step * .5f);
            for (int i = 0; i < n; i++)
            {
                float a = from + (i + .5f) * step;
                // As WallTool lays a piece: its x runs along the line, here the ring's tangent.
                var wall = Object.Instantiate(g.PrefabFor(BuildKind.Palisade),
                    new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Roads.TownR,
                    Quaternion.Euler(0f, -Mathf.Atan2(Mathf.Cos(a), -Mathf.Sin(a)) * Mathf.Rad2Deg, 0f));
                wall.transform.localScale = new Vector3(chord / WallTool.SegLen, 1f, 1f);
            }
        }
    }

    /// Wood in two groves inside the wall, stone to the south-east, two grain fields by the town
    /// center, and shoals on the river, one well north of the landing (V0612 taps it). The strip
    /// outside the east wall that the M01 quiet track follows stays clear.
    static void Nodes(Game g)
    {
        Material bark = Mat(new Color(.35f, .25f, .15f)), leaf = Mat(new Color(.25f, .42f, .2f)),
            rock = Mat(new Color(.55f, .54f, .5f)), grain = Mat(new Color(.85f, .72f, .35f));
        foreach (var t in new[] { new Vector2(-24, -22), new Vector2(-28, -20), new Vector2(-26, -26), new Vector2(-30, -24),
            new Vector2(-22, -28), new Vector2(-32, -20), new Vector2(-28, -30), new Vector2(-16, 30), new Vector2(-20, 28),
            new Vector2(-18, 34), new Vector2(-22, 32), new Vector2(-14, 35), new Vector2(-24, 27) })
        {
            var n = Node("Tree", Res.Wood, t);
            Part(PrimitiveType.Cylinder, n.transform, new Vector3(0f, 1.5f, 0f), new Vector3(.4f, 1.5f, .4f), bark, true);
            Part(PrimitiveType.Sphere, n.transform, new Vector3(0f, 4f, 0f), new Vector3(3f, 3f, 3f), leaf, true);
        }
        foreach (var s in new[] { new Vector2(22, -28), new Vector2(26, -25), new Vector2(25, -31) })
            Part(PrimitiveType.Sphere, Node("Stone", Res.Stone, s).transform, new Vector3(0f, .6f, 0f), new Vector3(2.4f, 1.6f, 2.4f), rock, true);
        foreach (var f in new[] { new Vector2(-18, -12), new Vector2(12, -26) })
        {
            var n = Node("Grain", Res.Grain, f);
            n.radius = 2.5f;
            Part(PrimitiveType.Cube, n.transform, new Vector3(0f, .25f, 0f), new Vector3(5f, .5f, 5f), grain, true);
        }
        foreach (float z in new[] { -40f, 0f, 40f, 78f, 90f })
            Object.Instantiate(g.shoalPrefab, new Vector3(Roads.RiverX(z), BoatMotor.WaterHeight + .08f, z), Quaternion.identity);
    }

    static ResourceNode Node(string name, Res type, Vector2 at)
    {
        var n = new GameObject(name).AddComponent<ResourceNode>();
        n.type = type;
        n.transform.position = new Vector3(at.x, 0f, at.y);
        return n;
    }

    /// A fishing shoal: a node that refills, a collider for taps, and the ripple rings
    /// ShoalRipples animates.
    static GameObject Shoal(Transform parent)
    {
        var go = Empty("Shoal", parent, Vector3.zero).gameObject;
        var n = go.AddComponent<ResourceNode>();
        n.type = Res.Grain; n.isShoal = true; n.radius = 1.5f;
        go.AddComponent<SphereCollider>().radius = 2f;
        go.AddComponent<ShoalRipples>();
        var ripple = Mat(new Color(.8f, .88f, .9f, .2f));
        for (int i = 0; i < 2; i++)
            Part(PrimitiveType.Quad, go.transform, Vector3.zero, Vector3.one, ripple).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        return go;
    }

    // ---------- helpers ----------

    static Material Mat(Color c)
    {
        var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        m.SetColor("_BaseColor", c);
        return m;
    }

    static Transform Empty(string name, Transform parent, Vector3 at)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    /// A primitive under parent. Its collider stays only where taps and placement must hit it.
    static GameObject Part(PrimitiveType type, Transform parent, Vector3 at, Vector3 scale, Material m, bool collider = false)
    {
        var go = GameObject.CreatePrimitive(type);
        if (!collider) Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localScale = scale;
        go.GetComponent<Renderer>().sharedMaterial = m;
        return go;
    }
}
