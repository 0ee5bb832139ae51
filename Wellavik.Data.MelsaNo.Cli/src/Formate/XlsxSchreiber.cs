/*
 * Builds a minimal .xlsx package in memory, with one worksheet per query result. The package,
 * workbook and relationship parts are generated so that sheet number i, relationship rId i and
 * part sheet i.xml line up. Schreibe writes every part into a zip archive through Eintrag. The
 * three index builders all use the same count, raised to at least one, so an empty list still
 * gives a workbook with one empty sheet. Each sheet holds the column names in row 1 and the data
 * from row 2 on, with every value written as an inline string cell.
 */
using System.IO.Compression;
using System.Text;

namespace Wellavik.Data.MelsaNo.Cli.Formate;

using Modell;

/// <summary>
/// Erzeugt eine Excel-Arbeitsmappe (<c>.xlsx</c>) aus den Abfragemengen. Eine <c>.xlsx</c>-Datei ist
/// ein zip-Archiv mit XML-Teilen; das wird hier unmittelbar geschrieben (ohne zusätzliche Pakete),
/// verlustfrei und mit Werten als Zeichenketten (inlineStr), damit Zahlen exakter Stellen stehen
/// bleiben. Keine Formeln (<c>&lt;f&gt;</c>).
/// </summary>
internal static class XlsxSchreiber
{
    /// <summary>Baut die Arbeitsmappe als Bytes.</summary>
    public static byte[] Schreibe(IReadOnlyList<Abfragemenge> mengen)
    {
        // Disposing the archive at the end of the inner block writes the zip directory into the
        // stream. leaveOpen keeps the MemoryStream usable, so ToArray after the block returns the
        // complete bytes.
        using var ausgabe = new MemoryStream();
        using (var zip = new ZipArchive(ausgabe, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The content-types part lists one override per sheet part, so its count has to match
            // the sheet parts written below.
            Eintrag(zip, "[Content_Types].xml", Inhaltstypen(mengen.Count));
            Eintrag(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                                        "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                                        "</Relationships>");
            Eintrag(zip, "xl/workbook.xml", Arbeitsmappe(mengen.Count));
            Eintrag(zip, "xl/_rels/workbook.xml.rels", Beziehungen(mengen.Count));
            for (var i = 0; i < mengen.Count; i++)
            {
                // Sheet parts are numbered from 1 to match the sheetId and rId values written into
                // the workbook and its relationships part.
                Eintrag(zip, $"xl/worksheets/sheet{i + 1}.xml", Blatt(mengen[i]));
            }
            // With no results the index parts still declare one sheet, so this empty part has to
            // exist for them to point at.
            if (mengen.Count == 0)
            {
                Eintrag(zip, "xl/worksheets/sheet1.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                         "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData/></worksheet>");
            }
        }

        return ausgabe.ToArray();
    }

    private static void Eintrag(ZipArchive zip, string name, string inhalt)
    {
        // The using disposes the entry stream before the next CreateEntry, because in create mode
        // the archive allows only one entry open for writing at a time.
        using var schreiber = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        var daten = Encoding.UTF8.GetBytes(inhalt);
        schreiber.Write(daten, 0, daten.Length);
    }

    private static string Inhaltstypen(int blaetter)
    {
        var bau = new StringBuilder();
        bau.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        bau.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
        bau.Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
        bau.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
        bau.Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
        // Math.Max(1, ...) matches the empty sheet that Schreibe adds when there are no results.
        for (var i = 0; i < Math.Max(1, blaetter); i++)
        {
            bau.Append($"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
        }
        bau.Append("</Types>");
        return bau.ToString();
    }

    private static string Arbeitsmappe(int blaetter)
    {
        var bau = new StringBuilder();
        bau.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        bau.Append("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" ");
        bau.Append("xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
        for (var i = 0; i < Math.Max(1, blaetter); i++)
        {
            // Sheets are named Menge1, Menge2, … in result order; r:id points to the entry with
            // the same number in the workbook relationships part.
            bau.Append($"<sheet name=\"Menge{i + 1}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>");
        }
        bau.Append("</sheets></workbook>");
        return bau.ToString();
    }

    private static string Beziehungen(int blaetter)
    {
        var bau = new StringBuilder();
        bau.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        bau.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        for (var i = 0; i < Math.Max(1, blaetter); i++)
        {
            bau.Append($"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>");
        }
        bau.Append("</Relationships>");
        return bau.ToString();
    }

    private static string Blatt(Abfragemenge menge)
    {
        var bau = new StringBuilder();
        bau.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        bau.Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        // Row 1 carries the column names, and data row i lands in sheet row i + 2.
        Zeile(bau, 1, menge.Spalten);
        for (var i = 0; i < menge.Zeilen.Count; i++)
        {
            Zeile(bau, i + 2, menge.Zeilen[i]);
        }
        bau.Append("</sheetData></worksheet>");
        return bau.ToString();
    }

    private static void Zeile(StringBuilder bau, int nummer, IReadOnlyList<string?> werte)
    {
        bau.Append($"<row r=\"{nummer}\">");
        for (var i = 0; i < werte.Count; i++)
        {
            var wert = werte[i];
            // A null value gets no cell element, so it leaves a gap; later cells still take their
            // column letter from their position i.
            if (wert is null)
            {
                continue; // ein leerer Wert bleibt ein fehlender Eintrag
            }

            // Cells are typed as inline strings so numbers keep their exact text.
            // xml:space="preserve" keeps leading and trailing spaces, and Xml.Maskiere escapes
            // markup characters and drops the control characters that XML 1.0 forbids.
            bau.Append($"<c r=\"{Spaltenname(i)}{nummer}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">");
            Xml.Maskiere(bau, wert);
            bau.Append("</t></is></c>");
        }
        bau.Append("</row>");
    }

    /// <summary>A, B, …, Z, AA, AB, … zur Spalte <paramref name="index"/> (0-basiert).</summary>
    internal static string Spaltenname(int index)
    {
        var name = string.Empty;
        // Works like base 26 without a zero digit: subtracting one after each division makes 26
        // map to AA. For 27, 27 % 26 = 1 gives B, then 27 / 26 - 1 = 0 gives A, so the result is
        // AB. For 25 the loop ends after Z because 25 / 26 - 1 = -1.
        for (var i = index; i >= 0; i = i / 26 - 1)
        {
            name = (char)('A' + i % 26) + name;
        }
        return name;
    }
}
