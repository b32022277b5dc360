/*
 * Drives the plugin's Photon behaviour in a local room. The tests cover prefab registration, the
 * "wus:protocol" advertisement, room objects and the "wus:slots" snapshot sent by the host,
 * snapshots and sale prices a client accepts only from the master, and the feature turning off.
 * Room turns Multiplayer on, joins with the given actor numbers and marks the other actors as
 * speaking protocol "12". Its Dispose leaves the room, clears local properties, resets the run and
 * restores the setting, so every test holds it in a using. StationTests reuses Slots.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using WeaponUpgradeStation.Integration;
using WeaponUpgradeStation.Upgrades;
using Object = UnityEngine.Object;
using Xunit;
using static RunManager.LevelType;

namespace WeaponUpgradeStation.Tests;

public class MultiplayerTests
{
    /// <summary>
    /// Handgun is the item name passed to SpawnItem. Every registered resource ID starts with
    /// Prefix, and material prefabs sit under Prefix + "Material/".
    /// </summary>
    internal const string Handgun = "Item Gun Handgun", Prefix = "WeaponUpgradeStation/";

    // Multiplayer on, the others advertising the protocol.
    internal sealed class Room : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the setting is already on when
        /// the room is joined. Dispose turns it back off last.
        /// </summary>
        private readonly IDisposable enable = Host.Set("Multiplayer", "Enable", true);
        internal readonly RunManager Run = NewRun();
        internal Room(int local, params int[] others)
        {
            // local is the local actor number. Only the others get the protocol property; the
            // local value is what the plugin itself advertises.
            PhotonNetwork.JoinLocalRoom("wus", local, others);
            foreach (var actor in others) this[actor].CustomProperties["wus:protocol"] = "12";
        }
        internal Player this[int actor] => PhotonNetwork.CurrentRoom.Players[actor];
        /// <summary>
        /// The optional 0.3 s wait runs before the level change, and 1.3 s of frames run after it
        /// before the lookup. The result is null when the scene has no TruckUpgradeStation.
        /// </summary>
        internal Transform Load(RunManager.LevelType type, bool ready = true)
        {
            if (ready) Host.Frames(0.3f);
            Run.ChangeLevel(type);
            Host.Frames(1.3f);
            return All<TruckUpgradeStation>().FirstOrDefault()?.transform;
        }
        /// <summary>
        /// The order is: leave the room, clear the local properties the plugin wrote, such as
        /// wus:slots, reset progress, then turn Multiplayer off.
        /// </summary>
        public void Dispose()
        {
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.LocalPlayer.CustomProperties.Clear();
            Run.ResetProgress();
            enable.Dispose();
        }
    }

    internal static RunManager NewRun()
    {
        var run = Host.Run();
        run.ResetProgress();
        return run;
    }

    internal static IDisposable Station(string key) => Host.Set("Station", key, true);
    /// <summary>
    /// This is the basin's middle, 0.15 above the station origin, the same point StationTests uses.
    /// </summary>
    internal static Vector3 Basin(Transform station) => station.position + Vector3.up * 0.15f;
    /// <summary>
    /// The object is created as a room object, with data as its instantiation data, such as the
    /// Slot cube's four values in the client test.
    /// </summary>
    internal static GameObject Spawn(string material, Vector3 at, object[] data = null) =>
        PhotonNetwork.InstantiateRoomObject(Prefix + "Material/" + material, at, Quaternion.identity, 0, data);

    /// <summary>
    /// Gives zero both when the weapon has no WeaponSlots and when its state is empty.
    /// </summary>
    internal static int Slots(Component weapon) => weapon.TryGetComponent<WeaponSlots>(out var slots) ? slots.State.SlotCount : 0;
    internal static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);
    private static int Id(Component thing) => thing.GetComponent<PhotonView>().ViewID;
    /// <summary>
    /// A ViewID of 0 means the PhotonView was never given a network ID, so each thing here must be
    /// a networked object.
    /// </summary>
    private static void Networked(IEnumerable<Component> things) => Assert.DoesNotContain(0, things.Select(Id));
    /// <summary>
    /// A Difficulty1 enemy with 10 health takes 10 damage, so one hit kills it at that point. Tests
    /// that set Level1Chance to 1 then expect a drop from it.
    /// </summary>
    private static void Kill(Vector3 at) => RunManager.instance.SpawnEnemy(EnemyParent.Difficulty.Difficulty1, at, health: 10).Health.Hurt(10, Vector3.forward);

    [Fact]
    public void PrefabsAreRegisteredAndTheProtocolAdvertised()
    {
        Assert.True(Host.Logged("Multiplayer material prefabs registered."));
        // Only IDs under Prefix are counted, so other cached prefabs don't change the eight.
        Assert.Equal(8, ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.Keys.Count(id => id.StartsWith(Prefix)));
        using var room = new Room(1, 2);
        Host.Frames(0.3f);
        var advertised = PhotonNetwork.LocalPlayer.CustomProperties;
        Assert.Equal("12", advertised["wus:protocol"]);
        // The key stays in the properties but its value is cleared while the setting is off. The
        // using block turns it back on.
        using (Host.Set("Multiplayer", "Enable", false))
        {
            Host.Frames(0.3f);
            Assert.Equal("", advertised["wus:protocol"]);
        }
    }

    [Fact]
    public void HostSpawnsRoomObjectsAndSendsUpgradedWeapons()
    {
        using var drops = Host.Set("Enemy Drops", "Level1Chance", 1f);
        using var supplies = Station("SpawnTestSlotMaterial");
        using var battery = Station("TestBatteryMaterials");
        using var room = new Room(1, 2);
        var station = room.Load(Level);
        // With both supply settings on, the four materials are two BatteryCapacity and two
        // BatteryConsumptionImmunity. Sorting by Type puts the two BatteryCapacity ones first for
        // the loop below.
        var materials = All<UpgradeMaterialDrop>().OrderBy(m => m.Type).ToArray();
        var cubes = All<SlotMaterial>();
        Assert.Equal((4, 4), (materials.Length, cubes.Length));
        Networked(materials.Concat<Component>(cubes));
        // The one new drop must also be networked.
        Kill(room.Run.extractionPoint.transform.position);
        Networked([Assert.Single(All<UpgradeMaterialDrop>().Except(materials))]);
        // Every supply is moved 3 units left, so only the pair placed in each pass reaches the
        // basin.
        foreach (var supply in materials.Concat<Component>(cubes)) supply.transform.position = Vector3.left * 3f;
        var gun = room.Run.SpawnItem(Handgun, Basin(station), Quaternion.identity).transform;
        // Each pass drops one BatteryCapacity material and one cube beside the handgun. The first
        // pass makes a slot at level 1; the second raises that same slot to level 2.
        for (var level = 1; level <= 2; level++)
        {
            materials[level - 1].transform.position = cubes[level - 1].transform.position = Basin(station);
            Host.Frames(0.5f);
            var bars = gun.GetComponent<ItemBattery>().batteryBars;
            // The snapshot layout: view ID, slot count, battery bars, then type and level for each
            // slot. Level 2 gives [id, 1, bars, BatteryCapacity, 2]. The bars are read after the
            // frames, so they already include the upgrade.
            Assert.Equal(new[] { Id(gun), 1, bars, (int)UpgradeType.BatteryCapacity, level }, (int[])PhotonNetwork.LocalPlayer.CustomProperties["wus:slots"]);
        }
        // Hauled from the extraction, the drop comes back as truck stock.
        room.Run.extractionPoint.Extract();
        // The drop hauled from the extraction point reappears in the next level marked Banked and
        // is still networked.
        room.Load(Level);
        Networked([Assert.Single(All<UpgradeMaterialDrop>(), m => m.Banked)]);
        room.Load(Shop);
        var stock = All<SlotMaterial>();
        // The shop holds only the rack's five cubes.
        Assert.Equal(5, stock.Length);
        Networked([Assert.Single(All<ShopSlotDisplay>()), .. stock]);
        // Index 3 of each cube's instantiation data is its price in thousands, as the client
        // test's Spawn data { 0.2, 0.2, 0.2, 4 } also shows.
        Assert.All(stock, cube => Assert.Equal(cube.PriceThousands, cube.GetComponent<PhotonView>().InstantiationData[3]));
        // Cubes bought at the checkout leave the total and the receipt at once.
        SemiFunc.StatSetRunCurrency(1000);
        stock[0].transform.position = stock[1].transform.position = Vector3.up * 0.5f;
        room.Run.extractionPoint.Extract();
        Assert.Equal((0, 0), (ShopManager.instance.totalCost, ShopManager.instance.receiptTotal));
    }

    [Fact]
    public void ClientTakesSnapshotsAndPricesOnlyFromTheMaster()
    {
        // Actor 1 is local. Actor 2 is made master inside the loop, and actor 3 is a plain other
        // player.
        using var room = new Room(1, 2, 3);
        room.Run.ChangeLevel(Level);
        // Made as master, they stand for the master's room objects.
        var gun = room.Run.SpawnItem(Handgun, Vector3.up, Quaternion.identity).transform;
        var cube = Spawn("Slot", Vector3.right, new object[] { 0.2f, 0.2f, 0.2f, 4 }).GetComponent<SlotMaterial>();
        var master = room[2];
        // [gun view, one slot, 9 bars, Damage, level 2], in the layout the host test asserts.
        var slots = new[] { Id(gun), 1, 9, (int)UpgradeType.Damage, 2 };
        // From before this client entered the scene, for another scene, malformed, good.
        foreach (var (scene, sent) in new[] { ("Level", slots), ("Shop", slots), ("Level", slots[..4]), ("Level", slots) })
        {
            // The gun must still have no slots before each posting. So the first three entries are
            // all ignored, and only the last, read after the loop, applies.
            Assert.Equal(0, Slots(gun));
            master.CustomProperties["wus:scene"] = scene;
            master.CustomProperties["wus:time"] = PhotonNetwork.ServerTimestamp;
            master.CustomProperties["wus:slots"] = sent;
            PhotonNetwork.SetMasterClient(master);
            Host.Frames(0.3f);
        }
        var slot = gun.GetComponent<WeaponSlots>().State.GetSlot(0);
        // The accepted snapshot gives one Damage slot at level 2 and also sets the handgun's
        // battery bars to 9.
        Assert.Equal((1, UpgradeType.Damage, 2, 9), (Slots(gun), slot.Type, slot.Level, gun.GetComponent<ItemBattery>().batteryBars));
        var view = cube.GetComponent<PhotonView>();
        // The same RPC from actor 3 leaves the spawned price 4; only the master's 7 is taken.
        view.ReceiveRpc("ReceiveSalePrice", room[3], 9);
        Assert.Equal(4, cube.PriceThousands);
        view.ReceiveRpc("ReceiveSalePrice", master, 7);
        Assert.Equal(7, cube.PriceThousands);
    }

    [Fact]
    public void PlayerWithoutTheProtocolOrNewMasterTurnsItOff()
    {
        using var drops = Host.Set("Enemy Drops", "Level1Chance", 1f);
        // After turnOff, a handgun, a Damage material and a cube in the basin must make no slot
        // and must not be used up. The killed enemy must drop nothing, so the Damage material
        // spawned here stays the only drop.
        void AssertOff(Room room, Transform station, Action turnOff)
        {
            turnOff();
            Host.Frames(0.3f);
            var gun = room.Run.SpawnItem(Handgun, Basin(station), Quaternion.identity).transform;
            var material = Spawn("Damage", Basin(station));
            var cube = Spawn("Slot", Basin(station));
            Kill(Vector3.forward * 8f);
            Host.Frames(0.5f);
            Assert.Equal(0, Slots(gun));
            // Unity's != null is false for destroyed objects, so both must still exist.
            Assert.True(material != null && cube != null);
            Assert.Single(All<UpgradeMaterialDrop>());
        }
        using (var room = new Room(1, 2))
            AssertOff(room, room.Load(Level), () => room[2].CustomProperties.Remove("wus:protocol"));
        using (var room = new Room(2, 1))
            AssertOff(room, room.Load(Level), () => PhotonNetwork.CurrentRoom.RemovePlayer(1));
    }

    [Fact]
    public void RestartSceneRemovesTheRackAndCubesFromTheRoom()
    {
        using var room = new Room(1, 2);
        room.Load(Shop);
        var views = All<SlotMaterial>().Concat<Component>(All<ShopSlotDisplay>()).Select(Id).ToList();
        // The six cached IDs are the rack display and its five cubes.
        Assert.Equal(6, PhotonNetwork.CurrentRoom.CachedViewIds.Intersect(views).Count());
        room.Run.RestartScene();
        // RestartScene must take all six out of the room's cache.
        Assert.Empty(PhotonNetwork.CurrentRoom.CachedViewIds.Intersect(views));
    }
}
