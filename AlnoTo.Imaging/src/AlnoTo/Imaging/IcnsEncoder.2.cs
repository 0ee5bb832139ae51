namespace AlnoTo.Imaging;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Kodierung von ICNS-Symboldateien (macOS). Die Datei besteht aus Bloecken je vier Byte
/// Typ und vier Byte Laenge.
/// </summary>
/// <remarks>
/// Bilder von 128 bis 1024 Pixel kommen als PNG (Echtfarben, Alpha nur wenn noetig) in die
/// Bloecke <c>ic07</c> bis <c>ic10</c>. Die Groessen 16, 32 und 48 Pixel werden als
/// RLE-komprimierter RGB-Block mit 8-Bit-Maske geschrieben, 16 und 32 Pixel auf Wunsch als
/// ARGB-Block (<c>ic04</c>, <c>ic05</c>). Nicht quadratische Bilder und andere Groessen
/// werden abgewiesen.
/// </remarks>
public static class IcnsEncoder
{
    /// <summary>
    /// Kodiert die Bilder in eine ICNS-Datei, je Bild ein Block (bei den Alt-Typen zwei).
    /// </summary>
    /// <param name="options">
    /// <see langword="null"/> entspricht der Standardbelegung von <see cref="IcnsEncodeOptions"/>.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="images"/> ist <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Kein Bild oder ein nicht quadratisches Bild.</exception>
    /// <exception cref="NotSupportedException">Eine Bildbreite ohne ICNS-Typ.</exception>
    public static byte[] Encode(IReadOnlyList<RgbaImage> images, IcnsEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(images);
        if (images.Count == 0)
        {
            throw new ArgumentException("Eine Symboldatei braucht mindestens ein Bild.", nameof(images));
        }

        // Null options behave like the record default, so 16 and 32 pixels go to the RGB-plus-mask
        // types.
        IcnsEncodeOptions resolved = options ?? new IcnsEncodeOptions(false);

        // Je Bild ein Block oder ein Paar, die Bilder in der gegebenen Reihenfolge.
        var blocks = new List<(string Type, byte[] Data)>();
        // Blocks follow the image order, and two images of the same size produce two blocks of the
        // same type.
        foreach (RgbaImage image in images)
        {
            // A null entry throws here, after earlier images were encoded but before anything is
            // returned.
            ArgumentNullException.ThrowIfNull(image);
            if (image.Width != image.Height)
            {
                throw new ArgumentException(
                    $"ICNS: nur quadratische Bilder, hier {image.Width}x{image.Height}.", nameof(images));
            }

            int size = image.Width;
            // Checked first, so 128, 256, 512 and 1024 always become PNG blocks whatever the
            // options say.
            if (size >= 128 && PngTypes.TryGetValue(size, out string? pngType))
            {
                blocks.Add((pngType, EncodePng(image)));
            }
            else if (resolved.PreferArgbForSmallSizes && ArgbSmallTypes.TryGetValue(size, out string? argbType))
            {
                // Verlustfrei: keine PNG-Fassung dieser Groesse existiert.
                blocks.Add((argbType, EncodeArgb(image)));
            }
            else if (LegacyTypes.TryGetValue(size, out var legacyType))
            {
                // RGB und Alphamaske sind zwei Typen, beide gehoeren an den gegebenen Platz.
                blocks.Add((legacyType.Rgb, EncodeRgb(image, legacyType.Rgb == "it32")));
                // The mask block directly follows its RGB block; a 16-pixel image yields is32 and
                // then s8mk with 256 bytes. Size 48 always lands here, even with ARGB preferred.
                blocks.Add((legacyType.Mask, EncodeMask(image)));
            }
            else
            {
                throw new NotSupportedException(
                    $"ICNS: die Groesse {size}x{size} wird nicht unterstuetzt " +
                    $"(erlaubt: 16, 32, 48, 128, 256, 512, 1024).");
            }
        }

        var body = new List<byte>();
        foreach ((string type, byte[] data) in blocks)
        {
            body.AddRange(Encoding.ASCII.GetBytes(type));
            // The block length includes its own eight-byte header, so a 256-byte mask is written
            // as 264.
            WriteU32(body, (uint)(data.Length + 8));
            body.AddRange(data);
        }

        var file = new List<byte>(8 + body.Count);
        file.AddRange(Encoding.ASCII.GetBytes("icns"));
        // The total counts the "icns" tag and this field, so it equals the final array length.
        WriteU32(file, (uint)(8 + body.Count));
        file.AddRange(body);
        return file.ToArray();
    }

    /// <summary>
    /// Kodiert ein Bild als Echtfarben-PNG; die Alphaebene wird nur mitgegeben, wenn ein
    /// Pixel nicht voll deckend ist.
    /// </summary>
    private static byte[] EncodePng(RgbaImage image)
    {
        byte[] rgba = image.ToRgbaBytes();
        int pixels = image.Width * image.Height;

        var rgb = new byte[pixels * 3];
        var alpha = new byte[pixels];
        bool hasAlpha = false;
        for (int index = 0; index < pixels; index++)
        {
            rgb[index * 3] = rgba[index * 4];
            rgb[index * 3 + 1] = rgba[index * 4 + 1];
            rgb[index * 3 + 2] = rgba[index * 4 + 2];
            alpha[index] = rgba[index * 4 + 3];
            // One pixel below 255 is enough to write an alpha channel for the whole image.
            hasAlpha |= alpha[index] != 255;
        }

        return PngEncoder.WriteTrueColor(image.Width, image.Height, rgb, 3, hasAlpha ? alpha : null, null, false);
    }

    /// <summary>
    /// Kodiert einen Bildblock mit drei Farbebenen. Bei <c>it32</c> steht am Anfang ein auf
    /// Null gesetztes Wort, die uebrigen Typen beginnen direkt mit der ersten Ebene.
    /// </summary>
    private static byte[] EncodeRgb(RgbaImage image, bool withHeader)
    {
        int pixels = image.Width * image.Height;
        byte[] rgba = image.ToRgbaBytes();

        var red = new byte[pixels];
        var green = new byte[pixels];
        var blue = new byte[pixels];
        for (int index = 0; index < pixels; index++)
        {
            red[index] = rgba[index * 4];
            green[index] = rgba[index * 4 + 1];
            blue[index] = rgba[index * 4 + 2];
        }

        var payload = new List<byte>();
        if (withHeader)
        {
            // These four zero bytes are skipped by the decoder for it32 before the planes start.
            payload.AddRange(new byte[4]);
        }

        payload.AddRange(EncodeRlePlane(red));
        payload.AddRange(EncodeRlePlane(green));
        payload.AddRange(EncodeRlePlane(blue));
        return payload.ToArray();
    }

    /// <summary>
    /// Kodiert einen ARGB-Block (<c>ic04</c>/<c>ic05</c>): Kennung <c>ARGB</c>, dann vier
    /// RLE-komprimierte Ebenen in der Reihenfolge Alpha, Rot, Gruen, Blau.
    /// </summary>
    private static byte[] EncodeArgb(RgbaImage image)
    {
        int pixels = image.Width * image.Height;
        byte[] rgba = image.ToRgbaBytes();

        var alpha = new byte[pixels];
        var red = new byte[pixels];
        var green = new byte[pixels];
        var blue = new byte[pixels];
        for (int index = 0; index < pixels; index++)
        {
            alpha[index] = rgba[index * 4 + 3];
            red[index] = rgba[index * 4];
            green[index] = rgba[index * 4 + 1];
            blue[index] = rgba[index * 4 + 2];
        }

        var payload = new List<byte>();
        // The decoder rejects an ARGB block that does not start with this tag.
        payload.AddRange(Encoding.ASCII.GetBytes("ARGB"));
        payload.AddRange(EncodeRlePlane(alpha));
        payload.AddRange(EncodeRlePlane(red));
        payload.AddRange(EncodeRlePlane(green));
        payload.AddRange(EncodeRlePlane(blue));
        return payload.ToArray();
    }

    /// <summary>
    /// Kodiert den 8-Bit-Maskenblock (<c>s8mk</c>, <c>l8mk</c>, <c>h8mk</c>): die Alphaebene
    /// bildet direkt die Maske, ein Null-Byte macht das zugehoerige Pixel des RGB-Blocks transparent.
    /// </summary>
    private static byte[] EncodeMask(RgbaImage image)
    {
        int pixels = image.Width * image.Height;
        byte[] rgba = image.ToRgbaBytes();

        var alpha = new byte[pixels];
        for (int index = 0; index < pixels; index++)
        {
            alpha[index] = rgba[index * 4 + 3];
        }

        return alpha;
    }

    /// <summary>
    /// RLE-Kodierung einer Ebene. Gleiche Bytes ab drei Stueck als Wiederholung (Steuerbyte
    /// Laenge + 125, Laenge 3 bis 130), sonst woertliche Folgen (Steuerbyte Laenge - 1,
    /// Laenge 1 bis 128).
    /// </summary>
    private static byte[] EncodeRlePlane(byte[] plane)
    {
        var output = new List<byte>();
        int position = 0;

        while (position < plane.Length)
        {
            int run = RunLengthAt(plane, position);
            if (run >= 3)
            {
                // A run of 3 gives control 128, and the cap of 130 gives 255. Both land in the
                // decoder's repeat range.
                output.Add((byte)(125 + run));
                output.Add(plane[position]);
                position += run;
                continue;
            }

            // Woertliche Folge: bis zum naechsten echten Wiederholungslauf sammeln, hoechstens 128
            int start = position;
            int length = 0;
            // Stops in front of any run of three or more so that run can be written as a repeat.
            // The loop is entered only when the current run is below 3, so length is at least 1
            // and the control byte is never negative.
            while (position < plane.Length && length < 128 && RunLengthAt(plane, position) < 3)
            {
                length++;
                position++;
            }

            // Length 1 gives control 0, and length 128 gives 127.
            output.Add((byte)(length - 1));
            output.AddRange(plane.AsSpan(start, length).ToArray());
        }

        return output.ToArray();
    }

    /// <summary>
    /// Laenge des Wiederholungslaufs ab <paramref name="at"/>, gedeckelt auf 130, die
    /// laengste Wiederholung, die ein Steuerbyte fasst.
    /// </summary>
    private static int RunLengthAt(byte[] plane, int at)
    {
        int run = 1;
        // The cap of 130 keeps 125 + run within one byte.
        while (at + run < plane.Length && plane[at + run] == plane[at] && run < 130)
        {
            run++;
        }

        return run;
    }

    private static void WriteU32(List<byte> buffer, uint value)
    {
        buffer.Add((byte)(value >> 24));
        buffer.Add((byte)(value >> 16));
        buffer.Add((byte)(value >> 8));
        buffer.Add((byte)value);
    }

    private static readonly Dictionary<int, string> PngTypes = new()
    {
        [128] = "ic07",
        [256] = "ic08",
        [512] = "ic09",
        [1024] = "ic10",
    };

    /// <summary>
    /// Alt-Format je Groesse: RGB-Typ und zugehoeriger Alphamasken-Typ.
    /// </summary>
    private static readonly Dictionary<int, (string Rgb, string Mask)> LegacyTypes = new()
    {
        [16] = ("is32", "s8mk"),
        [32] = ("il32", "l8mk"),
        [48] = ("ih32", "h8mk"),
    };

    /// <summary>
    /// ARGB-Typen ohne PNG-Fassung, nur mit <see cref="IcnsEncodeOptions.PreferArgbForSmallSizes"/>:
    /// <c>ic04</c> 16 Pixel, <c>ic05</c> 32 Pixel.
    /// </summary>
    private static readonly Dictionary<int, string> ArgbSmallTypes = new()
    {
        [16] = "ic04",
        [32] = "ic05",
    };
}
