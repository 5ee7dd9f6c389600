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
        public bool isLoaded => Data != null && Data.Loaded;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects()
        {
            int me = id;
            return EngineLoop.GameObjects.Where(g => g.transform.parent == null && g.sceneHandle == me).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
        public bool Equals(Scene other) => id == other.id;
        public override bool Equals(object obj) => obj is Scene s && s.id == id;
        public override int GetHashCode() => id;
    }

    public static class SceneManager
    {
        internal sealed class Info { public string Name; public bool Loaded = true; }
        internal const int DontDestroyScene = -1000;
        private static readonly Dictionary<int, Info> scenes = new Dictionary<int, Info>();
        private static readonly List<(string name, AsyncOperation op)> pending = new List<(string, AsyncOperation)>();
        private static int nextHandle, active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() => ResetScenes();

        internal static Info Lookup(int id) => scenes.TryGetValue(id, out Info i) ? i : null;
        internal static Scene SceneByHandle(int id) => new Scene(id);
        internal static void ResetScenes()
        {
            scenes.Clear(); pending.Clear();
            scenes[DontDestroyScene] = new Info { Name = "DontDestroyOnLoad" };
            nextHandle = 0;
            active = Create("");
        }
        private static int Create(string name)
        {
            scenes[++nextHandle] = new Info { Name = name };
            return nextHandle;
        }

        public static Scene GetActiveScene() => new Scene(active);
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            if (!scene.isLoaded) throw new ArgumentException("Scene is not loaded");
            go.sceneHandle = (int)scene.handle;
        }

        /// <summary>Single mode: at the next frame the other scenes unload, the new one becomes active, then sceneLoaded fires.</summary>
        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName);
        /// <summary>
        /// Any name is accepted and makes a new empty scene, while Unity loads only scenes in the
        /// build and logs an error otherwise.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            AsyncOperation op = new AsyncOperation();
            pending.Add((sceneName, op));
            return op;
        }

        internal static void ProcessPending()
        {
            foreach (var load in pending.ToList())
            {
                pending.Remove(load);
                foreach (int other in scenes.Keys.Where(k => k != DontDestroyScene && scenes[k].Loaded).ToList())
                {
                    foreach (GameObject go in new Scene(other).GetRootGameObjects()) Object.DestroyImmediate(go);
                    scenes[other].Loaded = false;
                }
                active = Create(load.name);
                EngineLoop.levelLoadTime = Time.time;
                // As in Unity, a handler's exception is logged and the other handlers still run.
                foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
                {
                    try { handler(new Scene(active), LoadSceneMode.Single); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                load.op.Complete();
            }
        }
    }
}
