namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Implemented by the application, which knows its requests.
/// </summary>
public interface IMediator
{
    /// <summary>
    /// The returned task is a Task&lt;object&gt;; a Unit result means that the request has none.
    /// </summary>
    Task SendAsync(object request, CancellationToken cancellationToken);
}
