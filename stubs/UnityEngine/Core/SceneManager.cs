// Stand-in for the Unity engine: scenes. A scene is a name and a build index that the host gives with
// the code that builds it; loading happens at the end of the frame.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly string sceneName;
        readonly int index;
        internal readonly int handle;
        internal Scene(string name, int buildIndex, int handle) { sceneName = name; index = buildIndex; this.handle = handle; }
        public string name => sceneName ?? "";
        public int buildIndex => sceneName == null ? -1 : index;
        public bool isLoaded => sceneName != null;
        public bool IsValid() => sceneName != null;
        public int handleValue => handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// Always 1 here. Unity counts every loaded scene.
        /// </summary>
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => Engine.scenes.Count;
        public static Scene GetActiveScene() => Engine.ActiveScene;
        public static void LoadScene(string sceneName) => Engine.RequestLoad(sceneName);
        public static void LoadScene(int sceneBuildIndex) => Engine.RequestLoad(sceneBuildIndex);
        /// <summary>
        /// The mode is ignored, so Additive replaces the scene just as Single does. Unity keeps the
        /// scenes already loaded.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.RequestLoad(sceneName);

        internal static void RaiseLoaded(Scene s)
        {
            Time.levelLoadTime = Time.time;
            var h = sceneLoaded;
            if (h == null) return;
            foreach (Action<Scene, LoadSceneMode> d in h.GetInvocationList()) Engine.Guard(() => d(s, LoadSceneMode.Single));
        }
        internal static void ClearHandlers() => sceneLoaded = null;
    }
}
