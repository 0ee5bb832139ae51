using System.Data;
using System.Data.Common;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Transaktion — beim nur lesenden Treiber ein fester Lesestand: alle Befehle darin sehen dieselbe
/// Fassung der Datei. <see cref="Commit"/> und <see cref="Rollback"/> geben ihn wieder frei.
/// </summary>
public sealed class SqliteTransaction : DbTransaction
{
    private SqliteConnection? _verbindung;
    private readonly IsolationLevel _stufe;

    internal SqliteTransaction(SqliteConnection verbindung, IsolationLevel stufe)
    {
        _verbindung = verbindung;
        _stufe = stufe;
    }

    /// <summary>Die Verbindung; <c>null</c>, sobald die Transaktion beendet ist.</summary>
    public new SqliteConnection? Connection => _verbindung;

    /// <inheritdoc/>
    protected override DbConnection? DbConnection => _verbindung;

    /// <inheritdoc/>
    public override IsolationLevel IsolationLevel => _stufe;

    /// <summary>Gibt den Lesestand frei (COMMIT).</summary>
    public override void Commit() => Beende(true);

    /// <summary>Gibt den Lesestand frei (ROLLBACK).</summary>
    public override void Rollback() => Beende(false);

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        if (disposing && _verbindung is not null)
            Abschliessen();
        base.Dispose(disposing);
    }

    /// <summary>Beendet die Transaktion still, etwa wenn die Verbindung schliesst.</summary>
    internal void Abschliessen()
    {
        SqliteConnection? v = _verbindung;
        _verbindung = null;
        if (v is null || !ReferenceEquals(v.Transaktion, this))
            return;
        v.Transaktion = null;
        if (v.State == ConnectionState.Open && v.Sitzung.InTransaktion)
            v.Sitzung.Beende(false);
    }

    private void Beende(bool commit)
    {
        SqliteConnection v = _verbindung
            ?? throw new InvalidOperationException("Die Transaktion ist schon beendet.");
        if (!ReferenceEquals(v.Transaktion, this))
            throw new InvalidOperationException("Die Transaktion gehört nicht zur laufenden Transaktion der Verbindung.");
        _verbindung = null;
        v.Transaktion = null;
        v.Sitzung.Beende(commit);
    }
}
