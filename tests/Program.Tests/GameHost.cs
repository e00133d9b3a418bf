using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Boots the game as the player does, in this process, and steps its frames. Every test starts from a
/// fresh boot with its own empty save folder.</summary>
public static class GameHost
{
    public static readonly List<string> Log = new List<string>();

    public static void Boot()
    {
        Engine.Shutdown();
        Engine.PrintLog = false;
        Engine.Version = Player.Version;
        Engine.DataPath = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
        Log.Clear();
        Engine.Boot(Player.Scenes);
        Application.logMessageReceived += (c, s, t) => Log.Add(t == LogType.Exception ? "EXCEPTION " + c + "\n" + s : c);
        Time.captureFramerate = 30;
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
