namespace AlnoTo.Imaging;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Dekodierung von ICNS-Symboldateien (macOS, klassische RLE-Bloecke und eingebettete PNG oder JPEG 2000).
/// </summary>
/// <remarks>
/// ICNS besteht aus aneinandergereihten Bildbloecken je vier Byte des Typs (etwa
/// <c>it32</c>, <c>ic10</c>) und vier Byte Laenge. Die hier verstandenen RGB-Bloecke sind
/// ebenenweise RLE-komprimiert, je Farbebene eine. Der passende Maskenblock (etwa <c>t8mk</c>)
/// liefert die Alpha-Ebene und macht die RGB-Bloecke transparent. Die modernen Bloecke
/// <c>ic07</c> bis <c>ic14</c> enthalten volles PNG oder JPEG 2000.
/// </remarks>
public static class IcnsDecoder
{
    /// <summary>
    /// Decodiert das groesste (nach Flaeche) vorhandene Bild der ICNS-Datei.
    /// </summary>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        // DecodeAll never returns an empty list, so MaxBy always finds an element. On equal areas,
        // the earlier entry in the result list wins.
        return DecodeAll(data).MaxBy(b => b.Image.Width * b.Image.Height)!.Image;
    }

    /// <summary>
    /// Decodiert alle verstandenen Bilder, beschriftet mit ihrem ICNS-Typ (etwa <c>ic07</c>).
    /// </summary>
    /// <exception cref="InvalidDataException">Wenn die Datei kein ICNS ist oder kein Bild brauchbar ist.</exception>
    public static IReadOnlyList<IcnsImage> DecodeAll(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        // Eight bytes is the minimum: four for the 'icns' tag and four for the big-endian total
        // length after it.
        if (span.Length < 8 || span[0] != 'i' || span[1] != 'c' || span[2] != 'n' || span[3] != 's')
        {
            throw new InvalidDataException("Kein ICNS: die Kennung 'icns' fehlt.");
        }

        uint declared = ReadU32(span, 4);
        // The declared length counts the eight header bytes. It may be shorter than the buffer,
        // and bytes past it are never read.
        if (declared < 8 || declared > span.Length)
        {
            throw new InvalidDataException("ICNS: unbrauchbare Dateilaenge im Kopf.");
        }

        // Die Bloecke ab hier aufsammeln, defekte Laengen beenden die Suche.
        var blocks = new Dictionary<string, (int Offset, int Length)>();
        int offset = 8;
        // Each block needs its own eight-byte header inside the declared length, so a shorter
        // trailing fragment ends the walk.
        while (offset + 8 <= declared)
        {
            string type = TypeOf(span, offset);
            // A length above int.MaxValue turns negative on this cast and is caught by the check
            // below.
            int length = (int)ReadU32(span, offset + 4);
            // The block length includes its own eight header bytes, so anything below 8 is invalid
            // and would also stop the offset from advancing.
            if (length < 8 || (long)offset + length > declared)
            {
                break;
            }

            // Stored without the header: a block of length 264 at offset 8 is recorded as (16,
            // 256). A repeated type overwrites the earlier entry, so the last one counts.
            blocks[type] = (offset + 8, length - 8);
            offset += length;
        }

        if (blocks.Count == 0)
        {
            throw new InvalidDataException("ICNS: kein Block gefunden.");
        }

        var results = new List<IcnsImage>();

        // RGB mit Maske, die klassische Form fester Groesse.
        foreach (var (type, (size, hasHeader, maskType)) in RgbTypes)
        {
            if (!blocks.TryGetValue(type, out var place))
            {
                continue;
            }

            try
            {
                RgbaImage image = DecodeRgbBlock(data.Slice(place.Offset, place.Length), size, hasHeader);
                // The mask is optional. Without it the RGB image stays fully opaque, and a mask
                // block without its RGB partner is never read.
                if (blocks.TryGetValue(maskType, out var maskPlace))
                {
                    ApplyMask(image, data.Slice(maskPlace.Offset, maskPlace.Length).Span, size);
                }

                results.Add(new IcnsImage(image, type));
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
            {
                // Ein einzelner beschaedigter Block kostet nur dieses Bild.
            }
        }

        // ARGB, die aeltere direkte Form kleiner Groessen.
        foreach (var (type, size) in ArgbTypes)
        {
            if (!blocks.TryGetValue(type, out var place))
            {
                continue;
            }

            try
            {
                results.Add(new IcnsImage(
                    DecodeArgbBlock(data.Slice(place.Offset, place.Length), size), type));
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
            {
                // Beschaedigter Block wird uebersprungen.
            }
        }

        // Moderne Bloecke mit eingebettetem PNG oder JPEG 2000 (ic07-ic14).
        foreach (var type in ModernTypes)
        {
            if (!blocks.TryGetValue(type, out var place))
            {
                continue;
            }

            try
            {
                results.Add(new IcnsImage(
                    DecodeModernBlock(data.Slice(place.Offset, place.Length)), type));
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
            {
                // Beschaedigter Block wird uebersprungen.
            }
        }

        if (results.Count == 0)
        {
            throw new InvalidDataException("ICNS: kein brauchbares Bild enthalten.");
        }

        return results;
    }

    /// <summary>
    /// Decodiert einen RGB-Block. <paramref name="hasHeader"/> gilt fuer <c>it32</c>, das
    /// vor den Ebenen ein auf Null gesetztes Wort traegt.
    /// </summary>
    private static RgbaImage DecodeRgbBlock(ReadOnlyMemory<byte> block, int size, bool hasHeader)
    {
        var span = block.Span;
        if (hasHeader)
        {
            if (span.Length < 4)
            {
                throw new InvalidDataException("ICNS: der it32-Block ist zu kurz fuer das Nullwort.");
            }

            span = span[4..];
        }

        // For it32 this is 128 * 128 = 16384 bytes per plane.
        int pixels = size * size;
        byte[][] planes = DecodePlanes(span, 3, pixels);

        var rgba = new byte[pixels * 4];
        for (int index = 0; index < pixels; index++)
        {
            rgba[index * 4] = planes[0][index];
            rgba[index * 4 + 1] = planes[1][index];
            rgba[index * 4 + 2] = planes[2][index];
            rgba[index * 4 + 3] = 255; // Die Maskenebene setzt das Alpha anschliessend (ApplyMask).
        }

        return new RgbaImage(size, size, rgba);
    }

    /// <summary>
    /// Decodiert einen ARGB-Block, dessen vier Ebenen nicht in RGB, sondern in ARGB
    /// geordnet sind. Der Block muss mit der Kennung <c>ARGB</c> beginnen, sonst gilt er
    /// als beschaedigt.
    /// </summary>
    private static RgbaImage DecodeArgbBlock(ReadOnlyMemory<byte> block, int size)
    {
        var span = block.Span;
        if (span.Length < 4 || span[0] != 'A' || span[1] != 'R' || span[2] != 'G' || span[3] != 'B')
        {
            throw new InvalidDataException("ICNS: ein ARGB-Block ohne 'ARGB'-Kennung.");
        }

        int pixels = size * size;
        // The four planes follow the four-byte tag. Stored raw, an ic05 block needs 4 * 1024 bytes
        // after the tag.
        byte[][] planes = DecodePlanes(span[4..], 4, pixels);

        var rgba = new byte[pixels * 4];
        for (int index = 0; index < pixels; index++)
        {
            rgba[index * 4 + 3] = planes[0][index]; // Alpha
            rgba[index * 4] = planes[1][index];
            rgba[index * 4 + 1] = planes[2][index];
            rgba[index * 4 + 2] = planes[3][index];
        }

        return new RgbaImage(size, size, rgba);
    }

    /// <summary>
    /// Zerlegt die Bildebenen eines Blocks. Hat die Nutzlast genau die unkomprimierte
    /// Groesse, liegen die Werte pixelweise verschraenkt vor; sonst folgt je Ebene ein
    /// RLE-Strom.
    /// </summary>
    private static byte[][] DecodePlanes(ReadOnlySpan<byte> payload, int planeCount, int planeSize)
    {
        var planes = new byte[planeCount][];
        for (int index = 0; index < planeCount; index++)
        {
            planes[index] = new byte[planeSize];
        }

        // Only an exact byte count selects the raw path. A 16-pixel RGB block of 768 bytes is read
        // as interleaved R, G, B triples, and any other length is taken as RLE.
        if (payload.Length == planeCount * planeSize)
        {
            for (int pixel = 0; pixel < planeSize; pixel++)
            {
                for (int plane = 0; plane < planeCount; plane++)
                {
                    planes[plane][pixel] = payload[pixel * planeCount + plane];
                }
            }

            return planes;
        }

        // The position is shared across planes, so each plane's stream starts where the previous
        // one ended. Bytes left after the last plane are ignored.
        int position = 0;
        for (int plane = 0; plane < planeCount; plane++)
        {
            planes[plane] = DecodeRlePlane(payload, ref position, planeSize);
        }

        return planes;
    }

    /// <summary>
    /// Dekodiert eine einzelne RLE-Ebene. Steuerbyte <c>n</c> kleiner 128: <c>n + 1</c>
    /// Byte folgen woertlich. <c>n</c> ab 128: <c>n - 125</c> Byte gleich dem naechsten.
    /// </summary>
    private static byte[] DecodeRlePlane(ReadOnlySpan<byte> data, ref int pos, int planeSize)
    {
        var plane = new byte[planeSize];
        int written = 0;

        while (written < planeSize)
        {
            if (pos >= data.Length)
            {
                throw new InvalidDataException("ICNS: der RLE-Strom endet vorzeitig.");
            }

            byte control = data[pos++];
            if (control >= 128)
            {
                // Control 128 gives a run of 3, and control 255 a run of 130.
                int count = control - 125;
                if (pos >= data.Length)
                {
                    throw new InvalidDataException("ICNS: der RLE-Strom endet vorzeitig (Wiederholungswert fehlt).");
                }

                byte value = data[pos++];
                // A run that overshoots the plane is cut at its end, and the surplus is dropped.
                int run = Math.Min(count, planeSize - written);
                for (int onePixel = 0; onePixel < run; onePixel++)
                {
                    plane[written++] = value;
                }
            }
            else
            {
                // Control 0 gives one literal byte, and control 127 gives 128.
                int count = control + 1;
                if (pos + count > data.Length)
                {
                    throw new InvalidDataException("ICNS: der RLE-Strom endet vorzeitig (woertliche Bytes fehlen).");
                }

                int run = Math.Min(count, planeSize - written);
                data.Slice(pos, run).CopyTo(plane.AsSpan(written));
                written += run;
                // Advances by the full count even when only part was copied, so the next plane
                // starts after all literals of this one.
                pos += count;
            }
        }

        return plane;
    }

    /// <summary>
    /// Uebernimmt die Maskenebene als Alpha. Ist die Maske zu kurz, bleibt
    /// das Bild unveraendert opak.
    /// </summary>
    private static void ApplyMask(RgbaImage image, ReadOnlySpan<byte> mask, int size)
    {
        int pixels = size * size;
        // Mask bytes beyond size * size are ignored.
        if (mask.Length < pixels)
        {
            return;
        }

        byte[] rgba = image.ToRgbaBytes();
        for (int index = 0; index < pixels; index++)
        {
            rgba[index * 4 + 3] = mask[index];
        }
    }

    private static RgbaImage DecodeModernBlock(ReadOnlyMemory<byte> block)
    {
        var span = block.Span;
        // At least eight bytes are required, but only the first four signature bytes are compared.
        if (span.Length >= 8 && span[0] == 0x89 && span[1] == 'P' && span[2] == 'N' && span[3] == 'G')
        {
            return PngDecoder.Decode(block.Span);
        }

        // JPEG-2000-Fassung: Codestrom "\xFF\x4F\xFF\x51" oder Signaturkasten "jP  ".
        if ((span.Length >= 4 && span[0] == 0xFF && span[1] == 0x4F && span[2] == 0xFF && span[3] == 0x51)
            || (span.Length >= 12 && span[4] == 'j' && span[5] == 'P' && span[6] == ' ' && span[7] == ' '))
        {
            // A raw codestream needs four bytes, and the signature-box form needs at least twelve.
            return FromJpeg2000(block);
        }

        throw new InvalidDataException("ICNS: unbekanntes eingebettetes Bildformat (weder PNG noch JPEG 2000).");
    }

    /// <summary>
    /// Setzt das Bild der JPEG-2000-Dekodierung nach RGBA um: Ebene 0 traegt bei
    /// Graustufen-Bildern die Graustufen, ab drei Ebenen Rot, Gruen, Blau.
    /// </summary>
    private static RgbaImage FromJpeg2000(ReadOnlyMemory<byte> block)
    {
        Jpeg2000Image image = Jpeg2000ImageDecoder.Decode(block.Span);
        int pixels = image.Width * image.Height;
        var rgba = new byte[pixels * 4];

        for (int index = 0; index < pixels; index++)
        {
            byte red, green, blue;
            // Three or more components are read as RGB. One or two are read as gray from component
            // 0.
            if (image.Components >= 3)
            {
                red = Clamp(image.Samples[0][index]);
                green = Clamp(image.Samples[1][index]);
                blue = Clamp(image.Samples[2][index]);
            }
            else
            {
                byte gray = Clamp(image.Samples[0][index]);
                red = gray;
                green = gray;
                blue = gray;
            }

            rgba[index * 4] = red;
            rgba[index * 4 + 1] = green;
            rgba[index * 4 + 2] = blue;
            // Only exactly four components supply alpha; otherwise every pixel is opaque.
            rgba[index * 4 + 3] = image.Components == 4 ? Clamp(image.Samples[3][index]) : (byte)255;
        }

        return new RgbaImage(image.Width, image.Height, rgba);
    }

    /// <summary>
    /// Samples are clamped, not rescaled: 300 becomes 255 and -4 becomes 0.
    /// </summary>
    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>
    /// Each byte maps to the char with the same code, so the tag compares directly with keys such
    /// as "it32".
    /// </summary>
    private static string TypeOf(ReadOnlySpan<byte> span, int at) =>
        string.Create(4, (span[at], span[at + 1], span[at + 2], span[at + 3]), static (chars, v) =>
        {
            chars[0] = (char)v.Item1;
            chars[1] = (char)v.Item2;
            chars[2] = (char)v.Item3;
            chars[3] = (char)v.Item4;
        });

    /// <summary>
    /// ICNS integers are big-endian: bytes 00 00 01 08 read as 264.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> span, int at) =>
        ((uint)span[at] << 24) | ((uint)span[at + 1] << 16) | ((uint)span[at + 2] << 8) | span[at + 3];

    /// <summary>
    /// RGB-Typ, Groesse, Kopfwort vorhanden, zugehoeriger Masken-Typ.
    /// </summary>
    private static readonly Dictionary<string, (int Size, bool HasHeader, string MaskType)> RgbTypes = new()
    {
        ["is32"] = (16, false, "s8mk"),
        ["il32"] = (32, false, "l8mk"),
        ["ih32"] = (48, false, "h8mk"),
        ["it32"] = (128, true, "t8mk"),
    };

    /// <summary>
    /// ARGB-Typen, nur fuer kleine Groessen ueblich: <c>ic04</c> 16 Pixel,
    /// <c>ic05</c> 32 Pixel.
    /// </summary>
    private static readonly Dictionary<string, int> ArgbTypes = new()
    {
        ["ic04"] = 16,
        ["ic05"] = 32,
    };

    /// <summary>
    /// Moderne eingebettete Bloecke mit PNG oder JPEG 2000 (<c>ic07</c> bis <c>ic14</c>).
    /// </summary>
    private static readonly string[] ModernTypes = ["ic07", "ic08", "ic09", "ic10", "ic11", "ic12", "ic13", "ic14"];
}
