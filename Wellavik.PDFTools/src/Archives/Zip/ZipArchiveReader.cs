/*
 * Parses a ZIP archive held entirely in a byte array and decompresses its entries on demand. The
 * constructor scans backwards for the end-of-central-directory record. It takes the entry count,
 * directory size and directory offset from that record, or from a ZIP64 record when one is found,
 * and turns each central-directory record into a ZipCentralEntry kept in _entries. Extract finds
 * an entry by name and hands it to ExtractEntry. ExtractEntry reads the local header, decrypts
 * with the password if the entry is encrypted, decompresses by method and compares the CRC-32.
 * Every step reads the same _daten array, which is never written to.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using AlnoTo.Kompression;

namespace Wellavik.PDFTools.Archives.Zip;

/// <summary>
/// Liest ZIP-Archive (inkl. ZIP64, WinZip-AES und ZipCrypto) aus den bereits geladenen
/// Archivdaten. Der Reader haelt die Zip-Daten in <c>_daten</c>, liest nur das
/// Zentralverzeichnis ein und holt die Datei-Inhalte bei Bedarf per
/// <see cref="Extract(string, string?)"/> heraus.
/// </summary>
internal sealed class ZipArchiveReader : IDisposable
{
    /// <summary>
    /// Backing buffer for every read: all offsets taken from the directory are positions in this
    /// array, which is why each one is checked against its length before slicing.
    /// </summary>
    private readonly byte[] _daten;

    /// <summary>Sämtliche Zentralverzeichnis-Einträge in der Reihenfolge des Archivs.</summary>
    public IReadOnlyList<ZipCentralEntry> Entries => _entries;

    /// <summary>Archivkommentar aus dem EOCD, falls vorhanden.</summary>
    public string? ArchiveComment => _archiveComment;

    /// <summary>
    /// Filled once during construction and not changed afterwards; Extract searches it linearly in
    /// archive order.
    /// </summary>
    private readonly List<ZipCentralEntry> _entries = new();
    /// <summary>
    /// Stays null when the EOCD comment length is zero or the declared comment would run past the
    /// end of the data.
    /// </summary>
    private string? _archiveComment;

    /// <param name="daten">Die vollständigen Zip-Archivdaten (wird nicht kopiert).</param>
    public ZipArchiveReader(byte[] daten)
    {
        ArgumentNullException.ThrowIfNull(daten);
        _daten = daten;
        // The directory is parsed eagerly, so an archive without a findable EOCD or with an
        // out-of-range directory offset throws from the constructor rather than from Extract.
        LeseZentralverzeichnis();
    }

    /// <summary>
    /// Reads the EOCD, optionally the ZIP64 EOCD, then walks the records in sequence; a truncated
    /// or mis-signed record ends the walk without an exception, so a damaged archive yields the
    /// entries before the damage.
    /// </summary>
    private void LeseZentralverzeichnis()
    {
        // 22 bytes is the fixed EOCD length with an empty comment, the smallest data this reader
        // accepts.
        if (_daten.Length < 22)
        {
            throw new InvalidDataException(
                "Die Daten sind zu kurz fuer ein ZIP-Archiv (< 22 Bytes)."
            );
        }

        // EOCD suchen (Backwards-Scan ueber den Kommentar-Bereich).
        int eocd = FindeEocd();
        if (eocd < 0)
        {
            throw new InvalidDataException(
                "Kein gueltiges ZIP-Archiv: End of Central Directory (EOCD) nicht gefunden."
            );
        }

        Span<byte> span = _daten.AsSpan();
        // The comment length sits at EOCD offset 20, and the comment text starts right after the
        // fixed 22 bytes.
        ushort kommentarLaenge = BinaryPrimitives.ReadUInt16LittleEndian(
            span.Slice(eocd + 20, 2)
        );
        // A comment claiming more bytes than remain is dropped instead of throwing; for example,
        // an EOCD at 100 in a 130-byte array allows at most 8 comment bytes.
        if (kommentarLaenge > 0 && eocd + 22 + kommentarLaenge <= _daten.Length)
        {
            _archiveComment = Encoding.UTF8.GetString(
                span.Slice(eocd + 22, kommentarLaenge)
            );
        }

        // These 16- and 32-bit fields are starting values only; a valid ZIP64 record found below
        // replaces all three.
        ushort totalEntries = BinaryPrimitives.ReadUInt16LittleEndian(
            span.Slice(eocd + 10, 2)
        );
        uint cdSize = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(eocd + 12, 4));
        uint cdOffset = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(eocd + 16, 4));

        // ZIP64-EOCD auswerten (Eintragsanzahl, Groesse und Offset des Zentralverzeichnisses).
        long realTotalEntries = totalEntries;
        long realCdSize = cdSize;
        long realCdOffset = cdOffset;

        // The locator needs 20 bytes in front of the EOCD, so an EOCD at an offset below 20 is
        // read without ZIP64.
        if (eocd >= 20)
        {
            // ZIP64 Locator (20 Bytes) liegt unmittelbar vor EOCD.
            int locator = eocd - 20;
            uint locSig = BinaryPrimitives.ReadUInt32LittleEndian(
                span.Slice(locator, 4)
            );
            if (locSig == 0x07064b50)
            {
                // The locator holds the absolute offset of the ZIP64 EOCD at its byte 8; the cast
                // to long makes values above long.MaxValue negative, which the >= 0 test rejects.
                long zip64Eocd = (long)
                    BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(locator + 8, 8));
                // The record is used only if its offset leaves room for the 56 bytes read up to
                // the end of the offset field and its signature matches; otherwise the 32-bit
                // values stay in effect.
                if (
                    zip64Eocd >= 0
                    && zip64Eocd <= _daten.Length - 56
                    && BinaryPrimitives.ReadUInt32LittleEndian(
                        span.Slice((int)zip64Eocd, 4)
                    ) == 0x06064b50
                )
                {
                    // Offsets 32, 40 and 48 of the ZIP64 EOCD hold the entry count, the directory
                    // size and the directory offset.
                    realTotalEntries = (long)
                        BinaryPrimitives.ReadUInt64LittleEndian(
                            span.Slice((int)zip64Eocd + 32, 8)
                        );
                    realCdSize = (long)
                        BinaryPrimitives.ReadUInt64LittleEndian(
                            span.Slice((int)zip64Eocd + 40, 8)
                        );
                    realCdOffset = (long)
                        BinaryPrimitives.ReadUInt64LittleEndian(
                            span.Slice((int)zip64Eocd + 48, 8)
                        );
                }
            }
        }

        // An offset equal to the data length passes this check; the loop condition then reads no
        // entries.
        if (realCdOffset < 0 || realCdOffset > _daten.Length || realCdSize < 0)
        {
            throw new InvalidDataException(
                "Das Zentralverzeichnis liegt ausserhalb der Archivdaten."
            );
        }

        int cdPos = (int)realCdOffset;
        // The scan window is capped at the array length, so an overstated directory size cannot
        // move reads past the buffer; for example, offset 1000 and size 5000 in a 3000-byte array
        // give min(3000, 1000 + 3000) = 3000.
        int cdEnde = (int)Math.Min(_daten.Length, realCdOffset + Math.Min(realCdSize, _daten.Length));

        // Two limits end the loop, the declared entry count and room for another 46-byte fixed
        // record, whichever is reached first.
        for (long i = 0; i < realTotalEntries && cdPos + 46 <= cdEnde; i++)
        {
            uint sig = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(cdPos, 4));
            // A foreign signature ends parsing without error and keeps the entries read so far.
            if (sig != 0x02014b50)
            {
                break;
            }

            ushort versionMadeBy = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 4, 2)
            );
            ushort versionNeeded = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 6, 2)
            );
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 8, 2)
            );
            ushort compressionMethod = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 10, 2)
            );
            ushort lastModTime = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 12, 2)
            );
            ushort lastModDate = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 14, 2)
            );
            uint crc32 = BinaryPrimitives.ReadUInt32LittleEndian(
                span.Slice(cdPos + 16, 4)
            );
            // Sizes and the local offset are widened to long so the ZIP64 extra field below can
            // replace 0xFFFFFFFF placeholders with 64-bit values.
            long compressedSize = BinaryPrimitives.ReadUInt32LittleEndian(
                span.Slice(cdPos + 20, 4)
            );
            long uncompressedSize = BinaryPrimitives.ReadUInt32LittleEndian(
                span.Slice(cdPos + 24, 4)
            );
            ushort nameLen = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 28, 2)
            );
            ushort extraLen = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 30, 2)
            );
            ushort commentLen = BinaryPrimitives.ReadUInt16LittleEndian(
                span.Slice(cdPos + 32, 2)
            );
            uint externalAttrs = BinaryPrimitives.ReadUInt32LittleEndian(
                span.Slice(cdPos + 38, 4)
            );
            long lokalOffset = BinaryPrimitives.ReadUInt32LittleEndian(
                span.Slice(cdPos + 42, 4)
            );

            // Name and extra field must fit inside the window; the comment is checked separately
            // and may be skipped.
            if (cdPos + 46 + nameLen + extraLen > cdEnde)
            {
                break;
            }

            Span<byte> nameBytes = span.Slice(cdPos + 46, nameLen);
            // Bit 11 of the flags selects UTF-8 and Latin-1 is used otherwise; backslashes become
            // '/' so Extract can compare with a single separator.
            bool utf8Name = (flags & 0x0800) != 0;
            string name = (utf8Name ? Encoding.UTF8 : Encoding.Latin1)
                .GetString(nameBytes)
                .Replace('\\', '/');

            // Kommentar.
            string? comment = null;
            // The comment uses the same encoding as the name; if it runs past the window it stays
            // null.
            if (commentLen > 0 && (cdPos + 46 + nameLen + extraLen + commentLen) <= cdEnde)
            {
                Span<byte> commentBytes = span.Slice(
                    cdPos + 46 + nameLen + extraLen,
                    commentLen
                );
                comment = (utf8Name ? Encoding.UTF8 : Encoding.Latin1).GetString(
                    commentBytes
                );
            }

            // Extra-Felder parsen: ZIP64 (0x0001), AES-Extra (0x9901), NTFS-Zeit (0x000a),
            // Extended Timestamp (0x5455). Unbekannte Header werden übergangen.
            // Änderungsdatum: MS-DOS-Zeit+Datum (als UTC), von Zeitfeldern in deren
            // Reihenfolge ersetzt.
            Span<byte> extra = span.Slice(cdPos + 46 + nameLen, extraLen);
            // The DOS value is the fallback: each later Extended Timestamp or NTFS field
            // overwrites it, so with both present the one further along in the extra block wins.
            DateTimeOffset lastModified = DekodiereDosZeit(lastModDate, lastModTime);
            byte aesStrength = 0;
            ushort aesVersion = 0;
            // Starts as the header method; for AES entries the AES extra field below overwrites it
            // with the method used before encryption.
            ushort actualCompressionMethod = compressionMethod;
            int extraPos = 0;

            // Each extra record is a 2-byte id, a 2-byte length and the payload, so at least 4
            // bytes must remain to read a record header.
            while (extraPos + 4 <= extra.Length)
            {
                ushort headerId = BinaryPrimitives.ReadUInt16LittleEndian(extra.Slice(extraPos, 2));
                ushort fieldLen = BinaryPrimitives.ReadUInt16LittleEndian(extra.Slice(extraPos + 2, 2));
                extraPos += 4;

                // A record whose length runs past the block ends extra parsing; values from
                // earlier records stay applied.
                if (extraPos + fieldLen > extra.Length)
                {
                    break;
                }

                Span<byte> feld = extra.Slice(extraPos, fieldLen);
                // The position advances before the id is examined, so unknown ids are skipped by
                // their declared length.
                extraPos += fieldLen;

                if (headerId == 0x0001) // ZIP64
                {
                    // The ZIP64 field lists 64-bit values only for central fields set to
                    // 0xFFFFFFFF, in the order uncompressed, compressed, local offset, and
                    // localOffset tracks the next slot; if only compressedSize is 0xFFFFFFFF, it
                    // comes from field bytes 0 to 7.
                    int localOffset = 0;
                    if (uncompressedSize == 0xFFFFFFFF && localOffset + 8 <= feld.Length)
                    {
                        uncompressedSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(feld.Slice(localOffset, 8));
                        localOffset += 8;
                    }
                    if (compressedSize == 0xFFFFFFFF && localOffset + 8 <= feld.Length)
                    {
                        compressedSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(feld.Slice(localOffset, 8));
                        localOffset += 8;
                    }
                    if (lokalOffset == 0xFFFFFFFF && localOffset + 8 <= feld.Length)
                    {
                        lokalOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(feld.Slice(localOffset, 8));
                        localOffset += 8;
                    }
                }
                else if (headerId == 0x9901 && feld.Length >= 7) // WinZip AES
                {
                    // The version later decides whether CRC-32 is checked, the strength byte at 4
                    // is passed to the AES decryption, and bytes 5 to 6 give the method applied
                    // before encryption.
                    aesVersion = BinaryPrimitives.ReadUInt16LittleEndian(feld.Slice(0, 2));
                    // Bytes 2-3 enthalten die Hersteller-Kennung "AE".
                    aesStrength = feld[4];
                    actualCompressionMethod = BinaryPrimitives.ReadUInt16LittleEndian(feld.Slice(5, 2));
                }
                else if (headerId == 0x5455 && feld.Length >= 5) // Extended Timestamp
                {
                    if ((feld[0] & 0x01) != 0) // Hat Mtime flag
                    {
                        // Only the modification time is used: 32-bit Unix seconds right after the
                        // flag byte, whose presence the length check of 5 guarantees.
                        lastModified = DateTimeOffset.FromUnixTimeSeconds(
                            BinaryPrimitives.ReadUInt32LittleEndian(feld.Slice(1, 4))
                        );
                    }
                }
                else if (headerId == 0x000a && feld.Length >= 32) // NTFS
                {
                    // 4 Bytes reserviert, danach Tag 0x0001 mit mtime, atime, ctime (je 8 Bytes).
                    ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(feld.Slice(4, 2));
                    // The length check of 32 covers 4 reserved bytes, 4 bytes of tag and size, and
                    // 24 bytes of times, of which only the first 8 are read.
                    ushort size = BinaryPrimitives.ReadUInt16LittleEndian(feld.Slice(6, 2));
                    if (tag == 0x0001 && size >= 24)
                    {
                        // modification time (FILETIME, 100ns seit 1601)
                        long fileTime = BinaryPrimitives.ReadInt64LittleEndian(feld.Slice(8, 8));
                        // A zero or negative FILETIME keeps the earlier value.
                        if (fileTime > 0)
                        {
                            // FromFileTime yields a value with the local time-zone offset, unlike
                            // the zero-offset results of the DOS and Unix paths.
                            lastModified = DateTimeOffset.FromFileTime(fileTime);
                        }
                    }
                }
            }

            // Both the header method and the AES-derived method are stored; ExtractEntry chooses
            // between them.
            _entries.Add(
                new ZipCentralEntry
                {
                    Name = name,
                    VersionMadeBy = versionMadeBy,
                    VersionNeeded = versionNeeded,
                    Flags = flags,
                    CompressionMethod = compressionMethod,
                    LastModTime = lastModTime,
                    LastModDate = lastModDate,
                    Crc32 = crc32,
                    CompressedSize = compressedSize,
                    UncompressedSize = uncompressedSize,
                    ExternalAttributes = externalAttrs,
                    LocalHeaderOffset = lokalOffset,
                    Comment = comment,
                    ModifiedTime = lastModified,
                    AesStrength = aesStrength,
                    AesVersion = aesVersion,
                    ActualCompressionMethod = actualCompressionMethod,
                }
            );

            // Advances past the fixed record and all three variable parts, even when the comment
            // was not decoded.
            cdPos += 46 + nameLen + extraLen + commentLen;
        }
    }

    /// <summary>
    /// Sucht den EOCD-Record vom Ende des Archivs aus rueckwaerts (Endpunkt des
    /// Zentralverzeichnisses). Der optionale Archivkommentar ist bis 65535 Bytes
    /// lang, daher muss der Scanbereich gross genug gewaehlt werden.
    /// </summary>
    private int FindeEocd()
    {
        Span<byte> span = _daten.AsSpan();
        const int maxKommentar = 65535;
        // An EOCD of 22 bytes can be followed by at most 65535 comment bytes; for a 100000-byte
        // array the scan runs from 99978 down to 34443.
        int minStart = Math.Max(0, _daten.Length - 22 - maxKommentar);

        for (int pos = _daten.Length - 22; pos >= minStart; pos--)
        {
            if (
                BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(pos, 4)) == 0x06054b50
            )
            {
                // Scanning backwards, the match nearest the end of the data is returned.
                return pos;
            }
        }

        // -1 makes the constructor throw InvalidDataException.
        return -1;
    }

    /// <summary>
    /// Entpackt einen Eintrag (Name muss exakt vorkommen, Pfadtrenner sind '/').
    /// Liefert <c>null</c>, falls der Eintrag nicht gefunden wird.
    /// </summary>
    public byte[]? Extract(string name, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Backslashes become '/' and leading slashes are ignored on both sides, so "\a\b.txt" and
        // "/a/b.txt" both match an entry named "a/b.txt".
        string norm = name.Replace('\\', '/').TrimStart('/');
        // An ordinal match is searched across all entries first, and a case-insensitive match is
        // taken only if none exists; among duplicate names the first in archive order wins.
        ZipCentralEntry? entry = _entries.FirstOrDefault(e =>
            string.Equals(e.Name.TrimStart('/'), norm, StringComparison.Ordinal)
        ) ?? _entries.FirstOrDefault(e =>
            string.Equals(e.Name.TrimStart('/'), norm, StringComparison.OrdinalIgnoreCase)
        );

        // Null means only that the name is absent; problems with an existing entry's data throw.
        return entry == null ? null : ExtractEntry(entry, password);
    }

    /// <summary>Entpackt einen bereits gefundenen Eintrag.</summary>
    public byte[] Extract(ZipCentralEntry entry, string? password = null)
    {
        return ExtractEntry(entry, password);
    }

    /// <summary>Interne Extraktions-Hilfsmethode.</summary>
    public byte[] ExtractEntry(ZipCentralEntry entry, string? password = null)
    {
        // Directory entries return an empty array without reading their local header.
        if (entry.IsDirectory)
        {
            return Array.Empty<byte>();
        }

        // Lokalen Header auslesen (Offset + Initialem Signaturcheck).
        if (entry.LocalHeaderOffset < 0 || entry.LocalHeaderOffset > _daten.Length - 30)
        {
            throw new InvalidDataException(
                $"Lokaler Header fuer '{entry.Name}' liegt ausserhalb der Datei."
            );
        }

        // The range check above guarantees the 30 fixed local header bytes, so the signature and
        // the lengths at 26 and 28 stay inside the array.
        Span<byte> lokaleHeader = _daten.AsSpan((int)entry.LocalHeaderOffset);
        uint sigLokal = BinaryPrimitives.ReadUInt32LittleEndian(lokaleHeader.Slice(0, 4));
        if (sigLokal != 0x04034b50)
        {
            throw new InvalidDataException(
                $"Ungueltige Signatur fuer lokalen Header von '{entry.Name}'."
            );
        }

        // The local header's own name and extra lengths decide where the data begins, since they
        // can differ from the central ones.
        ushort nameLen = BinaryPrimitives.ReadUInt16LittleEndian(
            lokaleHeader.Slice(26, 2)
        );
        ushort extraLen = BinaryPrimitives.ReadUInt16LittleEndian(
            lokaleHeader.Slice(28, 2)
        );

        long nutzdatenStart = entry.LocalHeaderOffset + 30 + nameLen + extraLen;

        // Compared against the remaining bytes instead of adding to the start; a start beyond the
        // end gives a negative remainder, which also throws.
        if (entry.CompressedSize < 0 || entry.CompressedSize > _daten.Length - nutzdatenStart)
        {
            throw new InvalidDataException(
                $"Nutzdaten fuer '{entry.Name}' ueberschreiten das Dateiende."
            );
        }

        int nutzdatenOffset = (int)nutzdatenStart;
        int kompressionslaenge = (int)entry.CompressedSize;

        Span<byte> rohdaten = _daten.AsSpan(nutzdatenOffset, kompressionslaenge);
        byte[] entschluesselt;

        // 1. Entschluesselung (falls noetig).
        if (entry.IsEncrypted)
        {
            // An empty password is treated the same as a missing one.
            if (string.IsNullOrEmpty(password))
            {
                throw new InvalidDataException(
                    $"Der Eintrag '{entry.Name}' ist verschluesselt ({entry.EncryptionMethodName}), aber es wurde kein Passwort uebergeben."
                );
            }

            if (entry.IsWinZipAes)
            {
                // AES-Daten beinhalten Salt (8/12/16 Bytes), Verifier (2 Bytes), Cipher, Auth-Code (10 Bytes).
                entschluesselt = WinZipAes.Decrypt(rohdaten, password, entry.AesStrength);
            }
            else
            {
                // ZipCrypto prueft das letzte Byte des Verschluesselungskopfs gegen dieses Check-Byte.
                byte checkByte =
                    (entry.Flags & 0x0008) != 0
                        ? (byte)(entry.LastModTime >> 8)
                        : (byte)(entry.Crc32 >> 24);

                // The check byte is the high byte of the DOS time when flag bit 3 is set, and the
                // high byte of the stored CRC otherwise.
                var zipCrypto = ZipCrypto.FromPassword(password);
                entschluesselt = zipCrypto.Decrypt(rohdaten, checkByte);
            }
        }
        else
        {
            // Unencrypted data is copied into a new array, so a Store result never shares memory
            // with _daten.
            entschluesselt = rohdaten.ToArray();
        }

        // 2. Dekompression.
        ushort effektiveMethode = entry.IsEncrypted && entry.IsWinZipAes ? entry.ActualCompressionMethod : entry.CompressionMethod;
        byte[] entpackt;

        // Encrypted AES entries use the method from the AES extra field; every other entry uses
        // the central header method.
        switch (effektiveMethode)
        {
            case 0: // Store
                entpackt = entschluesselt;
                break;

            case 8: // Deflate
                using (var dataStream = new MemoryStream(entschluesselt))
                using (var deflateStream = new DeflateStream(dataStream, CompressionMode.Decompress))
                using (var resultStream = new MemoryStream())
                {
                    byte[] puffer = new byte[81920];
                    int gelesen;
                    while ((gelesen = deflateStream.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        // Each chunk is checked against the declared size before it is appended;
                        // with 100000 declared, a second chunk of 30000 after 81920 bytes gives
                        // 111920 and throws.
                        if (resultStream.Length + gelesen > entry.UncompressedSize)
                        {
                            throw new InvalidDataException(
                                $"Die entpackten Daten fuer '{entry.Name}' ueberschreiten die angegebene Groesse von {entry.UncompressedSize} Bytes."
                            );
                        }
                        resultStream.Write(puffer, 0, gelesen);
                    }
                    entpackt = resultStream.ToArray();
                }
                break;

            case 12: // BZip2
                // Fehlt der BZip2-Kopf "BZh", wird er mit Blockgroesse 9 vorangestellt.
                byte[] bzipSafeInput;
                // Input already starting with the three BZip2 letters passes unchanged; otherwise
                // a 4-byte header is prepended and the data is copied once.
                if (entschluesselt.Length >= 3 && entschluesselt[0] == (byte)'B' && entschluesselt[1] == (byte)'Z' && entschluesselt[2] == (byte)'h')
                {
                    bzipSafeInput = entschluesselt;
                }
                else
                {
                    bzipSafeInput = new byte[entschluesselt.Length + 4];
                    bzipSafeInput[0] = (byte)'B';
                    bzipSafeInput[1] = (byte)'Z';
                    bzipSafeInput[2] = (byte)'h';
                    bzipSafeInput[3] = (byte)'9';
                    entschluesselt.CopyTo(bzipSafeInput.AsSpan(4));
                }
                entpackt = Bzip2Decoder.Decode(bzipSafeInput);
                break;

            case 14: // LZMA
                // ZIP-Kopf fuer LZMA:
                // LZMA version (2 bytes)
                // LZMA properties size (2 bytes) - immer 5 Bytes
                // 1 byte properties (lc, lp, pb)
                // 4 bytes dict size
                if (entschluesselt.Length < 9)
                {
                    throw new InvalidDataException("LZMA-Strom im ZIP ist zu kurz (< 9 Bytes).");
                }

                // The first 9 bytes are version (2), properties length (2) and 5 properties bytes,
                // so the stream itself starts at offset 9.
                ushort lzmaPropSize = BinaryPrimitives.ReadUInt16LittleEndian(entschluesselt.AsSpan(2, 2));
                if (lzmaPropSize != 5)
                {
                    throw new InvalidDataException($"Unerwartete LZMA-Eigenschaftsgroesse im ZIP ({lzmaPropSize} statt 5).");
                }

                // Only the first properties byte is passed on; the dictionary-size bytes at
                // offsets 5 to 8 are skipped.
                byte lclp = entschluesselt[4];
                ReadOnlySpan<byte> lzmaData = entschluesselt.AsSpan(9);

                // Ausgabe ist auf 512 MiB begrenzt.
                entpackt = LzmaCodec.EntpackeRoh(lclp, lzmaData, entry.UncompressedSize, 512 * 1024 * 1024);
                break;

            case 93: // Zstandard
                // Zstd-Daten liegen ohne zusaetzlichen Kopf vor.
                entpackt = ZstdDecoder.Decode(entschluesselt);
                break;

            default:
                // Any method without a case above throws instead of returning raw data.
                throw new NotSupportedException(
                    $"Die Kompressionsmethode {effektiveMethode} wird im ZIP noch nicht unterstuetzt."
                );
        }

        // 3. CRC-32 Validierung (bei WinZip-AES nur fuer AE-1; AE-2 speichert keinen CRC,
        // dort sichert der Auth-Code die Daten ab).
        bool pruefeCrc32 = true;
        // CRC is checked for every non-AES entry and for AES version 1; any other AES version
        // skips it.
        if (entry.IsWinZipAes && entry.AesVersion != 1)
        {
            pruefeCrc32 = false;
        }

        if (pruefeCrc32)
        {
            // The checksum is computed over the decompressed bytes and compared with the CRC from
            // the central directory.
            uint berehneterCrc = AlnoTo.Kompression.Crc32.Compute(entpackt);
            if (berehneterCrc != entry.Crc32)
            {
                throw new InvalidDataException(
                    $"CRC-32-Pruefsummenfehler beim Entpacken von '{entry.Name}': Erwartet 0x{entry.Crc32:X8}, berechnet 0x{berehneterCrc:X8}."
                );
            }
        }

        return entpackt;
    }

    /// <summary>
    /// Dekodiert die 16-bit DOS Zeit/Datum in einen DateTimeOffset.
    /// Zeit ist ohne Zeitzone (UTC angenommen).
    /// </summary>
    private static DateTimeOffset DekodiereDosZeit(ushort date, ushort time)
    {
        // Datum: Bits 0-4 (Day 1-31), 5-8 (Month 1-12), 9-15 (Year 1980-2107)
        // Werte ausserhalb des gueltigen Bereichs werden begrenzt.
        int year = ((date >> 9) & 0x7F) + 1980;
        // The year has 7 bits, so it always falls within 1980 to 2107 and needs no clamp; month
        // and day are clamped, so a month field of 0 becomes January.
        int month = Math.Clamp((date >> 5) & 0x0F, 1, 12);
        int day = Math.Clamp(date & 0x1F, 1, 31);

        int hour = Math.Clamp((time >> 11) & 0x1F, 0, 23);
        int minute = Math.Clamp((time >> 5) & 0x3F, 0, 59);
        // Seconds are stored halved; a field of 30 gives 60, which is clamped to 59.
        int second = Math.Clamp((time & 0x1F) * 2, 0, 59); // Auflösung 2 Sekunden

        try
        {
            // Clamping cannot rule out impossible dates such as February 31; the constructor then
            // throws, and the Unix epoch is returned instead.
            return new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.Zero);
        }
        catch
        {
            return DateTimeOffset.UnixEpoch; // Standardfallback
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Nichts zu entsorgen, da das Archiv im Speicher verbleibt.
    }
}
