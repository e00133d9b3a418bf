using UnityEngine;

/// <summary>
/// Writes one line with the frame rate and memory to the log (Player.log) every 10 s, so a player's
/// log shows how the game ran. Started before the first scene and kept across scenes.
/// </summary>
public static class PerfLog
{
    internal const float Every = 10f;

    public static int Lines { get; private set; }
    public static string Last { get; private set; } = "";

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        Lines = 0; Last = "";
        var go = new GameObject("PerfLog");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<PerfLogTicker>();
    }

    internal static void Write(float fps, float worstMs)
    {
        long mem = System.GC.GetTotalMemory(false) / (1024 * 1024);
        Last = $"[PerfLog] t={Time.realtimeSinceStartup:0}s fps={fps:0.0} worst={worstMs:0}ms mem={mem}MB scene={UnityEngine.SceneManagement.SceneManager.GetActiveScene().name} q={QualitySettings.GetQualityLevel()}";
        Lines++;
        Debug.Log(Last);
    }
}

/// <summary>Counts frames for PerfLog and hands it a line every 10 s. The clock is the real one:
/// in a player's game unscaled time is the same, but with a capture frame rate (the scripted runs)
/// unscaled time steps ahead by 1/rate a frame and would report that rate, not how the game ran.</summary>
public class PerfLogTicker : MonoBehaviour
{
    int frames;
    float start = -1f, prev, worst;

    void Update()
    {
        float now = Time.realtimeSinceStartup;
        if (start < 0f) { start = prev = now; return; }
        frames++;
        worst = Mathf.Max(worst, now - prev);
        prev = now;
        if (now - start < PerfLog.Every) return;
        PerfLog.Write(frames / (now - start), worst * 1000f);
        frames = 0; start = now; worst = 0f;
    }
}
