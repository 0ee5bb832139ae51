namespace AlnoTo.Imaging;

/// <summary>Angaben zum Schreiben einer Symboldatei.</summary>
/// <param name="Cursor">Schreibt eine Cursordatei mit den aktiven Punkten der Bilder.</param>
/// <param name="UsePng">
/// Bildform der einzelnen Einträge: PNG oder herkömmliches Windows-Bitmap.
/// <see langword="null"/> wählt <see langword="true"/> für Symbol- und <see langword="false"/> für
/// Cursordateien.
/// </param>
public sealed record IcoEncodeOptions(bool Cursor = false,
    bool? UsePng = null);

/// <summary>
/// Schreibt Symbol- und Cursordateien. Jede Größe braucht ein eigenes
/// <see cref="IconImage"/>; hineinskalieren muss der Aufrufer.
/// </summary>
public static class IcoEncoder
{
    /// <summary>Schreibt die Dateibytes.</summary>
    /// <param name="images">Die Bilder; es muss mindestens eines dabei sein.</param>
    /// <param name="options">Bildform und Dateiart; ohne Angabe gelten die Vorgaben.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="images"/> oder ein Bild ist nicht angegeben.
    /// </exception>
    /// <exception cref="ArgumentException">Keine Bilder oder ungültige Bildkanten.</exception>
    public static byte[] Encode(IReadOnlyList<IconImage> images, IcoEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(images);
        if (images.Count == 0)
        {
            throw new ArgumentException(
                "Eine Symboldatei braucht mindestens ein Bild.", nameof(images));
        }

        // The count is stored as a 16-bit word.
        if (images.Count > 65535)
        {
            throw new ArgumentException(
                "Eine Symboldatei fasst hoechstens 65535 Bilder.", nameof(images));
        }

        options ??= new IcoEncodeOptions();
        foreach (var bild in images)
        {
            ArgumentNullException.ThrowIfNull(bild);
            if (bild.Image.Width is < 1 or > 256 || bild.Image.Height is < 1 or > 256)
            {
                throw new ArgumentException(
                    $"Eine Symbolkante muss zwischen 1 und 256 liegen, hier {bild.Image.Width}x{bild.Image.Height}.",
                    nameof(images));
            }
        }

        // Without a choice, icons are written as PNG and cursors as bitmaps.
        var alsPng = options.UsePng ?? !options.Cursor;

        // Die Bildformen vorher schreiben, die Verzeichniseinträge brauchen die Längen.
        var bilder = images.Select(bild => alsPng ? AlsPng(bild.Image) : AlsDib(bild.Image))
            .ToArray();

        var ziel = new List<byte>();
        Wort(ziel, 0);
        // Type 1 marks an icon file, type 2 a cursor file.
        Wort(ziel, (ushort)(options.Cursor ? 2 : 1));
        Wort(ziel, (ushort)images.Count);

        // The first image starts after the 6-byte header and one 16-byte entry per image; with two
        // images that is 6 + 2 * 16 = 38.
        int offset = 6 + images.Count * 16;
        for (int i = 0; i < images.Count; i++)
        {
            var bild = images[i].Image;
            // The directory byte holds 0 to 255, so an edge of 256 is written as 0.
            ziel.Add((byte)(bild.Width == 256 ? 0 : bild.Width));
            ziel.Add((byte)(bild.Height == 256 ? 0 : bild.Height));
            ziel.Add(0);    // keine eigene Palette
            ziel.Add(0);
            if (options.Cursor)
            {
                // The hotspot is clamped to the 16-bit range of the field.
                Wort(ziel, (ushort)Math.Clamp(images[i].HotspotX, 0, 65535));
                Wort(ziel, (ushort)Math.Clamp(images[i].HotspotY, 0, 65535));
            }
            else
            {
                Wort(ziel, 1);      // Farbbenen
                Wort(ziel, 32);     // Bits je Bildpunkt
            }
            Lang(ziel, (uint)bilder[i].Length);
            Lang(ziel, (uint)offset);
            offset += bilder[i].Length;
        }

        foreach (var bild in bilder)
        {
            ziel.AddRange(bild);
        }

        return [.. ziel];
    }

    /// <summary>Das Einzelbild als PNG mit eigener Deckkraft.</summary>
    private static byte[] AlsPng(RgbaImage bild)
    {
        var rgba = bild.ToRgbaBytes();
        var bildpunkte = bild.Width * bild.Height;
        var farben = new byte[bildpunkte * 3];
        var deckung = new byte[bildpunkte];
        bool teils = false;
        for (int i = 0; i < bildpunkte; i++)
        {
            farben[i * 3] = rgba[i * 4];
            farben[i * 3 + 1] = rgba[i * 4 + 1];
            farben[i * 3 + 2] = rgba[i * 4 + 2];
            deckung[i] = rgba[i * 4 + 3];
            // The opacity channel is written only when at least one pixel is not fully opaque.
            teils |= deckung[i] != 255;
        }

        return PngEncoder.WriteTrueColor(bild.Width, bild.Height, farben, 3,
            teils ? deckung : null, null, false);
    }

    /// <summary>Das Einzelbild als herkömmliches Windows-Symbol, aufwärts geordnet.</summary>
    private static byte[] AlsDib(RgbaImage bild)
    {
        int breite = bild.Width;
        int hoehe = bild.Height;
        var rgba = bild.ToRgbaBytes();

        int reihenBytes = breite * 4;               // unten-oben, BGRA
        // Each mask row is padded to whole 32-bit words: a width of 20 gives 4 bytes, a width of
        // 33 gives 8.
        int maskenreihenBytes = ((breite + 31) / 32) * 4;
        // The new array starts at zero, so every mask bit means opaque until the loop sets it.
        var ziel = new byte[40 + reihenBytes * hoehe + maskenreihenBytes * hoehe];
        Lang(ziel, 0, 40);          // Bildkopf
        Lang(ziel, 4, (uint)breite);
        // The height counts the color part and the mask together, so a 32-pixel image is written
        // as 64.
        Lang(ziel, 8, (uint)(hoehe * 2));   // Farb- und Maskenteil
        ziel[12] = 1;               // Farbbenen
        ziel[14] = 32;              // Bits je Bildpunkt
        Lang(ziel, 16, 0);          // unkomprimiert
        // This size covers the color part only and leaves the mask out.
        Lang(ziel, 20, (uint)(reihenBytes * hoehe));

        for (int y = 0; y < hoehe; y++)
        {
            // Die Reihen laufen von unten nach oben.
            var quelle = (hoehe - 1 - y) * breite * 4;
            var farbenOffset = 40 + y * reihenBytes;
            var maskenOffset = 40 + reihenBytes * hoehe + y * maskenreihenBytes;
            for (int x = 0; x < breite; x++)
            {
                int q = quelle + x * 4;
                // The bitmap stores each pixel as blue, green, red, alpha.
                ziel[farbenOffset + x * 4] = rgba[q + 2];
                ziel[farbenOffset + x * 4 + 1] = rgba[q + 1];
                ziel[farbenOffset + x * 4 + 2] = rgba[q];
                ziel[farbenOffset + x * 4 + 3] = rgba[q + 3];

                // Die Maske hält durchsichtig, was die Ebene nicht deckt.
                if (rgba[q + 3] < 128)
                {
                    // The leftmost pixel sits in the highest bit; x = 9 sets 0x40 in byte 1 of the
                    // row.
                    ziel[maskenOffset + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
        }

        return ziel;
    }

    private static void Wort(List<byte> ziel, ushort value)
    {
        ziel.Add((byte)value);
        ziel.Add((byte)(value >> 8));
    }

    private static void Lang(List<byte> ziel, uint value)
    {
        for (int i = 0; i < 4; i++)
        {
            ziel.Add((byte)(value >> (i * 8)));
        }
    }

    private static void Lang(byte[] ziel, int at, uint value)
    {
        for (int i = 0; i < 4; i++)
        {
            ziel[at + i] = (byte)(value >> (i * 8));
        }
    }
}
