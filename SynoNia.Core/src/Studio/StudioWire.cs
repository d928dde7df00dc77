using System.Text.Json;

namespace SynoNia.Core.Studio;

/// <summary>
/// The pipe between the app and the studio engine: one JSON object a line, its kind in "t" as
/// the first property, names camelCase, nothing indented.
/// </summary>
public static class StudioWire
{
    /// <summary>The document's options on one line.</summary>
    public static readonly JsonSerializerOptions Options = new(StudioJson.Options) { WriteIndented = false };

    /// <summary>One message as one line, without its line end.</summary>
    public static string Encode(StudioMessage message) => JsonSerializer.Serialize(message, Options);

    /// <summary>The message on a line, or null when the line is no message this side knows.</summary>
    public static StudioMessage? Decode(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<StudioMessage>(line, Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
