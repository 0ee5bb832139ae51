namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;

/// <summary>
/// Register benannter Zell- und Tabellenformate mit Namensableitung ueber <c>BasedOn</c>.
/// Zuweisung an eine einzelne Zelle oder an die ganze Tabelle; Kreisableitungen werden abgelehnt.
/// </summary>
public sealed class TableStyleCatalog
{
    /// <summary>Namen der registrierten Tabellenformate.</summary>
    public IReadOnlyCollection<string> TableStyleNames => _tableStyles.Keys;
    /// <summary>Namen der registrierten Zellformate.</summary>
    public IReadOnlyCollection<string> CellStyleNames => _cellStyles.Keys;

    /// <summary>Registriert ein benanntes Tabellenformat.</summary>
    public TableStyleCatalog DefineTableStyle(string name, TableStyle style)
    {
        // Names compare ordinally, so case counts. Null and empty names are rejected.
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(style);
        // Überschreibung mit kreislaufbildender Ableitung wird atomar zurückgerollt.
        var replaced = _tableStyles.TryGetValue(name, out var previous) ? previous : null;
        // Stored before the check because EnsureNoCycle reads BasedOn through the dictionary and
        // must see the new entry.
        _tableStyles[name] = style;
        try
        {
            LayoutStyleChain.EnsureNoCycle(
                name,
                n => _tableStyles.TryGetValue(n, out var s) ? s.BasedOn : null,
                "Tabellenformat");
        }
        catch
        {
            // Restores the previous state exactly: a new name is removed, and a replaced one gets
            // its old style back. The bare throw keeps the original exception.
            if (replaced == null)
            {
                _tableStyles.Remove(name);
            }
            else
            {
                _tableStyles[name] = replaced;
            }

            throw;
        }

        return this;
    }

    /// <summary>Registriert ein benanntes Zellformat.</summary>
    public TableStyleCatalog DefineCellStyle(string name, CellStyle style)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(style);
        // Kreisableitungen werden atomar zurueckgerollt.
        var replaced = _cellStyles.TryGetValue(name, out var previous) ? previous : null;
        _cellStyles[name] = style;
        try
        {
            LayoutStyleChain.EnsureNoCycle(
                name,
                n => _cellStyles.TryGetValue(n, out var s) ? s.BasedOn : null,
                "Zellformat");
        }
        catch
        {
            if (replaced == null)
            {
                _cellStyles.Remove(name);
            }
            else
            {
                _cellStyles[name] = replaced;
            }

            throw;
        }

        return this;
    }

    /// <summary>Liefert das registrierte Tabellenformat oder null bei fehlendem oder unbekanntem Namen.</summary>
    public TableStyle? GetTableStyle(string? name)
    {
        // The null check is needed because Dictionary throws on a null key.
        return name != null && _tableStyles.TryGetValue(name, out var style) ? style : null;
    }

    /// <summary>Liefert das registrierte Zellformat oder null bei fehlendem oder unbekanntem Namen.</summary>
    public CellStyle? GetCellStyle(string? name)
    {
        return name != null && _cellStyles.TryGetValue(name, out var style) ? style : null;
    }

    /// <summary>Loest die Ableitungskette auf: Basis zuerst, das ableitende Format gewinnt;
    /// unbekannte Namen werden abgelehnt.</summary>
    public TableStyle ResolveTableStyle(string? name)
    {
        // A null or unknown name fails here, with a message built from the registered names.
        if (GetTableStyle(name) == null)
        {
            throw new ArgumentException(
                LayoutStyleChain.UnknownStyleMessage("Tabellenformat", name, _tableStyles.Keys),
                nameof(name));
        }

        // name is non-null here because the lookup above succeeded.
        var chain = LayoutStyleChain.BuildChain(
            name!,
            n => _tableStyles.TryGetValue(n, out var s) ? s.BasedOn : null);
        // Starts from an empty format, so attributes that no layer sets stay unset and the
        // registered formats remain unchanged.
        var mengen = new TableStyle();
        foreach (var layer in chain)
        {
            // Each later layer overrides earlier ones, so the chain must run from base to derived.
            // A name in it that is not registered makes the indexer throw.
            mengen = mengen.MergedWith(_tableStyles[layer]);
        }

        return mengen;
    }

    /// <summary>Zellformat-Auflösung: wie ResolveTableStyle.</summary>
    public CellStyle ResolveCellStyle(string? name)
    {
        if (GetCellStyle(name) == null)
        {
            throw new ArgumentException(
                LayoutStyleChain.UnknownStyleMessage("Zellformat", name, _cellStyles.Keys),
                nameof(name));
        }

        var chain = LayoutStyleChain.BuildChain(
            name!,
            n => _cellStyles.TryGetValue(n, out var s) ? s.BasedOn : null);
        var mengen = new CellStyle();
        foreach (var layer in chain)
        {
            mengen = mengen.MergedWith(_cellStyles[layer]);
        }

        return mengen;
    }

    /// <summary>Weist der Tabelle das aufgelöste Format zu.</summary>
    public TableFrame ApplyTableStyle(string? name, TableFrame table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Resolution throws before the table is touched, so an unknown name leaves it unchanged.
        ResolveTableStyle(name).ApplyTo(table);
        return table;
    }

    /// <summary>Weist der Zelle das aufgelöste Zellenformat zu.</summary>
    public TableCell ApplyCellStyle(string? name, TableCell cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        // As with tables, an unknown name fails before the cell changes.
        ResolveCellStyle(name).ApplyTo(cell);
        return cell;
    }

    private readonly Dictionary<string, TableStyle> _tableStyles = new Dictionary<string, TableStyle>(StringComparer.Ordinal);
    private readonly Dictionary<string, CellStyle> _cellStyles = new Dictionary<string, CellStyle>(StringComparer.Ordinal);
}
