/*
 * Runs the truck upgrade station in scenes loaded through Load, which starts a fresh save, changes
 * level with or without a charger and floor, and returns the one station or null. The tests cover
 * where the station is placed, the test supplies laid beside it, how a weapon, material and slot
 * cube combine in its basin, and how two matching materials trade for a cube. They also cover how
 * F8, F7 and F9 move, turn and cancel a move, with the saved result read back from the config
 * file. AssertAt compares yaw through DeltaAngle, so 0 and 360 count as equal.
 */
using UnityEngine;
using WeaponUpgradeStation.Integration;
using WeaponUpgradeStation.Upgrades;
using Xunit;
using Object = UnityEngine.Object;

namespace WeaponUpgradeStation.Tests;

public class StationTests
{
    private static Transform Load(RunManager.LevelType type, bool charger = true, bool floor = true)
    {
        var run = Host.Run();
        // A new save, so no stock stored by an earlier run is laid beside the station.
        StatsManager.instance.SaveFileCreate("station-tests", false);
        run.ChangeLevel(type, charger, floor);
        Host.Frames(0.1f);
        var stations = Object.FindObjectsByType<TruckUpgradeStation>(FindObjectsSortMode.None);
        // A second station fails here, which is how the lobby case shows its two placement hooks
        // make only one station.
        Assert.True(stations.Length <= 1, "one station per scene");
        return stations.Length == 1 ? stations[0].transform : null;
    }

    private static void AssertAt(Transform station, float x, float y, float z, float yaw)
    {
        Assert.Equal(x, station.position.x, 0.01f);
        Assert.Equal(y, station.position.y, 0.01f);
        Assert.Equal(z, station.position.z, 0.01f);
        Assert.Equal(0f, Mathf.DeltaAngle(yaw, station.eulerAngles.y), 0.05f);
    }

    // The basin's middle, where a player lets things fall in.
    private static Vector3 Basin(Transform station) => station.position + Vector3.up * 0.15f;

    private static int Cubes() => Object.FindObjectsByType<SlotMaterial>(FindObjectsSortMode.None).Length;

    [Fact]
    public void Placement()
    {
        // The charger's spot: 1.65 beyond its cylinder, turned by the shutter offset and yaw.
        AssertAt(Load(RunManager.LevelType.Level), 0.582f, 0.04f, 1.380f, 297.675f);
        // Both the spawn point's and the charger's hooks fire in the lobby; Load asserts one station.
        AssertAt(Load(RunManager.LevelType.Lobby), 0.582f, 0.04f, 1.380f, 297.675f);
        // With no charger, the station takes a separate pose at yaw 0.
        AssertAt(Load(RunManager.LevelType.Lobby, charger: false), 1.25f, 0.04f, -4f, 0f);

        var warned = Host.CountLogged("no valid floor at the tray position");
        // With no floor, no station is made and exactly one floor warning is logged.
        Assert.Null(Load(RunManager.LevelType.Level, floor: false));
        Assert.Equal(warned + 1, Host.CountLogged("no valid floor at the tray position"));
    }

    [Fact]
    public void TestSupplies()
    {
        // Slot cubes stay on for every check, and each nested using turns on the next material
        // set.
        using var supplies = Host.Set("Station", "SpawnTestSlotMaterial", true);
        // Loads a level and expects exactly the listed material types and the given cube count,
        // all within 2 units of the station. It then proves the supplies work by combining one
        // material and one cube with a handgun.
        void Check(int cubes, params UpgradeType[] materials)
        {
            var station = Load(RunManager.LevelType.Level);
            var found = Object.FindObjectsByType<UpgradeMaterialDrop>(FindObjectsSortMode.None);
            // Both lists are sorted, so the spawn order doesn't matter.
            Assert.Equal(materials.OrderBy(t => t), found.Select(m => m.Type).OrderBy(t => t));
            Assert.Equal(cubes, Cubes());
            Assert.All(found, m => Assert.True(Vector3.Distance(m.transform.position, station.position) < 2f));
            // The same box query the station makes: the supplies lie beside the basin, not in it.
            var intake = station.GetComponents<BoxCollider>().Single(c => c.isTrigger);
            // The query runs on the PhysGrabObject layer and ignores triggers, so only solid
            // colliders of grab objects count as in the basin.
            var inBasin = Physics.OverlapBox(station.TransformPoint(intake.center), intake.size * 0.5f, station.rotation,
                LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore);
            Assert.DoesNotContain(inBasin, hit => hit.attachedRigidbody != null &&
                (hit.attachedRigidbody.GetComponent<UpgradeMaterialDrop>() != null || hit.attachedRigidbody.GetComponent<SlotMaterial>() != null));
            // One supply material and one supply cube, with a weapon let go beside them, make a slot.
            found.First(m => m.Type == materials[0]).transform.position = Basin(station);
            Object.FindObjectsByType<SlotMaterial>(FindObjectsSortMode.None)[0].transform.position = Basin(station);
            var gun = RunManager.instance.SpawnItem("Item Gun Handgun", Basin(station), station.rotation);
            Host.Frames(0.3f);
            Assert.Equal(1, MultiplayerTests.Slots(gun.transform));
            Assert.Equal(materials[0], gun.GetComponent<WeaponSlots>().State.GetSlot(0).Type);
        }
        Check(2, UpgradeType.Damage, UpgradeType.Damage);
        using (Host.Set("Station", "TestBatteryMaterials", true))
        {
            // The cube count always equals the material count. With both battery and element
            // settings on, only the six element materials appear, so the element set replaces the
            // battery set instead of adding to it.
            Check(4, UpgradeType.BatteryCapacity, UpgradeType.BatteryCapacity,
                UpgradeType.BatteryConsumptionImmunity, UpgradeType.BatteryConsumptionImmunity);
            using (Host.Set("Station", "TestElementMaterials", true))
                Check(6, UpgradeType.Fire, UpgradeType.Fire, UpgradeType.Electric, UpgradeType.Electric,
                    UpgradeType.LifeSteal, UpgradeType.LifeSteal);
        }
    }

    [Fact]
    public void Upgrade()
    {
        var station = Load(RunManager.LevelType.Level);
        var gun = RunManager.instance.SpawnItem("Item Gun Handgun", Basin(station), station.rotation);
        var grab = gun.GetComponent<PhysGrabObject>();
        // While the handgun is grabbed, the material and cube falling in beside it are left
        // untouched.
        RunManager.instance.player.physGrabber.Grab(grab);
        var material = UpgradeMaterialDrop.SpawnMaterial(UpgradeType.Damage, Basin(station));
        var cube = UpgradeMaterialDrop.SpawnSlotMaterial(Basin(station));
        Host.Frames(0.4f);
        // WeaponSlots may not exist yet, so either its absence or an empty state counts as no
        // upgrade.
        Assert.True(gun.GetComponent<WeaponSlots>() == null || gun.GetComponent<WeaponSlots>().State.SlotCount == 0);
        Assert.True(material != null && cube != null, "held: nothing used");

        RunManager.instance.player.physGrabber.Release();
        // Once released, the handgun gets one Damage slot at level 1, and the material and cube
        // are destroyed.
        Host.Frames(0.3f);
        var state = gun.GetComponent<WeaponSlots>().State;
        Assert.Equal(1, state.SlotCount);
        Assert.Equal((UpgradeType.Damage, 1), (state.GetSlot(0).Type, state.GetSlot(0).Level));
        Assert.True(material == null && cube == null, "material and cube used up");

        UpgradeMaterialDrop.SpawnMaterial(UpgradeType.Damage, Basin(station));
        UpgradeMaterialDrop.SpawnSlotMaterial(Basin(station));
        Host.Frames(0.3f);
        // A second Damage material raises the same slot to level 2 instead of adding a slot.
        Assert.Equal(1, state.SlotCount);
        Assert.Equal(2, state.GetSlot(0).Level);

        // With one slot already in use, a Fire material and a cube ask for a second slot and are
        // refused. Both stay, and over a whole second the rejection is logged exactly once.
        using var maximum = Host.Set("Station", "MaximumSlots", 1);
        var refused = Host.CountLogged("rejected upgrade: MaximumReached");
        material = UpgradeMaterialDrop.SpawnMaterial(UpgradeType.Fire, Basin(station));
        cube = UpgradeMaterialDrop.SpawnSlotMaterial(Basin(station));
        Host.Frames(1f);
        Assert.Equal(1, state.SlotCount);
        Assert.True(material != null && cube != null, "refused: nothing used");
        Assert.Equal(refused + 1, Host.CountLogged("rejected upgrade: MaximumReached"));
    }

    [Fact]
    public void Exchange()
    {
        var station = Load(RunManager.LevelType.Level);
        var first = UpgradeMaterialDrop.SpawnMaterial(UpgradeType.Fire, Basin(station));
        var second = UpgradeMaterialDrop.SpawnMaterial(UpgradeType.Fire, Basin(station));
        Host.Frames(0.3f);
        // Two Fire materials alone in the basin are used up and replaced by one slot cube.
        Assert.True(first == null && second == null, "pair used up");
        Assert.Equal(1, Cubes());

        first = UpgradeMaterialDrop.SpawnMaterial(UpgradeType.Fire, Basin(station));
        second = UpgradeMaterialDrop.SpawnMaterial(UpgradeType.Electric, Basin(station));
        // Fire with Electric is not a pair, so after a longer wait both remain and the cube count
        // stays 1.
        Host.Frames(0.6f);
        Assert.True(first != null && second != null, "mixed pair stays");
        Assert.Equal(1, Cubes());
    }

    [Fact]
    public void Moving()
    {
        // An empty ChargerOffset gives the default placement at yaw 297.675, as in Placement.
        using var offset = Host.Set("Station Placement", "ChargerOffset", "");
        var station = Load(RunManager.LevelType.Level);
        var aim = RunManager.instance.player.localCamera.transform;
        // Turns the player's camera at a point; during a move the station follows the floor point
        // the camera looks at.
        void Aim(Vector3 from, Vector3 at) => aim.SetPositionAndRotation(from, Quaternion.LookRotation(at - from));
        void Press(KeyCode key)
        {
            // One key press followed by one 0.05 s step.
            Input.PressKey(key);
            Engine.Step(0.05f);
        }

        Aim(station.position + new Vector3(0f, 1.5f, -1f), station.position);
        // F8 with the camera on the station starts a move and shows the F9 cancel hint.
        Press(KeyCode.F8);
        Assert.Contains(GUI.Drawn, text => text.Contains("F9  Cancel"));
        var target = new Vector3(-1f, 0f, 0f);
        Aim(target + new Vector3(0f, 1.6f, -2f), target);
        // One step moves the station to the aimed point (-1, 0) at floor height 0.04 with its yaw
        // unchanged.
        Engine.Step(0.05f);
        AssertAt(station, -1f, 0.04f, 0f, 297.675f);
        // F7 turns the station by 5 degrees, from 297.675 to 302.675, and F8 then places it.
        Press(KeyCode.F7);
        Press(KeyCode.F8);
        AssertAt(station, -1f, 0.04f, 0f, 302.675f);
        // The saved ChargerOffset is read as comma-separated invariant floats. The charger is at
        // (4.35, -2) and turned 180 degrees, so the station at (-1, 0) becomes 5.35 and -2 after
        // the sign flip, and its yaw 302.675 less 180 is 122.675.
        var saved = File.ReadAllLines(Path.Combine(Host.ConfigFolder, Plugin.PluginGuid + ".cfg"))
            .Single(line => line.StartsWith("ChargerOffset = "))["ChargerOffset = ".Length..].Split(",").Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Measured from the charger pose (4.35, -2) turned 180 degrees.
        Assert.Equal(new[] { 5.35f, -2f, 122.675f }, saved, (a, b) => Mathf.Abs(a - b) < 0.01f);

        // Reloading applies the saved offset, so the station comes back at the placed pose.
        station = Load(RunManager.LevelType.Level);
        AssertAt(station, -1f, 0.04f, 0f, 302.675f);
        // The new scene has its own camera, so its transform is fetched again.
        aim = RunManager.instance.player.localCamera.transform;
        Aim(station.position + new Vector3(0f, 1.5f, -1f), station.position);
        Press(KeyCode.F8);
        Aim(new Vector3(2f, 1.6f, -3f), new Vector3(2f, 0f, -1f));
        Engine.Step(0.05f);
        AssertAt(station, 2f, 0.04f, -1f, 302.675f);
        // F9 cancels the move: the station goes back to its pose from before this move, and the
        // hint disappears.
        Press(KeyCode.F9);
        AssertAt(station, -1f, 0.04f, 0f, 302.675f);
        Assert.DoesNotContain(GUI.Drawn, text => text.Contains("F9  Cancel"));
    }
}
