/*
 * Checks the SQLite engine against files written by the sqlite3 shell. It covers joins,
 * aggregates, views, scalar functions, parameters, schema and plan output, and the errors for
 * missing, non-database and damaged files. Each test instance gets a fresh Beispiel file from
 * Testdatei.Erzeuge and a read-only connection from Testdatei.Oeffne. Results are compared as the
 * lists of "|"-joined row strings that Testdatei.Zeilen returns.
 */
using System.Data;

namespace Wellavik.Data.Sqlite.Tests;

/// <summary>The engine's jobs on a file made by sqlite3: SELECTs, schema, and the answers to bad files.</summary>
public sealed class AbfrageTests : IDisposable
{
    private readonly string _pfad = Testdatei.Erzeuge();
    private readonly SqliteConnection _verbindung;

    public AbfrageTests() => _verbindung = Testdatei.Oeffne(_pfad);

    public void Dispose()
    {
        // The connection is closed before the folder goes. Deleting the folder also removes files
        // that tests wrote next to the database, such as kopie.db and text.db.
        _verbindung.Dispose();
        Directory.Delete(Path.GetDirectoryName(_pfad)!, true);
    }

    [Fact]
    public void JoinMitWhereUndOrderBy()
    {
        var zeilen = Testdatei.Zeilen(_verbindung,
            "SELECT k.name, b.betrag FROM kunde k JOIN bestellung b ON b.kunde_id = k.id WHERE b.betrag >= 20 ORDER BY b.betrag DESC");
        // Order 13 holds '7', which the NUMERIC column stores as 7, so betrag >= 20 drops it. That
        // leaves 100 and 50.5 for Anna and 20 for bert.
        Assert.Equal(["Anna|100", "Anna|50.5", "bert|20"], zeilen);
    }

    [Fact]
    public void LeftJoinLiefertNullzeile()
    {
        var zeilen = Testdatei.Zeilen(_verbindung,
            "SELECT k.name, b.nr FROM kunde k LEFT JOIN bestellung b ON b.kunde_id = k.id WHERE b.nr IS NULL");
        // dora is the only customer with no order.
        Assert.Equal(["dora|NULL"], zeilen);
    }

    [Fact]
    public void GroupByMitAggregaten()
    {
        var zeilen = Testdatei.Zeilen(_verbindung,
            "SELECT stadt, count(*), count(punkte), sum(punkte), avg(punkte), total(punkte), min(name), max(name), group_concat(name, '+') "
            + "FROM kunde GROUP BY stadt HAVING count(*) >= 1 ORDER BY stadt");
        // NULL sorts first. Basel has only bert, whose punkte is NULL: count(punkte) is 0, sum and
        // avg are NULL, and total is 0. Bern has 10.5 + 7 = 17.5, so the average is 8.75.
        Assert.Equal(["NULL|1|1|3|3|3|dora|dora|dora", "Basel|1|0|NULL|NULL|0|bert|bert|bert", "Bern|2|2|17.5|8.75|17.5|Anna|Carla|Anna+Carla"], zeilen);
    }

    [Fact]
    public void SichtMitAggregat()
    {
        // Anna 100 + 50.5 = 150.5, bert 20, Carla 7.
        Assert.Equal(["Carla|7", "bert|20", "Anna|150.5"], Testdatei.Zeilen(_verbindung, "SELECT name, summe FROM umsatz ORDER BY summe"));
    }

    /// <summary>
    /// round(-2.5) gives -3, so halves round away from zero. substr with a negative length takes
    /// the characters before the start, so (4, -2) gives positions 2 and 3. octet_length counts
    /// UTF-8 bytes, two for ä. upper leaves ß as it is.
    /// </summary>
    [Theory]
    [InlineData("abs(-3)", "3")]
    [InlineData("hex('Ab')", "4162")]
    [InlineData("instr('Blume', 'um')", "3")]
    [InlineData("max(3, 9, 4)", "9")]
    [InlineData("min('b', 'a', 'c')", "a")]
    [InlineData("length(zeroblob(4))", "4")]
    [InlineData("nullif(5, 5)", "NULL")]
    [InlineData("octet_length('äb')", "3")]
    [InlineData("replace('banane', 'an', 'X')", "bXXe")]
    [InlineData("round(2.456, 2)", "2.46")]
    [InlineData("round(-2.5)", "-3")]
    [InlineData("substr('Stuttgart', 2, 3)", "tut")]
    [InlineData("substr('Stuttgart', -4)", "gart")]
    [InlineData("substr('Stuttgart', 4, -2)", "tu")]
    [InlineData("trim('xxhallox', 'x')", "hallo")]
    [InlineData("ltrim('  a ')", "a ")]
    [InlineData("typeof(1.5)", "real")]
    [InlineData("hex(unhex('0a-FF', '-'))", "0AFF")]
    [InlineData("unhex('0g')", "NULL")]
    [InlineData("unicode('€')", "8364")]
    [InlineData("iif(0, 'a', 'b')", "b")]
    [InlineData("iif(NULL, 'a', 1, 'c')", "c")]
    [InlineData("coalesce(NULL, NULL, 'z')", "z")]
    [InlineData("upper('straße')", "STRAßE")]
    public void SkalareFunktionen(string ausdruck, string erwartet)
    {
        Assert.Equal([erwartet], Testdatei.Zeilen(_verbindung, "SELECT " + ausdruck));
    }

    [Fact]
    public void AggregatMitDistinct()
    {
        // The cross join with kunde.id = 1 gives four rows. They share one stadt, and their
        // kunde_id values are 1, 2 and 3.
        Assert.Equal(["1|3"], Testdatei.Zeilen(_verbindung, "SELECT count(DISTINCT stadt), count(DISTINCT kunde_id) FROM kunde, bestellung WHERE kunde.id = 1"));
    }

    [Fact]
    public void ParameterWerdenGebunden()
    {
        using var befehl = _verbindung.CreateCommand();
        befehl.CommandText = "SELECT name FROM kunde WHERE stadt = $stadt AND punkte > @p ORDER BY id";
        befehl.Parameters.AddWithValue("$stadt", "Bern");
        befehl.Parameters.AddWithValue("@p", 8);
        // Both the $ and @ prefixes bind. Of the two Bern customers, only Anna (10.5) has more
        // than 8 points; Carla has 7.
        Assert.Equal("Anna", befehl.ExecuteScalar());
    }

    [Fact]
    public void SchemaWirdGelesen()
    {
        DataTable tabellen = _verbindung.GetSchema("Tables");
        // Only the two tables are listed, in the order they were created. The view umsatz is not
        // among them.
        Assert.Equal(["kunde", "bestellung"], tabellen.Rows.Cast<DataRow>().Select(r => (string)r["TABLE_NAME"]));
        // The columns are cid|name|type|notnull|dflt_value|pk. The DEFAULT 0 of punkte shows as
        // "0".
        Assert.Equal(["0|id|INTEGER|0|NULL|1", "1|name|TEXT|1|NULL|0", "2|stadt|TEXT|0|NULL|0", "3|punkte|REAL|0|0|0", "4|kuerzel|TEXT|0|NULL|0"],
            Testdatei.Zeilen(_verbindung, "PRAGMA table_info(kunde)"));
        // The origin c marks an index made by CREATE INDEX.
        Assert.Equal(["ix_best_kunde|c"], Testdatei.Zeilen(_verbindung, "SELECT name, origin FROM pragma_index_list('bestellung')"));
        Assert.Equal(["kunde|kunde_id|id"], Testdatei.Zeilen(_verbindung, "SELECT \"table\", \"from\", \"to\" FROM pragma_foreign_key_list('bestellung')"));
    }

    [Fact]
    public void GeklammerteQuellenZaehlenZurSichttiefe()
    {
        // sqlite3 itself refuses such a view, so it is written into the schema table directly.
        string klammern = new string('(', 65) + "t" + new string(')', 65);
        // writable_schema=ON lets sqlite3 accept the direct insert into sqlite_master.
        string pfad = Testdatei.Erzeuge("CREATE TABLE t(a, b); PRAGMA writable_schema=ON; "
            + $"INSERT INTO sqlite_master VALUES ('view', 'v', 'v', 0, 'CREATE VIEW v AS SELECT * FROM {klammern}');");
        using var c = Testdatei.Oeffne(pfad);
        // The error is raised when the view's columns are resolved, not when the file is opened.
        var x = Assert.Throws<SqliteException>(() => Testdatei.Zeilen(c, "PRAGMA table_info(v)"));
        Assert.Contains("zu tief geschachtelt", x.Message);
    }

    [Fact]
    public void IntegritaetUndSicherung()
    {
        Assert.Equal(["ok"], Testdatei.Zeilen(_verbindung, "PRAGMA integrity_check"));
        string ziel = Path.Combine(Path.GetDirectoryName(_pfad)!, "kopie.db");
        // VACUUM INTO writes the copy even on the read-only connection. Its empty result is not
        // checked.
        Testdatei.Zeilen(_verbindung, "VACUUM INTO '" + ziel + "'");
        using var kopie = Testdatei.Oeffne(ziel);
        Assert.Equal(["4"], Testdatei.Zeilen(kopie, "SELECT count(*) FROM kunde"));
    }

    [Fact]
    public void PlanNenntIndexUndRowid()
    {
        var plan = Testdatei.Zeilen(_verbindung, "EXPLAIN QUERY PLAN SELECT * FROM kunde k JOIN bestellung b ON b.kunde_id = k.id WHERE k.id = 1");
        // Each plan row is id|parent|notused|detail. k.id is the rowid alias, so k is looked up by
        // primary key, and b goes through ix_best_kunde.
        Assert.Equal(["2|0|0|SEARCH k USING INTEGER PRIMARY KEY (rowid=?)", "3|0|0|SEARCH b USING INDEX ix_best_kunde (kunde_id=?)"], plan);
    }

    [Theory]
    [InlineData("SELECT * FROM kunde WHERE id = 3", "3")]
    [InlineData("SELECT * FROM kunde WHERE id IN (4, 1, 9)", "1,4")]
    [InlineData("SELECT * FROM kunde WHERE id > 1.5 AND id <= 3", "2,3")]
    [InlineData("SELECT * FROM kunde WHERE id = '2'", "2")]
    [InlineData("SELECT * FROM kunde WHERE rowid < NULL", "")]
    public void RowidWegeLiefernDieZeilenDesVollscans(string sql, string ids)
    {
        // The first value of each row is id. The IN list yields 1,4 in ascending order. '2' gets
        // numeric affinity. rowid < NULL is never true, so the result is the empty string.
        var zeilen = Testdatei.Zeilen(_verbindung, sql).Select(z => z.Split('|')[0]);
        Assert.Equal(ids, string.Join(",", zeilen));
    }

    [Fact]
    public void GrossesLimitMitOffsetLiefertDieRestlichenZeilen()
    {
        // 9223372036854775806 + 2 is one past long.MaxValue. Of the four names in NOCASE order,
        // the rows after the first two remain.
        Assert.Equal(["Carla", "dora"], Testdatei.Zeilen(_verbindung, "SELECT name FROM kunde ORDER BY name LIMIT 9223372036854775806 OFFSET 2"));
    }

    [Fact]
    public void GetFieldValueLiefertBlobUndNullWieGetValue()
    {
        using var befehl = _verbindung.CreateCommand();
        // The cross join picks one row: order 10 with notiz x'0102', and customer 2, whose punkte
        // is NULL.
        befehl.CommandText = "SELECT notiz, punkte FROM bestellung, kunde WHERE nr = 10 AND id = 2";
        using var leser = befehl.ExecuteReader();
        Assert.True(leser.Read());
        Assert.Equal(new byte[] { 1, 2 }, leser.GetFieldValue<object>(0));
        Assert.Null(leser.GetFieldValue<double?>(1));
    }

    [Fact]
    public void FehlendeDateiIstCantOpen()
    {
        var c = new SqliteConnection("Data Source=" + Path.Combine(Path.GetDirectoryName(_pfad)!, "fehlt.db") + ";Mode=ReadOnly");
        // Open is passed as a method group. The state must stay Closed after it fails.
        var x = Assert.Throws<SqliteException>(c.Open);
        Assert.Equal(14, x.SqliteErrorCode);
        Assert.Equal(ConnectionState.Closed, c.State);
    }

    [Fact]
    public void KeineDatenbankIstNotadb()
    {
        string pfad = Path.Combine(Path.GetDirectoryName(_pfad)!, "text.db");
        // 4096 'x' bytes carry no SQLite header.
        File.WriteAllText(pfad, new string('x', 4096));
        var x = Assert.Throws<SqliteException>(() => Testdatei.Oeffne(pfad));
        Assert.Equal(26, x.SqliteErrorCode);
    }

    [Fact]
    public void BeschaedigteSeiteIstKorrupt()
    {
        string pfad = Testdatei.Erzeuge("CREATE TABLE t(a); INSERT INTO t VALUES (1);");
        // The stream is closed before Oeffne, so the byte is on disk when the engine reads the
        // file. Offset 4096 is the start of page 2 with sqlite3's default page size of 4096 bytes.
        using (var f = new FileStream(pfad, FileMode.Open, FileAccess.Write))
        {
            // Page 2 is the table's root; 0x07 is no valid B-tree page type.
            f.Position = 4096;
            f.WriteByte(0x07);
        }
        using var c = Testdatei.Oeffne(pfad);
        var x = Assert.Throws<SqliteException>(() => Testdatei.Zeilen(c, "SELECT * FROM t"));
        // Opening succeeds; the bad page shows up only when the table is read.
        Assert.Equal(11, x.SqliteErrorCode);
    }
}
