using System.Globalization;
using System.Text;
using System.Xml;

namespace Wellavik.PDFTools.Xfa;

/// <summary>
/// Der Ablauf der Berechnungsskripte (XFA 3.3, 5.4.8.2): Reihenfolge im Layout, Wiederholung,
/// solange neue Werte entstehen, und Vorrang der ausgefüllten Datenknoten.
/// </summary>
internal static class XfaSkripte
{
    /// <summary>
    /// Die Obergrenze der Durchläufe, solange Berechnungen noch Werte ändern; sie bewahrt Felder,
    /// die sich gegenseitig ändern, vor einer Endlosschleife.
    /// </summary>
    internal const int MaxDurchlaeufe = 5;

    private static IXfaSkriptMotor? s_javaScript;

    /// <summary>Die JavaScript-Laufzeit; ohne sie führen die Skripte nur FormCalc aus.</summary>
    internal static IXfaSkriptMotor? JavaScript => Volatile.Read(ref s_javaScript);

    internal static IXfaSkriptMotor FormCalc { get; } = new XfaFormCalc();

    internal static void JavaScriptAnmelden(IXfaSkriptMotor motor)
    {
        // Only the first registered engine is kept; later calls leave it in place, because the
        // exchange only happens while the field is still null.
        Interlocked.CompareExchange(ref s_javaScript, motor, null);
    }

    /// <summary>
    /// Initialization scripts run first, in tree order; then the calculate loop runs until a pass
    /// changes nothing or MaxDurchlaeufe passes are done. The list holds all errors gathered on the
    /// way.
    /// </summary>
    internal static List<string> Ausfuehren(XfaKnoten wurzel)
    {
        var meldungen = new List<string>();
        var welt = new XfaSkriptWelt();
        var knoten = new List<XfaSkriptKnoten>();
        // Sammle adds a parent before its children, so scripts run in tree order, parent first.
        Sammle(welt.Huelle(wurzel, null), knoten);
        // Initialisierungsskripte zuerst, dann Felder mit Berechnung, solange Neues entsteht. Die
        // Datenregel verlangt, dass ein ausgefüllter Feldwert keine Berechnung erfährt; die Werte aus
        // dem Ausgangsdokument nehmen nicht teil.
        foreach (XfaSkriptKnoten k in knoten)
        {
            foreach (System.Xml.XmlElement ereignis in XfaVorlage.Kinder(k.Knoten.Element, "event"))
            {
                // Initialisiert wird der Knoten selbst: ein Ereignis ohne Bezug oder mit dem Bezug $.
                if (ereignis.GetAttribute("activity") == "initialize"
                    && ereignis.GetAttribute("ref") is "" or "$")
                {
                    // With berechnen false, whatever an initialization script returns is thrown
                    // away; only what the script changes itself remains.
                    Lauf(k, XfaVorlage.Kind(ereignis, "script"), meldungen, false);
                }
            }
        }
        // Fields filled from data (AusDaten) are left out, so a calculation never overwrites an
        // entered value.
        var berechnet = knoten
            .Where(k => k.Knoten.Art == XfaArt.Feld && !k.Knoten.AusDaten
                && XfaVorlage.Kind(XfaVorlage.Kind(k.Knoten.Element, "calculate"), "script") is not null)
            .ToList();
        for (int lauf = 0; lauf < MaxDurchlaeufe && berechnet.Count > 0; lauf++)
        {
            // Reset before each pass; the Wert setter sets it again when a field or choice value
            // really changes.
            welt.Geaendert = false;
            foreach (XfaSkriptKnoten k in berechnet)
            {
                Lauf(k, XfaVorlage.Kind(XfaVorlage.Kind(k.Knoten.Element, "calculate"), "script"),
                    lauf == 0 ? meldungen : null, true);
            }
            if (!welt.Geaendert)
            {
                break;
            }
        }
        return meldungen;
    }

    private static void Sammle(XfaSkriptKnoten k, List<XfaSkriptKnoten> ziel)
    {
        ziel.Add(k);
        foreach (XfaSkriptKnoten kind in k.Kinder)
        {
            Sammle(kind, ziel);
        }
    }

    private static void Lauf(XfaSkriptKnoten k, System.Xml.XmlElement? skript, List<string>? meldungen,
        bool berechnen)
    {
        // An empty or whitespace-only script is skipped without a message.
        if (skript is null || skript.InnerText.Trim().Length == 0)
        {
            return;
        }
        // Only a contentType containing "javascript" selects JavaScript; a missing or any other
        // type runs FormCalc.
        IXfaSkriptMotor? motor = skript.GetAttribute("contentType").Contains("javascript", StringComparison.OrdinalIgnoreCase)
            ? JavaScript : FormCalc;
        if (motor is null)
        {
            meldungen?.Add(Pfad(k) + ": JavaScript nicht angemeldet");
            return;
        }
        try
        {
            string? ergebnis = motor.Ausfuehren(skript.InnerText, k);
            // A null result leaves the value alone, and an equal one is not written, so the pass
            // is not marked as changed.
            if (berechnen && ergebnis is not null && ergebnis != k.Wert)
            {
                k.Wert = ergebnis;
            }
        }
        catch (XfaSkriptFehler fehler)
        {
            meldungen?.Add(Pfad(k) + ": " + fehler.Message);
        }
        catch (Exception fehler) when (fehler is not OutOfMemoryException)
        {
            meldungen?.Add($"{Pfad(k)}: {fehler.GetType().Name}: {fehler.Message}");
        }
    }

    /// <summary>
    /// Named nodes appear as name[index], unnamed ones as # plus the element name, e.g.
    /// "form1[0].#subform.Betrag[1]".
    /// </summary>
    internal static string Pfad(XfaSkriptKnoten k)
    {
        var teile = new List<string>();
        for (XfaSkriptKnoten? heute = k; heute is not null; heute = heute.Eltern)
        {
            teile.Add(heute.Name.Length > 0 ? $"{heute.Name}[{heute.Index}]" : "#" + heute.Knoten.Element.LocalName);
        }
        teile.Reverse();
        return string.Join('.', teile);
    }
}

internal static class XfaStrichcode
{
    /// <summary>
    /// Das Symbol eines barcode-Elements mit seiner Modulbreite; null bei einer unbekannten Art oder
    /// einem Wert, der sich nicht kodieren lässt.
    /// </summary>
    internal static (AlnoTo.Barcode.BarcodeSymbol Symbol, double ModulBreite)? Symbol(
        System.Xml.XmlElement barcode, string wert, double breite, double hoehe = 0)
    {
        double modul = XfaVorlage.Mass(barcode.GetAttribute("moduleWidth"), 0);
        double schritt = XfaVorlage.Mass(barcode.GetAttribute("moduleHeight"), 0);
        try
        {
            switch (barcode.GetAttribute("type").ToLowerInvariant())
            {
                case "pdf417":
                    {
                        bool truncate = barcode.GetAttribute("truncate") == "1";
                        var optionen = new AlnoTo.Barcode.Pdf417Options { Kompakt = truncate };
                        if (int.TryParse(barcode.GetAttribute("errorCorrectionLevel"), out int level)
                            && level >= 0 && level <= 8)
                        {
                            optionen.ErrorCorrectionLevel = level;
                        }
                        if (int.TryParse(barcode.GetAttribute("dataRowCount"), out int zeilen)
                            && zeilen >= 3 && zeilen <= 90)
                        {
                            optionen.Rows = zeilen;
                        }
                        if (int.TryParse(barcode.GetAttribute("dataColumnCount"), out int spalten) && spalten > 0)
                        {
                            optionen.Columns = spalten;
                        }
                        else if (modul > 0 && optionen.Rows is null
                            && !barcode.HasAttribute("rowColumnRatio"))
                        {
                            // Ohne Spaltenzahl so viele Spalten, wie der Rahmen trägt: je Spalte
                            // siebzehn Module, dazu Start- und Stoppmuster und die Zeilenindikatoren.
                            int umschlag = truncate ? 35 : 69; // verkürzt: ohne rechten Indikator, Stopp ein Modul
                            // Example: breite 200, modul 1 gives (200 - 69) / 17 = 7.7, so 7
                            // columns; truncated gives (200 - 35) / 17 = 9.7, so 9. A frame
                            // narrower than the overhead is clamped to 1.
                            optionen.Columns = Math.Clamp((int)Math.Floor((breite / modul - umschlag) / 17), 1, 30);
                        }
                        byte[] daten = Bytes(barcode.GetAttribute("charEncoding"),
                            wert.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\n', '\r'));
                        // The ratio search is used only when neither columns nor rows are fixed
                        // and rowColumnRatio parses to a positive number.
                        AlnoTo.Barcode.Pdf417Symbol pdf417 = optionen.Columns.HasValue || optionen.Rows.HasValue
                            || !double.TryParse(barcode.GetAttribute("rowColumnRatio"),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio) || ratio <= 0
                            ? AlnoTo.Barcode.Pdf417Encoder.Encode(daten, optionen)
                            : NachVerhaeltnis(daten, optionen, ratio);
                        // moduleHeight ist die Höhe einer Zeile; gerechnet wird sie in Modulen, mindestens
                        // drei und so hoch, wie der Rahmen trägt.
                        int modulzeile = modul > 0 && schritt > 0 ? (int)Math.Round(schritt / modul) : 3;
                        if (modul > 0 && hoehe > 0 && pdf417.Rows > 0)
                        {
                            // Example: hoehe 60, 10 rows, modul 1 gives 6 modules per row. Max
                            // lets the field height only raise the row height, never lower it
                            // below moduleHeight.
                            modulzeile = Math.Max(modulzeile, (int)Math.Floor(hoehe / (pdf417.Rows * modul)));
                        }
                        return (AlnoTo.Barcode.BarcodeSymbol.FromPdf417(pdf417, Math.Max(3, modulzeile)), modul);
                    }
                case "qrcode":
                    // QR ignores charEncoding and the size attributes; the module width is
                    // returned as read.
                    return (AlnoTo.Barcode.BarcodeSymbol.FromQr(AlnoTo.Barcode.QrCodeEncoder.Encode(wert)), modul);
                default:
                    return null;
            }
        }
        catch (Exception fehler) when (fehler is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Die Zeichenfolge in dem Zeichensatz des Attributs: bei Latin-1 ein Byte je Zeichen, sonst UTF-8.
    /// </summary>
    private static byte[] Bytes(string zeichensatz, string text)
    {
        string bezeichnung = zeichensatz.Trim().ToLowerInvariant();
        // windows-1252 uses its own code page, so 0x80–0x9F hold its printable characters.
        if (bezeichnung == "windows-1252")
        {
            return CodePagesEncodingProvider.Instance.GetEncoding(1252,
                EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)!.GetBytes(text);
        }
        // The four Latin-1 labels use the character code itself as the byte.
        if (bezeichnung is "iso-8859-1" or "iso8859-1" or "latin1" or "latin-1")
        {
            var ergebnis = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] > '\u00ff')
                {
                    throw new ArgumentException($"Das Zeichen U+{(int)text[i]:X4} ist in {zeichensatz} nicht darstellbar.");
                }
                ergebnis[i] = (byte)text[i];
            }
            return ergebnis;
        }
        // An empty or unknown label gives UTF-8.
        return System.Text.Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Das Symbol, dessen Verhältnis von Zeilen zu Spalten dem verlangten Verhältnis am nächsten kommt.
    /// </summary>
    private static AlnoTo.Barcode.Pdf417Symbol NachVerhaeltnis(
        byte[] daten, AlnoTo.Barcode.Pdf417Options optionen, double verhaeltnis)
    {
        AlnoTo.Barcode.Pdf417Symbol? beste = null;
        double abweichung = double.MaxValue;
        // Every column count from 1 to 30 is tried; counts the encoder rejects are skipped.
        for (int spalten = 1; spalten <= 30; spalten++)
        {
            optionen.Columns = spalten;
            AlnoTo.Barcode.Pdf417Symbol symbol;
            try
            {
                symbol = AlnoTo.Barcode.Pdf417Encoder.Encode(daten, optionen);
            }
            catch (Exception fehler) when (fehler is ArgumentException or InvalidOperationException)
            {
                continue;
            }
            // The log makes the distance symmetric: with ratio 2, 10 rows by 10 columns (1.0) and
            // 40 by 10 (4.0) both score |ln 2|, about 0.69.
            double naeher = Math.Abs(Math.Log(symbol.Rows / (double)spalten / verhaeltnis));
            // Strict less-than means a tie keeps the smaller column count.
            if (naeher < abweichung)
            {
                abweichung = naeher;
                beste = symbol;
            }
        }
        // Columns is cleared so the fallback picks its own count; if that fails too, the exception
        // reaches the catch in Symbol.
        optionen.Columns = null;
        return beste ?? AlnoTo.Barcode.Pdf417Encoder.Encode(daten, optionen);
    }
}
