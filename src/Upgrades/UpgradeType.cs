/*
 * Upgrade kinds, numbered from zero in the listed order.
 */
namespace WeaponUpgradeStation.Upgrades;

public enum UpgradeType
{
    Damage,
    BatteryCapacity,
    BatteryConsumptionImmunity,
    Electric,
    Fire,
    LifeSteal
}
