// Stand-in for the Unity engine: Camera, with real perspective and orthographic projection (the camera
// looks along its +Z, the screen's origin is bottom-left), and the per-camera render callbacks that a
// render pipeline raises. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public partial class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left = 0, Right = 1, Mono = 2 }

        // Cameras that are enabled on active objects, in the order they were enabled.
        static readonly List<Camera> live = new List<Camera>();

        static Camera()
        {
            Engine.Render += RenderAll;
            Engine.Resetting += () => live.Clear();
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }

        // 0 follows the screen; a set aspect stays until ResetAspect.
        [SerializeField] float fixedAspect;
        public float aspect
        {
            get => fixedAspect > 0f ? fixedAspect : (float)pixelWidth / Mathf.Max(1, pixelHeight);
            set => fixedAspect = value;
        }
        public void ResetAspect() => fixedAspect = 0f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => live.FirstOrDefault(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera[] allCameras => live.Where(c => c && c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        internal override void OnEngineEnable() { if (!live.Contains(this)) live.Add(this); }
        internal override void OnEngineDisable() => live.Remove(this);
        internal override void OnEngineDestroy() => live.Remove(this);

        /// <summary>Each frame every live camera "renders" in depth order: the pipeline's callbacks run.</summary>
        static void RenderAll()
        {
            foreach (var cam in live.OrderBy(c => c.depth).ToArray())
                if (cam && cam.isActiveAndEnabled) Engine.Guard(() => RenderPipelineManager.RenderCamera(cam));
        }

        // ---- projection ----
        /// <summary>Half-width and half-height of the view at the given depth along the view axis.</summary>
        void HalfSize(float d, out float hw, out float hh)
        {
            hh = orthographic ? orthographicSize : d * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            hw = hh * aspect;
        }

        /// <summary>A world point in camera space: x right, y up, z along the view axis.</summary>
        internal Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = ToLocal(position);
            HalfSize(l.z, out float hw, out float hh);
            // A point in the eye's own plane has no projection.
            if (hh == 0f || hw == 0f) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3(0.5f + 0.5f * l.x / hw, 0.5f + 0.5f * l.y / hh, l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        /// <summary>z is the distance along the view axis.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            HalfSize(position.z, out float hw, out float hh);
            var l = new Vector3((position.x * 2f - 1f) * hw, (position.y * 2f - 1f) * hh, position.z);
            return transform.position + transform.rotation * l;
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);

        /// <summary>From the near plane through the point; z of the argument is ignored.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            var origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(origin, orthographic ? transform.forward : origin - transform.position);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>The corners of the viewport rect at distance z in camera-local space (+Z forward):
        /// bottom-left, top-left, top-right, bottom-right.</summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            if (outCorners == null || outCorners.Length < 4) throw new ArgumentException("outCorners minimum size is 4", nameof(outCorners));
            HalfSize(z, out float hw, out float hh);
            Vector3 C(float vx, float vy) => new Vector3((vx * 2f - 1f) * hw, (vy * 2f - 1f) * hh, z);
            outCorners[0] = C(viewport.xMin, viewport.yMin);
            outCorners[1] = C(viewport.xMin, viewport.yMax);
            outCorners[2] = C(viewport.xMax, viewport.yMax);
            outCorners[3] = C(viewport.xMax, viewport.yMin);
        }

        /// <summary>False when the box lies wholly outside one of the six frustum planes (or the layer is culled).</summary>
        internal bool Sees(Bounds b, int layer)
        {
            if ((cullingMask & (1 << layer)) == 0) return false;
            var c = new Vector3[8];
            int n = 0;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 8; i++)
                c[n++] = ToLocal(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
            float t = orthographic ? 0f : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), a = aspect;
            float HH(Vector3 p) => orthographic ? orthographicSize : p.z * t;
            if (c.All(p => p.z < nearClipPlane) || c.All(p => p.z > farClipPlane)) return false;
            if (c.All(p => p.x > HH(p) * a) || c.All(p => p.x < -HH(p) * a)) return false;
            if (c.All(p => p.y > HH(p)) || c.All(p => p.y < -HH(p))) return false;
            return true;
        }

        /// <summary>Whether any live camera sees the box.</summary>
        internal static bool AnySees(Bounds b, int layer) => live.Any(c => c && c.isActiveAndEnabled && c.Sees(b, layer));
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The pipeline's per-frame context; the stand-in has nothing to put in it.</summary>
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        // The game subscribes again at every boot (BeforeSceneLoad), so a fresh boot starts with none.
        static RenderPipelineManager() { Engine.Resetting += () => beginCameraRendering = null; }

        internal static void RenderCamera(Camera cam) => beginCameraRendering?.Invoke(new ScriptableRenderContext(), cam);
    }
}
