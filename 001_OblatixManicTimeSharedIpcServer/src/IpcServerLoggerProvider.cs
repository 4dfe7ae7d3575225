/*
 * Wraps the host's logger provider for the embedded web app and prefixes every category, so
 * category Foo is logged as ManicTime.Ipc.Server.Foo. Disposing this provider disposes the wrapped
 * one.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Ipc.Server;

public class IpcServerLoggerProvider : ILoggerProvider
{
    private readonly ILoggerProvider _loggerProvider;

    public IpcServerLoggerProvider(ILoggerProvider loggerProvider)
    {
        _loggerProvider = loggerProvider;
    }
    
    public ILogger CreateLogger(string categoryName)
    {
        return _loggerProvider.CreateLogger("ManicTime.Ipc.Server." + categoryName);
    }

    public void Dispose()
    {
        _loggerProvider.Dispose();
    }
}
