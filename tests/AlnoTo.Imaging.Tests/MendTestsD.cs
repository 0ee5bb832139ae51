using System.Buffers.Binary;
using System.Text;
using AlnoTo.Imaging;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging.Tests;

/// <summary>Cases for the mended GIF, APNG and HEIF paths.</summary>
public class MendTestsD
{
    [Fact]
    public void Gif_ManyColoursWithTransparency_KeepsOpaqueBlack()
    {
        // 400 distinct colours force the median cut; pixel 0 is transparent, pixel 1 opaque black.
        var p = new byte[20 * 20 * 4];
        for (int i = 0; i < 400; i++)
            (p[i * 4], p[i * 4 + 1], p[i * 4 + 2], p[i * 4 + 3]) = ((byte)(i % 20 * 13), (byte)(i / 20 * 13), (byte)(i * 7), 255);
        p[3] = 0;
        (p[4], p[5], p[6]) = (0, 0, 0);

        RgbaImage zurueck = GifDecoder.Decode(GifEncoder.Encode(new RgbaImage(20, 20, p)));

        Assert.Equal(0, zurueck.Pixels[3]);
        Assert.Equal(255, zurueck.Pixels[7]);
    }

    [Fact]
    public void Apng_SplitIdatAndBlendOver_KeepsFirstFrame()
    {
        // Half-transparent colours drawn with blend_op over onto the transparent canvas keep their
        // colour; the frame's zlib stream is split over two IDAT chunks.
        var p = new byte[8 * 6 * 4];
        for (int i = 0; i < 48; i++)
            (p[i * 4], p[i * 4 + 1], p[i * 4 + 2], p[i * 4 + 3]) = ((byte)(200 - i), (byte)(i * 5), 50, (byte)(i % 2 == 0 ? 128 : 255));
        var bild = new RgbaImage(8, 6, p);
        byte[] apng = ApngImage.EncodeAnimation([new AnimationFrame(bild, 100), new AnimationFrame(bild, 100)]);

        var neu = new List<byte>(apng[..8]);
        for (int pos = 8; pos < apng.Length;)
        {
            int laenge = BinaryPrimitives.ReadInt32BigEndian(apng.AsSpan(pos));
            string typ = Encoding.ASCII.GetString(apng, pos + 4, 4);
            byte[] inhalt = apng[(pos + 8)..(pos + 8 + laenge)];
            if (typ == "fcTL") inhalt[25] = 1;
            if (typ == "IDAT")
            {
                Block(neu, typ, inhalt[..(laenge / 2)]);
                Block(neu, typ, inhalt[(laenge / 2)..]);
            }
            else Block(neu, typ, inhalt);
            pos += 12 + laenge;
        }

        ApngAnimation anim = ApngImage.DecodeAnimation(neu.ToArray());

        Assert.Equal(p, anim.Frames[0].Image.Pixels.ToArray());
    }

    [Fact]
    public void Heif_CollectionOverManyProperties_KeepsPrimarySize()
    {
        // 70 widths give more than 127 distinct properties (hvcC and ispe per width), so the
        // last item's associations need ipma's 16-bit entries.
        var bilder = new List<RgbaImage>();
        for (int i = 1; i <= 70; i++)
            bilder.Add(new RgbaImage(16 * i, 16, Enumerable.Repeat((byte)200, 16 * i * 16 * 4).ToArray()));

        byte[] heif = HeifEncoder.EncodeCollection(bilder, primaryIndex: 69);

        Assert.Equal(1120, Rasterbild.Dekodiere(Rasterformat.Heif, heif).Width);
    }

    private static void Block(List<byte> ziel, string typ, byte[] inhalt)
    {
        var kopf = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(kopf, inhalt.Length);
        Encoding.ASCII.GetBytes(typ, 0, 4, kopf, 4);
        ziel.AddRange(kopf);
        ziel.AddRange(inhalt);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32.Compute([.. kopf[4..], .. inhalt]));
        ziel.AddRange(crc);
    }
}
