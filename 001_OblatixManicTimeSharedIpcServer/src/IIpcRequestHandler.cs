/*
 * Turns a named request and its raw body stream into a response object.
 */
namespace Oblatix.ManicTime.Shared.Ipc.Server;

public interface IIpcRequestHandler
{
    Task<object?> HandleAsync( string name, Stream body, CancellationToken cancellationToken);
}
