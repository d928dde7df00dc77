namespace SynoNia.Core.Checkup;

/// <summary>One entry of Windows' System log about the graphics driver or a sudden restart.</summary>
public sealed record DriverCrash(DateTimeOffset When, string Source, int EventId, string Message);
