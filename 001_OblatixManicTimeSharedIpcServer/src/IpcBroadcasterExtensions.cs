/*
 * Convenience overload that wraps any object with IpcBroadcastMessage.From and passes it to
 * IpcBroadcaster.BroadcastAsync with the same options.
 */
namespace Oblatix.ManicTime.Shared.Ipc.Server;

public static class IpcBroadcasterExtensions
{
    public static async Task BroadcastAsync(this IpcBroadcaster broadcaster, object message, bool ensureClientListening, CancellationToken cancellationToken = default)
    {
        await broadcaster.BroadcastAsync(IpcBroadcastMessage.From(message), ensureClientListening, cancellationToken).ConfigureAwait(false);
    }
}
