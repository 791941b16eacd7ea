// Stands in for the game's ZRpc: named calls between two connected peers, arguments serialised in a ZPackage.
using System;
using System.Collections.Generic;

public partial class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc, ZPackage> f) => m_functions[name.GetStableHashCode()] = (rpc, package) => f(rpc, package.ReadPackage());

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, package) => f(rpc, (T)package.ReadParameter(typeof(T)));


    public void Invoke(string method, params object[] parameters)
    {
        ZPackage package = new ZPackage();
        package.Write(method.GetStableHashCode());
        foreach (object parameter in parameters)
        {
            package.WriteParameter(parameter);
        }
        m_socket.Send(package);
    }

    /// <summary>Runs the handler of one received call; the host's frame loop calls this, never the reader thread.</summary>
    public void HandlePackage(ZPackage package)
    {
        if (m_functions.TryGetValue(package.ReadInt(), out Action<ZRpc, ZPackage> handler))
        {
            handler(this, package);
        }
    }
}
