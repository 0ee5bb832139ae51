/*
 * Builds a complete ZIP archive in memory from entries queued through AddEntry, AddFile or
 * AddDirectory; nothing is encoded until Build runs. Build walks the entries in insertion order
 * and hands each one to WriteEntry. WriteEntry computes the CRC, compresses the data, optionally
 * encrypts it with ZipCrypto or WinZipAes, and writes the local header plus data. It returns the
 * matching central directory record, which Build buffers until all data is written. Build then
 * appends those records, a Zip64 end record and locator when counts, sizes or offsets outgrow the
 * classic fields (or the options demand it), and finally the classic end record with the archive
 * comment.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using AlnoTo.Kompression;
using Wellavik.PDFTools.Archives.SevenZip;

namespace Wellavik.PDFTools.Archives.Zip;

/// <summary>
/// Erzeugt ZIP-Archive mit Unterstuetzung fuer Stored, Deflate (System.IO.Compression),
/// LZMA und AES-256-Verschluesselung. Geschrieben wird der ZIP-Kopfteil (0x04034b50),
/// dann der Datenstrom, danach das Zentralverzeichnis (0x02014b50) und der EOCD-Eintrag
/// (0x06054b50). Bei Bedarf wird zusaetzlich ein Zip64-EOCD samt Zip64-Locator und ein
/// Zip64-Extra-Field (0x0001) erzeugt, etwa fuer Eintraege groesser als 4 GiB.
/// </summary>
internal sealed class ZipArchiveWriter {
    /// <summary>
    /// Read only during Build, so compression method, password, encryption and Zip64 forcing apply
    /// uniformly to every entry rather than per entry.
    /// </summary>
    private readonly ZipWriteOptions _options;
    /// <summary>
    /// Insertion order here is the order of both the local entries in the data area and the records
    /// in the central directory.
    /// </summary>
    private readonly List<ZipWriteEntry> _entries = new();

    public ZipArchiveWriter(ZipWriteOptions? options = null) {
        // A null argument yields default options, so _options is never null afterwards.
        _options = options ?? new ZipWriteOptions();
    }

    /// <summary>Fuegt einen vorbereiteten Eintrag hinzu.</summary>
    public void AddEntry(ZipWriteEntry entry) {
        ArgumentNullException.ThrowIfNull(entry);
        _entries.Add(entry);
    }

    /// <summary>Komfortmethode: Datei mit Inhalt hinzufuegen.</summary>
    public void AddFile(string name, byte[] content,
        DateTimeOffset? modified = null, string? comment = null, int? unixPermissions = null) {
        // Backslashes become forward slashes, the separator ZIP names use; a missing timestamp
        // becomes the current UTC time at the moment of adding, not at Build.
        AddEntry(new ZipWriteEntry {
            Name = name.Replace('\\', '/'),
            Content = content,
            Modified = modified ?? DateTimeOffset.UtcNow,
            Comment = comment,
            UnixPermissions = unixPermissions ?? 0x1A4, // 0o644
            IsDirectory = false
        });
    }

    /// <summary>Komfortmethode: leeren Ordnereintrag hinzufuegen.</summary>
    public void AddDirectory(string name,
        DateTimeOffset? modified = null, string? comment = null, int? unixPermissions = null) {
        // Trailing slashes are stripped and exactly one is appended, so "a\\b\\\\" and "a/b" both
        // become "a/b/"; an empty name becomes "/".
        string normalisiert = name.Replace('\\', '/').TrimEnd('/') + "/";
        AddEntry(new ZipWriteEntry {
            Name = normalisiert,
            Content = Array.Empty<byte>(),
            Modified = modified ?? DateTimeOffset.UtcNow,
            Comment = comment,
            UnixPermissions = unixPermissions ?? 0x1ED, // 0o755
            IsDirectory = true
        });
    }

    /// <summary>
    /// Baut das endgueltige ZIP-Archiv als Byte-Array zusammen.
    /// </summary>
    public byte[] Build() {
        // The whole archive is held in memory; because the stream starts empty, every Position
        // read below is also the absolute offset inside the finished archive.
        using var output = new MemoryStream();
        var zentralverzeichnisEintraege = new List<byte[]>();
        var lokaleOffsets = new List<long>();

        // Lokale Eintraege schreiben.
        foreach (ZipWriteEntry entry in _entries) {
            // The offset must be captured before WriteEntry emits the local header, because the
            // central directory record points back to the header's first byte.
            long offset = output.Position;
            lokaleOffsets.Add(offset);
            (byte[] zvEintrag, long _) = WriteEntry(output, entry, offset);
            zentralverzeichnisEintraege.Add(zvEintrag);
        }

        // The central directory follows directly after the last entry's data, and its byte size is
        // summed record by record for the end records.
        long zentralverzeichnisStart = output.Position;
        long zentralverzeichnisGr = 0;
        foreach (byte[] zeVerz in zentralverzeichnisEintraege) {
            output.Write(zeVerz);
            zentralverzeichnisGr += zeVerz.Length;
        }

        // The classic end record holds the entry count in 16 bits and size and offset in 32 bits,
        // and all-ones values act as Zip64 markers, so reaching 65535 entries or 0xFFFFFFFF bytes
        // already requires Zip64.
        bool zip64Bedarf = _options.ForceZip64
            || _entries.Count >= 65_535
            || zentralverzeichnisGr >= 0xFFFFFFFF
            || zentralverzeichnisStart >= 0xFFFFFFFF;

        if (zip64Bedarf) {
            // Zip64-EOCD (Signatur 0x06064b50).
            long zip64EocdOffset = output.Position;
            byte[] zip64Eocd = new byte[56];
            BinaryPrimitives.WriteUInt32LittleEndian(zip64Eocd.AsSpan(0, 4), 0x06064b50u);
            // The size field counts the record without its leading 12 bytes (signature plus this
            // field), so 56 - 12 = 44.
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Eocd.AsSpan(4, 8), 56 - 12);   // Grosse restlicher Daten
            BinaryPrimitives.WriteUInt16LittleEndian(zip64Eocd.AsSpan(12, 2), 45);       // Version made by
            BinaryPrimitives.WriteUInt16LittleEndian(zip64Eocd.AsSpan(14, 2), 45);       // Version needed
            BinaryPrimitives.WriteUInt32LittleEndian(zip64Eocd.AsSpan(16, 4), 0);        // Disknummer
            BinaryPrimitives.WriteUInt32LittleEndian(zip64Eocd.AsSpan(20, 4), 0);        // Disk mit Zentralverzeichnis
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Eocd.AsSpan(24, 8), (ulong)_entries.Count);  // Anzahl Eintraege auf diesem Disk
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Eocd.AsSpan(32, 8), (ulong)_entries.Count);  // Anzahl Eintraege gesamt
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Eocd.AsSpan(40, 8), (ulong)zentralverzeichnisGr);
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Eocd.AsSpan(48, 8), (ulong)zentralverzeichnisStart);
            output.Write(zip64Eocd);

            // Zip64-Locator (Signatur 0x07064b50).
            byte[] zip64Locator = new byte[20];
            BinaryPrimitives.WriteUInt32LittleEndian(zip64Locator.AsSpan(0, 4), 0x07064b50u);
            // Locator layout: disk holding the Zip64 end record (0), that record's absolute
            // offset, then the total disk count (1).
            BinaryPrimitives.WriteUInt32LittleEndian(zip64Locator.AsSpan(4, 4), 0);
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Locator.AsSpan(8, 8), (ulong)zip64EocdOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(zip64Locator.AsSpan(16, 4), 1);
            output.Write(zip64Locator);
        }

        // Klassischer EOCD.
        byte[] archivKommentar = string.IsNullOrEmpty(_options.ArchiveComment)
            ? Array.Empty<byte>()
            : Encoding.UTF8.GetBytes(_options.ArchiveComment);

        // 22 fixed bytes plus the comment; the comment length is stored as a 16-bit value at
        // offset 20.
        byte[] eocd = new byte[22 + archivKommentar.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(eocd.AsSpan(0, 4), 0x06054b50u);
        BinaryPrimitives.WriteUInt16LittleEndian(eocd.AsSpan(4, 2), 0);                  // Disk-Nummer
        BinaryPrimitives.WriteUInt16LittleEndian(eocd.AsSpan(6, 2), 0);                  // Disk mit Start Zentralverzeichnis
        // With Zip64 the classic fields get the all-ones markers, telling readers to take count,
        // size and offset from the Zip64 end record written above.
        BinaryPrimitives.WriteUInt16LittleEndian(eocd.AsSpan(8, 2), (ushort)(zip64Bedarf ? 0xFFFF : _entries.Count));
        BinaryPrimitives.WriteUInt16LittleEndian(eocd.AsSpan(10, 2), (ushort)(zip64Bedarf ? 0xFFFF : _entries.Count));
        BinaryPrimitives.WriteUInt32LittleEndian(eocd.AsSpan(12, 4), (uint)(zip64Bedarf ? 0xFFFFFFFF : zentralverzeichnisGr));
        BinaryPrimitives.WriteUInt32LittleEndian(eocd.AsSpan(16, 4), (uint)(zip64Bedarf ? 0xFFFFFFFF : zentralverzeichnisStart));
        BinaryPrimitives.WriteUInt16LittleEndian(eocd.AsSpan(20, 2), (ushort)archivKommentar.Length);
        if (archivKommentar.Length != 0) {
            archivKommentar.CopyTo(eocd.AsSpan(22));
        }
        output.Write(eocd);

        return output.ToArray();
    }

    /// <summary>
    /// Writes one local header followed by the (compressed, possibly encrypted) data to the stream
    /// and returns the central directory record for later; the returned offset is simply the
    /// localOffset passed in.
    /// </summary>
    private (byte[] Daten, long Offset) WriteEntry(Stream stream, ZipWriteEntry entry, long localOffset) {
        // CRC und Rohdaten berechnen.
        byte[] rohcontent = entry.Content;
        // The CRC covers the uncompressed content, so it stays the same whichever compression or
        // encryption is applied afterwards.
        uint crc = Crc32.Compute(rohcontent);
        long ursGr = rohcontent.Length;

        // Komprimieren; eine Verschluesselung erfolgt danach auf den komprimierten Daten.
        byte[] komprimiert;
        ushort kompMethode;
        // Directories are always stored with method 0 and no data, regardless of the configured
        // compression.
        if (entry.IsDirectory) {
            komprimiert = Array.Empty<byte>();
            kompMethode = 0;
        } else {
            switch (_options.Compression) {
                case ZipCompressionMethod.Store:
                    komprimiert = rohcontent;
                    kompMethode = 0;
                    break;
                case ZipCompressionMethod.Deflate: {
                    using var memStream = new MemoryStream();
                    using (var deflate = new DeflateStream(memStream, CompressionLevel.Optimal, leaveOpen: true)) {
                        deflate.Write(rohcontent);
                    }
                    // Empty content gives no deflate output at all; the empty stream is one final
                    // fixed-Huffman block holding only the end code (03 00).
                    komprimiert = memStream.Length > 0 ? memStream.ToArray() : [0x03, 0x00];
                    kompMethode = 8;
                    break;
                }
                case ZipCompressionMethod.Lzma: {
                    var codec = new LzmaOptionen();
                    // No end marker is written and bit 1 of the flag word stays clear, so the data
                    // length comes from the recorded sizes.
                    byte[] rohLzma = LzmaCodec.PackeRoh(rohcontent, codec, endmarke: false);

                    // Das Aufbereitungsformat ist: Lzma-Version (2 Byte), Eigenschaftsgroesse (2 Byte),
                    // dann die fuenf LZMA-Eigenschaftsdaten (1 Byte Eigenschaften + 4 Byte Woerterbuch).
                    komprimiert = new byte[4 + 5 + rohLzma.Length];
                    BinaryPrimitives.WriteUInt16LittleEndian(komprimiert.AsSpan(0, 2), 19);  // SDK-Version
                    BinaryPrimitives.WriteUInt16LittleEndian(komprimiert.AsSpan(2, 2), 5);   // Eigenschaftsgroesse
                    komprimiert[4] = codec.Eigenschaftsbyte;
                    // The dictionary size field is the content length but at least 4096; 100 bytes
                    // gives 4096, 1,048,576 bytes gives 1,048,576.
                    BinaryPrimitives.WriteUInt32LittleEndian(komprimiert.AsSpan(5, 4),
                        (uint)Math.Max(4096, rohcontent.Length));
                    rohLzma.CopyTo(komprimiert, 9);
                    kompMethode = 14;
                    break;
                }
                case ZipCompressionMethod.Bzip2:
                    // Block size level 9 is passed to the encoder; the data is recorded under
                    // method 12.
                    komprimiert = Bzip2Encoder.Encode(rohcontent, 9);
                    kompMethode = 12;
                    break;
                default:
                    throw new NotSupportedException($"Nicht unterstuetzte Kompression {_options.Compression}");
            }
        }

        // Allgemeines Bit-Feld aufbauen (UTF-8-Namen).
        ushort allgemein = 0x0800;

        // The flag word starts at 0x0800 (bit 11, names and comments in UTF-8); encryption is
        // enabled only by a non-empty password.
        bool verschluesseln = !string.IsNullOrEmpty(_options.Password);
        // A password with Encryption set to None falls back to AES-256, so setting a password
        // alone is enough to encrypt.
        ZipEncryptionMethod methode = verschluesseln && _options.Encryption == ZipEncryptionMethod.None
            ? ZipEncryptionMethod.WinZipAes256
            : _options.Encryption;

        byte[] formatIn;
        ushort kompMethodeImHeader = kompMethode;
        byte aesStaerke = 0;
        bool useAesExtraField = false;
        // Directory entries are never encrypted and keep bit 0 clear even when a password is set;
        // bit 0 is set only for encrypted file entries.
        if (verschluesseln && methode != ZipEncryptionMethod.None && !entry.IsDirectory) {
            allgemein |= 1;
            switch (methode) {
                case ZipEncryptionMethod.ZipCrypto: {
                    // Pruefbyte ist das hoechstwertige Byte der Pruefsumme.
                    byte pruefbyte = (byte)(crc >> 24);
                    // The check byte is the CRC's high byte; Encrypt prepends a 12-byte header, so
                    // the stored data is 12 bytes longer than the compressed data.
                    var crypto = ZipCrypto.FromPassword(_options.Password!);
                    formatIn = crypto.Encrypt(komprimiert, pruefbyte);
                    // Kein AES-Feld: die Kompression steht im regulaeren Feld.
                    kompMethodeImHeader = kompMethode;
                    break;
                }
                case ZipEncryptionMethod.WinZipAes128:
                case ZipEncryptionMethod.WinZipAes192:
                case ZipEncryptionMethod.WinZipAes256: {
                    // Strength codes for the AES extra field: 1 for 128, 2 for 192, 3 for 256-bit
                    // keys.
                    aesStaerke = methode switch {
                        ZipEncryptionMethod.WinZipAes128 => 1,
                        ZipEncryptionMethod.WinZipAes192 => 2,
                        _ => 3
                    };
                    formatIn = WinZipAes.Encrypt(komprimiert, _options.Password!, aesStaerke);
                    // With AES the headers carry method 99; the real compression method moves into
                    // the AES extra field built below.
                    kompMethodeImHeader = 99;
                    useAesExtraField = true;
                    break;
                }
                default:
                    formatIn = komprimiert;
                    break;
            }
        } else {
            formatIn = komprimiert;
        }

        long formatGr = formatIn.Length;
        // Zip64 is decided per entry from its own sizes and offset, independently of the
        // archive-level decision in Build.
        bool zip64 = _options.ForceZip64 || ursGr >= 0xFFFFFFFF || formatGr >= 0xFFFFFFFF || localOffset >= 0xFFFFFFFF;

        (ushort dosDatum, ushort dosZeit) = EncodeDosDateTime(entry.Modified);

        // Extra-Feld fuer den lokalen Kopfteil aufbauen.
        var lokaleExtra = new List<byte>();
        var zvExtra = new List<byte>();

        if (useAesExtraField) {
            byte[] aesDaten = new byte[11];
            // AES extra field layout: header id 0x9901, data size 7, vendor version 1, vendor id,
            // strength byte, then the actual compression method.
            BinaryPrimitives.WriteUInt16LittleEndian(aesDaten.AsSpan(0, 2), 0x9901);
            BinaryPrimitives.WriteUInt16LittleEndian(aesDaten.AsSpan(2, 2), 7);
            BinaryPrimitives.WriteUInt16LittleEndian(aesDaten.AsSpan(4, 2), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(aesDaten.AsSpan(6, 2), 0x4541);
            aesDaten[8] = aesStaerke;
            BinaryPrimitives.WriteUInt16LittleEndian(aesDaten.AsSpan(9, 2), kompMethode);
            lokaleExtra.AddRange(aesDaten);
            zvExtra.AddRange(aesDaten);
        }

        if (_options.IncludeExtendedTimestamps) {
            // Extended timestamp field 0x5455 with flag 0x01 (modification time only) and the time
            // as 32-bit Unix seconds, identical in local header and central record.
            var unixSekunden = (uint)entry.Modified.ToUnixTimeSeconds();
            var etDaten = new byte[9];
            BinaryPrimitives.WriteUInt16LittleEndian(etDaten.AsSpan(0, 2), 0x5455);
            BinaryPrimitives.WriteUInt16LittleEndian(etDaten.AsSpan(2, 2), 5);
            etDaten[4] = 0x01;
            BinaryPrimitives.WriteUInt32LittleEndian(etDaten.AsSpan(5, 4), unixSekunden);
            lokaleExtra.AddRange(etDaten);
            zvExtra.AddRange(etDaten);
        }

        // Both size fields in each header are set to the all-ones marker, so the local extra holds
        // both sizes (16 bytes); the central record also marks the offset, so its extra adds the
        // local header offset (24 bytes).
        if (zip64) {
            // Im Lok.-Kopfteil: nur uncomprSize + comprSize (je 8 Byte).
            var zip64Lok = new byte[20];
            BinaryPrimitives.WriteUInt16LittleEndian(zip64Lok.AsSpan(0, 2), 0x0001);
            BinaryPrimitives.WriteUInt16LittleEndian(zip64Lok.AsSpan(2, 2), 16);
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Lok.AsSpan(4, 8), (ulong)ursGr);
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Lok.AsSpan(12, 8), (ulong)formatGr);
            lokaleExtra.AddRange(zip64Lok);

            var zip64Zv = new byte[28];
            BinaryPrimitives.WriteUInt16LittleEndian(zip64Zv.AsSpan(0, 2), 0x0001);
            BinaryPrimitives.WriteUInt16LittleEndian(zip64Zv.AsSpan(2, 2), 24);
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Zv.AsSpan(4, 8), (ulong)ursGr);
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Zv.AsSpan(12, 8), (ulong)formatGr);
            BinaryPrimitives.WriteUInt64LittleEndian(zip64Zv.AsSpan(20, 8), (ulong)localOffset);
            zvExtra.AddRange(zip64Zv);
        }

        // Dateiname in UTF-8.
        byte[] nameBytes = Encoding.UTF8.GetBytes(entry.Name);
        byte[] kommentarBytes = string.IsNullOrEmpty(entry.Comment)
            ? Array.Empty<byte>()
            : Encoding.UTF8.GetBytes(entry.Comment);

        // Lokaler Kopfteil (30 Byte Fix + Name + Extra).
        byte[] lokalKopf = new byte[30 + nameBytes.Length + lokaleExtra.Count];
        BinaryPrimitives.WriteUInt32LittleEndian(lokalKopf.AsSpan(0, 4), 0x04034b50u);
        // Version needed is 4.5 for Zip64 entries, otherwise 2.0.
        BinaryPrimitives.WriteUInt16LittleEndian(lokalKopf.AsSpan(4, 2), (ushort)(zip64 ? 45 : 20));
        BinaryPrimitives.WriteUInt16LittleEndian(lokalKopf.AsSpan(6, 2), allgemein);
        BinaryPrimitives.WriteUInt16LittleEndian(lokalKopf.AsSpan(8, 2), kompMethodeImHeader);
        BinaryPrimitives.WriteUInt16LittleEndian(lokalKopf.AsSpan(10, 2), dosZeit);
        BinaryPrimitives.WriteUInt16LittleEndian(lokalKopf.AsSpan(12, 2), dosDatum);
        BinaryPrimitives.WriteUInt32LittleEndian(lokalKopf.AsSpan(14, 4), crc);
        // Compressed (stored) size precedes the uncompressed size; both are replaced by markers
        // when the entry uses Zip64.
        BinaryPrimitives.WriteUInt32LittleEndian(lokalKopf.AsSpan(18, 4), zip64 ? 0xFFFFFFFF : (uint)formatGr);
        BinaryPrimitives.WriteUInt32LittleEndian(lokalKopf.AsSpan(22, 4), zip64 ? 0xFFFFFFFF : (uint)ursGr);
        BinaryPrimitives.WriteUInt16LittleEndian(lokalKopf.AsSpan(26, 2), (ushort)nameBytes.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(lokalKopf.AsSpan(28, 2), (ushort)lokaleExtra.Count);
        nameBytes.CopyTo(lokalKopf.AsSpan(30));
        lokaleExtra.CopyTo(lokalKopf, 30 + nameBytes.Length);

        // Header and data are written back to back, so the stream position afterwards is the
        // offset Build records for the next entry.
        stream.Write(lokalKopf);
        stream.Write(formatIn);

        // Zentralverzeichnis-Eintrag (46 Byte Fix + Name + Extra + Kommentar).
        byte[] zvEintrag = new byte[46 + nameBytes.Length + zvExtra.Count + kommentarBytes.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(zvEintrag.AsSpan(0, 4), 0x02014b50u);
        // The high byte 3 declares a Unix host, which tells readers to interpret the upper 16 bits
        // of the external attributes as a Unix mode.
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(4, 2),
            (ushort)(0x0300 | (zip64 ? 45 : 20)));
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(6, 2), (ushort)(zip64 ? 45 : 20));
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(8, 2), allgemein);
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(10, 2), kompMethodeImHeader);
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(12, 2), dosZeit);
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(14, 2), dosDatum);
        BinaryPrimitives.WriteUInt32LittleEndian(zvEintrag.AsSpan(16, 4), crc);
        BinaryPrimitives.WriteUInt32LittleEndian(zvEintrag.AsSpan(20, 4), zip64 ? 0xFFFFFFFF : (uint)formatGr);
        BinaryPrimitives.WriteUInt32LittleEndian(zvEintrag.AsSpan(24, 4), zip64 ? 0xFFFFFFFF : (uint)ursGr);
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(28, 2), (ushort)nameBytes.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(30, 2), (ushort)zvExtra.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(32, 2), (ushort)kommentarBytes.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(34, 2), 0); // Start-Disk
        BinaryPrimitives.WriteUInt16LittleEndian(zvEintrag.AsSpan(36, 2), 0); // Interne Attribute
        // The fallback matters only for entries passed directly to AddEntry, since AddFile and
        // AddDirectory always set permissions.
        int attributWert = entry.UnixPermissions ?? (entry.IsDirectory ? 0x1ED : 0x1A4);
        // Low byte gets the DOS attribute (0x10 directory, 0x20 archive); the high half gets file
        // type plus mode, e.g. a file with 0x1A4 gives (0x8000 | 0x1A4) << 16 | 0x20 = 0x81A40020.
        uint externAttr = (entry.IsDirectory ? 0x10u : 0x20u)
            | ((uint)((entry.IsDirectory ? 0x4000 : 0x8000) | attributWert) << 16);
        BinaryPrimitives.WriteUInt32LittleEndian(zvEintrag.AsSpan(38, 4), externAttr);
        // Under Zip64 the offset field holds the marker and the real offset is the third value in
        // the central Zip64 extra field.
        BinaryPrimitives.WriteUInt32LittleEndian(zvEintrag.AsSpan(42, 4), zip64 ? 0xFFFFFFFF : (uint)localOffset);

        nameBytes.CopyTo(zvEintrag.AsSpan(46));
        zvExtra.CopyTo(zvEintrag, 46 + nameBytes.Length);
        if (kommentarBytes.Length != 0) {
            kommentarBytes.CopyTo(zvEintrag.AsSpan(46 + nameBytes.Length + zvExtra.Count));
        }

        return (zvEintrag, localOffset);
    }

    /// <summary>Wandelt Datum und Uhrzeit in das ZIP-DOS-Format um.</summary>
    private static (ushort Datum, ushort Zeit) EncodeDosDateTime(DateTimeOffset dt) {
        // Date bits: years since 1980 in bits 9-15, month in 5-8, day in 0-4; years outside
        // 1980-2107 are clamped, since seven bits cover only 0-127.
        ushort dosDatum = (ushort)((Math.Clamp(dt.Year, 1980, 2107) - 1980) << 9 | dt.Month << 5 | dt.Day);
        // Two-second resolution: 10:30:45 gives (10 << 11) | (30 << 5) | 22 = 21462, so odd
        // seconds round down.
        ushort dosZeit = (ushort)(dt.Hour << 11 | dt.Minute << 5 | (dt.Second / 2));
        return (dosDatum, dosZeit);
    }
}
