// Stands in for the Unity engine: scenes and SceneManager. A scene is a name and the root objects
// created while it is active; the host builds a scene's objects when it is loaded.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData _data;
        internal Scene(SceneData data) => _data = data;
        public string name => _data?.Name;
        /// <summary>
        /// Returns the scene name here, while Unity returns the scene's asset path.
        /// </summary>
        public string path => _data?.Name;
        public int buildIndex => _data?.BuildIndex ?? -1;
        public int handle => _data?.Handle ?? 0;
        public bool isLoaded => _data is not null && _data.Loaded;
        public bool IsValid() => _data is not null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
            {
            var data = _data;
            return data is null ? Array.Empty<GameObject>() : Live.Objects.Where(g => !g._destroyed && g.Scene == data && g.transform.parent is null).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a._data == b._data;
        public static bool operator !=(Scene a, Scene b) => a._data != b._data;
        public bool Equals(Scene o) => _data == o._data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;
        /// <summary>
        /// Always 1 here, even after additive loads, while Unity counts every loaded scene.
        /// </summary>
        public static int sceneCount => 1;

        public static Scene GetActiveScene() => new Scene(SceneManagerState.Active);

        /// <summary>As in the engine, the scene is swapped when the host's next frame begins.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => SceneManagerState.Pending = (sceneName, mode);
        public static void LoadScene(int buildIndex) => LoadScene(SceneManagerState.NameOf(buildIndex));
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            SceneManagerState.Pending = (sceneName, mode);
            SceneManagerState.PendingOperation = op;
            return op;
        }

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
        internal static void RaiseActiveChanged(Scene a, Scene b) => activeSceneChanged?.Invoke(a, b);
    }
}

namespace UnityEngine
{
    using UnityEngine.SceneManagement;

    sealed class SceneData
    {
        static int _handles;
        internal readonly string Name;
        internal readonly int Handle = ++_handles;
        internal int BuildIndex = -1;
        internal bool Loaded = true;
        internal SceneData(string name) => Name = name;
    }

    static class SceneManagerState
    {
        internal static SceneData Active = new("Untitled");
        internal static readonly SceneData DontDestroyScene = new("DontDestroyOnLoad");
        internal static (string Name, LoadSceneMode Mode)? Pending;
        internal static AsyncOperation PendingOperation;

        internal static string NameOf(int index) => index >= 0 && index < StandIn.SceneNames.Count ? StandIn.SceneNames[index] : index.ToString();

        /// <summary>Destroys the old scene's objects (not those kept by DontDestroyOnLoad), lets the host build the new one and tells the listeners.</summary>
        internal static void LoadPending()
        {
            if (Pending is not { } p) return;
            Pending = null;
            var op = PendingOperation;
            PendingOperation = null;
            var old = Active;
            if (p.Mode == LoadSceneMode.Single)
            {
                foreach (var go in Live.Objects.Where(g => g.Scene == old && g.transform.parent is null).ToArray()) go.DestroyNow();
                old.Loaded = false;
                SceneManager.RaiseUnloaded(new Scene(old));
            }
            var scene = new SceneData(p.Name) { BuildIndex = StandIn.SceneNames.IndexOf(p.Name) };
            if (p.Mode == LoadSceneMode.Single) Active = scene;
            var keep = Active;
            Active = scene;
            StandIn.SceneBuilder?.Invoke(p.Name);
            Active = keep;
            if (p.Mode == LoadSceneMode.Single) SceneManager.RaiseActiveChanged(new Scene(old), new Scene(scene));
            SceneManager.RaiseLoaded(new Scene(scene), p.Mode);
            op?.Complete();
        }
    }
}
