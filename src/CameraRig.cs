using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Orbit camera that keeps its ground footprint inside the surveyed play area.
/// </summary>
public class CameraRig : MonoBehaviour
{
    static readonly int CamYawId = Shader.PropertyToID("_ShumCamYaw");

    public static CameraRig I;
    public Vector3 focus = new Vector3(0f, 0f, 1.5f);
    public float yaw;
    public float distance = 31f, minDist = 14f, maxDist = 110f;
    public float pitch = 46f;
    public float portraitFov = 52f;
    public Vector2 boundsMin = new Vector2(-98f, -98f), boundsMax = new Vector2(98f, 98f);
    Camera cam;
    Vector3 vel;
    float targetDist;
    Vector3 targetFocus;
    float targetYaw;
    /// <summary>YawNorm is the shortest-way signed angle from due north [-180,180].</summary>
    public float TargetDist => targetDist;
    public float YawNorm => Mathf.DeltaAngle(0f, yaw);
    public float TargetYaw => targetYaw;
    public bool OffNorth => Mathf.Abs(Mathf.DeltaAngle(0f, yaw)) > OffNorthDeg
                         || Mathf.Abs(Mathf.DeltaAngle(0f, targetYaw)) > OffNorthDeg;
    /// <summary>
    /// A snapT of -1 marks that no snap is running.
    /// </summary>
    public bool SnappingNorth => snapT >= 0f;

    /// <summary>Live drag: twist the CAMERA by dX DEGREES. Cancels any
    /// in-flight snap or fling.</summary>
    public void TwistBy(float deg)
    {
        snapT = -1f;
        spinVel = 0f;
        targetYaw += deg;
    }

    /// <summary>Flick release: hand the drag's degrees-per-second to the flick; the
    /// per-frame ease keeps turning past the release with that momentum and slowly bleeds
    /// it off. Clamp keeps an absurd flick from spinning forever.</summary>
    public void ReleaseSpin(float degPerSec)
    {
        // A flick released during a snap is dropped.
        if (snapT >= 0f) return; // the north snap has priority
        spinVel = Mathf.Clamp(degPerSec, -360f, 360f);
    }

    public void SnapNorth()
    {
        SnapCount++;
        spinVel = 0f; // snap overrides any flick in flight
        // snap the SHORT way even from 350°, and unwind accumulated full turns
        yaw = Mathf.DeltaAngle(0f, yaw);
        targetYaw = yaw;
        snapFrom = yaw;
        snapT = 0f; // TickYaw owns the swing
    }

    public void ResetYaw() { snapT = -1f; spinVel = 0f; yaw = targetYaw = 0f; }

    /// <summary>Set a world yaw with NO swing, and render that pose THIS frame. ApplyPose is
    /// the same routine LateUpdate runs, so this is not a second camera path.</summary>
    public void SetYawNow(float deg)
    {
        snapT = -1f;
        spinVel = 0f;
        yaw = targetYaw = deg;
        ApplyPose();
    }

    void TickYaw(float dt)
    {
        if (snapT >= 0f)
        {
            snapT += dt;
            float k = Mathf.Clamp01(snapT / SnapTime);
            // For example, snapping from 350° gives snapFrom -10, which reaches -5 at 0.15 s.
            float e = k * k * (3f - 2f * k);                 // smoothstep
            yaw = targetYaw = Mathf.Lerp(snapFrom, 0f, e);   // SHORT path, direct
            if (k >= 1f) { yaw = targetYaw = 0f; snapT = -1f; }
        }
        else
        {
            if (Mathf.Abs(spinVel) > 0.5f)
            {
                targetYaw += spinVel * dt; // ride the flick
                // At 60 fps each frame keeps about exp(-0.0167/0.08) ≈ 0.81 of the speed. A 360°/s
                // flick falls below 0.5 in about 0.53 s and coasts roughly 360 * 0.08 ≈ 29° in
                // total.
                spinVel *= Mathf.Exp(-dt / SpinTau);
            }
            else spinVel = 0f;
            // This is a frame-rate independent ease, with k ≈ 0.26 at 60 fps.
            float k = 1f - Mathf.Exp(-18f * dt);
            yaw = Mathf.Lerp(yaw, targetYaw, k);
            // Without this, the lerp would approach the target forever.
            if (Mathf.Abs(targetYaw - yaw) < 0.01f) yaw = targetYaw;
            if (Mathf.Abs(targetYaw) > 720f)
            {
                // Both values drop the same whole turns, so their gap stays the same and the ease
                // does not spin back. For example, 730 becomes 10, and -730 becomes 350.
                float w = Mathf.Floor(targetYaw / 360f) * 360f;
                targetYaw -= w; yaw -= w;
            }
        }
        Shader.SetGlobalFloat(CamYawId, yaw * Mathf.Deg2Rad);
    }

    /// <summary>Time constant of the flick's exponential decay.</summary>
    public const float SpinTau = 0.08f;

    /// <summary>North snap eases over this.</summary>
    public const float SnapTime = 0.3f;

    public const float OffNorthDeg = 3f;
    public static int SnapCount; // every north snap

    const float TerrainHalf = 110f;
    const float EdgeMargin = 10f;

    float snapT = -1f, spinVel, snapFrom;

    void Awake()
    {
        I = this;
        cam = GetComponent<Camera>();
        // The targets start equal to the live values, so the first frame does not glide.
        targetDist = distance; targetFocus = focus;
        yaw = targetYaw = 0f;
        Shader.SetGlobalFloat(CamYawId, 0f);
        cam.nearClipPlane = 2f;
        cam.farClipPlane = 360f;
        // Temporal and subpixel-morphological anti-aliasing are swapped for the cheaper FXAA.
        if (TryGetComponent<UniversalAdditionalCameraData>(out var aad) &&
            (aad.antialiasing == AntialiasingMode.TemporalAntiAliasing ||
             aad.antialiasing == AntialiasingMode.SubpixelMorphologicalAntiAliasing))
            aad.antialiasing = AntialiasingMode.FastApproximateAntialiasing;
    }

    // Tilt-shift depth of field. It follows the zoom so a close zoom is sharp and a far one goes soft.
    DepthOfField dof;
    bool dofLooked;

    void UpdateDof()
    {
        // The Volume lookup runs once, so a Volume added later is not found.
        if (!dofLooked)
        {
            dofLooked = true;
            var vol = FindAnyObjectByType<Volume>();
            if (vol && vol.sharedProfile) vol.sharedProfile.TryGet(out dof);
        }
        if (!dof) return;
        // Only at quality level 2 and above.
        bool on = QualitySettings.GetQualityLevel() >= 2;
        dof.active = on;
        if (!on) return;
        // For example, at distance 31 the blur runs from about 36.6 to 65.1.
        dof.gaussianStart.value = distance * 1.18f;   // just past the isometric mid depth
        dof.gaussianEnd.value = distance * 2.1f;
    }

    public void FocusOn(Vector3 p) { targetFocus = new Vector3(p.x, 0f, p.z); }

    public void SetZoom(float d)
    {
        targetDist = Mathf.Clamp(d, minDist, maxDist);
    }

    /// <summary>Full-world view: raise the zoom-out cap so the whole world fits one screen,
    /// with one fixed pose for landscape and a farther one for portrait.</summary>
    public void OpenWorms()
    {
        maxDist = 150f;
        portraitFov = 56f;
        Vector3 foc; float dist;
        if ((float)Screen.width / Mathf.Max(1, Screen.height) < 1f) { foc = new Vector3(34f, 0f, 16f); dist = 130f; }
        else { foc = new Vector3(24f, 0f, 14f); dist = 118f; }
        targetFocus = focus = foc; // instant, not eased
        targetDist = distance = dist;
        ResetYaw();
    }

    /// <summary>Drop the camera over a point at the given distance.
    /// maxDist expands so that framing fits.</summary>
    public void SnapTo(Vector3 p, float dist)
    {
        // maxDist only grows, so the requested distance is kept unless it is below minDist.
        maxDist = Mathf.Max(maxDist, dist);
        targetFocus = focus = new Vector3(p.x, 0f, p.z);
        targetDist = distance = Mathf.Clamp(dist, minDist, maxDist);
        ResetYaw();
    }

    public void PanPixels(Vector2 delta)
    {
        // This is the visible world height at the focus. At distance 31 and fov 32 it is about
        // 17.8 m, or about 0.0165 m per pixel on a 1080-pixel-high screen.
        float h = 2f * distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float s = h / Screen.height;
        var right = Quaternion.Euler(0, yaw, 0) * Vector3.right;
        var fwd = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
        // Vertical drag is divided by sin(pitch) because the tilted ground is foreshortened. At
        // 46° one pixel moves about 1.39x farther in depth. The minus sign makes the ground follow
        // the pointer.
        targetFocus -= (right * delta.x + fwd * (delta.y / Mathf.Sin(pitch * Mathf.Deg2Rad))) * s;
        focus = targetFocus; // direct input, not an eased chase
        Clamp();
    }

    public void Zoom(float factor)
    {
        targetDist = Mathf.Clamp(targetDist * factor, minDist, maxDist);
    }

    public Vector3? GroundAtScreen(Vector2 sp)
    {
        if (!cam) return null;
        Ray ray = cam.ScreenPointToRay(sp);
        var plane = new Plane(Vector3.up, Vector3.zero);
        // A positive hit rejects ground behind the camera.
        if (plane.Raycast(ray, out float hit) && hit > 0)
        {
            Vector3 p = ray.GetPoint(hit);
            return new Vector3(p.x, 0, p.z);
        }
        return null;
    }

    public void ZoomToward(float factor, Vector2 screenPos)
    {
        Vector3? before = GroundAtScreen(screenPos);
        targetDist = distance = Mathf.Clamp(distance * factor, minDist, maxDist);
        // The pose must be applied before sampling again, or the second ray would reuse the old
        // camera. The shift keeps the ground under the cursor still. If either ray misses, the
        // zoom stays but no shift happens.
        ApplyPose();
        Vector3? after = GroundAtScreen(screenPos);
        if (!before.HasValue || !after.HasValue) return;
        Vector3 move = before.Value - after.Value;
        targetFocus += move;
        focus = targetFocus;
        Clamp();
        ApplyPose();
    }

    public void ApplyPose()
    {
        if (!cam) return;
        float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
        // FOV is one declared display contract: 32 in landscape, widening toward portraitFov in portrait.
        cam.fieldOfView = CurrentFov();
        Clamp();
        var t = Terrain.activeTerrain;
        // The camera orbits a point on the terrain surface, or at height 0 when there is no
        // terrain.
        float gy = t ? t.SampleHeight(focus) + t.transform.position.y : 0;
        var rot = Quaternion.Euler(pitch, yaw, 0);
        transform.position = new Vector3(focus.x, gy, focus.z) - rot * Vector3.forward * distance;
        transform.rotation = rot;
        UpdateDof();
    }

    float CurrentFov()
    {
        float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
        // For example, at 9:16 (aspect 0.5625) this gives 52 - 20 * 0.2045 ≈ 47.9. At aspect 0.45
        // or below the fov is portraitFov.
        return aspect >= 1f ? 32f : Mathf.Lerp(portraitFov, 32f, Mathf.InverseLerp(0.45f, 1f, aspect));
    }

    /// <summary>Intersect the four viewport corner rays with the terrain height at the focus.</summary>
    int GroundHits(Vector3 foc, float dist, float fov, Vector3[] hits)
    {
        var t = Terrain.activeTerrain;
        float gy = t ? t.SampleHeight(foc) + t.transform.position.y : 0;
        var rot = Quaternion.Euler(pitch, yaw, 0);
        var cp = new Vector3(foc.x, gy, foc.z) - rot * Vector3.forward * dist;
        // Use the CAMERA'S far clip, not a hardcoded 360.
        float far = cam ? cam.farClipPlane : 360f;
        float h = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * far;
        float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
        float w = h * aspect;
        var corners = new[] { new Vector3(-w, -h, far), new Vector3(-w, h, far), new Vector3(w, h, far), new Vector3(w, -h, far) };
        int n = 0;
        for (int i = 0; i < 4; i++)
        {
            var d = rot * corners[i];
            // Level or upward corner rays never reach the ground.
            if (d.y >= -1e-5f) continue;
            // The hits land on a flat plane at the focus's ground height, not on the terrain
            // itself. The far-clip scale cancels out here.
            float s = (gy - cp.y) / d.y;
            if (s <= 0f) continue;
            hits[n++] = cp + d * s;
        }
        return n;
    }

    /// <summary>Make the current FOV and focus fit the outer survey area: zoom out if the
    /// footprint is too wide, then shift the focus to clear any remaining lateral leak.</summary>
    void Clamp()
    {
        // Keep the FOCUS point well inside the authored map
        targetFocus.x = Mathf.Clamp(targetFocus.x, boundsMin.x, boundsMax.x);
        targetFocus.z = Mathf.Clamp(targetFocus.z, boundsMin.y, boundsMax.y);
        focus.x = Mathf.Clamp(focus.x, boundsMin.x, boundsMax.x);
        focus.z = Mathf.Clamp(focus.z, boundsMin.y, boundsMax.y);
        if (!cam) return;
        float fov = CurrentFov();
        // The terrain half-extent plus a 10 m outer band on each side.
        const float half = TerrainHalf + EdgeMargin;
        var hits = new Vector3[4];
        int n = GroundHits(focus, distance, fov, hits);
        // Fewer than three hits means some corner rays miss the ground, so the span is
        // unmeasurable and the zoom-out step is skipped.
        if (n >= 3)
        {
            float minX = hits[0].x, maxX = hits[0].x, minZ = hits[0].z, maxZ = hits[0].z;
            for (int i = 1; i < n; i++)
            {
                minX = Mathf.Min(minX, hits[i].x); maxX = Mathf.Max(maxX, hits[i].x);
                minZ = Mathf.Min(minZ, hits[i].z); maxZ = Mathf.Max(maxZ, hits[i].z);
            }
            float span = Mathf.Max(maxX - minX, maxZ - minZ), allow = 2f * half;
            if (span > allow && span > 0.01f)
            {
                // The footprint scales linearly with distance about the focus, so distance * allow
                // / span brings the span to allow, with 2% slack. For example, a span of 300 at
                // distance 150 gives 150 * 240/300 * 0.98 = 117.6. Min only ever shrinks
                // targetDist, and at minDist the footprint may still be too wide.
                float safeDist = Mathf.Max(minDist, distance * (allow / span) * 0.98f);
                distance = targetDist = Mathf.Min(targetDist, safeDist);
            }
        }
        n = GroundHits(focus, distance, fov, hits);
        float dx = 0f, dz = 0f;
        for (int i = 0; i < n; i++)
        {
            // Each axis keeps the largest correction needed, so the farthest leaking corner ends
            // up exactly on the edge.
            if (hits[i].x > half) dx = Mathf.Min(dx, half - hits[i].x);
            if (hits[i].x < -half) dx = Mathf.Max(dx, -half - hits[i].x);
            if (hits[i].z > half) dz = Mathf.Min(dz, half - hits[i].z);
            if (hits[i].z < -half) dz = Mathf.Max(dz, -half - hits[i].z);
        }
        focus.x += dx; focus.z += dz;
        targetFocus.x += dx; targetFocus.z += dz;
        // The bounds clamp runs last, so the focus bounds win over the edge shift.
        targetFocus.x = Mathf.Clamp(targetFocus.x, boundsMin.x, boundsMax.x);
        targetFocus.z = Mathf.Clamp(targetFocus.z, boundsMin.y, boundsMax.y);
        focus.x = Mathf.Clamp(focus.x, boundsMin.x, boundsMax.x);
        focus.z = Mathf.Clamp(focus.z, boundsMin.y, boundsMax.y);
    }

    void LateUpdate()
    {
        float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
        // This is the same rule as CurrentFov, so the two must change together.
        cam.fieldOfView = aspect >= 1f ? 32f : Mathf.Lerp(portraitFov, 32f, Mathf.InverseLerp(0.45f, 1f, aspect));
        // clamp BEFORE easing so the glide CONVERGES ON the clamped target instead of
        // asymptotically crawling toward an unreachable one
        Clamp();
        // Unscaled time keeps the camera moving while the game is paused. k ≈ 0.15 at 60 fps.
        float k = 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime);
        focus = Vector3.Lerp(focus, targetFocus, k);
        distance = Mathf.Lerp(distance, targetDist, k);
        // The cap stops a hitch from jumping a snap or fling far in one step.
        TickYaw(Mathf.Min(Time.unscaledDeltaTime, 0.1f));
        // re-clamp AFTER easing so the live pose can never present beyond the ground datum
        Clamp();
        var t = Terrain.activeTerrain;
        float gy = t ? t.SampleHeight(focus) + t.transform.position.y : 0;
        Quaternion rot = Quaternion.Euler(pitch, yaw, 0);
        transform.position = new Vector3(focus.x, gy, focus.z) - rot * Vector3.forward * distance;
        transform.rotation = rot;
        UpdateDof();
    }
}
