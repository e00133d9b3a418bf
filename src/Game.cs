using System.Collections.Generic;
using System.Linq;
using System.Collections;
using UnityEngine;

/// Central RTS state: resources, selection, build mode, victory/defeat.
public class Game : MonoBehaviour
{
    public static Game I;

    [Header("Prefabs (set by SceneBuilder)")]
    public GameObject villagerPrefab;
    [Header("Prefabs (set by SceneBuilder)")]
    public GameObject scoutPrefab;
    [Header("Prefabs (set by SceneBuilder)")]
    public GameObject raiderPrefab;
    [Header("Prefabs (set by SceneBuilder)")]
    public GameObject postPrefab;
    public GameObject fishingBoatPrefab, shochetPrefab, rovPrefab, dayanPrefab, sheepPrefab, cowPrefab, shoalPrefab;
    public Animal selectedAnimal;
    public List<BuildKind> buildKinds = new List<BuildKind>();
    public List<GameObject> buildPrefabs = new List<GameObject>();

    [Header("World")]
    public Vector2 mapMin = new Vector2(-100, -100);
    [Header("World")]
    public Vector2 mapMax = new Vector2(100, 100);
    public LayerMask groundMask = ~0;
    public Material ringMaterial, ghostMaterial, ghostBadMaterial, arrowMaterial, smokeMaterial;
    public Transform raidSpawnRoot;

    public readonly Dictionary<Res, float> res = new Dictionary<Res, float> {
        {Res.Wood, 150}, {Res.Stone, 80}, {Res.Grain, 120}, {Res.Silver, 150}
    };

    public readonly List<Unit> units = new List<Unit>();
    public readonly List<Building> buildings = new List<Building>();
    public readonly List<ResourceNode> nodes = new List<ResourceNode>();
    public readonly List<Unit> selection = new List<Unit>();
    public Building selectedBuilding;

    public bool gameOver, won;
    public float gameTime;

    // build placement
    public BuildKind? placing;
    GameObject ghost;
    bool ghostOk = true;
    readonly List<Material> ghostMats = new List<Material>();
    public Vector2? ghostPointer;
    Vector3 ghostPos;
    Material ghostRingMat;
    bool ghostShownOk = true;
    public float placeYaw = 180f;

    public bool GhostOk => ghostOk;

    public System.Action<string> onToast;
    public System.Action<Building> onBuilt;
    public System.Action<Res, float> onDeposit;
    public System.Action<UnitKind> onTrained;

    void Awake()
    {
        I = this;
        Application.targetFrameRate = 60;
        // a fresh scene must never inherit another mode's clock.
        GameSpeed.Reset();
        // A paused clock (scale 0) stays paused; any other speed goes back to normal.
        if (Time.timeScale > 0f) Time.timeScale = 1f;
        Gate.AllLocked = false;
        // which town this run plays in: the scene name, the pending campaign chapter or a forced switch.
        Roads.Worms = gameObject.scene.name.Contains("Worms") || Campaign.PendingChapter == Campaign.WormsTown || Campaign.ForceWorms;
        Building.Learning = 0f;
        Kehillah.Reset();
        // the beis medrash falls back to an existing mesh until it has its own model.
        EnsureBeisMedrash();
        EnsureV050Prefabs();
        // Worms retires the mikveh hint from the start and clears any such toast.
        if (Roads.Worms) { ClearMikvehHint(true); Kehillah.SeedWorms(); }
    }

    /// Height of the terrain at a world XZ, or the point's own y without a terrain.
    public static float GroundY(Vector3 p)
    {
        Terrain t = Terrain.activeTerrain;
        if (!t) return p.y;
        // SampleHeight is relative to the terrain's origin, so the terrain's own y is added to get
        // world height.
        return t.SampleHeight(p) + t.transform.position.y;
    }

    /// X of the west bank at height z: the first ground above the water line,
    /// searched westward from the river line for up to 19m; 7m west of the
    /// river if none is found.
    public static float WestBankX(float z)
    {
        float river = Roads.RiverX(z);
        // Steps of 0.25m give up to 76 samples. With the river at x=20 and dry ground first found
        // at d=3.5, the result is 16.5.
        for (float d = 0f; d < 19f; d += 0.25f)
            if (GroundY(new Vector3(river - d, 0f, z)) > BoatMotor.WaterHeight + 0.3f)
                return river - d;
        return river - Roads.RiverHalf;
    }

    /// Which city the player is in, for dialogue lines.
    public static string TownName => Roads.Worms ? "Worms" : "Speyer";

    void Update()
    {
        // After game over, the clock, trickle and selection pruning all stop.
        if (gameOver) return;
        gameTime += Time.deltaTime;

        // steady resource trickle from production buildings
        foreach (var b in buildings)
        {
            if (!b.complete || b.team != Team.Player) continue;
            var d = b.def;
            // trickle is per second. 0.5 over 2s adds 1.
            if (d.trickle > 0f) res[d.trickleRes] += d.trickle * Time.deltaTime;
        }
        // slow base trickle of silver
        res[Res.Silver] += 0.35f * Time.deltaTime;
        Kehillah.Tick(Time.deltaTime);
        ShamashHire.Tick(Time.deltaTime);
        Minyan.Tick(Time.deltaTime);
        Animal.FlushWool();

        // placement ghost follows the pointer, raised above any terrain it is over
        if (placing.HasValue)
        {
            UpdateGhost();
        }

        MikvehHint();
        // Dead or destroyed units are dropped so the commands below never reach them.
        selection.RemoveAll(u => u == null || u.dead);
        if (selectedAnimal) { if (selectedAnimal.dead || !selectedAnimal) selectedAnimal = null; }
    }

    /// The mikveh unlock is a suggestion, not a pop-up: if the player can afford
    /// one, say so once. Worms already has one.
    bool mikvehHinted;
    float hintCheck;
    public static bool MikvehHintNow;
    bool v050Checked;

    public void ClearMikvehHint(bool hideToast = true)
    {
        mikvehHinted = true;
        MikvehHintNow = false;
        if (hideToast && HUD.I)
            HUD.I.ClearToastIf(s => s != null && s.IndexOf("Mikveh", System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    void MikvehHint()
    {
        if (Roads.Worms || (Campaign.Active && Campaign.Chapter == Campaign.WormsTown)) { mikvehHinted = true; MikvehHintNow = false; return; }
        // The counter advances only while the hint is unshown, and the checks below run at most
        // once a second.
        if (mikvehHinted || (hintCheck += Time.deltaTime) < 1f) return;
        hintCheck = 0f;
        // No hint during the tutorial or the first 20s of game time; the check simply retries.
        if (Tutorial.Active || gameTime < 20f) return;
        // Owning one, finished or not, retires the hint without a toast.
        if (buildings.Any(b => b.team == Team.Player && b.kind == BuildKind.Mikveh)) { mikvehHinted = true; MikvehHintNow = false; return; }
        if (!CanAfford(Defs.Builds[BuildKind.Mikveh].cost)) return;
        mikvehHinted = true;
        MikvehHintNow = true;
        // The text contains "Mikveh", which ClearMikvehHint matches case-insensitively to withdraw
        // it.
        Toast("New: build a Mikveh (Build > Mikveh). It grows the community.");
    }

    /// <summary>
    /// Living player units plus every queued trainee, so queued slots already count against the
    /// cap.
    /// </summary>
    public int PopUsed => units.Count(u => u.team == Team.Player && !u.dead)
        + buildings.Where(b => b.team == Team.Player).Sum(b => b.queue.Count);
    /// Finished mikvehs the player holds.
    public int Mikvehs => buildings.Count(b => b.team == Team.Player && b.complete && b.kind == BuildKind.Mikveh);
    /// Room from finished housing, capped at 60 plus 10 for each of up to two mikvehs.
    public int PopCap => Mathf.Min(60 + 10 * Mathf.Min(2, Mikvehs),
        buildings.Where(b => b.team == Team.Player && b.complete).Sum(b => b.def.pop));

    /// Training takes a quarter less once a mikveh stands, scaled by the community's trust.
    public float TrainMul => (Mikvehs > 0 ? 0.75f : 1f) * Kehillah.TrainTrustMul;

    public bool CanAfford(Cost c)
    {
        return res[Res.Wood] >= c.wood && res[Res.Stone] >= c.stone &&
               res[Res.Grain] >= c.grain && res[Res.Silver] >= c.silver;
    }

    public void Spend(Cost c)
    {
        // No check here; callers call CanAfford first.
        res[Res.Wood] -= c.wood; res[Res.Stone] -= c.stone;
        res[Res.Grain] -= c.grain; res[Res.Silver] -= c.silver;
    }

    public void Refund(Cost c)
    {
        res[Res.Wood] += c.wood; res[Res.Stone] += c.stone;
        res[Res.Grain] += c.grain; res[Res.Silver] += c.silver;
    }

    public void Toast(string s) => onToast?.Invoke(s);

    public Building NearestDrop(Vector3 p, Res r)
    {
        Building best = null; float bd = float.MaxValue;
        foreach (var b in buildings)
        {
            if (b.team != Team.Player || !b.complete || b.dead) continue;
            if (!(b.def.dropAll || System.Array.IndexOf(b.def.drops, r) >= 0)) continue;
            // Squared distances keep the same order as distances. Null when no finished player
            // building accepts the resource.
            float d = (b.transform.position - p).sqrMagnitude;
            if (d < bd) { bd = d; best = b; }
        }
        return best;
    }

    public ResourceNode NearestNode(Vector3 p, Res r, float maxDist = 60f)
    {
        // The cap is squared: 60m gives 3600, and a node exactly at the cap is excluded.
        ResourceNode best = null; float bd = maxDist * maxDist;
        foreach (var n in nodes)
        {
            // Shoals are left to NearestShoal.
            if (n == null || n.depleted || n.isShoal) continue;
            if (n.type != r) continue;
            float d = (n.transform.position - p).sqrMagnitude;
            if (d < bd) { bd = d; best = n; }
        }
        return best;
    }

    public GameObject PrefabFor(BuildKind k)
    {
        // buildKinds and buildPrefabs are parallel lists matched by index. A kind with no prefab
        // at that index gives null.
        int i = buildKinds.IndexOf(k);
        return (i < 0 || i >= buildPrefabs.Count) ? null : buildPrefabs[i];
    }

    /// The beis medrash's own piece goes through the same list as everything else —
    /// and if that ever goes missing, fall back to the stone house or shul mesh
    /// rather than silently getting no building at all.
    public void EnsureBeisMedrash()
    {
        if (PrefabFor(BuildKind.BeisMedrash)) return;
        GameObject fallback = PrefabFor(BuildKind.StoneHouse) ?? PrefabFor(BuildKind.Synagogue);
        if (!fallback) { Debug.LogError("[Game] no mesh for the beis medrash"); return; }
        // Both lists grow together so their indices stay aligned.
        buildKinds.Add(BuildKind.BeisMedrash);
        buildPrefabs.Add(fallback);
        Debug.Log("[Game] Beis Medrash uses " + fallback.name + " mesh");
    }

    public static bool V050Ready
        => I && I.PrefabFor(BuildKind.Farm) && I.PrefabFor(BuildKind.Dock)
        && I.sheepPrefab && I.cowPrefab && I.fishingBoatPrefab;

    public void EnsureV050Prefabs()
    {
        void Alias(BuildKind k, BuildKind from)
        {
            if (PrefabFor(k)) return;
            var f = PrefabFor(from); if (!f) return;
            // Same parallel-list rule as EnsureBeisMedrash.
            buildKinds.Add(k); buildPrefabs.Add(f);
            Debug.LogWarning($"[Game] v050 {k} aliased to {f.name}");
        }
        // Runs once per Game, so later calls from PlaceBuilding cost nothing.
        if (v050Checked) return;
        v050Checked = true;
        // Compatibility net for older scenes: borrow a stand-in mesh for any kind
        // the scene builder did not supply.
        Alias(BuildKind.ShochetHouse, BuildKind.House);
        Alias(BuildKind.BeisDin, BuildKind.StoneHouse);
        Debug.Log($"[Game] v050 prefabs: farm={(PrefabFor(BuildKind.Farm)?PrefabFor(BuildKind.Farm).name:"-")} dock={(PrefabFor(BuildKind.Dock)?PrefabFor(BuildKind.Dock).name:"-")} shochetHouse={(PrefabFor(BuildKind.ShochetHouse)?PrefabFor(BuildKind.ShochetHouse).name:"-")} beisDin={(PrefabFor(BuildKind.BeisDin)?PrefabFor(BuildKind.BeisDin).name:"-")} boat={(fishingBoatPrefab?fishingBoatPrefab.name:"-")} shochet={(shochetPrefab?shochetPrefab.name:"-")} rov={(rovPrefab?rovPrefab.name:"-")} dayan={(dayanPrefab?dayanPrefab.name:"-")} sheep={(sheepPrefab?sheepPrefab.name:"-")} cow={(cowPrefab?cowPrefab.name:"-")} shoal={(shoalPrefab?shoalPrefab.name:"-")} ready={V050Ready}");
    }

    /// Worms opens with a shochet already present, in his own finished house.
    /// Idempotent.
    public void SeedWormsShochet()
    {
        if (buildings.Any(b => b && !b.dead && b.team == Team.Player && b.kind == BuildKind.ShochetHouse)) return;
        var tc = buildings.FirstOrDefault(b => b && b.team == Team.Player && b.kind == BuildKind.TownCenter);
        // The seed is 13m west and 9m north of the town center, or of the world origin if there is
        // none.
        Vector3 seed = (tc ? tc.transform.position : Vector3.zero) + new Vector3(-13f, 0, 9f);
        // keep the house clear of the beis medrash site
        Vector3 spot = FindBuildSpot(BuildKind.ShochetHouse, seed);
        // Flat distance, ignoring height. Within 10m of the site, the search restarts from a seed
        // 10m further west and 4m south.
        if (((spot - Campaign.BeisMedrashSite).WithY(0)).magnitude < 10f)
            spot = FindBuildSpot(BuildKind.ShochetHouse, seed + new Vector3(-10f, 0, -4f));
        var b = PlaceBuilding(BuildKind.ShochetHouse, spot, 160f, true, Team.Player);
        if (!b) return;
        // The previous value is restored rather than cleared, so an outer quiet setting survives.
        bool was = Kehillah.Quiet; Kehillah.Quiet = true;
        // Spawned 2.2m beyond the front edge; footprint.y is the depth, so half of it reaches the
        // edge.
        SpawnUnit(UnitKind.Shochet, b.transform.position + b.transform.forward * (b.footprint.y * 0.5f + 2.2f), Team.Player);
        Kehillah.Quiet = was;
        Debug.Log($"[Game] Worms shochet's house seeded at {spot}");
    }

    public Unit SpawnUnit(UnitKind k, Vector3 pos, Team team)
    {
        GameObject pf = k == UnitKind.Dayan ? dayanPrefab
            : k == UnitKind.Rov ? rovPrefab
            : k == UnitKind.Shochet ? shochetPrefab
            : k == UnitKind.FishingBoat ? fishingBoatPrefab
            : k == UnitKind.Raider ? raiderPrefab
            : k == UnitKind.Scout ? scoutPrefab
            : k == UnitKind.Villager ? villagerPrefab : null;
        // Kinds with no branch above get no prefab, so null is returned with an error.
        if (pf == null) { Debug.LogError("[Game] no prefab for " + k); return null; }
        // Boats are put on the water. Others snap to the navmesh within 8m, or else keep the given
        // position.
        if (k == UnitKind.FishingBoat) pos = BoatMotor.SnapWater(pos);
        else if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 8f, UnityEngine.AI.NavMesh.AllAreas)) pos = hit.position;
        var go = Instantiate(pf, pos,
            Quaternion.Euler(0, k == UnitKind.FishingBoat ? 90f : UnityEngine.Random.Range(0f, 360f), 0));
        var u = go.GetComponent<Unit>();
        u.kind = k; u.team = team;
        u.Init();
        // Only the three offices notify the community, seeded ones included.
        if (k == UnitKind.Shochet || k == UnitKind.Rov || k == UnitKind.Dayan) Kehillah.OnOfficeAppointed(k);
        return u;
    }

    public Building PlaceBuilding(BuildKind k, Vector3 pos, float yaw, bool complete, Team team = Team.Player)
    {
        // belt and braces: a stale scene must not silently lose a building —
        // fall back to a stand-in mesh and say so.
        if (k == BuildKind.BeisMedrash) EnsureBeisMedrash();
        if (k == BuildKind.ShochetHouse || k == BuildKind.BeisDin) EnsureV050Prefabs();
        var pf = PrefabFor(k);
        // Null without a prefab; callers check the result.
        if (pf == null) return null;
        var go = Instantiate(pf, pos, Quaternion.Euler(0, yaw, 0));
        var b = go.GetComponent<Building>();
        b.kind = k; b.team = team;
        b.Init(complete);
        return b;
    }

    public void ClearSelection()
    {
        foreach (var u in selection) if (u) u.SetSelected(false);
        selection.Clear();
        if (selectedBuilding) selectedBuilding.SetSelected(false);
        selectedBuilding = null;
        if (selectedAnimal) selectedAnimal.SetSelected(false);
        selectedAnimal = null;
    }

    public void Select(IEnumerable<Unit> us, bool add = false)
    {
        if (!add) ClearSelection();
        foreach (var u in us)
        {
            // Units inside, scholars and non-player units are never selected; duplicates are
            // skipped when adding.
            if (!u || u.dead || u.inside || u.scholar || u.team != Team.Player) continue;
            if (selection.Contains(u)) continue;
            selection.Add(u);
            u.SetSelected(true);
        }
        // The bark plays only when the selection is replaced, not added to.
        if (!add && selection.Count > 0) AudioManager.Bark(selection[0], "select");
    }

    public void SelectBuilding(Building b)
    {
        ClearSelection();
        selectedBuilding = b;
        b.SetSelected(true);
        if (b && b.team == Team.Player && b.kind == BuildKind.Tower) AudioManager.BarkPrefix("bark_watchtower_");
    }

    public void SelectAnimal(Animal a)
    {
        ClearSelection();
        selectedAnimal = a;
        a.SetSelected(true);
    }

    public Animal SpawnAnimal(AnimalKind k, Building farm, bool adult = true)
    {
        if (!farm) { Debug.LogError("[Game] no farm for " + k); return null; }
        var spot = farm.PenPoint();
        // A pen point in the river or within 2m of it falls back to 2m in front of the farm.
        if (Roads.InWater(spot) || Roads.NearRiver(spot, 2f))
            spot = farm.transform.position + farm.transform.forward * (farm.footprint.y * 0.5f + 2f);
        return SpawnAnimalAt(k, farm, spot, adult);
    }

    public Animal SpawnAnimalAt(AnimalKind k, Building farm, Vector3 pos, bool adult = true)
    {
        var pf = k == AnimalKind.Sheep ? sheepPrefab : cowPrefab;
        if (!pf) { Debug.LogError("[Game] no animal prefab for " + k); return null; }
        pos.y = GroundY(pos);
        var go = Instantiate(pf, pos, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
        // The Animal component is added if the prefab lacks one. Unity's bool test, not ??, sees
        // the editor's stand-in for a missing component.
        var a = go.GetComponent<Animal>(); if (!a) a = go.AddComponent<Animal>();
        if (!go.GetComponent<ProceduralBob>()) go.AddComponent<ProceduralBob>();
        a.Init(k, farm, adult);
        // Counted after Init, so 1 means this is the pen's first adult.
        if (adult && Animal.InPen(farm) == 1) CodexData.UnlockNew("farm");
        return a;
    }

    public ResourceNode NearestShoal(Vector3 p, float maxDist = 80f)
    {
        ResourceNode best = null; float bd = maxDist * maxDist;
        foreach (var n in nodes)
        {
            if (n == null || n.depleted || !n.isShoal) continue;
            float d = (n.transform.position - p).sqrMagnitude;
            if (d < bd) { bd = d; best = n; }
        }
        return best;
    }

    // Animals bought and still on their way from the barn, per farm.
    readonly Dictionary<Building, int> animalsComing = new Dictionary<Building, int>();

    /// Buying a new sheep or cow for the pen costs grain and silver.
    public bool BuyAnimal(Building farm, AnimalKind k)
    {
        if (!farm || !farm.complete || farm.dead) return false;
        // The cap of 8 counts animals already in the pen and those on their way.
        animalsComing.TryGetValue(farm, out int coming);
        if (Animal.InPen(farm) + coming >= 8) { Toast("The pen is full"); return false; }
        var cost = k == AnimalKind.Sheep ? new Cost(0, 0, 25, 20) : new Cost(0, 0, 40, 40);
        if (!CanAfford(cost)) { Toast($"Need {cost}"); return false; }
        Spend(cost);
        Sfx.Play("coin_trade", 0.9f, 0.3f, 0.06f);
        AudioManager.BarkPrefix("bark_merchant_buy_");
        animalsComing[farm] = coming + 1;
        StartCoroutine(BringAnimal(farm, k));
        Toast((k == AnimalKind.Sheep ? "A sheep" : "A cow") + " is coming from the barn");
        return true;
    }

    IEnumerator BringAnimal(Building farm, AnimalKind k)
    {
        // The wait is 8s for a sheep and 10s for a cow, in scaled time.
        yield return new WaitForSeconds(k == AnimalKind.Sheep ? 8f : 10f);
        animalsComing[farm]--;
        // If the farm is gone by then, no animal arrives.
        if (!farm || farm.dead) yield break;
        SpawnAnimal(k, farm, true);
        Toast((k == AnimalKind.Sheep ? "A sheep" : "A cow") + " joins the pen");
    }

    public Unit Appoint(UnitKind k, Building at)
    {
        if (!at) return null;
        var def = Defs.Units[k];
        // a further shochet is allowed, but the player is told one is enough.
        if (k == UnitKind.Shochet && Kehillah.CountKind(UnitKind.Shochet) >= 1) Toast("One shochet is enough; a second may stand by");
        // Room is checked before cost, so a full town is not charged.
        if (PopUsed >= PopCap) { Toast("Build houses for more room"); return null; }
        if (!CanAfford(def.cost)) { Toast($"Need {def.cost}"); return null; }
        Spend(def.cost);
        var spawn = at.transform.position + at.transform.forward * (at.footprint.y * 0.5f + 2.2f);
        var u = SpawnUnit(k, spawn, Team.Player);
        Toast(def.name + " appointed");
        Sfx.Play("sfx_train", 0.9f, 0.3f, 0.06f);
        return u;
    }

    /// Sheep and cows come to the shochet, not the other way round. Takes
    /// the selected one if there is one, else the adult nearest the shochet
    /// house that is not already on its way.
    public Animal CallAnimalToShochet()
    {
        if (!Kehillah.HasShochet) { Toast("The kehillah needs a shochet."); return null; }
        Animal pick = Animal.All.Where(x => x && !x.dead && !x.goingToShochet && x.adult)
            .OrderBy(x => ((x.transform.position).sqrMagnitude)).FirstOrDefault();
        if (selectedAnimal && !selectedAnimal.dead) pick = selectedAnimal;
        else
        {
            var sh = Kehillah.First(BuildKind.ShochetHouse);
            // The adult nearest the shochet house that is not already walking there.
            if (sh) pick = Animal.All.Where(x => x && !x.dead && !x.goingToShochet && x.adult)
                .OrderBy(x => ((x.transform.position - sh.transform.position)).sqrMagnitude).FirstOrDefault();
        }
        if (!pick) { Toast("No animal to bring"); return null; }
        pick.BringToShochet();
        return pick;
    }

    public static int TapCount, ConfirmCount, BoxCount;

    // ---------- input ----------

    public void OnTap(Vector2 screen)
    {
        // Counted even after game over.
        TapCount++;
        if (gameOver) return;
        var cam = Camera.main;
        var ray = cam.ScreenPointToRay(screen);

        // While placing, a tap moves the ghost to the tap and tries to build there; nothing is
        // selected.
        if (placing.HasValue)
        {
            ghostPointer = screen;
            UpdateGhost();
            ConfirmPlacement();
            return;
        }

        if (WallTool.Active) return;
        var hitUnit = PickUnit(screen, 70f);
        var animal = Animal.Pick(screen, 70f);
        bool hit = Physics.Raycast(ray, out var r, 1000f);
        var node = hit ? r.collider.GetComponentInParent<ResourceNode>() : null;
        var building = hit ? r.collider.GetComponentInParent<Building>() : null;

        // Both are picked within 70px. The animal wins ties, since its screen distance only has to
        // be no greater than the unit's.
        bool animalNearer = animal
            && (hitUnit == null || ((Vector2)Camera.main.WorldToScreenPoint(animal.transform.position) - screen).sqrMagnitude
                <= ((Vector2)Camera.main.WorldToScreenPoint(hitUnit.transform.position) - screen).sqrMagnitude);

        if (animalNearer)
        {
            // With villagers selected, a tapped animal is tended instead of selected.
            bool haveVillagers = selection.Any(u => u.kind == UnitKind.Villager);
            if (haveVillagers)
            {
                foreach (var u in selection) if (u.kind == UnitKind.Villager) u.CmdMove(animal.transform.position);
                animal.Tend(25f);
                Toast("Tend the flock");
                Sfx.AckWork(Res.Grain);
            }
            else { SelectAnimal(animal); Sfx.Play("sfx_select", 0.8f, 0.06f, 0.06f); }
            return;
        }

        if (hitUnit && hitUnit.scholar)
        {
            // A scholar is the player's own escort — not a raider, so the
            // attack branch below must never see one as a target.
            Toast("A student from Troyes. Keep him safe on the road.");
            return;
        }

        if (hitUnit && hitUnit.team == Team.Player)
        {
            Select(new[] { hitUnit });
            Sfx.Play("sfx_select", 0.8f, 0.06f, 0.06f);
            if (hitUnit.kind == UnitKind.Scout) Sfx.Play("sfx_horse", 0.55f, 1.5f, 0.06f);
            return;
        }

        // command the current selection
        if (selection.Count > 0)
        {
            if (hitUnit && hitUnit.team == Team.Enemy)
            {
                foreach (var u in selection) u.CmdAttack(hitUnit);
                Ping(hitUnit.transform.position, Color.red);
                return;
            }
            if (node && !node.depleted)
            {
                bool any = false;
                // Villagers take land nodes only and boats take shoals only; mission boats are
                // left out.
                foreach (var u in selection)
                    if (u.kind == UnitKind.Villager && !node.isShoal) { u.CmdGather(node); any = true; }
                    else if (u.kind == UnitKind.FishingBoat && node.isShoal && !M01Letter.IsMissionBoat(u)) { u.CmdGather(node); any = true; }
                // If no selected unit fits the node, the tap falls through to the checks below.
                if (any)
                {
                    if (node.isShoal) Sfx.AckFish(); else Sfx.AckWork(node.type);
                    Ping(node.transform.position, new Color(1f, .85f, .3f));
                    return;
                }
            }
            if (building && building.team == Team.Player && !building.complete)
            {
                foreach (var u in selection) if (u.kind == UnitKind.Villager) u.CmdBuild(building);
                if (building.kind == BuildKind.Tower) AudioManager.BarkPrefix("bark_watchtower_");
                else Sfx.AckBuild();
                Ping(building.transform.position, new Color(.5f, .9f, 1f));
                return;
            }
            if (building && building.team == Team.Player && building.CanGarrison && !Tutorial.BlocksGarrison)
            {
                // tap walls or a tower with people who can shelter: they go
                // inside, as many as there is room for.
                if (selection.Any(u => u.CanShelter))
                {
                    var group = selection.Where(u => u.CanShelter).ToList();
                    // Room is read once, before anyone is sent. With room 3 and 5 men who can
                    // shelter, 3 go in and the toast reports 2 with no room.
                    int room0 = building.Room, sent = 0;
                    foreach (var u in group) { if (sent >= room0) break; u.CmdGarrison(building); sent++; }
                    if (sent == 0) { Toast($"{building.def.name} is full"); return; }
                    Toast(sent < group.Count
                        ? $"{sent} men to the {building.def.name}, {group.Count - sent} have no room"
                        : $"{sent} {(sent == 1 ? "man" : "men")} to the {building.def.name}");
                    if (building.kind == BuildKind.Tower) AudioManager.BarkPrefix("bark_watchtower_");
                    else Sfx.Ack("move");
                    Ping(building.transform.position, new Color(1f, .82f, .42f));
                    // Those sent inside are dropped from the selection.
                    ClearSelection();
                    return;
                }
            }
            // v050: villagers tapped on one of OUR farms tend its flock.
            if (building && building.team == Team.Player && building.complete && building.kind == BuildKind.Farm)
            {
                bool haveVillagers = selection.Any(u => u.kind == UnitKind.Villager);
                if (haveVillagers)
                {
                    foreach (var a in Animal.All) if (a && a.farm == building) a.Tend(25f);
                    Toast("Tend the flock");
                    Sfx.AckWork(Res.Grain);
                    Ping(building.transform.position, new Color(.7f, 1f, .4f));
                    return;
                }
            }
            // a finished building is selected unless a villager is carrying goods to it.
            if (building && building.team == Team.Player && building.complete
                && selection.All(u => u.kind != UnitKind.Villager || u.carryAmount <= 0))
            {
                SelectBuilding(building);
                return;
            }
            if (hit)
            {
                // a mission boat only goes to its designed water point.
                var moveTarget = r.point;
                if (selection.Any(u => M01Letter.IsMissionBoat(u))) moveTarget = M01Letter.BoatTarget(moveTarget);
                MoveGroup(selection, moveTarget);
                Sfx.Play("sfx_select", 0.6f, 0.06f, 0.06f);
                Sfx.Ack("move");
                Ping(moveTarget, Color.white);
                return;
            }
            // A mission boat still obeys even when the raycast misses.
            if (selection.Any(u => M01Letter.IsMissionBoat(u))
                && (CameraRig.I ? CameraRig.I.GroundAtScreen(screen) : null) is Vector3 g)
            {
                var target = M01Letter.BoatTarget(g);
                MoveGroup(selection, target);
                Sfx.Play("sfx_select", 0.6f, 0.06f, 0.06f);
                Sfx.Ack("move");
                Ping(target, Color.white);
                return;
            }
        }

        // With nothing selected, tapping an own building selects it and anything else clears.
        if (building && building.team == Team.Player) { SelectBuilding(building); return; }
        ClearSelection();
    }

    public void MoveGroup(List<Unit> us, Vector3 p)
    {
        int n = us.Count;
        int i = 0;
        float sp = 1.9f;
        // Columns are the rounded-up square root. With 5 units, cols = 3, x offsets are −1.9, 0
        // and 1.9, and the two rows sit at z −1.9 and 0.
        int cols = Mathf.CeilToInt(Mathf.Sqrt(n));
        foreach (var u in us)
        {
            // grid offset centered on click
            Vector3 off = new Vector3((i % cols - (cols - 1) * .5f) * sp, 0,
                                      (i / cols - (cols - 1) * .5f) * sp);
            if (n == 1) off = Vector3.zero;
            u.CmdMove(p + off);
            i++;
        }
    }

    public Unit PickUnit(Vector2 screen, float maxPx)
    {
        var cam = Camera.main;
        Unit best = null; float bd = maxPx * maxPx;
        // A boat on screen under the cursor wins by its own screen bounds before
        // any point distance is consulted. The boarded mission boat comes first.
        const float boatPx = 120f;
        var miss = M01Letter.I;
        var boat = miss && miss.Boarded && miss.Boat && !miss.Boat.dead ? miss.Boat : null;
        // The boarded mission boat gets a hit radius of at least 140px and wins outright.
        if (boat && boat.HitOnScreen(screen, Mathf.Max(maxPx, 140f))) return boat;
        foreach (var u in units)
        {
            if (u.dead || u.inside || !u.visibleToPlayer) continue;
            // Any boat hit by its screen bounds returns at once, ahead of nearer units and of
            // either team.
            if (u.kind == UnitKind.FishingBoat && u.HitOnScreen(screen, Mathf.Max(maxPx, boatPx))) return u;
            // Distance is measured to the unit's mid-height.
            var wp = cam.WorldToScreenPoint(u.transform.position + Vector3.up * u.height * 0.5f);
            // Points behind the camera are skipped.
            if (wp.z < 0) continue;
            float d = ((Vector2)wp - screen).sqrMagnitude;
            if (d < bd) { bd = d; best = u; }
        }
        return best;
    }

    public void BoxSelect(Rect r)
    {
        BoxCount++;
        var cam = Camera.main;
        // the whole mission boat is a drag target regardless of which corner of
        // its own screen bounds the drag happens to cover — see HitOnScreen
        var miss = M01Letter.I;
        var boat = miss && miss.Boarded && miss.Boat && !miss.Boat.dead ? miss.Boat : null;
        if (boat)
        {
            var wp = cam.WorldToScreenPoint(boat.transform.position + Vector3.up * 0.8f);
            if (wp.z > 0 && r.Contains(wp)) { Select(new[] { boat }); return; }
            if (boat.HitOnScreen(r.center, Mathf.Max(r.width, r.height) * 0.5f + 40f)) { Select(new[] { boat }); return; }
        }
        var picked = new List<Unit>();
        foreach (var u in units)
        {
            if (u.dead || u.inside || u.team != Team.Player) continue;
            // The test point is 0.4 of the unit's height above its feet.
            var wp = cam.WorldToScreenPoint(u.transform.position + Vector3.up * u.height * 0.4f);
            if (wp.z > 0 && r.Contains(wp)) picked.Add(u);
        }
        // An empty box clears the selection.
        if (picked.Count > 0) Select(picked);
        else ClearSelection();
    }

    public void SelectAllIdleVillagers()
    {
        var idle = units.Where(u => u.team == Team.Player && u.kind == UnitKind.Villager
            && !u.dead && !u.hurt && u.state == Unit.State.Idle).ToList();
        if (idle.Count == 0) { Toast("No idle villagers"); return; }
        Select(idle);
        CameraRig.I.FocusOn(idle[0].transform.position);
    }

    public void Ping(Vector3 p, Color c) => Fx.Ping(p, c, ringMaterial);

    // ---------- build placement ----------

    public void BeginPlacement(BuildKind k)
    {
        var def = Defs.Builds[k];
        // The lock is checked before cost, so the player hears the reason first.
        if (!Kehillah.Unlocked(k))
        {
            Toast(k == BuildKind.BeisDin ? "The kehillah needs a rov first."
                : k == BuildKind.Dock ? "Find the Rhine landing first." : "The kehillah is not ready for this yet.");
            return;
        }
        if (!CanAfford(def.cost)) { Toast($"Need {def.cost}"); return; }
        // Any earlier ghost and its material copies are removed first.
        CancelPlacement();
        placing = k;
        ghostPointer = null;
        var pf = PrefabFor(k);
        ghost = MakeGhost(pf, ghostMats);
        placeYaw = 180f;
        float fR = Building.FootRadius(k);
        var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Destroy(ring.GetComponent<Collider>());
        ring.name = "GhostRing";
        ring.transform.SetParent(ghost.transform, false);
        ring.transform.localPosition = Vector3.up * 0.12f;
        ring.transform.localRotation = Quaternion.Euler(90f, 0, 0);
        // The primitive is 1 unit across, so the ring's diameter is 1.9 × the foot radius, its
        // edge at 0.95 of the footprint circle.
        ring.transform.localScale = Vector3.one * fR * 1.9f;
        // A copy, so tinting the ring leaves the shared ring material used by Ping unchanged.
        ghostRingMat = new Material(ringMaterial);
        var rr = ring.GetComponent<Renderer>();
        rr.sharedMaterial = ghostRingMat;
        rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var cam = Camera.main;
        var pos = Vector3.zero;
        // The first spot is the terrain under a point above screen centre, at 55% of the height
        // from the bottom.
        if (Terrain.activeTerrain
            && Terrain.activeTerrain.GetComponent<TerrainCollider>().Raycast(
                cam.ScreenPointToRay(new Vector2(Screen.width * .5f, Screen.height * .55f)),
                out var ghr, 1000f)) pos = ghr.point;
        ghostPos = FindBuildSpot(k, pos);
        ghostShownOk = !ghostOk; // force first material colors
        UpdateGhost();

        if (k == BuildKind.Mikveh)
            Toast("Mikveh: grows the community. Drag to place.");
    }

    static readonly Color GhostGood = new Color(.55f, 1.25f, .6f, .55f);
    static readonly Color GhostBad  = new Color(1.35f, .38f, .3f, .55f);

    public GameObject MakeGhost(GameObject pf, List<Material> mats)
    {
        var go = Instantiate(pf);
        go.name = "Ghost";
        // Colliders, scripts and obstacles are stripped so the preview neither acts nor blocks.
        foreach (var x in go.GetComponentsInChildren<Collider>()) Destroy(x);
        foreach (var x in go.GetComponentsInChildren<MonoBehaviour>()) Destroy(x);
        foreach (var x in go.GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>()) Destroy(x);
        foreach (var x in go.GetComponentsInChildren<ParticleSystem>()) Destroy(x.gameObject);
        // Contact shadows and pit meshes read as a second, offset phantom
        // building during placement. Keep the authored mesh only.
        foreach (var tr in go.GetComponentsInChildren<Transform>(true))
            if (tr && tr.name == "ContactShadow") DestroyImmediate(tr.gameObject);
        foreach (var rr in go.GetComponentsInChildren<Renderer>(true))
            if (rr && rr.name.Contains("_pit")) DestroyImmediate(rr.gameObject);
        // The ghost is one preview: keep LOD0 and drop the renderers of LOD1+
        // so they do not hide the building being placed.
        foreach (var lod in go.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lod.GetLODs();
            for (int i = 1; i < lods.Length; i++)
                foreach (var r in lods[i].renderers)
                    if (r) DestroyImmediate(r.gameObject);
            // The LODGroup goes too, so it no longer switches renderers.
            DestroyImmediate(lod);
        }
        foreach (var r in go.GetComponentsInChildren<Renderer>())
        {
            // Keep the material's own texture and carry the valid/invalid read
            // on a tinted copy of the ghost material.
            var orig = r.sharedMaterials;
            var ms = new Material[orig.Length];
            for (int i = 0; i < ms.Length; i++)
            {
                // One material per slot, each added to mats so CancelPlacement can destroy them.
                ms[i] = new Material(ghostMaterial);
                // Only the _BaseMap texture is carried over; the colour comes from the tint.
                if (orig[i] && orig[i].HasProperty("_BaseMap") && ms[i].HasProperty("_BaseMap"))
                    ms[i].SetTexture("_BaseMap", orig[i].GetTexture("_BaseMap"));
                mats.Add(ms[i]);
            }
            r.sharedMaterials = ms;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        return go;
    }

    public void RotateGhost(float deg)
    {
        // Repeat keeps the yaw in 0 to 360: 350 plus 20 gives 10.
        placeYaw = Mathf.Repeat(placeYaw + deg, 360f);
        if (ghost) UpdateGhost();
    }

    /// Current snapped position of the placement ghost, or null between placements.
    public Vector3? GhostPosition => ghost ? ghost.transform.position : (Vector3?)null;

    void UpdateGhost()
    {
        if (!ghost) return;
        var cam = Camera.main;
        var p = ghostPos;
        // raise the ghost onto the real terrain under the pointer — raw ray y breaks on uneven ground
        var terr = Terrain.activeTerrain;
        // Without a pointer (a fresh placement or a rotation) the last ghost position is kept.
        if (ghostPointer.HasValue && terr
            && terr.GetComponent<TerrainCollider>().Raycast(cam.ScreenPointToRay(ghostPointer.Value), out var gr, 1000f))
        {
            p = gr.point;
            // snap to a 1m grid
            p.x = Mathf.Round(p.x);
            p.z = Mathf.Round(p.z);
        }
        // Sunk 0.05m into the ground.
        if (terr) p.y = terr.SampleHeight(p) + terr.transform.position.y - 0.05f;
        // Docks force their own yaw, so rotating does not affect a dock.
        if (placing == BuildKind.Dock) { p = SnapDock(p); placeYaw = DockYaw(p); }
        ghostPos = p;
        ghost.transform.position = p;
        ghost.transform.rotation = Quaternion.Euler(0, placeYaw, 0);

        // validity: no building/rock overlap, inside map
        float fR = Building.FootRadius(placing.Value);
        // Tested 2m above ground with 0.8 of the foot radius. Touching only terrain still counts
        // as clear.
        ghostOk = !Physics.CheckSphere(p + Vector3.up * 2f, fR * .8f, ~0, QueryTriggerInteraction.Ignore)
            || OnlyTerrain(p, fR);
        // For a dock this replaces the general overlap result entirely.
        if (placing == BuildKind.Dock) ghostOk = DockOk(p);
        if (placing == BuildKind.Farm && (Roads.InWater(p) || Roads.NearRiver(p, 3f)))
            ghostOk = false;
        if (Fog.I && !Fog.I.IsExplored(p) && placing != BuildKind.Dock) ghostOk = false;
        // A dock may go on water still in fog, but its land side must be explored
        // unless the landing has been found or the run is in Worms.
        if (placing == BuildKind.Dock && Fog.I && !Fog.I.IsExplored(new Vector3(p.x - 4f, 0f, p.z))
            && !Campaign.LandingFound && !Roads.Worms)
            ghostOk = false;
        // A 4m margin from the map edge. With mapMin at −100, x must be at least −96.
        if (p.x < mapMin.x + 4 || p.z < mapMin.y + 4 || p.x > mapMax.x - 4 || p.z > mapMax.y - 4) ghostOk = false;

        // Breathing validity tint on unscaled time, so it keeps pulsing while paused.
        float ghostAlpha = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 5f);
        var tint = ghostOk ? GhostGood : GhostBad;
        tint.a *= ghostAlpha;
        foreach (var m in ghostMats) m.SetColor("_BaseColor", tint);
        if (ghostRingMat)
        {
            var rc = ghostOk ? new Color(.35f, 1f, .4f, .55f) : new Color(1f, .25f, .18f, .6f);
            ghostRingMat.SetColor("_BaseColor", rc);
        }
        ghostShownOk = ghostOk;
    }

    bool OnlyTerrain(Vector3 p, float rad)
    {
        foreach (var c in Physics.OverlapSphere(p + Vector3.up * 2f, rad * .8f, ~0, QueryTriggerInteraction.Ignore))
            if (!(c is TerrainCollider)) return false;
        return true;
    }

    public Vector3 SnapDock(Vector3 p)
    {
        // A quay lives ON THE BANK, not in the middle of the water channel:
        // just off the west bank, but never more than 13m west of the river line.
        float river = Roads.RiverX(p.z);
        // With the river at x=20 and the bank at 16.5 this gives 17.3. The floor is river − 13 =
        // 7, so a quay never sits further west.
        p.x = Mathf.Max(WestBankX(p.z) + .8f, river - Roads.RiverHalf - 6f);
        // The quay deck sits 0.35m above the water surface.
        p.y = BoatMotor.WaterHeight + .35f;
        // Kept 8m inside the map's north and south edges.
        p.z = Mathf.Clamp(p.z, mapMin.y + 8, mapMax.y - 8);
        return p;
    }

    public float DockYaw(Vector3 p) => 90f;

    public bool DockOk(Vector3 p)
    {
        if (!Roads.NearRiver(p, 5f)) return false;
        // Require the quay's west-side anchor to be dry land.
        var anchor = p + Vector3.left * 3.4f; anchor.y = 0f;
        if (Roads.InWater(anchor)) return false;
        foreach (var b in buildings)
        {
            if (!b || b.dead) continue;
            // Spacing is the other building's foot radius plus three quarters of the dock's own.
            float need = Building.FootRadius(b.kind) + Building.FootRadius(BuildKind.Dock) * .75f;
            if ((b.transform.position - p).sqrMagnitude < need * need) return false;
        }
        return true;
    }

    public void ConfirmPlacement()
    {
        ConfirmCount++;
        if (!placing.HasValue) return;
        if (!ghostOk) { Toast("Can't build there"); return; }
        var k = placing.Value;
        var def = Defs.Builds[k];
        // Cost is checked again because resources may have fallen since BeginPlacement; placement
        // ends if short.
        if (!CanAfford(def.cost)) { Toast($"Need {def.cost}"); CancelPlacement(); return; }
        Spend(def.cost);
        Sfx.Play("sfx_place", 1f, 0.06f, 0.06f);
        // The building starts unfinished; selected villagers are sent to build it.
        var b = PlaceBuilding(k, ghost.transform.position, placeYaw, false, Team.Player);
        var builders = selection.Where(u => u.kind == UnitKind.Villager).ToList();
        foreach (var u in builders) u.CmdBuild(b);
        if (builders.Count > 0)
        {
            if (k == BuildKind.Tower) AudioManager.BarkPrefix("bark_watchtower_");
            else Sfx.AckBuild();
        }
        // Placement ends after each building.
        CancelPlacement();
        Toast($"{def.name} started");
    }

    /// Search rings outward from the seed (2m apart, points snapped to a 1m grid)
    /// for the first explored spot whose footprint is clear; the seed itself if none.
    public Vector3 FindBuildSpot(BuildKind k, Vector3 seed)
    {
        float r = Building.FootRadius(k);
        var terr = Terrain.activeTerrain;
        for (float rad = 0f; rad <= 30f; rad += 2f)
            for (int s = 0; s < Mathf.Max(1, Mathf.RoundToInt(rad * 1.5f)); s++)
            {
                float a = s * Mathf.PI * 2f / Mathf.Max(1, Mathf.RoundToInt(rad * 1.5f));
                var p = seed + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rad;
                p.x = Mathf.Round(p.x);
                p.z = Mathf.Round(p.z);
                if (terr) p.y = terr.SampleHeight(p) + terr.transform.position.y;
                // Clearance here is 1.05 of the foot radius, wider than the ghost's 0.8, and the
                // terrain-only test uses 1.3.
                if (!Physics.CheckSphere(p + Vector3.up * 2f, r * 1.05f, ~0, QueryTriggerInteraction.Ignore)
                    || OnlyTerrain(p, r * 1.3f))
                    if (!Fog.I || Fog.I.IsExplored(p)) return p;
            }
        // When nothing fits, the seed comes back with its own y.
        return seed;
    }

    public void CancelPlacement()
    {
        placing = null;
        ghostPointer = null;
        if (ghost) Destroy(ghost);
        ghost = null;
        // The materials were copies made for this ghost and are destroyed along with it.
        foreach (var m in ghostMats) Destroy(m);
        ghostMats.Clear();
        if (ghostRingMat) Destroy(ghostRingMat);
    }

    // ---------- world events ----------

    public void OnBuildingDestroyed(Building b)
    {
        // Only the player's town center ends the game. The gameOver check keeps a loss from
        // overriding an earlier result.
        if (b.kind == BuildKind.TownCenter && b.team == Team.Player && !gameOver)
        {
            gameOver = true; won = false;
            Toast("The Town Center has fallen.");
        }
    }

    // ---------- alarm ----------

    public int Garrisoned => buildings.Where(b => b.team == Team.Player).Sum(b => b.garrison.Count);

    /// Nearest shelter with room. The synagogue counts as closer than it is:
    /// it is meant to be the answer to an attack.
    public Building NearestShelter(Vector3 p)
    {
        Building best = null; float bd = float.MaxValue;
        foreach (var b in buildings)
        {
            if (b.team != Team.Player || !b.CanGarrison || b.Room <= 0) continue;
            // The factor applies to the squared distance. A synagogue 10m away scores 80 against
            // 100, so it still beats another shelter up to about 8.94m away.
            float d = (b.transform.position - p).sqrMagnitude * (b.kind == BuildKind.Synagogue ? 0.8f : 1f);
            if (d < bd) { bd = d; best = b; }
        }
        return best;
    }

    public bool alarm;
    public static bool AlarmUsed;

    /// Everyone who answers the alarm goes to the nearest shelter with room,
    /// closest first; those left without a shelter run to the shul court.
    public void RingAlarm()
    {
        if (gameOver) return;
        alarm = true;
        AlarmUsed = true;
        int run = 0, inside = 0;
        Gate.LockAll(true);
        // The list is sorted by each man's distance to his own nearest shelter and materialised
        // before the loop, so the closest men are sent first and claim the room.
        foreach (var u in units.Where(u => u.AnswersAlarm && !u.dead && !u.inside
            && u.state != Unit.State.Garrison)
            .OrderBy(u => ((u.transform.position -
                (NearestShelter(u.transform.position)?.transform.position ?? u.transform.position))).sqrMagnitude)
            .ToList())
        {
            // The shelter is looked up again for each man rather than reused from the sort.
            var shelter = NearestShelter(u.transform.position);
            // The current task is remembered so AllClear can send the man back to it.
            u.RememberTask();
            if (!shelter) { run++; u.CmdMove(FleePoint(u.transform.position)); }
            else { u.CmdGarrison(shelter); inside++; }
        }
        ClearSelection();
        Sfx.Play("sfx_bell", 1f, 1f, 0f);
        Toast(run > 0
            ? $"Alarm! {inside} men take shelter, {run} run to the shul court"
            : $"Alarm! {inside} men take shelter");
        Debug.Log($"[Alarm] sent={inside} flee={run} room="
            + string.Join(",", buildings.Where(b => b.CanGarrison).Select(b => b.def.shortName + ":" + b.Room)));
    }
    /// Those without shelter gather at the synagogue, or else the town center,
    /// scattered a little around its approach point.
    Vector3 FleePoint(Vector3 from)
    {
        var syn = buildings.FirstOrDefault(b => b.team == Team.Player && !b.dead && b.kind == BuildKind.Synagogue);
        var tc = buildings.FirstOrDefault(b => b.team == Team.Player && !b.dead && b.kind == BuildKind.TownCenter);
        // With neither a synagogue nor a town center, the gathering point is the world origin.
        Vector3 c = syn ? syn.ApproachPoint(from) : (tc ? tc.ApproachPoint(from) : default);
        // Scattered within 2.5m on the ground plane.
        return c + UnityEngine.Random.insideUnitSphere.WithY(0) * 2.5f;
    }

    public void AllClear()
    {
        alarm = false;
        int n = 0;
        Gate.LockAll(false);
        // Garrison counts are added before the buildings are emptied.
        foreach (var b in buildings.ToArray()) if (b.team == Team.Player) { n += b.garrison.Count; b.ExitAll(true); }
        foreach (var u in units)
        {
            // Units still inside a building are skipped.
            if (u.team != Team.Player || u.dead || u.inside) continue;
            // garrisoned men and those with a remembered task come out and take it up again.
            if (u.state == Unit.State.Garrison || u.HasPrevTask)
                u.ComeOut(u.transform.position, true);
        }
        Sfx.Play("sfx_bell", 0.55f, 1f, 0f);
        AudioManager.BarkPrefix("bark_allclear_");
        Toast(n > 0 ? $"All clear. {n} {(n == 1 ? "man" : "men")} back to work" : "All clear");
    }

    public void Victory()
    {
        // Whichever of victory or defeat comes first stands.
        if (gameOver) return;
        gameOver = true; won = true;
        AudioManager.Stinger();
        Toast(TownName + " holds! The raiders are driven off.");
    }
}
