// The start: does the host's part and no more. It loads the plug-in the way BepInEx does, lets the
// game stand-in start a run and load a truck level, runs a couple of seconds of frames and prints
// the plug-in's log. An optional argument names the config folder; else a fresh one is made.
using BepInEx;
using UnityEngine;
using WeaponUpgradeStation;

Paths.ConfigPath = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("wus-config").FullName;
Console.WriteLine("Config folder: " + Paths.ConfigPath);
BepInEx.Logging.Logger.LogWritten += Console.WriteLine;
// The loader has the game's and REPOLib's assemblies loaded before it starts a plug-in, on its own
// manager object that survives scene loads.
_ = typeof(RunManager).Assembly;
_ = typeof(REPOLib.Modules.NetworkPrefabs).Assembly;
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

var run = new GameObject("Run").AddComponent<RunManager>();
run.ChangeLevel(RunManager.LevelType.Level);
for (var frame = 0; frame < 120; frame++) Engine.Step(1f / 60f);
