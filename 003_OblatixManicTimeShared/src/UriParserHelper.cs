namespace Oblatix.ManicTime.Shared.Helpers;

public static class UriParserHelper
{
    /// <summary>
    /// The absolute Uri for the text; null for null, blank or unparsable text.
    /// </summary>
    public static Uri? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }
}
