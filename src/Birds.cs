/*
 * Flies flocks of birds around elliptical circuits above the scene, with each bird built as a body
 * transform carrying two flapping wing children. Start builds both wing meshes once and shares
 * them, then fills per-flock circuit arrays and a flat bird array indexed as flock times perFlock
 * plus bird. Update moves each flock's centre along its ellipse and places every bird at its own
 * offset turned into the flock's heading. Birds near the main camera are hidden.
 */
using UnityEngine;

/// <summary>Swifts over the city: a small flock per circuit, each bird a body with two flapping wings.</summary>
public class Birds : MonoBehaviour
{
    public Material material;
    public int flocks = 2, perFlock = 6;
    Bird[] birds;
    Vector3[] centers;
    float[] radius, speed, height;

    void Start()
    {
        if (!material)
        {
            material = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            material.SetColor("_BaseColor", new Color(0.20f, 0.17f, 0.14f));
        }
        // Both faces: if the wing winds the wrong way the bird flies edge-on and invisibly.
        material.SetFloat("_Cull", 0);
        // The left wing gets the mirrored mesh and the right the plain one, so one mesh of each
        // serves every bird.
        Mesh up = WingMesh(false), dn = WingMesh(true);
        birds = new Bird[flocks * perFlock];
        centers = new Vector3[flocks]; radius = new float[flocks]; speed = new float[flocks]; height = new float[flocks];
        var rng = new System.Random(96);
        for (int f = 0; f < flocks; f++)
        {
            centers[f] = new Vector3(-20f + f * 34f, 0f, 8f - f * 20f);
            radius[f] = 20f + f * 8f;
            // Even flocks circle one way and odd flocks the other, faster each time: flock 0 moves
            // at +0.16 rad/s and flock 1 at -0.20 rad/s.
            speed[f] = (f % 2 == 0 ? 1f : -1f) * (0.16f + f * 0.04f);
            height[f] = 13f + f * 3f;
            for (int i = 0; i < perFlock; i++)
            {
                var b = new Bird();
                var go = new GameObject("Bird"); go.transform.SetParent(transform, false); b.t = go.transform;
                b.wl = Wing(go.transform, dn, false);
                b.wr = Wing(go.transform, up, true);
                b.offset = new Vector3((float)rng.NextDouble() * 6f - 3f, (float)rng.NextDouble() * 2f,
                                       (float)rng.NextDouble() * 6f - 3f);
                b.phase = (float)rng.NextDouble() * 6.28f;
                b.flapSpeed = 9f + (float)rng.NextDouble() * 3f;
                go.transform.localScale = Vector3.one * 0.6f;
                b.rs = go.GetComponentsInChildren<Renderer>();
                birds[f * perFlock + i] = b;
            }
        }
    }

    Transform Wing(Transform parent, Mesh m, bool right)
    {
        var g = new GameObject(right ? "R" : "L"); g.transform.SetParent(parent, false);
        g.AddComponent<MeshFilter>().sharedMesh = m;
        var mr = g.AddComponent<MeshRenderer>();
        mr.sharedMaterial = material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
        mr.receiveShadows = false;
        return g.transform;
    }

    // Swept triangle as a flat quad from the body hinge to the wingtip.
    static Mesh WingMesh(bool mirror)
    {
        var m = new Mesh { name = "BirdWing" };
        float s = mirror ? -1f : 1f;
        m.vertices = new[] {
            new Vector3(0, 0, 0.25f), new Vector3(0, 0, -0.15f),
            new Vector3(0.75f * s, 0, -0.05f), new Vector3(0.45f * s, 0, 0.12f) };
        // Negating x reverses triangle winding, so the mirrored mesh lists its indices in the
        // opposite order to keep its faces pointing the same way.
        m.triangles = mirror ? new[] { 0, 2, 3, 0, 1, 2 } : new[] { 0, 3, 2, 0, 2, 1 };
        m.RecalculateNormals(); m.RecalculateBounds();
        return m;
    }

    void Update()
    {
        float T = Time.time;
        var cam = Camera.main;
        // With no main camera the reference point is placed very far off, so every bird counts as
        // far and stays visible.
        Vector3 cp = cam ? cam.transform.position : Vector3.one * 1e5f;
        for (int f = 0; f < flocks; f++)
        {
            float a = T * speed[f];
            Vector3 c = centers[f] + new Vector3(Mathf.Cos(a) * radius[f], height[f] + Mathf.Sin(T * 0.3f + f) * 2f,
                                                 Mathf.Sin(a) * radius[f] * 0.7f);
            // This is the derivative of the ellipse position with respect to the angle; the
            // speed's sign flips it so birds face the way a reversed flock is actually moving.
            Vector3 fwd = new Vector3(-Mathf.Sin(a) * radius[f], 0f, Mathf.Cos(a) * radius[f] * 0.7f).normalized
                          * Mathf.Sign(speed[f]);
            for (int i = 0; i < perFlock; i++)
            {
                var b = birds[f * perFlock + i];
                Vector3 p = c + Quaternion.LookRotation(fwd) * b.offset + Vector3.up * Mathf.Sin(T * 0.8f + b.phase) * 0.4f;
                b.t.position = p;
                // Squared distances are compared, so the threshold is 22 squared, which is 484.
                bool far = (p - cp).sqrMagnitude > 22f * 22f;
                // Renderers are toggled only when the state changes, not every frame.
                if (far != b.shown)
                {
                    b.shown = far;
                    foreach (var rr in b.rs) rr.enabled = far;
                }
                b.t.rotation = Quaternion.LookRotation(fwd) * Quaternion.Euler(0f, 0f, Mathf.Sin(T * 0.5f + b.phase) * 12f);
                float flap = Mathf.Sin(T * b.flapSpeed + b.phase);
                // Mostly flapping, with a glide stretch now and then.
                float tilt = Mathf.Sin(T * 0.7f + b.phase * 3f) > 0.55f ? 6f : flap * 38f;
                b.wl.localRotation = Quaternion.Euler(0f, 0f, -tilt);
                b.wr.localRotation = Quaternion.Euler(0f, 0f, tilt);
            }
        }
    }

    /// <summary>
    /// shown starts true because new renderers are enabled, which keeps the first comparison in
    /// Update correct.
    /// </summary>
    class Bird { public Transform t, wl, wr; public Renderer[] rs; public Vector3 offset; public float phase, flapSpeed; public bool shown = true; }
}
