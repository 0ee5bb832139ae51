/*
 * Reads Apple Archive data, either raw (AA01/YAA1) or inside a pbz wrapper, and lists or extracts
 * its entries. Every public call runs the same path: Auswickeln rejects AEA1 input and otherwise
 * yields one byte array that begins with an archive magic, unwrapping pbz chunks through the
 * matching codec. Lies then walks that array header by header, with LiesKopf turning each header's
 * fields into an ArchiveEntry plus the offset and length of the payload that follows it. No state
 * survives between calls, so each call unwraps and parses the whole input again.
 */
using System.IO.Compression;
using System.Text;

namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>
/// Liest ein Apple Archive (AA01/YAA1): einen Strom aus Eintragsköpfen, deren Nutzlast direkt auf den jeweiligen
/// Kopf folgt.
/// </summary>
/// <remarks>
/// Ein vorgelagerter <c>pbz</c>-Mantel wird vor dem Lesen abgezogen.
/// </remarks>
internal static class AppleArchiveReader
{
    /// <summary>
    /// Width of the four-byte magic that starts a raw stream, every entry header, and the AEA1
    /// check.
    /// </summary>
    private const int KennungLaenge = 4;
    /// <summary>Liefert alle Einträge des Archivs in Stromreihenfolge.</summary>
    public static IReadOnlyList<ArchiveEntry> Liste(ReadOnlySpan<byte> daten)
    {
        List<ArchiveEntry> ergebnis = new();
        // Entries keep stream order; duplicate names stay as separate entries.
        ergebnis.AddRange(Lies(Auswickeln(daten)).Select(f => f.Eintrag));
        return ergebnis.AsReadOnly();
    }

    /// <summary>Liefert die Nutzlast des genannten Eintrags, gesucht über den ganzen Stromnamen wie im Strom.</summary>
    public static byte[] Hole(ReadOnlySpan<byte> daten, string name)
    {
        // A null name fails before any unwrapping or parsing work is done.
        ArgumentNullException.ThrowIfNull(name);
        byte[] strom = Auswickeln(daten);
        foreach (Fund fund in Lies(strom))
        {
            // The first matching entry wins, compared case-sensitively against Name, in which
            // backslashes have already become forward slashes.
            if (string.Equals(fund.Eintrag.Name, name, StringComparison.Ordinal))
            {
                // The payload sits directly after its header; a directory or link is not rejected
                // here, and its payload bytes, possibly none, are returned.
                ReadOnlySpan<byte> nutzlast = strom.AsSpan(fund.NutzlastVersatz, fund.NutzlastLaenge);
                return nutzlast.ToArray();
            }
        }

        // Reached only after every header parsed without error and none matched.
        throw new InvalidDataException($"Das Apple Archive kennt den Eintrag '{name}' nicht.");
    }

    /// <see cref="Liste(ReadOnlySpan{byte})"/>.
    public static IReadOnlyList<ArchiveEntry> List(ReadOnlyMemory<byte> daten) => Liste(daten.Span);

    /// <see cref="Hole(ReadOnlySpan{byte}, string)"/>. Ein nicht gefundener Eintrag ergibt <see langword="null"/>,
    /// ein Ordner ebenso.
    public static byte[]? Extract(ReadOnlyMemory<byte> daten, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        byte[] strom = Auswickeln(daten.Span);
        foreach (Fund fund in Lies(strom))
        {
            if (string.Equals(fund.Eintrag.Name, name, StringComparison.Ordinal))
            {
                // Only directories map to null; symlinks and other types return their payload
                // bytes.
                return fund.Eintrag.IsDirectory
                    ? null
                    : ((ReadOnlySpan<byte>)strom.AsSpan(fund.NutzlastVersatz, fund.NutzlastLaenge)).ToArray();
            }
        }

        // Unlike Hole, a missing entry gives null rather than an exception; malformed data still
        // throws.
        return null;
    }
    // ---------------------------------------------------------------- Erkennung und Mäntel

    /// <summary>Ob die Bytes ein Apple Archive sind, roh oder im <c>pbz</c>-Mantel.</summary>
    internal static bool IstAppleArchive(ReadOnlySpan<byte> d) => IstRoherStrom(d) || MantelArt(d) is not null;

    /// <summary>
    /// Needs at least four bytes and accepts exactly the two magics AA01 and YAA1.
    /// </summary>
    private static bool IstRoherStrom(ReadOnlySpan<byte> d) =>
        d.Length >= KennungLaenge && ((d[0] == (byte)'A' && d[1] == (byte)'A' && d[2] == (byte)'0' && d[3] == (byte)'1')
                                      || (d[0] == (byte)'Y' && d[1] == (byte)'A' && d[2] == (byte)'A' && d[3] == (byte)'1'));

    /// <summary>Welches Verfahren der <c>pbz</c>-Mantel nutzt (<c>pbzx</c> liefert <c>x</c>).</summary>
    private static char? MantelArt(ReadOnlySpan<byte> d) =>
        d.Length >= 4 && d[0] == (byte)'p' && d[1] == (byte)'b' && d[2] == (byte)'z' ? (char)d[3] : null;

    /// <summary>Wickelt den Strom aus: rohe Bytes unverändert, der <c>pbz</c>-Mantel abgezogen.</summary>
    private static byte[] Auswickeln(ReadOnlySpan<byte> daten)
    {
        // Ein verschlüsseltes Archiv (AEA1) ist noch kein Apple Archive: es braucht den Schlüssel, der nicht
        // zum Archiv gehört. Einen leeren Strom daraus zu machen verwechselte „verschlüsselt" mit „leer" —
        // also lehnen wir hier klar ab, statt ein leeres Archiv vorzutäuschen.
        if (daten.Length >= KennungLaenge
            && daten[0] == (byte)'A' && daten[1] == (byte)'E' && daten[2] == (byte)'A' && daten[3] == (byte)'1')
        {
            // AEA1 is tested first; it is neither a raw magic nor pbz, so without this branch it
            // would fall into the generic InvalidDataException below.
            throw new NotSupportedException(
                "Das Archiv ist ein verschluesseltes Apple Encrypted Archive (AEA1); das Entschluesseln ist nicht umgesetzt.");
        }

        // Any fourth byte after "pbz" counts as a wrapper here; whether the method is supported is
        // decided in MantelAbziehen.
        char? art = MantelArt(daten);
        if (art is null)
        {
            if (!IstRoherStrom(daten))
            {
                throw new InvalidDataException(
                    "Die Bytes beginnen weder mit der Kennung eines Apple Archive (AA01/YAA1) noch mit einem pbz-Mantel.");
            }

            // The raw stream is copied into an array so Lies and the Fund offsets can index it
            // directly.
            return daten.ToArray();
        }

        return MantelAbziehen(daten, art.Value);
    }

    /// <summary>Zieht den <c>pbz</c>-Mantel ab: Kopf mit Ursprungsgröße, dann eine Folge aus Stückköpfen und Stücken.</summary>
    private static byte[] MantelAbziehen(ReadOnlySpan<byte> daten, char art)
    {
        // The method is checked before the length, so an unsupported method reports
        // NotSupportedException even for a truncated wrapper.
        VerfahrenPruefen(art);
        // The 12-byte head is the four-byte magic plus an eight-byte value that is skipped and
        // never compared against the output.
        if (daten.Length < 12)
        {
            throw new InvalidDataException("Der pbz-Mantel ist zu kurz fuer seinen Kopf.");
        }

        using MemoryStream ausgabe = new();
        int p = 12;
        while (p < daten.Length)
        {
            // Each chunk starts with a 16-byte head: big-endian original size, then big-endian
            // packed size.
            if (p + 16 > daten.Length)
            {
                throw new InvalidDataException("Ein Stueck des pbz-Mantels ist abgeschnitten.");
            }

            ulong ursprung = LiesU64Gross(daten, p);
            ulong gepackt = LiesU64Gross(daten, p + 8);
            p += 16;
            // Example: a chunk head at 12 moves p to 28; a packed size of 100 then needs at least
            // 128 bytes of input. Both sizes must also fit in an int for the casts below.
            if (gepackt > (ulong)(daten.Length - p) || ursprung > int.MaxValue || gepackt > int.MaxValue)
            {
                throw new InvalidDataException("Ein Stueck des pbz-Mantels nennt eine unmoegliche Groesse.");
            }

            ReadOnlySpan<byte> roh = daten.Slice(p, (int)gepackt);
            p += (int)gepackt;
            // Equal sizes mark a stored chunk, e.g. 65536 and 65536, which is copied unchanged
            // without calling a decoder.
            if (gepackt == ursprung)
            {
                ausgabe.Write(roh);
            }
            else
            {
                // The decoded chunks are appended in order, so the output is their plain
                // concatenation.
                ausgabe.Write(StueckEntpacken(roh, art, (int)ursprung));
            }
        }

        byte[] ergebnis = ausgabe.ToArray();
        // After unwrapping, the result itself must start with AA01 or YAA1; an empty result fails
        // here as well.
        if (!IstRoherStrom(ergebnis))
        {
            throw new InvalidDataException("Unter dem pbz-Mantel liegt kein Apple Archive (die Kennung AA01 fehlt).");
        }

        return ergebnis;
    }

    /// <summary><c>pbzx</c> nutzt XZ; <c>pbz4</c> LZ4, <c>pbze</c> LZFSE, <c>pbzz</c> zlib, <c>pbzb</c> nichts Offenes.</summary>
    private static void VerfahrenPruefen(char art)
    {
        switch (art)
        {
            case '4':
            case 'e':
            case 'x':
            case 'z':
                return;
            // 'b' is a recognised method that is still refused, with its own message, apart from
            // the unknown default.
            case 'b':
                throw new NotSupportedException("Der pbz-Mantel nutzt LZBITMAP (pbzb); das Verfahren ist unveroeffentlicht und nicht umgesetzt.");
            default:
                throw new NotSupportedException($"Der pbz-Mantel nutzt das unbekannte Verfahren 'pbz{art}'.");
        }
    }

    private static byte[] StueckEntpacken(ReadOnlySpan<byte> roh, char art, int entpackt)
    {
        switch (art)
        {
            case 'z':
                return ZlibEntpacken(roh, entpackt);
            case 'x':
                // The XZ decoder receives the fixed value 1 << 29 (536,870,912) rather than the
                // chunk's declared original size, which the other three codecs receive.
                return XzDecoder.Decode(roh, 1 << 29);
            case '4':
                return Lz4BlockCodec.Decode(roh, entpackt);
            case 'e':
                return LzfseDecoder.Decode(roh, entpackt);
            default:
                throw new NotSupportedException($"Der pbz-Mantel nutzt das Verfahren 'pbz{art}'.");
        }
    }

    private static byte[] ZlibEntpacken(ReadOnlySpan<byte> roh, int entpackt)
    {
        try
        {
            using MemoryStream quelle = new(roh.ToArray());
            using ZLibStream zlib = new(quelle, CompressionMode.Decompress);
            // The declared size only presets the capacity; the actual decoded length is not
            // compared with it.
            MemoryStream ziel = new(entpackt);
            zlib.CopyTo(ziel);
            return ziel.ToArray();
        }
        catch (InvalidDataException)
        {
            // InvalidDataException from the zlib stream passes through unchanged so it is not
            // wrapped twice.
            throw;
        }
        catch (Exception e)
        {
            // Any other failure is converted so callers see a single exception type for damaged
            // zlib chunks.
            throw new InvalidDataException("Ein zlib-Stueck des pbz-Mantels liess sich nicht entpacken.", e);
        }
    }
    // ---------------------------------------------------------------- Stromkopf

    /// <summary>Geht den Strom Eintragskopf für Eintragskopf ab und liest ihre Felder.</summary>
    private static List<Fund> Lies(byte[] strom)
    {
        List<Fund> ergebnis = new();
        int p = 0;
        // The loop ends exactly at the array end; since a header with its payload must fit, a
        // stream ending inside a payload is caught in LiesKopf.
        while (p < strom.Length)
        {
            if (p + 6 > strom.Length) // Länge (2 Byte) und Kennung (4 Byte)
            {
                throw new InvalidDataException("Der Eintragskopf ist abgeschnitten.");
            }

            // Every entry header repeats the magic; a stray byte between entries stops parsing
            // with its offset in the message.
            if (!IstRoherStrom(strom.AsSpan(p)))
            {
                throw new InvalidDataException($"Bei Versatz {p} steht kein Eintragskopf (die Kennung AA01 fehlt).");
            }

            // Little-endian 16-bit header length covering magic, length and fields, e.g. bytes
            // 0x40 0x00 give 64: fields at p+6 to p+63, payload from p+64.
            int kopfLaenge = strom[p + 4] | (strom[p + 5] << 8);
            // Below 6 the header could not even hold its own magic and length.
            if (kopfLaenge < 6 || p + kopfLaenge > strom.Length)
            {
                throw new InvalidDataException($"Der Eintragskopf bei Versatz {p} nennt eine unmoegliche Groesse ({kopfLaenge}).");
            }

            Fund fund = LiesKopf(
                strom.AsSpan(p + 6, kopfLaenge - 6),
                nutzlastVersatz: p + kopfLaenge,
                stromLaenge: strom.Length);
            ergebnis.Add(fund);
            // The next header starts after this payload; since the header length is at least 6, p
            // grows on every pass and the loop ends.
            p += kopfLaenge + fund.NutzlastLaenge;
        }

        return ergebnis;
    }

    /// <summary>Liest die Felder eines Eintragskopfs; die Datenfelder bestimmen die Größe der Nutzlast.</summary>
    private static Fund LiesKopf(ReadOnlySpan<byte> felder, int nutzlastVersatz, int stromLaenge)
    {
        string? pfad = null;
        string? verweisZiel = null;
        // Without a TYP field an entry counts as a regular file.
        char typ = 'F';
        int? uid = null;
        int? gid = null;
        ushort? modus = null;
        DateTimeOffset zeit = DateTimeOffset.UnixEpoch;
        long dataLaenge = 0;
        // -1 marks "no SIZ field seen"; only values of zero or more are used later.
        long datSiz = -1;

        int p = 0;
        while (p < felder.Length)
        {
            if (p + 4 > felder.Length)
            {
                throw new InvalidDataException("Ein Feld im Eintragskopf ist abgeschnitten.");
            }

            // Each field starts with a three-letter ASCII key and one subtype byte that fixes how
            // its value is read.
            string schluessel = Encoding.ASCII.GetString(felder.Slice(p, 3));
            char art = (char)felder[p + 3];
            p += 4;

            switch (art)
            {
                case '1':
                case '2':
                case '4':
                case '8':
                {
                    int breite = art - '0';
                    // An eight-byte value of 2^63 or more becomes negative through the cast to
                    // long. Keys not listed below are read and ignored.
                    long zahl = (long)LiesZahlKlein(felder, ref p, breite);
                    switch (schluessel)
                    {
                        case "TYP":
                            // Only the low byte is kept; the code compares it with 'F', 'D' and
                            // 'L'.
                            typ = (char)(byte)zahl;
                            break;
                        case "UID":
                            uid = (int)zahl;
                            break;
                        case "GID":
                            gid = (int)zahl;
                            break;
                        case "MOD":
                            modus = (ushort)zahl;
                            break;
                        case "SIZ":
                            datSiz = zahl;
                            break;
                    }

                    break;
                }

                case 'P':
                {
                    // String fields with other keys are consumed so the position stays correct,
                    // then dropped.
                    string wert = LiesZeichenkette(felder, ref p);
                    if (schluessel == "PAT")
                    {
                        pfad = wert;
                    }
                    else if (schluessel == "LNK")
                    {
                        verweisZiel = wert;
                    }

                    break;
                }

                // Digest-like fields of fixed width, 4 to 64 bytes, are skipped without checking.
                case 'F':
                    Ueberspringe(felder, ref p, 4);
                    break;
                case 'G':
                    Ueberspringe(felder, ref p, 20);
                    break;
                case 'H':
                    Ueberspringe(felder, ref p, 32);
                    break;
                case 'I':
                    Ueberspringe(felder, ref p, 48);
                    break;
                case 'J':
                    Ueberspringe(felder, ref p, 64);
                    break;

                case 'S': // nur Sekunden; das T-Feld liefert die Nanosekunden
                case 'T':
                {
                    // T holds eight bytes of seconds plus four more bytes that are stepped over
                    // unread; S holds only the seconds.
                    int breite = art == 'S' ? 8 : 12;
                    // The full width is checked first, so a truncated T field fails before any
                    // bytes are consumed.
                    if (p + breite > felder.Length)
                    {
                        throw new InvalidDataException("Eine Zeitangabe im Eintragskopf ist abgeschnitten.");
                    }

                    long sekunden = (long)LiesZahlKlein(felder, ref p, 8);
                    if (art == 'T')
                    {
                        p += 4;
                    }

                    // Only MTM sets the modification time; other time fields are read and
                    // discarded.
                    if (schluessel == "MTM")
                    {
                        zeit = ZeitAus(sekunden);
                    }

                    break;
                }

                case 'A':
                case 'B':
                case 'C':
                {
                    // A, B and C give payload blob sizes in 2, 4 and 8 bytes; all of them add up,
                    // e.g. 100 plus 20 gives a payload of 120.
                    int breite = art == 'A' ? 2 : art == 'B' ? 4 : 8;
                    long wert = (long)LiesZahlKlein(felder, ref p, breite);
                    // Only an eight-byte value of 2^63 or more can arrive here as negative.
                    if (wert < 0)
                    {
                        throw new InvalidDataException("Ein Datenfeld nennt eine unmoegliche Groesse.");
                    }

                    dataLaenge += wert;
                    break;
                }

                // A '*' field carries no value, so nothing is consumed.
                case '*':
                    break;
                default:
                    // An unknown subtype has no known width, so parsing cannot continue past it.
                    throw new NotSupportedException($"Das Feld '{schluessel}' nutzt die unbekannte Art '{art}'.");
            }
        }

        // A header that never names a path is rejected, though an empty path is accepted.
        if (pfad is null)
        {
            throw new InvalidDataException("Ein Eintrag im Apple Archive nennt keinen Pfad (PAT fehlt).");
        }

        // Keeping the payload inside the stream also ensures the int cast of dataLaenge below
        // cannot overflow.
        if (dataLaenge > stromLaenge - nutzlastVersatz)
        {
            throw new InvalidDataException($"Die Nutzlast des Eintrags '{pfad}' reicht ueber das Ende des Archivs hinaus.");
        }

        // Bei einer regulären Datei ist die Größe die der Nutzlast, sonst gilt das SIZ-Feld.
        long entpackt = typ == 'F' ? dataLaenge : (datSiz >= 0 ? datSiz : 0);

        string name = pfad.Replace('\\', '/');
        // Only the low 12 mode bits are kept, e.g. 0x81A4 gives 0x1A4, dropping the file-type
        // bits.
        System.IO.UnixFileMode? unixMode = modus.HasValue
            ? (System.IO.UnixFileMode)(modus.Value & 0xFFF)
            : null;
        // Every entry is reported as "Store" and unencrypted; its packed size equals the payload
        // length.
        ArchiveEntry eintrag = new(
            Name: name,
            Size: entpackt,
            Modified: zeit,
            IsDirectory: typ == 'D',
            PackedSize: dataLaenge,
            CryptoSalt: null,
            IsEncrypted: false,
            EncryptionMethod: null,
            CompressionMethod: "Store",
            Attributes: null,
            UnixMode: unixMode,
            Owner: null,
            Group: null,
            Uid: uid,
            Gid: gid,
            SymlinkTarget: verweisZiel,
            IsSymlink: typ == 'L');

        return new Fund(eintrag, nutzlastVersatz, (int)dataLaenge);
    }

    private static void Ueberspringe(ReadOnlySpan<byte> felder, ref int p, int anzahl)
    {
        // Prevents the skip from moving past the end of the header fields.
        if (p + anzahl > felder.Length)
        {
            throw new InvalidDataException("Ein Pruefwert im Eintragskopf ist abgeschnitten.");
        }

        p += anzahl;
    }

    /// <summary>Liest eine vorzeichenlose Little-Endian-Zahl der Breite 1, 2, 4 oder 8 Byte.</summary>
    private static ulong LiesZahlKlein(ReadOnlySpan<byte> felder, ref int p, int breite)
    {
        if (p + breite > felder.Length)
        {
            throw new InvalidDataException("Ein Zahlenfeld im Eintragskopf ist abgeschnitten.");
        }

        ulong wert = 0;
        for (int i = 0; i < breite; i++)
        {
            // Bytes are combined least significant first, e.g. 0x34 0x12 with width 2 gives
            // 0x1234.
            wert |= (ulong)felder[p + i] << (8 * i);
        }

        p += breite;
        return wert;
    }

    /// <summary>Liest eine Zeichenkette mit vorangestellter vorzeichenloser Little-Endian-Zwei-Byte-Länge (UTF-8).</summary>
    private static string LiesZeichenkette(ReadOnlySpan<byte> felder, ref int p)
    {
        if (p + 2 > felder.Length)
        {
            throw new InvalidDataException("Ein Textfeld im Eintragskopf ist abgeschnitten.");
        }

        // Two-byte little-endian length, then that many UTF-8 bytes; a length of zero yields an
        // empty string.
        int laenge = felder[p] | (felder[p + 1] << 8);
        p += 2;
        if (p + laenge > felder.Length)
        {
            throw new InvalidDataException("Ein Textfeld im Eintragskopf reicht ueber den Kopf hinaus.");
        }

        string wert = Encoding.UTF8.GetString(felder.Slice(p, laenge));
        p += laenge;
        return wert;
    }

    /// <summary>Die Sekundenzahl seit 1970; eine Zeit außerhalb des Bereichs von .NET ergibt den Epochenwert.</summary>
    private static DateTimeOffset ZeitAus(long sekunden)
    {
        // Der Bereich, den DateTimeOffset fasst; eine Zeit außerhalb darf den Eintrag nicht abweisen.
        if (sekunden < -62135596800L || sekunden > 253402300799L)
        {
            // An out-of-range time gives the same epoch value as an entry with no MTM at all.
            return DateTimeOffset.UnixEpoch;
        }

        return DateTimeOffset.FromUnixTimeSeconds(sekunden);
    }

    /// <summary>Liest eine vorzeichenlose Big-Endian-Acht-Byte-Zahl (die Größen im <c>pbz</c>-Kopf).</summary>
    private static ulong LiesU64Gross(ReadOnlySpan<byte> d, int versatz)
    {
        ulong wert = 0;
        for (int i = 0; i < 8; i++)
        {
            // Most significant byte first, e.g. seven zero bytes then 0x01 give 1. No bounds check
            // is made here; the caller checks p + 16 beforehand.
            wert = (wert << 8) | d[versatz + i];
        }

        return wert;
    }

    /// <summary>Ein Eintrag mit der Lage der Stromnutzlast.</summary>
    private readonly record struct Fund(ArchiveEntry Eintrag, int NutzlastVersatz, int NutzlastLaenge);
}
