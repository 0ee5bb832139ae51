using System.Globalization;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>
/// Ptrmap-Seiten (<c>fileformat2.html</c> § 1.6): es gibt sie nur in Dateien,
/// deren Kopf eine grösste Wurzelseite ungleich 0 nennt; die erste ist Seite 2.
/// </summary>
internal static class Ptrmap
{
    /// <summary><c>true</c>, wenn die Datei Ptrmap-Seiten hat.</summary>
    internal static bool Vorhanden(Dateikopf kopf) => !kopf.Leer && kopf.GroessteWurzelseite != 0u;

    /// <summary><c>true</c>, wenn die Seite selbst eine Ptrmap-Seite ist.</summary>
    internal static bool IstPtrmapseite(uint seite, int nutzbar, uint sperrseite) =>
        seite >= 2u && seite != sperrseite && PtrmapseiteFuer(seite, nutzbar, sperrseite) == seite;

    /// <summary>Die Ptrmap-Seite, in der <paramref name="seite"/> verzeichnet ist:
    /// <c>2 + floor((seite − 2) / (nutzbar/5 + 1)) · (nutzbar/5 + 1)</c>, eine Seite
    /// weiter, wenn das die Lock-Byte-Seite ist.</summary>
    internal static uint PtrmapseiteFuer(uint seite, int nutzbar, uint sperrseite)
    {
        // Each entry takes 5 bytes, a type and a 4-byte parent. With 4096 usable bytes that is 819
        // entries, so the ptrmap pages are 2, 822, 1642 and so on.
        var prosSeite = (uint)(nutzbar / 5);
        var stelle = 2u + (seite - 2u) / (prosSeite + 1u) * (prosSeite + 1u);
        return stelle == sperrseite ? sperrseite + 1u : stelle;
    }

    internal static (Ptrmapart Art, uint Eltern) Eintrag(Seitenleser leser, uint seite)
    {
        var sperrseite = leser.Kopf.Sperrseite;
        // Pages 1 and 2 have no entry.
        if (seite < 3u || seite == sperrseite || IstPtrmapseite(seite, leser.Nutzbar, sperrseite))
            throw new ArgumentOutOfRangeException(nameof(seite), "Für Seite 1, 2, Ptrmap-Seiten und die Lock-Byte-Seite gibt es keinen Eintrag.");
        var namenszeile = PtrmapseiteFuer(seite, leser.Nutzbar, sperrseite);
        var inhalt = leser.Seite(namenszeile, seite);
        // The page right after the ptrmap page is entry 0. Example: ptrmap page 2 and page 5 give
        // offset 10.
        var ab = 5 * (int)(seite - namenszeile - 1);
        var art = inhalt[ab];
        // Only types 1 to 5 are valid; anything else marks the ptrmap page as corrupt.
        if (art is < 1 or > 5)
            throw Dateifehler.Korrupt(namenszeile,
                string.Create(CultureInfo.InvariantCulture, $"Ptrmap-Eintrag für Seite {seite} hat die unbekannte Art {art}."));
        return ((Ptrmapart)art, System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(inhalt.AsSpan(ab + 1)));
    }
}
