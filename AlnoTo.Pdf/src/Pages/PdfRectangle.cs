namespace AlnoTo.Pdf.Pages
{
    using System.Runtime.CompilerServices;

    /// <summary>Represents an axis aligned rectangle in PDF coordinates (origin at bottom left).</summary>
    public sealed record PdfRectangle(double Left, double Bottom, double Right, double Top);
}
