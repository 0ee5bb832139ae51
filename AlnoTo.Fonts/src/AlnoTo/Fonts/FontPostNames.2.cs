namespace AlnoTo.Fonts;

/// <summary>
/// Die <c>post</c>-Zuordnung auf das Versionsformat Zwei schreiben — die Namen der Flaechen.
/// </summary>
public static class FontPostNames
{
    /// <summary>
    /// Eine <c>post</c>-Tabelle neu, im Versionsformat Zwei — die Namen sind die der Flaechen.
    /// </summary>
    /// <remarks>
    /// Fehlt ein Name, heisst die Flaeche an der Null <c>.notdef</c>, sonst <c>glyph</c> mit
    /// fuenfstelliger Nummer.
    /// </remarks>
    public static byte[] SetNames(TrueTypeFont font, IReadOnlyDictionary<int, string> names)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(names);
        // Names keyed outside 0..GlyphCount-1 are ignored.
        var count = font.GlyphCount;
        var offsets = new ushort[count];
        var listedNames = new List<string>(count);
        for (var g = 0; g < count; g++)
        {
            string name;
            if (names.TryGetValue(g, out var set))
            {
                name = set;
            }
            else if (g == 0)
            {
                name = ".notdef";
            }
            else
            {
                name = $"glyph{g:D5}";
            }

            // Every glyph gets its own string, indexed from 258 in glyph order, so glyph 0 gets
            // 258. No standard name below 258 is used, and equal names are not shared.
            offsets[g] = (ushort)(258 + listedNames.Count);
            listedNames.Add(name);
        }
        // Each name takes one length byte plus at most 255 bytes; longer names are cut to 255.
        var stringBytes = listedNames.Sum(n => 1 + Math.Min(255, System.Text.Encoding.ASCII.GetByteCount(n)));
        // A 32-byte header, then the glyph count, then two bytes per glyph. ".notdef", "A" and "B"
        // give 34 + 6 + 12 = 52 bytes.
        var data = new byte[34 + count * 2 + stringBytes];
        // Version 2.0. Italic angle, underline and fixed pitch (bytes 4 to 15) are copied from the
        // existing table; the memory hints stay zero.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(0), 0x00020000u);
        if (font.TryGetTable("post", out int postOffset, out int postLength) && postOffset >= 0 && postLength >= 16)
            font.Bytes.Span.Slice(postOffset + 4, 12).CopyTo(data.AsSpan(4));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(32), (ushort)count);
        for (var g = 0; g < count; g++)
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(34 + g * 2), offsets[g]);
        var at = 34 + count * 2;
        foreach (var name in listedNames)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(name);
            var length = Math.Min(bytes.Length, 255);
            data[at] = (byte)length;
            Array.Copy(bytes, 0, data, at + 1, length);
            at += 1 + length;
        }
        return FontTableEditing.Rebuild(font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["post"] = data });
    }

    /// <summary>
    /// Die eigenen Namen der <c>post</c>-Zuordnung einer Schrift (Indizes ab 258);
    /// leer ohne Namenszuordnung oder ohne Format 2.
    /// </summary>
    public static IReadOnlyDictionary<int, string> Read(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var names = new Dictionary<int, string>();
        // A missing table, or one shorter than the 34-byte header, gives an empty map.
        if (!font.TryGetTable("post", out int offset, out int length) || offset < 0 || length < 34)
            return names;

        ReadOnlySpan<byte> raw = font.Bytes.Span.Slice(offset, length);
        if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(raw) != 0x00020000u)
            return names; // nur Format 2 fuehrt eigene Namen

        ushort glyphs = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[32..]);
        // The index array must fit inside the table; otherwise the map is empty.
        if (34 + glyphs * 2 > length) return names;
        var indices = new int[glyphs];
        for (var g = 0; g < glyphs; g++)
            indices[g] = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[(34 + g * 2)..]);

        // Die Pascal-Strings liegen nach den Indizes.
        var listed = new List<string>();
        var listAt = 34 + glyphs * 2;
        // Stops at the table end or at a string whose length runs past it; the names read before
        // it are kept.
        while (listAt < length)
        {
            var sizeLength = raw[listAt];
            listAt++;
            if (listAt + sizeLength > length) break;
            listed.Add(System.Text.Encoding.ASCII.GetString(raw.Slice(listAt, sizeLength)));
            listAt += sizeLength;
        }

        for (var g = 0; g < glyphs; g++)
        {
            var index = indices[g];
            // Indices below 258 point to standard names and are left out, as are indices past the
            // strings read. The keys are glyph ids.
            if (index >= 258 && index - 258 < listed.Count) names[g] = listed[index - 258];
        }

        return names;
    }
}
