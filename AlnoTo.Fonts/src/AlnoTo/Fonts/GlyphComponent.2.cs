namespace AlnoTo.Fonts;

/// <summary>
/// One component of a composite glyph: a reference to another glyph (by its index in the font's
/// <c>loca</c>/<c>glyf</c> tables), an integer translate (in font units), and a 2x2 transform
/// applied to it before the translate. This is how accented glyphs are built — e.g. "é" is "e"
/// plus a translated acute accent.
///
/// The transform is four named fields rather than a <c>double[4]</c> so the identity — the
/// overwhelmingly common case, a plain translate — is cheap to recognise (<see cref="IsIdentity"/>).
/// The point <c>(x, y)</c> maps to <c>(ScaleX*x + Scale10*y, Scale01*x + ScaleY*y) + (Dx, Dy)</c>.
/// A rigid scale is on the diagonal; a shear is off it.
/// </summary>
/// <param name="GlyphId">The glyph's index in the font's glyph tables.</param>
/// <param name="Dx">Horizontal translate, in font units.</param>
/// <param name="Dy">Vertical translate, in font units.</param>
/// <param name="ScaleX">How x feeds into the new x — the rigid scale when <c>Scale01</c>/<c>Scale10</c>
/// are zero, the shear's diagonal otherwise.</param>
/// <param name="Scale01">How much x bleeds into y (an off-diagonal term).</param>
/// <param name="Scale10">How much y bleeds into x (the other off-diagonal term).</param>
/// <param name="ScaleY">How y feeds into the new y — the rigid scale when the off-diagonals are zero,
/// the shear's other diagonal otherwise.</param>
public readonly record struct GlyphComponent(int GlyphId, int Dx, int Dy,
    double ScaleX = 1, double Scale01 = 0, double Scale10 = 0, double ScaleY = 1)
{
    /// <summary>True when the transform is the identity — a plain translate, no rotate/scale/shear
    /// — which is most components in real fonts.</summary>
    public bool IsIdentity => ScaleX == 1 && ScaleY == 1 && Scale01 == 0 && Scale10 == 0;
}
