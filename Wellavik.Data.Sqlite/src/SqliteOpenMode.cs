/*
 * Four public open modes; the zero default is ReadWriteCreate.
 */
namespace Wellavik.Data.Sqlite;

public enum SqliteOpenMode
{
    ReadWriteCreate = 0,
    ReadWrite = 1,
    ReadOnly = 2,
    Memory = 3,
}
