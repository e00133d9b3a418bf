// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour with the engine's lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectRaw;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enableCalled;

        public GameObject gameObject => gameObjectRaw;
        public Transform transform => gameObjectRaw.transform;
        public override string name { get => gameObjectRaw != null ? gameObjectRaw.name : base.name; set { if (gameObjectRaw != null) gameObjectRaw.name = value; } }
        public string tag { get => gameObjectRaw.tag; set => gameObjectRaw.tag = value; }
        public bool CompareTag(string t) => gameObjectRaw.tag == t;

        public T GetComponent<T>() => gameObjectRaw.GetComponent<T>();
        public Component GetComponent(Type type) => gameObjectRaw.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObjectRaw.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObjectRaw.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObjectRaw.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObjectRaw.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectRaw.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObjectRaw.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectRaw.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObjectRaw.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObjectRaw.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObjectRaw.GetComponentsInParent<T>(includeInactive);

        public void SendMessage(string methodName) => gameObjectRaw.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => gameObjectRaw.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => gameObjectRaw.SendMessage(methodName, value, options);

        /// <summary>The enabled switch of Behaviour, Renderer, Collider and LODGroup: turning it on in an active
        /// object wakes the component, turning it off disables it.</summary>
        internal void SwitchEnabled(ref bool flag, bool value)
        {
            if (flag == value) return;
            flag = value;
            if (gameObjectRaw == null || destroyed) return;
            if (value) Engine.WakeComponent(this);
            else Engine.DisableComponent(this);
        }

        /// <summary>Whether the component counts as enabled (Behaviour, Renderer and Collider have a switch).</summary>
        internal virtual bool EnabledFlag => true;

        // Engine hooks for the stand-in's own components; game scripts use the message methods.
        /// <summary>Right after the component is attached, before any wake-up.</summary>
        internal virtual void OnAdded() { }
        /// <summary>When the component becomes enabled in an active object.</summary>
        internal virtual void OnEngineEnable() { }
        /// <summary>When it stops being enabled in an active object.</summary>
        internal virtual void OnEngineDisable() { }
        /// <summary>When it is destroyed.</summary>
        internal virtual void OnEngineDestroy() { }
        /// <summary>After Instantiate copied the fields of <paramref name="source"/> into this one.</summary>
        internal virtual void AfterClone(Component source) { }

        internal override void DestroyInternal() => Engine.DestroyComponent(this);
    }

    public partial class Behaviour : Component
    {
        [SerializeField] internal bool enabledRaw = true;
        public bool enabled { get => enabledRaw; set => SwitchEnabled(ref enabledRaw, value); }
        internal override bool EnabledFlag => enabledRaw;
        public bool isActiveAndEnabled => enabledRaw && gameObjectRaw != null && gameObjectRaw.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
        [NonSerialized] internal Engine.Messages messages;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObjectRaw == null || !gameObjectRaw.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Engine.StartRoutine(c);
            return c;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            // A name with no parameterless method gives null here without a message; Unity logs
            // that the coroutine couldn't be started.
            var m = Engine.FindMethod(GetType(), methodName, 0);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in coroutines.ToArray()) if (c.Root == routine) c.Stop();
        }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); }

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>A data object that lives outside scenes.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            Engine.FindMethod(t, "Awake", 0)?.Invoke(so, null);
            Engine.FindMethod(t, "OnEnable", 0)?.Invoke(so, null);
            return so;
        }
    }
}
