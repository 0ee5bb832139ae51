/*
 * Turns an Abfrageergebnis into the bytes of one output format. Schreibe picks the writer: text,
 * json, csv and xml each build a string, which is then encoded as UTF-8 without a BOM, while xlsx
 * hands the flattened sets to XlsxSchreiber. A set of kind Verschachtelt holds its raw text in the
 * first cell of its first row. Text prints that raw text directly, json embeds it, and csv, xml
 * and xlsx first convert it into a table with Flach or fail with AusgabeException. Whenever a row
 * is shorter than the column list, each missing cell is treated as null.
 */
namespace Wellavik.Data.MelsaNo.Cli.Formate;

using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Wellavik.Data.MelsaNo.Cli.Modell;

/// <summary>
/// Die Ausgabeformate text, json, csv, xml, xlsx – Bytes, die die Rahmung unverändert auf das Zielziel schreibt (PRD § 9.7.1).
/// </summary>
internal static class Formatierer
{
    public static byte[] Schreibe(Abfrageergebnis ergebnis, Ausgabeformat format)
    {
        ArgumentNullException.ThrowIfNull(ergebnis);
        // An enum value with no case here ends in AusgabeException, the same error type used for
        // output the format cannot show.
        return format switch
        {
            Ausgabeformat.Text => Utf8(Text(ergebnis)),
            Ausgabeformat.Json => Utf8(Json(ergebnis)),
            Ausgabeformat.Csv => Utf8(Csv(ergebnis)),
            Ausgabeformat.Xml => Utf8(XmlText(ergebnis)),
            Ausgabeformat.Xlsx => XlsxSchreiber.Schreibe(Flach(ergebnis, "xlsx")),
            _ => throw new AusgabeException($"Unbekanntes Format: {format}."),
        };
    }

    /// <summary>UTF-8 <em>ohne</em> Byte-Order-Markierung (PRD § 9.8).</summary>
    private static byte[] Utf8(string text) => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);

    /// <summary>
    /// Die für text/csv/xlsx nötige flache Form (PRD § 9.6): eine verschachtelte Menge wird enttüftelt; eine nicht flach auflösbare
    /// wird abgelehnt (§ 9.11). Tabellenmengen bleiben unverändert.
    /// </summary>
    private static List<Abfragemenge> Flach(Abfrageergebnis ergebnis, string format)
    {
        // The output list keeps the order of the sets; each set is either passed on or replaced by
        // its table form.
        var flach = new List<Abfragemenge>(ergebnis.Mengen.Count);
        foreach (var menge in ergebnis.Mengen)
        {
            if (menge.Art == Mengenart.Tabelle)
            {
                flach.Add(menge);
                continue;
            }

            // A set with no row or no cell gives a null root. Whenever JsonFlach.VersucheTabelle
            // returns null, the whole output fails and nothing is written.
            var wurzel = menge.Zeilen.Count > 0 && menge.Zeilen[0].Count > 0 ? menge.Zeilen[0][0] : null;
            flach.Add(JsonFlach.VersucheTabelle(wurzel)
                      ?? throw new AusgabeException($"Das Ergebnis ist verschachtelt und lässt sich nicht als {format} ausgeben; nutze json oder text."));
        }

        return flach;
    }

    // -------------------------------------------------------- text

    private static string Text(Abfrageergebnis ergebnis)
    {
        var bau = new StringBuilder();
        for (var mengeNr = 0; mengeNr < ergebnis.Mengen.Count; mengeNr++)
        {
            if (mengeNr > 0)
            {
                // The newline goes before every set except the first, so the last set is not
                // followed by a blank line.
                bau.Append('\n'); // zwischen aufeinanderfolgenden Mengen eine Leerzeile (§ 9.7.2)
            }

            var menge = ergebnis.Mengen[mengeNr];
            if (menge.Art == Mengenart.Verschachtelt) // eine verschachtelte Menge ist in text der Rohtext
            {
                // When the set has no cell, only the newline is written.
                bau.Append(menge.Zeilen.Count > 0 && menge.Zeilen[0].Count > 0 ? menge.Zeilen[0][0] : string.Empty)
                   .Append('\n');
                continue;
            }

            Tabelle(bau, menge);
        }

        return bau.ToString();
    }

    private static void Tabelle(StringBuilder bau, Abfragemenge menge)
    {
        // Each width starts at the length of the column header and grows to the longest value in
        // that column; a missing or null cell counts as 0. For example, header "id" with the
        // values "7" and "1234" gives a width of 4.
        var breiten = new int[menge.Spalten.Count];
        for (var i = 0; i < menge.Spalten.Count; i++)
        {
            breiten[i] = menge.Spalten[i].Length;
        }

        foreach (var zeile in menge.Zeilen)
        {
            for (var i = 0; i < breiten.Length; i++)
            {
                var wert = i < zeile.Count ? zeile[i] : null;
                breiten[i] = Math.Max(breiten[i], wert?.Length ?? 0);
            }
        }

        ZeileText(bau, menge.Spalten, breiten);
        var striche = new string[breiten.Length];
        for (var i = 0; i < breiten.Length; i++)
        {
            // The dashed separator row uses the same widths, so it lines up under the header.
            striche[i] = new string('-', breiten[i]);
        }

        ZeileText(bau, striche, breiten);
        foreach (var zeile in menge.Zeilen)
        {
            ZeileText(bau, zeile, breiten);
        }
    }

    /// <summary>Zwei Leerzeichen zwischen den Spalten; am Ende ohne abschliessende Leerzeichen.</summary>
    private static void ZeileText(StringBuilder bau, IReadOnlyList<string> werte, int[] breiten)
    {
        // The start position limits the trimming below to this row, so text from earlier rows is
        // never removed.
        var anfang = bau.Length;
        for (var i = 0; i < breiten.Length; i++)
        {
            if (i > 0)
            {
                bau.Append("  ");
            }

            // Null and missing cells become empty text padded to the column width; with width 4,
            // "7" becomes "7" followed by three spaces.
            bau.Append(((i < werte.Count ? werte[i] : string.Empty) ?? string.Empty).PadRight(breiten[i]));
        }

        // This also removes trailing spaces that are part of the last value itself.
        while (bau.Length > anfang && bau[bau.Length - 1] == ' ')
        {
            bau.Length--; // nicht auffüllen
        }

        bau.Append('\n');
    }

    // -------------------------------------------------------- json

    private static string Json(Abfrageergebnis ergebnis)
    {
        using var speicher = new MemoryStream();
        // The inner using block disposes the writer, which flushes it, before the stream is read
        // below.
        using (var schreiber = new Utf8JsonWriter(speicher, new JsonWriterOptions { Indented = true }))
        {
            // Zero or several sets are written as {"mengen":[...]}, with each set wrapped in an
            // object holding "wert" or "zeilen". A single set is written without the wrapper.
            if (ergebnis.Mengen.Count == 1) // eine einzelne Menge nackt
            {
                EineMenge(schreiber, ergebnis.Mengen[0]);
            }
            else
            {
                schreiber.WriteStartObject();
                schreiber.WritePropertyName("mengen");
                schreiber.WriteStartArray();
                foreach (var menge in ergebnis.Mengen)
                {
                    EingepackteMenge(schreiber, menge);
                }

                schreiber.WriteEndArray();
                schreiber.WriteEndObject();
            }
        }

        // The string is decoded here and encoded again by Utf8 in Schreibe.
        return Encoding.UTF8.GetString(speicher.ToArray());
    }

    private static void EineMenge(Utf8JsonWriter schreiber, Abfragemenge menge)
    {
        if (menge.Art == Mengenart.Verschachtelt)
        {
            SchreibeWert(schreiber, menge.Zeilen.Count > 0 && menge.Zeilen[0].Count > 0 ? menge.Zeilen[0][0] : null);
            return;
        }

        schreiber.WriteStartArray();
        foreach (var zeile in menge.Zeilen)
        {
            Zeilenobjekt(schreiber, menge.Spalten, zeile);
        }

        schreiber.WriteEndArray();
    }

    private static void EingepackteMenge(Utf8JsonWriter schreiber, Abfragemenge menge)
    {
        schreiber.WriteStartObject();
        if (menge.Art == Mengenart.Verschachtelt)
        {
            schreiber.WritePropertyName("wert");
            SchreibeWert(schreiber, menge.Zeilen.Count > 0 && menge.Zeilen[0].Count > 0 ? menge.Zeilen[0][0] : null);
        }
        else
        {
            schreiber.WritePropertyName("zeilen");
            schreiber.WriteStartArray();
            foreach (var zeile in menge.Zeilen)
            {
                Zeilenobjekt(schreiber, menge.Spalten, zeile);
            }

            schreiber.WriteEndArray();
        }

        schreiber.WriteEndObject();
    }

    private static void Zeilenobjekt(Utf8JsonWriter schreiber, IReadOnlyList<string> spalten, IReadOnlyList<string> zeile)
    {
        schreiber.WriteStartObject();
        for (var i = 0; i < spalten.Count; i++)
        {
            // Cells beyond the end of a short row are written as JSON null under their column
            // name.
            var wert = i < zeile.Count ? zeile[i] : null;
            if (wert == null)
            {
                schreiber.WriteNull(spalten[i]);
            }
            else
            {
                schreiber.WriteString(spalten[i], wert);
            }
        }

        schreiber.WriteEndObject();
    }

    /// <summary>Gut geformtes JSON wird als solches eingebettet, sonst wird der Rohtext als Zeichenkette geschrieben.</summary>
    private static void SchreibeWert(Utf8JsonWriter schreiber, string? text)
    {
        if (text == null)
        {
            schreiber.WriteNullValue();
            return;
        }

        try
        {
            // Parse throws JsonException on input that is not valid JSON, and the fallback then
            // writes the text as a string: 42 stays the number 42, while abc becomes "abc".
            using var dokument = JsonDocument.Parse(text);
            dokument.RootElement.WriteTo(schreiber);
        }
        catch (JsonException)
        {
            schreiber.WriteStringValue(text); // der Rohtext (§ 9.7.1)
        }
    }

    // -------------------------------------------------------- csv

    private static string Csv(Abfrageergebnis ergebnis)
    {
        var bau = new StringBuilder();
        // Each set writes its own header row, and sets are separated by one empty CRLF line.
        var flach = Flach(ergebnis, "csv");
        for (var i = 0; i < flach.Count; i++)
        {
            if (i > 0)
            {
                bau.Append("\r\n");
            }

            var menge = flach[i];
            CsvZeile(bau, menge.Spalten);
            foreach (var zeile in menge.Zeilen)
            {
                CsvZeile(bau, zeile);
            }
        }

        return bau.ToString();
    }

    /// <summary>RFC 4180 mit CRLF (§ 9.8); also quotet nur, was es muss.</summary>
    private static void CsvZeile(StringBuilder bau, IReadOnlyList<string> werte)
    {
        for (var i = 0; i < werte.Count; i++)
        {
            if (i > 0)
            {
                bau.Append(',');
            }

            var wert = werte[i];
            if (wert == null)
            {
                // A null value leaves an empty field between the commas, which looks the same as
                // an empty string.
                continue;
            }

            // Quoting is applied only for a comma, quote, CR or LF, and inner quotes are doubled,
            // so a"b becomes "a""b".
            if (wert.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                bau.Append('"').Append(wert.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
            }
            else
            {
                bau.Append(wert);
            }
        }

        bau.Append("\r\n");
    }

    // -------------------------------------------------------- xml

    private static string XmlText(Abfrageergebnis ergebnis)
    {
        // The XML form has no header row; the column names appear only as element names or name
        // attributes.
        var flach = Flach(ergebnis, "xml");
        var bau = new StringBuilder();
        bau.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ergebnis>\n");
        foreach (var menge in flach)
        {
            bau.Append("  <menge>\n");
            foreach (var zeile in menge.Zeilen)
            {
                bau.Append("    <zeile>\n");
                for (var i = 0; i < menge.Spalten.Count; i++)
                {
                    var wert = i < zeile.Count ? zeile[i] : null;
                    if (wert == null)
                    {
                        continue; // kein selbst-schliessendes <name/> (§ 9.7.1)
                    }

                    var spalte = menge.Spalten[i];
                    // A column name that passes Xml.IstGueltigerName becomes the element name
                    // directly; any other name goes, escaped, into the name attribute of a generic
                    // spalte element.
                    if (Xml.IstGueltigerName(spalte))
                    {
                        bau.Append("      <").Append(spalte).Append('>');
                        Xml.Maskiere(bau, wert);
                        bau.Append("</").Append(spalte).Append(">\n");
                    }
                    else
                    {
                        bau.Append("      <spalte name=\"");
                        Xml.MaskiereAttribut(bau, spalte);
                        bau.Append("\">");
                        Xml.Maskiere(bau, wert);
                        bau.Append("</spalte>\n");
                    }
                }

                bau.Append("    </zeile>\n");
            }

            bau.Append("  </menge>\n");
        }

        bau.Append("</ergebnis>\n");
        return bau.ToString();
    }
}
