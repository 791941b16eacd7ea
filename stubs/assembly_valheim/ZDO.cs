// Stands in for the game's ZDO and ZDOMan: networked object data (prefab, position, named values) kept per world and
// sent between server and clients.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    /// <summary>
    /// Values are keyed by their plain names here, while the game hashes each name with
    /// GetStableHashCode and keys by that number.
    /// </summary>
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public void Set(string name, long value) => m_longs[name] = value;
    public void Set(string name, float value) => m_floats[name] = value;
    /// <summary>
    /// Bools share the long table in this stub, so GetLong on a name set as a bool gives 0 or 1;
    /// the game keeps bools among its int values instead.
    /// </summary>
    public void Set(string name, bool value) => m_longs[name] = value ? 1L : 0L;
    public void Set(string name, string value) => m_strings[name] = value;
    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name, out long value) ? value : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out float value) ? value : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_longs.TryGetValue(name, out long value) ? value != 0L : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;

    internal void Serialize(ZPackage package)
    {
        package.Write(m_uid);
        package.Write(m_owner);
        package.Write(m_prefab);
        package.Write(m_position);
        package.Write(m_longs.Count);
        foreach (KeyValuePair<string, long> pair in m_longs)
        {
            package.Write(pair.Key);
            package.Write(pair.Value);
        }
        package.Write(m_floats.Count);
        foreach (KeyValuePair<string, float> pair in m_floats)
        {
            package.Write(pair.Key);
            package.Write(pair.Value);
        }
        package.Write(m_strings.Count);
        foreach (KeyValuePair<string, string> pair in m_strings)
        {
            package.Write(pair.Key);
            package.Write(pair.Value);
        }
    }

    internal void Deserialize(ZPackage package)
    {
        m_prefab = package.ReadInt();
        m_position = package.ReadVector3();
        for (int count = package.ReadInt(); count > 0; count--) m_longs[package.ReadString()] = package.ReadLong();
        for (int count = package.ReadInt(); count > 0; count--) m_floats[package.ReadString()] = package.ReadSingle();
        for (int count = package.ReadInt(); count > 0; count--) m_strings[package.ReadString()] = package.ReadString();
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private const float SendInterval = 0.5f;
    private readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;
    private float m_sendTimer;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_owner = m_sessionID, m_prefab = prefab, m_position = position };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public IEnumerable<ZDO> GetAllZDOs() => m_objectsByID.Values;

    /// <summary>
    /// This only drops the local entry, while the game's ZDOMan also sends the removal to other
    /// peers; here a client learns of a removal only when the server's next full list lacks the id.
    /// </summary>
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, package) => RPC_ZDOData(peer, package));

    /// <summary>A leaving peer's character goes away; what else it owned (pieces it built) stays, now owned by the server.</summary>
    internal void RemovePeer(ZNetPeer peer)
    {
        foreach (ZDO zdo in m_objectsByID.Values.Where(zdo => zdo.GetOwner() == peer.m_uid).ToList())
        {
            if (zdo.m_uid == peer.m_characterID) DestroyZDO(zdo);
            else zdo.m_owner = m_sessionID;
        }
    }

    internal void Update(float deltaTime, List<ZNetPeer> peers)
    {
        m_sendTimer += deltaTime;
        // Every half second each peer with a known id gets the whole matching set again; the game
        // instead sends only the ZDOs whose revisions that peer has not yet received.
        if (m_sendTimer < SendInterval) return;
        m_sendTimer = 0f;
        foreach (ZNetPeer peer in peers.ToArray())
        {
            if (peer.m_uid != 0L) SendZDOs(peer, false);
        }
    }

    /// <summary>A client sends what it owns; the server sends each peer everything that peer does not own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZNetPeer peer, bool flush)
    {
        List<ZDO> zdos = m_objectsByID.Values.Where(zdo => ZNet.instance.IsServer() ? zdo.GetOwner() != peer.m_uid : zdo.GetOwner() == m_sessionID).ToList();
        ZPackage package = new ZPackage();
        package.Write(zdos.Count);
        foreach (ZDO zdo in zdos) zdo.Serialize(package);
        peer.m_rpc.Invoke("ZDOData", package);
        return zdos.Count > 0;
    }

    private void RPC_ZDOData(ZNetPeer peer, ZPackage package)
    {
        HashSet<ZDOID> received = new HashSet<ZDOID>();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            ZDOID id = package.ReadZDOID();
            long owner = package.ReadLong();
            // A client takes what others own; the server takes from a peer only what that peer owns.
            bool accept = ZNet.instance.IsServer() ? owner == peer.m_uid : owner != m_sessionID;
            ZDO zdo = !accept ? new ZDO() : AddRemoteZDO(id);
            zdo.m_owner = owner;
            zdo.Deserialize(package);
            if (accept) received.Add(id);
        }
        // The server's list is complete, so a client drops what is no longer in it.
        if (!ZNet.instance.IsServer())
        {
            foreach (ZDO zdo in m_objectsByID.Values.Where(zdo => zdo.GetOwner() != m_sessionID && !received.Contains(zdo.m_uid)).ToList()) DestroyZDO(zdo);
        }
    }
}

public partial class ZDOMan
{
    /// <summary>The server learns a joining character's id before that client's first ZDO packet.</summary>
    internal ZDO AddRemoteZDO(ZDOID id)
    {
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) m_objectsByID[id] = zdo = new ZDO { m_uid = id, m_owner = id.UserID };
        return zdo;
    }
}
