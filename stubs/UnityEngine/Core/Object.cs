// Stand-in for the Unity engine: Object, the base of everything the engine owns.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        static int nextId = 1;
        [NonSerialized] internal int instanceId = nextId++;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool destroyQueued;
        [NonSerialized] string objName = "";

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        /// <summary>Alive means not destroyed. A destroyed object compares equal to null.</summary>
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && !Alive(this);
        }
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { Engine.DestroyLater(obj, Time.time + t); return; }
            obj.destroyQueued = true;
            Engine.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) Engine.DestroyNow(obj); }
        /// <summary>
        /// allowDestroyingAssets is ignored here; Unity destroys an asset only when it is true and
        /// otherwise logs an error.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        /// <summary>Assets (materials, meshes, textures) have nothing to tear down but the flag.</summary>
        internal virtual void DestroyInternal() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            // For an object that is not a root, its root is moved here with no message; Unity logs
            // a warning that DontDestroyOnLoad only works for root GameObjects or components on
            // them.
            go.transform.root.gameObject.MoveToScene(Engine.DontDestroyScene);
        }

        // ---- finding ----
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            bool inc = inactive == FindObjectsInactive.Include;
            foreach (var go in Engine.AllGameObjects())
            {
                if (!inc && !go.activeInHierarchy) continue;
                if (typeof(T) == typeof(GameObject)) { list.Add(go as T); continue; }
                foreach (var c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            return list.ToArray();
        }
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.None).FirstOrDefault();
        /// <summary>
        /// This gives whatever the unsorted search lists first, the same as FindAnyObjectByType;
        /// Unity's FindFirstObjectByType gives a consistent first object, ordered by instance ID.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, null, null, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation, null, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, position, rotation, parent, true);
        public static Object Instantiate(Object original) => Clone(original, null, null, null, false);

        /// <summary>Assets are copied field by field; a GameObject or Component copies the whole hierarchy.</summary>
        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.instanceId = nextId++;
            c.destroyed = false; c.destroyQueued = false;
            c.name = name + "(Clone)";
            return c;
        }

        static Object Clone(Object original, Vector3? pos, Quaternion? rot, Transform parent, bool worldStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return original.CloneAsset();
            var map = new Dictionary<Object, Object>();
            GameObject clone;
            using (Engine.DeferAwake())
            {
                clone = Cloner.CloneHierarchy(srcGo, map);
                clone.name = srcGo.name + "(Clone)";
                var t = clone.transform;
                var st = srcGo.transform;
                if (parent != null)
                {
                    t.SetParentRaw(parent);
                    if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
                    else if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
                }
                else if (pos.HasValue) { t.localPosition = pos.Value; t.localRotation = rot.Value; }
                else { t.localPosition = st.position; t.localRotation = st.rotation; }
            }
            Engine.ActivateTree(clone);
            if (original is GameObject) return clone;
            return map[original];
        }
    }

    /// <summary>Copies a hierarchy as the engine does: the serialized state of every component,
    /// with references that point inside the copy moved to the copy's own objects.</summary>
    internal static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            var root = CloneGo(src, null, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            foreach (var (s, d) in pairs) d.AfterClone(s);
            return root;
        }

        static GameObject CloneGo(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = GameObject.CreateRaw(src.name, src.transform is RectTransform);
            go.activeSelfRaw = src.activeSelf;
            go.tag = src.tag; go.layer = src.layer;
            map[src] = go;
            var st = src.transform; var dt = go.transform;
            map[st] = dt;
            if (parent != null) dt.SetParentRaw(parent);
            pairs.Add((st, dt));
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = go.AddComponentRaw(c.GetType());
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var ch in st.children.ToArray()) CloneGo(ch.gameObject, dt, map, pairs);
            return go;
        }

        static void CopyFields(Component s, Component d, Dictionary<Object, Object> map)
        {
            for (var t = s.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                              | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !engine) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttributes(typeof(SerializeField), false).Length == 0) continue;
                    if (!engine && !Serializable(f.FieldType)) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // A fresh, empty event replaces the source's, so listeners set up in
                    // serialized data are dropped as well; Unity copies those persistent listeners
                    // to the clone.
                    if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType))
                    {
                        // listeners added at run time are not part of the copy
                        f.SetValue(d, Activator.CreateInstance(f.FieldType));
                        continue;
                    }
                    f.SetValue(d, CopyValue(f.GetValue(s), map, engine));
                }
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType) return false;
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            return t.IsSerializable || t.GetCustomAttributes(typeof(SerializableAttribute), false).Length > 0;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, bool engine)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    {
                        var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, engine), i);
                        return na;
                    }
                case System.Collections.IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var nl = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) nl.Add(CopyValue(e, map, engine));
                        return nl;
                    }
            }
            var type = v.GetType();
            if (type.IsValueType) return v;
            if (engine) return v;
            // a [Serializable] plain class is copied member by member
            var copy = Activator.CreateInstance(type, true);
            foreach (var f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                if (f.IsNotSerialized) continue;
                f.SetValue(copy, CopyValue(f.GetValue(v), map, false));
            }
            return copy;
        }
    }
}
