// Stand-in for PUN 2's small types: RPC targets and attribute, view synchronization, instantiation callback, message info, the prefab pool and the transform view.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { All, OthersBuffered }

public enum ViewSynchronization { Off, UnreliableOnChange }

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute
{
}

public interface IPunInstantiateMagicCallback
{
    void OnPhotonInstantiate(PhotonMessageInfo info);
}

public readonly struct PhotonMessageInfo
{
    public readonly Player Sender;
    public readonly PhotonView photonView;

    public PhotonMessageInfo(Player player, PhotonView view)
    {
        Sender = player;
        photonView = view;
    }
}

// PUN's default pool; without Unity's Resources folders here, prefabs are only those put in ResourceCache.
public class DefaultPool
{
    public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

    // Returns the clone inactive, as PUN expects of a pool.
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!ResourceCache.TryGetValue(prefabId, out var prefab) || prefab == null)
        {
            Console.Error.WriteLine("DefaultPool failed to load \"" + prefabId + "\".");
            return null;
        }
        var wasActive = prefab.activeSelf;
        if (wasActive) prefab.SetActive(false);
        var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
        if (wasActive) prefab.SetActive(true);
        return instance;
    }

    public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
}

public class PhotonTransformView : MonoBehaviour
{
}
