namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes one line per entry, with time, level and text, to standard error.
/// </summary>
public static class ApplicationLog
{
    public static void WriteInfo(string message) => Write("INFO", message);

    public static void WriteDebug(string message) => Write("DEBUG", message);

    public static void WriteDebug(Exception exception) => Write("DEBUG", exception.ToString());

    public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

    private static void Write(string level, string message)
    {
        Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
    }
}
