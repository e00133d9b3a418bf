// Stand-in for the Unity engine: colliders with real geometry in world space (no physics engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>What a ray query found: the nearest surface point on one collider.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>The base of every collider. Enabled colliders on active objects are what the physics
    /// queries see; each kind answers ray, sphere and box tests with its own shape.</summary>
    public partial class Collider : Component
    {
        [SerializeField] internal bool enabledRaw = true;
        public bool isTrigger { get; set; }

        public bool enabled { get => enabledRaw; set => SwitchEnabled(ref enabledRaw, value); }
        internal override bool EnabledFlag => enabledRaw;

        internal override void OnEngineEnable() { if (!WorldState.colliders.Contains(this)) WorldState.colliders.Add(this); }
        internal override void OnEngineDisable() => WorldState.colliders.Remove(this);
        internal override void OnEngineDestroy() => WorldState.colliders.Remove(this);

        /// <summary>In the physics world: enabled on an active object.</summary>
        internal bool Live => enableCalled && !destroyed;

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds => WorldBounds();

        /// <summary>The point on the collider nearest to position (position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => ClosestPointWorld(position);

        /// <summary>A ray against this collider only.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !RayWorld(ray.origin, ray.direction, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, m_Point = ray.origin + ray.direction * t, m_Normal = n, m_Distance = t };
            return true;
        }

        // Geometry of each kind, all in world space. A ray that starts inside a solid shape finds nothing.
        internal virtual bool RayWorld(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal) { t = 0f; normal = Vector3.up; return false; }
        internal virtual bool OverlapsSphere(Vector3 c, float r) => false;
        internal virtual bool OverlapsBox(Obb box) => false;
        internal virtual Vector3 ClosestPointWorld(Vector3 p) => transform.position;
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>A box in this object's local space as an oriented box in world space.</summary>
        internal Obb LocalBox(Vector3 localCenter, Vector3 localSize)
        {
            var t = transform;
            var rot = t.rotation;
            var s = t.lossyScale;
            return new Obb(t.TransformPoint(localCenter), rot,
                new Vector3(Mathf.Abs(localSize.x * s.x), Mathf.Abs(localSize.y * s.y), Mathf.Abs(localSize.z * s.z)) * 0.5f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Obb Box => LocalBox(center, size);
        internal override bool RayWorld(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal) => Geo.RayObb(o, d, Box, maxDist, out t, out normal);
        internal override bool OverlapsSphere(Vector3 c, float r) => (Box.ClosestPoint(c) - c).sqrMagnitude <= r * r;
        internal override bool OverlapsBox(Obb box) => Geo.ObbObb(Box, box);
        internal override Vector3 ClosestPointWorld(Vector3 p) => Box.ClosestPoint(p);
        internal override Bounds WorldBounds() => Box.Bounds;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        // A scaled sphere stays a sphere, sized by the largest axis of the scale.
        Vector3 C => transform.TransformPoint(center);
        float R { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }

        internal override bool RayWorld(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal) => Geo.RaySphere(o, d, C, R, maxDist, out t, out normal);
        internal override bool OverlapsSphere(Vector3 c, float r) { float rr = R + r; return (C - c).sqrMagnitude <= rr * rr; }
        internal override bool OverlapsBox(Obb box) { var c = C; float r = R; return (box.ClosestPoint(c) - c).sqrMagnitude <= r * r; }
        internal override Vector3 ClosestPointWorld(Vector3 p)
        {
            var c = C; float r = R;
            var d = p - c;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }
        internal override Bounds WorldBounds() => new Bounds(C, Vector3.one * (2f * R));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>The world segment between the two cap centres and the world radius.</summary>
        void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform;
            var s = t.lossyScale;
            int ax = Mathf.Clamp(direction, 0, 2);
            float along = Mathf.Abs(s[ax]);
            float across = 0f;
            for (int i = 0; i < 3; i++) if (i != ax) across = Mathf.Max(across, Mathf.Abs(s[i]));
            r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            var axis = Vector3.zero; axis[ax] = 1f;
            var c = t.TransformPoint(center);
            var w = t.rotation * axis;
            a = c - w * half; b = c + w * half;
        }

        internal override bool RayWorld(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal)
        { Shape(out var a, out var b, out var r); return Geo.RayCapsule(o, d, a, b, r, maxDist, out t, out normal); }
        internal override bool OverlapsSphere(Vector3 c, float r)
        { Shape(out var a, out var b, out var cr); float rr = r + cr; return (Geo.ClosestOnSegment(a, b, c) - c).sqrMagnitude <= rr * rr; }
        internal override bool OverlapsBox(Obb box)
        { Shape(out var a, out var b, out var r); return Geo.SegmentObbDistance(a, b, box) <= r; }
        internal override Vector3 ClosestPointWorld(Vector3 p)
        {
            Shape(out var a, out var b, out var r);
            var q = Geo.ClosestOnSegment(a, b, p);
            var d = p - q;
            return d.sqrMagnitude <= r * r ? p : q + d.normalized * r;
        }
        internal override Bounds WorldBounds()
        {
            Shape(out var a, out var b, out var r);
            var bb = new Bounds(a, Vector3.one * (2f * r));
            bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bb;
        }
    }

    /// <summary>A collider made of a mesh's triangles (both faces hit), or of the mesh's box when convex.</summary>
    public class MeshCollider : Collider
    {
        [SerializeField] Mesh mesh;
        public bool convex { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }

        // As in the engine, a mesh collider added beside a mesh filter takes its mesh.
        internal override void OnAdded()
        {
            var mf = gameObjectRaw.GetComponent<MeshFilter>();
            if (mf != null && mesh == null) mesh = mf.sharedMesh;
        }

        /// <summary>The triangles in world space, or null without a mesh.</summary>
        Vector3[] WorldTriangles()
        {
            if (mesh == null) return null;
            var v = mesh.vertices; var tri = mesh.triangles;
            if (v == null || tri == null) return null;
            var m = transform.localToWorldMatrix;
            var w = new Vector3[tri.Length - tri.Length % 3];
            for (int i = 0; i < w.Length; i++) w[i] = m.MultiplyPoint3x4(v[tri[i]]);
            return w;
        }

        /// <summary>The mesh's own box (its vertices' extent) in world space.</summary>
        bool HullBox(out Obb box)
        {
            box = default;
            var v = mesh != null ? mesh.vertices : null;
            if (v == null || v.Length == 0) return false;
            Vector3 lo = v[0], hi = v[0];
            foreach (var p in v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            box = LocalBox((lo + hi) * 0.5f, hi - lo);
            return true;
        }

        internal override bool RayWorld(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            if (convex) return HullBox(out var box) && Geo.RayObb(o, d, box, maxDist, out t, out normal);
            var w = WorldTriangles();
            if (w == null) return false;
            bool any = false; float best = maxDist;
            for (int i = 0; i < w.Length; i += 3)
                if (Geo.RayTriangle(o, d, w[i], w[i + 1], w[i + 2], out float ti) && ti <= best)
                {
                    best = ti; any = true;
                    normal = Vector3.Cross(w[i + 1] - w[i], w[i + 2] - w[i]).normalized;
                    if (Vector3.Dot(normal, d) > 0f) normal = -normal;
                }
            t = best;
            return any;
        }
        internal override bool OverlapsSphere(Vector3 c, float r)
        {
            if (convex) return HullBox(out var box) && (box.ClosestPoint(c) - c).sqrMagnitude <= r * r;
            var w = WorldTriangles();
            if (w == null) return false;
            for (int i = 0; i < w.Length; i += 3)
                if ((Geo.ClosestOnTriangle(c, w[i], w[i + 1], w[i + 2]) - c).sqrMagnitude <= r * r) return true;
            return false;
        }
        internal override bool OverlapsBox(Obb box)
        {
            if (convex) return HullBox(out var hull) && Geo.ObbObb(hull, box);
            var w = WorldTriangles();
            if (w == null) return false;
            for (int i = 0; i < w.Length; i += 3)
                if (Geo.TriangleObb(w[i], w[i + 1], w[i + 2], box)) return true;
            return false;
        }
        internal override Vector3 ClosestPointWorld(Vector3 p)
        {
            if (convex) return HullBox(out var box) ? box.ClosestPoint(p) : p;
            var w = WorldTriangles();
            if (w == null || w.Length == 0) return p;
            Vector3 best = p; float bd = float.MaxValue;
            for (int i = 0; i < w.Length; i += 3)
            {
                var q = Geo.ClosestOnTriangle(p, w[i], w[i + 1], w[i + 2]);
                float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }
        internal override Bounds WorldBounds() => HullBox(out var box) ? box.Bounds : new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>The terrain's height field as a collider: solid below the surface, over the terrain's extent.
    /// Like a terrain, it sits at its transform's position and does not rotate or scale.</summary>
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        internal override bool RayWorld(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            return terrainData != null && terrainData.Raycast(o - transform.position, d, maxDist, out t, out normal);
        }
        internal override bool OverlapsSphere(Vector3 c, float r) => terrainData != null && terrainData.OverlapsSphere(c - transform.position, r);
        internal override bool OverlapsBox(Obb box)
        {
            if (terrainData == null) return false;
            box.center -= transform.position;
            return terrainData.OverlapsBox(box);
        }
        internal override Vector3 ClosestPointWorld(Vector3 p)
        {
            if (terrainData == null) return p;
            var o = transform.position;
            var l = p - o;
            var s = terrainData.size;
            bool over = l.x >= 0f && l.x <= s.x && l.z >= 0f && l.z <= s.z;
            float x = Mathf.Clamp(l.x, 0f, s.x), z = Mathf.Clamp(l.z, 0f, s.z);
            float h = terrainData.HeightAt(x, z);
            // Below the surface is inside; otherwise the surface point under (or nearest beside) p.
            if (over && l.y <= h) return p;
            return o + new Vector3(x, h, z);
        }
        internal override Bounds WorldBounds()
        {
            if (terrainData == null) return new Bounds(transform.position, Vector3.zero);
            var b = terrainData.bounds;
            b.center += transform.position;
            return b;
        }
    }

    /// <summary>Registries of the world area (colliders, terrains, agents, obstacles), cleared on a fresh boot.</summary>
    internal static class WorldState
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Terrain> terrains = new List<Terrain>();
        internal static readonly List<AI.NavMeshAgent> agents = new List<AI.NavMeshAgent>();
        internal static readonly List<AI.NavMeshObstacle> obstacles = new List<AI.NavMeshObstacle>();

        static WorldState()
        {
            Engine.Resetting += () =>
            {
                colliders.Clear(); terrains.Clear(); agents.Clear(); obstacles.Clear();
                AI.NavGrid.Reset();
            };
            Engine.AfterUpdate += AI.NavMeshAgent.UpdateAll;
        }
    }
}
