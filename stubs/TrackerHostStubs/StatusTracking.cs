// Stand-in for the tracker host's plugin API: the attribute by which the host ranks a plugin's
// status provider.
namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;

public enum ApplicationStatusPriority
{
    REQUIRED,
}

[AttributeUsage(AttributeTargets.Class)]
public class ApplicationStatusProviderAttribute : Attribute
{
    public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
}
