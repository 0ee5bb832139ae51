namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Removed and Added compare text of matched pages; the other two compare page existence and page
/// size.
/// </summary>
public enum PdfDifferenceKind
{
    /// <summary>A codepoint sequence present in the baseline's page that didn't appear in the comparison's matching page (text was removed).</summary>
    Removed,
    /// <summary>A codepoint sequence present in the comparison's page that wasn't in the baseline's matching page (text was added).</summary>
    Added,
    /// <summary>A page exists in only one of the two documents (e.g. removed page or appended page in the comparison).</summary>
    PageOnlyInOne,
    /// <summary>Same page exists in both but the page dimensions differ.</summary>
    PageSizeChanged,
}
