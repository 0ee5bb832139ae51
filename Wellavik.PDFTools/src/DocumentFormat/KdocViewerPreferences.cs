namespace Wellavik.PDFTools.DocumentFormat;

using AlnoTo.Layout.Pdf;

/// <summary>
/// Anzeigeeinstellungen für das Kdoc- und PDF-Format.
/// </summary>
internal sealed record KdocViewerPreferences(
    bool? HideToolbar,
    bool? HideMenubar,
    bool? HideWindowUI,
    bool? FitWindow,
    bool? CenterWindow,
    bool? DisplayDocTitle,
    ReadingDirection? Direction,
    PrintScaling? PrintScaling,
    DuplexMode? Duplex,
    int? NumCopies);
