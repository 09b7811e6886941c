// Stand-in for Unity's UnityEngine.SceneManagement (engine not rebuilt): engine scenes are not written;
// loading a scene destroys what DontDestroyOnLoad does not keep, makes the named scene the active one, lets
// the start program place that scene's objects (SceneBuilder), and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        private readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => SceneManager.NameOf(handle);
        public bool isLoaded => SceneManager.NameOf(handle) != null;
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return GameObject.All.Where(g => g.transform.parent == null && g.sceneHandle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string> { [1] = "", [DontDestroyOnLoadHandle] = "DontDestroyOnLoad" };
        private static readonly Queue<(string name, LoadSceneMode mode, AsyncOperation op)> Pending = new Queue<(string, LoadSceneMode, AsyncOperation)>();
        private static int nextHandle = 2;
        private static bool initialized;
        internal static int ActiveHandle = 1;

        /// <summary>Set by the start program: places the objects that the named scene holds, as the engine's scene file would.</summary>
        public static Action<string> SceneBuilder;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static string NameOf(int handle) => Names.TryGetValue(handle, out var n) ? n : null;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Pending.Enqueue((sceneName, mode, null));

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            Pending.Enqueue((sceneName, mode, op));
            return op;
        }

        // Run by the player loop at the start of a frame: the load asked for in the last frame takes effect now.
        internal static void LoadPending()
        {
            while (Pending.Count > 0)
            {
                var (name, mode, op) = Pending.Dequeue();
                if (!initialized) RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
                if (mode == LoadSceneMode.Single)
                {
                    GameObject.DestroyTogether(GameObject.All.Where(g => g.transform.parent == null && g.sceneHandle != DontDestroyOnLoadHandle).ToArray());
                    Names.Keys.Where(h => h > 0).ToList().ForEach(h => Names.Remove(h));
                }
                int handle = nextHandle++;
                Names[handle] = name;
                ActiveHandle = handle;
                EngineLoop.LevelLoadTime = Time.time;
                SceneBuilder?.Invoke(name);
                op?.Complete();
                sceneLoaded?.Invoke(new Scene(handle), mode);
                if (!initialized)
                {
                    initialized = true;
                    RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
                }
            }
        }

        // The engine runs each [RuntimeInitializeOnLoadMethod] of the game's scripts once, around the first scene load.
        private static void RunInitializers(RuntimeInitializeLoadType when)
        {
            var engine = typeof(Object).Assembly.GetName().Name;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == engine)))
            foreach (var type in asm.GetTypes())
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attr == null || attr.loadType != when) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }
}
