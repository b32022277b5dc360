/*
 * Grants the host ownership of a handgun and a sword, each behind its own toggle, during a mission
 * or lobby run, and can also place them in the world. A prefix on the item setup writes a purchase
 * of one for each enabled weapon not yet owned. A postfix then records the scene handle once setup
 * has run. EnsureMultiplayerWeapons waits for that handle before granting again, this time
 * spawning room objects beside a given position. An optional prefix on the item name fetch assigns
 * an ID from RunUpgradeInventory.FindSingleUpgradedId to such a weapon while it is inside the
 * truck.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaponUpgradeStation.Integration
{
    internal static class TestWeaponOwnership
    {
        private static Func<bool> _grantHandgun;
        private static Func<bool> _grantSword;
        private static Func<bool> _isMission;
        private static Func<bool> _isPreparation;
        private static Func<bool> _isMultiplayer;
        private static System.Reflection.FieldInfo _statsInstance;
        private static System.Reflection.FieldInfo _items;
        private static System.Reflection.FieldInfo _ownedItems;
        private static System.Reflection.FieldInfo _physicalItem;
        private static System.Reflection.FieldInfo _nativeItems;
        private static System.Reflection.FieldInfo _takenNames;
        private static System.Reflection.FieldInfo _punInstance;
        private static System.Reflection.FieldInfo _isTruckRoom;
        private static Type _roomVolume;
        private static System.Reflection.MethodInfo _grantItem;
        private static System.Reflection.MethodInfo _setItemName;
        private static ManualLogSource _log;
        private static int _initializedScene;

        internal static void Install(Harmony harmony, ManualLogSource log,
            Func<bool> grantHandgun, Func<bool> grantSword)
        {
            // The core lookups are checked as a group, and any mismatch throws into the warning
            // before anything is patched.
            try
            {
                var stats = AccessTools.TypeByName("StatsManager");
                var item = AccessTools.TypeByName("Item");
                var semi = AccessTools.TypeByName("SemiFunc");
                var itemManager = AccessTools.TypeByName("ItemManager");
                var punManager = AccessTools.TypeByName("PunManager");
                var attributes = AccessTools.TypeByName("ItemAttributes");
                var spawn = AccessTools.Inner(punManager, "ItemSpawn");
                _roomVolume = AccessTools.TypeByName("RoomVolume");
                _statsInstance = AccessTools.Field(stats, "instance");
                _items = AccessTools.Field(stats, "itemDictionary");
                _ownedItems = AccessTools.Field(stats, "itemsPurchased");
                _physicalItem = AccessTools.Field(item, "physicalItem");
                _grantItem = AccessTools.Method(stats, "SetItemPurchase", new[] { item, typeof(int) });
                _nativeItems = AccessTools.Field(stats, "item");
                _takenNames = AccessTools.Field(stats, "takenItemNames");
                _punInstance = AccessTools.Field(punManager, "instance");
                _isTruckRoom = AccessTools.Field(_roomVolume, "Truck");
                _setItemName = AccessTools.Method(punManager, "SetItemName",
                    new[] { typeof(string), attributes, typeof(int) });
                var fetchName = AccessTools.Method(stats, "ItemFetchName",
                    new[] { typeof(string), attributes, typeof(int) });
                var setup = AccessTools.Method(itemManager, "ItemsInitialize",
                    new[] { typeof(System.Collections.Generic.List<>).MakeGenericType(spawn) });
                // _items is only checked for presence. Its entries are read later through the
                // non-generic IDictionary interface.
                if (_statsInstance?.FieldType != stats || _items == null ||
                    _ownedItems?.FieldType != typeof(System.Collections.Generic.Dictionary<string, int>) ||
                    _physicalItem?.FieldType != typeof(bool) ||
                    _grantItem?.ReturnType != typeof(void) || setup?.ReturnType != typeof(void))
                    throw new InvalidOperationException("Test weapon ownership signatures differ.");
                _isMission = (Func<bool>)AccessTools.Method(semi, "RunIsLevel",
                    Type.EmptyTypes).CreateDelegate(typeof(Func<bool>));
                _isPreparation = (Func<bool>)AccessTools.Method(semi, "RunIsLobby",
                    Type.EmptyTypes).CreateDelegate(typeof(Func<bool>));
                _isMultiplayer = (Func<bool>)AccessTools.Method(semi, "IsMultiplayer",
                    Type.EmptyTypes).CreateDelegate(typeof(Func<bool>));
                _grantHandgun = grantHandgun;
                _grantSword = grantSword;
                _log = log;
                harmony.Patch(setup,
                    prefix: new HarmonyMethod(typeof(TestWeaponOwnership), nameof(BeforeItemSetup)),
                    postfix: new HarmonyMethod(typeof(TestWeaponOwnership), nameof(AfterItemSetup)));
                // The ID restore prefix is optional. It is patched only when every member it uses
                // has the expected type, and skipping it still leaves the item setup hooks in
                // place.
                if (fetchName?.ReturnType == typeof(void) &&
                    _setItemName?.ReturnType == typeof(void) &&
                    _nativeItems?.FieldType == typeof(System.Collections.Generic.Dictionary<string, int>) &&
                    _takenNames?.FieldType == typeof(System.Collections.Generic.List<string>) &&
                    _punInstance?.FieldType == punManager &&
                    _isTruckRoom?.FieldType == typeof(bool))
                    harmony.Patch(fetchName,
                        prefix: new HarmonyMethod(typeof(TestWeaponOwnership), nameof(RestoreOwnedTestId)));
            }
            catch (Exception exception)
            {
                log.LogWarning("Test weapon ownership hook unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs before the item setup with no position, so it writes purchase records but spawns
        /// nothing.
        /// </summary>
        private static void BeforeItemSetup() => GrantWeapons(null, Vector3.zero, Quaternion.identity);
        /// <summary>
        /// EnsureMultiplayerWeapons waits for this handle to learn that setup finished in the
        /// current scene.
        /// </summary>
        private static void AfterItemSetup() =>
            _initializedScene = (int)SceneManager.GetActiveScene().handle;

        /// <summary>
        /// Host-only coroutine. It waits up to 15 seconds for the current scene's item setup, then
        /// grants with spawning, but only if host rights remain and the active scene is still the
        /// one it started in.
        /// </summary>
        internal static IEnumerator EnsureMultiplayerWeapons(Vector3 position, Vector3 right,
            Quaternion rotation)
        {
            if (!MultiplayerSession.CanHost ||
                (_grantHandgun == null || (!_grantHandgun() && !_grantSword())))
                yield break;
            int scene = (int)SceneManager.GetActiveScene().handle;
            // Real time keeps the deadline moving even when the time scale is zero.
            float deadline = Time.realtimeSinceStartup + 15f;
            while (_initializedScene != scene && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (MultiplayerSession.CanHost && _initializedScene == scene &&
                (int)SceneManager.GetActiveScene().handle == scene)
                GrantWeapons(position, right, rotation);
        }

        /// <summary>
        /// A null latePosition only records ownership. With a value, each missing weapon also
        /// spawns 0.38 along right from it, handgun on the positive side and sword on the negative,
        /// so the two sit 0.76 apart.
        /// </summary>
        private static void GrantWeapons(Vector3? latePosition, Vector3 right, Quaternion rotation)
        {
            if (_grantHandgun == null)
                return;
            try
            {
                // Nothing happens outside a mission or lobby run, on a multiplayer client without
                // host rights, or with both toggles off.
                if ((!_isMission() && !_isPreparation()) ||
                    ((_isMultiplayer() && !MultiplayerSession.CanHost) ||
                     (!_grantHandgun() && !_grantSword())))
                    return;
                object stats = _statsInstance.GetValue(null);
                // A missing stats instance or unexpected collection types end the grant quietly.
                if (stats == null ||
                    _ownedItems.GetValue(stats) is not System.Collections.Generic.Dictionary<string, int> owned ||
                    _items.GetValue(stats) is not System.Collections.IDictionary catalog)
                    return;
                if (_grantHandgun())
                    GrantIfMissing(stats, owned, catalog, "Item Gun Handgun",
                        latePosition.HasValue ? latePosition.Value + right * 0.38f : null, rotation);
                if (_grantSword())
                    GrantIfMissing(stats, owned, catalog, "Item Melee Sword",
                        latePosition.HasValue ? latePosition.Value - right * 0.38f : null, rotation);
            }
            catch (Exception exception)
            {
                _log.LogWarning("Test weapon ownership setup failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Grants one copy only when the owned count is absent or zero. An existing purchase is
        /// kept as it is, so repeated calls don't stack.
        /// </summary>
        private static void GrantIfMissing(object stats,
            System.Collections.Generic.Dictionary<string, int> owned,
            System.Collections.IDictionary catalog, string name, Vector3? latePosition,
            Quaternion rotation)
        {
            if (owned.TryGetValue(name, out int count) && count > 0)
                return;
            // Only a live catalog entry flagged as a physical item is granted. A null entry, a
            // destroyed prefab or a non-physical item is logged and skipped.
            if (catalog[name] is not UnityEngine.Object prefab || prefab == null ||
                _physicalItem.GetValue(prefab) is not bool physical || !physical)
            {
                _log.LogWarning("Test weapon ownership unavailable: " + name +
                    " is missing from the item catalog.");
                return;
            }
            GameObject placed = null;
            // Spawning comes first, so a failed spawn returns before any purchase is written.
            if (latePosition.HasValue)
            {
                placed = PhotonNetwork.InstantiateRoomObject(
                    "Items/" + name, latePosition.Value, rotation);
                if (placed == null)
                {
                    _log.LogWarning("Could not spawn owned test weapon: " + name + ".");
                    return;
                }
            }
            // If writing the purchase throws, the spawned weapon is destroyed and the exception
            // goes on to the warning in GrantWeapons.
            try { _grantItem.Invoke(stats, new object[] { prefab, 1 }); }
            catch
            {
                if (placed != null) PhotonNetwork.Destroy(placed);
                throw;
            }
            _log.LogInfo("Granted one owned test weapon: " + name + ".");
        }
        /// <summary>
        /// Prefix on the stats name fetch. Returning true runs the original, and it returns false
        /// only after setting an ID itself. It acts only for the host during a mission or lobby,
        /// for an enabled handgun or sword owned exactly once, with a non-null attributes
        /// component, a positive third argument, and readable usage and taken-name collections.
        /// </summary>
        private static bool RestoreOwnedTestId(object __instance, string __0,
            UnityEngine.Component __1, int __2)
        {
            if (!MultiplayerSession.CanHost || (!_isMission() && !_isPreparation()) ||
                (__1 == null || __2 <= 0) || ((__0 != "Item Gun Handgun" || !_grantHandgun()) &&
                (__0 != "Item Melee Sword" || !_grantSword())) ||
                _ownedItems.GetValue(__instance) is not System.Collections.Generic.Dictionary<string, int>
                    owned || !owned.TryGetValue(__0, out int count) || count != 1 ||
                _nativeItems.GetValue(__instance) is not System.Collections.Generic.Dictionary<string, int>
                    usage || _takenNames.GetValue(__instance) is not System.Collections.Generic.List<string> taken)
                return true;
            try
            {
                // The ID must be found and not yet taken, the item must stand inside the truck,
                // and the PunManager instance must exist. Otherwise the original naming runs.
                string id = RunUpgradeInventory.FindSingleUpgradedId(__0, usage);
                if (id == null || taken.Contains(id) || !IsInsideTruck(__1.transform.position) ||
                    _punInstance.GetValue(null) is not UnityEngine.Component manager ||
                    manager == null)
                    return true;
                // The ID is claimed before SetItemName and released if that call throws, so a
                // failed assignment leaves the taken list unchanged. The rethrow lands in the
                // outer catch, which logs it and lets the original run.
                taken.Add(id);
                try { _setItemName.Invoke(manager, new object[] { id, __1, __2 }); }
                catch { taken.Remove(id); throw; }
                _log.LogInfo("Restored native ID " + id + " for an owned test weapon in the truck.");
                return false;
            }
            catch (Exception exception)
            {
                _log.LogWarning("Could not restore an owned test weapon ID: " + exception.Message);
                return true;
            }
        }

        /// <summary>
        /// Probes a sphere of radius 0.1 on the RoomVolume layer, including trigger colliders. It
        /// returns true as soon as a hit belongs to a room volume whose Truck flag is set.
        /// </summary>
        private static bool IsInsideTruck(Vector3 point)
        {
            int roomMask = LayerMask.GetMask("RoomVolume");
            foreach (Collider candidate in Physics.OverlapSphere(
                point, 0.1f, roomMask, QueryTriggerInteraction.Collide))
            {
                Component room = candidate.GetComponentInParent(_roomVolume);
                if (room != null && _isTruckRoom.GetValue(room) is bool truck && truck)
                    return true;
            }
            return false;
        }
    }
}
