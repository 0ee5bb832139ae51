namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

/// <summary>Erkennt die Form einer SPARQL-Abfrage – ergibt sie eine Tabelle, Wahrheitswerte oder einen Graphen?</summary>
internal static class SparqlForm
{
    /// <summary>Die Änderungsformen – sie ändern den Bestand des Speichers, statt ihn zu befragen.</summary>
    private static readonly string[] Aenderungsformen = ["INSERT", "DELETE", "LOAD", "CLEAR", "CREATE", "DROP", "COPY", "MOVE", "ADD", "WITH"];

    /// <summary>Ob die Abfrage einen Graphen als Ergebnis gibt – CONSTRUCT und DESCRIBE.</summary>
    public static bool IstGraph(string abfrage)
    {
        string? form = ErstesFormwort(abfrage);

        return form is "CONSTRUCT" or "DESCRIBE";
    }

    /// <summary>Ob die Abfrage eine Änderung des Speichers ist – Einfügen, Löschen, Laden.</summary>
    public static bool IstAenderung(string abfrage)
    {
        string? form = ErstesFormwort(abfrage);

        // SELECT, ASK, CONSTRUCT and DESCRIBE are found as forms but are not in this list, so they
        // count as queries.
        return form is not null && Array.IndexOf(Aenderungsformen, form) >= 0;
    }

    /// <summary>Das Wort, das die Form sagt – nach den Vorspännen PREFIX und BASE.</summary>
    private static string? ErstesFormwort(string abfrage)
    {
        List<string> worte = Worte(abfrage);

        for (int i = 0; i < worte.Count; i++)
        {
            string wort = worte[i].ToUpperInvariant();

            switch (wort)
            {
                // Skips the prefix name and its IRI, taken as two separate words.
                case "PREFIX": i += 2; break;
                // Skips the one IRI word after BASE.
                case "BASE": i += 1; break;
                case "SELECT":
                case "INSERT":
                case "DELETE":
                case "CREATE":
                case "LOAD":
                case "DROP":
                case "COPY":
                case "MOVE":
                case "WITH":
                case "ASK":
                case "ADD":
                case "CONSTRUCT":
                case "DESCRIBE":
                case "CLEAR":
                    return wort;

                default:
                    // Any other leading word means the form is unknown.
                    return null;
            }
        }

        return null;
    }

    /// <summary>Die Worte der Abfrage – die Kommentare überspringt sie.</summary>
    private static List<string> Worte(string abfrage)
    {
        List<string> worte = [];

        // Splitting on '\n' alone also works for CRLF text, because Trim removes the trailing
        // '\r'.
        foreach (string zeile in abfrage.Split('\n'))
        {
            string rein = zeile.Trim();

            // Only whole lines starting with '#' are skipped; a '#' later in a line stays among
            // the words.
            if (rein.Length == 0 || rein[0] == '#')
            {
                continue;
            }

            worte.AddRange(rein.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }

        return worte;
    }
}
