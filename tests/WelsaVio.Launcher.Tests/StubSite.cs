using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using WelsaVio.Stubs;

namespace WelsaVio.Launcher.Tests;

/// <summary>Starts the update server's stand-in on a free port and points ClientUpdater at it before it is first touched.</summary>
internal static class StubSite
{
    public const string Version = "1.0.0";
    public static readonly string Folder = Directory.CreateTempSubdirectory("welsavio-server-").FullName;

    /// <summary>
    /// A module initializer runs before any test code in this assembly, so the variable is set
    /// before the first ClientUpdater call.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 asks the system for a free port, which is released for the server to bind.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        UpdateServer.Start(Folder, Version, port);
        Environment.SetEnvironmentVariable("WELSAVIO_SITE", $"http://127.0.0.1:{port}");
    }
}
