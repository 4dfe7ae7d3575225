/*
 * Sends a broadcast message to connected listener clients, optionally starting a listener process
 * first when none is connected. In that case it launches the process, then waits on
 * IpcServer.WaitForActiveSocketAsync for up to one minute so that the message is not sent to an
 * empty set of sockets. It then hands the message to IpcServer.BroadcastAsync.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Ipc.Server;

public class IpcBroadcaster
{
    private readonly IpcServer _server;
    private readonly IIpcListenerProcessLauncher _listenerProcessLauncher;
    private readonly ILogger<IpcBroadcaster> _logger;

    public IpcBroadcaster(IpcServer server, IIpcListenerProcessLauncher listenerProcessLauncher, ILogger<IpcBroadcaster> logger)
    {
        _server = server;
        _listenerProcessLauncher = listenerProcessLauncher;
        _logger = logger;
    }

    public async Task BroadcastAsync(IpcBroadcastMessage message, bool ensureClientListening, CancellationToken cancellationToken = default)
    {
        if (ensureClientListening && _server.ActiveWebSockets == 0)
        {
            _logger.LogInformation("Launching listener process");
            await _listenerProcessLauncher.LaunchAsync(cancellationToken).ConfigureAwait(false);

            // also wait for client to connect, so that the message is not lost
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // If no client connects within LaunchClientTimeout, the wait throws a cancellation
            // exception and the message is never broadcast.
            cts.CancelAfter(LaunchClientTimeout);
            
            _logger.LogInformation("Waiting for listener process to connect");
            await _server.WaitForActiveSocketAsync(cts.Token).ConfigureAwait(false);
        }
        
        await _server.BroadcastAsync(message, cancellationToken).ConfigureAwait(false);
    }

    private static readonly TimeSpan LaunchClientTimeout = TimeSpan.FromMinutes(1);
}
