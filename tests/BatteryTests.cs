/*
 * Checks the two battery upgrades from end to end. A weapon goes through the truck upgrade station
 * with materials and slot cubes, and then its ItemBattery bars, charge, drain and charging are
 * read back. Settings are changed through Host.Set scopes that end with their using blocks, so
 * each asserted number depends on which scopes are still open.
 */
using UnityEngine;
using WeaponUpgradeStation.Integration;
using WeaponUpgradeStation.Upgrades;
using Xunit;

namespace WeaponUpgradeStation.Tests;

public class BatteryTests
{
    private const UpgradeType Capacity = UpgradeType.BatteryCapacity, Immunity = UpgradeType.BatteryConsumptionImmunity;

    /// <summary>
    /// Resets progress so every test starts from the same run state, then lets 0.2 s of frames pass
    /// before anything is spawned.
    /// </summary>
    private static RunManager Level()
    {
        var run = Host.Run();
        run.ResetProgress();
        run.ChangeLevel(RunManager.LevelType.Level);
        Host.Frames(0.2f);
        return run;
    }

    // Lets the weapon go in the station's basin, then each material with a slot cube, and takes the weapon out.
    private static ItemBattery Upgrade(string item, params UpgradeType[] materials)
    {
        var station = UnityEngine.Object.FindFirstObjectByType<TruckUpgradeStation>().transform;
        // Positions are in the station's local space, 0.15 up: the weapon at x = -0.6, each
        // material at 0.1 and its slot cube at 0.6. Each material type passed gets its own pass,
        // so repeating a type repeats the pass.
        var weapon = RunManager.instance.SpawnItem(item, station.TransformPoint(new Vector3(-0.6f, 0.15f, 0f)), station.rotation);
        foreach (var type in materials)
        {
            UpgradeMaterialDrop.SpawnMaterial(type, station.TransformPoint(new Vector3(0.1f, 0.15f, 0f)));
            UpgradeMaterialDrop.SpawnSlotMaterial(station.TransformPoint(new Vector3(0.6f, 0.15f, 0f)));
            Host.Frames(0.5f);
        }
        weapon.transform.position = new Vector3(-3f, 0.5f, 3f);
        return weapon.GetComponent<ItemBattery>();
    }

    [Fact]
    public void CapacityUpgradeAddsBarsAndKeepsCharge()
    {
        Level();
        var handgun = Upgrade("Item Gun Handgun", Capacity, Capacity, Capacity);
        // The handgun's 6 bars become 9. Its full charge now fills 6 of the 9, so batteryLife
        // reads 100 * 6 / 9 = 66.67.
        Assert.Equal(9, handgun.batteryBars);
        Assert.Equal(100f * 6 / 9, handgun.batteryLife, 0.01f);
        Host.Frames(0.1f);
        Assert.Equal(9, handgun.GetComponentInChildren<BatteryVisualLogic>().batteryBars);
        Assert.Equal(11, Upgrade("Item Melee Sword", Capacity, Capacity, Capacity).batteryBars);
        // At 100 bars per level, one level still gives the shotgun only 64, so the count is held
        // at that ceiling.
        using (Host.Set("Effect.BatteryCapacity", "BarsPerLevel", 100f))
            Assert.Equal(64, Upgrade("Item Gun Shotgun", Capacity).batteryBars);
    }

    [Fact]
    public void RaisedBatteryDrainsAndChargesAtBarSize()
    {
        Level();
        // At 6 bars per level, one level doubles the handgun to 12 bars, and the old full charge
        // becomes 6 of 12, or 50.
        using var bars = Host.Set("Effect.BatteryCapacity", "BarsPerLevel", 6f);
        var battery = Upgrade("Item Gun Handgun", Capacity);
        Assert.Equal(12, battery.batteryBars);
        Assert.Equal(50f, battery.batteryLife, 0.01f);
        battery.GetComponent<ItemGun>().Shoot();
        // A shot costs one bar of the new size: 100 / 12 = 8.33, which leaves 41.67.
        Assert.Equal(50f - 100f / 12, battery.batteryLife, 0.01f);
        battery.transform.position = RunManager.instance.charger.transform.position + Vector3.up * 0.5f;
        Host.Frames(1f);
        // One second on the charger adds only half of chargeRate, because a bar is now half the
        // size it was at 6 bars.
        Assert.Equal(50f - 100f / 12 + RunManager.instance.charger.chargeRate / 2, battery.batteryLife, 0.05f);
    }

    [Fact]
    public void ImmunitySkipsWeaponUseButNeverShopBarRemoval()
    {
        var run = Level();
        // At chance 1 per level, every use of a level-1 immunity weapon is free. This scope stays
        // open to the end of the test.
        using var chance = Host.Set("Effect.BatteryConsumptionImmunity", "SkipChancePerLevel", 1f);
        var gun = Upgrade("Item Gun Handgun", Immunity);
        var sword = Upgrade("Item Melee Sword", Immunity);
        sword.transform.position = new Vector3(0f, 1f, 5f);
        run.SpawnEnemy(EnemyParent.Difficulty.Difficulty1, new Vector3(0f, 0f, 6f), health: 1000);
        var melee = sword.GetComponent<ItemMelee>();
        void Use()
        {
            gun.GetComponent<ItemGun>().Shoot();
            melee.Swing();
            melee.EnemyOrPVPSwingHitRPC(true);
        }
        Use();
        Assert.Equal(100f, gun.batteryLife);
        Assert.Equal(100f, sword.batteryLife);
        // For one Use at chance 0, the handgun loses one of its 6 bars (16.67) and the sword loses
        // 30.
        using (Host.Set("Effect.BatteryConsumptionImmunity", "SkipChancePerLevel", 0f)) Use();
        Assert.Equal(100f - 100f / 6, gun.batteryLife, 0.01f);
        Assert.Equal(70f, sword.batteryLife, 0.01f);

        // With the skip chance back at 1, a shop item's hit still loses 20 (70 to 50), and so does
        // the hit in the shop level.
        sword.itemAttributes.shopItem = true;
        melee.SwingHitRPC(true);
        Assert.Equal(50f, sword.batteryLife, 0.01f);
        sword.itemAttributes.shopItem = false;
        UnityEngine.Object.DontDestroyOnLoad(sword.gameObject);
        run.ChangeLevel(RunManager.LevelType.Shop);
        melee.SwingHitRPC(true);
        Assert.Equal(30f, sword.batteryLife, 0.01f);
        // The sword outlives level changes, so it is destroyed here, and a frame is run so Unity
        // carries out the destruction.
        UnityEngine.Object.Destroy(sword.gameObject);
        Host.Frames(0.05f);
    }
}
