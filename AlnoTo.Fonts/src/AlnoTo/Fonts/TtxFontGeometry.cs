using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary>
/// Metrik eines Glyphs aus der <c>hmtx</c>-Tabelle: Vorschubbreite und
/// linker Randabstand.
/// </summary>
/// <param name="Name">Name des Glyphs.</param>
/// <param name="Width">Vorschubbreite aus <c>hmtx</c>.</param>
/// <param name="Lsb">Linker Randabstand aus <c>hmtx</c>.</param>
public sealed record TtxGlyphMetric(string Name, int Width, int Lsb);

/// <summary>
/// Ein ausgelesener Glyph: Name, Pfad aus seinen Konturen und optional die
/// Komponenten eines zusammengesetzten Glyphs.
/// </summary>
/// <param name="Name">Name des Glyphs.</param>
/// <param name="Path">Pfad aus den Konturen des Glyphs.</param>
/// <param name="Components">Komponenten eines zusammengesetzten Glyphs oder <c>null</c>.</param>
public sealed record TtxGlyphOutline(string Name, GlyphPath Path,
	IReadOnlyList<TtxGlyphComponent>? Components = null);

/// <summary>
/// Eine Komponente eines zusammengesetzten Glyphs: Name des eingesetzten
/// Glyphs, Verschiebung <c>Dx</c>/<c>Dy</c> und die 2x2-Transformationsmatrix.
/// </summary>
public sealed record TtxGlyphComponent(string GlyphName, double Dx, double Dy,
	double ScaleX = 1, double Scale01 = 0, double Scale10 = 0, double ScaleY = 1);

/// <summary>
/// Ein Charstring aus der <c>CFF</c>-Tabelle: Name und Pfad aus kubischen Segmenten.
/// </summary>
public sealed record TtxCffGlyph(string Name, GlyphPath Path);
