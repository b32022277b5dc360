/*
 * Checks that loading the plugin hooks the expected game methods under its own Harmony ID and
 * writes the expected setting keys. It also checks that a second plugin, disabled by its own
 * config file, adds no patches or components. OwnPatches collects every patched method whose patch
 * info lists Plugin.PluginGuid as an owner, keyed by type and method name. FileKeys reads the
 * written config back as section-qualified keys. Both tests read Host.Plugin before counting
 * anything.
 */
using HarmonyLib;
using UnityEngine;
using WeaponUpgradeStation.Upgrades;
using Xunit;

namespace WeaponUpgradeStation.Tests;

public class LoadTests
{
    /// <summary>
    /// Every game method, written as declaring type name dot method name, that must carry a patch
    /// owned by the plugin. The load test checks that the patched set contains all of these, so
    /// patching further methods still passes.
    /// </summary>
    private static readonly string[] Hooks =
    [
        "EnemyHealth.DeathImpulseRPC", "RunManager.RestartScene", "TruckSafetySpawnPoint.Awake", "ChargingStation.Start",
        "ItemManager.ItemsInitialize", "StatsManager.ItemFetchName", "HurtCollider.EnemyHurt", "ItemGunBullet.ActivateAll",
        "ItemGun.ShootBulletRPC", "ItemGun.ShootRPC", "ItemGun.StateShooting", "BatteryVisualLogic.Update",
        "ItemBattery.ChargeBattery", "ItemMelee.SwingHitRPC", "ItemMelee.EnemyOrPVPSwingHitRPC",
        "ExtractionPoint.DestroyAllPhysObjectsInHaulList", "ExtractionPoint.DestroyAllPhysObjectsInShoppingList",
        "ExtractionPoint.ShopHasItems", "ExtractionPoint.ShopSetup", "ShopManager.ShopCheck", "PunManager.UpdateShoppingListRPC",
        "PunManager.SetItemNameLOGIC", "RunManager.ResetProgress", "StatsManager.SaveGame", "StatsManager.LoadGame",
        "StatsManager.SaveFileCreate", "PhysGrabber.ShowValue", "ShopKeeper.ItemDiscountTargetValid", "ShopKeeper.ItemDiscountApply",
    ];

    /// <summary>
    /// Keys drop the namespace and parameters, so two patched overloads of one name would be a
    /// duplicate key and make ToDictionary throw. The Patches value still holds the patches of
    /// other owners on the same method.
    /// </summary>
    private static Dictionary<string, Patches> OwnPatches() => Harmony.GetAllPatchedMethods()
        .Select(method => (Name: method.DeclaringType.Name + "." + method.Name, Info: Harmony.GetPatchInfo(method)))
        .Where(x => x.Info.Owners.Contains(Plugin.PluginGuid)).ToDictionary(x => x.Name, x => x.Info);

    /// <summary>
    /// Blank lines and lines starting with '#' are skipped. A line starting with '[' sets the
    /// current section, and any other line adds the text before its first " = ". For example
    /// "[Enemy Drops]" followed by "Level1Chance = 0.1" gives "Enemy Drops.Level1Chance". A key
    /// line before any header gets a leading dot, because the section starts empty.
    /// </summary>
    private static HashSet<string> FileKeys(string path)
    {
        var keys = new HashSet<string>();
        var section = "";
        foreach (var line in File.ReadAllLines(path).Where(l => l.Length > 0 && l[0] != '#'))
            if (line[0] == '[') section = line.Trim('[', ']');
            else keys.Add(section + "." + line.Split(" = ")[0]);
        return keys;
    }

    [Fact]
    public void LoadPatchesHooksAndWritesEverySetting()
    {
        // The property is read only for its side effect, before any patch or config state is
        // looked at.
        _ = Host.Plugin;
        var patches = OwnPatches();
        Assert.Superset(Hooks.ToHashSet(), patches.Keys.ToHashSet());
        // The shotgun hook is the prefix on ShootRPC; the battery hook there is a transpiler.
        Assert.Contains(patches["ItemGun.ShootRPC"].Prefixes, p => p.owner == Plugin.PluginGuid);

        // This array is indexed by the integer value of each UpgradeType, so its order follows the
        // enum: Damage pairs with FlatDamagePerLevel and BatteryConsumptionImmunity with
        // SkipChancePerLevel, as the settings tests also use. A type past the sixth value would
        // throw here.
        string[] amounts = ["FlatDamagePerLevel", "BarsPerLevel", "SkipChancePerLevel", "StunSecondsPerLevel", "DamagePerSecondPerLevel", "HealthPerLevel"];
        // These are the fixed keys that belong to no upgrade type. The loop below adds, for each
        // type, its drop weight and four Effect keys.
        var expected = new HashSet<string>
        {
            "General.Enabled", "Multiplayer.Enable", "Enemy Drops.LogRolls", "Station.SpawnTestSlotMaterial", "Station.SpawnTestSword",
            "Station.SpawnTestHandgun", "Station.TestBatteryMaterials", "Station.TestElementMaterials", "Station Placement.ChargerOffset",
            "Effect.Damage.LogHits", "Weapon Effects.LogElements", "Effect.BatteryConsumptionImmunity.LogRolls", "Weapon Display.ShowUpgrades",
            "Shop.SlotPrice", "Station.MaximumSlots", "Enemy Drops.Level1Chance", "Enemy Drops.Level2Chance", "Enemy Drops.Level3Chance",
            "Effect.Fire.BurnDurationSeconds", "Effect.Fire.MaximumDurationSeconds", "Effect.Electric.ReapplyDelaySeconds",
            "Effect.Electric.RangedProcChance", "Effect.Electric.MeleeProcChance", "Effect.LifeSteal.CooldownSeconds",
        };
        foreach (var type in UpgradeDefinition.Types)
        {
            expected.Add($"Drop Weights.{type}");
            // For Damage this adds Effect.Damage.Enabled, .MaximumLevel, .MaximumAmount and
            // .FlatDamagePerLevel.
            foreach (var key in new[] { "Enabled", "MaximumLevel", "MaximumAmount", amounts[(int)type] }) expected.Add($"Effect.{type}.{key}");
        }
        // The written file must hold at least these keys; extra keys still pass.
        Assert.Superset(expected, FileKeys(Host.Config.ConfigFilePath));
    }

    [Fact]
    public void DisabledPluginPatchesAndAddsNothing()
    {
        _ = Host.Plugin;
        // The fresh folder holds only "Enabled = false" under [General], so the new Plugin
        // component reads a config that turns it off.
        var folder = Directory.CreateTempSubdirectory("wus-disabled").FullName;
        File.WriteAllText(Path.Combine(folder, Plugin.PluginGuid + ".cfg"), "[General]\nEnabled = false\n");
        // Counts every patch kind on the methods the plugin owns patches on, whoever owns each
        // patch, so a patch of any kind added by the second component changes the sum.
        int CountPatches() => OwnPatches().Values.Sum(p => p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count);
        var before = CountPatches();
        // This is the baseline; exactly one more such line must appear after the component is
        // added.
        var logged = Host.CountLogged("is disabled by configuration.");
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        // The config path is switched only around AddComponent and restored in finally, so later
        // tests read Host.ConfigFolder again even if adding the component throws.
        BepInEx.Paths.ConfigPath = folder;
        try
        {
            manager.AddComponent<Plugin>();
        }
        finally
        {
            BepInEx.Paths.ConfigPath = Host.ConfigFolder;
        }
        Assert.Equal(logged + 1, Host.CountLogged("is disabled by configuration."));
        Assert.Equal(before, CountPatches());
        // The Transform is the only other component allowed, so the disabled plugin attached
        // nothing besides itself.
        Assert.Single(manager.GetComponents<Component>(), c => c is not Transform);
        // The instance loaded first stays in Plugin.Instance; the disabled one does not replace
        // it.
        Assert.Same(Host.Plugin, Plugin.Instance);
    }
}
