using ValveKeyValue;

namespace SynoNia.Core.Games;

/// <summary>Reads Steam's text KeyValues files (libraryfolders.vdf, appmanifest_*.acf,
/// localconfig.vdf). Steam writes them with escape sequences (a path as "C:\\Steam", a quote as \")
/// and spells some keys in more than one case, so keys match in any case.</summary>
internal static class SteamVdf
{
    public static KVObject Load(string path)
    {
        using var file = File.OpenRead(path);
        return KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(file, new KVSerializerOptions { HasEscapeSequences = true });
    }

    public static KVObject? Child(this KVObject? parent, string name) =>
        parent?.Children.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The child's text; null when it is missing or holds children of its own.</summary>
    public static string? Text(this KVObject? parent, string name) =>
        parent.Child(name) is { } child && child.Value.ValueType != KVValueType.Collection ? child.Value.ToString() : null;
}
