namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Outcome of IStartupService.StartAsync; starting a service that already runs gives Failed.
/// </summary>
public enum StartupServiceStartResult
{
    Running,
    Failed,
}
