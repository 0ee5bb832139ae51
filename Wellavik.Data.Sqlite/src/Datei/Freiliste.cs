using System.Buffers;
using System.Buffers.Binary;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>
/// Die Freiliste: die leeren Seiten der Datei, über Stammseiten verkettet. Ihr Durchlauf
/// prüft sie gegen den Kopf.
/// </summary>
/// <remarks>
/// Ein Kreis in der Kette fällt auf, weil jede Stammseite mitgezählt wird.
/// </remarks>
internal static class Freiliste
{
    /// <summary>
    /// Besucht die Seiten der Freiliste: jede Stammseite mit wahr, jedes Blatt mit falsch.
    /// Zurück kommt die Zahl der gefundenen Seiten.
    /// </summary>
    /// <remarks>
    /// Gezählt wird in <see cref="long"/>, damit Stammseiten und Blätter zusammen nicht
    /// überlaufen.
    /// </remarks>
    internal static long Durchlaufe(Seitenleser leser, Action<uint, bool>? besuch = null)
    {
        Dateikopf kopf = leser.Kopf;
        long gemeldet = kopf.Freilistenseiten;
        // A file without bytes has no free list. Its header fields are all 0.
        if (kopf.Leer)
        {
            return 0;
        }

        // More free pages than the file has is corruption before any page is read.
        if (gemeldet > leser.Deckel)
        {
            throw Dateifehler.Korrupt(1, FormattableString.Invariant(
                $"der Kopf nennt {gemeldet} Freilistenseiten, die Datei hat nur {leser.Deckel} Seiten."));
        }

        // Nachfolger und Blattzahl belegen zwei Zeiger, der Rest fasst Blätter.
        int blaetterJeSeite = leser.Nutzbar / 4 - 2;

        // The rented array may be longer than a page. Only the first Seitengroesse bytes are
        // treated as page content.
        byte[] puffer = ArrayPool<byte>.Shared.Rent(leser.Seitengroesse);
        try
        {
            long gefunden = 0;
            long blaetterUebrig = 0;
            uint seite = kopf.ErsteFreilistenStammseite;
            // The first trunk page is referenced from the header on page 1, so 1 stands as its
            // referrer. If the list is empty, 1 is also the page named in the final error.
            uint vorige = 1;

            // Eine Freiliste ohne Kreis hat nicht mehr Stammseiten, als der Kopf Freiseiten nennt:
            // jede zählt selbst mit.
            while (seite != 0)
            {
                // This counter rises once per trunk page. Each trunk is itself a free page, so
                // more trunks than reported pages means a cycle. The check also bounds the loop.
                if (++blaetterUebrig > gemeldet)
                {
                    throw Dateifehler.Korrupt(seite, FormattableString.Invariant(
                        $"die Freiliste hat mehr Stammseiten, als der Kopf Freiseiten nennt ({gemeldet}); Kreis?"));
                }

                leser.LiesUngecacht(seite, vorige, puffer);
                besuch?.Invoke(seite, true);
                gefunden++;

                uint nachfolger = BinaryPrimitives.ReadUInt32BigEndian(puffer);
                uint blaetter = BinaryPrimitives.ReadUInt32BigEndian(puffer.AsSpan(4));
                // Two four-byte pointers precede the leaves. With 4096 usable bytes, that gives
                // 4096 / 4 - 2 = 1022 leaves per trunk.
                if (blaetter > blaetterJeSeite)
                {
                    throw Dateifehler.Korrupt(seite, FormattableString.Invariant(
                        $"die Freilisten-Stammseite nennt {blaetter} Blätter, sie fasst höchstens {blaetterJeSeite}."));
                }

                for (int blatt = 0; blatt < blaetter; blatt++)
                {
                    uint nr = BinaryPrimitives.ReadUInt32BigEndian(puffer.AsSpan(8 + 4 * blatt));
                    leser.PruefeNummer(nr, seite);
                    besuch?.Invoke(nr, false);
                }

                gefunden += blaetter;
                // Checked after each trunk, so an oversized list stops at the first trunk that
                // overshoots.
                if (gefunden > gemeldet)
                {
                    throw Dateifehler.Korrupt(seite, FormattableString.Invariant(
                        $"die Freiliste hat mehr Seiten, als der Kopf nennt ({gemeldet})."));
                }

                vorige = seite;
                seite = nachfolger;
            }

            // Finding fewer pages than reported is also corruption. The page named is the last
            // trunk read.
            if (gefunden != gemeldet)
            {
                throw Dateifehler.Korrupt(vorige, FormattableString.Invariant(
                    $"die Freiliste hat {gefunden} Seiten, der Kopf nennt {gemeldet}."));
            }

            return gefunden;
        }
        finally
        {
            // Returned to the pool on success and on corruption alike.
            ArrayPool<byte>.Shared.Return(puffer);
        }
    }
}
