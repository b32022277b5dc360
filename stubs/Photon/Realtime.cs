// Stand-in for Photon Realtime's players and rooms, all in this process: a room's players, its master and their custom properties.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime;

public class Player
{
    internal Room room;

    internal Player(int actorNumber) => ActorNumber = actorNumber;

    public int ActorNumber { get; internal set; }
    public Hashtable CustomProperties { get; } = new Hashtable();

    // The properties are set; in a room the call reports they were sent, outside one they are only set locally.
    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
        foreach (var entry in propertiesToSet) CustomProperties[entry.Key] = entry.Value;
        return room != null;
    }
}

public class Room
{
    internal Room(string name) => Name = name;

    public string Name { get; }
    public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
    public int MasterClientId { get; internal set; }
    // Host API: the network objects whose instantiation the server keeps for players who join later, by view ID; PhotonNetwork.Destroy removes them.
    public HashSet<int> CachedViewIds { get; } = new HashSet<int>();

    // Host API: a client leaves; when it was the master, the lowest remaining actor becomes master.
    public void RemovePlayer(int actorNumber)
    {
        if (Players.Remove(actorNumber, out var player)) player.room = null;
        if (actorNumber == MasterClientId) MasterClientId = Players.Count > 0 ? Players.Keys.Min() : 0;
    }

    internal void Add(Player player)
    {
        Players.Add(player.ActorNumber, player);
        player.room = this;
    }
}
