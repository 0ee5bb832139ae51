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
    private Mitschnitt? _mitschnitt;
    private string _text = string.Empty;

    public TdsConnection()
    {
    }

    public TdsConnection(string? connectionString) => ConnectionString = connectionString;

    /// <summary>Die Verbindung von SqlClient, auf der alles läuft.</summary>
    internal SqlConnection Innen => _innen;

    /// <summary>Was der Vermittler von den Antworten des Servers mitliest.</summary>
    internal Mitschnitt? Mitschnitt => _mitschnitt;

    /// <summary>Die Sitzung der offenen Verbindung; eine neue je Öffnen.</summary>
    protected internal TdsSitzung Sitzung => _sitzung ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        // SqlClient bekommt beim Öffnen den Text zum Vermittler; hier steht der des Aufrufers.
        get => _text;
        set
        {
            _text = value ?? string.Empty;
            _innen.ConnectionString = _text;
        }
    }

    public override string Database => _innen.Database;
    public override string DataSource => new SqlConnectionStringBuilder(_text).DataSource;
    public override string ServerVersion => _innen.ServerVersion;
    public override ConnectionState State => _innen.State;

    public override void ChangeDatabase(string databaseName) => _innen.ChangeDatabase(databaseName);

    public override void Open() => OpenAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        _mitschnitt?.Dispose();
        _mitschnitt = await Mitschnitt.StarteAsync(_text, cancellationToken).ConfigureAwait(false);
        try
        {
            _innen.ConnectionString = _mitschnitt?.Innen ?? _text;
            await _innen.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException fehler)
        {
            var grund = _mitschnitt?.Fehler;
            _mitschnitt?.Dispose();
            _mitschnitt = null;
            _innen.ConnectionString = _text;
            throw new TdsException(fehler, grund);
        }
        // SqlClient nennt den Programmnamen aus LOGINACK nicht; der Vermittler hat ihn mitgelesen.
        _sitzung = new TdsSitzung(_mitschnitt?.ServerProgramm ?? string.Empty);
    }

    public override void Close()
    {
        _sitzung = null;
        _innen.Close();
        _mitschnitt?.Dispose();
        _mitschnitt = null;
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
            _mitschnitt?.Dispose();
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        _sitzung = null;
        await _innen.DisposeAsync().ConfigureAwait(false);
        _mitschnitt?.Dispose();
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
