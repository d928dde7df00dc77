using System.Text.Json;

namespace SynoNia.Core.Checkup;

/// <summary>
/// The elevated helper's answer to one <c>--checkup</c> job, as it writes it to the file named
/// by <c>--out</c>: <c>{"ok":true,"error":null,"previous":"0","tweaks":["useplatformclock"]}</c>.
/// Previous is the value a fix replaced; Tweaks the boot timer entries read, removed or restored.
/// </summary>
public sealed record AdminResult(bool Ok, string? Error, string? Previous, List<string>? Tweaks)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The answer in <paramref name="json"/>; a failed result when the text is not one.</summary>
    public static AdminResult Parse(string json)
    {
        try
        {
            if (JsonSerializer.Deserialize<AdminResult>(json, Json) is { } result) return result;
        }
        catch (JsonException) { }
        return new(false, "The helper's answer could not be read.", null, null);
    }
}
