// Stand-in for Photon's ExitGames Hashtable: a dictionary whose indexer reads null for a missing key.
using System.Collections.Generic;

namespace ExitGames.Client.Photon;

public class Hashtable : Dictionary<object, object>
{
    public new object this[object key]
    {
        get => TryGetValue(key, out var value) ? value : null;
        set => base[key] = value;
    }
}
