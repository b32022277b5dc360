/*
 * Checks that a test-weapon station grants each enabled weapon once per run, places it in front of
 * the station, and keeps upgrades tied to the weapon's instance name across level loads. The tests
 * drive a solo run or a multiplayer Room and read purchase counts from StatsManager. They also
 * count scene items by asset name, and each Station handle is scoped with using.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;
using static RunManager.LevelType;
using static WeaponUpgradeStation.Tests.MultiplayerTests;

namespace WeaponUpgradeStation.Tests;

public class TestWeaponTests
{
    private const string Sword = "Item Melee Sword";

    /// <summary>
    /// Searches every ItemAttributes in the scene, so a length of 1 shows that exactly one copy was
    /// spawned.
    /// </summary>
    private static ItemAttributes[] Held(string name) => All<ItemAttributes>().Where(item => item.itemAssetName == name).ToArray();
    /// <summary>
    /// A weapon that was never purchased has no entry and reads as 0.
    /// </summary>
    private static int Owned(string name) => StatsManager.instance.itemsPurchased.GetValueOrDefault(name);

    [Fact]
    public void SoloRunIsGrantedEachEnabledWeaponOnce()
    {
        var run = NewRun();
        run.ChangeLevel(Level);
        Assert.Equal((0, 0), (Owned(Handgun), Owned(Sword)));
        using (Station("SpawnTestHandgun"))
        {
            // The shop grants nothing, and the two level loads that follow still leave one
            // purchase and one item, so the grant is not repeated.
            run.ChangeLevel(Shop);
            Assert.Equal(0, Owned(Handgun));
            run.ChangeLevel(Level);
            run.ChangeLevel(Level);
            Assert.Equal((1, 1, 0), (Owned(Handgun), Held(Handgun).Length, Owned(Sword)));
        }
        run.ResetProgress();
        using var sword = Station("SpawnTestSword");
        // A lobby load also triggers the grant.
        run.ChangeLevel(Lobby);
        Assert.Equal((1, 1, 0), (Owned(Sword), Held(Sword).Length, Owned(Handgun)));
        run.ResetProgress();
        var catalog = StatsManager.instance.itemDictionary;
        // With the sword removed from the catalog, the station logs it and grants nothing; finally
        // puts the entry back so later tests see the full catalog.
        catalog.Remove(Sword, out var item);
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
        using var handgun = Station("SpawnTestHandgun");
        using var sword = Station("SpawnTestSword");
        using var room = new Room(1, 2);
        // Item setup runs before the session has seen the room.
        var station = room.Load(Level, ready: false);
        Assert.Equal((1, 1, 1, 1), (Owned(Handgun), Owned(Sword), Held(Handgun).Length, Held(Sword).Length));
        // 1.35 ahead of the station (0.58, 0.04, 1.38), 0.35 up, 0.38 to each side.
        Assert.True(Vector3.Distance(new Vector3(0.758f, 0.39f, 0.366f), Held(Handgun)[0].transform.position) < 0.01f);
        Assert.True(Vector3.Distance(new Vector3(0.405f, 0.39f, -0.307f), Held(Sword)[0].transform.position) < 0.01f);
        // The late handgun is named as an owned one, so its upgrade comes back at the next level.
        Held(Handgun)[0].transform.position = Basin(station);
        // The handgun, a Damage upgrade and a Slot upgrade share the basin, and half a second of
        // frames lets the station apply them.
        Spawn("Damage", Basin(station));
        Spawn("Slot", Basin(station));
        Host.Frames(0.5f);
        Assert.Equal(1, Slots(Held(Handgun)[0]));
        // After the reload the single handgun is still named "/1" and keeps its one slot.
        room.Load(Level);
        Assert.Equal((Handgun + "/1", 1), (Held(Handgun).Single().instanceName, Slots(Held(Handgun).Single())));
    }

    [Fact]
    public void OwnedHandgunInTheTruckGetsItsUpgradedNameBack()
    {
        using var handgun = Station("SpawnTestHandgun");
        using var room = new Room(1, 2);
        var stats = StatsManager.instance;
        // Two purchases give instances named "/1" and "/2".
        stats.SetItemPurchase(stats.itemDictionary[Handgun], 2);
        var station = room.Load(Level);
        Held(Handgun).Single(item => item.instanceName == Handgun + "/2").transform.position = Basin(station);
        Spawn("Damage", Basin(station));
        Spawn("Slot", Basin(station));
        Host.Frames(0.5f);
        // The run is down to one handgun; its upgrades stay recorded under "/2".
        stats.SetItemPurchase(stats.itemDictionary[Handgun], 1);
        room.Load(Level);
        var truck = Held(Handgun).Single();
        Assert.Equal((Handgun + "/2", 1), (truck.instanceName, Slots(truck)));
        // "/2" taken, then outside the truck: the game's own naming.
        foreach (var at in new[] { RunManager.TruckItemPosition(1), room.Run.extractionPoint.transform.position })
        {
            var item = room.Run.SpawnItem(Handgun, at, Quaternion.identity).GetComponent<ItemAttributes>();
            stats.ItemFetchName(Handgun, item, item.GetComponent<PhotonView>().ViewID);
            Assert.Equal(Handgun + "/1", item.instanceName);
            // Clearing the taken names keeps the first spawn's claim from affecting the second
            // one's name.
            stats.takenItemNames.Clear();
        }
    }
}
