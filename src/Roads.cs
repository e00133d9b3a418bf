/*
 * Defines road polylines for two map layouts and answers geometry queries against them. The A to F
 * properties pick a layout from Worms, All gathers the current six, and Dist, Crossings and
 * RingCrossings scan every segment of that set. The river is a sine-wobbled centre line giving x
 * for each z. The pond is a wobbly circle that only the standard layout's water tests use.
 */
using UnityEngine;
using System.Collections.Generic;

// Road network: spines out of town and spurs off them as polylines, plus the
// river and pond used for water tests. Two layouts, switched by Worms.
public static class Roads {
    public const float TownR = 46;  // matches Art's outer wall

    // Selects the alternate road, river and landing layout.
    public static bool Worms = false;

    // ---------- spines ----------
    static readonly Vector2[] sA = {new Vector2(0,-10),new Vector2(0,-46),new Vector2(-6,-80),new Vector2(-14,-110)};
    static readonly Vector2[] sB = {new Vector2(-8,0),new Vector2(-46,3),new Vector2(-80,10),new Vector2(-110,12)};
    static readonly Vector2[] sC = {new Vector2(8,-2),new Vector2(30,-6),new Vector2(46,-7),new Vector2(52,-8)};
    static readonly Vector2[] sD = {new Vector2(0,10),new Vector2(-4,30),new Vector2(-10,46),new Vector2(-20,80),new Vector2(-24,110)};
    // ---------- spurs ----------
    static readonly Vector2[] sE = {new Vector2(-20,8),new Vector2(-20,26)};
    static readonly Vector2[] sF = {new Vector2(6,6),new Vector2(20,13),new Vector2(30,26)};

    // ---------- alternate layout ----------
    static readonly Vector2[] wA = {new Vector2(0,-10),new Vector2(0,-46),new Vector2(6,-80),new Vector2(10,-110)};
    static readonly Vector2[] wB = {new Vector2(-8,0),new Vector2(-46,-8),new Vector2(-80,-16),new Vector2(-110,-20)};
    static readonly Vector2[] wC = {new Vector2(8,-2),new Vector2(30,4),new Vector2(46,8),new Vector2(52,16),new Vector2(54,28),new Vector2(54,42)};
    static readonly Vector2[] wD = {new Vector2(-10,8),new Vector2(4,18),new Vector2(16,22),new Vector2(28,16),new Vector2(36,12)};
    static readonly Vector2[] wE = {new Vector2(0,10),new Vector2(6,28),new Vector2(8,46),new Vector2(12,70)};
    static readonly Vector2[] wF = {new Vector2(-6,-8),new Vector2(-24,16),new Vector2(-36,24)};

    /// <summary>
    /// Pond centre, shared by both layouts; the water tests use it only when Worms is false.
    /// </summary>
    public static readonly Vector2 PondC = new Vector2(15.5f,3);

    public static Vector2[] A => Worms ? wA : sA;
    public static Vector2[] B => Worms ? wB : sB;
    public static Vector2[] C => Worms ? wC : sC;
    public static Vector2[] D => Worms ? wD : sD;
    public static Vector2[] E => Worms ? wE : sE;
    public static Vector2[] F => Worms ? wF : sF;
    /// <summary>
    /// Builds a fresh array on each read, following the current value of Worms.
    /// </summary>
    public static Vector2[][] All => new[]{A,B,C,D,E,F};

    public static Vector3 Landing => Worms ? new Vector3(54,0,42) : new Vector3(63,0,74);

    public static float Dist(Vector2 p) { Vector2 d; return Dist(p,out d); }
    public static float Dist(Vector2 p, out Vector2 dir) {
        // Starts from 999 so any real segment wins; dir becomes the unit direction of the nearest
        // segment, from its earlier vertex to its later one, and stays up if nothing is nearer.
        float best=999; dir=Vector2.up;
        foreach (var path in All)
            for (int i=0;i<path.Length-1;i++) {
                float d = SegDist(p, path[i], path[i+1]);
                if (d<best) { best=d; dir=(path[i+1]-path[i]).normalized; }
            }
        return best;
    }

    // Points where the segment a-b crosses a road, with the road's direction there
    public static List<(Vector2 p,Vector2 dir)> Crossings(Vector2 a, Vector2 b) {
        // Collects every hit in road order; since Intersect accepts segment ends, a point where
        // two road segments meet can appear once for each.
        var L = new List<(Vector2,Vector2)>();
        foreach (var path in All)
            for (int i=0;i<path.Length-1;i++) {
                Vector2 x;
                if (Intersect(a,b,path[i],path[i+1],out x))
                    L.Add((x,(path[i+1]-path[i]).normalized));
            }
        return L;
    }

    // Points where the roads cross the town ring, cached per layout.
    static List<(Vector2 p,Vector2 dir)> ring;
    static bool ringWorms;
    public static List<(Vector2 p,Vector2 dir)> RingCrossings() {
        // Reused until Worms changes; a layout switch rebuilds the list on the next call.
        if (ring != null && ringWorms==Worms) return ring;
        ringWorms=Worms;
        ring = new List<(Vector2,Vector2)>();
        foreach (var path in All)
            for (int i=0;i<path.Length-1;i++) {
                float da = path[i].magnitude, db = path[i+1].magnitude;
                // A positive product means both ends lie on the same side of the ring, so the
                // segment cannot cross it.
                if ((da-TownR)*(db-TownR)>0) continue;
                float lo=0, hi=1;
                // Thirty halvings narrow the crossing to about a billionth of the segment, and lo
                // always stays on the same side of the ring as path[i].
                for (int j=0;j<30;j++) {
                    float m=(lo+hi)/2;
                    if ((Vector2.Lerp(path[i],path[i+1],m).magnitude - TownR)*(da-TownR) > 0) lo=m; else hi=m;
                }
                ring.Add((Vector2.Lerp(path[i],path[i+1],(lo+hi)/2), (path[i+1]-path[i]).normalized));
            }
        return ring;
    }
    // Segment–segment intersection
    static bool Intersect(Vector2 p1,Vector2 p2,Vector2 q1,Vector2 q2, out Vector2 x) {
        x=default;
        var r=p2-p1; var s=q2-q1;
        float den = r.x*s.y - r.y*s.x;
        // A near-zero cross product means parallel or collinear segments, reported as no crossing.
        if (Mathf.Abs(den)<1e-5f) return false;
        var w=q1-p1;
        float t=(w.x*s.y - w.y*s.x)/den;
        float u=(w.x*r.y - w.y*r.x)/den;
        // t and u are the fractions along each segment, and both must lie in 0..1 for the hit to
        // fall on both.
        if (t<0||t>1||u<0||u>1) return false;
        x=p1+r*t; return true;
    }

    public const float RiverHalf = 7f;
    /// <summary>
    /// Centre-line x for depth z, wobbling around 64; at z = 0 the standard layout gives 64 +
    /// 2·sin(1.3) ≈ 65.9.
    /// </summary>
    public static float RiverX(float z) => Worms
        ? 64 + 4*Mathf.Sin(z/20f+0.4f) + 2.2f*Mathf.Sin(z/8f+2.1f)
        : 64 + 5*Mathf.Sin(z/23f) + 2*Mathf.Sin(z/9f+1.3f);
    public static bool InWater(Vector3 p) => Mathf.Abs(p.x - RiverX(p.z)) < RiverHalf || (!Worms && PondDist(new Vector2(p.x,p.z)) < 0);
    /// <summary>
    /// extra widens both tests: with the default 6, a point is near within 13 units of the centre
    /// line or 4 of the pond edge.
    /// </summary>
    public static bool NearRiver(Vector3 p, float extra=6) => Mathf.Abs(p.x - RiverX(p.z)) < RiverHalf+extra || (!Worms && PondDist(new Vector2(p.x,p.z)) < 2.5f+extra*.25f);
    /// <summary>
    /// Compares which side of the river centre line each point lies on; the pond plays no part.
    /// </summary>
    public static bool SameBank(Vector3 a, Vector3 b) => (a.x < RiverX(a.z)) == (b.x < RiverX(b.z));

    // Pond outline radius by angle around PondC
    static float PondR(float a) => 4.3f + 0.6f*Mathf.Sin(2*a+0.7f) + 0.35f*Mathf.Sin(3*a+2.1f);
    // Negative inside the pond.
    public static float PondDist(Vector2 p) {
        var d = p - PondC;
        return d.magnitude - PondR(Mathf.Atan2(d.y, d.x));
    }

    public static float SegDist(Vector2 p, Vector2 a, Vector2 b) {
        // Projects p onto ab and clamps to the segment, so points beyond an end measure to that
        // endpoint.
        var ab=b-a; float t=Mathf.Clamp01(Vector2.Dot(p-a,ab)/ab.sqrMagnitude);
        return Vector2.Distance(p, a+ab*t);
    }
}
