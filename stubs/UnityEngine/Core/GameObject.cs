// Stand-in for the Unity engine: GameObject, a named holder of components in a scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfRaw = true;
        [NonSerialized] internal Scene sceneRaw;
        /// <summary>
        /// Any string is kept as the tag here, with no check; Unity throws when the tag is not
        /// defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept as the layer here; Unity accepts only 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { Engine.ActivateTree(this); }
        public GameObject(string name, params Type[] components) : this(name, components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t)))
        {
            using (Engine.DeferAwake())
                foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            Engine.ActivateTree(this);
        }

        GameObject(string name, bool rect)
        {
            this.name = name;
            sceneRaw = Engine.ActiveSceneForNew;
            var tr = rect ? new RectTransform() : new Transform();
            tr.gameObjectRaw = this;
            components.Add(tr);
            Engine.Register(this);
        }

        /// <summary>A bare object with its transform, for the engine's own copying; nothing is woken.</summary>
        internal static GameObject CreateRaw(string name, bool rect) => new GameObject(name, rect);

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.sceneRaw;

        public bool activeSelf => activeSelfRaw;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parentRaw)
                    if (!t.gameObjectRaw.activeSelfRaw) return false;
                return !destroyed;
            }
        }

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelfRaw == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfRaw = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.ActivateTree(this);
            else if (was && !now) Engine.DeactivateTree(this);
        }

        internal void MoveToScene(Scene s)
        {
            sceneRaw = s;
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            Component c;
            using (Engine.DeferAwake())
            {
                foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                        if (req != null && GetComponent(req) == null)
                        {
                            if (typeof(RectTransform).IsAssignableFrom(req)) MakeRectTransform();
                            else if (!typeof(Transform).IsAssignableFrom(req)) AddComponent(req);
                        }
                if (typeof(RectTransform).IsAssignableFrom(type)) return MakeRectTransform();
                if (typeof(Transform).IsAssignableFrom(type)) return transform;
                c = AddComponentRaw(type);
            }
            Engine.WakeComponent(c);
            return c;
        }

        internal Component AddComponentRaw(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type)) return MakeRectTransform();
            if (type.IsAbstract) throw new ArgumentException("Cannot add an abstract component " + type.Name);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectRaw = this;
            components.Add(c);
            c.OnAdded();
            return c;
        }

        /// <summary>UI parts need a RectTransform: the plain Transform is swapped for one in place.</summary>
        RectTransform MakeRectTransform()
        {
            if (transform is RectTransform r) return r;
            var old = transform;
            var rt = new RectTransform();
            rt.gameObjectRaw = this;
            rt.TakeOver(old);
            components[0] = rt;
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var c in Walk(includeInactive)) if (c is T t) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).OfType<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parentRaw)
            {
                var go = t.gameObjectRaw;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parentRaw)
                if (includeInactive || t.gameObjectRaw.activeInHierarchy) list.AddRange(t.gameObjectRaw.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>Depth first, the object itself first, children in sibling order.</summary>
        IEnumerable<Component> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                var go = t.gameObjectRaw;
                if (!includeInactive && !go.activeSelfRaw) continue;
                foreach (var c in go.components.ToArray()) if (!c.destroyed) yield return c;
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!activeInHierarchy) return;
            bool any = false;
            foreach (var c in components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c.destroyed) continue;
                var m = Engine.FindMethod(c.GetType(), methodName, value != null ? 1 : -1);
                if (m == null) continue;
                any = true;
                Engine.Guard(() => m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { value } : null));
            }
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split('/');
                foreach (var go in Engine.AllGameObjects())
                {
                    if (go.transform.parentRaw != null || go.name != parts[0] || !go.activeInHierarchy) continue;
                    var t = go.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return go;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var go in Engine.AllGameObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// A tag that is not defined just gives an empty array here (and null from FindWithTag);
        /// Unity throws when the tag is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => Engine.AllGameObjects().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        internal override void DestroyInternal() => Engine.DestroyGameObject(this);
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}
