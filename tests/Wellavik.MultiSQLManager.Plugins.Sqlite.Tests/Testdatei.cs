/*
 * Creates SQLite test files by piping SQL into the sqlite3 shell, each in a fresh temp folder. The
 * caller owns the folder and deletes it afterwards.
 */
using System.Diagnostics;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite.Tests;

/// <summary>Makes SQLite files for the tests with Debian's sqlite3 command-line shell.</summary>
internal static class Testdatei
{
    /// <summary>
    /// The default schema: two tables with primary key, NOT NULL, UNIQUE, CHECK and a foreign key,
    /// plus an index, a trigger, a view and two rows in each table.
    /// </summary>
    internal const string Beispiel = """
        CREATE TABLE kunde(id INTEGER PRIMARY KEY, name TEXT NOT NULL, stadt TEXT UNIQUE, punkte REAL CHECK (punkte >= 0));
        CREATE TABLE bestellung(nr INTEGER PRIMARY KEY, kunde_id INTEGER REFERENCES kunde(id), betrag NUMERIC, daten BLOB);
        CREATE INDEX ix_best_kunde ON bestellung(kunde_id);
        CREATE TRIGGER tr_best AFTER INSERT ON bestellung BEGIN SELECT 1; END;
        CREATE VIEW umsatz AS SELECT k.name AS name, sum(b.betrag) AS summe FROM kunde k JOIN bestellung b ON b.kunde_id = k.id GROUP BY k.name;
        INSERT INTO kunde VALUES (1,'Anna','Bern',10.5),(2,'Bert','Basel',NULL);
        INSERT INTO bestellung VALUES (10,1,100,NULL),(11,2,20,NULL);
        """;

    internal static string Erzeuge(string sql = Beispiel)
    {
        // A GUID-named folder per call, so parallel tests never share a file.
        string ordner = Path.Combine(Path.GetTempPath(), "wmp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        string pfad = Path.Combine(ordner, "test.db");
        // sqlite3 must be on the PATH; the file path is its only argument, and the SQL arrives on
        // stdin.
        var start = new ProcessStartInfo("sqlite3", [pfad]) { RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false };
        using Process p = Process.Start(start)!;
        p.StandardInput.Write(sql);
        // Closing stdin ends the input, so the shell finishes and exits.
        p.StandardInput.Close();
        // stderr is read to the end before WaitForExit, so a full error pipe cannot block the
        // shell while the test waits for it.
        string fehler = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Only a non-zero exit code counts as failure, and its message carries the shell's stderr.
        if (p.ExitCode != 0)
            throw new InvalidOperationException("sqlite3: " + fehler);
        return pfad;
    }
}
