/*
 * Reads the main header of a JPEG 2000 codestream, which may be raw or inside a JP2 box container,
 * into image geometry, per-component parameters, the default coding style and tile-part locations.
 * Parse finds where the codestream starts, walking JP2 boxes with FindCodestream when the
 * signature matches, and checks for SOC. It then walks the marker segments: SIZ and COD are
 * decoded into locals, each SOT is resolved to its payload after SOD, other segments are skipped
 * by length, and EOC stops the walk. Multi-byte fields are big-endian and are read through helpers
 * that throw InvalidDataException when the data runs short.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// JPEG 2000 COD coding style.
/// </summary>
public sealed record Jpeg2000CodingStyle(int DecompositionLevels, int CodeBlockWidth, int CodeBlockHeight,
                                         bool Reversible, int Progression, int Layers,
                                         bool UseMct, int CodeBlockStyle, IReadOnlyList<int> PrecinctExponents);

/// <summary>
/// JPEG 2000 tile-part location within the codestream.
/// </summary>
public sealed record Jpeg2000TilePart(int TileIndex, int PartIndex, int DataOffset, int DataLength);

/// <summary>
/// Reads the main-header structure of a JPEG 2000 codestream.
/// </summary>
public sealed class Jpeg2000Codestream
{
    /// <summary>
    /// Width of the image area, already reduced by ImageXOffset; for example, Xsiz 1024 with an
    /// offset of 24 gives 1000.
    /// </summary>
    public int Width { get; private init; }

    public int Height { get; private init; }

    public int TileWidth { get; private init; }

    public int TileHeight { get; private init; }

    public int ImageXOffset { get; private init; }

    public int ImageYOffset { get; private init; }

    public int TileXOffset { get; private init; }

    public int TileYOffset { get; private init; }

    public IReadOnlyList<Jpeg2000Component> Components { get; private init; } = Array.Empty<Jpeg2000Component>();

    public Jpeg2000CodingStyle Coding { get; private init; } = default!;

    public IReadOnlyList<Jpeg2000TilePart> TileParts { get; private init; } = Array.Empty<Jpeg2000TilePart>();

    /// <summary>
    /// The tile grid runs from TileXOffset to the image's right edge (Width + ImageXOffset); for
    /// example, width 1000, image offset 24, tile offset 0 and tile width 256 give ceil(1024/256) =
    /// 4.
    /// </summary>
    public int TilesAcross => CeilDiv(Width + ImageXOffset - TileXOffset, TileWidth);

    public int TilesDown => CeilDiv(Height + ImageYOffset - TileYOffset, TileHeight);

    /// <summary>
    /// Accepts either a raw codestream starting with the SOC marker followed by the SIZ marker, or
    /// data starting with the JP2 signature box.
    /// </summary>
    public static bool IsJpeg2000(ReadOnlySpan<byte> data)
    {
        return (data.Length >= 4 && data[0] == 0xFF && data[1] == 0x4F && data[2] == 0xFF &&
                data[3] == 0x51) || IsJp2(data);
    }

    public static Jpeg2000Codestream Parse(ReadOnlySpan<byte> data)
    {
        // FindCodestream returns -1 when no matching box exists, and the second check also rejects
        // a start too close to the end to hold SOC and a marker.
        var codestreamStart = IsJp2(data) ? FindCodestream(data) : 0;
        if (codestreamStart < 0 || codestreamStart + 4 > data.Length)
        {
            throw new InvalidDataException("JPEG 2000 codestream was not found.");
        }

        var stream = data[codestreamStart..];
        if (stream.Length < 2 || stream[0] != 0xFF || stream[1] != 0x4F)
        {
            throw new InvalidDataException("JPEG 2000 codestream must start with SOC.");
        }

        int width = 0, height = 0, tileWidth = 0, tileHeight = 0, tileX = 0, tileY = 0;
        int classX = 0, classY = 0;
        Jpeg2000Component[]? components = null;
        Jpeg2000CodingStyle? coding = null;
        var parts = new List<Jpeg2000TilePart>();

        // Starts past the 2-byte SOC marker.
        var offset = 2;
        while (offset + 2 <= stream.Length)
        {
            if (stream[offset] != 0xFF)
            {
                throw new InvalidDataException($"Invalid JPEG 2000 marker at {offset}.");
            }

            var marker = stream[offset + 1];
            // After this step, offset points at the segment's 2-byte length field, which is the
            // position every parse helper and SegmentLength expect.
            offset += 2;
            switch (marker)
            {
                // EOC has no length field, so the walk is ended by jumping to the end.
                case 0xD9:
                    offset = stream.Length;
                    break;
                case 0x51:
                    // A repeated SIZ overwrites the values from an earlier one.
                    ParseSiz(stream, offset, out width, out height, out tileWidth, out tileHeight, out classX, out classY,
                             out tileX, out tileY, out components);
                    offset += SegmentLength(stream, offset);
                    break;
                case 0x52:
                    coding = ParseCod(stream, offset);
                    offset += SegmentLength(stream, offset);
                    break;
                // ParseSot returns the position after the tile-part's compressed data rather than
                // a segment length, because the data after SOD is not made of length-prefixed
                // segments.
                case 0x90:
                    offset = ParseSot(stream, offset, parts);
                    break;
                default:
                    offset += SegmentLength(stream, offset);
                    break;
            }

            // Stops exactly at the end; an overshooting segment length or fewer than two remaining
            // bytes ends the loop through the while condition instead.
            if (offset == stream.Length)
            {
                break;
            }
        }

        if (components == null || coding == null || width <= 0 || height <= 0)
        {
            throw new InvalidDataException("JPEG 2000 codestream is missing required SIZ or COD data.");
        }

        return new Jpeg2000Codestream
        {
            Width = width,
            Height = height,
            TileWidth = tileWidth,
            TileHeight = tileHeight,
            ImageXOffset = classX,
            ImageYOffset = classY,
            TileXOffset = tileX,
            TileYOffset = tileY,
            Components = components,
            Coding = coding,
            TileParts = parts
        };
    }

    /// <summary>
    /// Field positions are relative to the length field: Xsiz at 4, Ysiz at 8, the image offsets at
    /// 12 and 16, the tile sizes at 20 and 24, the tile offsets at 28 and 32, the component count
    /// at 36, and 3-byte component entries from 38.
    /// </summary>
    private static void ParseSiz(ReadOnlySpan<byte> data, int offset, out int width, out int height,
                                 out int tileWidth, out int tileHeight, out int ximg, out int yimg,
                                 out int tileX, out int tileY, out Jpeg2000Component[] components)
    {
        var length = SegmentLength(data, offset);
        if (length < 38)
        {
            throw new InvalidDataException("JPEG 2000 SIZ marker is too short.");
        }

        var xsiz = (int) ReadUInt32(data, offset + 4);
        var ysiz = (int) ReadUInt32(data, offset + 8);
        ximg = (int) ReadUInt32(data, offset + 12);
        yimg = (int) ReadUInt32(data, offset + 16);
        var xt = (int) ReadUInt32(data, offset + 20);
        var yt = (int) ReadUInt32(data, offset + 24);
        tileX = (int) ReadUInt32(data, offset + 28);
        tileY = (int) ReadUInt32(data, offset + 32);
        var count = ReadUInt16(data, offset + 36);
        width = xsiz - ximg;
        height = ysiz - yimg;
        tileWidth = xt;
        tileHeight = yt;
        if (width <= 0 || height <= 0 || tileWidth <= 0 || tileHeight <= 0 || count == 0 || count > 16384)
        {
            throw new InvalidDataException("JPEG 2000 SIZ marker has invalid dimensions.");
        }

        // Each component takes 3 bytes, so three components need a segment length of at least 47.
        if (38 + count * 3 > length || offset + 38 + count * 3 > data.Length)
        {
            throw new InvalidDataException("JPEG 2000 SIZ marker has an invalid component list.");
        }

        components = new Jpeg2000Component[count];
        for (var i = 0; i < count; i++)
        {
            var ssiz = data[offset + 38 + i * 3];
            var xr = data[offset + 39 + i * 3];
            var yr = data[offset + 40 + i * 3];
            // The low 7 bits of the first byte hold the bit depth minus one, and the top bit marks
            // signed samples; for example, 0x87 gives 8-bit signed.
            components[i] = new Jpeg2000Component((ssiz & 0x7f) + 1, (ssiz & 0x80) != 0, xr, yr);
        }
    }

    /// <summary>
    /// Field positions from the length field: style flags at 2, progression at 3, layer count at 4,
    /// MCT at 6, decomposition levels at 7, code-block exponents at 8 and 9, code-block style at
    /// 10, transform at 11, and optional precinct bytes from 12.
    /// </summary>
    private static Jpeg2000CodingStyle ParseCod(ReadOnlySpan<byte> data, int offset)
    {
        var length = SegmentLength(data, offset);
        if (length < 12 || offset + 12 > data.Length)
        {
            throw new InvalidDataException("JPEG 2000 COD marker is too short.");
        }

        var scod = data[offset + 2];
        var progression = data[offset + 3];
        var layers = ReadUInt16(data, offset + 4);
        var mct = data[offset + 6];
        var levels = data[offset + 7];
        // Stored exponents are offset by two; a byte of 4 gives exponent 6, which becomes a width
        // of 1 << 6 = 64 when the result is built.
        var codeBlockWidth = data[offset + 8] + 2;
        var codeBlockHeight = data[offset + 9] + 2;
        var cblkSty = data[offset + 10];
        var reversible = data[offset + 11];
        if (levels > 32 || codeBlockWidth is < 2 or > 10 || codeBlockHeight is < 2 or > 10)
        {
            throw new InvalidDataException("JPEG 2000 COD marker has invalid scalar parameters.");
        }

        var exponents = new List<int>();
        // Style bit 0 signals explicit precinct sizes, with one byte per resolution level (levels
        // + 1); five levels need six bytes and a segment length of at least 18. Otherwise the list
        // stays empty.
        if ((scod & 0x01) != 0)
        {
            if (length < 12 + levels + 1 || offset + 12 + levels + 1 > data.Length)
            {
                throw new InvalidDataException("JPEG 2000 COD precinct exponent list is truncated.");
            }

            for (var i = 0; i <= levels; i++)
            {
                exponents.Add(data[offset + 12 + i]);
            }
        }

        return new Jpeg2000CodingStyle(levels, 1 << codeBlockWidth, 1 << codeBlockHeight, reversible == 1,
                                       progression, layers, (mct & 1) != 0, cblkSty, exponents);
    }

    /// <summary>
    /// The tile-part length (Psot) is measured from the SOT marker's first byte, which sits two
    /// bytes before the length field passed in.
    /// </summary>
    private static int ParseSot(ReadOnlySpan<byte> data, int offset, List<Jpeg2000TilePart> parts)
    {
        var markerStart = offset - 2;
        var length = SegmentLength(data, offset);
        if (length < 10 || offset + 9 > data.Length)
        {
            throw new InvalidDataException("JPEG 2000 SOT marker is too short.");
        }

        var tileIndex = ReadUInt16(data, offset + 2);
        var tilePartLength = ReadUInt32(data, offset + 4);
        var partIndex = data[offset + 8];
        var sodOffset = offset + length;
        // Skips any tile-part header segments by their lengths until the SOD marker 0xFF93 is
        // reached.
        while (sodOffset + 2 <= data.Length && (data[sodOffset] != 0xFF || data[sodOffset + 1] != 0x93))
        {
            if (data[sodOffset] != 0xFF)
            {
                throw new InvalidDataException($"Invalid marker before SOD at {sodOffset}.");
            }

            sodOffset += 2 + SegmentLength(data, sodOffset + 2);
        }

        if (sodOffset + 2 > data.Length)
        {
            throw new InvalidDataException("JPEG 2000 SOT marker has no SOD data.");
        }

        var dataOffset = sodOffset + 2;
        // A Psot of zero means the tile-part runs to the end of the data. Otherwise, the header
        // bytes are subtracted from it; for example, Psot 1000 with SOT at 100 and data starting
        // at 114 leaves 986 bytes.
        var dataLength = tilePartLength > 0
            ? Math.Max(0, (int) tilePartLength - (dataOffset - markerStart))
            : data.Length - dataOffset;
        // Clamps a length that claims more bytes than remain.
        if (dataOffset + dataLength > data.Length)
        {
            dataLength = data.Length - dataOffset;
        }

        parts.Add(new Jpeg2000TilePart(tileIndex, partIndex, dataOffset, dataLength));
        // The returned position is where the next marker is expected.
        return dataOffset + dataLength;
    }

    private static bool IsJp2(ReadOnlySpan<byte> data)
    {
        return data.Length >= 12 && data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 0x0C &&
               data[4] == 0x6A && data[5] == 0x50 && data[6] == 0x20 && data[7] == 0x20 && data[8] == 0x0D &&
               data[9] == 0x0A && data[10] == 0x87 && data[11] == 0x0A;
    }

    /// <summary>
    /// Each box starts with a 4-byte size that includes the header, followed by a 4-byte type. A
    /// size of 1 means a 64-bit size follows, giving a 16-byte header, and a size of 0 means the
    /// box extends to the end of the data. A size of 20, for example, gives 12 content bytes, with
    /// the next box at offset + 20.
    /// </summary>
    private static int FindCodestream(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        while (offset + 8 <= data.Length)
        {
            var size = ReadUInt32(data, offset);
            var type = ReadUInt32(data, offset + 4);
            var headerLength = 8;
            long length;
            if (size == 1)
            {
                if (offset + 16 > data.Length)
                {
                    return -1;
                }

                var extended = ((ulong) ReadUInt32(data, offset + 8) << 32) | ReadUInt32(data, offset + 12);
                headerLength = 16;
                length = (long) extended - headerLength;
            }
            else if (size == 0)
            {
                length = data.Length - offset - headerLength;
            }
            else
            {
                length = size - headerLength;
            }

            if (type == 0x6A703263)
            {
                // Returns the start of the matching box's contents, where the codestream is
                // expected to begin.
                return offset + headerLength;
            }

            // A box that extends past the data, or whose extended size is smaller than its header,
            // ends the search with -1.
            if (length < 0 || offset + headerLength + length > data.Length)
            {
                return -1;
            }

            offset += headerLength + (int) length;
        }

        return -1;
    }

    /// <summary>
    /// The value counts the two length bytes but not the marker, so adding it to the length-field
    /// position lands on the next marker.
    /// </summary>
    private static int SegmentLength(ReadOnlySpan<byte> data, int offset)
    {
        if (offset + 2 > data.Length)
        {
            throw new InvalidDataException("JPEG 2000 marker segment length is truncated.");
        }

        return ReadUInt16(data, offset);
    }

    private static int ReadUInt16(ReadOnlySpan<byte> data, int offset)
    {
        if (offset < 0 || offset + 2 > data.Length)
        {
            throw new InvalidDataException("Unexpected end of JPEG 2000 data.");
        }

        // Big-endian: bytes 0x01 0x2C give 300.
        return (data[offset] << 8) | data[offset + 1];
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
    {
        if (offset < 0 || offset + 4 > data.Length)
        {
            throw new InvalidDataException("Unexpected end of JPEG 2000 data.");
        }

        return ((uint) data[offset] << 24) | ((uint) data[offset + 1] << 16) |
               ((uint) data[offset + 2] << 8) | data[offset + 3];
    }

    /// <summary>
    /// Rounds up, so CeilDiv(1000, 256) = 4. A divisor of zero or less yields 0 instead of
    /// throwing.
    /// </summary>
    private static int CeilDiv(int value, int divisor) => divisor <= 0 ? 0 : (value + divisor - 1) / divisor;
}
