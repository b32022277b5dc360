// Stand-in for the game's level generation: RunManager loads a level's scene and builds its objects as the game does.
//
// Every level: a 40x40 floor (top at y 0, Default layer; left out with `floor: false`), the
// WorldSpaceUIValue, the local player at (0, 0, -2) (shop: (0, 0, -3)) with its camera 1.6 up
// looking along +z, then ItemManager.ItemsInitialize with the level's item spawns.
// Lobby and Level (world axes, the truck around the origin):
//   - truck RoomVolume (Truck set): trigger box centre (0, 1.5, 0), size 8 x 3 x 12 (x -4..4, z -6..6);
//   - ChargingStation at (2.5, 0, -2) (left out with `charger: false`): "Charge Bar" at local
//     (-0.2, 1, 0), "Crystal Cylinder" at (0.2, 1, 0), so outward is +x; the plug-in's station spot
//     (1.65 beyond the cylinder plus the shutter offset) is (0.58, 0, 1.38), on the floor in the truck;
//   - TruckSafetySpawnPoint at (0, 0, -4); owned items are laid in the truck along z -5.2 (TruckItemPosition).
// Level only: an ExtractionPoint at (0, 0, 12) whose Extraction room is a 6 x 3 x 6 trigger above it;
// the run level (runStats "level") goes up by one each time a Level is entered.
// Shop: the checkout ExtractionPoint (isShop) at the origin with a 4 x 3 x 4 Extraction room, a
// storefront ItemVolume at (2.5, 0.8, 3), a secret one at (-3, 1.2, 4), the ShopManager, a
// ShopKeeper at (0, 0, 5) and the three catalogue weapons for sale at x -2.5, -1.8, -1.1, z 3.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class RunManager
{
    public bool levelCharger = true, levelFloor = true;
    // What a test needs to find in the current level (null where the level has none).
    public ChargingStation charger;
    public ExtractionPoint extractionPoint;
    public PlayerAvatar player;
    public ShopKeeper shopKeeper;

    public static Vector3 TruckItemPosition(int index) => new(-3f + index % 9 * 0.75f, 0.15f, -5.2f + index / 9 * 0.6f);

    public void ChangeLevel(LevelType type, bool charger = true, bool floor = true)
    {
        if (type == LevelType.Level) StatsManager.instance.runStats["level"]++;
        LoadLevel(type, charger, floor);
    }

    public void RestartScene() => LoadLevel(levelCurrent, levelCharger, levelFloor);

    private void LoadLevel(LevelType type, bool hasCharger, bool hasFloor)
    {
        levelCurrent = type;
        levelCharger = hasCharger;
        levelFloor = hasFloor;
        SceneManager.LoadScene(type.ToString());
        charger = null; extractionPoint = null; shopKeeper = null;
        if (hasFloor) Box(new GameObject("Floor"), new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), false);
        new GameObject("World Space UI Value").AddComponent<WorldSpaceUIValue>();
        var items = new List<PunManager.ItemSpawn>();
        if (type == LevelType.Shop) BuildShop(items);
        else BuildTruck(type == LevelType.Level, hasCharger);
        player = BuildPlayer(new Vector3(0f, 0f, type == LevelType.Shop ? -3f : -2f));
        ItemManager.instance.ItemsInitialize(items);
    }

    private void BuildTruck(bool level, bool hasCharger)
    {
        Room("Truck", Vector3.zero, new Vector3(8f, 3f, 12f)).Truck = true;
        if (hasCharger)
        {
            var station = Place("Charging Station", new Vector3(2.5f, 0f, -2f), null);
            Place("Charge Bar", new Vector3(-0.2f, 1f, 0f), station.transform);
            Place("Crystal Cylinder", new Vector3(0.2f, 1f, 0f), station.transform);
            charger = station.AddComponent<ChargingStation>();
        }
        if (level) extractionPoint = Extraction("Extraction Point", new Vector3(0f, 0f, 12f), new Vector3(6f, 3f, 6f), false);
        Place("Truck Safety Spawn Point", new Vector3(0f, 0f, -4f), null).AddComponent<TruckSafetySpawnPoint>();
    }

    private void BuildShop(List<PunManager.ItemSpawn> items)
    {
        new GameObject("Shop Manager").AddComponent<ShopManager>();
        extractionPoint = Extraction("Checkout", Vector3.zero, new Vector3(4f, 3f, 4f), true);
        Place("Storefront Shelf", new Vector3(2.5f, 0.8f, 3f), null).AddComponent<ItemVolume>();
        Place("Secret Shelf", new Vector3(-3f, 1.2f, 4f), null).AddComponent<ItemVolume>().itemSecretShopType = ItemVolume.ItemSecretShopType.Secret;
        shopKeeper = Place("Shop Keeper", new Vector3(0f, 0f, 5f), null).AddComponent<ShopKeeper>();
        var x = -2.5f;
        foreach (var name in ItemCatalog.Names)
        {
            items.Add(new PunManager.ItemSpawn { itemName = name, position = new Vector3(x, 0.15f, 3f), rotation = Quaternion.identity });
            x += 0.7f;
        }
    }

    private static PlayerAvatar BuildPlayer(Vector3 position)
    {
        var body = Place("Player", position, null);
        var view = body.AddComponent<PhotonView>();
        PhotonNetwork.AllocateViewID(view);
        var health = body.AddComponent<PlayerHealth>();
        health.maxHealth = health.health = 100;
        var grabber = body.AddComponent<PhysGrabber>();
        var camera = Place("Local Camera", new Vector3(0f, 1.6f, 0f), body.transform).AddComponent<PlayerLocalCamera>();
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerHealth = health;
        avatar.physGrabber = grabber;
        avatar.localCamera = camera;
        grabber.playerAvatar = avatar;
        grabber.isLocal = true;
        PlayerAvatar.instance = avatar;
        return avatar;
    }

    // A catalogue item as a room object from the Photon pool ("Items/<name>"), as the game spawns items.
    public GameObject SpawnItem(string itemName, Vector3 position, Quaternion rotation) =>
        PhotonNetwork.InstantiateRoomObject("Items/" + itemName, position, rotation);

    // An enemy: EnemyParent on the root at position; Enemy, EnemyHealth, EnemyStateStunned, its
    // PhotonView and a 1 x 2 x 1 box collider (Default layer) on the child "Enable"; an optional
    // part component (EnemyGnome, EnemyBang) on a child of that.
    public Enemy SpawnEnemy(EnemyParent.Difficulty difficulty, Vector3 position, System.Type part = null, int health = 100)
    {
        var root = Place("Enemy " + difficulty, position, null);
        var parent = root.AddComponent<EnemyParent>();
        parent.difficulty = difficulty;
        var body = Place("Enable", Vector3.zero, root.transform);
        Box(body, new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f), false);
        var view = body.AddComponent<PhotonView>();
        PhotonNetwork.AllocateViewID(view);
        var enemy = body.AddComponent<Enemy>();
        var enemyHealth = body.AddComponent<EnemyHealth>();
        enemy.EnemyParent = parent;
        enemy.Health = enemyHealth;
        enemy.StateStunned = body.AddComponent<EnemyStateStunned>();
        enemyHealth.enemy = enemy;
        enemyHealth.photonView = view;
        enemyHealth.healthCurrent = health;
        if (part != null) Place(part.Name, Vector3.zero, body.transform).AddComponent(part);
        return enemy;
    }

    internal static GameObject Place(string name, Vector3 position, Transform parent)
    {
        var placed = new GameObject(name);
        if (parent != null) placed.transform.SetParent(parent, false);
        placed.transform.localPosition = position;
        return placed;
    }

    private static void Box(GameObject owner, Vector3 center, Vector3 size, bool trigger)
    {
        var box = owner.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        box.isTrigger = trigger;
    }

    // A room volume: a trigger box of the given size standing on position, on the RoomVolume layer.
    private static RoomVolume Room(string name, Vector3 position, Vector3 size)
    {
        var room = Place(name + " Room Volume", position, null);
        room.layer = LayerMask.NameToLayer("RoomVolume");
        Box(room, new Vector3(0f, size.y * 0.5f, 0f), size, true);
        return room.AddComponent<RoomVolume>();
    }

    private static ExtractionPoint Extraction(string name, Vector3 position, Vector3 roomSize, bool shop)
    {
        var room = Room(name, position, roomSize);
        room.Extraction = true;
        var point = Place(name, position, null);
        room.transform.SetParent(point.transform, true);
        var extraction = point.AddComponent<ExtractionPoint>();
        extraction.isShop = shop;
        extraction.roomVolume = room.gameObject;
        return extraction;
    }
}
