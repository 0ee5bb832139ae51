/*
 * Imports a CSV file into a database table or into Influx in one bulk operation, choosing the path
 * by connection kind. PostgreSQL receives the raw file through COPY FROM STDIN. MySQL and MariaDB
 * receive it through LOAD DATA with a NULL expression for each field. Influx gets the file's lines
 * in batches. Every other kind goes over TDS, where the file is parsed row by row and fed to the
 * bulk copier. Column names come from the options or else from the file's first row. Each path
 * opens its own connection, wraps connect failures as unreachable and server rejections as
 * protocol errors, and returns the row count with the elapsed time.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using Wellavik.Data.MelsaNo.Cli.Argumente;
using Wellavik.Data.MelsaNo.Cli.Formate;
using Wellavik.Data.MelsaNo.Cli.Modell;
using Wellavik.Data.MySql;
using Wellavik.Data.PostgreSql;
using Wellavik.Data.Tds;
using Wellavik.Data.Zugaenge;
using Wellavik.Data.Zugaenge.Http;

namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

/// <summary>
/// Führt <c>bulk</c> aus: liest die CSV-Datei robust (<see cref="CsvLeser"/>) und schreibt ihre Zeilen als
/// Massenkopie in den Zieldienst (<see cref="TdsMassenkopierer"/> über TDS, <c>COPY … FROM STDIN</c> über
/// PostgreSQL, <c>LOAD DATA LOCAL INFILE</c> über MySQL/MariaDB, Zeilenprotokoll über Influx).
/// Zählt die Zeilen und misst die Laufzeit. Gemeldete Störungen verpackt er in die eigenen Typen.
/// </summary>
internal static class BulkAusfuehrer
{
    /// <summary>
    /// Liest die Datei und schreibt ihre Zeilen tabellenweise in den Zieldienst.
    /// </summary>
    /// <param name="optionen">Verbindung, Datei, Zielobjekt, Trenner, Stapelgröße und Rückfall-Vereinbarungen (<c>-Spalten</c>, <c>-Leer</c>, <c>-Null</c>, <c>-Kopfzeile</c>).</param>
    /// <param name="abbruch">Abbruchsignal.</param>
    public static Task<BulkErgebnis> FuehreAsync(BulkOptionen optionen, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        // Any kind not named here, including TDS itself, falls through to the TDS path.
        return optionen.Art switch
        {
            Zugangsart.PostgreSql => FuehrePostgresAsync(optionen, abbruch),
            Zugangsart.MySql or Zugangsart.MariaDb => FuehreMySqlAsync(optionen, abbruch),
            Zugangsart.Influx => FuehreInfluxAsync(optionen, abbruch),
            _ => FuehreTdsAsync(optionen, abbruch)
        };
    }

    private static async Task<BulkErgebnis> FuehreMySqlAsync(BulkOptionen optionen, CancellationToken abbruch)
    {
        // The stopwatch starts before the column lookup and the connect, so the reported time
        // includes reading the header and opening the connection.
        System.Diagnostics.Stopwatch uhr = System.Diagnostics.Stopwatch.StartNew();
        // Without given columns this reads the file's first row as names, and it throws on an
        // empty file before any connection is opened.
        IReadOnlyList<string> spalten = SpaltenFuerPostgres(optionen);
        await using MySqlConnection verbindung = new MySqlConnection(MyVerbindungstext(optionen));
        try
        {
            await verbindung.OpenAsync(abbruch).ConfigureAwait(false);
        }
        catch (Exception ausnahme) when (ausnahme is DbException or SocketException or IOException)
        {
            // Only database, socket and I/O failures are wrapped as unreachable; any other
            // exception from OpenAsync propagates unchanged.
            throw new ZugangNichtErreichbarException(
                $"Die {optionen.Art}-Verbindung zu {optionen.Host}:{optionen.WirksamerPort.ToString(CultureInfo.InvariantCulture)} kam nicht zustande: {ausnahme.Message}",
                ausnahme);
        }
        // Zeilenende opens the file separately and inspects up to its first 64 KiB before the
        // loader is built.
        MySqlBulkLoader lader = BaueMyLader(verbindung, optionen, spalten, Zeilenende(optionen.Datei));
        lader.FileName = optionen.Datei;
        try
        {
            // The row count is whatever LoadAsync reports, so it counts loaded rows as the server
            // sees them, not CSV records parsed here.
            long zeilen = await lader.LoadAsync(abbruch).ConfigureAwait(false);
            uhr.Stop();
            return new BulkErgebnis(zeilen, uhr.Elapsed);
        }
        catch (MySqlException ausnahme)
        {
            // IsServerError only selects the wording: rejected by the server versus failed on the
            // way.
            throw new ZugangProtokollException(
                ausnahme.IsServerError
                    ? $"Der {optionen.Art}-Server hat den Massenimport abgewiesen: {ausnahme.Message}"
                    : $"Der Massenimport über {optionen.Art} ist gescheitert: {ausnahme.Message}",
                ausnahme);
        }
    }

    /// <summary>
    /// Baut den <see cref="MySqlBulkLoader"/> für <c>LOAD DATA</c>: jede Feldspalte der CSV-Datei kommt zunächst in eine
    /// Benutzervariable, aus der der Ladebefehl dann die Zielspalte setzt – so lässt sich „leer → Leerzeichenkette“ (<c>-Leer text</c>)
    /// und die Rückfall-Markierung (<c>-Null</c>) je Feld unterscheiden (ohne <c>-Leer text</c> wird jedes leere Feld zu
    /// <c>NULL</c>). Das Zeilenende ist das in der Datei verwendete;
    /// <c>EscapeCharacter</c> ist leer, damit Rückwärtsschrägstriche in Feldwerten (Windows-Pfade) unverändert bleiben, und die Datei
    /// gilt als UTF-8.
    /// </summary>
    /// <returns>Der zum Laden bereite Ladebefehl.</returns>
    internal static MySqlBulkLoader BaueMyLader(
        MySqlConnection verbindung, BulkOptionen optionen, IReadOnlyList<string> spalten, string zeilenende)
    {
        // With Kopfzeile set, one line is skipped. With it off, the first line is loaded as data
        // even when the column names were taken from it.
        MySqlBulkLoader lader = new MySqlBulkLoader(verbindung)
        {
            TableName = optionen.Tabelle,
            FieldTerminator = optionen.Trenner.ToString(),
            LineTerminator = zeilenende,
            FieldQuotationCharacter = '"',
            EscapeCharacter = string.Empty,
            NumberOfLinesToSkip = optionen.Kopfzeile ? 1 : 0,
            CharacterSet = "utf8mb4",
            Timeout = 0
        };
        for (int i = 0; i < spalten.Count; i++)
        {
            // Fields map to columns by position: the i-th CSV field goes into @f{i}, which then
            // sets the i-th target column.
            string variable = "@f" + i.ToString(CultureInfo.InvariantCulture);
            lader.Columns.Add(variable);
            // These conditions turn a field into NULL; with none, the variable is assigned as it
            // is.
            List<string> fallbedingungen = new List<string>();
            if (!optionen.LeerIstText)
            {
                fallbedingungen.Add(variable + " = ''");
            }
            string? nullWert = optionen.NullWert;
            if (nullWert is not null)
            {
                fallbedingungen.Add(variable + " = " + MyLiteral(nullWert));
            }
            // Example: column "Name", Leer not text, NullWert "NA" gives `Name` = IF(@f0 = '' OR
            // @f0 = 'NA', NULL, @f0); with -Leer text and no -Null it is just `Name` = @f0.
            string ausdruck = fallbedingungen.Count == 0
                ? variable
                : $"IF({string.Join(" OR ", fallbedingungen)}, NULL, {variable})";
            lader.Expressions.Add(MyName(spalten[i]) + " = " + ausdruck);
        }
        return lader;
    }

    /// <summary>
    /// Zitiert einen Text als einfach-zitierte MySQL-Zeichenkette; Rückwärtsschrägstriche werden darin verdoppelt,
    /// Anführungszeichen mit einem Rückwärtsschrägstrich geschützt.
    /// </summary>
    private static string MyLiteral(string text)
        => "'" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Zitiert einen Bezeichner für MySQL in umgekehrten Anführungszeichen und entschärft dabei Anführungszeichen darin.
    /// </summary>
    private static string MyName(string name)
        => "`" + name.Trim().Replace("`", "``", StringComparison.Ordinal) + "`";

    /// <summary>
    /// Ermittelt das Zeilenende der Datei anhand des ersten Zeilenvorschubs in ihren ersten 64 KiB.
    /// </summary>
    /// <returns><c>"\r\n"</c> bei Windows-Zeilenenden, sonst <c>"\n"</c>.</returns>
    internal static string Zeilenende(string datei)
    {
        using FileStream datenstrom = File.OpenRead(datei);
        byte[] puffer = new byte[64 * 1024];
        // ReadAtLeast without throwing on end of stream returns fewer bytes for short files, so
        // gelesen bounds the search that follows.
        int gelesen = datenstrom.ReadAtLeast(puffer, puffer.Length, throwOnEndOfStream: false);
        int anzeiger = Array.IndexOf(puffer, (byte)0x0A, 0, gelesen);
        // A line feed at position 0, or none within the first 64 KiB, yields "\n", because there
        // is no preceding carriage return to inspect.
        return anzeiger > 0 && puffer[anzeiger - 1] == 0x0D ? "\r\n" : "\n";
    }

    private static string MyVerbindungstext(BulkOptionen optionen)
    {
        // Local infile is enabled because the loader sends the client's file, and user variables
        // because BaueMyLader's expressions go through @f variables.
        var aufbau = new MySqlConnectionStringBuilder
        {
            Server = optionen.Host,
            Port = optionen.WirksamerPort,
            AllowLoadLocalInfile = true,
            AllowUserVariables = true
        };
        // An empty user or database is left unset, but the password is set whenever it is not
        // null, including the empty string.
        if (!string.IsNullOrEmpty(optionen.Benutzer)) aufbau.UserID = optionen.Benutzer;
        if (optionen.Kennwort is not null) aufbau.Password = optionen.Kennwort;
        if (!string.IsNullOrEmpty(optionen.Datenbank)) aufbau.Database = optionen.Datenbank;
        return aufbau.ConnectionString;
    }

    private static async Task<BulkErgebnis> FuehreInfluxAsync(BulkOptionen optionen, CancellationToken abbruch)
    {
        System.Diagnostics.Stopwatch uhr = System.Diagnostics.Stopwatch.StartNew();
        // Tls is left null, the user falls back to the token when no user is given, and a missing
        // organisation becomes an empty string.
        var ziel = new Zugangsziel
        {
            Adresse = optionen.Host,
            Port = optionen.WirksamerPort,
            Tls = null,
            ZertifikatVertrauen = optionen.Unsicher,
            Benutzer = optionen.Benutzer ?? optionen.Token,
            Kennwort = optionen.Kennwort,
            Datenbank = optionen.Datenbank,
            Organisation = optionen.Organisation ?? string.Empty
        };
        InfluxSchreibergebnis schreiben;
        try
        {
            // The presence of an organisation selects Flux, otherwise InfluxQL; the file's lines
            // are read lazily while the client writes them in batches of Stapelgroesse.
            schreiben = await InfluxClient.SchreibeDateiAsync(
                    ziel,
                    string.IsNullOrEmpty(optionen.Organisation) ? InfluxSprache.InfluxQl : InfluxSprache.Flux,
                    File.ReadLinesAsync(optionen.Datei, abbruch),
                    optionen.Stapelgroesse,
                    abbruch)
                .ConfigureAwait(false);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            // Only file read errors are caught here; server-side problems arrive as messages in
            // the result rather than as exceptions.
            throw new ZugangProtokollException("Die Datei liess sich nicht lesen: " + ausnahme.Message, ausnahme);
        }
        // The first message flagged as an error decides the failure; other messages are ignored,
        // and without errors the client's line count is returned.
        Zugangsmeldung? fehler = schreiben.Meldungen.FirstOrDefault(m => m.IstFehler);
        if (fehler is not null)
        {
            throw new ZugangProtokollException("Der Influx-Server hat den Massenimport abgewiesen: " + fehler.Text);
        }
        uhr.Stop();
        return new BulkErgebnis(schreiben.Zeilen, uhr.Elapsed);
    }

    private static async Task<BulkErgebnis> FuehreTdsAsync(BulkOptionen optionen, CancellationToken abbruch)
    {
        System.Diagnostics.Stopwatch uhr = System.Diagnostics.Stopwatch.StartNew();
        await using TdsConnection verbindung = new TdsConnection(Verbindungstext(optionen));
        try
        {
            await verbindung.OpenAsync(abbruch).ConfigureAwait(false);
        }
        catch (Exception ausnahme) when (ausnahme is TdsException or DbException or SocketException or IOException)
        {
            throw new ZugangNichtErreichbarException(
                $"Die TDS-Verbindung zu {optionen.Host}:{optionen.WirksamerPort.ToString(CultureInfo.InvariantCulture)} kam nicht zustande: {ausnahme.Message}",
                ausnahme);
        }

        using StreamReader leser = new StreamReader(optionen.Datei);
        using IEnumerator<string[]> zeilen = CsvLeser.Lies(leser, optionen.Trenner).GetEnumerator();

        // Spalten: gegeben oder aus der Kopfzeile.
        IReadOnlyList<string> spalten;
        // With given columns, a header row is consumed and discarded only when Kopfzeile is set.
        // Otherwise the first row is data.
        if (optionen.Spalten is { Count: > 0 } vorgegeben)
        {
            spalten = vorgegeben;
            if (optionen.Kopfzeile && zeilen.MoveNext())
            {
                // Kopfzeile überspringen.
            }
        }
        else
        {
            // Unlike the PostgreSQL and MySQL column lookup, an empty file here ends with zero
            // rows instead of an exception.
            if (!zeilen.MoveNext())
            {
                return new BulkErgebnis(0, uhr.Elapsed);
            }
            // Without given columns the first row always supplies the names, whether or not
            // Kopfzeile is set.
            spalten = new List<string>(zeilen.Current.Select(s => s.Trim()));
        }
        var kopierer = new TdsMassenkopierer(verbindung)
        {
            Zieltabelle = optionen.Tabelle,
            Stapelgroesse = optionen.Stapelgroesse
        };
        // Werte continues the enumerator after any header row, so the copier sees only data rows.
        long zeilen2 = await kopierer.SchreibeAsync(spalten, Werte(zeilen, spalten.Count, optionen), abbruch).ConfigureAwait(false);
        uhr.Stop();
        return new BulkErgebnis(zeilen2, uhr.Elapsed);
    }

    private static IEnumerable<IReadOnlyList<object>> Werte(IEnumerator<string[]> zeilen, int spaltenzahl, BulkOptionen optionen)
    {
        // The counter numbers data rows after any consumed header, so "Zeile 1" in the error is
        // the first data row, not the first line of the file.
        long nummer = 0;
        while (zeilen.MoveNext())
        {
            nummer++;
            string[] feldzeile = zeilen.Current;
            // A row with a different field count aborts the whole import; the copier has already
            // received the rows yielded before it.
            if (feldzeile.Length != spaltenzahl)
            {
                throw new ZugangProtokollException(
                    $"Zeile {nummer.ToString(CultureInfo.InvariantCulture)} hat {feldzeile.Length.ToString(CultureInfo.InvariantCulture)} Felder, erwartet waren {spaltenzahl.ToString(CultureInfo.InvariantCulture)}.");
            }
            var werte = new object[spaltenzahl];
            for (int i = 0; i < spaltenzahl; i++)
            {
                // null! puts an actual null into the object array for fields that IstNull marks.
                werte[i] = IstNull(feldzeile[i], optionen) ? null! : feldzeile[i];
            }
            yield return werte;
        }
    }

    /// <summary>
    /// Prüft, ob ein CSV-Feld der Datenbank zum NULL wird: das Rückfall-Wort (<c>-Null</c>) immer; ein leeres Feld
    /// nur ohne <c>-Leer text</c>.
    /// </summary>
    private static bool IstNull(string feld, BulkOptionen optionen)
    {
        string? nullWert = optionen.NullWert;
        // The match is ordinal and exact, so "NA" and "na" differ. The null word is checked first,
        // so a null word of "" makes empty fields NULL even with -Leer text.
        if (nullWert is not null && string.Equals(feld, nullWert, StringComparison.Ordinal))
        {
            return true;
        }
        return feld.Length == 0 && !optionen.LeerIstText;
    }

    private static string Verbindungstext(BulkOptionen optionen)
    {
        // The data source uses the "host,port" form.
        var aufbau = new TdsConnectionStringBuilder
        {
            DataSource = optionen.Host + "," + optionen.WirksamerPort.ToString(CultureInfo.InvariantCulture),
            TrustServerCertificate = optionen.Unsicher,
            MultipleActiveResultSets = false
        };
        if (!string.IsNullOrEmpty(optionen.Benutzer)) aufbau.UserID = optionen.Benutzer;
        if (optionen.Kennwort is not null) aufbau.Password = optionen.Kennwort;
        if (!string.IsNullOrEmpty(optionen.Datenbank)) aufbau.InitialCatalog = optionen.Datenbank;
        return aufbau.ConnectionString;
    }

    private static async Task<BulkErgebnis> FuehrePostgresAsync(BulkOptionen optionen, CancellationToken abbruch)
    {
        System.Diagnostics.Stopwatch uhr = System.Diagnostics.Stopwatch.StartNew();
        // Columns are resolved before connecting, so an empty file fails without opening a
        // connection.
        IReadOnlyList<string> spalten = SpaltenFuerPostgres(optionen);
        await using PgConnection verbindung = new PgConnection(PgVerbindungstext(optionen));
        try
        {
            await verbindung.OpenAsync(abbruch).ConfigureAwait(false);
        }
        catch (Exception ausnahme) when (ausnahme is PgException or DbException or SocketException or IOException)
        {
            throw new ZugangNichtErreichbarException(
                $"Die PostgreSQL-Verbindung zu {optionen.Host}:{optionen.WirksamerPort.ToString(CultureInfo.InvariantCulture)} kam nicht zustande: {ausnahme.Message}",
                ausnahme);
        }
        string befehl = BaueCopyBefehl(optionen, spalten);
        // The file is streamed unparsed; the server itself splits the CSV and skips the header
        // according to the HEADER option.
        await using FileStream datei = File.OpenRead(optionen.Datei);
        try
        {
            long zeilen = await verbindung.KopiereHineinAsync(befehl, datei, abbruch).ConfigureAwait(false);
            uhr.Stop();
            return new BulkErgebnis(zeilen, uhr.Elapsed);
        }
        catch (PgException ausnahme)
        {
            // Only PgException from the copy is wrapped; connect failures were already handled
            // above.
            throw new ZugangProtokollException("Der PostgreSQL-Server hat den Massenimport abgewiesen: " + ausnahme.Message, ausnahme);
        }
    }

    /// <summary>
    /// Liefert die Spaltennamen: die vorgegebenen (<c>-Spalten</c>) oder, ohne Vorgabe, die aus der Kopfzeile der Datei.
    /// </summary>
    private static IReadOnlyList<string> SpaltenFuerPostgres(BulkOptionen optionen)
    {
        if (optionen.Spalten is { Count: > 0 } vorgegeben)
        {
            return vorgegeben;
        }
        using StreamReader leser = new StreamReader(optionen.Datei);
        // The loop returns after the first row, so at most one row is ever read.
        foreach (string[] zeile in CsvLeser.Lies(leser, optionen.Trenner))
        {
            var namen = new string[zeile.Length];
            for (int i = 0; i < zeile.Length; i++)
            {
                namen[i] = zeile[i].Trim();
            }
            return namen;
        }
        // Reached only when the file yields no row at all.
        throw new ZugangProtokollException("Die Datei „" + optionen.Datei + "“ ist leer; die Spalten lassen sich nicht aus der Kopfzeile lesen.");
    }

    /// <summary>
    /// Baut die <c>COPY</c>-Anweisung (<c>FORMAT csv</c>, Kopfzeile, Trennzeichen und bei einem angegebenen
    /// Rückfall-Wort <c>NULL</c>).
    /// </summary>
    private static string BaueCopyBefehl(BulkOptionen optionen, IReadOnlyList<string> spalten)
    {
        string[] benannt = new string[spalten.Count];
        for (int i = 0; i < spalten.Count; i++)
        {
            // Each name is trimmed and double-quoted with inner quotes doubled, e.g. a"b becomes
            // "a""b".
            benannt[i] = "\"" + spalten[i].Trim().Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }
        var optionenListe = new List<string>
        {
            "FORMAT csv",
            "HEADER " + (optionen.Kopfzeile ? "true" : "false"),
            "DELIMITER " + TrennerLiteral(optionen.Trenner)
        };
        // The NULL option is added only for a given null word; -Leer plays no part in this
        // command, so empty fields follow PostgreSQL's CSV defaults.
        if (optionen.NullWert is { } nullWert)
        {
            optionenListe.Add("NULL " + TextLiteral(nullWert));
        }
        // The table name is inserted as given, without quoting, unlike the column names.
        return $"COPY {optionen.Tabelle} ({string.Join(", ", benannt)}) FROM STDIN WITH ({string.Join(", ", optionenListe)})";
    }

    private static string TrennerLiteral(char trenner)
        => trenner == '\t' ? "E'\\t'" : TextLiteral(trenner.ToString());

    private static string TextLiteral(string text)
        => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    private static string PgVerbindungstext(BulkOptionen optionen)
    {
        var aufbau = new PgConnectionStringBuilder
        {
            Host = optionen.Host,
            Port = optionen.WirksamerPort,
            TrustServerCertificate = optionen.Unsicher
        };
        if (!string.IsNullOrEmpty(optionen.Benutzer)) aufbau.Username = optionen.Benutzer;
        if (optionen.Kennwort is not null) aufbau.Password = optionen.Kennwort;
        if (!string.IsNullOrEmpty(optionen.Datenbank)) aufbau.Database = optionen.Datenbank;
        return aufbau.ConnectionString;
    }

    /// <summary>
    /// Das Ergebnis des Massenimports: die Zeilenzahl und die Laufzeit.
    /// </summary>
    internal sealed record BulkErgebnis(long Zeilen, TimeSpan Laufzeit)
    {
        /// <summary>Die Zusammenfassung für die Konsole.</summary>
        public string Beschreibung => string.Create(CultureInfo.InvariantCulture, $"{Zeilen} Zeilen importiert in {Laufzeit.TotalSeconds:0.###} s.");
    }
}
