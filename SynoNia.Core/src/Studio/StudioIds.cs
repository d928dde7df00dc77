namespace SynoNia.Core.Studio;

/// <summary>Ids for scenes, layers, folders and sources.</summary>
public static class StudioIds
{
    /// <summary>A fresh id: twelve lowercase hex digits, so any prefix of six is still likely unique.</summary>
    public static string New() => Guid.NewGuid().ToString("N")[..12];
}
