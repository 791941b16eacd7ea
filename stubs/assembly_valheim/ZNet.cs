// Stands in for the game's ZNet and ZNetPeer: the dedicated server listening on 127.0.0.1 and the client connecting
// to it, the peers, the admin list and the join handshake.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = string.Empty;
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Filled by the host before the component is added: the role and who this client is.
    public static bool m_startAsServer;
    public static int m_port = 2456;
    public static long m_startWorldUID;
    public static string m_localPlayerName = string.Empty;
    public static long m_localPlayerID;
    public static string m_localPlatformID = string.Empty;

    public List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<ZSocket> m_newSockets = new ConcurrentQueue<ZSocket>();
    private TcpListener m_listener;
    private bool m_isServer;
    private long m_uid;
    private long m_worldUID;
    private bool m_isAdmin;

    private void Awake()
    {
        instance = this;
        m_isServer = m_startAsServer;
        m_uid = System.Random.Shared.NextInt64(1L, long.MaxValue);
        new ZDOMan(m_uid);
        new ZRoutedRpc(m_isServer).SetUID(m_uid);
        Character.RegisterRPCs();
        if (m_isServer)
        {
            m_worldUID = m_startWorldUID;
            string adminPath = Path.Combine(Application.persistentDataPath, "adminlist.txt");
            if (File.Exists(adminPath))
            {
                m_adminList = File.ReadAllLines(adminPath).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("/")).ToList();
            }
            // Binds only the loopback address over plain TCP, so only processes on this machine
            // can join; the game's dedicated server takes players from other machines through its
            // platform networking.
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "ZNet accept" }.Start();
            System.Console.WriteLine("Server listening on 127.0.0.1:" + m_port + " world " + m_worldUID);
        }
        else
        {
            m_newSockets.Enqueue(new ZSocket(Connect(), m_localPlatformID));
        }
    }

    /// <summary>The server may still be starting, so the client keeps trying for a while.</summary>
    private static TcpClient Connect()
    {
        for (int attempt = 0; ; attempt++)
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, m_port);
                return client;
            }
            catch (SocketException) when (attempt < 150)
            {
                client.Dispose();
                Thread.Sleep(100);
            }
        }
    }

    private void AcceptLoop()
    {
        try
        {
            while (true)
            {
                TcpClient client = m_listener.AcceptTcpClient();
                new Thread(() => Accept(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception)
        {
            // The listener was stopped.
        }
    }

    /// <summary>Reading the new client's first frame may take a moment, so it happens off the accept loop.</summary>
    private void Accept(TcpClient client)
    {
        try
        {
            m_newSockets.Enqueue(new ZSocket(client, null));
        }
        catch (Exception)
        {
            client.Close();
        }
    }

    private void Update()
    {
        while (m_newSockets.TryDequeue(out ZSocket socket))
        {
            AddPeer(socket);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            for (ZPackage package = peer.m_socket.Recv(); package != null; package = peer.m_socket.Recv())
            {
                peer.m_rpc.HandlePackage(package);
            }
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        ZDOMan.instance.Update(Time.unscaledDeltaTime, m_peers);
    }

    private void AddPeer(ZSocket socket)
    {
        ZNetPeer peer = new ZNetPeer(socket);
        m_peers.Add(peer);
        ZDOMan.instance.AddPeer(peer);
        OnNewConnection(peer);
    }

    /// <summary>Starts the join handshake; a mod's postfix hooks the new connection here, before it is answered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, package) => RPC_PeerInfo(peer, package));
        if (m_isServer)
        {
            peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => RPC_CharacterID(peer, id));
        }
        else
        {
            ZPackage info = new ZPackage();
            info.Write(m_uid);
            info.Write(m_localPlayerName);
            info.Write(m_localPlayerID);
            peer.m_rpc.Invoke("PeerInfo", info);
        }
    }

    private void RPC_PeerInfo(ZNetPeer peer, ZPackage package)
    {
        peer.m_uid = package.ReadLong();
        // Routed calls reach a peer only once its id is known, so no sender reads as 0.
        ZRoutedRpc.instance.AddPeer(peer);
        // The server answers with no version, password or ban check, unlike the game's server,
        // which can refuse the client at this step.
        if (m_isServer)
        {
            peer.m_playerName = package.ReadString();
            peer.m_playerID = package.ReadLong();
            bool admin = ListContainsId(m_adminList, peer.m_socket.GetHostName());
            ZPackage answer = new ZPackage();
            answer.Write(m_uid);
            answer.Write(m_worldUID);
            answer.Write(admin);
            peer.m_rpc.Invoke("PeerInfo", answer);
            System.Console.WriteLine("Player " + peer.m_playerName + " joined (platform " + peer.m_socket.GetHostName() + ", admin " + admin + ")");
        }
        else
        {
            m_worldUID = package.ReadLong();
            m_isAdmin = package.ReadBool();
            System.Console.WriteLine("Connected to server (admin " + m_isAdmin + ")");
            peer.m_rpc.Invoke("CharacterID", Game.instance.SpawnPlayer().GetZDOID());
        }
    }

    /// <summary>The server keeps the joining character's ZDO with its player id before that client's first ZDO packet.</summary>
    private void RPC_CharacterID(ZNetPeer peer, ZDOID id)
    {
        peer.m_characterID = id;
        ZDOMan.instance.AddRemoteZDO(id).Set("playerID", peer.m_playerID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        ZRoutedRpc.instance.RemovePeer(peer);
        if (m_isServer) ZDOMan.instance.RemovePeer(peer);
        System.Console.WriteLine(m_isServer ? "Player " + peer.m_playerName + " left" : "Disconnected from server");
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_socket.Close();
        }
        m_peers.Clear();
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    public long GetWorldUID() => m_worldUID;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public bool ListContainsId(List<string> list, string id) => list.Contains(id);
}
