namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Art eines unären Operators.</summary>
internal enum Unaerart : byte
{
    /// <summary>
    /// Minus is zero, so an unset Unaerart reads as Minus.
    /// </summary>
    Minus = 0,
    Plus = 1,
    BitNicht = 2,
    Nicht = 3,
}
