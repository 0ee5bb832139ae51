namespace AlnoTo.Text.Satz;

/// <summary>
/// Ein gesetztes Glyph im Vorschub-Modell: Glyphennummer, Vorschubbreite,
/// Verschiebung und Index des Startcodepunkts.
/// </summary>
public readonly record struct ShapedGlyph(int Glyph, int XAdvance, int XOffset, int YOffset, int Cluster = 0);
