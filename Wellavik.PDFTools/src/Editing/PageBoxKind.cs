namespace Wellavik.PDFTools.Editing;

/// <summary>Identifies which of the page-boundary boxes besides the MediaBox to read or write.</summary>
public enum PageBoxKind
{
    /// <summary>
    /// Crop is value zero, so an unset kind addresses the CropBox.
    /// </summary>
    Crop,
    Trim,
    Bleed,
    Art,
}
