namespace SynoNia.Core.Legal;

/// <summary>
/// One section of a legal document: a title, its paragraphs and its enumerated points.
/// </summary>
public sealed record LegalSection(string Title, IReadOnlyList<string> Paragraphs, IReadOnlyList<string> Points);
