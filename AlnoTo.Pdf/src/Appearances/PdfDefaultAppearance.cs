using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using AlnoTo.Pdf.Fonts;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// The decoded contents of a widget <c>&#47;DA</c> string: the font resource name, the point
    /// size, and the colour components.
    /// </summary>
    /// <param name="FontName">The <see cref="PdfDefaultAppearance.FontName"/> value.</param>
    /// <param name="FontSize">The <see cref="PdfDefaultAppearance.FontSize"/> value.</param>
    /// <param name="ColorComponents">The <see cref="PdfDefaultAppearance.ColorComponents"/> value.</param>
    public sealed record PdfDefaultAppearance(string FontName, double FontSize, IReadOnlyList<double> ColorComponents);
}
