using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// The explored map, one flag per 2 m cell over Game.mapMin..mapMax. Player units (not sheltered)
/// and player buildings open the ground within their line of sight (Defs los: a villager 16 m, the
/// scout 34 m, the Town Center 26 m) every frame; ground once explored stays open. Raiders show
/// only on explored ground. Placed in the scene by SceneBuilder; without it placement is never
/// fogged, Explore stops at once and the landing is never found.
/// </summary>
public class Fog : MonoBehaviour
{
    public static Fog I;
    public float cell = 2f;

    Vector2 min; int nx, nz;
    bool[] seen;
    // Circles that stay open whatever happens to the grid: x, z and radius.
    readonly List<Vector3> keep = new List<Vector3>();
    int stampedFrame = -1;
    NavMeshPath path;

    void Awake() { I = this; }

    void Update() { Refresh(); }

    /// <summary>Opens a circle once, e.g. where a scripted run points the camera.</summary>
    public void Reveal(Vector3 p, float r)
    {
        Grid();
        Open(p, r);
    }

    /// <summary>Opens a circle and keeps it open: the river guide, the landing, a shot's town.</summary>
    public void KeepRevealed(Vector3 p, float r)
    {
        Grid();
        var k = new Vector3(p.x, p.z, r);
        if (!keep.Contains(k)) keep.Add(k);
        Open(p, r);
    }

    public bool IsExplored(Vector3 p)
    {
        Refresh();
        foreach (var k in keep)
        {
            float dx = p.x - k.x, dz = p.z - k.y;
            if (dx * dx + dz * dz <= k.z * k.z) return true;
        }
        int i = Index(p);
        return i >= 0 && seen[i];
    }

    /// <summary>
    /// The nearest unexplored cell beside explored ground that the unit at <paramref name="from"/>
    /// can walk to. The search first keeps within <paramref name="reach"/> of
    /// <paramref name="anchor"/> (of <paramref name="from"/> when the anchor is default; reach 0 is
    /// the whole map) and widens to the whole map when that area holds none, so false means the
    /// land is explored. Cells by the river are skipped, as Unit.Go refuses them, and so are cells
    /// on the far bank. With an anchor (a stuck or riverside explorer) the anchor's own spot is
    /// skipped too, so a reroute picks another frontier.
    /// </summary>
    public bool FindFrontier(Vector3 from, out Vector3 goal, Vector3 anchor, float reach)
    {
        goal = from;
        Refresh();
        bool anchored = anchor != default(Vector3);
        Vector3 centre = anchored ? anchor : from;
        var near = new List<KeyValuePair<float, int>>();
        var far = new List<KeyValuePair<float, int>>();
        for (int z = 0; z < nz; z++)
            for (int x = 0; x < nx; x++)
            {
                int i = z * nx + x;
                if (seen[i] || !Beside(x, z)) continue;
                var c = Centre(x, z);
                // Units keep 4 m inside the map edge, as buildings do.
                if (c.x < min.x + 4f || c.z < min.y + 4f || c.x > min.x + nx * cell - 4f || c.z > min.y + nz * cell - 4f) continue;
                // Unit.Go refuses goals within 5 m of the river; a metre more keeps an explorer
                // that stops short of its goal from standing at the water.
                if (Roads.NearRiver(c, 6f) || !Roads.SameBank(c, from)) continue;
                if (anchored && Flat(c - anchor).sqrMagnitude < 9f) continue;
                var e = new KeyValuePair<float, int>(Flat(c - from).sqrMagnitude, i);
                if (reach <= 0f || Flat(c - centre).sqrMagnitude <= reach * reach) near.Add(e); else far.Add(e);
            }
        return Pick(near, from, out goal) || Pick(far, from, out goal);
    }

    // The nearest candidate with a complete path. Path checks are capped per call; past the cap the
    // nearest unchecked one is taken and the explorer's own reroute handles a dead end.
    bool Pick(List<KeyValuePair<float, int>> cands, Vector3 from, out Vector3 goal)
    {
        goal = from;
        if (cands.Count == 0) return false;
        cands.Sort((a, b) => a.Key.CompareTo(b.Key));
        if (path == null) path = new NavMeshPath();
        bool onMesh = NavMesh.SamplePosition(from, out var fh, 4f, NavMesh.AllAreas);
        int checks = 0;
        foreach (var e in cands)
        {
            var c = Centre(e.Value % nx, e.Value / nx);
            c.y = Game.GroundY(c);
            if (!NavMesh.SamplePosition(c, out var h, cell * 1.5f, 1)) continue;   // walkable area only
            if (Roads.NearRiver(h.position, 6f)) continue;
            if (!onMesh || checks >= 12) { goal = h.position; return true; }
            checks++;
            if (NavMesh.CalculatePath(fh.position, h.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)
            { goal = h.position; return true; }
        }
        return false;
    }

    // ---- Grid ---------------------------------------------------------

    // Built on first use over the map Game declares (±100 m without a Game); kept circles are
    // stamped again whenever the grid is rebuilt for another map.
    void Grid()
    {
        var g = Game.I;
        Vector2 lo = g ? g.mapMin : new Vector2(-100, -100), hi = g ? g.mapMax : new Vector2(100, 100);
        int wx = Mathf.Max(1, Mathf.CeilToInt((hi.x - lo.x) / cell)), wz = Mathf.Max(1, Mathf.CeilToInt((hi.y - lo.y) / cell));
        if (seen != null && lo == min && wx == nx && wz == nz) return;
        min = lo; nx = wx; nz = wz;
        seen = new bool[nx * nz];
        foreach (var k in keep) Open(new Vector3(k.x, 0, k.y), k.z);
    }

    // Once a frame: player sight opens the ground, raiders show only where it is open.
    void Refresh()
    {
        Grid();
        if (stampedFrame == Time.frameCount) return;
        stampedFrame = Time.frameCount;
        var g = Game.I;
        if (!g) return;
        foreach (var u in g.units)
            if (u && !u.dead && u.team == Team.Player && !u.inside && u.def != null) Open(u.transform.position, u.def.los);
        foreach (var b in g.buildings)
            if (b && !b.dead && b.team == Team.Player && b.def != null) Open(b.transform.position, b.def.los);
        foreach (var u in g.units)
            if (u && !u.dead && u.team == Team.Enemy) u.SetVisible(IsExplored(u.transform.position));
    }

    void Open(Vector3 p, float r)
    {
        int x0 = Mathf.Max(0, Mathf.FloorToInt((p.x - r - min.x) / cell)), x1 = Mathf.Min(nx - 1, Mathf.FloorToInt((p.x + r - min.x) / cell));
        int z0 = Mathf.Max(0, Mathf.FloorToInt((p.z - r - min.y) / cell)), z1 = Mathf.Min(nz - 1, Mathf.FloorToInt((p.z + r - min.y) / cell));
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                var c = Centre(x, z);
                float dx = c.x - p.x, dz = c.z - p.z;
                if (dx * dx + dz * dz <= r * r) seen[z * nx + x] = true;
            }
    }

    int Index(Vector3 p)
    {
        int x = Mathf.FloorToInt((p.x - min.x) / cell), z = Mathf.FloorToInt((p.z - min.y) / cell);
        return x < 0 || z < 0 || x >= nx || z >= nz ? -1 : z * nx + x;
    }

    Vector3 Centre(int x, int z) => new Vector3(min.x + (x + 0.5f) * cell, 0f, min.y + (z + 0.5f) * cell);

    // An unexplored cell is a frontier when one of its four neighbours is explored.
    bool Beside(int x, int z)
    {
        return (x > 0 && seen[z * nx + x - 1]) || (x < nx - 1 && seen[z * nx + x + 1])
            || (z > 0 && seen[(z - 1) * nx + x]) || (z < nz - 1 && seen[(z + 1) * nx + x]);
    }

    static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
}
