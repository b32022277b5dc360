/*
 * Builds UpgradeSettings and UpgradeEngine from config text written to a fresh temp folder. The
 * tests check how settings round, clamp and migrate, and how the engine rolls drops, applies
 * upgrades to slots and sums amounts. Load creates the ConfigFile with saveOnInit and shares the
 * settings with the engine, so setting a bound entry's Value later is seen by both and written to
 * disk. Rolls replaces Random with a queue of fixed NextDouble results, so each roll in a drop can
 * be chosen.
 */
using BepInEx.Configuration;
using WeaponUpgradeStation.Upgrades;
using Xunit;

namespace WeaponUpgradeStation.Tests;

public class SettingsTests
{
    /// <summary>
    /// Dequeue throws once the queue is empty, so each call must queue at least as many values as
    /// the engine reads. A test that queues one value therefore also shows that no second roll was
    /// taken.
    /// </summary>
    private sealed class Rolls(params double[] rolls) : Random
    {
        private readonly Queue<double> _rolls = new(rolls);
        public override double NextDouble() => _rolls.Dequeue();
    }

    private static (ConfigFile Config, UpgradeSettings Settings, UpgradeEngine Engine) Load(string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("wus-settings").FullName, Plugin.PluginGuid + ".cfg");
        File.WriteAllText(path, text);
        var config = new ConfigFile(path, true);
        var settings = new UpgradeSettings(config);
        return (config, settings, new UpgradeEngine(settings));
    }

    /// <summary>
    /// Each pair becomes its own slot, in order, so repeating a type makes separate slots.
    /// </summary>
    private static WeaponUpgradeState Slots(params (UpgradeType Type, int Level)[] slots)
    {
        var state = new WeaponUpgradeState();
        foreach (var slot in slots) state.AddSlot(slot.Type, slot.Level);
        return state;
    }

    [Fact]
    public void DropWeightsRoundAndOldEntriesMove()
    {
        var (config, settings, _) = Load("[Drop Weights]\nDamage = 7\nBatteryCapacity = 2.345\nBatteryConsumptionImmunity = 1.005\nElectric = 2\n\n" +
            "[Effect.Fire]\nDropWeight = 3\n\n[Effect.Electric]\nDropWeight = 4\n");
        // A Damage weight of 7 comes back as 5, so weights stop at 5.
        Assert.Equal(5, settings.GetDropWeight(UpgradeType.Damage));
        // Weights keep two decimals: 2.345 gives 2.35 and 1.005 gives 1.01.
        Assert.Equal(2.35f, settings.GetDropWeight(UpgradeType.BatteryCapacity));
        Assert.Equal(1.01f, settings.GetDropWeight(UpgradeType.BatteryConsumptionImmunity));
        // Fire had no [Drop Weights] entry, so its old [Effect.Fire] DropWeight of 3 is moved
        // across.
        Assert.Equal(3, settings.GetDropWeight(UpgradeType.Fire));
        // Electric's shared weight was already changed from 1, so its old entry is dropped unread.
        Assert.Equal(2, settings.GetDropWeight(UpgradeType.Electric));
        // The file is rewritten with the rounded and moved values, and no DropWeight key is left
        // in any section.
        var file = File.ReadAllText(config.ConfigFilePath);
        Assert.Contains("Damage = 5\n", file);
        Assert.Contains("BatteryCapacity = 2.35\n", file);
        Assert.Contains("Fire = 3\n", file);
        Assert.DoesNotContain("DropWeight", file);

        // A value set after load goes through the same rounding, in memory and on disk: 1.234
        // gives 1.23.
        config.Bind("Drop Weights", "LifeSteal", 1f).Value = 1.234f;
        Assert.Equal(1.23f, settings.GetDropWeight(UpgradeType.LifeSteal));
        Assert.Contains("LifeSteal = 1.23\n", File.ReadAllText(config.ConfigFilePath));
    }

    [Fact]
    public void DropsFollowLevelChancesAndWeights()
    {
        var (_, settings, engine) = Load("[Enemy Drops]\nLevel1Chance = 1.5\nLevel2Chance = -0.5\nLevel3Chance = 0.5\n\n" +
            "[Drop Weights]\nDamage = 1\nBatteryCapacity = 1\nBatteryConsumptionImmunity = 2\nElectric = 0\nFire = 5\nLifeSteal = 0\n\n" +
            "[Effect.Fire]\nEnabled = false\n");
        // Chances are clamped to 0..1: 1.5 gives 1, -0.5 gives 0, and 0.5 stays. Levels 0, 4 and
        // -1 have no chance setting and give 0.
        Assert.Equal([1, 0, 0.5, 0, 0, 0], new[] { 1, 2, 3, 0, 4, -1 }.Select(settings.GetDropChance));
        // A disabled effect weighs 0 even though its entry says 5.
        Assert.Equal(0, settings.GetDropWeight(UpgradeType.Fire));
        // At level 3's chance of 0.5, a roll of exactly 0.5 does not pass, and the single queued
        // value shows no type roll follows.
        Assert.Null(engine.RollDrop(3, new Rolls(0.5)));
        // Level 0's chance is 0, so even a roll of 0 drops nothing.
        Assert.Null(engine.RollDrop(0, new Rolls(0, 0)));
        // 0.75 of the total 4 is the roll of 3.0; with Fire's 5 counted it would land on Fire.
        Assert.Equal(UpgradeType.BatteryConsumptionImmunity, engine.RollDrop(3, new Rolls(0.49, 0.75)));
        // Level 1's chance is 1, so even 0.99 passes. 0.5 of the weight total 4 is 2.0, which is
        // exactly the running total after Damage 1 and BatteryCapacity 1. It lands on
        // BatteryConsumptionImmunity, so a roll equal to a running total belongs to the next type.
        Assert.Equal(UpgradeType.BatteryConsumptionImmunity, engine.RollDrop(1, new Rolls(0.99, 0.5)));
    }

    [Fact]
    public void PricesDurationsAndAmountsAreSanitized()
    {
        var (config, settings, _) = Load("[Shop]\nSlotPrice = 50001\n\n[Effect.Fire]\nBurnDurationSeconds = 5\nMaximumDurationSeconds = 3\n" +
            "DamagePerSecondPerLevel = NaN\n\n[Effect.Damage]\nFlatDamagePerLevel = -4\n\n[Effect.Electric]\nReapplyDelaySeconds = -1\n");
        // 50001 is 50.001 thousands and shows as 51, while exactly 50000 shows as 50, so any
        // remainder rounds up.
        Assert.Equal(51, settings.SlotPriceThousands);
        settings.SlotPrice.Value = 50000;
        Assert.Equal(50, settings.SlotPriceThousands);
        // Burn duration 5 is capped by the maximum 3. A negative maximum turns the cap off and
        // gives the full 5.
        Assert.Equal(3, settings.FireDuration);
        config.Bind("Effect.Fire", "MaximumDurationSeconds", 0f).Value = -1;
        Assert.Equal(5, settings.FireDuration);
        // NaN and negative per-level amounts both become 0.
        Assert.Equal(0, settings.GetEffect(UpgradeType.Fire).AmountPerLevel);
        Assert.Equal(0, settings.GetEffect(UpgradeType.Damage).AmountPerLevel);
        // A negative reapply delay becomes 0.
        Assert.Equal(0, settings.ElectricReapplyDelay);
    }

    [Fact]
    public void TryApplyChecksInOrderAndKeepsSlotRules()
    {
        var (config, _, engine) = Load("[Station]\nMaximumSlots = 2\n\n[Effect.Damage]\nMaximumLevel = 2\n\n[Effect.Fire]\nEnabled = false\n");
        var state = Slots();
        // Checks run in order. A disabled type gives Disabled even with every flag false. Next,
        // the first flag false gives IncompatibleWeapon. Then either of the other two flags false
        // gives MissingMaterial, even with an invalid slot 9. Only then is slot 0 on an empty
        // state InvalidSlot.
        Assert.Equal(UpgradeResult.Disabled, engine.TryApply(state, UpgradeType.Fire, false, false, false, 9));
        Assert.Equal(UpgradeResult.IncompatibleWeapon, engine.TryApply(state, UpgradeType.Damage, false, false, false, 9));
        Assert.Equal(UpgradeResult.MissingMaterial, engine.TryApply(state, UpgradeType.Damage, true, true, false, 9));
        Assert.Equal(UpgradeResult.MissingMaterial, engine.TryApply(state, UpgradeType.Damage, true, false, true, null));
        Assert.Equal(UpgradeResult.InvalidSlot, engine.TryApply(state, UpgradeType.Damage, true, true, true, 0));

        // A null slot adds a new slot, so Damage and then Electric fill the two allowed slots, and
        // a third new slot is MaximumReached.
        Assert.Equal(UpgradeResult.Success, engine.TryApply(state, UpgradeType.Damage, true, true, true, null));
        Assert.Equal(UpgradeResult.Success, engine.TryApply(state, UpgradeType.Electric, true, true, true, null));
        Assert.Equal(UpgradeResult.MaximumReached, engine.TryApply(state, UpgradeType.Damage, true, true, true, null));
        // Slot 0 holds Damage, so Electric is refused there; -1 and 2 are out of range.
        Assert.Equal(UpgradeResult.InvalidSlot, engine.TryApply(state, UpgradeType.Electric, true, true, true, 0));
        Assert.Equal(UpgradeResult.InvalidSlot, engine.TryApply(state, UpgradeType.Electric, true, true, true, -1));
        Assert.Equal(UpgradeResult.InvalidSlot, engine.TryApply(state, UpgradeType.Electric, true, true, true, 2));
        // Damage in slot 0 rises to level 2, and the next raise meets MaximumLevel 2.
        Assert.Equal(UpgradeResult.Success, engine.TryApply(state, UpgradeType.Damage, true, true, true, 0));
        Assert.Equal(UpgradeResult.MaximumReached, engine.TryApply(state, UpgradeType.Damage, true, true, true, 0));
        Assert.Equal((UpgradeType.Damage, 2), (state.GetSlot(0).Type, state.GetSlot(0).Level));

        // MaximumSlots 0 removes the slot limit, so a third slot is added.
        config.Bind("Station", "MaximumSlots", 0).Value = 0;
        Assert.Equal(UpgradeResult.Success, engine.TryApply(state, UpgradeType.Damage, true, true, true, null));
        Assert.Equal(3, state.SlotCount);
        // Electric has no MaximumLevel in the file. It rises from int.MaxValue - 1 to
        // int.MaxValue, and the next raise gives MaximumReached instead of wrapping around.
        var top = Slots((UpgradeType.Electric, int.MaxValue - 1));
        Assert.Equal(UpgradeResult.Success, engine.TryApply(top, UpgradeType.Electric, true, true, true, 0));
        Assert.Equal(UpgradeResult.MaximumReached, engine.TryApply(top, UpgradeType.Electric, true, true, true, 0));
        Assert.Equal(int.MaxValue, top.GetSlot(0).Level);
    }

    [Fact]
    public void AmountsSumLevelsAndRespectCaps()
    {
        var (config, _, engine) = Load("[Effect.Damage]\nFlatDamagePerLevel = 10\nMaximumAmount = 50\n\n" +
            "[Effect.BatteryConsumptionImmunity]\nSkipChancePerLevel = 0.3\n");
        var state = Slots((UpgradeType.Damage, 2), (UpgradeType.BatteryConsumptionImmunity, 4), (UpgradeType.Damage, 1));
        // Damage levels 2 + 1 across two slots make 3. 3 × 10 is 30, and the last argument 2
        // doubles it to 60. The result is cut to MaximumAmount 50, and a negative maximum lifts
        // the cut.
        Assert.Equal(50, engine.GetAmount(state, UpgradeType.Damage, 2));
        config.Bind("Effect.Damage", "MaximumAmount", 0f).Value = -1;
        Assert.Equal(60, engine.GetAmount(state, UpgradeType.Damage, 2));
        // 4 levels × 0.3 is 1.2, but it comes back as 1, though the file sets no MaximumAmount for
        // it.
        Assert.Equal(1, engine.GetAmount(state, UpgradeType.BatteryConsumptionImmunity));
    }
}
