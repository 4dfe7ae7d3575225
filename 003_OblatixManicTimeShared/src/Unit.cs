namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The result of a request that has none.
/// </summary>
public readonly struct Unit
{
    public static readonly Unit Value = default;
}
