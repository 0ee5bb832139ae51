namespace Wellavik.PDFTools.Accessibility;

/// <summary>
/// Ein Block fuer den Strukturbaum: Seite, erste und letzte Inhaltsoperation, Rolle, Ueberschriftsebene, Text, Lage
/// (X, Y oben links in PDF-Punkten), Groesse (bei Abbildungen) und Schriftgroesse.
/// </summary>
public sealed record TaggedBlock(
    int PageIndex,
    int FirstOperationIndex,
    int LastOperationIndex,
    TaggedBlockRole Role,
    int HeadingLevel,
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double FontSize);

/// <summary>Einstellungen der automatischen Verschlagwortung.</summary>
public sealed class AutoTagOptions
{
    /// <summary>Ab diesem Vielfachen der mittleren Schriftgroesse gilt ein Block als Ueberschrift.</summary>
    public double HeadingFactor { get; init; } = 1.3;

    /// <summary>Der Alternativtext jeder Abbildung.</summary>
    public string FigureAltText { get; init; } = "Abbildung";

    /// <summary>Die Sprache des Dokuments (/Lang).</summary>
    public string Language { get; init; } = "de-DE";

    /// <summary>Das Dokument als PDF/UA kennzeichnen (Metadaten, Titelanzeige).</summary>
    public bool MarkAsPdfUa { get; init; }

    /// <summary>Der Titel; ohne ihn gilt die erste Ueberschrift.</summary>
    public string? Title { get; init; }
}
