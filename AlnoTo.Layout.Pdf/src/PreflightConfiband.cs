using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Neutrale Rechteckstruktur für Prüfbereiche.
/// </summary>
/// <param name="X">X-Koordinate des Bereichs.</param>
/// <param name="Y">Y-Koordinate des Bereichs.</param>
/// <param name="Width">Breite des Bereichs.</param>
/// <param name="Height">Höhe des Bereichs.</param>
public readonly record struct PreflightArea(double X, double Y, double Width, double Height);

/// <summary>
/// Zusammengefasste Prüfdaten einer Seite.
/// </summary>
/// <param name="PageIndex">Nullbasierter Index der Seite.</param>
/// <param name="HasBleed">Merkt, ob die Seite einen Beschnittrahmen hat.</param>
/// <param name="TrimLeft">Linker Rand des Endformats.</param>
/// <param name="TrimBottom">Unterer Rand des Endformats.</param>
/// <param name="TrimRight">Rechter Rand des Endformats.</param>
/// <param name="TrimTop">Oberer Rand des Endformats.</param>
/// <param name="Images">Auf der Seite platzierte Bilder.</param>
/// <param name="VisibleImageAreas">Sichtbare Bildflächen.</param>
/// <param name="FilledAreas">Gefüllte Flächen.</param>
/// <param name="PlacedPages">Auf der Seite platzierte Seiten.</param>
/// <param name="Canvas">Zeichenfläche der Seite.</param>
public sealed record PreflightPage(
    int PageIndex,
    bool HasBleed,
    double TrimLeft,
    double TrimBottom,
    double TrimRight,
    double TrimTop,
    IReadOnlyList<PlacedImage> Images,
    IReadOnlyList<PreflightArea> VisibleImageAreas,
    IReadOnlyList<PreflightArea> FilledAreas,
    IReadOnlyList<PlacedPage> PlacedPages,
    PageCanvas Canvas);

/// <summary>
/// Zusammengefasste Eingaben für die Vorflugprüfung.
/// </summary>
/// <param name="Pages">Die zu prüfenden Seiten.</param>
/// <param name="ImageColorSpaces">Farbräume der Bilder nach Name.</param>
/// <param name="NotEmbeddedFonts">Nicht eingebettete Schriften.</param>
/// <param name="MinimumImageDpi">Minimale Bildauflösung.</param>
/// <param name="MaximumImageDpi">Maximale Bildauflösung.</param>
/// <param name="IntendedColorSpace">Vorgesehener Farbraum.</param>
/// <param name="OutputIntent">Ausgabebedingung.</param>
/// <param name="SpotColorants">Verwendete Sonderfarben.</param>
/// <param name="ToolColorants">Verwendete Werkzeugfarben.</param>
/// <param name="NotDownsampled">Nicht heruntergerechnete Bilder je Seite.</param>
/// <param name="DeviceColorSpaces">Verwendete Gerätefarbräume.</param>
/// <param name="FormFieldsUseNonEmbeddedFont">Merkt, ob Formularfelder eine nicht eingebettete Schrift verwenden.</param>
public sealed record PreflightInput(
    IReadOnlyList<PreflightPage> Pages,
    IReadOnlyDictionary<string, PreflightImageColorSpace> ImageColorSpaces,
    IReadOnlyList<string> NotEmbeddedFonts,
    double MinimumImageDpi,
    double MaximumImageDpi,
    IntendedColorSpace IntendedColorSpace,
    OutputIntent OutputIntent,
    IReadOnlyList<string> SpotColorants,
    IReadOnlyList<string> ToolColorants,
    IReadOnlyList<(string PageLabel, string ImageName)> NotDownsampled,
    DeviceColorSpaces DeviceColorSpaces,
    bool FormFieldsUseNonEmbeddedFont = false);
