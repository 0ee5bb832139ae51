/*
 * Builds the body of an OpenType SVG table from glyph-range documents and passes it to
 * ColorFontEncoder.EncodeWithReplacements under the tag "SVG ". Encode first sorts and validates
 * the ranges. It then lays out a 10-byte header, a document index of 12-byte entries, and the
 * concatenated document bytes. Any document whose spec sets Gzip is compressed through Compress
 * first.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace AlnoTo.Fonts;

/// <summary>
/// Embeds glyph SVG documents into an OpenType <c>SVG </c> table.
/// </summary>
public static class ColorFontSvgEncoder
{
    /// <summary>
    /// Encodes SVG documents and adds/replaces the <c>SVG </c> table.
    /// </summary>
    public static byte[] Encode(
        TrueTypeFont font, IReadOnlyList<ColorSvgDocumentSpec> documents)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(documents);
        if (documents.Count == 0)
        {
            throw new ArgumentException("At least one SVG document is required.", nameof(documents));
        }

        // Sorting by start glyph lets the loop check overlap against only the previous range. The
        // index in the error messages is a position in this sorted list, not in the caller's list.
        var sortedDocuments = documents.OrderBy(d => d.StartGlyphId).ToList();
        for (var i = 0; i < sortedDocuments.Count; i++)
        {
            if (sortedDocuments[i].StartGlyphId > sortedDocuments[i].EndGlyphId)
            {
                throw new ArgumentException(
                    $"Document {i} has start glyph {sortedDocuments[i].StartGlyphId} after end glyph {sortedDocuments[i].EndGlyphId}.",
                    nameof(documents));
            }

            // Ranges are inclusive, so a start equal to the previous end counts as overlap; 10–20
            // followed by 20–30 is rejected.
            if (i > 0 && sortedDocuments[i].StartGlyphId <= sortedDocuments[i - 1].EndGlyphId)
            {
                throw new ArgumentException(
                    $"Document {i} range start {sortedDocuments[i].StartGlyphId} overlaps document {i - 1} range end {sortedDocuments[i - 1].EndGlyphId}.",
                    nameof(documents));
            }
        }

        const int documentIndexHeaderLength = 10;
        const int entryLength = 12;
        // The index holds a 2-byte count plus one 12-byte entry per document. With two documents
        // it is 2 + 24 = 26 bytes, so document data begins 10 + 26 = 36 bytes into the table.
        var indexLength = 2 + sortedDocuments.Count * entryLength;
        var dataOffsetBase = documentIndexHeaderLength + indexLength;
        var documentData = new List<byte>();
        var dataOffsets = new int[sortedDocuments.Count];
        var dataLengths = new int[sortedDocuments.Count];

        for (var i = 0; i < sortedDocuments.Count; i++)
        {
            var data = sortedDocuments[i].Gzip
                ? Compress(sortedDocuments[i].Document)
                : sortedDocuments[i].Document;
            dataOffsets[i] = dataOffsetBase + documentData.Count;
            dataLengths[i] = data.Length;
            documentData.AddRange(data);
        }

        var table = new byte[dataOffsetBase + documentData.Count];
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(0), 0);
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(2), (uint)documentIndexHeaderLength);
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(6), 0);
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(documentIndexHeaderLength), (ushort)sortedDocuments.Count);
        for (var i = 0; i < sortedDocuments.Count; i++)
        {
            var entryOffset = documentIndexHeaderLength + 2 + i * entryLength;
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(entryOffset), (ushort)sortedDocuments[i].StartGlyphId);
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(entryOffset + 2), (ushort)sortedDocuments[i].EndGlyphId);
            // Data offsets were computed from the table start but are stored relative to the
            // document index, so the first of two documents is written as 36 − 10 = 26.
            BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(entryOffset + 4), (uint)(dataOffsets[i] - documentIndexHeaderLength));
            BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(entryOffset + 8), (uint)dataLengths[i]);
        }

        documentData.CopyTo(table, dataOffsetBase);
        return ColorFontEncoder.EncodeWithReplacements(
            font, new[] { ("SVG ", table) });
    }

    private static byte[] Compress(byte[] value)
    {
        using var raw = new MemoryStream();
        // leaveOpen keeps the memory stream readable after the gzip stream is disposed. Disposal
        // at the end of this block flushes the compressed trailer, so ToArray has to come after
        // it.
        using (var gz = new GZipStream(raw, CompressionMode.Compress, leaveOpen: true))
        {
            gz.Write(value, 0, value.Length);
        }

        return raw.ToArray();
    }
}
