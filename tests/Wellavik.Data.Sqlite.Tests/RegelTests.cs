/*
 * Tests the rules that the engine's SELECTs rely on: type affinity, three-valued NULL logic and
 * collations. It also tests the error code and position for bad statements, read-only opening,
 * transactions and ATTACH. Each test uses the Beispiel file from Testdatei on a fresh read-only
 * connection, and Dispose removes that file's folder.
 */
namespace Wellavik.Data.Sqlite.Tests;

/// <summary>The rules the SELECTs rest on: affinity, NULL logic, collations, and the error paths.</summary>
public sealed class RegelTests : IDisposable
{
    private readonly string _pfad = Testdatei.Erzeuge();
    private readonly SqliteConnection _verbindung;

    public RegelTests() => _verbindung = Testdatei.Oeffne(_pfad);

    public void Dispose()
    {
        _verbindung.Dispose();
        Directory.Delete(Path.GetDirectoryName(_pfad)!, true);
    }

    /// <summary>
    /// Requires exactly one result row and returns its "|"-joined text.
    /// </summary>
    private string Eins(string sql) => Assert.Single(Testdatei.Zeilen(_verbindung, sql));

    [Theory]
    // A NUMERIC column holds '7' as the integer 7, so it compares equal to 7.
    [InlineData("SELECT count(*) FROM bestellung WHERE betrag = 7", "1")]
    [InlineData("SELECT typeof(betrag) FROM bestellung WHERE nr = 13", "integer")]
    // Text compared with an INTEGER column gets numeric affinity.
    [InlineData("SELECT count(*) FROM kunde WHERE id = '3'", "1")]
    // Two plain expressions apply no affinity: '3' is text and greater than any number.
    [InlineData("SELECT '3' = 3, '3' > 3", "0|1")]
    [InlineData("SELECT CAST('12abc' AS INTEGER), CAST(3.9 AS INTEGER), CAST(5 AS TEXT) || 'x'", "12|3|5x")]
    // A REAL column hands integers back as reals.
    [InlineData("SELECT typeof(punkte) FROM kunde WHERE id = 3", "real")]
    public void Affinitaet(string sql, string erwartet) => Assert.Equal(erwartet, Eins(sql));

    /// <summary>
    /// NULL IN () is 0 because the list is empty. 5 BETWEEN NULL AND 3 is 0 because 5 &lt;= 3 is
    /// false whatever the NULL side is. 5 / 2 divides integers and gives 2.
    /// </summary>
    [Theory]
    [InlineData("SELECT NULL = NULL, NULL IS NULL, NULL IS NOT 1", "NULL|1|1")]
    [InlineData("SELECT NULL AND 0, NULL AND 1, NULL OR 1, NULL OR 0, NOT NULL", "0|NULL|1|NULL|NULL")]
    [InlineData("SELECT 1 IN (2, NULL), 2 IN (2, NULL), NULL IN (), 5 BETWEEN NULL AND 3", "NULL|1|0|0")]
    [InlineData("SELECT 5 / 0, 5 % 0, 5 / 2, 5 / 2.0, NULL + 1", "NULL|NULL|2|2.5|NULL")]
    [InlineData("SELECT count(*), count(stadt), sum(CASE WHEN stadt IS NULL THEN 1 END) FROM kunde", "4|3|1")]
    public void NullLogik(string sql, string erwartet) => Assert.Equal(erwartet, Eins(sql));

    /// <summary>
    /// LIKE ignores ASCII case, while GLOB matches case-sensitively.
    /// </summary>
    [Theory]
    // name is declared COLLATE NOCASE, kuerzel COLLATE RTRIM.
    [InlineData("SELECT id FROM kunde WHERE name = 'ANNA'", "1")]
    [InlineData("SELECT id FROM kunde WHERE kuerzel = 'an'", "1")]
    [InlineData("SELECT 'a' = 'A', 'a' = 'A' COLLATE NOCASE, 'a ' = 'a' COLLATE RTRIM", "0|1|1")]
    [InlineData("SELECT count(DISTINCT upper(name)), count(DISTINCT name) FROM kunde", "4|4")]
    [InlineData("SELECT 'abc' LIKE 'A_C', 'abc' GLOB 'A*', 'abc' GLOB 'a*'", "1|0|1")]
    public void Kollationen(string sql, string erwartet) => Assert.Equal(erwartet, Eins(sql));

    [Fact]
    public void OrderByFolgtDerKollation()
    {
        // NOCASE interleaves upper and lower case; BINARY puts the capitals first.
        Assert.Equal(["Anna", "bert", "Carla", "dora"], Testdatei.Zeilen(_verbindung, "SELECT name FROM kunde ORDER BY name"));
        Assert.Equal(["Anna", "Carla", "bert", "dora"], Testdatei.Zeilen(_verbindung, "SELECT name FROM kunde ORDER BY name COLLATE BINARY"));
    }

    /// <summary>
    /// The position is the 1-based start of the offending token. For example, "SELECT * FROM " has
    /// 14 characters, so gibtsnicht starts at 15. A position of -1 means the position is not
    /// checked.
    /// </summary>
    [Theory]
    [InlineData("SELECT * FROM gibtsnicht", 1, 15)]
    [InlineData("SELECT nix FROM kunde", 1, 8)]
    [InlineData("SELECT id FROM kunde a, kunde b", 1, 8)]
    [InlineData("SELECT unbekannt(1)", 1, 8)]
    [InlineData("SELECT abs(1, 2)", 1, 8)]
    [InlineData("SELECT name FROM kunde WHERE count(*) > 1", 1, 30)]
    [InlineData("SELECT 1 ORDER BY 2", 1, 19)]
    [InlineData("DELETE FROM kunde", 8, -1)]
    [InlineData("SELECT 1 LIMIT 'x'", 20, -1)]
    public void FehlerMitCodeUndStelle(string sql, int code, int stelle)
    {
        var x = Assert.Throws<SqliteException>(() => Testdatei.Zeilen(_verbindung, sql));
        Assert.Equal(code, x.SqliteErrorCode);
        if (stelle > 0)
            Assert.Equal(stelle, x.Position);
    }

    [Fact]
    public void NurLesenderModusWirdVerlangt()
    {
        using var c = new SqliteConnection("Data Source=" + _pfad);
        // Opening without Mode=ReadOnly must fail with code 8.
        var x = Assert.Throws<SqliteException>(c.Open);
        Assert.Equal(8, x.SqliteErrorCode);
    }

    [Fact]
    public void TransaktionHaeltDenLesestand()
    {
        using var t = _verbindung.BeginTransaction();
        using (var b = _verbindung.CreateCommand())
        {
            b.CommandText = "SELECT count(*) FROM kunde";
            b.Transaction = t;
            // count(*) comes back as a long, so 4L is compared.
            Assert.Equal(4L, b.ExecuteScalar());
        }
        t.Commit();
        // A second Commit on the same transaction must throw.
        Assert.Throws<InvalidOperationException>(t.Commit);
    }

    [Fact]
    public void AngehaengteDateiWirdGelesen()
    {
        string zweite = Testdatei.Erzeuge("CREATE TABLE t(a); INSERT INTO t VALUES (7);");
        // ATTACH returns no rows. The second file lies in a folder of its own.
        Assert.Empty(Testdatei.Zeilen(_verbindung, "ATTACH '" + zweite + "' AS zwei"));
        Assert.Equal(["7"], Testdatei.Zeilen(_verbindung, "SELECT a FROM zwei.t"));
        // main comes before the attached zwei.
        Assert.Equal(["main", "zwei"], Testdatei.Zeilen(_verbindung, "SELECT name FROM pragma_database_list ORDER BY seq"));
    }
}
