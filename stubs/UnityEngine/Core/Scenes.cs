// Stand-in for Unity's SceneManagement (UnityEngine.SceneManagement): a scene is built by the player's builder for its name (Engine.SceneBuilder) at the next frame.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly string _name;
        internal Scene(string name) { _name = name; }
        public string name => _name ?? "";
        public bool IsValid() => !string.IsNullOrEmpty(_name);
        public override bool Equals(object o) => o is Scene s && s.name == name;
        public override int GetHashCode() => name.GetHashCode();
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        static AsyncOperation _pending;

        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// mode is ignored, so an Additive load replaces the scene as Single does, whereas Unity
        /// keeps the current scene loaded.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.RequestScene(sceneName);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            _pending = new AsyncOperation();
            Engine.RequestScene(sceneName);
            return _pending;
        }
        internal static void RaiseLoaded(string previous, string name)
        {
            if (!string.IsNullOrEmpty(previous)) sceneUnloaded?.Invoke(new Scene(previous));
            var op = _pending; _pending = null;
            op?.Complete();
            sceneLoaded?.Invoke(new Scene(name), LoadSceneMode.Single);
            activeSceneChanged?.Invoke(new Scene(previous), new Scene(name));
        }
    }
}
