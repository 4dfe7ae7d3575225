/*
 * Hosts a separate ASP.NET Core app for IPC. POST /requests/{requestName} forwards the body to an
 * IIpcRequestHandler and returns its result. GET /sockets upgrades to a WebSocket that stays
 * registered until the client closes it, and the registered sockets are the recipients of
 * BroadcastAsync. A completion source, swapped under the same lock as registration, lets callers
 * wait for the first listener. StartAsync must run before anything can connect, and StopAsync
 * allows a later restart.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Oblatix.ManicTime.Shared.Profiling;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Ipc.Server;

public class IpcServer
{
	private readonly IIpcRequestHandler _requestHandler;
	private readonly ILogger<IpcServer> _logger;
	private readonly ILoggerProvider _loggerProvider;
	private readonly IConfiguration _configuration;
	/// <summary>
	/// Open sockets keyed by a Guid for each connection; an entry is added on accept and removed
	/// before the server-side close.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, WebSocket> _activeWebSockets = new();
	private WebApplication? _app;
	/// <summary>
	/// Completed when the socket count goes from zero to one and replaced when it drops back to
	/// zero. RunContinuationsAsynchronously keeps waiters from running inside the lock that
	/// completes it.
	/// </summary>
	private TaskCompletionSource _waitForActiveSocket = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Guards add and remove together with the count check and the swap of the completion source,
	/// so each 0→1 or 1→0 transition is acted on once.
	/// </summary>
	private readonly object _syncRoot = new object();

	public IpcServer(IIpcRequestHandler requestHandler, ILogger<IpcServer> logger, ILoggerProvider loggerProvider, IConfiguration configuration)
	{
		_requestHandler = requestHandler;
		_logger = logger;
		_loggerProvider = loggerProvider;
		_configuration = configuration;
	}

	public async Task<IFeatureCollection> StartAsync(Action<KestrelServerOptions> configure, CancellationToken cancellationToken = default)
	{
		_logger.LogDebug("Starting IpcServer");
		
		if (_app != null)
			throw new InvalidOperationException( "Already started" );
		
		var builder = WebApplication.CreateBuilder();

		// use the same configuration as the host
		builder.Configuration.AddConfiguration( _configuration );
		
		// add our logger
		builder.Services.AddSingleton<ILoggerProvider>(new IpcServerLoggerProvider(_loggerProvider));
		
		// usual setup
		builder.WebHost.ConfigureKestrel(configure);
		var app = builder.Build();
		app.UseWebSockets();
		app.MapPost( "/requests/{requestName}", async ( string requestName, HttpRequest httpRequest, CancellationToken ct ) =>
		{
			return await HandleRequestAsync( requestName, httpRequest, ct );
		} );
		app.MapGet( "/sockets", HandleSocketRequestAsync );
		await app.StartAsync( cancellationToken );

		// Stored only after the app has started, so a failed start leaves _app null and StartAsync
		// can be tried again.
		_app = app;
		
		_logger.LogInformation( "IpcServer Started" );

		return app.Services.GetRequiredService<IServer>().Features;
	}

	public async Task StopAsync()
	{
		if (_app != null)
		{
			try
			{
				_logger.LogDebug("Stopping IpcServer");
				await _app.StopAsync();
				await _app.DisposeAsync();
				_logger.LogDebug("Stopping IpcServer");
			}
			finally
			{
				// Cleared even when stopping or disposing throws, so a later StartAsync is not
				// rejected as already started.
				_app = null;
			}
		}
	}

	/// <summary>
	/// Gets number of active web sockets
	/// </summary>
	public int ActiveWebSockets => _activeWebSockets.Count;

	/// <summary>
	/// Waits for at least one active web socket
	/// </summary>
	public Task WaitForActiveSocketAsync(CancellationToken cancellationToken = default)
	{
		// Uses the completion source current at the time of the call, which is already complete if
		// a socket is connected. Cancelling the token cancels only the returned wait.
		return _waitForActiveSocket.Task.WaitAsync(cancellationToken);
	}

	/// <summary>
	/// Sends to each registered socket in turn and returns how many sends succeeded. A failing
	/// socket is logged and skipped, so 0 can mean either no sockets or that every send failed.
	/// </summary>
	public async Task<int> BroadcastAsync(IpcBroadcastMessage message, CancellationToken cancellationToken = default)
	{
		int clientSentCount = 0;
		
		foreach (var keyValue in _activeWebSockets)
		{
			try
			{
				var socketId = keyValue.Key;
				var webSocket = keyValue.Value;
				_logger.LogDebug("Sending message to socket '{socketId}'", socketId);
				// The message is formatted once per socket and sent as one complete binary
				// message; each send is awaited before the next one starts.
				await webSocket.SendAsync(message.Format(), WebSocketMessageType.Binary, true, cancellationToken);
				_logger.LogDebug("Message sent to socket '{socketId}'", socketId);
				clientSentCount++;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error sending message to socket '{socketId}'", keyValue.Key);
			}
		}

		return clientSentCount;
	}
	
	private async Task<object?> HandleRequestAsync(string requestName, HttpRequest httpRequest, CancellationToken cancellationToken)
	{
		using var _ = Profiler.NewTask( "IpcServer.SendAsync" );
		Profiler.Info( "RequestName", requestName );
		
		_logger.LogDebug("Received request '{requestName}'", requestName);

		try
		{
			return await _requestHandler.HandleAsync(requestName, httpRequest.Body, cancellationToken);
		}
		catch ( Exception e )
		{
			Profiler.Error( e );
			_logger.LogError(e, "Error processing request '{requestName}'", requestName);
			// Rethrown after logging so the failure reaches the HTTP pipeline rather than coming
			// back as a null result.
			throw;
		}
		finally
		{
			_logger.LogDebug("Finished request '{requestName}'", requestName);
		}
	}

	private async Task HandleSocketRequestAsync(HttpContext context, CancellationToken cancellationToken)
	{
		if (!context.WebSockets.IsWebSocketRequest)
		{
			context.Response.StatusCode = 400;
			_logger.LogError("Received invalid socket request");
			return;
		}

		_logger.LogDebug( "Received socket request" );

		var socketId = Guid.NewGuid();
		var acceptedWebSocket = await context.WebSockets.AcceptWebSocketAsync();
		lock (_syncRoot)
		{
			_activeWebSockets.TryAdd(socketId, acceptedWebSocket);
			// Only the transition from zero to one completes the source; later sockets find it
			// already completed.
			if (_activeWebSockets.Count == 1)
				_waitForActiveSocket.SetResult();
		}

		_logger.LogInformation("Socket '{socketId}' accepted", socketId);

		try
		{
			var hostApplicationLifetime = context.RequestServices.GetRequiredService<IHostApplicationLifetime>();
			// The wait ends when the client closes, the request is aborted, or the app begins
			// stopping, whichever comes first.
			using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, hostApplicationLifetime.ApplicationStopping);
			
			await WaitForClientWebSocketCloseAsync(socketId, acceptedWebSocket, cancellationTokenSource.Token);
			await CloseWebSocketAsync(socketId, acceptedWebSocket);
		}
		finally
		{
			_logger.LogInformation("Socket '{socketId}' disconnected", socketId);
		}
	}

	/// <summary>
	/// One byte is enough because the received bytes are never read; receiving only serves to
	/// detect the close frame. A 3-byte data message therefore arrives as three receives, and each
	/// one logs a warning.
	/// </summary>
	private static readonly byte[] SocketsReceiveBuffer = new byte[1];
	
	/// <summary>
	/// Waits for web socket to be be closed from client
	/// </summary>
	private async Task WaitForClientWebSocketCloseAsync(Guid socketId, WebSocket webSocket, CancellationToken cancellationToken)
	{
		try
		{
			WebSocketCloseStatus? status = null;
			while (status == null)
			{
				var r = await webSocket.ReceiveAsync( SocketsReceiveBuffer, cancellationToken );
				status = r.CloseStatus;
				if (status == null)
					_logger.LogWarning("Received non-close socket request from socket '{socketId}'", socketId);
			}

			_logger.LogInformation("Received close socket request from socket '{socketId}': {status}", socketId, status);
		}
		catch ( OperationCanceledException )
		{
			// cancellation is handled silently
		}
		catch ( Exception e)
		{
			_logger.LogError(e, "Error receiving from socket {socketId}", socketId );
		}
	}

	/// <summary>
	/// Closes web sockets that are in open state
	/// </summary>
	private async Task CloseWebSocketAsync(Guid socketId, WebSocket webSocket)
	{
		lock (_syncRoot)
		{
			_activeWebSockets.TryRemove(socketId, out _);

			// if no active sockets, reset the task
			if (_activeWebSockets.Count == 0 && _waitForActiveSocket.Task.IsCompleted)
				_waitForActiveSocket = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			
		}
		_logger.LogDebug("Socket '{socketId}' removed: {state}", socketId, webSocket.State);
		
		// After the client's close frame the state is CloseReceived, so the server answers with
		// its own close, while Closed or Aborted sockets are left alone. CancellationToken.None
		// stops an app-stopping token from cutting the handshake short.
		if (webSocket.State is WebSocketState.Open or WebSocketState.CloseReceived)
		{
			try
			{
				await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
				_logger.LogInformation("Socket '{socketId}' closed", socketId);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Error closing socket {socketId}", socketId);
			}
		}
	}
}
