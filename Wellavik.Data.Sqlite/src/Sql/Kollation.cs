/*
 * Three built-in collations as bytes; Binary is 0, so it is the enum default.
 */
namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die eingebauten Kollationen.</summary>
internal enum Kollation : byte
{
    Binary = 0,
    Nocase = 1,
    Rtrim = 2,
}
