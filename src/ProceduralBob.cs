using UnityEngine;

/// <summary>
/// The walking bob of a sheep or cow: while the animal moves, its model lifts twice a stride and
/// rocks a little nose to tail; standing or grazing, it settles back. Game adds it to every animal
/// it spawns. The root is left alone, since Animal puts it on the ground every frame.
/// </summary>
public class ProceduralBob : MonoBehaviour
{
    public float stride = 0.9f;   // metres walked per bob cycle
    public float lift = 0.05f;    // at full walk, in the animal's own units
    public float rock = 3f;       // degrees

    Transform model;
    Vector3 basePos, last;
    Quaternion baseRot;
    float phase, weight;

    void Start()
    {
        // The "Model" child, else the first child that draws something other than the selection ring.
        model = transform.Find("Model");
        if (!model)
            foreach (Transform c in transform)
                if (c.name != "SelRing" && c.GetComponentInChildren<Renderer>()) { model = c; break; }
        if (model) { basePos = model.localPosition; baseRot = model.localRotation; }
        last = transform.position;
    }

    void LateUpdate()
    {
        if (!model) return;
        float dt = Time.deltaTime;
        var step = transform.position - last; step.y = 0f;
        last = transform.position;
        float d = step.magnitude;
        // Full bob from half a metre a second up (a grazing stroll is 0.85); eases in and out.
        float speed = dt > 0f ? d / dt : 0f;
        weight = Mathf.MoveTowards(weight, Mathf.Clamp01(speed / 0.5f), dt * 4f);
        phase = Mathf.Repeat(phase + d / stride * Mathf.PI * 2f, Mathf.PI * 2f);
        float s = Mathf.Sin(phase);
        model.localPosition = basePos + Vector3.up * (Mathf.Abs(s) * lift * weight);
        model.localRotation = baseRot * Quaternion.Euler(s * rock * weight, 0f, 0f);
    }
}
