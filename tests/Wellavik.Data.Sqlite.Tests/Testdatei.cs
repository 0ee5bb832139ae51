/*
 * Makes SQLite test files by piping SQL into the sqlite3 shell, opens them read-only, and turns
 * query results into strings that are easy to compare. Erzeuge returns a path in a new folder, and
 * Oeffne opens that path. Zeilen reads the rows and uses Text for each value. Callers delete the
 * folder when they are done.
 */
using System.Diagnostics;

namespace Wellavik.Data.Sqlite.Tests;

/// <summary>Makes SQLite files for the tests with Debian's sqlite3 command-line shell.</summary>
internal static class Testdatei
{
    /// <summary>
    /// Anna's kuerzel has trailing spaces for RTRIM. Order 13 stores the text '7' in a NUMERIC
    /// column. bert has no punkte, and dora has no stadt.
    /// </summary>
    internal const string Beispiel = """
        CREATE TABLE kunde(id INTEGER PRIMARY KEY, name TEXT NOT NULL COLLATE NOCASE, stadt TEXT, punkte REAL DEFAULT 0, kuerzel TEXT COLLATE RTRIM);
        CREATE TABLE bestellung(nr INTEGER PRIMARY KEY, kunde_id INTEGER REFERENCES kunde(id), betrag NUMERIC, notiz BLOB);
        CREATE INDEX ix_best_kunde ON bestellung(kunde_id);
        CREATE VIEW umsatz AS SELECT k.name AS name, sum(b.betrag) AS summe FROM kunde k JOIN bestellung b ON b.kunde_id = k.id GROUP BY k.name;
        INSERT INTO kunde VALUES (1,'Anna','Bern',10.5,'an  '),(2,'bert','Basel',NULL,'be'),(3,'Carla','Bern',7,'ca'),(4,'dora',NULL,3,NULL);
        INSERT INTO bestellung VALUES (10,1,100,x'0102'),(11,1,50.5,NULL),(12,2,20,NULL),(13,3,'7',NULL);
        """;

    /// <summary>A new file in its own temp folder, filled by sqlite3 from the SQL text.</summary>
    internal static string Erzeuge(string sql = Beispiel)
    {
        // A new GUID in "N" form gives each call its own folder.
        string ordner = Path.Combine(Path.GetTempPath(), "wds-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        string pfad = Path.Combine(ordner, "test.db");
        var start = new ProcessStartInfo("sqlite3", [pfad])
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using Process p = Process.Start(start)!;
        p.StandardInput.Write(sql);
        // Closing standard input ends sqlite3's input so that it can exit.
        p.StandardInput.Close();
        // Standard error is read to the end before WaitForExit, so a full error pipe cannot leave
        // sqlite3 blocked.
        string fehler = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit code raises an exception that carries the text sqlite3 wrote to standard
        // error.
        if (p.ExitCode != 0)
            throw new InvalidOperationException("sqlite3: " + fehler);
        return pfad;
    }

    internal static SqliteConnection Oeffne(string pfad)
    {
        var c = new SqliteConnection($"Data Source={pfad};Mode=ReadOnly;Pooling=False");
        c.Open();
        return c;
    }

    /// <summary>All rows of the first result, each value shown as invariant text (NULL for null).</summary>
    internal static List<string> Zeilen(SqliteConnection c, string sql)
    {
        using var befehl = c.CreateCommand();
        befehl.CommandText = sql;
        using var leser = befehl.ExecuteReader();
        var zeilen = new List<string>();
        while (leser.Read())
            zeilen.Add(string.Join("|", Enumerable.Range(0, leser.FieldCount).Select(i => Text(leser.GetValue(i)))));
        return zeilen;
    }

    /// <summary>
    /// Blobs become x plus uppercase hex, so x'0102' gives x0102. Doubles use round-trip
    /// formatting, so 3.0 gives "3" and 50.5 gives "50.5". All other values use invariant culture.
    /// </summary>
    internal static string Text(object? w) => w switch
    {
        null or DBNull => "NULL",
        byte[] b => "x" + Convert.ToHexString(b),
        double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(w, System.Globalization.CultureInfo.InvariantCulture)!,
    };
}
