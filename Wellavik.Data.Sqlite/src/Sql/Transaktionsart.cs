/*
 * Six transaction statement kinds as bytes; the zero default is Beginn.
 */
namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Art einer Transaktionsanweisung.</summary>
internal enum Transaktionsart : byte
{
    Beginn = 0,
    Commit = 1,
    Rollback = 2,
    RollbackZu = 3,
    Sicherungspunkt = 4,
    Freigabe = 5,
}
