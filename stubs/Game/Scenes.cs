// Stand-in for UnityEngine.SceneManagement (not Unity): scenes as lists of root objects; unloading destroys them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    internal class SceneData
    {
        internal string name;
        internal bool loaded = true;
        internal List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal SceneData data;
        public string name => data?.name;
        public int rootCount => GetRootGameObjects().Length;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.Where(g => g).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        // The loaded scenes in load order; objects kept by DontDestroyOnLoad live in Persistent, which is not listed.
        static readonly List<SceneData> scenes = new List<SceneData>();
        static Scene active;
        internal static readonly Scene Persistent = new Scene { data = new SceneData { name = "DontDestroyOnLoad" } };
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => scenes.Count;
        public static Scene GetSceneAt(int i) => new Scene { data = scenes[i] };
        public static Scene GetActiveScene() => active;

        public static Scene CreateScene(string name)
        {
            var s = new Scene { data = new SceneData { name = name } };
            scenes.Add(s.data);
            if (!active.isLoaded) SetActiveScene(s);
            return s;
        }

        public static bool SetActiveScene(Scene s)
        {
            if (!s.isLoaded) return false;
            Scene old = active;
            active = s;
            if (old != s) activeSceneChanged?.Invoke(old, s);
            return true;
        }

        public static AsyncOperation UnloadSceneAsync(Scene s)
        {
            if (!s.isLoaded) return null;
            // Roots are destroyed at once and the scene leaves the list before this returns, while
            // Unity unloads over later frames.
            foreach (GameObject g in s.data.roots.ToArray()) g.DestroyNow();
            s.data.loaded = false;
            scenes.Remove(s.data);
            if (active == s && scenes.Count > 0) SetActiveScene(new Scene { data = scenes[scenes.Count - 1] });
            return new AsyncOperation();
        }
    }
}
