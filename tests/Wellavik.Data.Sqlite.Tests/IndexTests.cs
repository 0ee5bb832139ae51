/*
 * Checks that queries answered through an index or through a WITHOUT ROWID primary key return the
 * same rows as a full table scan. Daten fills p with 300 generated rows plus one row of NULLs, and
 * fills w with 300 rows keyed by (k, n). Each case first finds the expected path in EXPLAIN QUERY
 * PLAN. It then runs the query again with Planer.NurVollscan set and compares the two results.
 */
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite.Tests;

/// <summary>An index path must yield exactly the rows of the full scan.</summary>
public sealed class IndexTests : IDisposable
{
    /// <summary>
    /// a runs from 0 to 6 (i % 7). b cycles x, X, y, and under NOCASE x and X are equal. k cycles a
    /// to d.
    /// </summary>
    private const string Daten = """
        CREATE TABLE p(a INTEGER, b TEXT COLLATE NOCASE, c REAL, d);
        CREATE INDEX p_ab ON p(a, b DESC);
        CREATE INDEX p_c ON p(c);
        CREATE TABLE w(k TEXT, n INTEGER, v, PRIMARY KEY (k, n)) WITHOUT ROWID;
        WITH RECURSIVE z(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM z WHERE i < 300)
        INSERT INTO p SELECT i % 7, CASE i % 3 WHEN 0 THEN 'x' WHEN 1 THEN 'X' ELSE 'y' END, i % 5 * 1.0, i FROM z;
        WITH RECURSIVE z(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM z WHERE i < 300)
        INSERT INTO w SELECT char(97 + i % 4), i, i * 2 FROM z;
        INSERT INTO p VALUES (NULL, NULL, NULL, -1);
        """;

    private readonly string _pfad = Testdatei.Erzeuge(Daten);
    private readonly SqliteConnection _verbindung;

    public IndexTests() => _verbindung = Testdatei.Oeffne(_pfad);

    public void Dispose()
    {
        _verbindung.Dispose();
        Directory.Delete(Path.GetDirectoryName(_pfad)!, true);
    }

    /// <summary>
    /// a = 3 matches i = 3, 10, …, 297, which is 43 rows. '3' is converted by INTEGER affinity.
    /// </summary>
    [Theory]
    [InlineData("SELECT d FROM p WHERE a = 3", "USING INDEX p_ab (a=?)")]
    [InlineData("SELECT d FROM p WHERE a = '3' AND b = 'x'", "USING INDEX p_ab (a=? AND b=?)")]
    [InlineData("SELECT d FROM p WHERE c = 2", "USING INDEX p_c (c=?)")]
    [InlineData("SELECT d FROM p WHERE a = NULL", "USING INDEX p_ab (a=?)")]
    [InlineData("SELECT v FROM w WHERE k = 'c'", "USING PRIMARY KEY (k=?)")]
    [InlineData("SELECT v FROM w WHERE k = 'b' AND n = 5", "USING PRIMARY KEY (k=? AND n=?)")]
    [InlineData("SELECT p.d, w.v FROM w JOIN p ON p.a = w.n WHERE w.k = 'a'", "USING INDEX p_ab (a=?)")]
    public void IndexwegGleichVollscan(string sql, string plan)
    {
        Assert.Contains(Testdatei.Zeilen(_verbindung, "EXPLAIN QUERY PLAN " + sql), z => z.EndsWith(plan, StringComparison.Ordinal));
        var mitIndex = Testdatei.Zeilen(_verbindung, sql);
        // The flag is static, so the finally block resets it and later tests get the index path
        // again.
        Planer.NurVollscan = true;
        try
        {
            var vollscan = Testdatei.Zeilen(_verbindung, sql);
            // The rows are sorted first, since the index path and the scan may return them in
            // different orders.
            Assert.Equal(vollscan.Order(), mitIndex.Order());
        }
        finally
        {
            Planer.NurVollscan = false;
        }
        // a = NULL matches nothing, so only the other queries must return rows.
        if (!sql.Contains("NULL", StringComparison.Ordinal))
            Assert.NotEmpty(mitIndex);
    }
}
