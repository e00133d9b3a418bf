// Stand-in for the Unity engine: Mesh (vertex and index data with bounds and normals) and the built-in
// primitives that GameObject.CreatePrimitive makes, as real meshes of the engine's sizes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        readonly Vector2[][] uvSets = new Vector2[8][];
        List<int[]> subs = new List<int[]> { new int[0] };

        public Mesh() { }

        /// <summary>A copy owns its own arrays.</summary>
        internal override Object CloneAsset()
        {
            var m = new Mesh { name = name + "(Clone)", verts = (Vector3[])verts.Clone(), norms = (Vector3[])norms.Clone(), bounds = bounds };
            for (int i = 0; i < uvSets.Length; i++) m.uvSets[i] = (Vector2[])uvSets[i]?.Clone();
            m.subs = subs.Select(s => (int[])s.Clone()).ToList();
            return m;
        }

        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])(uvSets[0] ?? new Vector2[0]).Clone(); set => uvSets[0] = (Vector2[])value?.Clone(); }

        /// <summary>Every sub-mesh's triangles in one list; setting it leaves one sub-mesh.</summary>
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            // Indices are stored as given: the engine logs an error when an index is past the
            // vertex count or the count is not a multiple of three, but nothing here checks
            // either, so a bad list only shows later, as skipped triangles in RecalculateNormals
            // or an exception elsewhere.
            set { subs = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add(new int[0]);
                if (value >= 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetUVs(int channel, Vector2[] uvs) => uvSets[channel] = (Vector2[])uvs?.Clone();
        public void SetUVs(int channel, List<Vector2> uvs) => uvSets[channel] = uvs?.ToArray();

        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            // As with the triangles setter, the indices are not checked against the vertex count
            // or for a multiple of three, which the engine checks and logs as errors; only the
            // sub-mesh index is checked.
            subs[submesh] = tris != null ? (int[])tris.Clone() : new int[0];
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris?.ToArray(), submesh, true);
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].Length;

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0];
            for (int i = 0; i < uvSets.Length; i++) uvSets[i] = null;
            subs = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex gets the area-weighted mean of the normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    if (a >= verts.Length || b >= verts.Length || c >= verts.Length) continue;
                    var f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }

    /// <summary>The engine's built-in meshes: unit cube, sphere of diameter 1, cylinder and capsule of radius
    /// 0.5 and height 2, a 10 x 10 plane facing up and a unit quad facing -Z.</summary>
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        static Primitives() { Engine.Resetting += () => defaultMaterial = null; }

        /// <summary>The material every primitive starts with (shared, as the engine's default material is).</summary>
        internal static Material DefaultMaterial
            => defaultMaterial ? defaultMaterial : defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };

        internal static Mesh Get(PrimitiveType t)
        {
            if (meshes.TryGetValue(t, out var m) && m) return m;
            var b = new Builder();
            switch (t)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                        var v = Vector3.Cross(n, u);
                        var c = n * 0.5f;
                        b.Quad(c - u * 0.5f - v * 0.5f, c + u * 0.5f - v * 0.5f, c + u * 0.5f + v * 0.5f, c - u * 0.5f + v * 0.5f, n);
                    }
                    break;
                case PrimitiveType.Sphere: b.Round(0f, 0f); break;
                case PrimitiveType.Capsule: b.Round(0.5f, 0.5f); break;
                case PrimitiveType.Cylinder: b.Cylinder(); break;
                case PrimitiveType.Plane: b.Grid(10f, 10, Vector3.up); break;
                case PrimitiveType.Quad: b.Grid(1f, 1, Vector3.back); break;
            }
            m = b.ToMesh(t.ToString());
            meshes[t] = m;
            return m;
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> tri = new List<int>();
            /// <summary>
            /// The sphere, capsule and cylinder built from these counts have the engine's sizes but
            /// not its vertex counts: the sphere here has 17 rows of 25 vertices, 425 in all,
            /// against the engine's 515, and the cylinder has 100 against 88. Code that counts or
            /// indexes the vertices of a primitive sees other numbers than in the engine. The cube
            /// (24 vertices), plane (121) and quad (4) match.
            /// </summary>
            const int Segs = 24, Rings = 16;

            int Vert(Vector3 p, Vector3 normal, Vector2 t) { v.Add(p); n.Add(normal); uv.Add(t); return v.Count - 1; }

            /// <summary>Adds a triangle wound clockwise as seen from the side the normal points to.</summary>
            void Tri(int a, int b, int c, Vector3 outward)
            {
                if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), outward) < 0f) { int t = b; b = c; c = t; }
                tri.Add(a); tri.Add(b); tri.Add(c);
            }

            public void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal)
            {
                int a = Vert(p0, normal, new Vector2(0, 0)), b = Vert(p1, normal, new Vector2(1, 0));
                int c = Vert(p2, normal, new Vector2(1, 1)), d = Vert(p3, normal, new Vector2(0, 1));
                Tri(a, b, c, normal); Tri(a, c, d, normal);
            }

            /// <summary>A sphere of radius 0.5, its upper half raised by up and its lower half lowered by down.</summary>
            public void Round(float up, float down)
            {
                var rows = new List<(float theta, float shift)>();
                for (int i = 0; i <= Rings / 2; i++) rows.Add((Mathf.PI * i / Rings, up));
                for (int i = Rings / 2; i <= Rings; i++) rows.Add((Mathf.PI * i / Rings, -down));
                if (up == 0f && down == 0f) rows.RemoveAt(Rings / 2);
                int start = v.Count;
                for (int r = 0; r < rows.Count; r++)
                    for (int s = 0; s <= Segs; s++)
                    {
                        float phi = 2f * Mathf.PI * s / Segs;
                        var dir = new Vector3(Mathf.Sin(rows[r].theta) * Mathf.Cos(phi), Mathf.Cos(rows[r].theta), Mathf.Sin(rows[r].theta) * Mathf.Sin(phi));
                        Vert(dir * 0.5f + Vector3.up * rows[r].shift, dir, new Vector2((float)s / Segs, 1f - (float)r / (rows.Count - 1)));
                    }
                for (int r = 0; r + 1 < rows.Count; r++)
                    for (int s = 0; s < Segs; s++)
                    {
                        int a = start + r * (Segs + 1) + s, b = a + 1, c = a + Segs + 1, d = c + 1;
                        var mid = (v[a] + v[b] + v[c] + v[d]) * 0.25f;
                        var outward = mid - new Vector3(0f, Mathf.Clamp(mid.y, -down, up), 0f);
                        if (Vector3.Cross(v[b] - v[a], v[c] - v[a]).sqrMagnitude > 1e-12f) Tri(a, b, c, outward);
                        if (Vector3.Cross(v[c] - v[b], v[d] - v[b]).sqrMagnitude > 1e-12f) Tri(b, d, c, outward);
                    }
            }

            public void Cylinder()
            {
                int start = v.Count;
                for (int s = 0; s <= Segs; s++)
                {
                    float phi = 2f * Mathf.PI * s / Segs;
                    var dir = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                    Vert(dir * 0.5f + Vector3.up, dir, new Vector2((float)s / Segs, 1f));
                    Vert(dir * 0.5f + Vector3.down, dir, new Vector2((float)s / Segs, 0f));
                }
                for (int s = 0; s < Segs; s++)
                {
                    int a = start + 2 * s, b = a + 1, c = a + 2, d = a + 3;
                    var outward = (v[a] + v[c]) * 0.5f - Vector3.up;
                    Tri(a, b, c, outward); Tri(c, b, d, outward);
                }
                foreach (var side in new[] { Vector3.up, Vector3.down })
                {
                    int centre = Vert(side, side, new Vector2(0.5f, 0.5f));
                    int ring = v.Count;
                    for (int s = 0; s < Segs; s++)
                    {
                        float phi = 2f * Mathf.PI * s / Segs;
                        var p = new Vector3(Mathf.Cos(phi) * 0.5f, 0f, Mathf.Sin(phi) * 0.5f);
                        Vert(p + side, side, new Vector2(0.5f + p.x, 0.5f + p.z));
                    }
                    for (int s = 0; s < Segs; s++) Tri(centre, ring + s, ring + (s + 1) % Segs, side);
                }
            }

            /// <summary>A square of the given size, cells x cells, facing along normal (up: XZ plane; back: XY plane).</summary>
            public void Grid(float size, int cells, Vector3 normal)
            {
                bool flat = normal == Vector3.up;
                int start = v.Count;
                for (int j = 0; j <= cells; j++)
                    for (int i = 0; i <= cells; i++)
                    {
                        float x = ((float)i / cells - 0.5f) * size, y = ((float)j / cells - 0.5f) * size;
                        Vert(flat ? new Vector3(x, 0f, y) : new Vector3(x, y, 0f), normal, new Vector2((float)i / cells, (float)j / cells));
                    }
                for (int j = 0; j < cells; j++)
                    for (int i = 0; i < cells; i++)
                    {
                        int a = start + j * (cells + 1) + i, b = a + 1, c = a + cells + 1, d = c + 1;
                        Tri(a, b, d, normal); Tri(a, d, c, normal);
                    }
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v);
                m.SetNormals(n.ToArray());
                m.SetUVs(0, uv);
                m.SetTriangles(tri, 0);
                return m;
            }
        }
    }

    public sealed partial class GameObject
    {
        /// <summary>An object named after the type, with the built-in mesh, the default material and the
        /// collider the engine gives that shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Primitives.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    var box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero; box.size = Vector3.one;
                    break;
                case PrimitiveType.Sphere:
                    var sphere = go.AddComponent<SphereCollider>();
                    sphere.center = Vector3.zero; sphere.radius = 0.5f;
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.center = Vector3.zero; capsule.radius = 0.5f; capsule.height = 2f; capsule.direction = 1;
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }
    }
}
