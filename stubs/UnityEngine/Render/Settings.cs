// Stand-in for the Unity engine: Light, RenderSettings, QualitySettings and SystemInfo. Lights and
// settings hold their values for the game to read; the "graphics device" is the stand-in itself.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, Default = 7, DefaultHDR = 9 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public sealed class RenderSettings : Object
    {
        static Light sunLight;
        static RenderSettings() { Engine.Resetting += () => sunLight = null; }

        /// <summary>The scene's sun, as the scene sets it.</summary>
        public static Light sun { get => sunLight; set => sunLight = value; }
    }

    /// <summary>Quality levels 0 Low, 1 Medium, 2 High; a fresh boot starts at the highest.</summary>
    public sealed class QualitySettings : Object
    {
        static readonly string[] levelNames = { "Low", "Medium", "High" };
        static int level;
        static QualitySettings() { Reset(); Engine.Resetting += Reset; }

        static void Reset()
        {
            level = levelNames.Length - 1;
            shadows = ShadowQuality.All; shadowDistance = 150f; lodBias = 1f; antiAliasing = 0; vSyncCount = 0;
        }

        public static string[] names => (string[])levelNames.Clone();
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// applyExpensiveChanges is ignored and only the index changes, so shadows, shadowDistance,
        /// lodBias, antiAliasing and vSyncCount keep their values, whereas Unity applies the chosen
        /// level's settings.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, levelNames.Length - 1);

        public static ShadowQuality shadows { get; set; }
        public static float shadowDistance { get; set; }
        public static float lodBias { get; set; }
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; }
    }

    public static class SystemInfo
    {
        public static string deviceModel => "PC";
        public static string graphicsDeviceName => "Stand-in renderer";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
        public static bool graphicsUVStartsAtTop => true;
        public static string operatingSystem => RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : "");
        /// <summary>
        /// Any defined format counts as supported, with no device check, unlike Unity, which
        /// answers for the actual graphics card.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => Enum.IsDefined(typeof(RenderTextureFormat), format);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
