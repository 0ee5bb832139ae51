namespace AlnoTo.Fonts;

/// <summary>One C line of an AFM file: character code (-1 when unencoded), advance width and glyph name.</summary>
public sealed record AfmCharMetric(int Code, double Width, string Name);

/// <summary>One KPX line of an AFM file: left and right glyph names and the kerning adjustment.</summary>
public sealed record AfmKernPair(string Left, string Right, double Adjustment);
