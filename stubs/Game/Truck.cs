// Stand-in for the game's truck and extraction: RoomVolume, ChargingStation, TruckSafetySpawnPoint, ExtractionPoint (haul and shop checkout), ItemVolume and ValuableObject.
using System.Collections.Generic;
using UnityEngine;

// Sits on a trigger box on the RoomVolume layer.
public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

// Charges every item battery in the 1.5 box above it.
public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public Transform chargeBar;
    public Transform crystalCylinder;
    public float chargeRate = 10f;

    private void Start()
    {
        instance = this;
        chargeBar = transform.Find("Charge Bar");
        crystalCylinder = transform.Find("Crystal Cylinder");
    }

    private void Update()
    {
        var charged = new HashSet<ItemBattery>();
        foreach (var hit in Physics.OverlapBox(transform.position + Vector3.up * 0.75f, Vector3.one * 0.75f, transform.rotation,
                     LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore))
        {
            var battery = hit.GetComponentInParent<ItemBattery>();
            if (battery != null && charged.Add(battery)) battery.ChargeBattery(gameObject, chargeRate * Time.deltaTime);
        }
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() => instance = this;
}

public class ExtractionPoint : MonoBehaviour
{
    public bool isShop;
    public GameObject roomVolume;

    private void Start()
    {
        if (isShop) ShopSetup();
    }

    public void ShopSetup()
    {
        ShopManager.instance.extractionPoint = this;
        SemiFunc.ShopUpdateCost();
    }

    // Host API: the extraction is taken (the shop's checkout buys what lies in it).
    public void Extract()
    {
        if (isShop) DestroyAllPhysObjectsInShoppingList();
        else DestroyAllPhysObjectsInHaulList();
    }

    public bool ShopHasItems() => ShopItemsInRoom().Count > 0;

    // Buys every shop item in the checkout room when the run can pay for all of them.
    public void DestroyAllPhysObjectsInShoppingList()
    {
        var items = ShopItemsInRoom();
        var cost = 0;
        foreach (var item in items) cost += item.value;
        if (items.Count == 0 || cost > SemiFunc.StatGetRunCurrency()) return;
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() - cost);
        var stats = StatsManager.instance;
        foreach (var item in items)
        {
            stats.itemsPurchased.TryGetValue(item.itemAssetName, out var owned);
            if (stats.itemDictionary.TryGetValue(item.itemAssetName, out var kind)) stats.SetItemPurchase(kind, owned + 1);
            item.gameObject.SetActive(false);
            Destroy(item.gameObject);
        }
        SemiFunc.ShopUpdateCost();
    }

    // Cashes in the valuables in the extraction room.
    public void DestroyAllPhysObjectsInHaulList()
    {
        foreach (var valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (!InRoom(valuable)) continue;
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + valuable.value);
            valuable.gameObject.SetActive(false);
            Destroy(valuable.gameObject);
        }
    }

    internal List<ItemAttributes> ShopItemsInRoom()
    {
        var items = new List<ItemAttributes>();
        foreach (var item in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
            if (item.shopItem && InRoom(item)) items.Add(item);
        return items;
    }

    private bool InRoom(Component thing)
    {
        foreach (var hit in Physics.OverlapSphere(thing.transform.position, 0.05f, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide))
            if (hit.gameObject == roomVolume) return true;
        return false;
    }
}

// A shelf volume where the shop lays out stock.
public class ItemVolume : MonoBehaviour
{
    public enum ItemSecretShopType { None, Secret }

    public ItemSecretShopType itemSecretShopType;
}

// Loot worth value (thousands) when hauled.
public class ValuableObject : MonoBehaviour
{
    public int value;
}
