// Stand-in for the Unity engine: scenes. The build settings are Engine.RegisterScene calls; loads and
// unloads requested during a frame happen at the start of the next Engine.Tick, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        public string name;
        public int buildIndex = -1, handle;
        public bool isLoaded, unloaded;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public string path => data != null && data.buildIndex >= 0 ? SceneUtility.GetScenePathByBuildIndex(data.buildIndex) : "";
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.isLoaded;
        public int handle => data?.handle ?? 0;
        public int rootCount => data?.roots.Count ?? 0;
        public bool IsValid() => data != null && !data.unloaded;
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < Engine.buildScenes.Count ? "Assets/Scenes/" + Engine.buildScenes[buildIndex].name + ".unity" : "";
        public static int GetBuildIndexByScenePath(string scenePath) => SceneManager.IndexOf(scenePath);
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static readonly List<SceneData> scenes = new List<SceneData>();
        internal static SceneData active, loading;
        internal static readonly SceneData ddol = new SceneData { name = "DontDestroyOnLoad", isLoaded = true, handle = -1 };
        sealed class Request { public int index; public LoadSceneMode mode; public AsyncOperation op; public SceneData unload; }
        static readonly List<Request> requests = new List<Request>();
        static int nextHandle;

        internal static IEnumerable<SceneData> AllScenes() { foreach (var s in scenes.ToArray()) yield return s; yield return ddol; }

        public static int sceneCount => scenes.Count;
        public static int sceneCountInBuildSettings => Engine.buildScenes.Count;
        public static Scene GetActiveScene() => new Scene(active);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || scene.data == ddol) { Debug.LogError("SceneManager.SetActiveScene failed; the scene '" + scene.name + "' is not loaded."); return false; }
            var old = active;
            active = scene.data;
            if (old != active) Raise(() => activeSceneChanged?.Invoke(new Scene(old), scene));
            return true;
        }
        public static Scene GetSceneByName(string name) => new Scene(scenes.Find(s => s.name == name || SceneUtility.GetScenePathByBuildIndex(s.buildIndex) == name));
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(scenes.Find(s => s.buildIndex == buildIndex));
        public static Scene GetSceneAt(int index) => new Scene(scenes[index]);

        internal static int IndexOf(string name)
        {
            string n = Path.GetFileNameWithoutExtension(name ?? "");
            return Engine.buildScenes.FindIndex(s => s.name == name || s.name == n);
        }
        static AsyncOperation Queue(int index, string label, LoadSceneMode mode)
        {
            if (index < 0 || index >= Engine.buildScenes.Count)
            {
                Debug.LogError("Scene '" + label + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            requests.Add(new Request { index = index, mode = mode, op = op });
            return op;
        }

        public static void LoadScene(string sceneName) => Queue(IndexOf(sceneName), sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(IndexOf(sceneName), sceneName, mode);
        public static void LoadScene(int sceneBuildIndex) => Queue(sceneBuildIndex, "#" + sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Queue(sceneBuildIndex, "#" + sceneBuildIndex, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => Queue(IndexOf(sceneName), sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(IndexOf(sceneName), sceneName, mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => Queue(sceneBuildIndex, "#" + sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Queue(sceneBuildIndex, "#" + sceneBuildIndex, mode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid() || !scenes.Contains(scene.data)) { Debug.LogError("Scene to unload is invalid."); return null; }
            if (scenes.Count == 1) { Debug.LogWarning("Unloading the last loaded scene " + scene.name + " is not supported."); return null; }
            var op = new AsyncOperation();
            requests.Add(new Request { unload = scene.data, op = op });
            return op;
        }

        internal static SceneData CreateDefault()
        {
            var d = new SceneData { name = "Untitled", isLoaded = true, handle = ++nextHandle };
            scenes.Add(d);
            active = d;
            return d;
        }

        static void Raise(Action a) => Engine.Guard(a);

        // Scenes that a loading scene asks for (from Awake) are loaded too before anything Starts, as in Unity.
        internal static void ProcessRequests()
        {
            for (bool done = false; !done && requests.Count > 0;)
            {
                var batch = requests.ToArray();
                requests.Clear();
                for (int i = 0; i < batch.Length; i++)
                {
                    var r = batch[i];
                    if (r.unload == null && !r.op.allowSceneActivation)
                    {
                        r.op.progress = 0.9f;
                        requests.InsertRange(0, batch[i..]);
                        done = true;
                        break;
                    }
                    if (r.unload != null) Unload(r.unload); else Load(r.index, r.mode);
                    r.op.Finish();
                }
            }
        }

        static void Load(int index, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) foreach (var s in scenes.ToArray()) Unload(s);
            var (name, build) = Engine.buildScenes[index];
            var d = new SceneData { name = name, buildIndex = index, handle = ++nextHandle };
            scenes.Add(d);
            var prev = loading;
            loading = d;
            try { Engine.Guard(build); }
            finally { loading = prev; }
            d.isLoaded = true;
            if (mode == LoadSceneMode.Single || active == null) active = d;
            foreach (var root in d.roots.ToArray()) Engine.Refresh(root);
            var handlers = sceneLoaded;
            if (handlers != null) foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList()) Raise(() => h(new Scene(d), mode));
        }

        static void Unload(SceneData d)
        {
            if (!scenes.Contains(d)) return;
            foreach (var root in d.roots.ToArray()) Engine.DestroyNow(root);
            scenes.Remove(d);
            d.isLoaded = false;
            d.unloaded = true;
            if (active == d) active = scenes.Count > 0 ? scenes[0] : null;
            var handlers = sceneUnloaded;
            if (handlers != null) foreach (UnityAction<Scene> h in handlers.GetInvocationList()) Raise(() => h(new Scene(d)));
        }

        internal static void UnloadAll()
        {
            foreach (var s in scenes.ToArray()) Unload(s);
            foreach (var root in ddol.roots.ToArray()) Engine.DestroyNow(root);
            requests.Clear();
        }
    }
}
