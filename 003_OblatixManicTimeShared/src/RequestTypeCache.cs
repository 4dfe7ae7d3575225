namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The request types that the application allows, by their names.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types;

    public RequestTypeCache(IEnumerable<Type> requestTypes)
    {
        _types = requestTypes.ToDictionary(type => type.Name);
    }

    public Type? GetType(string name) => _types.GetValueOrDefault(name);
}
