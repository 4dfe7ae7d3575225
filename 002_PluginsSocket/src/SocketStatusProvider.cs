using System;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.REQUIRED)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
    {
        var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
        if (isPrivate is true)
            return ApplicationStatus.Incognito;
        if (isPrivate is false)
            return ApplicationStatus.Ok;
        return null;
    }
}
