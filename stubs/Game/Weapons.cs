// Stand-in for the game's weapons: ItemGun, ItemGunBullet, HurtCollider, ItemMelee, ItemBattery, BatteryVisualLogic, ItemAttributes and the weapon part of the item catalogue.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public string itemAssetName;
    // The owned item's name in the run ("Item Gun Handgun/1"), set when a level names its items.
    public string instanceName;
    public bool shopItem;
    // Price in thousands.
    public int value;

    // An item that starts without a name, outside the shop's stock, takes the first free owned name
    // of its kind on the master or in solo play, as the level's items are named.
    private void Start()
    {
        if (string.IsNullOrEmpty(instanceName) && !shopItem && SemiFunc.IsMasterClientOrSingleplayer())
            StatsManager.instance.ItemFetchName(itemAssetName, this, GetComponent<PhotonView>().ViewID);
    }
}

public class ItemBattery : MonoBehaviour
{
    public int batteryBars = 6;
    // Percentage of the whole battery.
    public float batteryLife = 100f;
    // Bars left.
    public int batteryLifeInt;
    public ItemAttributes itemAttributes;

    private void Awake()
    {
        itemAttributes = GetComponent<ItemAttributes>();
        BatteryStateInitialize();
    }

    private void Update() => BatteryStateInitialize();

    public void BatteryStateInitialize()
    {
        batteryLife = Mathf.Clamp(batteryLife, 0f, 100f);
        batteryLifeInt = Mathf.Clamp(Mathf.CeilToInt(batteryLife * batteryBars / 100f - 0.01f), 0, batteryBars);
    }

    public void RemoveFullBar(int bars)
    {
        if (batteryBars <= 0) return;
        batteryLife = Mathf.Max(0f, batteryLife - 100f * bars / batteryBars);
        BatteryStateInitialize();
    }

    public void ChargeBattery(GameObject chargerObject, float chargeAmount)
    {
        batteryLife = Mathf.Min(100f, batteryLife + chargeAmount);
        BatteryStateInitialize();
    }
}

// The bar display: rebuilt when it is given another battery.
public class BatteryVisualLogic : MonoBehaviour
{
    public ItemBattery itemBattery;
    public ItemBattery itemBatteryPrev;
    public int batteryBars;

    private void Awake() => itemBattery = GetComponentInParent<ItemBattery>();

    private void Update()
    {
        if (itemBattery == itemBatteryPrev) return;
        itemBatteryPrev = itemBattery;
        BatteryBarsSet();
    }

    public void BatteryBarsSet() => batteryBars = itemBattery != null ? itemBattery.batteryBars : 0;
}

// Hurts the enemies its box overlaps.
public class HurtCollider : MonoBehaviour
{
    public int enemyDamage;
    public Vector3 hitExtents = new(0.2f, 0.2f, 0.2f);

    // Returns whether it took health off any enemy.
    public bool Hit()
    {
        var hurt = false;
        var seen = new HashSet<Enemy>();
        foreach (var hit in Physics.OverlapBox(transform.position, hitExtents, transform.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            var enemy = hit.GetComponentInParent<Enemy>();
            if (enemy != null && seen.Add(enemy) && EnemyHurt(enemy)) hurt = true;
        }
        return hurt;
    }

    public bool EnemyHurt(Enemy _enemy)
    {
        var health = _enemy != null ? _enemy.Health : null;
        if (health == null || health.dead) return false;
        var before = health.healthCurrent;
        health.Hurt(enemyDamage, transform.forward);
        return health.healthCurrent < before;
    }
}

public class ItemGunBullet : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public Vector3 hitPosition;
    public bool bulletHit;

    private void Awake() => hurtCollider = GetComponentInChildren<HurtCollider>(true);

    // Moves the hurt collider to where the bullet ended and, on the authority, hurts what it hit.
    public void ActivateAll()
    {
        hurtCollider.transform.position = hitPosition;
        if (bulletHit && SemiFunc.IsMasterClientOrSingleplayer()) hurtCollider.Hit();
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}

public class ItemGun : MonoBehaviour
{
    public int numberOfBullets = 1;
    // Battery percentage one shot spends.
    public float batteryDrain = 100f / 6f;
    public float gunRange = 50f;
    public GameObject bulletPrefab;
    public ItemBattery battery;
    private PhotonView photonView;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        battery = GetComponent<ItemBattery>();
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    // Host API: pulls the trigger.
    public void Shoot() => StateShooting(true);

    // The trigger's first frame (all the stand-in runs): a gun with no bar left clicks and its last charge is spent; otherwise it fires.
    public void StateShooting(bool start)
    {
        if (battery != null && battery.batteryLifeInt <= 0)
        {
            battery.batteryLife = 0f;
            return;
        }
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ShootRPC), RpcTarget.All);
        else ShootRPC(default);
    }

    [PunRPC]
    public void ShootRPC(PhotonMessageInfo _info)
    {
        if (battery != null) battery.batteryLife -= batteryDrain;
        var shooter = ShooterViewId();
        for (var i = 0; i < numberOfBullets; i++)
        {
            var hit = FirstHit(out var end);
            ShootBulletRPC(end, hit, shooter, false, _info);
        }
    }

    // The last bool stands for a second firing mode the stand-in's guns don't have.
    [PunRPC]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, int photonViewId, bool _wildCardBullet, PhotonMessageInfo _info)
    {
        if (bulletPrefab == null) return;
        var bullet = Instantiate(bulletPrefab, transform.position, transform.rotation);
        bullet.SetActive(true);
        var logic = bullet.GetComponent<ItemGunBullet>();
        logic.hitPosition = _endPosition;
        logic.bulletHit = _hit;
        logic.ActivateAll();
    }

    private bool FirstHit(out Vector3 end)
    {
        end = transform.position + transform.forward * gunRange;
        var nearest = float.PositiveInfinity;
        foreach (var hit in Physics.RaycastAll(transform.position, transform.forward, gunRange, ~LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(transform) || hit.distance >= nearest) continue;
            nearest = hit.distance;
            end = hit.point;
        }
        return !float.IsPositiveInfinity(nearest);
    }

    private int ShooterViewId()
    {
        if (physGrabObject != null)
            foreach (var grabber in physGrabObject.playerGrabbing)
                if (grabber != null && grabber.playerAvatar != null) return grabber.playerAvatar.photonView.ViewID;
        return PlayerAvatar.instance != null ? PlayerAvatar.instance.photonView.ViewID : -1;
    }
}

public class ItemMelee : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public ItemBattery battery;
    // Battery percentage a hit on a player spends.
    public float batteryDrain = 10f;
    private PhotonView photonView;

    private void Awake()
    {
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
        battery = GetComponent<ItemBattery>();
        photonView = GetComponent<PhotonView>();
    }

    // Host API: one swing; a swing that hurts an enemy costs a bar.
    public void Swing()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !hurtCollider.Hit()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(SwingHitRPC), RpcTarget.All, true);
        else SwingHitRPC(true);
    }

    [PunRPC]
    public void SwingHitRPC(bool durabilityLoss)
    {
        if (durabilityLoss && battery != null) battery.RemoveFullBar(1);
    }

    [PunRPC]
    public void EnemyOrPVPSwingHitRPC(bool _playerHit)
    {
        if (_playerHit && battery != null) battery.batteryLife -= batteryDrain;
    }
}

// The weapons of the item catalogue, built as inactive prefabs kept across scenes and put in the
// Photon pool as "Items/<name>".
internal static class ItemCatalog
{
    internal static readonly string[] Names = { "Item Gun Handgun", "Item Gun Shotgun", "Item Melee Sword" };

    internal static Dictionary<string, Item> Build()
    {
        return new Dictionary<string, Item>
        {
            [Names[0]] = Weapon(Names[0], 5, 6, false, 1, 30),
            [Names[1]] = Weapon(Names[1], 8, 4, false, 3, 15),
            [Names[2]] = Weapon(Names[2], 4, 5, true, 0, 40),
        };
    }

    // Root: PhysGrabObject-layer box, Rigidbody, PhotonView, PhysGrabObject, ItemAttributes, ItemBattery
    // and ItemGun or ItemMelee; children: the battery display and, for melee, the hurt collider 0.6 ahead.
    private static Item Weapon(string name, int value, int bars, bool melee, int bullets, int damage)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        root.layer = LayerMask.NameToLayer("PhysGrabObject");
        root.AddComponent<BoxCollider>().size = melee ? new Vector3(0.1f, 0.1f, 1f) : new Vector3(0.15f, 0.25f, 0.5f);
        root.AddComponent<Rigidbody>();
        root.AddComponent<PhotonView>();
        root.AddComponent<PhysGrabObject>();
        var attributes = root.AddComponent<ItemAttributes>();
        attributes.itemAssetName = name;
        attributes.value = value;
        var battery = root.AddComponent<ItemBattery>();
        battery.batteryBars = bars;
        RunManager.Place("Battery Visual", Vector3.zero, root.transform).AddComponent<BatteryVisualLogic>();
        if (melee)
        {
            root.AddComponent<ItemMelee>();
            var hurt = RunManager.Place("Hurt Collider", new Vector3(0f, 0f, 0.6f), root.transform).AddComponent<HurtCollider>();
            hurt.enemyDamage = damage;
            hurt.hitExtents = new Vector3(0.3f, 0.3f, 0.5f);
        }
        else
        {
            var gun = root.AddComponent<ItemGun>();
            gun.numberOfBullets = bullets;
            gun.batteryDrain = 100f / bars;
            var bullet = new GameObject(name + " Bullet");
            bullet.SetActive(false);
            Object.DontDestroyOnLoad(bullet);
            bullet.AddComponent<ItemGunBullet>();
            RunManager.Place("Hurt Collider", Vector3.zero, bullet.transform).AddComponent<HurtCollider>().enemyDamage = damage;
            gun.bulletPrefab = bullet;
        }
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["Items/" + name] = root;
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemAssetName = name;
        return item;
    }
}
