// Stands in for the game's peer socket (ISocket): here a TCP connection on 127.0.0.1 with length-prefixed frames.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public partial interface ISocket
{
    bool IsConnected();
    void Send(ZPackage package);
    ZPackage Recv();
    string GetHostName();
    void Close();
}

public partial class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private readonly object m_sendLock = new object();
    private readonly string m_hostName;
    private volatile bool m_connected = true;

    /// <summary>
    /// The platform id travels as the connection's first frame (the client writes it, the server reads it), so the
    /// peer's host name is known before any call arrives, as a platform transport would know it.
    /// </summary>
    public ZSocket(TcpClient client, string ownPlatformId)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        if (ownPlatformId != null)
        {
            ZPackage hello = new ZPackage();
            hello.Write(ownPlatformId);
            Send(hello);
            m_hostName = "server";
        }
        else
        {
            m_hostName = ReadFrame().ReadString();
        }
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket reader" }.Start();
    }

    private ZPackage ReadFrame()
    {
        byte[] header = ReadExactly(4);
        return new ZPackage(ReadExactly(BitConverter.ToInt32(header, 0)));
    }

    private byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        m_stream.ReadExactly(buffer, 0, count);
        return buffer;
    }

    private void ReadLoop()
    {
        try
        {
            while (m_connected)
            {
                m_received.Enqueue(ReadFrame());
            }
        }
        catch (Exception)
        {
            m_connected = false;
        }
    }

    public bool IsConnected() => m_connected;

    public void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
        {
            m_connected = false;
        }
    }

    public ZPackage Recv() => m_received.TryDequeue(out ZPackage package) ? package : null;

    public string GetHostName() => m_hostName;

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }
}
