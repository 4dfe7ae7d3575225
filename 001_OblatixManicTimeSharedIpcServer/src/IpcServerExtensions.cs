/*
 * Helpers that start IpcServer on a Unix domain socket or on a loopback TCP port, and that
 * broadcast an arbitrary object by wrapping it as an IpcBroadcastMessage.
 */
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Net;

namespace Oblatix.ManicTime.Shared.Ipc.Server;

public static class IpcServerExtensions
{
    public static Task StartUnixSocketAsync(this IpcServer server, string socketPath, CancellationToken cancellationToken = default)
    {
        // A leftover socket file at the path would make binding fail, so it is removed before
        // listening.
        if (File.Exists(socketPath))
            File.Delete(socketPath);
        return server.StartAsync(options => options.ListenUnixSocket(socketPath), cancellationToken);
    }

    public static async Task<int> StartTcpIpAsync(this IpcServer server, int port, CancellationToken cancellationToken = default)
    {
        var features = await server.StartAsync(options => options.Listen(IPAddress.Loopback, port ), cancellationToken).ConfigureAwait(false);
        var serverAddressFeature = features.Get<IServerAddressesFeature>();
      
        if (serverAddressFeature == null)
            throw new InvalidOperationException( "Could not get server port number" );
      
        // Single throws unless exactly one address is bound. With port 0 the system picks a port
        // and the actual one is read back here; for example, an address ending in :53211 gives
        // 53211.
        return new Uri(serverAddressFeature.Addresses.Single()).Port;
    }

    public static async Task<int> BroadcastAsync(this IpcServer server, object message, CancellationToken cancellationToken = default)
    {
        return await server.BroadcastAsync(IpcBroadcastMessage.From(message), cancellationToken).ConfigureAwait(false);
    }
}
