using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;

/// Press sink for the big buttons: press shifts the child rects down 2px
/// (all but the badge and corners) and shrinks the button to 96.5% so presses
/// read at a glance; release or leaving restores.
public class PressShift : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
    bool down;

    void Shift(bool on)
    {
        // Guard so a second press, or an up followed by an exit, cannot shift the children again;
        // without it each extra event would move them another 2px.
        if (on == down) return;
        down = on;
        float dy = on ? -2f : 2f;
        transform.localScale = Vector3.one * (on ? .965f : 1f);
        foreach (Transform c in transform)
        {
            var rt = c as RectTransform;
            if (rt != null && c.name != "Badge" && !c.name.StartsWith("Corner"))
                rt.anchoredPosition += new Vector2(0, dy);
        }
    }
    /// <summary>
    /// A button that is not interactable gets no sink; an object with no Selectable always sinks.
    /// </summary>
    public void OnPointerDown(PointerEventData e) { var b = GetComponent<Selectable>(); if (!b || b.interactable) Shift(true); }
    public void OnPointerUp(PointerEventData e) => Shift(false);
    public void OnPointerExit(PointerEventData e) => Shift(false);
    /// <summary>
    /// Undo a press that is still held so the children are not left 2px low when the object comes
    /// back.
    /// </summary>
    void OnDisable() { if (down) Shift(false); }
}
