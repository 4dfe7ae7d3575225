namespace Oblatix.ManicTime.Shared;

public static class Paths
{
    /// <summary>
    /// A per-user local application data folder named after this namespace,
    /// Oblatix.ManicTime.Shared.
    /// </summary>
    public static string ApplicationSettingsDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(Paths).Namespace!);
}
