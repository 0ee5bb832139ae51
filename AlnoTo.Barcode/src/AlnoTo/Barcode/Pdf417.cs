using System.Globalization;
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>Das Ergebnis einer PDF-417-Erstellung: der Text des Strichcodes, seine Grösse und die
/// Fehlerkorrektur, die ihn lesbar hält, wo der Druck oder der Scan ihn beschädigt.</summary>
/// <param name="Text">Der kodierte Text.</param>
/// <param name="Fehlerkorrekturstufe">Die Sicherungsstufe (0 bis 8).</param>
/// <param name="Zeilen">Die Anzahl der Zeilen.</param>
/// <param name="Spalten">Die Anzahl der Spalten.</param>
/// <param name="Kompakt"><c>true</c>, wo der Text in die kompaktierte Zahlenbasis umgelegt wurde.</param>
/// <param name="Eci">Der gesetzte ECI-Wert, wo ein von <c>ISO-8859-1</c> abweichender Zeichensatz kodiert wurde.</param>
/// <param name="Makro">Das Makro-Segment des Strichcodes; sonst <c>null</c>.</param>
/// <param name="Korrigiert">Die Anzahl der aus den Fehlerkorrektur-Codewörtern rekonstruierten Fehler.</param>
public sealed record Pdf417Ergebnis(string Text, int Fehlerkorrekturstufe, int Zeilen, int Spalten,
    bool Kompakt, int? Eci, Pdf417Makro? Makro, int Korrigiert);

/// <summary>Das Schreiben und Lesen des Makro-Steuerblocks eines PDF417 nach ISO/IEC 15438.</summary>
internal static class Pdf417MakroCodierung
{
    internal const int Block = 928;
    internal const int Feld = 923;
    internal const int Ende = 922;
    /// <summary>Die Codewörter des Segments — das Codewort zum Einstieg, die Segmentnummer, die
    /// Dateikennung und die gesetzten Felder. Den Ort, die Spalten, die Zeilen und
    /// die Fehlerkorrektur legt der Aufrufer bei der Einbettung fest.</summary>
    internal static List<int> Codewoerter(Pdf417Makro m)
    {
        // Keeping the segment at or below 99 999 keeps 100 000 + segment below 200 000, so both
        // codewords stay under 900 (199 999 gives 222 and 199).
        if (m.Segment < 0 || m.Segment > 99_999)
            throw new BarcodeEncodingException(
                $"Die Segmentnummer eines Makro-PDF417 liegt zwischen 0 und 99 999; angegeben war {m.Segment}.");
        var kennung = m.DateiKennung ?? string.Empty;
        // Each group of three digits becomes one codeword, so the length must be a positive
        // multiple of three.
        if (kennung.Length == 0 || kennung.Length % 3 != 0 || !kennung.All(char.IsAsciiDigit))
            throw new BarcodeEncodingException(
                "Die Dateikennung besteht aus Ziffern in Dreiergruppen (000 bis 899); angegeben war '" + kennung + "'.");

        var cw = new List<int> { Block };
        // The offset makes every segment number a six-digit value starting with 1, so it always
        // fills two codewords below 900; segment 42 gives 100042, written as 111 and 142 (111 ×
        // 900 + 142).
        var segment = 100_000 + m.Segment;
        cw.Add(segment / 900);
        cw.Add(segment % 900);
        for (var i = 0; i < kennung.Length; i += 3)
        {
            var wert = int.Parse(kennung.AsSpan(i, 3), NumberStyles.None, CultureInfo.InvariantCulture);
            // Codewords 900 and above are control words, so a group above 899 would be read back
            // as a marker.
            if (wert > 899)
                throw new BarcodeEncodingException(
                    "Eine Dreiergruppe der Dateikennung reicht bis 899; '" + kennung.Substring(i, 3) + "' ist zu gross.");
            cw.Add(wert);
        }
        // Fields are written in ascending number order, and only the ones that are set.
        Text(0, m.Dateiname, ref cw);
        Zahl(1, m.SegmentAnzahl, ref cw);
        Zahl(2, m.Zeitstempel, ref cw);
        Text(3, m.Absender, ref cw);
        Text(4, m.Empfaenger, ref cw);
        Zahl(5, m.Dateigroesse, ref cw);
        Zahl(6, m.Pruefsumme, ref cw);
        // The closing word goes after all fields and marks the final segment.
        if (m.LetztesSegment)
            cw.Add(Ende);
        return cw;
    }

    /// <summary>Den Makro-Abschnitt ab <paramref name="i"/> zurücklesen: Segmentnummer, Dateikennung,
    /// Felder und Schlusswort. <c>null</c>, wo für die Segmentnummer zu wenige Codewörter folgen;
    /// <paramref name="text"/> liest die Felder 0, 3 und 4 in der Kodierung des Nutzdatenstroms zurück.</summary>
    internal static Pdf417Makro? Lesen(int[] cw, int i, int ende, Func<int[], string> text)
    {
        if (i + 2 >= ende)
            return null;
        var kennwort = cw[i + 1] * 900 + cw[i + 2];
        // Values of 100000 or more lose the offset added when writing; smaller ones are taken as
        // they stand.
        var segment = kennwort >= 100_000 ? kennwort - 100_000 : kennwort;
        var k = i + 3;
        var kennung = new StringBuilder();
        // The file identifier ends at the first codeword of 900 or more, which is the field marker
        // or the closing word.
        while (k < ende && cw[k] < 900)
        {
            // Padding to three digits keeps leading zeros, so group 7 reads back as "007" and the
            // identifier length stays a multiple of three.
            kennung.Append(cw[k].ToString("000", CultureInfo.InvariantCulture));
            k++;
        }
        var makro = new Pdf417Makro(segment, kennung.ToString(), false);
        while (k < ende)
        {
            if (cw[k] == Ende)
            {
                makro = makro with { LetztesSegment = true };
                k++;
            }
            else if (cw[k] == Feld && k + 1 < ende)
            {
                var nummer = cw[k + 1];
                var anfang = k + 2;
                k = anfang;
                // Field data runs up to the next codeword of 900 or more, which is the next field
                // marker or the closing word.
                while (k < ende && cw[k] < 900)
                    k++;
                var daten = cw[anfang..k];
                // Unknown field numbers are skipped without error.
                makro = nummer switch
                {
                    0 => makro with { Dateiname = text(daten) },
                    1 => makro with { SegmentAnzahl = (int?)Zahl(daten) },
                    2 => makro with { Zeitstempel = Zahl(daten) },
                    3 => makro with { Absender = text(daten) },
                    4 => makro with { Empfaenger = text(daten) },
                    5 => makro with { Dateigroesse = Zahl(daten) },
                    6 => makro with { Pruefsumme = (int?)Zahl(daten) },
                    _ => makro,
                };
            }
            else
                k++;
        }
        return makro;
    }

    /// <summary>Eine Zahl aus Codewörtern zur Basis 900 zurücklesen. Ihre Dezimaldarstellung trägt eine
    /// führende <c>1</c>, die entfernt wird; <c>null</c>, wo diese fehlt oder der Rest keine Zahl ergibt.</summary>
    private static long? Zahl(int[] daten)
    {
        var wert = new System.Numerics.BigInteger();
        foreach (var wort in daten)
            wert = wert * 900 + wort;
        var ziffern = wert.ToString(CultureInfo.InvariantCulture);
        // A result of one digit, or one not starting with 1, gives null instead of a number.
        return ziffern.Length > 1 && ziffern[0] == '1'
            && long.TryParse(ziffern.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var zahl)
            ? zahl : null;
    }

    private static void Text(int nummer, string? wert, ref List<int> cw)
    {
        if (wert is null) return;
        cw.Add(Feld);
        cw.Add(nummer);
        Pdf417Compactor.AppendTextFeld(cw, wert);
    }

    private static void Zahl(int nummer, long? wert, ref List<int> cw)
    {
        if (wert is null) return;
        if (wert < 0)
            throw new BarcodeEncodingException($"Das Makro-Feld {nummer} traegt keine negative Zahl.");
        cw.Add(Feld);
        cw.Add(nummer);
        Pdf417Compactor.AppendZahl(cw, wert.Value);
    }
}

/// <summary>Die Einstellungen einer PDF-417-Erstellung.</summary>
public sealed class Pdf417Options
{
    /// <summary>Die Fehlerkorrekturstufe 0 bis 8; <c>null</c> bestimmt die Kodierung sie nach der
    /// Zahl der Nutzwörter selbst.</summary>
    public int? ErrorCorrectionLevel { get; set; }

    /// <summary>Die Ziel-Seitenhöhe / Seitenbreite des Symbols; <c>2.0</c> als Standard.</summary>
    public double Seitenverhaeltnis { get; set; } = 2.0;

    /// <summary>Die Höhe jeder Zeile in Modulen; <c>3</c> als Standard.</summary>
    public int ZeilenhoeheModule { get; set; } = 3;

    /// <summary>Die Spaltenzahl 1 bis 30; <c>null</c> bestimmt sie aus dem Inhalt und dem
    /// <see cref="Seitenverhaeltnis"/>.</summary>
    public int? Columns { get; set; }

    /// <summary>Die Zeilenzahl 3 bis 90; <c>null</c> bestimmt sie aus dem Inhalt.</summary>
    public int? Rows { get; set; }

    /// <summary>Die Art der Kompaktierung des Textes.</summary>
    public Pdf417Kompaktierung Kompaktierung { get; set; }

    /// <summary>Der Zeichensatz, in dem der Text kodiert wird.</summary>
    public Pdf417Zeichensatz Zeichensatz { get; set; }

    /// <summary>Die ECI-Kennung an der Spitze des Textes.</summary>
    public int? Eci { get; set; }

    /// <summary>Die Kompaktierung wählen dürfen.</summary>
    public bool Kompakt { get; set; }

    /// <summary>Der Inhalt eines Makro-PDF417 (ISO/IEC 15438); <c>null</c> für einen Strichcode
    /// ohne Makro.</summary>
    public Pdf417Makro? Makro { get; set; }
}
