namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Anchor positions for stamps and watermarks on a page.
/// </summary>
public enum StampAnchor
{
    /// <summary>
    /// There is no middle row; TopLeft is the zero value and so the default anchor.
    /// </summary>
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}
