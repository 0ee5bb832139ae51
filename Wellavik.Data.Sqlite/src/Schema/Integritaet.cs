/*
 * Runs the integrity check and the quick check over a database file and collects readable
 * messages, up to a given cap. Pruefe first marks the owner of every page that
 * Gesamtdurchlauf.Lies reports, flagging pages claimed twice and pages nobody claims, and then
 * compares header fields with the schema catalog. Only when those stages produced no message does
 * it pass each table with rows on disk to PruefeTabelle. PruefeTabelle checks stored values
 * against NOT NULL and STRICT and, unless the check is quick, compares every rebuildable index
 * with its table. For that comparison each table row and each index entry is reduced to a 64-bit
 * hash by Streuwert, while Reihenfolge checks the order and uniqueness of consecutive index
 * entries.
 */
using System.Globalization;
using System.Text;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Datei;
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// <c>PRAGMA integrity_check</c> und <c>quick_check</c> (C: <c>integrity.c</c>). Die Prüfung geht durchs ganze
/// Schema: erst die Seiten und der Kopf, dann die Zeilen der Tabellen und, ausser bei der schnellen Prüfung,
/// ihre Indizes.
/// </summary>
internal static class Integritaet
{
    /// <summary>Die Vorgabe für die höchste Zahl der Meldungen (<c>mxErr</c>).</summary>
    internal const int VorgabeMeldungen = 100;

    /// <summary>
    /// Returns the findings, at most hoechst of them; an empty list means nothing was found. All
    /// stages append to the one list and later stages look at its count, so their order matters.
    /// </summary>
    internal static List<string> Pruefe(Seitenleser seiten, Schemakatalog katalog, bool schnell, int hoechst)
    {
        var meldungen = new List<string>();
        // A file whose header is empty yields no message at all, and no page is read.
        if (seiten.Kopf.Leer)
        {
            return meldungen;
        }

        // Erst die Seiten: welche Seite gehört wem? Zwei Besitzer heißt Doppelbelegung; eine Seite ohne Besitzer
        // ist ungenutzt, ausser sie ist die Sperrseite oder eine Ptrmap-Seite.
        uint seitenzahl = Math.Min(seiten.Seitenzahl, seiten.Deckel);
        // Indexed directly by page number, so slot 0 stays unused; a nonzero byte marks a page
        // already claimed. Only pages up to the smaller of Seitenzahl and Deckel are tracked.
        var besitzer = new byte[seitenzahl + 1];
        var mehrfach = new List<uint>();
        try
        {
            // The callback receives each page number the walk meets. An error during the walk ends
            // the whole check with that single message.
            Gesamtdurchlauf.Lies(seiten, true, seite =>
            {
                if (seite == 0 || seite > seitenzahl)
                {
                    return;
                }

                // A page that arrives a second time goes into mehrfach; a page met three times
                // lands there twice.
                if (besitzer[seite] != 0)
                {
                    mehrfach.Add(seite);
                }

                besitzer[seite] = 1;
            });
        }
        catch (SqliteException e)
        {
            meldungen.Add(e.Message);
            return meldungen;
        }

        // schon makes sure each page is reported once, even when it appears in mehrfach several
        // times.
        var schon = new HashSet<uint>();
        foreach (uint seite in mehrfach)
        {
            if (schon.Add(seite) && meldungen.Count < hoechst)
            {
                meldungen.Add(string.Create(CultureInfo.InvariantCulture, $"Seite {seite} gehört mehr als einem Besitzer."));
            }
        }

        uint sperr = seiten.Kopf.Sperrseite;
        bool ptrmap = Ptrmap.Vorhanden(seiten.Kopf);
        // The loop stops once the cap is reached, so a file with many unclaimed pages yields at
        // most hoechst messages.
        for (uint i = 1; i <= seitenzahl && meldungen.Count < hoechst; i++)
        {
            if (besitzer[i] != 0 || i == sperr)
            {
                continue;
            }

            // Pointer-map pages are not reached by the page walk, so without this test each of
            // them would be reported as unused; the test starts at page 2.
            if (ptrmap && i >= 2 && Ptrmap.IstPtrmapseite(i, seiten.Nutzbar, sperr))
            {
                continue;
            }

            meldungen.Add(string.Create(CultureInfo.InvariantCulture, $"Seite {i} wird nie benutzt."));
        }

        // Kopf und Schema: die größte Wurzelseite muss sich aus dem Schema ergeben (die Vorgabe ist 1), und die
        // Seitenzahl im Kopf darf die Datei nicht übertreffen.
        Dateikopf kopf = seiten.Kopf;
        // With incremental vacuum on, the header must name a largest root page. Otherwise a
        // nonzero header value must equal the largest Wurzel of all schema objects, starting from
        // 1; objects rooted at 2, 5 and 3 give 5.
        if (kopf.Inkrementell != 0 && kopf.GroessteWurzelseite == 0)
        {
            meldungen.Add("incremental_vacuum ist eingeschaltet, aber der Kopf nennt keine grösste Wurzelseite (Auto-Vacuum aus).");
        }
        else if (kopf.GroessteWurzelseite != 0)
        {
            long gefunden = 1;
            foreach (Schemaobjekt o in katalog.Objekte)
            {
                gefunden = Math.Max(gefunden, o.Wurzel);
            }

            if (gefunden != kopf.GroessteWurzelseite)
            {
                meldungen.Add(string.Create(CultureInfo.InvariantCulture, $"Die grösste Wurzelseite im Schema ist {gefunden}, der Kopf nennt {kopf.GroessteWurzelseite}."));
            }
        }

        // True only when Deckel lowered seitenzahl, that is, when the header claims more pages
        // than the file holds.
        if (seiten.Seitenzahl > seitenzahl && meldungen.Count < hoechst)
        {
            meldungen.Add(string.Create(CultureInfo.InvariantCulture, $"Der Kopf nennt {seiten.Seitenzahl} Seiten, die Datei hat nur {seitenzahl}."));
        }

        // Tabellen und Indizes mit dem Cursor abgehen: jede Zeile gegen ihre Spaltentypen, jeder Index gegen die
        // Tabelle. Nur wenn die Seiten und der Kopf ohne Meldung blieben, sonst stören die Folgemeldungen.
        if (meldungen.Count == 0)
        {
            foreach (Schemaobjekt o in katalog.Objekte)
            {
                if (o is not Tabellendefinition t)
                {
                    continue;
                }

                if (meldungen.Count >= hoechst)
                {
                    break;
                }

                // Tables marked unreadable, virtual tables and tables without a root page are
                // skipped. The quick check passes false for the index comparison.
                if (t.Unlesbar == null && !t.Virtuell && t.Wurzel > 0)
                {
                    PruefeTabelle(seiten, t, !schnell, meldungen, hoechst);
                }
            }
        }

        // The column checks inside a row add messages without looking at the cap, so the list can
        // exceed hoechst; trimming here keeps the maximum.
        if (meldungen.Count > hoechst)
        {
            meldungen.RemoveRange(hoechst, meldungen.Count - hoechst);
        }

        return meldungen;
    }

    /// <summary>
    /// Reads the table once, collecting one hash per row for each index that can be rebuilt, then
    /// walks each such index, hashing its entries the same way and checking their order. The counts
    /// and the sorted hashes must agree.
    /// </summary>
    private static void PruefeTabelle(Seitenleser seiten, Tabellendefinition t, bool mitIndizes, List<string> meldungen, int hoechst)
    {
        var indizes = new List<Indexdefinition>();
        var eintraege = new List<List<ulong>>();
        foreach (Indexdefinition d in t.Indizes)
        {
            // Indexes with a condition, indexes whose root equals the table's and indexes that
            // Bildbar rejects are left out. eintraege[k] always belongs to indizes[k].
            if (mitIndizes && d.Unlesbar == null && d.Bedingung == null && d.Wurzel > 0 && d.Wurzel != t.Wurzel && Bildbar(t, d))
            {
                indizes.Add(d);
                eintraege.Add(new List<ulong>());
            }
        }

        try
        {
            using var zeiger = new Tabellenzeiger(seiten, t);
            bool zeile = zeiger.Erster();
            while (zeile && meldungen.Count < hoechst)
            {
                // A table without a rowid has no row number to name, so its messages say "einer
                // Zeile".
                string? zeilename = t.OhneRowid ? null : string.Create(CultureInfo.InvariantCulture, $"Zeile {zeiger.Rowid}");
                string wo = zeilename ?? "einer Zeile";

                // Spalten: Typ und NOT NULL gegen den abgelegten Wert. Virtuelle Spalten stehen nicht in der
                // Zeile, und die Spalte, die das Rowid vertritt, wird übergangen.
                for (int k = 0; k < t.Spalten.Count; k++)
                {
                    Spalte spalte = t.Spalten[k];
                    if (spalte.Berechnung == Berechnung.Virtuell || k == t.RowidAlias)
                    {
                        continue;
                    }

                    Wert wert = zeiger.Wert(k);
                    // A NULL never fails the STRICT test; it only matters for NOT NULL.
                    if (wert.IstNull)
                    {
                        if (spalte.NichtNull)
                        {
                            meldungen.Add($"NOT NULL verletzt: „{t.Name}“.„{spalte.Name}“ ist NULL in {wo}.");
                        }

                        continue;
                    }

                    // Example: in a STRICT table, a column declared INTEGER that holds the text
                    // '5' is reported with the class Text.
                    if (t.Strikt && !PasstStrikt(spalte.Typ, wert.Klasse))
                    {
                        meldungen.Add($"STRICT verletzt: „{t.Name}“.„{spalte.Name}“ ({spalte.Typ}) hat einen Wert der Art {wert.Klasse} in {wo}.");
                    }
                }

                // Die Einträge der Zeile für jeden Index als Streuwert bilden: das Rowid oder der Wert der Spalte.
                for (int k = 0; k < indizes.Count; k++)
                {
                    // Each entry hash mixes the index columns in definition order. A cid of -1
                    // takes the rowid from the cursor, and any other cid reads the stored column
                    // value.
                    ulong eintrag = Streuwert.Anfang;
                    foreach (Indexspalte glied in indizes[k].Spalten)
                    {
                        eintrag = glied.Cid == -1
                            ? Streuwert.Ganzzahl(eintrag, zeiger.Rowid)
                            : Streuwert.Wert(eintrag, zeiger, glied.Cid, seiten.Kopf.Kodierung);
                    }

                    eintraege[k].Add(eintrag);
                }

                zeile = zeiger.Naechster();
            }
        }
        catch (SqliteException e)
        {
            // A read error ends this table's check and skips its index comparison, because the
            // collected hashes are incomplete.
            meldungen.Add($"Tabelle „{t.Name}“: {e.Message}");
            return;
        }

        for (int k = 0; k < indizes.Count && meldungen.Count < hoechst; k++)
        {
            Indexdefinition d = indizes[k];
            var reihen = new List<ulong>();
            // Each index gets its own Reihenfolge, because the object keeps the previous entry
            // between calls.
            var rahmen = new Reihenfolge(d, seiten.Kopf);
            try
            {
                using var zeiger = new BBaumzeiger(seiten, (uint)d.Wurzel, 1);
                bool zeile = zeiger.Erster();
                while (zeile)
                {
                    Datensatz satz = zeiger.Datensatz;
                    ulong reihe = Streuwert.Anfang;
                    for (int i = 0; i < d.Spalten.Count; i++)
                    {
                        // An entry with fewer fields than the definition has columns hashes each
                        // missing field as NULL. Feld does this when it is given no record.
                        reihe = i < satz.Spaltenzahl
                            ? Streuwert.Feld(reihe, satz, i, seiten.Kopf.Kodierung)
                            : Streuwert.Feld(reihe, null, 0, 0);
                    }

                    reihen.Add(reihe);
                    // Order and uniqueness are checked during the walk in the index's stored
                    // order, and Reihenfolge reports at most one problem per index.
                    string? meldung = rahmen.Pruefe(satz);
                    if (meldung != null && meldungen.Count < hoechst)
                    {
                        meldungen.Add(meldung);
                    }

                    zeile = zeiger.Naechster();
                }
            }
            catch (SqliteException e)
            {
                meldungen.Add($"Index „{d.Name}“: {e.Message}");
                continue;
            }

            // A difference in counts is reported on its own, because the element-wise comparison
            // below needs lists of equal length.
            if (reihen.Count != eintraege[k].Count)
            {
                meldungen.Add(string.Create(CultureInfo.InvariantCulture, $"Index „{d.Name}“ hat {reihen.Count} Einträge, die Tabelle „{t.Name}“ {eintraege[k].Count} Zeilen."));
                continue;
            }

            // After sorting, the match no longer depends on the order of rows or entries. The
            // lists are equal exactly when they hold the same hashes with the same multiplicities.
            reihen.Sort();
            eintraege[k].Sort();
            if (!Gleich(reihen, eintraege[k]))
            {
                meldungen.Add($"Index „{d.Name}“ passt nicht zu den Zeilen von „{t.Name}“ (ein Eintrag fehlt oder ist falsch).");
            }
        }
    }

    /// <summary>Prüft, ob der Index seiner Definition genügt: Einträge in der richtigen Reihenfolge (nach der Kollation,
    /// die Feld für Feld zählt, und Absteigend nur ab Schemaformat 4), keiner ohne Null doppelt bei einer UNIQUE-Definition.</summary>
    private sealed class Reihenfolge
    {
        private readonly Indexdefinition _index;
        private readonly Dateikopf _kopf;
        private readonly Kollation[] _kollationen;
        private readonly bool[] _absteigend;
        /// <summary>
        /// The number of index columns with Schluessel set. Only these columns decide whether two
        /// entries have the same key.
        /// </summary>
        private readonly int _schluessel;
        /// <summary>
        /// The decoded fields of the entry last passed to Pruefe; null before the first call.
        /// </summary>
        private Wert[]? _vorher;
        /// <summary>
        /// Set at the first finding, so later entries of the same index produce no further
        /// messages.
        /// </summary>
        private bool _gemeldet;

        public Reihenfolge(Indexdefinition index, Dateikopf kopf)
        {
            _index = index;
            _kopf = kopf;
            _kollationen = Kollationen(index);
            _absteigend = Absteigend(index, kopf);
            _schluessel = Schluessel(index);
        }

        /// <summary>
        /// Compares the entry with the one before it. Only the first min(fields, definition
        /// columns) values are decoded, and text is decoded with the file's encoding so that the
        /// collations compare strings.
        /// </summary>
        internal string? Pruefe(Datensatz satz)
        {
            var werte = new Wert[Math.Min(satz.Spaltenzahl, _kollationen.Length)];
            for (int i = 0; i < werte.Length; i++)
            {
                werte[i] = satz.Klasse(i) switch
                {
                    Speicherklasse.Ganzzahl => Wert.Ganzzahl(satz.Ganzzahl(i)),
                    Speicherklasse.Real => Wert.Real(satz.Real(i)),
                    Speicherklasse.Text => Wert.Text(Textkodierung.Dekodiere(satz.Bytes(i), _kopf.Kodierung)),
                    Speicherklasse.Blob => Wert.Blob(satz.Bytes(i).ToArray()),
                    _ => Wert.Null,
                };
            }

            Wert[]? vorher = _vorher;
            _vorher = werte;
            // The first entry has nothing to compare with, but it is still stored as _vorher
            // above.
            if (vorher == null || _gemeldet)
            {
                return null;
            }

            // gleich stays true when all compared columns are equal, or when the first difference
            // lies past the key columns.
            bool gleich = true;
            for (int i = 0; i < Math.Min(vorher.Length, werte.Length); i++)
            {
                int c = Vergleich.Vergleiche(vorher[i], werte[i], _kollationen[i]);
                if (_absteigend[i])
                {
                    c = -c;
                }

                if (c > 0)
                {
                    _gemeldet = true;
                    return $"Die Einträge von Index „{_index.Name}“ stehen nicht in der richtigen Reihenfolge.";
                }

                // Example: a UNIQUE index on (a) has one key column. Entries (7, rowid 3) and then
                // (7, rowid 9) are equal at i = 0 and smaller at i = 1, which lies past the key,
                // so gleich stays true and key 7 counts as a duplicate.
                if (c < 0)
                {
                    if (i >= _schluessel)
                    {
                        break;
                    }

                    gleich = false;
                    break;
                }
            }

            // A key that contains a NULL never counts as a duplicate, since NULL values do not
            // collide under UNIQUE.
            if (_index.Eindeutig && gleich && _schluessel > 0 && OhneNull(werte, _schluessel))
            {
                _gemeldet = true;
                return $"Index „{_index.Name}“ ist UNIQUE, enthält aber einen Schlüssel doppelt.";
            }

            return null;
        }

        private static Kollation[] Kollationen(Indexdefinition index)
        {
            var k = new Kollation[index.Spalten.Count];
            for (int i = 0; i < k.Length; i++)
            {
                k[i] = Vergleich.Kollation(index.Spalten[i].Kollation, -1);
            }

            return k;
        }

        private static bool[] Absteigend(Indexdefinition index, Dateikopf kopf)
        {
            var a = new bool[index.Spalten.Count];
            for (int i = 0; i < a.Length; i++)
            {
                // The descending flag counts only from schema format 4 on. In files with an older
                // format, such a column is compared in ascending order.
                a[i] = index.Spalten[i].Absteigend && kopf.Schemaformat >= 4;
            }

            return a;
        }

        private static int Schluessel(Indexdefinition index)
        {
            int n = 0;
            foreach (Indexspalte s in index.Spalten)
            {
                if (s.Schluessel)
                {
                    n++;
                }
            }

            return n;
        }

        private static bool OhneNull(Wert[] werte, int anzahl)
        {
            for (int i = 0; i < Math.Min(anzahl, werte.Length); i++)
            {
                if (werte[i].IstNull)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Compares element by element up to a.Count and then checks the lengths. PruefeTabelle calls
    /// it only after it has confirmed that both counts are equal.
    /// </summary>
    private static bool Gleich(List<ulong> a, List<ulong> b)
    {
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return a.Count == b.Count;
    }

    /// <summary>
    /// Lässt sich der Eintrag einer Zeile in diesen Index aus ihren abgelegten Werten bilden? Nur wenn jedes Glied
    /// das Rowid oder eine gespeicherte Spalte der Tabelle ist; Ausdrücke und virtuelle Spalten nicht.
    /// </summary>
    private static bool Bildbar(Tabellendefinition tabelle, Indexdefinition index)
    {
        // A cid of -1 is the rowid, which every row carries.
        foreach (Indexspalte glied in index.Spalten)
        {
            if (glied.Cid == -1)
            {
                continue;
            }

            // Any other negative cid, or one outside the column list, has no stored value the row
            // could supply.
            if (glied.Cid < 0 || glied.Cid >= tabelle.Spalten.Count)
            {
                return false;
            }

            if (tabelle.Spalten[glied.Cid].Berechnung == Berechnung.Virtuell)
            {
                return false;
            }
        }

        return true;
    }

    private static bool PasstStrikt(string typ, Speicherklasse klasse)
    {
        // Only the five listed type names are enforced, case-insensitively, and any other declared
        // type accepts every class. Example: a column typed 'integer' that holds a Real value
        // fails.
        return typ.ToUpperInvariant() switch
        {
            "INT" or "INTEGER" => klasse == Speicherklasse.Ganzzahl,
            "REAL" => klasse == Speicherklasse.Real,
            "TEXT" => klasse == Speicherklasse.Text,
            "BLOB" => klasse == Speicherklasse.Blob,
            _ => true,
        };
    }

    /// <summary>Der Streuwert eines Wertes: FNV-1a auf das Bild des Wertes, so dass gleiche Werte gleiche
    /// Spuren geben, ohne Rücksicht auf die Textkodierung der Datei.</summary>
    private static class Streuwert
    {
        /// <summary>
        /// The starting value of every hash. Mische tags each value with its class before its
        /// bytes, so equal bytes of different classes give different hashes.
        /// </summary>
        internal const ulong Anfang = 14695981039346656037UL;

        private const ulong Faktor = 1099511628211UL;

        internal static ulong Ganzzahl(ulong h, long v)
        {
            // Tag 1 marks integers; the value's bytes follow from BitConverter.
            return Bytes(Mische(h, 1), BitConverter.GetBytes(v));
        }

        internal static ulong Wert(ulong h, Tabellenzeiger zeiger, int cid, int kodierung)
        {
            Wert wert = zeiger.Wert(cid);
            // A value stored in an overflow chain is read in full by its length, so its hash
            // covers the whole value, just as the index side hashes its whole field.
            if (wert.IstAusgelagert)
            {
                // Eine Zeichenkette oder ein Blob aus der Überlaufkette wird für den Streuwert ganz eingelesen.
                var roh = new byte[zeiger.Laenge(cid)];
                zeiger.LiesTeil(cid, 0, roh);
                return Text(h, wert.Klasse, roh, kodierung);
            }

            // Tags: 0 for NULL, 1 for integer, 2 for real, 3 for text and 4 for blob. Text is
            // hashed as UTF-8 through AlsUtf8.
            return wert.Klasse switch
            {
                Speicherklasse.Null => Mische(h, 0),
                Speicherklasse.Ganzzahl => Ganzzahl(h, wert.AlsGanzzahl),
                Speicherklasse.Real => Real(h, wert.AlsReal),
                Speicherklasse.Text => Bytes(Mische(h, 3), wert.AlsUtf8),
                _ => Bytes(Mische(h, 4), wert.AlsBlob),
            };
        }

        /// <summary>
        /// The index-side counterpart of Wert. For equal values it must give the same hash as Wert,
        /// otherwise a correct index would be reported as not matching its table.
        /// </summary>
        internal static ulong Feld(ulong h, Datensatz? satz, int k, int kodierung)
        {
            if (satz == null)
            {
                return Mische(h, 0);
            }
            return satz.Klasse(k) switch
            {
                Speicherklasse.Null => Mische(h, 0),
                Speicherklasse.Ganzzahl => Ganzzahl(h, satz.Ganzzahl(k)),
                Speicherklasse.Real => Real(h, satz.Real(k)),
                Speicherklasse.Text => Text(h, Speicherklasse.Text, satz.Bytes(k).ToArray(), kodierung),
                _ => Bytes(Mische(h, 4), satz.Bytes(k).ToArray()),
            };
        }

        private static ulong Real(ulong h, double v)
        {
            // Eine Gleitkommazahl ohne Nachkommastellen im Bereich eines Ganzzahlwertes zählt wie die Ganzzahl:
            // eine REAL-Spalte kann 5.0 als Ganzzahl 5 ablegen.
            if (Math.Floor(v) == v && v >= -9.223372036854776E18 && v < 9.223372036854776E18)
            {
                // So 5.0 hashes exactly like 5, with tag 1, while 5.5 keeps tag 2 and its eight
                // bytes.
                return Ganzzahl(h, (long)v);
            }

            return Bytes(Mische(h, 2), BitConverter.GetBytes(v));
        }

        private static ulong Text(ulong h, Speicherklasse klasse, byte[] roh, int kodierung)
        {
            if (klasse == Speicherklasse.Text)
            {
                // UTF-16 wird dekodiert: der Wert ist die Zeichenkette, nicht ihre Kodierung.
                if (kodierung > 1)
                {
                    // Encodings above 1 are decoded and then re-encoded as UTF-8, so a UTF-16 file
                    // hashes text the same way as the table side's UTF-8 bytes.
                    return Bytes(Mische(h, 3), System.Text.Encoding.UTF8.GetBytes(Textkodierung.Fuer(kodierung).GetString(roh)));
                }

                return Bytes(Mische(h, 3), roh);
            }

            return Bytes(Mische(h, 4), roh);
        }

        private static ulong Bytes(ulong h, ReadOnlySpan<byte> bytes)
        {
            // The length goes in first, so adjacent fields cannot trade bytes and collide; for
            // example, 'ab','c' and 'a','bc' give different hashes.
            h = Ganzzahlmisch(h, bytes.Length);
            foreach (byte b in bytes)
            {
                h = (h ^ b) * Faktor;
            }

            return h;
        }

        private static ulong Ganzzahlmisch(ulong h, long v)
        {
            for (int i = 0; i < 8; i++)
            {
                // Takes the eight bytes of v from the lowest upwards, one FNV-1a round each, so
                // the result does not depend on the machine's byte order.
                h = (h ^ unchecked((byte)(v >> (i * 8)))) * Faktor;
            }

            return h;
        }

        /// <summary>
        /// One FNV-1a round that mixes in a class tag.
        /// </summary>
        private static ulong Mische(ulong h, byte art)
        {
            return (h ^ art) * Faktor;
        }
    }
}
