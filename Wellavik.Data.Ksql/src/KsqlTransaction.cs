using System.Data;
using System.Data.Common;
using Wellavik.Data.Tds;

namespace Wellavik.Data.Ksql;

/// <summary>Eine MelsaNo-Transaktion über einer TDS-Transaktion; abgeschlossen hat sie keine Verbindung mehr.</summary>
public sealed class KsqlTransaction : DbTransaction
{
    private KsqlConnection? _verbindung;

    internal KsqlTransaction(KsqlConnection verbindung, TdsTransaction innen, bool readOnly)
    {
        _verbindung = verbindung;
        Innen = innen;
        IsReadOnly = readOnly;
    }

    /// <summary>Die TDS-Transaktion, auf der die Befehle laufen.</summary>
    internal TdsTransaction Innen { get; }

    /// <summary>Ob die Transaktion nur liest (<c>SET TRANSACTION READ ONLY</c>).</summary>
    public bool IsReadOnly { get; }

    /// <summary>Die Verbindung; nach Commit oder Rollback keine.</summary>
    public new KsqlConnection? Connection => _verbindung;

    /// <inheritdoc />
    protected override DbConnection? DbConnection => _verbindung;

    /// <inheritdoc />
    public override IsolationLevel IsolationLevel => Innen.IsolationLevel;

    /// <inheritdoc />
    public override void Commit()
    {
        Innen.Commit();
        _verbindung = null;
    }

    /// <inheritdoc />
    public override void Rollback()
    {
        Innen.Rollback();
        _verbindung = null;
    }

    /// <inheritdoc />
    public override async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        await Innen.CommitAsync(cancellationToken).ConfigureAwait(false);
        _verbindung = null;
    }

    /// <inheritdoc />
    public override async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        await Innen.RollbackAsync(cancellationToken).ConfigureAwait(false);
        _verbindung = null;
    }

    /// <summary>Führt eine Anweisung in dieser Transaktion aus und gibt die Zahl der betroffenen Zeilen zurück.</summary>
    internal async Task<int> FuehreAusAsync(string sql, IEnumerable<KsqlParameter>? parameter, CancellationToken abbruch)
    {
        var verbindung = _verbindung ?? throw new InvalidOperationException("Die Transaktion ist abgeschlossen.");
        var befehl = new KsqlCommand(sql, verbindung, this);
        await using (befehl.ConfigureAwait(false))
        {
            foreach (var einer in parameter ?? [])
                befehl.Parameters.Add(einer);
            return await befehl.ExecuteNonQueryAsync(abbruch).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Innen.Dispose();
            _verbindung = null;
        }
        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        await Innen.DisposeAsync().ConfigureAwait(false);
        _verbindung = null;
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
