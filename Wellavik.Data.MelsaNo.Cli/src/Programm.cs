/*
 * Parses the command line of the melsano console tool and dispatches to one of three modes: a
 * single query, a bulk file import or an interactive shell. The first argument picks the mode and
 * is stripped: bulk, query or shell, matched case-insensitively. Any other first argument is kept,
 * so query is the default mode. Each mode resolves a missing password before connecting. Query and
 * shell send every query text through FuehreUndGibAusAsync, which runs it via ZugangsAusfuehrer
 * and writes the formatted bytes to a stream. Standard output gets only results and --help text,
 * while prompts, access messages, progress and errors go to standard error.
 */
using System.Globalization;
using System.Text;
using Wellavik.Data.MelsaNo.Cli.Argumente;
using Wellavik.Data.MelsaNo.Cli.Formate;
using Wellavik.Data.MelsaNo.Cli.Modell;
using Wellavik.Data.MelsaNo.Cli.Zugaenge;

namespace Wellavik.Data.MelsaNo.Cli;

/// <summary>
/// Die Konsole <c>melsano</c> – ein einheitliches Abfrage-Werkzeug für die Zugänge dieses Projekts.
/// </summary>
/// <remarks>
/// Aufruf:
/// <code>
/// melsano query --port tds|ksql|graphql|sparql|influx --host &lt;rechner&gt; [--tds-port &lt;n&gt;] [-u benutzer -p kennwort | --token token]
///                 [--db &lt;name&gt;] [--format text|json|csv|xml|xlsx] [-o datei] (--query "…" | --file &lt;datei&gt;)
///                 [--unsicher] [-h|--help]
/// melsano bulk  --port tds|postgres|mysql|influx --host &lt;rechner&gt; --tabelle &lt;ziel&gt; --datei &lt;csv&gt; [--kopf|--spalten …] (Datei-Massenimport: TDS, PostgreSQL, MySQL, MariaDB)
/// melsano shell --port tds|ksql|graphql|sparql|influx --host &lt;rechner&gt; [...]                          (interaktive Schleife)
/// </code>
///
/// Zugang und Vorgabe-Port:
/// <list type="bullet">
///   <item><description><c>tds</c> – TDS (SQL Server), Port 1433 (eigener ADO.NET-Treiber <c>MelsaNoTdsClient</c>)</description></item>
///   <item><description><c>ksql</c> – KSQL, Port 1333 (eigener ADO.NET-Treiber <c>MelsaNoKsqlClient</c>)</description></item>
///   <item><description><c>graphql</c> – GraphQL über HTTP(S), Port 4000</description></item>
///   <item><description><c>sparql</c> – SPARQL über HTTP(S), Port 4000</description></item>
///   <item><description><c>influx</c> – InfluxDB über HTTP(S), Port 8086</description></item>
///   <item><description><c>mysql</c> – MySQL, Port 3306 (eigener ADO.NET-Treiber <c>MelsaNoMySqlClient</c>)</description></item>
///   <item><description><c>mariadb</c> – MariaDB, Port 3307 (Abkömmling von MySQL, gleicher Treibercode, eigener Vorgabe-Port)</description></item>
///   <item><description><c>postgres</c> – PostgreSQL, Port 5432 (eigener ADO.NET-Treiber <c>MelsaNoPostgreSqlClient</c>)</description></item>
///   <item><description><c>redis</c> – Redis (RESP), Port 6379 (schlanker eigener Client; <c>--query</c> ist der Befehl, z. B. <c>melsano query --port redis … --query "GET schlüssel"</c>)</description></item>
/// </list>
/// </remarks>
internal static class Programm
{
    /// <summary>Programmeinstieg; gibt den Ergebnisschlüssel zurück (0 = Erfolg, 2 = falscher Aufruf, 1 = Fehler).</summary>
    private static async Task<int> Main(string[] args)
    {
        // The full argument array is the default, so a call without a mode word such as melsano
        // --port tds --host x --query "…" is handled as a query.
        string[] baseArgs = args;
        bool bulked = false;
        if (args.Length > 0 && string.Equals(args[0], "bulk", StringComparison.OrdinalIgnoreCase))
        {
            baseArgs = args[1..];
            bulked = true;
        }
        else if (args.Length > 0 && string.Equals(args[0], "query", StringComparison.OrdinalIgnoreCase))
        {
            baseArgs = args[1..];
        }
        // The !bulked guard only skips a pointless comparison: args[0] can match only one of the
        // three mode words.
        var istShell = !bulked && args.Length > 0 && string.Equals(args[0], "shell", StringComparison.OrdinalIgnoreCase);
        if (istShell)
            baseArgs = args[1..];

        if (bulked)
            return await BulkAsync(baseArgs).ConfigureAwait(false);
        if (istShell)
            return await ShellAsync(baseArgs).ConfigureAwait(false);

        // abfrageNoetig: true makes --query or --file mandatory here, unlike the shell, which
        // parses the same options with false.
        var ergebnis = Argumente.Argumente.Lies(baseArgs, abfrageNoetig: true);
        // Help is checked before errors, so when Lies reports a help request the help is printed
        // and 0 returned even if Fehler is also set.
        if (ergebnis.Hilfe)
        {
            Hilfe(Console.Out);
            return 0;
        }
        // A usable call needs both parsed options and no error text, and anything else ends with
        // exit code 2. The fallback text covers a missing Optionen with a null Fehler.
        if (ergebnis.Optionen is not { } basisOptionen || ergebnis.Fehler is not null)
        {
            await Console.Error.WriteLineAsync(ergebnis.Fehler ?? "Falscher Aufruf.").ConfigureAwait(false);
            await Console.Error.WriteLineAsync("melsano query --help zeigt die Hilfe.").ConfigureAwait(false);
            return 2;
        }
        // Only the password is replaced, on a copy made with the with expression. A password given
        // with -p stays as it is.
        var optionen = basisOptionen with { Kennwort = Kennwort(basisOptionen) };

        try
        {
            // A file takes precedence over --query. When Abfragedatei is null, Abfrage is taken as
            // non-null.
            string abfrage = optionen.Abfragedatei is not null
                ? await File.ReadAllTextAsync(optionen.Abfragedatei!).ConfigureAwait(false)
                : optionen.Abfrage!;
            using Stream ausgabe = optionen.Ausgabedatei is { } datei ? File.Create(datei) : Console.OpenStandardOutput();
            // The stream is disposed when the try block ends, whether it is the -o file, which
            // File.Create truncates if it exists, or standard output. A true result means some
            // access message reported an error, so the process exits with 1 even though output was
            // written.
            return await FuehreUndGibAusAsync(ausgabe, optionen, abfrage).ConfigureAwait(false) ? 1 : 0;
        }
        catch (Exception ex)
        {
            // Any exception, from reading the --file, creating the output file, connecting or
            // formatting, is reduced to its message and exit code 1.
            await Console.Error.WriteLineAsync("Fehler: " + ex.Message).ConfigureAwait(false);
            return 1;
        }
    }

    /// <summary>
    /// Führt den Massenimport (<c>bulk</c>-Unterbefehl) aus: den Massenkopierstrom des TDS-Servers, den Kopierstrom
    /// <c>FROM STDIN</c> von PostgreSQL, <c>LOAD DATA LOCAL INFILE</c> von MySQL/MariaDB oder das Line-Protokoll von
    /// InfluxDB.
    /// </summary>
    private static async Task<int> BulkAsync(string[] args)
    {
        var ergebnis = BulkArgumente.Lies(args);
        if (ergebnis.Hilfe)
        {
            BulkHilfe(Console.Out);
            return 0;
        }
        if (ergebnis.Optionen is not { } basisOptionen || ergebnis.Fehler is not null)
        {
            await Console.Error.WriteLineAsync(ergebnis.Fehler ?? "Falscher Aufruf.").ConfigureAwait(false);
            await Console.Error.WriteLineAsync("melsano bulk --help zeigt die Hilfe.").ConfigureAwait(false);
            return 2;
        }
        // The bulk password is resolved by BulkKennwort, which unlike Kennwort does not skip
        // resolution when a token is given.
        var optionen = basisOptionen with { Kennwort = BulkKennwort(basisOptionen) };
        // The progress line is printed only when standard input is a terminal, and it goes to
        // standard error.
        if (!Console.IsInputRedirected)
            await Console.Error.WriteLineAsync($"Import in {optionen.Tabelle} an {optionen.Host}:{optionen.WirksamerPort} aus {optionen.Datei} ({optionen.Art}).").ConfigureAwait(false);

        try
        {
            BulkAusfuehrer.BulkErgebnis ergebnis2 = await BulkAusfuehrer.FuehreAsync(optionen, CancellationToken.None).ConfigureAwait(false);
            // The importer's summary is written to standard error, and the exit code is 0 whenever
            // FuehreAsync returns without throwing.
            await Console.Error.WriteLineAsync(ergebnis2.Beschreibung).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync("Fehler: " + ex.Message).ConfigureAwait(false);
            return 1;
        }
    }

    /// <summary>Das Kennwort eines <c>bulk</c>-Aufrufs: die übergebene Angabe, sonst die Umgebungsvariable, sonst die Eingabeaufforderung.</summary>
    private static string? BulkKennwort(BulkOptionen optionen)
    {
        // No lookup happens when a password was given or no user name is set, and the given value,
        // possibly null, is returned unchanged.
        if (optionen.Kennwort is not null || optionen.Benutzer is not { Length: > 0 })
            return optionen.Kennwort;
        string? umgebung = Environment.GetEnvironmentVariable("MELSANO_KENNWORT");
        if (umgebung is { Length: > 0 })
            return umgebung;
        // Console.ReadKey cannot read redirected input, so with piped standard input no prompt is
        // tried and null is returned.
        return Console.IsInputRedirected ? null : LiesKennwort();
    }

    /// <summary>
    /// Führt die interaktive Schleife aus (<c>shell</c>-Unterbefehl): es wird zeilenweise gelesen, jede Zeile läuft über
    /// denselben Abfragepfad wie <c>query</c>, die Ausgabe geht auf die Standardausgabe. Beendet wird
    /// mit <c>\q</c>, <c>exit</c> oder Dateiende (Strg+D/Strg+Z); <c>\format …</c> stellt das Ausgabeformat unterwegs um.
    /// </summary>
    private static async Task<int> ShellAsync(string[] args)
    {
        // Options are parsed without requiring --query or --file, because the queries come from
        // the input lines.
        var ergebnis = Argumente.Argumente.Lies(args, abfrageNoetig: false);
        if (ergebnis.Hilfe)
        {
            ShellHilfe(Console.Out);
            return 0;
        }
        // Only a missing Optionen is treated as an invalid call here; a Fehler text next to parsed
        // options does not stop the shell.
        if (ergebnis.Optionen is not { } basisOptionen)
        {
            await Console.Error.WriteLineAsync(ergebnis.Fehler ?? "Falscher Aufruf.").ConfigureAwait(false);
            await Console.Error.WriteLineAsync("shell --help zeigt die Hilfe.").ConfigureAwait(false);
            return 2;
        }
        var optionen = basisOptionen with { Kennwort = Kennwort(basisOptionen) };

        // Prompts, the banner and format confirmations appear only when standard input is a
        // terminal, so piped scripts produce only result output on standard output.
        bool mitPrompt = !Console.IsInputRedirected;
        if (mitPrompt)
            await Console.Error
                .WriteLineAsync($"melsano-Shell – Zugang {optionen.Art} an {optionen.Host}:{optionen.WirksamerPort.ToString(CultureInfo.InvariantCulture)}, Format {optionen.Format}. „\\q“ beendet, „\\help“ hilft.")
                .ConfigureAwait(false);

        // A single standard output stream serves the whole session and is disposed when the loop
        // ends.
        await using Stream ausgabe = Console.OpenStandardOutput();
        var puffer = new StringBuilder();
        while (true)
        {
            if (mitPrompt)
                await Console.Error.WriteAsync(puffer.Length == 0 ? "ksql> " : "  ... ").ConfigureAwait(false);
            // A null line means end of input, which ends the session just as \q does.
            string? zeile = await Console.In.ReadLineAsync().ConfigureAwait(false);
            if (zeile is null)
                break;
            // Ein Zeilenende mit Schraegstrich geht in der naechsten Zeile weiter.
            if (zeile.EndsWith('\\'))
            {
                // The trailing backslash is dropped and a newline is kept. For example "SELECT 1
                // \" followed by "FROM t" yields the statement "SELECT 1 \nFROM t".
                puffer.Append(zeile, 0, zeile.Length - 1).Append('\n');
                continue;
            }
            puffer.Append(zeile);
            // eingabe is the untrimmed text that is later sent to the access. The trimmed copy is
            // used only to detect blank lines and shell commands.
            string eingabe = puffer.ToString();
            puffer.Clear();
            string abfrage = eingabe.Trim();
            if (abfrage.Length == 0)
                continue;
            // The exit words must match exactly after trimming and are case-sensitive, so "EXIT"
            // is sent as a query.
            if (abfrage is "\\q" or "\\quit" or "exit" or "quit")
                break;
            if (abfrage is "\\help" or "\\h" or "\\?")
            {
                ShellHilfe(Console.Error);
                continue;
            }
            // The "\f " prefix needs a following space, and trimming has already removed trailing
            // blanks. So a bare "\f" does not match and is sent as a query, while "\format" with
            // no argument reaches the usage message.
            if (abfrage.StartsWith("\\format", StringComparison.Ordinal) || abfrage.StartsWith("\\f ", StringComparison.Ordinal))
            {
                // A null separator array splits on any whitespace, so "\f   json" gives ["\f",
                // "json"] and teile[1] is the format name.
                var teile = abfrage.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (teile.Length >= 2 && Argumente.Argumente.LiesFormatOeffentlich(teile[1]) is { } neu)
                {
                    // The new format holds only for the rest of this session, because the loop
                    // keeps working with the replaced copy of optionen.
                    optionen = optionen with { Format = neu };
                    if (mitPrompt)
                        await Console.Error.WriteLineAsync($"Format jetzt {neu}.").ConfigureAwait(false);
                }
                else
                    await Console.Error.WriteLineAsync("Aufruf: \\format text|json|csv|xml|xlsx").ConfigureAwait(false);
                // A format command is never sent to the access, whether it succeeded or not.
                continue;
            }
            try
            {
                // The error flag is ignored here, because in the shell access messages are already
                // printed and do not change the exit code.
                await FuehreUndGibAusAsync(ausgabe, optionen, eingabe).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failing statement does not end the session: its message is printed and the
                // loop reads the next line.
                await Console.Error.WriteLineAsync("Fehler: " + ex.Message).ConfigureAwait(false);
            }
        }
        // The shell returns 0 once the options are valid, however many statements failed.
        return 0;
    }

    /// <summary>
    /// Führt die Abfrage aus und schreibt das Ergebnis auf <paramref name="stdout"/>. Meldungen der Zugänge
    /// (Ablaufhinweise) gehören auf den Fehlerstrom. Gibt zurück, ob eine Meldung einen Fehler meldet.
    /// </summary>
    private static async Task<bool> FuehreUndGibAusAsync(Stream stdout, Optionen optionen, string abfrage)
    {
        // The query runs to completion without cancellation before anything is written.
        Abfrageergebnis ergebnis = await ZugangsAusfuehrer.FuehreAsync(optionen, abfrage, CancellationToken.None).ConfigureAwait(false);
        // Access messages are written to standard error before the result, so in a terminal they
        // appear above the formatted output.
        foreach (var meldung in ergebnis.Meldungen)
            await Console.Error.WriteLineAsync(meldung.Text).ConfigureAwait(false);
        // The whole result is formatted into one byte array in memory and then written in a single
        // call. Large results are therefore held fully in memory.
        byte[] bildMenge = Formatierer.Schreibe(ergebnis, optionen.Format);
        await stdout.WriteAsync(bildMenge).ConfigureAwait(false);
        return ergebnis.HatFehler;
    }

    /// <summary>Das für den Verbindungsaufbau nutzbare Kennwort: die übergebene Angabe, sonst Umgebungsvariable, sonst Eingabeaufforderung.</summary>
    private static string? Kennwort(Optionen optionen)
    {
        // No lookup happens when a password was given, a non-empty token is set, or no user name
        // is given. For example "--token t -u x" keeps the password null, while "-u x" alone goes
        // on to the environment variable.
        if (optionen.Kennwort is not null || (optionen.Token is { Length: > 0 }) || (optionen.Benutzer is not { Length: > 0 }))
            return optionen.Kennwort;
        string? umgebung = Environment.GetEnvironmentVariable("MELSANO_KENNWORT");
        // An empty environment variable counts as unset and falls through to the prompt.
        if (umgebung is { Length: > 0 })
            return umgebung;
        // Console.ReadKey cannot read redirected input, so with piped standard input no prompt is
        // tried and null is returned.
        return Console.IsInputRedirected ? null : LiesKennwort();
    }

    /// <summary>Liest ein Kennwort ohne Echo vom Terminal; ein Zeilenende beendet.</summary>
    private static string? LiesKennwort()
    {
        // The prompt goes to standard error so it never mixes with result data on standard output.
        Console.Error.Write("Kennwort: ");
        var puffer = new StringBuilder();
        while (true)
        {
            // intercept: true keeps the key from being echoed, so the password never appears on
            // screen.
            var taste = Console.ReadKey(intercept: true);
            if (taste.Key == ConsoleKey.Enter)
            {
                Console.Error.WriteLine();
                break;
            }
            if (taste.Key == ConsoleKey.Backspace)
            {
                // A backspace on an empty buffer is ignored instead of shrinking the length below
                // zero.
                if (puffer.Length > 0)
                    puffer.Length--;
                continue;
            }
            // Other control keys such as Tab or Escape are dropped and never become part of the
            // password.
            if (char.IsControl(taste.KeyChar))
                continue;
            puffer.Append(taste.KeyChar);
        }
        // Pressing Enter at once returns the empty string, not null.
        return puffer.ToString();
    }

    private static void TrySetzeUtf8()
    {
        // Ein nicht verfügbares Terminal lässt sich nicht umstellen; OutputEncoding wirft dann eine IOException.
        try
        {
            Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The query help is written to whichever writer is passed in; Main passes standard output.
    /// </summary>
    private static void Hilfe(TextWriter aus)
    {
        aus.WriteLine("melsano – einheitliches Abfrage-Werkzeug für MelsaNo-Zugänge (Kurzform: ksql)");
        aus.WriteLine();
        aus.WriteLine("Aufruf:");
        aus.WriteLine("  melsano query --port <zugang> --host <rechner> [optionen] (--query \"…\" | --file <datei>)");
        aus.WriteLine("  melsano bulk  --host <rechner> --tabelle <ziel> --datei <csv> [optionen]   (Datei-Massenimport: TDS, PostgreSQL, MySQL, MariaDB)");
        aus.WriteLine("  melsano shell --port <zugang> --host <rechner> [optionen]                 (interaktive Schleife)");
        aus.WriteLine("  (bulk --help bzw. shell --help zeigen die Optionen.)");
        aus.WriteLine();
        aus.WriteLine("Zugang (--port):");
        aus.WriteLine("  tds       TDS, Vorgabe-Port 1433 (eigener ADO.NET-Treiber)");
        aus.WriteLine("  ksql      KSQL, Vorgabe-Port 1333 (eigener ADO.NET-Treiber)");
        aus.WriteLine("  graphql   GraphQL über HTTP(S), Vorgabe-Port 4000");
        aus.WriteLine("  sparql    SPARQL über HTTP(S), Vorgabe-Port 4000");
        aus.WriteLine("  influx    InfluxDB über HTTP(S), Vorgabe-Port 8086");
        aus.WriteLine("  mysql     MySQL, Vorgabe-Port 3306 (eigener ADO.NET-Treiber)");
        aus.WriteLine("  mariadb   MariaDB, Vorgabe-Port 3307 (eigener ADO.NET-Treiber)");
        aus.WriteLine("  postgres  PostgreSQL, Vorgabe-Port 5432 (eigener ADO.NET-Treiber)");
        aus.WriteLine("  redis     Redis (RESP), Vorgabe-Port 6379 (schlanker eigener Client; --query ist der Befehl, z. B. \"GET schlüssel\")");
        aus.WriteLine();
        aus.WriteLine("Optionen:");
        aus.WriteLine("  --host <name>       Rechnername oder IP-Adresse (nötig)");
        aus.WriteLine("  --tds-port <n>      TCP-Port statt des Vorgabe-Ports");
        aus.WriteLine("  -u, --user <name>   Anmeldename");
        aus.WriteLine("  -p, --password <k>  Kennwort (sonst aus MELSANO_KENNWORT oder interaktiv)");
        aus.WriteLine("  --token <t>         Bearer-Token statt Kennwort (SPARQL/Influx)");
        aus.WriteLine("  --db <name>         Datenbank bzw. Bucket");
        aus.WriteLine("  --format <f>        text (Vorgabe), json, csv, xml, xlsx");
        aus.WriteLine("  -o, --output <datei> Ausgabedatei statt stdout");
        aus.WriteLine("  --query \"…\"         die Abfrage als Text");
        aus.WriteLine("  --file <datei>      die Abfrage aus einer Datei");
        aus.WriteLine("  --unsicher          ein selbst ausgestelltes Zertifikat ohne Prüfung annehmen");
        aus.WriteLine("  -h, --help          diese Hilfe");
        aus.WriteLine();
        aus.WriteLine("Hinweis: GraphQL und SPARQL-CONSTRUCT liefern verschachteltes JSON; csv/xlsx/xml nur bei flacher Liste.");
    }

    /// <summary>
    /// The bulk help is printed to standard output when bulk is called with --help.
    /// </summary>
    private static void BulkHilfe(TextWriter aus)
    {
        aus.WriteLine("melsano bulk – Datei-Massenimport in eine Tabelle (TDS-Massenkopierstrom, PostgreSQL COPY, MySQL/MariaDB LOAD DATA LOCAL INFILE)");
        aus.WriteLine();
        aus.WriteLine("Aufruf:");
        aus.WriteLine("  melsano bulk --host <rechner> --tabelle <ziel> --datei <csv> (--kopf | --spalten a,b,c) [optionen]");
        aus.WriteLine("  melsano bulk --port influx --host <rechner> --db <bucket> --datei <punkte.lp> [optionen]");
        aus.WriteLine();
        aus.WriteLine("Optionen:");
        aus.WriteLine("  --port <zugang>      tds (Vorgabe, Massenkopierstrom), postgres (COPY FROM STDIN), mysql/mariadb (LOAD DATA LOCAL INFILE) oder influx (Line-Protokoll)");
        aus.WriteLine("  --host <name>        Rechnername oder IP-Adresse (nötig)");
        aus.WriteLine("  --tds-port <n>       TCP-Port statt des Vorgabeports (TDS 1433, PostgreSQL 5432, MySQL 3306, MariaDB 3307, Influx 8086)");
        aus.WriteLine("  -t, --tabelle <ziel> die Zieltabelle, z. B. dbo.Kunden (TDS/PostgreSQL/MySQL nötig; bei Influx entfällt sie)");
        aus.WriteLine("  -f, --datei <csv>    die Quelldatei (nötig; bei Influx eine Line-Protokoll-Datei)");
        aus.WriteLine("  --kopf               die erste Zeile ist die Kopfzeile mit den Spaltennamen (TDS/PostgreSQL/MySQL)");
        aus.WriteLine("  --spalten a,b,c      die Zielspalten in der Reihenfolge der Felder (statt oder zusätzlich zu --kopf)");
        aus.WriteLine("  --trenner <z>        Feldtrenner (ein Zeichen oder \\t), Vorgabe Komma (TDS/PostgreSQL)");
        aus.WriteLine("  --null <text>        dieser Text im Feld bedeutet NULL (TDS/PostgreSQL)");
        aus.WriteLine("  --leer-ist-text      ein leeres Feld ist der leere Text statt NULL (nur TDS)");
        aus.WriteLine("  --stapel <n>         so viele Zeilen je Strom/POST (TDS und Influx; Vorgabe 10000)");
        aus.WriteLine("  -u, --user <name>    Anmeldename");
        aus.WriteLine("  -p, --password <k>   Kennwort (sonst aus MELSANO_KENNWORT oder interaktiv)");
        aus.WriteLine("  --token <t>          Token statt Kennwort (Influx; ohne Benutzer dient er als Name)");
        aus.WriteLine("  --org <name>         Organisation (Influx 2.x/Flux)");
        aus.WriteLine("  --db <name>          Datenbank bzw. Bucket (Influx)");
        aus.WriteLine("  --unsicher           ein selbst ausgestelltes Zertifikat ohne Prüfung annehmen");
        aus.WriteLine("  -h, --help           diese Hilfe");
        aus.WriteLine();
        aus.WriteLine("TDS: die Spaltentypen holt das Werkzeug aus dem Zielschema. PostgreSQL und Influx: der Server parst die Datei.");
    }

    /// <summary>
    /// From shell --help this text goes to standard output, and from \help inside the loop to
    /// standard error, so the result stream of a session holds only query output.
    /// </summary>
    private static void ShellHilfe(TextWriter aus)
    {
        aus.WriteLine("melsano shell – interaktive Schleife auf einem Zugang (jede Zeile ist eine Abfrage bzw. ein Befehl)");
        aus.WriteLine();
        aus.WriteLine("Aufruf:");
        aus.WriteLine("  melsano shell --port <zugang> --host <rechner> [optionen]");
        aus.WriteLine();
        aus.WriteLine("Es gelten dieselben Verbindungs- und Formatoptionen wie bei query (ohne --query/--file).");
        aus.WriteLine("Eine Zeile, die auf \\ endet, wird in der nächsten fortgesetzt.");
        aus.WriteLine();
        aus.WriteLine("In der Schleife:");
        aus.WriteLine("  \\format <f>   das Ausgabeformat umstellen (text|json|csv|xml|xlsx)");
        aus.WriteLine("  \\help         diese Hilfe");
        aus.WriteLine("  \\q, exit      beenden (auch Dateiende/Strg+D)");
    }
}
