// Stand-in for Photon Realtime's players and rooms, all in this process: a room's players, its master and their custom properties.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime;

public class Player
{
    internal Room room;

    internal Player(int actorNumber, bool isLocal)
    {
        ActorNumber = actorNumber;
        IsLocal = isLocal;
    }

    public int ActorNumber { get; internal set; }
    public bool IsLocal { get; }
    public string NickName { get; set; } = "";
    public Hashtable CustomProperties { get; set; } = new Hashtable();
    public bool IsMasterClient => room != null ? room.MasterClientId == ActorNumber : IsLocal && Pun.PhotonNetwork.OfflineMode;

    // In a room the properties are set (a null value removes its key) and the call reports it was sent;
    // expected values that no longer match leave them unchanged, as the server would. Outside a room they are only set locally.
    public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
    {
        if (propertiesToSet == null) return false;
        if (room != null && expectedValues != null && expectedValues.Any(e => !Equals(CustomProperties[e.Key], e.Value))) return true;
        foreach (var entry in propertiesToSet)
        {
            if (entry.Value == null) CustomProperties.Remove(entry.Key);
            else CustomProperties[entry.Key] = entry.Value;
        }
        return room != null;
    }
}

public class Room
{
    internal Room(string name) => Name = name;

    public string Name { get; }
    public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
    public int PlayerCount => Players.Count;
    public int MasterClientId { get; internal set; }
    // Host API: the network objects whose instantiation the server keeps for players who join later, by view ID; PhotonNetwork.Destroy removes them.
    public HashSet<int> CachedViewIds { get; } = new HashSet<int>();

    // Host API: another client joins this room.
    public Player AddPlayer(int actorNumber) => Add(new Player(actorNumber, false));

    // Host API: a client leaves; when it was the master, the lowest remaining actor becomes master.
    public void RemovePlayer(int actorNumber)
    {
        if (Players.TryGetValue(actorNumber, out var player)) player.room = null;
        Players.Remove(actorNumber);
        if (actorNumber == MasterClientId) MasterClientId = Players.Count > 0 ? Players.Keys.Min() : 0;
    }

    internal Player Add(Player player)
    {
        Players.Add(player.ActorNumber, player);
        player.room = this;
        if (MasterClientId == 0) MasterClientId = player.ActorNumber;
        return player;
    }
}

public class WebFlags
{
}
