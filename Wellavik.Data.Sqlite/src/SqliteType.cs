/*
 * Four public value types numbered 1 to 4; no member has value 0.
 */
namespace Wellavik.Data.Sqlite;

public enum SqliteType
{
    Integer = 1,
    Real = 2,
    Text = 3,
    Blob = 4,
}
