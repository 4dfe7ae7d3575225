/*
 * Resolves a request type from its name, deserializes the JSON body into that type and sends it
 * through the mediator, returning the response, or null when the response is Unit. Exceptions
 * propagate to IpcServer, which logs and rethrows them.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ipc.Server;

public class MediatorIpcRequestHandler : IIpcRequestHandler
{
	private readonly IMediator _mediator;
	private readonly RequestTypeCache _requestTypeCache;

	public MediatorIpcRequestHandler(IMediator mediator, RequestTypeCache requestTypeCache)
	{
		_mediator = mediator;
		_requestTypeCache = requestTypeCache;
	}

	public async Task<object?> HandleAsync(string name, Stream body, CancellationToken cancellationToken)
	{
		var type = _requestTypeCache.GetType(name);
		if (type == null)
			throw new InvalidOperationException($"Request type for request '{name}' not found");

		var request = await JsonSerializer.DeserializeAsync(body, type, UiRequestJsonOptions.Default, cancellationToken).ConfigureAwait(false);
		// A body that is the literal JSON null deserializes to null and is rejected here.
		if (request == null)
			throw new InvalidOperationException("Request is null");

		var response = await (Task<object>)_mediator.SendAsync(request, cancellationToken);

		return response is Unit ? null : response;
	}
}
