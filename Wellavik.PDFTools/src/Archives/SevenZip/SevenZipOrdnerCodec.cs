/*
 * Turns the packed streams of one 7z folder back into its unpacked bytes, and checks which coding
 * methods a folder uses. Entpacke places each packed stream on the coder input it belongs to. It
 * then keeps running any coder whose first input is filled and whose output is still empty,
 * passing each result on through the bind pairs, until the folder's end output exists. Wende
 * decodes with a single coder and enforces the size limit. Entpacke does not call PruefeVerfahren,
 * so it can be run first to reject unsupported methods or a missing password before any data is
 * unpacked.
 */
using System.Buffers.Binary;

namespace Wellavik.PDFTools.Archives.SevenZip;

internal static class SevenZipOrdnerCodec
{

    public static byte[] Entpacke(
        SevenZipOrdner ordner,
        IReadOnlyList<ReadOnlyMemory<byte>> packStroeme,
        int hoechstens,
        string? passwort = null)
    {

        // Slots are numbered across the whole folder: coder k owns the inputs and outputs that
        // follow those of the coders before it. That is why posEingang and posAusgang below are
        // running sums.
        var eingaenge = new byte[ordner.EingaengeGesamt][];
        var ausgaenge = new byte[ordner.AusgaengeGesamt][];

        // Surplus packed streams or input entries are ignored. Their input slots stay null, so a
        // coder that depends on them never runs and the end check below throws.
        for (var i = 0;
                i < ordner.GepackteEingaenge.Count && i < packStroeme.Count;
                i++)
        {

            var eingang = ordner.GepackteEingaenge[i];

            if (eingang < 0 || eingang >= eingaenge.Length)
            {
                throw new InvalidDataException(
                    "7z: ein Packstrom zeigt auf einen Eingang, den es nicht gibt.");
            }

            eingaenge[eingang] = packStroeme[i].ToArray();
        }

        var endAusgang = ordner.EndAusgang();

        // Count + 1 passes let a chain finish even when a pass resolves only one more coder.
        // Example with end output 0: coders 0 and 1, a packed stream on input 1, and bind pair
        // output 1 → input 0. Pass 0 skips coder 0 and runs coder 1, which fills input 0. Pass 1
        // runs coder 0. Pass 2 stops at the check.
        for (var durchlauf = 0; durchlauf < ordner.Kodierer.Count + 1; durchlauf++)
        {

            if (ausgaenge[endAusgang] != null)
            {
                break;
            }

            var posEingang = 0;
            var posAusgang = 0;

            for (var k = 0; k < ordner.Kodierer.Count; k++)
            {

                var kodierer = ordner.Kodierer[k];

                // Only a coder's first input is read. A coder whose output is already filled is
                // not run again in a later pass.
                if (ausgaenge[posAusgang] == null &&
                    eingaenge[posEingang] != null)
                {
                    // A missing size becomes -1, which skips both the limit check and the trimming
                    // in Wende.
                    var groesse = ordner.AusgangsGroessen.Length > posAusgang
                        ? ordner.AusgangsGroessen[posAusgang]
                        : -1L;

                    ausgaenge[posAusgang] = Wende(
                        kodierer, eingaenge[posEingang],
                        groesse, hoechstens, passwort);

                    // Each matching bind pair receives the same array reference. Pairs whose input
                    // index lies outside the slots are skipped.
                    foreach (var bindungEreignis in ordner.Bindepaare)
                    {
                        if (bindungEreignis.AusgangsIndex == posAusgang &&
                            bindungEreignis.EingangsIndex >= 0 &&
                            bindungEreignis.EingangsIndex < eingaenge.Length)
                        {
                            eingaenge[bindungEreignis.EingangsIndex] = ausgaenge[posAusgang];
                        }
                    }
                }

                posEingang += kodierer.EingangsStroeme;
                posAusgang += kodierer.AusgangsStroeme;
            }
        }

        var ergebnis = ausgaenge[endAusgang] ?? throw new InvalidDataException(
                "7z: die Verfahrenskette des Ordners liess sich nicht bis zum Ende aufloesen.");

        var groesseEnd = ordner.EndGroesse();

        // A negative EndGroesse means no size is known and skips the comparison.
        if (groesseEnd >= 0 && ergebnis.Length != groesseEnd)
        {
            throw new InvalidDataException(
                $"7z: der Ordner liefert {ergebnis.Length} Bytes, der Kopf nennt {groesseEnd}.");
        }

        return ergebnis;
    }

    /// <summary>
    /// AES coders pass only when passwortVorhanden is true. Any method outside the ones Wende
    /// handles throws NotSupportedException. The order of the coders is not checked.
    /// </summary>
    public static void PruefeVerfahren(SevenZipOrdner ordner, bool passwortVorhanden = false)
    {

        foreach (var kodierer in ordner.Kodierer)
        {

            var kennung = kodierer.Kennung.AsSpan();

            if (kennung.SequenceEqual(SevenZipKennungen.VerfahrenAes256))
            {
                if (!passwortVorhanden)
                {
                    throw new NotSupportedException(
                        "7z: das Archiv ist mit AES-256 verschluesselt. " +
                        "Ohne Passwort laesst es sich nicht auspacken - auflisten geht dennoch, " +
                        "solange der Kopf selbst unverschluesselt ist.");
                }

                continue;
            }

            if (!kennung.SequenceEqual(SevenZipKennungen.VerfahrenSpeichern) &&
                !kennung.SequenceEqual(SevenZipKennungen.VerfahrenLzma) &&
                !kennung.SequenceEqual(SevenZipKennungen.VerfahrenLzma2) &&
                !kennung.SequenceEqual(SevenZipKennungen.VerfahrenBcjX86) &&
                !kennung.SequenceEqual(SevenZipKennungen.VerfahrenBcjX86Kurz) &&
                !kennung.SequenceEqual(SevenZipKennungen.VerfahrenDelta))
            {
                throw new NotSupportedException(
                    $"7z: das Verfahren {SevenZipKennungen.VerfahrensName(kennung)} " +
                    "ist nicht umgesetzt. Gelesen werden Speichern, LZMA, LZMA2, der BCJ-x86-Filter und der Delta-Filter.");
            }
        }
    }

    private static byte[] Wende(
        SevenZipKodierer kodierer, byte[] eingabe, long groesse, int hoechstens, string? passwort)
    {

        var kennung = kodierer.Kennung.AsSpan();

        // The declared size is checked before any decoding, so an oversized output is refused up
        // front; -1 passes.
        if (groesse > hoechstens)
        {
            throw new InvalidDataException(
                $"7z: der Strom soll {groesse} Bytes liefern, die Obergrenze liegt bei {hoechstens}.");
        }

        if (kennung.SequenceEqual(SevenZipKennungen.VerfahrenSpeichern))
        {
            // Stored data comes back as the same array, so the input slot and the output slot
            // share it.
            return eingabe;
        }

        if (kennung.SequenceEqual(SevenZipKennungen.VerfahrenAes256))
        {

            if (passwort == null)
            {
                throw new NotSupportedException(
                    "7z: der Strom ist verschluesselt, es wurde aber kein Passwort mitgegeben.");
            }

            var klar = SevenZipAes.Entschluessele(kodierer.Eigenschaften, eingabe, passwort);

            // Surplus decrypted bytes are cut off. The cast to int holds because groesse already
            // passed the hoechstens check.
            if (groesse >= 0 && klar.Length > groesse)
            {
                Array.Resize(ref klar, (int)groesse);
            }

            return klar;
        }

        if (kennung.SequenceEqual(SevenZipKennungen.VerfahrenLzma))
        {

            if (kodierer.Eigenschaften.Length < 1)
            {
                throw new InvalidDataException("7z: dem LZMA-Verfahren fehlt sein Eigenschaftsbyte.");
            }

            return LzmaCodec.EntpackeRoh(
                kodierer.Eigenschaften[0], eingabe, groesse, hoechstens);

        }

        if (kennung.SequenceEqual(SevenZipKennungen.VerfahrenLzma2))
        {

            // The decoder gets only the limit, not the declared size, so a longer result is
            // trimmed afterwards.
            var roh = Lzma2Decoder.Decode(eingabe, hoechstens);

            if (groesse >= 0 && roh.Length > groesse)
            {
                Array.Resize(ref roh, (int)groesse);
            }

            return roh;
        }

        if (kennung.SequenceEqual(SevenZipKennungen.VerfahrenBcjX86) ||
            kennung.SequenceEqual(SevenZipKennungen.VerfahrenBcjX86Kurz))
        {

            // The filter works in place, so it runs on a clone: the input array may still be
            // referenced by another slot.
            var kopie = (byte[])eingabe.Clone();
            BcjX86Filter.Dekodiere(kopie);

            return kopie;

        }

        if (kennung.SequenceEqual(SevenZipKennungen.VerfahrenDelta))
        {

            // The property byte stores the distance minus one, so 0 gives 1 and 255 gives 256.
            // Without a property byte the distance is 1.
            var abstand = kodierer.Eigenschaften.Length > 0
                ? kodierer.Eigenschaften[0] + 1
                : 1;

            var kopie = (byte[])eingabe.Clone();
            DeltaZurueck(kopie, abstand);

            return kopie;

        }

        throw new NotSupportedException(
            $"7z: das Verfahren {SevenZipKennungen.VerfahrensName(kennung)} ist nicht umgesetzt.");
    }

    /// <summary>
    /// Undoes delta coding in place by adding the byte abstand positions earlier, wrapping at 256.
    /// Example with abstand 1: 5, 3, 2 becomes 5, 8, 10. The first abstand bytes stay unchanged.
    /// </summary>
    private static void DeltaZurueck(Span<byte> daten, int abstand)
    {

        for (var i = abstand; i < daten.Length; i++)
        {
            daten[i] = (byte)(daten[i] + daten[i - abstand]);
        }
    }

    /// <summary>
    /// Builds the five-byte LZMA property block: the property byte, followed by the dictionary size
    /// as a little-endian 32-bit value. For example, 65536 is written as 00 00 01 00.
    /// </summary>
    public static byte[] LzmaEigenschaften(byte eigenschaftsbyte, int woerterbuch)
    {

        var daten = new byte[5];
        daten[0] = eigenschaftsbyte;

        BinaryPrimitives.WriteUInt32LittleEndian(daten.AsSpan(1), (uint)woerterbuch);

        return daten;
    }
}
