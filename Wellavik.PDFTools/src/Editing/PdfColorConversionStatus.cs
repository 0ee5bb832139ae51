namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Disposition of a single accurate color-conversion attempt.
/// </summary>
public enum PdfColorConversionStatus
{
    /// <summary>Output produced.</summary>
    Converted,
    /// <summary>Source or destination profile could not be loaded (corrupt or unsupported).</summary>
    NotLoadable,
    /// <summary>Profiles loaded but no transform could be constructed for the chosen pixel format / flags.</summary>
    ProfilesUnusable,
}
