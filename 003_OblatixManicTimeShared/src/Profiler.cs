using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times named tasks. The current task flows with async calls; infos and errors attach to it, and
/// disposing the task writes one debug line.
/// </summary>
public static class Profiler
{
    /// <summary>
    /// AsyncLocal keeps the current task per async flow, so concurrent flows do not attach infos to
    /// each other's tasks.
    /// </summary>
    private static readonly AsyncLocal<ProfilerTask?> CurrentTask = new();

    public static IDisposable NewTask(string name)
    {
        // The previous current task becomes the parent and is restored on dispose, so tasks nest
        // and must be disposed innermost first.
        var task = new ProfilerTask(name, CurrentTask.Value);
        CurrentTask.Value = task;
        return task;
    }

    public static void Info(string name, object? value)
    {
        // Ignored when no task is current.
        CurrentTask.Value?.Infos.Add($"{name}={value}");
    }

    public static void Error(Exception exception)
    {
        // Only the last error is kept.
        if (CurrentTask.Value != null)
            CurrentTask.Value.Error = exception;
    }

    private sealed class ProfilerTask : IDisposable
    {
        private readonly string _name;
        private readonly ProfilerTask? _parent;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public ProfilerTask(string name, ProfilerTask? parent)
        {
            _name = name;
            _parent = parent;
        }

        public List<string> Infos { get; } = new();
        public Exception? Error { get; set; }

        public void Dispose()
        {
            // The parent becomes current again, so later Info and Error calls attach to it.
            CurrentTask.Value = _parent;
            // Empty without an error, otherwise ", error: " followed by the exception type name, a
            // colon and the message.
            var error = Error == null ? "" : $", error: {Error.GetType().Name}: {Error.Message}";
            ApplicationLog.WriteDebug($"Task '{_name}' took {_stopwatch.ElapsedMilliseconds} ms [{string.Join(", ", Infos)}]{error}");
        }
    }
}
