namespace AlnoTo.Imaging;

/// <summary>
///     Teilung der Kachelgruppe in die Bereiche der einzelnen Kacheln.
/// </summary>
public static class Av1TileGroup
{
  /// <summary>
  ///     Teilt die Nutzlast der Kachelgruppe anhand des geparsten Bildkopfs in die Bereiche
  ///     ihrer Kacheln.
  /// </summary>
  /// <param name="payload">Nutzlast der Kachelgruppe.</param>
  /// <param name="header">Der Bildkopf mit dem Kachelgitter.</param>
  /// <returns>
  ///     Die Kacheln in Zeilenreihenfolge; unvollständig oder leer, wenn der Kopf nicht auf die
  ///     Kacheln passt oder eine Kachelgröße außerhalb der Nutzlast fällt.
  /// </returns>
  public static IReadOnlyList<Av1TileData> Split(ReadOnlySpan<Byte> payload, Av1FrameHeader header)
  {
    ArgumentNullException.ThrowIfNull(header);

    // The first and last tile numbers each take TileColsLog2 + TileRowsLog2 bits.
    return Av1TileGroup.Split(payload, header.TileCols, header.TileRows, header.TileColsLog2 + header.TileRowsLog2, header.TileSizeBytes);
  }

  /// <summary>
  ///     Teilt die Nutzlast der Kachelgruppe in die Bereiche der einzelnen Kacheln.
  /// </summary>
  /// <param name="payload">Nutzlast der Kachelgruppe.</param>
  /// <param name="tileCols">Kachelspalten des Kachelgitters, größer als Null.</param>
  /// <param name="tileRows">Kachelzeilen des Kachelgitters, größer als Null.</param>
  /// <param name="tileNumberBits">Bits je Nummer der ersten und letzten Kachel.</param>
  /// <param name="tileSizeBytes">Bytes je Kachelgröße, <c>1</c> bis <c>4</c>.</param>
  /// <returns>
  ///     Die Kacheln in Zeilenreihenfolge; unvollständig oder leer, wenn der Kopf nicht auf die
  ///     Kacheln passt oder eine Kachelgröße außerhalb der Nutzlast fällt.
  /// </returns>
  public static IReadOnlyList<Av1TileData> Split(ReadOnlySpan<Byte> payload, Int32 tileCols, Int32 tileRows, Int32 tileNumberBits, Int32 tileSizeBytes)
  {
    List<Av1TileData> tiles = new();
    Int32 count = tileCols * tileRows;
    // Two negative factors give a positive count, so tileCols is checked on its own; it is the
    // divisor at the end.
    if (count <= 0 || tileCols <= 0 || payload.IsEmpty)
    {
      return tiles;
    }

    // Bei einer einzigen Kachel gibt es keinen Kopf der Kachelgruppe.
    Int32 first;
    Int32 last;
    Int32 position = 0;
    if (count is 1)
    {
      first = 0;
      last = 0;
    }
    else if ((payload[0] & 0x80) is 0)
    {
      // Flag clear: one flag bit padded to a byte, covering all tiles.
      first = 0;
      last = count - 1;
      position = 1;
    }
    else
    {
      Av1BitReader reader = new(payload);
      try
      {
        reader.Skip(1); // tile_start_and_end_present_flag
        first = (Int32)reader.Read(tileNumberBits);
        last = (Int32)reader.Read(tileNumberBits);
      }
      catch (InvalidDataException)
      {
        return tiles;
      }

      // Rounds up to whole bytes; e.g. 1 + 4 + 4 = 9 bits give position 2.
      position = (Int32)((reader.BitPosition + 7) / 8);
    }

    if (first < 0 || last >= count || first > last || position > payload.Length)
    {
      return tiles;
    }

    // Die letzte Kachel nimmt den Rest der Nutzlast.
    Int32 dataLength = payload.Length - position;

    // dataLength always equals payload.Length - position, so at the last tile it is exactly what
    // remains.
    for (Int32 index = first; index <= last; index++)
    {
      Int32 size;
      if (index == last)
      {
        size = dataLength;
      }
      else
      {
        if (tileSizeBytes <= 0 || tileSizeBytes > 4 || position + tileSizeBytes > payload.Length)
        {
          return tiles;
        }

        Int64 value = 0;
        for (Int32 byteIndex = 0; byteIndex < tileSizeBytes; byteIndex++)
        {
          // Little-endian; e.g. bytes 0x0F, 0x01 with two size bytes read 0x010F, giving a tile of
          // 272 bytes.
          value |= (Int64)payload[position + byteIndex] << (byteIndex * 8);
        }

        // A 4-byte value 0xFFFFFFFF plus one exceeds Int32; clamping makes it fail the bounds
        // check below instead of wrapping.
        position += tileSizeBytes;

        // Die Kachelgröße ist um eins verringert gespeichert.
        size = (Int32)Math.Min(value + 1, Int32.MaxValue);
        dataLength -= size + tileSizeBytes;
      }

      // A last tile with no bytes left, or a size beyond the payload, ends the list with the tiles
      // found so far.
      if (size <= 0 || position + (Int64)size > payload.Length)
      {
        return tiles;
      }

      // E.g. index 5 in 4 columns is row 1, column 1.
      tiles.Add(new Av1TileData(index, index / tileCols, index % tileCols, position, size));
      position += size;
    }

    return tiles;
  }
}
