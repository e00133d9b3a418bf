/*
 * Adds cosmetic village life on startup: two walking townsfolk looping over fixed ground points
 * and a few chickens scattered around each yard, all parented under this object and kept in a
 * list. Start skips all of it on quality level 0, and skips villagers or chickens when their
 * prefab is unset. Each walker gets a Walker component that drives its NavMeshAgent from point to
 * point with idle pauses. Each chicken gets a Chicken component that wanders within a few units of
 * its yard and pecks while standing. Ground is the shared helper that snaps a point onto the
 * active terrain.
 */
using System.Collections.Generic;
using UnityEngine;

public class Ambient : MonoBehaviour
{
    /// <summary>
    /// The first walker loops over every entry; the second reuses entries 3, 4 and 1, so the array
    /// needs at least five points.
    /// </summary>
    public Vector3[] walkPoints = { new(9,0,-10), new(-9,0,-12), new(-4,0,-3),
                                    new(-10,0,3), new(20,0,-2), new(14,0,-17) };
    public Vector3[] chickenYards = { new(-21,0,-5), new(20,0,4), new(-12,0,-8), new(6,0,20) };
    public int chickensPerYard = 3;
    public GameObject villagerPrefab, chickenPrefab;
    readonly List<GameObject> spawned = new List<GameObject>();

    void Start()
    {
        // Returning here leaves the spawned list empty.
        if (QualitySettings.GetQualityLevel() == 0) return;   // pure-performance tier: no ambient traffic
        if (villagerPrefab)
        {
            SpawnWalker(walkPoints, 0);
            // Traced: startIdx 2 places this walker on walkPoints[1]; Walker.Next then wraps idx
            // to 0, so its first destination is walkPoints[3].
            SpawnWalker(new[] { walkPoints[3], walkPoints[4], walkPoints[1] }, 2);
        }
        if (chickenPrefab)
            foreach (var yard in chickenYards)
                for (int i = 0; i < chickensPerYard; i++)
                {
                    // Each chicken lands up to 2.5 units from its yard centre on x and z, with its
                    // height snapped to the terrain.
                    Vector3 p = Ground(yard + new Vector3(Random.Range(-2.5f, 2.5f), 0, Random.Range(-2.5f, 2.5f)));
                    var go = Instantiate(chickenPrefab, p, Quaternion.Euler(0, Random.Range(0, 360), 0), transform);
                    go.AddComponent<Chicken>().home = yard;
                    spawned.Add(go);
                }
    }

    void SpawnWalker(Vector3[] pts, int startIdx)
    {
        // The modulo wraps a start index past the array end back into range.
        Vector3 at = Ground(pts[startIdx % pts.Length]);
        var go = Instantiate(villagerPrefab, at, Quaternion.identity, transform);
        go.name = "Townsman";
        var unit = go.GetComponent<Unit>();
        // DestroyImmediate removes Unit within this call, before Walker is added and before the
        // next frame runs.
        if (unit) { unit.enabled = false; DestroyImmediate(unit); }   // no health bar / selection / combat
        var w = go.AddComponent<Walker>();
        w.points = pts; w.idx = startIdx;
        spawned.Add(go);
    }

    public static Vector3 Ground(Vector3 p)
    {
        var t = Terrain.activeTerrain;
        // SampleHeight is measured from the terrain's own origin, so the terrain's world y is
        // added. With no active terrain the point comes back unchanged.
        if (t) p.y = t.SampleHeight(p) + t.transform.position.y;
        return p;
    }
}

/// <summary>Ambling NPC: walks a loop of points, idles, plays the Rig walk cycle.</summary>
public class Walker : MonoBehaviour
{
    public Vector3[] points;
    public int idx;
    UnityEngine.AI.NavMeshAgent agent;
    UnitAnim anim;
    float wait;

    /// <summary>
    /// Assumes the prefab carries a NavMeshAgent; UnitAnim is optional and every use of it is
    /// null-guarded.
    /// </summary>
    void Start()
    {
        agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
        anim = GetComponent<UnitAnim>();
        agent.speed = 2.125f; agent.acceleration = 8f; agent.angularSpeed = 300f;
        agent.radius = 0.4f; agent.avoidancePriority = 90;
        anim?.SetTool(UnitAnim.Tool.None, false);
        // Next advances idx before setting a destination, so the walker first heads to the point
        // after the one it was spawned on.
        Next();
    }

    void Next()
    {
        idx = (idx + 1) % points.Length;
        if (agent.isOnNavMesh) agent.SetDestination(points[idx]);
    }

    void Update()
    {
        // Off the NavMesh the walker freezes entirely, with no animation update.
        if (!agent || !agent.isOnNavMesh) return;
        float spd = agent.velocity.magnitude;
        // While pausing it plays Idle, and only when the 3–7 s pause runs out does it pick the
        // next point.
        if (wait > 0f)
        {
            wait -= Time.deltaTime;
            anim?.Play(UnitAnim.A.Idle);
            if (wait <= 0f) Next();
            return;
        }
        // Arrival means within 0.6 units once the path is computed; the pause starts here and Next
        // waits for it to expire.
        if (!agent.pathPending && agent.remainingDistance < 0.6f)
        {
            wait = Random.Range(3f, 7f);
            return;
        }
        // Below 0.2 units per second the walk cycle gives way to Idle; the speed value is passed
        // along with the clip.
        anim?.Play(spd > 0.2f ? UnitAnim.A.Walk : UnitAnim.A.Idle, spd);
    }
}

/// <summary>Chicken: peck pecking about near its pen.</summary>
public class Chicken : MonoBehaviour
{
    public Vector3 home;
    Vector3 target;
    float t, peck;
    Transform body; Quaternion baseRot;

    void Start()
    {
        // The first child is bobbed and tilted, so the root's own rotation stays free for
        // steering. Without a child the root itself is tilted.
        body = transform.childCount > 0 ? transform.GetChild(0) : transform;
        baseRot = body.localRotation;
        Pick();
        // Replaces the 1.5–4 s timer set by Pick, so chickens spawned together don't all move off
        // at once.
        t = Random.Range(0f, 3f);
    }
    /// <summary>
    /// The target lies within 3 units of home on each axis, snapped to ground; t is how long to
    /// stand once it is reached.
    /// </summary>
    void Pick() { target = Ambient.Ground(home + new Vector3(Random.Range(-3f, 3f), 0, Random.Range(-3f, 3f))); t = Random.Range(1.5f, 4f); }

    void Update()
    {
        Vector3 to = target - transform.position; to.y = 0;
        // Within 0.15 units of the target counts as arrived.
        if (to.magnitude > 0.15f)
        {
            Quaternion want = Quaternion.LookRotation(to);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, 240f * Time.deltaTime);
            // The step follows the current facing, turning at 240° per second, so paths curve. The
            // step is at most 0.7 units per second and never longer than the remaining distance.
            transform.position = Ambient.Ground(transform.position + transform.forward * Mathf.Min(to.magnitude, 0.7f * Time.deltaTime));
            // bobbing walk
            // A chicken without a child bobs by its rotation alone; its root holds its walk.
            if (body != transform) body.localPosition = new Vector3(0, Mathf.Abs(Mathf.Sin(Time.time * 14f)) * 0.04f, 0);
            body.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(Time.time * 14f) * 6f) * baseRot;
        }
        else
        {
            // t only counts down while standing, so the idle time starts when the chicken arrives.
            t -= Time.deltaTime; peck += Time.deltaTime;
            // pecking: dip head down periodically while standing
            float dip = Mathf.Max(0f, Mathf.Sin(peck * 9f));
            body.localRotation = Quaternion.Euler(dip * 35f, 0, 0) * baseRot;
            if (body != transform) body.localPosition = Vector3.zero;
            if (t <= 0f) Pick();
        }
    }
}
