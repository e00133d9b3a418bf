// Stand-in for the Input System package: the UI input module beside the EventSystem. It sends no
// events of its own (scripts do); it answers whether a touch or the mouse is over the UI.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        /// <summary>True when an active touch, or else the mouse, is over a raycastable UI graphic.</summary>
        public override bool IsPointerOverGameObject(int pointerId)
        {
            var es = GetComponent<EventSystem>();
            if (!es) return false;
            var points = new List<Vector2>();
            var touches = EnhancedTouch.Touch.activeTouches;
            for (int i = 0; i < touches.Count; i++) points.Add(touches[i].screenPosition);
            if (points.Count == 0 && Mouse.current != null) points.Add(Mouse.current.position.ReadValue());
            var hits = new List<RaycastResult>();
            foreach (var p in points)
            {
                es.RaycastAll(new PointerEventData(es) { position = p }, hits);
                if (hits.Count > 0) return true;
            }
            return false;
        }
    }
}
