/*
 * Evaluates spreadsheet formulas against one XlsxSheet and maps the formula library's result kinds
 * (error, text, date, number) onto XlsxFormulaResult. Evaluate wraps the sheet's cells in a Blatt
 * context, which also resolves defined names. EvaluateAcrossSheets first replaces single-cell
 * references to other sheets with literal values from the workbook, then evaluates the result on
 * the current sheet. ExtractReferencedCells lists the cells a formula reads and resolves defined
 * names through Namen.
 */
using System.Text.RegularExpressions;
using AlnoTo.Formeln;

namespace AlnoTo.Layout.Office.Xlsx;

public readonly record struct XlsxFormulaResult(Boolean Ok, Double Value, String? Error)
{
    // Gesetzt wenn die Formel ein Textergebnis liefert (z. B. TEXT(); KUONENBERICHT-
    // §8). Sonst null.
    public String? Text { get; init; }
}

public static class XlsxFormula
{
    /// <summary>
    /// Sheet names must be plain identifiers, so a quoted name such as 'My Sheet'!A1 matches
    /// neither pattern and is left to the library.
    /// </summary>
    private static readonly Regex CrossSheetRangePattern = new("[A-Za-z_][A-Za-z0-9_]*!\\$?[A-Za-z]{1,3}\\$?[0-9]+:\\$?[A-Za-z]{1,3}\\$?[0-9]+", RegexOptions.Compiled);
    private static readonly Regex CrossSheetCellPattern = new("(?<sheet>[A-Za-z_][A-Za-z0-9_]*)!(?<cell>\\$?[A-Za-z]{1,3}\\$?[0-9]+)", RegexOptions.Compiled);

    public static XlsxFormulaResult Evaluate(String formula, XlsxSheet sheet)
        => Evaluate(formula, sheet, null);

    public static XlsxFormulaResult Evaluate(String formula, XlsxSheet sheet, IReadOnlyList<XlsxDefinedName>? definedNames)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        if (formula is null) return new(false, 0, "Formel ist null.");
        var ergebnis = global::AlnoTo.Formeln.Formel.Auswerten(formula, new Blatt(sheet, definedNames));
        // A date becomes an Excel serial number, so callers always get a Double. Any other kind
        // falls back to the numeric value.
        return ergebnis.Art switch
        {
            FormelArt.Fehler => new(false, 0, ergebnis.Meldung),
            FormelArt.Text => new(true, 0, null) { Text = ergebnis.Text },
            FormelArt.Datum => new(true, global::AlnoTo.Formeln.Formel.ExcelSeriennummer(ergebnis.Datum), null),
            _ => new(true, ergebnis.Zahl, null),
        };
    }

    public static XlsxFormulaResult EvaluateAcrossSheets(String formula, XlsxSheet sheet,
        IReadOnlyDictionary<String, XlsxSheet> workbook, IReadOnlyList<XlsxDefinedName>? definedNames = null)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(workbook);
        if (formula is null) return new(false, 0, "Formel ist null.");
        var body = formula.TrimStart().TrimStart('=');
        // This check has to run before the rewrite. Otherwise the cell pattern would replace only
        // Blatt2!A1 and leave ":B2" behind.
        if (CrossSheetRangePattern.IsMatch(body)) return new(false, 0, "Blattuebergreifende Bereiche (z. B. Blatt2!A1:B2) werden nicht unterstuetzt - nur einzelne Zellbezuege wie Blatt2!A1.");
        String? missingSheet = null;
        var rewritten = CrossSheetCellPattern.Replace(body, m =>
        {
            var sheetName = m.Groups["sheet"].Value;
            // Only the first unknown sheet is kept. Its match stays unchanged, and the whole call
            // fails once Replace has finished. Case sensitivity of the lookup depends on the
            // comparer of the caller's dictionary.
            if (!workbook.TryGetValue(sheetName, out var other)) { missingSheet ??= sheetName; return m.Value; }
            FormelBezug? bezug;
            // A cell part that the library cannot read stays as written.
            if (!(bezug = FormelBezug.Lies(m.Groups["cell"].Value)).HasValue)
                return m.Value;
            // For a text cell holding He said "hi", this inserts "He said ""hi""", with the quotes
            // doubled to keep the string literal valid.
            return CellLiteral(other, bezug.Value.Zeile1, bezug.Value.Spalte1);
        });
        if (missingSheet is not null) return new(false, 0, "Unbekanntes Blatt: \"" + missingSheet + "\".");
        return Evaluate(rewritten, sheet, definedNames);
    }

    /// <summary>
    /// Names are matched case-insensitively and the first match wins. For Sheet1!$A$1 only "$A$1"
    /// is read, so a name that points to another sheet resolves to a cell on the sheet being
    /// evaluated.
    /// </summary>
    private class Namen(IReadOnlyList<XlsxDefinedName>? definedNames) : IFormelKontext
    {
        public FormelBezug? Name(String name)
        {
            if (definedNames is null) return null;
            foreach (var n in definedNames)
            {
                if (!String.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                var reference = n.Reference;
                var index = reference.IndexOf('!');
                return FormelBezug.Lies(index >= 0 ? reference[(index + 1)..] : reference);
            }
            return null;
        }
    }

    private sealed class Blatt : Namen, IFormelKontext
    {
        /// <summary>
        /// Numbers that fail to parse as invariant numbers, and cells of any other type, are not
        /// stored and read as Leer. A bool is 1 only for exactly "true".
        /// </summary>
        private readonly Dictionary<(Int32 Zeile, Int32 Spalte), FormelWert> _zellen = [];
        public Blatt(XlsxSheet sheet, IReadOnlyList<XlsxDefinedName>? definedNames) : base(definedNames)
        {
            foreach (var cell in sheet.Cells)
            {
                switch (cell.Type)
                {
                    case XlsxCellType.Number:
                        if (Double.TryParse(cell.Value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var number))
                            _zellen[(cell.Row, cell.Column)] = number;
                        break;
                    case XlsxCellType.Bool:
                        _zellen[(cell.Row, cell.Column)] = cell.Value == "true" ? 1d : 0d;
                        break;
                    case XlsxCellType.Text:
                        _zellen[(cell.Row, cell.Column)] = cell.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Unlike CellLiteral, a missing cell yields Leer rather than zero.
        /// </summary>
        public FormelWert Zelle(Int32 zeile, Int32 spalte)
            => _zellen.TryGetValue((zeile, spalte), out var wert) ? wert : FormelWert.Leer;
    }

    /// <summary>
    /// An empty cell or an unparsable number becomes "0". Each call scans the sheet's cells from
    /// the start.
    /// </summary>
    private static String CellLiteral(XlsxSheet sheet, Int32 row, Int32 col)
    {
        var cell = sheet.Cells.FirstOrDefault(c => c.Row == row && c.Column == col);
        if (cell is null) return "0";
        return cell.Type switch
        {
            XlsxCellType.Text => "\"" + cell.Value.Replace("\"", "\"\"") + "\"",
            XlsxCellType.Bool => cell.Value == "true" ? "1" : "0",
            _ => Double.TryParse(cell.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _) ? cell.Value : "0",
        };
    }

    public static IReadOnlyList<(Int32 Row, Int32 Column)> ExtractReferencedCells(String formula,
        IReadOnlyList<XlsxDefinedName>? definedNames)
    {
        // A null formula yields no references. Because only Namen is needed to resolve names, cell
        // values are never read here.
        if (formula is null) return [];
        var result = new List<(Int32, Int32)>();
        foreach (var bezug in global::AlnoTo.Formeln.Formel.Parse(formula).AlleBezuege(new Namen(definedNames)))
        {
            // Grosse konstante Bereiche (z. B. SUMME(A1:J5000)) werden nicht zellweise expandiert
            // - das behandelt die Engine als konservative Kante auf die Bereichsgrenzen.
            if ((Int64)(bezug.Zeile2 - bezug.Zeile1 + 1) * (bezug.Spalte2 - bezug.Spalte1 + 1) > 20_000)
            {
                // For A1:J5000, 5000 rows times 10 columns gives 50,000, which is over the limit,
                // so only (1,1) and (5000,10) are added. The Int64 cast keeps this product from
                // overflowing.
                result.Add((bezug.Zeile1, bezug.Spalte1));
                result.Add((bezug.Zeile2, bezug.Spalte2));
                continue;
            }

            // A smaller range such as A1:B2 is expanded row by row into (1,1), (1,2), (2,1),
            // (2,2). Duplicates across references are kept.
            for (var z = bezug.Zeile1; z <= bezug.Zeile2; z++)
                for (var s = bezug.Spalte1; s <= bezug.Spalte2; s++)
                    result.Add((z, s));
        }
        return result;
    }
}
