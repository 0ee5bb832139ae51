/*
 * Pairs a size and a style with a short resource id.
 */
namespace AlnoTo.Fonts;

public sealed record MacFontAssociation(
    int Size,
    int Style,
    short ResourceId
);
