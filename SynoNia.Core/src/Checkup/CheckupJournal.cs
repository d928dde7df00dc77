using System.Text.Json;
using SynoNia.Core.Storage;

namespace SynoNia.Core.Checkup;

/// <summary>
/// What the user decided on the checkup page, kept in the <see cref="DocNames.Checkup"/>
/// document: the switches, the ignored checks, the crashes already seen, and what each
/// one-click fix replaced so Undo can put it back.
/// </summary>
public sealed class CheckupJournal
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The dot on the Checkup button in the shell.</summary>
    public bool ShowDot { get; set; } = true;
    /// <summary>Compare the installed drivers and BIOS with the driver feed.</summary>
    public bool DriverNotices { get; set; } = true;
    /// <summary>Crashes up to this moment were cleared; null when none were.</summary>
    public DateTimeOffset? CrashesSeenUntil { get; set; }
    /// <summary>The ids of the checks the user ignores.</summary>
    public HashSet<string> Ignored { get; set; } = [];
    /// <summary>Per fixed check id, the value that stood before the fix.</summary>
    public Dictionary<string, string> Undo { get; set; } = [];

    /// <summary>The saved journal; a fresh one when none is saved or the saved text does not read.</summary>
    public static CheckupJournal Load(IDocs docs)
    {
        try
        {
            if (docs.Read(DocNames.Checkup) is { } text)
                return JsonSerializer.Deserialize<CheckupJournal>(text, Json) ?? new();
        }
        catch (JsonException) { }
        return new();
    }

    public void Save(IDocs docs) => docs.Write(DocNames.Checkup, JsonSerializer.Serialize(this, Json));
}
