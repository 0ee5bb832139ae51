namespace Wellavik.PDFTools.Metafile;

/// <summary>
/// Eine Zeichenoperation einer Metadatei: Art, Punkte in logischen Einheiten, Fuell- und
/// Linienfarbe (null = nicht gemalt), Linienbreite und bei Text dessen Inhalt und Groesse.
/// </summary>
public sealed record MetafileOperation(
    MetafileOperationKind Kind,
    IReadOnlyList<MetafilePoint> Points,
    IReadOnlyList<double>? Fill,
    IReadOnlyList<double>? Stroke,
    double LineWidth,
    string? Text = null,
    double FontSize = 0);

/// <summary>Eine gelesene WMF/EMF-Zeichnung: Groesse, Operationen und Hinweise auf Uebergangenes.</summary>
public sealed record MetafileDrawing(
    double Width,
    double Height,
    IReadOnlyList<MetafileOperation> Operations,
    IReadOnlyList<string> Notes);
