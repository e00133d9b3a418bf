using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

// Wall line tool: drag the two handles to lay a palisade line, then confirm.
// The cost is paid up front and the selected villagers are sent to build the sections.
// Sections are skipped where the ground is off the map, unexplored far from home,
// off the navmesh, or blocked by buildings or resources.
public class WallTool : MonoBehaviour
{
    public static WallTool I;

    public enum Mode { None, Wall, Gate }
    public Mode mode = Mode.None;
    public const float SegLen = 8.2f;          // palisade piece spacing
    public static bool Verbose;               // log block reasons and gap changes
    private const float RingR = 46f;          // radius of the home wall ring
    private Vector3 a, b;
    private bool hasLine;
    private int grab;                          // 0 none, 1 A, 2 B
    private GameObject hA, hB;

    // Wall plan: which sections will be built and what it costs.
    public Cost PlanCost;
    public int PlanNew;                        // sections not already standing
    public int PlanGates;
    public int PlanBlocked;

    // Gate tool state.
    private Building gateOn;                   // existing wall section being upgraded
    private Building hiddenSeg;
    private Vector3 gatePos;
    private float gateYaw;
    private bool gateOk;
    private GameObject gateGhost;
    private List<GameObject> crossMarks = new List<GameObject>();
    private Vector2 downScreen;
    private Vector3 downWorld;
    private bool pendingNew;
    public static int UpCount;                // every WallTool.Up seen (debug)

    /// <summary>
    /// Unity's bool conversion makes this false once the tool object is destroyed.
    /// </summary>
    public static bool Active => I && I.mode != Mode.None;

    // Dragging near the screen edge pans the camera: 12% of the screen from each
    // edge, faster the deeper the cursor is, so a wall can be drawn longer than
    // the current view. Spawns the tool if it isn't here.
    public const float EdgeMargin = 0.12f;
    public static void Ensure() { if (!I) new GameObject("WallTool").AddComponent<WallTool>(); }

    void Awake() { I = this; }

    private sealed class Seg { public Vector3 mid; public float yaw; public float scale; public bool gate, blocked, exists; }
    private readonly List<Seg> plan = new List<Seg>();
    private readonly List<GameObject> segGhosts = new List<GameObject>();
    private readonly List<GameObject> gateGhosts = new List<GameObject>();
    private readonly Dictionary<GameObject, List<Material>> ghostMats = new Dictionary<GameObject, List<Material>>();

    public bool PlanOk => PlanNew > 0 && PlanBlocked == 0;
    public Vector3 GatePos => gatePos;

    public void Begin(Mode m)
    {
        var g = Game.I;
        g.CancelPlacement();
        End();
        mode = m;
        var cam = Camera.main;
        // A point slightly above screen center; falls back to the origin if no terrain is there.
        Vector3 c = Ground(new Vector2(Screen.width * 0.5f, Screen.height * 0.55f)) ?? Vector3.zero;
        if (m == Mode.Wall)
        {
            Vector3 right = cam.transform.right; right.y = 0f; right.Normalize();
            // The starting line is 16m wide, following the camera's flattened right axis.
            a = Snap(c - right * 8f);
            b = Snap(c + right * 8f);
            hasLine = true;
            hA = MakeHandle(); hB = MakeHandle(); Rebuild();
            g.Toast("Drag the gold handles to lay the wall. Drag the ground to look around.");
        }
        else
        {
            // Gate mode: gold markers on the wall ring's road crossings, the gate
            // ghost starts at the crossing nearest the screen center.
            foreach (var cr in Roads.RingCrossings())
            {
                var go = Fx.MakeRing(null, 3.2f, new Color(1.5f, 1.15f, 0.35f, 0.9f), g.ringMaterial);
                go.name = "RoadMark";
                go.transform.position = OnGround(new Vector3(cr.Item1.x, 0f, cr.Item1.y)) + Vector3.up * 0.15f;
                crossMarks.Add(go);
            }
            PickGate(c, true);
            g.Toast("Drag the gate onto a wall section or a road opening (gold rings).");
        }
    }

    public void End()
    {
        mode = Mode.None;
        hasLine = false; grab = 0;
        plan.Clear();
        foreach (var go in segGhosts.Concat(gateGhosts)) if (go) Destroy(go);
        // Ghost materials are destroyed along with the ghosts they belong to.
        foreach (var kv in ghostMats) foreach (var m in kv.Value) if (m) Destroy(m);
        segGhosts.Clear(); gateGhosts.Clear(); ghostMats.Clear();
        if (hA) Destroy(hA);
        if (hB) Destroy(hB);
        if (gateGhost) Destroy(gateGhost);
        gateGhost = null;
        // Restores any wall section hidden under the gate ghost.
        ShowSeg(null);
        foreach (var go in crossMarks) if (go) Destroy(go);
        crossMarks.Clear();
    }

    /// <summary>
    /// The grab radius is at least 120px, otherwise 11% of the short screen side, e.g. 238px at
    /// 2160.
    /// </summary>
    public static float GrabPx => Mathf.Max(120f, Mathf.Min(Screen.width, Screen.height) * 0.11f);
    public bool Grabbing => grab != 0;
    public Vector3 A => a;
    public Vector3 B => b;
    public bool HasLine => hasLine;
    public Vector2 LastEdgePan { get; private set; }

    public bool Down(Vector2 screen)
    {
        Vector3? g = Ground(screen);
        if (g == null) return false;
        // In gate mode every press on the ground is taken by the tool.
        if (mode == Mode.Gate) { PickGate(g.Value, false); return true; }
        var cam = Camera.main;
        downScreen = screen; downWorld = g.Value; pendingNew = false;
        // Without a line both distances are 9999, so no handle can be grabbed.
        float da = hasLine ? Vector2.Distance(cam.WorldToScreenPoint(a), screen) : 9999f;
        float db = hasLine ? Vector2.Distance(cam.WorldToScreenPoint(b), screen) : 9999f;
        float grabR = GrabPx;
        // On a tie B wins, so overlapping handles always drag B.
        if (db < grabR && db <= da) grab = 2;
        else if (da < grabR) grab = 1;
        else { grab = 0; pendingNew = true; }    // empty tap: Up moves end B here
        // False for an empty tap, so the caller can treat the press as something else.
        // CancelPending drops the queued tap move.
        return grab != 0;
    }

    public void Drag(Vector2 screen)
    {
        if (mode == Mode.Gate)
        {
            Vector3? gg = Ground(screen);
            if (gg != null) PickGate(gg.Value, false);
            return;
        }
        if (grab == 0) return;
        EdgePan(screen);
        Vector3? g = Ground(screen);
        if (g == null) return;
        if (grab == 1) a = Snap(g.Value);
        else b = Snap(g.Value);
        Rebuild();
    }

    private void EdgePan(Vector2 screen)
    {
        LastEdgePan = Vector2.zero;
        if (!CameraRig.I) return;
        float m = Screen.width * EdgeMargin;
        float mh = Screen.height * EdgeMargin;
        // The pan amount is 0 at the margin's inner line and 1 at the screen edge. On a 1920 wide
        // screen the margin is 230px, so x=115 gives -0.5.
        float dxAmt = screen.x < m ? -(1f - screen.x / m) : screen.x > Screen.width - m ? (screen.x - (Screen.width - m)) / m : 0f;
        float dyAmt = screen.y < mh ? -(1f - screen.y / mh) : screen.y > Screen.height - mh ? (screen.y - (Screen.height - mh)) / mh : 0f;
        Vector2 dir = new Vector2(Mathf.Clamp(dxAmt, -1f, 1f), Mathf.Clamp(dyAmt, -1f, 1f));
        if (dir == Vector2.zero) return;
        // Clamping dt keeps a frame hitch from jumping the camera. Unscaled time keeps panning
        // while time is scaled or paused.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        float speed = 0.9f * Mathf.Min(Screen.width, Screen.height);   // px/sec at full edge-in
        // Squaring keeps the pan slow near the margin. At 0.5 depth on a 1080-high screen it moves
        // 0.25×972 = 243 px/s.
        Vector2 move = new Vector2(dir.x * Mathf.Abs(dir.x), dir.y * Mathf.Abs(dir.y)) * speed * dt;
        CameraRig.I.PanPixels(-move);
        LastEdgePan = move;
    }

    public void CancelPending() { pendingNew = false; grab = 0; }

    public void Up(Vector2 screen)
    {
        UpCount++;
        if (pendingNew && mode == Mode.Wall)           // never dragged: a tap moves end B here
        {
            Vector3? g = Ground(screen);
            if (g != null) { b = Snap(g.Value); hasLine = true; Rebuild(); }
        }
        pendingNew = false;
        grab = 0;
    }

    // Direct placement: the same line a drag would draw.
    public void SetLine(Vector3 from, Vector3 to) { a = Snap(from); b = Snap(to); hasLine = true; Rebuild(); }
    public void SetGateAt(Vector3 p) { PickGate(p, false); }

    // Ends snap to whole meters, or to the nearest end of a standing palisade/gate
    // within 3.5m, so a new line joins an existing wall.
    private Vector3 Snap(Vector3 p)
    {
        p.x = Mathf.Round(p.x);
        p.z = Mathf.Round(p.z);
        const float snapR = 3.5f;
        float best = snapR;
        Vector3? near = null;
        foreach (var bd in Game.I.buildings)
        {
            if (bd.dead || (bd.kind != BuildKind.Palisade && bd.kind != BuildKind.Gate)) continue;
            // Half-lengths: 4.1 is half of SegLen for a palisade and 4.6 for a gate, both scaled
            // by x. A palisade at scale 1.22 has ends about 5m from its center.
            float half = (bd.kind == BuildKind.Gate ? 4.6f : 4.1f) * bd.transform.localScale.x;
            for (int side = 1; side >= -1; side -= 2)
            {
                Vector3 c = bd.transform.position + bd.transform.right * half * side;  // piece ends
                float d = Vector2.Distance(new Vector2(c.x, c.z), new Vector2(p.x, p.z));
                // best starts at snapR, so only piece ends closer than 3.5m can capture the point.
                if (d < best) { best = d; near = c; }
            }
        }
        if (near != null) p = near.Value;
        // Height is resampled even for a snapped piece end, so the handle sits on the terrain.
        return OnGround(p);
    }

    private static Vector3 OnGround(Vector3 p)
    {
        var terrain = Terrain.activeTerrain;
        // SampleHeight is relative to the terrain's own position, so that offset is added back.
        if (terrain) p.y = terrain.SampleHeight(p) + terrain.transform.position.y;
        return p;
    }

    private static Vector3? Ground(Vector2 screen)
    {
        var terrain = Terrain.activeTerrain;
        var cam = Camera.main;
        // Only the terrain collider is hit, so buildings and units never intercept the pick.
        if (terrain && terrain.GetComponent<TerrainCollider>().Raycast(cam.ScreenPointToRay(screen), out var hit, 2000f))
            return hit.point;
        return null;
    }

    private static bool IsWall(Building bd) => bd && !bd.dead && (bd.kind == BuildKind.Palisade || bd.kind == BuildKind.Gate);

    // Plan: sample the line every SegLen meters; a sample near an existing wall
    // piece is skipped (so drawing a new line across yours or finishing an old
    // wall only builds the missing bits). A blocked sample stays in the plan but
    // is reported, not built, so one bad end (a tree, a river) doesn't lose the wall.
    void Rebuild()
    {
        plan.Clear();
        PlanCost = default; PlanNew = PlanGates = PlanBlocked = 0;
        Vector3 d = b - a; d.y = 0f;
        float len = d.magnitude;
        // Below 2.5m the plan stays empty and the loops below hide every pooled ghost.
        if (len >= 2.5f)
        {
            // Divides the line into whole sections and then stretches them to fit exactly. For
            // example, len 20 gives round(2.44)=2 sections of 10m, each at scale 10/8.2≈1.22.
            // Anything from 2.5m up to 12.3m gives one section.
            int count = Mathf.Max(1, Mathf.RoundToInt(len / SegLen));
            float seg = len / count;
            Vector3 u = d / len;
            // Unity yaw turns clockwise seen from above, so the angle is negated to point each
            // piece's local x axis along the line. Snap reads the piece ends from transform.right,
            // and scale.x stretches the length.
            float yaw = -Mathf.Atan2(u.z, u.x) * Mathf.Rad2Deg;
            var crossSeg = new HashSet<int>();             // sections that sit on a road's wall opening
            foreach (var cr in Roads.Crossings(new Vector2(a.x, a.z), new Vector2(b.x, b.z)))
            {
                float along = Vector2.Dot(cr.Item1 - new Vector2(a.x, a.z), new Vector2(u.x, u.z));
                // Each crossing is mapped to the section it falls in. A crossing at or just past
                // either end is clamped to the first or last section. Two crossings in one section
                // make a single gate.
                crossSeg.Add(Mathf.Clamp(Mathf.FloorToInt(along / seg), 0, count - 1));
            }
            for (int i = 0; i < count; i++)
            {
                Vector3 mid = OnGround(a + u * (seg * (i + 0.5f)));
                // Scale never drops below 0.5, so a short line still shows a visible piece.
                var s = new Seg { mid = mid, yaw = yaw, scale = Mathf.Max(0.5f, seg / SegLen), gate = crossSeg.Contains(i) };
                s.exists = Game.I.buildings.Any(bd => IsWall(bd) && Flat(bd.transform.position - s.mid).magnitude < 3.2f);
                // Only sections that don't already stand are tested for blocking, so PlanBlocked
                // never counts existing wall.
                if (!s.exists) s.blocked = Blocked(s.mid, seg, yaw);
                if (!s.exists)
                {
                    if (s.blocked) PlanBlocked++;
                    else
                    {
                        PlanNew++;
                        if (s.gate) PlanGates++;
                        PlanCost = PlanCost + Defs.Builds[s.gate ? BuildKind.Gate : BuildKind.Palisade].cost;
                    }
                }
                plan.Add(s);
            }
        }
        // Ghosts: one per planned slot, palisade pool vs gate pool.
        int pi = 0, gi = 0;
        foreach (var s in plan)
        {
            if (s.exists) continue;
            var go = s.gate ? Ghost(gateGhosts, ref gi, BuildKind.Gate) : Ghost(segGhosts, ref pi, BuildKind.Palisade);
            go.transform.position = s.mid;
            go.transform.rotation = Quaternion.Euler(0f, s.yaw, 0f);
            // Gates keep full width; only palisades stretch to the section length.
            go.transform.localScale = new Vector3(s.gate ? 1f : s.scale, 1f, 1f);
            Color c = s.blocked ? new Color(1.35f, 0.38f, 0.3f, 0.55f) : s.gate ? new Color(1.5f, 1.15f, 0.35f, 0.6f) : new Color(0.55f, 1.25f, 0.6f, 0.55f);
            foreach (var m0 in ghostMats[go]) m0.SetColor("_BaseColor", c);
        }
        // Spare pooled ghosts are hidden and reused, and destroyed only in End.
        for (int i = pi; i < segGhosts.Count; i++) segGhosts[i].SetActive(false);
        for (int i = gi; i < gateGhosts.Count; i++) gateGhosts[i].SetActive(false);
        PlaceHandles();
    }

    GameObject Ghost(List<GameObject> pool, ref int used, BuildKind k)
    {
        if (used < pool.Count) { var go0 = pool[used++]; go0.SetActive(true); return go0; }
        var mats = new List<Material>();
        var go = Game.I.MakeGhost(Game.I.PrefabFor(k), mats);
        ghostMats[go] = mats;
        pool.Add(go);
        used++;
        return go;
    }

    // Can a wall section stand here? In-bounds, explored (or near home), on the
    // navmesh, and the box (radius ~0.42*seg) is clear of everything but terrain,
    // units and other wall pieces.
    bool Blocked(Vector3 mid, float seg, float yaw)
    {
        var game = Game.I;
        // Sections must stay 4m inside the map bounds.
        if (mid.x < game.mapMin.x + 4f || mid.z < game.mapMin.y + 4f || mid.x > game.mapMax.x - 4f || mid.z > game.mapMax.y - 4f)
            return true;
        // Unexplored ground is allowed within 56m of the origin, which is 10m beyond the 46m ring.
        if (Fog.I && !Fog.I.IsExplored(mid)) { if (Flat(mid).magnitude > 56f) return true; }   // unexplored ground is fine only near home
        if (!NavMesh.SamplePosition(mid, out _, 2f, -1)) { if (Verbose) Debug.Log($"[WallTool] blocked at {mid}: off navmesh"); return true; }
        // The box spans 84% of the section length, 0.9m across, and from 0.5m to 3.5m above the
        // ground. Trigger colliders are ignored.
        foreach (var hit in Physics.OverlapBox(mid + Vector3.up * 2f, new Vector3(seg * 0.42f, 1.5f, 0.45f), Quaternion.Euler(0f, yaw, 0f), ~0, QueryTriggerInteraction.Ignore))
        {
            // Terrain, units and wall pieces never block, so sections can meet or overlap existing
            // wall.
            if (hit is TerrainCollider) continue;
            if (hit.GetComponentInParent<Unit>()) continue;
            if (IsWall(hit.GetComponentInParent<Building>())) continue;
            if (Verbose) Debug.Log($"[WallTool] blocked at {mid} by {hit.name} ({(hit.transform.parent ? hit.transform.parent.name : "-")})");
            return true;
        }
        return false;
    }

    GameObject MakeHandle()
    {
        var go = Fx.MakeRing(null, 1f, new Color(1.6f, 1.2f, 0.35f, 1f), Game.I.ringMaterial);
        go.name = "WallHandle";
        var inner = Fx.MakeRing(go.transform, 0.55f, new Color(1.6f, 1.2f, 0.35f, 1f), Game.I.ringMaterial);
        inner.transform.localPosition = Vector3.up * 0.01f;
        return go;
    }

    void PlaceHandles()
    {
        // Handle radius is 4% of camera distance with a floor of 1.4m, e.g. distance 60 gives 2.4.
        // Without a camera rig it is 2.
        float r = Mathf.Max(1.4f, CameraRig.I ? CameraRig.I.distance * 0.04f : 2f);
        if (hA) { hA.SetActive(hasLine); hA.transform.position = a + Vector3.up * 0.2f; hA.transform.localScale = Vector3.one * r * 2f; }
        if (hB) { hB.SetActive(hasLine); hB.transform.position = b + Vector3.up * 0.2f; hB.transform.localScale = Vector3.one * r * 2f; }
    }

    public string Summary()
    {
        if (mode == Mode.Gate)
        {
            if (!gateOk) return "Drag onto a wall section or a gold road ring";
            return $"Gate {Defs.Builds[BuildKind.Gate].cost.Short()}" + (gateOn ? "  (replaces this wall section)" : "  (on the road)");
        }
        if (PlanNew == 0) return PlanBlocked > 0 ? "Red: blocked. Move the handles." : "Drag across the ground to lay a wall";
        int ps = PlanNew - PlanGates;
        string s = $"{ps} section{(ps == 1 ? "" : "s")}" + (PlanGates > 0 ? $" + {PlanGates} gate{(PlanGates == 1 ? "" : "s")}" : "");
        return s + $"  ·  {PlanCost.Short()}" + (PlanBlocked > 0 ? $"  ·  {PlanBlocked} blocked (red, skipped)" : "") + (Game.I.CanAfford(PlanCost) ? "" : "  ·  not enough");
    }

    public void Confirm()
    {
        var g = Game.I;
        if (mode == Mode.Gate) { ConfirmGate(); return; }
        if (PlanNew == 0) { g.Toast(PlanBlocked > 0 ? "That wall is blocked" : "Drag to lay a wall first"); return; }
        if (!g.CanAfford(PlanCost)) { g.Toast($"Need {PlanCost}"); return; }
        g.Spend(PlanCost);
        Sfx.Play("sfx_place", 1.0f, 0.06f, 0.06f);
        var walls = new List<Building>();
        foreach (var s in plan)
        {
            // Skips exactly the slots left out of PlanCost, so the amount paid matches what is
            // placed.
            if (s.exists || s.blocked) continue;
            var wall = g.PlaceBuilding(s.gate ? BuildKind.Gate : BuildKind.Palisade, s.mid, s.yaw, false, Team.Player);
            // Palisades get the stretched length of the plan; gates stay at full width.
            if (!s.gate) wall.transform.localScale = new Vector3(s.scale, 1f, 1f);
            walls.Add(wall);
        }
        if (g.postPrefab && walls.Count > 0)
        {
            // The posts are attached to the first and last placed pieces, so replacing either
            // piece with a gate removes its post too.
            var aPost = Instantiate(g.postPrefab, a, Quaternion.identity); walls[0].extras.Add(aPost);
            var bPost = Instantiate(g.postPrefab, b, Quaternion.identity); walls[walls.Count - 1].extras.Add(bPost);
        }
        // Send selected villagers to work the wall, spread along its sections.
        var villagers = g.selection.Where(u => u.kind == UnitKind.Villager).ToList();
        for (int i = 0; i < villagers.Count; i++)
            villagers[i].CmdBuild(walls[Mathf.Min(i, walls.Count - 1) % walls.Count]);
        int gates = walls.Count(x => x.kind == BuildKind.Gate);
        g.Toast($"Wall started: {walls.Count - gates} section{(walls.Count - gates == 1 ? "" : "s")}" +
                (gates > 0 ? $" and {gates} gate{(gates == 1 ? "" : "s")} on the road" : "") +
                (PlanBlocked > 0 ? $" ({PlanBlocked} blocked skipped)" : "") +
                (villagers.Count == 0 ? ". Send villagers to build it." : ""));
        Debug.Log($"[WallTool] placed {walls.Count} ({gates} gates) cost {PlanCost} from {a} to {b}");
        End();
    }

    // Gate mode: snap the ghost to a free road crossing on the wall ring, or onto
    // one of the player's palisade sections, which the gate then replaces.
    private void PickGate(Vector3 w, bool initial)
    {
        var g = Game.I;
        ShowSeg(null);
        gateOn = null;
        gateOk = false;
        Building wall = null;
        // On the first pick best starts at 0, so no wall section can win and the nearest crossing
        // anywhere is chosen. Later picks accept a section within 6m.
        float best = initial ? 0f : 6f;
        foreach (var bd in g.buildings)
        {
            if (bd.dead || bd.kind != BuildKind.Palisade || bd.team != Team.Player) continue;
            float d = Flat(bd.transform.position - w).magnitude;
            if (d < best) { best = d; wall = bd; }
        }
        // Road crossing nearest the cursor: the first pick takes the nearest one
        // anywhere; after that only one within 8m, and only if no wall section is
        // closer. Crossings that already have a gate are skipped.
        (Vector2 pos, Vector2 dir)? cross = null;
        float bestC = initial ? 9999f : 8f;
        foreach (var c in Roads.RingCrossings())
        {
            var cp = new Vector3(c.Item1.x, 0f, c.Item1.y);
            // A crossing with any gate within 5m is skipped, whatever its team and even if
            // unfinished.
            if (g.buildings.Any(x => !x.dead && x.kind == BuildKind.Gate && Flat(x.transform.position - cp).magnitude < 5f))
                continue;                      // already taken
            float cd = Flat(cp - w).magnitude;
            // A crossing beats a wall section only when it is nearer to the cursor than that
            // section.
            if (cd < bestC && (wall == null || cd < best)) { bestC = cd; cross = c; }
        }
        if (cross != null)
        {
            var c = cross.Value;
            gatePos = OnGround(new Vector3(c.pos.x, 0f, c.pos.y));
            gateYaw = -Mathf.Atan2(c.dir.x, -c.dir.y) * Mathf.Rad2Deg;       // gate width axis ⊥ road through it
            gateOk = true;
        }
        else if (wall)
        {
            gateOn = wall;
            gatePos = wall.transform.position;
            gateYaw = wall.transform.eulerAngles.y;
            gateOk = true;
        }
        else gatePos = OnGround(w);
        if (!gateGhost)
        {
            var mats = new List<Material>();
            gateGhost = g.MakeGhost(g.PrefabFor(BuildKind.Gate), mats);
            ghostMats[gateGhost] = mats;
            var ring = Fx.MakeRing(gateGhost.transform, 4.2f, new Color(1.8f, 1.35f, 0.4f, 0.7f), g.ringMaterial);
            ring.name = "GateRing";
            ring.transform.localPosition = Vector3.up * 0.08f;
        }
        gateGhost.transform.position = gatePos;
        gateGhost.transform.rotation = Quaternion.Euler(0f, gateYaw, 0f);
        // Pulses brightness between 0.5 and 1.0. Update keeps it pulsing while the ghost holds
        // still.
        float p = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5f);
        Color c2 = gateOk ? new Color(2.1f * p, 1.55f * p, 0.4f, 0.8f) : new Color(1.35f, 0.38f, 0.3f, 0.55f);
        foreach (var m0 in ghostMats[gateGhost]) m0.SetColor("_BaseColor", c2);
        // The section being replaced is hidden so only the gate ghost shows there.
        if (gateOn && gateOk) ShowSeg(gateOn);
    }

    private void ShowSeg(Building hide)
    {
        if (hiddenSeg && hiddenSeg != hide)
            foreach (var r in hiddenSeg.GetComponentsInChildren<Renderer>())
                if (r.name != "SelRing") r.enabled = true;
        hiddenSeg = hide;
        if (!hide) return;
        foreach (var r in hide.GetComponentsInChildren<Renderer>())
            if (r.name != "SelRing") r.enabled = false;
    }

    private void ConfirmGate()
    {
        var g = Game.I;
        var cost = Defs.Builds[BuildKind.Gate].cost;
        if (!gateOk) { g.Toast("Drag the gate onto a wall section or a road opening"); return; }
        if (!g.CanAfford(cost)) { g.Toast($"Need {cost}"); return; }
        g.Spend(cost);
        Sfx.Play("sfx_place", 1.0f, 0.06f, 0.06f);
        if (gateOn)
        {
            // The section is taken out of the list now because Destroy only takes effect at the
            // end of the frame. Until then Snap, PickGate and TickGaps would still count it.
            g.buildings.Remove(gateOn);
            // Extras such as the end posts go with the section they were attached to.
            foreach (var go in gateOn.extras) if (go) Destroy(go);
            Destroy(gateOn.gameObject);
        }
        var gate = g.PlaceBuilding(BuildKind.Gate, gatePos, gateYaw, false, Team.Player);
        foreach (var u in g.selection.Where(u => u.kind == UnitKind.Villager)) u.CmdBuild(gate);
        g.Toast("Gate started" + (g.selection.Any(u => u.kind == UnitKind.Villager) ? "" : ". Send villagers to build it."));
        End();
    }

    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    void Update()
    {
        if (mode == Mode.Wall) PlaceHandles();                            // handles stay readable as the camera zooms
        // Match over: close the tool instead of leaving markers across the battle.
        if (mode != Mode.None && Game.I.gameOver) End();
        foreach (var go in crossMarks)
            if (go) go.transform.localScale = Vector3.one * 6.4f * (1f + 0.08f * Mathf.Sin(Time.unscaledTime * 4f));
        if (mode == Mode.Gate && gateGhost && gateOk && ghostMats.TryGetValue(gateGhost, out var mats))
        {
            float p = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5f);
            foreach (var m in mats) m.SetColor("_BaseColor", new Color(2.1f * p, 1.55f * p, 0.4f, 0.8f));
        }
        TickGaps();
    }

    public bool ShowGapMarkers = false;   // draw gold rings at open gaps
    // Ring-wall bookkeeping: points on the wall ring with no wall piece within 5.2m
    // are this team's gaps. Refreshed every 0.75s: walls in progress, gates done,
    // and whether each gap still has a direct NavMesh path through it.
    public IReadOnlyList<Vector2> GapDirs => gapDirs;   // outward unit dirs, found once the match is 0.5s old
    public int GapsOpen { get; private set; } = -1;
    public int WallsBuilding { get; private set; }
    public int GatesDone { get; private set; }
    private readonly List<Vector2> gapDirs = new List<Vector2>();
    private readonly List<GameObject> gapMarks = new List<GameObject>();
    private readonly List<bool> gapOpen = new List<bool>();
    private bool gapsInit;
    private float gapTimer;

    private void InitGaps()
    {
        gapsInit = true;
        var walls = Game.I.buildings.Where(x => IsWall(x)).Select(x => new Vector2(x.transform.position.x, x.transform.position.z)).ToList();
        // gapsInit is already set, so a match with no wall at 0.5s never tracks gaps.
        if (walls.Count == 0) return;       // nothing built at kickoff: no gaps tracked
        // 180 samples is one every 2°, about 1.6m apart on the 46m ring.
        const int res = 180;
        var standing = new bool[res];
        for (int i = 0; i < res; i++)
        {
            float ang = i * Mathf.PI * 2f / res;
            Vector2 p = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * RingR;
            standing[i] = walls.Any(w => Vector2.Distance(w, p) < 5.2f);
        }
        // The scan starts just past a standing sample, so a gap that wraps past angle 0 is found
        // once rather than split in two.
        int start = System.Array.IndexOf(standing, true);
        if (start < 0) return;              // no wall around the ring at all
        for (int k = 1; k <= res; k++)
        {
            int i = (start + k) % res;
            if (standing[i]) continue;
            int j = i;
            float sx = 0f, sy = 0f; int run = 0;
            // The gap direction is the sum of its samples' unit vectors, normalized, i.e. their
            // mean angle. Samples at 0°, 2° and 4° give 2°.
            while (!standing[j % res] && run < res) { float ang = (j % res) * Mathf.PI * 2f / res; sx += Mathf.Cos(ang); sy += Mathf.Sin(ang); j++; run++; }
            gapDirs.Add(new Vector2(sx, sy).normalized);
            // Jumps past the gap's samples so each gap is added only once.
            k += run;
        }
        for (int i = 0; i < gapDirs.Count; i++) gapOpen.Add(true);  // every gap is open at kickoff until proven walled
        Debug.Log($"[WallTool] quarter wall: {gapDirs.Count} gaps at " + string.Join(" ", gapDirs.Select(d => (d * RingR).ToString("0"))));
    }

    private void TickGaps()
    {
        if (!Game.I) return;
        // Waits until the match is 0.5s old so the starting walls exist before the ring is
        // sampled.
        if (!gapsInit) { if (Game.I.gameTime > 0.5f) InitGaps(); return; }
        // Runs on unscaled time, so checks keep going while the game is paused.
        if ((gapTimer -= Time.unscaledDeltaTime) > 0f) return;
        gapTimer = 0.75f;
        int open = 0;
        var path = new NavMeshPath();
        var gates = Game.I.buildings.Where(x => !x.dead && x.kind == BuildKind.Gate && x.team == Team.Player).ToList();
        for (int i = 0; i < gapDirs.Count; i++)
        {
            var d = gapDirs[i];
            // The probes sit 12m outside and inside the ring, at 58m and 34m from the origin. The
            // straight distance is about 24m, so a path under about 43m (×1.8) counts as direct.
            Vector3 w = new Vector3(d.x, 0f, d.y) * (RingR + 12f);
            Vector3 m = new Vector3(d.x, 0f, d.y) * (RingR - 12f);     // inside the ring
            // Open = a NavMesh path from outside to inside the ring exists, is fairly
            // direct, and neither passes a finished gate nor has one on the gap.
            bool o = false;
            if (NavMesh.SamplePosition(w, out var hw, 5f, -1) &&
                NavMesh.SamplePosition(m, out var hm, 5f, -1) &&
                NavMesh.CalculatePath(hw.position, hm.position, -1, path) &&
                path.status == NavMeshPathStatus.PathComplete)
            {
                float len = 0f;
                for (int k = 1; k < path.corners.Length; k++) len += Vector3.Distance(path.corners[k - 1], path.corners[k]);
                // A path corner within 6m of a finished gate means the way through is that gate,
                // not an open gap.
                bool threadsGate = gates.Any(gt => gt.complete && path.corners.Any(c => Flat(c - gt.transform.position).magnitude < 6f));
                bool gateOnGap = gates.Any(gt => gt.complete &&
                                                 Flat(gt.transform.position - new Vector3(d.x, 0f, d.y) * RingR).magnitude < 7f);
                o = len < Vector3.Distance(hw.position, hm.position) * 1.8f && !threadsGate && !gateOnGap;
            }
            if (Verbose && gapOpen[i] != o)
                Debug.Log($"[WallTool] gap {i} at {d * RingR:0} open={o} status={path.status}");
            gapOpen[i] = o;
            if (o) open++;
        }
        GapsOpen = open;
        // Counts unfinished wall pieces within 14m of the ring, i.e. 32 to 60m from the origin.
        WallsBuilding = Game.I.buildings.Count(x => IsWall(x) && !x.complete && Mathf.Abs(Flat(x.transform.position).magnitude - RingR) < 14f);
        GatesDone = gates.Count(x => x.complete);
        for (int i = 0; i < gapDirs.Count; i++)
        {
            // Markers are created once per gap and then only shown or hidden.
            if (gapMarks.Count <= i)
            {
                var go = Fx.MakeRing(null, 1f, new Color(1.6f, 1.2f, 0.35f, 0.95f), Game.I.ringMaterial);
                go.name = "GapMark";
                go.transform.position = OnGround(new Vector3(gapDirs[i].x, 0f, gapDirs[i].y) * RingR) + Vector3.up * 0.2f;
                go.transform.localScale = Vector3.one * 7f;
                gapMarks.Add(go);
            }
            gapMarks[i].SetActive(ShowGapMarkers && gapOpen[i]);
        }
    }
}
