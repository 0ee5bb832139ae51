namespace AlnoTo.Imaging;

/// <summary>
/// Wie das BMP geschrieben wird: die Bittiefe der Zieldatei und die Lauflaengen-Kompression.
/// </summary>
/// <param name="BitsPerPixel">Die Zieltiefe der Palettenbilder 1, 4 oder 8; 0 schreibt die Datei in 24 oder 32 Bit, je nach Vorhandensein von Alpha.</param>
/// <param name="Rle">Die Lauflaengen-Kompression der Palettenbilder 4 und 8 — RLE4 oder RLE8, je nach Bittiefe.</param>
public sealed record BmpEncodeOptions(int BitsPerPixel = 0, bool Rle = false);

/// <summary>
/// Ein BMP schreiben — der Bausteinkasten-BMP-Encoder.
/// </summary>
/// <remarks>
/// <para>
/// Der Bildkopf ist der klassische (BITMAPINFOHEADER) mit Bittiefe 24 ohne Alpha und 32 mit Alpha; Alpha wird im vierten Byte
/// mitgefuehrt. Auf Wunsch entstehen Palettenbilder mit 1, 4 oder 8 Bit, bei 4 und 8 Bit auch lauflaengenkomprimiert.
/// </para>
/// <para>
/// Die Zeilen liegen von unten nach oben (BottomUp, der klassische Vertrag), auf vier Byte ausgerichtet.
/// </para>
/// </remarks>
public static class BmpEncoder
{
  private const int FileHeaderSize = 14;
  private const int InfoHeaderSize = 40;

  /// <summary>
  /// Schreibt ein Bild als 24- oder 32-Bit-BMP.
  /// </summary>
  public static byte[] Encode(RgbaImage image) => Encode(image, null);

  /// <summary>
  /// Schreibt ein Bild nach <paramref name="options"/> — die klassische Form bleibt 24 oder 32 Bit; 1, 4 und 8 Bit schreibt die
  /// Palettenform, mit oder ohne Lauflaengen-Kompression.
  /// </summary>
  public static byte[] Encode(RgbaImage image, BmpEncodeOptions? options)
  {
    ArgumentNullException.ThrowIfNull(image);
    var opt = options ?? new BmpEncodeOptions();
    // 0 lets the encoder choose 24 or 32 bits; the other depths are written only as palette
    // images.
    if (opt.BitsPerPixel is not (0 or 1 or 4 or 8))
    {
      throw new ArgumentException($"Bittiefe {opt.BitsPerPixel} wird nicht geschrieben; moeglich sind 0 (selbst waehlen), 1, 4 und 8.", nameof(options));
    }

    if (opt.Rle && opt.BitsPerPixel is not (4 or 8))
    {
      throw new ArgumentException("Lauflaengen-Kompression gibt es nur fuer Palettenbilder mit 4 oder 8 Bit.", nameof(options));
    }

    if (opt.BitsPerPixel != 0)
    {
      return WritePalettedBmp(image, opt.BitsPerPixel, opt.Rle);
    }

    // 32 bits only when some pixel has alpha other than 255; a fully opaque image is written at 24
    // bits.
    bool alpha = HasTransparency(image);
    int bits = alpha ? 32 : 24;
    int bytesPerPixel = bits / 8;
    // 5 pixels of 3 bytes are 15 bytes, padded to 16.
    int stride = ((image.Width * bytesPerPixel) + 3) / 4 * 4; // die Zeile auf vier Byte ausrichten
    int pixelBytes = stride * image.Height;

    // The fresh array is zero, which leaves padding bytes, reserved fields, resolution and palette
    // count at 0.
    byte[] output = new byte[FileHeaderSize + InfoHeaderSize + pixelBytes];
    output[0] = 0x42; // 'B'
    output[1] = 0x4D; // 'M'
    // Offset 2 holds the file size, offset 10 the start of the pixel data.
    WriteI32(output, 2, output.Length);
    WriteI32(output, 10, FileHeaderSize + InfoHeaderSize);

    WriteI32(output, 14, InfoHeaderSize);
    WriteI32(output, 18, image.Width);
    WriteI32(output, 22, image.Height); // positiv: von unten nach oben geschriebene Zeilen, der klassische Vertrag
    WriteI16(output, 26, 1);
    WriteI16(output, 28, bits);
    WriteI32(output, 30, 0); // BI_RGB
    WriteI32(output, 34, pixelBytes);

    int at = 54;
    // Rows go out from the last image row up.
    for (int y = image.Height - 1; y >= 0; y--)
    {
      int row = at;
      for (int x = 0; x < image.Width; x++)
      {
        int o = ((y * image.Width) + x) * 4;
        // B, G, R, plus A in the fourth byte at 32 bits; the decoder's default 32-bit masks read
        // that byte back as alpha.
        output[row + 0] = image.Pixels[o + 2];
        output[row + 1] = image.Pixels[o + 1];
        output[row + 2] = image.Pixels[o + 0];
        if (alpha)
        {
          output[row + 3] = image.Pixels[o + 3];
        }

        row += bytesPerPixel;
      }

      at += stride;
    }

    return output;
  }

  // Ein Palettenbild schreiben — 1, 4 oder 8 Bit je Bildpunkt, dazu eine Palette hinter dem Bildkopf. 4- und 8-Bit-Bilder duerfen
  // lauflaengenkomprimiert abgelegt werden; Alpha geht dabei verloren. Mehr als 2^bits Farben werden abgelehnt statt still zu runden.
  private static byte[] WritePalettedBmp(RgbaImage image, int bits, bool rle)
  {
    // Throws when the image has more than 2^bits distinct colours.
    var (indizes, palette) = Indiziere(image, 1 << bits);
    int stride = ((image.Width * bits) + 31) / 32 * 4;
    var raw = new byte[stride * image.Height];
    for (int y = 0; y < image.Height; y++)
    {
      int row = (image.Height - 1 - y) * stride; // von unten her, wie der klassische Vertrag
      for (int x = 0; x < image.Width; x++)
      {
        byte color = indizes[(y * image.Width) + x];
        if (bits == 8)
        {
          raw[row + x] = color;
        }
        else
        {
          int perByte = 8 / bits;
          // Leftmost pixel in the highest bits: at 1 bit x = 0 shifts by 7 and x = 7 by 0; at 4
          // bits even x takes the high nibble. OR works because the buffer starts zeroed.
          int shift = 8 - bits - (bits * (x % perByte));
          raw[row + (x / perByte)] |= (byte)((color & ((1 << bits) - 1)) << shift);
        }
      }
    }

    byte[] pixelData = rle ? PackeRle(indizes, image.Width, image.Height, bits) : raw;

    int paletteBytes = (1 << bits) * 4;
    int dataOffset = FileHeaderSize + InfoHeaderSize + paletteBytes;
    byte[] output = new byte[dataOffset + pixelData.Length];
    output[0] = 0x42;
    output[1] = 0x4D;
    WriteI32(output, 2, output.Length);
    WriteI32(output, 10, dataOffset);

    WriteI32(output, 14, InfoHeaderSize);
    WriteI32(output, 18, image.Width);
    WriteI32(output, 22, image.Height);
    WriteI16(output, 26, 1);
    WriteI16(output, 28, bits);
    // Compression 1 is RLE8, 2 is RLE4.
    WriteI32(output, 30, rle ? (bits == 8 ? 1 : 2) : 0); // BI_RLE8 oder BI_RLE4
    WriteI32(output, 34, pixelData.Length);
    WriteI32(output, 46, 1 << bits); // volle Palette, nicht nur die belegten Eintraege
    // Entries past the colours used stay zero, and the fourth byte of every entry stays zero, so
    // no alpha is stored.
    for (int i = 0; i < palette.Count; i++)
    {
      int at = FileHeaderSize + InfoHeaderSize + (i * 4);
      output[at] = palette[i].B;
      output[at + 1] = palette[i].G;
      output[at + 2] = palette[i].R;
    }

    pixelData.CopyTo(output, dataOffset);
    return output;
  }

  // Das Bild auf die im Kopf angekuendigten Farben runterziehen: vorhandene Farben fassen, neue eintragen, bis die Palette voll
  // ist — dann ist mit einem Fehler Schluss.
  private static (byte[] Indizes, List<(byte R, byte G, byte B)> Palette) Indiziere(RgbaImage image, int maxFarben)
  {
    ReadOnlySpan<byte> px = image.Pixels;
    int anzahl = image.Width * image.Height;
    var indizes = new byte[anzahl];
    var palette = new List<(byte R, byte G, byte B)>();
    var lookup = new Dictionary<int, byte>();
    for (int i = 0; i < anzahl; i++)
    {
      // The key packs R, G and B into 24 bits and leaves alpha out, so colours that differ only in
      // alpha share one entry.
      int farbe = (px[(i * 4) + 0] << 16) | (px[(i * 4) + 1] << 8) | px[(i * 4) + 2];
      if (!lookup.TryGetValue(farbe, out byte index))
      {
        // Entries are numbered in order of first appearance; maxFarben is at most 256, so every
        // index fits in a byte.
        if (palette.Count >= maxFarben)
        {
          throw new ArgumentException(
            $"Das Bild traegt mehr als {maxFarben} Farben und passt damit nicht in ein " +
            "Palettenbild dieser Bittiefe. Rechne es vorher herunter — hier wird nicht still quantisiert.",
            nameof(image));
        }

        index = (byte)palette.Count;
        palette.Add((px[(i * 4) + 0], px[(i * 4) + 1], px[(i * 4) + 2]));
        lookup[farbe] = index;
      }

      indizes[i] = index;
    }

    return (indizes, palette);
  }

  // BI_RLE8/BI_RLE4 schreiben: wiederholende Folgen als Zaehler je Farbe, sonst absolute Folgen; jede Zeile endet mit dem
  // Zeilenende, das ganze Bild mit dem Bildende. Gezaehlt wird immer in Bildpunkten; beim 4-Bit-Pfad werden die Indizes erst
  // beim Schreiben zu Halbbytes verpackt.
  private static byte[] PackeRle(byte[] indizes, int width, int height, int bits)
  {
    var data = new List<byte>();
    for (int y = height - 1; y >= 0; y--)
    {
      int zeile = y * width;
      int x = 0;
      while (x < width)
      {
        int run = 1;
        // A run is capped at 255 pixels because its count is one byte.
        while (x + run < width && run < 255 && indizes[zeile + x + run] == indizes[zeile + x])
        {
          run++;
        }

        // Runs of three or more become encoded runs, and so does whatever reaches the row end,
        // even one or two pixels.
        if (run >= 3 || x + run >= width)
        {
          // At 4 bits the index goes into both nibbles, since the decoder alternates them: index 5
          // becomes 0x55.
          byte wert = bits == 8 ? indizes[zeile + x] : (byte)((indizes[zeile + x] << 4) | indizes[zeile + x]);
          data.Add((byte)run);
          data.Add(wert);
          x += run;
          continue;
        }

        int start = x;
        // Collect pixels until three equal ones begin, the row ends, or 255 are gathered.
        while (x < width && x - start < 255)
        {
          if (x + 2 < width && indizes[zeile + x] == indizes[zeile + x + 1] && indizes[zeile + x] == indizes[zeile + x + 2])
          {
            break;
          }

          x++;
        }

        int anzahl = x - start;
        // At 4 bits an absolute run is cut to an even pixel count and the last pixel returns to
        // the next pass: 5 collected pixels become 4.
        if (bits == 4 && (anzahl & 1) != 0 && anzahl >= 2)
        {
          anzahl--;
          x--;
        }

        // A count of 0, 1 or 2 after the zero byte would read as an escape, so groups shorter than
        // three are written as runs of length 1.
        if (anzahl < 3)
        {
          for (int i = 0; i < anzahl; i++)
          {
            byte wert = bits == 8 ? indizes[zeile + start + i] : (byte)((indizes[zeile + start + i] << 4) | indizes[zeile + start + i]);
            data.Add(1);
            data.Add(wert);
          }

          continue;
        }

        data.Add(0);
        data.Add((byte)anzahl);
        int dataStart = data.Count;
        if (bits == 8)
        {
          for (int i = 0; i < anzahl; i++)
          {
            data.Add(indizes[zeile + start + i]);
          }
        }
        else
        {
          for (int i = 0; i < anzahl; i += 2)
          {
            int first = indizes[zeile + start + i] << 4;
            int second = i + 1 < anzahl ? indizes[zeile + start + i + 1] : 0;
            data.Add((byte)(first | second));
          }
        }

        // Pads the absolute run to an even byte count, which the decoder skips.
        while ((data.Count - dataStart) % 2 != 0)
        {
          data.Add(0);
        }
      }

      // 0 0 ends every row, the last one included.
      data.Add(0);
      data.Add(0);
    }

    // 0 1 ends the bitmap.
    data.Add(0);
    data.Add(1);
    return data.ToArray();
  }

  private static bool HasTransparency(RgbaImage image)
  {
    // True as soon as one alpha byte is not 255; an empty image counts as opaque.
    for (int i = 3; i < image.Pixels.Length; i += 4)
    {
      if (image.Pixels[i] != 255)
      {
        return true;
      }
    }

    return false;
  }

  private static void WriteI32(byte[] target, int at, int value)
  {
    target[at + 0] = (byte)value;
    target[at + 1] = (byte)(value >> 8);
    target[at + 2] = (byte)(value >> 16);
    target[at + 3] = (byte)(value >> 24);
  }

  private static void WriteI16(byte[] target, int at, int value)
  {
    target[at + 0] = (byte)value;
    target[at + 1] = (byte)(value >> 8);
  }
}
