/*
 * Detects a RAR archive by its leading signature, reads its headers with the version 5 or version
 * 4 reader, and unpacks entries from the parsed layout. LiesRoh is the shared entry point. It
 * returns the header info, each entry's data position and the buffer those positions refer to,
 * which is a decrypted copy when RAR5 headers are encrypted. Entpacke and EntpackeAlle parse the
 * archive again on every call, check each entry's range against that buffer and pass the slice to
 * EntpackeDaten. EntpackeDaten decrypts, unpacks and verifies the checksum. RarVerbund also calls
 * LiesRoh and EntpackeDaten directly.
 */
namespace Wellavik.PDFTools.Archives.Rar;

using AlnoTo.Kompression;

/// <summary>
/// Liest ein RAR-Archiv (Fassung 4 oder 5) und entpackt seine Einträge — Kopfleser, Entschlüsselung
/// und Entpacker hängen hier zusammen.
/// </summary>
internal static class RarArchiv
{
    private static ReadOnlySpan<byte> Signatur4 => [0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00];
    private static ReadOnlySpan<byte> Signatur5 => [0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00];

    /// <summary>Liest die Einträge eines Archivs.</summary>
    internal static RarArchivInfo Lies(byte[] daten, string? passwort) => LiesRoh(daten, passwort).Info;

    /// <summary>Liest die Einträge samt der Lage ihrer Daten; Daten gibt den Puffer an, auf den sich die Lagen beziehen.</summary>
    internal static (RarArchivInfo Info, List<RarRohEintrag> Roh, byte[] Daten) LiesRoh(byte[] daten, string? passwort)
    {
        ReadOnlySpan<byte> d = daten;
        // The RAR5 signature is tested first; bytes that match neither signature reach the final
        // throw.
        if (d.StartsWith(Signatur5))
        {
            // Encrypted headers are handled only when their encryption details were found;
            // otherwise the plain RAR5 reader runs on the raw bytes.
            if (Rar5KopfKrypto.HatVerschluesselteKoepfe(d, out Rar5Verschluesselung? angaben, out int hinterKopf) && angaben is not null)
            {
                // Without a password not even the file list can be produced, so this fails before
                // any header is parsed.
                if (string.IsNullOrEmpty(passwort))
                {
                    throw new NotSupportedException("Die Koepfe dieses RAR5-Archivs sind verschluesselt; ohne Kennwort ist nicht einmal die Dateiliste lesbar.");
                }
                // The decrypted copy becomes the returned buffer, so every DatenVersatz of these
                // entries points into abzug and not into daten.
                byte[] abzug = Rar5KopfKrypto.Abzug(d, angaben, hinterKopf, passwort);
                var (info, roh) = Rar5Leser.Lies(abzug);
                // The with expression copies the record with only KoepfeVerschluesselt changed.
                return (info with { KoepfeVerschluesselt = true }, roh, abzug);
            }
            var (info5, roh5) = Rar5Leser.Lies(d);
            return (info5, roh5, daten);
        }
        if (d.StartsWith(Signatur4))
        {
            var (info4, roh4) = Rar4Leser.Lies(d);
            return (info4, roh4, daten);
        }
        throw new InvalidDataException("Das ist kein RAR-Archiv: die Signatur fehlt.");
    }

    /// <summary>Entpackt den Eintrag mit diesem Namen.</summary>
    internal static byte[] Entpacke(byte[] daten, string name, string? passwort)
    {
        // The whole archive is parsed again on each call; nothing is kept between calls.
        var (info, roh, puffer) = LiesRoh(daten, passwort);
        // The match is ordinal and case-sensitive and skips folders, and the first entry with the
        // name wins if it occurs twice.
        RarRohEintrag eintrag = roh.Find(r => !r.Eintrag.IstOrdner && string.Equals(r.Eintrag.Name, name, StringComparison.Ordinal))
            ?? throw new FileNotFoundException($"'{name}' steht nicht im RAR-Archiv.");
        // An entry whose offset is negative or whose data ends past the buffer is rejected here,
        // before the casts to int and the slice.
        if (eintrag.DatenVersatz < 0 || eintrag.DatenVersatz + eintrag.DatenLaenge > puffer.Length)
        {
            throw new InvalidDataException($"Die Daten von '{name}' reichen ueber das Archivende hinaus.");
        }
        return EntpackeDaten(info.Fassung, eintrag, puffer.AsSpan((int)eintrag.DatenVersatz, (int)eintrag.DatenLaenge), passwort);
    }

    /// <summary>Entpackt alle Einträge in Archivfolge; Ordner kommen mit leerem Inhalt.</summary>
    internal static IEnumerable<(RarEintrag Eintrag, byte[] Inhalt)> EntpackeAlle(byte[] daten, string? passwort)
    {
        // As an iterator, this body runs only when enumeration starts, so a bad entry throws only
        // after the entries before it were yielded.
        var (info, roh, puffer) = LiesRoh(daten, passwort);
        foreach (RarRohEintrag r in roh)
        {
            if (r.Eintrag.IstOrdner)
            {
                yield return (r.Eintrag, []);
                continue;
            }
            if (r.DatenVersatz < 0 || r.DatenVersatz + r.DatenLaenge > puffer.Length)
            {
                throw new InvalidDataException($"Die Daten von '{r.Eintrag.Name}' reichen ueber das Archivende hinaus.");
            }
            yield return (r.Eintrag, EntpackeDaten(info.Fassung, r, puffer.AsSpan((int)r.DatenVersatz, (int)r.DatenLaenge), passwort));
        }
    }

    /// <summary>Entschlüsselt, entpackt und prüft die gepackten Daten eines Eintrags.</summary>
    internal static byte[] EntpackeDaten(RarFassung fassung, RarRohEintrag roh, ReadOnlySpan<byte> gepackt, string? passwort)
    {
        RarEintrag e = roh.Eintrag;
        // Solid entries are rejected before any decryption or unpacking.
        if (e.IstFest)
        {
            throw new NotSupportedException($"'{e.Name}' liegt in einem festen (solid) RAR-Archiv; das wird hier nicht entpackt.");
        }
        byte[]? klar = null;
        if (e.IstVerschluesselt)
        {
            // Only RAR5 entries that carry encryption details can be decrypted; any other
            // encrypted entry, including every RAR4 one, is rejected.
            if (fassung != RarFassung.Rar5 || roh.Verschluesselung is null)
            {
                throw new NotSupportedException($"'{e.Name}' ist mit der RAR4-Verschluesselung gesichert; die wird hier nicht entschluesselt.");
            }
            if (string.IsNullOrEmpty(passwort))
            {
                throw new UnauthorizedAccessException($"'{e.Name}' ist verschluesselt; es fehlt das Kennwort.");
            }
            // The password is checked against the entry's details before decrypting, so a wrong
            // one ends in UnauthorizedAccessException.
            if (!Rar5Crypt.PasswortStimmt(roh.Verschluesselung, passwort))
            {
                throw new UnauthorizedAccessException($"Das Kennwort passt nicht zu '{e.Name}'.");
            }
            klar = Rar5Crypt.Entschluessele(roh.Verschluesselung, gepackt, passwort);
            // From here on gepackt refers to the decrypted bytes, and a non-null klar marks the
            // entry as encrypted for the checksum test below.
            gepackt = klar;
        }

        byte[] ergebnis;
        if (e.Verfahren == 0)
        {
            // Method 0 stores the data unpacked. A negative Groesse takes every byte; otherwise
            // the result is cut to Groesse. For example, Groesse 10 with 16 bytes available gives
            // 10 bytes, and Groesse 20 with 16 bytes gives 16.
            long laenge = e.Groesse < 0 ? gepackt.Length : Math.Min(e.Groesse, gepackt.Length);
            ergebnis = gepackt[..(int)laenge].ToArray();
        }
        else if (fassung == RarFassung.Rar5)
        {
            // RAR5 data needs the dictionary size from the raw entry.
            ergebnis = Rar5Entpacker.Entpacke(gepackt, e.Groesse, roh.WoerterbuchBits, e.Name);
        }
        else
        {
            // RAR4 data is unpacked according to the unpack version stored in the entry.
            ergebnis = Rar29Entpacker.Entpacke(gepackt, e.Groesse, e.EntpackFassung, e.Name);
        }

        // Bei verschlüsselten RAR5-Einträgen steht statt der Prüfsumme ein davon abgeleiteter Wert im Kopf.
        if (e.HatCrc && klar is null && Crc32.Compute(ergebnis) != e.Crc)
        {
            throw new InvalidDataException($"Die Pruefsumme von '{e.Name}' stimmt nicht.");
        }
        // The result is returned even when there was no checksum to test it against.
        return ergebnis;
    }
}
