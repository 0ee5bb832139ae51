/*
 * Describes the virtual-table modules fts3, fts4, fts5, rtree and rtree_i32. Art maps a module
 * name to a private code, and every public method switches on that code. Spalten rebuilds the
 * column list a module derives from the arguments of its create statement, and Schattenendungen
 * gives the name endings of its shadow tables. Unknown modules get empty results from both.
 */
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Die bekannten Module virtueller Tabellen: welche Spalten ihre Tabellen haben und welche Endungen ihre
/// Schattentabellen tragen.
/// </summary>
internal static class Module
{
    /// <summary>
    /// The code for every name that Art does not match.
    /// </summary>
    private const int Unbekannt = 0;
    private const int Fts3 = 3;
    private const int Fts4 = 4;
    private const int Fts5 = 5;
    private const int Rtree = 6;
    private const int Rtree32 = 7;

    /// <summary>Ist das Modul bekannt?</summary>
    internal static bool Bekannt(string modul)
    {
        return Art(modul) != Unbekannt;
    }

    /// <summary>Die Endungen der Schattentabellen des Moduls.</summary>
    internal static string[] Schattenendungen(string modul)
    {
        // Example: for fts5 the endings are data, idx, content, docsize and config.
        return Art(modul) switch
        {
            Fts3 or Fts4 => new[] { "content", "segments", "segdir", "docsize", "stat" },
            Fts5 => new[] { "data", "idx", "content", "docsize", "config" },
            Rtree or Rtree32 => new[] { "node", "parent", "rowid" },
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Die Spalten der virtuellen Tabelle, wie sie das Modul aus den Argumenten des Anlegebefehls bildet.
    /// </summary>
    internal static List<Spalte> Spalten(string modul, string tabelle, List<Modulargument> argumente)
    {
        int art = Art(modul);
        var ergebnis = new List<Spalte>();
        if (art is Fts3 or Fts4 or Fts5)
        {
            // Each full-text argument that is not an option becomes a Blob column named by its
            // first token. A hidden column named after the table follows them.
            foreach (Modulargument a in argumente)
            {
                // Optionen wandern nicht in die Spaltentafel.
                if (IstOption(a))
                {
                    continue;
                }

                ergebnis.Add(new Spalte { Name = a.Zeichen[0].Wert, Affinitaet = Affinitaetsart.Blob });
            }

            ergebnis.Add(Versteckt(tabelle));
            // FTS5 adds a hidden rank column. FTS3 and FTS4 add a hidden docid column and the
            // language-id column.
            if (art == Fts5)
            {
                ergebnis.Add(Versteckt("rank"));
            }
            else
            {
                string sprache = "__langid";
                // A languageid = name argument renames the language-id column; with several such
                // arguments, the last one wins.
                foreach (Modulargument a in argumente)
                {
                    if (a.Zeichen.Count >= 3 && a.Zeichen[0].Ist("languageid") && a.Zeichen[1].IstZeichen("=") && a.Zeichen[2].IstName)
                    {
                        sprache = a.Zeichen[2].Wert;
                    }
                }

                ergebnis.Add(Versteckt("docid"));
                ergebnis.Add(Versteckt(sprache));
            }
        }
        else if (art is Rtree or Rtree32)
        {
            // Types follow argument position: the first argument is INT and later ones are REAL,
            // or all are INT for rtree_i32. Example: rtree(id, minX, maxX) gives id INT, minX
            // REAL, maxX REAL.
            for (int i = 0; i < argumente.Count; i++)
            {
                List<Token> zeichen = argumente[i].Zeichen;
                // A '+' followed by a name marks an auxiliary column; a lone '+' falls through to
                // the typed case.
                if (zeichen[0].IstZeichen("+") && zeichen.Count > 1)
                {
                    // Eine Zusatzspalte trägt keinen Typ.
                    ergebnis.Add(new Spalte { Name = zeichen[1].Wert, Affinitaet = Affinitaetsart.Blob });
                    continue;
                }

                var n = i == 0 || art == Rtree32 ? "INT" : "REAL";
                ergebnis.Add(new Spalte { Name = zeichen[0].Wert, Typ = n, Affinitaet = Affinitaet.Aus(n) });
            }
        }

        return ergebnis;
    }

    private static bool IstOption(Modulargument a)
    {
        // An argument counts as an option if any of its tokens is '=' or if its first token is
        // tokenize, which also covers tokenize given without '='.
        foreach (Token z in a.Zeichen)
        {
            if (z.IstZeichen("="))
            {
                return true;
            }
        }

        return a.Zeichen[0].Ist("tokenize");
    }

    /// <summary>Eine versteckte Spalte.</summary>
    private static Spalte Versteckt(string name)
    {
        return new Spalte { Name = name, Versteckt = 1, Affinitaet = Affinitaetsart.Blob };
    }

    private static int Art(string modul)
    {
        if (Namen.Gleich(modul, "fts3"))
        {
            return Fts3;
        }

        if (Namen.Gleich(modul, "fts4"))
        {
            return Fts4;
        }

        if (Namen.Gleich(modul, "fts5"))
        {
            return Fts5;
        }

        if (Namen.Gleich(modul, "rtree"))
        {
            return Rtree;
        }

        return Namen.Gleich(modul, "rtree_i32") ? Rtree32 : Unbekannt;
    }
}
