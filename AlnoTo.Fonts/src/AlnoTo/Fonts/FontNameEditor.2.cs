/*
 * Reads and rebuilds the sfnt 'name' table of a TrueTypeFont. Read returns one text per name ID,
 * taken from font.ReadNameRecord. ReadRecords decodes every raw record according to its platform.
 * SetNames starts from the raw records, drops those it is about to replace, appends new Windows
 * records (and Mac Roman records when the language is 0x0409), has Baue lay them out as a sorted
 * table, and passes that table to FontTableEditing.Rebuild. ReadRaw serves both SetNames and
 * ReadRecords; its InvalidDataException for a missing table reaches SetNames callers, while
 * ReadRecords returns an empty list instead.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest Metadaten (<c>name</c>-Tabelle) und ersetzt sie durch eine neu aufgebaute Tabelle.
/// </summary>
public static class FontNameEditor
{
    /// <summary>
    /// Name IDs as used in the OpenType name table; they are the dictionary keys for Read and
    /// SetNames.
    /// </summary>
    public const int Copyright = 0;
    public const int Family = 1;
    public const int Subfamily = 2;
    public const int FullName = 4;
    public const int Version = 5;
    public const int PostScript = 6;
    public const int Manufacturer = 8;
    public const int Designer = 9;
    public const int License = 13;
    public const int LicenseUrl = 14;
    public const int TypographicFamily = 16;
    public const int TypographicSubfamily = 17;

    /// <summary>
    /// 8000 UTF-16 code units encode to at most 16000 bytes as UTF-16BE, well under the 65535 limit
    /// of a record's 16-bit length field.
    /// </summary>
    public const int MaxLength = 8000;

    public static IReadOnlyDictionary<int, string> Read(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        Dictionary<int, string> result = new();
        // The 6 bytes are the header (format, count, string offset); without them an empty
        // dictionary is returned rather than an exception.
        if (!font.TryGetTable("name", out int offset, out int length) || offset < 0 || length < 6)
        {
            return result;
        }

        ReadOnlySpan<byte> data = font.Bytes.Span;
        int count;
        try
        {
            // A table offset past the end of the data makes the slice or read throw, which is
            // treated like a missing table.
            count = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
        }
        catch (ArgumentOutOfRangeException)
        {
            return result;
        }

        for (int i = 0; i < count; i++)
        {
            // Records are 12 bytes each after the 6-byte header, e.g. record 2 starts at offset +
            // 30.
            int r = offset + 6 + (i * 12);
            // Stops at the first record that crosses the declared table length or the end of the
            // file, so an inflated count cannot read beyond the table.
            if (r + 12 > offset + length || r + 12 > data.Length)
            {
                break;
            }

            ushort nameId = BinaryPrimitives.ReadUInt16BigEndian(data[(r + 6)..]);
            // ReadNameRecord takes only the ID, so one lookup per ID is enough even when several
            // platforms or languages share it.
            if (result.ContainsKey(nameId))
            {
                continue;
            }

            string text = font.ReadNameRecord(nameId);
            if (!string.IsNullOrEmpty(text))
            {
                result[nameId] = text;
            }
        }

        return result;
    }

    public static byte[] SetNames(
        TrueTypeFont font,
        IReadOnlyDictionary<int, string> names)
    {
        // 1033 equals 0x0409, so this overload also writes Mac Roman records.
        return SetNames(font, names, 1033);
    }

    public static byte[] SetNames(
        TrueTypeFont font,
        IReadOnlyDictionary<int, string> names,
        int windowsLanguage)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(names);
        // The language ID is written as a 16-bit field, hence the 0 to 65535 range.
        ArgumentOutOfRangeException.ThrowIfNegative(windowsLanguage);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(windowsLanguage, ushort.MaxValue);

        // Every text is checked before any table is built, so a too-long entry leaves nothing half
        // done; null texts pass here and are skipped later.
        foreach ((int nameId, string? text) in names)
        {
            if (text != null && text.Length > MaxLength)
            {
                throw new ArgumentException(
                    $"Der name-Eintrag {nameId} ist laenger als {MaxLength} Zeichen.",
                    nameof(names));
            }
        }

        bool englisch = windowsLanguage == 0x0409;

        // Eintraege anderer Plattformen und Sprachen sowie nicht uebergebene Namen bleiben roh erhalten;
        // die uebergebenen Namen werden fuer die Zielsprache ersetzt.
        bool IstNeu((int Platform, int Encoding, int Language, int NameId, byte[] Data) r) => names.ContainsKey(r.NameId)
            && ((r.Platform == 3 && r.Language == windowsLanguage)
                || (englisch && r.Platform == 1 && r.Language == 0));

        // Example with names {1: "A"} and language 0x0407: the Windows ID-1 record in 0x0407 is
        // dropped, while Mac ID-1 and Windows ID-1 in 0x0409 stay. An ID mapped to null or "" is
        // dropped here but never re-added, which removes that name in the target language. ReadRaw
        // throws InvalidDataException if the font has no usable name table.
        List<(int Platform, int Encoding, int Language, int NameId, byte[] Data)> eintraege =
            ReadRaw(font).Where(e => !IstNeu(e)).ToList();

        foreach ((int nameId, string? text) in names.OrderBy(kv => kv.Key))
        {
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            if (englisch)
            {
                // Platform 1, encoding 0, language 0 is the Macintosh Roman English record.
                eintraege.Add((1, 0, 0, nameId, MacOsRoman.Encode(text)));
            }

            // Platform 3, encoding 1 is the Windows Unicode BMP record, stored as UTF-16BE.
            eintraege.Add((3, 1, windowsLanguage, nameId, Encoding.BigEndianUnicode.GetBytes(text)));
        }

        return FontTableEditing.Rebuild(
            font,
            new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                ["name"] = Baue(eintraege)
            });
    }

    public static IReadOnlyList<FontNameRecord> ReadRecords(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);

        List<(int Platform, int Encoding, int Language, int NameId, byte[] Data)> raw;
        // Missing tables and reads past the buffer both yield an empty list instead of an
        // exception.
        try
        {
            raw = ReadRaw(font);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentOutOfRangeException)
        {
            return Array.Empty<FontNameRecord>();
        }

        return raw.Select(e =>
        {
            // Mac Roman is used for platform 1/encoding 0, UTF-16BE for Unicode and Windows
            // platforms, and Latin-1 otherwise, which maps every byte to a character and so never
            // fails.
            string text = e.Platform == 1 && e.Encoding == 0
                ? MacOsRoman.Decode(e.Data)
                : e.Platform is 0 or 3
                    ? Encoding.BigEndianUnicode.GetString(e.Data)
                    : Encoding.Latin1.GetString(e.Data);
            return new FontNameRecord(e.Platform, e.Encoding, e.Language, e.NameId, text);
        }).ToList();
    }

    // Liest die Namenseintraege roh.
    private static List<(int Platform, int Encoding, int Language, int NameId, byte[] Data)> ReadRaw(TrueTypeFont font)
    {
        List<(int Platform, int Encoding, int Language, int NameId, byte[] Data)> result = new();

        if (!font.TryGetTable("name", out int offset, out int length) || offset < 0 || length < 6)
        {
            throw new InvalidDataException("sfnt: 'name'-Tabelle fehlt oder ist zu kurz.");
        }

        ReadOnlySpan<byte> data = font.Bytes.Span;
        // Unlike Read, records are bounded only by the file length, not by the table length.
        ushort count = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
        // The string storage offset in the header is relative to the table start.
        int storageOffset = offset + BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 4)..]);

        for (int i = 0; i < count; i++)
        {
            int r = offset + 6 + (i * 12);
            if (r + 12 > data.Length)
            {
                break;
            }

            ushort platform = BinaryPrimitives.ReadUInt16BigEndian(data[r..]);
            ushort encoding = BinaryPrimitives.ReadUInt16BigEndian(data[(r + 2)..]);
            ushort language = BinaryPrimitives.ReadUInt16BigEndian(data[(r + 4)..]);
            ushort nameId = BinaryPrimitives.ReadUInt16BigEndian(data[(r + 6)..]);
            ushort sLength = BinaryPrimitives.ReadUInt16BigEndian(data[(r + 8)..]);
            ushort sOffset = BinaryPrimitives.ReadUInt16BigEndian(data[(r + 10)..]);

            int start = storageOffset + sOffset;
            // A record whose string lies outside the file is skipped, not reported.
            if (start < 0 || start + sLength > data.Length)
            {
                continue;
            }

            // ToArray copies the bytes, so the rebuilt table does not depend on the font's buffer.
            result.Add((platform, encoding, language, nameId, data.Slice(start, sLength).ToArray()));
        }

        return result;
    }

    // Baut eine sortierte name-Tabelle (Platform/Encoding/Language/NameID) auf.
    private static byte[] Baue(List<(int Platform, int Encoding, int Language, int NameId, byte[] Data)> eintraege)
    {
        // The name table expects its records sorted by platform, encoding, language and name ID,
        // so input order does not matter.
        List<(int Platform, int Encoding, int Language, int NameId, byte[] Data)> sortiert = eintraege
            .OrderBy(e => e.Platform)
            .ThenBy(e => e.Encoding)
            .ThenBy(e => e.Language)
            .ThenBy(e => e.NameId)
            .ToList();

        using MemoryStream store = new();
        // sites runs parallel to sortiert: entry i holds the storage offset and byte length of
        // record i.
        List<(int Offset, int Length)> sites = new();

        foreach ((int Platform, int Encoding, int Language, int NameId, byte[] Data) e in sortiert)
        {
            // Offsets are relative to the start of string storage; identical strings are written
            // again rather than shared.
            sites.Add(((int)store.Position, e.Data.Length));
            store.Write(e.Data);
        }

        byte[] storeBytes = store.ToArray();
        // Example: 3 records give 6 + 36 = 42, so the header's string offset is 42 and the strings
        // begin at result[42].
        int headerSize = 6 + (sortiert.Count * 12);
        byte[] result = new byte[headerSize + storeBytes.Length];

        // Format 0, which has no language-tag records.
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(0), 0);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(2), (ushort)sortiert.Count);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(4), (ushort)headerSize);

        int w = 6;
        for (int i = 0; i < sortiert.Count; i++)
        {
            (int Platform, int Encoding, int Language, int NameId, _) = sortiert[i];
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(w), (ushort)Platform);
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(w + 2), (ushort)Encoding);
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(w + 4), (ushort)Language);
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(w + 6), (ushort)NameId);
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(w + 8), (ushort)sites[i].Length);
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(w + 10), (ushort)sites[i].Offset);
            w += 12;
        }

        storeBytes.CopyTo(result, headerSize);
        return result;
    }
}

/// <summary>
/// Ein Eintrag der <c>name</c>-Tabelle.
/// </summary>
/// <param name="Platform">Plattform-ID (3 = Windows, 1 = Macintosh, 0 = Unicode).</param>
/// <param name="Encoding">Encoding-ID innerhalb der Plattform.</param>
/// <param name="Language">Sprach-ID.</param>
/// <param name="NameId">Namenskennung.</param>
/// <param name="Text">Dekodierter Text des Eintrags.</param>
public sealed record FontNameRecord(
    int Platform,
    int Encoding,
    int Language,
    int NameId,
    string Text);
