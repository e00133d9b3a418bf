using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Goal hint: when nothing has moved for a while and the next tutorial task has a
/// target (a button, a unit, a building, a resource), a small gold ring pins it and stays
/// until the hint is retired or the target is gone. Purely visual: no input is eaten.</summary>
public class GoalHint : MonoBehaviour
{
    public static GoalHint I;
    public const float Delay = 9f;

    RectTransform ring;
    Image img;
    float still;
    string lastKey;
    int lastSig;

    public static object CurrentTarget;   // what the hint is on
    public static bool ForceNow;          // show the step without waiting out the pause
    public static bool Showing => I && I.ring && I.ring.gameObject.activeSelf;

    /// <summary>
    /// Awake reads HUD.I.SafeRoot, so nothing is created before the HUD exists.
    /// </summary>
    public static void Ensure()
    {
        if (I || !HUD.I) return;
        new GameObject("GoalHint").AddComponent<GoalHint>();
    }

    /// <summary>
    /// Seen state persists in PlayerPrefs under this prefix. Only a stored 1 counts as seen.
    /// </summary>
    static string SeenKey(string k) => "shum_hint_" + k;
    public static bool Seen(string k) => PlayerPrefs.GetInt(SeenKey(k), 0) == 1;
    public static void Retire(string k)
    {
        // Null or empty keys are ignored, and an already-seen key is not rewritten or saved again.
        if (string.IsNullOrEmpty(k) || Seen(k)) return;
        PlayerPrefs.SetInt(SeenKey(k), 1);
        PlayerPrefs.Save();
    }
    /// <summary>Debug: show every goal hint again.</summary>
    public static void ResetAll(int tasks)
    {
        // Clears chapters 1 and 2 only, tasks 0 to tasks-1.
        for (int ch = 1; ch <= 2; ch++)
            for (int s = 0; s < tasks; s++)
                PlayerPrefs.DeleteKey(SeenKey($"c{ch}_t{s}"));
    }

    void Awake()
    {
        I = this;
        var root = HUD.I.SafeRoot;
        ring = new GameObject("GoalRing", typeof(RectTransform)).GetComponent<RectTransform>();
        ring.SetParent(root, false);
        img = ring.gameObject.AddComponent<Image>();
        img.sprite = Tutorial.RingSprite();
        // The ring never blocks clicks on what it marks.
        img.raycastTarget = false;
        // Centred pivot and anchors make anchoredPosition place the ring's centre.
        ring.pivot = ring.anchorMax = ring.anchorMin = new Vector2(.5f, .5f);
        ring.gameObject.SetActive(false);
    }

    /// <summary>key = "cN_tM"; sig changes when the goal moves.</summary>
    public void Tick(string key, int sig, object target = null)
    {
        if (key != lastKey)
        {
            lastKey = key;
            still = 0f;
        }
        // A new key or a moved goal restarts the idle wait.
        if (sig != lastSig) { lastSig = sig; still = 0f; }
        // Scaled time is used, so at 2x the 9 s Delay passes in 4.5 real seconds, and it stands
        // still while paused.
        still += Time.deltaTime;

        bool show = key != null && !Seen(key) && target != null && ((still >= Delay) || ForceNow)
                && !HUD.I.SettingsOpen && !GameSpeed.Paused;
        // Set before placement, so it names the target even when the target is off screen and the
        // ring is hidden.
        CurrentTarget = show ? target : null;

        if (!show || !Place(target))
        {
            if (ring.gameObject.activeSelf) ring.gameObject.SetActive(false);
            return;
        }
        if (!ring.gameObject.activeSelf)
        {
            ring.gameObject.SetActive(true);
            // Drawn above the other HUD children.
            ring.SetAsLastSibling();
        }
    }

    public void Hide()
    {
        if (ring) ring.gameObject.SetActive(false);
        CurrentTarget = null;
    }

    bool Place(object t)
    {
        var root = HUD.I.SafeRoot;
        float s = root.lossyScale.x;
        Vector2 c;
        float size;
        // The second test uses Unity's destroyed-object check.
        if (t is RectTransform rt && rt)
        {
            var w = new Vector3[4];
            rt.GetWorldCorners(w);
            c = (Vector2)(w[0] + w[2]) * .5f;
            // 0.6 of the larger side, converted to root units. The ring diameter is twice this, so
            // a 100-unit button at scale 1 gets a 120–127 ring.
            size = Mathf.Max(w[2].x - w[0].x, w[2].y - w[0].y) * .6f / s;
        }
        else
        {
            Vector3? wp = t is Unit u && u ? u.transform.position + Vector3.up * u.height * .5f
                        : t is Building b && b ? b.transform.position + Vector3.up * 3f
                        : t is ResourceNode rn && rn ? rn.transform.position + Vector3.up * 1.5f
                        : (Vector3?)null;
            if (wp == null || !Camera.main) return false;
            var sp = Camera.main.WorldToScreenPoint(wp.Value);
            // Nothing is shown for a point behind the camera or off screen.
            if (sp.z <= 0 || sp.x < 0 || sp.x > Screen.width || sp.y < 0 || sp.y > Screen.height) return false;
            c = sp;
            size = t is Building ? 140 : t is ResourceNode ? 95 : 80;
        }
        var local = (c - (Vector2)root.position) / s;
        // Unscaled time keeps the pulse going at 2x. At 2.6 rad/s the period is about 2.4 s, the
        // ring grows up to 6% and alpha runs 0.32–0.70.
        float pulse = .5f + .5f * Mathf.Sin(Time.unscaledTime * 2.6f);
        ring.anchoredPosition = local;
        ring.sizeDelta = Vector2.one * (size * 2f * (1f + .06f * pulse));
        img.color = new Color(1f, .86f, .46f, .32f + .38f * pulse);
        return true;
    }

    // ---- target resolvers, against the current state ----
    static Game G => Game.I;

    public static bool VillagerSelected => G.selection.Any(u => u.kind == UnitKind.Villager);

    public static Unit OnScreenVillager()
    {
        var cam = Camera.main;
        if (!cam) return null;
        var mid = new Vector2(Screen.width * .5f, Screen.height * .5f);
        // Idle villagers first, then the one nearest the screen centre. Villagers behind the
        // camera sort last but can still be returned.
        return G.units.Where(u => u.team == Team.Player && u.kind == UnitKind.Villager && !u.dead && !u.inside)
                      .OrderBy(u => u.state == Unit.State.Idle ? 0 : 1)
                      .ThenBy(u => { var v = cam.WorldToScreenPoint(u.transform.position); return v.z <= 0 ? 1e9f : ((Vector2)v - mid).sqrMagnitude; })
                      .FirstOrDefault();
    }

    /// <summary>Building k: no step while it is being placed or a wall is being laid; otherwise its
    /// button (if the menu is open), the Build button (if a villager is selected), or a villager on screen.</summary>
    public static object BuildStep(BuildKind k)
    {
        // Null hides the hint while the player is already placing this kind or laying a wall.
        if (G.placing == k || WallTool.Active) return null;
        if (HUD.I.BuildMenuOpen) return HUD.I.FindButton(Defs.Builds[k].shortName);
        if (VillagerSelected) return HUD.I.FindButton("Build");
        return OnScreenVillager();
    }

    /// <summary>Unit train step: the button if such a building is selected; otherwise the
    /// finished building of that kind nearest to the camera.</summary>
    public static object TrainStep(BuildKind at, string button)
    {
        var sel = G.selectedBuilding;
        if (sel && sel.kind == at && sel.complete) return HUD.I.FindButton(button);
        var cam = Camera.main;
        // Without a camera every distance is 0, so list order decides.
        return G.buildings.Where(x => x.team == Team.Player && x.kind == at && x.complete && !x.dead)
            .OrderBy(x => cam ? (x.transform.position - cam.transform.position).sqrMagnitude : 0f)
            .FirstOrDefault();
    }

    /// <summary>Gather step for a resource: a villager first, then the resource node nearest to him.</summary>
    public static object GatherStep(Res r)
    {
        if (!VillagerSelected) return OnScreenVillager();
        // VillagerSelected has just confirmed a match, so First cannot throw here.
        var v = G.selection.First(u => u.kind == UnitKind.Villager);
        return G.NearestNode(v.transform.position, r, 90f);
    }
}
