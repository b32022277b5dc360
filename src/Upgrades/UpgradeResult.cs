/*
 * Outcome codes of an upgrade attempt: success or the reason for refusal.
 */
namespace WeaponUpgradeStation.Upgrades;

internal enum UpgradeResult
{
    Success,
    Disabled,
    IncompatibleWeapon,
    MissingMaterial,
    InvalidSlot,
    MaximumReached
}
