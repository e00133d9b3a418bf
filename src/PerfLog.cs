using UnityEngine;

/// <summary>
/// Writes one line with the frame rate and memory to the log (Player.log) every 10 s of unscaled
/// time, so a player's log shows how the game ran. Started before the first scene and kept across
/// scenes.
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

/// <summary>Counts frames for PerfLog and hands it a line every 10 s.</summary>
public class PerfLogTicker : MonoBehaviour
{
    int frames;
    float since, worst;

    void Update()
    {
        float dt = Time.unscaledDeltaTime;
        frames++; since += dt;
        if (dt > worst) worst = dt;
        if (since < PerfLog.Every) return;
        PerfLog.Write(frames / since, worst * 1000f);
        frames = 0; since = 0f; worst = 0f;
    }
}
