// Stand-in for REPOLib's network prefab registry: a prefab registered under an ID becomes instantiable through Photon's default prefab pool.
using System;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules;

public static class NetworkPrefabs
{
    // Returns the registered prefab, or null when the ID is taken or the pool is not PUN's default one.
    public static GameObject RegisterNetworkPrefab(string prefabId, GameObject prefab)
    {
        if (string.IsNullOrEmpty(prefabId) || prefab == null)
            return Fail("Failed to register network prefab: no ID or prefab.");
        if (PhotonNetwork.PrefabPool is not DefaultPool pool)
            return Fail($"Failed to register network prefab \"{prefabId}\": the prefab pool is not PUN's DefaultPool.");
        if (pool.ResourceCache.ContainsKey(prefabId))
            return Fail($"Failed to register network prefab \"{prefabId}\": a prefab with this ID is already registered.");
        pool.ResourceCache.Add(prefabId, prefab);
        return prefab;
    }

    private static GameObject Fail(string message)
    {
        Console.Error.WriteLine("[REPOLib] " + message);
        return null;
    }
}
