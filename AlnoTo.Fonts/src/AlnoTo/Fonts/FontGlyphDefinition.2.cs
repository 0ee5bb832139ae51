namespace AlnoTo.Fonts;

/// <summary>Eine Glyphe, wie sie dem <see cref="FontBuilder" /> uebergeben wird.</summary>
/// <param name="Name">Glyphen-Name.</param>
/// <param name="Unicode">Zugeordneter Codepunkt, oder <see langword="null" /> fuer keinen.</param>
/// <param name="Path">Umrisse der Glyphe.</param>
/// <param name="AdvanceWidth">Vorschubbreite in Rastereinheiten.</param>
public sealed record FontGlyphDefinition(string Name, int? Unicode, GlyphPath Path, int AdvanceWidth);
