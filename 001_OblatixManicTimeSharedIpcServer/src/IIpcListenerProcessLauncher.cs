namespace Oblatix.ManicTime.Shared.Ipc.Server;

public interface IIpcListenerProcessLauncher
{
    /// <summary>
    /// Launches a listener process
    /// </summary>
    Task LaunchAsync(CancellationToken cancellationToken = default);
}
