namespace AlnoTo.Fonts;

/// <summary>Ein nicht aufgeloester Codepunkt mit seiner Anzahl.</summary>
public readonly record struct UnresolvedFontGlyph(int Codepoint, int Count);
