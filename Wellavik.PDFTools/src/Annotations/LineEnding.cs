namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// Arrowhead style for a Line annotation. PDF also defines other line endings (square, circle,
/// diamond, butt, slash); only the two arrowheads are exposed.
/// </summary>
public enum LineEnding
{
    /// <summary>
    /// None is value zero, so a default line ending has no arrowhead.
    /// </summary>
    None,
    OpenArrow,
    ClosedArrow,
}
