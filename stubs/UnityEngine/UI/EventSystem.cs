// Stand-in for the Unity engine: the UI event system. RaycastAll asks every enabled raycaster for the
// UI under a screen point and sorts the hits top-most first; ExecuteEvents hands an event to the
// handlers on one object. No input module reads devices here: scripts send the events themselves.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped, so the event keeps no link to it, unlike Unity's
        /// BaseEventData, which stores it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        GameObject go;
        public GameObject gameObject { get => go; set => go = value; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
        /// <summary>Where the hit's root canvas stands among the scene roots: later roots draw on top.</summary>
        internal int rootOrder;

        public bool isValid => module != null && gameObject != null;
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (data is T t) return t;
            throw new ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));
        }

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));

        /// <summary>Calls the handler on every enabled component of the object that implements T;
        /// false when there is none. A handler's exception is logged and the others still run.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            var handlers = new List<T>();
            foreach (var c in target.components)
                if (!c.destroyed && c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) handlers.Add(h);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual bool IsPointerOverGameObject(int pointerId) => false;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        [NonSerialized] internal static readonly List<BaseRaycaster> live = new List<BaseRaycaster>();

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        protected override void OnEnable() { if (!live.Contains(this)) live.Add(this); }
        protected override void OnDisable() => live.Remove(this);
    }

    public class EventSystem : UIBehaviour
    {
        [NonSerialized] static readonly List<EventSystem> systems = new List<EventSystem>();
        [NonSerialized] GameObject selected;

        static EventSystem() { Engine.Resetting += () => { systems.Clear(); BaseRaycaster.live.Clear(); }; }

        /// <summary>The last one enabled.</summary>
        public static EventSystem current => systems.Count > 0 ? systems[systems.Count - 1] : null;

        public GameObject currentSelectedGameObject => selected ? selected : null;
        public BaseInputModule currentInputModule
        {
            get
            {
                foreach (var m in GetComponents<BaseInputModule>()) if (m.isActiveAndEnabled) return m;
                return null;
            }
        }

        /// <summary>
        /// Only stores the object: no deselect or select events reach the old or new selection, as
        /// they do in Unity.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        public bool IsPointerOverGameObject(int pointerId)
        {
            var m = currentInputModule;
            return m != null && m.IsPointerOverGameObject(pointerId);
        }

        /// <summary>Every UI hit under eventData.position, top-most first: the higher canvas order,
        /// then the later-drawn graphic.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.live.ToArray())
                if (r && r.IsActive()) r.Raycast(eventData, raycastResults);
            raycastResults.Sort(Compare);
        }

        /// <summary>
        /// Orders hits by sortingOrder, root order, depth and index only. Camera depth, sorting
        /// layer and distance, which Unity's comparer also weighs, play no part.
        /// </summary>
        static int Compare(RaycastResult a, RaycastResult b)
        {
            if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
            if (a.rootOrder != b.rootOrder) return b.rootOrder.CompareTo(a.rootOrder);
            if (a.depth != b.depth) return b.depth.CompareTo(a.depth);
            return a.index.CompareTo(b.index);
        }

        /// <summary>
        /// Moving this system to the end makes current return the most recently enabled one,
        /// whereas Unity's current returns the one enabled first.
        /// </summary>
        protected override void OnEnable() { systems.Remove(this); systems.Add(this); }
        protected override void OnDisable() => systems.Remove(this);
    }
}
