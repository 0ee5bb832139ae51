using System.Globalization;
using System.Text.RegularExpressions;
using AlnoTo.Formeln;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>Ergebnis einer Formel-Auswertung über den generischen Formel-Evaluator.</summary>
public readonly record struct XlsxFormulaResult(bool Ok, double Value, string? Error)
{
    /// <summary>Formelergebnis als Text; bei Zahl/Datum/Bool/Error null.</summary>
    public string? Text { get; init; }
}

/// <summary>
/// XLSX-Formel-Evaluator — dünne Hülle über <see cref="Formel"/> mit einem
/// tabellen-gebundenen Kontext.
/// </summary>
public static class XlsxFormula
{
    /// <summary>
    /// Group 1 is a quoted sheet name, group 2 a bare one, and group 3 a cell or range address with
    /// optional $ signs.
    /// </summary>
    private static readonly Regex SheetRefRegex =
        new(@"(?:'((?:[^']|'')+)'|([A-Za-z_][A-Za-z0-9_.]*))!(\$?[A-Z]{1,3}\$?\d{1,7}(?::\$?[A-Z]{1,3}\$?\d{1,7})?)",
            RegexOptions.Compiled);
    private static readonly Regex SheetRefDetect = new(@"'[^']+'!", RegexOptions.Compiled);

    /// <summary>Auswertung gegen <c>sheet</c> ohne definierte Namen; Zellwerte kommen
    /// aus <c>sheet</c>.</summary>
    public static XlsxFormulaResult Evaluate(string formula, XlsxSheet sheet)
        => Evaluate(formula, sheet, null);

    /// <summary>Auswertung mit definierten Namen (z. B. <c>SUMME(MwSt)</c>).</summary>
    public static XlsxFormulaResult Evaluate(string formula, XlsxSheet sheet,
        IReadOnlyList<XlsxDefinedName>? definedNames)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // A null formula gives an error result, while a null sheet throws.
        if (formula is null) return new(false, 0, "Fehler: Leere Formel");
        var w = Formel.Auswerten(formula, new TabellenKontext(sheet, definedNames));
        return w.Art switch
        {
            FormelArt.Error => new(false, 0, w.Meldung),
            FormelArt.Text  => new(true, 0, null) { Text = w.Text }, // Formel-Text zurück an die Zelle
            FormelArt.Datum => new(true, Formel.ExcelSeriennummer(w.Datum), null),
            _               => new(true, w.Zahl, null),
        };
    }

    /// <summary>
    /// Auswertung über mehrere Tabellenblätter: <c>Tabelle2!C2*2</c> greift aus dem
    /// Kontext der Haupttabelle auf eine andere Tabelle zu. <c>workbook</c> bildet
    /// Tabellenname → <see cref="XlsxSheet"/>; ein unbekannter Tabellenname liefert einen
    /// Fehler statt eines stillen Nullwerts. Die <c>…!…</c>-Bezüge werden vor der
    /// Auswertung aufgelöst — der generische Lexer kennt die Blattbereichssyntax nicht.
    /// </summary>
    public static XlsxFormulaResult EvaluateAcrossSheets(string formula, XlsxSheet sheet,
        IReadOnlyDictionary<string, XlsxSheet> workbook,
        IReadOnlyList<XlsxDefinedName>? definedNames = null)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(workbook);
        if (formula is null) return new(false, 0, "Fehler: Leere Formel");

        // All leading '=' characters are removed, so the regexes run on the formula body only.
        var body = formula.TrimStart().TrimStart('=');
        if (SheetRefDetect.IsMatch(SheetRefRegex.Replace(body, string.Empty)))
            return new(false, 0, "Fehler: Blattbereichs-Syntax (Blatt!Zelle) ist nicht unterstützt");

        // Unbekannter Tabellenname → Fehler benennen statt still 0 zu liefern.
        string? unknown = null;
        // Each Sheet!Ref is replaced by a literal of the referenced cell's value, so the
        // single-sheet evaluator never sees the '!' syntax.
        var rewritten = SheetRefRegex.Replace(body, m =>
        {
            var name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            // Only the first unknown sheet name is kept. The match is left unchanged and the error
            // is returned after the whole replace.
            if (!workbook.TryGetValue(name, out var target)) { unknown ??= name; return m.Value; }
            var r = FormelBezug.Lies(m.Groups[3].Value);
            // Only the first cell (Zeile1, Spalte1) of a range is substituted. An address that
            // does not parse stays as written.
            return r is { } bez ? MakeRef(target, bez.Zeile1, bez.Spalte1) : m.Value;
        });
        if (unknown is not null)
            return new(false, 0, $"Fehler: Unbekannte Tabelle '{unknown}'");

        return Evaluate(rewritten, sheet, definedNames);
    }

    private static string MakeRef(XlsxSheet target, int row, int col)
    {
        // If several cells share these coordinates, the first one in Cells is used.
        var cell = target.Cells.FirstOrDefault(c => c.Row == row && c.Column == col);
        // Text becomes a quoted literal with inner quotes doubled, so a"b becomes "a""b". Bool
        // "true" becomes TRUE. A number must parse with the invariant culture. Anything else
        // becomes #REF!.
        return cell is null ? "#REF!" : cell.Type switch
        {
            XlsxCellType.Text => "\"" + cell.Value.Replace("\"", "\"\"") + "\"",
            XlsxCellType.Bool => cell.Value == "true" ? "TRUE" : "#REF!",
            _ => double.TryParse(cell.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    ? cell.Value : "#REF!"
        };
    }

    // === Formel-Bezüge (A1-Adressen und definierte Namen als Zellbereich) ===
    /// <summary>Alle aufgelösten Zellkoordinaten einer Formel — auch aus
    /// <c>Definierten Namen</c> wie <c>SUMME(MwSt)</c>.</summary>
    public static IReadOnlyList<(int Row, int Column)> ExtractReferencedCells(
        string? formula, IReadOnlyList<XlsxDefinedName>? definedNames)
    {
        if (formula is null) return [];
        var refs = new List<(int, int)>();
        var alle = Formel.Parse(formula).AlleBezuege(new NamenKontext(definedNames));
        foreach (var z in alle)
        {
            // Große Bereiche (z. B. ganze Spalten) als Endpunkte statt
            // jede Zelle enumerieren — hält den KDOC-Analysepfad begrenzt.
            if ((long)(z.Zeile2 - z.Zeile1 + 1) * (z.Spalte2 - z.Spalte1 + 1) > 20_000)
            { refs.Add((z.Zeile1, z.Spalte1)); refs.Add((z.Zeile2, z.Spalte2)); continue; }
            for (var r = z.Zeile1; r <= z.Zeile2; r++)
                for (var c = z.Spalte1; c <= z.Spalte2; c++)
                    refs.Add((r, c));
        }
        return refs;
    }

    /// <summary>Kontext, der nur definierte Namen kennt (für die Referenzsuche).</summary>
    private class NamenKontext : IFormelKontext
    {
        private readonly IReadOnlyList<XlsxDefinedName>? namen;
        public NamenKontext(IReadOnlyList<XlsxDefinedName>? namen) => this.namen = namen;

        public FormelBezug? Name(string name)
        {
            if (namen is null) return null;
            // Names match without regard to case, and the first match wins.
            foreach (var n in namen)
                if (string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    // Tabellenname davor wird ignoriert
                    var bez = n.Reference;
                    var bang = bez.IndexOf('!');
                    // "Tabelle1!$B$2" becomes "$B$2", cut at the first '!'.
                    return FormelBezug.Lies(bang >= 0 ? bez[(bang + 1)..] : bez);
                }
            return null;
        }
    }

    /// <summary>Tabellen-gebundener Kontext: Zellwerte aus der Tabelle
    /// (Zahl/Bool/Text) bzw. Definierte Namen.</summary>
    private sealed class TabellenKontext : NamenKontext, IFormelKontext
    {
        private readonly Dictionary<(int, int), FormelWert> zellen = new();

        public TabellenKontext(XlsxSheet sheet, IReadOnlyList<XlsxDefinedName>? namen) : base(namen)
        {
            foreach (var c in sheet.Cells)
            {
                switch (c.Type)
                {
                    case XlsxCellType.Number:
                        // A Number cell whose text does not parse invariantly is left out and
                        // reads as Leer.
                        if (double.TryParse(c.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) zellen[(c.Row, c.Column)] = d;
                        break;
                    case XlsxCellType.Bool:
                        // Any bool text other than "true" counts as 0.
                        zellen[(c.Row, c.Column)] = c.Value == "true" ? 1 : 0;
                        break;
                    case XlsxCellType.Text:
                        zellen[(c.Row, c.Column)] = c.Value; // Roh-Text für TEXT()/Vergleiche
                        break;
                }
            }
        }

        public FormelWert Zelle(int zeile, int spalte)
            => zellen.TryGetValue((zeile, spalte), out var w) ? w : FormelWert.Leer;
    }
}
