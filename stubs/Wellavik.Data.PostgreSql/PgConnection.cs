// Steht für den PostgreSQL-Treiber Wellavik.Data.PostgreSql, der nicht im Baum liegt: eine dünne
// Hülle um Npgsql mit den Namen, die melsano ruft (NpgsqlConnection ist versiegelt).
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Wellavik.Data.PostgreSql;

/// <summary>Eine PostgreSQL-Verbindung.</summary>
public sealed class PgConnection : DbConnection
{
    private readonly NpgsqlConnection _innen;

    public PgConnection(string connectionString) => _innen = new NpgsqlConnection(connectionString);

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        get => _innen.ConnectionString;
        set => _innen.ConnectionString = value;
    }

    public override string Database => _innen.Database;
    public override string DataSource => _innen.DataSource;
    public override string ServerVersion => _innen.ServerVersion;
    public override ConnectionState State => _innen.State;
    public override void ChangeDatabase(string databaseName) => _innen.ChangeDatabase(databaseName);
    public override void Open() => _innen.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => _innen.OpenAsync(cancellationToken);
    public override void Close() => _innen.Close();
    protected override DbCommand CreateDbCommand() => new PgCommand(_innen.CreateCommand());
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _innen.BeginTransaction(isolationLevel);

    /// <summary>
    /// Führt <c>COPY … FROM STDIN</c> aus und schickt den Inhalt von <paramref name="datei"/> unverändert
    /// als Text in den Kopierstrom. Die Zeilenzahl zählt der Treiber im Strom mit: Zeilenenden außerhalb von
    /// Anführungen (bei <c>FORMAT csv</c>), ohne die Kopfzeile bei <c>HEADER true</c>.
    /// </summary>
    public async Task<long> KopiereHineinAsync(string kopierbefehl, Stream datei, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(kopierbefehl);
        ArgumentNullException.ThrowIfNull(datei);
        var csv = kopierbefehl.Contains("FORMAT csv", StringComparison.OrdinalIgnoreCase);
        var zaehler = new Zeilenzaehler(csv);
        try
        {
            var schreiber = await _innen.BeginTextImportAsync(kopierbefehl, abbruch).ConfigureAwait(false);
            await using (schreiber.ConfigureAwait(false))
            {
                using var leser = new StreamReader(datei, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
                var puffer = new char[32768];
                int gelesen;
                while ((gelesen = await leser.ReadAsync(puffer, abbruch).ConfigureAwait(false)) > 0)
                {
                    zaehler.Zaehle(puffer.AsSpan(0, gelesen));
                    await schreiber.WriteAsync(puffer.AsMemory(0, gelesen), abbruch).ConfigureAwait(false);
                }
            }
        }
        catch (PostgresException fehler)
        {
            throw new PgException(fehler.MessageText, fehler);
        }
        var zeilen = zaehler.Zeilen;
        return kopierbefehl.Contains("HEADER true", StringComparison.OrdinalIgnoreCase) && zeilen > 0 ? zeilen - 1 : zeilen;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _innen.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _innen.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Zählt Datensätze eines Kopierstroms; ein letzter Satz ohne Zeilenende zählt mit.</summary>
    private sealed class Zeilenzaehler(bool csv)
    {
        private long _enden;
        private bool _inAnfuehrung;
        private bool _offen;

        public long Zeilen => _enden + (_offen ? 1 : 0);

        public void Zaehle(ReadOnlySpan<char> teil)
        {
            foreach (var b in teil)
            {
                if (csv && b == '"') _inAnfuehrung = !_inAnfuehrung;
                if (b == '\n' && !_inAnfuehrung)
                {
                    _enden++;
                    _offen = false;
                }
                else if (b != '\r')
                {
                    _offen = true;
                }
            }
        }
    }
}
