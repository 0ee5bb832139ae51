namespace Wellavik.Data.Sqlite.Sql;

using System;
using System.Collections.Generic;
using Wellavik.Data.Sqlite.Schema;

// A source in a FROM clause (upstream SrcItem): table, view or pragma function,
// together with alias, join type, USING columns and the cursor used while
// running. Its kind (Quellart) is built from Quellart.cs.
// A column of a source: name, affinity and collation.
internal sealed class Quellspalte
{
    internal required string Name { get; init; }

    internal Affinitaetsart? Affinitaet { get; init; }

    // Collation of the column.
    internal string? Kollation { get; init; }

    internal int Stelle { get; init; }

    // Hidden columns.
    internal bool Versteckt { get; init; }

    // The column origin for result metadata.
    internal Spaltenherkunft? Herkunft { get; init; }
}

// The origin of a result column: type, schema, table, column, the table
// definition and the column index.
internal sealed record Spaltenherkunft(string? Typ, string? Schema, string? Tabelle, string? Spalte, Tabellendefinition? Definition, int Cid);

internal sealed class Quelle
{
    internal Quellart Art { get; init; }

    internal required string Name { get; init; }

    internal required string Schema { get; init; }

    internal required string Objektname { get; init; }

    internal string? Alias { get; init; }

    internal Tabellendefinition? Tabelle { get; init; }

    internal Abfrage? Sicht { get; set; }

    internal string? Pragmaname { get; init; }

    internal List<Ausdruck> Argumente { get; } = [];

    // A table source with a rowid (not WITHOUT ROWID).
    internal bool HatRowid => Art == Quellart.Tabelle && !Tabelle!.OhneRowid;

    internal HashSet<string>? UsingWeg { get; set; }

    internal List<Quellspalte> Spalten { get; } = [];

    /// <summary>
    /// The first column whose name matches by Namen.Gleich wins. The result is -1 when none
    /// matches.
    /// </summary>
    internal int FindeSpalte(string name)
    {
        for (int j = 0; j < Spalten.Count; j++)
        {
            if (Namen.Gleich(Spalten[j].Name, name))
            {
                return j;
            }
        }
        return -1;
    }

    // The rowid slot.
    internal int RowidSpalte => Tabelle!.RowidAlias;

    // Join type (upstream SrcItem.fg.jointype).
    internal Verknuepfungsart Verknuepfung { get; init; }

    // Cursor in the plan.
    internal int Index { get; init; }

    // INDEXED BY name, or empty for NOT INDEXED.
    internal string? Indiziert { get; init; }

    // Position in the SQL text, for error positions of the planner.
    internal int Start { get; init; }

    // The cursor while running (Abfragelauf).
    internal Quellzeiger? Zeiger { get; set; }

    internal Dictionary<int, Ausdruck>? Berechnungen { get; set; }
}

internal abstract class Quellzeiger : IDisposable
{
    // On a null row the cursor yields NULL for every column.
    internal bool Nullzeile { get; set; }

    /// <summary>
    /// Nullzeile is checked first, so Lies is never called on a null row.
    /// </summary>
    internal Wert Wert(int spalte)
        => Nullzeile ? Wellavik.Data.Sqlite.Schema.Wert.Null : Lies(spalte);

    internal abstract void Oeffne(Kontext k);

    /// <summary>
    /// Naechster must return true before the first Wert read.
    /// </summary>
    internal abstract bool Naechster();

    protected abstract Wert Lies(int spalte);

    public virtual void Dispose()
    {
    }
}

// A cursor over an already filled list (view/table-valued function/PRAGMA).
internal sealed class Listenzeiger(Func<Kontext, List<Wert[]>> erzeuge) : Quellzeiger
{
    private readonly Func<Kontext, List<Wert[]>> _erzeuge = erzeuge;

    private List<Wert[]> _zeilen = [];

    private int _stelle;

    internal override void Oeffne(Kontext k)
    {
        // The list is rebuilt on every open, so reopening evaluates again with the new context.
        _zeilen = _erzeuge(k);
        // Starting at -1 lets the first Naechster move to row 0.
        _stelle = -1;
    }

    /// <summary>
    /// The position keeps growing on calls past the end, but the result stays false.
    /// </summary>
    internal override bool Naechster() => ++_stelle < _zeilen.Count;

    /// <summary>
    /// Reading before the first Naechster or after the end throws from the list indexer.
    /// </summary>
    protected override Wert Lies(int spalte) => _zeilen[_stelle][spalte];
}
