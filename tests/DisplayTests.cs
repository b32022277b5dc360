/*
 * Checks the upgrade readout drawn through GUI for a held or aimed-at weapon. Drawn advances the
 * engine by one 0.02 s step and returns what was drawn in that step.
 */
using UnityEngine;
using WeaponUpgradeStation.Integration;
using WeaponUpgradeStation.Upgrades;
using Xunit;

namespace WeaponUpgradeStation.Tests;

public class DisplayTests
{
    private static List<string> Drawn()
    {
        Engine.Step(0.02f);
        return GUI.Drawn.ToList();
    }

    [Fact]
    public void HeldOrAimedUpgradedWeaponShowsItsSlots()
    {
        var grabber = HitTests.Level().player.physGrabber;
        var upgraded = HitTests.Weapon(HitTests.Handgun, new Vector3(0f, 1f, 0f), (UpgradeType.Damage, 2), (UpgradeType.Fire, 1)).GetComponent<PhysGrabObject>();
        var plain = HitTests.Weapon(HitTests.Handgun, new Vector3(1f, 1f, 0f)).GetComponent<PhysGrabObject>();
        grabber.Grab(upgraded);
        grabber.LookAt(plain);
        // The held weapon's slots are shown even while a plain weapon is aimed at, one slot per
        // line in the order they were added.
        Assert.Contains("Damage Lv2\nFire Lv1", Drawn());
        grabber.Release();
        grabber.LookAt(upgraded);
        Assert.Contains("Damage Lv2\nFire Lv1", Drawn());
    }

    [Fact]
    public void NothingIsShownWithoutSlotsSettingOrHiddenCursor()
    {
        var grabber = HitTests.Level().player.physGrabber;
        var empty = HitTests.Weapon(HitTests.Handgun, new Vector3(0f, 1f, 0f));
        empty.AddComponent<WeaponSlots>();
        grabber.Grab(empty.GetComponent<PhysGrabObject>());
        Assert.Empty(Drawn());
        grabber.Grab(HitTests.Weapon(HitTests.Handgun, new Vector3(1f, 1f, 0f), (UpgradeType.Damage, 1)).GetComponent<PhysGrabObject>());
        using (Host.Set("Weapon Display", "ShowUpgrades", false)) Assert.Empty(Drawn());
        // Cursor.visible is global, so finally puts it back. The last assertion shows that the
        // same weapon is drawn once the cursor is hidden again.
        Cursor.visible = true;
        try { Assert.Empty(Drawn()); }
        finally { Cursor.visible = false; }
        Assert.Contains("Damage Lv1", Drawn());
    }
}
