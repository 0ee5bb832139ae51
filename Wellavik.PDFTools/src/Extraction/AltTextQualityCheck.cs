using System;
using System.Linq;

namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Heuristik fuer unbrauchbare Alternativtexte: leer, zu kurz (unter drei Buchstaben), ein Dateiname oder ein
/// generischer Platzhalter.
/// </summary>
public static class AltTextQualityCheck
{
    private static readonly string[] Platzhalter =
    {
        "image", "img", "picture", "photo", "graphic", "figure", "icon", "logo", "alt", "alt text", "untitled",
        "bild", "abbildung", "grafik", "foto", "platzhalter", "placeholder", "spacer",
    };

    private static readonly string[] Dateiendungen =
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".svg", ".webp", ".emf", ".wmf", ".eps", ".pdf",
    };

    public static bool IsPoor(string altText)
    {
        ArgumentNullException.ThrowIfNull(altText);
        string text = altText.Trim();
        if (text.Count(char.IsLetter) < 3)
        {
            return true;
        }
        string lower = text.ToLowerInvariant();
        if (Dateiendungen.Any(e => lower.EndsWith(e, StringComparison.Ordinal)) && !lower.Contains(' '))
        {
            return true;
        }
        // "Bild", "Image 3", "Abbildung_12": ein Platzhalterwort, hoechstens mit einer Nummer.
        string ohneNummer = lower.TrimEnd(' ', '_', '-', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        return Platzhalter.Contains(ohneNummer);
    }
}
