using UnityEngine;

/// The quest column
/// ================
/// The column runs DOWN the left of the screen, under the HP bar or the
/// living badge, whichever reaches deeper.
///
/// Two cards can be in it at once, in this order, with a 14px gap:
///   1. The letter's quest card   - M01Letter.QuestCard
///   2. The campaign quest card   - Campaign.QuestCard
///
/// Each card owns its own height, so Layout() reads the real sizeDelta rather
/// than one shared constant. Toasts go below the last card.
public static class HudCardStack
{
    public const float Gap = 14f, Left = 8f, RightPad = 172f;

    public static void Layout()
    {
        var h = HUD.I;
        if (!h || !h.SafeRoot) return;
        var safe = h.SafeRoot;

        var rov = M01Letter.I ? M01Letter.I.QuestCard : null;
        bool rovUp = rov && rov.gameObject.activeInHierarchy;
        var quest = Campaign.I ? Campaign.I.QuestCard : null;
        bool questUp = quest && quest.gameObject.activeInHierarchy;

        // The column begins just under whichever left-hand thing is deepest: the
        // HP bar row or the living badge.
        float top = ColumnTop(safe);
        // Column width has a 280 floor: a 400-wide safe root gives 400-8-172=220, which is raised
        // to 280.
        float w = Mathf.Max(280, safe.rect.width - Left - RightPad);
        // On a short screen the column shrinks from its top until its last card ends on screen.
        float tall = (rovUp ? rov.sizeDelta.y + Gap : 0) + (questUp ? quest.sizeDelta.y + Gap : 0) - Gap;
        float fit = tall > 0 ? Mathf.Min(1f, (safe.rect.height + top - 12f) / tall) : 1f;

        if (rovUp)
        {
            // Each card keeps its own height. Only the width is capped to the column.
            float cw = Mathf.Min(rov.sizeDelta.x, w), ch = rov.sizeDelta.y;
            Place(rov, Left, top, cw, ch, fit);
            // y runs negative going down, so the next card starts the card's height plus Gap
            // lower.
            top -= (ch + Gap) * fit;
        }
        if (questUp)
        {
            float cw = Mathf.Min(quest.sizeDelta.x, w), ch = quest.sizeDelta.y;
            Place(quest, Left, top, cw, ch, fit);
            top -= (ch + Gap) * fit;
        }

        // top already includes a trailing Gap, so toasts sit Gap+20 below the last card. With no
        // card up they sit under the column top.
        h.SetToastOffset(top - 20f);
    }

    static void Place(RectTransform rt, float x, float y, float w, float h, float scale)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
        rt.sizeDelta = new Vector2(w, h);
        rt.localScale = Vector3.one * scale;
        rt.anchoredPosition = new Vector2(x, y);
    }

    /// First y (in safe-root space) below every left-hand HUD element that is up.
    static float ColumnTop(RectTransform safe)
    {
        // Min keeps the deeper of the values, so the column never starts above -304 even when the
        // left-hand elements end higher.
        float y = -304f;               // default depth when nothing on the left is up
        if (HUD.I && HUD.I.Row2 && HUD.I.Row2.gameObject.activeInHierarchy) y = Mathf.Min(y, BottomFromSafeTop(HUD.I.Row2, safe));
        if (HUD.I && HUD.I.KehBadge && HUD.I.KehBadge.gameObject.activeInHierarchy) y = Mathf.Min(y, BottomFromSafeTop(HUD.I.KehBadge, safe));
        return y - Gap;
    }

    /// How far below the safe root's own top an element reaches (a negative
    /// number). World-corner math so it is right whatever rotation the strip has.
    static float BottomFromSafeTop(RectTransform rt, RectTransform safe)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        float lo = c[0].y;
        // Takes the lowest of all four corners because rotation can change which corner is lowest.
        for (int i = 1; i < 4; i++) lo = Mathf.Min(lo, c[i].y);
        // The lowest world y is mapped into safe space at the safe root's own x and z. Subtracting
        // yMax measures it from the top edge.
        var p = safe.InverseTransformPoint(new Vector3(safe.transform.position.x, lo, safe.transform.position.z));
        return p.y - safe.rect.yMax;
    }
}
