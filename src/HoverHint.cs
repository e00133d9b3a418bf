using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// Hover-to-see for UI readouts and buttons. Mouse only; fully suppressed while
/// a touch is active. HUD owns the single shared tooltip panel.
public class HoverHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string Title, Detail;

    public static void Attach(Component c, string title, string detail)
    {
        if (!c) return;
        // Reuses an existing hint, so calling Attach again only replaces the text.
        var h = c.gameObject.GetComponent<HoverHint>(); if (!h) h = c.gameObject.AddComponent<HoverHint>();
        h.Title = title; h.Detail = detail ?? "";
    }
    static bool MouseHover
    {
        get
        {
            // Any active touch blocks the tip, even when a mouse is also present.
            if (UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches.Count > 0) return false;
            return UnityEngine.InputSystem.Mouse.current != null;
        }
    }
    public void OnPointerEnter(PointerEventData e) { if (MouseHover && HUD.I != null) HUD.I.ShowHoverTip(Title, Detail, e.position); }
    /// <summary>
    /// Hides without the mouse check, so a tip that is already up is always cleared.
    /// </summary>
    public void OnPointerExit(PointerEventData e) { if (HUD.I) HUD.I.HideHoverTip(); }
}
