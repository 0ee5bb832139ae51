using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlnoTo.Kompression;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>Ein Eintrag eines 7z-Archivs, wie ihn die Auflistung zeigt.</summary>
internal sealed record SevenZipEintrag(
    string Name,
    bool IstOrdner,
    long Groesse,
    DateTimeOffset? Geaendert,
    string? Verfahren,
    uint? Attribute);

/// <summary>
///     Liest ein 7z-Archiv: Signaturkopf, (eingebetteter) Kopf, dann die Ordner und ihre Teilströme.
/// </summary>
internal static class SevenZipLeser
{
    /// <summary>Listet die Einträge auf, ohne Daten zu entpacken.</summary>
    public static IReadOnlyList<SevenZipEintrag> Liste(byte[] daten, string? passwort = null)
    {
        SevenZipKopf kopf = LiesKopf(daten, passwort);
        return Zuordnen(kopf).Select(z => z.Eintrag).ToList();
    }

    /// <summary>Entpackt alle Einträge; <paramref name="hoechstens" /> deckelt jede Ordnerausgabe.</summary>
    public static IEnumerable<(SevenZipEintrag Eintrag, byte[] Inhalt)> LiesAlle(byte[] daten, int hoechstens, string? passwort = null)
    {
        SevenZipKopf kopf = LiesKopf(daten, passwort);
        int offenerOrdner = -1;
        byte[] ordnerDaten = [];
        foreach ((SevenZipEintrag eintrag, int ordner, long stelle, int teilstrom) in Zuordnen(kopf)) {
            if (ordner < 0) {
                yield return (eintrag, []);
                continue;
            }
            if (ordner != offenerOrdner) {
                ordnerDaten = EntpackeOrdner(daten, kopf.Stroeme!, ordner, hoechstens, passwort);
                offenerOrdner = ordner;
            }
            yield return (eintrag, Teilstrom(ordnerDaten, kopf.Stroeme!, stelle, teilstrom, eintrag.Name));
        }
    }

    /// <summary>Entpackt den Eintrag mit diesem Namen, <see langword="null" /> wenn es ihn nicht gibt.</summary>
    public static byte[]? LiesEintrag(byte[] daten, string name, int hoechstens, string? passwort = null)
    {
        SevenZipKopf kopf = LiesKopf(daten, passwort);
        foreach ((SevenZipEintrag eintrag, int ordner, long stelle, int teilstrom) in Zuordnen(kopf)) {
            if (eintrag.IstOrdner || !string.Equals(eintrag.Name, name, StringComparison.Ordinal)) {
                continue;
            }
            if (ordner < 0) {
                return [];
            }
            byte[] ordnerDaten = EntpackeOrdner(daten, kopf.Stroeme!, ordner, hoechstens, passwort);
            return Teilstrom(ordnerDaten, kopf.Stroeme!, stelle, teilstrom, eintrag.Name);
        }
        return null;
    }

    /// <summary>Liest den Signaturkopf und den Archivkopf; ein eingebetteter Kopf wird erst entpackt.</summary>
    private static SevenZipKopf LiesKopf(byte[] daten, string? passwort)
    {
        if (daten.Length < SevenZipKennungen.SignaturKopfLaenge || !daten.AsSpan(0, 6).SequenceEqual(SevenZipKennungen.Signatur)) {
            throw new InvalidDataException("7z: die Signatur fehlt.");
        }
        ulong versatz = BinaryPrimitives.ReadUInt64LittleEndian(daten.AsSpan(12, 8));
        ulong laenge = BinaryPrimitives.ReadUInt64LittleEndian(daten.AsSpan(20, 8));
        uint pruefsumme = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(28, 4));
        ulong anfang = SevenZipKennungen.SignaturKopfLaenge + versatz;
        if (versatz > (ulong)daten.Length || laenge > (ulong)daten.Length || anfang + laenge > (ulong)daten.Length) {
            throw new InvalidDataException("7z: der Kopf liegt ausserhalb der Datei.");
        }
        if (laenge == 0) {
            return new SevenZipKopf();
        }
        byte[] kopf = daten.AsSpan((int)anfang, (int)laenge).ToArray();
        if (Crc32.Compute(kopf) != pruefsumme) {
            throw new InvalidDataException("7z: die Pruefsumme des Kopfs stimmt nicht.");
        }
        // Ein eingebetteter Kopf ist selbst ein gepackter Ordner, dessen Ausgabe der eigentliche Kopf ist.
        for (int runde = 0; runde < 4; runde++) {
            SevenZipStroemeInfo? eingebettet = SevenZipKopfLeser.LiesKodiertenKopf(kopf);
            if (eingebettet is null) {
                return SevenZipKopfLeser.Lies(kopf);
            }
            if (eingebettet.Ordner.Count == 0) {
                throw new InvalidDataException("7z: der eingebettete Kopf hat keinen Ordner.");
            }
            kopf = EntpackeOrdner(daten, eingebettet, 0, 64 * 1024 * 1024, passwort);
            if (eingebettet.Ordner[0].Pruefsumme is uint soll && Crc32.Compute(kopf) != soll) {
                throw new InvalidDataException("7z: die Pruefsumme des eingebetteten Kopfs stimmt nicht.");
            }
        }
        throw new InvalidDataException("7z: der Kopf ist zu oft eingebettet.");
    }

    /// <summary>Ordnet jedem Eintrag seinen Ordner, die Stelle im Ordner und die Teilstromnummer zu.</summary>
    private static IEnumerable<(SevenZipEintrag Eintrag, int Ordner, long Stelle, int Teilstrom)> Zuordnen(SevenZipKopf kopf)
    {
        SevenZipStroemeInfo? stroeme = kopf.Stroeme;
        int ordner = 0;
        int imOrdner = 0;
        int teilstrom = 0;
        long stelle = 0;
        foreach (SevenZipKopfDatei datei in kopf.Dateien) {
            bool istOrdner = !datei.HatStrom && (!datei.IstLeereDatei || (datei.Attribute & 0x10) != 0);
            DateTimeOffset? geaendert = null;
            if (datei.GeaendertAm is long zeit && zeit >= 0 && zeit <= DateTime.MaxValue.ToFileTimeUtc()) {
                geaendert = new DateTimeOffset(DateTime.FromFileTimeUtc(zeit));
            }
            if (!datei.HatStrom || stroeme is null) {
                yield return (new SevenZipEintrag(datei.Name, istOrdner, 0, geaendert, null, datei.Attribute), -1, 0, -1);
                continue;
            }
            // Ordner ohne Teilströme tragen keine Datei.
            while (ordner < stroeme.TeilstromAnzahl.Length && imOrdner >= stroeme.TeilstromAnzahl[ordner]) {
                ordner++;
                imOrdner = 0;
                stelle = 0;
            }
            if (ordner >= stroeme.Ordner.Count || teilstrom >= stroeme.TeilstromGroessen.Length) {
                throw new InvalidDataException("7z: ein Eintrag hat keinen Datenstrom im Archiv.");
            }
            long groesse = stroeme.TeilstromGroessen[teilstrom];
            string verfahren = string.Join("+", stroeme.Ordner[ordner].Kodierer.Select(k => SevenZipKennungen.VerfahrensName(k.Kennung)));
            yield return (new SevenZipEintrag(datei.Name, false, groesse, geaendert, verfahren, datei.Attribute), ordner, stelle, teilstrom);
            stelle += groesse;
            imOrdner++;
            teilstrom++;
        }
    }

    /// <summary>Entpackt einen Ordner aus seinen Packströmen.</summary>
    private static byte[] EntpackeOrdner(byte[] daten, SevenZipStroemeInfo stroeme, int nummer, int hoechstens, string? passwort)
    {
        SevenZipOrdner ordner = stroeme.Ordner[nummer];
        SevenZipOrdnerCodec.PruefeVerfahren(ordner, !string.IsNullOrEmpty(passwort));
        long stelle = SevenZipKennungen.SignaturKopfLaenge + stroeme.PackStelle;
        for (int p = 0; p < ordner.ErsterPackStrom; p++) {
            stelle += stroeme.PackGroessen[p];
        }
        List<ReadOnlyMemory<byte>> packStroeme = [];
        for (int p = 0; p < ordner.GepackteEingaenge.Count; p++) {
            long groesse = stroeme.PackGroessen[ordner.ErsterPackStrom + p];
            if (stelle < 0 || stelle + groesse > daten.Length) {
                throw new InvalidDataException("7z: ein Packstrom reicht ueber das Dateiende hinaus.");
            }
            packStroeme.Add(daten.AsMemory((int)stelle, (int)groesse));
            stelle += groesse;
        }
        return SevenZipOrdnerCodec.Entpacke(ordner, packStroeme, hoechstens, passwort);
    }

    /// <summary>Schneidet einen Teilstrom aus der Ordnerausgabe und prüft seine Prüfsumme.</summary>
    private static byte[] Teilstrom(byte[] ordnerDaten, SevenZipStroemeInfo stroeme, long stelle, int teilstrom, string name)
    {
        long groesse = stroeme.TeilstromGroessen[teilstrom];
        if (stelle + groesse > ordnerDaten.Length) {
            throw new InvalidDataException($"7z: '{name}' reicht ueber die Ausgabe seines Ordners hinaus.");
        }
        byte[] inhalt = ordnerDaten.AsSpan((int)stelle, (int)groesse).ToArray();
        if (stroeme.TeilstromPruefsummen[teilstrom] is uint soll && Crc32.Compute(inhalt) != soll) {
            throw new InvalidDataException($"7z: die Pruefsumme von '{name}' stimmt nicht.");
        }
        return inhalt;
    }
}
