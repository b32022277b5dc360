// Stand-in for Unity's frame state and immediate-mode GUI: Application.persistentDataPath, Time (advanced by Engine.Step), Input (keys pressed by the host), Cursor, Screen, GUI (texts recorded), Event, Debug (to the console).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine;

public class Time
{
    internal static double s_time, s_unscaled, s_real;
    internal static float s_delta, s_unscaledDelta;

    public static float time => (float)s_time;
    public static double timeAsDouble => s_time;
    public static float deltaTime => s_delta;
    public static float unscaledTime => (float)s_unscaled;
    public static float unscaledDeltaTime => s_unscaledDelta;
    public static float realtimeSinceStartup => (float)s_real;
    public static double realtimeSinceStartupAsDouble => s_real;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }

    internal static void Advance(float dt)
    {
        frameCount++;
        s_unscaledDelta = dt;
        s_delta = dt * timeScale;
        s_time += s_delta;
        s_unscaled += dt;
        s_real += dt;
    }
}

public class Application
{
    // The stand-in keeps persistent data next to the host's binaries.
    public static string persistentDataPath => Path.Combine(AppContext.BaseDirectory, "PersistentData");
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
}

public class Input
{
    static readonly HashSet<KeyCode> s_pending = new(), s_down = new();
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    public static bool GetKey(KeyCode key) => s_down.Contains(key);

    // Host API: the key reads as pressed (GetKeyDown and GetKey) during the next Engine.Step only.
    public static void PressKey(KeyCode key) => s_pending.Add(key);

    internal static void BeginFrame() { s_down.Clear(); s_down.UnionWith(s_pending); s_pending.Clear(); }
    internal static void EndFrame() => s_down.Clear();
}

public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

public class Cursor
{
    public static bool visible { get; set; }
    public static CursorLockMode lockState { get; set; }
}

public sealed class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public enum EventType
{
    MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
    DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
}

public class Event
{
    public EventType type { get; set; }
    public static Event current { get; set; }
}

public class GUI
{
    internal static readonly List<string> s_drawn = new();

    // Host API: the texts passed to GUI.Box/GUI.Label during the last Engine.Step's Repaint pass.
    public static IReadOnlyList<string> Drawn => s_drawn;

    public static void Box(Rect position, string text) => Record(text);
    public static void Label(Rect position, string text) => Record(text);

    static void Record(string text)
    {
        if (Event.current == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
        if (Event.current.type == EventType.Repaint) s_drawn.Add(text);
    }
}

public class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
}
