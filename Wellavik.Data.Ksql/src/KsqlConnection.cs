using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Wellavik.Data.Tds;
using Wellavik.Data.Tds.Protokoll;
using Wellavik.Data.Ksql.Profil;

namespace Wellavik.Data.Ksql;

/// <summary>
/// Eine von MelsaNo verstandene Verbindung; der Fabrikpunkt der Klassenfamilie (<c>KsqlCommand</c>,
/// <c>KsqlDataReader</c>, ...). Sie funktioniert wie eine <see cref="TdsConnection"/>, trägt aber den
/// MelsaNo-Standardtor in die Verbindungskette ein und übersetzt Serverfehler in MelsaNo-Fehler.
/// </summary>
public sealed class KsqlConnection : TdsConnection
{
    /// <summary>
    /// Die MelsaNo-Fassung je Sitzung; sie wird einmal je Sitzung geholt.
    /// </summary>
    private static readonly ConditionalWeakTable<TdsSitzung, string> Fassungen = [];

    /// <summary>Der Standardtor von MelsaNo.</summary>
    public const int DefaultPort = 1333;

    /// <summary>Legt eine unverbundene MelsaNo-Verbindung an.</summary>
    public KsqlConnection()
    {
    }

    /// <summary>Legt eine MelsaNo-Verbindung mit ihrer Verbindungskette an.</summary>
    public KsqlConnection(string? connectionString)
    {
        // Goes through the property so the default port is also added for strings passed to the
        // constructor.
        ConnectionString = connectionString;
    }

    /// <inheritdoc />
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        get => base.ConnectionString;
        // Every assigned string gets the default port if its data source names none. A null string
        // is stored as empty.
        set => base.ConnectionString = MitKsqlPort(value);
    }

    /// <summary>Die MelsaNo-Fassung, falls der Server sie nennt — sonst die Version der zugrunde liegenden Verbindung.</summary>
    public override string ServerVersion
    {
        // Falls back to the base version while the connection is closed, or when no version was
        // stored for this session, as for servers that do not report as MelsaNo.
        get => State == ConnectionState.Open && Fassungen.TryGetValue(Sitzung, out string? text) ? text : base.ServerVersion;
    }

    /// <summary>Der Server-Programmname aus dem Login-Bestätigungsteil (z. B. <c>MelsaNo</c> oder <c>Microsoft SQL Server</c>).</summary>
    public string ServerProgramName
    {
        get
        {
            // Sitzung is only read while the connection is open.
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
            return Sitzung.ServerProgramm;
        }
    }

    /// <summary>Ob der verbundene Server ein MelsaNo-Server ist, d. h. sich mit <c>MelsaNo</c> meldet.</summary>
    public bool IsKsql => State == ConnectionState.Open && Sitzung.ServerProgramm == "MelsaNo";

    /// <inheritdoc />
    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        try
        {
            await base.OpenAsync(cancellationToken).ConfigureAwait(false);
            // The version query runs only against MelsaNo servers and only once per session.
            // The table holds sessions weakly, so an entry goes away with its session.
            if (IsKsql && !Fassungen.TryGetValue(Sitzung, out _))
            {
                // A plain TdsCommand, so the scalar is read the base way rather than through
                // Spaltenprofil.
                TdsCommand befehl = new("SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))", this);
                await using (befehl.ConfigureAwait(false))
                {
                    // Taken before the query runs, so the version is stored against the session it
                    // was fetched on.
                    TdsSitzung sitzung = Sitzung;
                    // A null or non-string result stores the base version, so the query is still
                    // not repeated. AddOrUpdate, unlike Add, does not throw if the session was
                    // entered meanwhile.
                    Fassungen.AddOrUpdate(sitzung, await befehl.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string ?? base.ServerVersion);
                }
            }
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } k)
        {
            throw k;
        }
    }

    /// <summary>Legt einen MelsaNo-Befehl auf dieser Verbindung an.</summary>
    public new KsqlCommand CreateCommand() => new(null, this);

    /// <inheritdoc />
    protected override DbCommand CreateDbCommand() => CreateCommand();

    /// <summary>Legt einen MelsaNo-Batch auf dieser Verbindung an.</summary>
    public new KsqlBatch CreateBatch() => new(this);

    /// <inheritdoc />
    protected override DbBatch CreateDbBatch() => CreateBatch();

    /// <summary>Beginnt eine MelsaNo-Transaktion.</summary>
    public new KsqlTransaction BeginTransaction()
        => BeginTransaction(IsolationLevel.Unspecified, false);

    /// <inheritdoc />
    public new KsqlTransaction BeginTransaction(IsolationLevel isolationLevel)
        => BeginTransaction(isolationLevel, false);

    /// <inheritdoc />
    public new KsqlTransaction BeginTransaction(IsolationLevel isolationLevel, bool readOnly)
    {
        // Blocks on the async path, so the read-only step and its cleanup behave exactly as they
        // do there.
        return BeginTransactionAsync(isolationLevel, readOnly, CancellationToken.None).AsTask().GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public new ValueTask<KsqlTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
        => BeginTransactionAsync(IsolationLevel.Unspecified, false, cancellationToken);

    /// <inheritdoc />
    public new ValueTask<KsqlTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
        => BeginTransactionAsync(isolationLevel, false, cancellationToken);

    /// <inheritdoc />
    public new async ValueTask<KsqlTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, bool readOnly, CancellationToken cancellationToken = default)
    {
        TdsTransaction innen;
        try
        {
            // Only starting the transaction is passed through Wandle; errors from the read-only
            // statement below are not translated here.
            innen = await base.BeginTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } k)
        {
            throw k;
        }
        // The wrapper exists before the read-only statement, which is run through it.
        KsqlTransaction transaktion = new(this, innen, readOnly);
        if (readOnly)
        {
            try
            {
                // If this fails, the caller never receives the wrapper, so the inner transaction
                // is disposed before the error is rethrown.
                await transaktion.FuehreAusAsync("SET TRANSACTION READ ONLY", null, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                await innen.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        return transaktion;
    }

    /// <inheritdoc />
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

    /// <inheritdoc />
    protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken)
        => await BeginTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public override DataTable GetSchema() => GetSchema("MetaDataCollections");

    /// <inheritdoc />
    public override DataTable GetSchema(string collectionName) => GetSchema(collectionName, []);

    /// <inheritdoc />
    public override DataTable GetSchema(string collectionName, string?[]? restrictionValues)
    {
        ArgumentNullException.ThrowIfNull(collectionName);
        try
        {
            // Collections that Normschema maps to a view are answered from it. All others go to
            // the base, and two of them are extended afterwards.
            string? sicht = Normschema.Sicht(collectionName);
            if (sicht is not null)
                return Normschema.Hole(this, sicht, restrictionValues);
            DataTable tabelle = base.GetSchema(collectionName, restrictionValues);
            // Compared in upper invariant case, so names such as "Restrictions" match regardless
            // of casing.
            return collectionName.ToUpperInvariant() switch
            {
                "METADATACOLLECTIONS" => Normschema.MitSammlungen(tabelle),
                "RESTRICTIONS" => Normschema.MitEinschraenkungen(tabelle),
                _ => tabelle,
            };
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } k)
        {
            throw k;
        }
    }

    /// <inheritdoc />
    protected override DbProviderFactory DbProviderFactory => KsqlProviderFactory.Instance;

    /// <summary>Trägt in eine Verbindungskette, deren Datenort keinen Tor nennt, den MelsaNo-Standardtor ein;
    /// sonst bleibt die Verbindungskette, wie sie ist.</summary>
    private static string MitKsqlPort(string? zeichenfolge)
    {
        // A null string becomes empty; a whitespace-only string comes back unchanged.
        if (string.IsNullOrWhiteSpace(zeichenfolge))
            return zeichenfolge ?? string.Empty;
        // Parsed only to read DataSource. If the source does not change, the original string is
        // returned, keeping its formatting and key spellings.
        TdsConnectionStringBuilder aufgeloest = new(zeichenfolge);
        string quelle = KsqlConnectionStringBuilder.WithDefaultPort(aufgeloest.DataSource, DefaultPort);
        if (quelle == aufgeloest.DataSource)
            return zeichenfolge;
        // Only now is the string rebuilt by the builder, which may format it differently.
        aufgeloest.DataSource = quelle;
        return aufgeloest.ConnectionString;
    }
}
