/*
 * Snapshot of one upgrade type's effect settings; Types holds every UpgradeType value in enum
 * order.
 */
namespace WeaponUpgradeStation.Upgrades;

internal sealed class UpgradeDefinition
{
    public static readonly UpgradeType[] Types = System.Enum.GetValues(typeof(UpgradeType)) as UpgradeType[];
    public bool Enabled { get; set; } = true;
    public int MaximumLevel { get; set; }
    public double AmountPerLevel { get; set; }
    public double MaximumAmount { get; set; }
}
