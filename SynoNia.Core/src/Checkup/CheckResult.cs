namespace SynoNia.Core.Checkup;

/// <summary>How a check came out. Attention is the worst: something wants a hand, not just a tip.</summary>
public enum CheckState { Ok, Tip, Attention, Unknown, Info }

/// <summary>What the row's button does. None (the default) shows no button.</summary>
public enum CheckAction
{
    None = 0,
    /// <summary>A one-click fix that the app carries out and records for Undo.</summary>
    Fix,
    /// <summary>Opens <see cref="CheckResult.LinkUri"/>.</summary>
    OpenLink,
    /// <summary>Runs the check itself, which needs admin rights (the boot configuration).</summary>
    AdminCheck,
}

/// <summary>One row of the checkup: what was found and why it matters.</summary>
public sealed record CheckResult(string Id, string Group, string Title, CheckState State, string Finding, string Why)
{
    /// <summary>The measurement the Why rests on.</summary>
    public string? SourceUrl { get; init; }
    public CheckAction Action { get; init; }
    public string ActionLabel { get; init; } = "";
    /// <summary>What <see cref="CheckAction.OpenLink"/> opens.</summary>
    public string? LinkUri { get; init; }
    /// <summary>A Windows tool to open, such as <see cref="CheckupRules.EventViewerSystemLog"/>.</summary>
    public string? ToolLink { get; init; }
    public bool NeedsAdmin { get; init; }
    public bool NeedsReboot { get; init; }
    public bool Ignored { get; init; }
    public bool CanUndo { get; init; }
    public bool HasGuide { get; init; }
    public bool CanClear { get; init; }
    public bool CanUnclear { get; init; }
    /// <summary>Extra lines shown under the row on request; empty when there are none.</summary>
    public IReadOnlyList<string> Details { get; init; } = [];
}
