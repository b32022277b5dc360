// Stand-in for BepInEx 5's logging: log sources whose lines reach the listeners of Logger.LogWritten, formatted as BepInEx's console writes them.
using System;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32
}

public static class Logger
{
    // Host hook (BepInEx has log listeners): every line written by any source.
    public static event Action<string> LogWritten;

    internal static void Write(LogLevel level, string source, object data) =>
        LogWritten?.Invoke($"[{level,-7}:{source,10}] {data}");
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}
