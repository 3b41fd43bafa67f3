// Stand-in for UnityEngine.SceneManagement and UnityEngine.Events (with the editor's UnityEventTools), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        private int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name { get => SceneManager.Info(m_Handle)?.name; set { var i = SceneManager.Info(m_Handle); if (i != null) i.name = value; } }
        public bool IsValid() => SceneManager.Info(m_Handle) != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return GameObject.live.Where(g => g && g.transform.parentField == null && g.sceneHandle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    // Scenes are names with handles; CreateScene/LoadScene make one and fire sceneLoaded, nothing loads content.
    public static class SceneManager
    {
        internal sealed class SceneInfo { public string name; }
        private static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo> { [1] = new SceneInfo { name = "" } };
        private static int activeHandle = 1, nextHandle = 2;

        internal static SceneInfo Info(int handle) => scenes.TryGetValue(handle, out SceneInfo i) ? i : null;
        internal static int ActiveHandle => activeHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid()) return false;
            activeHandle = scene.handle;
            return true;
        }
        public static Scene CreateScene(string sceneName)
        {
            int h = nextHandle++;
            scenes[h] = new SceneInfo { name = sceneName };
            return new Scene(h);
        }
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Runs at once in this stub: it makes the new scene, destroys only the roots of the active
        /// scene and fires sceneLoaded before returning, with no content and no check of the name.
        /// Unity finishes the load in the next frame, and Single mode closes every loaded scene.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene old = GetActiveScene();
            Scene s = CreateScene(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in old.GetRootGameObjects()) Object.Destroy(go);
                scenes.Remove(old.handle);
                activeHandle = s.handle;
            }
            sceneLoaded?.Invoke(s, mode);
        }
        /// <summary>
        /// This stub detaches a child from its parent and moves it. Unity moves only root
        /// GameObjects and throws for a child.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("The GameObject is null.");
            if (!scene.IsValid()) throw new ArgumentException("The scene is invalid.");
            go.transform.SetParent(null, true);
            go.sceneHandle = scene.handle;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    // Persistent calls (the ones a scene or prefab is saved with) run before the runtime listeners.
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> listeners = new List<Delegate>();
        [NonSerialized] internal List<Delegate> persistentCalls = new List<Delegate>();
        internal void Add(Delegate d) { if (d != null) listeners.Add(d); }
        internal void Remove(Delegate d) { int i = listeners.LastIndexOf(d); if (i >= 0) listeners.RemoveAt(i); }
        public void RemoveAllListeners() => listeners.Clear();
        public int GetPersistentEventCount() => persistentCalls.Count;
        public Object GetPersistentTarget(int index) => persistentCalls[index].Target as Object;
        public string GetPersistentMethodName(int index) => persistentCalls[index].Method.Name;
        internal Delegate[] Snapshot() => persistentCalls.Concat(listeners).ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Snapshot()) a(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> a in Snapshot()) a(arg0, arg1); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> a in Snapshot()) a(arg0, arg1, arg2); }
    }
}

namespace UnityEditor.Events
{
    // How a persistent call gets into an event: the editor's tool, as a scene is authored.
    public static class UnityEventTools
    {
        /// <summary>
        /// Any non-null delegate is accepted in this stub. Unity throws an ArgumentException when
        /// the target is null or not a UnityEngine.Object.
        /// </summary>
        public static void AddPersistentListener(UnityEngine.Events.UnityEvent unityEvent, UnityEngine.Events.UnityAction call)
        {
            if (call != null) unityEvent.persistentCalls.Add(call);
        }
    }
}
