/*
 * Declares the two severity levels, Info and Warning, for findings.
 */
namespace AlnoTo.Layout.Office.Pptx;

public enum PptxKdocFindingSeverity
{
    Info,
    Warning
}
