using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Graphics presets by quality level: 0 Low (pure performance), 1 Medium, 2 High. Apply sets the
/// level that CameraRig (depth of field from 2), Ambient (no traffic at 0) and FlickerFix read, and
/// with it the URP render scale, shadows, HDR and MSAA, the cameras' post-processing and the
/// terrain's basemap distance. Weak Intel GPUs (HD Graphics 2000/3000 class) draw the terrain from
/// its basemap at every tier, as Low does everywhere, and start at Low.
/// </summary>
public static class QualityTier
{
    public const int Low = 0, High = 2;

    public static float RenderScale { get; private set; } = 1f;
    public static ShadowQuality Shadows { get; private set; } = ShadowQuality.All;
    public static bool PostEnabled { get; private set; } = true;
    public static bool HdrEnabled { get; private set; } = true;
    public static bool TerrainFallback { get; private set; }

    // The pipeline asset's own values, taken before the first change so higher tiers get them back.
    static UniversalRenderPipelineAsset known;
    static float baseShadowDist;
    static bool baseHdr;
    static int baseMsaa;
    static int lastLogged = -1;

    public static void Apply(int tier)
    {
        tier = Mathf.Clamp(tier, Low, High);
        QualitySettings.SetQualityLevel(tier, true);
        bool low = tier == Low;
        // Low renders at 0.55 of the screen, Medium at 0.8, High at full size.
        RenderScale = low ? 0.55f : tier == 1 ? 0.8f : 1f;
        Shadows = low ? ShadowQuality.Disable : tier == 1 ? ShadowQuality.HardOnly : ShadowQuality.All;
        QualitySettings.shadows = Shadows;
        PostEnabled = !low;

        var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (asset && asset != known)
        {
            known = asset;
            baseShadowDist = asset.shadowDistance; baseHdr = asset.supportsHDR; baseMsaa = asset.msaaSampleCount;
        }
        HdrEnabled = !low && (!asset || baseHdr);
        if (asset)
        {
            asset.renderScale = RenderScale;
            // Medium keeps shadows to 115 m, as FlickerFix.ApplyShadows does; High has the asset's own.
            asset.shadowDistance = low ? 0f : tier == 1 ? 115f : baseShadowDist;
            asset.supportsHDR = HdrEnabled;
            asset.msaaSampleCount = low ? 1 : baseMsaa;
        }
        foreach (var cam in Camera.allCameras)
        {
            cam.allowHDR = HdrEnabled;
            cam.allowMSAA = !low;
            if (cam.TryGetComponent<UniversalAdditionalCameraData>(out var ad)) ad.renderPostProcessing = PostEnabled;
        }

        // A basemap distance of 0 draws the whole terrain from its low-cost basemap.
        TerrainFallback = low || IsWeakIntelGpu(SystemInfo.graphicsDeviceName);
        var t = Terrain.activeTerrain;
        if (t) t.basemapDistance = TerrainFallback ? 0f : tier == 1 ? 250f : 1000f;

        if (tier != lastLogged)
        {
            lastLogged = tier;
            Debug.Log($"[QualityTier] tier {tier} scale={RenderScale:0.00} shadows={Shadows} post={PostEnabled} hdr={HdrEnabled} terrainFallback={TerrainFallback}");
        }
    }

    /// <summary>Runs once the first scene is in (BootLoader, by name): a weak Intel GPU drops to Low.</summary>
    static void AfterScene()
    {
        if (IsWeakIntelGpu(SystemInfo.graphicsDeviceName) && QualitySettings.GetQualityLevel() != Low)
        {
            Debug.Log($"[QualityTier] weak GPU ({SystemInfo.graphicsDeviceName}): Low");
            Apply(Low);
        }
    }

    /// <summary>
    /// Intel's HD Graphics of the Sandy and Ivy Bridge years (2000, 2500, 3000, 4000) and the
    /// unnumbered HD Graphics. UHD and Iris parts, and numbered HD parts from 4200 on, are not weak.
    /// </summary>
    public static bool IsWeakIntelGpu(string deviceName)
    {
        if (string.IsNullOrEmpty(deviceName)) return false;
        var n = deviceName.ToLowerInvariant().Replace("(r)", "").Replace("(tm)", "");
        if (!n.Contains("intel") || n.Contains("uhd") || n.Contains("iris")) return false;
        int at = n.IndexOf("hd graphics");
        if (at < 0) return false;
        var rest = n.Substring(at + "hd graphics".Length).Trim();
        int num = 0, i = 0;
        while (i < rest.Length && char.IsDigit(rest[i])) num = num * 10 + (rest[i++] - '0');
        return i == 0 || num == 2000 || num == 2500 || num == 3000 || num == 4000;
    }
}
