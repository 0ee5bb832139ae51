namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Element is value zero, so a default node kind reads as Element.
/// </summary>
public enum StructureNodeKind
{
    /// <summary>Standard structure element (StructElem) — typed (H1, P, Sect, etc.) with role + children.</summary>
    Element,
    /// <summary>Marked-Content Reference (MCR) — a leaf pointing to a stream's marked-content.</summary>
    Leaf,
}
