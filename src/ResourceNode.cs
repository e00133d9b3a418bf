/*
 * Holds a harvestable amount of one resource and is listed in Game.I.nodes from Start until
 * destroyed. Take hands out up to what remains. Ordinary nodes are removed once emptied, and trees
 * topple first. Shoals instead rest, then refill and bob on the water. Distance and ApproachPoint
 * treat the node as a flat disc of the given radius.
 */
using UnityEngine;
using System.Collections;

public class ResourceNode : MonoBehaviour {
    public Res type;
    public float amount = 100;
    public bool infinite;
    public bool depleted;
    public bool isShoal;        // refills after a rest instead of being removed
    public float startAmount;   // regrowth ceiling for shoals
    float start;
    Vector3 baseScale;
    float rest;

    void Start() {
        Game.I.nodes.Add(this);
        // A startAmount left at zero defaults to the authored amount.
        if (startAmount <= 0) startAmount = amount;
        start = startAmount;
        baseScale = transform.localScale;
    }
    void OnDestroy() { if (Game.I) Game.I.nodes.Remove(this); }

    public float Take(float n) {
        // Returns what was actually taken: with 3 left, Take(5) returns 3 and empties the node,
        // while an infinite node returns the full request and never decreases.
        if (depleted) return 0;
        if (infinite) return n;
        float got = Mathf.Min(n, amount);
        amount -= got;
        if (amount <= 0.01f) {
            depleted = true;
            // A shoal keeps its object and waits 20 s before Update revives it.
            if (isShoal) rest = 20f;
            else Deplete();
        }
        return got;
    }

    // Trees are felled; everything else is removed shortly after.
    void Deplete() {
        if (type == Res.Wood) StartCoroutine(Fell());
        else Destroy(gameObject, 0.2f);
    }

    // Tip the tree over, wait, then sink it into the ground and remove it.
    IEnumerator Fell() {
        foreach (var col in GetComponentsInChildren<Collider>()) col.enabled = false;
        // Crossing with up gives a horizontal axis, so the tree tips sideways; the zero check
        // covers a random vector parallel to up.
        var axis = Vector3.Cross(Vector3.up, Random.insideUnitSphere).normalized;
        if (axis == Vector3.zero) axis = Vector3.right;
        float t = 0, dur = 1.2f;
        var r0 = transform.rotation;
        while (t < dur) {
            t += Time.deltaTime;
            transform.rotation = Quaternion.AngleAxis(Mathf.SmoothStep(0, 88f, t/dur), axis) * r0;
            yield return null;
        }
        yield return new WaitForSeconds(3);
        t = 0;
        var p0 = transform.position;
        // Sinks 2.4 units over two seconds before removal.
        while (t < 2) { t += Time.deltaTime; transform.position = p0 + Vector3.down * (t*1.2f); yield return null; }
        Destroy(gameObject);
    }

    void Update() {
        if (!isShoal) return;
        if (depleted) {
            rest -= Time.deltaTime;
            // Restarts from a trace amount rather than full, so it regrows from nearly empty.
            if (rest <= 0) { depleted = false; amount = 0.01f; }
            return;
        }
        // flood back toward the ceiling + gentle bob/turn
        if (amount < startAmount) amount = Mathf.Min(startAmount, amount + (20f/30f)*Time.deltaTime);
        var p = transform.position;
        p.y = BoatMotor.WaterHeight + 0.08f + Mathf.Sin(Time.time*1.6f + p.z)*0.05f;
        transform.position = p;
        transform.rotation = Quaternion.Euler(0, Time.time*12f, 0);
    }

    public float Distance(Vector3 p) {
        var d = p - transform.position; d.y = 0;
        // Distance to the disc edge on the ground plane, zero when inside it.
        return Mathf.Max(0, d.magnitude - radius);
    }
    public Vector3 ApproachPoint(Vector3 from) {
        var d = from - transform.position; d.y = 0;
        // A caller standing at the centre gets a point behind the node.
        if (d.sqrMagnitude<.01f) d = Vector3.back;
        return transform.position + d.normalized * (radius + 0.6f);
    }
    public float radius = 1.2f;
}
