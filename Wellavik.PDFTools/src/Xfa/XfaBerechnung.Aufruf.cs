/*
 * Turns XFA font elements into font descriptions and maps those descriptions to PDF fonts for
 * measuring and drawing text. XfaSchrift.Aus lays a font element's attributes over a base
 * description, so any attribute that is not set is inherited. XfaSchriften.Schrift caches one PDF
 * font per upper-cased family, bold flag and italic flag. On a miss it tries installed
 * TrueType/OpenType files along a replacement chain, embeds each file once, and otherwise falls
 * back to a standard-14 font. Breite and Hoehen both go through Schrift, so widths and heights
 * come from the same font used for drawing.
 */
using System.Runtime.CompilerServices;

namespace Wellavik.PDFTools.Xfa;

internal sealed record XfaSchrift(string Familie, double Groesse, bool Fett, bool Kursiv,
    double[] Farbe, bool Unterstrichen = false, double AbstandEm = 0.0, double AbstandPt = 0.0,
    bool Kerning = false)
{
    /// <summary>
    /// The default is 10 pt regular Courier, with null passed as the colour.
    /// </summary>
    internal static XfaSchrift Vorgabe { get; } = new("Courier", 10, false, false, null);
    /// <summary>
    /// Extra space per character, in points: at 12 pt with -0.05em this gives -0.6; after
    /// MitAbstand, at most one of the two parts is nonzero.
    /// </summary>
    internal double Zeichenabstand => AbstandEm * Groesse + AbstandPt;

    // Ein Abstand kommt als Mass (7 pt) oder als Verhaltnis der Schriftgroesse (-0.05em).
    internal XfaSchrift MitAbstand(string wert)
    {
        string w = wert.Trim();
        // w[..^2] strips the unit, so "-0.05em" parses in the invariant culture as -0.05; a value
        // that ends in em but fails to parse falls through to Mass.
        if (w.EndsWith("em", StringComparison.OrdinalIgnoreCase)
            && double.TryParse(w[..^2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double em))
            return this with { AbstandEm = em, AbstandPt = 0 };
        // Clearing AbstandEm here keeps an inherited em value from adding to a new point value.
        return this with { AbstandEm = 0, AbstandPt = XfaVorlage.Mass(w, 0) };
    }

    internal static XfaSchrift Aus(System.Xml.XmlElement? font, XfaSchrift basis)
    {
        // Without a font element the base is returned unchanged, so everything is inherited.
        if (font is null) return basis;
        string fam = font.HasAttribute("typeface") ? font.GetAttribute("typeface") : basis.Familie;
        double gr = font.HasAttribute("size") ? XfaVorlage.Mass(font.GetAttribute("size"), basis.Groesse) : basis.Groesse;
        // Weight and posture are compared exactly, so any other value, including "Bold", switches
        // the style off instead of inheriting it.
        bool fett = font.HasAttribute("weight") ? font.GetAttribute("weight") == "bold" : basis.Fett;
        bool kursiv = font.HasAttribute("posture") ? font.GetAttribute("posture") == "italic" : basis.Kursiv;
        // The colour comes from the fill/color child; when Farbe returns null, the base colour is
        // kept.
        double[] farbe = XfaVorlage.Farbe(XfaVorlage.Kind(XfaVorlage.Kind(font, "fill"), "color")) ?? basis.Farbe;
        // "1" and "2" count as underlined; any other value, such as "0", clears underlining.
        bool unterstrichen = font.HasAttribute("underline")
            ? font.GetAttribute("underline") is "1" or "2" : basis.Unterstrichen;
        bool kerning = font.HasAttribute("kerningMode")
            ? font.GetAttribute("kerningMode") == "pair" : basis.Kerning;
        // The with expression copies the base's letter spacing, so spacing is inherited unless
        // letterSpacing is set below.
        var schrift = basis with { Familie = fam, Groesse = gr, Fett = fett, Kursiv = kursiv,
                                   Farbe = farbe, Unterstrichen = unterstrichen, Kerning = kerning };
        return font.HasAttribute("letterSpacing")
            ? schrift.MitAbstand(font.GetAttribute("letterSpacing"))
            : schrift;
    }
}

internal sealed class XfaSchriften(AlnoTo.Layout.Pdf.PdfDocumentBuilder builder)
{
    private readonly AlnoTo.Layout.Pdf.PdfDocumentBuilder _builder = builder;
    /// <summary>
    /// Size is not part of the key because one PDF font serves every size; the upper-cased family
    /// makes "arial" and "Arial" share an entry.
    /// </summary>
    private readonly Dictionary<(string, bool, bool), AlnoTo.Layout.Pdf.PdfFont> _cache = new();
    /// <summary>
    /// Keyed by file path, so families that resolve to the same file reuse one embedded font.
    /// </summary>
    private readonly Dictionary<string, AlnoTo.Layout.Pdf.PdfFont> _nachDatei = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Width of a single grapheme at size 1, per font.
    /// </summary>
    private readonly Dictionary<(AlnoTo.Layout.Pdf.PdfFont, string), double> _breiten = new();

    /// <summary>
    /// Installed fonts are listed once, on first use; a failure of the listed kinds yields an empty
    /// list, which makes Waehle go straight to standard fonts.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyList<AlnoTo.Fonts.SystemFont>> System_
        = new(() => { try { return AlnoTo.Fonts.SystemFonts.List(); }
                     catch (Exception e) when (e is IOException
                         or UnauthorizedAccessException or InvalidDataException or NotSupportedException) { return Array.Empty<AlnoTo.Fonts.SystemFont>(); } });

    internal const double Zeilenfaktor = 1.2;

    /// <summary>
    /// Each chain starts with the family itself; a family not listed here is tried alone.
    /// </summary>
    private static readonly Dictionary<string, string[]> Ersatz = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Myriad Pro"]     = ["Myriad Pro", "Segoe UI", "Arial", "Liberation Sans", "DejaVu Sans"],
        ["Minion Pro"]     = ["Minion Pro", "Times New Roman", "Liberation Serif"],
        ["Calibri"]        = ["Calibri", "Carlito", "Arial", "Liberation Sans", "DejaVu Sans"],
        ["Arial"]          = ["Arial", "Liberation Sans", "Arimo", "DejaVu Sans"],
        ["Helvetica"]      = ["Helvetica", "Arial", "Liberation Sans"],
        ["Times New Roman"]= ["Times New Roman", "Liberation Serif", "Tinos"],
        ["Courier New"]    = ["Courier New", "Liberation Mono", "Cousine"],
    };

    internal bool SystemschriftenNutzen { get; init; } = true;

    internal AlnoTo.Layout.Pdf.PdfFont Schrift(XfaSchrift angabe)
    {
        (string, bool, bool) schluessel = (angabe.Familie.ToUpperInvariant(), angabe.Fett, angabe.Kursiv);
        if (_cache.TryGetValue(schluessel, out var vorhanden)) return vorhanden;

        var schrift = Waehle(angabe);
        _cache[schluessel] = schrift;
        return schrift;
    }

    private AlnoTo.Layout.Pdf.PdfFont Waehle(XfaSchrift angabe)
    {
        if (SystemschriftenNutzen && System_.Value.Count > 0)
        {
            // Matching is case-insensitive because Ersatz uses OrdinalIgnoreCase.
            var familien = Ersatz.TryGetValue(angabe.Familie, out var kette) ? kette : [angabe.Familie];
            foreach (string familie in familien)
            {
                var datei = Finde(familie, angabe.Fett, angabe.Kursiv);
                if (datei is null) continue;

                try
                {
                    // The try also covers Load and EmbedFont, so a file that cannot be read or
                    // embedded moves on to the next family.
                    if (!_nachDatei.TryGetValue(datei.FilePath, out var aus))
                    {
                        aus = _builder.EmbedFont(datei.Load());
                        aus.UseStandardLigatures = false;      // 1:1
                        _nachDatei[datei.FilePath] = aus;
                    }
                    return aus;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                    or InvalidDataException or NotSupportedException or ArgumentException)
                {
                    // diese Datei nicht verstanden: die naechste probieren
                }
            }
        }
        // Reached when system fonts are off, none are listed, no family matches, or every file
        // failed.
        return _builder.StandardFont(Standard(angabe));
    }

    private static AlnoTo.Fonts.SystemFont? Finde(string familie, bool fett, bool kursiv)
    {
        // Nur TrueType/OpenType-Dateien kommen in Frage.
        var kandidaten = System_.Value.Where(f =>
            string.Equals(f.Family, familie, StringComparison.OrdinalIgnoreCase)
            && (f.FilePath.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                || f.FilePath.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))).ToList();
        AlnoTo.Fonts.SystemFont? beste = null;
        int wertung = int.MinValue;
        foreach (var k in kandidaten)
        {
            // A missing subfamily is scored as Regular.
            string style = k.Subfamily ?? "Regular";
            bool istFett = style.Contains("Bold", StringComparison.OrdinalIgnoreCase);
            bool istKursiv = style.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                          || style.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
            // genau der gewuenschte Schnitt schlaegt Ersatz, Normalstrich schlaegt Sonderschnitte
            int wert = (istFett == fett ? 2 : 0) + (istKursiv == kursiv ? 2 : 0);
            wert -= style.Contains("Light", StringComparison.OrdinalIgnoreCase)
                 || style.Contains("Semi", StringComparison.OrdinalIgnoreCase)
                 || style.Contains("Black", StringComparison.OrdinalIgnoreCase)
                 || style.Contains("Narrow", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            if (wert > wertung) { wertung = wert; beste = k; }
        }
        return beste;
    }

    // Rueckfall auf eine der Standard-14-Schriften.
    private static AlnoTo.Fonts.StandardFont Standard(XfaSchrift a)
    {
        string n = a.Familie.ToUpperInvariant();
        // Monospace is checked first, so "Liberation Mono" maps to Courier; "Liberation Serif"
        // maps to Times and "DejaVu Sans" to Helvetica.
        if (n.Contains("COURIER", StringComparison.Ordinal) || n.Contains("MONO", StringComparison.Ordinal))
            return a.Fett ? (a.Kursiv ? AlnoTo.Fonts.StandardFont.CourierBoldOblique : AlnoTo.Fonts.StandardFont.CourierBold)
                          : (a.Kursiv ? AlnoTo.Fonts.StandardFont.CourierOblique : AlnoTo.Fonts.StandardFont.Courier);
        if (n.Contains("TIMES", StringComparison.Ordinal) || n.Contains("MINION", StringComparison.Ordinal)
            || (n.Contains("SERIF", StringComparison.Ordinal) && !n.Contains("SANS", StringComparison.Ordinal)))
            return a.Fett ? (a.Kursiv ? AlnoTo.Fonts.StandardFont.TimesBoldItalic : AlnoTo.Fonts.StandardFont.TimesBold)
                          : (a.Kursiv ? AlnoTo.Fonts.StandardFont.TimesItalic : AlnoTo.Fonts.StandardFont.TimesRoman);
        return a.Fett ? (a.Kursiv ? AlnoTo.Fonts.StandardFont.HelveticaBoldOblique : AlnoTo.Fonts.StandardFont.HelveticaBold)
                      : (a.Kursiv ? AlnoTo.Fonts.StandardFont.HelveticaOblique : AlnoTo.Fonts.StandardFont.Helvetica);
    }

    internal static string Darstellbar(string text, AlnoTo.Layout.Pdf.PdfFont schrift)
        => !schrift.IsEmbedded && !AlnoTo.Fonts.WinAnsiEncoding.IsRepresentable(text)
            ? AlnoTo.Fonts.WinAnsiEncoding.Substitute(text) : text;

    // Gemessen wird Graphem fuer Graphem; die Breiten je Schrift werden zwischengespeichert.
    internal double Breite(string text, XfaSchrift angabe, double groesse)
    {
        var schrift = Schrift(angabe);
        // Measuring the substituted text keeps widths equal to what is drawn.
        string graphem = Darstellbar(text, schrift);

        if (angabe.Kerning)
        {
            // Mit Kerning wird der ganze Text am Stueck gemessen.
            int zeichen = new System.Globalization.StringInfo(graphem).LengthInTextElements;
            return schrift.Measure(graphem, groesse) + zeichen * angabe.Zeichenabstand;
        }

        double summe = 0;
        int anzahl = 0;
        var iterator = System.Globalization.StringInfo.GetTextElementEnumerator(graphem);
        while (iterator.MoveNext())
        {
            string element = (string)iterator.Current;
            if (!_breiten.TryGetValue((schrift, element), out double breite))
            {
                // Measuring at 1000 and dividing gives the width per point of size, so one cache
                // entry serves every size.
                breite = schrift.Measure(element, 1000) / 1000;
                _breiten[(schrift, element)] = breite;
            }
            summe += breite;
            anzahl++;
        }
        // With two elements of 0.5 each, size 10 and spacing 0.6, the result is 0.5 * 2 * 10 + 2 *
        // 0.6 = 11.2.
        return summe * groesse + anzahl * angabe.Zeichenabstand;
    }

    // Aufstieg und Abstieg aus den Metriken der eingebetteten Schrift.
    private static (double Aufstieg, double Abstieg)? Hhea(AlnoTo.Fonts.TrueTypeFont schrift)
    {
        if (schrift.UnitsPerEm <= 0) return default((double, double)?);
        double a = (double)schrift.Ascent / schrift.UnitsPerEm;
        // Descent is negated so that both values count positive; with 2048 units, Ascent 1854 and
        // Descent -434 give 0.905 and 0.212.
        double d = -(double)schrift.Descent / schrift.UnitsPerEm;
        // Values outside the plausible ranges return null, which sends Hoehen to the font's base
        // metrics.
        return a is > .3 and < 3 && d is >= 0 and < 2 ? (a, d) : default((double, double)?);
    }

    // Ohne brauchbare Werte der Schrift gelten deren Grundmetriken, notfalls 0.9 und 0.25.
    internal (double Aufstieg, double Abstieg) Hoehen(XfaSchrift angabe)
    {
        var schrift = Schrift(angabe);
        if (schrift.IsEmbedded && Hhea(schrift.Program) is { } werte) return werte;
        var neutral = schrift.Neutral;
        double a = neutral.AscentFraction, d = neutral.DescentFraction;
        // Implausible base metrics are replaced one by one, so a good ascent survives a bad
        // descent.
        if (a <= .2 || a > 2) a = 0.9;
        if (d < 0 || d > 1) d = 0.25;
        return (a, d);
    }
}
