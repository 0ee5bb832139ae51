using System.Data;
using System.Data.Common;
using Wellavik.Data.Sqlite.Datei;
using Wellavik.Data.Sqlite.Schema;
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Verbindung — nur lesend; ein Leser kommt vom <see cref="SqliteCommand">Befehl</see>, nicht von der Verbindung.
/// </summary>
public sealed class SqliteConnection : DbConnection
{
    private ConnectionState _zustand;
    private string? _vollerPfad;
    private Sitzung? _sitzung;

    private SqliteConnectionStringBuilder _einstellungen = new();
    private string _zeichenfolge = string.Empty;

    /// <summary>
    /// Standardfrist für Befehle ohne eigene Frist (<see cref="DbCommand.CommandTimeout"/>).
    /// </summary>
    public int DefaultTimeout { get; set; } = 30;

    /// <summary>
    /// Eine noch leere Verbindung ohne Datei.
    /// </summary>
    public SqliteConnection()
    {
    }

    /// <summary>
    /// Eine Verbindung mit Anschlusskette.
    /// </summary>
    public SqliteConnection(string? connectionString)
    {
        ConnectionString = connectionString;
    }

    /// <inheritdoc/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        // While open, the getter returns the stored string passed through OhneKennwort; while
        // closed, it returns the string unchanged.
        get => _zustand == ConnectionState.Open
            ? SqliteConnectionStringBuilder.OhneKennwort(_zeichenfolge)
            : _zeichenfolge;
        set
        {
            if (_zustand != ConnectionState.Closed)
                throw new InvalidOperationException(
                    "Die Zeichenfolge lässt sich nur bei geschlossener Verbindung ändern.");
            // The builder parses first, so an invalid string throws before either field changes
            // and the old settings stay intact.
            var neu = new SqliteConnectionStringBuilder(value ?? string.Empty);
            _einstellungen = neu;
            _zeichenfolge = value ?? string.Empty;
        }
    }

    /// <summary>Immer „main“ — der Treiber hängt nichts an.</summary>
    public override string Database => "main";

    /// <summary>Der volle Pfad der Datei (nach dem Öffnen).</summary>
    public override string DataSource => _vollerPfad ?? _einstellungen.DataSource;

    /// <summary>Fest angegebene Versionskennung.</summary>
    public override string ServerVersion => "3.50.4";

    /// <summary>Geschlossen oder Offen.</summary>
    public override ConnectionState State => _zustand;

    /// <summary>
    /// Die laufende Transaktion der Verbindung (oder keine).
    /// </summary>
    internal SqliteTransaction? Transaktion { get; set; }

    internal Sitzung Sitzung => _sitzung ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    /// <summary>
    /// Der Dateikopf des Schemas.
    /// </summary>
    internal Dateikopf Dateikopf(string schema = "main")
        => Sitzung.Verbund.Lies<Dateikopf>(schema, (seiten, _) => seiten.Kopf);

    /// <summary>
    /// Der WAL-Rahmen der Datei des Schemas.
    /// </summary>
    internal int WalRahmen(string schema = "main")
        => Sitzung.Verbund.Lies<int>(schema, (seiten, _) => seiten.WalRahmen);

    /// <summary>
    /// Der zuletzt auf dieser Verbindung geöffnete Leser.
    /// </summary>
    internal SqliteDataReader? Leser { get; set; }

    /// <summary>Ja — der Stapel erfüllt den Vertrag ohne Ersatz.</summary>
    public override bool CanCreateBatch => true;

    /// <summary>
    /// Die Erzeugerfabrik der Verbindung.
    /// </summary>
    protected override DbProviderFactory DbProviderFactory => SqliteProviderFactory.Instance;

    /// <summary>Leert den Pool der Datei dieser Verbindung.</summary>
    public static void ClearPool(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        string? pfad = Pfad(connection._einstellungen);
        if (pfad is not null)
            Dateipool.Leere(pfad);
    }

    /// <summary>Leert die Pools aller Ketten.</summary>
    public static void ClearAllPools() => Dateipool.LeereAlle();

    /// <inheritdoc/>
    public override void Open()
    {
        if (_zustand == ConnectionState.Open)
            throw new InvalidOperationException("Die Verbindung ist schon geöffnet.");
        SqliteConnectionStringBuilder e = _einstellungen;
        // Mode, Cache and Password are checked before the path, so rejected settings never touch
        // the file system.
        if (e.Mode != SqliteOpenMode.ReadOnly)
            throw new SqliteException(
                $"Wellavik.Data.Sqlite liest nur (Stufe 1); Mode={e.Mode} wird nicht geöffnet, nur Mode=ReadOnly.",
                Sqlitecode.Readonly);
        if (e.Cache == SqliteCacheMode.Shared)
            throw new SqliteException(
                "Cache=Shared wird nicht unterstützt.",
                Sqlitecode.Cantopen);
        if (e.Password.Length > 0)
            throw new SqliteException(
                "Verschlüsselte Dateien werden nicht unterstützt (Password ist gesetzt).",
                Sqlitecode.Cantopen);

        string pfad = PruefePfad(e.DataSource);
        // A DefaultTimeout of 0 becomes a fixed large number of seconds rather than a zero
        // timeout.
        TimeSpan frist = TimeSpan.FromSeconds(e.DefaultTimeout == 0 ? 2147483 : e.DefaultTimeout);
        Schema.Datenbankverbund verbund;
        if (e.Pooling)
        {
            verbund = Dateipool.Leihe(pfad, frist);
        }
        else
        {
            verbund = Schema.Datenbankverbund.Oeffne(Dateizugang.Oeffne(pfad, frist));
        }
        // Frist is set after either branch, so a borrowed pooled instance also carries this
        // connection's timeout.
        verbund.Frist = frist;
        _sitzung = new Sitzung(verbund);
        _vollerPfad = pfad;
        // On every Open, DefaultTimeout is overwritten from the connection string, so a value set
        // before Open does not survive.
        DefaultTimeout = e.DefaultTimeout;
        // The state switches last, so State stays Closed if any step above throws.
        Wechsle(ConnectionState.Open);
    }

    /// <inheritdoc/>
    public override void Close()
    {
        // Closing twice is a no-op.
        if (_zustand == ConnectionState.Closed)
            return;
        // The order matters: the reader closes first, then the transaction ends, and only then is
        // the session disposed.
        Leser?.Close();
        Leser = null;
        Transaktion?.Abschliessen();
        Transaktion = null;
        _sitzung?.Dispose();
        _sitzung = null;
        _vollerPfad = null;
        Wechsle(ConnectionState.Closed);
    }

    /// <summary>
    /// Nicht unterstützt — SQLite kennt keinen Wechsel der Datenbank; <c>ATTACH</c> wäre über <see cref="SqliteCommand"/> zu senden.
    /// </summary>
    public override void ChangeDatabase(string databaseName)
        => throw new NotSupportedException("SQLite kennt keinen Wechsel der Datenbank; ATTACH verwenden.");

    /// <summary>
    /// Ein neuer Befehl (die Transaktion der Verbindung zugeschlagen).
    /// </summary>
    public new SqliteCommand CreateCommand() => new() { Connection = this, Transaction = Transaktion };

    /// <summary>
    /// Ein neuer Stapel (mit Verbindung und der laufenden Transaktion).
    /// </summary>
    public new SqliteBatch CreateBatch() => new() { Connection = this, Transaction = Transaktion };

    /// <summary>
    /// Beginnt eine Transaktion mit <see cref="IsolationLevel.Unspecified"/>.
    /// </summary>
    public new SqliteTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);

    /// <summary>
    /// Beginnt eine Transaktion mit ihrer Isolationsstufe — erlaubt sind <see cref="IsolationLevel.Serializable"/> (was <see cref="IsolationLevel.Unspecified"/> auch ist) und <see cref="IsolationLevel.ReadUncommitted"/>; andere Stufen werfen.
    /// </summary>
    public new SqliteTransaction BeginTransaction(IsolationLevel isolationLevel)
    {
        if (isolationLevel is not (IsolationLevel.Unspecified or IsolationLevel.ReadUncommitted or IsolationLevel.Serializable))
            throw new ArgumentException(
                $"Die Isolationsstufe {isolationLevel} wird nicht unterstützt; erlaubt sind Serializable und ReadUncommitted.",
                nameof(isolationLevel));
        if (Transaktion is not null)
            throw new InvalidOperationException("SqliteConnection unterstützt keine verschachtelten Transaktionen.");
        // Sitzung throws on a closed connection, and the nested check above runs before the
        // session begins anything.
        Sitzung.Beginne(default);
        // Unspecified is stored as Serializable, so IsolationLevel never reports Unspecified.
        Transaktion = new SqliteTransaction(this, isolationLevel == IsolationLevel.Unspecified
            ? IsolationLevel.Serializable : isolationLevel);
        return Transaktion;
    }

    /// <summary>Der Schemakatalog: die Übersicht der Sammlungen.</summary>
    public override DataTable GetSchema() => Sqliteschema.Hole(this, "MetaDataCollections", null);

    /// <summary>Der Schemakatalog nach Name.</summary>
    public override DataTable GetSchema(string collectionName) => Sqliteschema.Hole(this, collectionName, null);

    /// <summary>Der Schemakatalog nach Name und Beschränkungen.</summary>
    public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        => Sqliteschema.Hole(this, collectionName, restrictionValues);

    /// <inheritdoc/>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        => BeginTransaction(isolationLevel);

    /// <inheritdoc/>
    protected override DbCommand CreateDbCommand() => CreateCommand();

    /// <inheritdoc/>
    protected override DbBatch CreateDbBatch() => CreateBatch();

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // Close runs only on explicit disposal, not from a finalizer.
        if (disposing)
            Close();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Prüft die Angabe der Data Source und gibt den vollen Pfad einer vorhandenen, gewöhnlichen Datei.
    /// </summary>
    internal static string PruefePfad(string angabe)
    {
        string Nein(string grund) => "Die Datei kann nicht geöffnet werden: " + grund;
        string pfad = Vollpfad(angabe, g => new SqliteException(Nein(g), Sqlitecode.Cantopen));
        // The directory check comes before File.Exists so the message tells a directory apart from
        // a missing path.
        if (Directory.Exists(pfad))
            throw new SqliteException(Nein("„" + pfad + "“ ist ein Verzeichnis."), Sqlitecode.Cantopen);
        if (!File.Exists(pfad))
            throw new SqliteException(Nein("„" + pfad + "“ gibt es nicht (der Treiber legt keine Dateien an)."), Sqlitecode.Cantopen);
        // On non-Windows systems, the attribute check is extended by IstGewoehnlich.
        if ((File.GetAttributes(pfad) & (FileAttributes.Directory | FileAttributes.Device)) != 0
            || (!OperatingSystem.IsWindows() && !IstGewoehnlich(pfad)))
            throw new SqliteException(Nein("„" + pfad + "“ ist keine gewöhnliche Datei (Gerät, FIFO oder Socket)."), Sqlitecode.Cantopen);
        return pfad;
    }

    /// <summary>
    /// Der volle Pfad der Angabe — bewusst eng: keine Datenbank im Speicher, keine <c>file:</c>-URIs (sie tragen Parameter wie <c>mode=rwc</c>), keine UNC- und Gerätepfade (<c>\\\\server\\…</c>, <c>\\\\?\\…</c>), kein <c>\0</c> und nur absolute Pfade.
    /// </summary>
    internal static string Vollpfad(string angabe, Func<string, SqliteException> nein)
    {
        // Checks run in a fixed order: empty, :memory:, file: prefix, double-slash prefix, then
        // NUL or not fully qualified. Relative "data.db" fails the last check.
        if (string.IsNullOrWhiteSpace(angabe))
            throw nein("Data Source ist leer.");
        if (string.Equals(angabe.Trim(), ":memory:", StringComparison.OrdinalIgnoreCase))
            throw nein("eine Datenbank im Speicher (:memory:) gibt es beim nur lesenden Treiber nicht.");
        if (angabe.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            throw nein("file:-URIs werden nicht angenommen (sie können Parameter wie mode=rwc tragen); den Pfad direkt angeben.");
        if (angabe.StartsWith("\\\\", StringComparison.Ordinal) || angabe.StartsWith("//", StringComparison.Ordinal))
            throw nein("UNC- und Gerätepfade (\\\\server\\…, \\\\?\\…, \\\\.\\…) werden nicht angenommen.");
        if (angabe.Contains('\0', StringComparison.Ordinal) || !Path.IsPathFullyQualified(angabe))
            throw nein($"„{angabe}“ ist kein absoluter Pfad.");
        try
        {
            // Only normalization happens here; "/a/b/../c.db" becomes "/a/c.db". Its exceptions
            // are reported through nein as SqliteException.
            return Path.GetFullPath(angabe);
        }
        catch (Exception x) when (x is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw nein(x.Message);
        }
    }

    private static bool IstGewoehnlich(string pfad)
    {
        var info = new FileInfo(pfad);
        // A link counts as regular when its final target exists as a file. Without a link, absence
        // or the System or Device attributes reject it.
        if (!info.Exists || (info.Attributes & (FileAttributes.System | FileAttributes.Device)) != 0 || info.LinkTarget is not null)
        {
            if (info.LinkTarget is not null)
                return File.Exists(info.ResolveLinkTarget(returnFinalTarget: true)?.FullName);
            return false;
        }
        return true;
    }

    /// <summary>
    /// This normalizes DataSource with Path.GetFullPath, as the path used by Open is. It returns
    /// null for empty, relative or invalid input, making ClearPool a no-op instead of throwing.
    /// </summary>
    private static string? Pfad(SqliteConnectionStringBuilder e)
    {
        try
        {
            return e.DataSource.Length > 0 && Path.IsPathFullyQualified(e.DataSource)
                ? Path.GetFullPath(e.DataSource) : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private void Wechsle(ConnectionState neu)
    {
        ConnectionState alt = _zustand;
        // The state is assigned before the event, so StateChange handlers already see the new
        // State.
        _zustand = neu;
        OnStateChange(new StateChangeEventArgs(alt, neu));
    }
}
