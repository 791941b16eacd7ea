// Stands in for the game's ZRoutedRpc: calls addressed to a peer id (0 = everybody), always routed through the server.
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public long m_id;
    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, data) => RPC_RoutedRPC(peer, data));
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    /// <summary>On a client the server is its only peer; the server answers with its own id.</summary>
    public long GetServerPeerID() => m_server ? m_id : (m_peers.Count > 0 ? m_peers[0].m_uid : 0L);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, package) => f(sender, (T)package.ReadParameter(typeof(T)));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, package) => f(sender, (T)package.ReadParameter(typeof(T)), (U)package.ReadParameter(typeof(U)));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage arguments = new ZPackage();
        foreach (object parameter in parameters)
        {
            arguments.WriteParameter(parameter);
        }
        ZPackage data = new ZPackage();
        data.Write(m_id);
        data.Write(targetPeerID);
        data.Write(methodName.GetStableHashCode());
        data.Write(arguments);
        if (m_server || targetPeerID == m_id)
        {
            Route(data, targetPeerID);
        }
        else if (m_peers.Count > 0)
        {
            m_peers[0].m_rpc.Invoke("RoutedRPC", data);
        }
    }

    private void RPC_RoutedRPC(ZNetPeer peer, ZPackage data)
    {
        data.ReadLong();
        long target = data.ReadLong();
        if (!m_server)
        {
            data.SetPos(0);
            Handle(data);
            return;
        }
        // The server knows which connection a call came in on, so that is the sender its handlers see.
        ZPackage routed = new ZPackage();
        routed.Write(peer.m_uid);
        routed.Write(target);
        routed.Write(data.ReadInt());
        routed.Write(data.ReadPackage());
        Route(routed, target);
    }

    /// <summary>Server side: everybody (the sender included) for 0, else the one peer; the server's own handlers run for 0 or its id.</summary>
    private void Route(ZPackage data, long target)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (m_server && (target == 0L || target == peer.m_uid))
            {
                peer.m_rpc.Invoke("RoutedRPC", data);
            }
        }
        if (target == 0L || target == m_id)
        {
            data.SetPos(0);
            Handle(data);
        }
    }

    private void Handle(ZPackage data)
    {
        long sender = data.ReadLong();
        data.ReadLong();
        int method = data.ReadInt();
        ZPackage arguments = data.ReadPackage();
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> handler))
        {
            handler(sender, arguments);
        }
    }
}
