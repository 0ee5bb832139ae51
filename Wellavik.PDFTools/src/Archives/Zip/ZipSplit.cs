namespace Wellavik.PDFTools.Archives.Zip;

using System.Buffers.Binary;

/// <summary>
/// Zerschneidet ein fertig geschriebenes ZIP in <b>geteilte Dateien</b> (ein Split-Archiv) und baut einen
/// geteilten Verbund wieder zu einem ZIP zusammen. Beides sind die zwei Richtungen derselben
/// Versatzrechnung.
/// </summary>
internal static class ZipSplit
{
    /// <summary>
    /// The part and spanning markers are not read by this class; only the ZIP64 locator and ZIP64
    /// end record signatures are matched below.
    /// </summary>
    private const uint SpannKennung = 0x08074b50;
    private const uint TeilKennung = 0x30304b50;
    private const uint Zip64LokatorKennung = 0x07064b50;
    private const uint Zip64EocdKennung = 0x06064b50;

    /// <summary>
    /// Setzt einen geteilten Verbund aus seinen Teilen wieder zu einem einzigen ZIP zusammen.
    /// </summary>
    /// <remarks>
    /// Die Teile liegen in der Reihenfolge .z01 bis .zNN und enden mit dem .zip. Sie werden hintereinander
    /// gelegt; die Versatze im Zentralverzeichnis, die je Datentraeger gemessen sind, werden auf den Anfang
    /// des Verbundes umgerechnet und die Datentraegernummern auf 0 gesetzt.
    /// </remarks>
    public static byte[] Vereinige(IReadOnlyList<byte[]> teile)
    {
        ArgumentNullException.ThrowIfNull(teile);
        // An empty list is rejected before any offset arithmetic, because anfang[anzahlDisk] would
        // have nothing to index.
        if (teile.Count == 0)
            throw new InvalidDataException("Das geteilte ZIP hat keinen einzigen Teil.");

        // Die Scheiben liegen in Reihenfolge hintereinander; alle Versatze sind verbundweit gemeint.
        var anfang = new long[teile.Count];
        // Example: parts of 100, 100 and 40 bytes get starts 0, 100 and 200 and a total of 240. An
        // offset measured on disk i is shifted by anfang[i].
        long gesamt = 0;
        for (int i = 0; i < teile.Count; i++)
        {
            anfang[i] = gesamt;
            gesamt += teile[i].Length;
        }
        // The sum is checked as a long before allocation, because a byte array cannot be longer
        // than Array.MaxLength.
        if (gesamt > Array.MaxLength)
            throw new InvalidDataException($"Der ZIP-Verbund ist mit {gesamt} Bytes zu gross, um ihn am Stueck zu halten.");
        var daten = new byte[gesamt];
        for (int i = 0; i < teile.Count; i++)
            teile[i].CopyTo(daten, anfang[i]);

        // EOCD und (falls vorhanden) der ZIP64-Datensatz vom Ende her — im Verbund wohnen sie alle auf
        // dem letzten Teil.
        int eocd = FindeEocd(daten);
        // Only the tail of the joined bytes is searched, so the EOCD must lie in the last part.
        if (eocd < 0)
            throw new InvalidDataException("Der ZIP-Verbund traegt kein End-of-Central-Directory — der letzte Teil (.zip) fehlt.");
        var span = daten.AsSpan();
        // Passing anfang moves the locator's per-disk offset of the ZIP64 record into a position
        // in the joined buffer.
        int z64 = FindeZip64Eocd(daten, eocd, anfang);

        // When a ZIP64 end record exists, its 32-bit disk number, 64-bit count and 64-bit
        // directory offset are used instead of the narrow EOCD fields, which may only hold
        // placeholders.
        int anzahlDisk = z64 >= 0 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(z64 + 20)) : BinaryPrimitives.ReadUInt16LittleEndian(span[(eocd + 6)..]);
        long zeDisk = z64 >= 0 ? (long)BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(z64 + 48)) : BinaryPrimitives.ReadUInt32LittleEndian(span[(eocd + 16)..]);
        int eintraege = z64 >= 0
            ? (int)BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(z64 + 32))
            : BinaryPrimitives.ReadUInt16LittleEndian(span[(eocd + 10)..]);
        // The unchecked cast from 64 bits can turn a large count negative, and such a count is
        // rejected here.
        if (eintraege < 0)
            throw new InvalidDataException("Das Zentralverzeichnis nennt eine unplausible Eintragszahl.");

        // anzahlDisk indexes anfang below, so it must name an existing part.
        if (anzahlDisk >= teile.Count)
            throw new InvalidDataException($"Das Zentralverzeichnis soll auf Datentraeger {anzahlDisk + 1} liegen, der " +
                $"Verbund hat aber nur {teile.Count} Teile.");

        // Der Lokator des ZIP64-EOCD steht direkt vor dem EOCD; er wird unten auf den Verbund umgestellt.
        int z64Lokator = z64 >= 0 && eocd >= 20 && BinaryPrimitives.ReadUInt32LittleEndian(span[(eocd - 20)..]) == Zip64LokatorKennung
            ? eocd - 20 : -1;

        // Die Verzeichnisversatze verschieben sich um so viel, wie ihr Datentraeger an Vorgaengern im
        // Verbund hat.
        long zd = anfang[anzahlDisk] + zeDisk;
        // zd is the start of the directory in the joined buffer. Example: directory on disk 2 at
        // per-disk offset 12, with anfang[2] = 200, gives zd = 212.
        if (zd < 0 || zd > daten.Length)
            throw new InvalidDataException("Das Zentralverzeichnis liegt ausserhalb des Verbundes.");
        int pos = (int)zd;
        // Each central directory header is 46 fixed bytes followed by its name, extra field and
        // comment. The walk throws if a header is cut off or lacks the signature 0x02014b50.
        for (int n = 0; n < eintraege; n++)
        {
            if (pos + 46 > daten.Length || BinaryPrimitives.ReadUInt32LittleEndian(span[pos..]) != 0x02014b50)
                throw new InvalidDataException($"Im Zentralverzeichnis fehlt der Kopf des {n + 1}. Eintrags.");
            // The disk number at 34 and the local header offset at 42 are per-disk values in a
            // split set.
            ushort disk = BinaryPrimitives.ReadUInt16LittleEndian(span[(pos + 34) ..]);
            long versatz = LiesVersatz(span, pos);
            // Entries with 0xFFFF in the disk field are left unchanged by this loop.
            if (disk != 0xFFFF)
            {
                if (disk >= teile.Count)
                    throw new InvalidDataException($"Der {n + 1}. Eintrag verweist auf Datentraeger {disk + 1}, den es nicht gibt.");
                // After joining, everything lies on disk 0, so the offset becomes anfang[disk] +
                // versatz. SchreibeVersatz throws if that no longer fits a 32-bit field.
                BinaryPrimitives.WriteUInt16LittleEndian(span[(pos + 34)..], 0);
                SchreibeVersatz(span, pos, anfang[disk] + versatz);
            }
            ushort nameL = BinaryPrimitives.ReadUInt16LittleEndian(span[(pos + 28)..]);
            ushort extraL = BinaryPrimitives.ReadUInt16LittleEndian(span[(pos + 30)..]);
            ushort kommL = BinaryPrimitives.ReadUInt16LittleEndian(span[(pos + 32)..]);
            // Name, extra field and comment are not resized, so every later header keeps its
            // position.
            pos += 46 + nameL + extraL + kommL;
        }

        // Die End-Felder auf ein einzelnes Archiv stellen: Datentraeger 0, zd im ganzen Verbund gemessen.
        BinaryPrimitives.WriteUInt16LittleEndian(span[(eocd + 4)..], 0);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(eocd + 6)..], 0);
        // A field holding 0xFFFF or 0xFFFFFFFF stays a placeholder, so readers keep taking the
        // value from the ZIP64 record.
        if (BinaryPrimitives.ReadUInt16LittleEndian(span[(eocd + 8)..]) != 0xFFFF)
            BinaryPrimitives.WriteUInt16LittleEndian(span[(eocd + 8)..], (ushort)eintraege);
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(eocd + 16)..]) != 0xFFFFFFFF)
            BinaryPrimitives.WriteUInt32LittleEndian(span[(eocd + 16)..], (uint)zd);
        // The ZIP64 record has the same fields at full width: disks at 16 and 20, counts at 24 and
        // 32, directory offset at 48.
        if (z64 >= 0)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(z64 + 16), 0);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(z64 + 20), 0);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(z64 + 24), (ulong)eintraege);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(z64 + 32), (ulong)eintraege);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(z64 + 48), (ulong)zd);
            // A single archive has its ZIP64 record on disk 0 at position z64, with one disk in
            // total.
            if (z64Lokator >= 0)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(z64Lokator + 4), 0);
                BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(z64Lokator + 8), (ulong)z64);
                BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(z64Lokator + 16), 1);
            }
        }
        return daten;
    }

    /// <summary>
    /// Zerschneidet ein fertig geschriebenes ZIP in Teile, die hintereinandergelegt wieder genau das eine
    /// ZIP ergeben. Die Datentraegernummern und Versatze im Zentralverzeichnis werden auf die Teile
    /// umgeschrieben.
    /// </summary>
    /// <param name="zip">Das gesamte, geschlossene ZIP.</param>
    /// <param name="teilgroesse">Die Teilgroesse in Bytes. Faellt ein Schnitt in einen lokalen
    /// Eintragskopf, wird er hinter dessen Ende gezogen; Schnitte liegen nur vor dem Zentralverzeichnis.</param>
    public static IReadOnlyList<byte[]> Teile(byte[] zip, int teilgroesse)
    {
        ArgumentNullException.ThrowIfNull(zip);
        // A part size of at least 1 is required, so each planned cut lies beyond the previous one.
        ArgumentOutOfRangeException.ThrowIfLessThan(teilgroesse, 1);

        int eocd = FindeEocd(zip);
        if (eocd < 0)
            throw new InvalidDataException("Die Bytes tragen kein End-of-Central-Directory.");
        var original = zip.AsSpan();
        // Without anfang, the locator offset is taken as a position in the whole zip.
        int z64 = FindeZip64Eocd(zip, eocd);
        long zd = z64 >= 0 ? (long)BinaryPrimitives.ReadUInt64LittleEndian(original.Slice(z64 + 48)) : BinaryPrimitives.ReadUInt32LittleEndian(original[(eocd + 16)..]);
        int eintraege = z64 >= 0 ? (int)BinaryPrimitives.ReadUInt64LittleEndian(original.Slice(z64 + 32)) : BinaryPrimitives.ReadUInt16LittleEndian(original[(eocd + 10)..]);
        // The same guards apply as when joining: a negative count from the cast, or a directory
        // start beyond the data.
        if (eintraege < 0 || zd < 0 || zd > zip.Length)
            throw new InvalidDataException("Das Zentralverzeichnis liegt ausserhalb des Archivs.");

        // Die Versatze der Zentralverzeichniseintraege einsammeln.
        // Offsets are collected before anything is rewritten, so cut planning sees the unsplit
        // positions.
        var versaetze = new List<long>(eintraege);
        int pos = (int)zd;
        for (int n = 0; n < eintraege; n++)
        {
            if (pos + 46 > zip.Length || BinaryPrimitives.ReadUInt32LittleEndian(original[pos..]) != 0x02014b50)
                throw new InvalidDataException($"Im Zentralverzeichnis fehlt der Kopf des {n + 1}. Eintrags.");
            versaetze.Add(LiesVersatz(original, pos));
            int nameL = BinaryPrimitives.ReadUInt16LittleEndian(original[(pos + 28)..]);
            int extraL = BinaryPrimitives.ReadUInt16LittleEndian(original[(pos + 30)..]);
            int kommL = BinaryPrimitives.ReadUInt16LittleEndian(original[(pos + 32)..]);
            pos += 46 + nameL + extraL + kommL;
        }

        // Jeder Eintrag gehoert zu dem Teil, in dem sein lokaler Kopf beginnt; ein Schnitt mitten in
        // einem Kopf wird hinter dessen Ende gezogen.
        var schnitte = new List<long> { 0 };
        // Returns the part that holds a position, which is the last cut at or before it. schnitte
        // always starts with 0.
        int Scheibe(long global)
        {
            for (int n = schnitte.Count - 1; n >= 0; n--)
                if (global >= schnitte[n]) return n;
            return 0;
        }
        var kopfgrenzen = new List<(long Anfang, long Ende)>(versaetze.Count);
        foreach (long versatz in versaetze)
        {
            // Only the 30 fixed bytes are range-checked. The name and extra lengths at 26 and 28
            // give the header's full end.
            if (versatz + 30 > zip.Length)
                throw new InvalidDataException("Ein lokaler Kopf liegt ausserhalb des Archivs.");
            long kopfEnde = 30 + BinaryPrimitives.ReadUInt16LittleEndian(original[(int)(versatz + 26)..])
                              + BinaryPrimitives.ReadUInt16LittleEndian(original[(int)(versatz + 28)..]);
            kopfgrenzen.Add((versatz, versatz + kopfEnde));
        }
        // Example: teilgroesse 100 and a local header from 90 to 130. The cut at 100 moves to 130,
        // and the next cut is tried at 230.
        long schnitt = teilgroesse;
        // Cuts fall only before zd, so the central directory and the end records always stay in
        // the last part.
        while (schnitt < zd)
        {
            long rueck = schnitt;
            foreach (var (anfang, ende) in kopfgrenzen)
                if (rueck > anfang && rueck < ende)
                {
                    // Der Schnitt faellt in einen Eintragskopf und wird hinter diesen gezogen.
                    rueck = ende;
                }
            // If pushing a cut past a header reaches the directory, no further cut is made.
            if (rueck >= zd)
                break;
            // Schnitte werden nur nach vorn gesetzt.
            if (rueck > schnitte[^1])
                schnitte.Add(rueck);
            // Der naechste Schnitt zaehlt ab dem tatsaechlich gesetzten.
            schnitt = rueck + teilgroesse;
        }
        // When the last data part is already a full teilgroesse long, the directory and end
        // records start a part of their own.
        if (zd - schnitte[^1] >= teilgroesse && zd > schnitte[^1])
            schnitte.Add(zd);
        // Disk numbers are written into 16-bit fields, so the part count is capped at 0xFFFF.
        if (schnitte.Count > 0xFFFF)
            throw new NotSupportedException($"Der Verbund braeuchte {schnitte.Count} Datentraeger; ein ZIP zaehlt hoechstens {ushort.MaxValue}.");

        // Die Versatze umschreiben und in die Teile schneiden.
        var klon = (byte[])zip.Clone();
        // Rewriting happens on a copy, and the caller's zip is never modified. Header lengths are
        // read from the original, whose length fields match the copy.
        var span = klon.AsSpan();
        pos = (int)zd;
        for (int n = 0; n < eintraege; n++)
        {
            long versatz = versaetze[n];
            // An entry's offset becomes relative to the first byte of its part. Example: a header
            // at 130 with cuts 0 and 130 gives disk 1, offset 0.
            int scheibe = Scheibe(versatz);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(pos + 34)..], (ushort)scheibe);
            SchreibeVersatz(span, pos, versatz - schnitte[scheibe]);
            int nameL = BinaryPrimitives.ReadUInt16LittleEndian(original[(pos + 28)..]);
            int extraL = BinaryPrimitives.ReadUInt16LittleEndian(original[(pos + 30)..]);
            int kommL = BinaryPrimitives.ReadUInt16LittleEndian(original[(pos + 32)..]);
            pos += 46 + nameL + extraL + kommL;
        }
        // zdScheibe is the part where the directory starts. ztScheibe is the last part, which
        // holds the EOCD.
        int zdScheibe = Scheibe(zd);
        ushort ztScheibe = (ushort)(schnitte.Count - 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(eocd + 4)..], ztScheibe);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(eocd + 6)..], (ushort)zdScheibe);
        // aufDisk counts the directory entries on the last part, which holds the whole central
        // directory. The total count at offset 10 is left as it was.
        ushort aufDisk = (ushort)eintraege;
        if (BinaryPrimitives.ReadUInt16LittleEndian(span[(eocd + 8)..]) != 0xFFFF)
            BinaryPrimitives.WriteUInt16LittleEndian(span[(eocd + 8)..], aufDisk);
        // As when joining, the placeholders 0xFFFF and 0xFFFFFFFF are kept.
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(eocd + 16)..]) != 0xFFFFFFFF)
            BinaryPrimitives.WriteUInt32LittleEndian(span[(eocd + 16)..], (uint)(zd - schnitte[zdScheibe]));
        if (z64 >= 0)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(z64 + 16), ztScheibe);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(z64 + 20), (uint)zdScheibe);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(z64 + 24), (ulong)eintraege);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(z64 + 48), (ulong)(zd - schnitte[zdScheibe]));
            // Der ZIP64-EOCD-Lokator nennt Scheibe und Versatz des ZIP64-EOCD-Satzes sowie die Zahl
            // der Teile.
            if (eocd >= 20 && BinaryPrimitives.ReadUInt32LittleEndian(span[(eocd - 20)..]) == Zip64LokatorKennung)
            {
                // The locator receives the ZIP64 record's own part and its offset within that
                // part. Its last field receives the total number of parts.
                int scheibe = Scheibe(z64);
                BinaryPrimitives.WriteUInt32LittleEndian(span[(eocd - 16)..], (uint)scheibe);
                BinaryPrimitives.WriteUInt64LittleEndian(span[(eocd - 12)..], (ulong)(z64 - schnitte[scheibe]));
                BinaryPrimitives.WriteUInt32LittleEndian(span[(eocd - 4)..], (uint)schnitte.Count);
            }
        }

        var teileListe = new List<byte[]>(schnitte.Count);
        for (int n = 0; n < schnitte.Count; n++)
        {
            // The last part runs to the end of the copy and therefore carries the directory, the
            // ZIP64 records and the EOCD.
            long ende = n + 1 < schnitte.Count ? schnitte[n + 1] : klon.Length;
            teileListe.Add(klon.AsSpan((int)schnitte[n], (int)(ende - schnitte[n])).ToArray());
        }
        return teileListe;
    }

    /// <summary>
    /// Der Versatz eines Zentralverzeichniseintrags, ob 4 Byte klein oder als ZIP64-Zusatzfeld voll — ein
    /// Wert oberhalb von 4 GiB traegt den Eintrag immer mit dem vollen 64-Bit-Feld.
    /// </summary>
    private static long LiesVersatz(ReadOnlySpan<byte> span, int stelle)
    {
        // Offset 42 holds the 32-bit local header offset. 0xFFFFFFFF means the real value lives in
        // the ZIP64 extra field.
        uint kurz = BinaryPrimitives.ReadUInt32LittleEndian(span[(stelle + 42) ..]);
        if (kurz != 0xFFFFFFFF)
            return kurz;
        int feld = Zip64Feld(span, stelle)
            ?? throw new InvalidDataException("Ein Eintrag nennt einen ZIP64-Versatz, traegt aber kein ZIP64-Zusatzfeld.");
        // The ZIP64 block stores only the values whose 32-bit fields are 0xFFFFFFFF, in the order
        // uncompressed size (24), compressed size (20), then offset. Each size that is present
        // moves the offset 8 bytes further.
        int p = feld;
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(stelle + 24) ..]) == 0xFFFFFFFF)
            p += 8;
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(stelle + 20) ..]) == 0xFFFFFFFF)
            p += 8;
        // The block length sits in the two bytes just before its data, so the 8 offset bytes must
        // end within it.
        if (p + 8 > feld + BinaryPrimitives.ReadUInt16LittleEndian(span[(feld - 2) ..]))
            throw new InvalidDataException("Das ZIP64-Zusatzfeld eines Eintrags ist zu kurz.");
        return (long)BinaryPrimitives.ReadUInt64LittleEndian(span[p ..]);
    }

    /// <summary>
    /// Schreibt einen Versatz zurueck — ins 32-Bit-Feld des Eintrags, oder, wenn dieses auf
    /// <c>0xFFFFFFFF</c> steht, ins ZIP64-Zusatzfeld.
    /// </summary>
    private static void SchreibeVersatz(Span<byte> span, int stelle, long wert)
    {
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(stelle + 42) ..]) != 0xFFFFFFFF)
        {
            // 0xFFFFFFFF itself marks a ZIP64 value, so only smaller values can be stored
            // directly.
            if (wert >= 0xFFFFFFFF)
                throw new NotSupportedException($"Der Versatz {wert} passt nicht mehr in 32 Bit, und der Eintrag traegt kein " +
                    "ZIP64-Zusatzfeld. Das Zentralverzeichnis dafuer umzubauen braucht den stroemenden Weg (ARC30).");
            BinaryPrimitives.WriteUInt32LittleEndian(span[(stelle + 42) ..], (uint)wert);
            return;
        }
        int feld = Zip64Feld(span, stelle)
            ?? throw new InvalidDataException("Ein Eintrag nennt einen ZIP64-Versatz, traegt aber kein ZIP64-Zusatzfeld.");
        int p = feld;
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(stelle + 24) ..]) == 0xFFFFFFFF)
            p += 8;
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(stelle + 20) ..]) == 0xFFFFFFFF)
            p += 8;
        BinaryPrimitives.WriteUInt64LittleEndian(span[p ..], (ulong)wert);
    }

    /// <summary>Die Stelle des Datenanteils im ZIP64-Zusatzfeld eines Zentralverzeichniseintrags, oder
    /// <c>null</c>.</summary>
    private static int? Zip64Feld(ReadOnlySpan<byte> span, int stelle)
    {
        int nameL = BinaryPrimitives.ReadUInt16LittleEndian(span[(stelle + 28) ..]);
        int extraL = BinaryPrimitives.ReadUInt16LittleEndian(span[(stelle + 30) ..]);
        int p = stelle + 46 + nameL;
        int ende = p + extraL;
        // The extra field is walked as blocks of a 2-byte id, a 2-byte length and the data. The
        // method returns null when a block overruns the field or the field overruns the span.
        while (p + 4 <= ende && ende <= span.Length)
        {
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(span[p ..]);
            ushort laenge = BinaryPrimitives.ReadUInt16LittleEndian(span[(p + 2) ..]);
            if (p + 4 + laenge > ende)
                return null;
            // Id 0x0001 is the ZIP64 extended information block.
            if (id == 0x0001)
                return p + 4;
            p += 4 + laenge;
        }
        return null;
    }

    /// <summary>Der ZIP64-EOCD-Satz zum EOCD, falls das Archiv einen traegt, oder <c>-1</c>.
    /// <paramref name="anfang"/> haelt die Verbundgrenzen; im Teilarchiv gilt der mitgelieferte Lokator im
    /// Teilmass und wird in das gemeinsame Mass gehoben.</summary>
    private static int FindeZip64Eocd(byte[] daten, int eocd, long[]? anfang = null)
    {
        // The 20-byte locator must sit directly before the EOCD. Its disk number is at eocd-16,
        // the record offset at eocd-12 and the disk total at eocd-4.
        if (eocd < 20)
            return -1;
        var span = daten.AsSpan();
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[(eocd - 20) ..]) != Zip64LokatorKennung)
            return -1;
        long wo = (long)BinaryPrimitives.ReadUInt64LittleEndian(span[(eocd - 12) ..]);
        if (anfang is not null)
        {
            uint scheibe = BinaryPrimitives.ReadUInt32LittleEndian(span[(eocd - 16) ..]);
            if (scheibe >= anfang.Length)
                return -1;
            wo += anfang[(int)scheibe];
        }
        // The ZIP64 end record must fit its 56 fixed bytes and start with its signature. Otherwise
        // the archive counts as having none.
        if (wo < 0 || wo + 56 > daten.Length || BinaryPrimitives.ReadUInt32LittleEndian(span[(int)wo ..]) != Zip64EocdKennung)
            return -1;
        return (int)wo;
    }

    /// <summary>
    /// Searches backwards from the last position where the 22-byte EOCD fits. The comment is at
    /// most 0xFFFF bytes long, which bounds the search. Input shorter than 22 bytes returns -1.
    /// </summary>
    private static int FindeEocd(byte[] daten)
    {
        // Vom Ende zurueck, hoechstens um die groesste moegliche Kommentarlaenge.
        int von = Math.Max(0, daten.Length - 22 - 0xFFFF);
        for (int stelle = daten.Length - 22; stelle >= von; stelle--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan()[stelle ..]) == 0x06054b50)
                return stelle;
        }
        return -1;
    }
}
