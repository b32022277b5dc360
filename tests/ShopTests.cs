/*
 * Loads the shop through Shop, which resets progress and can destroy the Storefront Shelf object
 * before 1.1 s of frames run. The tests then check the slot-cube rack: where it stands, its cube
 * prices, how cubes at the checkout enter the total and receipt, buying cubes and banking them for
 * the next level, the price shown for a held or aimed cube, and shopkeeper discounts. ForSale
 * lists the cubes still flagged for sale. The tests treat Checkout as a point inside the checkout
 * area.
 */
using UnityEngine;
using WeaponUpgradeStation.Integration;
using Object = UnityEngine.Object;
using Xunit;

namespace WeaponUpgradeStation.Tests;

public class ShopTests
{
    private static readonly Vector3 Checkout = new(0.5f, 0.5f, 0f);

    private static RunManager Shop(bool storefront = true)
    {
        var run = Host.Run();
        run.ResetProgress();
        run.ChangeLevel(RunManager.LevelType.Shop);
        // The shelf is destroyed before any frame runs, so the rack uses its position for a shop
        // without that shelf.
        if (!storefront) Object.Destroy(GameObject.Find("Storefront Shelf"));
        Host.Frames(1.1f);
        return run;
    }

    private static List<SlotMaterial> ForSale() =>
        Object.FindObjectsByType<SlotMaterial>(FindObjectsSortMode.None).Where(cube => cube.ForSale).ToList();

    /// <summary>
    /// Positions must match within 0.01.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f);

    [Fact]
    public void RackOfFiveCubesStandsAboveTheStorefrontShelf()
    {
        using var price = Host.Set("Shop", "SlotPrice", 2500);
        Shop();
        Near(new Vector3(2.5f, 1.35f, 3f), GameObject.Find("Weapon Upgrade Slot Stock").transform.position);
        // A SlotPrice of 2500 shows as 3 thousands on each of the five cubes.
        Assert.Equal(new[] { 3, 3, 3, 3, 3 }, ForSale().Select(cube => cube.PriceThousands));

        Shop(storefront: false);
        Near(new Vector3(2.1f, 0.7f, 0f), GameObject.Find("Weapon Upgrade Slot Stock").transform.position);
        Assert.Equal(5, ForSale().Count);
    }

    [Fact]
    public void CubesInTheCheckoutAreAddedToTheTotalAndReceipt()
    {
        var run = Shop();
        var shop = ShopManager.instance;
        var cubes = ForSale();
        var price = cubes[0].PriceThousands;
        // Nothing is at the checkout yet.
        Assert.False(run.extractionPoint.ShopHasItems());

        cubes[0].transform.position = cubes[1].transform.position = Checkout;
        Host.Frames(0.5f);
        Assert.True(run.extractionPoint.ShopHasItems());
        // Two cubes count 2 × their price in thousands, in the same unit as item values.
        Assert.Equal(2 * price, shop.totalCost);

        var gun = ItemManager.instance.spawnedItems[0];
        // The first spawned item goes to the other side of the checkout, and ShopUpdateCost
        // recomputes the totals.
        gun.transform.position = new Vector3(-0.5f, 0.5f, 0f);
        SemiFunc.ShopUpdateCost();
        Assert.Equal(2 * price + gun.value, shop.totalCost);
        Assert.Equal(2 * price + gun.value, shop.receiptTotal);
        // The item comes first, and both cubes merge into one "Slot material x2" line priced at
        // their sum.
        Assert.Equal(new[] { gun.itemAssetName, "Slot material x2" }, shop.receiptNames);
        Assert.Equal(new[] { gun.value, 2 * price }, shop.receiptCosts);
    }

    [Fact]
    public void BuyingCubesChargesTheRunAndStoresThemForTheTruck()
    {
        var run = Shop();
        var cubes = ForSale().Take(2).ToList();
        var cost = 2 * cubes[0].PriceThousands;
        cubes.ForEach(cube => cube.transform.position = Checkout);

        // One short of the cost: extracting buys nothing, the currency is unchanged and the cubes
        // stay active.
        SemiFunc.StatSetRunCurrency(cost - 1);
        run.extractionPoint.Extract();
        Host.Frames(0.05f);
        Assert.Equal(cost - 1, SemiFunc.StatGetRunCurrency());
        Assert.All(cubes, cube => Assert.True(cube != null && cube.gameObject.activeSelf));

        // One above the cost: both cubes are bought, 1 is left, and the cube objects are
        // destroyed.
        SemiFunc.StatSetRunCurrency(cost + 1);
        run.extractionPoint.Extract();
        Host.Frames(0.05f);
        Assert.Equal(1, SemiFunc.StatGetRunCurrency());
        Assert.All(cubes, cube => Assert.True(cube == null));

        run.ChangeLevel(RunManager.LevelType.Level);
        Host.Frames(0.5f);
        // The bought cubes reappear in the next level marked Banked.
        Assert.Equal(2, Object.FindObjectsByType<SlotMaterial>(FindObjectsSortMode.None).Count(cube => cube.Banked));
    }

    [Fact]
    public void HeldOrAimedCubeShowsItsPrice()
    {
        var run = Shop();
        var cube = ForSale()[0];
        var cubeGrab = cube.GetComponent<PhysGrabObject>();
        var gun = ItemManager.instance.spawnedItems[0];
        var gunGrab = gun.GetComponent<PhysGrabObject>();
        var grabber = run.player.physGrabber;
        var ui = WorldSpaceUIValue.instance;

        // The cube is held while the handgun is aimed at, and the held cube's price is shown, so
        // holding wins over aiming.
        grabber.Grab(cubeGrab);
        grabber.LookAt(gunGrab);
        Host.Frames(0.1f);
        Assert.Equal((cubeGrab, cube.PriceThousands), (ui.shownObject, ui.shownValue));

        grabber.Release();
        Host.Frames(0.1f);
        Assert.Equal((gunGrab, gun.value), (ui.shownObject, ui.shownValue));

        // Aiming alone at the cube also shows its price in thousands.
        grabber.LookAt(cubeGrab);
        Host.Frames(0.1f);
        Assert.Equal((cubeGrab, cube.PriceThousands), (ui.shownObject, ui.shownValue));
    }

    [Fact]
    public void ShopkeeperDiscountsCubesByShareOrMinimum()
    {
        // A SlotPrice of 10000 makes each cube cost 10.
        using var price = Host.Set("Shop", "SlotPrice", 10000);
        var run = Shop();
        var keeper = run.shopKeeper;
        var cube = ForSale()[0];
        var grab = cube.GetComponent<PhysGrabObject>();
        cube.transform.position = Checkout;
        Host.Frames(0.3f);

        // A fixed 25% share of 10 is 2.5, which becomes a cut of 3, so the price and the total
        // both drop to 7.
        keeper.itemLikeDiscountRange = new Vector2(0.25f, 0.25f);
        keeper.React(grab);
        Assert.Equal((7, 3, 7), (cube.PriceThousands, keeper.discountFeedbackAmount, ShopManager.instance.totalCost));
        Assert.Same(grab, keeper.discountFeedbackObject);

        keeper.itemLikeDiscountRange = Vector2.zero;
        // With a zero share, the minimum of 1500 gives a cut of 2: the cube goes from 7 to 5, and
        // the handgun below loses 2 as well.
        keeper.itemLikeDiscountMinimumValue = 1500;
        keeper.React(grab);
        Assert.Equal((5, 2, 5), (cube.PriceThousands, keeper.discountFeedbackAmount, ShopManager.instance.totalCost));

        var gun = ItemManager.instance.spawnedItems[0];
        var before = gun.value;
        keeper.React(gun.GetComponent<PhysGrabObject>());
        Assert.Equal(before - 2, gun.value);
    }
}
