using AlnoTo.Fonts;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Box für eine <see cref="FontLibrary"/>, damit die Bibliothek als Referenz
/// übergeben werden kann.
/// </summary>
public sealed class FontLibraryRef
{
    /// <summary>Schriftschnitt-Auflösung + Metriken.</summary>
    public required FontLibrary Library { get; set; }
}
