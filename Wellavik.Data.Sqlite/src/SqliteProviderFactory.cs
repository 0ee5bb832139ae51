/*
 * Hands out the connection, command, parameter, connection-string builder, batch and batch-command
 * types of this provider through the DbProviderFactory interface.
 */
using System.Data.Common;

namespace Wellavik.Data.Sqlite;

/// <summary>Die Erzeugerfabrik des Treibers.</summary>
public sealed class SqliteProviderFactory : DbProviderFactory
{
    /// <summary>Die einzige Fabrik.</summary>
    public static readonly SqliteProviderFactory Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only factory.
    /// </summary>
    private SqliteProviderFactory()
    {
    }

    /// <inheritdoc/>
    public override bool CanCreateBatch => true;

    /// <inheritdoc/>
    public override DbConnection CreateConnection() => new SqliteConnection();

    /// <inheritdoc/>
    public override DbCommand CreateCommand() => new SqliteCommand();

    /// <inheritdoc/>
    public override DbParameter CreateParameter() => new SqliteParameter();

    /// <inheritdoc/>
    public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new SqliteConnectionStringBuilder();

    /// <inheritdoc/>
    public override DbBatch CreateBatch() => new SqliteBatch();

    /// <inheritdoc/>
    public override DbBatchCommand CreateBatchCommand() => new SqliteBatchCommand();
}
