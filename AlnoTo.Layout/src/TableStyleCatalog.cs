using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
///     Named table/cell style definitions with inheritance.
/// </summary>
public sealed class TableStyleCatalog
{
    /// <summary>
    /// The ordinal comparer makes names case-sensitive: "Header" and "header" are separate styles.
    /// </summary>
    private readonly Dictionary<string, TableStyle> tableStyles
        = new(StringComparer.Ordinal);

    private readonly Dictionary<string, CellStyle> cellStyles
        = new(StringComparer.Ordinal);

    /// <summary>
    ///     Names of all registered table style definitions.
    /// </summary>
    public IReadOnlyCollection<string> TableStyleNames
        => tableStyles.Keys;

    /// <summary>
    ///     Names of all registered cell style definitions.
    /// </summary>
    public IReadOnlyCollection<string> CellStyleNames
        => cellStyles.Keys;

    /// <summary>
    ///     Defines or replaces a named table style definition.
    ///     The style is stored unmerged; <see cref="ResolveTableStyle" /> merges
    ///     along the <see cref="TableStyle.BasedOn" /> chain on demand.
    /// </summary>
    /// <param name="name">Style name (case-sensitive).</param>
    /// <param name="style">Table style definition.</param>
    /// <returns>This catalog (for chaining).</returns>
    public TableStyleCatalog DefineTableStyle(string name, TableStyle style)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(style);

        var previous = tableStyles.TryGetValue(name, out var existing) ? existing : null;
        // The new definition must be in the dictionary before the cycle check, so the check
        // follows its BasedOn link. If the check throws, the catch block undoes the change.
        tableStyles[name] = style;

        try
        {
            LayoutStyleChain.EnsureNoCycle(name,
                                           chainName => tableStyles.TryGetValue(chainName, out var ts) ? ts.BasedOn : null,
                                           "table style");
        }
        catch
        {
            // Rollback leaves the catalog as it was before the call. A new name is removed, and a
            // replaced name gets its earlier definition back.
            if (previous == null)
                tableStyles.Remove(name);
            else
                tableStyles[name] = previous;

            // Rethrows the original exception so callers still see the cycle error from
            // LayoutStyleChain.
            throw;
        }

        return this;
    }

    /// <summary>
    ///     Defines or replaces a named cell style definition.
    /// </summary>
    /// <param name="name">Style name (case-sensitive).</param>
    /// <param name="style">Cell style definition.</param>
    /// <returns>This catalog (for chaining).</returns>
    public TableStyleCatalog DefineCellStyle(string name, CellStyle style)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(style);

        var previous = cellStyles.TryGetValue(name, out var existing) ? existing : null;
        cellStyles[name] = style;

        try
        {
            LayoutStyleChain.EnsureNoCycle(name,
                                           chainName => cellStyles.TryGetValue(chainName, out var cs) ? cs.BasedOn : null,
                                           "cell style");
        }
        catch
        {
            // Same rollback as for table styles: the cell catalog is left unchanged when the
            // definition fails.
            if (previous == null)
                cellStyles.Remove(name);
            else
                cellStyles[name] = previous;

            throw;
        }

        return this;
    }

    /// <summary>
    ///     Gets the stored (unmerged) table style definition, or null.
    /// </summary>
    /// <param name="name">Style name.</param>
    /// <returns>Style or null.</returns>
    public TableStyle? GetTableStyle(string? name)
        => name != null && tableStyles.TryGetValue(name, out var style)
               ? style
               : null;

    /// <summary>
    ///     Gets the stored (unmerged) cell style definition, or null.
    /// </summary>
    /// <param name="name">Style name.</param>
    /// <returns>Style or null.</returns>
    public CellStyle? GetCellStyle(string? name)
        => name != null && cellStyles.TryGetValue(name, out var style)
               ? style
               : null;

    /// <summary>
    ///     Resolves a table style by merging its <see cref="TableStyle.BasedOn" />
    ///     chain: base properties first, then the named style overrides.
    /// </summary>
    /// <param name="name">Style name.</param>
    /// <returns>Merged style.</returns>
    /// <exception cref="ArgumentException">Unknown style name.</exception>
    public TableStyle ResolveTableStyle(string name)
    {
        // GetTableStyle accepts null, so a null name ends here as an ArgumentException rather than
        // an ArgumentNullException. The message lists the registered names.
        var referenced = GetTableStyle(name);

        if (referenced == null)
            throw new ArgumentException(
                LayoutStyleChain.UnknownStyleMessage("table style", name, tableStyles.Keys),
                nameof(name));

        // Merging folds from an empty style, so each later chain entry overrides earlier ones.
        // This matches the stated order only if the chain runs from the root base to the named
        // style.
        var chain = LayoutStyleChain.BuildChain(name,
                                                chainName => tableStyles.TryGetValue(chainName, out var ts) ? ts.BasedOn : null);

        var merged = new TableStyle();

        foreach (var chainName in chain)
            merged = merged.MergedWith(tableStyles[chainName]);

        return merged;
    }

    /// <summary>
    ///     Resolves a cell style by merging its <see cref="CellStyle.BasedOn" />
    ///     chain: base properties first, then the named style overrides.
    /// </summary>
    /// <param name="name">Style name.</param>
    /// <returns>Merged style.</returns>
    /// <exception cref="ArgumentException">Unknown style name.</exception>
    public CellStyle ResolveCellStyle(string name)
    {
        // A null or unknown name throws an ArgumentException whose message lists the registered
        // cell style names.
        var referenced = GetCellStyle(name);

        if (referenced == null)
            throw new ArgumentException(
                LayoutStyleChain.UnknownStyleMessage("cell style", name, cellStyles.Keys),
                nameof(name));

        var chain = LayoutStyleChain.BuildChain(name,
                                                chainName => cellStyles.TryGetValue(chainName, out var cs) ? cs.BasedOn : null);

        var merged = new CellStyle();

        foreach (var chainName in chain)
            merged = merged.MergedWith(cellStyles[chainName]);

        return merged;
    }

    /// <summary>
    ///     Applies a named (inheritance-resolved) table style onto a table.
    /// </summary>
    /// <param name="name">Style name.</param>
    /// <param name="table">Target table (must not be null).</param>
    /// <returns>The table, for chaining.</returns>
    public TableFrame ApplyTableStyle(string name, TableFrame table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Resolution runs before ApplyTo, so an unknown name throws before the table is changed.
        ResolveTableStyle(name).ApplyTo(table);
        return table;
    }

    /// <summary>
    ///     Applies a named (inheritance-resolved) cell style onto a cell.
    /// </summary>
    /// <param name="name">Style name.</param>
    /// <param name="cell">Target cell (must not be null).</param>
    /// <returns>The cell, for chaining.</returns>
    public TableCell ApplyCellStyle(string name, TableCell cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        // Resolution runs before ApplyTo, so an unknown name throws before the cell is changed.
        ResolveCellStyle(name).ApplyTo(cell);
        return cell;
    }
}
