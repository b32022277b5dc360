/*
 * Decides enemy material drops, validates and applies upgrades to a weapon, and sums a type's
 * effect across a weapon's slots. Every method asks UpgradeSettings for fresh values on each call,
 * so config changes apply immediately. The slot list of WeaponUpgradeState is only changed through
 * TryApply.
 */
using System;
using System.Collections.Generic;

namespace WeaponUpgradeStation.Upgrades;

internal sealed class UpgradeEngine
{
    private readonly UpgradeSettings _settings;

    public UpgradeEngine(UpgradeSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// There are two draws: the first is tested against the level's chance, and the second picks a
    /// type by weight. For example, with Damage weight 1 and Fire weight 3, the total is 4. A draw
    /// of 0.5 gives 2; subtracting 1 leaves 1, and subtracting 3 leaves -2, so Fire is chosen.
    /// </summary>
    public UpgradeType? RollDrop(int enemyLevel, System.Random random)
    {
        var chance = _settings.GetDropChance(enemyLevel);
        if (chance <= 0 || random.NextDouble() >= chance) return null;
        var weights = new List<(UpgradeType Type, double Weight)>();
        var total = 0.0;
        foreach (var type in UpgradeDefinition.Types)
        {
            var weight = _settings.GetDropWeight(type);
            if (weight <= 0) continue;
            total += weight;
            weights.Add((type, weight));
        }
        if (weights.Count == 0) return null;
        var roll = random.NextDouble() * total;
        foreach (var entry in weights)
        {
            roll -= entry.Weight;
            if (roll < 0) return entry.Type;
        }
        // This is reached only if floating-point rounding keeps roll at or above zero after every
        // subtraction.
        return weights[weights.Count - 1].Type;
    }

    /// <summary>
    /// The checks run in this order: disabled, incompatible, missing material, then slot. Both
    /// materials are required whether leveling an existing slot or adding a new one.
    /// </summary>
    public UpgradeResult TryApply(
        WeaponUpgradeState state,
        UpgradeType type,
        bool compatible,
        bool hasUpgradeMaterial,
        bool hasSlotMaterial,
        int? slotIndex)
    {
        var definition = _settings.GetEffect(type);
        if (!definition.Enabled) return UpgradeResult.Disabled;
        if (!compatible) return UpgradeResult.IncompatibleWeapon;
        if (!hasUpgradeMaterial || !hasSlotMaterial) return UpgradeResult.MissingMaterial;

        if (slotIndex.HasValue)
        {
            var index = slotIndex.Value;
            if (index < 0 || index >= state.SlotCount || state.GetSlot(index).Type != type)
                return UpgradeResult.InvalidSlot;
            var level = state.GetSlot(index).Level;
            // The int.MaxValue check keeps LevelUp from overflowing. A MaximumLevel of 0 means
            // unlimited.
            if (level == int.MaxValue || (definition.MaximumLevel > 0 && level >= definition.MaximumLevel))
                return UpgradeResult.MaximumReached;
            state.LevelUp(index);
        }
        else
        {
            var max = _settings.MaximumSlots;
            if (max > 0 && state.SlotCount >= max) return UpgradeResult.MaximumReached;
            state.AddSlot(type);
        }
        return UpgradeResult.Success;
    }

    /// <summary>
    /// Sums Level × AmountPerLevel × multiplier over matching slots. For example, Damage slots at
    /// levels 2 and 1 with 10 per level and multiplier 2 give 40 + 20 = 60.
    /// </summary>
    public double GetAmount(WeaponUpgradeState state, UpgradeType type, double multiplier = 1.0)
    {
        var definition = _settings.GetEffect(type);
        if (!definition.Enabled) return 0;
        double value = 0;
        for (var index = 0; index < state.SlotCount; index++)
        {
            var slot = state.GetSlot(index);
            if (slot.Type == type)
                value += slot.Level * definition.AmountPerLevel * multiplier;
        }
        if (definition.MaximumAmount >= 0) value = Math.Min(definition.MaximumAmount, value);
        // This type's amount is a skip probability, so it is clamped to 1.
        if (type == UpgradeType.BatteryConsumptionImmunity)
            value = Math.Min(1, value);
        return value;
    }
}
