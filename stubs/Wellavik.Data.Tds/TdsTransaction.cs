// Steht für die Transaktion des TDS-Treibers Wellavik.Data.Tds: eine Hülle um SqlTransaction.
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Wellavik.Data.Tds;

/// <summary>Eine TDS-Transaktion.</summary>
public class TdsTransaction : DbTransaction
{
    private readonly TdsConnection _verbindung;

    internal TdsTransaction(TdsConnection verbindung, SqlTransaction innen)
    {
        _verbindung = verbindung;
        Innen = innen;
    }

    internal SqlTransaction Innen { get; }

    protected override DbConnection? DbConnection => Innen.Connection is null ? null : _verbindung;
    public override IsolationLevel IsolationLevel => Innen.IsolationLevel;
    public override void Commit() => Innen.Commit();
    public override void Rollback() => Innen.Rollback();
    public override Task CommitAsync(CancellationToken cancellationToken = default) => Innen.CommitAsync(cancellationToken);
    public override Task RollbackAsync(CancellationToken cancellationToken = default) => Innen.RollbackAsync(cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) Innen.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await Innen.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
