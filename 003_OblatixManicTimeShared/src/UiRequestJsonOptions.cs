using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public static class UiRequestJsonOptions
{
    /// <summary>
    /// Web defaults: camelCase names, case-insensitive reading.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web);
}
