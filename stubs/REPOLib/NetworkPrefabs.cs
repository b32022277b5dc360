// Stand-in for REPOLib's network prefab registry: a prefab registered under an ID becomes instantiable through Photon's default prefab pool.
using System;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules;

public static class NetworkPrefabs
{
    // Returns the registered prefab, or null when the ID is taken.
    public static GameObject RegisterNetworkPrefab(string prefabId, GameObject prefab)
    {
        if (PhotonNetwork.PrefabPool.ResourceCache.TryAdd(prefabId, prefab)) return prefab;
        Console.Error.WriteLine($"[REPOLib] Failed to register network prefab \"{prefabId}\": a prefab with this ID is already registered.");
        return null;
    }
}
