// Stand-in for Unity's scene management: scene handles, the active scene, LoadScene (destroys the previous scene's objects at once) and the DontDestroyOnLoad scene.
using System;

namespace UnityEngine.SceneManagement;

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
    internal Scene(int handle, string name) { this.handle = (SceneHandle)handle; this.name = name; }
    public SceneHandle handle { get; }
    public string name { get; }
    public bool IsValid() => (int)handle != 0;
    public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
    public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    public bool Equals(Scene other) => handle == other.handle;
    public override bool Equals(object other) => other is Scene s && Equals(s);
    public override int GetHashCode() => handle.GetHashCode();
}

public class SceneManager
{
    static int s_nextHandle;
    static Scene s_active = new(++s_nextHandle, "Init");
    static Scene s_dontDestroy;

    public static Scene GetActiveScene() => s_active;

    /// <summary>
    /// Any name becomes the new active scene here. Unity logs an error and loads nothing for a
    /// scene name that is not in the build settings.
    /// </summary>
    public static void LoadScene(string sceneName)
    {
        Engine.DestroyScene(s_active);
        s_active = new Scene(++s_nextHandle, sceneName);
    }

    internal static void MoveToDontDestroyOnLoad(GameObject root)
    {
        if (!s_dontDestroy.IsValid()) s_dontDestroy = new Scene(++s_nextHandle, "DontDestroyOnLoad");
        root.transform.SetScene(s_dontDestroy);
    }
}
