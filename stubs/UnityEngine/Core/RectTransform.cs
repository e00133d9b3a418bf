// Stand-in for the Unity engine: RectTransform, Canvas and CanvasScaler. A screen-space canvas at the
// root spans the screen, so the world corners of every rect under it come out in screen pixels.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        [SerializeField] Vector2 anchorMinRaw = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 anchorMaxRaw = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 anchoredPos;
        [SerializeField] Vector2 sizeDeltaRaw = new Vector2(100f, 100f);
        [SerializeField] Vector2 pivotRaw = new Vector2(0.5f, 0.5f);

        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        internal RectTransform() { }

        /// <summary>The rect of a root screen-space canvas (no Canvas above it, whatever plain objects hold
        /// it): sized to the screen, scaled by the canvas.</summary>
        internal Canvas DrivingCanvas
        {
            get
            {
                if (gameObjectRaw == null) return null;
                var c = gameObjectRaw.GetComponent<Canvas>();
                return c != null && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null;
            }
        }

        public Vector2 anchorMin { get => DrivingCanvas ? Vector2.zero : anchorMinRaw; set => anchorMinRaw = value; }
        public Vector2 anchorMax { get => DrivingCanvas ? Vector2.zero : anchorMaxRaw; set => anchorMaxRaw = value; }
        public Vector2 pivot { get => DrivingCanvas ? new Vector2(0.5f, 0.5f) : pivotRaw; set => pivotRaw = value; }
        public Vector2 anchoredPosition
        {
            get { var c = DrivingCanvas; return c ? new Vector2(Screen.width, Screen.height) * 0.5f / c.scaleFactor : anchoredPos; }
            set => anchoredPos = value;
        }
        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPos.z); }
            set { anchoredPos = new Vector2(value.x, value.y); localPos.z = value.z; }
        }
        public Vector2 sizeDelta
        {
            get { var c = DrivingCanvas; return c ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : sizeDeltaRaw; }
            set => sizeDeltaRaw = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDeltaRaw -= d;
                anchoredPos += Vector2.Scale(d, Vector2.one - pivotRaw);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDeltaRaw += d;
                anchoredPos += Vector2.Scale(d, pivotRaw);
            }
        }

        Rect ParentRect => parentRaw is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        /// <summary>In the transform's own space, around its pivot.</summary>
        public Rect rect
        {
            get
            {
                var c = DrivingCanvas;
                Vector2 size = c ? new Vector2(Screen.width, Screen.height) / c.scaleFactor
                                 : Vector2.Scale(ParentRect.size, anchorMaxRaw - anchorMinRaw) + sizeDeltaRaw;
                var pv = pivot;
                return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference()
        {
            var pr = ParentRect;
            var lerp = new Vector2(Mathf.Lerp(anchorMinRaw.x, anchorMaxRaw.x, pivotRaw.x), Mathf.Lerp(anchorMinRaw.y, anchorMaxRaw.y, pivotRaw.y));
            return pr.min + Vector2.Scale(pr.size, lerp);
        }

        public override Vector3 localPosition
        {
            get
            {
                if (DrivingCanvas)
                {
                    // a screen canvas sits at the screen centre whatever object holds it
                    var centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                    return parentRaw == null ? centre : parentRaw.InverseTransformPoint(centre);
                }
                var p = AnchorReference() + anchoredPos;
                return new Vector3(p.x, p.y, localPos.z);
            }
            set
            {
                if (DrivingCanvas) return;
                anchoredPos = new Vector2(value.x, value.y) - AnchorReference();
                localPos.z = value.z;
            }
        }

        internal override Vector3 LocalScaleValue
        {
            get
            {
                var c = DrivingCanvas;
                if (!c) return localScl;
                float f = c.scaleFactor;
                var ps = parentRaw != null ? parentRaw.lossyScale : Vector3.one;
                return new Vector3(f / ps.x, f / ps.y, f / ps.z);
            }
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array or one shorter than four throws here. Unity instead logs an error and
            // returns without filling the array.
            var r = rect;
            var m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0));
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            // A null or short array throws here as well, where Unity logs an error and leaves the
            // array untouched.
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = sizeDeltaRaw;
            float parent = i == 0 ? ParentRect.width : ParentRect.height;
            float anchorSpan = (i == 0 ? anchorMaxRaw.x - anchorMinRaw.x : anchorMaxRaw.y - anchorMinRaw.y) * parent;
            if (i == 0) sd.x = size - anchorSpan; else sd.y = size - anchorSpan;
            sizeDeltaRaw = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Left || edge == Edge.Right ? 0 : 1;
            bool end = edge == Edge.Right || edge == Edge.Top;
            float anchor = end ? 1f : 0f;
            var amin = anchorMinRaw; var amax = anchorMaxRaw; var sd = sizeDeltaRaw; var ap = anchoredPos;
            if (axis == 0) { amin.x = amax.x = anchor; sd.x = size; ap.x = end ? -inset - size * (1f - pivotRaw.x) : inset + size * pivotRaw.x; }
            else { amin.y = amax.y = anchor; sd.y = size; ap.y = end ? -inset - size * (1f - pivotRaw.y) : inset + size * pivotRaw.y; }
            anchorMinRaw = amin; anchorMaxRaw = amax; sizeDeltaRaw = sd; anchoredPos = ap;
        }

        /// <summary>
        /// Empty in this stub, because every value above is worked out afresh on each read. Unity's
        /// call recalculates the rect data it has cached.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        [SerializeField] RenderMode mode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] float scale = 1f;
        public RenderMode renderMode { get => mode; set => mode = value; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float planeDistance { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public bool isRootCanvas => transform.parentRaw == null || !GetComponentsInParentOnly().Any();
        IEnumerable<Canvas> GetComponentsInParentOnly()
        {
            for (var t = transform.parentRaw; t != null; t = t.parentRaw)
            {
                var c = t.gameObjectRaw.GetComponent<Canvas>();
                if (c != null) yield return c;
            }
        }
        public Canvas rootCanvas
        {
            get
            {
                Canvas r = this;
                foreach (var c in GetComponentsInParentOnly()) r = c;
                return r;
            }
        }

        /// <summary>A root screen canvas takes its factor from its CanvasScaler; nested canvases share the root's.</summary>
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                var s = gameObjectRaw.GetComponent<UI.CanvasScaler>();
                if (s != null && s.enabled) return s.ComputeScale();
                return scale;
            }
            set => scale = value;
        }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);

        /// <summary>The sort key for drawing and for pointer hits: the nearest canvas that sets its own order.</summary>
        internal int EffectiveOrder => isRootCanvas || overrideSorting ? sortingOrder : rootCanvas.EffectiveOrder;

        public static event WillRenderCanvases willRenderCanvases;
        public delegate void WillRenderCanvases();
        /// <summary>Lays out every canvas now, as the engine does before it draws.</summary>
        public static void ForceUpdateCanvases() { willRenderCanvases?.Invoke(); LayoutPass?.Invoke(); }
        internal static event Action LayoutPass;
        internal static void RunLayoutPass() => ForceUpdateCanvases();
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float scaleFactor { get; set; } = 1f;
        /// <summary>
        /// This stub only stores the value. Unity's scaler copies it to the canvas's
        /// referencePixelsPerUnit.
        /// </summary>
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        internal float ComputeScale()
        {
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    {
                        var r = referenceResolution;
                        float sw = Screen.width, sh = Screen.height;
                        if (r.x <= 0 || r.y <= 0) return 1f;
                        switch (screenMatchMode)
                        {
                            case ScreenMatchMode.Expand: return Mathf.Min(sw / r.x, sh / r.y);
                            case ScreenMatchMode.Shrink: return Mathf.Max(sw / r.x, sh / r.y);
                            default:
                                float lw = Mathf.Log(sw / r.x, 2), lh = Mathf.Log(sh / r.y, 2);
                                return Mathf.Pow(2, Mathf.Lerp(lw, lh, matchWidthOrHeight));
                        }
                    }
                case ScaleMode.ConstantPhysicalSize:
                    {
                        float dpi = Screen.dpi > 0 ? Screen.dpi : fallbackScreenDPI;
                        float per = physicalUnit == Unit.Centimeters ? 2.54f : physicalUnit == Unit.Millimeters ? 25.4f
                                  : physicalUnit == Unit.Inches ? 1f : physicalUnit == Unit.Points ? 72f : 6f;
                        return dpi / per;
                    }
                default: return scaleFactor;
            }
        }
    }
}
