// Plays the tracker that loads the plugin: it hands the plugin a service collection, then for each
// line "processName processId" read from standard input asks the plugin for that process's
// document and window status.
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.Socket;

var services = new ServiceCollection();
new SocketPluginServiceConfigurator().ConfigureServices(services);
using var provider = services.BuildServiceProvider();
var documentRetreiver = provider.GetRequiredService<IDocumentRetreiver>();
var statusProvider = provider.GetRequiredService<IApplicationStatusProvider>();

Console.WriteLine("Type: processName processId");
while (Console.ReadLine() is { } line)
{
    var separator = line.TrimEnd().LastIndexOf(' ');
    if (separator < 1 || !int.TryParse(line[separator..], out var processId))
    {
        Console.WriteLine("Type: processName processId");
        continue;
    }
    var processName = line[..separator].Trim();
    var document = documentRetreiver.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });
    Console.WriteLine(document is null
        ? "document: none"
        : $"document: {document.DocumentName}, group: {document.DocumentGroupName}, type: {document.DocumentType}, title: {document.Title}");
    var status = statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, 0);
    Console.WriteLine($"status: {status?.ToString() ?? "none"}");
}
