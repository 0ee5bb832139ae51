namespace AlnoTo.Fonts
{
    /// <summary>Outline placement data for a component in a composite TrueType glyph:
    /// the referenced glyph, its offset and its 2×2 transform.</summary>
    public readonly record struct GlyphComponent(int GlyphId, int Dx, int Dy,
double ScaleX = 1.0, double Scale01 = 0.0, double Scale10 = 0.0, double ScaleY = 1.0)
    {
        public bool IsIdentity => ScaleX == 1.0 && ScaleY == 1.0 && Scale01 == 0.0 && Scale10 == 0.0;
    }
}
