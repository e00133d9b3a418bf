/*
 * Treats each child renderer of a shoal as a ring that grows from minScale to maxScale once per
 * period while fading in and out. It reads the ResourceNode on the same object to set brightness.
 */
using UnityEngine;

// Expanding rings over a shoal on staggered phases, tinted through one shared
// MaterialPropertyBlock. They dim as the shoal is fished out.
public class ShoalRipples : MonoBehaviour {
    public float period = 4.2f, minScale = 1f, maxScale = 3.8f, peakAlpha = .22f;
    public Color tint = new Color(.80f,.88f,.90f,1);
    Renderer[] rs; MaterialPropertyBlock mpb; float[] phase; ResourceNode node;
    void Start() {
        rs = GetComponentsInChildren<Renderer>();
        mpb = new MaterialPropertyBlock();
        node = GetComponent<ResourceNode>();
        phase = new float[rs.Length];
        // Rings start evenly spread across the cycle, plus up to 0.15 random offset.
        for (int i=0;i<rs.Length;i++) phase[i] = (float)i/Mathf.Max(1,rs.Length) + Random.value*.15f;
    }
    void Update() {
        // Brightness runs from 0.3 when the shoal is empty to 1 when full, and is 1 without a
        // node.
        float live = node && node.startAmount>0 ? Mathf.Clamp01(node.amount/node.startAmount)*.7f+.3f : 1;
        for (int i=0;i<rs.Length;i++) {
            if (!rs[i]) continue;
            float t = Mathf.Repeat(Time.time/period + phase[i],1);
            rs[i].transform.localScale = Vector3.one * Mathf.Lerp(minScale,maxScale,t);
            // sin² is zero at both ends of the cycle, so the jump back to minScale cannot be seen.
            float a = Mathf.Sin(t*Mathf.PI); a*=a;
            var c=tint; c.a=peakAlpha*a*live;
            mpb.SetColor("_BaseColor",c);
            rs[i].SetPropertyBlock(mpb);
        }
    }
}
