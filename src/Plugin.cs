/*
 * Entry point for the BepInEx plugin. Awake reads a master switch and, only when it is on, builds
 * the shared settings and upgrade engine, applies attribute-based Harmony patches, and then wires
 * each subsystem. Options that can change while the game runs are handed over as lambdas, so each
 * one reads its config value at call time instead of keeping the startup value. OnDestroy clears
 * enemy drop state and removes every patch made under this plugin's Harmony id.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using WeaponUpgradeStation.Integration;
using WeaponUpgradeStation.Upgrades;

namespace WeaponUpgradeStation;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.example.weaponupgradestation";
    public const string PluginName = "Weapon Upgrade Station";
    public const string PluginVersion = "0.3.18";

    /// <summary>
    /// These static accessors are set only when the plugin is enabled. If the master switch is off,
    /// they stay null.
    /// </summary>
    internal static Plugin Instance { get; private set; }
    internal static Harmony HarmonyInstance { get; private set; }
    internal static UpgradeSettings Settings { get; private set; }
    internal static UpgradeEngine Engine { get; private set; }

    private void Awake()
    {
        // The value is read once here, so changing it has no effect until the next start.
        var enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            "Enable Weapon Upgrade Station. Restart the game after changing this setting.").Value;

        if (!enabled)
        {
            Logger.LogInfo($"{PluginName} {PluginVersion} is disabled by configuration.");
            return;
        }

        // Instance is assigned after the enabled check, so a disabled plugin never publishes
        // itself.
        Instance = this;

        Settings = new UpgradeSettings(Config);
        // The engine keeps this settings object and reads config through it on every call. Later
        // config edits therefore take effect without rebuilding either one.
        Engine = new UpgradeEngine(Settings);
        HarmonyInstance = new Harmony(PluginGuid);
        // PatchAll applies the [HarmonyPatch] classes in this assembly before the manual Install
        // calls below add their own patches to the same Harmony instance.
        HarmonyInstance.PatchAll();
        var multiplayerEnabled = Config.Bind(
            "Multiplayer",
            "Enable",
            false,
            "Enable experimental multiplayer in rooms where every player enables the same protocol and has REPOLib.");
        // The lambda reads multiplayerEnabled.Value on each call, so toggling the entry takes
        // effect while the game runs.
        gameObject.AddComponent<MultiplayerSession>()
            .Initialize(HarmonyInstance, Logger, () => multiplayerEnabled.Value);

        var logEnemyRolls = Config.Bind(
            "Enemy Drops", "LogRolls", false,
            "Log each confirmed enemy drop roll. Diagnostic only.");
        EnemyDropPatch.Install(
            HarmonyInstance, Engine, Logger, () => logEnemyRolls.Value);

        var spawnTestSlot = Config.Bind(
            "Station", "SpawnTestSlotMaterial", false,
            "Place two red damage materials and two white slot materials beside the station for single-player testing.");
        var spawnTestSword = Config.Bind(
            "Station", "SpawnTestSword", false,
            "Grant a sword to the single-player run for testing if the team does not already own one.");
		var spawnTestHandgun = Config.Bind(
            "Station", "SpawnTestHandgun", false,
            "Grant a handgun to the single-player run for testing if the team does not already own one.");
        var testBatteryMaterials = Config.Bind(
            "Station", "TestBatteryMaterials", false,
            "Use battery materials instead of damage materials in the test supplies.");
        var testElementMaterials = Config.Bind(
            "Station", "TestElementMaterials", false,
            "Use electric, fire and life-steal materials in the test supplies. Takes precedence over battery materials.");
        // Placement settings are configured from the config file before the station's patches are
        // installed.
        TruckUpgradeStation.ConfigurePlacement(Config);
        TruckUpgradeStation.Install(
            HarmonyInstance, Logger, () => spawnTestSlot.Value,
            () => testBatteryMaterials.Value, () => testElementMaterials.Value);
        TestWeaponOwnership.Install(
            HarmonyInstance, Logger, () => spawnTestHandgun.Value,
            () => spawnTestSword.Value);

        var logDamage = Config.Bind(
            "Effect.Damage", "LogHits", false,
            "Log enemy hit damage before resistance when an attack bonus is applied.");
        WeaponDamagePatch.Install(HarmonyInstance, Logger, () => logDamage.Value);
        // One LogElements entry controls logging for both the element effects and life steal.
        var logElements = Config.Bind(
            "Weapon Effects", "LogElements", false,
            "Log applied stuns and damage from each burn tick.");
        WeaponElementEffects.Initialize(Logger, () => logElements.Value);
        WeaponLifeSteal.Initialize(Logger, () => logElements.Value);
        var logBattery = Config.Bind(
            "Effect.BatteryConsumptionImmunity", "LogRolls", false,
            "Log weapon battery consumption rolls and their results.");
        WeaponBatteryPatch.Install(HarmonyInstance, Logger, () => logBattery.Value);
        RunUpgradeInventory.Install(HarmonyInstance, Logger);
        SlotMaterialShopDisplay.Install(HarmonyInstance, Logger);

        var showWeaponUpgrades = Config.Bind(
            "Weapon Display", "ShowUpgrades", true,
            "Show the slots and levels on an upgraded weapon when aimed at or held.");
        gameObject.AddComponent<WeaponUpgradeDisplay>()
            .Initialize(Logger, () => showWeaponUpgrades.Value);

        Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Core upgrade rules are initialized.");
        Logger.LogInfo("Multiplayer is experimental and requires enabling it on every peer with REPOLib installed.");
    }

    /// <summary>
    /// HarmonyInstance is null when the plugin was disabled in Awake, and the null-conditional call
    /// skips unpatching in that case.
    /// </summary>
    private void OnDestroy()
    {
        EnemyDropPatch.Clear();
        HarmonyInstance?.UnpatchSelf();
    }
}
