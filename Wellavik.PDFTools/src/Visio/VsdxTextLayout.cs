using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Rendering;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Schriftumlauf und Darstellung von Texten aus einem <see cref="VsdxTextBlock"/>.
/// </summary>
internal static class VsdxTextLayout
{
    /// <summary>Ein Visio-Zoll (in) hat 72 Punkt (pt).</summary>
    internal const double ZollInPunkt = 72.0;

    /// <summary>Beliebig, aber endlich grosse Hoehe — schadet beim Umlauf nicht und bleibt ohne
    /// Infinity in der Rechnung.</summary>
    private const double Unbegrenzt = 1e6;

    internal const string NichtDarstellbar = "VSDX_TEXT_NICHT_DARSTELLBAR";

    // Die Familie der Standard-14-Schrift, die einem Schriftnamen am naechsten steht.
    private enum Familie
    {
        Serifenlos,
        Serif,
        Fest,
    }

    private static Familie FamilieVon(string name)
    {
        var n = name.ToLowerInvariant();
        // Fixed-width names are checked first, so a name such as "Sans Mono" maps to Courier and
        // not to Helvetica.
        if (n.Contains("courier", System.StringComparison.Ordinal)
            || n.Contains("consolas", System.StringComparison.Ordinal)
            || n.Contains("mono", System.StringComparison.Ordinal)
            || n.Contains("console", System.StringComparison.Ordinal)
            || n.Contains("typewriter", System.StringComparison.Ordinal)) return Familie.Fest;
        // Checked before the serif list, because "sans serif" contains "serif".
        if (n.Contains("sans", System.StringComparison.Ordinal)) return Familie.Serifenlos;
        if (n.Contains("times", System.StringComparison.Ordinal)
            || n.Contains("georgia", System.StringComparison.Ordinal)
            || n.Contains("cambria", System.StringComparison.Ordinal)
            || n.Contains("garamond", System.StringComparison.Ordinal)
            || n.Contains("palatino", System.StringComparison.Ordinal)
            || n.Contains("book antiqua", System.StringComparison.Ordinal)
            || n.Contains("century", System.StringComparison.Ordinal)
            || n.Contains("serif", System.StringComparison.Ordinal)
            || n.Contains("bodoni", System.StringComparison.Ordinal)
            || n.Contains("baskerville", System.StringComparison.Ordinal)
            || n.Contains("constantia", System.StringComparison.Ordinal)) return Familie.Serif;
        return Familie.Serifenlos;
    }

    /// <summary>Die zum Lauf passende der vierzehn Standard-14-Schriften.</summary>
    internal static StandardFont Schrift(VsdxTextRun lauf)
    {
        var familie = FamilieVon(lauf.FontName);
        var fett = lauf.Bold;
        var kursiv = lauf.Italic;
        return familie switch
        {
            Familie.Serif => fett
                ? (kursiv ? StandardFont.TimesBoldItalic : StandardFont.TimesBold)
                : (kursiv ? StandardFont.TimesItalic : StandardFont.TimesRoman),
            Familie.Fest => fett
                ? (kursiv ? StandardFont.CourierBoldOblique : StandardFont.CourierBold)
                : (kursiv ? StandardFont.CourierOblique : StandardFont.Courier),
            _ => fett
                ? (kursiv ? StandardFont.HelveticaBoldOblique : StandardFont.HelveticaBold)
                : (kursiv ? StandardFont.HelveticaOblique : StandardFont.Helvetica),
        };
    }

    private static string Ersatzname(Familie familie) => familie switch
    {
        Familie.Serif => "Times",
        Familie.Fest => "Courier",
        _ => "Helvetica",
    };

    /// <summary>Meldet fuer einen Lauf, dass seine nicht eingebettete Schrift durch eine
    /// Standard-14-Schrift ersetzt wird.</summary>
    internal static void MeldeErsatz(VsdxTextRun lauf, VsdxReadReport? bericht, VsdxTextFonts? schriften = null)
    {
        // Empty runs and calls without a report produce nothing.
        if (bericht is null || lauf.Text.Length == 0) return;
        // Mit eingebetteter Schrift wird nichts ersetzt.
        if (schriften?.NameFor(lauf) is not null) return;
        var ersatz = Ersatzname(FamilieVon(lauf.FontName));
        // No report when the font already has the substitute's name, for example "Courier".
        if (lauf.FontName.Equals(ersatz, System.StringComparison.OrdinalIgnoreCase)) return;
        bericht.Add(VsdxFindingSeverity.Info, "VSDX_SCHRIFT_ERSETZT",
            $"Die Schrift '{lauf.FontName}' ist nicht eingebettet; gesetzt wird mit {ersatz} (Standard-14)."
            + (schriften is null
                ? " Einbetten laesst sie sich ueber VsdxConversionOptions.FontDirectories (etwa die Systemschriften)."
                : string.Empty));
    }

    /// <summary>Aufstieg und Abstieg der Schrift als Anteil der Schriftgroesse. Bekannte
    /// Namen (Calibri, Cambria, Segoe UI) folgen ihren eigenen Metriken, alle uebrigen der
    /// Familie.</summary>
    private static (double Aufstieg, double Abstieg) Mass(string name)
    {
        var n = name.ToLowerInvariant();
        // The named fonts are matched before the family fallback. Without this, "cambria" would
        // get the serif family metrics.
        if (n.Contains("calibri", System.StringComparison.Ordinal) || n.Contains("carlito", System.StringComparison.Ordinal))
            return (0.75, 0.25);
        if (n.Contains("cambria", System.StringComparison.Ordinal) || n.Contains("caladea", System.StringComparison.Ordinal))
            return (0.95, 0.222);
        if (n.Contains("segoe", System.StringComparison.Ordinal))
            return (1.079, 0.251);
        return FamilieVon(name) switch
        {
            Familie.Serif => (0.891, 0.216),
            Familie.Fest => (0.833, 0.3),
            _ => (0.905, 0.212),
        };
    }

    /// <summary>Der natuerliche Zeilenabstands-Faktor (Aufstieg + Abstieg) der Schrift.</summary>
    internal static double NatuerlicheZeile(string schrift)
    {
        var (aufstieg, abstieg) = Mass(schrift);
        return aufstieg + abstieg;
    }

    /// <summary>
    /// Die Zeilenhoehe des Laufs in Punkt (1/72 in): <c>LineSpacing &lt; 0</c> ist ein
    /// Vielfaches des natuerlichen Zeilenabstands der Schrift (Faktor = <c>-LineSpacing</c>
    /// gegen (Aufstieg + Abstieg) × Schriftgroesse), sonst ein absoluter Wert in Zoll. Ohne
    /// brauchbaren Wert gilt das 1.2-fache der Schriftgroesse.
    /// </summary>
    internal static double Zeilenhoehe(VsdxTextRun lauf, VsdxTextParagraph absatz)
    {
        var groesse = lauf.FontSize * ZollInPunkt;
        var (aufstieg, abstieg) = Mass(lauf.FontName);
        var ls = absatz.LineSpacing;
        // Negative values are multiples of the natural line: -1.2 with Calibri at 12 pt gives 1.2
        // × 1.0 × 12 = 14.4 pt. Positive values are inches: 0.25 gives 18 pt.
        var zeile = ls < 0 ? -ls * (aufstieg + abstieg) * groesse : ls * ZollInPunkt;
        // Zero, NaN and infinite results fall back to 1.2 × size, for example 14.4 pt at 12 pt.
        return double.IsFinite(zeile) && zeile > 0 ? zeile : 1.2 * groesse;
    }

    /// <summary>Die Unterlaenge (Abstieg) des Laufs in Punkt.</summary>
    internal static double Unterlaenge(VsdxTextRun lauf)
    {
        var (_, abstieg) = Mass(lauf.FontName);
        return abstieg * lauf.FontSize * ZollInPunkt;
    }

    /// <summary>Die waagerechte Ausrichtung: links, rechts, Blocksatz (auch fuer
    /// gleichmaessig verteilt), sonst mittig.</summary>
    internal static TextAlignment Ausrichtung(VsdxTextAlign ausrichtung) => ausrichtung switch
    {
        VsdxTextAlign.Left => TextAlignment.Left,
        VsdxTextAlign.Right => TextAlignment.Right,
        VsdxTextAlign.Justify or VsdxTextAlign.Distributed => TextAlignment.Justify,
        _ => TextAlignment.Center,
    };

    /// <summary>Die Breitenmessung fuer Umlauf und Blockbreite
    /// (<see cref="StyleFontResolver.RunMeasureFor"/>) mit den eingebetteten Schriften, sofern
    /// vorhanden.</summary>
    internal static System.Func<TextStyle, string, double> Messen(VsdxTextFonts? schriften) => StyleFontResolver.RunMeasureFor(schriften?.Library);

    /// <summary>Ein <see cref="TextStyle"/> aus dem textuellen Lauf — Groesse, Form, Farbe,
    /// Zeilenhoehe und die Absatzausrichtung zusammen.</summary>
    internal static TextStyle LaufStil(VsdxTextRun lauf, VsdxTextParagraph absatz, VsdxTextFonts? schriften = null) =>
        // Unterstreichung, Durchstreichung, Versalien/Kapitaelchen.
        new(Schrift(lauf), lauf.FontSize * ZollInPunkt, lauf.Color, Ausrichtung(absatz.Align),
            Zeilenhoehe(lauf, absatz), 0, null, schriften?.NameFor(lauf))
        {
            Underline = lauf.Underline,
            LineThrough = lauf.Strikethrough,
            Casing = lauf.AllCaps ? TextCase.Uppercase : lauf.SmallCaps ? TextCase.SmallCaps : TextCase.None,
        };

    /// <summary>Der Absatzstil: Schrift des ersten Laufs, die kleinste Zeilenhoehe aller
    /// Laeufe und die Einzuege des Absatzes (links, rechts, erste Zeile).</summary>
    internal static TextStyle AbsatzStil(VsdxTextParagraph absatz, VsdxTextFonts? schriften = null)
    {
        // Needs at least one run, because both Runs[0] and Min throw on an empty list.
        // BaueAbsaetze skips empty paragraphs before calling this.
        var lauf = absatz.Runs[0];
        // The smallest line height is used, so one small run sets the paragraph style's line
        // height.
        var zeile = absatz.Runs.Min(r => Zeilenhoehe(r, absatz));
        return new TextStyle(Schrift(lauf), lauf.FontSize * ZollInPunkt, lauf.Color, Ausrichtung(absatz.Align),
            zeile, 0, null, schriften?.NameFor(lauf))
        {
            LeftIndent = absatz.IndentLeft * ZollInPunkt,
            RightIndent = absatz.IndentRight * ZollInPunkt,
            TextIndent = absatz.IndentFirst * ZollInPunkt,
        };
    }

    /// <summary>
    /// Die gestylten Laeufe des Absatzes; ein Aufzaehlungszeichen
    /// (<see cref="VsdxTextParagraph.Bullet"/>) steht als erstes Wort im Stil des ersten
    /// Laufs davor.
    /// </summary>
    internal static List<StyledRun> Laeufe(VsdxTextParagraph absatz, VsdxReadReport? bericht, string meldecode = NichtDarstellbar, VsdxTextFonts? schriften = null)
    {
        var laeufe = new List<StyledRun>(absatz.Runs.Count + 1);
        // A bullet is only added when runs exist, because it takes its style from the first run.
        // Its characters are filtered even when an embedded font is available.
        if (absatz.Bullet is { Length: > 0 } aufzaehlung && absatz.Runs.Count > 0)
            laeufe.Add(new StyledRun(Darstellbar(aufzaehlung, bericht, meldecode) + " ", LaufStil(absatz.Runs[0], absatz, schriften)));
        foreach (var lauf in absatz.Runs)
        {
            MeldeErsatz(lauf, bericht, schriften);
            // Mit eingebetteter Schrift bleibt der Text unangetastet; andernfalls entfallen
            // die Zeichen, die die Standard-14-Schriften nicht fuehren.
            var anzeige = schriften?.NameFor(lauf) is not null ? lauf.Text : Darstellbar(lauf.Text, bericht, meldecode);
            // Runs left empty after filtering are skipped, so the list may be empty.
            if (anzeige.Length > 0)
                laeufe.Add(new StyledRun(anzeige, LaufStil(lauf, absatz, schriften)));
        }
        return laeufe;
    }

    /// <summary>Der Text ohne die Zeichen, die die Standardschriften nicht setzen koennen;
    /// fehlt etwas, wird es einmal gemeldet.</summary>
    internal static string Darstellbar(string text, VsdxReadReport? bericht, string meldecode = NichtDarstellbar)
    {
        // When nothing needs dropping, the same string is returned without a report.
        if (text.All(Setzbar)) return text;
        var ergebnis = new StringBuilder(text.Length);
        foreach (var zeichen in text)
        {
            if (Setzbar(zeichen)) ergebnis.Append(zeichen);
        }
        // One warning per call, however many characters were removed.
        bericht?.Add(VsdxFindingSeverity.Warning, meldecode,
            "Ein Text enthaelt Zeichen, die die Standardschriften nicht fuehren; sie wurden weggelassen.");
        return ergebnis.ToString();
    }

    /// <summary>Tabulator und Zeilenumbruch sowie druckbare WinAnsi-Zeichen.</summary>
    private static bool Setzbar(char zeichen) =>
        zeichen is '\t' or '\n'
        || (zeichen >= ' ' && WinAnsiEncoding.TryEncode(zeichen, out _));

    /// <summary>
    /// Teilt die Laeufe an den Zeilenumbruechen in Zeilen (je Zeile die
    /// <see cref="StyledRun"/>-Folge).
    /// </summary>
    private static IEnumerable<List<StyledRun>> ZeilenOhneUmbruch(List<StyledRun> laeufe)
    {
        var zeile = new List<StyledRun>();
        foreach (var lauf in laeufe)
        {
            // "a\nb" becomes two lines. Text without '\n' continues the current line, even across
            // runs.
            var teile = lauf.Text.Split('\n');
            for (var i = 0; i < teile.Length; i++)
            {
                if (i > 0)
                {
                    // Zeilenumbruch: die bisherige Zeile abschliessen.
                    yield return zeile;
                    zeile = [];
                }
                // Empty pieces add nothing, but their newline still ends a line, so "\n\n" yields
                // empty lines.
                if (teile[i].Length > 0)
                    zeile.Add(lauf with { Text = teile[i] });
            }
        }
        // The last line is always yielded, even when it is empty.
        yield return zeile;
    }

    /// <summary>
    /// Setzt die Absaetze des Blocks in der Spalte zwischen
    /// <see cref="VsdxTextBlock.MarginLeft"/> und <see cref="VsdxTextBlock.MarginRight"/>.
    /// Ist die Spalte schmaler als 1 pt, dient die natuerliche Breite des Texts als
    /// Spaltenbreite. Liefert die Absaetze, die Spaltenbreite und die Gesamthoehe.
    /// </summary>
    private static (List<GesetzterAbsatz> Absaetze, double Breite, double Gesamthoehe) BaueAbsaetze(VsdxTextBlock block, double breite, Func<TextStyle, string, double> messen, VsdxReadReport? bericht, VsdxTextFonts? schriften)
    {
        var links = block.MarginLeft * ZollInPunkt;
        // Holds the right margin. The column is the block width minus both side margins.
        var unten = block.MarginRight * ZollInPunkt;
        var spalte = breite - links - unten;
        // A column under 1 pt (for example a width of 0 from a non-finite value) is replaced by
        // the widest unbroken line plus one point, never less than 1.
        if (spalte < 1) spalte = System.Math.Max(1, NatuerlicheBreite(block, messen, null, schriften) + 1);
        var absaetze = new List<GesetzterAbsatz>(block.Paragraphs.Count);
        foreach (var absatz in block.Paragraphs)
        {
            if (absatz.Runs.Count == 0) continue;
            var stil = AbsatzStil(absatz, schriften);
            var laeufe = Laeufe(absatz, bericht, schriften: schriften);
            var lauf = absatz.Runs[0];
            var zeile = Zeilenhoehe(lauf, absatz);
            // When every character of the paragraph was dropped, it still takes up one line
            // height.
            var hoehe = laeufe.Count == 0
                ? zeile
                : TextLayout.LayoutRuns(laeufe, 0, 0, spalte, Unbegrenzt, stil, messen).ConsumedHeight;
            var grossen = lauf.FontSize * ZollInPunkt;
            // Worked example: Helvetica at 12 pt with LineSpacing -1.2 gives a line of 1.2 ×
            // (0.905 + 0.212) × 12 ≈ 16.08 pt, a descent of 2.54 pt, and an offset of 16.08 − 2.54
            // − 12 ≈ 1.54 pt.
            var versatz = zeile - Unterlaenge(lauf) - grossen;
            absaetze.Add(new GesetzterAbsatz(laeufe, stil, absatz.SpaceBefore * ZollInPunkt, hoehe, absatz.SpaceAfter * ZollInPunkt, versatz));
        }
        // Includes the space before the first paragraph and the space after the last. Zeichne
        // advances by exactly these amounts, so the sums must stay in step.
        var gesamt = absaetze.Sum(a => a.Vorher + a.Hoehe + a.Nachher);
        return (absaetze, spalte, gesamt);
    }

    /// <summary>Die mit Schriftumlauf gesetzte Texthoehe des Blocks in Punkt; eine nicht
    /// endliche Blockbreite gilt als 0.</summary>
    internal static double GemesseneGesamthoehe(VsdxTextBlock block, VsdxReadReport? bericht, VsdxTextFonts? schriften = null)
    {
        // A non-finite width becomes 0, so the column falls back to the natural width.
        var breite = Endlich(block.Width) * ZollInPunkt;
        var messen = Messen(schriften);
        return BaueAbsaetze(block, breite, messen, bericht, schriften).Gesamthoehe;
    }

    /// <summary>Zeichnet den Textblock um seine Mitte: Raender
    /// (<see cref="VsdxTextBlock.MarginLeft"/>/<see cref="VsdxTextBlock.MarginTop"/> usw.),
    /// <see cref="VsdxTextVerticalAlign"/> als senkrechte Ausrichtung, Drehung um
    /// <see cref="VsdxTextBlock.Angle"/>, beschnitten auf den Blockkasten.</summary>
    internal static void Zeichne(PageCanvas leinwand, VsdxTextBlock block, VsdxReadReport? bericht, VsdxTextFonts? schriften = null)
    {
        var breite = Endlich(block.Width) * ZollInPunkt;
        var hoehe = Endlich(block.Height) * ZollInPunkt;
        var links = block.MarginLeft * ZollInPunkt;
        var unten = block.MarginRight * ZollInPunkt;
        var abstand = block.MarginTop * ZollInPunkt;
        var unterer = block.MarginBottom * ZollInPunkt;
        var mx = Endlich(block.Center.X) * ZollInPunkt;
        var my = Endlich(block.Center.Y) * ZollInPunkt;
        var messen = Messen(schriften);
        var (absaetze, spalte, gesamthoehe) = BaueAbsaetze(block, breite, messen, bericht, schriften);

        // Ist die Spalte zwischen den Raendern zu schmal, wird der Text mit seiner
        // natuerlichen Breite um die Blockmitte gesetzt.
        var x0 = breite - links - unten < 1 ? mx - (spalte / 2d) : mx - (breite / 2d) + links;
        // Only reported for a real box of at least 1 × 1 pt, with 0.5 pt of tolerance.
        if (breite >= 1 && hoehe >= 1 && gesamthoehe > hoehe + 0.5)
        {
            bericht?.Add(VsdxFindingSeverity.Warning, "VSDX_TEXT_UEBERLAUF",
                "Der Text ist hoeher als sein Textblock (TxtHeight) und laeuft voraussichtlich ueber.");
        }
        // y grows upward. oben is the top edge minus the top margin. textoben is the bottom edge
        // plus the bottom margin.
        var oben = my + (hoehe / 2d) - abstand;
        var textoben = my - (hoehe / 2d) + unterer;
        // Middle alignment: the top of the text is the centre of the inner box plus half the text
        // height. With oben 100, textoben 40 and text height 20, that gives 80.
        var erstesOben = block.VerticalAlign switch
        {
            VsdxTextVerticalAlign.Top => oben,
            VsdxTextVerticalAlign.Bottom => textoben + gesamthoehe,
            _ => (oben + textoben) / 2d + gesamthoehe / 2d,
        };
        // Der Textblock liegt auf der Form und dreht mit ihr: Drehung um die Blockmitte.
        var winkel = Endlich(block.Angle) * 180.0 / System.Math.PI;
        // Restore runs in finally, so rotation and clipping never carry over to later drawing,
        // even on an exception.
        leinwand.Save();
        try
        {
            // The rotation comes before the clip, so the clip rectangle turns with the text.
            if (winkel != 0) leinwand.RotateAround(winkel, mx, my);
            // Der Text wird auf den Blockkasten beschnitten.
            if (breite >= 1 && hoehe >= 1)
                leinwand.ClipRectangle(mx - breite / 2d, my - hoehe / 2d, breite, hoehe);
            // Der Hintergrund des Textblocks liegt unter den Zeilen.
            var hintergrund = block.Background;
            if (hintergrund is not null && gesamthoehe > 0)
            {
                leinwand.SetFillColor(hintergrund);
                // The fill covers only the text column and the text height, not the whole block.
                leinwand.DrawRectangle(x0, erstesOben - gesamthoehe, spalte, gesamthoehe, true, false);
            }
            var grundlinie = erstesOben;
            foreach (var absatz in absaetze)
            {
                // The paragraph's top: the running top, lowered by its space before and its
                // baseline offset.
                var schreibOben = grundlinie - absatz.Vorher - absatz.Versatz;
                if (absatz.Laeufe.Count > 0)
                {
                    // The box is placed so that its top stays at schreibOben. Its height is at
                    // least the paragraph height plus the absolute offset.
                    var block2 = absatz.Hoehe + Math.Abs(absatz.Versatz) + 10;
                    leinwand.DrawRunBlock(absatz.Laeufe, x0, schreibOben - block2, spalte, block2, absatz.Stil);
                }
                // Advances by the same amounts that were summed into gesamthoehe.
                grundlinie -= absatz.Vorher + absatz.Hoehe + absatz.Nachher;
            }
        }
        finally { leinwand.Restore(); }
    }

    /// <summary>Die groesste natuerliche Zeilenbreite des Blocks (in Punkt): der laengste
    /// umbruchfreie Abschnitt je Absatz, ohne Schriftumlauf gemessen.</summary>
    internal static double NatuerlicheBreite(VsdxTextBlock block, Func<TextStyle, string, double> messen, VsdxReadReport? bericht, VsdxTextFonts? schriften = null)
    {
        var breit = 0d;
        foreach (var absatz in block.Paragraphs)
        {
            if (absatz.Runs.Count == 0) continue;
            // Lines are split only at explicit newlines. Each line's width is the sum of its
            // measured runs.
            foreach (var zeile in ZeilenOhneUmbruch(Laeufe(absatz, bericht, schriften: schriften)))
                breit = Math.Max(breit, zeile.Sum(t => messen(t.Style, t.Text)));
        }
        return breit;
    }

    /// <summary>Ein mit Schriftumlauf gesetzter Absatz des Blocks: die Laeufe mit Stil, der
    /// Vor-/Nach-Abstand, die Koerperhoehe sowie der Kopfversatz der Grundlinie
    /// (Zeilenhoehe - Unterlaenge - Schriftgroesse).</summary>
    private sealed record GesetzterAbsatz(List<StyledRun> Laeufe, TextStyle Stil, double Vorher, double Hoehe, double Nachher, double Versatz);

    private static double Endlich(double wert) => double.IsFinite(wert) ? wert : 0;
}
