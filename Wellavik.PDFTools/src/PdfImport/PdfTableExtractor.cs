using AlnoTo.Pdf.Extraction;
using Wellavik.PDFTools.PdfImport;

namespace Wellavik.PDFTools.Extraction;

/// <summary>Eine Zelle einer erkannten Tabelle: Zeile und Spalte (0-basiert, Zeile 0 oben) und ihr Text.</summary>
internal sealed record ExtractedTableCell(int Row, int Column, string Text);

/// <summary>Eine aus Textlaeufen erkannte Tabelle; nur belegte Zellen stehen in <see cref="Cells"/>.</summary>
internal sealed class ExtractedTable(int rowCount, int columnCount, IReadOnlyList<ExtractedTableCell> cells)
{
    public int RowCount { get; } = rowCount;
    public int ColumnCount { get; } = columnCount;
    public IReadOnlyList<ExtractedTableCell> Cells { get; } = cells;

    /// <summary>Mindestens zwei Zeilen und zwei Spalten.</summary>
    public bool IsTable => RowCount >= 2 && ColumnCount >= 2;

    /// <summary>Der Text einer Zelle; eine leere Zelle gibt "".</summary>
    public string CellText(int row, int column)
        => Cells.FirstOrDefault(c => c.Row == row && c.Column == column)?.Text ?? string.Empty;
}

/// <summary>
/// Erkennt eine Tabelle in den Textlaeufen einer Seite: Laeufe auf einer Grundlinie (innerhalb
/// der halben Schriftgroesse) bilden eine Zeile, Zellen mit gleichem linken Rand (innerhalb der
/// halben mittleren Schriftgroesse) eine Spalte. Mit einem Linienraster geben dessen Linien die
/// Zeilen und Spalten vor.
/// </summary>
internal static class PdfTableExtractor
{
    public static ExtractedTable BuildTable(IReadOnlyList<TextRun> runs, RulingGrid? grid)
    {
        var text = runs.Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
        if (text.Count == 0)
        {
            return new ExtractedTable(0, 0, []);
        }

        double meanFont = text.Average(r => r.VisibleFontSize > 0 ? r.VisibleFontSize : 12);
        // Zeilen von oben nach unten: PDF-Y waechst nach oben.
        List<double> rows = grid is not null
            ? [.. grid.RowY.OrderByDescending(y => y)]
            : Cluster(text.Select(r => r.Y).OrderByDescending(y => y), meanFont / 2);
        // Ohne Raster beginnt eine Zelle erst hinter einer Luecke von mehr als einer Schriftgroesse;
        // naeher folgende Laeufe (Woerter eines Satzes) setzen sie fort, so bleibt Fliesstext eine Spalte.
        var cellX = new Dictionary<TextRun, double>(ReferenceEqualityComparer.Instance);
        foreach (var line in text.GroupBy(r => Nearest(rows, r.Y)))
        {
            TextRun? previous = null;
            foreach (TextRun run in line.OrderBy(r => r.X))
            {
                bool continues = previous is not null && run.X - (previous.X + previous.AdvanceWidth * previous.VisibleFontSize) <= meanFont;
                cellX[run] = continues ? cellX[previous!] : run.X;
                previous = run;
            }
        }
        List<double> columns = grid is not null
            ? [.. grid.ColumnX.OrderBy(x => x)]
            : Cluster(cellX.Values.OrderBy(x => x), meanFont / 2);

        var cells = new Dictionary<(int Row, int Column), List<TextRun>>();
        foreach (TextRun run in text)
        {
            int row = grid is not null ? Band(rows, run.Y, descending: true) : Nearest(rows, run.Y);
            int column = grid is not null ? Band(columns, run.X, descending: false) : Nearest(columns, cellX[run]);
            if (!cells.TryGetValue((row, column), out List<TextRun>? list))
            {
                cells[(row, column)] = list = [];
            }
            list.Add(run);
        }

        int rowCount = grid is not null ? Math.Max(0, rows.Count - 1) : rows.Count;
        int columnCount = grid is not null ? Math.Max(0, columns.Count - 1) : columns.Count;
        var result = cells
            .Where(c => c.Key.Row >= 0 && c.Key.Row < rowCount && c.Key.Column >= 0 && c.Key.Column < columnCount)
            .OrderBy(c => c.Key.Row).ThenBy(c => c.Key.Column)
            .Select(c => new ExtractedTableCell(c.Key.Row, c.Key.Column,
                string.Join(' ', c.Value.OrderByDescending(r => r.Y).ThenBy(r => r.X).Select(r => r.Text.Trim()))))
            .ToList();
        return new ExtractedTable(rowCount, columnCount, result);
    }

    /// <summary>Fasst sortierte Werte zusammen, deren Abstand zum ersten Wert der Gruppe hoechstens <paramref name="tolerance"/> ist.</summary>
    private static List<double> Cluster(IEnumerable<double> sorted, double tolerance)
    {
        var anchors = new List<double>();
        foreach (double value in sorted)
        {
            if (anchors.Count == 0 || Math.Abs(value - anchors[^1]) > tolerance)
            {
                anchors.Add(value);
            }
        }
        return anchors;
    }

    private static int Nearest(List<double> anchors, double value)
    {
        int best = 0;
        for (int i = 1; i < anchors.Count; i++)
        {
            if (Math.Abs(anchors[i] - value) < Math.Abs(anchors[best] - value)) best = i;
        }
        return best;
    }

    /// <summary>Das Feld zwischen zwei Rasterlinien, in dem der Wert liegt; ausserhalb -1.</summary>
    private static int Band(List<double> lines, double value, bool descending)
    {
        for (int i = 0; i + 1 < lines.Count; i++)
        {
            bool inside = descending
                ? value <= lines[i] && value >= lines[i + 1]
                : value >= lines[i] && value <= lines[i + 1];
            if (inside) return i;
        }
        return -1;
    }
}
