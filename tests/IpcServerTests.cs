using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Shared.Ipc.Server;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Tests.Ipc;

namespace Tests;

public class IpcServerTests
{
    /// <summary>
    /// Bodies use the keys "a" and "b", so the server must bind JSON property names without regard
    /// to case.
    /// </summary>
    public record Add(int A, int B);

    /// <summary>
    /// Ping carries no data; the mediator answers it with Unit, which the server writes as the JSON
    /// text null.
    /// </summary>
    public record Ping;

    private class AddingMediator : IMediator
    {
        /// <summary>
        /// Add gets its boxed sum back; every other request gets Unit.Value.
        /// </summary>
        public Task SendAsync(object request, CancellationToken cancellationToken) =>
            Task.FromResult<object>(request is Add add ? add.A + add.B : Unit.Value);
    }

    /// <summary>
    /// Plays the listener process: launching it connects a web socket.
    /// </summary>
    private class SocketLauncher : IIpcListenerProcessLauncher
    {
        public int Port { get; set; }
        public int Launches { get; private set; }
        public ClientWebSocket? Socket { get; private set; }

        /// <summary>
        /// Each launch counts and opens a fresh socket, so a test can check that the broadcaster
        /// launched only once.
        /// </summary>
        public async Task LaunchAsync(CancellationToken cancellationToken = default)
        {
            Launches++;
            Socket = await ConnectAsync(Port);
        }
    }

    private static IContainer BuildContainer(SocketLauncher? launcher = null)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<IpcServerModule>();
        builder.RegisterInstance(NullLoggerProvider.Instance).As<ILoggerProvider>();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterInstance(new ConfigurationBuilder().Build()).As<IConfiguration>();
        // Only these two names resolve; any other name under /requests is answered with 500.
        builder.RegisterInstance(new RequestTypeCache([typeof(Add), typeof(Ping)]));
        builder.RegisterType<AddingMediator>().As<IMediator>();
        // Tests that pass no launcher get one whose Port stays 0; they must not broadcast with
        // ensureClientListening.
        builder.RegisterInstance(launcher ?? new SocketLauncher()).As<IIpcListenerProcessLauncher>();
        return builder.Build();
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Every request goes over the Unix domain socket; the host in BaseAddress only builds the
    /// request URIs.
    /// </summary>
    private static HttpClient UnixSocketClient(string socketPath) => new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, cancellationToken) =>
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), cancellationToken);
            // ownsSocket: true closes the socket when the stream is disposed.
            return new NetworkStream(socket, ownsSocket: true);
        },
    }) { BaseAddress = new Uri("http://localhost") };

    private static async Task<ClientWebSocket> ConnectAsync(int port)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/sockets"), CancellationToken.None);
        return socket;
    }

    private static async Task<JsonElement> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[4096];
        // The timeout fails the test instead of hanging when no broadcast comes. One 4096-byte
        // read expects each message in a single frame.
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
    }

    [Fact]
    public async Task NamedRequestOverTcpIsAnsweredByTheMediator()
    {
        var server = BuildContainer().Resolve<IpcServer>();
        // Port 0 lets the operating system pick a free port; the bound port is returned.
        var port = await server.StartTcpIpAsync(0);
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        var sum = await client.PostAsync("/requests/Add", Json("""{"a":1,"b":2}"""));
        Assert.Equal("3", await sum.Content.ReadAsStringAsync());

        var ping = await client.PostAsync("/requests/Ping", Json("{}"));
        Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
        Assert.Equal("null", await ping.Content.ReadAsStringAsync());

        var unknown = await client.PostAsync("/requests/Unknown", Json("{}"));
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        await server.StopAsync();
    }

    [Fact]
    public async Task NamedRequestOverUnixSocketStartsOverAStaleFile()
    {
        var socketPath = Path.Combine(Path.GetTempPath(), $"ipc-test-{Guid.NewGuid():N}.sock");
        // A leftover file at the path must not stop the server from binding there.
        await File.WriteAllTextAsync(socketPath, "stale");
        var server = BuildContainer().Resolve<IpcServer>();
        await server.StartUnixSocketAsync(socketPath);
        using var client = UnixSocketClient(socketPath);

        var sum = await client.PostAsync("/requests/Add", Json("""{"a":2,"b":5}"""));
        Assert.Equal("7", await sum.Content.ReadAsStringAsync());
        await server.StopAsync();
    }

    [Fact]
    public async Task ListenerSocketReceivesBroadcastsUntilClosed()
    {
        var server = BuildContainer().Resolve<IpcServer>();
        var port = await server.StartTcpIpAsync(0);
        // Taken before any client connects, so it must complete only once a real web socket opens.
        var waitForSocket = server.WaitForActiveSocketAsync();
        using var http = new HttpClient();
        var plainGet = await http.GetAsync($"http://127.0.0.1:{port}/sockets");
        // A plain GET to /sockets is refused with 400 and does not count as a listener.
        Assert.Equal(HttpStatusCode.BadRequest, plainGet.StatusCode);
        Assert.False(waitForSocket.IsCompleted);

        using var socket = await ConnectAsync(port);
        await waitForSocket.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(1, server.ActiveWebSockets);
        Assert.Equal(1, await server.BroadcastAsync(new Add(1, 2)));
        var message = await ReceiveAsync(socket);
        Assert.Equal("Add", message.GetProperty("type").GetString());
        Assert.Equal(2, message.GetProperty("message").GetProperty("b").GetInt32());

        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // Checked right after CloseAsync, so the server must drop the socket by the time the close
        // handshake completes.
        Assert.Equal(0, server.ActiveWebSockets);
        // BroadcastAsync returns the number of sockets the message was sent to.
        Assert.Equal(0, await server.BroadcastAsync(new Add(1, 2)));
        await server.StopAsync();
    }

    [Fact]
    public async Task BroadcasterLaunchesAListenerOnlyWhenNoneListens()
    {
        var launcher = new SocketLauncher();
        var container = BuildContainer(launcher);
        var server = container.Resolve<IpcServer>();
        launcher.Port = await server.StartTcpIpAsync(0);
        var broadcaster = container.Resolve<IpcBroadcaster>();

        // No socket listens yet, so the launcher runs once and its new socket receives this
        // message.
        await broadcaster.BroadcastAsync(new Add(1, 2), ensureClientListening: true);
        Assert.Equal(1, launcher.Launches);
        Assert.Equal("Add", (await ReceiveAsync(launcher.Socket!)).GetProperty("type").GetString());

        // The socket from the first launch still listens, so the launcher is not run again.
        await broadcaster.BroadcastAsync(new Ping(), ensureClientListening: true);
        Assert.Equal(1, launcher.Launches);
        Assert.Equal("Ping", (await ReceiveAsync(launcher.Socket!)).GetProperty("type").GetString());
        await server.StopAsync();
    }

    [Fact]
    public async Task StartupServiceListensOnTheDefaultSocketAndRestarts()
    {
        var service = BuildContainer().Resolve<IStartupService>();

        Assert.Equal(StartupServiceStartResult.Running, await service.StartAsync(CancellationToken.None));
        // StartAsync bound the default Unix socket path.
        using (var client = UnixSocketClient(IpcDomainSocketsPath.Default))
        {
            var sum = await client.PostAsync("/requests/Add", Json("""{"a":3,"b":4}"""));
            Assert.Equal("7", await sum.Content.ReadAsStringAsync());
        }
        // Starting again while running returns Failed rather than throwing.
        Assert.Equal(StartupServiceStartResult.Failed, await service.StartAsync(CancellationToken.None));

        await service.StopAsync(CancellationToken.None);
        // After StopAsync the same service can bind the path again.
        Assert.Equal(StartupServiceStartResult.Running, await service.StartAsync(CancellationToken.None));
        await service.StopAsync(CancellationToken.None);
    }
}
