namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// A document-level (non-JavaScript) named action, executed by a reader per PDF 32000-1
/// §12.6.4.11 (Table 212).
/// </summary>
public enum PdfNamedAction
{
    NextPage,
    /// <summary>
    /// PDF spells this action PrevPage, so do not emit the member name verbatim.
    /// </summary>
    PreviousPage,
    FirstPage,
    LastPage,
}
