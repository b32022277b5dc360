/*
 * Keeps upgrade state in step between a Photon room's host and its clients, and manages the
 * network objects that carry upgrade materials and the shop rack. Initialize registers one prefab
 * per material type, plus an empty marker and the rack, through REPOLib. It then hooks scene
 * restart to clean up spawned objects. Each player advertises a protocol string in custom
 * properties, and features run only when every player matches and the room still has its first
 * host. Update, throttled to four times a second, resets per-room and per-scene state. It then has
 * the host publish a packed slot snapshot in its own player properties, which clients read and
 * apply to weapons found by PhotonView ID.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using WeaponUpgradeStation.Upgrades;

namespace WeaponUpgradeStation.Integration
{
    /// <summary>Owns compatibility and host-to-client movement of upgrade state.</summary>
    internal sealed class MultiplayerSession : MonoBehaviour
    {
        /// <summary>
        /// Player property key holding each player's advertised protocol, or an empty string when
        /// this mod is disabled.
        /// </summary>
        private const string Capability = "wus:protocol";
        private const string Snapshot = "wus:slots";
        private const string SnapshotScene = "wus:scene";
        private const string SnapshotTime = "wus:time";
        /// <summary>
        /// Compared as an exact string, so peers with any other value block CanUse for the whole
        /// room.
        /// </summary>
        private const string Protocol = "12";
        private const string PrefabPrefix = "WeaponUpgradeStation/Material/";
        private const string ShopRackId = "WeaponUpgradeStation/ShopRack";
        /// <summary>
        /// Static access point for the static helpers; each helper returns early while it is null.
        /// </summary>
        private static MultiplayerSession _instance;
        /// <summary>
        /// Host-side table of weapon slot components keyed by PhotonView ID, emptied on room or
        /// scene change.
        /// </summary>
        private readonly Dictionary<int, WeaponSlots> _weapons = new Dictionary<int, WeaponSlots>();
        /// <summary>
        /// Views created by SpawnRoomObject, destroyed by the host before a scene restart.
        /// </summary>
        private readonly List<PhotonView> _spawnedMaterials = new List<PhotonView>();
        private Func<bool> _enabled;
        private ManualLogSource _log;
        private bool _prefabsReady, _dirty;
        private float _nextUpdate, _nextPublish;
        /// <summary>
        /// _sceneEntered is the Photon server time at the last scene change, and clients ignore
        /// older snapshots. _initialHost is the master client ID seen when the room was joined.
        /// </summary>
        private int _sceneEntered, _sceneHandle, _initialHost;
        private Room _room;

        /// <summary>True while the game has an active Photon room.</summary>
        internal static bool InRoom => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        /// <summary>True only for the connected room owned by this mod's initial host.</summary>
        internal static bool CanUse
        {
            // Requires registered prefabs, the mod enabled, the room tracked by Update, the
            // original host still master, and every player advertising Protocol.
            get
            {
                MultiplayerSession session = _instance;
                Room room = PhotonNetwork.CurrentRoom;
                if (session == null || !session._prefabsReady || !session._enabled() || !InRoom ||
                    room == null || room != session._room || room.MasterClientId != session._initialHost)
                    return false;
                // A single player without the property, or with a different value, disables
                // everything for all players.
                foreach (Player player in room.Players.Values)
                {
                    if (!player.CustomProperties.TryGetValue(Capability, out object value) || value as string != Protocol)
                        return false;
                }
                return true;
            }
        }

        /// <summary>True only when this player may authoritatively spawn materials.</summary>
        internal static bool CanHost => CanUse && PhotonNetwork.IsMasterClient;
        /// <summary>True when local modification and reward collection may proceed.</summary>
        internal static bool CanResolve => !InRoom || CanHost;

        /// <summary>Registers prefabs before Photon can instantiate rewards or racks.</summary>
        internal void Initialize(Harmony harmony, ManualLogSource log, Func<bool> enabled)
        {
            // Set before setup so Update and the static helpers can find this instance even if
            // registration later fails.
            _instance = this;
            _enabled = enabled;
            _log = log;
            try
            {
                // REPOLib is resolved by reflection, so its absence only disables multiplayer
                // materials instead of failing to load.
                MethodInfo register = AccessTools.Method(AccessTools.TypeByName("REPOLib.Modules.NetworkPrefabs"),
                    "RegisterNetworkPrefab", new[] { typeof(string), typeof(GameObject) });
                if (register == null) throw new InvalidOperationException("REPOLib is required for multiplayer materials.");
                // A null type registers the empty "Slot" marker alongside one prefab per upgrade
                // type.
                RegisterPrefab(register, GetPrefabId(null), UpgradeMaterialDrop.BuildMaterial(null, Vector3.zero));
                foreach (UpgradeType type in UpgradeDefinition.Types)
                    RegisterPrefab(register, GetPrefabId(type), UpgradeMaterialDrop.BuildMaterial(type, Vector3.zero));
                RegisterPrefab(register, ShopRackId, ShopSlotDisplay.CreateRack(true));
                // A missing restart hook counts as a setup failure, so materials are never spawned
                // without their cleanup path.
                MethodInfo restart = AccessTools.Method(AccessTools.TypeByName("RunManager"), "RestartScene", Type.EmptyTypes);
                if (restart == null) throw new InvalidOperationException("Game scene cleanup hook unavailable.");
                harmony.Patch(restart, prefix: new HarmonyMethod(typeof(MultiplayerSession), nameof(RemoveSceneMaterials)));
                // Reached only if every registration and the patch succeeded; CanUse depends on
                // it.
                _prefabsReady = true;
                _log.LogInfo("Multiplayer material prefabs registered.");
            }
            catch (Exception ex)
            {
                _log.LogWarning("Multiplayer upgrade setup unavailable: " + ex.Message);
            }
        }

        /// <summary>Registers one network prefab template, destroying it when registration fails.</summary>
        private static void RegisterPrefab(MethodInfo register, string id, GameObject template)
        {
            try
            {
                // Templates persist across scene loads because Photon instantiates from them
                // later.
                UnityEngine.Object.DontDestroyOnLoad(template);
                // A null result from the registration call is treated as failure.
                if (register.Invoke(null, new object[] { id, template }) == null)
                    throw new InvalidOperationException("Network prefab registration failed for " + id + ".");
            }
            catch
            {
                // On failure the template is destroyed, and the error is rethrown so Initialize
                // logs it and leaves prefabs unready.
                UnityEngine.Object.Destroy(template);
                throw;
            }
        }

        /// <summary>Maps a reward or empty marker to its stable network prefab path.</summary>
        private static string GetPrefabId(UpgradeType? material)
            => PrefabPrefix + (material?.ToString() ?? "Slot");

        /// <summary>Host-instantiates one network-synchronized upgrade material.</summary>
        internal static GameObject SpawnMaterial(UpgradeType? type, Vector3 position, int? salePrice = null)
            => SpawnRoomObject(GetPrefabId(type), position, Quaternion.identity,
                salePrice.HasValue ? new object[] { 0.2f, 0.2f, 0.2f, salePrice.Value } : null);

        /// <summary>Host-instantiates the synchronized shop display rack.</summary>
        internal static GameObject SpawnShopRack(Vector3 position, Quaternion rotation)
            => SpawnRoomObject(ShopRackId, position, rotation, null);

        /// <summary>Registers a scene-owned object only when a Photon room actually created one.</summary>
        private static GameObject SpawnRoomObject(string prefabId, Vector3 position, Quaternion rotation, object[] data)
        {
            // Non-hosts and incompatible rooms throw instead of creating objects; the drop patch
            // catches and logs this.
            if (!CanHost) throw new InvalidOperationException("Multiplayer objects must be spawned by the compatible room host.");
            GameObject spawned = PhotonNetwork.InstantiateRoomObject(prefabId, position, rotation, 0, data);
            if (spawned is null) throw new InvalidOperationException("Photon could not instantiate " + prefabId + ".");
            // Tracked only if the object has a PhotonView; RemoveSceneMaterials uses this list.
            if (spawned.TryGetComponent<PhotonView>(out PhotonView view)) _instance?._spawnedMaterials.Add(view);
            return spawned;
        }

        /// <summary>Removes host-owned materials before the game restarts its scene.</summary>
        private static void RemoveSceneMaterials()
        {
            MultiplayerSession session = _instance;
            // Only the master client in a real room destroys network objects. Others return and
            // keep their lists until Update resets them.
            if (session == null || !InRoom || !PhotonNetwork.IsMasterClient) return;
            foreach (PhotonView view in session._spawnedMaterials)
                if (view != null && view.ViewID > 0) PhotonNetwork.Destroy(view);
            session._spawnedMaterials.Clear();
        }

        /// <summary>Removes a host-owned material, or falls back to the single-player path.</summary>
        internal static void RemoveMaterial(Component component)
        {
            PhotonView view = component.GetComponent<PhotonView>();
            // Hidden at once so the object vanishes locally even before a network destroy reaches
            // peers.
            component.gameObject.SetActive(false);
            // Network destruction is used only by the host for a registered view; anything else is
            // destroyed locally.
            if (InRoom && view != null && view.ViewID > 0 && PhotonNetwork.IsMasterClient)
                PhotonNetwork.Destroy(view);
            else
                UnityEngine.Object.Destroy(component.gameObject);
        }

        /// <summary>Announces authoritative slots for an already-registered weapon.</summary>
        internal static void PublishWeapon(Rigidbody weapon, WeaponSlots slots)
        {
            MultiplayerSession session = _instance;
            // Only the host records weapons, and only ones with a valid PhotonView ID, since
            // clients look weapons up by that ID.
            if (session == null || !InRoom || !PhotonNetwork.IsMasterClient || !weapon.TryGetComponent<PhotonView>(out PhotonView view)
                || view.ViewID <= 0) return;
            session._weapons[view.ViewID] = slots;
            // Dirty forces SendSnapshot to publish on its next tick rather than waiting up to two
            // seconds.
            session._dirty = true;
        }

        private void Update()
        {
            // Unscaled time keeps the 0.25 s throttle running while game time is paused or slowed.
            if (Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + 0.25f;
            Room room = InRoom ? PhotonNetwork.CurrentRoom : null;
            // A new, left or changed room clears all tracked state and records the current master
            // as the initial host that CanUse checks.
            if (room != _room)
            {
                _room = room;
                _initialHost = room?.MasterClientId ?? 0;
                _weapons.Clear();
                _spawnedMaterials.Clear();
                _sceneHandle = 0;
                _dirty = true;
            }
            if (room == null || PhotonNetwork.LocalPlayer == null) return;

            // Advertises an empty string while disabled or unready, so other players see this peer
            // as incompatible.
            string wanted = _prefabsReady && _enabled() ? Protocol : "";
            if (!PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(Capability, out object current) || current as string != wanted)
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Capability, wanted } });
            Scene scene = SceneManager.GetActiveScene();
            // A scene change discards weapon entries and stamps the server time that clients use
            // to reject snapshots from the previous scene.
            if ((SceneHandle)_sceneHandle != scene.handle)
            {
                _sceneHandle = (int)scene.handle;
                _weapons.Clear();
                _sceneEntered = PhotonNetwork.ServerTimestamp;
                _dirty = true;
                // The host re-registers weapons already in the new scene, because their slots were
                // cleared just above.
                if (PhotonNetwork.IsMasterClient)
                    foreach (WeaponSlots slots in UnityEngine.Object.FindObjectsByType<WeaponSlots>(FindObjectsSortMode.None))
                        if (slots.gameObject.scene.handle == scene.handle && slots.TryGetComponent<Rigidbody>(out Rigidbody weapon))
                            PublishWeapon(weapon, slots);
            }
            // Host publishes and clients read; neither happens while the room is incompatible.
            if (!CanUse) return;
            if (PhotonNetwork.IsMasterClient) SendSnapshot(scene.name);
            else ReceiveSnapshot(scene.name);
        }

        private void SendSnapshot(string scene)
        {
            // Publishes on change, or every two seconds as a refresh.
            if (!_dirty && Time.unscaledTime < _nextPublish) return;
            List<int> packet = new List<int>();
            foreach (KeyValuePair<int, WeaponSlots> entry in _weapons)
            {
                if (entry.Value == null || entry.Value.State.SlotCount == 0 ||
                    !entry.Value.TryGetComponent<Rigidbody>(out Rigidbody weapon)) continue;
                WeaponUpgradeState state = entry.Value.State;
                // Each weapon entry is view ID, slot count, network capacity, then a type and
                // level pair per slot, with at most 256 slots. For example, two slots give [id, 2,
                // cap, t0, l0, t1, l1].
                int count = Math.Min(state.SlotCount, 256);
                packet.Add(entry.Key);
                packet.Add(count);
                packet.Add(WeaponBatteryPatch.GetNetworkCapacity(weapon));
                for (int index = 0; index < count; index++)
                {
                    UpgradeSlot slot = state.GetSlot(index);
                    packet.Add((int)slot.Type);
                    packet.Add(slot.Level);
                }
            }
            // If the property update is not accepted, dirty stays true and the next tick tries
            // again.
            _dirty = !PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
            {
                { SnapshotScene, scene },
                { SnapshotTime, PhotonNetwork.ServerTimestamp },
                { Snapshot, packet.ToArray() }
            });
            _nextPublish = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// Reads the master client's published packet and applies it only when the scene matches.
        /// </summary>
        private void ReceiveSnapshot(string scene)
        {
            Player host = PhotonNetwork.MasterClient;
            // Rejects snapshots with a different scene name, or stamped before this client entered
            // the scene. The unchecked subtraction keeps the comparison correct across server-time
            // wraparound.
            if (host == null || !host.CustomProperties.TryGetValue(SnapshotScene, out object sceneValue)
                || sceneValue as string != scene || !host.CustomProperties.TryGetValue(SnapshotTime, out object timeValue)
                || !(timeValue is int sentAt) || unchecked(sentAt - _sceneEntered) < 0
                || !host.CustomProperties.TryGetValue(Snapshot, out object value) || value is not int[] data) return;
            int index = 0;
            // Each entry needs its three-int header. A malformed count ends the whole parse, so no
            // later entries are applied.
            while (index + 3 <= data.Length)
            {
                int view = data[index++], count = data[index++], capacity = data[index++];
                // For example, count 2 needs four more ints after the header; fewer remaining
                // stops parsing.
                if (count < 1 || count > 256 || count * 2 > data.Length - index) return;
                PhotonView photonView = PhotonView.Find(view);
                // Views from another scene or without a Rigidbody are skipped, but their data is
                // still stepped over.
                if (photonView != null && photonView.gameObject.scene.handle == (SceneHandle)_sceneHandle
                    && photonView.TryGetComponent<Rigidbody>(out Rigidbody weapon))
                {
                    WeaponSlots slots = weapon.GetComponent<WeaponSlots>() ?? weapon.gameObject.AddComponent<WeaponSlots>();
                    // State is replaced only on a difference, so matching snapshots leave the
                    // existing object untouched.
                    if (!MatchesSnapshot(slots.State, data, index, count))
                    {
                        WeaponUpgradeState state = new WeaponUpgradeState();
                        for (int slot = 0; slot < count; slot++)
                        {
                            UpgradeType type = (UpgradeType)data[index + slot * 2];
                            int level = data[index + slot * 2 + 1];
                            // Slots with level 0 or below, or with an unknown type value, are
                            // dropped from the rebuilt state.
                            if (level > 0 && Enum.IsDefined(typeof(UpgradeType), type)) state.AddSlot(type, level);
                        }
                        slots.State = state;
                    }
                    // Capacity is applied on every snapshot, even when the slots already matched.
                    WeaponBatteryPatch.ApplyNetworkCapacity(weapon, capacity);
                }
                // Moves past this entry's pairs to the next header.
                index += count * 2;
            }
        }

        /// <summary>Avoids needless state replacement when a snapshot matches the current slots.</summary>
        private static bool MatchesSnapshot(WeaponUpgradeState state, int[] data, int offset, int count)
        {
            // Compares count first, then each type and level pair at the entry's offset.
            if (state.SlotCount != count) return false;
            for (int index = 0; index < count; index++)
            {
                UpgradeSlot slot = state.GetSlot(index);
                if ((int)slot.Type != data[offset + index * 2] || slot.Level != data[offset + index * 2 + 1]) return false;
            }
            return true;
        }
    }
}
