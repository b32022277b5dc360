using BepInEx.Configuration;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WeaponUpgradeStation.Tests;

/// <summary>Loads the plug-in once per run as the example does, and drives the stand-in engine.</summary>
internal static class Host
{
    internal static readonly List<string> Log = new();
    internal static readonly string ConfigFolder = Directory.CreateTempSubdirectory("wus-tests").FullName;
    internal static readonly Plugin Plugin = Load();

    private static Plugin Load()
    {
        BepInEx.Paths.ConfigPath = ConfigFolder;
        BepInEx.Logging.Logger.LogWritten += line => { lock (Log) Log.Add(line); };
        // The loader has the game's and REPOLib's assemblies loaded before any plug-in starts.
        _ = typeof(RunManager).Assembly;
        _ = typeof(REPOLib.Modules.NetworkPrefabs).Assembly;
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<Plugin>();
    }

    internal static ConfigFile Config => Plugin.Config;

    /// <summary>The game's run, started once, after the plug-in was loaded.</summary>
    internal static RunManager Run()
    {
        _ = Plugin;
        return RunManager.instance != null ? RunManager.instance : new GameObject("Run").AddComponent<RunManager>();
    }

    /// <summary>Sets a bound entry for the length of a test; disposing restores its value.</summary>
    internal static IDisposable Set<T>(string section, string key, T value)
    {
        var entry = Config.Bind(section, key, value, "");
        var previous = entry.Value;
        entry.Value = value;
        return new Restore(() => entry.Value = previous);
    }

    internal static void Frames(float seconds, float step = 0.05f)
    {
        for (var elapsed = 0f; elapsed < seconds - 0.0001f; elapsed += step) Engine.Step(step);
    }

    internal static bool Logged(string text)
    {
        lock (Log) return Log.Exists(line => line.Contains(text));
    }

    internal static int CountLogged(string text)
    {
        lock (Log) return Log.FindAll(line => line.Contains(text)).Count;
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
