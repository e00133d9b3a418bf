// Stand-in for the Unity engine: physics queries answered from the colliders' geometry (no simulation).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        /// <summary>Every layer but "Ignore Raycast", as the engine's plain ray queries use.</summary>
        internal const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// UseGlobal lets trigger colliders through on every call, because only Ignore leaves them
        /// out. Unity instead follows Physics.queriesHitTriggers for UseGlobal, which is true by
        /// default.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
            => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        /// <summary>The nearest hit along the ray among the colliders the mask and trigger rule let through.</summary>
        internal static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            bool any = false;
            float best = maxDistance;
            var list = WorldState.colliders;
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (!Sees(c, layerMask, query)) continue;
                if (!c.RayWorld(ray.origin, ray.direction, best, out float t, out Vector3 n) || t > best) continue;
                best = t; any = true;
                hitInfo = new RaycastHit { m_Collider = c, m_Point = ray.origin + ray.direction * t, m_Normal = n, m_Distance = t };
            }
            return any;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var list = WorldState.colliders;
            for (int i = 0; i < list.Count; i++)
                if (Sees(list[i], layerMask, queryTriggerInteraction) && list[i].OverlapsSphere(position, radius)) return true;
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            var list = WorldState.colliders;
            for (int i = 0; i < list.Count; i++)
                if (Sees(list[i], layerMask, queryTriggerInteraction) && list[i].OverlapsSphere(position, radius)) found.Add(list[i]);
            return found.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Obb(center, orientation, new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z)));
            var found = new List<Collider>();
            var list = WorldState.colliders;
            for (int i = 0; i < list.Count; i++)
                if (Sees(list[i], layerMask, queryTriggerInteraction) && list[i].OverlapsBox(box)) found.Add(list[i]);
            return found.ToArray();
        }

        /// <summary>The object's layer against the mask; triggers count unless the query ignores them.</summary>
        static bool Sees(Collider c, int layerMask, QueryTriggerInteraction query)
            => c.Live && ((1 << c.gameObject.layer) & layerMask) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore);
    }

    /// <summary>An oriented box in world space: centre, three unit axes and the half-size along each.</summary>
    internal struct Obb
    {
        public Vector3 center, ax, ay, az, half;

        public Obb(Vector3 center, Quaternion rotation, Vector3 half)
        {
            this.center = center;
            ax = rotation * Vector3.right; ay = rotation * Vector3.up; az = rotation * Vector3.forward;
            this.half = half;
        }

        public Vector3 Axis(int i) => i == 0 ? ax : i == 1 ? ay : az;

        public Vector3 ClosestPoint(Vector3 p)
        {
            var d = p - center;
            var q = center;
            for (int i = 0; i < 3; i++)
            {
                var a = Axis(i);
                q += a * Mathf.Clamp(Vector3.Dot(d, a), -half[i], half[i]);
            }
            return q;
        }

        /// <summary>Local coordinates (along the box's axes) of a world point.</summary>
        public Vector3 ToLocal(Vector3 p) { var d = p - center; return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az)); }
        public Vector3 ToWorld(Vector3 l) => center + ax * l.x + ay * l.y + az * l.z;

        public Bounds Bounds
        {
            get
            {
                var e = new Vector3(
                    Mathf.Abs(ax.x) * half.x + Mathf.Abs(ay.x) * half.y + Mathf.Abs(az.x) * half.z,
                    Mathf.Abs(ax.y) * half.x + Mathf.Abs(ay.y) * half.y + Mathf.Abs(az.y) * half.z,
                    Mathf.Abs(ax.z) * half.x + Mathf.Abs(ay.z) * half.y + Mathf.Abs(az.z) * half.z);
                return new Bounds(center, e * 2f);
            }
        }
    }

    /// <summary>The geometric tests the colliders are made of.</summary>
    internal static class Geo
    {
        /// <summary>Slab test against an oriented box; a ray starting inside finds nothing.</summary>
        public static bool RayObb(Vector3 o, Vector3 d, Obb box, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            var p = o - box.center;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int nearAxis = -1; float nearSign = 1f;
            for (int i = 0; i < 3; i++)
            {
                var a = box.Axis(i);
                float e = Vector3.Dot(a, p), f = Vector3.Dot(a, d), h = box.half[i];
                if (Mathf.Abs(f) < 1e-9f)
                {
                    if (Mathf.Abs(e) > h) return false;
                    continue;
                }
                float t1 = (-h - e) / f, t2 = (h - e) / f;
                float tn = Mathf.Min(t1, t2), tf = Mathf.Max(t1, t2);
                // Entering through the face the ray runs into: the low face when moving along +axis.
                if (tn > tNear) { tNear = tn; nearAxis = i; nearSign = f > 0f ? -1f : 1f; }
                if (tf < tFar) tFar = tf;
                if (tNear > tFar) return false;
            }
            if (nearAxis < 0 || tNear < 0f || tNear > maxDist) return false;
            t = tNear;
            normal = box.Axis(nearAxis) * nearSign;
            return true;
        }

        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc < 0f || b > 0f) return false;        // starts inside, or points away
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            if (t > maxDist) return false;
            normal = r > 0f ? (o + d * t - c) / r : -d;
            return true;
        }

        /// <summary>The capsule is the segment a-b swept by radius r: a cylinder and two end spheres.</summary>
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude < r * r) return false;
            float best = float.PositiveInfinity;
            var axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                var u = axis / len;
                var m = o - a;
                var dp = d - u * Vector3.Dot(d, u);
                var mp = m - u * Vector3.Dot(m, u);
                float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - r * r;
                float disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - Mathf.Sqrt(disc)) / A;
                    float s = Vector3.Dot(m + d * tc, u);
                    if (tc >= 0f && s >= 0f && s <= len) { best = tc; normal = (mp + dp * tc) / r; }
                }
            }
            if (RaySphere(o, d, a, r, best, out float ta, out var na) && ta < best) { best = ta; normal = na; }
            if (RaySphere(o, d, b, r, best, out float tb, out var nb) && tb < best) { best = tb; normal = nb; }
            if (best > maxDist) return false;
            t = best;
            return true;
        }

        /// <summary>Both faces of the triangle count.</summary>
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            var e1 = b - a; var e2 = c - a;
            var pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Mathf.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            var tv = o - a;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            var qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0f;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l2 = ab.sqrMagnitude;
            if (l2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        /// <summary>Nearest point of a triangle, by which corner, edge or face region p projects into.</summary>
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = va + vb + vc;
            if (Mathf.Abs(den) < 1e-20f) return a;
            return a + ab * (vb / den) + ac * (vc / den);
        }

        /// <summary>Distance from a segment to a box. The distance of a point moving along the segment to a
        /// convex box is convex in the segment parameter, so a ternary search finds its minimum.</summary>
        public static float SegmentObbDistance(Vector3 a, Vector3 b, Obb box)
        {
            float F(float s) { var p = Vector3.LerpUnclamped(a, b, s); return (box.ClosestPoint(p) - p).magnitude; }
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (F(m1) <= F(m2)) hi = m2; else lo = m1;
            }
            return Mathf.Min(F((lo + hi) * 0.5f), Mathf.Min(F(0f), F(1f)));
        }

        /// <summary>Separating-axis test of two oriented boxes.</summary>
        public static bool ObbObb(Obb a, Obb b)
        {
            var t = b.center - a.center;
            for (int i = 0; i < 3; i++)
            {
                if (Separates(a.Axis(i), t, a, b)) return false;
                if (Separates(b.Axis(i), t, a, b)) return false;
            }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (Separates(Vector3.Cross(a.Axis(i), b.Axis(j)), t, a, b)) return false;
            return true;
        }

        static bool Separates(Vector3 l, Vector3 t, Obb a, Obb b)
        {
            if (l.sqrMagnitude < 1e-10f) return false;
            float ra = 0f, rb = 0f;
            for (int i = 0; i < 3; i++)
            {
                ra += a.half[i] * Mathf.Abs(Vector3.Dot(a.Axis(i), l));
                rb += b.half[i] * Mathf.Abs(Vector3.Dot(b.Axis(i), l));
            }
            return Mathf.Abs(Vector3.Dot(t, l)) > ra + rb + 1e-6f;
        }

        /// <summary>Separating-axis test of a triangle and an oriented box, done in the box's own frame.</summary>
        public static bool TriangleObb(Vector3 a, Vector3 b, Vector3 c, Obb box)
        {
            var v0 = box.ToLocal(a); var v1 = box.ToLocal(b); var v2 = box.ToLocal(c);
            var h = box.half;
            var e0 = v1 - v0; var e1 = v2 - v1; var e2 = v0 - v2;
            bool Sep(Vector3 l)
            {
                if (l.sqrMagnitude < 1e-12f) return false;
                float p0 = Vector3.Dot(v0, l), p1 = Vector3.Dot(v1, l), p2 = Vector3.Dot(v2, l);
                float r = h.x * Mathf.Abs(l.x) + h.y * Mathf.Abs(l.y) + h.z * Mathf.Abs(l.z);
                return Mathf.Min(p0, Mathf.Min(p1, p2)) > r || Mathf.Max(p0, Mathf.Max(p1, p2)) < -r;
            }
            if (Sep(Vector3.right) || Sep(Vector3.up) || Sep(Vector3.forward)) return false;
            if (Sep(Vector3.Cross(e0, e1))) return false;
            foreach (var e in new[] { e0, e1, e2 })
                if (Sep(Vector3.Cross(e, Vector3.right)) || Sep(Vector3.Cross(e, Vector3.up)) || Sep(Vector3.Cross(e, Vector3.forward))) return false;
            return true;
        }
    }
}
