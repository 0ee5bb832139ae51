/*
 * Turns the command-line arguments into an Optionen object, or into a result that carries an error
 * message or a request for help. Lies reads the arguments once from left to right. Each option
 * that takes a value pulls the following argument through Wert, which moves the shared loop index
 * forward. The first problem found ends parsing at once, so later arguments are never looked at.
 * Only after the loop does Lies check the required options and the rules between --query, --file
 * and batch mode, and it fills in defaults while building the Optionen object.
 */
using Wellavik.Data.MelsaNo.Cli.Formate;
using Wellavik.Data.MelsaNo.Cli.Modell;

namespace Wellavik.Data.MelsaNo.Cli.Argumente;

/// <summary>
/// Ergebnis des Lesens der Befehlszeile: die Optionen oder eine Fehlermeldung (dann werden
/// Fehler und Hilfe in die Ausgabe geschrieben und das Programm endet mit einem Fehlercode).
/// </summary>
/// <param name="Optionen">Die gelesenen Optionen; bei einer Fehlermeldung <c>null</c>.</param>
/// <param name="Fehler">
/// Eine Fehlermeldung oder <c>null</c>; dann kann die Hilfe als alleiniger Grund für kein Ergebnis
/// vorliegen (<see cref="Hilfe"/>).
/// </param>
/// <param name="Hilfe">
/// <c>true</c>, wenn nur die Hilfe angezeigt und das Programm ohne Fehler beendet werden soll
/// (<c>melsano --help</c> und ähnliches).
/// </param>
internal sealed record Parseergebnis(Optionen? Optionen, string? Fehler, bool Hilfe)
{
    /// <summary>Erfolg.</summary>
    public static Parseergebnis Erfolg(Optionen optionen) => new(optionen, null, false);

    /// <summary>Fehler mit Meldung.</summary>
    public static Parseergebnis MitFehler(string fehler) => new(null, fehler, false);

    /// <summary>Nur Hilfe.</summary>
    public static Parseergebnis HilfeAnzeigen() => new(null, null, true);
}

/// <summary>
/// Liest die Befehlszeile in <see cref="Optionen"/>. Die Ordnung der Optionen ist beliebig;
/// das Kennwort kommt ausdrücklich mit <c>--password</c> — kein Argument ohne Namen.
/// </summary>
internal static class Argumente
{
    /// <summary>
    /// Liest die Befehlszeile. Ein vorstehendes <c>query</c> wird übergangen. Mit
    /// <paramref name="abfrageNoetig"/> = <c>false</c> (Stapelbetrieb) darf weder <c>--query</c>
    /// noch <c>--file</c> angegeben sein.
    /// </summary>
    public static Parseergebnis Lies(IReadOnlyList<string> args, bool abfrageNoetig = true)
    {
        // A null list throws an exception instead of returning a Parseergebnis; an empty list gets
        // through here and fails later because no access type was given.
        ArgumentNullException.ThrowIfNull(args);

        // Each option has its own local. When an option is repeated, the later value overwrites
        // the earlier one, so '--host a --host b' ends with host b.
        Zugangsart? art = null;
        Ausgabeformat? format = null;
        string? rechner = null;
        string? benutzer = null;
        int? tcpPort = null;
        string? kennwort = null;
        string? token = null;
        string? datenbank = null;
        string? ausgabedatei = null;
        string? abfrage = null;
        string? abfragedatei = null;
        var unsicher = false;
        // Set only when the password option was read; the result's Kennwort takes its value from
        // kennwort only while this flag is true.
        var kennwortGegeben = false;

        // i is the shared cursor: Wert increments it through ref to take an option's value, and
        // the loop's own i++ then moves past that value to the next option.
        for (var i = 0; i < args.Count; i++)
        {
            var schluessel = args[i];

            // Ein vorstehendes Schlüsselwort "query" wird übergangen.
            if (i is 0 && string.Equals(schluessel, "query", StringComparison.Ordinal))
            {
                // Only position 0 is skipped; 'query' anywhere else falls into the default case
                // and is reported as an unknown argument.
                continue;
            }

            // Matching is ordinal and case-sensitive, so '--HOST' is unknown; names are never
            // split on '=', so '--host=x' is unknown as well.
            switch (schluessel)
            {
                case "-h" or "--help" or "--hilfe":
                    // Help returns at once and ignores everything after it, but an error earlier
                    // in the list has already returned, so 'foo -h' reports the unknown argument
                    // instead of showing help.
                    return Parseergebnis.HilfeAnzeigen();
                case "--unsicher" or "--insecure":
                    unsicher = true;
                    break;
                case "--port":
                    // The option named --port chooses the access type, not a number; the TCP port
                    // number comes from --tds-port or --tcp-port.
                    if (!Wert(args, ref i, schluessel, out var art_text))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt der Wert (tds|ksql|graphql|sparql|influx|mysql|mariadb|postgres|redis).");
                    }
                    // art_text is non-null here because Wert returned true; LiesArt accepts
                    // aliases in any case, so 'PG' becomes PostgreSql.
                    art = LiesArt(art_text!);
                    if (art is null)
                    {
                        return Parseergebnis.MitFehler($"Unbekannter Zugang '{art_text}'; erlaubt sind tds, ksql, graphql, sparql, influx, mysql, mariadb, postgres, redis.");
                    }
                    break;
                case "--host":
                    if (!Wert(args, ref i, schluessel, out rechner))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt der Rechnername.");
                    }
                    break;
                case "--tds-port" or "--tcp-port":
                    if (!Wert(args, ref i, schluessel, out var port_text))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt die Portnummer.");
                    }
                    // A value that is not an integer, or that lies outside 1 to 65535, is
                    // rejected: '0' and '70000' both fail, while '5432' is stored.
                    if (!int.TryParse(port_text, out var p) || p is < 1 or > 65535)
                    {
                        return Parseergebnis.MitFehler($"'{port_text}' ist keine gültige Portnummer (1–65535).");
                    }
                    tcpPort = p;
                    break;
                case "-u" or "--user" or "--benutzer":
                    if (!Wert(args, ref i, schluessel, out benutzer))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt der Anmeldename.");
                    }
                    break;
                case "-p" or "--password" or "--kennwort":
                    if (!Wert(args, ref i, schluessel, out kennwort))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt das Kennwort.");
                    }
                    kennwortGegeben = true;
                    break;
                case "--token":
                    if (!Wert(args, ref i, schluessel, out token))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt der Token.");
                    }
                    break;
                case "--db" or "--datenbank":
                    if (!Wert(args, ref i, schluessel, out datenbank))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt der Name der Datenbank.");
                    }
                    break;
                case "--format":
                    if (!Wert(args, ref i, schluessel, out var format_text))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt das Format (text|json|csv|xml|xlsx).");
                    }
                    // Format names are lowercased before matching, so 'CSV' works, and 'tabelle'
                    // is accepted as another name for Text.
                    format = LiesFormat(format_text!);
                    if (format is null)
                    {
                        return Parseergebnis.MitFehler($"Unbekanntes Format '{format_text}'; erlaubt sind text, json, csv, xml, xlsx.");
                    }
                    break;
                case "-o" or "--output" or "--ausgabe":
                    if (!Wert(args, ref i, schluessel, out ausgabedatei))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt die Ausgabedatei.");
                    }
                    break;
                case "--query" or "--abfrage":
                    if (!Wert(args, ref i, schluessel, out abfrage))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt der Abfragetext.");
                    }
                    break;
                case "--file" or "--datei":
                    if (!Wert(args, ref i, schluessel, out abfragedatei))
                    {
                        return Parseergebnis.MitFehler($"Zu {schluessel} fehlt der Dateiname.");
                    }
                    break;
                default:
                    return Parseergebnis.MitFehler($"Unbekanntes Argument '{schluessel}'. --help zeigt die Hilfe.");
            }
        }

        // The required checks run in this fixed order, so when several problems exist only the
        // first is reported; the access type is checked before the host.
        if (art is null)
        {
            return Parseergebnis.MitFehler("Der Zugang fehlt: --port tds|ksql|graphql|sparql|influx|mysql|mariadb|postgres|redis.");
        }
        // A host made only of spaces counts as missing.
        if (string.IsNullOrWhiteSpace(rechner))
        {
            return Parseergebnis.MitFehler("Der Rechner fehlt: --host <Name>.");
        }
        // Giving both query sources is an error even in batch mode, because this check comes
        // before abfrageNoetig is looked at.
        if (abfrage is not null && abfragedatei is not null)
        {
            return Parseergebnis.MitFehler("--query und --file schliessen sich aus; nur eines angeben.");
        }
        // In the default mode one of --query and --file must be given; the check above already
        // forbids both.
        if (abfrageNoetig && abfrage is null && abfragedatei is null)
        {
            return Parseergebnis.MitFehler("Die Abfrage fehlt: --query \"…\" oder --file <Datei>.");
        }
        if (!abfrageNoetig && (abfrage is not null || abfragedatei is not null))
        {
            // Im Stapelbetrieb stehen die Abfragen zeilenweise in der Datei selbst; --query/--file
            // lese ich hier also nicht mit — besser ein Fehler als sie still zu verwerfen.
            return Parseergebnis.MitFehler("Die Shell liest die Abfragen zeilenweise; --query/--file sind hier nicht erlaubt.");
        }

        // Format falls back to Text when --format was absent; the other optional values stay null
        // when they were not given.
        return Parseergebnis.Erfolg(new Optionen
        {
            Art = art.Value,
            Host = rechner,
            TcpPort = tcpPort,
            Benutzer = benutzer,
            Kennwort = kennwortGegeben ? kennwort : null,
            Token = token,
            Datenbank = datenbank,
            Format = format ?? Ausgabeformat.Text,
            Ausgabedatei = ausgabedatei,
            Abfrage = abfrage,
            Abfragedatei = abfragedatei,
            Unsicher = unsicher,
        });
    }

    /// <summary>Liest den nächsten Wert einer Option.</summary>
    private static bool Wert(IReadOnlyList<string> args, ref int i, string name, out string? wert)
    {
        // The next argument is always taken as the value, whatever it looks like. With '--user
        // --password x', the user becomes '--password' and x is then reported as an unknown
        // argument.
        if (i + 1 < args.Count)
        {
            // The pre-increment moves the caller's cursor onto the value, so the caller's loop
            // skips it.
            wert = args[++i];
            return true;
        }

        // At the end of the list the cursor stays where it is, and the caller reports the missing
        // value.
        wert = null;
        return false;
    }

    /// <summary>
    /// Lowercases with the invariant culture before matching, so aliases work in any case; anything
    /// not listed yields null, which Lies reports as an unknown access type.
    /// </summary>
    private static Zugangsart? LiesArt(string text) => text?.ToLowerInvariant() switch
    {
        "tds" => Zugangsart.Tds,
        "ksql" => Zugangsart.Ksql,
        "graphql" or "gql" => Zugangsart.GraphQl,
        "sparql" => Zugangsart.Sparql,
        "influx" or "influxdb" => Zugangsart.Influx,
        "mysql" or "my" => Zugangsart.MySql,
        "mariadb" or "maria" => Zugangsart.MariaDb,
        "postgres" or "postgresql" or "psql" or "pg" => Zugangsart.PostgreSql,
        "redis" or "resp" => Zugangsart.Redis,
        _ => null,
    };

    /// <summary>
    /// Gives code outside this class the same format parsing, including its aliases; an unknown
    /// name returns null.
    /// </summary>
    public static Ausgabeformat? LiesFormatOeffentlich(string text) => LiesFormat(text);

    private static Ausgabeformat? LiesFormat(string text) => text?.ToLowerInvariant() switch
    {
        "text" or "tabelle" => Ausgabeformat.Text,
        "json" => Ausgabeformat.Json,
        "csv" => Ausgabeformat.Csv,
        "xml" => Ausgabeformat.Xml,
        "xlsx" => Ausgabeformat.Xlsx,
        _ => null,
    };
}
