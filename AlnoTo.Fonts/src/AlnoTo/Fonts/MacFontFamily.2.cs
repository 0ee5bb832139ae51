/*
 * Plain data records: a named, numbered font family holding size, style and resource-id entries.
 */
namespace AlnoTo.Fonts;

public sealed record MacFontFamily(string Name, int FamilyId, IReadOnlyList<MacFontAssociation> Entries);

public sealed record MacFontAssociation(int Size, int Style, short ResourceId);
