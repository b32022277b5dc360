// Stand-in for BepInEx 5's logging: log sources whose lines reach the listeners of Logger.LogWritten, formatted as BepInEx's console writes them.
using System;

namespace BepInEx.Logging;

public enum LogLevel { Error, Warning, Info }

public static class Logger
{
    // Host hook (BepInEx has log listeners): every line written by any source.
    public static event Action<string> LogWritten;

    internal static void Write(LogLevel level, string source, object data) =>
        LogWritten?.Invoke($"[{level,-7}:{source,10}] {data}");
}

public class ManualLogSource
{
    private readonly string sourceName;

    public ManualLogSource(string sourceName) => this.sourceName = sourceName;

    public void LogError(object data) => Logger.Write(LogLevel.Error, sourceName, data);
    public void LogWarning(object data) => Logger.Write(LogLevel.Warning, sourceName, data);
    public void LogInfo(object data) => Logger.Write(LogLevel.Info, sourceName, data);
}
