/*
 * Integer SQLite result codes for errors raised here; Datensatz, for example, passes Toobig to
 * SqliteException.
 */
namespace Wellavik.Data.Sqlite;

/// <summary>Die Fehlercodes von SQLite, die hier vorkommen.</summary>
internal static class Sqlitecode
{
    internal const int Error = 1;
    internal const int Busy = 5;
    internal const int Readonly = 8;
    internal const int Interrupt = 9;
    internal const int Ioerr = 10;
    internal const int Corrupt = 11;
    internal const int Cantopen = 14;
    internal const int Toobig = 18;
    internal const int Mismatch = 20;
    internal const int Notadb = 26;
    /// <summary>
    /// 776 is Readonly (8) plus 3 shifted left eight bits; its low byte still reads 8.
    /// </summary>
    internal const int ReadonlyRollback = 776;
}
