// Plays the application that hosts the IPC server: it hands in logging, configuration, its request
// types, its mediator and a listener launcher, starts the server, then broadcasts each line read
// from standard input. The command line, if any, is the listener process to launch.
using System.Diagnostics;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Ipc.Server;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Tests.Ipc;

var logging = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace))
    .BuildServiceProvider();

var builder = new ContainerBuilder();
builder.RegisterModule<IpcServerModule>();
builder.RegisterInstance(logging.GetRequiredService<ILoggerProvider>());
builder.RegisterInstance(logging.GetRequiredService<ILoggerFactory>());
builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
builder.RegisterInstance(new ConfigurationBuilder().Build()).As<IConfiguration>();
builder.RegisterInstance(new RequestTypeCache([typeof(Add), typeof(Say)]));
builder.RegisterType<ExampleMediator>().As<IMediator>();
builder.RegisterInstance(new CommandLauncher(args)).As<IIpcListenerProcessLauncher>();
using var container = builder.Build();

var startupService = container.Resolve<IStartupService>();
if (await startupService.StartAsync(CancellationToken.None) != StartupServiceStartResult.Running)
    return 1;
Console.WriteLine($"Listening on {IpcDomainSocketsPath.Default}");

var broadcaster = container.Resolve<IpcBroadcaster>();
while (Console.ReadLine() is { } line)
    await broadcaster.BroadcastAsync(line, ensureClientListening: args.Length > 0);

await startupService.StopAsync(CancellationToken.None);
return 0;

record Add(int A, int B);

record Say(string Text);

class ExampleMediator : IMediator
{
    public Task SendAsync(object request, CancellationToken cancellationToken) => Task.FromResult<object>(request switch
    {
        Add add => add.A + add.B,
        Say say => Print(say.Text),
        _ => throw new ArgumentException($"Unknown request {request.GetType().Name}"),
    });

    private static Unit Print(string text)
    {
        Console.WriteLine($"Said: {text}");
        return Unit.Value;
    }
}

/// <summary>
/// Starts the command given on the command line, with its own standard input so that it leaves
/// the example's to the user.
/// </summary>
class CommandLauncher(string[] command) : IIpcListenerProcessLauncher
{
    public Task LaunchAsync(CancellationToken cancellationToken = default)
    {
        Process.Start(new ProcessStartInfo(command[0], command[1..]) { RedirectStandardInput = true });
        return Task.CompletedTask;
    }
}
