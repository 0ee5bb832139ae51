/*
 * Walks a whole database file: it reads the schema table at page 1 and collects each distinct root
 * page named in column 3. It then walks each of those trees, decoding every value and following
 * overflow chains. One visit callback built in Lies is handed to each cursor, the overflow check
 * and the free-list walk. The callback reports each page to the optional benutzt action and, when
 * the pointer map is checked, records the entry that page should have. PruefePtrmap then compares
 * those expectations with the stored pointer-map entries, and the counts come back in Ergebnis.
 */
namespace Wellavik.Data.Sqlite.Datei;

using BBaum;

/// <summary>
/// Liest eine quiescierte Datei vollständig durch: den Haupt-Baum, alle
/// benannten Bäume, die Überlaufseiten beider Ketten und – wenn die Ptrmap
/// eingeschaltet ist – jeden Seiteneintrag, der wegen der Wiedergewonnenheit
/// wirklich verwendet wird (014-006).
/// </summary>
internal static class Gesamtdurchlauf
{
    internal static Ergebnis Lies(Seitenleser leser, bool pruefe, Action<uint>? benutzt = null)
    {
        var ergebnis = new Ergebnis();
        // A header marked empty ends the walk at once, with all counts zero and no callback
        // invoked.
        if (leser.Kopf.Leer)
            return ergebnis;
        // Expected entries are only collected when checking is requested and the header shows a
        // pointer map; otherwise erwartet stays null.
        var ptrmapEinzulesen = pruefe && Ptrmap.Vorhanden(leser.Kopf);
        Dictionary<uint, (Ptrmapart Art, uint Eltern)>? erwartet =
            ptrmapEinzulesen ? [] : null;
        // When neither expectations nor benutzt are needed, the callback is null. A parent of 0
        // marks a tree root, recorded as (Wurzel, 0); any other page is recorded as a B-tree page
        // under that parent.
        Action<uint, uint>? besucht =
            erwartet is null && benutzt is null ? null : (seite, eltern) =>
            {
                benutzt?.Invoke(seite);
                if (erwartet is not null)
                    erwartet[seite] = eltern == 0
                        ? (Ptrmapart.Wurzel, 0)
                        : (Ptrmapart.BBaum, eltern);
            };
        // Alle Wurzeln: der Haupt-Baum (hier gleich gelesen) und jeder Baum aus dem Katalog.
        var wurzeln = new List<uint>();
        ergebnis.Baeume++;
        // Page 1 is claimed in advance, so a schema row naming page 1, or two rows naming the same
        // page, add no second walk.
        var vergeben = new HashSet<uint> { 1 };
        using (var haupt = new BBaumzeiger(leser, 1, 1))
        {
            haupt.Seitenbesuch = besucht;
            if (!haupt.IstTabelle)
                throw Dateifehler.Korrupt(1, "sqlite_schema ist kein Tabellen-B-Baum.");
            for (var satz = haupt.Erster(); satz; satz = haupt.Naechster())
            {
                LiesWerte(haupt.Datensatz, leser.Kopf.Kodierung, ergebnis);
                PruefeKette(haupt.Nutzlast, erwartet, benutzt);
                ergebnis.Eintraege++;
                // Column 3 holds the root page. Rows with fewer than four columns, a non-integer
                // there, or a root of 0 or below are skipped.
                if (haupt.Datensatz.Spaltenzahl >= 4
                    && haupt.Datensatz.Klasse(3) == Speicherklasse.Ganzzahl)
                {
                    var wurzel = haupt.Datensatz.Ganzzahl(3);
                    if (wurzel > 0)
                    {
                        // A root beyond the page count is corruption reported against the schema
                        // page being read, e.g. root 12 in a 10-page file.
                        if (wurzel > leser.Seitenzahl)
                            throw Dateifehler.Korrupt(haupt.Seite,
                                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                    $"sqlite_schema nennt die Wurzelseite {wurzel}, die Datei hat {leser.Seitenzahl} Seiten."));
                        if (vergeben.Add((uint)wurzel))
                            wurzeln.Add((uint)wurzel);
                    }
                }
            }
        }
        // Collected trees are walked after the schema cursor is disposed, one at a time, in schema
        // row order.
        foreach (var wurzel in wurzeln)
        {
            using var baum = new BBaumzeiger(leser, wurzel, 1);
            baum.Seitenbesuch = besucht;
            ergebnis.Baeume++;
            for (var satz = baum.Erster(); satz; satz = baum.Naechster())
            {
                LiesWerte(baum.Datensatz, leser.Kopf.Kodierung, ergebnis);
                PruefeKette(baum.Nutzlast, erwartet, benutzt);
                ergebnis.Eintraege++;
            }
        }
        if (pruefe)
        {
            // The free list is only walked when checking; each free page is reported to benutzt
            // and expected as (Frei, 0).
            ergebnis.Freiseiten = Freiliste.Durchlaufe(leser,
                erwartet is null && benutzt is null ? null : (seite, _) =>
                {
                    benutzt?.Invoke(seite);
                    if (erwartet is not null)
                        erwartet[seite] = (Ptrmapart.Frei, 0);
                });
            if (erwartet is not null)
                ergebnis.Ptrmapeintraege = PruefePtrmap(leser, erwartet);
        }
        return ergebnis;
    }

    private static void LiesWerte(Datensatz satz, int kodierung, Ergebnis ergebnis)
    {
        // Every column is decoded so that malformed values raise errors, and each column adds one
        // to Werte whatever its class.
        for (var i = 0; i < satz.Spaltenzahl; i++)
        {
            switch (satz.Klasse(i))
            {
                case Speicherklasse.Ganzzahl:
                    satz.Ganzzahl(i);
                    break;
                case Speicherklasse.Real:
                    satz.Real(i);
                    break;
                case Speicherklasse.Text:
                    // Lesbarkeit heißt auch gültig: eine verstümmelte
                    // Mehrbyteseite zählt als Korruption.
                    Textkodierung.Fuer(kodierung).GetCharCount(satz.Bytes(i));
                    break;
                case Speicherklasse.Blob:
                    satz.Bytes(i);
                    break;
            }
            ergebnis.Werte++;
        }
    }

    private static void PruefeKette(
        Nutzlast nutzlast,
        Dictionary<uint, (Ptrmapart Art, uint Eltern)>? erwartet,
        Action<uint>? benutzt)
    {
        // A payload that fits on its page has no chain to follow.
        if (nutzlast.Overflowseiten == 0)
            return;
        var erste = nutzlast.ErsteOverflowseite;
        nutzlast.PruefeKette(
            erwartet is null && benutzt is null ? null : (seite, vorher) =>
            {
                benutzt?.Invoke(seite);
                if (erwartet is not null)
                    erwartet[seite] = seite == erste
                        ? (Ptrmapart.Overflow1, vorher)
                        : (Ptrmapart.Overflow2, vorher);
            });
    }

    private static long PruefePtrmap(
        Seitenleser leser,
        Dictionary<uint, (Ptrmapart Art, uint Eltern)> erwartet)
    {
        var geprueft = 0L;
        // Checking runs from page 3 to Deckel; the s != 0 test stops the loop if s wraps past
        // uint.MaxValue.
        for (uint s = 3; s <= leser.Deckel && s != 0; s++)
        {
            // Pointer-map pages and the lock-byte page have no entries of their own.
            if (Ptrmap.IstPtrmapseite(s, leser.Nutzbar, leser.Kopf.Sperrseite)
                || s == leser.Kopf.Sperrseite)
                continue;
            var tatsaechlich = Ptrmap.Eintrag(leser, s);
            // Pages no walk reported are read but not compared, yet still counted in the total.
            if (erwartet.TryGetValue(s, out var soll) && soll != tatsaechlich)
                throw Dateifehler.Korrupt(
                    Ptrmap.PtrmapseiteFuer(s, leser.Nutzbar, leser.Kopf.Sperrseite),
                    string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"Ptrmap-Eintrag für Seite {s} ist ({(byte)tatsaechlich.Art}, {tatsaechlich.Eltern}), erwartet ({(byte)soll.Art}, {soll.Eltern})."));
            geprueft++;
        }
        return geprueft;
    }

    internal sealed class Ergebnis
    {
        internal int Baeume { get; set; }
        internal long Eintraege { get; set; }
        internal long Werte { get; set; }
        internal long Freiseiten { get; set; }
        internal long Ptrmapeintraege { get; set; }
    }
}
