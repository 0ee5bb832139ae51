/*
 * Runs one query text over a relational connection picked by access kind and turns each result set
 * that has columns into a table of text cells. AusfuehrenAsync gets an unopened connection from
 * Verbindung, whose connection string is built by TdsText, MyText or PgText. It then opens the
 * connection, runs the query and reads each result set through LiesMengeAsync, which turns each
 * cell into text with Zelle. TdsException and DbException are not thrown on but returned as a
 * single error message together with the elapsed time.
 */
using Wellavik.Data.Ksql;
using Wellavik.Data.MelsaNo.Cli.Argumente;
using Wellavik.Data.MelsaNo.Cli.Modell;
using Wellavik.Data.MySql;
using Wellavik.Data.PostgreSql;
using Wellavik.Data.Tds;
using System.Data.Common;
using System.Diagnostics;

namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

/// <summary>Die Anbindung der relationalen Pfeiler über ihre gemeinsame Schnittstelle <c>DbConnection</c></summary>
internal static class SqlZugang
{
    /// <summary>Führt eine Abfrage auf dem gewählten Pfeiler aus und liefert das Ergebnis</summary>
    public static async Task<Abfrageergebnis> AusfuehrenAsync(Optionen optionen, string abfrage, CancellationToken abbruch)
    {
        // The connection is created before the try block so that the finally block always has an
        // instance to dispose.
        DbConnection Leitung = Verbindung(optionen);
        // The clock starts before opening, so the reported time includes connecting as well as
        // running and reading.
        Stopwatch Uhr = Stopwatch.StartNew();
        try
        {
            // The connection must be open before CreateCommand and ExecuteReaderAsync are used on
            // it.
            await Leitung.OpenAsync(abbruch).ConfigureAwait(false);
            using DbCommand Befehl = Leitung.CreateCommand();
            Befehl.CommandText = abfrage;
            List<Abfragemenge> Mengen = [];
            await using (DbDataReader Leser = await Befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false))
            {
                // A do-while loop handles the first result set before NextResultAsync moves on, so
                // a single-result query yields exactly one table.
                do
                {
                    // Results without columns, as from statements that only change rows, add no
                    // table.
                    if (Leser.FieldCount > 0)
                    {
                        Mengen.Add(await LiesMengeAsync(Leser, abbruch).ConfigureAwait(false));
                    }
                } while (await Leser.NextResultAsync(abbruch).ConfigureAwait(false));
            }
            Uhr.Stop();
            // A successful run carries no messages. A query whose results all have zero columns
            // returns an empty list of sets.
            return new Abfrageergebnis(Mengen, [], Uhr.Elapsed);
        }
        catch (TdsException ex)
        {
            Uhr.Stop();
            // A TdsException passes its server error number into the message. A plain DbException
            // below gets null as its number.
            return new Abfrageergebnis([], [new Meldung(ex.Number, ex.Message, true)], Uhr.Elapsed);
        }
        catch (DbException ex)
        {
            Uhr.Stop();
            return new Abfrageergebnis([], [new Meldung(null, ex.Message, true)], Uhr.Elapsed);
        }
        finally
        {
            // Disposal runs on success, on a caught error, and on an exception that is not caught
            // here, such as a cancellation.
            await Leitung.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Liest die offene Ergebnismenge eines Lesers als Tabelle</summary>
    private static async Task<Abfragemenge> LiesMengeAsync(DbDataReader leser, CancellationToken abbruch)
    {
        // Column names are read once per result set, and their count fixes the width of every row.
        string[] Spalten = new string[leser.FieldCount];
        for (int Zaehler = 0; Zaehler < Spalten.Length; Zaehler++)
        {
            Spalten[Zaehler] = leser.GetName(Zaehler);
        }
        List<IReadOnlyList<string?>> Zeilen = [];
        while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
        {
            string?[] Zeile = new string?[Spalten.Length];
            for (int Zaehler = 0; Zaehler < Spalten.Length; Zaehler++)
            {
                // A database null stays null, so it is distinguishable from an empty text value,
                // which Zelle can produce.
                Zeile[Zaehler] = await leser.IsDBNullAsync(Zaehler, abbruch).ConfigureAwait(false) ? null : Zelle(leser.GetValue(Zaehler));
            }
            Zeilen.Add(Zeile);
        }
        return new Abfragemenge(Spalten, Zeilen, Mengenart.Tabelle);
    }

    /// <summary>Die Textgestalt eines Zellwerts (ein Blob wird als 0x-Folge dargestellt, ein formatierbarer Wert kulturunabhängig)</summary>
    internal static string Zelle(object? wert) => wert switch
    {
        byte[] Blob => "0x" + Convert.ToHexString(Blob),
        IFormattable Zahl => Zahl.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        bool Wahrheit => Wahrheit ? "true" : "false",
        _ => wert!.ToString() ?? string.Empty
    };

    /// <summary>Die zur Zugangs-Art gehörende Verbindung, noch nicht geöffnet</summary>
    private static DbConnection Verbindung(Optionen optionen) => optionen.Art switch
    {
        Zugangsart.Ksql => new KsqlConnection(TdsText(new KsqlConnectionStringBuilder(), optionen)),
        Zugangsart.MySql or Zugangsart.MariaDb => new MySqlConnection(MyText(optionen)),
        Zugangsart.PostgreSql => new PgConnection(PgText(optionen)),
        _ => new TdsConnection(TdsText(new TdsConnectionStringBuilder(), optionen)),
    };

    /// <summary>Die Verbindungszeichenkette für einen TDS-Pfeiler</summary>
    private static string TdsText(TdsConnectionStringBuilder bauer, Optionen optionen)
    {
        // Host and port are joined with a comma. For example, host db1 and port 5000 give
        // "db1,5000". The Ksql connection also receives its string from this method.
        bauer.DataSource = optionen.Host + "," + optionen.WirksamerPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A null or empty user name leaves UserID unset.
        if (optionen.Benutzer is { Length: > 0 } Nutzer)
        {
            bauer.UserID = Nutzer;
        }
        // Unlike the user name and database, any non-null password is set, even an empty one.
        if (optionen.Kennwort is { } Geheimnis)
        {
            bauer.Password = Geheimnis;
        }
        if (optionen.Datenbank is { Length: > 0 } Speicher)
        {
            bauer.InitialCatalog = Speicher;
        }
        // Certificate trust is always written, so the value is false when the unsafe option is
        // off.
        bauer.TrustServerCertificate = optionen.Unsicher;
        return bauer.ConnectionString;
    }

    /// <summary>Die Verbindungszeichenkette für einen MySQL-Pfeiler</summary>
    private static string MyText(Optionen optionen)
    {
        // This builder receives no certificate trust setting, so the unsafe option has no effect
        // on MySQL and MariaDB.
        MySqlConnectionStringBuilder bauer = new()
        {
            Server = optionen.Host,
            Port = optionen.WirksamerPort,
        };
        if (optionen.Benutzer is { Length: > 0 } Nutzer)
        {
            bauer.UserID = Nutzer;
        }
        if (optionen.Kennwort is { } Geheimnis)
        {
            bauer.Password = Geheimnis;
        }
        if (optionen.Datenbank is { Length: > 0 } Speicher)
        {
            bauer.Database = Speicher;
        }
        return bauer.ConnectionString;
    }

    /// <summary>Die Verbindungszeichenkette für einen PostgreSQL-Pfeiler</summary>
    private static string PgText(Optionen optionen)
    {
        // As for TDS, certificate trust follows the unsafe option, while user and database are set
        // only when they are non-empty.
        PgConnectionStringBuilder bauer = new()
        {
            Host = optionen.Host,
            Port = optionen.WirksamerPort,
            TrustServerCertificate = optionen.Unsicher,
        };
        if (optionen.Benutzer is { Length: > 0 } Nutzer)
        {
            bauer.Username = Nutzer;
        }
        if (optionen.Kennwort is { } Geheimnis)
        {
            bauer.Password = Geheimnis;
        }
        if (optionen.Datenbank is { Length: > 0 } Speicher)
        {
            bauer.Database = Speicher;
        }
        return bauer.ConnectionString;
    }
}
