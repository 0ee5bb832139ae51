using System.Collections.Generic;
using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Printing;

/// <summary>Aktueller Schriftzustand des PCL-Interpreters (Familie, Teilung, Größe, Stil).</summary>
internal sealed class PclFontState
{
    /// <summary>Schriftfamilie laut Typeface-Code (<c>ESC(s#T</c>).</summary>
    public int TypefaceFamily { get; set; }

    /// <summary>Proportionalschrift (<c>ESC(s1P</c>).</summary>
    public bool Proportional { get; set; }

    /// <summary>
    /// Zeichenteilung in Zeichen pro Zoll (<c>ESC(s#H</c>); bestimmt bei nicht proportionaler
    /// Schrift die Vorschubbreite.
    /// </summary>
    public double? PitchCpi { get; set; }

    /// <summary>Schriftgröße in Punkt.</summary>
    public double SizePt { get; set; } = 12;

    /// <summary>Fettschrift.</summary>
    public bool Bold { get; set; }

    /// <summary>Kursivschrift.</summary>
    public bool Italic { get; set; }

    /// <summary>PCL-Typeface-Codes, die auf Times bzw. Helvetica abgebildet werden.</summary>
    private static readonly HashSet<int> TimesFamilyCodes = [4101, 4102, 5, 25];
    private static readonly HashSet<int> HelveticaFamilyCodes = [1, 16602, 16901, 24580];

    private PclFontFamily ResolveFamily() =>
        TimesFamilyCodes.Contains(TypefaceFamily) ? PclFontFamily.Times
        : HelveticaFamilyCodes.Contains(TypefaceFamily) ? PclFontFamily.Helvetica
        : TypefaceFamily != 0 && Proportional ? PclFontFamily.Helvetica
        : PclFontFamily.Courier;

    /// <summary>Familie der Standard-14-Schrift.</summary>
    private enum PclFontFamily { Courier, Times, Helvetica }

    /// <summary>Wählt die Standard-14-Schrift nach Familie, Fett- und Kursivschrift.</summary>
    public StandardFont ResolveFont()
    {
        PclFontFamily family = ResolveFamily();
        if (family == PclFontFamily.Times)
        {
            return Bold switch
            {
                true when Italic => StandardFont.TimesBoldItalic,
                true => StandardFont.TimesBold,
                _ when Italic => StandardFont.TimesItalic,
                _ => StandardFont.TimesRoman,
            };
        }
        if (family == PclFontFamily.Helvetica)
        {
            return Bold switch
            {
                true when Italic => StandardFont.HelveticaBoldOblique,
                true => StandardFont.HelveticaBold,
                _ when Italic => StandardFont.HelveticaOblique,
                _ => StandardFont.Helvetica,
            };
        }
        return Bold switch
        {
            true when Italic => StandardFont.CourierBoldOblique,
            true => StandardFont.CourierBold,
            _ when Italic => StandardFont.CourierOblique,
            _ => StandardFont.Courier,
        };
    }

    /// <summary>Vorschubbreite eines Zeichens in Punkt — bei fester Teilung aus der Zeichenteilung,
    /// sonst aus der Glyphenbreite der Standardschrift, skaliert auf <seealso cref="PclFontState.SizePt"/>.</summary>
    public double AdvanceWidthPt(char ch, StandardFont font)
    {
        if (!Proportional)
        {
            double? pitch = PitchCpi;
            if (pitch is { } cpi && cpi > 0)
            {
                return 72.0 / cpi;
            }
        }
        return Standard14Fonts.GlyphWidth(font, ch) / 1000d * SizePt;
    }
}
