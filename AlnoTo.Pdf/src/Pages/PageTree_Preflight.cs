using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Pages
{
    /// <summary>Preflight severity.</summary>
    public enum PreflightSeverity
    {
        /// <summary>
        /// Declaration order rises with severity.
        /// </summary>
        Info,
        Warning,
        Error
    }

    /// <summary>Best-effort output intent color-space interpretation from /DestOutputProfile /N.</summary>
    public enum IntendedColorSpace
    {
        /// <summary>
        /// By the usual /N component counts, 1 maps to Gray, 3 to Rgb and 4 to Cmyk.
        /// </summary>
        Unspecified,
        Rgb,
        Cmyk,
        Gray
    }
}
