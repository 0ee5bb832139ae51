/*
 * Chooses how one FROM source is read, given the WHERE conjuncts, and returns a Zugriff describing
 * the path together with its plan text ("SCAN …" or "SEARCH … USING …"). Waehle tries these paths
 * in order: rowid equality, rowid IN list, an equality-bound prefix of an index key, a rowid
 * range, and finally a full scan. Seite, Links and IstRowid accept a term only if its other side
 * depends on sources with a lower cursor index and contains no aggregate. The NurVollscan switch
 * is per thread.
 */
namespace Wellavik.Data.Sqlite.Sql;

using System;
using System.Collections.Generic;
using System.Text;
using Wellavik.Data.Sqlite;
using Wellavik.Data.Sqlite.Schema;

// Access planner (upstream where.c whereLoop* / sqlite3WhereBegin).
//
// Decides which path serves a base source: full scan, rowid equality or IN
// list, an index bound by = on a prefix of its key columns, or a rowid range.
// A path is taken only if it yields exactly the rows of the full scan: an
// equality drives an index only with the index column's collation and a
// fitting comparison affinity (Vergleich.Vergleichsaffinitaet).
internal static class Planer {
    // Test switch: forces a full scan for table sources.
    [ThreadStatic]
    internal static bool NurVollscan;

    internal static (Zugriff, string) Waehle(Quelle q, List<Ausdruck> terme, Umgebung u)
    {
        if (NurVollscan && q.Art == Quellart.Tabelle)
        {
            return (Zugriff.Vollscan, "SCAN " + q.Name);
        }
        if (q.Art == Quellart.Sicht)
        {
            return (Zugriff.Vollscan, "SCAN " + q.Name);
        }
        if (q.Art == Quellart.Pragma)
        {
            return (Zugriff.Vollscan, "SCAN " + q.Name + " VIRTUAL TABLE");
        }
        Tabellendefinition t = q.Tabelle;
        // An empty Indiziert means NOT INDEXED. It skips the index step, but the rowid equality,
        // IN and range paths stay available because pflicht is then null.
        bool ohne = q.Indiziert is { Length: 0 };
        // FindeIndex throws for an unknown INDEXED BY name. A resolved name skips the rowid paths
        // and limits the index step to that one index.
        Indexdefinition? pflicht = q.Indiziert is { Length: > 0 } name
            ? FindeIndex(t, name) : null;
        // 1. INTEGER-PRIMARY-KEY-Pfad.
        if (!t.OhneRowid && pflicht == null)
        {
            // The whole list is searched for an equality before any IN term is tried, so `rowid IN
            // (…)` loses to a later `rowid = x`. Among equalities, the first in list order wins.
            foreach (Ausdruck term in terme)
            {
                if (term is Binaerausdruck { Art: Binaerart.Gleich } b)
                {
                    Ausdruck? seite = Seite(q, b.Links, b.Rechts, true, -1);
                    if (seite != null)
                    {
                        Zugriff z = new() { Art = Zugriffsart.RowidGleich };
                        z.Gleich.Add(seite);
                        return (z, "SEARCH " + q.Name
                            + " USING INTEGER PRIMARY KEY (rowid=?)");
                    }
                }
            }
            foreach (Ausdruck term in terme)
            {
                // Only a positive IN qualifies, and every list element must depend on earlier
                // sources only, since each one becomes a rowid lookup.
                if (term is Inausdruck { Nicht: false } i
                    && IstRowid(q, i.Wert)
                    && AlleLinks(i.Liste, q.Index))
                {
                    Zugriff z = new() { Art = Zugriffsart.RowidListe };
                    z.Gleich.AddRange(i.Liste);
                    return (z, "SEARCH " + q.Name
                        + " USING INTEGER PRIMARY KEY (rowid=?)");
                }
            }
        }
        // 2. Index: primary key and indexes; of a WITHOUT ROWID table only its
        // primary key.
        if (!ohne)
        {
            Zugriff? best = null;
            string anzeige = string.Empty;
            List<Indexdefinition> indizes = [];
            if (pflicht != null)
            {
                indizes.Add(pflicht);
            }
            else
            {
                Indexdefinition? prim = t.Primaerindex;
                if (prim != null)
                {
                    indizes.Add(prim);
                }
                foreach (Indexdefinition index in t.Indizes)
                {
                    if (!ReferenceEquals(index, t.Primaerindex))
                    {
                        indizes.Add(index);
                    }
                }
            }
            // With INDEXED BY, this list holds only the named index. Otherwise the primary index
            // comes first, so it wins ties in the strict comparison below.
            foreach (Indexdefinition index in indizes)
            {
                // On a WITHOUT ROWID table, an INDEXED BY naming a secondary index is skipped here
                // and then reaches the error below.
                if (t.OhneRowid && !ReferenceEquals(index, t.Primaerindex))
                {
                    continue;
                }
                // The planner skips a partial index and an unreadable index
                // (whereLoopAddBtreeIndex).
                if (index.Bedingung != null || index.Unlesbar != null)
                {
                    continue;
                }
                Zugriff? z = Indexzugriff(q, index, terme);
                // The candidate with more bound key columns wins, and a tie keeps the earlier one.
                // For example, a primary key binding one column loses to an index binding two.
                if (z != null && (best == null
                    || z.Gleich.Count > best.Gleich.Count))
                {
                    best = z;
                    string bezeichnung = ReferenceEquals(index, t.Primaerindex)
                        ? "PRIMARY KEY" : "INDEX " + index.Name;
                    StringBuilder felder = new();
                    foreach (string feld in best.Feldnamen)
                    {
                        // Separators go only between fields, so columns a and b give "(a=? AND
                        // b=?)".
                        _ = felder.Append(felder.Length == 0 ? string.Empty : " AND ")
                            .Append(feld).Append("=?");
                    }
                    anzeige = $"SEARCH {q.Name} USING {bezeichnung} ({felder})";
                }
            }
            if (best != null)
            {
                return (best, anzeige);
            }
            // A forced index that binds no column is an error rather than a silent scan. The
            // position is converted with +1.
            if (pflicht != null)
            {
                throw new SqliteException(
                    "Kein Abfrageplan möglich: der mit INDEXED BY verlangte "
                    + "Index passt nicht.", Sqlitecode.Error, null, q.Start + 1);
            }
        }
        // 3. Rowid range (upstream whereRangeScanEst), INTEGER PRIMARY KEY of a
        // rowid table only.
        if (!t.OhneRowid)
        {
            // Every rowid comparison against an earlier-source value becomes a bound in Grenzen,
            // with no check for contradictions or duplicates.
            Zugriff z = new() { Art = Zugriffsart.RowidBereich };
            string? von = null;
            string? bis = null;
            foreach (Ausdruck term in terme)
            {
                if (term is Binaerausdruck { Art: Binaerart.Kleiner or Binaerart.KleinerGleich or Binaerart.Groesser or Binaerart.GroesserGleich } b)
                {
                    Binaerart art;
                    // Bounds are normalised so rowid stands on the left: `5 < rowid` is stored as
                    // (5, Groesser), that is rowid > 5.
                    if (IstRowid(q, b.Links) && Links(b.Rechts, q.Index))
                    {
                        z.Grenzen.Add((b.Rechts, b.Art));
                        art = b.Art;
                    }
                    else if (IstRowid(q, b.Rechts) && Links(b.Links, q.Index))
                    {
                        art = Umgekehrt(b.Art);
                        z.Grenzen.Add((b.Links, art));
                    }
                    else
                    {
                        continue;
                    }
                    string sym = art switch
                    {
                        Binaerart.Kleiner => "<",
                        Binaerart.KleinerGleich => "<=",
                        Binaerart.Groesser => ">",
                        _ => ">=",
                    };
                    // ??= keeps only the first lower and first upper bound in the plan text, while
                    // all bounds stay in Grenzen.
                    if (art is Binaerart.Groesser or Binaerart.GroesserGleich)
                    {
                        von ??= "rowid" + sym + "?";
                    }
                    else
                    {
                        bis ??= "rowid" + sym + "?";
                    }
                }
            }
            if (z.Grenzen.Count > 0)
            {
                // With bounds `rowid >= 3` and `rowid < 9`, the text is "rowid>=? AND rowid<?".
                // With only one side, that side stands alone, and at least one side is set here
                // because Grenzen is non-empty.
                string grenzen = von != null && bis != null
                    ? von + " AND " + bis : von ?? bis!;
                return (z, $"SEARCH {q.Name} USING INTEGER PRIMARY KEY ({grenzen})");
            }
        }
        return (Zugriff.Vollscan, "SCAN " + q.Name);
    }

    /// <summary>
    /// Searches only t.Indizes with Namen.Gleich and returns the first match. The error carries
    /// position -1.
    /// </summary>
    private static Indexdefinition FindeIndex(Tabellendefinition t, string name)
    {
        foreach (Indexdefinition index in t.Indizes)
        {
            if (Namen.Gleich(index.Name, name))
            {
                return index;
            }
        }
        // Upstream: "no such index", code 1.
        throw new SqliteException("Kein solcher Index: " + name + ".", Sqlitecode.Error, null, -1);
    }

    /// <summary>
    /// Binds key columns in index order and stops at the first one without a usable equality, so
    /// the bound columns always form a key prefix. For index (a, b, c) with terms on a and c, only
    /// a is bound. The result is null when not even the first column matches.
    /// </summary>
    private static Zugriff? Indexzugriff(Quelle q, Indexdefinition index, List<Ausdruck> terme)
    {
        Zugriff z = new() { Art = Zugriffsart.Index, Index = index };
        foreach (Indexspalte ispalte in index.Spalten)
        {
            // The equality walk goes over the key columns only (upstream
            // whereLoopAddBtreeIndex).
            if (!ispalte.Schluessel)
            {
                break;
            }
            // A key column with a negative Cid ends the prefix, since Seite matches column terms
            // by Cid.
            if (ispalte.Cid < 0)
            {
                break;
            }
            // The term comparison must use the collation of the index column.
            Kollation sortierung;
            // An unknown collation on the index column ends the prefix instead of failing the
            // query.
            try
            {
                sortierung = Vergleich.Kollation(ispalte.Kollation, -1);
            }
            catch (SqliteException)
            {
                break;
            }
            Ausdruck? gefunden = null;
            Affinitaetsart? gefundenV = null;
            foreach (Ausdruck term in terme)
            {
                // The first equality conjunct whose collation and comparison
                // affinity fit the index column wins.
                if (term is Binaerausdruck { Art: Binaerart.Gleich } b)
                {
                    Ausdruck? seite = Seite(q, b.Links, b.Rechts, false, ispalte.Cid);
                    if (seite != null)
                    {
                        // gegenseite is the operand that names the indexed column, because Seite
                        // returned the other one.
                        Ausdruck gegenseite = ReferenceEquals(seite, b.Rechts)
                            ? b.Links : b.Rechts;
                        Kollation gegen;
                        try
                        {
                            // A term whose operand collations clash is skipped here, which leaves
                            // its error to the later evaluation.
                            gegen = Ausdruck.Vergleichskollation(b.Links, b.Rechts, b.Start + 1);
                        }
                        catch (SqliteException)
                        {
                            continue;
                        }
                        if (gegen != sortierung)
                        {
                            continue;
                        }
                        // The term matches only if its comparison affinity
                        // fits the affinity of the column side; otherwise the
                        // next term may win.
                        Affinitaetsart? cmp = Vergleich.Vergleichsaffinitaet(gegenseite.Affinitaet, seite.Affinitaet);
                        // A term that does not fit, for example a text comparison against a
                        // numeric column side, is passed over, and a later equality on the same
                        // column may still qualify.
                        if (!AffinitaetPasst(cmp, gegenseite.Affinitaet))
                        {
                            continue;
                        }
                        gefunden = seite;
                        gefundenV = cmp;
                        break;
                    }
                }
            }
            if (gefunden == null)
            {
                break;
            }
            // These five lists grow together with one entry per bound column, so position k in
            // each describes key column k.
            z.Gleich.Add(gefunden);
            z.Affinitaeten.Add(gefundenV);
            z.Kollationen.Add(sortierung);
            z.Absteigend.Add(ispalte.Absteigend);
            // A key column without a name shows as "?=?" in the plan text.
            z.Feldnamen.Add(ispalte.Name ?? "?");
        }
        return z.Gleich.Count > 0 ? z : null;
    }

    /// <summary>
    /// A null or Blob comparison affinity always fits. Text requires a Text column side, and any
    /// numeric comparison affinity requires an Integer, Real or Numeric column side.
    /// </summary>
    private static bool AffinitaetPasst(Affinitaetsart? vergleich, Affinitaetsart? spalte)
        => vergleich switch
        {
            null or Affinitaetsart.Blob => true,
            Affinitaetsart.Text => spalte is Affinitaetsart.Text,
            _ => spalte is Affinitaetsart.Integer or Affinitaetsart.Real or Affinitaetsart.Numeric,
        };

    // The side of an equality that stands against the searched column: the
    // other operand, if it only depends on earlier sources.
    private static Ausdruck? Seite(Quelle q, Ausdruck links, Ausdruck rechts, bool rowid, int cid)
    {
        // Trifft matches either the source's rowid or the column with the given Cid of this very
        // source.
        bool Trifft(Ausdruck e) => rowid
            ? IstRowid(q, e)
            : e is Spaltenausdruck s && ReferenceEquals(s.Quelle, q) && s.Spalte == cid;
        // The left operand is tested first, so in `x.a = x.a` against an earlier source the right
        // operand is returned. An operand from the same or a later source never qualifies.
        if (Trifft(links) && Abfrage.Ebene(rechts) < q.Index && Abfrage.EnthaeltAggregat(rechts) == null)
        {
            return rechts;
        }
        if (Trifft(rechts) && Abfrage.Ebene(links) < q.Index && Abfrage.EnthaeltAggregat(links) == null)
        {
            return links;
        }
        return null;
    }

    /// <summary>
    /// Requires a rowid table and accepts both the implicit rowid (-1) and its declared alias
    /// column.
    /// </summary>
    private static bool IstRowid(Quelle q, Ausdruck e)
        => e is Spaltenausdruck s && ReferenceEquals(s.Quelle, q) && q.HatRowid
            && (s.Spalte == -1 || s.Spalte == q.Tabelle.RowidAlias);

    private static bool Links(Ausdruck e, int index)
        => Abfrage.Ebene(e) < index && Abfrage.EnthaeltAggregat(e) == null;

    private static bool AlleLinks(List<Ausdruck> liste, int index)
        => liste.TrueForAll(e => Links(e, index));

    /// <summary>
    /// Mirrors a comparison for swapped operands. Anything other than the first three kinds, that
    /// is GroesserGleich, becomes KleinerGleich.
    /// </summary>
    private static Binaerart Umgekehrt(Binaerart a) => a switch
    {
        Binaerart.Kleiner => Binaerart.Groesser,
        Binaerart.KleinerGleich => Binaerart.GroesserGleich,
        Binaerart.Groesser => Binaerart.Kleiner,
        _ => Binaerart.KleinerGleich,
    };
}
