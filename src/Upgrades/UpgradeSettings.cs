/*
 * Binds all of the mod's BepInEx config entries and exposes sanitized values. Per-type effect
 * entries live in a nested EffectConfig created for every UpgradeType value. Getters re-read their
 * entries on each access and pass them through NonNegative, which maps NaN, infinity and negative
 * values to zero. The constructor suspends auto-save while binding the per-type entries and saves
 * once afterwards.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace WeaponUpgradeStation.Upgrades;

internal sealed class UpgradeSettings
{
    private readonly Dictionary<UpgradeType, EffectConfig> _effects = new Dictionary<UpgradeType, EffectConfig>();
    private readonly ConfigEntry<int> _maximumSlots;
    private readonly ConfigEntry<float>[] _enemyDropChances;
    private readonly ConfigEntry<float> _fireDuration;
    private readonly ConfigEntry<float> _maximumFireDuration;
    private readonly ConfigEntry<float> _electricReapplyDelay;
    private readonly ConfigEntry<float> _rangedStunChance;
    private readonly ConfigEntry<float> _meleeStunChance;
    private readonly ConfigEntry<float> _lifeStealCooldown;
    public ConfigEntry<int> SlotPrice { get; }
    /// <summary>
    /// Ceiling division into thousands: 50000 gives 50, 50001 gives 51, and 0 gives 0. The long
    /// arithmetic avoids overflow when the price is near int.MaxValue.
    /// </summary>
    public int SlotPriceThousands
    {
        get { return (int)((SlotPrice.Value + 999L) / 1000L); }
    }
    /// <summary>
    /// A negative maximum means no cap. For example, a duration of 5 with a maximum of 3 gives 3,
    /// and with a maximum of -1 it gives 5.
    /// </summary>
    public double FireDuration
    {
        get
        {
            var maximum = _maximumFireDuration.Value;
            var duration = NonNegative(_fireDuration.Value);
            return maximum < 0 ? duration : System.Math.Min(duration, NonNegative(maximum));
        }
    }
    public double ElectricReapplyDelay
    {
        get { return NonNegative(_electricReapplyDelay.Value); }
    }
    public double ElectricChance(bool melee)
    {
        return NonNegative((melee ? _meleeStunChance : _rangedStunChance).Value);
    }
    public float LifeStealCooldown
    {
        get { return (float)NonNegative(_lifeStealCooldown.Value); }
    }
    /// <summary>
    /// 0 means unlimited, and TryApply only enforces the limit when it is positive.
    /// </summary>
    public int MaximumSlots
    {
        get { return _maximumSlots.Value; }
    }

    public UpgradeSettings(ConfigFile config)
    {
        SlotPrice = config.Bind("Shop", "SlotPrice", 50000,
            new ConfigDescription(
                "Price of one slot material in dollars, rounded up to the game's 1,000-dollar currency unit.",
                new AcceptableValueRange<int>(0, int.MaxValue)));
        _maximumSlots = config.Bind("Station", "MaximumSlots", 5,
            new ConfigDescription("Maximum slots per weapon. 0 = unlimited.",
                new AcceptableValueRange<int>(0, int.MaxValue)));
        // One entry per enemy level 1–3, keyed Level1Chance to Level3Chance. This array length
        // matches the range check in GetDropChance.
        float[] defaults = { 0.01F, 0.05F, 0.10F };
        _enemyDropChances = new ConfigEntry<float>[defaults.Length];
        for (var i = 0; i < defaults.Length; i++)
        {
            _enemyDropChances[i] = config.Bind("Enemy Drops", $"Level{i + 1}Chance", defaults[i],
                new ConfigDescription(
                    "Drop probability from 0 to 1 for this enemy level. Level 0 never drops.",
                    new AcceptableValueRange<float>(0F, 1F), "REPOConfigStep=0.01"));
        }
        _fireDuration = config.Bind("Effect.Fire", "BurnDurationSeconds", 5F,
            new ConfigDescription("Burn duration in seconds. One damage tick per full second.",
                null, "REPOConfigStep=1"));
        _maximumFireDuration = config.Bind("Effect.Fire", "MaximumDurationSeconds", -1F,
            new ConfigDescription("A negative value removes the fire duration cap.",
                null, "REPOConfigStep=1"));
        _electricReapplyDelay = config.Bind("Effect.Electric", "ReapplyDelaySeconds", 0F,
            new ConfigDescription("Minimum time between stuns applied to the same enemy.", null, "REPOConfigStep=0.01"));
        var electricProbability = new AcceptableValueRange<float>(0F, 1F);
        _rangedStunChance = config.Bind("Effect.Electric", "RangedProcChance", 0.25F,
            new ConfigDescription(
                "Stun chance for ranged hits. Upgrade levels only increase duration.",
                electricProbability, "REPOConfigStep=0.01"));
        _meleeStunChance = config.Bind("Effect.Electric", "MeleeProcChance", 0.5F,
            new ConfigDescription(
                "Stun chance for melee hits. Upgrade levels only increase duration.",
                electricProbability, "REPOConfigStep=0.01"));
        _lifeStealCooldown = config.Bind("Effect.LifeSteal", "CooldownSeconds", 0.5F,
            new ConfigDescription(
                "Minimum seconds between life-steal procs per player.",
                null, "REPOConfigStep=0.01"));

        // Auto-save is turned off so that binding the many per-type entries does not rewrite the
        // file once per entry. The finally block restores the flag even if binding throws.
        var saveOnConfigSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            foreach (var type in UpgradeDefinition.Types)
                _effects.Add(type, new EffectConfig(config, type));
        }
        finally
        {
            config.SaveOnConfigSet = saveOnConfigSet;
        }
        // The single save also writes the removal of the per-section DropWeight keys done in
        // EffectConfig.
        if (saveOnConfigSet) config.Save();
    }

    /// <summary>
    /// Levels outside 1–3 (including level 0) give 0. Stored values are clamped to the range 0 to
    /// 1.
    /// </summary>
    public double GetDropChance(int enemyLevel)
    {
        if (enemyLevel < 1 || enemyLevel > 3) return 0;
        return System.Math.Min(1, NonNegative(_enemyDropChances[enemyLevel - 1].Value));
    }

    /// <summary>
    /// Read builds a new UpgradeDefinition on each call, so callers get a snapshot of current
    /// config.
    /// </summary>
    public UpgradeDefinition GetEffect(UpgradeType type)
    {
        return _effects[type].Read();
    }

    public double GetDropWeight(UpgradeType type)
    {
        return _effects[type].DropWeight;
    }


    /// <summary>
    /// Positive infinity also maps to 0, not to a large value.
    /// </summary>
    private static double NonNegative(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value) ? 0 : System.Math.Max(0, value);
    }

    /// <summary>
    /// Holds the config entries for one upgrade type, mostly in the section "Effect.{type}". The
    /// drop weight instead lives in a shared "Drop Weights" section, keyed by the type name.
    /// </summary>
    private sealed class EffectConfig
    {
        private readonly ConfigEntry<bool> _enabled;
        private readonly ConfigEntry<float> _dropWeight;
        private readonly ConfigEntry<int> _maximumLevel;
        private readonly ConfigEntry<float> _amountPerLevel;
        private readonly ConfigEntry<float> _maximumAmount;

        public EffectConfig(ConfigFile config, UpgradeType type)
        {
            var section = $"Effect.{type}";
            _enabled = config.Bind(section, "Enabled", true, "Enable drops and applied effects.");
            // A NaN default shows whether the file has a DropWeight key in the type's own section.
            // If it does and the shared entry still holds its default of 1, that value is carried
            // over. The key is then removed from the config either way.
            var previousWeight = config.Bind(section, "DropWeight", float.NaN, "Previous shared drop weight.");
            _dropWeight = config.Bind("Drop Weights", type.ToString(), 1F,
                new ConfigDescription("Relative drop weight shared by all enemy levels. 0 excludes this material. Rounded to two decimal places.",
                    new AcceptableValueRange<float>(0F, 5F), "REPOConfigStep=0.01"));
            if (_dropWeight.Value == 1F && !float.IsNaN(previousWeight.Value)) _dropWeight.Value = previousWeight.Value;
            config.Remove(previousWeight.Definition);
            NormalizeWeight();
            // Reassigning Value inside NormalizeWeight raises SettingChanged again. On that second
            // pass the value already equals the rounded one, so no further set occurs.
            _dropWeight.SettingChanged += delegate { NormalizeWeight(); };
            _maximumLevel = config.Bind(section, "MaximumLevel", 0,
                new ConfigDescription("Maximum level per slot. 0 = unlimited.",
                    new AcceptableValueRange<int>(0, int.MaxValue)));
            // Any type without its own branch, here BatteryConsumptionImmunity, gets the
            // probability wording.
            var unit = type == UpgradeType.Damage ? "flat damage points for ranged weapons (melee gets twice this amount)"
                : type == UpgradeType.BatteryCapacity ? "battery bars for ranged weapons (melee gets twice this amount)"
                : type == UpgradeType.Electric ? "seconds of stun for ranged weapons (melee gets twice this amount)"
                : type == UpgradeType.Fire ? "damage per second"
                : type == UpgradeType.LifeSteal ? "health restored per proc for ranged weapons (melee gets twice this amount)"
                : "probability for ranged weapons (0.10 = 10 percent, melee gets twice this amount)";
            // A type with no branch gets the AmountPerLevel key with a default of 0. Only
            // BatteryConsumptionImmunity gets a 0–1 range on its entry.
            var (defaultName, defaultValue, amountStep) = type == UpgradeType.Damage ? ("FlatDamagePerLevel", 10F, "1")
                : type == UpgradeType.BatteryCapacity ? ("BarsPerLevel", 1F, "1")
                : type == UpgradeType.BatteryConsumptionImmunity ? ("SkipChancePerLevel", 0.05F, "0.01")
                : type == UpgradeType.Electric ? ("StunSecondsPerLevel", 0.5F, "0.01")
                : type == UpgradeType.Fire ? ("DamagePerSecondPerLevel", 5F, "1")
                : type == UpgradeType.LifeSteal ? ("HealthPerLevel", 5F, "1")
                : ("AmountPerLevel", 0F, "0.01");
            _amountPerLevel = config.Bind(section, defaultName, defaultValue,
                new ConfigDescription($"Amount per level in {unit}.",
                    type == UpgradeType.BatteryConsumptionImmunity ? new AcceptableValueRange<float>(0F, 1F) : null, $"REPOConfigStep={amountStep}"));
            _maximumAmount = config.Bind(
                section, "MaximumAmount", -1F,
                new ConfigDescription(
                    "Cap on the combined effect. A negative value removes the cap.",
                    null, $"REPOConfigStep={amountStep}"));
        }
        /// <summary>
        /// A disabled type reports weight 0, so RollDrop leaves it out.
        /// </summary>
        public double DropWeight
        {
            get { return _enabled.Value ? _dropWeight.Value : 0; }
        }

        /// <summary>
        /// Clamps the weight to 0–5 and rounds it to two decimals, away from zero, through decimal.
        /// For example, 0.456 becomes 0.46 and 7 becomes 5.
        /// </summary>
        private void NormalizeWeight()
        {
            var rounded = (float)System.Math.Round(
                (decimal)(float)System.Math.Min(5, NonNegative(_dropWeight.Value)), 2,
                MidpointRounding.AwayFromZero);
            if (!_dropWeight.Value.Equals(rounded)) _dropWeight.Value = rounded;
        }

        /// <summary>
        /// AmountPerLevel is capped at 1E+100 so that level × amount products stay finite doubles.
        /// A negative MaximumAmount becomes -1, which GetAmount treats as uncapped.
        /// </summary>
        public UpgradeDefinition Read()
        {
            return new UpgradeDefinition
            {
                Enabled = _enabled.Value,
                MaximumLevel = _maximumLevel.Value,
                AmountPerLevel = System.Math.Min(1E+100, NonNegative(_amountPerLevel.Value)),
                MaximumAmount = _maximumAmount.Value < 0
                    ? -1 : NonNegative(_maximumAmount.Value)
            };
        }
    }
}
