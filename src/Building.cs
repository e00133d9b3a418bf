/*
 * A MonoBehaviour for a placed structure that tracks construction progress and hit points, trains
 * queued units, shoots at nearby enemies, shelters and heals garrisoned units, and collapses when
 * destroyed. Init must run before the rest: it loads the def, registers in Game.I.buildings and
 * builds the selection ring, and Start calls it only if no caller already has. Each Update steps
 * training, then growth for a player Mikveh, then garrison healing and learning, then the shooting
 * timer, and skips all of these while dead, incomplete or after game over. Static RaidHp and
 * RepairAfterRaid restore buildings hurt under a gentle raid, and the pen and footprint queries
 * work in the building's local footprint rectangle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class Building : MonoBehaviour
{
    /// <summary>
    /// Upper bound for UpgradeLevel, so level runs from 1 to 8.
    /// </summary>
    public const int MaxLevel = 8;
    public BuildKind kind;
    public Team team;
    public int level = 1;
    public float hp, maxHp;
    public bool complete = true, dead;
    public Vector2 footprint = new Vector2(6, 6);
    public GameObject smoke;
    public float progress;
    public float sheepBreed, cowBreed;   // a farm pen's own breeding timers (Animal.TickBreed)
    public Transform model;
    /// <summary>
    /// The front entry is the unit in training; Train refuses to grow this past five entries.
    /// </summary>
    public readonly List<UnitKind> queue = new List<UnitKind>();
    /// <summary>
    /// Seconds spent on queue[0]; reset to zero when that unit spawns.
    /// </summary>
    public float trainTimer;
    public bool startComplete = true;
    public BuildDef def;
    /// <summary>
    /// Counts down to the next shot; set to def.cd after a shot, or to 0.3 seconds to rescan when
    /// no target was found.
    /// </summary>
    float shootTimer;
    GameObject ring;
    /// <summary>
    /// Full-size model scale captured in Init; ApplyProgressVisual always scales its y from this,
    /// never from the current shrunken scale.
    /// </summary>
    Vector3 modelScale;
    /// <summary>
    /// Lets a caller run Init before Start without it running a second time.
    /// </summary>
    bool inited;
    /// <summary>
    /// When set, each trained villager gets a move order here after its gather order.
    /// </summary>
    public Vector3? rally;
    public readonly List<GameObject> extras = new List<GameObject>();
    public readonly List<Unit> garrison = new List<Unit>();
    /// <summary>
    /// Cached roof height; a negative value means it has not been measured yet.
    /// </summary>
    float topY = -1f;

    /// <summary>
    /// Radius per kind, independent of the footprint field; kinds not listed get 4.
    /// </summary>
    public static float FootRadius(BuildKind k)
    {
        switch (k)
        {
            case BuildKind.TownCenter:
            case BuildKind.Synagogue: return 7f;
            case BuildKind.Palisade: return 2.5f;
            case BuildKind.Tower: return 4.5f;
            case BuildKind.Market: return 2.5f;
            case BuildKind.Mikveh: return 5f;
            case BuildKind.BeisMedrash: return 5.5f;
            case BuildKind.Farm: return 6.5f;
            case BuildKind.Dock: return 5.5f;
            case BuildKind.BeisDin: return 5.5f;
            case BuildKind.ShochetHouse: return 4.2f;
            default: return 4f;
        }
    }

    void Start() { if (!inited) Init(startComplete); }

    /// <summary>
    /// With done false the site starts at zero progress and 10% hit points, e.g. maxHp 500 gives hp
    /// 50. The ring is gold for the player and red for other teams, and stays hidden until
    /// SetSelected.
    /// </summary>
    public void Init(bool done)
    {
        inited = true;
        def = Defs.Builds[kind];
        maxHp = def.hp;
        complete = done;
        if (!model && transform.childCount > 0) model = transform.GetChild(0);
        if (model) LodFix.Apply(model.gameObject, kind.ToString());
        // Read before ApplyProgressVisual shrinks the model, so the full scale is what gets
        // stored.
        modelScale = model ? model.localScale : Vector3.one;
        hp = done ? maxHp : maxHp * 0.1f;
        progress = done ? 1 : 0;
        Game.I.buildings.Add(this);
        ApplyProgressVisual();
        ring = Fx.MakeFootprint(transform, footprint, (team == Team.Player ? new Color(1, .84f, .42f, .95f) : new Color(.95f, .38f, .3f, .85f)).linear, Game.I.arrowMaterial);
        ring.SetActive(false);
    }

    public void SetSelected(bool s)
    {
        if (ring)
        {
            // Refit before showing, so the ring follows the current footprint.
            if (s) Fx.FitFootprint(ring, transform, footprint);
            ring.SetActive(s);
        }
    }

    /// <summary>
    /// Progress and hp rise by the same fraction dt / buildTime; with buildTime 40 and dt 1 each
    /// gains 2.5%, hp capped at maxHp. Once complete, the early return stops the player
    /// notifications from firing again.
    /// </summary>
    public void AddProgress(float dt)
    {
        if (complete) return;
        progress += dt / def.buildTime;
        hp = Mathf.Min(maxHp, hp + maxHp * dt / def.buildTime);
        if (progress >= 1)
        {
            progress = 1; complete = true;
            if (team == Team.Player)
            {
                Game.I.Toast(def.name + " complete");
                Game.I.onBuilt?.Invoke(this);
                Sfx.Play("sfx_complete", 0.6f, 0.5f, 0.06f);
                AudioManager.BarkPrefix("bark_builder_complete_");
            }
        }
        ApplyProgressVisual();
    }

    /// <summary>
    /// Marks the building incomplete at the clamped progress; hp is left unchanged.
    /// </summary>
    public void SetProgress(float p)
    {
        progress = Mathf.Clamp01(p);
        complete = false;
        ApplyProgressVisual();
    }

    void ApplyProgressVisual()
    {
        if (!model) return;
        // An incomplete model shows between 8% and full height, e.g. progress 0.5 gives 0.08 +
        // 0.92 * 0.5 = 0.54.
        float v = complete ? 1f : Mathf.Lerp(0.08f, 1f, progress);
        // Build-up: scale the model vertically so it appears to grow out of the ground.
        model.localScale = new Vector3(modelScale.x, modelScale.y * v, modelScale.z);
    }

    void Update()
    {
        // Smoke shows only on a complete, living building and is toggled only when that state
        // changes.
        if (smoke && smoke.activeSelf != (complete && !dead)) smoke.SetActive(complete && !dead);
        if (dead || !complete || Game.I.gameOver) return;
        if (queue.Count > 0)
        {
            var d = Defs.Units[queue[0]];
            trainTimer += Time.deltaTime;
            // Train time is scaled by Game.I.TrainMul, e.g. train 20 with a multiplier of 0.5
            // spawns after 10 seconds.
            if (trainTimer >= d.train * Game.I.TrainMul)
            {
                trainTimer = 0;
                var k = queue[0]; queue.RemoveAt(0);
                // Spawn point is 2.5 units past the front edge plus up to 1.5 units of random
                // horizontal scatter.
                Vector3 p = transform.position + transform.forward * (footprint.y * 0.5f + 2.5f) + Random.insideUnitSphere.WithY(0) * 1.5f;
                var u = Game.I.SpawnUnit(k, p, team);
                if (k == UnitKind.Villager)
                {
                    // A new villager goes to the nearest wood.
                    var wood = Game.I.NearestNode(u.transform.position, Res.Wood, 50f);
                    if (wood) u.CmdGather(wood);
                    if (rally.HasValue) u.CmdMove(rally.Value);
                }
                if (team == Team.Player)
                {
                    Game.I.Toast(d.name + " ready");
                    Sfx.Play("sfx_train", 0.9f, 0.3f, 0.06f);
                    Game.I.onTrained?.Invoke(k);
                }
            }
        }
        if (kind == BuildKind.Mikveh && team == Team.Player) Grow();
        TickGarrison();
        if (def.dmg > 0)
        {
            shootTimer -= Time.deltaTime;
            if (shootTimer <= 0)
            {
                // Starting best at range squared means only units strictly inside range qualify,
                // and the nearest wins; squared distances avoid square roots.
                Unit t = null; float best = def.range * def.range;
                foreach (var u in Game.I.units)
                    if (!u.dead && u.team != team)
                    {
                        float dd = (u.transform.position - transform.position).sqrMagnitude;
                        if (dd < best) { best = dd; t = u; }
                    }
                if (t)
                {
                    shootTimer = def.cd;
                    // Ability to shoot arrows (garrisoned defenders add more)
                    Vector3 from = transform.position + Vector3.up * (kind == BuildKind.Tower ? 11f : 8f);
                    Fx.Arrow(from, t.transform.position + Vector3.up * 1.2f, Game.I.arrowMaterial, BonusArrows > 0);
                    t.Damage(def.dmg);
                    // Garrisoned units add a volley of extra arrows at half damage.
                    if (BonusArrows > 0) StartCoroutine(Volley(BonusArrows, from));
                    if (team == Team.Player) Sfx.At("sfx_bow", transform.position, 0.55f, 0.2f);
                }
                else shootTimer = 0.3f;
            }
        }
    }

    // Scholars the Beis Medrash hall holds per level (guide: base 10, +5 a level)
    public static int BeisMedrashCap(int lv)
        => 10 + 5 * Mathf.Max(0, lv - 1);

    // Capacity for garrison — the civic buildings take people in to wait out a raid
    public int GarrisonCap => team == Team.Player ? kind switch
    {
        BuildKind.TownCenter => 15,
        BuildKind.Synagogue => 20,
        BuildKind.Tower => 5,
        BuildKind.BeisMedrash => BeisMedrashCap(Mathf.Max(1, level)),   // scholars take cover (guide)
        BuildKind.BeisDin => 6,
        BuildKind.ShochetHouse => 4,
        _ => 0,
    } : 0;

    /// <summary>
    /// Fails with no other effect at MaxLevel; a higher level raises the Beis Medrash garrison cap.
    /// </summary>
    public bool UpgradeLevel()
    {
        if (level >= MaxLevel) return false;
        level++;
        return true;
    }

    public bool CanGarrison => complete && !dead && GarrisonCap > 0;

    // Learners (everyone inside but scholars) are what fill a Beis Medrash
    public int LearnerCount
    {
        get
        {
            // Destroyed or dead garrison entries are not counted.
            int n = 0;
            foreach (var u in garrison)
                if (u && !u.dead && !u.scholar) n++;
            return n;
        }
    }

    // Units already running here that will squeeze in when they arrive
    public int Incoming
    {
        get
        {
            // Counts units in the Garrison state that target this building but are not inside yet.
            int n = 0;
            foreach (var u in Game.I.units)
                if (u && !u.dead && !u.inside && u.state == Unit.State.Garrison && u.garrisonTarget == this) n++;
            return n;
        }
    }

    /// <summary>
    /// Subtracts occupants and arrivals alike, e.g. a town center of 15 holding 9 with 4 on the way
    /// has room for 2.
    /// </summary>
    public int Room => CanGarrison ? GarrisonCap - garrison.Count - Incoming : 0;

    // Roof height above ground, measured from the actual meshes (civic roofs sit above the default tower height)
    public float TopY
    {
        get
        {
            // Measured once, after completion; while incomplete it returns 8 above the pivot
            // without caching.
            if (topY < 0 && complete)
            {
                Bounds b = new Bounds(transform.position, Vector3.zero);
                bool any = false;
                foreach (var r in GetComponentsInChildren<MeshRenderer>())
                {
                    // Disabled renderers and the named helper meshes are skipped so the ring and
                    // shadow do not widen the bounds.
                    if (!r.enabled || r.name.Contains("_pit") || r.name == "ContactShadow" || r.name == "SelRing") continue;
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
                // Capped at 16 above the pivot; with no renderer found it uses 8 above.
                topY = any ? Mathf.Min(b.max.y, transform.position.y + 16f) : transform.position.y + 8f;
            }
            return topY >= 0 ? topY : transform.position.y + 8f;
        }
    }
    /// <summary>
    /// One extra arrow per garrisoned unit, at most 5 for a tower and 8 for other buildings.
    /// </summary>
    public int BonusArrows => Mathf.Min(garrison.Count, kind == BuildKind.Tower ? 5 : 8);

    public bool Enter(Unit u)
    {
        // Rejects an incomplete, dead or full building and a unit already inside.
        if (!CanGarrison || garrison.Count >= GarrisonCap || garrison.Contains(u)) return false;
        // Carried goods are dropped off on the way in
        if (u.carryAmount > 0 && (def.dropAll || System.Array.IndexOf(def.drops, u.carryType) >= 0))
        {
            // Carried goods count only when the def takes all types or lists this one in drops.
            Game.I.res[u.carryType] += u.carryAmount;
            Game.I.onDeposit?.Invoke(u.carryType, u.carryAmount);
            Fx.FloatText(transform.position + Vector3.up * 4f, "+" + Mathf.RoundToInt(u.carryAmount) + " " + u.carryType);
            u.carryAmount = 0;
        }
        garrison.Add(u);
        u.GoInside(this);
        Sfx.At("sfx_door", transform.position, 0.8f, 0.25f);
        return true;
    }

    /// <summary>
    /// Walks a copy of the garrison, sends each living unit out, then empties the list.
    /// </summary>
    public void ExitAll(bool resume = false)
    {
        if (garrison.Count == 0) return;
        int i = 0, n = garrison.Count;
        foreach (var u in garrison.ToArray())
        {
            if (!u || u.dead) continue;
            // Step out in a fan across the front of the building
            float a = ((float)i++ / Mathf.Max(1, n)) * Mathf.PI * 1.2f - Mathf.PI * 0.6f;
            Vector3 dir = Quaternion.Euler(0, a * Mathf.Rad2Deg, 0) * transform.forward;
            // Exit distance is half the larger footprint side plus 1.8, staggered outward by up to
            // 1.8 by i % 3 so neighbours do not stack.
            Vector3 exit = transform.position + dir * (Mathf.Max(footprint.x, footprint.y) * 0.5f + 1.8f + (i % 3) * 0.9f);
            u.ComeOut(exit, resume);
        }
        garrison.Clear();
        Sfx.At("sfx_door", transform.position, 0.8f, 0.25f);
    }

    void TickGarrison()
    {
        // Prunes destroyed or dead units first, so healing and LearnerCount see only the living.
        garrison.RemoveAll(u => !u || u.dead);
        if (garrison.Count == 0) return;
        // Heal per second: 2.5 in a synagogue, 1.2 in a Beis Medrash and 0.8 elsewhere.
        float heal = (kind == BuildKind.Synagogue ? 2.5f : kind == BuildKind.BeisMedrash ? 1.2f : 0.8f) * Time.deltaTime;
        foreach (var u in garrison) u.hp = Mathf.Min(u.maxHp, u.hp + heal);
        if (kind == BuildKind.BeisMedrash && team == Team.Player)
            Learning += LearnRate * LearnerCount * Time.deltaTime;   // those inside study (guide)
    }

    /// <summary>
    /// Foes in range are collected once; shots cycle through them round-robin when there are fewer
    /// foes than arrows, each 0.07 to 0.15 seconds apart, and a dead target just loses its shot.
    /// </summary>
    System.Collections.IEnumerator Volley(int n, Vector3 from)
    {
        var foes = new List<Unit>();
        foreach (var u in Game.I.units)
            if (!u.dead && u.team != team && (u.transform.position - transform.position).sqrMagnitude < def.range * def.range)
                foes.Add(u);
        for (int i = 0; i < n && foes.Count > 0; i++)
        {
            yield return new WaitForSeconds(0.07f + Random.Range(0f, 0.08f));
            var t = foes[i % foes.Count];
            if (!t || t.dead) continue;
            // Jitter is kept at or above the start height so arrows do not leave from below the
            // roof.
            Vector3 jitter = Random.insideUnitSphere * 1.2f; jitter.y = Mathf.Abs(jitter.y) * 0.5f;
            Fx.Arrow(from + jitter, t.transform.position + Vector3.up * 1.2f + Random.insideUnitSphere * 0.3f,
                     Game.I.arrowMaterial, true);
            t.Damage(def.dmg * 0.5f);
        }
    }

    // Mikveh growth: 0-1 toward the next family (60 seconds)
    public const float LearnRate = 0.72f;
    /// <summary>
    /// Runs from 0 to 1 as growTimer climbs to 60 seconds.
    /// </summary>
    public float GrowProgress => growTimer / 60f;
    /// <summary>
    /// Static and shared by every building; grows by LearnRate times learners per second.
    /// </summary>
    public static float Learning;

    float growTimer;

    /// <summary>
    /// At the population cap the timer is held at 60, so a family spawns on the first frame room
    /// opens.
    /// </summary>
    void Grow()   // Mikveh life cycle
    {
        growTimer += Time.deltaTime;
        if (growTimer < 60f) return;
        if (Game.I.PopUsed >= Game.I.PopCap) { growTimer = 60f; return; }
        growTimer = 0;
        Vector3 p = transform.position + transform.forward * (footprint.y * 0.5f + 2.5f) + Random.insideUnitSphere.WithY(0) * 1.5f;
        Game.I.SpawnUnit(UnitKind.Villager, p, team);
        Game.I.Toast("A new family joins the kehillah");
        Sfx.Play("sfx_train", 0.9f, 0.3f, 0.06f);
    }

    /// <summary>
    /// Checks population, then cost, then queue length; the cost is spent only when the unit is
    /// queued.
    /// </summary>
    public bool Train(UnitKind k)
    {
        var d = Defs.Units[k];
        if (Game.I.PopUsed >= Game.I.PopCap) { Game.I.Toast("Build houses for more room"); return false; }
        if (!Game.I.CanAfford(d.cost)) { Game.I.Toast("Need " + d.cost); return false; }
        if (queue.Count >= 5) return false;
        Game.I.Spend(d.cost);
        queue.Add(k);
        return true;
    }

    /// <summary>
    /// Under a gentle raid a player building's hp never falls below the lower of its current hp and
    /// half maxHp: with maxHp 400 and hp 300, a 150 hit leaves 200, while hp 150 takes no loss.
    /// </summary>
    public void Damage(float d)
    {
        if (dead) return;
        // Gentle raid: shuls can be left in poor condition, but the raid
        // never actually destroys them
        if (Unit.GentleRaid && team == Team.Player)
        {
            // Only the hp before the first hit of the raid is recorded, so repair restores that
            // value.
            if (!RaidHp.ContainsKey(this)) RaidHp[this] = hp;
            float floor = Mathf.Min(hp, maxHp * 0.5f);   // always worth repairing, never lost
            hp = Mathf.Max(hp - d, floor);
            Fx.Hit(ClosestPoint(transform.position + Vector3.up * 2f) + Vector3.up * 1.5f);
            return;
        }
        hp -= d;
        Fx.Hit(ClosestPoint(transform.position + Vector3.up * 2f) + Vector3.up * 1.5f);
        if (hp <= 0) Die();
    }

    public static readonly Dictionary<Building, float> RaidHp = new Dictionary<Building, float>();

    /// <summary>
    /// Restores each surviving building that is below its recorded hp, returns how many were
    /// restored, and clears the record.
    /// </summary>
    public static int RepairAfterRaid()
    {
        int n = 0;
        foreach (var kv in RaidHp)
            if (kv.Key && !kv.Key.dead && kv.Key.hp < kv.Value) { kv.Key.hp = kv.Value; n++; }
        RaidHp.Clear();
        return n;
    }

    /// <summary>
    /// Counts player buildings destroyed, across all buildings.
    /// </summary>
    public static int Destroyed;

    /// <summary>
    /// Releases the garrison before marking dead, disables obstacles and colliders so paths and
    /// clicks ignore the ruin, and removes extras after 1.2 seconds.
    /// </summary>
    void Die()
    {
        ExitAll();
        dead = true;
        if (team == Team.Player) Destroyed++;
        Game.I.buildings.Remove(this);
        // Wells and other props go too
        foreach (var x in extras) if (x) Destroy(x, 1.2f);
        foreach (var o in GetComponentsInChildren<NavMeshObstacle>()) o.enabled = false;
        foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
        Fx.Dust(transform.position, Mathf.Max(footprint.x, footprint.y));
        StartCoroutine(Collapse());
        Game.I.OnBuildingDestroyed(this);
        if (team == Team.Player) Game.I.Toast(def.name + " destroyed");
    }

    /// <summary>
    /// Sinks with a drop of 1.4·t², reaching about 8.75 units after 2.5 seconds, with slight
    /// shaking, then destroys the object.
    /// </summary>
    System.Collections.IEnumerator Collapse()
    {
        float t = 0;
        Vector3 p0 = transform.position;
        while (t < 2.5f)
        {
            t += Time.deltaTime;
            transform.position = p0 + Vector3.down * t * t * 1.4f + Random.insideUnitSphere * 0.05f;
            yield return null;
        }
        Destroy(gameObject);
    }

    // ---- pen queries: units must stay inside the walls ----
    public Vector2 PenHalf => new Vector2(footprint.x * 0.36f, footprint.y * 0.32f);
    /// <summary>
    /// Tests in local space against PenHalf, 36% and 32% of the footprint, e.g. a 6×6 footprint
    /// gives half extents of 2.16 and 1.92; pad widens both.
    /// </summary>
    public bool InPen(Vector3 w, float pad = 0f)
    {
        Vector3 l = transform.InverseTransformPoint(w);
        Vector2 h = PenHalf;
        return Mathf.Abs(l.x) < h.x + pad && Mathf.Abs(l.z) < h.y + pad;
    }
    /// <summary>
    /// Local y is 0, so the point sits at the building's base height.
    /// </summary>
    public Vector3 PenPoint()   // random point inside walls
    {
        Vector2 h = PenHalf;
        return transform.TransformPoint(new Vector3(Random.Range(-h.x, h.x), 0, Random.Range(-h.y, h.y)));
    }
    /// <summary>
    /// Clamps the local point into the footprint rectangle and flattens it to the pivot height; a
    /// point already inside maps onto itself at that height.
    /// </summary>
    public Vector3 ClosestPoint(Vector3 p)
    {
        Vector3 l = transform.InverseTransformPoint(p);
        l.x = Mathf.Clamp(l.x, -footprint.x * 0.5f, footprint.x * 0.5f);
        l.z = Mathf.Clamp(l.z, -footprint.y * 0.5f, footprint.y * 0.5f);
        l.y = 0; return transform.TransformPoint(l);
    }
    /// <summary>
    /// Horizontal distance only, since cp takes p's height; zero anywhere inside the footprint.
    /// </summary>
    public float Distance(Vector3 p)
    {
        Vector3 cp = ClosestPoint(p);
        cp.y = p.y;
        return Vector3.Distance(cp, p);
    }
    /// <summary>
    /// Returns a spot 0.9 units out from the nearest edge; when from is inside, the direction is
    /// zero and forward is used instead.
    /// </summary>
    public Vector3 ApproachPoint(Vector3 from)
    {
        Vector3 cp = ClosestPoint(from);
        Vector3 dir = from - cp; dir.y = 0;
        if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
        return cp + dir.normalized * 0.9f;
    }
}

public static class VecExt
{
    /// <summary>
    /// Vector3 is a struct, so this changes and returns a copy and the caller's vector is
    /// unchanged.
    /// </summary>
    public static Vector3 WithY(this Vector3 v, float y) { v.y = y; return v; }
}
