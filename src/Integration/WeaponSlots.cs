using UnityEngine;
using WeaponUpgradeStation.Upgrades;

namespace WeaponUpgradeStation.Integration;

/// <summary>The upgrade slots of one weapon, kept on the weapon's body.</summary>
internal sealed class WeaponSlots : MonoBehaviour
{
    internal WeaponUpgradeState State { get; set; } = new WeaponUpgradeState();
}
