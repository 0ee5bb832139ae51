namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Art einer summierenden Aggregatfunktion.</summary>
internal enum Summenart : byte
{
    /// <summary>
    /// Sum is zero, so an unset Summenart reads as Sum.
    /// </summary>
    Sum = 0,
    Total = 1,
    Avg = 2,
}
