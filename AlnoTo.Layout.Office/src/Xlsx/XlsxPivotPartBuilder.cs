/*
 * Builds the three XML parts of a pivot table as strings: the cache definition, the cache records
 * and the table definition. The source is a rectangular A1 range on a named sheet of the workbook,
 * whose first row gives the field names and whose other rows are records. Baue resolves the row
 * fields and the first data field by exact name and returns null when a lookup fails. It then
 * collects each row field's distinct values and the distinct row-value combinations. The three
 * builders share these lists, so a value's position means the same thing in every part.
 */
using System.Globalization;
using System.Text;


namespace AlnoTo.Layout.Office.Xlsx;


/// <summary>
/// Erzeugt die XML-Teile einer PivotTable (pivotCacheDefinition, pivotCacheRecords und
/// pivotTableDefinition) als Strings. Reine String-Erzeugung, keine
/// Dateisystem-/Render-Abhaengigkeit.
/// </summary>
public static class XlsxPivotPartBuilder
{
    private const string SpreadsheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";


    private const string RelationshipsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";


    /// <summary>
    /// Baut die Pivot-Teile aus den Quelldaten der Arbeitsmappe. Liefert null, wenn Quelle,
    /// Zeilenfelder oder Datenfeld nicht aufgeloest werden koennen.
    /// </summary>
    public static XlsxPivotTeile? Baue(XlsxWritePivotTable pivot, XlsxWriteWorkbook workbook, int cacheId, string name)
    {
        // Null here also covers an unknown sheet or an unparseable range. A range of only a header
        // row yields zero records and ends here as well.
        Quelldaten? quelldaten = LeseQuelldaten(pivot, workbook);
        if (quelldaten is null || quelldaten.Feldnamen.Count == 0 || quelldaten.Zeilen.Count == 0)
        {
            return null;
        }
        // Holds each row field's column index within the source range, in the order of
        // pivot.RowFields. Any name that matches no header rejects the whole pivot.
        List<int> zeilenFelder = new List<int>();
        foreach (string rowField in pivot.RowFields)
        {
            int feldIndex = FeldIndex(quelldaten.Feldnamen, rowField);
            if (feldIndex < 0)
            {
                return null;
            }
            zeilenFelder.Add(feldIndex);
        }
        // Only the first data field is used. Any further entries in DataFields are ignored.
        int datenFeld = FeldIndex(quelldaten.Feldnamen, pivot.DataFields[0].FieldName);
        if (datenFeld < 0)
        {
            return null;
        }
        // Maps each row-field column to its distinct text values, kept in first-appearance order
        // with ordinal comparison. For example, Nord, Sued, Nord becomes [Nord, Sued]. These
        // positions become the shared-item indices in every part.
        Dictionary<int, List<string>> eintraege = new Dictionary<int, List<string>>();
        foreach (int feld in zeilenFelder.Distinct())
        {
            List<string> werte = new List<string>();
            foreach (IReadOnlyList<XlsxPivotWert> zeile in quelldaten.Zeilen)
            {
                string wert = ((feld < zeile.Count) ? zeile[feld].AlsText : string.Empty);
                if (!werte.Contains(wert, StringComparer.Ordinal))
                {
                    werte.Add(wert);
                }
            }
            eintraege[feld] = werte;
        }
        List<int[]> items = new List<int[]>();
        foreach (IReadOnlyList<XlsxPivotWert> zeile in quelldaten.Zeilen)
        {
            // Turns a source row into the positions of its row-field values in eintraege. With row
            // fields Region and Produkt, the rows (Nord,A), (Sued,A), (Nord,A) give [0,0], [1,0],
            // [0,0].
            int[] schluessel = zeilenFelder.Select((int feld) => eintraege[feld].IndexOf((feld < zeile.Count) ? zeile[feld].AlsText : string.Empty)).ToArray();
            // The linear duplicate check keeps each combination once, in first-appearance order
            // and unsorted. The example above yields the two items [0,0] and [1,0].
            if (!items.Any((int[] row) => row.SequenceEqual(schluessel)))
            {
                items.Add(schluessel);
            }
        }
        return new XlsxPivotTeile(BaueCacheDefinition(pivot, quelldaten, eintraege), BaueCacheRecords(quelldaten, eintraege), BaueTabellenDefinition(pivot, quelldaten, eintraege, zeilenFelder, datenFeld, items, cacheId, name));
    }


    private static Quelldaten? LeseQuelldaten(XlsxWritePivotTable pivot, XlsxWriteWorkbook workbook)
    {
        // Sheet names are compared ordinally, so a name that differs only in case is not found.
        XlsxWriteSheet? sheet = workbook.Sheets.FirstOrDefault((XlsxWriteSheet s) => string.Equals(s.Name, pivot.SourceSheet, StringComparison.Ordinal));
        if (sheet is null || !TryParseRange(pivot.SourceRange, out var r1, out var c1, out var r2, out var c2))
        {
            return null;
        }
        // Indexes the sheet's cells by position for lookups in the range. If two cells share a
        // position, the later one wins.
        Dictionary<(int Zeile, int Spalte), XlsxWriteCell> zellen = new Dictionary<(int, int), XlsxWriteCell>();
        foreach (XlsxWriteCell cell in sheet.Cells)
        {
            zellen[(cell.Row, cell.Column)] = cell;
        }
        List<string> feldnamen = new List<string>();
        for (int spalte = c1; spalte <= c2; spalte++)
        {
            // An empty or missing header becomes Spalte plus the column's 1-based position inside
            // the range. For example, with the range starting at C, an empty header in column E
            // gives Spalte3.
            feldnamen.Add(zellen.TryGetValue((r1, spalte), out var kopf) && kopf.Value.Length > 0 ? kopf.Value : $"Spalte{spalte - c1 + 1}");
        }
        List<IReadOnlyList<XlsxPivotWert>> zeilen = new List<IReadOnlyList<XlsxPivotWert>>();
        for (int zeile = r1 + 1; zeile <= r2; zeile++)
        {
            List<XlsxPivotWert> werte = new List<XlsxPivotWert>();
            for (int spalte = c1; spalte <= c2; spalte++)
            {
                // Missing cells become empty text, so every record has exactly one value per field
                // name.
                werte.Add(zellen.TryGetValue((zeile, spalte), out var zelle) ? XlsxPivotWert.Aus(zelle) : XlsxPivotWert.Text(string.Empty));
            }
            zeilen.Add(werte);
        }
        return new Quelldaten(feldnamen, zeilen);
    }


    private static string BaueCacheDefinition(XlsxWritePivotTable pivot, Quelldaten quelldaten, Dictionary<int, List<string>> eintraege)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(XmlDeklaration());
        // The record count written here must match the count in the records part, and both come
        // from quelldaten.Zeilen.
        stringBuilder.Append($"<pivotCacheDefinition xmlns=\"{SpreadsheetNs}\" xmlns:r=\"{RelationshipsNs}\" refreshOnLoad=\"1\" recordCount=\"{quelldaten.Zeilen.Count}\">");
        stringBuilder.Append($"<cacheSource type=\"worksheet\"><worksheetSource ref=\"{XlsxWriter.EscapeAttribut(pivot.SourceRange)}\" sheet=\"{XlsxWriter.EscapeAttribut(pivot.SourceSheet)}\"/></cacheSource>");
        stringBuilder.Append($"<cacheFields count=\"{quelldaten.Feldnamen.Count.ToString(CultureInfo.InvariantCulture)}\">");
        for (int i = 0; i < quelldaten.Feldnamen.Count; i++)
        {
            stringBuilder.Append($"<cacheField name=\"{XlsxWriter.EscapeAttribut(quelldaten.Feldnamen[i])}\" numFmtId=\"0\">");
            // Only row fields get enumerated shared items. Their order equals eintraege, so the <x
            // v> indices in the records point at the right <s> entry. All other fields get an
            // empty sharedItems element.
            if (eintraege.TryGetValue(i, out var werte))
            {
                stringBuilder.Append($"<sharedItems count=\"{werte.Count.ToString(CultureInfo.InvariantCulture)}\">");
                foreach (string wert in werte)
                {
                    stringBuilder.Append($"<s v=\"{XlsxWriter.EscapeAttribut(wert)}\"/>");
                }

                stringBuilder.Append("</sharedItems>");
            }
            else
            {
                stringBuilder.Append("<sharedItems/>");
            }

            stringBuilder.Append("</cacheField>");
        }

        stringBuilder.Append("</cacheFields></pivotCacheDefinition>");
        return stringBuilder.ToString();
    }


    private static string BaueCacheRecords(Quelldaten quelldaten, Dictionary<int, List<string>> eintraege)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(XmlDeklaration());
        stringBuilder.Append($"<pivotCacheRecords xmlns=\"{SpreadsheetNs}\" xmlns:r=\"{RelationshipsNs}\" count=\"{quelldaten.Zeilen.Count.ToString(CultureInfo.InvariantCulture)}\">");
        foreach (IReadOnlyList<XlsxPivotWert> zeile in quelldaten.Zeilen)
        {
            stringBuilder.Append("<r>");
            for (int i = 0; i < quelldaten.Feldnamen.Count; i++)
            {
                XlsxPivotWert xlsxPivotWert = ((i < zeile.Count) ? zeile[i] : XlsxPivotWert.Text(string.Empty));
                if (eintraege.TryGetValue(i, out var werte))
                {
                    // The value comes from the same rows that built the list, so a -1 is not
                    // expected here. Math.Max would map it to the first item anyway.
                    int index = Math.Max(0, werte.IndexOf(xlsxPivotWert.AlsText));
                    stringBuilder.Append($"<x v=\"{index.ToString(CultureInfo.InvariantCulture)}\"/>");
                }
                else if (xlsxPivotWert.Zahl.HasValue)
                {
                    double zahl = xlsxPivotWert.Zahl.Value;
                    // The round-trip format R with invariant culture keeps the full double
                    // precision and a dot as the decimal separator.
                    stringBuilder.Append("<n v=\"").Append(zahl.ToString("R", CultureInfo.InvariantCulture)).Append("\"/>");
                }
                else
                {
                    stringBuilder.Append("<s v=\"").Append(XlsxWriter.EscapeAttribut(xlsxPivotWert.AlsText)).Append("\"/>");
                }
            }

            stringBuilder.Append("</r>");
        }

        stringBuilder.Append("</pivotCacheRecords>");
        return stringBuilder.ToString();
    }


    private static string BaueTabellenDefinition(XlsxWritePivotTable pivot, Quelldaten quelldaten, Dictionary<int, List<string>> eintraege, IReadOnlyList<int> zeilenFelder, int datenFeld, IReadOnlyList<int[]> zeilen, int cacheId, string name)
    {
        // The layout has one column per row field plus one data column, and one header row plus
        // one row per distinct combination. For example, target row 3, column 2, with two row
        // fields and four items gives B3:D7.
        int spalten = zeilenFelder.Count + 1;
        int zeilenAnzahl = zeilen.Count + 1;
        string bereich = Bereich(pivot.TargetRow, pivot.TargetColumn, pivot.TargetRow + zeilenAnzahl - 1, pivot.TargetColumn + spalten - 1);
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(XmlDeklaration());
        stringBuilder.Append($"<pivotTableDefinition xmlns=\"{SpreadsheetNs}\" name=\"{XlsxWriter.EscapeAttribut(name)}\" cacheId=\"{cacheId.ToString(CultureInfo.InvariantCulture)}\" dataCaption=\"Werte\">");
        // firstDataCol is 0-based within the location, so the data column sits directly after the
        // row-field columns.
        stringBuilder.Append($"<location ref=\"{bereich}\" firstHeaderRow=\"1\" firstDataRow=\"2\" firstDataCol=\"{zeilenFelder.Count.ToString(CultureInfo.InvariantCulture)}\"/>");
        stringBuilder.Append($"<pivotFields count=\"{quelldaten.Feldnamen.Count.ToString(CultureInfo.InvariantCulture)}\">");
        for (int feld = 0; feld < quelldaten.Feldnamen.Count; feld++)
        {
            // A field that is both a row field and the data field takes this row-field form,
            // because this branch is checked first.
            if (zeilenFelder.Contains(feld))
            {
                List<string> werte = eintraege[feld];
                stringBuilder.Append($"<pivotField axis=\"axisRow\" showAll=\"0\"><items count=\"{werte.Count.ToString(CultureInfo.InvariantCulture)}\">");
                // Each item x=n refers to position n in the field's shared items, in the same
                // order as in the cache definition.
                for (int n = 0; n < werte.Count; n++)
                {
                    stringBuilder.Append($"<item x=\"{n.ToString(CultureInfo.InvariantCulture)}\"/>");
                }

                stringBuilder.Append("</items></pivotField>");
            }
            else if (feld == datenFeld)
            {
                stringBuilder.Append("<pivotField dataField=\"1\" showAll=\"0\"/>");
            }
            else
            {
                stringBuilder.Append("<pivotField showAll=\"0\"/>");
            }
        }

        stringBuilder.Append($"</pivotFields><rowFields count=\"{zeilenFelder.Count.ToString(CultureInfo.InvariantCulture)}\">");
        foreach (int item in zeilenFelder)
        {
            stringBuilder.Append($"<field x=\"{item.ToString(CultureInfo.InvariantCulture)}\"/>");
        }

        stringBuilder.Append("</rowFields>");
        stringBuilder.Append(BaueZeilenEintraege(zeilen, zeilenFelder.Count));
        stringBuilder.Append("<colItems count=\"1\"><i/></colItems>");
        XlsxPivotDataField xlsxPivotDataField = pivot.DataFields[0];
        // The match is case-sensitive. Any aggregation other than SUM or COUNT omits the subtotal
        // attribute.
        string subtotal = xlsxPivotDataField.Aggregation switch
        {
            "SUM" => " subtotal=\"sum\"",
            "COUNT" => " subtotal=\"count\"",
            _ => string.Empty,
        };
        stringBuilder.Append("<dataFields count=\"1\"><dataField name=\"" + XlsxWriter.EscapeAttribut(xlsxPivotDataField.FieldName) + $"\" fld=\"{datenFeld.ToString(CultureInfo.InvariantCulture)}\"{subtotal}/></dataFields>");
        stringBuilder.Append("</pivotTableDefinition>");
        return stringBuilder.ToString();
    }


    /// <summary>
    /// Writes one &lt;i&gt; per combination, in the order of zeilen. feldAnzahl is the number of
    /// row fields and equals each array's length.
    /// </summary>
    private static string BaueZeilenEintraege(IReadOnlyList<int[]> zeilen, int feldAnzahl)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append($"<rowItems count=\"{zeilen.Count.ToString(CultureInfo.InvariantCulture)}\">");
        int[]? vorherige = null;
        foreach (int[] zeile in zeilen)
        {
            int wiederholt = 0;
            if (vorherige is not null)
            {
                // Counts the leading fields that equal the previous item. Only adjacent items are
                // compared, because the combinations are not sorted.
                while (wiederholt < feldAnzahl && vorherige[wiederholt] == zeile[wiederholt])
                {
                    wiederholt++;
                }
            }

            // r marks how many leading values are repeated from the item above, and those are not
            // written again. For example, after [0,1] the item [0,2] becomes <i r="1"><x
            // v="2"/></i>.
            stringBuilder.Append((wiederholt > 0) ? ("<i r=\"" + wiederholt.ToString(CultureInfo.InvariantCulture) + "\">") : "<i>");
            for (int j = wiederholt; j < feldAnzahl; j++)
            {
                // Index 0 is written as a bare <x/>, with no v attribute.
                stringBuilder.Append((zeile[j] <= 0) ? "<x/>" : $"<x v=\"{zeile[j].ToString(CultureInfo.InvariantCulture)}\"/>");
            }

            stringBuilder.Append("</i>");
            vorherige = zeile;
        }

        stringBuilder.Append("</rowItems>");
        return stringBuilder.ToString();
    }


    /// <summary>
    /// Uses an ordinal, case-sensitive linear search. With duplicate headers, the first match wins,
    /// and -1 signals no match.
    /// </summary>
    private static int FeldIndex(IReadOnlyList<string> feldnamen, string name)
    {
        for (int i = 0; i < feldnamen.Count; i++)
        {
            if (string.Equals(feldnamen[i], name, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }


    private static string XmlDeklaration()
    {
        return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>";
    }


    private static string Bereich(int zeile1, int spalte1, int zeile2, int spalte2)
    {
        return SpaltenName(spalte1) + zeile1.ToString(CultureInfo.InvariantCulture) + ":" + SpaltenName(spalte2) + zeile2.ToString(CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26. For example, 28 becomes
    /// 27, giving B, then 27/26=1, which becomes 0, giving A, so the result is AB. Values below 1
    /// are clamped to column A.
    /// </summary>
    private static string SpaltenName(int spalte)
    {
        string text = string.Empty;
        int rest = Math.Max(1, spalte);
        while (rest > 0)
        {
            rest--;
            text = (char)(65 + rest % 26) + text;
            rest /= 26;
        }

        return text;
    }


    /// <summary>
    /// Zerlegt einen A1-Bereich (z. B. "A1:C10", auch mit "$") in Zeilen und Spalten; vertauschte
    /// Ecken werden normalisiert.
    /// </summary>
    public static bool TryParseRange(string range, out int r1, out int c1, out int r2, out int c2)
    {
        // The out parameters must be assigned before the early returns.
        r2 = (c2 = (r1 = (c1 = 0)));
        if (string.IsNullOrWhiteSpace(range))
        {
            return false;
        }

        // Absolute markers are dropped first. Exactly two parts are required, so a single cell
        // such as A1 is rejected.
        string[] array = range.Replace("$", string.Empty, StringComparison.Ordinal).Split(':');
        if (array.Length != 2 || !TryParseZelle(array[0], out r1, out c1) || !TryParseZelle(array[1], out r2, out c2))
        {
            return false;
        }

        // Rows and columns are normalized independently, so C10:A1 and A10:C1 both become rows 1
        // to 10 and columns 1 to 3.
        if (r2 < r1)
        {
            int tausch = r2;
            r2 = r1;
            r1 = tausch;
        }

        if (c2 < c1)
        {
            int tausch = c2;
            c2 = c1;
            c1 = tausch;
        }

        return true;
    }


    private static bool TryParseZelle(string text, out int zeile, out int spalte)
    {
        zeile = 0;
        spalte = 0;
        int i = 0;
        // Leading letters of either case form the column in bijective base 26. For example, AB
        // gives 1*26+2=28.
        while (i < text.Length && char.IsAsciiLetter(text[i]))
        {
            spalte = spalte * 26 + (char.ToUpperInvariant(text[i]) - 65 + 1);
            i++;
        }

        // The cell needs at least one letter and a row part after it, and that rest must parse as
        // an integer above zero.
        return spalte > 0 && i < text.Length && int.TryParse(text.Substring(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out zeile) && zeile > 0;
    }


    /// <summary>
    /// Field names hold one entry per column of the range. Each record, as built by LeseQuelldaten,
    /// holds one value per field in the same order.
    /// </summary>
    public sealed record Quelldaten(IReadOnlyList<string> Feldnamen, IReadOnlyList<IReadOnlyList<XlsxPivotWert>> Zeilen);
}
