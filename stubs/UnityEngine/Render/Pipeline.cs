// Stand-in for the Unity engine: the render pipeline side (UnityEngine.Rendering and the Universal Render
// Pipeline): the pipeline asset and its settings, camera data, volumes with their overrides. Values are
// held for the game to read and change; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public sealed class GraphicsSettings : Object
    {
        static RenderPipelineAsset pipeline;
        static GraphicsSettings() { Engine.Resetting += () => pipeline = null; }

        /// <summary>The project renders with URP: one pipeline asset, fresh at every boot.</summary>
        public static RenderPipelineAsset defaultRenderPipeline
        {
            get
            {
                // A null asset, set on purpose or left by a reset, is replaced by a fresh URP
                // asset on the next read. Unlike the engine, which gives null when no scriptable
                // pipeline is set, this getter never returns null.
                if (pipeline == null)
                {
                    pipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
                    pipeline.name = "UniversalRP";
                }
                return pipeline;
            }
            set => pipeline = value;
        }
        /// <summary>
        /// Quality-level settings are not consulted. The engine returns the current quality level's
        /// pipeline asset when one is set and falls back to the default only otherwise.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    /// <summary>Post-processing overrides that apply to the cameras.</summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        [NonSerialized] VolumeProfile instance;

        /// <summary>This volume's own copy of the shared profile, made on first access.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (instance == null)
                    instance = sharedProfile != null ? (VolumeProfile)sharedProfile.CloneAsset() : ScriptableObject.CreateInstance<VolumeProfile>();
                return instance;
            }
            set => instance = value;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        /// <summary>
        /// Has and TryGet match any component assignable to T, subclasses included. The engine's
        /// versions compare the exact type, so they can give false where these give true.
        /// </summary>
        public bool Has<T>() where T : VolumeComponent => components.Any(c => c is T);
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        internal override Object CloneAsset()
        {
            var p = (VolumeProfile)base.CloneAsset();
            p.components = components.Select(c => (VolumeComponent)c.CloneAsset()).ToList();
            return p;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        IEnumerable<FieldInfo> ParameterFields() => GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType));

        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in ParameterFields()) if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }

        /// <summary>A copy has its own parameters.</summary>
        internal override Object CloneAsset()
        {
            var c = (VolumeComponent)base.CloneAsset();
            foreach (var f in ParameterFields()) if (f.GetValue(this) is VolumeParameter p) f.SetValue(c, p.Copy());
            return c;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal VolumeParameter Copy() => (VolumeParameter)MemberwiseClone();
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>A float kept at or above min.</summary>
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum DepthOfFieldMode { Off = 0, Gaussian = 1, Bokeh = 2 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float scale = 1f;
        public float shadowDistance { get; set; } = 150f;
        public int shadowCascadeCount { get; set; } = 4;
        public int msaaSampleCount { get; set; } = 4;
        public bool supportsHDR { get; set; } = true;
        public float renderScale { get => scale; set => scale = Mathf.Clamp(value, 0.1f, 2f); }
    }

    /// <summary>URP's per-camera settings, beside the Camera.</summary>
    [DisallowMultipleComponent]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public bool requiresDepthTexture { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
    }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10f, 0f);
        public MinFloatParameter gaussianEnd = new MinFloatParameter(30f, 0f);
    }
}
