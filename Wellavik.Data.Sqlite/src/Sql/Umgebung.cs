/*
 * Bundles mutable state shared during evaluation: the Datenbankverbund, an Abbruchsignal,
 * Seitenleser/Schemakatalog pairs keyed by name, an ordered name list and the Sichtdefinition
 * objects in progress.
 */
namespace Wellavik.Data.Sqlite.Sql;
using System.Collections.Generic;
using Wellavik.Data.Sqlite.Datei;
using Wellavik.Data.Sqlite.Schema;

/// <summary>Zustand einer Datenherkunft unter der Datenbanksprache.</summary>
internal sealed class Umgebung
{
    internal Datenbankverbund Verbund { get; init; } = null!;
    internal int Tiefe { get; set; }
    internal int Sichtzahl { get; set; }
    internal Abbruchsignal Abbruch { get; init; } = null!;
    internal Dictionary<string, (Seitenleser Baum, Schemakatalog Katalog)> Offen { get; init; } = new(Namen.Vergleicher);
    internal List<string> Suchfolge { get; init; } = [];
    /// <summary>
    /// Uses reference equality, so separate Sichtdefinition objects are tracked separately even if
    /// they compare equal by value.
    /// </summary>
    internal HashSet<Sichtdefinition> InArbeit { get; } = new(ReferenceEqualityComparer.Instance);
}
