using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// The village's one boat is not a unit in a box. It glides across the river, rocks to
/// the swell, and is steered by water-ness: the banks are the edge of the world.
/// </summary>
public class BoatMotor : MonoBehaviour
{
    public enum Job { Idle, Move, Fish, Return, Flee }
    public Job job = Job.Idle;
    public float Speed { get; private set; }

    /// <summary>
    /// Every snap sets y to this, and Rock bobs ±0.06 m around it.
    /// </summary>
    const float WaterY = -0.84f;
    float oarT;                                 // distant splash on the stroke

    Unit unit;
    public Vector3 Dest => dest;
    Vector3 dest;
    public ResourceNode shoal;
    public float carry;
    const float CarryMax = 12;
    const float Rate = 0.9f;                   // shoal ground down per second of "gathering"
    const float Cruise = 4.2f;
    float work;
    float turnBackT;
    const float Current = 0.9f;                 // the river carries the boat north
    Building drop;

    public static float WaterHeight => WaterY;

    void Awake()
    {
        unit = GetComponent<Unit>();
        // The boat steers by water-ness, not by the NavMesh.
        var ag = GetComponent<NavMeshAgent>();
        if (ag) ag.enabled = false;
        var p = transform.position; p.y = WaterY; transform.position = p;
    }

    /// <summary>
    /// Clearing the shoal means a plain move never resumes fishing afterwards.
    /// </summary>
    public void GoTo(Vector3 p) { job = Job.Move; dest = SnapWater(p); shoal = null; }
    public void Fish(ResourceNode n)
    {
        if (!n || !n.isShoal) return;
        shoal = n;
        job = Job.Fish;
        dest = SnapWater(n.ApproachPoint(transform.position));
    }
    public void Stop() { job = Job.Idle; shoal = null; }

    void Update()
    {
        if (!unit || unit.dead || !Game.I || Game.I.gameOver) return;
        // Splashes come every 1.8–2.6 s. A drifting mission skiff, whose Speed is set to 0.9, also
        // splashes.
        if (Speed > 0.6f)               // rowing: an occasional oar splash
        {
            oarT -= Time.deltaTime;
            if (oarT <= 0f) { oarT = Random.Range(1.8f, 2.6f); Sfx.At("oar_splash", transform.position, 0.6f, 1.2f); }
        }

        // A fleeing boat does not rescan; it keeps its flee point until it arrives. The mission
        // boat in timed play never flees.
        if (job != Job.Flee && !(M01Letter.InTimedPlay && M01Letter.IsMissionBoat(unit))) LookForTrouble();
        switch (job)
        {
            case Job.Move:
                // The multiplier scales speed only, with a cruise of 4.2 m/s: a move runs at 5.04
                // m/s and a flee at 6.72 m/s. Arrival is always within 1.1 m.
                Steer(dest, 1.2f, () => job = Job.Idle);
                break;
            case Job.Fish: TickFish(); break;
            case Job.Return: TickReturn(); break;
            case Job.Flee:
                Steer(dest, 1.6f, () => job = Job.Idle);
                break;
            default:
                Speed = Mathf.MoveTowards(Speed, 0f, Time.deltaTime * 3f);
                Rock();
                break;
        }
        // This runs after the switch so that the drift overrides the idle slow-down.
        TickMissionCurrent();
    }

    /// <summary>Timed level-1 mission only: once boarded, the mission skiff drifts north with the
    /// current while idle, and an order heading south is turned back north after a moment.</summary>
    void TickMissionCurrent()
    {
        if (!(M01Letter.InTimedPlay && M01Letter.IsMissionBoat(unit) && M01Letter.I.Boarded)) return;
        var p = transform.position;
        // Heading south against the current: after a short while the current turns her back north.
        if (job == Job.Move && dest.z < p.z - 1.2f)
        {
            turnBackT += Time.deltaTime;
            if (turnBackT >= 1.1f)
            {
                float zc = p.z + 18f;
                dest = SnapWater(new Vector3(Roads.RiverX(zc), 0f, zc));
                job = Job.Move;
                turnBackT = 0f;
                Debug.Log($"[M01] current turns the skiff back north (z {p.z:0.0} -> {dest.z:0.0})");
            }
            // While heading south the skiff does not drift.
            return;
        }
        turnBackT = 0f;
        if (job != Job.Idle) return;                       // only an idle skiff drifts
        p.z += Current * Time.deltaTime;
        // While drifting, the skiff eases sideways toward the river line at 0.45 m/s.
        p.x = Mathf.MoveTowards(p.x, Roads.RiverX(p.z), Time.deltaTime * 0.45f);
        transform.position = SnapWater(p);
        Vector3 nf = Vector3.forward; nf.y = 0f;
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(nf), Time.deltaTime * 1.6f);
        Speed = Current;
        Rock();
    }

    void TickFish()
    {
        // When the shoal is gone, the boat tries another shoal within 80 m. Failing that it lands
        // any catch, and otherwise it idles.
        if (!shoal || shoal.depleted)
        {
            var next = Game.I.NearestShoal(transform.position, 80f);
            if (next) { Fish(next); return; }
            if (carry > 0) { BeginReturn(); return; }
            job = Job.Idle; return;
        }
        // The approach point depends on the boat's position, so it is recomputed every frame.
        dest = SnapWater(shoal.ApproachPoint(transform.position));
        if (Planar(transform.position, dest) > 2.2f) { Steer(dest, 1.0f, null); return; }
        // Over the shoal: hold and turn to face it.
        Speed = 0f;
        Rock();
        if (!Unit.OldFacing)
        {
        var toS = shoal.transform.position - transform.position; toS.y = 0f;
        // At 0.2 m or closer the direction is too short to face.
        if (toS.sqrMagnitude > 0.04f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toS),
                1f - Mathf.Exp(-2.5f * Time.deltaTime)), 90f * Time.deltaTime);
        }
        // At Rate 0.9 and GatherMul 1, one unit takes about 1.11 s, so a full hold of 12 takes
        // about 13.3 s. Take may return less than 1.
        work += Time.deltaTime * Rate * Kehillah.GatherMul;
        if (work >= 1f)
        {
            work = 0f;
            float got = shoal.Take(1f);
            carry += got;
            if (got > 0) Sfx.At("net_haul", transform.position, 0.75f, 2.5f);
            if (carry >= CarryMax || shoal.depleted) BeginReturn();
        }
    }

    /// <summary>
    /// The boat picks the nearest finished, living player dock by squared distance. With none, it
    /// idles and the catch stays aboard.
    /// </summary>
    void BeginReturn()
    {
        Building d = null;
        Building best = null;
        float bd = float.MaxValue;
        foreach (var b in Game.I.buildings)
        {
            if (!b || !b.complete || b.dead || b.team != Team.Player || b.kind != BuildKind.Dock) continue;
            float dd = (b.transform.position - transform.position).sqrMagnitude;
            if (dd < bd) { bd = dd; best = b; }
        }
        if (best) d = best;
        if (!d)
        {
            Game.I.Toast("Build a dock to land the catch.");
            job = Job.Idle; return;
        }
        job = Job.Return;
        dest = SnapWater(d.ApproachPoint(transform.position));
        drop = d;
    }

    void TickReturn()
    {
        // A lost or unfinished dock triggers a new pick, which may leave the boat idle.
        if (!drop || drop.dead || !drop.complete) { BeginReturn(); return; }
        dest = SnapWater(drop.ApproachPoint(transform.position));
        if (Planar(transform.position, dest) > 3f) { Steer(dest, 1.0f, null); return; }
        if (carry > 0)
        {
            // The rounding only affects the floating text: a catch of 11.6 shows "+12 Food" but
            // adds 11.6 grain.
            int add = Mathf.RoundToInt(carry);
            Game.I.res[Res.Grain] += carry;
            Game.I.onDeposit?.Invoke(Res.Grain, carry);
            Fx.FloatText(drop.transform.position + Vector3.up * 4f, "+" + add + " Food");
            CodexData.UnlockNew("fishing");
            carry = 0;
            Game.I.Toast("A catch comes in.");
        }
        // After landing, the boat goes back to the same shoal if that shoal still has fish.
        if (shoal && !shoal.depleted) { job = Job.Fish; dest = SnapWater(shoal.ApproachPoint(transform.position)); }
        else job = Job.Idle;
    }

    void LookForTrouble()
    {
        // Any dock that is not dead counts, of any team and finished or not, within 6 m (36 = 6²).
        // Being near one only shortens the flee from 18 m to 16 m.
        bool safeDock = false;
        foreach (var b in Game.I.buildings)
        {
            if (!b || b.kind != BuildKind.Dock || b.dead) continue;
            if ((b.transform.position - transform.position).sqrMagnitude < 36f) { safeDock = true; break; }
        }
        Unit threat = null;
        // The nearest enemy within 8 m is the threat.
        float td = 8f * 8f;
        foreach (var u in Game.I.units)
        {
            if (!u || u.dead || u.team != Team.Enemy) continue;
            float d = (u.transform.position - transform.position).sqrMagnitude;
            if (d < td) { td = d; threat = u; }
        }
        if (!threat) return;
        if (safeDock)
        {
            dest = SnapWater(transform.position + (transform.position - threat.transform.position).WithY(0)
                .normalized * 16f);
            job = Job.Flee;
            return;
        }
        // If the enemy sits exactly on the boat, the direction is zero. The destination is then
        // the boat itself, and it arrives next frame.
        dest = SnapWater(transform.position + (transform.position - threat.transform.position).WithY(0).normalized
               * 18f);
        job = Job.Flee;
    }

    void Steer(Vector3 t, float mul, System.Action arrived)
    {
        // Targets are already water; the mover keeps the boat in its lane anyway.
        t = SnapWater(t);
        var p = transform.position;
        var to = t - p; to.y = 0;
        float left = to.magnitude;
        if (left < 1.1f)
        {
            Speed = 0f;
            Rock();
            arrived?.Invoke();
            return;
        }
        Vector3 dir = to / left;
        p += dir * (Cruise * mul * Time.deltaTime);
        // Snapping after each step keeps the boat in the channel; a target outside it is reached
        // at its clamped point.
        p = SnapWater(p);
        Speed = Cruise * mul;
        transform.position = p;
        if (dir.sqrMagnitude > 0.001f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 3.2f);
        Rock();
    }

    void Rock()
    {
        var p = transform.position;
        // The bob period is about 4.8 s, and the phase shifts with z so boats at different z bob
        // out of step.
        p.y = WaterY + Mathf.Sin(Time.time * 1.3f + transform.position.z * 0.05f) * 0.06f;
        transform.position = p;
    }

    /// <summary>Clamp a point to the navigable ribbon and the map. One rule everywhere.</summary>
    public static Vector3 SnapWater(Vector3 p)
    {
        // Clamp north-south first so the ribbon centre belongs to that row, then centre on the actual curve.
        float cx = Roads.RiverX(p.z), hw = 5.8f;   // 11.6 m wide channel: she goes anywhere in it
        var g = Game.I;
        // Without a Game instance the north-south clamp is skipped. Otherwise the boat stays 6 m
        // inside the map.
        if (g) p.z = Mathf.Clamp(p.z, g.mapMin.y + 6f, g.mapMax.y - 6f);
        cx = Roads.RiverX(p.z);
        p.x = Mathf.Clamp(p.x, cx - hw, cx + hw);
        p.y = WaterY;
        return p;
    }

    static float Planar(Vector3 a, Vector3 b)
    {
        // Distances ignore the bob, so rocking never changes arrival.
        a.y = b.y = 0;
        return Vector3.Distance(a, b);
    }
}
