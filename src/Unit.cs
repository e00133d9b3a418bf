/*
 * Drives one unit on the NavMesh: it takes player orders, runs a per-frame state machine for
 * moving, gathering, hauling loads, building, fighting, exploring and walking into shelter, and
 * handles damage, death, knock-downs and fleeing during raids. Init must run first, since it
 * caches the definition, agent and renderers and registers the unit in Game.I.units; Die and the
 * end of a flee remove it again. Commands clear the task fields and set state, then Update
 * dispatches on state to a Tick method that steers through Go, tests Arrived and changes state
 * when a step is done. Boats hand all movement to BoatMotor, and the hurt and fleeing flags
 * pre-empt the state machine.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(NavMeshAgent))]
public class Unit : MonoBehaviour
{
    /// <summary>
    /// Dead is set by Die and at the end of a flee; Garrison covers both the walk to a shelter and
    /// the time spent inside.
    /// </summary>
    public enum State { Idle, Move, Gather, Return, Build, Attack, Explore, Garrison, Dead }

    public UnitKind kind;
    public Team team;
    /// <summary>
    /// Both start at the definition's hp in Init; GetUp raises hp to at least half of maxHp.
    /// </summary>
    public float hp, maxHp;
    public bool dead;
    public State state = State.Idle;
    public bool scholar;                      // holy man — never works or fights for himself
    public bool shamash;
    public UnitDef def;
    public ResourceNode gatherNode;
    public Res carryType;
    /// <summary>
    /// Amount of carryType held; gathering stops at CarryMax, and TickReturn adds the amount to the
    /// stock and zeroes it.
    /// </summary>
    public float carryAmount;
    public const float CarryMax = 10f;
    Building dropTarget, buildTarget;
    Unit attackTarget;
    /// <summary>
    /// workTimer counts toward the next gathered unit, attackTimer toward the next blow,
    /// repathTimer throttles re-routing in several ticks, and idleScan spaces idle scans to every
    /// 0.5 s.
    /// </summary>
    float workTimer, attackTimer, repathTimer, idleScan;
    /// <summary>
    /// Kept so that RememberTask can store where a Move order was heading rather than where the
    /// unit stood.
    /// </summary>
    Vector3 moveDest;
    public Vector3 MoveDest => moveDest;
    NavMeshAgent agent;
    UnitAnim anim;
    GameObject ring;
    Renderer[] rends;
    /// <summary>
    /// Used for the picking centre, the hit and hurt effect offsets and the floating deposit text;
    /// Init lowers it for boats.
    /// </summary>
    public float height = 2.3f;
    /// <summary>
    /// Changed only through SetVisible; player units target only foes with this set, and work
    /// sounds play only while it is set.
    /// </summary>
    public bool visibleToPlayer = true;
    /// <summary>
    /// Multiplies def.dmg on every blow in TickAttack, against units and buildings alike.
    /// </summary>
    public float dmgMul = 1f;
    /// <summary>
    /// The first case that applies wins; the kind name is used only while def is still null, before
    /// Init.
    /// </summary>
    public string DisplayName =>
        M01Letter.IsMissionBoat(this) ? "Reb Chaim's skiff" :
        shamash ? "Shamash" :
        def == null ? kind.ToString() : def.name;

    // Launch with -oldface to get the old slerp-only work facing.
    public static readonly bool OldFacing =
        System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-oldface") >= 0;

    // kind == FishingBoat runs on BoatMotor instead of the NavMesh.

    public void Init()
    {
        // def and the agent are looked up only here, and commands and Update rely on these fields.
        def = Defs.Units[kind];
        maxHp = hp = def.hp;
        agent = GetComponent<NavMeshAgent>();
        anim  = GetComponent<UnitAnim>();
        agent.speed = def.speed;
        agent.acceleration = 20f;
        agent.angularSpeed = 540f;
        agent.stoppingDistance = 0.3f;
        agent.radius = kind == UnitKind.Scout ? 0.9f :
                       kind == UnitKind.FishingBoat ? 1.4f : 0.45f;
        agent.height = height;
        // Priority is randomised per agent so two units meeting head-on
        // don't both yield the same way.
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
        // Random.Range with ints excludes the upper bound, so priorities run from 30 to 69, inside
        // Unity's 0 to 99 scale where lower means more important.
        agent.avoidancePriority = Random.Range(30, 70);
        // A boat's agent is switched off; Update returns at once for boats, and the commands
        // forward to BoatMotor.
        if (kind == UnitKind.FishingBoat)
        {
            agent.enabled = false;               // water, not navmesh
            if (!GetComponent<BoatMotor>()) gameObject.AddComponent<BoatMotor>();
            // This runs after agent.height was assigned, so the lower height only affects picking
            // and effect offsets.
            height = 1.6f;
        }
        // These models get their LOD setup here.
        if (kind == UnitKind.FishingBoat || kind == UnitKind.Shochet ||
            kind == UnitKind.Rov || kind == UnitKind.Dayan)
        {
            var lm = transform.Find("Model");
            if (lm) LodFix.Apply(lm.gameObject, kind.ToString());
        }
        // Cached once; HitOnScreen and SetVisible use this array, so renderers added later are not
        // covered.
        rends = GetComponentsInChildren<Renderer>();
        // Registers in the shared list scanned by FindFoe and FaceNearestPlayer; Die and TickFlee
        // remove the unit from it.
        Game.I.units.Add(this);

        // Selection ring: amber for us, red for them.
        ring = Fx.MakeThinRing(transform,
            kind == UnitKind.Scout ? 1.6f : kind == UnitKind.FishingBoat ? 1.9f : 0.95f,
            team == Team.Player ? new Color(0.92f, 0.64f, 0.20f, 0.95f)
                                : new Color(0.95f, 0.38f, 0.30f, 0.9f),
            Game.I.arrowMaterial);
        ring.SetActive(false);

        if (anim) anim.SetTool(UnitAnim.Tool.None, kind == UnitKind.Raider);
    }

    public void SetSelected(bool s)
    {
        if (ring) ring.SetActive(s);
    }

    // Screen-space picking: first the body centre within slopPx, then the
    // screen box spanned by the visible renderers' bounds corners, grown by slopPx.
    public bool HitOnScreen(Vector2 screen, float slopPx)
    {
        var cam = Camera.main;
        if (!cam) return false;
        // The body centre at half height; WorldToScreenPoint returns pixel x and y with depth in
        // z, and z > 0 means in front of the camera.
        var c = transform.position + Vector3.up * height * 0.5f;
        var hub = cam.WorldToScreenPoint(c);
        // Squared distances avoid a square root: with slopPx 12, a click 10 px away gives 100 <=
        // 144 and counts as a hit.
        if (hub.z > 0 && ((Vector2)hub - screen).sqrMagnitude <= slopPx * slopPx) return true;
        var rs = rends;
        if (rs == null || rs.Length == 0) return false;
        // bot collects the smallest screen y and top the largest. Each starts at the opposite
        // extreme so the first corner sets it.
        float lo = float.MaxValue, bot = float.MaxValue, hi = float.MinValue, top = float.MinValue;
        bool any = false;
        for (int i = 0; i < rs.Length; i++)
        {
            // Culled or hidden renderers, and ones destroyed since Init, add nothing to the box.
            if (!rs[i] || !rs[i].isVisible) continue;
            var e = rs[i].bounds.extents; var ctr = rs[i].bounds.center;
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
            {
                var s = cam.WorldToScreenPoint(ctr + new Vector3(e.x * x, e.y * y, e.z * z));
                if (s.z < 0) continue;   // behind the eye — would poison the box
                if (s.x < lo) lo = s.x; if (s.x > hi) hi = s.x;
                if (s.y < bot) bot = s.y; if (s.y > top) top = s.y;
                any = true;
            }
        }
        if (!any) return false;
        // Example: a box spanning x 100 to 140 and y 200 to 260 with slopPx 6 accepts clicks from
        // x 94 to 146 and y 194 to 266.
        return screen.x >= lo - slopPx && screen.x <= hi + slopPx && screen.y >= bot - slopPx && screen.y <= top + slopPx;
    }

    // ---- Commands ---------------------------------------------------------

    public void CmdMove(Vector3 p)
    {
        // Knocked-down and fleeing units ignore orders.
        if (dead || hurt || fleeing) return;
        if (kind == UnitKind.FishingBoat)
        { var bm = GetComponent<BoatMotor>(); if (bm) bm.GoTo(p); return; }
        ClearTasks();
        // moveDest is stored for RememberTask; Update's Move case switches to Idle once Arrived.
        moveDest = p; state = State.Move; Go(p);
    }
    public void CmdGather(ResourceNode n)
    {
        if (dead || hurt || fleeing) return;
        if (kind == UnitKind.FishingBoat)
        { var bm = GetComponent<BoatMotor>(); if (bm && n && n.isShoal) bm.Fish(n); return; }
        // Only villagers gather on land; other kinds keep their current task.
        if (kind != UnitKind.Villager) return;
        ClearTasks();
        gatherNode = n;
        // A load of another resource is discarded, not delivered, so carryType and carryAmount
        // keep describing one resource.
        if (carryAmount > 0 && carryType != n.type) carryAmount = 0;   // drop what we were carrying
        state = State.Gather; Go(n.ApproachPoint(transform.position));
    }
    // Place the unit directly, without clearing its tasks.
    public void WarpTo(Vector3 p)
    {
        // With an enabled agent, Warp moves the agent and transform together; otherwise only the
        // transform is set.
        p.y = Game.GroundY(p);
        if (agent && agent.enabled) agent.Warp(p);
        else transform.position = p;
    }
    public void CmdBuild(Building b)
    {
        // Only villagers build; the walk goal is the site's ApproachPoint as seen from the current
        // position.
        if (dead || hurt || kind != UnitKind.Villager) return;
        ClearTasks();
        buildTarget = b; state = State.Build; Go(b.ApproachPoint(transform.position));
    }
    public void CmdAttack(Unit t)
    {
        if (dead || hurt || fleeing) return;
        if (shamash) return;
        // The unit does not move here; TickAttack closes the distance over the next frames.
        ClearTasks();
        attackTarget = t; state = State.Attack;
    }
    /// <summary>
    /// Resets the stuck time and reroute count, and seeds exploreAt with the current spot for
    /// NextExplore's river test.
    /// </summary>
    public void CmdExplore() { if (dead || hurt) return; ClearTasks(); state = State.Explore; exploreStuck = 0; exploreReroutes = 0; exploreAt = transform.position; NextExplore(); }
    public void CmdStop()
    {
        if (kind == UnitKind.FishingBoat)
        { var bm = GetComponent<BoatMotor>(); if (bm) bm.Stop(); return; }
        ClearTasks(); state = State.Idle;
        // The agent checks let CmdStop run on a unit whose agent is off or off the mesh.
        if (agent && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
    }

    /// <summary>
    /// siegeTarget is left as it is; Flee and TickAttack clear it themselves.
    /// </summary>
    void ClearTasks()
    {
        gatherNode = null; buildTarget = null; attackTarget = null; dropTarget = null;
        garrisonTarget = null;
    }

    // ---- Sheltering -------------------------------------------------------

    public bool inside; public Building garrisonTarget, shelter;
    /// <summary>
    /// A snapshot written by RememberTask and replayed by ResumeTask; hasPrev marks it valid and is
    /// cleared by ComeOut and BeHurt.
    /// </summary>
    State prevState; ResourceNode prevNode; Building prevBuild; Vector3 prevPos; bool hasPrev;

    public bool HasPrevTask => hasPrev;

    // Note what we were doing so ComeOut can pick it up again.
    public void RememberTask()
    {
        // Skipped while sheltered or walking in, so the saved task stays the one from before the
        // shelter order.
        if (inside || state == State.Garrison) return;
        prevState = state; prevNode = gatherNode; prevBuild = buildTarget;
        // For a Move the destination is saved, so resuming continues the walk instead of returning
        // to the start.
        prevPos = state == State.Move ? moveDest : transform.position;
        hasPrev = true;
    }

    /// <summary>
    /// Only player units may take shelter, and never boats or raiders.
    /// </summary>
    public bool CanShelter => team == Team.Player && kind != UnitKind.FishingBoat && kind != UnitKind.Raider;
    /// <summary>
    /// Same as CanShelter, but scouts are excluded.
    /// </summary>
    public bool AnswersAlarm => CanShelter && kind != UnitKind.Scout;

    public void CmdGarrison(Building b)
    {
        // A null building, or one whose CanGarrison is false, is refused.
        if (dead || hurt || inside || b == null || !b.CanGarrison || !CanShelter) return;
        // The gather node survives ClearTasks so ComeOut can send a villager back to it when no
        // task was remembered.
        var keepNode = gatherNode;
        ClearTasks();
        gatherNode = keepNode;
        garrisonTarget = b; state = State.Garrison; Go(b.ApproachPoint(transform.position));
    }

    void TickGarrisonWalk()
    {
        var b = garrisonTarget;
        // If the shelter is destroyed or stops accepting units, the walk is abandoned.
        if (!b || !b.CanGarrison) { garrisonTarget = null; state = State.Idle; return; }
        // Entry happens within 2.2 m of the building or on reaching the path end, whichever comes
        // first.
        if (b.Distance(transform.position) <= 2.2f || Arrived(0.8f))
        {
            // When Enter returns false the walk ends with a toast naming the building.
            if (!b.Enter(this)) { garrisonTarget = null; state = State.Idle; Game.I.Toast(b.def.name + " is full"); }
            return;
        }
        repathTimer -= Time.deltaTime;
        // Re-routes at most once a second, and only when the agent has lost its path.
        if (repathTimer <= 0 && !agent.hasPath) { repathTimer = 1f; Go(b.ApproachPoint(transform.position)); }
    }

    public void GoInside(Building b)
    {
        // working is cleared so no work sound or animation carries over.
        inside = true; shelter = b; garrisonTarget = null; working = false;
        state = State.Garrison;
        // The unit is about to vanish, so it leaves the selection and its ring is hidden.
        if (Game.I.selection.Remove(this)) SetSelected(false);
        if (agent.isOnNavMesh) agent.ResetPath();
        // Moves the hidden unit to the building's x and z while keeping its own height.
        transform.position = VecExt.WithY(b.transform.position, transform.position.y);
        gameObject.SetActive(false);
    }

    public void ComeOut(Vector3 p, bool resume)
    {
        // Accepts any area within 6 m, unlike Go, which samples with an area mask of 1.
        if (NavMesh.SamplePosition(p, out var h, 6f, ~0)) p = h.position;
        transform.position = p;
        inside = false; shelter = null; state = State.Idle;
        gameObject.SetActive(true);
        // Warp is tried only when the agent is not already on the mesh; in either case the old
        // path is dropped.
        if (agent.isOnNavMesh || agent.Warp(p)) agent.ResetPath();
        // A remembered task wins; otherwise a resume request sends a villager back to the node
        // that CmdGarrison kept.
        if (resume && hasPrev) ResumeTask();
        else if (resume && gatherNode && !gatherNode.depleted && kind == UnitKind.Villager) CmdGather(gatherNode);
        hasPrev = false;
    }

    void ResumeTask()
    {
        // Each branch re-issues the original command with its usual checks; a site finished or
        // destroyed in the meantime is skipped.
        if (prevState == State.Build && prevBuild && !prevBuild.dead && !prevBuild.complete) { CmdBuild(prevBuild); return; }
        if ((prevState == State.Gather || prevState == State.Return) && prevNode && !prevNode.depleted) { CmdGather(prevNode); return; }
        if (prevState == State.Explore) { CmdExplore(); return; }
        // Reached when the earlier branches did not fit, for instance a depleted node; a Return
        // whose node is depleted matches no branch, so the unit stays Idle.
        if (prevState == State.Move || prevState == State.Idle || prevState == State.Gather)
        {
            // Only a villager that was gathering looks for another node of its carried type within
            // 30 m of the saved spot; everyone else walks back to prevPos.
            var n = prevState == State.Gather && kind == UnitKind.Villager ? Game.I.NearestNode(prevPos, carryType, 30f) : null;
            if (n) { CmdGather(n); return; }
            CmdMove(prevPos);
        }
    }

    // ---- Movement helpers -------------------------------------------------

    void Go(Vector3 p)
    {
        // Off the mesh the call does nothing; callers find no path and retry on their own timers.
        if (!agent.isOnNavMesh) return;
        if (NavMesh.SamplePosition(p, out var h, 6f, 1)) p = h.position;   // walkable area only
        // Explorers refuse goals within 5 m of the river; the agent then has no new path, so
        // TickExplore picks another frontier.
        if (state == State.Explore && Roads.NearRiver(p, 5f)) return;
        agent.isStopped = false;
        agent.updateRotation = true;
        agent.SetDestination(p);
    }

    bool Arrived(float extra = 0.4f)
    {
        // remainingDistance is unreliable while a path is pending, hence the first test; with the
        // default extra and the 0.3 stopping distance set in Init, arrival means within 0.7 m.
        return !agent.pathPending && agent.remainingDistance <= agent.stoppingDistance + extra;
    }

    void FaceTo(Vector3 p)
    {
        // Yaw only: the height difference is dropped so the unit never tilts.
        var d = p - transform.position; d.y = 0;
        if (d.sqrMagnitude < 0.01f) return;
        // Eases by 8 × deltaTime of the remaining turn each frame, about 13 % at 60 fps.
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), Time.deltaTime * 8f);
    }

    public bool IsWorking => working;

    // Stop the agent steering and turn to face the work point.
    void FaceWork(Vector3 p)
    {
        // In that mode the agent keeps steering and the plain slerp is used.
        if (OldFacing) { FaceTo(p); return; }
        if (agent && agent.enabled && agent.isOnNavMesh)
        {
            // Rotation is taken away from the agent so it does not undo the turn below, and
            // velocity is zeroed once on stopping so the unit doesn't slide past its work spot.
            agent.updateRotation = false;
            if (!agent.isStopped) { agent.isStopped = true; agent.velocity = Vector3.zero; }
        }
        var d = p - transform.position; d.y = 0;
        // Within 0.2 m the direction is unreliable, so the current facing is kept.
        if (d.sqrMagnitude < 0.04f) return;
        var want = Quaternion.LookRotation(d);
        // Frame-rate independent blend: k is about 0.14 at 60 fps and 0.26 at 30 fps.
        float k = 1f - Mathf.Exp(-9f * Time.deltaTime);
        var step = Quaternion.Slerp(transform.rotation, want, k);
        // The step is capped at 420 degrees per second, 7 degrees in a 60 fps frame, so large
        // turns don't snap.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, step, 420f * Time.deltaTime);
    }

    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    /// <summary>
    /// noAttack keeps a unit out of combat and makes it face the nearest opponent when idle;
    /// siegeTarget is the building a raider is heading for or striking.
    /// </summary>
    public bool noAttack; Building siegeTarget;
    bool working; float sfxTimer;

    /// <summary>
    /// exploreAt is the last frontier goal; exploreStuckAt anchors the stuck test.
    /// </summary>
    Vector3 exploreAt, exploreStuckAt;
    float exploreStuck;
    int exploreReroutes;

    // When set, a player unit that would die is knocked down instead.
    public static bool GentleRaid;
    // Raid outcome counters.
    public static int PlayerDeaths, HurtCount, FledCount;

    // Knocked down: lies still until GetUp.
    public bool hurt;
    // Running for the nearest raid entry; removed on arrival.
    public bool fleeing;
    public float fleeFrac = 0;          // 0 = fight to the death
    /// <summary>
    /// Progress of the fall, from 0 upright to 1 lying down.
    /// </summary>
    float hurtK;
    float fleeT; Vector3 fleeTo;
    /// <summary>
    /// Facing at the moment of the knock-down; TickHurt tilts from it and GetUp restores its yaw.
    /// </summary>
    Quaternion uprightRot;

    public void Flee(string toast = "A robber drops his cudgel and runs for the road!")
    {
        if (fleeing || dead) return;
        fleeing = true; FledCount++;
        working = false; ClearTasks(); siegeTarget = null;
        state = State.Move; fleeT = 0f;
        // Nearest raid entry is the way out whichever side he's on.
        var dest = transform.position + (transform.position - Vector3.zero).normalized * 80f;
        float best = float.MaxValue;
        if (RaidDirector.I) foreach (var sp in RaidDirector.I.spawnPoints)
        {
            var d = (sp - transform.position).sqrMagnitude;
            if (d < best) { best = d; dest = sp; }
        }
        fleeTo = dest;
        // A 30 % boost, kept until the unit is removed.
        agent.speed = def.speed * 1.3f;
        Go(fleeTo);
        if (anim) anim.SetTool(UnitAnim.Tool.None, false);
        if (toast != null) Game.I.Toast(toast);
        Debug.Log($"[Raid1] robber flees at hp {hp:F0}/{maxHp:F0}");
    }
    void TickFlee()
    {
        fleeT += Time.deltaTime;
        repathTimer -= Time.deltaTime;
        // The agent may have lost its path, so the goal is set again at most once a second.
        if (repathTimer <= 0 && agent.enabled && !agent.hasPath)
        { repathTimer = 1f; Go(fleeTo); }
        // Out once he reaches the road, or when time runs out.
        if (Flat(transform.position - fleeTo).magnitude < 5f || fleeT > 14f)
        {
            // A flight ends without Die: no death count, toast or death animation, and the object
            // is destroyed at once.
            dead = true; state = State.Dead; working = false;
            if (agent.enabled) agent.enabled = false;
            SetSelected(false);
            Game.I.units.Remove(this);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Called only from Damage, when hp falls to zero or below.
    /// </summary>
    void Die()
    {
        dead = true;
        // Scholars are neither counted nor announced as losses.
        if (team == Team.Player && !scholar) PlayerDeaths++;
        state = State.Dead;
        working = false;
        // The agent and colliders are switched off so the body neither moves nor blocks while it
        // lingers.
        agent.enabled = false;
        SetSelected(false);
        if (anim) anim.Play(UnitAnim.A.Die);
        foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
        // Once out of the list it is no longer seen by FindFoe or FaceNearestPlayer.
        Game.I.units.Remove(this);
        if (team == Team.Player)
        {
            // Community office holders are reported when they fall.
            if (kind == UnitKind.Shochet || kind == UnitKind.Rov || kind == UnitKind.Dayan)
                Kehillah.OnOfficeDied(kind);
        }
        // The body stays for 4 s with the Die clip before it is destroyed.
        Destroy(gameObject, 4f);
        if (team == Team.Player && !scholar)
            Game.I.Toast(def.name + " lost");
    }

    // ---- Upkeep -------------------------------------------------------

    void Update()
    {
        // Boats skip everything here, combat and animation included.
        if (kind == UnitKind.FishingBoat) return;   // BoatMotor drives boats
        // After a lost game, player units freeze in the idle pose; dead units do nothing further.
        if (dead || (Game.I.gameOver && team == Team.Player && !Game.I.won))
        {
            if (!dead) anim?.Play(UnitAnim.A.Idle, 0f);
            return;
        }

        // Hurt takes precedence over fleeing and over the state machine, and attackTimer does not
        // run down meanwhile.
        if (hurt) { TickHurt(); return; }
        if (fleeing) { TickFlee(); UpdateAnim(); return; }

        // Runs down in every state, so a unit that reaches range after a long walk can strike at
        // once.
        attackTimer -= Time.deltaTime;

        switch (state)
        {
            case State.Idle:
                TickIdle(); break;
            case State.Move:
                if (Arrived()) state = State.Idle;
                break;
            case State.Gather:   TickGather();   break;
            case State.Return:   TickReturn();   break;
            case State.Build:    TickBuild();    break;
            case State.Attack:
                // noAttack also cancels an Attack state set from elsewhere, such as Damage's
                // retaliation.
                if (noAttack) { attackTarget = null; state = State.Idle; }
                else TickAttack();
                break;
            case State.Explore:  TickExplore();  break;
            case State.Garrison: TickGarrisonWalk(); break;
        }
        UpdateAnim();
    }

    void TickIdle()
    {
        // The scan below runs at most twice a second.
        idleScan -= Time.deltaTime;
        if (idleScan > 0) return;
        idleScan = 0.5f;
        if (scholar || shamash) return;
        if (noAttack) { FaceNearestPlayer(); return; }   // ordered story actor
        // Enemies scan 60 m, player villagers 4 m and other player units the CarryMax value, 10 m.
        float r = team == Team.Enemy ? 60f
                : kind == UnitKind.Villager ? 4f : CarryMax;
        var foe = FindFoe(r);
        if (foe) { attackTarget = foe; state = State.Attack; return; }
        if (team == Team.Enemy) RaiderSeekTarget();
    }

    // An idle actor that may not attack turns to face the nearest unit of the other side.
    void FaceNearestPlayer()
    {
        // The 14 m limit is kept squared, so only opponents within 14 m count.
        Unit best = null; float bd = 14f * 14f;
        foreach (var u in Game.I.units)
            if (u && !u.dead && u.team != team && !u.inside)
            {
                float d = Flat(u.transform.position - transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = u; }
            }
        if (!best) return;
        var want = Flat(best.transform.position - transform.position);
        // Snaps the facing at once, unlike FaceWork's eased turn.
        if (want.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(want);
    }

    void RaiderSeekTarget()
    {
        // Head for the nearest player building; palisades count as twice as
        // far, so raiders prefer what lies behind them.
        Building best = null; float bd = float.MaxValue;
        foreach (var b in Game.I.buildings)
            if (!b.dead && b.team == Team.Player)
            {
                // Squared distance times 4 equals distance times 2: a palisade 6 m away scores 144
                // and loses to another building 10 m away at 100.
                float d = (b.transform.position - transform.position).sqrMagnitude
                        * (b.kind == BuildKind.Palisade ? 4f : 1f);
                if (d < bd) { bd = d; best = b; }
            }
        if (best) { siegeTarget = best; state = State.Attack; }
    }

    Unit FindFoe(float r)
    {
        // Starting from the squared radius keeps everything beyond r out; among the rest the
        // nearest wins.
        Unit best = null; float bd = r * r;
        foreach (var u in Game.I.units)
        {
            // Sheltered, knocked-down and fleeing units cannot be targeted.
            if (u.dead || u.team == team || u.inside || u.hurt || u.fleeing) continue;
            // Player units only engage what they can see.
            if (team == Team.Player && !u.visibleToPlayer) continue;
            float d = (u.transform.position - transform.position).sqrMagnitude;
            if (d < bd) { bd = d; best = u; }
        }
        return best;
    }

    // ---- Gather -------------------------------------------------------

    void TickGather()
    {
        // A missing or used-up node is replaced by the nearest node of the last carried type
        // within 30 m; failing that, any load goes home, else the unit idles.
        if (gatherNode == null || gatherNode.depleted)
        {
            // Switch to nearest of same type
            var n = Game.I.NearestNode(transform.position, carryType, 30f);
            if (n) { gatherNode = n; Go(n.ApproachPoint(transform.position)); }
            else if (carryAmount > 0) BeginReturn();
            else state = State.Idle;
            return;
        }
        // Within the node radius plus 1.3 m the unit works; beyond it the unit re-routes once a
        // second or whenever its path is lost.
        if (gatherNode.Distance(transform.position) > gatherNode.radius + 1.3f)
        {
            repathTimer -= Time.deltaTime;
            if (repathTimer <= 0 || !agent.hasPath) { repathTimer = 1f; Go(gatherNode.ApproachPoint(transform.position)); }
            working = false;
            return;
        }
        // Clearing the path stops the agent from nudging the unit while it works.
        agent.ResetPath();
        FaceWork(gatherNode.transform.position);
        working = true;
        carryType = gatherNode.type;
        workTimer += Time.deltaTime;
        // Units per second by resource, scaled by the global GatherMul: with a multiplier of 1,
        // grain takes 1/1.1 ≈ 0.91 s per unit and stone 1/0.75 ≈ 1.33 s.
        float per = (carryType == Res.Grain ? 1.1f : carryType == Res.Stone ? 0.75f : 0.9f) * Kehillah.GatherMul;
        if (workTimer >= 1f / per)
        {
            // Whatever Take returns is added, and the load is sent home once it reaches CarryMax.
            workTimer = 0; carryAmount += gatherNode.Take(1f);
            if (carryAmount >= CarryMax) BeginReturn();
        }
    }

    void BeginReturn()
    {
        working = false;
        // Without a drop for this type the load stays carried and the unit idles with a message.
        dropTarget = Game.I.NearestDrop(transform.position, carryType);
        if (!dropTarget) { state = State.Idle; Game.I.Toast("No storehouse for " + carryType); return; }
        state = State.Return; Go(dropTarget.ApproachPoint(transform.position));
    }

    void TickReturn()
    {
        if (!dropTarget || dropTarget.dead) { BeginReturn(); return; }
        // Delivery counts within 1.8 m of the drop or on reaching the path end.
        if (dropTarget.Distance(transform.position) <= 1.8f || Arrived(0.6f))
        {
            // The whole load goes into the shared stock, and onDeposit listeners get the type and
            // amount.
            Game.I.res[carryType] += carryAmount;
            Game.I.onDeposit?.Invoke(carryType, carryAmount);
            Fx.FloatText(transform.position + Vector3.up * height,
                "+" + Mathf.RoundToInt(carryAmount) + " " + carryType);
            carryAmount = 0;
            // Go back for another load
            if (gatherNode != null && !gatherNode.depleted) { state = State.Gather; Go(gatherNode.ApproachPoint(transform.position)); }
            else
            {
                // When the old node is gone, the nearest node of the same type within 40 m is
                // taken, a wider search than TickGather's 30 m.
                var n = Game.I.NearestNode(transform.position, carryType, 40f);
                if (n) CmdGather(n);
                else state = State.Idle;
            }
        }
    }

    // ---- Build --------------------------------------------------------

    void TickBuild()
    {
        if (!buildTarget || buildTarget.dead) { state = State.Idle; working = false; return; }
        if (buildTarget.complete)
        {
            working = false;
            // After a wall piece, move on to the nearest unfinished wall piece within 22 m.
            if (buildTarget.kind == BuildKind.Palisade || buildTarget.kind == BuildKind.Gate)
            {
                // The nearest unfinished wall piece of the same team within 22 m, kept squared,
                // gets the builder next.
                Building next = null; float nd = 22f * 22f;
                foreach (var b in Game.I.buildings)
                    if (!b.dead && !b.complete && b.team == team && (b.kind == BuildKind.Palisade || b.kind == BuildKind.Gate))
                    { float s = (b.transform.position - transform.position).sqrMagnitude; if (s < nd) { nd = s; next = b; } }
                if (next) { CmdBuild(next); return; }
            }
            // Otherwise go gather what this building collects.
            if (buildTarget.def.drops.Length > 0)
            { var n = Game.I.NearestNode(transform.position, buildTarget.def.drops[0], 40f); if (n) { CmdGather(n); return; } }
            state = State.Idle; return;
        }
        // Beyond 1.6 m the builder re-routes only when it has no path or has already reached the
        // end of one.
        if (buildTarget.Distance(transform.position) > 1.6f)
        { if (!agent.hasPath || Arrived(0.4f)) Go(buildTarget.ApproachPoint(transform.position)); working = false; return; }
        agent.ResetPath();
        // Face the nearest point of the footprint; when standing on it, face the centre.
        var outside = buildTarget.ClosestPoint(transform.position);
        // 0.09 is 0.3 squared: a builder more than 0.3 m from the footprint faces its nearest
        // point, while one standing on it faces the centre.
        var sep = VecExt.WithY(outside - transform.position, 0f);
        FaceWork(sep.sqrMagnitude > 0.09f ? outside : buildTarget.transform.position);
        working = true;
        // Progress is added as seconds of work this frame, so several builders add up.
        buildTarget.AddProgress(Time.deltaTime);
    }

    void TickAttack()
    {
        Vector3 tp = default;
        float want = 0;
        // Drop a target that can no longer be fought, then pick what is left.
        if (attackTarget && (attackTarget.dead || attackTarget.inside || attackTarget.hurt || attackTarget.fleeing)) attackTarget = null;
        bool hasTarget = false;
        // Units must be within range plus 0.9 m; buildings are measured to their nearest footprint
        // point, within range plus 0.6 m.
        if (attackTarget && !attackTarget.dead) { tp = attackTarget.transform.position; want = def.range + 0.9f; hasTarget = true; }
        else if (siegeTarget && !siegeTarget.dead) { tp = siegeTarget.ClosestPoint(transform.position); want = def.range + 0.6f; hasTarget = true; }
        if (!hasTarget) { attackTarget = null; siegeTarget = null; state = State.Idle; working = false; return; }

        // A sieging raider turns on any player unit that comes close.
        if (team == Team.Enemy && siegeTarget && !attackTarget)
        {
            // Checked every frame while sieging, with a 6 m radius.
            var near = FindFoe(6f);
            // The unit, not the building, is then what the raider must reach.
            if (near) { attackTarget = near; tp = near.transform.position; want = def.range + 0.9f; }
        }
        var d = Vector3.Distance(Flat(tp), Flat(transform.position));
        // Player units give up a chase beyond 30 m.
        if (team == Team.Player && attackTarget && d > 30f) { state = State.Idle; agent.ResetPath(); return; }
        // Out of reach: switch to a wall piece or keep closing in.
        if (d > want)
        {
            // A raider whose path to a building only gets partway switches to
            // the nearest wall piece within 9 m.
            if (team == Team.Enemy && siegeTarget && !attackTarget && siegeTarget.kind != BuildKind.Palisade && siegeTarget.kind != BuildKind.Gate
                && !agent.pathPending && agent.hasPath && agent.pathStatus == NavMeshPathStatus.PathPartial && agent.remainingDistance < 3f)
            {
                // The wall is measured to its nearest point; once one is chosen the method
                // returns, and the next frame routes toward it.
                Building wall = null; float wd = 81f;   // 9^2
                foreach (var b in Game.I.buildings)
                    if (!b.dead && b.team != team && (b.kind == BuildKind.Palisade || b.kind == BuildKind.Gate))
                    { float s = (b.ClosestPoint(transform.position) - transform.position).sqrMagnitude; if (s < wd) { wd = s; wall = b; } }
                if (wall) { siegeTarget = wall; return; }
            }
            repathTimer -= Time.deltaTime;
            // Re-routes toward the target every 0.4 s, so a moving unit is followed.
            if (repathTimer <= 0) { repathTimer = 0.4f; Go(tp); }
            working = false; return;
        }
        agent.ResetPath();
        FaceWork(tp);
        working = true;
        if (attackTimer <= 0)
        {
            attackTimer = def.cd;
            anim?.Trigger(UnitAnim.A.Attack);
            Sfx.At("sfx_clash", transform.position, 0.9f, 0.15f);
            // Units take dmg × dmgMul and learn the attacker, so they can retaliate; buildings
            // take 1.5 times that.
            if (attackTarget) attackTarget.Damage(def.dmg * dmgMul, this);
            else siegeTarget.Damage(def.dmg * 1.5f * dmgMul);
        }
    }

    // ---- Explore (fog burst) ------------------------------------------

    public int ExploreReroutes => exploreReroutes;

    /// <summary>
    /// True while exploring within 4 m of the river at under 0.2 m/s.
    /// </summary>
    public bool ExploreStuckAtRiver =>
        state == State.Explore && Roads.NearRiver(transform.position, 4f) && agent.velocity.magnitude < 0.2f;

    void TickExplore()
    {
        // Reached means within 1.5 m beyond the stopping distance, or no path at all, for instance
        // after Go refused a river goal.
        var reached = Arrived(1.5f) || (!agent.pathPending && !agent.hasPath);
        // A path that cannot reach its goal counts once the agent is within 3.5 m of its end.
        bool partial = !agent.pathPending && agent.hasPath && agent.pathStatus != NavMeshPathStatus.PathComplete && agent.remainingDistance < 3.5f;
        // 4.84 is 2.2 squared: leaving a 2.2 m circle moves the anchor and resets the stuck time,
        // while lingering slowly inside it adds up.
        if ((transform.position - exploreStuckAt).sqrMagnitude > 4.84f)
        { exploreStuck = 0; exploreStuckAt = transform.position; }
        else if (agent.velocity.magnitude < 0.2f) exploreStuck += Time.deltaTime;
        else exploreStuck = 0;
        // Stuck means more than 2.2 s inside that circle, or a partial path.
        bool stuckR = exploreStuck > 2.2f | partial;
        if (!(reached | stuckR)) return;
        repathTimer -= Time.deltaTime;
        // A stuck explorer repicks after 0.05 s, one that arrived after 0.25 s. Only a repick counts
        // as a reroute.
        if (repathTimer <= 0) { if (stuckR) exploreReroutes++; repathTimer = stuckR ? 0.05f : 0.25f; NextExplore(stuckR); }
    }

    void NextExplore(bool stuck = false)
    {
        if (!Fog.I) { state = State.Idle; return; }
        // Search near the last frontier when stuck or by the river; otherwise anywhere.
        var from = !stuck && !Roads.NearRiver(exploreAt, 6f) ? default(Vector3) : exploreAt;
        // With an anchor the reach passed is 14 m, without one 0.
        var reach = from == default(Vector3) ? 0f : 14f;
        if (Fog.I.FindFrontier(transform.position, out var g, from, reach))
        { exploreAt = g; exploreStuck = 0; exploreStuckAt = transform.position; Go(g); return; }
        // A stuck explorer gets one more try, with no anchor and a reach of 8, before giving up.
        if (stuck && Fog.I.FindFrontier(transform.position, out g, default, 8f))
        { exploreAt = g; exploreStuck = 0; Go(g); return; }
        // When both searches fail this unit stops exploring and a toast is shown.
        state = State.Idle;
        Game.I.Toast("The land is explored");
    }

    // ---- Damage -------------------------------------------------------

    public void Damage(float dmg, Unit from = null)
    {
        if (dead || inside || hurt || fleeing) return;
        // Example: hp 5 taking 8 would fall to −3, so hp is set to 1 and the unit is knocked down
        // instead; scholars are excluded.
        if (GentleRaid && team == Team.Player && !scholar && hp - dmg <= 0f)
        {
            hp = 1f;
            Fx.Hit(transform.position + Vector3.up * height * 0.6f);
            BeHurt();
            return;
        }
        // Example: maxHp 100, fleeFrac 0.3, hp 40 and a hit of 15 leaves 25, at or below 30, so
        // the robber keeps 25 hp and flees.
        if (fleeFrac > 0f && team == Team.Enemy && hp - dmg <= maxHp * fleeFrac)
        {
            hp = Mathf.Max(1f, hp - dmg);
            Fx.Hit(transform.position + Vector3.up * height * 0.6f);
            Flee();
            return;
        }
        hp -= dmg;
        Fx.Hit(transform.position + Vector3.up * height * 0.6f);
        // At zero or below the unit dies; Damage is Die's only caller.
        if (hp <= 0) { Die(); return; }
        // Units walking to or inside a shelter, and scholars, don't fight back.
        if (state == State.Garrison || scholar) return;
        // Idle units and non-villagers not already fighting turn on the attacker; with from null,
        // TickAttack finds no unit target and returns to Idle unless a siege target is held.
        if (state == State.Idle || (state != State.Attack && kind != UnitKind.Villager))
        {
            attackTarget = from; state = State.Attack;
            return;
        }
        // Busy villagers keep working and only fight back once below half health.
        if (kind == UnitKind.Villager && from && state != State.Attack && hp < maxHp * 0.5f)
        {
            attackTarget = from; state = State.Attack;
        }
    }

    // ---- Knocked down -------------------------------------------------

    void BeHurt()
    {
        hurt = true; HurtCount++;
        // The saved task is dropped, so after GetUp the unit starts idle.
        working = false; ClearTasks(); state = State.Idle; hasPrev = false;
        if (Game.I.selection.Remove(this)) SetSelected(false);
        if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
        // The agent stays off until GetUp; meanwhile Update routes to TickHurt.
        agent.enabled = false;                 // down, and doesn't walk
        uprightRot = transform.rotation;
        hurtK = 0;
        anim?.Play(UnitAnim.A.Idle, 0);
        anim?.SetTool(UnitAnim.Tool.None, false);
        if (team == Team.Player)
            Game.I.Toast(def.name + " is hurt and lies down. He will get up when the robbers are gone");
        Debug.Log($"[Raid1] {def.name} hurt");
    }

    void TickHurt()
    {
        // hurtK reaches 1 after 0.7 s.
        hurtK = Mathf.MoveTowards(hurtK, 1f, Time.deltaTime / 0.7f);
        // Smoothstep easing: at hurtK 0.5, e is 0.5, giving a tilt of −44 degrees and a lift of
        // 0.1 m.
        float e = hurtK * hurtK * (3f - 2f * hurtK);
        // Scouts don't tip over; they only hold still.
        if (kind == UnitKind.Scout) e = 0f;
        // Pitches back by up to 88 degrees from the facing stored in BeHurt.
        transform.rotation = uprightRot * Quaternion.Euler(-88f * e, 0, 0);
        // Ground height is read again each frame, plus a small lift while lying.
        var pp = transform.position; pp.y = Game.GroundY(pp) + 0.2f * e;
        transform.position = pp;
    }

    public void GetUp()
    {
        if (!hurt) return;
        hurt = false;
        // A knocked-down unit always has hp 1, so it gets up with half of maxHp.
        hp = Mathf.Max(hp, maxHp * 0.5f);
        var f = uprightRot * Vector3.forward; f.y = 0;
        // Only the yaw of the old facing is kept, which stands the unit upright.
        transform.rotation = f.sqrMagnitude > 0.01f ? Quaternion.LookRotation(f) : Quaternion.identity;
        var pp = transform.position; pp.y = Game.GroundY(pp);
        transform.position = pp;
        // The agent is enabled before Warp, which snaps it to the mesh within 6 m.
        agent.enabled = true;
        if (NavMesh.SamplePosition(pp, out var h, 6f, ~0)) agent.Warp(h.position);
        state = State.Idle; anim?.Play(UnitAnim.A.Idle, 0);
        Debug.Log($"[Raid1] {def.name} gets up");
    }

    public void SetVisible(bool v)
    {
        if (visibleToPlayer == v) return;
        visibleToPlayer = v;
        // Renderers are hidden rather than the object, so the unit keeps updating and fighting out
        // of sight.
        foreach (var r in rends) if (r) r.enabled = v;
        // Only the ring is hidden; the selection list is not touched here.
        if (!v) SetSelected(false);
    }

    // ---- Anim driver --------------------------------------------------

    void UpdateAnim()
    {
        // Work sounds are played only for visible player units.
        if (working && visibleToPlayer && team == Team.Player)
        {
            sfxTimer -= Time.deltaTime;
            if (sfxTimer <= 0f)
            {
                // Attacking counts as working but picks no sound, so the timer still resets and
                // nothing plays.
                string id = state == State.Gather ? (carryType == Res.Wood ? "sfx_chop"
                          : carryType == Res.Stone ? "sfx_mine" : "sfx_farm")
                          : state == State.Build ? "sfx_hammer" : null;
                // Building hammers every 1.1 s; gathering sounds come every 1.15 to 1.45 s.
                sfxTimer = state == State.Build ? 1.1f : 1.3f + Random.Range(-0.15f, 0.15f);
                if (id != null) Sfx.At(id, transform.position, 0.8f, 0.22f);
            }
        }

        // The sounds above still play for a unit without an animator.
        if (!anim) return;
        float speed = agent.enabled ? agent.velocity.magnitude : 0;
        // Below 0.25 m/s the unit counts as standing; a moving unit carries when returning with a
        // load, runs above 80 % of its defined speed unless it is a villager, and otherwise walks
        // at its speed.
        bool onMove = speed > 0.25f;
        if (working)
        {
            if (state == State.Gather)
            {
                var m = carryType == Res.Wood ? UnitAnim.A.Chop : carryType == Res.Stone ? UnitAnim.A.Mine : UnitAnim.A.Farm;
                anim.Play(m);
            }
            else if (state == State.Build) anim.Play(UnitAnim.A.Build);
            else if (state == State.Attack) anim.Play(UnitAnim.A.Fight);
        }
        else if (onMove) anim.Play(carryAmount > 0 && state == State.Return ? UnitAnim.A.Carry
                                 : speed > def.speed * 0.8f && kind != UnitKind.Villager ? UnitAnim.A.Run
                                 : UnitAnim.A.Walk, speed);
        else anim.Play(UnitAnim.A.Idle);

        // Only villagers switch tools here; other kinds keep whatever tool was last set.
        if (kind == UnitKind.Villager)
        {
            var tool = UnitAnim.Tool.None;
            // Chosen by carried type first; the next line overrides it from the node being worked,
            // when there is one.
            if (state == State.Gather) tool = carryType == Res.Wood ? UnitAnim.Tool.Axe : carryType == Res.Stone ? UnitAnim.Tool.Pickaxe : UnitAnim.Tool.Hoe;
            if (state == State.Gather && gatherNode) tool = gatherNode.type == Res.Wood ? UnitAnim.Tool.Axe : gatherNode.type == Res.Stone ? UnitAnim.Tool.Pickaxe : UnitAnim.Tool.Hoe;
            if (state == State.Build) tool = UnitAnim.Tool.Hammer;
            if (state == State.Attack) tool = UnitAnim.Tool.Axe;
            anim.SetTool(tool, false);
        }
    }
}
