namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Art eines Joins.</summary>
internal enum Verknuepfungsart : byte
{
    /// <summary>
    /// Innen is zero, so an unset join kind reads as an inner join.
    /// </summary>
    Innen = 0,
    Links = 1,
}
