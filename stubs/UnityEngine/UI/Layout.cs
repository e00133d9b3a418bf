// Stand-in for the Unity engine: the UI auto-layout (layout groups, LayoutElement, AspectRatioFitter,
// LayoutRebuilder) and the canvas layout pass that runs it every frame after LateUpdate.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Root canvases are listed while enabled, and the layout pass rebuilds each one: it gathers
    /// the components of every active RectTransform under the root in parent-first order, asks the
    /// layout elements for their sizes from the deepest object up, then lets fitters and groups set
    /// sizes and positions from the root down, horizontal then vertical. Layout groups store their
    /// totals through SetLayoutInputForAxis during the input step, and their parents read those
    /// totals back through LayoutUtility. Groups then place each child by anchoring it to the
    /// group's top-left corner.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed partial class Canvas
    {
        [NonSerialized] internal static readonly List<Canvas> live = new List<Canvas>();

        static Canvas()
        {
            LayoutPass += UI.UILayout.Pass;
            Engine.Resetting += () => { live.Clear(); TMPro.TMP_Text.live.Clear(); };
        }

        internal override void OnEngineEnable() { if (!live.Contains(this)) live.Add(this); }
        internal override void OnEngineDisable() => live.Remove(this);
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    /// <summary>The canvas layout pass: inputs are gathered children first, then sizes and positions
    /// are handed down parents first, the horizontal axis before the vertical one.</summary>
    internal static class UILayout
    {
        internal static void Pass()
        {
            // Every active root canvas is laid out on every pass, with no dirty marking, unlike
            // Unity, which lays out only the rects marked for rebuild through
            // LayoutRebuilder.MarkLayoutForRebuild; so here a changed layout property takes effect
            // at the next pass without anything being marked.
            foreach (var c in Canvas.live.ToArray())
                if (c && c.isActiveAndEnabled && c.isRootCanvas && c.transform is RectTransform rt) Rebuild(rt);
            TMPro.TMP_Text.UpdateAll();
        }

        internal static void Rebuild(RectTransform root)
        {
            if (!root.gameObject.activeInHierarchy) return;
            var nodes = new List<Component[]>();
            Collect(root, nodes);
            for (int i = nodes.Count - 1; i >= 0; i--)
                foreach (var c in nodes[i]) if (c is ILayoutElement e && Enabled(c)) e.CalculateLayoutInputHorizontal();
            Control(nodes, true);
            for (int i = nodes.Count - 1; i >= 0; i--)
                foreach (var c in nodes[i]) if (c is ILayoutElement e && Enabled(c)) e.CalculateLayoutInputVertical();
            Control(nodes, false);
        }

        /// <summary>Each object's own fitters first, then its layout group, parents before children.</summary>
        static void Control(List<Component[]> nodes, bool horizontal)
        {
            foreach (var comps in nodes)
            {
                foreach (var c in comps)
                    if (c is ILayoutSelfController s && Enabled(c)) { if (horizontal) s.SetLayoutHorizontal(); else s.SetLayoutVertical(); }
                foreach (var c in comps)
                    if (c is ILayoutController s && !(c is ILayoutSelfController) && Enabled(c)) { if (horizontal) s.SetLayoutHorizontal(); else s.SetLayoutVertical(); }
            }
        }

        static void Collect(Transform t, List<Component[]> nodes)
        {
            var go = t.gameObjectRaw;
            if (!go.activeSelfRaw) return;
            if (t is RectTransform) nodes.Add(go.components.ToArray());
            foreach (var ch in t.children.ToArray()) Collect(ch, nodes);
        }

        internal static bool Enabled(Component c) => !c.destroyed && (!(c is Behaviour b) || b.isActiveAndEnabled);
    }

    /// <summary>The layout sizes of one object: of its enabled layout elements, the highest priority that
    /// gives a value (0 or more) wins, the largest value among equals.</summary>
    internal static class LayoutUtility
    {
        static float Property(RectTransform rect, Func<ILayoutElement, float> get, float fallback)
        {
            if (rect == null) return 0f;
            float value = fallback; int best = int.MinValue;
            foreach (var c in rect.gameObjectRaw.components)
            {
                if (!(c is ILayoutElement e) || !UILayout.Enabled(c)) continue;
                float v = get(e);
                if (v < 0f) continue;
                int p = e.layoutPriority;
                if (p > best) { value = v; best = p; }
                else if (p == best && v > value) value = v;
            }
            return value;
        }
        internal static float GetMinSize(RectTransform rect, int axis)
            => axis == 0 ? Property(rect, e => e.minWidth, 0f) : Property(rect, e => e.minHeight, 0f);
        internal static float GetPreferredSize(RectTransform rect, int axis)
            => Mathf.Max(GetMinSize(rect, axis), axis == 0 ? Property(rect, e => e.preferredWidth, 0f) : Property(rect, e => e.preferredHeight, 0f));
        internal static float GetFlexibleSize(RectTransform rect, int axis)
            => axis == 0 ? Property(rect, e => e.flexibleWidth, 0f) : Property(rect, e => e.flexibleHeight, 0f);
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out this subtree now instead of at the next layout pass.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { if (layoutRoot) UILayout.Rebuild(layoutRoot); }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f, m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;

        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        /// <summary>
        /// Fixed at 1 with no setter in this stub, unlike Unity's LayoutElement, whose
        /// layoutPriority starts at 1 and can be set.
        /// </summary>
        public int layoutPriority => 1;
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] RectOffset m_Padding = new RectOffset();
        [SerializeField] TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        [NonSerialized] Vector2 totalMin, totalPreferred, totalFlexible;
        [NonSerialized] protected readonly List<RectTransform> rectChildren = new List<RectTransform>();

        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
        protected RectTransform rectTransform => transform as RectTransform;

        internal override void AfterClone(Component source)
        {
            var p = ((LayoutGroup)source).m_Padding;
            if (p != null) m_Padding = new RectOffset(p.left, p.right, p.top, p.bottom);
        }

        /// <summary>The active children that take part: not ignored by a LayoutElement.</summary>
        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            foreach (var t in rectTransform.children)
            {
                if (!(t is RectTransform rt) || !t.gameObjectRaw.activeInHierarchy) continue;
                bool ignored = false;
                foreach (var c in t.gameObjectRaw.components)
                    if (c is ILayoutIgnorer ig && UILayout.Enabled(c) && ig.ignoreLayout) { ignored = true; break; }
                if (!ignored) rectChildren.Add(rt);
            }
        }
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public virtual float minWidth => totalMin.x;
        public virtual float preferredWidth => totalPreferred.x;
        public virtual float flexibleWidth => totalFlexible.x;
        public virtual float minHeight => totalMin.y;
        public virtual float preferredHeight => totalPreferred.y;
        public virtual float flexibleHeight => totalFlexible.y;
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => totalMin[axis];
        protected float GetTotalPreferredSize(int axis) => totalPreferred[axis];
        protected float GetTotalFlexibleSize(int axis) => totalFlexible[axis];

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            this.totalMin[axis] = totalMin;
            this.totalPreferred[axis] = totalPreferred;
            this.totalFlexible[axis] = totalFlexible;
        }

        /// <summary>0, 0.5 or 1 along the axis: left/centre/right, upper/middle/lower.</summary>
        protected float GetAlignmentOnAxis(int axis)
            => axis == 0 ? (int)m_ChildAlignment % 3 * 0.5f : (int)m_ChildAlignment / 3 * 0.5f;

        /// <summary>Where a block of the given size starts from the left or top edge, by the alignment.</summary>
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
            float surplus = rectTransform.rect.size[axis] - required;
            return (axis == 0 ? m_Padding.left : m_Padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        /// <summary>Places a child by its top-left corner: anchors to the parent's top-left, the
        /// position along the axis measured from the left or top edge.</summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float? size, float scale = 1f)
        {
            if (rect == null) return;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            var sd = rect.sizeDelta;
            if (size.HasValue) sd[axis] = size.Value;
            rect.sizeDelta = sd;
            float s = sd[axis];
            var ap = rect.anchoredPosition;
            ap[axis] = axis == 0 ? pos + s * rect.pivot.x * scale : -pos - s * (1f - rect.pivot.y) * scale;
            rect.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] float m_Spacing;
        [SerializeField] bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] bool m_ChildControlWidth = true, m_ChildControlHeight = true;
        [SerializeField] bool m_ChildScaleWidth, m_ChildScaleHeight;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }
        public bool childScaleWidth { get => m_ChildScaleWidth; set => m_ChildScaleWidth = value; }
        public bool childScaleHeight { get => m_ChildScaleHeight; set => m_ChildScaleHeight = value; }

        void ChildSizes(RectTransform child, int axis, bool control, bool expand, out float min, out float preferred, out float flexible)
        {
            if (!control) { min = preferred = child.sizeDelta[axis]; flexible = 0f; }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (expand) flexible = Mathf.Max(flexible, 1f);
        }

        float Scale(RectTransform child, int axis, bool useScale) => useScale ? child.localScale[axis] : 1f;

        /// <summary>Totals along one axis: summed along the stacking axis, the largest across it.</summary>
        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float tMin = pad, tPref = pad, tFlex = 0f;
            bool across = isVertical ^ (axis == 1);
            foreach (var child in rectChildren)
            {
                ChildSizes(child, axis, control, expand, out float min, out float pref, out float flex);
                float k = Scale(child, axis, useScale);
                min *= k; pref *= k; flex *= k;
                if (across)
                {
                    tMin = Mathf.Max(min + pad, tMin);
                    tPref = Mathf.Max(pref + pad, tPref);
                    tFlex = Mathf.Max(flex, tFlex);
                }
                else { tMin += min + m_Spacing; tPref += pref + m_Spacing; tFlex += flex; }
            }
            if (!across && rectChildren.Count > 0) { tMin -= m_Spacing; tPref -= m_Spacing; }
            tPref = Mathf.Max(tMin, tPref);
            SetLayoutInputForAxis(tMin, tPref, tFlex, axis);
        }

        /// <summary>Sizes and places the children along one axis.</summary>
        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float align = GetAlignmentOnAxis(axis);
            bool across = isVertical ^ (axis == 1);
            if (across)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in rectChildren)
                {
                    ChildSizes(child, axis, control, expand, out float min, out float pref, out float flex);
                    float k = Scale(child, axis, useScale);
                    float required = Mathf.Clamp(inner, min, flex > 0f ? size : pref);
                    float start = GetStartOffset(axis, required * k);
                    if (control) SetChildAlongAxis(child, axis, start, required, k);
                    else SetChildAlongAxis(child, axis, start + (required - child.sizeDelta[axis]) * align, null, k);
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top;
            float flexMul = 0f;
            float surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f)
                    pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                else if (GetTotalFlexibleSize(axis) > 0f) flexMul = surplus / GetTotalFlexibleSize(axis);
            }
            float lerp = 0f;
            if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                lerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            foreach (var child in rectChildren)
            {
                ChildSizes(child, axis, control, expand, out float min, out float pref, out float flex);
                float k = Scale(child, axis, useScale);
                float childSize = Mathf.Lerp(min, pref, lerp) + flex * flexMul;
                if (control) SetChildAlongAxis(child, axis, pos, childSize, k);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * align, null, k);
                pos += childSize * k + m_Spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Spacing = Vector2.zero;
        [SerializeField] Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        int Count => rectChildren.Count;

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int minCols, prefCols;
            if (m_Constraint == Constraint.FixedColumnCount) minCols = prefCols = m_ConstraintCount;
            else if (m_Constraint == Constraint.FixedRowCount) minCols = prefCols = Mathf.CeilToInt(Count / (float)m_ConstraintCount - 0.001f);
            else { minCols = 1; prefCols = Mathf.CeilToInt(Mathf.Sqrt(Count)); }
            SetLayoutInputForAxis(padding.horizontal + (m_CellSize.x + m_Spacing.x) * minCols - m_Spacing.x,
                                  padding.horizontal + (m_CellSize.x + m_Spacing.x) * prefCols - m_Spacing.x, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int minRows;
            if (m_Constraint == Constraint.FixedColumnCount) minRows = Mathf.CeilToInt(Count / (float)m_ConstraintCount - 0.001f);
            else if (m_Constraint == Constraint.FixedRowCount) minRows = m_ConstraintCount;
            else
            {
                float width = rectTransform.rect.width;
                int cols = Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
                minRows = Mathf.CeilToInt(Count / (float)cols);
            }
            float min = padding.vertical + (m_CellSize.y + m_Spacing.y) * minRows - m_Spacing.y;
            SetLayoutInputForAxis(min, min, -1f, 1);
        }

        /// <summary>The horizontal step sizes every cell; the vertical one places them all.</summary>
        public override void SetLayoutHorizontal()
        {
            foreach (var rt in rectChildren)
            {
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.sizeDelta = m_CellSize;
            }
        }

        public override void SetLayoutVertical()
        {
            var size = rectTransform.rect.size;
            int cx = 1, cy = 1;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                cx = m_ConstraintCount;
                if (Count > cx) cy = Count / cx + (Count % cx > 0 ? 1 : 0);
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                cy = m_ConstraintCount;
                if (Count > cy) cx = Count / cy + (Count % cy > 0 ? 1 : 0);
            }
            else
            {
                cx = m_CellSize.x + m_Spacing.x <= 0 ? int.MaxValue
                    : Mathf.Max(1, Mathf.FloorToInt((size.x - padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
                cy = m_CellSize.y + m_Spacing.y <= 0 ? int.MaxValue
                    : Mathf.Max(1, Mathf.FloorToInt((size.y - padding.vertical + m_Spacing.y + 0.001f) / (m_CellSize.y + m_Spacing.y)));
            }
            // rows are filled left to right from the upper left
            int ax = Mathf.Clamp(cx, 1, Count), ay = Mathf.Clamp(cy, 1, Mathf.CeilToInt(Count / (float)cx));
            var required = new Vector2(ax * m_CellSize.x + (ax - 1) * m_Spacing.x, ay * m_CellSize.y + (ay - 1) * m_Spacing.y);
            var start = new Vector2(GetStartOffset(0, required.x), GetStartOffset(1, required.y));
            // This stub has no startCorner or startAxis, unlike Unity's GridLayoutGroup, where
            // those two properties choose the corner and the direction the cells fill from; here
            // cell i always goes to column i % cx and row i / cx, so with cx = 3 the fifth child
            // (i = 4) lands in column 1, row 1.
            for (int i = 0; i < Count; i++)
            {
                int px = i % cx, py = i / cx;
                SetChildAlongAxis(rectChildren[i], 0, start.x + (m_CellSize.x + m_Spacing.x) * px, m_CellSize.x);
                SetChildAlongAxis(rectChildren[i], 1, start.y + (m_CellSize.y + m_Spacing.y) * py, m_CellSize.y);
            }
        }
    }

    /// <summary>Keeps its rect at an aspect ratio: from its own width or height, or fitted into or
    /// around the parent's rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] float m_AspectRatio = 1f;

        public AspectMode aspectMode { get => m_AspectMode; set => m_AspectMode = value; }
        public float aspectRatio { get => m_AspectRatio; set => m_AspectRatio = Mathf.Clamp(value, 0.001f, 1000f); }

        public void SetLayoutHorizontal() => UpdateRect();
        public void SetLayoutVertical() => UpdateRect();

        void UpdateRect()
        {
            var rt = transform as RectTransform;
            if (rt == null) return;
            switch (m_AspectMode)
            {
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_AspectRatio);
                    break;
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    {
                        var parent = rt.parent is RectTransform p ? p.rect.size : Vector2.zero;
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.anchoredPosition = Vector2.zero;
                        var sd = Vector2.zero;
                        // Fit takes the smaller of the two sizes that keep the ratio, envelope the larger.
                        if ((parent.y * m_AspectRatio < parent.x) ^ (m_AspectMode == AspectMode.FitInParent))
                            sd.y = parent.x / m_AspectRatio - parent.y;
                        else sd.x = parent.y * m_AspectRatio - parent.x;
                        rt.sizeDelta = sd;
                        break;
                    }
            }
        }
    }
}
