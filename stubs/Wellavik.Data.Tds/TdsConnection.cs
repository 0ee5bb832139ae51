// Steht für den TDS-Treiber Wellavik.Data.Tds, der nicht im Baum liegt: eine dünne, ableitbare
// Hülle um Microsoft.Data.SqlClient (SqlConnection ist versiegelt, Wellavik.Data.Ksql leitet ab).
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>Eine TDS-Verbindung.</summary>
public class TdsConnection : DbConnection
{
    private readonly SqlConnection _innen = new();
    private TdsSitzung? _sitzung;

    public TdsConnection()
    {
    }

    public TdsConnection(string? connectionString) => ConnectionString = connectionString;

    /// <summary>Die Verbindung von SqlClient, auf der alles läuft.</summary>
    internal SqlConnection Innen => _innen;

    /// <summary>Die Sitzung der offenen Verbindung; eine neue je Öffnen.</summary>
    protected internal TdsSitzung Sitzung => _sitzung ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        get => _innen.ConnectionString;
        set => _innen.ConnectionString = value ?? string.Empty;
    }

    public override string Database => _innen.Database;
    public override string DataSource => _innen.DataSource;
    public override string ServerVersion => _innen.ServerVersion;
    public override ConnectionState State => _innen.State;

    public override void ChangeDatabase(string databaseName) => _innen.ChangeDatabase(databaseName);

    public override void Open() => OpenAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _innen.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException fehler)
        {
            throw new TdsException(fehler);
        }
        // SqlClient nennt den Programmnamen aus LOGINACK nicht.
        _sitzung = new TdsSitzung(string.Empty);
    }

    public override void Close()
    {
        _sitzung = null;
        _innen.Close();
    }

    public override DataTable GetSchema() => _innen.GetSchema();

    public override DataTable GetSchema(string collectionName) => _innen.GetSchema(collectionName);

    public override DataTable GetSchema(string collectionName, string?[]? restrictionValues) => _innen.GetSchema(collectionName, restrictionValues ?? []);

    protected override DbCommand CreateDbCommand() => new TdsCommand(null, this);

    public override bool CanCreateBatch => true;

    protected override DbBatch CreateDbBatch() => new TdsBatch(this, null);

    public new TdsTransaction BeginTransaction(IsolationLevel isolationLevel)
        => new(this, _innen.BeginTransaction(isolationLevel));

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

    public new async ValueTask<TdsTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
        => new(this, (SqlTransaction)await _innen.BeginTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false));

    protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken)
        => await BeginTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _sitzung = null;
            _innen.Dispose();
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        _sitzung = null;
        await _innen.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
