/*
 * Holds a font resource name, font size and color component values.
 */
using AlnoTo.Pdf.Objects;
using System.Collections.Generic;

namespace AlnoTo.Pdf.Appearances;

public sealed record PdfDefaultAppearance(string FontName, double FontSize, IReadOnlyList<double> ColorComponents);
