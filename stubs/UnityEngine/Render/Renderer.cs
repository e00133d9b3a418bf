// Stand-in for the Unity engine: Renderer, MeshRenderer, MeshFilter and LODGroup. Nothing is drawn; the
// renderers keep their materials and answer bounds and visibility from their meshes and the cameras.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] internal bool enabledSelf = true;
        [SerializeField] Material[] slots = new Material[0];
        // The per-renderer copies that material/materials made; a copy of the renderer makes its own.
        [NonSerialized] HashSet<Material> instances;
        [NonSerialized] MaterialPropertyBlock block;

        public bool enabled { get => enabledSelf; set => SwitchEnabled(ref enabledSelf, value); }
        internal override bool EnabledFlag => enabledSelf;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set { if (slots.Length == 0) slots = new Material[1]; slots[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>The first material, copied for this renderer on first access so the shared one stays as it is.</summary>
        public Material material
        {
            get => slots.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < slots.Length; i++) Own(i); return (Material[])slots.Clone(); }
            set => sharedMaterials = value;
        }

        Material Own(int i)
        {
            var m = slots[i];
            if (m == null) return null;
            instances ??= new HashSet<Material>();
            if (instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            instances.Add(copy);
            slots[i] = copy;
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            block.Clear();
            block.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) dest.CopyFrom(block);
        }
        public bool HasPropertyBlock() => block != null;

        /// <summary>Bounds of what is drawn, in the object's own space; null when there is nothing.</summary>
        internal virtual Bounds? LocalBounds => null;
        /// <summary>Whether the bounds are already in world space (particles simulated in world space).</summary>
        internal virtual bool WorldSpaceBounds => false;

        /// <summary>World-space box around what the renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds;
                if (lb == null) return new Bounds(transform.position, Vector3.zero);
                return WorldSpaceBounds ? lb.Value : Transform(lb.Value, transform.localToWorldMatrix);
            }
        }

        internal static Bounds Transform(Bounds b, Matrix4x4 m)
        {
            Vector3 lo = b.min, hi = b.max;
            var w = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                w.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
            return w;
        }

        /// <summary>Drawn by some camera: enabled, in an active object, with something to draw inside a camera's frustum.</summary>
        public bool isVisible => enabledSelf && gameObjectRaw != null && gameObjectRaw.activeInHierarchy
                                 && LocalBounds != null && Camera.AnySees(bounds, gameObjectRaw.layer);
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : (Bounds?)null;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh shared;
        [NonSerialized] Mesh own;

        public Mesh sharedMesh { get => shared; set => shared = value; }

        /// <summary>The mesh, copied for this filter on first access as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared == null) return null;
                if (shared != own) { own = (Mesh)shared.CloneAsset(); own.name = shared.name + " Instance"; shared = own; }
                return own;
            }
            set { shared = value; own = value; }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        [SerializeField] internal bool enabledSelf = true;
        // Kept as parallel arrays (not LOD structs) so a copy of the group points at the copy's renderers.
        [SerializeField] float[] heights = new float[0];
        [SerializeField] float[] fades = new float[0];
        [SerializeField] Renderer[][] lodRenderers = new Renderer[0][];

        public bool enabled { get => enabledSelf; set => SwitchEnabled(ref enabledSelf, value); }
        internal override bool EnabledFlag => enabledSelf;

        public int lodCount => heights.Length;

        public LOD[] GetLODs()
        {
            var r = new LOD[heights.Length];
            for (int i = 0; i < r.Length; i++)
                r[i] = new LOD(heights[i], (Renderer[])(lodRenderers[i] ?? new Renderer[0]).Clone()) { fadeTransitionWidth = fades[i] };
            return r;
        }

        public void SetLODs(LOD[] lods)
        {
            lods ??= new LOD[0];
            heights = lods.Select(l => l.screenRelativeTransitionHeight).ToArray();
            fades = lods.Select(l => l.fadeTransitionWidth).ToArray();
            lodRenderers = lods.Select(l => (Renderer[])(l.renderers ?? new Renderer[0]).Clone()).ToArray();
        }
    }
}
