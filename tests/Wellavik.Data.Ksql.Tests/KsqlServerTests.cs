/*
 * Runs the KSQL provider against two live servers whose endpoints come from the environment: one
 * that speaks the KSQL extensions and one plain TDS server. Each test opens its own connection and
 * creates a table with a fresh name, so tests never share rows. The checks cover KSQL type names
 * and values read back through the reader, a read-only transaction refusing writes, and the server
 * identity the connection exposes after opening.
 */
using System.Data;

namespace Wellavik.Data.Ksql.Tests;

/// <summary>
/// Der KSQL-Anbieter gegen den TDS-Stellvertreter aus stubs/TdsServer, den .ci/run zweimal startet: als MelsaNo-Server
/// (MELSANO_KSQL_{HOST,PORT}, Vorgabe 127.0.0.1:1333) und als SQL-Server (MELSANO_TDS_{HOST,PORT}, Vorgabe 1433).
/// </summary>
public sealed class KsqlServerTests
{
    /// <summary>
    /// Host and port come from the MELSANO_ service _HOST and _PORT variables, falling back to
    /// loopback and the given default; the port is formatted invariantly so the comma-separated
    /// Data Source parses under any culture.
    /// </summary>
    private static string Verbindungstext(string dienst, int vorgabe) =>
        $"Data Source={Environment.GetEnvironmentVariable($"MELSANO_{dienst}_HOST") ?? "127.0.0.1"},{Environment.GetEnvironmentVariable($"MELSANO_{dienst}_PORT") ?? vorgabe.ToString(System.Globalization.CultureInfo.InvariantCulture)};" +
        $"User ID={Environment.GetEnvironmentVariable("MELSANO_TEST_BENUTZER") ?? "melsano"};Password={Environment.GetEnvironmentVariable("MELSANO_TEST_KENNWORT") ?? "melsano"};" +
        "Initial Catalog=melsano;TrustServerCertificate=true";

    /// <summary>
    /// "k_" plus the first ten hex digits of a new GUID gives a name another run is unlikely to
    /// pick.
    /// </summary>
    private static string Tabelle() => "k_" + Guid.NewGuid().ToString("N")[..10];

    [Fact]
    public async Task MelsaNoServerLiefertKsqlTypen()
    {
        await using var verbindung = new KsqlConnection(Verbindungstext("KSQL", 1333));
        await verbindung.OpenAsync();
        var tabelle = Tabelle();
        await using var befehl = verbindung.CreateCommand();
        // Doubled braces in the interpolated string produce literal braces, so the JSON value is
        // {"a":1} and the array literal is {1,NULL,3}; type names with spaces are quoted as
        // identifiers.
        befehl.CommandText = $"CREATE TABLE {tabelle} (j JSON, b BOOLEAN, d DECFLOAT(34), i \"INTERVAL DAY TO SECOND\", a \"int ARRAY\", r \"ROW(x INT, y TEXT)\");" +
            $"INSERT INTO {tabelle} VALUES ('{{\"a\":1}}', 1, '-Inf', '1 02:00:00', '{{1,NULL,3}}', '(7,abc)')";
        await befehl.ExecuteNonQueryAsync();
        befehl.CommandText = $"SELECT * FROM {tabelle}";
        await using var leser = await befehl.ExecuteReaderAsync();

        Assert.True(verbindung.IsKsql);
        Assert.Equal("MelsaNo", verbindung.ServerProgramName);
        Assert.Equal("1.0.0.0", verbindung.ServerVersion);
        Assert.True(await leser.ReadAsync());
        // JSON comes back with a lower-case name while the other columns report the type text as
        // declared.
        Assert.Equal(["json", "BOOLEAN", "DECFLOAT(34)", "INTERVAL DAY TO SECOND", "int ARRAY", "ROW(x INT, y TEXT)"], Enumerable.Range(0, 6).Select(leser.GetDataTypeName));
        Assert.Equal("{\"a\":1}", leser.GetValue(0));
        Assert.Equal(true, leser.GetValue(1));
        Assert.Equal(double.NegativeInfinity, leser.GetDouble(2));
        // '1 02:00:00' is one day and two hours with no months.
        Assert.Equal(new KsqlInterval(0, new TimeSpan(1, 2, 0, 0)), leser.GetKsqlInterval(3));
        Assert.Equal([1, null, 3], leser.GetKsqlArray(4).ToArray<int?>());
        Assert.Equal(7, leser.GetKsqlRow(5)[0]);
    }

    [Fact]
    public async Task NurLesendeTransaktionWeistSchreibenAb()
    {
        await using var verbindung = new KsqlConnection(Verbindungstext("KSQL", 1333));
        await verbindung.OpenAsync();
        var tabelle = Tabelle();
        await using var befehl = verbindung.CreateCommand();
        befehl.CommandText = $"CREATE TABLE {tabelle} (n int)";
        await befehl.ExecuteNonQueryAsync();

        await using (var transaktion = await verbindung.BeginTransactionAsync(IsolationLevel.Unspecified, readOnly: true))
        {
            befehl.Transaction = transaktion;
            befehl.CommandText = $"INSERT INTO {tabelle} VALUES (1)";
            // The write inside the read-only transaction fails with server error 3906.
            var fehler = await Assert.ThrowsAsync<KsqlException>(() => befehl.ExecuteNonQueryAsync());
            Assert.Equal(3906, fehler.Number);
            await transaktion.RollbackAsync();
        }
        // Detaching the command lets the next insert run outside the finished transaction; one
        // affected row shows the connection still works after the rollback.
        befehl.Transaction = null;
        befehl.CommandText = $"INSERT INTO {tabelle} VALUES (2)";

        Assert.Equal(1, await befehl.ExecuteNonQueryAsync());
    }

    [Fact]
    public async Task TdsServerIstKeinMelsaNo()
    {
        await using var verbindung = new KsqlConnection(Verbindungstext("TDS", 1433));
        await verbindung.OpenAsync();

        // Against a plain TDS server the same class opens normally but reports no KSQL support and
        // that server's own program name.
        Assert.False(verbindung.IsKsql);
        Assert.Equal("Microsoft SQL Server", verbindung.ServerProgramName);
        Assert.StartsWith("16.", verbindung.ServerVersion, StringComparison.Ordinal);
    }
}
