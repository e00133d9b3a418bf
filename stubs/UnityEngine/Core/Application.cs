// Stand-in for the Unity engine: Application and Debug. Logging writes each message as a line on
// standard output, as a player's log does.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The stub always reports a Linux player and never the editor, whatever it runs on, while
    /// Unity reports the platform actually running.
    /// </summary>
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        public static string version => Engine.Version;
        public static string productName => Engine.ProductName;
        public static string companyName => "DefaultCompany";
        public static string identifier => "com.example.standin";
        public static string unityVersion => "6000.0.0f1";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isPlaying => Engine.Booted;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Reachability and system language are fixed values in this stub, where Unity asks the
        /// device.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static string persistentDataPath => Folder(Engine.DataPath);
        public static string temporaryCachePath => Folder(Path.Combine(Path.GetTempPath(), "unity-standin", Engine.ProductName));
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        static string Folder(string p) { Directory.CreateDirectory(p); return p; }

        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.HasScene(levelName);
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < Engine.scenes.Count;

        /// <summary>There is no browser here: the address is only logged.</summary>
        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);

        public static void Quit() => Engine.QuitRequested = true;
        public static void Quit(int exitCode) { Environment.ExitCode = exitCode; Engine.QuitRequested = true; }

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            // Both events fire on whichever thread logged, so logMessageReceived handlers can run
            // off the main thread here, unlike Unity, which raises that event only on the main
            // thread.
            logMessageReceived?.Invoke(condition, stack, type);
            logMessageReceivedThreaded?.Invoke(condition, stack, type);
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void ClearHandlers() { logMessageReceived = null; logMessageReceivedThreaded = null; quitting = null; }
    }

    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Debug
    {
        static readonly object gate = new object();
        /// <summary>
        /// Always false in this stub, whereas Unity gives true in the Editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(message, LogType.Log);
        public static void Log(object message, Object context) => Write(message, LogType.Log);
        public static void LogFormat(string format, params object[] args) => Write(string.Format(format, args), LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogWarning(object message, Object context) => Write(message, LogType.Warning);
        public static void LogWarningFormat(string format, params object[] args) => Write(string.Format(format, args), LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogError(object message, Object context) => Write(message, LogType.Error);
        public static void LogErrorFormat(string format, params object[] args) => Write(string.Format(format, args), LogType.Error);
        public static void LogException(Exception e) => Write(e.GetType().Name + ": " + e.Message, LogType.Exception, e.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void Assert(bool condition) { if (!condition) Write("Assertion failed", LogType.Assert); }
        public static void Assert(bool condition, object message) { if (!condition) Write(message, LogType.Assert); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
        public static void DrawRay(Vector3 a, Vector3 d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t) { }

        static void Write(object message, LogType type, string stack = "")
        {
            string text = message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();
            lock (gate)
            {
                if (Engine.PrintLog)
                {
                    Console.Out.WriteLine(text);
                    if (type == LogType.Exception && stack.Length > 0) Console.Out.WriteLine(stack);
                }
            }
            Application.RaiseLog(text, stack, type);
        }
    }
}
