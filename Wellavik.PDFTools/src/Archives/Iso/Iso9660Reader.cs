using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellavik.PDFTools.Archives.Iso;

/// <summary>
/// Liest ein ISO-9660-Abbild <em>rein managed</em>: den Volume-Deskriptor, den
/// Verzeichnisbaum und — wenn vorhanden — die <strong>Joliet</strong>-Erweiterung
/// (lange, unicode-faehige Namen) sowie Rock Ridge.
/// </summary>
/// <remarks>
/// <para>
/// Der Primary Volume Descriptor steht ab Sektor 16 (1 Sektor = 2048 Byte)
/// und enthaelt hinter Offset 156 den Wurzelverzeichnis-Eintrag. Ein
/// Verzeichnis ist eine Kette von Saetzen, ein Satz beschreibt auch eine ganze
/// Datei: Lage- und Laengenfeld (beide Byteordnungen), Zeitstempel und die
/// Dateikennung mit ihrem <c>;1</c>-Versionsrest.
/// </para>
/// <para>
/// Joliet liegt als zweiter Deskriptor „supplementary“ neben dem
/// primaeren — eigene Escape-Kennung (%/@, C oder E) hinter Offset 88,
/// Namen als UTF‑16BE. <see cref="List(System.ReadOnlyMemory{byte}, IsoNamensquelle)"/>
/// waehlt standardmaessig Rock Ridge, sonst Joliet, wenn es vorhanden ist, und
/// sonst den 8.3-Primaerbaum mit seinen Grossbuchstabennamen.
/// </para>
/// </remarks>
public static class Iso9660Reader
{
    /// <summary>Ein Logikblock, die Sektorgroesse des optischen Mediums.</summary>
    private const int SectorSize = 2048;

    /// <summary>Sicherung gegen zu tief verschachtelte Verzeichnisbaeume.</summary>
    private const int MaxDepth = 256;

    /// <summary>Obergrenze fuer die Zahl der Eintraege eines Abbilds.</summary>
    private const int MaxEntries = 1_000_000;

    /// <summary>
    /// Begrenzt die Kette der Rock-Ridge-Fortsetzungsflaechen (CE).
    /// </summary>
    private const int MaxContinuationHops = 64;

    /// <summary>Liest den Baum; Rock-Ridge- oder Joliet-Namen wenn vorhanden, sonst 8.3-Grossbuchstaben.</summary>
    /// <param name="daten">Das ISO-Abbild.</param>
    /// <returns>Eintraege in Verzeichnisreihenfolge; Unterverzeichnisse enden auf <c>/</c>, mehrteilige Dateien zusammengefuegt.</returns>
    /// <exception cref="System.IO.InvalidDataException">
    /// Wenn das kein einlesbares ISO-9660-Abbild ist.
    /// </exception>
    /// <exception cref="System.NotSupportedException">
    /// Bei verschraenkten (interleaved) Dateien, die nicht gelesen werden.
    /// </exception>
    public static System.Collections.Generic.IReadOnlyList<ArchiveEntry> List(System.ReadOnlyMemory<byte> daten)
        => List(daten, IsoNamensquelle.Automatisch);

    /// <summary>Liest den Baum aus der gewaehlten Namensquelle.</summary>
    /// <param name="quelle">
    /// <see cref="IsoNamensquelle.Joliet"/> behandelt ein Abbild ohne Joliet-Deskriptor als
    /// beschaedigt statt still 8.3-Namen zu liefern; <see cref="IsoNamensquelle.Primaer"/>
    /// blendet Joliet und Rock-Ridge zugunsten der nackten 8.3-Namen aus.
    /// </param>
    /// <inheritdoc cref="List(System.ReadOnlyMemory{byte})"/>
    public static System.Collections.Generic.IReadOnlyList<ArchiveEntry> List(
        System.ReadOnlyMemory<byte> daten,
        IsoNamensquelle quelle)
        => Geschuetzt(() =>
        {
            List<Knoten> wurzelkinder = LiesBaum(daten.Span, quelle);
            System.Collections.Generic.List<ArchiveEntry> ausgabe = [];
            Flach(wurzelkinder, "", ausgabe);
            return ausgabe;
        });

    /// <summary>
    /// Holt den Inhalt einer Datei; der Pfad nutzt <c>/</c> ohne Fuehrungsslash,
    /// Gross/Kleinschreibung entspricht dem gelisteten Namen.
    /// </summary>
    /// <param name="daten">Das ISO-Abbild.</param>
    /// <param name="name">Pfad wie im Lister, ohne den <c>;1</c>-Rest.</param>
    /// <returns>Der Dateiinhalt; <c>null</c> bei Verzeichnissen, Symlinks und unbekannten Pfaden.</returns>
    public static byte[]? Extract(System.ReadOnlyMemory<byte> daten, string name)
        => Extract(daten, name, IsoNamensquelle.Automatisch);

    /// <inheritdoc cref="Extract(System.ReadOnlyMemory{byte}, string)"/>
    /// <remarks>
    /// Der Name bezeichnet nur dann denselben Eintrag wie im Lister, wenn die
    /// Namensquelle dort gleich gewaehlt war — der Standard stimmt mit dem
    /// Standard des Listers ueberein.
    /// </remarks>
    public static byte[]? Extract(
        System.ReadOnlyMemory<byte> daten,
        string name,
        IsoNamensquelle quelle)
    {
        System.ArgumentNullException.ThrowIfNull(name);

        return Geschuetzt(() =>
        {
            System.ReadOnlySpan<byte> span = daten.Span;
            // The whole tree is parsed again on every call. A listed directory path such as "dir/"
            // normalizes to "dir" and is found, but yields null.
            Knoten? ziel = Finde(LiesBaum(span, quelle), NormalisierePfad(name));
            return ziel is null || ziel.IsDirectory || ziel.SymlinkTarget is not null
                ? null
                : LiesDaten(span, ziel);
        });
    }

    /// <summary>
    /// Beschreibt Volumen und Baum <em>ohne</em> das Abbild zu kopieren: nur die
    /// Deskriptoren ab Sektor 16 und der erste Satz des Wurzelverzeichnisses
    /// werden angesehen.
    /// </summary>
    /// <param name="daten">Das ISO-Abbild.</param>
    /// <returns>Die aus den Deskriptoren bekannten Eigenschaften.</returns>
    /// <exception cref="System.IO.InvalidDataException">
    /// Wenn das kein einlesbares ISO-9660-Abbild ist.
    /// </exception>
    public static IsoVolumeInfo Describe(System.ReadOnlyMemory<byte> daten)
        => Geschuetzt(() =>
        {
            System.ReadOnlySpan<byte> span = daten.Span;
            Volumen deskriptoren = LiesDeskriptoren(span);

            bool rr = ErkenneRockRidge(span, deskriptoren.PrimaerWurzel, out _);
            return new IsoVolumeInfo(
                deskriptoren.VolumeId,
                deskriptoren.JolietWurzel is not null,
                rr,
                deskriptoren.VolumeSpaceSize);
        });

    /// <summary>
    /// Liest die El-Torito-Bootinformationen.
    /// </summary>
    /// <param name="daten">Das ISO-Abbild.</param>
    /// <returns>Die Bootinformation.</returns>
    /// <exception cref="System.IO.InvalidDataException">
    /// Wenn das Abbild unlesbar ist.
    /// </exception>
    public static IsoBootInfo ReadBoot(System.ReadOnlyMemory<byte> daten)
        => Geschuetzt(() => ElTorito.Lies(daten.Span));

    /// <summary>
    /// Setzt Fehler, die beschaedigte Laengen-, Lage- und Indexfelder beim Lesen
    /// ausloesen (<see cref="System.ArgumentException"/>,
    /// <see cref="System.OverflowException"/>,
    /// <see cref="System.IndexOutOfRangeException"/> und aehnliche), in eine
    /// <see cref="System.IO.InvalidDataException"/> um.
    /// </summary>
    private static T Geschuetzt<T>(System.Func<T> arbeit)
    {
        // InvalidDataException and NotSupportedException pass through unchanged. The listed parse
        // errors are wrapped with the original as the inner exception, and any other exception
        // propagates as is.
        try
        {
            return arbeit();
        }
        catch (System.IO.InvalidDataException)
        {
            throw;
        }
        catch (System.NotSupportedException)
        {
            throw;
        }
        catch (
            System.Exception fehler) when (fehler is System.ArgumentException
                or System.OverflowException
                or System.IndexOutOfRangeException
                or System.FormatException
                or System.InvalidOperationException)
        {
            throw new System.IO.InvalidDataException(
                "Das ISO-9660-Abbild ist unlesbar: " + fehler.Message,
                fehler);
        }
    }

    /// <summary>Backslashes werden zu <c>/</c>, fuehrende und abschliessende <c>/</c> fallen weg.</summary>
    internal static string NormalisierePfad(string name)
        => name.Replace('\\', '/').Trim('/');

    // ------------------------------------------------------------------
    // Deskriptoren
    // ------------------------------------------------------------------

    /// <summary>
    /// Laeuft ab Sektor 16 bis zum Set-Terminator und merkt sich den primaeren
    /// Wurzelverzeichnis-Eintrag (Typ 1) und den Joliet-Eintrag (Typ 2 mit %/@-,
    /// C- oder E-Escape).
    /// </summary>
    private static Volumen LiesDeskriptoren(System.ReadOnlySpan<byte> daten)
    {
        Wurzel? primaer = null;
        Wurzel? joliet = null;
        string volumeId = "";
        long volumeSpaceSize = 0;

        // Descriptors are scanned only in sectors 16 through 79. A missing CD001 signature, a
        // truncated image or a set terminator (type 255) ends the scan early.
        for (int sektor = 16; sektor < 80; sektor++)
        {
            long lage = sektor * (long)SectorSize;
            if (lage + SectorSize > daten.Length)
                break;

            System.ReadOnlySpan<byte> deskriptor = daten.Slice((int)lage, SectorSize);
            if (!deskriptor.Slice(1, 5).SequenceEqual("CD001"u8))
                break;

            byte typ = deskriptor[0];
            if (typ == 255)
                break;
            // Only the first primary and the first Joliet descriptor are used; later ones are
            // ignored.
            if (typ == 1 && primaer is null)
            {
                primaer = LiesWurzelEintrag(deskriptor);
                volumeId = System.Text.Encoding.ASCII
                    .GetString(deskriptor.Slice(40, 32))
                    .TrimEnd('\0', ' ');
                // The LSB half of the both-endian field, counted in logical blocks.
                volumeSpaceSize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(deskriptor.Slice(80, 4));
            }
            else if (typ == 2 && joliet is null && IstJolietFlucht(deskriptor.Slice(88, 32)))
            {
                joliet = LiesWurzelEintrag(deskriptor);
            }
        }

        return primaer is null
            ? throw new System.IO.InvalidDataException(
                "ISO 9660: kein Primary Volume Descriptor ab Sektor 16 gefunden.")
            : new Volumen(primaer, joliet, volumeId, volumeSpaceSize);
    }

    /// <summary>
    /// Joliet hat drei Stufen: Level 1/2/3 (UCS-2, Escape <c>%/@</c>, <c>%/C</c>,
    /// <c>%/E</c>).
    /// </summary>
    internal static bool IstJolietFlucht(System.ReadOnlySpan<byte> flucht)
        => flucht[0] == '%' && flucht[1] == '/'
            && (flucht[2] == '@' || flucht[2] == 'C' || flucht[2] == 'E');

    /// <summary>
    /// Der eingebettete PVD-Wurzelverzeichnis-Eintrag steht hinter Offset 156: Laenge,
    /// erweiterte Laenge und das Lage-/Laengenpaar (LSB|MSB).
    /// </summary>
    private static Wurzel LiesWurzelEintrag(System.ReadOnlySpan<byte> block)
    {
        System.ReadOnlySpan<byte> satz = block.Slice(156, 34);
        // 34 bytes is the smallest valid directory record, so a shorter root record is rejected.
        if (satz[0] < 34)
            throw new System.IO.InvalidDataException("ISO 9660: der Wurzeleintrag im Volume Descriptor ist beschaedigt.");

        return new Wurzel(
            LeseBeide32(satz.Slice(2, 8)),
            LeseBeide32(satz.Slice(10, 8)));
    }

    // ------------------------------------------------------------------
    // Baum
    // ------------------------------------------------------------------

    /// <summary>
    /// Liest die Deskriptoren, waehlt nach der <see cref="IsoNamensquelle"/> die
    /// Wurzel und die Namenskodierung und liest den Baum rekursiv ein.
    /// </summary>
    private static List<Knoten> LiesBaum(System.ReadOnlySpan<byte> daten, IsoNamensquelle quelle)
    {
        Volumen deskriptoren = LiesDeskriptoren(daten);
        // Rock Ridge is detected on the primary root even when Joliet is chosen. The skip value is
        // only used when Rock Ridge names are read.
        bool rr = ErkenneRockRidge(daten, deskriptoren.PrimaerWurzel, out int suspSkip);

        Lauf lauf = new() { SuspSkip = suspSkip, };
        Wurzel wurzel;
        switch (quelle)
        {
            case IsoNamensquelle.Joliet:
                wurzel = deskriptoren.JolietWurzel
                    ?? throw new System.IO.InvalidDataException(
                        "ISO 9660: das Abbild traegt keinen Joliet-Deskriptor.");
                lauf.Joliet = true;
                break;
            case IsoNamensquelle.Primaer:
                wurzel = deskriptoren.PrimaerWurzel;
                break;
            case IsoNamensquelle.RockRidge:
                wurzel = deskriptoren.PrimaerWurzel;
                // When Rock Ridge is requested but absent, plain primary names are returned
                // without an error, unlike the Joliet case.
                lauf.RockRidge = rr;
                break;
            default:
                // The automatic order is Rock Ridge, then Joliet, then the bare primary tree.
                if (rr)
                {
                    wurzel = deskriptoren.PrimaerWurzel;
                    lauf.RockRidge = true;
                }
                else if (deskriptoren.JolietWurzel is not null)
                {
                    wurzel = deskriptoren.JolietWurzel;
                    lauf.Joliet = true;
                }
                else
                {
                    wurzel = deskriptoren.PrimaerWurzel;
                }
                break;
        }

        return LiesVerzeichnis(
            daten,
            wurzel.Extent,
            wurzel.Laenge,
            lauf,
            0,
            out _);
    }

    /// <summary>
    /// Erkennt Rock Ridge am SP-Eintrag in der System-Use-Flaeche des ersten
    /// Satzes (‚.‘) der Wurzel; der SP-Eintrag nennt auch die Ueberspringlaenge.
    /// </summary>
    private static bool ErkenneRockRidge(
        System.ReadOnlySpan<byte> daten,
        Wurzel wurzel,
        out int skip)
    {
        skip = 0;
        System.ReadOnlySpan<byte> satz = ErsterSatz(daten, wurzel.Extent, wurzel.Laenge);
        if (satz.IsEmpty)
            return false;

        System.ReadOnlySpan<byte> su = SystemUse(satz);
        // SP needs its two check bytes 0xBE 0xEF. Byte 6 gives how many bytes to skip at the start
        // of every later system use area.
        if (su.Length >= 7 && su[0] == (byte)'S' && su[1] == (byte)'P' && su[2] >= 7 && su[4] == 0xBE && su[5] == 0xEF)
        {
            skip = su[6];
            return true;
        }

        return false;
    }

    /// <summary>Der erste Satz eines Verzeichnis-Extents, <c>.</c> also.</summary>
    private static System.ReadOnlySpan<byte> ErsterSatz(System.ReadOnlySpan<byte> daten, uint extent, uint laenge)
    {
        long lage = extent * (long)SectorSize;
        // Returns an empty span, not an exception, when the record is missing or too short.
        // Callers treat empty as absent.
        if (laenge < 34 || lage + 34 > daten.Length)
            return default;

        int satzlaenge = daten[(int)lage];
        return satzlaenge < 34 || lage + satzlaenge > daten.Length
            ? default
            : daten.Slice((int)lage, satzlaenge);
    }

    /// <summary>Die System-Use-Flaeche eines Satzes: nach der Dateikennung und ihrem Fuellbyte.</summary>
    private static System.ReadOnlySpan<byte> SystemUse(System.ReadOnlySpan<byte> satz)
    {
        int kennung = satz[32];
        // The identifier is padded to an even length, so the system use area starts on an even
        // offset: identifier length 4 gives 33+4+1 = 38, and length 5 also gives 38.
        int anfang = 33 + kennung + ((kennung & 1) == 0 ? 1 : 0);
        return anfang >= satz.Length ? default : satz.Slice(anfang);
    }

    /// <summary>
    /// Ein Extent ist ein Vielfaches von 2048 Byte, Verzeichnissaetze duerfen nicht
    /// ueber die Sektorgrenze reichen.
    /// </summary>
    private static List<Knoten> LiesVerzeichnis(
        System.ReadOnlySpan<byte> daten,
        uint extent,
        uint laenge,
        Lauf lauf,
        int tiefe,
        out bool nurUmgehaengt)
    {
        nurUmgehaengt = false;

        if (tiefe > MaxDepth)
            throw new System.IO.InvalidDataException("ISO 9660: der Verzeichnisbaum ist zu tief verschachtelt.");
        // Besucht lives for the whole run, so any directory extent reached a second time is
        // rejected, even when two entries share it without forming a cycle.
        if (!lauf.Besucht.Add(extent))
            throw new System.IO.InvalidDataException("ISO 9660: ein Verzeichnis verweist im Kreis auf sich selbst.");

        long lage = extent * (long)SectorSize;
        if (lage + laenge > daten.Length)
            throw new System.IO.InvalidDataException("ISO 9660: ein Verzeichnis-Extent liegt ausserhalb der Abbilddaten.");

        List<Knoten> knoten = [];

        // Zaehlt die umgehaengten Eintraege; mehrteilige Dateien haengen als
        // zusammenhaengende Eintraege beieinander.
        int zaehler = 0;
        Knoten? offen = null;

        int verbraucht = 0;
        // The range check above proves lage + laenge fits in daten.Length, so laenge fits in an
        // int here.
        int f = (int)laenge;
        while (verbraucht < f)
        {
            // Ein Satz liegt vollstaendig in seinem Sektor.
            int sektorende = System.Math.Min((verbraucht / SectorSize + 1) * SectorSize, f);

            int satzlaenge = daten[(int)lage + verbraucht];
            if (satzlaenge == 0)
            {
                // A zero length byte means the rest of this sector is padding. Reading resumes at
                // the next sector boundary.
                verbraucht = sektorende;
                continue;
            }
            // A record must be at least 34 bytes and must end within the current sector.
            if (satzlaenge < 34 || verbraucht + satzlaenge > sektorende)
                throw new System.IO.InvalidDataException("ISO 9660: ein Verzeichniseintrag ist beschaedigt.");

            System.ReadOnlySpan<byte> satz = daten.Slice((int)lage + verbraucht, satzlaenge);
            verbraucht += satzlaenge;

            int kennungLaenge = satz[32];
            // An empty identifier, or one running past the record, is rejected.
            if (kennungLaenge == 0 || 33 + kennungLaenge > satzlaenge)
                throw new System.IO.InvalidDataException("ISO 9660: eine Dateikennung ist beschaedigt.");

            System.ReadOnlySpan<byte> kennung = satz.Slice(33, kennungLaenge);

            // „.“ und „..“ jedes Verzeichnisses werden nicht gelistet.
            if (kennungLaenge == 1 && kennung[0] <= 1)
                continue;
            // Bytes 26 and 27 are the file unit size and interleave gap. Any nonzero value means
            // an interleaved file.
            if (satz[26] != 0 || satz[27] != 0)
                throw new System.NotSupportedException("ISO 9660: verschraenkte Dateien (Interleave) werden nicht gelesen.");

            byte flags = satz[25];
            byte aufnahme = satz[1];
            uint lageExtent = LeseBeide32(satz.Slice(2, 8));
            uint anteil = LeseBeide32(satz.Slice(10, 8));

            if (offen is not null)
            {
                // Ein Folgeteil traegt wieder den Namen; nur seine Daten zaehlen.
                offen.Extents.Add((lageExtent + aufnahme, anteil));
                offen.Size += anteil;
                // Only the last part has the multi-extent bit 0x80 clear. That part closes the
                // open file.
                if ((flags & 0x80) == 0)
                    offen = null;
                continue;
            }

            // Continuation parts are not counted, so the limit applies to distinct entries.
            if (++lauf.Eintraege > MaxEntries)
                throw new System.IO.InvalidDataException("ISO 9660: das Abbild traegt unplausibel viele Eintraege.");

            Knoten datei = new()
            {
                IsDirectory = (flags & 0x02) != 0,
                Modified = LiesAufnahmezeit(satz.Slice(18, 7)),
            };

            datei.Name = lauf.Joliet
                ? DekodiereJoliet(kennung)
                : DekodierePrimaer(kennung, datei.IsDirectory);

            datei.Extents.Add((lageExtent + aufnahme, anteil));
            datei.Size = anteil;

            RockRidgeAngaben? rr = lauf.RockRidge
                ? LiesRockRidge(daten, SystemUse(satz), lauf.SuspSkip)
                : null;
            if (rr is not null)
            {
                // The RE entry is skipped but still counted toward MaxEntries. It is listed
                // through the CL entry that points to it.
                if (rr.Umgehaengt)
                {
                    // Umgehaengter Eintrag (RE): er erscheint ueber seinen CL-Verweis.
                    zaehler++;
                    continue;
                }
                if (rr.Name is not null)
                    datei.Name = rr.Name;
                datei.UnixMode = rr.Modus;
                datei.Uid = rr.Uid;
                datei.Gid = rr.Gid;
                if (rr.Geaendert is { } geaendert)
                    datei.Modified = geaendert;
                if (rr.Ziel is not null)
                {
                    // Symlink: keine Daten, das Ziel liegt im SL-Feld.
                    datei.SymlinkTarget = rr.Ziel;
                    // With IsDirectory false and Size 0, Extract returns null for it and the tree
                    // walk does not descend into it.
                    datei.IsDirectory = false;
                    datei.Size = 0;
                }
                else if (rr.KindVerweis is { } lageKind)
                {
                    // CL: das Kindverzeichnis liegt an anderer Stelle; seine
                    // Laenge steht in dessen erstem Satz.
                    System.ReadOnlySpan<byte> infig = ErsterSatz(daten, lageKind, SectorSize);
                    if (infig.IsEmpty)
                        throw new System.IO.InvalidDataException(
                            "ISO 9660: ein Rock-Ridge-CL-Verweis zeigt ins Leere.");

                    datei.IsDirectory = true;
                    // The CL target replaces the extent taken from this record. Its length is the
                    // data length field of the target's "." record.
                    datei.Extents = [(lageKind, LeseBeide32(infig.Slice(10, 8)))];
                }
            }

            // This is checked after the Rock Ridge step, so symlinks and CL directories never
            // become open multi-extent files.
            if ((flags & 0x80) != 0 && !datei.IsDirectory)
                offen = datei;

            // Cleaning happens after the Rock Ridge rename, so a "/" inside an NM name cannot
            // create an extra path level.
            datei.Name = BereinigeName(datei.Name);
            knoten.Add(datei);
        }

        if (offen is not null)
            throw new System.IO.InvalidDataException("ISO 9660: eine mehrteilige Datei endet ohne ihren letzten Teil.");

        // ToList takes a snapshot because the loop removes entries from knoten. Subdirectories are
        // read only after the whole level is parsed, so the multi-extent check above has already
        // run.
        foreach (Knoten unterverzeichnis in knoten.Where(k => k.IsDirectory).ToList())
        {
            (uint uv, uint uvLen) = unterverzeichnis.Extents[0];
            unterverzeichnis.Kinder = LiesVerzeichnis(daten, uv, uvLen, lauf, tiefe + 1, out bool umgehaengt);
            // Directories report size 0 even when their extent length was stored.
            unterverzeichnis.Size = 0;
            if (umgehaengt)
            {
                // Ein Verzeichnis, das nur umgehaengte Eintraege traegt, faellt weg.
                knoten.Remove(unterverzeichnis);
            }
        }

        // True only when this directory held relocated (RE) entries and nothing else survived. The
        // caller then drops the directory itself, which removes the holding folder that only
        // exists for relocated entries.
        nurUmgehaengt = zaehler > 0 && knoten.Count == 0;
        return knoten;
    }

    /// <summary>Pfadsegment bereinigen: <c>/</c> ist das einzige Trennzeichen.</summary>
    private static string BereinigeName(string name)
        => name.Length == 0 || name == "." || name == ".."
            ? "_"
            : name.Replace('/', '_').Replace('\0', '_');

    // ------------------------------------------------------------------
    // Namen
    // ------------------------------------------------------------------

    /// <summary>
    /// <c>NAME.EXT;1</c>: die Versionsnummer faellt weg, ein letzter Punkt bei
    /// Dateien entfaellt, Verzeichnisse behalten ihren Namen.
    /// </summary>
    private static string DekodierePrimaer(
        System.ReadOnlySpan<byte> fi,
        bool ordner)
    {
        // Latin1 maps each byte to exactly one character, so no identifier byte is rejected.
        string name = System.Text.Encoding.Latin1.GetString(fi);
        if (ordner)
            return name;

        // Everything from the first ";" on is dropped. For example, "README.;1" becomes "README."
        // and then "README".
        int semikolon = name.IndexOf(';');
        if (semikolon >= 0)
            name = name[..semikolon];
        if (name.EndsWith('.'))
            name = name[..^1];
        return name;
    }

    /// <summary>
    /// Decodes UTF-16BE and cuts at ";". Unlike the primary tree, directory names are also cut, and
    /// a trailing "." is kept.
    /// </summary>
    private static string DekodiereJoliet(System.ReadOnlySpan<byte> fi)
    {
        // Ein ungerades Restbyte faellt weg.
        string name = System.Text.Encoding.BigEndianUnicode.GetString(fi[..(fi.Length & ~1)]);
        // Der Versionsrest ;1 faellt wie beim primaeren Baum weg.
        int semikolon = name.IndexOf(';');
        return semikolon < 0 ? name : name[..semikolon];
    }

    // ------------------------------------------------------------------
    // Rock Ridge (SUSP)
    // ------------------------------------------------------------------

    /// <summary>
    /// Sammelt die Rock-Ridge-Angaben eines Satzes aus seiner System-Use-Flaeche
    /// und den per CE verketteten Fortsetzungsflaechen; <c>null</c>, wenn keine
    /// Rock-Ridge-Eintraege vorkommen.
    /// </summary>
    private static RockRidgeAngaben? LiesRockRidge(System.ReadOnlySpan<byte> daten, System.ReadOnlySpan<byte> su, int skip)
    {
        if (su.Length <= skip)
            return null;

        RockRidgeAngaben angaben = new();
        bool gefunden = false;
        System.Text.StringBuilder? name = null;
        System.Text.StringBuilder? ziel = null;
        bool komponenteOffen = false;
        bool begonnen = false;
        // The SP skip applies only to the record's own area. Continuation areas are read from
        // their first byte.
        System.ReadOnlySpan<byte> gerade = su.Slice(skip);

        // CE-Flaechen koennen verkettet sein.
        for (int hop = 0; hop <= MaxContinuationHops; hop++)
        {
            (uint sektor, uint vonBlock, uint laenge)? naechste = null;

            int i = 0;
            while (i + 4 <= gerade.Length)
            {
                int teillaenge = gerade[i + 2];
                // An entry with a bad length ends the scan of this area without an error. Entries
                // before it are still used.
                if (teillaenge < 4 || i + teillaenge > gerade.Length)
                    break;

                byte k1 = gerade[i];
                byte k2 = gerade[i + 1];
                System.ReadOnlySpan<byte> nutz = gerade.Slice(i + 4, teillaenge - 4);
                i += teillaenge;

                switch (k1, k2)
                {
                    // ST: hier enden die Eintraege dieser Flaeche.
                    case (0x53, 0x54):
                    {
                        i = gerade.Length;
                        break;
                    }
                    case (0x43, 0x45) when nutz.Length >= 24: // CE: hier weitermachen
                    {
                        // If an area holds several CE entries, the last one wins.
                        naechste = (
                            LeseBeide32(nutz[..8]),
                            LeseBeide32(nutz.Slice(8, 8)),
                            LeseBeide32(nutz.Slice(16, 8)));
                        break;
                    }
                    case (0x50, 0x58) when nutz.Length >= 32: // PX
                    {
                        gefunden = true;
                        uint modus = LeseBeide32(nutz.Slice(0, 8));
                        // Masking with 0xFFF keeps the permission, setuid, setgid and sticky bits
                        // and drops the file type bits.
                        angaben.Modus = unchecked((System.IO.UnixFileMode)(modus & 0xFFF));
                        angaben.Uid = unchecked((int)LeseBeide32(nutz.Slice(16, 8)));
                        angaben.Gid = unchecked((int)LeseBeide32(nutz.Slice(24, 8)));
                        break;
                    }
                    case (0x4E, 0x4D) when nutz.Length >= 1: // NM: ein Teilstueck des Namens
                    {
                        gefunden = true;
                        // Pieces flagged CURRENT (0x02) or PARENT (0x04) add no text. CONTINUE
                        // pieces are appended directly, so a name split across several NM entries
                        // is joined without a separator.
                        if ((nutz[0] & (0x02 | 0x04)) == 0)
                            (name ??= new()).Append(System.Text.Encoding.UTF8.GetString(nutz[1..]));
                        break;
                    }
                    case (0x53, 0x4C) when nutz.Length >= 1: // SL: Teile der Verknuepfung
                    {
                        gefunden = true;
                        ziel ??= new();
                        LiesVerknuepfung(nutz[1..], ziel, ref komponenteOffen, ref begonnen);
                        break;
                    }
                    case (0x54, 0x46) when nutz.Length >= 1: // TF: die Zeitstempel
                    {
                        gefunden = true;
                        // A TF entry without a modify time keeps any time found earlier.
                        angaben.Geaendert = LiesRockRidgeZeit(nutz) ?? angaben.Geaendert;
                        break;
                    }
                    case (0x43, 0x4C) when nutz.Length >= 8: // CL: Kindverzeichnis an anderer Stelle
                    {
                        gefunden = true;
                        angaben.KindVerweis = LeseBeide32(nutz.Slice(0, 8));
                        break;
                    }
                    case (0x52, 0x45): // RE: umgehaengter Eintrag
                    {
                        gefunden = true;
                        angaben.Umgehaengt = true;
                        break;
                    }
                }
            }

            if (naechste is not { } weiter)
                break;

            // The CE payload gives block, byte offset and length. The area starts at block*2048 +
            // offset. For example, block 30 and offset 100 give byte 61540.
            long lage = weiter.sektor * (long)SectorSize + weiter.vonBlock;
            if (weiter.vonBlock >= SectorSize || lage + weiter.laenge > daten.Length || weiter.laenge > SectorSize)
                throw new System.IO.InvalidDataException(
                    "ISO 9660: eine Rock-Ridge-Fortsetzungsflaeche (CE) liegt ausserhalb der Abbilddaten.");

            gerade = daten.Slice((int)lage, (int)weiter.laenge);
            // The check runs after the slice. Hop 0 is the record's own area, so at most 64
            // continuation areas are read, and a CE in the 64th throws.
            if (hop == MaxContinuationHops)
                throw new System.IO.InvalidDataException(
                    "ISO 9660: zu viele verkettete Rock-Ridge-Fortsetzungsflaechen.");
        }

        if (!gefunden)
            return null;

        angaben.Name = name?.ToString();
        angaben.Ziel = ziel?.ToString();
        return angaben;
    }

    /// <summary>
    /// SL-Komponenten: zwischen den Komponenten steht <c>/</c>, eine Komponente
    /// mit <em>CONTINUE</em> laeuft im naechsten Teil weiter, <em>ROOT</em>
    /// beginnt den Pfad neu mit <c>/</c>, <em>CURRENT</em> und <em>PARENT</em>
    /// werden zu <c>.</c> und <c>..</c>.
    /// </summary>
    private static void LiesVerknuepfung(
        System.ReadOnlySpan<byte> komponenten,
        System.Text.StringBuilder ziel,
        ref bool komponenteOffen,
        ref bool begonnen)
    {
        int off = 0;
        while (off + 2 <= komponenten.Length)
        {
            byte flags = komponenten[off];
            int laenge = komponenten[off + 1];
            if (off + 2 + laenge > komponenten.Length)
                throw new System.IO.InvalidDataException("ISO 9660: eine Rock-Ridge-Verknuepfung (SL) ist beschaedigt.");

            System.ReadOnlySpan<byte> nutz = komponenten.Slice(off + 2, laenge);
            off += 2 + laenge;

            if (!komponenteOffen && begonnen)
            {
                // Nach ROOT steht schon der Trenner; sonst die Komponente schliessen.
                if (ziel.Length != 1 || ziel[0] != '/')
                    ziel.Append('/');
            }

            // ROOT ersetzt; CURRENT „.“, PARENT „..“; VOLROOT und HOST tragen keinen Text.
            if ((flags & 0x08) != 0)
                ziel.Clear().Append('/');
            else if ((flags & 0x02) != 0)
                ziel.Append('.');
            else if ((flags & 0x04) != 0)
                ziel.Append("..");
            else if ((flags & (0x10 | 0x20)) == 0)
                ziel.Append(System.Text.Encoding.UTF8.GetString(nutz));

            begonnen = true;
            // CONTINUE (0x01) joins the next component without "/". The state is held by ref, so
            // it carries across SL entries of the same record.
            komponenteOffen = (flags & 0x01) != 0;
        }
    }

    /// <summary>
    /// TF-Zeit: ein Flags-Byte entscheidet, welche Zeitstempel folgen und ob in
    /// kurzer oder langer Form; gelesen wird die Aenderungszeit.
    /// </summary>
    private static System.DateTimeOffset? LiesRockRidgeZeit(System.ReadOnlySpan<byte> nutz)
    {
        byte flags = nutz[0];
        bool lange = (flags & 0x80) != 0;
        int laenge = lange ? 17 : 7;

        // Bit 0 CREATION, Bit 1 MODIFY, Bit 2 ACCESS: was drin steht, steht hintereinander.
        int vorne = 1;
        // Stamps are stored in bit order, so the modify time sits after a creation stamp if one is
        // present. In short form with creation set, it starts at 1+7 = 8.
        for (int bit = 0; bit < 7; bit++)
        {
            if ((flags & (1 << bit)) == 0)
                continue;
            if (vorne + laenge > nutz.Length)
                return null;
            if (bit == 1)
            {
                System.ReadOnlySpan<byte> zeit = nutz.Slice(vorne, laenge);
                return lange ? LiesLangeZeit(zeit) : LiesAufnahmezeit(zeit);
            }
            vorne += laenge;
        }
        return null;
    }

    /// <summary>
    /// Ein 17-Zeichen-Zeitstempel: ASCII-Ziffern Jahr (vier), Monat, Tag, Stunde,
    /// Minute, Sekunde, Hundertstel, ein Byte Offset von UTC in Viertelstunden.
    /// </summary>
    private static System.DateTimeOffset LiesLangeZeit(System.ReadOnlySpan<byte> b)
    {
        // Only the 14 date and time digits are checked. The hundredths (bytes 14 and 15) are never
        // read, and byte 16 is the signed offset.
        for (int i = 0; i < 14; i++)
        {
            if (b[i] is < (byte)'0' or > (byte)'9')
                return default;
        }
        return BaueZeit(
            Zahl(b, 0, 4),
            Zahl(b, 4, 2),
            Zahl(b, 6, 2),
            Zahl(b, 8, 2),
            Zahl(b, 10, 2),
            Zahl(b, 12, 2),
            unchecked((sbyte)b[16]));
    }

    private static int Zahl(System.ReadOnlySpan<byte> b, int von, int n)
    {
        int wert = 0;
        for (int i = von; i < von + n; i++)
            wert = (wert * 10) + (b[i] - '0');
        return wert;
    }

    /// <summary>
    /// Die 7-Byte-Aufnahmezeit nach ECMA-119 9.1.5: Jahr seit 1900, Monat, Tag,
    /// Stunde, Minute, Sekunde, Offset von UTC in Viertelstunden.
    /// </summary>
    private static System.DateTimeOffset LiesAufnahmezeit(System.ReadOnlySpan<byte> b)
    {
        // A year, month and day all zero means no time was recorded.
        if (b[0] == 0 && b[1] == 0 && b[2] == 0)
            return default;

        return BaueZeit(1900 + b[0], b[1], b[2], b[3], b[4], b[5], unchecked((sbyte)b[6]));
    }

    /// <summary>Eine ungueltige Zeit ergibt <c>default</c>; ein unplausibler Offset wird zu UTC.</summary>
    private static System.DateTimeOffset BaueZeit(
        int jahr,
        int monat,
        int tag,
        int stunde,
        int minute,
        int sekunde,
        int viertelstunden)
    {
        // These checks must come before DaysInMonth, which throws for a year or month out of
        // range.
        if (jahr < 1 || jahr > 9999 || monat is < 1 or > 12)
            return default;
        if (tag < 1 || tag > System.DateTime.DaysInMonth(jahr, monat) || stunde > 23 || minute > 59 || sekunde > 59)
            return default;

        // The accepted range is -12 h to +13 h in quarter hours. For example, 8 gives +120
        // minutes.
        System.TimeSpan offset = viertelstunden is < -48 or > 52
            ? System.TimeSpan.Zero
            : System.TimeSpan.FromMinutes(viertelstunden * 15);
        return new(jahr, monat, tag, stunde, minute, sekunde, offset);
    }

    /// <summary>
    /// <see cref="Knoten"/>-Baum in flache Eintraege, Verzeichnisse mit
    /// abschliessendem <c>/</c> vor ihrem Inhalt.
    /// </summary>
    private static void Flach(List<Knoten> knoten, string praefix, System.Collections.Generic.List<ArchiveEntry> ziel)
    {
        foreach (Knoten k in knoten)
        {
            string pfad = praefix + k.Name;
            if (k.IsDirectory)
            {
                // Directories are emitted with size 0 and a trailing "/", before their contents.
                ziel.Add(new ArchiveEntry(
                    pfad + "/", 0, k.Modified, IsDirectory: true, UnixMode: k.UnixMode, Uid: k.Uid, Gid: k.Gid));
                Flach(k.Kinder, pfad + "/", ziel);
            }
            else
            {
                // Data is stored uncompressed, so PackedSize equals Size.
                ziel.Add(new ArchiveEntry(
                    pfad,
                    k.Size,
                    k.Modified,
                    IsDirectory: false,
                    PackedSize: k.Size,
                    UnixMode: k.UnixMode,
                    Uid: k.Uid,
                    Gid: k.Gid,
                    SymlinkTarget: k.SymlinkTarget,
                    IsSymlink: k.SymlinkTarget is not null));
            }
        }
    }

    private static Knoten? Finde(System.Collections.Generic.List<Knoten> knoten, string pfad)
    {
        // Empty segments are removed, so "a//b" finds the same entry as "a/b".
        string[] teile = pfad.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length == 0)
            return null;

        System.Collections.Generic.List<Knoten> ebene = knoten;
        Knoten? treffer = null;
        foreach (string teil in teile)
        {
            // Ordinal comparison is case-sensitive. With duplicate names, the first one in
            // directory order wins.
            treffer = ebene.FirstOrDefault(k => string.Equals(k.Name, teil, System.StringComparison.Ordinal));
            if (treffer is null)
                return null;
            // A file has no Kinder, so a path continuing below a file finds nothing.
            ebene = treffer.Kinder;
        }
        return treffer;
    }

    private static byte[] LiesDaten(System.ReadOnlySpan<byte> daten, Knoten knoten)
    {
        // Size is the sum of the uint parts of a multi-extent file, so it can exceed an int.
        if (knoten.Size > System.Array.MaxLength)
            throw new System.NotSupportedException(
                "ISO 9660: die Datei ist groesser als ein Bytefeld fassen kann.");

        byte[] inhalt = new byte[knoten.Size];
        int wo = 0;
        foreach ((uint extent, uint laenge) in knoten.Extents)
        {
            // Each part starts on a block boundary. The bounds check also guarantees that the int
            // casts below fit.
            long lage = extent * (long)SectorSize;
            if (lage + laenge > daten.Length)
                throw new System.IO.InvalidDataException("ISO 9660: ein Datei-Extent liegt ausserhalb der Abbilddaten.");

            daten.Slice((int)lage, (int)laenge).CopyTo(inhalt.AsSpan(wo));
            wo += (int)laenge;
        }
        return inhalt;
    }

    /// <summary>
    /// Beide-Enden-Zahlen (ECMA-119 7.2.3/7.3.3: erst LSB, dann MSB) — gelesen
    /// wird die LSB-Haelfte.
    /// </summary>
    internal static uint LeseBeide32(System.ReadOnlySpan<byte> beideEnden)
        => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(beideEnden);

    /// <summary>
    /// Extent is a logical block number; Laenge is a byte count.
    /// </summary>
    private sealed record Wurzel(uint Extent, uint Laenge);

    private sealed record Volumen(
        Wurzel PrimaerWurzel,
        Wurzel? JolietWurzel,
        string VolumeId,
        long VolumeSpaceSize);

    /// <summary>
    /// Extents holds block and byte-length pairs in file order. Size is their byte sum for files
    /// and 0 for directories and symlinks.
    /// </summary>
    internal sealed class Knoten
    {
        public string Name = "";
        public bool IsDirectory;
        public long Size;
        public System.DateTimeOffset Modified;
        public System.Collections.Generic.List<(uint Extent, uint Laenge)>
            Extents = [];
        public System.Collections.Generic.List<Knoten> Kinder = [];
        public System.IO.UnixFileMode? UnixMode;
        public int? Uid;
        public int? Gid;
        public string? SymlinkTarget;
    }

    /// <summary>
    /// Per-call state shared by every level of the recursion. Joliet and RockRidge are never both
    /// set by LiesBaum.
    /// </summary>
    private sealed class Lauf
    {
        public bool Joliet;
        public bool RockRidge;
        public int SuspSkip;
        public int Eintraege;
        public System.Collections.Generic.HashSet<uint>
            Besucht = [];
    }

    /// <summary>
    /// Fields stay null when the matching entry is absent, and the caller keeps the primary values
    /// for those.
    /// </summary>
    private sealed class RockRidgeAngaben
    {
        public string? Name;
        public System.Nullable<System.IO.UnixFileMode> Modus;
        public System.Nullable<int> Uid;
        public System.Nullable<int> Gid;
        public System.Nullable<System.DateTimeOffset> Geaendert;
        public string? Ziel;
        public System.Nullable<uint> KindVerweis;
        public bool Umgehaengt;
    }
}
