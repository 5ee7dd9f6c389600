// Stand-in for Unity's SceneManagement: scenes by name, the active scene, LoadScene at the next frame and sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct SceneHandle : IEquatable<SceneHandle>
    {
        private readonly int value;
        private SceneHandle(int value) { this.value = value; }
        public static implicit operator int(SceneHandle h) => h.value;
        public static explicit operator SceneHandle(int value) => new SceneHandle(value);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.value == b.value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.value != b.value;
        public bool Equals(SceneHandle other) => value == other.value;
        public override bool Equals(object obj) => obj is SceneHandle h && h.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int id;
        internal Scene(int id) { this.id = id; }
        private SceneManager.Info Data => SceneManager.Lookup(id);
        public SceneHandle handle => (SceneHandle)id;
        public string name => Data?.Name;
        public string path => Data == null ? null : "Assets/Scenes/" + Data.Name + ".unity";
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data != null && Data.Loaded;
        public bool IsValid() => Data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int me = id;
            return EngineLoop.GameObjects.Where(g => g.transform.parent == null && g.sceneHandle == me).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
        public bool Equals(Scene other) => id == other.id;
        public override bool Equals(object obj) => obj is Scene s && s.id == id;
        public override int GetHashCode() => id;
    }

    public static class SceneManager
    {
        internal sealed class Info { public string Name; public int BuildIndex = -1; public bool Loaded; }
        internal const int DontDestroyScene = -1000;
        private static readonly Dictionary<int, Info> scenes = new Dictionary<int, Info>();
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        private static int nextHandle, active;

        /// <summary>Stand-in only: scene names in build order (buildIndex and LoadScene(int) read it).</summary>
        public static readonly List<string> BuildScenes = new List<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() => ResetScenes();

        internal static Info Lookup(int id) => scenes.TryGetValue(id, out Info i) ? i : null;
        internal static Scene SceneByHandle(int id) => new Scene(id);
        internal static void ResetScenes()
        {
            scenes.Clear(); pending.Clear();
            scenes[DontDestroyScene] = new Info { Name = "DontDestroyOnLoad", Loaded = true };
            nextHandle = 0;
            active = Create("", 0);
        }
        private static int Create(string name, int buildIndex)
        {
            int h = ++nextHandle;
            scenes[h] = new Info { Name = name, BuildIndex = buildIndex, Loaded = true };
            return h;
        }

        public static int sceneCount => scenes.Count(s => s.Key != DontDestroyScene && s.Value.Loaded);
        public static int sceneCountInBuildSettings => BuildScenes.Count;
        public static Scene GetActiveScene() => new Scene(active);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Scene old = GetActiveScene();
            active = (int)scene.handle;
            if (old != scene) Raise(activeSceneChanged, old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(scenes.Where(s => s.Key != DontDestroyScene && s.Value.Loaded).Select(s => s.Key).ElementAt(index));
        public static Scene GetSceneByName(string name) => new Scene(scenes.Where(s => s.Key != DontDestroyScene && s.Value.Loaded && s.Value.Name == name).Select(s => s.Key).FirstOrDefault());
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(scenes.Where(s => s.Key != DontDestroyScene && s.Value.Loaded && s.Value.BuildIndex == buildIndex).Select(s => s.Key).FirstOrDefault());
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            if (!scene.isLoaded) throw new ArgumentException("Scene is not loaded");
            go.sceneHandle = (int)scene.handle;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(BuildScenes[sceneBuildIndex], LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => pending.Add((sceneName, mode, new AsyncOperation()));
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(BuildScenes[sceneBuildIndex], LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            pending.Add((sceneName, mode, op));
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            AsyncOperation op = new AsyncOperation();
            Unload((int)scene.handle);
            op.Complete();
            return op;
        }

        private static void Unload(int handle)
        {
            Info info = Lookup(handle);
            if (info == null || !info.Loaded || handle == DontDestroyScene) return;
            foreach (GameObject go in new Scene(handle).GetRootGameObjects()) Object.DestroyImmediate(go);
            info.Loaded = false;
            Raise(sceneUnloaded, new Scene(handle));
        }

        // As in Unity, a handler's exception is logged and the other handlers still run.
        private static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList())
            {
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        internal static void ProcessPending()
        {
            foreach (var load in pending.ToList())
            {
                pending.Remove(load);
                if (load.op.allowSceneActivation == false) { pending.Add(load); continue; }
                Scene old = GetActiveScene();
                int h = Create(load.name, BuildScenes.IndexOf(load.name));
                if (load.mode == LoadSceneMode.Single)
                {
                    foreach (int other in scenes.Keys.Where(k => k != h && k != DontDestroyScene).ToList()) Unload(other);
                    active = h;
                    EngineLoop.levelLoadTime = Time.time;
                    Raise(activeSceneChanged, old, new Scene(h));
                }
                Raise(sceneLoaded, new Scene(h), load.mode);
                load.op.Complete();
            }
        }
    }
}
