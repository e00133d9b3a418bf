// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock. A shader is a name with the
// properties it declares (and their defaults); a material keeps its property values by name. Nothing is
// compiled or drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The shaders a build of the game contains: name, render queue, main colour and texture, properties.
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();
        static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();

        internal readonly Dictionary<string, object> declared;   // float, Color or Texture (null) default
        internal readonly string mainColor, mainTexture;
        public int renderQueue { get; }
        /// <summary>
        /// This stub always reports true, while Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Only the five shaders added below exist in this stub, so Find gives null for any other
        /// name, even one that a Unity build would include and find.
        /// </summary>
        static Shader()
        {
            Engine.Resetting += () => { globalFloats.Clear(); globalVectors.Clear(); };
            var urp = new Dictionary<string, object>
            {
                { "_BaseColor", Color.white }, { "_Color", Color.white }, { "_BaseMap", null }, { "_MainTex", null },
                { "_Surface", 0f }, { "_Cull", 2f }, { "_Blend", 0f }, { "_SrcBlend", 1f }, { "_DstBlend", 0f },
                { "_ZWrite", 1f }, { "_AlphaClip", 0f }, { "_Cutoff", 0.5f },
            };
            var lit = new Dictionary<string, object>(urp) { { "_Smoothness", 0.5f }, { "_Metallic", 0f }, { "_EmissionColor", Color.black } };
            var simple = new Dictionary<string, object>(urp) { { "_Smoothness", 0.5f }, { "_SpecColor", new Color(0.5f, 0.5f, 0.5f, 0.5f) }, { "_EmissionColor", Color.black } };
            var sprite = new Dictionary<string, object> { { "_MainTex", null }, { "_Color", Color.white } };
            var ui = new Dictionary<string, object>(sprite)
            {
                { "_StencilComp", 8f }, { "_Stencil", 0f }, { "_StencilOp", 0f }, { "_StencilWriteMask", 255f },
                { "_StencilReadMask", 255f }, { "_ColorMask", 15f }, { "_UseUIAlphaClip", 0f },
            };
            Add("Universal Render Pipeline/Lit", 2000, "_BaseColor", "_BaseMap", lit);
            Add("Universal Render Pipeline/Simple Lit", 2000, "_BaseColor", "_BaseMap", simple);
            Add("Universal Render Pipeline/Unlit", 2000, "_BaseColor", "_BaseMap", urp);
            Add("Sprites/Default", 3000, "_Color", "_MainTex", sprite);
            Add("UI/Default", 3000, "_Color", "_MainTex", ui);
        }

        static void Add(string name, int queue, string color, string tex, Dictionary<string, object> props)
            => known[name] = new Shader(name, queue, color, tex, props);

        Shader(string name, int queue, string color, string tex, Dictionary<string, object> props)
        {
            this.name = name; renderQueue = queue; mainColor = color; mainTexture = tex; declared = props;
        }

        /// <summary>A shader the build contains, or null.</summary>
        public static Shader Find(string name) => name != null && known.TryGetValue(name, out var s) ? s : null;

        internal bool Declares(string property) => declared.ContainsKey(property);

        public static int PropertyToID(string name)
        {
            // IDs here are handed out as 1, 2, 3 and so on, in the order names are first asked
            // for, so their values differ from Unity's engine-assigned IDs. Within a run, a name
            // always keeps its ID, and Resetting clears the global values but not these IDs.
            if (!ids.TryGetValue(name, out int id)) { id = ids.Count + 1; ids[name] = id; }
            return id;
        }

        // ---- global properties, read by every shader ----
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => globalFloats[nameID] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => globalFloats.TryGetValue(nameID, out var v) ? v : 0f;
        public static void SetGlobalInt(string name, int value) => SetGlobalFloat(name, value);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globalVectors[nameID] = value;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => globalVectors.TryGetValue(nameID, out var v) ? v : Vector4.zero;
        public static void SetGlobalColor(string name, Color value) => SetGlobalVector(name, value);
        public static void SetGlobalColor(int nameID, Color value) => SetGlobalVector(nameID, value);
        public static Color GetGlobalColor(string name) => GetGlobalVector(name);
    }

    public class Material : Object
    {
        Shader shaderRef;
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();   // colours too, as the engine keeps them
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;                                                                      // -1: the shader's own

        public Material(Shader shader)
        {
            shaderRef = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        /// <summary>A copy of another material: shader, values, keywords and queue.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shaderRef = source.shaderRef;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            queue = source.queue;
            name = source.name;
        }

        internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };

        public Shader shader { get => shaderRef; set { if (value != null) shaderRef = value; } }
        public int renderQueue { get => queue >= 0 ? queue : shaderRef.renderQueue; set => queue = value; }

        public Color color { get => GetColor(shaderRef.mainColor ?? "_Color"); set => SetColor(shaderRef.mainColor ?? "_Color", value); }
        public Texture mainTexture { get => GetTexture(shaderRef.mainTexture ?? "_MainTex"); set => SetTexture(shaderRef.mainTexture ?? "_MainTex", value); }

        /// <summary>True for what the shader declares and for what was set on the material.</summary>
        public bool HasProperty(string name)
            => shaderRef.Declares(name) || floats.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name);

        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetInt(string name, int value) => floats[name] = value;
        public void SetColor(string name, Color value) => vectors[name] = value;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;

        public float GetFloat(string name)
        {
            if (floats.TryGetValue(name, out var v)) return v;
            return shaderRef.declared.TryGetValue(name, out var d) && d is float f ? f : 0f;
        }
        public int GetInt(string name) => (int)GetFloat(name);
        public Vector4 GetVector(string name)
        {
            if (vectors.TryGetValue(name, out var v)) return v;
            return shaderRef.declared.TryGetValue(name, out var d) && d is Color c ? (Vector4)c : Vector4.zero;
        }
        public Color GetColor(string name) => GetVector(name);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set { keywords.Clear(); if (value != null) keywords.UnionWith(value); }
        }
    }

    /// <summary>Per-renderer overrides of material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public bool isEmpty => floats.Count == 0 && vectors.Count == 0 && textures.Count == 0;
        public void Clear() { floats.Clear(); vectors.Clear(); textures.Clear(); }

        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetColor(string name, Color value) => vectors[name] = value;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out var v) ? v : Vector4.zero;
        public Color GetColor(string name) => GetVector(name);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var kv in other.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in other.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in other.textures) textures[kv.Key] = kv.Value;
        }
    }
}
