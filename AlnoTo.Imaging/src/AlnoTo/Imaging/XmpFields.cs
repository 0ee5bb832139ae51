namespace AlnoTo.Imaging;

/// <summary>
/// Die beschreibenden Felder, die als XMP in eine Datei geschrieben werden.
/// </summary>
public sealed record XmpFields(
    string? Title = null,
    string? Description = null,
    string? Creator = null,
    string? Rights = null,
    IReadOnlyList<string>? Keywords = null,
    int? Rating = null,
    string? Label = null,
    IReadOnlyList<string>? HierarchicalKeywords = null);
