using System.Globalization;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Ergebnis der Neuberechnung einer Formelzelle durch <see cref="XlsxFormulaEngine"/>.
/// </summary>
public readonly record struct XlsxRecalcResult(
    int Row,
    int Column,
    XlsxRecalcStatus Status,
    double Value,
    string? Error)
{
    /// <summary>Formelergebnis als Text; bei Zahl oder Fehler null.</summary>
    public string? Text { get; init; }
}

public enum XlsxRecalcStatus
{
    /// <summary>Formel erfolgreich ausgewertet; Zelle hält den Wert.</summary>
    Ok,

    /// <summary>Referenz-Zyklus — alle Teilnehmer liefern diesen Status.</summary>
    CircularReference,

    /// <summary>Auswertung schlug fehl (z. B. unsupported token) — Zelle trägt weiter den vorherigen Wert.</summary>
    Error
}

public static class XlsxFormulaEngine
{
    /// <summary>
    /// Rechnet alle Formel-Zellen im Blatt neu und liefert die
    /// Ergebnis-Liste. Topologische Sortierung per Tiefensuche; Zyklen
    /// werden als CircularReference markiert. Die Formelzellen werden aus
    /// dem <see cref="XlsxSheet.Cells"/>-Layout abgeleitet (Formel gesetzt);
    /// nachfolgende Formeln sehen die bereits neu berechneten Werte.
    /// </summary>
    public static IReadOnlyList<XlsxRecalcResult> RecalculateAll(XlsxSheet sheet,
        IReadOnlyList<XlsxDefinedName>? definedNames = null)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var formulaCells = sheet.Cells
            .Where(c => c.Formula is not null)
            .ToList();
        // A sheet with no formula cells gives an empty list.
        if (formulaCells.Count == 0) return [];

        // 1. Abhängigkeitsgraf aufbauen (A1-Referenzen in der Formel → Zellen).
        //    Nur Formelzellen können wieder neu berechnet werden; Referenzen in
        //    das Blatt, die keine Formel sind, sind die terminalen Werte.
        var formulaSet = formulaCells.Select(c => (c.Row, c.Column)).ToHashSet();
        var deps = new Dictionary<(int, int), HashSet<(int, int)>>();
        foreach (var cell in formulaCells)
        {
            var referenced = XlsxFormula.ExtractReferencedCells(cell.Formula, definedNames);
            // Only edges to other formula cells are kept. Plain cells are fixed inputs and need no
            // ordering.
            deps[(cell.Row, cell.Column)] = referenced.Where(r => formulaSet.Contains(r)).ToHashSet();
        }

        // 2. Topologische Sortierung per Tiefensuche (Post-Order: Abhängigkeiten zuerst);
        //    Rückkanten und starke Zusammenhangskomponenten markieren die Zyklus-Teilnehmer.
        var state = new Dictionary<(int, int), int>();
        var order = new List<(int, int)>();
        var cyclics = new HashSet<(int, int)>();
        var index = new Dictionary<(int, int), int>();
        var low = new Dictionary<(int, int), int>();
        var scc = new Stack<(int, int)>();
        var onScc = new HashSet<(int, int)>();

        // State 0 means unvisited, 1 means on the current stack, and 2 means finished. Post-order
        // puts every dependency before its dependents.
        void Visit((int, int) node, List<(int, int)> stack)
        {
            state[node] = 1;
            stack.Add(node);
            var idx = index.Count;
            index[node] = idx;
            low[node] = idx;
            scc.Push(node);
            onScc.Add(node);
            foreach (var d in deps[node])
            {
                state.TryGetValue(d, out var s);
                if (s == 1)
                {
                    // A back edge to d marks every node from d to the top of the stack as part of
                    // the cycle. A self-reference marks only the node itself.
                    for (var i = stack.IndexOf(d); i < stack.Count; i++) cyclics.Add(stack[i]);
                    low[node] = Math.Min(low[node], index[d]);
                }
                else if (s == 0)
                {
                    Visit(d, stack);
                    low[node] = Math.Min(low[node], low[d]);
                }
                else if (onScc.Contains(d))
                {
                    low[node] = Math.Min(low[node], index[d]);
                }
            }
            if (low[node] == index[node])
            {
                var members = new List<(int, int)>();
                (int, int) m;
                do
                {
                    m = scc.Pop();
                    onScc.Remove(m);
                    members.Add(m);
                } while (m != node);
                if (members.Count > 1) cyclics.UnionWith(members);
            }
            stack.RemoveAt(stack.Count - 1);
            state[node] = 2;
            order.Add(node);
        }

        // HashSet enumeration sets the order among independent cells, so results follow evaluation
        // order, not sheet order.
        foreach (var node in formulaSet)
        {
            state.TryGetValue(node, out var s);
            if (s == 0) Visit(node, new List<(int, int)>());
        }

        // 3. Auswerten in topologischer Reihenfolge.
        var cyclicSet = new HashSet<(int, int)>(cyclics);
        var cells = new Dictionary<(int, int), XlsxCell>();
        foreach (var c in sheet.Cells) cells[(c.Row, c.Column)] = c;
        var results = new List<XlsxRecalcResult>(formulaCells.Count);

        foreach (var (row, column) in order)
        {
            if (cyclicSet.Contains((row, column)))
            {
                results.Add(new XlsxRecalcResult(row, column, XlsxRecalcStatus.CircularReference, 0, "Zirkelbezug"));
                continue;
            }

            // Nachbarn, die selbst eine Formel mit Fehler hatten, verhindern die Auswertung.
            if (deps[(row, column)].Any(d => cyclicSet.Contains(d)))
            {
                cyclicSet.Add((row, column));
                results.Add(new XlsxRecalcResult(row, column, XlsxRecalcStatus.Error, 0, "Referenz auf einen Zirkelbereich"));
                continue;
            }

            var cell = cells[(row, column)];
            // The snapshot is rebuilt for each cell so that it holds the values already
            // recalculated. The sheet's own Cells are not written.
            var ctx = new XlsxSheet(
                sheet.Name,
                [.. cells.Values],
                sheet.MergedRanges);
            var result = XlsxFormula.Evaluate(cell.Formula!, ctx, definedNames);

            if (!result.Ok)
            {
                // Adding the cell marks it as failed so that its dependents get an Error too.
                cyclicSet.Add((row, column));
                results.Add(new XlsxRecalcResult(row, column, XlsxRecalcStatus.Error, 0, result.Error));
                continue;
            }

            var type = result.Text is null ? XlsxCellType.Number : XlsxCellType.Text;
            // The value is stored in invariant format so that later formulas parse it back as a
            // Number cell.
            var formattedValue = result.Text ?? result.Value.ToString(CultureInfo.InvariantCulture);
            cells[(row, column)] = cell with { Value = formattedValue, Type = type };
            results.Add(new XlsxRecalcResult(row, column, XlsxRecalcStatus.Ok, result.Value, null) { Text = result.Text });
        }

        return results;
    }
}
