using System.Buffers.Binary;
using System.Text;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest und ersetzt den Namenstabelleninhalt einer TrueType/OpenType-Schrift. Die Karte
/// <c>int</c> -&gt; <see cref="string" /> nutzt aus Gruenden der Lesbarkeit die wohlbekannten
/// <b>Name-ID</b>-Konstanten (dezimal, siehe
/// https://learn.microsoft.com/en-us/typography/opentype/spec/name#name-ids). Beim Schreiben wird ein
/// Windows-Eintrag (3,1,Sprache) erzeugt, bei der Sprache <c>1033</c> zusaetzlich ein
/// Macintosh-Roman-Eintrag (1,0,0).
/// </summary>
public static class FontNameEditor
{
    /// <summary>Copyright notice.</summary>
    public const int Copyright = 0;

    /// <summary>Font family name.</summary>
    public const int Family = 1;

    /// <summary>Font subfamily name.</summary>
    public const int Subfamily = 2;

    /// <summary>Full font name.</summary>
    public const int FullName = 4;

    /// <summary>Version string.</summary>
    public const int Version = 5;

    /// <summary>PostScript name.</summary>
    public const int PostScript = 6;

    /// <summary>Manufacturer name.</summary>
    public const int Manufacturer = 8;

    /// <summary>Designer name.</summary>
    public const int Designer = 9;

    /// <summary>License description.</summary>
    public const int License = 13;

    /// <summary>License info URL.</summary>
    public const int LicenseUrl = 14;

    /// <summary>Typographic family name.</summary>
    public const int TypographicFamily = 16;

    /// <summary>Typographic subfamily name.</summary>
    public const int TypographicSubfamily = 17;

    /// <summary>Maximale zulaessige Zeichenzahl je Name.</summary>
    public const int MaxLength = 8000;

    /// <summary>
    /// Keeps the raw string bytes undecoded, so entries that are carried over are written back byte
    /// for byte.
    /// </summary>
    private sealed record NamenEintrag(int PlatformId, int EncodingId, int LanguageId, int NameId, byte[] Data);

    /// <summary>
    /// Liest saemtliche Name-IDs der Tabelle; jede Name-ID wird einmal ueber
    /// <c>TrueTypeFont.ReadNameRecord</c> dekodiert.
    /// </summary>
    /// <param name="font">Die zu lesende Schrift.</param>
    /// <returns>Dekodierte Inhalte je Name-ID; fehlende Tabelle ergibt ein leeres Ergebnis.</returns>
    public static IReadOnlyDictionary<int, string> Read(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var ergebnis = new Dictionary<int, string>();
        if (!font.TryGetTable("name", out var offset, out var laenge) || offset < 0 || laenge < 6)
            return ergebnis;
        var span = font.Bytes.Span;
        int anzahl;
        try
        {
            // A table offset beyond the buffer throws here, and that is treated as having no
            // names.
            anzahl = (int)BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 2));
        }
        catch (ArgumentOutOfRangeException)
        {
            return ergebnis;
        }
        for (var i = 0; i < anzahl; i++)
        {
            // Record i starts after the 6-byte header at 12 bytes each. Example: record 3 begins
            // at offset + 42.
            var recordOffset = offset + 6 + i * 12;
            // Stops at the first record that would run past the table or the buffer, keeping the
            // records read so far.
            if (recordOffset + 12 > offset + laenge || recordOffset + 12 > span.Length)
                break;
            var nameId = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(recordOffset + 6));
            // Only the first record of a name ID counts; ReadNameRecord decides which platform
            // variant is returned.
            if (ergebnis.ContainsKey(nameId))
                continue;
            var decoded = font.ReadNameRecord(nameId);
            // Name IDs that decode to null or empty are left out of the result.
            if (!string.IsNullOrEmpty(decoded))
                ergebnis[nameId] = decoded!;
        }
        return ergebnis;
    }

    /// <summary>
    /// Ersetzt die Inhalte der angegebenen Name-IDs im Windows-Block (Sprache <c>0x0409</c>) und im
    /// Macintosh-Roman-Block; uebrige Eintraege der Schrift werden unveraendert uebernommen.
    /// </summary>
    /// <param name="font">Die zu bearbeitende Schrift.</param>
    /// <param name="names">Inhalte je Name-ID; Wert <c>null</c> entfernt die Variante.</param>
    /// <returns>Das neue Schriftbild.</returns>
    /// <exception cref="ArgumentNullException">Eine Eingabe ist <c>null</c>.</exception>
    public static byte[] SetNames(
        TrueTypeFont font, IReadOnlyDictionary<int, string> names)
        => SetNames(font, names, 0x0409);

    /// <summary>
    /// Ersetzt die Inhalte der angegebenen Name-IDs im Windows-Block der Zielsprache und, bei
    /// <c>0x0409</c>, im Macintosh-Roman-Block; uebrige Eintraege der Schrift werden unveraendert
    /// uebernommen.
    /// </summary>
    /// <param name="font">Die zu bearbeitende Schrift.</param>
    /// <param name="names">Inhalte je Name-ID; Wert <c>null</c> entfernt die Variante.</param>
    /// <param name="windowsLanguage">Ziel-LCID des Windows-Blocks (Beispiel <c>0x0409</c>).</param>
    /// <returns>Das neue Schriftbild.</returns>
    /// <exception cref="ArgumentNullException">Eine Eingabe ist <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Die Sprache liegt ausserhalb von 0..65535.</exception>
    /// <exception cref="ArgumentException">Ein Inhalt ist laenger als <see cref="MaxLength" />.</exception>
    public static byte[] SetNames(TrueTypeFont font, IReadOnlyDictionary<int, string> names, int windowsLanguage)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentOutOfRangeException.ThrowIfNegative(windowsLanguage);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(windowsLanguage, ushort.MaxValue);
        foreach (var (nameId, inhalt) in names)
        {
            // Null values pass this check. 8000 characters give at most 16000 UTF-16 bytes, within
            // one record's 16-bit length.
            if (inhalt is { Length: > MaxLength })
                throw new ArgumentException($"Name-ID {nameId}: maximal {MaxLength} Zeichen.", nameof(names));
        }
        var mitMac = windowsLanguage == 0x0409;
        // Drops every existing entry whose name ID is a key in names, including keys mapped to
        // null or empty, but only in the target Windows language and, for 0x0409, the Mac (1,0,0)
        // block. Other platforms and languages survive. A missing name table throws
        // InvalidDataException here.
        var eintraege = EintraegeAus(font)
            .Where(e => !(names.ContainsKey(e.NameId) &&
                          ((e.PlatformId == 3 && e.LanguageId == windowsLanguage) ||
                           (mitMac && e.PlatformId == 1 && e.LanguageId == 0))))
            .ToList();
        foreach (var (nameId, inhalt) in names.OrderBy(e => e.Key))
        {
            // Null or empty values are not re-added, so for them the removal above is the whole
            // effect.
            if (string.IsNullOrEmpty(inhalt))
                continue;
            // Mac Roman is written only for 0x0409 (1033), always as platform 1, encoding 0,
            // language 0.
            if (mitMac)
                eintraege.Add(new NamenEintrag(1, 0, 0, nameId, MacOsRoman.Encode(inhalt)));
            eintraege.Add(new NamenEintrag(
                3, 1, windowsLanguage, nameId, Encoding.BigEndianUnicode.GetBytes(inhalt)));
        }
        var neueTabelle = TabelleAus(eintraege);
        // Only the name table is replaced; all other tables come from font.
        return FontMerger.Merge(
            font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["name"] = neueTabelle });
    }

    /// <summary>
    /// Liest saemtliche Namenseintraege roh (Plattform, Kodierung, Sprache, Name-ID) mit dekodiertem
    /// Text.
    /// </summary>
    /// <param name="font">Die zu lesende Schrift.</param>
    /// <returns>Alle Roheintraege; fehlende oder fehlerhafte Tabelle ergibt eine leere Liste.</returns>
    public static IReadOnlyList<FontNameRecord> ReadRecords(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        List<NamenEintrag> eintraege;
        try
        {
            eintraege = EintraegeAus(font);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentOutOfRangeException)
        {
            return Array.Empty<FontNameRecord>();
        }
        // (1,0) is decoded as Mac Roman, platforms 0 and 3 as UTF-16 big-endian, and every other
        // combination as Latin-1.
        return eintraege.Select(e => new FontNameRecord(
            e.PlatformId, e.EncodingId, e.LanguageId, e.NameId,
            e.PlatformId == 1 && e.EncodingId == 0
                ? MacOsRoman.Decode(e.Data)
                : e.PlatformId is 0 or 3
                    ? Encoding.BigEndianUnicode.GetString(e.Data)
                    : Encoding.Latin1.GetString(e.Data))).ToList();
    }

    /// <summary>Liest saemtliche Eintraege aus der Tabelle.</summary>
    /// <param name="schrift">Die Schrift.</param>
    /// <returns>Die Eintraege in Tabellenreihenfolge.</returns>
    /// <exception cref="InvalidDataException">Die Tabelle fehlt oder ist beschaedigt.</exception>
    private static List<NamenEintrag> EintraegeAus(TrueTypeFont schrift)
    {
        var ergebnis = new List<NamenEintrag>();
        if (!schrift.TryGetTable("name", out var offset, out var laenge) || offset < 0 || laenge < 6)
            throw new InvalidDataException("name-Tabelle fehlt.");
        var span = schrift.Bytes.Span;
        // Unlike Read, these reads are not caught here. A short buffer throws
        // ArgumentOutOfRangeException, which ReadRecords turns into an empty list and SetNames
        // passes on.
        var anzahl = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 2));
        var stringOffset = offset + BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 4));
        for (var i = 0; i < anzahl; i++)
        {
            var recordOffset = offset + 6 + i * 12;
            // Checked only against the whole buffer, not the table length.
            if (recordOffset + 12 > span.Length)
                break;
            var plattform = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(recordOffset));
            var kodierung = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(recordOffset + 2));
            var sprache = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(recordOffset + 4));
            var nameId = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(recordOffset + 6));
            var laengeRecord = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(recordOffset + 8));
            var wert = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(recordOffset + 10));
            var stringStart = stringOffset + wert;
            // A record whose string lies outside the buffer is skipped, and the loop continues
            // with the next one.
            if (stringStart < 0 || stringStart + laengeRecord > span.Length)
                continue;
            ergebnis.Add(new NamenEintrag(
                plattform, kodierung, sprache, nameId,
                span.Slice(stringStart, laengeRecord).ToArray()));
        }
        return ergebnis;
    }

    /// <summary>
    /// Baut die <c>name</c>-Tabelle aus den Eintraegen, sortiert nach Plattform, Kodierung, Sprache
    /// und Name-ID.
    /// </summary>
    /// <param name="eintraege">Die Eintraege.</param>
    /// <returns>Die neue <c>name</c>-Tabelle.</returns>
    private static byte[] TabelleAus(List<NamenEintrag> eintraege)
    {
        // The name table requires records sorted by platform, encoding, language and name ID.
        // OrderBy is stable, so records with identical keys keep their input order.
        var sortierte = eintraege
            .OrderBy(e => e.PlatformId).ThenBy(e => e.EncodingId).ThenBy(e => e.LanguageId)
            .ThenBy(e => e.NameId).ToList();
        using var zeichen = new MemoryStream();
        var positionen = new List<(int Offset, int Laenge)>();
        foreach (var e in sortierte)
        {
            // Each string gets its own run in the storage area with no sharing. Offsets are
            // relative to the storage start, not to the table.
            positionen.Add(((int)zeichen.Position, e.Data.Length));
            zeichen.Write(e.Data);
        }
        var zeichenBytes = zeichen.ToArray();
        // The header is 6 bytes and each record is 12. Example: 3 records put storage at 6 + 36 =
        // 42.
        var stringOffset = 6 + sortierte.Count * 12;
        var tabelle = new byte[stringOffset + zeichenBytes.Length];
        // Format 0: no language-tag records follow the name records.
        BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(0), 0);
        // The header and record fields are 16-bit. Count, lengths and offsets must stay at or
        // below 65535, or the casts keep only the low 16 bits.
        BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(2), (ushort)sortierte.Count);
        BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(4), (ushort)stringOffset);
        var recordOffset = 6;
        for (var i = 0; i < sortierte.Count; i++)
        {
            var e = sortierte[i];
            BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(recordOffset), (ushort)e.PlatformId);
            BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(recordOffset + 2), (ushort)e.EncodingId);
            BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(recordOffset + 4), (ushort)e.LanguageId);
            BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(recordOffset + 6), (ushort)e.NameId);
            BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(recordOffset + 8), (ushort)positionen[i].Laenge);
            BinaryPrimitives.WriteUInt16BigEndian(tabelle.AsSpan(recordOffset + 10), (ushort)positionen[i].Offset);
            recordOffset += 12;
        }
        zeichenBytes.CopyTo(tabelle, stringOffset);
        return tabelle;
    }
}

/// <summary>Roheintrag der Namenstabelle; immutable.</summary>
/// <param name="Platform">Platformkennung.</param>
/// <param name="Encoding">Kodierung.</param>
/// <param name="Language">Sprachkennung.</param>
/// <param name="NameId">Nameid.</param>
/// <param name="Text">Text.</param>
public sealed record FontNameRecord(int Platform, int Encoding, int Language, int NameId, string Text);
