namespace SynoNia.Core.Streaming;

/// <summary>Somebody live on the site: their room's slug, its owner, whether it is private and whether it is full.</summary>
public sealed record LiveChannel(string Slug, string Owner, bool IsPrivate, bool IsFull);
