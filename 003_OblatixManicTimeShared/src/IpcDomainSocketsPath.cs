namespace Shared.Tests.Ipc;

public static class IpcDomainSocketsPath
{
    /// <summary>
    /// The default unix socket file, in the temp folder, so that TMPDIR moves it.
    /// </summary>
    public static string Default => Path.Combine(Path.GetTempPath(), "shared-ipc.sock");
}
