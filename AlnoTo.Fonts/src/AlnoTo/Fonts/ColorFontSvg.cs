/*
 * Reads SVG glyph documents from a font's 'SVG ' table. TryGetDocument binary-searches the table's
 * document index for the entry whose glyph range contains a glyph id, slices out that document,
 * and un-gzips it when it starts with the gzip magic bytes. TryGetGlyphDocument builds on it: when
 * a document covers more than one glyph, it parses the XML and returns a new svg root holding only
 * the element whose id matches the glyph. Malformed offsets, corrupt compression or bad XML make
 * these lookups return null instead of throwing.
 */
namespace AlnoTo.Fonts;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Parses and extracts SVG glyph documents from native OpenType <c>SVG </c> glyph tables.
/// </summary>
public static class ColorFontSvg
{
    /// <summary>
    /// Each index entry holds startGlyphID(2), endGlyphID(2), document offset(4) and document
    /// length(4).
    /// </summary>
    const int SvgDocumentIndexEntrySize = 12;

    public static bool IsColorSvg(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Only checks that the table is present, not that its contents parse.
        return font.TryGetTable(TrueTypeFont.SvgTag, out int offset, out _) && offset >= 0;
    }

    public static bool IsColorSvg(ReadOnlyMemory<byte> fontBytes)
    {
        // Parses the whole font on every call, so callers holding a TrueTypeFont should use the
        // other overload.
        return IsColorSvg(TrueTypeFont.Parse(fontBytes));
    }

    /// <summary>
    /// Returns the (gzip-decoded) SVG document whose glyph range contains <paramref name="glyphId"/>,
    /// or null when the range is missing or malformed.
    /// </summary>
    public static byte[]? TryGetDocument(TrueTypeFont font, int glyphId, out int rangeStart, out int rangeEnd)
    {
        ArgumentNullException.ThrowIfNull(font);
        rangeStart = -1;
        rangeEnd = -1;

        if (glyphId < 0)
        {
            return null;
        }

        if (!font.TryGetTable(TrueTypeFont.SvgTag, out int tableOffset, out _) || tableOffset < 0)
        {
            return null;
        }

        try
        {
            ReadOnlySpan<byte> data = font.Bytes.Span;
            // Ten bytes cover the table header: version(2), offset to the document index(4) and a
            // reserved field(4).
            if (tableOffset + 10 > data.Length)
            {
                return null;
            }

            // The index offset is relative to the start of the 'SVG ' table.
            int documentIndexOffset = tableOffset + (int)ReadUInt32(data, tableOffset + 2);
            if (documentIndexOffset < 0 || documentIndexOffset + 2 > data.Length)
            {
                return null;
            }

            ushort entryCount = ReadUInt16(data, documentIndexOffset);
            int entryOffset = documentIndexOffset + 2;

            // The binary search relies on entries being sorted by glyph range without overlaps.
            // Example: with ranges 1-5, 10-20 and 30-30, glyph 12 probes mid 1 first and matches
            // 10-20, while glyph 7 ends with left greater than right and returns null.
            int left = 0;
            int right = entryCount - 1;
            while (left <= right)
            {
                int mid = (left + right) / 2;
                int entry = entryOffset + (mid * SvgDocumentIndexEntrySize);

                // Bounds are checked only for each probed entry, so a bad entry count fails here
                // rather than up front.
                if (entry + SvgDocumentIndexEntrySize > data.Length)
                {
                    return null;
                }

                ushort startGlyphID = ReadUInt16(data, entry);
                ushort endGlyphID = ReadUInt16(data, entry + 2);
                uint documentOffset = ReadUInt32(data, entry + 4);
                uint documentLength = ReadUInt32(data, entry + 8);

                if (glyphId < startGlyphID)
                {
                    right = mid - 1;
                    continue;
                }

                if (glyphId > endGlyphID)
                {
                    left = mid + 1;
                    continue;
                }

                // Document offsets are relative to the start of the document index, not to the
                // table or the file.
                int start = documentIndexOffset + (int)documentOffset;
                int length = (int)documentLength;
                if (start < 0 || length < 0 || start + length > data.Length)
                {
                    return null;
                }

                ReadOnlySpan<byte> encoded = data[start..(start + length)];
                byte[]? document = DecodeDocumentIfGzip(encoded.ToArray());
                if (document == null)
                {
                    return null;
                }

                rangeStart = startGlyphID;
                rangeEnd = endGlyphID;
                return document;
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or IndexOutOfRangeException
            or InvalidOperationException
        )
        {
            return null;
        }

        // Reached when no range contains the glyph; both out values stay -1.
        return null;
    }

    /// <summary>
    /// Returns <paramref name="glyphId"/>'s SVG document, or <see langword="null"/>
    /// when no non-empty document covers that glyph.
    /// </summary>
    public static byte[]? TryGetGlyphDocument(TrueTypeFont font, int glyphId)
    {
        byte[]? document = TryGetDocument(font, glyphId, out int rangeStart, out int rangeEnd);
        if (document == null)
        {
            return null;
        }

        // A document shared by several glyphs would render all of them, so the glyph's own element
        // is extracted. A single-glyph document is returned whole.
        if (rangeStart != rangeEnd)
        {
            return TryExtractOuterElementForGlyph(document, glyphId);
        }

        return document;
    }

    static byte[]? DecodeDocumentIfGzip(byte[] encoded)
    {
        // Only the gzip magic bytes 1F 8B trigger decompression. Any other content, including an
        // empty one, is returned unchanged.
        if (encoded.Length < 2 || encoded[0] != 0x1F || encoded[1] != 0x8B)
        {
            return encoded;
        }

        try
        {
            using MemoryStream input = new MemoryStream(encoded);
            using GZipStream gzip = new GZipStream(input, CompressionMode.Decompress);
            using MemoryStream output = new MemoryStream();
            gzip.CopyTo(output);
            return output.ToArray();
        }
        catch (Exception exception) when (
            exception is InvalidDataException
            or IOException
            or ArgumentException
        )
        {
            // Corrupt compressed data becomes null, which TryGetDocument reports as no document.
            return null;
        }
    }

    static byte[]? TryExtractOuterElementForGlyph(byte[] documentBytes, int glyphId)
    {
        try
        {
            // External resources are not resolved, and a document containing a DTD throws
            // XmlException, which is caught below and yields null.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                XmlResolver = null,
                DtdProcessing = DtdProcessing.Prohibit,
                MaxCharactersFromEntities = 1
            };

            using MemoryStream input = new MemoryStream(documentBytes);
            using XmlReader reader = XmlReader.Create(input, settings);
            XDocument document = XDocument.Load(reader, LoadOptions.None);
            if (document.Root is not { } root)
            {
                return null;
            }

            string glyphLocalId = SvgMetadataParser.SvgGlyphIdPrefix
                + glyphId.ToString(CultureInfo.InvariantCulture);
            // Picks the first element in document order whose id equals the prefix plus the
            // decimal glyph id. Elements without an id cast to null and never match.
            XElement? target = root.DescendantsAndSelf()
                .FirstOrDefault(x => (string)x.Attribute(XName.Get("id"))! == glyphLocalId);

            if (target == null)
            {
                return null;
            }

            // When the root itself carries the glyph id, the original bytes are returned without
            // re-serializing.
            if (target == root)
            {
                return documentBytes;
            }

            // The new root keeps the original svg namespace and root attributes except id. It
            // receives copies of the root's direct defs children and the target subtree. Elements
            // between the root and the target are not copied, so their attributes do not carry
            // over.
            XElement extracted = new XElement(root.Name.Namespace + "svg");
            foreach (XAttribute attribute in root.Attributes())
            {
                if (attribute.Name.LocalName != "id")
                {
                    extracted.Add(new XAttribute(attribute));
                }
            }

            foreach (XElement definitions in root.Elements().Where(x => x.Name.LocalName == "defs"))
            {
                extracted.Add(new XElement(definitions));
            }

            extracted.Add(new XElement(target));

            using MemoryStream output = new MemoryStream();
            extracted.Save(output, SaveOptions.DisableFormatting);
            return output.ToArray();
        }
        catch (Exception exception) when (
            exception is XmlException
            or ArgumentException
            or InvalidOperationException
            or IOException
        )
        {
            return null;
        }
    }

    static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset)
    {
        // Reads big-endian. An offset past the data or too few remaining bytes throws
        // ArgumentOutOfRangeException, which TryGetDocument turns into null.
        return BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
    }

    static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
    }
}

/// <summary>
/// One native OpenType sfnt SVG glyph document.
/// </summary>
public readonly record struct ColorSvgDocumentSpec(
    int StartGlyphId,
    int EndGlyphId,
    byte[] Document,
    bool Gzip = false);
