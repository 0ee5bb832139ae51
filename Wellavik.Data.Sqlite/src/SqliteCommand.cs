using System.Data;
using System.Data.Common;
using Wellavik.Data.Sqlite.Sql;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Befehl: Text, Parameter, <c>Execute</c>; währenddessen ist die Verbindung durch den Leser belegt.
/// </summary>
public sealed class SqliteCommand : DbCommand
{
    private int? _frist;
    private SqliteConnection? _verbindung;
    private Abbruchsignal? _signal;

    private string _text = string.Empty;

    /// <summary>Gebundene Parameter (leer bei einem Befehl ohne Platzhalter).</summary>
    public SqliteParameterCollection Parameters { get; } = new();

    /// <summary>Ein noch leerer Befehl ohne Verbindung.</summary>
    public SqliteCommand()
    {
    }

    /// <summary>Ein Befehl mit Text.</summary>
    public SqliteCommand(string? commandText)
    {
        CommandText = commandText;
    }

    /// <summary>Ein Befehl mit Text und Verbindung.</summary>
    public SqliteCommand(string? commandText, SqliteConnection? connection)
    {
        CommandText = commandText;
        Connection = connection;
        // Taking the connection's running transaction lets the reference check in Pruefe pass
        // without setting Transaction by hand.
        Transaction = connection?.Transaktion;
    }

    // ---- die Eigenschaften, die der vererbte Vertrag anbietet ----

    /// <inheritdoc/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string CommandText
    {
        get => _text;
        // Null is stored as the empty string, so the getter never returns null.
        set => _text = value ?? string.Empty;
    }

    /// <summary>Frist des Befehls: nicht gesetzt heisst die <see cref="SqliteConnection.DefaultTimeout">der Verbindung</see>.</summary>
    public override int CommandTimeout
    {
        // If _frist is unset, the timeout comes from the connection and is 30 without one. With
        // the connection's DefaultTimeout at 5, the getter returns 5.
        get => _frist ?? _verbindung?.DefaultTimeout ?? 30;
        set
        {
            // Only negative values are rejected; 0 is allowed and means no timeout timer.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _frist = value;
        }
    }

    /// <summary>Nur Text — <c>TableDirect</c> und gespeicherte Prozeduren gibt es nicht; das Setzen eines anderen Werts wirft.</summary>
    public override CommandType CommandType
    {
        get => CommandType.Text;
        set
        {
            if (value != CommandType.Text)
                throw new ArgumentException($"CommandType {value} wird nicht unterstützt; nur Text.", nameof(value));
        }
    }

    /// <summary>Die <see cref="SqliteConnection">Verbindung</see>.</summary>
    public new SqliteConnection? Connection
    {
        get => _verbindung;
        set => _verbindung = value;
    }

    /// <summary>Die <see cref="SqliteTransaction">Transaktion</see>, unter der der Befehl läuft; sie muss die laufende Transaktion der <see cref="SqliteConnection">Verbindung</see> sein.</summary>
    public new SqliteTransaction? Transaction { get; set; }

    /// <inheritdoc/>
    public override bool DesignTimeVisible { get; set; }

    /// <inheritdoc/>
    public override UpdateRowSource UpdatedRowSource { get; set; }

    // ---- der Kette im Innern (die vererbten Ports) ----

    /// <summary>Die gesetzte <see cref="Connection"/>.</summary>
    protected override DbConnection? DbConnection
    {
        get => _verbindung;
        // Any DbConnection that is not a SqliteConnection throws InvalidCastException here.
        set => _verbindung = (SqliteConnection?)value;
    }

    /// <summary>Die Sammlung der gebundenen Parameter.</summary>
    protected override DbParameterCollection DbParameterCollection => Parameters;

    /// <summary>Die gesetzte <see cref="SqliteTransaction"/>.</summary>
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        // Any DbTransaction that is not a SqliteTransaction throws InvalidCastException here.
        set => Transaction = (SqliteTransaction?)value;
    }

    // ---- der Erwerb bis zur Auswertung ----

    /// <summary>Löst das Abbruchsignal des laufenden Befehls aus.</summary>
    public override void Cancel() => _signal?.Brich();

    /// <summary>
    /// No-Op als Vollzug — der Treiber erwirbt nichts vorab. Als Gegenprobe wird der ganze Text einmal geteilt und übergangen, so meldet ein fehlerhafter Text schon hier seine Stelle.
    /// </summary>
    public override void Prepare()
    {
        // Prepare rejects an unusable connection with the same errors as execution.
        Pruefe();
        var parser = new Parser(_text);
        while (!parser.Ende)
            parser.NaechsteAnweisung();
    }

    /// <summary>
    /// Führt den Text aus (in Teilen) und gibt die Summe der Änderungen.
    /// </summary>
    public override int ExecuteNonQuery()
    {
        using SqliteDataReader reader = ExecuteReader();
        // Draining every result makes each statement in the text run; RecordsAffected is read only
        // afterwards, so it holds the sum over all statements.
        do { } while (reader.NextResult());
        return reader.RecordsAffected;
    }

    /// <summary>Der erste Wert des ersten Teils (der Rest verworfen).</summary>
    public override object? ExecuteScalar()
    {
        using SqliteDataReader reader = ExecuteReader();
        // An empty first result gives null, not DBNull.
        return reader.Read() ? reader.GetValue(0) : null;
    }

    /// <summary>
    /// Öffnet den <see cref="SqliteDataReader"/> mit dem Standardverhalten.
    /// </summary>
    public new SqliteDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

    /// <summary>
    /// Öffnet den Leser gemäß dem Verhalten.
    /// </summary>
    public new SqliteDataReader ExecuteReader(CommandBehavior behavior)
        => Fuehre(behavior, CancellationToken.None);

    /// <summary>Der allgemeine <see cref="DbDataReader"/>.</summary>
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

    /// <summary>Synchron ausgeführt, als fertige Aufgabe; ein schon angeforderter Abbruch wirft vor dem Beginn.</summary>
    protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        // These overloads run synchronously. An already cancelled token throws before any
        // statement starts.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<DbDataReader>(Fuehre(behavior, cancellationToken));
    }

    /// <summary>Die Summe der Änderungen aller Teile, als fertige Aufgabe.</summary>
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using SqliteDataReader reader = Fuehre(CommandBehavior.Default, cancellationToken);
        do { } while (reader.NextResult());
        return Task.FromResult(reader.RecordsAffected);
    }

    /// <summary>Der erste Wert des ersten Teils (der Rest verworfen).</summary>
    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using SqliteDataReader reader = Fuehre(CommandBehavior.Default, cancellationToken);
        return Task.FromResult(reader.Read() ? reader.GetValue(0) : null);
    }

    /// <inheritdoc/>
    protected override DbParameter CreateDbParameter() => new SqliteParameter();

    /// <summary>Ein leerer Parameter, um gebunden zu werden.</summary>
    public new SqliteParameter CreateParameter() => new();

    /// <summary>
    /// Die nutzbare Verbindung: offen, mit derselben laufenden Transaktion und ohne offenen Leser; sonst eine Ausnahme, die sagt, woran es liegt.
    /// </summary>
    private SqliteConnection Pruefe()
    {
        SqliteConnection? v = _verbindung
            ?? throw new InvalidOperationException("Der Befehl hat keine Verbindung.");
        if (v.State != ConnectionState.Open)
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        // Null on both sides passes. A command without Transaction fails while the connection has
        // one running, and a stale or foreign transaction always fails.
        if (!ReferenceEquals(v.Transaktion, Transaction))
            throw new InvalidOperationException(Transaction is null
                ? "Die Verbindung hat eine laufende Transaktion; der Befehl braucht sie in Transaction."
                : "Die Transaktion des Befehls gehört nicht zur laufenden Transaktion der Verbindung.");
        // Only the reader last stored on the connection is checked.
        if (v.Leser is { IsClosed: false })
            throw new InvalidOperationException("Auf dieser Verbindung ist noch ein Leser offen; zuerst schliessen.");
        return v;
    }

    /// <summary>
    /// Die gemeinsame Stelle von Synchron und Asynchron: die Prüfung, die Frist, der Lauf und der Leser, der an der Verbindung hinterlegt wird.
    /// </summary>
    private SqliteDataReader Fuehre(CommandBehavior verhalten, CancellationToken abbruch)
    {
        // Pruefe runs before anything is set up, so a rejected call leaves _signal and the timer
        // untouched.
        SqliteConnection verbindung = Pruefe();
        var signal = new Abbruchsignal { Token = abbruch };
        // The signal is stored before the run starts, so Cancel from another thread reaches a
        // command that is still executing.
        _signal = signal;
        Timer? frist = null;
        // A timeout of 0 starts no timer. Otherwise the signal is broken once after CommandTimeout
        // seconds; with 30, that happens 30 s after start.
        if (CommandTimeout > 0)
            frist = new Timer(static s => ((Abbruchsignal)s!).Brich(),
                signal, TimeSpan.FromSeconds(CommandTimeout), Timeout.InfiniteTimeSpan);
        try
        {
            var parser = new Parser(_text);
            var kontext = new Kontext { Abbruch = signal };
            var lauf = new Anweisungslauf(verbindung.Sitzung, parser, kontext,
                p => Parameters.Werte(p.BenannteParameter, p.HoechsterParameter));
            // On success the reader receives the timer, and this method does not dispose it.
            var leser = new SqliteDataReader(this, verbindung, lauf, verhalten, frist);
            verbindung.Leser = leser;
            leser.Beginne();
            return leser;
        }
        catch
        {
            // The timer is disposed here only when setup fails, because no reader exists to own
            // it.
            frist?.Dispose();
            throw;
        }
    }
}
