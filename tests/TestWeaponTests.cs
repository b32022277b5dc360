using Photon.Pun;
using UnityEngine;
using WeaponUpgradeStation.Integration;
using Object = UnityEngine.Object;
using Xunit;
using static RunManager.LevelType;
using static WeaponUpgradeStation.Tests.MultiplayerTests;

namespace WeaponUpgradeStation.Tests;

public class TestWeaponTests
{
    private const string Sword = "Item Melee Sword";

    private static ItemAttributes[] Held(string name) => All<ItemAttributes>().Where(item => item.itemAssetName == name).ToArray();

    private static int Owned(string name) => StatsManager.instance.itemsPurchased.GetValueOrDefault(name);

    private static RunManager NewRun()
    {
        _ = Host.Plugin;
        var run = RunManager.instance != null ? RunManager.instance : new GameObject("Run").AddComponent<RunManager>();
        run.ResetProgress();
        return run;
    }

    [Fact]
    public void SoloRunIsGrantedEachEnabledWeaponOnce()
    {
        var run = NewRun();
        run.ChangeLevel(Level);
        Assert.Equal((0, 0), (Owned(Handgun), Owned(Sword)));
        using (Host.Set("Station", "SpawnTestHandgun", true))
        {
            run.ChangeLevel(Shop);
            Assert.Equal(0, Owned(Handgun));
            run.ChangeLevel(Level);
            run.ChangeLevel(Level);
            Assert.Equal((1, 1, 0), (Owned(Handgun), Held(Handgun).Length, Owned(Sword)));
        }
        run = NewRun();
        using var sword = Host.Set("Station", "SpawnTestSword", true);
        run.ChangeLevel(Lobby);
        Assert.Equal((1, 1, 0), (Owned(Sword), Held(Sword).Length, Owned(Handgun)));

        run.ResetProgress();
        var catalog = StatsManager.instance.itemDictionary;
        var item = catalog[Sword];
        catalog.Remove(Sword);
        try
        {
            run.ChangeLevel(Lobby);
            Assert.True(Host.Logged(Sword + " is missing from the item catalog"));
            Assert.Equal(0, Owned(Sword));
        }
        finally { catalog[Sword] = item; }
    }

    [Fact]
    public void HostGetsThemInFrontOfTheStation()
    {
        using var handgun = Host.Set("Station", "SpawnTestHandgun", true);
        using var sword = Host.Set("Station", "SpawnTestSword", true);
        NewRun();
        using var room = new Room(1, 2);
        // Item setup runs before the session has seen the room.
        var station = room.Load(Level, 0.5f, ready: false);
        Assert.Equal((1, 1), (Owned(Handgun), Owned(Sword)));
        Assert.Equal((1, 1), (Held(Handgun).Length, Held(Sword).Length));
        // 1.35 ahead and 0.35 up, the handgun 0.38 to the station's right and the sword 0.38 to its left.
        Vector3 gun = Held(Handgun)[0].transform.position, blade = Held(Sword)[0].transform.position;
        var ahead = (gun + blade) * 0.5f - station.position;
        Assert.Equal(0.35f, ahead.y, 0.01f);
        Assert.Equal(1.35f, new Vector2(ahead.x, ahead.z).magnitude, 0.01f);
        Assert.True(Vector3.Distance(gun - blade, station.right * 0.76f) < 0.01f);
    }

    [Fact]
    public void OwnedHandgunInTheTruckGetsItsUpgradedNameBack()
    {
        using var handgun = Host.Set("Station", "SpawnTestHandgun", true);
        var run = NewRun();
        var stats = StatsManager.instance;
        stats.SetItemPurchase(stats.itemDictionary[Handgun], 2);
        run.ChangeLevel(Level);
        Host.Frames(0.3f);
        var station = All<TruckUpgradeStation>().Single().transform;
        Held(Handgun).Single(item => item.instanceName == Handgun + "/2").transform.position = Basin(station);
        Spawn(Prefix + "Material/Damage", Basin(station));
        Spawn(Prefix + "Material/Slot", Basin(station));
        Host.Frames(0.5f);
        // The run is down to one handgun; its upgrades stay recorded under "/2".
        stats.SetItemPurchase(stats.itemDictionary[Handgun], 1);

        using var room = new Room(1, 2);
        room.Load(Level);
        var truck = Held(Handgun).Single();
        Assert.Equal((Handgun + "/2", 1), (truck.instanceName, Slots(truck)));

        ItemAttributes Named(Vector3 at)
        {
            var item = room.Run.SpawnItem(Handgun, at, Quaternion.identity).GetComponent<ItemAttributes>();
            stats.ItemFetchName(Handgun, item, item.GetComponent<PhotonView>().ViewID);
            return item;
        }
        Assert.Equal(Handgun + "/1", Named(RunManager.TruckItemPosition(1)).instanceName);
        stats.takenItemNames.Clear();
        Assert.Equal(Handgun + "/1", Named(room.Run.extractionPoint.transform.position).instanceName);
    }
}
