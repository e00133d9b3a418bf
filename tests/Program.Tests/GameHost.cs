using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Boots the game as the player does, in this process, and steps its frames. Every test starts from a
/// fresh boot with its own empty save folder.</summary>
public static class GameHost
{
    public static readonly List<string> Log = new List<string>();

    /// <summary>A fresh start of the program; with sameProfile the saves of the run before stay.</summary>
    public static void Boot(bool sameProfile = false)
    {
        Engine.Shutdown();
        FreshStatics();
        Engine.PrintLog = false;
        Engine.FastFrames = true;
        Engine.Version = Player.Version;
        if (!sameProfile) Engine.DataPath = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
        Log.Clear();
        Engine.Boot(Player.Scenes);
        Application.logMessageReceived += (c, s, t) => Log.Add(t == LogType.Exception ? "EXCEPTION " + c + "\n" + s : c);
        Time.captureFramerate = 30;
    }

    static List<(System.Reflection.FieldInfo f, object v, object[] items)> statics;
    /// <summary>A new process starts the game's static state afresh: every static field of the game's own
    /// classes gets back the value it had before the first boot (collections their first contents).</summary>
    public static void FreshStatics()
    {
        const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
        if (statics == null)
        {
            statics = new List<(System.Reflection.FieldInfo, object, object[])>();
            foreach (var t in typeof(Game).Assembly.GetTypes())
            {
                if (t.IsGenericTypeDefinition) continue;
                foreach (var f in t.GetFields(F))
                {
                    if (f.IsLiteral || f.IsInitOnly) continue;
                    var v = f.GetValue(null);
                    object[] items = null;
                    if (v is System.Collections.IDictionary d)
                    {
                        var l = new List<object>();
                        var en = d.GetEnumerator();
                        while (en.MoveNext()) l.Add(en.Entry);
                        items = l.ToArray();
                    }
                    else if (v is System.Collections.IEnumerable e && !(v is string) && v.GetType().GetMethod("Clear", Type.EmptyTypes) != null)
                        items = e.Cast<object>().ToArray();
                    statics.Add((f, v, items));
                }
            }
            return;
        }
        foreach (var (f, v, items) in statics)
        {
            if (items == null || v == null) { f.SetValue(null, v); continue; }
            f.SetValue(null, v);
            if (v is System.Collections.IDictionary d) { d.Clear(); foreach (System.Collections.DictionaryEntry e in items) d.Add(e.Key, e.Value); continue; }
            var t = v.GetType();
            t.GetMethod("Clear", Type.EmptyTypes).Invoke(v, null);
            var add = t.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
            if (add != null) foreach (var i in items) add.Invoke(v, new[] { i });
        }
    }

    /// <summary>Steps frames until the condition holds; fails the test after the given game seconds.</summary>
    public static void Until(Func<bool> cond, float seconds = 60f, string what = null)
    {
        int frames = (int)(seconds * 30);
        for (int i = 0; i < frames && !cond(); i++) Engine.Step();
        Assert.True(cond(), "timed out waiting for " + (what ?? "the condition") + "\n" + string.Join("\n", Log.TakeLast(30)));
    }

    public static void Frames(int n) => Engine.Step(n);
    public static void Seconds(float s) => Engine.Step((int)(s * 30));

    /// <summary>Boots to the title screen.</summary>
    public static void BootToTitle()
    {
        Boot();
        Until(() => MainMenu.Showing, 20f, "the title screen");
    }

    /// <summary>Every toast since FreePlay, in order.</summary>
    public static readonly List<string> Toasts = new List<string>();

    /// <summary>Boots to the title and picks Free Play with the tutorial done; toasts are gathered from here on.</summary>
    public static Game FreePlay()
    {
        BootToTitle();
        PlayerPrefs.SetInt("shum_tut_done", 1);
        Click("Free Play");
        Until(() => !MainMenu.Showing && Time.timeScale > 0f, 10f, "free play");
        Toasts.Clear();
        Game.I.onToast += Toasts.Add;
        return Game.I;
    }

    /// <summary>The active button whose label or object name is the given text.</summary>
    public static Button FindButton(string label)
        => UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.isActiveAndEnabled && (b.name == label || b.name == "Btn_" + label
                || b.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == label)));

    public static void Click(string label)
    {
        var b = FindButton(label);
        Assert.True(b != null, "no button '" + label + "'");
        b.onClick.Invoke();
        Frames(2);
    }

    /// <summary>Whether a click at the button's centre lands on it: it is the top-most UI hit there.</summary>
    public static bool OnTop(Button b)
    {
        var c = new Vector3[4];
        ((RectTransform)b.transform).GetWorldCorners(c);
        var hits = new List<RaycastResult>();
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = (c[0] + c[2]) / 2f }, hits);
        return hits.Count > 0 && hits[0].gameObject.transform.IsChildOf(b.transform);
    }

    public static void NoExceptions() => Assert.DoesNotContain(Log, l => l.StartsWith("EXCEPTION"));
}

public static class Input2
{
    /// <summary>A tap at a screen point, through the game's own pointer path.</summary>
    public static void Tap(Vector2 p)
    {
        TouchController.I.SimulatePointer(true, false, p);
        GameHost.Frames(1);
        TouchController.I.SimulatePointer(false, true, p);
        GameHost.Frames(1);
    }
    public static Vector2 Screen(Vector3 world) => Camera.main.WorldToScreenPoint(world);
    /// <summary>Centres the camera on a world point so that taps on it land on screen.</summary>
    public static void Look(Vector3 world) { CameraRig.I.SnapTo(world, 40f); GameHost.Frames(2); }
}
