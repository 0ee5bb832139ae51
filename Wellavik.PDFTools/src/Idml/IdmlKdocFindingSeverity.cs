namespace Wellavik.PDFTools.Idml;

/// <summary>
/// Severität eines Analyse-Hinweises zur IDML-Konstruktion.
/// </summary>
public enum IdmlKdocFindingSeverity
{
    /// <summary>
    /// Same members as IdmlFindingSeverity, yet a separate type with no implicit conversion.
    /// </summary>
    Info,
    Warning,
}
