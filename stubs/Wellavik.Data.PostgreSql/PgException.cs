// Steht für die Ausnahme des Treibers Wellavik.Data.PostgreSql: ein vom Server gemeldeter Fehler.
using System.Data.Common;

namespace Wellavik.Data.PostgreSql;

/// <summary>Ein Fehler, den der PostgreSQL-Server meldet.</summary>
public sealed class PgException : DbException
{
    public PgException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
