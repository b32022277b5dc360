/*
 * Checks the material store kept between levels. Materials left in the extraction room are banked,
 * come back by the truck station in the next level and are used up by the station, and an owned
 * upgraded weapon gets its slots back. The last test saves and loads through StatsManager and
 * reads each save's XML inventory file to check that the file follows its own save checkpoint.
 * Start resets progress, and every Load waits 0.5 s of frames after the level change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using UnityEngine;
using WeaponUpgradeStation.Integration;
using WeaponUpgradeStation.Upgrades;
using Xunit;
using Object = UnityEngine.Object;

namespace WeaponUpgradeStation.Tests;

public class InventoryTests
{
    private const string Handgun = "Item Gun Handgun";

    private static RunManager Start()
    {
        var run = Host.Run();
        run.ResetProgress();
        return Load(run, RunManager.LevelType.Level);
    }

    private static RunManager Load(RunManager run, RunManager.LevelType type)
    {
        run.ChangeLevel(type);
        Host.Frames(0.5f);
        return run;
    }

    private static UpgradeMaterialDrop Fire() =>
        UpgradeMaterialDrop.SpawnMaterial(UpgradeType.Fire, new Vector3(0f, 0.5f, 8f)).GetComponent<UpgradeMaterialDrop>();

    private static void Bank(RunManager run, params Component[] items)
    {
        // Every item is first moved to (1, 0.5, 12). In the first test such an item is gone after
        // Extract, while one left at (0, 0.5, 8) stays.
        foreach (var item in items) item.transform.position = new Vector3(1f, 0.5f, 12f);
        run.extractionPoint.Extract();
        Host.Frames(0.05f);
    }

    // Lays the items side by side in the station's basin and lets it poll.
    private static void Basin(params Component[] items)
    {
        var station = Object.FindObjectsByType<TruckUpgradeStation>(FindObjectsSortMode.None).Single().transform;
        // Items sit 0.6 apart along the station's local x, starting at -0.6, so of three items the
        // middle one lands at the centre. That middle item is the weapon wherever one is passed.
        for (var i = 0; i < items.Length; i++) items[i].transform.position = station.TransformPoint(new Vector3((i - 1) * 0.6f, 0.15f, 0f));
        Host.Frames(0.5f);
    }

    /// <summary>
    /// Only meant for SlotMaterial and UpgradeMaterialDrop, which each carry their own Banked flag.
    /// </summary>
    private static List<T> Banked<T>() where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None)
        .Where(item => item is SlotMaterial cube ? cube.Banked : (item as UpgradeMaterialDrop).Banked).ToList();

    private static ItemAttributes OwnedHandgun() => ItemManager.instance.spawnedItems.Single(item => item.itemAssetName == Handgun);

    [Fact]
    public void MaterialsInTheExtractionRoomAreBanked()
    {
        var run = Start();
        var inside = Fire();
        var outside = Fire();
        Bank(run, inside);
        // Uses == rather than Assert.Null because UnityEngine.Object's == reports a destroyed
        // object as null.
        Assert.True(inside == null);
        Assert.True(outside != null);

        Load(run, RunManager.LevelType.Shop);
        var atCheckout = Fire();
        atCheckout.transform.position = new Vector3(0.5f, 0.5f, 0f);
        // The haul clean-up at the shop checkout leaves the material there alone. The next level
        // then holds only the one Fire banked earlier.
        run.extractionPoint.DestroyAllPhysObjectsInHaulList();
        Host.Frames(0.05f);
        Assert.True(atCheckout != null);

        Load(run, RunManager.LevelType.Level);
        Assert.Single(Banked<UpgradeMaterialDrop>());
    }

    [Fact]
    public void TruckStockIsBankedAndUsingItLowersTheStore()
    {
        var run = Start();
        Bank(run, Fire(), Fire(), Fire());
        Load(run, RunManager.LevelType.Level);
        var stock = Banked<UpgradeMaterialDrop>();
        Assert.Equal(3, stock.Count);
        var station = Object.FindObjectsByType<TruckUpgradeStation>(FindObjectsSortMode.None).Single().transform.position;
        Assert.All(stock, fire => Assert.True(Vector3.Distance(fire.transform.position, station) < 2f));

        Bank(run, stock[0]);
        Basin(stock[1], stock[2]);
        Load(run, RunManager.LevelType.Level);
        // One Fire is banked again and two go into the basin with no weapon. That leaves one
        // banked slot cube and one banked Fire in the next level.
        Assert.Equal((1, 1), (Banked<SlotMaterial>().Count, Banked<UpgradeMaterialDrop>().Count));

        var gun = run.SpawnItem(Handgun, Vector3.zero, Quaternion.identity);
        Basin(Banked<UpgradeMaterialDrop>()[0], gun.transform, Banked<SlotMaterial>()[0]);
        Assert.Equal(1, gun.GetComponent<WeaponSlots>().State.SlotCount);
        Load(run, RunManager.LevelType.Level);
        // The Fire and the cube used in the upgrade are gone from the store in the next level.
        Assert.Empty(Banked<SlotMaterial>());
        Assert.Empty(Banked<UpgradeMaterialDrop>());
    }

    [Fact]
    public void UpgradedWeaponGetsItsSlotsBackWhenALevelNamesIt()
    {
        var run = Start();
        var stats = StatsManager.instance;
        stats.SetItemPurchase(stats.itemDictionary[Handgun], 1);
        Load(run, RunManager.LevelType.Level);
        Basin(Fire(), OwnedHandgun(), UpgradeMaterialDrop.SpawnSlotMaterial(Vector3.zero));
        Assert.Equal(1, OwnedHandgun().GetComponent<WeaponSlots>().State.SlotCount);

        Load(run, RunManager.LevelType.Level);
        var slot = OwnedHandgun().GetComponent<WeaponSlots>().State.GetSlot(0);
        Assert.Equal((UpgradeType.Fire, 1), (slot.Type, slot.Level));
        // The slot comes back when the next level spawns the handgun again. The log line names it
        // by its asset name followed by /1.
        Assert.True(Host.Logged("restored weapon " + Handgun + "/1"));
    }

    /// <summary>
    /// The inventory file is named by the hex SHA-256 of the save name's UTF-8 bytes and sits in a
    /// WeaponUpgradeStation folder under Host.ConfigFolder.
    /// </summary>
    private static string InventoryFile(string save) => Path.Combine(Host.ConfigFolder, "WeaponUpgradeStation",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(save))) + ".xml");

    // Saves under the name and reads back the file: the slot cubes, then each element's attribute values.
    private static string Saved(string save)
    {
        StatsManager.instance.SaveGame(save);
        var file = XElement.Load(InventoryFile(save));
        // An empty inventory reads "0": no slot cubes and no child elements.
        return file.Attribute("slotCubes").Value + string.Concat(file.Descendants().Select(e => " " + string.Join(",", e.Attributes().Select(a => a.Value))));
    }

    private static void Open(string save) => StatsManager.instance.LoadGame(save, new List<string>());

    [Fact]
    public void SaveAndLoadKeepTheInventoryOfTheSameCheckpoint()
    {
        var run = Start();
        var stats = StatsManager.instance;
        stats.SetItemPurchase(stats.itemDictionary[Handgun], 1);
        Load(run, RunManager.LevelType.Level);
        Basin(Fire(), Fire());
        Basin(Fire(), OwnedHandgun(), UpgradeMaterialDrop.SpawnSlotMaterial(Vector3.zero));
        Bank(run, Fire());
        // One slot cube is left over from the first basin (two Fires, no weapon). Then comes a
        // Fire entry for the banked material, followed by the handgun and its Fire slot.
        var full = "1 Fire,1 " + Handgun + "/1 Fire,1";
        Assert.Equal(full, Saved("inv full"));

        run.ResetProgress();
        // "inv probe" is a scratch save, written only to read back the current inventory.
        Assert.Equal("0", Saved("inv probe"));
        Open("inv full");
        Assert.Equal(full, Saved("inv full"));
        // A newly created save starts with an empty inventory, even after loading the full one.
        stats.SaveFileCreate("inv new", false);
        Assert.Equal("0", Saved("inv probe"));

        void LoadsEmpty()
        {
            Open("inv full");
            Open("inv new");
            Assert.Equal("0", Saved("inv probe"));
        }
        LoadsEmpty();
        // A file copied from another save is refused as belonging to another checkpoint, and a
        // file that is not valid XML fails to load. Both leave the inventory empty and are logged.
        File.Copy(InventoryFile("inv full"), InventoryFile("inv new"));
        LoadsEmpty();
        Assert.True(Host.Logged("does not match this save checkpoint"));
        File.WriteAllText(InventoryFile("inv new"), "<broken");
        LoadsEmpty();
        Assert.True(Host.Logged("inventory load failed"));
    }
}
