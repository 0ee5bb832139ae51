namespace AlnoTo.Imaging;

/// <summary>
/// Ein BMP entpacken — der Bausteinkasten-BMP-Decoder.
/// </summary>
/// <remarks>
/// <para>
/// Abgedeckt ist die Gebrauchsmenge: der klassische Kopf (BITMAPINFOHEADER und Nachfolger), der 12-Byte-Kern-Kopf,
/// die Bittiefen 1, 4, 8, 16, 24 und 32, unkomprimiert (BI_RGB), Bitmasken (BI_BITFIELDS), Lauflaengen-Kompression
/// (RLE4 und RLE8) sowie Paletten mit drei oder vier Byte je Eintrag. Die Zeilenausrichtung auf vier Byte ist Pflicht und
/// wird beim Lesen beachtet. Ausgegeben wird immer vier Byte je Bildpunkt: Rot, Gruen, Blau, Alpha.
/// </para>
/// <para>
/// Bewusst nicht gelesen werden eingebettetes JPEG, eingebettetes PNG und die Windows-v4/v5-Farbraumdaten.
/// </para>
/// </remarks>
public static class BmpDecoder
{
  private const int FileHeaderSize = 14;

  /// <summary>
  /// Entpackt ein BMP zu einem Bild.
  /// </summary>
  public static RgbaImage Decode(ReadOnlyMemory<byte> data)
  {
    ReadOnlySpan<byte> s = data.Span;
    if (s.Length < 26 || s[0] != (byte)'B' || s[1] != (byte)'M') // 14 Dateikopf + kuerzester Bildkopf (Kern, 12 Bytes)
    {
      throw new System.IO.InvalidDataException("Kein BMP: die Datei beginnt nicht mit 'BM' oder ist zu kurz.");
    }

    // Der Bildkopf traegt seine eigene Laenge; mehr als 1024 Bytes gelten als unbrauchbar.
    uint headerSize = ReadU32(s, FileHeaderSize);
    // The header must lie wholly inside the file; the cap of 1024 keeps the later int casts of
    // headerSize small.
    if (headerSize < 12 || headerSize > 1024 || FileHeaderSize + headerSize > (uint)s.Length)
    {
      throw new System.IO.InvalidDataException($"BMP: unbrauchbare Kopfgroesse {headerSize}.");
    }

    // Only the 12-byte core header has 16-bit unsigned sizes and no negative height or compression
    // field, so core files are always bottom-up BI_RGB.
    bool core = headerSize == 12;
    int width, height;
    int bits;
    int compression;
    uint declaredPaletteEntries;
    bool topDown;
    if (core)
    {
      width = ReadU16(s, 18);
      int rawHeight = ReadU16(s, 20);
      bits = ReadU16(s, 24);
      topDown = false;
      compression = 0;
      declaredPaletteEntries = 0; // beim Core-Kopf ergibt sich die Farbzahl aus der Bittiefe
      height = rawHeight;
    }
    else
    {
      if (s.Length < 34)
      {
        throw new System.IO.InvalidDataException("BMP: Datei zu kurz fuer den Bildkopf.");
      }

      width = ReadI32(s, 18);
      int rawHeight = ReadI32(s, 22);
      bits = ReadU16(s, 28);
      compression = (int)ReadU32(s, 30);
      // The palette count sits at file offset 46, which only a header of at least 36 bytes
      // reaches; 0 means the full count for the bit depth.
      declaredPaletteEntries = headerSize >= 36 ? ReadU32(s, 46) : 0;
      // A negative height marks top-down row order; the size is its absolute value.
      topDown = rawHeight < 0;
      // Math.Abs(int.MinValue) would throw OverflowException, so this height becomes a format
      // error first.
      if (rawHeight == int.MinValue)
      {
        throw new System.IO.InvalidDataException("BMP: unbrauchbare Hoehe.");
      }

      height = Math.Abs(rawHeight);
    }

    if (width <= 0 || height <= 0)
    {
      throw new System.IO.InvalidDataException($"BMP: unbrauchbare Masse {width}x{height}.");
    }

    // The cap keeps width * height * 4 at most 256,000,000, so the int sizes of the pixel buffers
    // below cannot overflow.
    if ((long)width * height > 64_000_000L)
    {
      throw new System.IO.InvalidDataException($"BMP: {width}x{height} ueberschreitet den Pixel-Deckel.");
    }

    bool bitsOk = bits is 1 or 4 or 8 or 16 or 24 or 32;
    if (!bitsOk)
    {
      throw new System.NotSupportedException($"BMP mit {bits} Bit je Bildpunkt wird nicht unterstuetzt.");
    }

    if (compression is 4 or 5)
    {
      throw new System.NotSupportedException("BMP mit eingebettetem JPEG/PNG wird nicht unterstuetzt.");
    }

    // The uint cast also rejects values above int.MaxValue, which the int cast made negative; what
    // remains is 0 (BI_RGB), 1 (RLE8), 2 (RLE4) and 3 (BI_BITFIELDS).
    if ((uint)compression > 3)
    {
      throw new System.NotSupportedException($"BMP-Kompression {compression} wird nicht unterstuetzt.");
    }

    // Masks are read for every depth but only used at 16 and 32 bits.
    ChannelMasks masks = ReadMasks(s, headerSize, bits, compression);
    byte[] palette = ReadPalette(s, headerSize, bits, declaredPaletteEntries, core);
    // palette.Length / 4 is 2^bits for 1, 4 and 8 bits and 0 above, whatever count the header
    // declared.
    int dataOffset = ComputeDataOffset(s, headerSize, palette.Length / 4, core);
    // 3 pixels at 24 bits are 72 bits, so 12 bytes; 10 pixels at 1 bit give 4 bytes.
    int stride = ((width * bits) + 31) / 32 * 4; // die Zeile ist auf vier Byte ausgerichtet

    if (compression is 1 or 2)
    {
      // RLE8 (1) is only valid with 8 bits, RLE4 (2) only with 4.
      if (bits != (compression == 1 ? 8 : 4))
      {
        throw new System.IO.InvalidDataException($"BMP: Kompression {compression} passt nicht zu {bits} Bit je Bildpunkt.");
      }

      // The fallback offset from ComputeDataOffset is not bounded by the file length, hence this
      // check.
      if (dataOffset < 0 || dataOffset > s.Length)
      {
        throw new System.IO.InvalidDataException("BMP: die Pixeldaten liegen ausserhalb der Datei.");
      }

      // The commands are expanded into plain rows with the same stride, so DecodeRow serves both
      // paths.
      byte[] rows = UnpackRle(s.Slice(dataOffset), width, height, bits, stride);
      byte[] rleTarget = new byte[width * height * 4];
      for (int y = 0; y < height; y++)
      {
        // In bottom-up files the first stored row is the bottom row of the image.
        int row = topDown ? y : height - 1 - y;
        DecodeRow(rows.AsSpan(y * stride, stride), rleTarget, row * width * 4, width, bits, palette, masks);
      }

      return new RgbaImage(width, height, rleTarget);
    }

    // Fuer unkomprimierte Bilder muss der ganze Pixel-Bereich da sein — sonst lieber ablehnen als mit Nullen ausfuellen.
    if (dataOffset + ((long)stride * height) > s.Length)
    {
      throw new System.IO.InvalidDataException("BMP: die Pixeldaten sind kuerzer als der Bildkopf angibt.");
    }

    byte[] target = new byte[width * height * 4];
    for (int y = 0; y < height; y++)
    {
      int row = topDown ? y : height - 1 - y;
      DecodeRow(s.Slice(dataOffset + (y * stride), stride), target, row * width * 4, width, bits, palette, masks);
    }

    return new RgbaImage(width, height, target);
  }

  // Die RLE-Bilder aufloesen: die Zeile wird Pixel fuer Pixel aus den Befehlen aufgebaut; was ein Befehl nicht ausfuellt, bleibt
  // Farbindex Null.
  private static byte[] UnpackRle(ReadOnlySpan<byte> data, int width, int height, int bits, int stride)
  {
    // Starts zeroed, so pixels no command reaches decode as palette index 0.
    byte[] rows = new byte[stride * height];

    void Setze(int spalte, int zeile, int index)
    {
      // Writes outside the image are dropped, so runs past the row end or deltas past the last row
      // stay inside the buffer.
      if (spalte < 0 || spalte >= width || zeile < 0 || zeile >= height)
      {
        return;
      }

      // At 4 bits two pixels share a byte; the even column takes the high nibble and the other
      // nibble is kept.
      int at = (zeile * stride) + (bits == 8 ? spalte : spalte >> 1);
      if (bits == 8)
      {
        rows[at] = (byte)index;
      }
      else if ((spalte & 1) == 0)
      {
        rows[at] = (byte)((rows[at] & 0x0F) | ((index & 0x0F) << 4));
      }
      else
      {
        rows[at] = (byte)((rows[at] & 0xF0) | (index & 0x0F));
      }
    }

    int p = 0;
    int column = 0;
    int row = 0;
    // Each command is two bytes; decoding ends at a lone trailing byte, at end of bitmap, or once
    // the row counter passes the last row.
    while (p + 1 < data.Length && row < height)
    {
      byte count = data[p];
      byte value = data[p + 1];
      p += 2;
      if (count > 0)
      {
        for (int i = 0; i < count; i++)
        {
          // An RLE4 run alternates the two nibbles of the value: count 5, value 0x12 gives indices
          // 1, 2, 1, 2, 1.
          int index = bits == 8 ? value : (i & 1) == 0 ? value >> 4 : value & 0x0F;
          Setze(column++, row, index);
        }

        continue;
      }

      // A zero count is an escape: 0 ends the line, 1 ends the bitmap, 2 is a delta, and 3 or more
      // starts an absolute run of that many pixels.
      if (value == 0)
      {
        column = 0;
        row++;
      }
      else if (value == 1)
      {
        break;
      }
      else if (value == 2)
      {
        if (p + 1 >= data.Length)
        {
          break;
        }

        // The delta moves right and forward in stored row order, which is upward in a bottom-up
        // image.
        column += data[p++];
        row += data[p++];
      }
      else
      {
        // 5 pixels at 4 bits take 3 bytes, plus one pad byte to reach an even count.
        int bytes = bits == 8 ? value : (value + 1) / 2;
        // A truncated absolute run ends decoding; pixels already written remain.
        if (p + bytes > data.Length)
        {
          break;
        }

        for (int i = 0; i < value; i++)
        {
          int index = bits == 8 ? data[p + i] : (i & 1) == 0 ? data[p + (i >> 1)] >> 4 : data[p + (i >> 1)] & 0x0F;
          Setze(column++, row, index);
        }

        p += bytes + (bytes & 1); // die absolute Folge ist zur Laenge eines Wortes aufgefuellt
      }
    }

    return rows;
  }

  // Eine Zeile in 32-Bit-Bildpunkte verwandeln: aus 1, 4 und 8 Bit wird ein Farbindex, aus 16 und 32 Bit ein Wert, der ueber die
  // Kanalmasken zerlegt wird, aus 24 Bit direkt der Kanal.
  private static void DecodeRow(ReadOnlySpan<byte> line, byte[] target, int at, int width, int bits, byte[] palette, ChannelMasks masks)
  {
    for (int x = 0; x < width; x++)
    {
      int o = at + (x * 4);
      switch (bits)
      {
        case 1:
        case 4:
        case 8:
          int index;
          switch (bits)
          {
            case 1:
              // At 1 bit the most significant bit is the leftmost pixel; at 4 bits the high nibble
              // is.
              index = (line[x >> 3] >> (7 - (x & 7))) & 0x01;
              break;
            case 4:
              index = (line[x >> 1] >> ((x & 1) == 0 ? 4 : 0)) & 0x0F;
              break;
            default:
              index = line[x]; // schon im Bereich 0..255
              break;
          }

          // Die Palette liegt auf 2^bits Farben gefuellt vor (ReadPalette) — ein Index ueber ihr Ende verdient den klaren Fehler
          // statt eines Lesens ueber den Puffer hinaus.
          int c = index * 4;
          if (c + 3 >= palette.Length)
          {
            throw new System.IO.InvalidDataException($"BMP: Farbindex {index} liegt ausserhalb der Palette.");
          }

          // The palette buffer is already in R, G, B order; its fourth byte is not used, so
          // indexed pixels are always opaque.
          target[o] = palette[c];
          target[o + 1] = palette[c + 1];
          target[o + 2] = palette[c + 2];
          target[o + 3] = 255;
          break;

        case 16:
          // 16- and 32-bit values are little-endian.
          uint value16 = (uint)(line[(x * 2) + 0] | (line[(x * 2) + 1] << 8));
          target[o] = masks.Extract(value16, masks.Red);
          target[o + 1] = masks.Extract(value16, masks.Green);
          target[o + 2] = masks.Extract(value16, masks.Blue);
          target[o + 3] = masks.Alpha == 0 ? (byte)255 : masks.Extract(value16, masks.Alpha);
          break;

        case 24:
          // 24-bit pixels are stored as B, G, R.
          target[o] = line[(x * 3) + 2];
          target[o + 1] = line[(x * 3) + 1];
          target[o + 2] = line[(x * 3) + 0];
          target[o + 3] = 255;
          break;

        default: // 32
          uint value32 = (uint)(line[(x * 4) + 0] | (line[(x * 4) + 1] << 8) | (line[(x * 4) + 2] << 16) | (line[(x * 4) + 3] << 24));
          target[o] = masks.Extract(value32, masks.Red);
          target[o + 1] = masks.Extract(value32, masks.Green);
          target[o + 2] = masks.Extract(value32, masks.Blue);

          // Ohne Alpha-Maske ist das Bild undurchsichtig.
          target[o + 3] = masks.Alpha == 0 ? (byte)255 : masks.Extract(value32, masks.Alpha);
          break;
      }
    }
  }

  // Die Kanalmasken aus dem Kopf holen: bei BI_BITFIELDS folgen sie dem 40-Byte-Kopf oder stehen in den groesseren Koepfen ab
  // Byte 40, ab 56 Bytes Kopf mit Alpha-Maske; sonst gelten die Standardmasken der Bittiefe.
  private static ChannelMasks ReadMasks(ReadOnlySpan<byte> span, uint headerSize, int bits, int compression)
  {
    // Compression 3 is BI_BITFIELDS. For headers of 40 to 51 bytes the masks follow the header;
    // from 52 bytes on they sit inside it at header offset 40, which is file offset 54.
    if (compression == 3 && FileHeaderSize + headerSize + 12 <= span.Length && headerSize >= 40)
    {
      int masksAt = FileHeaderSize + (int)(headerSize >= 52 ? 40 : headerSize);
      if (masksAt + 12 <= span.Length)
      {
        // Only a header of 56 bytes or more carries an alpha mask; otherwise alpha stays 0 and
        // decodes opaque.
        uint alpha = (headerSize >= 56 && masksAt + 16 <= span.Length) ? ReadU32(span, masksAt + 12) : 0;
        return new ChannelMasks(ReadU32(span, masksAt), ReadU32(span, masksAt + 4), ReadU32(span, masksAt + 8), alpha);
      }
    }

    // Also used when the BI_BITFIELDS masks would lie past the file end. 16 bits means 5-5-5 with
    // the top bit unused; at 32 bits the fourth byte counts as alpha, so a zero there decodes
    // transparent, matching the encoder, which writes alpha in that byte.
    return bits == 16
      ? new ChannelMasks(0x00007C00, 0x000003E0, 0x0000001F, 0)
      : new ChannelMasks(0x00FF0000, 0x0000FF00, 0x000000FF, bits == 32 ? 0xFF000000u : 0);
  }

  // Die Palette: MS-Windows speichert je Eintrag Blau, Gruen, Rot und ein unbenutztes Byte, der Core-Kopf ohne das letztere. Die
  // Anzahl nennt der Bildkopf; fehlt sie oder ist sie zu gross, gilt die volle Zahl der Bittiefe.
  private static byte[] ReadPalette(ReadOnlySpan<byte> span, uint headerSize, int bits, uint declared, bool core)
  {
    if (bits > 8)
    {
      return Array.Empty<byte>();
    }

    // The buffer always holds 2^bits entries, so every index of the depth has one; entries the
    // file does not supply stay zero and decode as black.
    int full = 1 << bits;
    int entries = (declared == 0 || declared > (uint)full) ? full : (int)declared;
    int stride = core ? 3 : 4;
    int start = FileHeaderSize + (int)headerSize;
    byte[] palette = new byte[full * 4];
    for (int i = 0; i < entries; i++)
    {
      int at = start + (i * stride);
      // A palette cut off by the file end stops here instead of failing.
      if (at + 2 >= span.Length)
      {
        break;
      }

      // Stored B, G, R becomes R, G, B.
      palette[i * 4] = span[at + 2];
      palette[(i * 4) + 1] = span[at + 1];
      palette[(i * 4) + 2] = span[at];
      palette[(i * 4) + 3] = 255;
    }

    return palette;
  }

  // Der Abstand der Pixeldaten aus dem Dateikopf, sofern er hinter dem Bildkopf in der Datei liegt; sonst ergibt sich der Anfang
  // der Pixeldaten aus der Palette.
  private static int ComputeDataOffset(ReadOnlySpan<byte> span, uint headerSize, int paletteEntries, bool core)
  {
    // bfOffBits at file offset 10. Values above int.MaxValue turn negative here and fail the next
    // check, since int and uint compare as long.
    int declared = (int)ReadU32(span, 10);
    if (declared >= FileHeaderSize + headerSize && declared < span.Length)
    {
      return declared;
    }

    // Without a usable offset the data is taken to follow the palette directly: 3 bytes per entry
    // in core files, 4 otherwise.
    return (int)(FileHeaderSize + headerSize) + (paletteEntries * (core ? 3 : 4));
  }

  private static uint ReadU32(ReadOnlySpan<byte> span, int at) => (uint)(span[at] | (span[at + 1] << 8) | (span[at + 2] << 16) | (span[at + 3] << 24));

  /// <summary>
  /// Reinterprets the bits: 0xFFFFFF38 reads as -200.
  /// </summary>
  private static int ReadI32(ReadOnlySpan<byte> span, int at) => unchecked((int)ReadU32(span, at));

  private static int ReadU16(ReadOnlySpan<byte> span, int at) => span[at] | (span[at + 1] << 8);

  // Eine Kanalmaske: zu jedem Kanal die Bits, die er in der 16- oder 32-Bit-Zahl belegt. Schmale Kanaele werden mit Rundung auf
  // acht Bit skaliert, breitere auf ihre oberen acht Bit gekuerzt.
  private readonly record struct ChannelMasks(uint Red, uint Green, uint Blue, uint Alpha)
  {
    public uint Red { get; init; } = Red;

    public uint Green { get; init; } = Green;

    public uint Blue { get; init; } = Blue;

    public uint Alpha { get; init; } = Alpha;

    /// <summary>
    /// Scales the masked field to 0..255; a zero mask gives 0. A 5-bit field (mask 0x7C00) maps 31
    /// to 255 and 16 to (16 * 255 + 15) / 31 = 132; a 10-bit field keeps its top eight bits, so
    /// 1023 becomes 255.
    /// </summary>
    public byte Extract(uint value, uint mask)
    {
      if (mask == 0)
      {
        return 0;
      }

      int shift = System.Numerics.BitOperations.TrailingZeroCount(mask);
      int width = System.Numerics.BitOperations.PopCount(mask);
      uint raw = (value & mask) >> shift;
      if (width >= 8)
      {
        return (byte)(raw >> (width - 8));
      }

      uint max = (1u << width) - 1;
      return max == 0 ? (byte)0 : (byte)(((raw * 255u) + (max / 2)) / max);
    }
  }
}
