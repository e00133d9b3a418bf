using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Drifting bits of foam carried along the river. Each is a flat quad lying on
/// the water that moves with the current and swells and shrinks over its life.
/// One material, no textures, no lights.
/// </summary>
public class RhineCurrent : MonoBehaviour
{
    private struct Bit { public Transform t; public float z0, xOff, speed, life, age, scale; }
    private Bit[] bits;
    private Material mat;

    private void Start()
    {
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        // Falls back to the sprite shader when the URP unlit shader is not found.
        mat = new Material(sh ? sh : Shader.Find("Sprites/Default"));
        mat.SetColor("_BaseColor", new Color(0.85f, 0.9f, 0.92f, 0.22f));
        // Asks for URP's transparent surface so the 0.22 alpha can show.
        if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
        bits = new Bit[14];
        for (int i = 0; i < bits.Length; i++) bits[i] = NewBit(Random.Range(0f, 1f));
    }

    // ageFrac in [0,1]: 0 is just born. New bits start spread across their
    // lifetime, so the opening view already has bits along the river.
    private Bit NewBit(float ageFrac)
    {
        float z0 = 30f + Random.Range(0f, 62f);
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = "Foam"; go.transform.SetParent(transform, false);
        // The collider is removed so the foam never blocks physics or raycasts.
        Collider c = go.GetComponent<Collider>(); if (c) Destroy(c);
        Renderer r = go.GetComponent<Renderer>();
        if (r) { r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off; }
        // X at 90 lays the quad flat on the water. The random Z spin keeps the bits from lining
        // up.
        go.transform.rotation = Quaternion.Euler(90f, 0f, Random.Range(0f, 360f));
        // Age can start at up to 10 while life may be as short as 7. Such a bit respawns on its
        // first Update.
        Bit b = new Bit { t = go.transform, z0 = z0, xOff = Random.Range(-2.2f, 2.2f),
            speed = Random.Range(1.6f, 2.6f), life = Random.Range(7f, 12f),
            age = ageFrac * 10f, scale = Random.Range(0.7f, 1.4f) };
        Place(ref b);
        return b;
    }

    private void Place(ref Bit b)
    {
        float z = b.z0 + b.age * b.speed;
        // Once a bit would carry off the world, home it at the top of the
        // river rather than letting it drift further down.
        if (z > 96f) { b.z0 = 32f; b.age = 0f; z = b.z0; }
        float rx = Roads.RiverX(z) + b.xOff;
        // Lifted 0.03 above the water so the two surfaces don't fight in depth.
        b.t.position = new Vector3(rx, BoatMotor.WaterHeight + 0.03f, z);
        // Width swells towards mid-life and shrinks again towards its end.
        {
            float u = Mathf.Clamp01(b.age / b.life);
            float sil = Mathf.Sin(u * Mathf.PI);
            // At mid-life u is 0.5 and sil is 1, so the width is 1.8 × scale. At birth and death
            // it is 0.8 × scale.
            b.t.localScale = new Vector3(b.scale * (0.8f + sil), b.scale * 0.45f, 1f);
        }
    }

    private void Update()
    {
        for (int i = 0; i < bits.Length; i++)
        {
            Bit b = bits[i];
            b.age += Time.deltaTime;
            if (b.age >= b.life)
            {
                b.z0 = 32f + Random.Range(0f, 20f);
                b.xOff = Random.Range(-2.2f, 2.2f);
                b.age = 0f;
                b.speed = Random.Range(1.6f, 2.6f);
            }
            Place(ref b);
            bits[i] = b;
        }
    }
}
