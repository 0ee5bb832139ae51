/*
 * Splits an AV1 tile group payload into per-tile byte ranges. The header overload forwards the
 * frame's tile layout to the main overload, which reads optional start and end tile indices and
 * then walks the tiles. Every tile but the last has a little-endian size prefix, and the last
 * takes the rest of the payload. An invalid layout or header gives an empty list, while a bad size
 * partway through returns the tiles collected so far.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Describes one AV1 tile payload.
/// </summary>
/// <param name="Index">Tile index.</param>
/// <param name="Row">Tile row.</param>
/// <param name="Column">Tile column.</param>
/// <param name="Offset">Payload offset.</param>
/// <param name="Length">Payload length.</param>
public readonly record struct Av1TileData(int Index, int Row, int Column, int Offset, int Length);

/// <summary>
/// Splits AV1 tile group payloads into individual tile payloads.
/// </summary>
public static class Av1TileGroup
{
    /// <summary>Splits a tile group payload using the tile layout of a frame header.</summary>
    /// <param name="payload">Payload.</param>
    /// <param name="header">Frame header.</param>
    /// <returns>Tiles.</returns>
    public static IReadOnlyList<Av1TileData> Split(ReadOnlySpan<byte> payload, Av1FrameHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        // Tile indices are read with as many bits as the column and row log2 counts together.
        return Split(payload, header.TileCols, header.TileRows, header.TileColsLog2 + header.TileRowsLog2, header.TileSizeBytes);
    }

    /// <summary>Splits a tile group payload.</summary>
    public static IReadOnlyList<Av1TileData> Split(ReadOnlySpan<byte> payload, int tileCols, int tileRows, int tileNumberBits, int tileSizeBytes)
    {
        List<Av1TileData> tiles = new();
        var tileCount = tileCols * tileRows;
        if (tileCount <= 0 || tileCols <= 0 || payload.IsEmpty)
        {
            return tiles;
        }

        int firstTile;
        int lastTile;
        var position = 0;
        // A single tile has no index fields and no size prefix, so it spans the whole payload.
        if (tileCount == 1)
        {
            firstTile = 0;
            lastTile = 0;
        }
        else
        {
            // The top bit of the first byte is the flag; when it is clear all tiles follow and the
            // rest of that byte is skipped.
            if ((payload[0] & 0x80) == 0)
            {
                firstTile = 0;
                lastTile = tileCount - 1;
                position = 1;
            }
            else
            {
                var reader = new Av1BitReader(payload);
                try
                {
                    reader.Skip(1);
                    firstTile = (int)reader.Read(tileNumberBits);
                    lastTile = (int)reader.Read(tileNumberBits);
                }
                catch (InvalidDataException)
                {
                    // A read that throws InvalidDataException yields an empty list.
                    return tiles;
                }
                // Rounds up to the next whole byte after the two indices.
                position = (int)((reader.BitPosition + 7) / 8);
            }
        }

        if (firstTile < 0 || lastTile >= tileCount || firstTile > lastTile || position > payload.Length)
        {
            return tiles;
        }

        var offset = position;
        var remaining = payload.Length - position;
        for (var tile = firstTile; tile <= lastTile; tile++)
        {
            int size;
            if (tile == lastTile)
            {
                size = remaining;
            }
            else
            {
                // Size prefixes use 1 to 4 bytes, and a prefix running past the payload stops the
                // split.
                if (tileSizeBytes <= 0 || tileSizeBytes > 4 || offset + tileSizeBytes > payload.Length)
                {
                    return tiles;
                }
                ulong value = 0;
                for (var index = 0; index < tileSizeBytes; index++)
                {
                    // Example: 2 size bytes 0x10 0x00 give value 16 and a tile of 17 bytes.
                    value |= (ulong)payload[offset + index] << (index * 8);
                }
                offset += tileSizeBytes;
                // A stored size is one less than the byte count, and the result is capped at
                // int.MaxValue.
                size = checked((int)Math.Min(value + 1UL, int.MaxValue));
                remaining -= size + tileSizeBytes;
            }
            // A tile running past the payload ends the split with the tiles found so far.
            if (size <= 0 || (long)offset + size > payload.Length)
            {
                return tiles;
            }
            // Row and column follow raster order; for example, with 4 columns tile 6 is row 1,
            // column 2.
            tiles.Add(new Av1TileData(tile, tile / tileCols, tile % tileCols, offset, size));
            offset += size;
        }
        return tiles;
    }
}
