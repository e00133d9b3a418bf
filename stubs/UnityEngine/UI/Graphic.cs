// Stand-in for the Unity engine: the UI graphics (Graphic, Image, RawImage, Text), the mesh effects,
// masks, CanvasGroup and GraphicRaycaster. Nothing is drawn: the graphics hold their values, and the
// raycaster finds them under a screen point from their rects.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Fades, blocks or disables the UI under it.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        /// <summary>Whether the groups from t up (until one ignores its parents) all allow it.</summary>
        internal static bool Allows(Transform t, Func<CanvasGroup, bool> allows)
        {
            for (; t != null; t = t.parentRaw)
                foreach (var c in t.gameObjectRaw.components)
                {
                    if (!(c is CanvasGroup g) || g.destroyed || !g.enabledRaw) continue;
                    if (!allows(g)) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest enabled Canvas up the parents.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parentRaw)
                    foreach (var c in t.gameObjectRaw.components)
                        if (c is Canvas cv && !cv.destroyed && cv.enabledRaw) return cv;
                return null;
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic, ILayoutElement
    {
        [SerializeField] Sprite m_Sprite;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }

        /// <summary>The sprite's size in canvas units: its pixels over its pixels per unit, against
        /// the canvas's reference pixels per unit.</summary>
        float SpriteSize(int axis)
        {
            var s = m_Sprite;
            if (!s) return 0f;
            var c = canvas;
            float perUnit = s.pixelsPerUnit / (c ? c.referencePixelsPerUnit : 100f);
            return (axis == 0 ? s.rect.width : s.rect.height) / perUnit;
        }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => SpriteSize(0);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => SpriteSize(1);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
    }

    /// <summary>The legacy text; the game names the type only.</summary>
    public class Text : MaskableGraphic { }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;

        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set => m_UseGraphicAlpha = value; }
    }

    public class Outline : Shadow { }

    /// <summary>Clips the UI under it to its rect, for pointer hits as well.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>Finds the graphics of its canvas under a screen point, as the screen shows them.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var own = GetComponent<Canvas>();
            if (own == null || !own.isActiveAndEnabled) return;
            var root = own.rootCanvas;
            if (root.renderMode == RenderMode.WorldSpace) return;
            var hit = new Hit
            {
                Own = own, Point = eventData.position, Results = resultAppendList,
                RootOrder = Engine.RootIndex(root.transform.root), Module = this
            };
            // Depth counts every graphic of the root canvas in drawing order, so canvases nested
            // in one root compare by it too.
            Walk(root.transform, null, false, new List<RectTransform>(), hit);
        }

        sealed class Hit
        {
            public Canvas Own; public Vector2 Point; public List<RaycastResult> Results;
            public int RootOrder, Depth; public GraphicRaycaster Module;
        }

        /// <summary>Depth first, parents before children, later siblings drawn over earlier ones.</summary>
        static void Walk(Transform t, Canvas canvas, bool blocked, List<RectTransform> clips, Hit hit)
        {
            var go = t.gameObjectRaw;
            if (!go.activeSelfRaw) return;
            int clipCount = clips.Count;
            foreach (var c in go.components)
            {
                if (c.destroyed) continue;
                if (c is Canvas cv && cv.enabledRaw) canvas = cv;
                else if (c is CanvasGroup g && g.enabledRaw)
                    blocked = g.ignoreParentGroups ? !g.blocksRaycasts : blocked || !g.blocksRaycasts;
                else if (c is RectMask2D m && m.enabledRaw) clips.Add(m.rectTransform);
            }
            foreach (var c in go.components)
            {
                if (!(c is Graphic gr) || gr.destroyed || !gr.enabledRaw) continue;
                hit.Depth++;
                if (canvas != hit.Own || blocked || !gr.raycastTarget) continue;
                if (!Contains(gr.rectTransform, hit.Point)) continue;
                bool clipped = false;
                foreach (var m in clips) if (!Contains(m, hit.Point)) { clipped = true; break; }
                if (clipped) continue;
                hit.Results.Add(new RaycastResult
                {
                    gameObject = go, module = hit.Module, distance = 0f, index = hit.Results.Count,
                    depth = hit.Depth, sortingOrder = canvas.EffectiveOrder, screenPosition = hit.Point, rootOrder = hit.RootOrder
                });
            }
            foreach (var ch in t.children.ToArray()) Walk(ch, canvas, blocked, clips, hit);
            clips.RemoveRange(clipCount, clips.Count - clipCount);
        }

        /// <summary>Whether a screen point lies in the rect's quad (corners in screen pixels).</summary>
        internal static bool Contains(RectTransform rt, Vector2 p)
        {
            if (rt == null) return false;
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            bool neg = false, pos = false;
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = c[i], b = c[(i + 1) % 4];
                float cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
                if (cross < 0f) neg = true; else if (cross > 0f) pos = true;
            }
            // Inside (or on an edge) when the point is on one side of every edge; a rect with no
            // area holds nothing.
            float area = (c[2].x - c[0].x) * (c[1].y - c[3].y) - (c[2].y - c[0].y) * (c[1].x - c[3].x);
            return Mathf.Abs(area) > 1e-6f && !(neg && pos);
        }
    }
}
