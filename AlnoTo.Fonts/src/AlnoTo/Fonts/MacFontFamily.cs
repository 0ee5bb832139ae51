/*
 * Holds a family's name, its numeric id and its association entries.
 */
namespace AlnoTo.Fonts;

public sealed record MacFontFamily(
    string Name,
    int FamilyId,
    IReadOnlyList<MacFontAssociation> Entries
);
