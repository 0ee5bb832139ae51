namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Ein Teil einer Indexspalte, als Spalte, Ausdruck, Kollation und Sortierung.
/// </summary>
/// <param name="Spalte">Der Spaltenname, in doppelte Anführung gehoben wenn bereits so im Quelltext.</param>
/// <param name="DoppeltAngefuehrt">Ob der Name im Quelltext doppelt angeführt ist.</param>
/// <param name="Ausdruck">Der Ausdruck, der anstelle der Spalte getreten ist, oder der leere Text.</param>
/// <param name="Kollation">Die explizite Sortierfolge oder <c>null</c>.</param>
/// <param name="Absteigend">Ob die Spalte absteigend sortiert ist.</param>
internal sealed record Indexteil(string Spalte, bool DoppeltAngefuehrt, string Ausdruck, string? Kollation, bool Absteigend);
/// <summary>
/// Die rohe Aufzeichnung eines Index aus dem Quelltext: Tabelle, Teile und Bedingung.
/// </summary>
/// <param name="Eindeutig">Ob der Index ein UNIQUE-Index ist.</param>
/// <param name="Tabelle">Der Name der indizierten Tabelle.</param>
/// <param name="Teile">Die Teile in ihrer Reihenfolge.</param>
/// <param name="Bedingung">Die WHERE-Klausel des Index, sonst eine leere Zeichenkette.</param>
internal sealed record Indexroh(bool Eindeutig, string Tabelle, List<Indexteil> Teile, string Bedingung);
