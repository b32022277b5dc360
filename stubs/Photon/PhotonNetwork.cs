// Stand-in for PUN 2's PhotonNetwork in one process: offline by default; a local room can be joined; network instantiation through the prefab pool as PUN does it.
using System;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    private static int lastViewId = 1000;

    public static Room CurrentRoom { get; private set; }
    public static bool InRoom => CurrentRoom != null;
    // No server exists here: outside the local room the client is offline.
    public static bool OfflineMode => CurrentRoom == null;
    public static Player LocalPlayer { get; } = new Player(1);
    public static bool IsMasterClient => OfflineMode || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
    public static Player MasterClient => OfflineMode ? LocalPlayer
        : CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out var master) ? master : null;
    /// <summary>
    /// Reads the local clock, whereas PUN's value is the Photon server's time.
    /// </summary>
    public static int ServerTimestamp => unchecked((int)(long)(Time.realtimeSinceStartup * 1000.0));

    public static DefaultPool PrefabPool { get; } = new DefaultPool();

    // Host API: creates and enters a room of this process; its master is the lowest actor number.
    public static void JoinLocalRoom(string roomName, int localActorNumber, params int[] otherActorNumbers)
    {
        LeaveRoom();
        var room = new Room(roomName);
        LocalPlayer.ActorNumber = localActorNumber;
        room.Add(LocalPlayer);
        foreach (var actor in otherActorNumbers) room.Add(new Player(actor));
        room.MasterClientId = room.Players.Keys.Min();
        CurrentRoom = room;
    }

    /// <summary>
    /// Leaves at once, whereas PUN's LeaveRoom returns a bool and completes asynchronously.
    /// </summary>
    public static void LeaveRoom()
    {
        LocalPlayer.room = null;
        LocalPlayer.ActorNumber = 1;
        CurrentRoom = null;
    }

    public static void SetMasterClient(Player masterClientPlayer) => CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;

    public static void AllocateViewID(PhotonView view) => view.ViewID = NextViewId();

    // The clone comes inactive from the pool, gets view IDs and data, is activated, then hears OnPhotonInstantiate.
    public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
    {
        if (!IsMasterClient) return Fail("Failed to InstantiateRoomObject prefab: " + prefabName + ". Client should only call this as MasterClient.");
        var go = PrefabPool.Instantiate(prefabName, position, rotation);
        if (go == null) return Fail("Failed to network-Instantiate: " + prefabName);
        var views = go.GetComponentsInChildren<PhotonView>(true);
        if (views.Length == 0)
        {
            UnityEngine.Object.Destroy(go);
            return Fail("PhotonNetwork.Instantiate() needs a PhotonView on the prefab: " + prefabName);
        }
        foreach (var view in views)
        {
            view.InstantiationData = data;
            view.ViewID = NextViewId();
        }
        CurrentRoom?.CachedViewIds.Add(views[0].ViewID);
        go.SetActive(true);
        var info = new PhotonMessageInfo(LocalPlayer, views[0]);
        foreach (var callback in go.GetComponents<Component>().OfType<IPunInstantiateMagicCallback>())
            callback.OnPhotonInstantiate(info);
        return go;
    }

    public static void Destroy(PhotonView targetView) => Destroy(targetView.gameObject);

    public static void Destroy(GameObject targetGo)
    {
        var view = targetGo.GetComponent<PhotonView>();
        if (view == null)
            Fail("Failed to 'network-remove' GameObject because it has no PhotonView.");
        else if (!view.IsMine)
            Fail("Failed to 'network-remove' GameObject: client is neither owner nor MasterClient.");
        else
        {
            CurrentRoom?.CachedViewIds.Remove(view.ViewID);
            foreach (var child in targetGo.GetComponentsInChildren<PhotonView>(true)) child.Unregister();
            PrefabPool.Destroy(targetGo);
        }
    }

    /// <summary>
    /// All view ids come from one counter starting above 1000, whereas PUN gives each actor its own
    /// block of ids.
    /// </summary>
    private static int NextViewId()
    {
        do lastViewId++; while (PhotonView.Find(lastViewId) != null);
        return lastViewId;
    }

    /// <summary>
    /// Errors go to the console's error stream, where PUN uses Debug.LogError; callers still get
    /// null.
    /// </summary>
    private static GameObject Fail(string message)
    {
        Console.Error.WriteLine(message);
        return null;
    }
}
