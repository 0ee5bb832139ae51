/*
 * Writes an RgbaImage as binary PNM. The output is a text header with the magic number, width,
 * height and, except for P4, the maximum 255, followed by raw samples collected in a byte list. P6
 * copies red, green and blue and drops alpha. P5 and P4 use an integer luma value from Luminance,
 * which P4 compares with the threshold and packs into bits row by row.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Imaging;

/// <summary>Welche Spielart der PNM-Familie geschrieben wird.</summary>
public enum PnmKind { Pixmap, Graymap, Bitmap }

/// <summary>Wahl der Spielart; <see cref="Threshold"/> entscheidet bei P4, ob ein Pixel Schwarz wird.</summary>
public sealed record PnmEncodeOptions(PnmKind Kind = PnmKind.Pixmap, int Threshold = 128);

/// <summary>Schreibt 8-Bit-PNM: P5 als Graustufen, P6 in Farbe, P4 mit einem Bit je Pixel.</summary>
public static class PnmEncoder
{
    public static byte[] Encode(RgbaImage image, PnmEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        PnmEncodeOptions wahl = options ?? new PnmEncodeOptions();
        string magic = wahl.Kind switch
        {
            PnmKind.Graymap => "P5",
            PnmKind.Bitmap => "P4",
            _ => "P6",
        };
        var copy = new StringBuilder()
            .Append(magic).Append('\n')
            .Append(image.Width.ToString(CultureInfo.InvariantCulture)).Append(' ')
            .Append(image.Height.ToString(CultureInfo.InvariantCulture)).Append('\n');
        if (wahl.Kind != PnmKind.Bitmap)
        {
            copy.Append("255\n");
        }
        var target = new List<byte>(Encoding.ASCII.GetBytes(copy.ToString()));
        switch (wahl.Kind)
        {
            case PnmKind.Bitmap:
                for (int zeile = 0; zeile < image.Height; zeile++)
                {
                    int packed = 0;
                    int anzahl = 0;
                    for (int spalte = 0; spalte < image.Width; spalte++)
                    {
                        // Pixels darker than the threshold become bit 1; with the default 128,
                        // luminance 127 turns black and 128 stays white.
                        int anteil = Luminance(image, zeile, spalte) < wahl.Threshold ? 1 : 0; // 1 ist Schwarz.
                        // Bits are shifted in from the right, so the leftmost pixel ends up in the
                        // most significant bit.
                        packed = (packed << 1) | anteil;
                        if (++anzahl == 8)
                        {
                            target.Add((byte)packed);
                            packed = 0;
                            anzahl = 0;
                        }
                    }
                    if (anzahl > 0)
                    {
                        // Each row ends on a byte boundary. Example: width 10 leaves 2 bits, which
                        // are shifted left by 6 so the unused low bits are zero.
                        target.Add((byte)(packed << (8 - anzahl)));
                    }
                }
                break;
            case PnmKind.Graymap:
                for (int i = 0; i < image.Width * image.Height; i++)
                {
                    target.Add((byte)Luminance(image, i));
                }
                break;
            default:
                for (int i = 0; i < image.Width * image.Height; i++)
                {
                    target.Add(image.Pixels[i * 4]);
                    target.Add(image.Pixels[i * 4 + 1]);
                    target.Add(image.Pixels[i * 4 + 2]);
                }
                break;
        }
        return [.. target];
    }

    /// <summary>
    /// Maps row and column to the pixel index of the row-major RGBA layout.
    /// </summary>
    private static int Luminance(RgbaImage image, int y, int x) => Luminance(image, (y * image.Width) + x);

    private static int Luminance(RgbaImage image, int index)
    {
        int at = index * 4;
        ReadOnlySpan<byte> p = image.Pixels;
        // The weights 0.299, 0.587 and 0.114 are given in thousandths. White (255,255,255) gives
        // 255000/1000 = 255, so results stay within 0..255.
        return ((p[at] * 299) + (image.Pixels[at + 1] * 587) + (image.Pixels[at + 2] * 114)) / 1000;
    }
}
