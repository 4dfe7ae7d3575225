using System.Net.WebSockets;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Helpers;
using Plugins.Socket;

namespace Tests;

/// <summary>
/// One class, so that its tests run in sequence: the plugin's caches are static and its server
/// keeps its port.
/// </summary>
public class SocketPluginTests
{
    /// <summary>
    /// Static, so the plugin and its server start once for the whole class, on first access to this
    /// field.
    /// </summary>
    private static readonly IServiceProvider Plugin = LoadPlugin();

    private static IServiceProvider LoadPlugin()
    {
        var services = new ServiceCollection();
        new SocketPluginServiceConfigurator().ConfigureServices(services);
        return services.BuildServiceProvider();
    }

    private static DocumentInfo? GetDocument(string processName, int processId) =>
        Plugin.GetRequiredService<IDocumentRetreiver>().GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });

    /// <summary>
    /// The socket stays open, as the browser's does: the server drops a message that a close
    /// overtakes. The pause lets the server finish opening: on this runtime websocket-sharp drops
    /// the connection when a message comes in while it opens (it calls Delegate.BeginInvoke).
    /// </summary>
    private static async Task<ClientWebSocket> SendAsync(string json)
    {
        var socket = new ClientWebSocket();
        // The plugin server's fixed port and path.
        await socket.ConnectAsync(new Uri("ws://127.0.0.1:42870/manictime-document"), CancellationToken.None);
        await Task.Delay(200);
        await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        return socket;
    }

    private static async Task<DocumentInfo> WaitForDocumentAsync(string processName, int processId)
    {
        // Polls up to 100 times 50 ms, about 5 s, because the server stores the message after
        // SendAsync has already returned.
        for (var i = 0; i < 100; i++)
        {
            if (GetDocument(processName, processId) is { } document)
                return document;
            await Task.Delay(50);
        }
        throw new TimeoutException($"No document for {processName} {processId}");
    }

    [Fact]
    public async Task BrowserMessageOverTheSocketIsTheProcessDocument()
    {
        // Reads the field so the server is listening before the socket connects; SendAsync does
        // not touch Plugin.
        _ = Plugin;
        using var socket = await SendAsync("""{"processName":"firefox","processId":4242,"title":"Page","url":"https://example.com/a/page"}""");

        var document = await WaitForDocumentAsync("firefox", 4242);
        // The full URL is the name, its host the group, and web sites get the ManicTime/WebSites
        // type.
        Assert.Equal("https://example.com/a/page", document.DocumentName);
        Assert.Equal("example.com", document.DocumentGroupName);
        Assert.Equal("ManicTime/WebSites", document.DocumentType);
        Assert.Equal("Page", document.Title);
    }

    [Fact]
    public async Task DocumentRules()
    {
        _ = Plugin;
        var filePath = Path.Combine(Path.GetTempPath(), "notes", "report.txt");
        // Writes straight into the static cache keyed by process id, without the socket.
        DocumentSocketServer.DocumentCacheById[11] = new BrowserMessage { ProcessName = "code", ProcessId = 11, DocumentType = "ManicTime/Files", Document = filePath };
        DocumentSocketServer.DocumentCacheById[12] = new BrowserMessage { ProcessName = "app", ProcessId = 12, DocumentType = "Custom/Things", Document = "thing" };
        DocumentSocketServer.DocumentCacheById[13] = new BrowserMessage { ProcessName = "app", ProcessId = 13, DocumentType = "ManicTime/WebSites", Document = "https://example.com/", DocumentName = "Given", DocumentGroup = "Group" };
        DocumentSocketServer.DocumentCacheById[14] = new BrowserMessage { ProcessName = "app", ProcessId = 14, Title = "Nothing" };

        var file = GetDocument("code", 11)!;
        // File documents take the file name as group.
        Assert.Equal((filePath, "report.txt"), (file.DocumentName, file.DocumentGroupName));
        var other = GetDocument("app", 12)!;
        // Other types with no name or group use the document for both.
        Assert.Equal(("thing", "thing"), (other.DocumentName, other.DocumentGroupName));
        var given = GetDocument("app", 13)!;
        // A given name and group win over derived ones.
        Assert.Equal(("Given", "Group"), (given.DocumentName, given.DocumentGroupName));
        // An entry without a document or URL yields no document.
        Assert.Null(GetDocument("app", 14));

        // stored without id under its lower-case name, asked for under an alias
        using var socket = await SendAsync("""{"processName":"Chrome","url":"https://example.org/"}""");
        // Process id 9999 has no entry, so the lookup falls back to the process name.
        Assert.Equal("example.org", (await WaitForDocumentAsync("Vivaldi", 9999)).DocumentGroupName);
    }

    [Fact]
    public void StatusProviderTellsPrivateWindows()
    {
        var provider = Plugin.GetRequiredService<IApplicationStatusProvider>();
        DocumentSocketServer.DocumentCacheById[21] = new BrowserMessage { ProcessName = "firefox", ProcessId = 21, IsPrivate = true };
        DocumentSocketServer.DocumentCacheById[22] = new BrowserMessage { ProcessName = "firefox", ProcessId = 22, IsPrivate = false };

        // IsPrivate true gives Incognito, false gives Ok.
        Assert.Equal(ApplicationStatus.Incognito, provider.GetApplicationStatus(new ActiveProcess { ProcessName = "firefox", ProcessId = 21 }, 0));
        Assert.Equal(ApplicationStatus.Ok, provider.GetApplicationStatus(new ActiveProcess { ProcessName = "firefox", ProcessId = 22 }, 0));
        // A process with no cached message gives null, not Ok.
        Assert.Null(provider.GetApplicationStatus(new ActiveProcess { ProcessName = "unknownbrowser", ProcessId = 23 }, 0));
    }

    [Fact]
    public void LruCacheDropsEntriesLeftUnreadPastTheTimeout()
    {
        // Reads keep an entry; one not read within 600 ms is dropped.
        var cache = new LruCache<string, string>(TimeSpan.FromMilliseconds(600));
        cache["read"] = "kept";
        cache["unread"] = "dropped";

        for (var i = 0; i < 4; i++)
        {
            // Four 250 ms pauses make 1 s, past the timeout, yet reads every 250 ms keep "read".
            Thread.Sleep(250);
            Assert.Equal("kept", cache.GetValueOrDefault("read"));
        }
        // Unread for about 1 s, longer than 600 ms, so it is gone.
        Assert.Null(cache.GetValueOrDefault("unread"));
    }
}
