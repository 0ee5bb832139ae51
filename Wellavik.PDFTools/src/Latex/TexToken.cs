namespace Wellavik.PDFTools.Latex;

/// <summary>Ein TeX-Token: seine Art und sein Text (bei Steuerwoertern der Name ohne Backslash).</summary>
public sealed record TexToken(TexTokenKind Kind, string Value);
