using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Eine skalare SQL-Funktion.</summary>
internal delegate Wert Skalarfunktion(ReadOnlySpan<Wert> argumente, Kollation kollation);
