using System.Text.Json;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Ipc;

/// <summary>
/// A message pushed to every listening socket, with its type name so that a listener can tell what
/// it got.
/// </summary>
public class IpcBroadcastMessage
{
    private IpcBroadcastMessage(string type, object message)
    {
        Type = type;
        Message = message;
    }

    public string Type { get; }
    public object Message { get; }

    public static IpcBroadcastMessage From(object message) => new(message.GetType().Name, message);

    /// <summary>
    /// The bytes of one socket message: UTF-8 JSON of the type name and the message.
    /// </summary>
    public ArraySegment<byte> Format() => JsonSerializer.SerializeToUtf8Bytes(this, UiRequestJsonOptions.Default);
}
