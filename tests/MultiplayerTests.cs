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
    internal const string Handgun = "Item Gun Handgun", Prefix = "WeaponUpgradeStation/";

    // A room of this process with multiplayer on and every other player advertising the protocol; leaving restores it all.
    internal sealed class Room : IDisposable
    {
        private readonly IDisposable enable = Host.Set("Multiplayer", "Enable", true);
        internal readonly RunManager Run = RunManager.instance != null ? RunManager.instance : new GameObject("Run").AddComponent<RunManager>();

        internal Room(int local, params int[] others)
        {
            _ = Host.Plugin;
            PhotonNetwork.JoinLocalRoom("wus-tests", local, others);
            foreach (var actor in others) this[actor].CustomProperties["wus:protocol"] = "12";
        }

        internal Player this[int actor] => PhotonNetwork.CurrentRoom.Players[actor];

        // Ready: the session has seen the room before the level sets up its items.
        internal Transform Load(RunManager.LevelType type, float seconds = 0.3f, bool ready = true)
        {
            if (ready) Host.Frames(0.3f);
            Run.ChangeLevel(type);
            Host.Frames(seconds);
            return All<TruckUpgradeStation>().FirstOrDefault()?.transform;
        }

        public void Dispose()
        {
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.LocalPlayer.CustomProperties.Clear();
            Run.ResetProgress();
            enable.Dispose();
        }
    }

    internal static Vector3 Basin(Transform station) => station.position + Vector3.up * 0.15f;

    internal static GameObject Spawn(string prefab, Vector3 at, object[] data = null) =>
        PhotonNetwork.InstantiateRoomObject(prefab, at, Quaternion.identity, 0, data);

    internal static int Slots(Component weapon) => weapon.TryGetComponent<WeaponSlots>(out var slots) ? slots.State.SlotCount : 0;

    internal static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    private static int Id(Component thing) => thing.GetComponent<PhotonView>().ViewID;

    [Fact]
    public void PrefabsAreRegisteredAndTheProtocolAdvertised()
    {
        _ = Host.Plugin;
        Assert.True(Host.Logged("Multiplayer material prefabs registered."));
        var ids = UpgradeDefinition.Types.Select(type => "Material/" + type).Append("Material/Slot").Append("ShopRack").Select(id => Prefix + id);
        Assert.Equal(ids.Order(), ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.Keys.Where(id => id.StartsWith(Prefix)).Order());

        using var room = new Room(1, 2);
        Host.Frames(0.3f);
        Assert.Equal("12", PhotonNetwork.LocalPlayer.CustomProperties["wus:protocol"]);
        using (Host.Set("Multiplayer", "Enable", false))
        {
            Host.Frames(0.3f);
            Assert.Equal("", PhotonNetwork.LocalPlayer.CustomProperties["wus:protocol"]);
        }
    }

    [Fact]
    public void HostSpawnsRoomObjectsAndSendsUpgradedWeapons()
    {
        using var drops = Host.Set("Enemy Drops", "Level1Chance", 1f);
        using var supplies = Host.Set("Station", "SpawnTestSlotMaterial", true);
        using var battery = Host.Set("Station", "TestBatteryMaterials", true);
        using var room = new Room(1, 2);
        room.Run.ResetProgress();
        var station = room.Load(Level);
        var materials = All<UpgradeMaterialDrop>();
        var cubes = All<SlotMaterial>();
        Assert.Equal((4, 4), (materials.Length, cubes.Length));
        Assert.All(materials.Concat<Component>(cubes), supply => Assert.True(Id(supply) > 0));

        room.Run.SpawnEnemy(EnemyParent.Difficulty.Difficulty1, room.Run.extractionPoint.transform.position, health: 10).Health.Hurt(10, Vector3.forward);
        Assert.True(Id(Assert.Single(All<UpgradeMaterialDrop>().Except(materials))) > 0);

        foreach (var supply in materials.Concat<Component>(cubes)) supply.transform.position = new Vector3(-3f, 0.2f, 3f);
        var gun = room.Run.SpawnItem(Handgun, Basin(station), Quaternion.identity).transform;
        var sent = PhotonNetwork.LocalPlayer.CustomProperties;
        var capacity = materials.Where(m => m.Type == UpgradeType.BatteryCapacity).ToArray();
        for (var level = 1; level <= 2; level++)
        {
            capacity[level - 1].transform.position = cubes[level - 1].transform.position = Basin(station);
            Host.Frames(0.5f);
            var bars = gun.GetComponent<ItemBattery>().batteryBars;
            Assert.Equal(new[] { Id(gun), 1, bars, (int)UpgradeType.BatteryCapacity, level }, (int[])sent["wus:slots"]);
            Assert.True(bars > 6);
        }
        Assert.Equal("Level", sent["wus:scene"]);

        // The drop lies in the extraction: hauled, it comes back as truck stock.
        room.Run.extractionPoint.Extract();
        room.Load(Level);
        Assert.True(Id(Assert.Single(All<UpgradeMaterialDrop>(), m => m.Banked)) > 0);

        room.Load(Shop, 1.3f);
        Assert.True(Id(Assert.Single(All<ShopSlotDisplay>())) > 0);
        Assert.Equal(5, All<SlotMaterial>().Length);
        Assert.All(All<SlotMaterial>(), cube => Assert.Equal(cube.PriceThousands, cube.GetComponent<PhotonView>().InstantiationData[3]));
    }

    [Fact]
    public void ClientTakesSnapshotsAndPricesOnlyFromTheMaster()
    {
        using var room = new Room(1, 2, 3);
        room.Run.ChangeLevel(Level);
        // Made while this client is still master, they stand for the master's room objects.
        var gun = room.Run.SpawnItem(Handgun, Vector3.up, Quaternion.identity).transform;
        var cube = Spawn(Prefix + "Material/Slot", Vector3.right, new object[] { 0.2f, 0.2f, 0.2f, 4 }).GetComponent<SlotMaterial>();
        var master = room[2];
        var slots = new[] { Id(gun), 1, 9, (int)UpgradeType.Damage, 2 };
        // Sent before this client entered the scene, then for another scene, then malformed, then good.
        foreach (var (scene, sent) in new[] { ("Level", slots), ("Shop", slots), ("Level", slots[..4]), ("Level", slots) })
        {
            Assert.Equal(0, Slots(gun));
            master.CustomProperties["wus:scene"] = scene;
            master.CustomProperties["wus:time"] = PhotonNetwork.ServerTimestamp;
            master.CustomProperties["wus:slots"] = sent;
            PhotonNetwork.SetMasterClient(master);
            Host.Frames(0.3f);
        }
        var slot = gun.GetComponent<WeaponSlots>().State.GetSlot(0);
        Assert.Equal((1, UpgradeType.Damage, 2, 9), (Slots(gun), slot.Type, slot.Level, gun.GetComponent<ItemBattery>().batteryBars));

        Assert.Equal((true, 4), (cube.ForSale, cube.PriceThousands));
        cube.GetComponent<PhotonView>().ReceiveRpc("ReceiveSalePrice", room[3], 9);
        Assert.Equal(4, cube.PriceThousands);
        cube.GetComponent<PhotonView>().ReceiveRpc("ReceiveSalePrice", master, 7);
        Assert.Equal(7, cube.PriceThousands);
    }

    [Fact]
    public void PlayerWithoutTheProtocolOrNewMasterTurnsItOff()
    {
        using var drops = Host.Set("Enemy Drops", "Level1Chance", 1f);
        void AssertOff(Room room, Transform station, Action turnOff)
        {
            turnOff();
            Host.Frames(0.3f);
            var gun = room.Run.SpawnItem(Handgun, Basin(station), Quaternion.identity).transform;
            var material = Spawn(Prefix + "Material/Damage", Basin(station));
            var cube = Spawn(Prefix + "Material/Slot", Basin(station));
            room.Run.SpawnEnemy(EnemyParent.Difficulty.Difficulty1, new Vector3(0f, 0f, 8f), health: 10).Health.Hurt(10, Vector3.forward);
            Host.Frames(0.5f);
            Assert.Equal(0, Slots(gun));
            Assert.True(material != null && cube != null, "nothing resolved");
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
        room.Load(Shop, 1.3f);
        var views = All<SlotMaterial>().Concat<Component>(All<ShopSlotDisplay>()).Select(Id).ToList();
        Assert.Equal(6, views.Count);
        Assert.Subset(PhotonNetwork.CurrentRoom.CachedViewIds, views.ToHashSet());
        room.Run.RestartScene();
        Assert.Empty(PhotonNetwork.CurrentRoom.CachedViewIds.Intersect(views));
    }
}
