using System.Net;
using System.Net.Sockets;

namespace Lanlevan.Tests;

/// <summary>What the loopback servers of the tests share.</summary>
internal static class Loopback
{
    /// <summary>A port on 127.0.0.1 that nothing holds now.</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
