using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Cold-start sequencer: loads the first scene, then runs the post-load steps once
/// that scene has finished loading.</summary>
public class BootLoader : MonoBehaviour
{
    public const string FirstScene = "Speyer1084";

    void Awake()
    {
        // The handler is subscribed before the load so the event cannot be missed. It removes
        // itself, so the steps run once.
        SceneManager.sceneLoaded += Once;
        SceneManager.LoadScene(FirstScene);
    }

    static void Once(Scene s, LoadSceneMode m)
    {
        // Other scenes leave the handler in place until the first scene arrives.
        if (s.name != FirstScene) return;
        SceneManager.sceneLoaded -= Once;
        // Looked up by name, public or not.
        Call(typeof(FlickerFix), "Boot");
        Call(typeof(QualityTier), "AfterScene");
    }

    static void Call(System.Type t, string name)
    {
        const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        // Only parameterless static methods work here. A missing one only logs a warning.
        var m = t.GetMethod(name, F);
        if (m != null) m.Invoke(null, null);
        else Debug.LogWarning($"[BootLoader] missing {t.Name}.{name}");
    }
}
