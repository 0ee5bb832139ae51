namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Eine Schemazeile der Abfrage nach <c>sqlite_schema</c>, in der Reihenfolge <c>type</c>, <c>name</c>,
/// <c>tbl_name</c>, <c>rootpage</c> und <c>sql</c>.
/// </summary>
/// <param name="Typ">Die Art des Schemaobjekts, also <c>table</c>, <c>index</c>, <c>view</c> oder
/// <c>trigger</c>.</param>
/// <param name="Name">Der Name des Schemaobjekts.</param>
/// <param name="Tabellenname">Der Name der Tabelle, auf der das Schemaobjekt liegt; bei Tabellen und
/// Sichten ist das der Objektname selbst.</param>
/// <param name="Wurzel">Die Wurzelseite in der Datei; Sichten und Trigger haben dort keinen Eintrag und
/// werden als <c>0</c> angegeben.</param>
/// <param name="Sql">Der Quelltext des Schemaobjekts, <c>sqlite_autoindex_...</c>-Objekte liegen dort
/// als <c>null</c> vor.</param>
/// <param name="Stelle">Die Ordnungsposition in <c>sqlite_schema</c>.</param>
internal sealed record Schemazeile(string Typ, string Name, string Tabellenname, long Wurzel, string? Sql, int Stelle);
