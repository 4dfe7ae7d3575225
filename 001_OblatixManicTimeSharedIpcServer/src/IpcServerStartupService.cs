/*
 * Starts the IPC server on the default Unix domain socket path during application startup and
 * stops it on shutdown. Start failures are logged and reported as Failed instead of being thrown.
 */
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Ipc.Server;

public class IpcServerStartupService : IStartupService
{
    private readonly IpcServer _server;
    private readonly ILogger<IpcServerStartupService> _logger;

    public IpcServerStartupService(IpcServer server, ILogger<IpcServerStartupService> logger)
    {
        _server = server;
        _logger = logger;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            string socketPath = global::Shared.Tests.Ipc.IpcDomainSocketsPath.Default;
            
            await _server.StartUnixSocketAsync(socketPath, cancellationToken);

            _logger.LogDebug("Temp path is '{tempPath}', application settings dir is {applicationSettingsDir}", Path.GetTempPath(), Paths.ApplicationSettingsDir);
            _logger.LogInformation("Listening on unix socket '{socketPath}'", socketPath);

            return StartupServiceStartResult.Running;
        }
        catch (Exception e)
        {
            // Any exception, including one from deleting a stale socket file, ends up here and is
            // reported as Failed.
            _logger.LogError(e, "Error starting listener. Sockets path is '{socketsPath}'", global::Shared.Tests.Ipc.IpcDomainSocketsPath.Default);
            return StartupServiceStartResult.Failed;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Does nothing if the start failed, since IpcServer.StopAsync returns at once when no app
        // is stored.
        await _server.StopAsync();
    }
}
