// Stand-in for PUN 2's PhotonView: view IDs registered for Find, the master's control of room objects, and RPCs run on this process's own components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public class PhotonView : MonoBehaviour
{
    private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
    private int viewId;

    public List<Component> ObservedComponents;
    public ViewSynchronization Synchronization;

    public int ViewID
    {
        get => viewId;
        set
        {
            Unregister();
            Views[viewId = value] = this;
        }
    }

    public object[] InstantiationData { get; internal set; }
    // Every view here is a room object (InstantiateRoomObject, AllocateViewID), which the master controls.
    public bool IsMine => PhotonNetwork.IsMasterClient;

    public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

    // Targets that include this client run the method here; others reach no other process.
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        if (target == RpcTarget.All) ReceiveRpc(methodName, PhotonNetwork.LocalPlayer, parameters);
    }

    // Host API: delivers an RPC to this client as sent by sender.
    public void ReceiveRpc(string methodName, Player sender, params object[] parameters)
    {
        var info = new PhotonMessageInfo(sender, this);
        var found = false;
        foreach (var behaviour in GetComponents<MonoBehaviour>())
            foreach (var method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != methodName || !method.IsDefined(typeof(PunRPC))) continue;
                var arguments = Arguments(method.GetParameters(), parameters, info);
                if (arguments == null) continue;
                found = true;
                method.Invoke(behaviour, arguments);
            }
        if (!found)
            Console.Error.WriteLine($"PhotonView with ID {ViewID} has no [PunRPC] method \"{methodName}\" for these {parameters.Length} arguments.");
    }

    private static object[] Arguments(ParameterInfo[] wanted, object[] given, PhotonMessageInfo info)
    {
        var withInfo = wanted.Length == given.Length + 1 && wanted[^1].ParameterType == typeof(PhotonMessageInfo);
        if (!withInfo && wanted.Length != given.Length) return null;
        for (var i = 0; i < given.Length; i++)
            if (given[i] == null ? wanted[i].ParameterType.IsValueType : !wanted[i].ParameterType.IsInstanceOfType(given[i])) return null;
        return withInfo ? given.Append(info).ToArray() : given;
    }

    internal void Unregister()
    {
        if (Views.TryGetValue(viewId, out var view) && view == this) Views.Remove(viewId);
    }

    private void OnDestroy() => Unregister();
}
