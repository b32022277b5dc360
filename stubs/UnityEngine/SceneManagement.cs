// Stand-in for Unity's scene management: scene handles, the active scene, LoadScene (destroys the previous scene's objects at once) and the DontDestroyOnLoad scene.
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public readonly struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int m_Value;
        SceneHandle(int value) => m_Value = value;
        public static explicit operator int(SceneHandle handle) => handle.m_Value;
        public static explicit operator SceneHandle(int value) => new(value);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_Value == b.m_Value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_Value != b.m_Value;
        public bool Equals(SceneHandle other) => m_Value == other.m_Value;
        public override bool Equals(object other) => other is SceneHandle h && Equals(h);
        public override int GetHashCode() => m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly string m_Name;
        internal Scene(int handle, string name) { this.handle = (SceneHandle)handle; m_Name = name; }
        public SceneHandle handle { get; }
        public string name => m_Name;
        public bool IsValid() => (int)handle != 0;
        public bool isLoaded => this == SceneManager.GetActiveScene() || this == SceneManager.s_dontDestroy;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle.GetHashCode();
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public class SceneManager
    {
        static int s_nextHandle;
        static Scene s_active = new(++s_nextHandle, "Init");
        internal static Scene s_dontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => s_active;

        public static void LoadScene(string sceneName)
        {
            var previous = s_active;
            Engine.DestroyScene(previous);
            s_active = new Scene(++s_nextHandle, sceneName);
            activeSceneChanged?.Invoke(previous, s_active);
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (!s_dontDestroy.IsValid()) s_dontDestroy = new Scene(++s_nextHandle, "DontDestroyOnLoad");
            root.transform.SetScene(s_dontDestroy);
        }
    }
}
