// Stand-in for Unity's frame state and immediate-mode GUI: Application.persistentDataPath, Time (advanced by Engine.Step), Input (keys pressed by the host), Cursor, Screen, GUI (texts recorded), Event, Debug (to the console).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine;

public class Time
{
    internal static double s_time;
    internal static float s_delta;
    internal static int frameCount;

    public static float time => (float)s_time;
    public static float deltaTime => s_delta;
    // Nothing scales time here, so unscaled and real time are game time.
    public static float unscaledTime => (float)s_time;
    public static float realtimeSinceStartup => (float)s_time;

    internal static void Advance(float dt)
    {
        frameCount++;
        s_delta = dt;
        s_time += dt;
    }
}

public class Application
{
    // The stand-in keeps persistent data next to the host's binaries.
    public static string persistentDataPath => Path.Combine(AppContext.BaseDirectory, "PersistentData");
}

public enum KeyCode { F6 = 287, F7, F8, F9 }

public class Input
{
    static readonly HashSet<KeyCode> s_pending = new(), s_down = new();
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

    // Host API: the key reads as pressed (GetKeyDown) during the next Engine.Step only.
    public static void PressKey(KeyCode key) => s_pending.Add(key);

    internal static void BeginFrame() { s_down.Clear(); s_down.UnionWith(s_pending); s_pending.Clear(); }
    internal static void EndFrame() => s_down.Clear();
}

public class Cursor
{
    public static bool visible { get; set; }
}

public sealed class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public enum EventType { Repaint = 7, Layout = 8 }

public class Event
{
    public EventType type { get; set; }
    public static Event current { get; set; }
}

public class GUI
{
    internal static readonly List<string> s_drawn = new();

    // Host API: the texts passed to GUI.Box during the last Engine.Step's Repaint pass.
    public static IReadOnlyList<string> Drawn => s_drawn;

    public static void Box(Rect position, string text)
    {
        if (Event.current == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
        if (Event.current.type == EventType.Repaint) s_drawn.Add(text);
    }
}

public class Debug
{
    public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
}
