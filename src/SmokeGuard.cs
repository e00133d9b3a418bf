using UnityEngine;

/// <summary>Keeps smoke from fogging the camera: hides the emitter's renderer
/// when the camera is within hideDist, and otherwise kills any particles that
/// drift within killDist of the camera.</summary>
[RequireComponent(typeof(ParticleSystem))]
public class SmokeGuard : MonoBehaviour {
    public float killDist = 12f, hideDist = 14f;
    ParticleSystem ps; ParticleSystemRenderer pr; ParticleSystem.Particle[] buf;
    void Awake(){ ps = GetComponent<ParticleSystem>(); pr = GetComponent<ParticleSystemRenderer>();
        // The buffer is sized once. A later rise in maxParticles is not picked up.
        buf = new ParticleSystem.Particle[ps.main.maxParticles]; }
    void LateUpdate(){
        var cam = Camera.main; if (!cam) return;
        var cp = cam.transform.position;
        bool near = (transform.position - cp).sqrMagnitude < hideDist*hideDist;
        // The renderer is toggled only when the state changes.
        if (pr.enabled == near) pr.enabled = !near;
        // Particles are culled only when the camera is beyond hideDist.
        if (near) return;
        int n = ps.GetParticles(buf); bool dirty=false;
        float k2 = killDist*killDist;
        // Zero lifetime removes the particle once written back.
        for (int i=0;i<n;i++) if ((buf[i].position - cp).sqrMagnitude < k2){ buf[i].remainingLifetime = 0f; dirty=true; }
        if (dirty) ps.SetParticles(buf, n);
    }
}
