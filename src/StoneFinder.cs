using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Makes sure the town has stone to quarry: at least three stone nodes within 40 m of the Town
/// Center. Where the scene holds fewer, the missing ones are placed on free, walkable ground 26 to
/// 38 m out (past the first houses, inside the palisade), away from roads, the river and other
/// nodes, starting on the side away from the river; failing that, on explored ground just outside
/// the palisade (50 to 64 m). A new stone copies a stone of the scene (model, collider, amount) or
/// is a plain grey rock. The spots depend only on the scene, so a saved town finds its stones
/// again. Runs at every town's start (Bootstrap); Placed and NearTown count what the last run
/// placed.
/// </summary>
public static class StoneFinder
{
    const int Want = 3;
    const float Near = 40f;

    public static int Placed { get; private set; }
    public static int NearTown { get; private set; }

    public static void Ensure()
    {
        Placed = 0; NearTown = 0;
        // Scene objects may not have started yet, so nothing here relies on Game's registries.
        var tc = Object.FindObjectsByType<Building>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b && !b.dead && b.team == Team.Player && b.kind == BuildKind.TownCenter);
        Vector3 town = tc ? tc.transform.position : Vector3.zero;
        var nodes = Object.FindObjectsByType<ResourceNode>(FindObjectsSortMode.None).Where(n => n && !n.isShoal).ToList();
        var stones = nodes.Where(n => n.type == Res.Stone && !n.depleted)
                          .OrderBy(n => Flat(n.transform.position - town).sqrMagnitude).ToList();
        int have = stones.Count(n => Flat(n.transform.position - town).magnitude < Near);
        if (have >= Want) return;
        var taken = nodes.Select(n => n.transform.position).ToList();
        var template = stones.FirstOrDefault();
        // Spots go round from the side facing away from the river, 15° at a time to either hand.
        float away = town.x < Roads.RiverX(town.z) ? 180f : 0f;
        foreach (var band in new[] { new Vector2(26f, 38f), new Vector2(50f, 64f) })
            for (float r = band.x; r <= band.y && have + Placed < Want; r += 3f)
                for (int s = 0; s < 24 && have + Placed < Want; s++)
                {
                    float a = (away + (s % 2 == 0 ? 1 : -1) * ((s + 1) / 2) * 15f) * Mathf.Deg2Rad;
                    var p = town + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    if (!Free(ref p, town, r, taken)) continue;
                    Place(template, p, Placed);
                    taken.Add(p);
                    Placed++;
                    if (r < Near) NearTown++;
                }
        Debug.Log($"[StoneFinder] town had {have} stone(s) within {Near:0} m; placed {Placed} ({NearTown} near town)");
    }

    // Walkable, dry, off the roads, clear of buildings and props, 6 m from any node, on the town's
    // bank, and near town or explored.
    static bool Free(ref Vector3 p, Vector3 town, float r, List<Vector3> taken)
    {
        var g = Game.I;
        if (g && (p.x < g.mapMin.x + 8f || p.z < g.mapMin.y + 8f || p.x > g.mapMax.x - 8f || p.z > g.mapMax.y - 8f)) return false;
        if (Roads.InWater(p) || Roads.NearRiver(p, 4f) || !Roads.SameBank(p, town)) return false;
        if (Roads.Dist(new Vector2(p.x, p.z)) < 5f) return false;
        foreach (var q in taken) if (Flat(q - p).sqrMagnitude < 36f) return false;
        if (r >= Near && Fog.I && !Fog.I.IsExplored(p)) return false;
        p.y = Game.GroundY(p);
        if (!NavMesh.SamplePosition(p, out var h, 1.5f, 1) || Flat(h.position - p).sqrMagnitude > 1f) return false;
        foreach (var c in Physics.OverlapSphere(p + Vector3.up * 1.5f, 2.5f, ~0, QueryTriggerInteraction.Ignore))
            if (!(c is TerrainCollider)) return false;
        return true;
    }

    static void Place(ResourceNode template, Vector3 p, int i)
    {
        var rot = Quaternion.Euler(0f, 37f + i * 71f, 0f);
        if (template)
        {
            var copy = Object.Instantiate(template.gameObject, p, rot);
            copy.name = "Stone";
            copy.GetComponent<ResourceNode>().depleted = false;
            return;
        }
        var go = new GameObject("Stone");
        go.transform.position = p;
        go.transform.rotation = rot;
        var rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);   // its collider takes the taps
        rock.name = "Model";
        rock.transform.SetParent(go.transform, false);
        rock.transform.localPosition = Vector3.up * 0.35f;
        rock.transform.localScale = new Vector3(2.4f, 1.3f, 2f);
        var mpb = new MaterialPropertyBlock();
        mpb.SetColor("_BaseColor", new Color(0.55f, 0.53f, 0.5f));
        rock.GetComponent<Renderer>().SetPropertyBlock(mpb);
        var node = go.AddComponent<ResourceNode>();
        node.type = Res.Stone;
        node.amount = 150f;
        node.radius = 1.4f;
    }

    static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
}
