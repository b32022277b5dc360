// Stand-in for the game's shop: ShopManager (checkout total and receipt), ShopKeeper (item discount) and WorldSpaceUIValue (the value shown over a held or aimed-at object).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public ExtractionPoint extractionPoint;
    // Thousands, as the run currency.
    public int totalCost;
    // The shopping list last received (PunManager.UpdateShoppingListRPC).
    public int receiptTotal;
    public string[] receiptNames = new string[0];
    public int[] receiptCosts = new int[0];

    private void Awake() => instance = this;

    // Sums the shop items in the checkout and sends the shopping list.
    public void ShopCheck()
    {
        var items = extractionPoint != null ? extractionPoint.ShopItemsInRoom() : new List<ItemAttributes>();
        var names = new string[items.Count];
        var costs = new int[items.Count];
        totalCost = 0;
        for (var i = 0; i < items.Count; i++)
        {
            names[i] = items[i].itemAssetName;
            costs[i] = items[i].value;
            totalCost += costs[i];
        }
        if (!SemiFunc.IsMultiplayer()) PunManager.instance.UpdateShoppingListRPC(totalCost, names, costs, default);
        else if (PhotonNetwork.IsMasterClient) PunManager.instance.photonView.RPC(nameof(PunManager.UpdateShoppingListRPC), RpcTarget.All, totalCost, names, costs);
    }
}

public class ShopKeeper : MonoBehaviour
{
    public PhysGrabObject itemReactObject;
    public Vector2 itemLikeDiscountRange = new(0.1f, 0.3f);
    // Dollars.
    public int itemLikeDiscountMinimumValue = 1000;
    // The last discount's feedback: the object and the amount taken off (thousands).
    public PhysGrabObject discountFeedbackObject;
    public int discountFeedbackAmount;

    // Host API: the player shows the shopkeeper an object; one he likes gets discounted.
    public void React(PhysGrabObject target)
    {
        if (!ItemDiscountTargetValid(target)) return;
        itemReactObject = target;
        ItemDiscountApply();
    }

    public bool ItemDiscountTargetValid(PhysGrabObject target) =>
        target != null && target.TryGetComponent<ItemAttributes>(out var attributes) && attributes.shopItem && attributes.value > 0;

    public bool ItemTargetValid() => itemReactObject != null && itemReactObject.gameObject.activeInHierarchy;

    public void ItemDiscountApply()
    {
        if (!ItemTargetValid() || !itemReactObject.TryGetComponent<ItemAttributes>(out var attributes) || attributes.value <= 0) return;
        var share = Random.Range(itemLikeDiscountRange.x, itemLikeDiscountRange.y);
        var discount = Mathf.Max(Mathf.CeilToInt(attributes.value * share), Mathf.CeilToInt(itemLikeDiscountMinimumValue / 1000f));
        discount = Mathf.Min(discount, attributes.value);
        attributes.value -= discount;
        ItemDiscountLogic(itemReactObject, itemReactObject.centerPoint, discount);
        SemiFunc.ShopUpdateCost();
    }

    public void ItemDiscountLogic(PhysGrabObject target, Vector3 position, int amount)
    {
        discountFeedbackObject = target;
        discountFeedbackAmount = amount;
    }
}

// Keeps what was last shown for 0.2 s.
public class WorldSpaceUIValue : MonoBehaviour
{
    public static WorldSpaceUIValue instance;
    public PhysGrabObject shownObject;
    public int shownValue;
    private float timer;

    private void Awake() => instance = this;

    public void Show(PhysGrabObject target, int value, bool cost, Vector3 offset)
    {
        shownObject = target;
        shownValue = value;
        timer = 0.2f;
    }

    private void Update()
    {
        if (timer <= 0f) return;
        timer -= Time.deltaTime;
        if (timer <= 0f) shownObject = null;
    }
}
