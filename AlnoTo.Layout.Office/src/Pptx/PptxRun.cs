namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Atomarer Text-Run innerhalb eines <see cref="PptxParagraph"/>.
/// </summary>
/// <param name="Text">Anzuzeigende Zeichenkette.</param>
/// <param name="Bold">Fettschrift aktivieren.</param>
/// <param name="Italic">Kursivschrift aktivieren.</param>
/// <param name="FontSizePt">Schriftgröße in Punkt (z. B. <c>11</c>).</param>
/// <param name="ColorHex">Textfarbe als Hex-Wert, z. B. <c>"FF0000"</c>.</param>
/// <param name="ColorSchemeRef">
/// Optional – DrawingML-<c>a:schemeClr/@val</c>-Referenz
/// (z. B. <c>"tx2"</c>, <c>"accent1"</c>, <c>"dk1"</c>).
/// </param>
public sealed record PptxRun(
    string Text,
    bool Bold,
    bool Italic,
    double FontSizePt,
    string ColorHex,
    string? ColorSchemeRef = null);
