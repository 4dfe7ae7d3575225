// Stand-in for the tracker host's plugin API: the types by which the host asks a plugin for the
// document that an application shows and the status of its window.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

public interface IDocumentRetreiver
{
    DocumentInfo? GetDocument(ApplicationInfo application);
}

public class DocumentInfo
{
    public string? DocumentName { get; set; }
    public string? DocumentGroupName { get; set; }
    public string? DocumentType { get; set; }
    public string? Title { get; set; }
}

public class ApplicationInfo
{
    public string ProcessName { get; set; } = "";
    public int ProcessId { get; set; }
}

public class ActiveProcess
{
    public string ProcessName { get; set; } = "";
    public int ProcessId { get; set; }
}

public interface IApplicationStatusProvider
{
    ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
}

public enum ApplicationStatus
{
    Ok,
    Incognito,
}
