/*
 * Turns the arguments that follow import into a BulkOptionen record, an error message, or a
 * request for help. Lies walks the list once with index i; switches without a value set flags
 * directly, and Wert consumes the next argument for switches that take one. An unknown argument or
 * a missing or invalid value stops the parsing at once. After the loop, required settings are
 * checked, and the Influx access skips the table and column checks.
 */
using Wellavik.Data.MelsaNo.Cli.Modell;

namespace Wellavik.Data.MelsaNo.Cli.Argumente;

/// <summary>Ergebnis des Einlesens von <c>import</c>.</summary>
internal sealed record BulkParseergebnis(BulkOptionen? Optionen, string? Fehler, bool Hilfe)
{
    /// <summary>Erfolgreich eingelesenes Ergebnis.</summary>
    public static BulkParseergebnis Erfolg(BulkOptionen optionen) => new(optionen, null, false);

    /// <summary>Fehlerhaftes Ergebnis.</summary>
    public static BulkParseergebnis MitFehler(string fehler) => new(null, fehler, false);

    /// <summary>Anfrage nach der Hilfe.</summary>
    public static BulkParseergebnis HilfeAnzeigen() => new(null, null, true);
}

/// <summary>Liest die Argumente <c>import</c>.</summary>
internal static class BulkArgumente
{
    /// <summary>Liest die Argumente nach <c>import</c>.</summary>
    /// <param name="args">Die Argumente.</param>
    public static BulkParseergebnis Lies(IReadOnlyList<string> args)
    {
        // A null list throws instead of returning an error result, whereas an empty list reaches
        // the checks below and fails with the missing-host message.
        ArgumentNullException.ThrowIfNull(args);

        string? host = null, benutzer = null, kennwort = null, datenbank = null, tabelle = null, datei = null;
        string? spaltenText = null, nullText = null, token = null, organisation = null;
        int? tcpPort = null, stapelgroesse = null;
        // Nullable because an unrecognised --port value is mapped to null in the switch below;
        // without --port the access defaults to Tds.
        Zugangsart? art = Zugangsart.Tds;
        var trenner = ',';
        var kopfzeile = false;
        var leerIstText = false;
        var unsicher = false;
        var kennwortAngegeben = false;

        // Each switch may appear more than once, and a later value overwrites an earlier one:
        // --host a --host b yields b.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                // Returns help as soon as it is reached, so later arguments are ignored, while
                // earlier ones may already have returned an error.
                case "-h" or "--help" or "--hilfe":
                    return BulkParseergebnis.HilfeAnzeigen();

                case "--unsicher" or "--insecure":
                    unsicher = true;
                    break;

                case "--kopf" or "--header":
                    kopfzeile = true;
                    break;

                case "--leer-ist-text":
                    leerIstText = true;
                    break;

                case "--host":
                    // When Wert fails, i is not advanced, so args[i] is still the switch itself
                    // and the message names it.
                    if (!Wert(args, ref i, out host)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt der Rechnername.");
                    break;

                case "--tds-port" or "--tcp-port":
                    if (!Wert(args, ref i, out var portText)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt die Portnummer.");
                    // The value must be an integer from 1 to 65535, so "0" and "70000" are
                    // rejected.
                    if (!int.TryParse(portText, out var port) || port is < 1 or > 65535)
                        return BulkParseergebnis.MitFehler($"'{portText}' ist keine gültige Portnummer (1–65535).");
                    tcpPort = port;
                    break;

                case "--port":
                    if (!Wert(args, ref i, out var zugangText))
                        return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt der Zugang (tds|postgres|mysql|mariadb|influx).");

                    // Matching is case-insensitive, so "PG" and "Postgres" both select PostgreSql.
                    art = zugangText?.ToLowerInvariant() switch
                    {
                        "tds" => Zugangsart.Tds,
                        "postgres" or "postgresql" or "pg" or "psql" => Zugangsart.PostgreSql,
                        "mysql" => Zugangsart.MySql,
                        "maria" or "mariadb" => Zugangsart.MariaDb,
                        "influxdb" or "influx" => Zugangsart.Influx,
                        _ => null
                    };
                    if (art is null)
                        return BulkParseergebnis.MitFehler(
                            $"Der Massenimport kennt den Zugang '{zugangText}' nicht; erlaubt sind tds, postgres, mysql, mariadb und influx.");
                    break;

                case "--token":
                    if (!Wert(args, ref i, out token)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt der Token.");
                    break;

                case "--org" or "--organisation":
                    if (!Wert(args, ref i, out organisation)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt die Organisation.");
                    break;

                case "-u" or "--user" or "--benutzer":
                    if (!Wert(args, ref i, out benutzer)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt der Anmeldename.");
                    break;

                case "-p" or "--password" or "--kennwort":
                    if (!Wert(args, ref i, out kennwort)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt das Kennwort.");
                    kennwortAngegeben = true;
                    break;

                case "--db" or "--datenbank":
                    if (!Wert(args, ref i, out datenbank)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt der Name der Datenbank.");
                    break;

                case "-t" or "--table" or "--tabelle":
                    if (!Wert(args, ref i, out tabelle)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt die Zieltabelle.");
                    break;

                case "-f" or "--file" or "--datei":
                    if (!Wert(args, ref i, out datei)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt der Dateiname.");
                    break;

                case "--sep" or "--trenner" or "--feldtrenner":
                    // If Wert failed, trennerText is null and i still points at the switch. If the
                    // value was empty, i has already moved past it, so args[i - 1] is the switch:
                    // "--sep ''" reports --sep.
                    if (!Wert(args, ref i, out var trennerText) || trennerText is not { Length: > 0 })
                        return BulkParseergebnis.MitFehler($"Zu {(trennerText is null ? args[i] : args[i - 1])} fehlt der Feldtrenner.");
                    if (!LiesTrenner(trennerText, out trenner))
                        return BulkParseergebnis.MitFehler($"'{trennerText}' ist kein gültiger Feldtrenner (ein Zeichen, oder \\t für Tabulator).");
                    break;

                case "--spalten" or "--columns":
                    if (!Wert(args, ref i, out spaltenText)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt die Spaltenliste.");
                    break;

                case "--null":
                    if (!Wert(args, ref i, out nullText)) return BulkParseergebnis.MitFehler($"Zu {args[i]} fehlt der NULL-Text.");
                    break;

                case "--batch" or "--stapel":
                    // Same index rule as for the separator: when a value was read but is not an
                    // integer of at least 1, for example "0" or "x", args[i - 1] names the switch.
                    if (!Wert(args, ref i, out var batchText) || !int.TryParse(batchText, out var batch) || batch < 1)
                        return BulkParseergebnis.MitFehler($"Zu {(batchText is null ? args[i] : args[i - 1])} fehlt eine Stapelgrösse (ganze Zahl ab 1).");
                    stapelgroesse = batch;
                    break;

                default:
                    return BulkParseergebnis.MitFehler($"Unbekanntes Argument '{args[i]}'. --help zeigt die Hilfe.");
            }
        }

        // A host made only of spaces counts as missing.
        if (string.IsNullOrWhiteSpace(host)) return BulkParseergebnis.MitFehler("Der Rechner fehlt: --host <Name>.");
        if (string.IsNullOrWhiteSpace(datei)) return BulkParseergebnis.MitFehler("Die Datei fehlt: --datei <Pfad>.");

        var spalten = Spaltenliste(spaltenText);
        // For Influx an absent table becomes an empty string, and neither --spalten nor --kopf is
        // required.
        if (art is not Zugangsart.Influx)
        {
            if (string.IsNullOrWhiteSpace(tabelle)) return BulkParseergebnis.MitFehler("Die Zieltabelle fehlt: --tabelle <Name>.");
            // The column names must come either from --spalten or from a header line; a list such
            // as ",," reduces to null here and counts as absent.
            if (spalten is null && !kopfzeile) return BulkParseergebnis.MitFehler("Die Spalten fehlen: entweder --spalten a,b,c oder --kopf (Kopfzeile).");
        }

        // Without --stapel, 10000 rows per batch are used, the same default as in BulkOptionen.
        return BulkParseergebnis.Erfolg(new BulkOptionen
        {
            Art = art.Value, Host = host, TcpPort = tcpPort, Token = token, Organisation = organisation,
            Benutzer = benutzer, Kennwort = kennwortAngegeben ? kennwort : null, Datenbank = datenbank,
            Tabelle = tabelle ?? string.Empty, Datei = datei, Trenner = trenner, Kopfzeile = kopfzeile,
            Spalten = spalten, NullWert = nullText, LeerIstText = leerIstText,
            Stapelgroesse = stapelgroesse ?? 10000, Unsicher = unsicher
        });
    }

    /// <summary>Liest den Wert des Schalters an der Stelle <paramref name="i"/>.</summary>
    private static bool Wert(IReadOnlyList<string> args, ref int i, out string? wert)
    {
        // The next argument is taken unconditionally, even when it looks like a switch: "--host
        // --kopf" makes "--kopf" the host name.
        if (i + 1 < args.Count)
        {
            wert = args[++i];
            return true;
        }

        wert = null;
        return false;
    }

    /// <summary>Liest den Feldtrenner. Geschrieben wird er als Zeichen, <c>\t</c> oder <c>tab</c>.</summary>
    private static bool LiesTrenner(string text, out char trenner)
    {
        // The out parameter must be assigned on every path; the comma is returned even when the
        // method reports failure.
        trenner = ',';
        // "\\t" is the two characters backslash and t as typed on a shell, not a tab character.
        // "Tab" in mixed case is not accepted.
        if (text is "\\t" or "tab" or "TAB")
        {
            trenner = '\t';
            return true;
        }

        // Any single character is accepted, including a space or a quote; "ab" is rejected.
        if (text is { Length: 1 })
        {
            trenner = text[0];
            return true;
        }

        return false;
    }

    /// <summary>Zerlegt eine durch Komma getrennte Spaltenliste.</summary>
    private static string[]? Spaltenliste(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Splitting " a, ,b " gives ["a", "b"] because blank entries are dropped and the rest are
        // trimmed.
        var spalten = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Returning null for an empty result lets the caller treat "--spalten ," the same as a
        // missing --spalten.
        return spalten.Length > 0 ? spalten : null;
    }
}
