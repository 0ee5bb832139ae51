using AlnoTo.Fonts;
using AlnoTo.Pdf.Fonts;

namespace AlnoTo.Pdf.Content
{
    /// <summary>Paint operators explicitly invoked by a prepared pattern paint segment.</summary>
    public enum PathPaint
    {
        /// <summary>
        /// None means the segment invokes no paint operator at all.
        /// </summary>
        None,
        Stroke,
        Fill,
        EoFill,
        FillStroke,
        EoFillStroke,
        /// <summary>
        /// Clip sets the clipping path instead of painting.
        /// </summary>
        Clip
    }
}
