namespace Wellavik.PDFTools.Assembly;

/// <summary>
/// Newspaper-style page-break flavours: a fresh page, the next right-hand page or the next
/// left-hand page.
/// </summary>
public enum PageBreakKind
{
    /// <summary>Standard page break.</summary>
    NextPage,
    /// <summary>
    /// Side-specific breaks; NextPage, the zero value, is the default when none is set.
    /// </summary>
    RightPage,
    LeftPage,
}
