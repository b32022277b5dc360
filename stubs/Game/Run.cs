// Stand-in for the game's run: SemiFunc's checks, RunManager, StatsManager (run stats, owned items, saves), PunManager (item names, shopping list), ItemManager and Item.
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunIs(RunManager.LevelType.Level);
    public static bool RunIsLobby() => RunIs(RunManager.LevelType.Lobby);
    public static bool RunIsShop() => RunIs(RunManager.LevelType.Shop);
    private static bool RunIs(RunManager.LevelType type) => RunManager.instance != null && RunManager.instance.levelCurrent == type;

    // Run currency is kept in thousands.
    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];
    public static int StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;

    public static void ShopUpdateCost()
    {
        if (ShopManager.instance != null) ShopManager.instance.ShopCheck();
    }
}

// One persistent object holds the run's managers; its Awake adds them. Levels are in Level.cs.
public partial class RunManager : MonoBehaviour
{
    public enum LevelType { Menu, Lobby, Level, Shop }

    public static RunManager instance;
    public LevelType levelCurrent = LevelType.Menu;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        gameObject.AddComponent<StatsManager>();
        gameObject.AddComponent<ItemManager>();
        PhotonNetwork.AllocateViewID(gameObject.AddComponent<PhotonView>());
        gameObject.AddComponent<PunManager>();
    }

    public void ResetProgress() => StatsManager.instance.ResetRun();
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> itemsPurchased = new();
    // Instance names of the owned items ("Item Gun Handgun/1") and their number.
    public Dictionary<string, int> item = new();
    public List<string> takenItemNames = new();
    public Dictionary<string, int> runStats = new();
    public string saveFileCurrent;

    public static string SaveFolder => Path.Combine(Application.persistentDataPath, "saves");

    private void Awake()
    {
        instance = this;
        itemDictionary = ItemCatalog.Build();
        ResetRun();
    }

    internal void ResetRun()
    {
        runStats = new Dictionary<string, int> { ["level"] = 0, ["currency"] = 0 };
        itemsPurchased.Clear();
        item.Clear();
        takenItemNames.Clear();
    }

    public void SetItemPurchase(Item _item, int value)
    {
        itemsPurchased[_item.itemAssetName] = value;
        for (var number = 1; number <= value; number++) item[_item.itemAssetName + "/" + number] = number;
    }

    // Gives a level's item the first free instance name of its kind.
    public void ItemFetchName(string itemName, ItemAttributes itemAttributes, int viewID)
    {
        foreach (var name in item.Keys)
        {
            if (!name.StartsWith(itemName + "/") || takenItemNames.Contains(name)) continue;
            takenItemNames.Add(name);
            PunManager.instance.SetItemName(name, itemAttributes, viewID);
            return;
        }
    }

    public int GetRunStatSaveLevel() => runStats["level"];

    public void SaveGame(string fileName)
    {
        saveFileCurrent = fileName;
        WriteSave(fileName);
    }

    public void LoadGame(string fileName, List<string> playerNames)
    {
        var path = Path.Combine(SaveFolder, fileName + ".save");
        if (!File.Exists(path)) return;
        ResetRun();
        saveFileCurrent = fileName;
        foreach (var line in File.ReadAllLines(path))
        {
            var parts = line.Split('\t');
            if (parts.Length != 3 || !int.TryParse(parts[2], out var value)) continue;
            if (parts[0] == "stat") runStats[parts[1]] = value;
            else if (itemDictionary.TryGetValue(parts[1], out var owned)) SetItemPurchase(owned, value);
        }
    }

    public void SaveFileCreate(string fileName, bool multiplayer)
    {
        ResetRun();
        saveFileCurrent = fileName;
        WriteSave(fileName);
    }

    private void WriteSave(string fileName)
    {
        Directory.CreateDirectory(SaveFolder);
        var lines = new List<string>();
        foreach (var stat in runStats) lines.Add("stat\t" + stat.Key + "\t" + stat.Value);
        foreach (var owned in itemsPurchased) lines.Add("item\t" + owned.Key + "\t" + owned.Value);
        File.WriteAllLines(Path.Combine(SaveFolder, fileName + ".save"), lines);
    }
}

public class PunManager : MonoBehaviour
{
    public class ItemSpawn
    {
        public string itemName;
        public Vector3 position;
        public Quaternion rotation;
    }

    public static PunManager instance;
    public PhotonView photonView;

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    public void SetItemName(string name, ItemAttributes itemAttributes, int viewID)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(SetItemNameRPC), RpcTarget.All, name, viewID);
        else SetItemNameLOGIC(name, viewID, itemAttributes);
    }

    [PunRPC]
    public void SetItemNameRPC(string name, int viewID) => SetItemNameLOGIC(name, viewID, null);

    public void SetItemNameLOGIC(string name, int viewID, ItemAttributes itemAttributes)
    {
        if (itemAttributes == null && PhotonView.Find(viewID) is PhotonView view) itemAttributes = view.GetComponent<ItemAttributes>();
        if (itemAttributes != null) itemAttributes.instanceName = name;
    }

    [PunRPC]
    public void UpdateShoppingListRPC(int totalCost, string[] names, int[] costs, PhotonMessageInfo _info)
    {
        if (ShopManager.instance == null) return;
        ShopManager.instance.receiptTotal = totalCost;
        ShopManager.instance.receiptNames = names;
        ShopManager.instance.receiptCosts = costs;
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new();

    private void Awake() => instance = this;

    // Spawns the level's own items (in the shop: the stock for sale), then outside the shop every
    // owned item in the truck, each named as the game names owned items.
    public void ItemsInitialize(List<PunManager.ItemSpawn> levelItems)
    {
        spawnedItems.Clear();
        StatsManager.instance.takenItemNames.Clear();
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var shop = SemiFunc.RunIsShop();
        foreach (var spawn in levelItems)
        {
            var forSale = Spawn(spawn.itemName, spawn.position, spawn.rotation);
            if (forSale != null) forSale.shopItem = shop;
        }
        if (shop) return;
        var stats = StatsManager.instance;
        var index = 0;
        foreach (var owned in new List<KeyValuePair<string, int>>(stats.itemsPurchased))
        {
            if (!stats.itemDictionary.TryGetValue(owned.Key, out var kind) || !kind.physicalItem) continue;
            for (var i = 0; i < owned.Value; i++)
            {
                var spawned = Spawn(owned.Key, RunManager.TruckItemPosition(index++), Quaternion.identity);
                if (spawned != null) stats.ItemFetchName(owned.Key, spawned, spawned.GetComponent<PhotonView>().ViewID);
            }
        }
    }

    private ItemAttributes Spawn(string itemName, Vector3 position, Quaternion rotation)
    {
        var spawned = RunManager.instance.SpawnItem(itemName, position, rotation);
        var attributes = spawned != null ? spawned.GetComponent<ItemAttributes>() : null;
        if (attributes != null) spawnedItems.Add(attributes);
        return attributes;
    }
}

public class Item : ScriptableObject
{
    public string itemAssetName;
    public bool physicalItem = true;
}
