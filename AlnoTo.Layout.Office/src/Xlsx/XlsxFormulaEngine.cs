namespace AlnoTo.Layout.Office.Xlsx;

public enum XlsxRecalcStatus
{
    Ok,
    Error,
    CircularReference,
}

public readonly record struct XlsxRecalcResult(Int32 Row, Int32 Column, XlsxRecalcStatus Status, Double Value, String? Error)
{
    // Gesetzt wenn die Formel ein Textergebnis liefert (KUONENBERICHT-§8).
    // Unveraenderter Parameter-Rest plus Text - additiv.
    public String? Text { get; init; }
}

public static class XlsxFormulaEngine
{
    public static IReadOnlyList<XlsxRecalcResult> RecalculateAll(XlsxSheet sheet, IReadOnlyList<XlsxDefinedName>? definedNames = null)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var formulaCells = sheet.Cells.Where(c => c.Formula is not null).ToList();
        if (formulaCells.Count == 0) return [];

        var addrs = formulaCells.Select(c => (c.Row, c.Column)).ToHashSet();

        var deps = new Dictionary<(Int32, Int32), HashSet<(Int32, Int32)>>();
        foreach (var cell in formulaCells)
        {
            var refs = XlsxFormula.ExtractReferencedCells(cell.Formula!, definedNames);
            // Only references to other formula cells are kept, because plain values need no
            // ordering.
            deps[(cell.Row, cell.Column)] = refs.Where(addrs.Contains).ToHashSet();
        }

        var state = new Dictionary<(Int32, Int32), Int32>();
        var order = new List<(Int32, Int32)>();
        var circular = new HashSet<(Int32, Int32)>();
        var low = new Dictionary<(Int32, Int32), (Int32 Index, Int32 Low)>();
        var open = new List<(Int32, Int32)>();
        foreach (var addr in addrs)
            if (!state.TryGetValue(addr, out var st) || st == 0) Visit(addr, [], state, deps, circular, order, low, open);

        // Isoliert fehlerhafte Zellen: eine Formel, die XlsxFormula nicht auswerten kann (z. B. MAX(),
        // Division durch null), darf keine abhaengigen Zellen stillschweigend mit einem falschen 0-Wert
        // kaskadierend ersetzen - sie und alle Zellen, die von ihr abhaengen, werden stattdessen als Fehler
        // gemeldet (K4G-011 Popup). Alle vorher erfolgreichen Zellen bleiben unveraendert.
        var failed = new HashSet<(Int32, Int32)>(circular);
        var cellsByAddr = new Dictionary<(Int32, Int32), XlsxCell>();
        foreach (var c in sheet.Cells) cellsByAddr[(c.Row, c.Column)] = c;

        var results = new List<XlsxRecalcResult>(formulaCells.Count);
        foreach (var addr in order)
        {
            var (row, column) = addr;
            if (circular.Contains(addr))
            {
                results.Add(new(row, column, XlsxRecalcStatus.CircularReference, 0, "Ringbezug erkannt."));
                continue;
            }

            // Because failed starts with the ring cells, cells that only depend on a ring report
            // Error, not CircularReference.
            if (deps[addr].Any(failed.Contains))
            {
                failed.Add(addr);
                results.Add(new(row, column, XlsxRecalcStatus.Error, 0, "Haengt von einer fehlgeschlagenen Zelle ab."));
                continue;
            }

            var cell = cellsByAddr[addr];
            // Rebuilt for every cell so values written back by earlier cells in order are seen.
            var evalSheet = new XlsxSheet(sheet.Name, [.. cellsByAddr.Values], sheet.MergedRanges);
            var result = XlsxFormula.Evaluate(cell.Formula!, evalSheet, definedNames);
            // A failed cell keeps its previous value in the sheet copy. Its dependents fail
            // through the check above.
            if (!result.Ok)
            {
                failed.Add(addr);
                results.Add(new(row, column, XlsxRecalcStatus.Error, 0, result.Error));
                continue;
            }

            // KUONENBERICHT-§8: ein Textergebnis wird als xlsx-Textzelle gespeichert.
            var type = result.Text is not null ? XlsxCellType.Text : XlsxCellType.Number;
            // Written in invariant culture so the stored Number parses back the same way in later
            // evaluations.
            var value = result.Text ?? result.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            cellsByAddr[addr] = cell with { Value = value, Type = type };

            results.Add(new(row, column, XlsxRecalcStatus.Ok, result.Value, null) { Text = result.Text });
        }
        return results;
    }

    /// <summary>
    /// Depth-first visit where state 1 means on the current path and 2 means finished. A cell is
    /// appended only after its dependencies, so order evaluates them first. Visit index and lowest
    /// reachable index (Tarjan) find every cell of a ring, also one reached only over a finished cell.
    /// </summary>
    private static void Visit((Int32, Int32) node, List<(Int32, Int32)> stack, Dictionary<(Int32, Int32), Int32> state, Dictionary<(Int32, Int32), HashSet<(Int32, Int32)>> deps, HashSet<(Int32, Int32)> circular, List<(Int32, Int32)> order, Dictionary<(Int32, Int32), (Int32 Index, Int32 Low)> low, List<(Int32, Int32)> open)
    {
        state[node] = 1;
        stack.Add(node);
        low[node] = (low.Count, low.Count);
        open.Add(node);
        foreach (var dep in deps[node])
        {
            state.TryGetValue(dep, out var depState);
            if (depState == 1)
            {
                // Reaching a cell still on the path closes a ring. Every cell from it to the top
                // of the path is marked circular, including a cell that references itself.
                for (var i = stack.IndexOf(dep); i < stack.Count; i++) circular.Add(stack[i]);
                low[node] = (low[node].Index, Math.Min(low[node].Low, low[dep].Index));
            }
            else if (depState == 0)
            {
                Visit(dep, stack, state, deps, circular, order, low, open);
                low[node] = (low[node].Index, Math.Min(low[node].Low, low[dep].Low));
            }
            else if (open.Contains(dep))
            {
                low[node] = (low[node].Index, Math.Min(low[node].Low, low[dep].Index));
            }
        }
        // A node whose lowest reachable index is its own closes its group of cells that reach each
        // other; a group of more than one cell is a ring.
        if (low[node].Low == low[node].Index)
        {
            var first = open.IndexOf(node);
            if (open.Count - first > 1) circular.UnionWith(open.GetRange(first, open.Count - first));
            open.RemoveRange(first, open.Count - first);
        }
        stack.RemoveAt(stack.Count - 1);
        state[node] = 2;
        order.Add(node);
    }
}
