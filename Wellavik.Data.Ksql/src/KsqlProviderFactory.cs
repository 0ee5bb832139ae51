/*
 * Provides the ADO.NET provider factory for the Ksql classes: one shared instance creates new
 * connections, commands, parameters and connection string builders.
 */
using System.Data.Common;

namespace Wellavik.Data.Ksql;

/// <summary>Die Fabrik der MelsaNo-Klassen.</summary>
public sealed class KsqlProviderFactory : DbProviderFactory
{
    /// <summary>Die eine Fabrik.</summary>
    public static readonly KsqlProviderFactory Instance = new();

    /// <summary>
    /// Private, so Instance stays the only factory object.
    /// </summary>
    private KsqlProviderFactory()
    {
    }

    /// <inheritdoc />
    public override DbConnection CreateConnection() => new KsqlConnection();

    /// <inheritdoc />
    public override DbCommand CreateCommand() => new KsqlCommand();

    /// <inheritdoc />
    public override DbParameter CreateParameter() => new KsqlParameter();

    /// <inheritdoc />
    public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new KsqlConnectionStringBuilder();
}
