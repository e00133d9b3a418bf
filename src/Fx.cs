using UnityEngine;
using UnityEngine.Rendering;
using TMPro;

/// <summary>
/// World markers and short effects: selection, footprint and marker rings, order pings, floating
/// "+40 Food" text, hit flashes, tower arrows and collapse dust. Plain mesh objects with the game's
/// materials, tinted through a property block so the shared materials stay as they are. Rings are
/// kept by their callers (shown, hidden, scaled, destroyed); every other effect removes itself when
/// its time is up.
/// </summary>
public static class Fx
{
    static Mesh octa, bar;
    static readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();

    /// <summary>A flat ring on the parent's ground plane, radius in the parent's units (callers
    /// scale marker rings up from radius 1). The line is 0.12 of the radius wide, at least 0.12 m.</summary>
    public static GameObject MakeRing(Transform parent, float radius, Color color, Material mat)
    {
        float w = Mathf.Max(0.12f, radius * 0.12f);
        return Flat("Ring", parent, Loop(Circle(radius - w * 0.5f), Circle(radius + w * 0.5f)), color, mat);
    }

    /// <summary>The selection ring under a unit or animal: a thin line, width in metres (0 is 0.06).
    /// Named SelRing like the footprint, so roof and hiding code skip it.</summary>
    public static GameObject MakeThinRing(Transform parent, float radius, Color color, Material mat, float width = 0f)
    {
        float w = width > 0f ? width : 0.06f;
        return Flat("SelRing", parent, Loop(Circle(radius - w * 0.5f), Circle(radius + w * 0.5f)), color, mat);
    }

    /// <summary>A building's selection outline: a rectangle around its footprint.</summary>
    public static GameObject MakeFootprint(Transform parent, Vector2 footprint, Color color, Material mat)
    {
        var go = Flat("SelRing", parent, null, color, mat);
        FitFootprint(go, parent, footprint);
        return go;
    }

    /// <summary>
    /// Re-shapes a footprint outline to the owner's current footprint and scale (wall sections are
    /// stretched along x, a restored town sets its scales after Init): the rectangle follows
    /// footprint × scale with a 0.3 m margin, the line stays 0.14 m wide whatever the scale.
    /// </summary>
    public static void FitFootprint(GameObject ring, Transform owner, Vector2 footprint)
    {
        if (!ring) return;
        Vector3 s = owner ? owner.lossyScale : Vector3.one;
        float sx = Mathf.Max(0.001f, Mathf.Abs(s.x)), sy = Mathf.Max(0.001f, Mathf.Abs(s.y)), sz = Mathf.Max(0.001f, Mathf.Abs(s.z));
        ring.transform.localScale = new Vector3(1f / sx, 1f / sy, 1f / sz);
        ring.transform.localPosition = Vector3.up * (0.08f / sy);
        ring.transform.localRotation = Quaternion.identity;
        float hx = footprint.x * sx * 0.5f + 0.3f, hz = footprint.y * sz * 0.5f + 0.3f, w = 0.07f;
        var mf = ring.GetComponent<MeshFilter>();
        if (!mf) return;
        if (mf.sharedMesh) Object.Destroy(mf.sharedMesh);
        mf.sharedMesh = Loop(Rect(hx - w, hz - w), Rect(hx + w, hz + w));
    }

    /// <summary>A number or word rising from a spot and fading, e.g. "+10 Wood" at a storehouse.</summary>
    public static void FloatText(Vector3 pos, string text)
    {
        var go = new GameObject("FloatText");
        go.transform.position = pos;
        var t = go.AddComponent<TextMeshPro>();
        t.text = text;
        t.fontSize = 8f;
        t.fontStyle = FontStyles.Bold;
        t.alignment = TextAlignmentOptions.Center;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.sortingOrder = 5;
        var c = new Color(1f, 0.9f, 0.55f, 1f);
        t.color = c;
        // Rises 2.2 m in 1.6 s, turned to the camera; fades over the second half.
        Run(go, 1.6f, k =>
        {
            go.transform.position = pos + Vector3.up * (2.2f * k);
            var cam = Camera.main;
            if (cam) go.transform.rotation = cam.transform.rotation;
            c.a = k < 0.5f ? 1f : 2f * (1f - k);
            t.color = c;
        });
    }

    /// <summary>A short red flash where a blow lands.</summary>
    public static void Hit(Vector3 pos)
    {
        var go = Solid("Hit", Octa(), new Color(1.6f, 0.5f, 0.3f, 1f), Game.I ? Game.I.arrowMaterial : null);
        go.transform.position = pos;
        var r = go.GetComponent<Renderer>();
        Run(go, 0.3f, k =>
        {
            go.transform.localScale = Vector3.one * Mathf.Lerp(0.25f, 0.8f, k);
            Tint(r, new Color(1.6f, 0.5f, 0.3f, 1f - k));
        });
    }

    /// <summary>A ring that spreads out on the ground and fades: an order or a call to look here.</summary>
    public static void Ping(Vector3 pos, Color color, Material mat)
    {
        var go = MakeRing(null, 1f, color, mat);
        go.name = "Ping";
        go.transform.position = pos + Vector3.up * 0.15f;
        var r = go.GetComponent<Renderer>();
        Run(go, 0.7f, k =>
        {
            go.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 2.6f, k);
            var c = color; c.a = color.a * (1f - k);
            Tint(r, c);
        });
    }

    /// <summary>An arrow from a tower to its target on a shallow arc, about 40 m/s. Volley arrows of
    /// garrisoned defenders (bonus) glow gold.</summary>
    public static void Arrow(Vector3 from, Vector3 to, Material mat, bool bonus)
    {
        var go = Solid("Arrow", Bar(), bonus ? new Color(1.7f, 1.3f, 0.45f, 1f) : new Color(0.32f, 0.24f, 0.16f, 1f), mat);
        var d = to - from;
        float dist = d.magnitude, arc = dist * 0.12f;
        Run(go, Mathf.Max(0.12f, dist / 40f), k =>
        {
            go.transform.position = from + d * k + Vector3.up * (arc * 4f * k * (1f - k));
            var v = d + Vector3.up * (arc * 4f * (1f - 2f * k));
            if (v.sqrMagnitude > 1e-6f) go.transform.rotation = Quaternion.LookRotation(v);
        });
    }

    /// <summary>Dust puffs over a fallen building, spread and sized by its footprint.</summary>
    public static void Dust(Vector3 pos, float size)
    {
        var g = Game.I;
        var mat = g ? (g.smokeMaterial ? g.smokeMaterial : g.arrowMaterial) : null;
        int n = Mathf.Clamp(Mathf.RoundToInt(size), 4, 10);
        for (int i = 0; i < n; i++)
        {
            var at = pos + Random.insideUnitSphere.WithY(0f) * size * 0.4f + Vector3.up * 0.5f;
            var go = Solid("Dust", Octa(), new Color(0.62f, 0.56f, 0.46f, 0.75f), mat);
            go.transform.position = at;
            var r = go.GetComponent<Renderer>();
            float s0 = size * 0.15f, s1 = size * 0.45f;
            Run(go, Random.Range(2.2f, 3f), k =>
            {
                go.transform.position = at + Vector3.up * (1.5f * k);
                go.transform.localScale = Vector3.one * Mathf.Lerp(s0, s1, k);
                Tint(r, new Color(0.62f, 0.56f, 0.46f, 0.75f * (1f - k)));
            });
        }
    }

    // ---- Pieces -------------------------------------------------------

    static GameObject Flat(string name, Transform parent, Mesh mesh, Color color, Material mat)
    {
        var go = Solid(name, mesh, color, mat);
        if (parent) go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.up * 0.06f;   // just clear of the ground
        return go;
    }

    static GameObject Solid(string name, Mesh mesh, Color color, Material mat)
    {
        var go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        Tint(r, color);
        return go;
    }

    static void Tint(Renderer r, Color c)
    {
        if (!r) return;
        mpb.SetColor("_BaseColor", c);
        r.SetPropertyBlock(mpb);
    }

    static void Run(GameObject go, float life, System.Action<float> step)
    {
        var l = go.AddComponent<FxLife>();
        l.life = life; l.step = step;
        step(0f);
    }

    static Vector2[] Circle(float r)
    {
        int n = Mathf.Clamp(Mathf.RoundToInt(r * 12f), 24, 96);
        var p = new Vector2[n];
        for (int i = 0; i < n; i++) { float a = i * Mathf.PI * 2f / n; p[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r; }
        return p;
    }

    static Vector2[] Rect(float hx, float hz) => new[] { new Vector2(-hx, -hz), new Vector2(hx, -hz), new Vector2(hx, hz), new Vector2(-hx, hz) };

    // A flat band between two closed loops (same point count, counter-clockwise seen from above),
    // facing up.
    static Mesh Loop(Vector2[] inner, Vector2[] outer)
    {
        int n = inner.Length;
        var v = new Vector3[n * 2];
        var t = new int[n * 6];
        for (int i = 0; i < n; i++)
        {
            v[i * 2] = new Vector3(inner[i].x, 0f, inner[i].y);
            v[i * 2 + 1] = new Vector3(outer[i].x, 0f, outer[i].y);
            int a = i * 2, b = (i + 1) % n * 2;
            t[i * 6] = a; t[i * 6 + 1] = b; t[i * 6 + 2] = a + 1;
            t[i * 6 + 3] = a + 1; t[i * 6 + 4] = b; t[i * 6 + 5] = b + 1;
        }
        var m = new Mesh { name = "FxRing" };
        m.vertices = v; m.triangles = t;
        m.RecalculateNormals(); m.RecalculateBounds();
        return m;
    }

    // Unit octahedron for flashes and puffs.
    static Mesh Octa()
    {
        if (octa) return octa;
        octa = new Mesh { name = "FxOcta" };
        octa.vertices = new[] { Vector3.right * 0.5f, Vector3.left * 0.5f, Vector3.up * 0.5f, Vector3.down * 0.5f, Vector3.forward * 0.5f, Vector3.back * 0.5f };
        octa.triangles = new[] { 2, 4, 0, 2, 0, 5, 2, 5, 1, 2, 1, 4, 3, 0, 4, 3, 5, 0, 3, 1, 5, 3, 4, 1 };
        octa.RecalculateNormals(); octa.RecalculateBounds();
        return octa;
    }

    // An arrow shaft 0.9 m along z: two crossed strips, each with both faces.
    static Mesh Bar()
    {
        if (bar) return bar;
        const float w = 0.04f, h = 0.45f;
        bar = new Mesh { name = "FxArrow" };
        bar.vertices = new[] {
            new Vector3(-w, 0, -h), new Vector3(w, 0, -h), new Vector3(w, 0, h), new Vector3(-w, 0, h),
            new Vector3(0, -w, -h), new Vector3(0, w, -h), new Vector3(0, w, h), new Vector3(0, -w, h) };
        bar.triangles = new[] { 0, 3, 2, 0, 2, 1, 0, 2, 3, 0, 1, 2, 4, 7, 6, 4, 6, 5, 4, 6, 7, 4, 5, 6 };
        bar.RecalculateNormals(); bar.RecalculateBounds();
        return bar;
    }
}

/// <summary>Drives one short effect: hands it its progress 0..1 each frame (game time), then
/// removes the object.</summary>
public class FxLife : MonoBehaviour
{
    public float life = 1f;
    [System.NonSerialized] public System.Action<float> step;
    float age;

    void Update()
    {
        age += Time.deltaTime;
        float k = Mathf.Clamp01(age / Mathf.Max(0.0001f, life));
        step?.Invoke(k);
        if (k >= 1f) Destroy(gameObject);
    }
}
