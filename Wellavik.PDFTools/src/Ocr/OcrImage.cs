namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// Ein Graubild fuer die Erkennung: je Pixel die Tintendichte 0–255 (0 = Papier, 255 = volle
/// Tinte), zeilenweise von oben links.
/// </summary>
public sealed class OcrImage
{
    public OcrImage(int width, int height, byte[] ink)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        ArgumentNullException.ThrowIfNull(ink);
        if (ink.Length != (long)width * height)
            throw new ArgumentException("Die Tintenwerte passen nicht zu Breite mal Hoehe.", nameof(ink));
        Width = width;
        Height = height;
        Ink = ink;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Die Tintendichte je Pixel, Zeile fuer Zeile.</summary>
    public byte[] Ink { get; }

    /// <summary>Die Tintendichte an (x, y); ausserhalb des Bildes 0.</summary>
    public byte At(int x, int y)
        => (uint)x < (uint)Width && (uint)y < (uint)Height ? Ink[(y * Width) + x] : (byte)0;

    /// <summary>Der Ausschnitt <paramref name="box"/>, auf das Bild beschnitten.</summary>
    public OcrImage Crop(OcrBox box)
    {
        int x0 = Math.Clamp(box.X, 0, Width), y0 = Math.Clamp(box.Y, 0, Height);
        int x1 = Math.Clamp(box.Right, x0, Width), y1 = Math.Clamp(box.Bottom, y0, Height);
        int w = x1 - x0, h = y1 - y0;
        var teil = new byte[w * h];
        for (int y = 0; y < h; y++)
            Array.Copy(Ink, ((y0 + y) * Width) + x0, teil, y * w, w);
        return new OcrImage(w, h, teil);
    }

    /// <summary>Das Bild als Glyphenraster fuer die Klassifikatoren: Tintendichte als Deckung.</summary>
    public static implicit operator AlnoTo.Fonts.GlyphBitmap(OcrImage image) => new(image.Width, image.Height, image.Ink, 0, 0);
}

/// <summary>Ein achsenparalleles Rechteck in Pixeln; <see cref="Right"/> und <see cref="Bottom"/> liegen ausserhalb.</summary>
public sealed record OcrBox(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;
}
