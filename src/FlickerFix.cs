using System.Linq;
using UnityEngine;

/// <summary>
/// Camera, overlay and shadow adjustments against shimmer, plus a one-line settings report.
/// </summary>
public class FlickerFix : MonoBehaviour {
    /// <summary>
    /// Runs once after the first scene loads. Report is last so the log shows the applied settings.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot() { ApplyOverlays(); if (!MapHorizon.LegacyRequested) MapHorizon.Ensure(); QualityTier.Apply(QualitySettings.GetQualityLevel()); Report("boot"); }

    /// <summary>Logs the current camera, pipeline, terrain and device settings under a tag.</summary>
    public static void Report(string tag) {
        // Null when the active pipeline is not URP, which logs rp=none.
        var asset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
        var cam = Camera.main;
        var ruts = GameObject.Find("Ruts");
        string cdata = cam ? $"near={cam.nearClipPlane:0.##} far={cam.farClipPlane:0} hdr={cam.allowHDR} msaa={cam.allowMSAA} dynres={cam.allowDynamicResolution}" : "nocam";
        if (cam && cam.TryGetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>(out var ad))
            cdata += $" aa={ad.antialiasing} depthTex={ad.requiresDepthTexture}";
        string rp = asset ? $"rp={asset.name} scale={asset.renderScale:0.##} msaaRP={asset.msaaSampleCount} hdrRP={asset.supportsHDR} shadowDist={asset.shadowDistance:0} casc={asset.shadowCascadeCount}" : "rp=none";
        var t = Terrain.activeTerrain;
        Debug.Log($"[FlickerFix] {tag} scene={UnityEngine.SceneManagement.SceneManager.GetActiveScene().name} q={QualitySettings.GetQualityLevel()} {cdata} {rp} " +
            $"terrainErr={(t ? t.heightmapPixelError.ToString("0.#") : "-")} ruts={(ruts ? ruts.transform.position.y.ToString("0.00") : "-")} gfx={SystemInfo.graphicsDeviceType} gpu={SystemInfo.graphicsDeviceName} depthBits?={SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth)}");
    }

    /// <summary>call after any instantiation churn; cheap, idempotent</summary>
    public static void ApplyCamera() {
        foreach (var cam in Camera.allCameras) {
            // A near plane of at least 2 and a far plane of at most 360 cap the far/near ratio at
            // 180, which keeps more depth precision against z-fighting.
            cam.nearClipPlane = Mathf.Max(cam.nearClipPlane, 2f);
            if (cam.farClipPlane > 360f) cam.farClipPlane = 360f;
            if (!MapHorizon.LegacyRequested) MapHorizon.ApplyCameraClear();
            int tier = QualitySettings.GetQualityLevel();
            // Only tier 0 turns HDR and MSAA off. Higher tiers keep their own values.
            if (tier == 0) { cam.allowHDR = false; cam.allowMSAA = false; }
            if (cam.TryGetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>(out var ad)) {
                if (tier == 0) ad.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.None;
                else {
                    // Above tier 0, TAA, SMAA and None all become FXAA.
                    if (ad.antialiasing == UnityEngine.Rendering.Universal.AntialiasingMode.TemporalAntiAliasing ||
                        ad.antialiasing == UnityEngine.Rendering.Universal.AntialiasingMode.SubpixelMorphologicalAntiAliasing) ad.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.FastApproximateAntialiasing;
                    if (ad.antialiasing == UnityEngine.Rendering.Universal.AntialiasingMode.None) ad.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.FastApproximateAntialiasing;
                }
            } }
    }

    /// <summary>lift the ruts and contact shadows clear of the ground so they don't z-fight with it</summary>
    public static void ApplyOverlays() {
        var ruts = GameObject.Find("Ruts");
        // The 0.05 band keeps this from lifting repeatedly, since after one call y is 0.12.
        if (ruts && Mathf.Abs(ruts.transform.position.y) < 0.05f) ruts.transform.position += Vector3.up * 0.12f;
        /* contact shadow quads sit too close to the ground; raise the low ones */
        foreach (var mr in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (mr && mr.name == "ContactShadow") { var p = mr.transform.localPosition; if (p.y < 0.14f) { p.y = 0.16f; mr.transform.localPosition = p; } }
    }

    /// <summary>raise the sun's shadow bias to a minimum; set the shadow distance per tier</summary>
    public static void ApplyShadows() {
        var sun = RenderSettings.sun;
        // Biases are only raised to these minimums, never lowered.
        if (sun) { if (sun.shadowBias < 0.06f) sun.shadowBias = 0.06f; if (sun.shadowNormalBias < 0.45f) sun.shadowNormalBias = 0.45f; }
        int tier = QualitySettings.GetQualityLevel();
        /* no real-time shadows at all at the lowest tier */
        var asset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
        if (!asset) return;
        if (tier == 0) { asset.shadowDistance = 0f; return; }
        // Tiers above 1 keep the asset's own shadow distance.
        if (tier == 1) asset.shadowDistance = 115f;
    }
}
