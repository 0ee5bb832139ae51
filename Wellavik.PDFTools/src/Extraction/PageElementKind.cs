namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Kind of a user-space element on a page — text run, image placement, or painted path.
/// </summary>
public enum PageElementKind
{
    Text,
    Image,
    Path,
}
