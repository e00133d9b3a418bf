// Stand-in for the Unity engine: Terrain and TerrainData, a height field that answers heights and physics queries.
using System;

namespace UnityEngine
{
    /// <summary>A terrain tile. Its origin is its transform's position (the tile's corner); it does not rotate or scale.</summary>
    public sealed partial class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float basemapDistance { get; set; } = 1000f;
        public float heightmapPixelError { get; set; } = 5f;

        /// <summary>The last terrain that became enabled on an active object.</summary>
        public static Terrain activeTerrain
        {
            get { var l = WorldState.terrains; return l.Count > 0 ? l[l.Count - 1] : null; }
        }

        internal override void OnEngineEnable() { WorldState.terrains.Remove(this); WorldState.terrains.Add(this); }
        internal override void OnEngineDisable() => WorldState.terrains.Remove(this);
        internal override void OnEngineDestroy() => WorldState.terrains.Remove(this);

        /// <summary>Height of the surface at the world x,z, relative to the terrain's own y.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            var p = transform.position;
            return terrainData.HeightAt(worldPosition.x - p.x, worldPosition.z - p.z);
        }

        /// <summary>A "Terrain" object with a Terrain and a TerrainCollider sharing the data.</summary>
        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            GameObject go;
            // Both parts get the data before they wake, so the terrain is whole when it registers.
            using (Engine.DeferAwake())
            {
                go = new GameObject("Terrain", typeof(Terrain), typeof(TerrainCollider));
                go.GetComponent<Terrain>().terrainData = assignTerrain;
                go.GetComponent<TerrainCollider>().terrainData = assignTerrain;
            }
            return go;
        }
    }

    /// <summary>The height map of a terrain: heightmapResolution² samples in 0..1, [y, x] with y along world z,
    /// spread over size.x by size.z metres and scaled by size.y.</summary>
    public sealed partial class TerrainData : Object
    {
        int res = 33;
        float[,] heights = new float[33, 33];
        // Metres between samples in x and z; the height range in y. Size follows from it and the resolution.
        Vector3 scale = new Vector3(1f, 1f, 1f);
        /// <summary>Bumped on every change, so the navigation grid knows to rebuild.</summary>
        [NonSerialized] internal int version;
        [NonSerialized] bool rangeKnown;
        [NonSerialized] float minH, maxH;

        /// <summary>Samples per side, 2^n + 1 (33 to 4097). Setting it clears the heights and, as the sample
        /// spacing stays, changes size: set size again afterwards.</summary>
        public int heightmapResolution
        {
            get => res;
            set
            {
                int n = 5;
                while ((1 << n) + 1 < value && n < 12) n++;
                int r = (1 << n) + 1;
                if (r == res) return;
                res = r;
                heights = new float[r, r];
                Changed();
            }
        }

        public Vector3 size
        {
            get => new Vector3(scale.x * (res - 1), scale.y, scale.z * (res - 1));
            set { scale = new Vector3(value.x / (res - 1), value.y, value.z / (res - 1)); Changed(); }
        }

        /// <summary>The local box the surface spans: the terrain's extent and its lowest to highest point.</summary>
        public Bounds bounds
        {
            get
            {
                Range();
                var s = size;
                var b = new Bounds();
                b.SetMinMax(new Vector3(0f, minH, 0f), new Vector3(s.x, maxH, s.z));
                return b;
            }
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int rows = heights.GetLength(0), cols = heights.GetLength(1);
            for (int y = 0; y < rows; y++)
            {
                int hy = yBase + y;
                if (hy < 0 || hy >= res) continue;
                for (int x = 0; x < cols; x++)
                {
                    int hx = xBase + x;
                    if (hx >= 0 && hx < res) this.heights[hy, hx] = Mathf.Clamp01(heights[y, x]);
                }
            }
            Changed();
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    r[y, x] = heights[Mathf.Clamp(yBase + y, 0, res - 1), Mathf.Clamp(xBase + x, 0, res - 1)];
            return r;
        }

        /// <summary>The sample at (x, y) in world units.</summary>
        public float GetHeight(int x, int y) => heights[Mathf.Clamp(y, 0, res - 1), Mathf.Clamp(x, 0, res - 1)] * scale.y;

        /// <summary>The height at normalized coordinates (0..1 across the terrain), in world units.</summary>
        public float GetInterpolatedHeight(float x, float y) => HeightAt(x * scale.x * (res - 1), y * scale.z * (res - 1));

        void Changed() { version++; rangeKnown = false; }

        void Range()
        {
            if (rangeKnown) return;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var h in heights) { if (h < lo) lo = h; if (h > hi) hi = h; }
            minH = lo * scale.y; maxH = hi * scale.y;
            rangeKnown = true;
        }

        /// <summary>Bilinear height in world units at local metres from the corner, clamped to the edge.</summary>
        internal float HeightAt(float lx, float lz)
        {
            float fx = scale.x > 0f ? Mathf.Clamp(lx / scale.x, 0f, res - 1) : 0f;
            float fz = scale.z > 0f ? Mathf.Clamp(lz / scale.z, 0f, res - 1) : 0f;
            int x0 = Math.Min((int)fx, res - 2), z0 = Math.Min((int)fz, res - 2);
            float tx = fx - x0, tz = fz - z0;
            float a = heights[z0, x0] + (heights[z0, x0 + 1] - heights[z0, x0]) * tx;
            float b = heights[z0 + 1, x0] + (heights[z0 + 1, x0 + 1] - heights[z0 + 1, x0]) * tx;
            return (a + (b - a) * tz) * scale.y;
        }

        internal Vector3 NormalAt(float lx, float lz)
        {
            float sx = Mathf.Max(scale.x, 1e-3f), sz = Mathf.Max(scale.z, 1e-3f);
            float dx = (HeightAt(lx + sx, lz) - HeightAt(lx - sx, lz)) / (2f * sx);
            float dz = (HeightAt(lx, lz + sz) - HeightAt(lx, lz - sz)) / (2f * sz);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        bool Over(float lx, float lz) { var s = size; return lx >= 0f && lx <= s.x && lz >= 0f && lz <= s.z; }

        /// <summary>A ray in local space: clipped to the terrain's box, marched in half-sample steps to the first
        /// place it goes from above the surface to below, then narrowed by bisection.</summary>
        internal bool Raycast(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            var box = bounds;
            box.Expand(0.02f);
            float t0 = 0f, t1 = maxDist;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < box.min[i] || o[i] > box.max[i]) return false; continue; }
                float a = (box.min[i] - o[i]) / d[i], b = (box.max[i] - o[i]) / d[i];
                t0 = Mathf.Max(t0, Mathf.Min(a, b)); t1 = Mathf.Min(t1, Mathf.Max(a, b));
                if (t0 > t1) return false;
            }
            float F(float tt) { var p = o + d * tt; return p.y - HeightAt(p.x, p.z); }
            float cell = Mathf.Max(1e-3f, Mathf.Min(scale.x, scale.z));
            float step = 0.5f * cell / Mathf.Max(new Vector2(d.x, d.z).magnitude, 0.05f);
            float ta = t0, fa = F(ta);
            while (ta < t1)
            {
                float tb = Mathf.Min(ta + step, t1), fb = F(tb);
                if (fa > 0f && fb <= 0f)
                {
                    for (int i = 0; i < 30; i++)
                    {
                        float tm = (ta + tb) * 0.5f;
                        if (F(tm) > 0f) ta = tm; else tb = tm;
                    }
                    t = tb;
                    var p = o + d * t;
                    normal = NormalAt(p.x, p.z);
                    return true;
                }
                ta = tb; fa = fb;
            }
            return false;
        }

        /// <summary>Whether any part of a sphere (local space) is below the surface, sampled at most a sample apart.</summary>
        internal bool OverlapsSphere(Vector3 c, float r)
        {
            Range();
            if (c.y - r > maxH) return false;
            var s = size;
            if (c.x + r < 0f || c.x - r > s.x || c.z + r < 0f || c.z - r > s.z) return false;
            if (Over(c.x, c.z) && HeightAt(c.x, c.z) >= c.y - r) return true;
            float step = Mathf.Max(Mathf.Min(Mathf.Min(scale.x, scale.z), r * 0.5f), 2f * r / 64f);
            if (step <= 0f) return false;
            for (float x = c.x - r; x <= c.x + r; x += step)
                for (float z = c.z - r; z <= c.z + r; z += step)
                {
                    float d2 = (x - c.x) * (x - c.x) + (z - c.z) * (z - c.z);
                    if (d2 > r * r || !Over(x, z)) continue;
                    if (HeightAt(x, z) >= c.y - Mathf.Sqrt(r * r - d2)) return true;
                }
            return false;
        }

        /// <summary>Whether any part of a box (local space) is below the surface, from points spread through it.</summary>
        internal bool OverlapsBox(Obb box)
        {
            Range();
            var bb = box.Bounds;
            var s = size;
            if (bb.min.y > maxH || bb.max.x < 0f || bb.min.x > s.x || bb.max.z < 0f || bb.min.z > s.z) return false;
            float cell = Mathf.Max(1e-3f, Mathf.Min(scale.x, scale.z));
            int nx = Mathf.Clamp(Mathf.CeilToInt(2f * box.half.x / cell), 1, 16);
            int ny = Mathf.Clamp(Mathf.CeilToInt(2f * box.half.y / cell), 1, 16);
            int nz = Mathf.Clamp(Mathf.CeilToInt(2f * box.half.z / cell), 1, 16);
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= ny; j++)
                    for (int k = 0; k <= nz; k++)
                    {
                        var p = box.ToWorld(new Vector3(
                            box.half.x * (2f * i / nx - 1f), box.half.y * (2f * j / ny - 1f), box.half.z * (2f * k / nz - 1f)));
                        if (Over(p.x, p.z) && p.y <= HeightAt(p.x, p.z)) return true;
                    }
            return false;
        }
    }
}
