using System;
using System.IO;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
/// Erzeugt einen LZMA2-Strom aus LZMA-gepackten oder rohen Stuecken, abgeschlossen mit dem Endzeichen.
/// </summary>
internal static class Lzma2Packer
{
    /// <summary>
    /// Die Obergrenze der gepackten Nutzdaten in einem LZMA2-Stueck. Das 16-Bit-Feld der gepackten Groesse (minus 1)
    /// fasst hoechstens <c>65536</c> Bytes.
    /// </summary>
    private const int GepacktHoechstens = 65536;

    /// <summary>Die Nutzdatenmenge, in der gepackt wird.</summary>
    private const int StueckGroesse = 61440;

    /// <summary>Packt <paramref name="daten"/> als LZMA2-Strom.</summary>
    public static byte[] Packe(ReadOnlySpan<byte> daten)
    {
        // The packer is given the whole input as one array and is then handed start and end
        // offsets per chunk, so the span is copied once up front.
        byte[] roh = daten.ToArray();
        MemoryStream aus = new MemoryStream();
        // Empty input becomes the single byte 0x00, a stream that holds only the end marker.
        if (roh.Length == 0)
        {
            aus.WriteByte(0); // nur das Endzeichen
            return aus.ToArray();
        }
        LzmaOptionen opt = new LzmaOptionen();
        LzmaPacker packer = new LzmaPacker(roh, opt.Eigenschaftsbyte, WoerterbuchFuer(roh.Length));
        bool erster = true;
        // The input is cut into chunks of 61440 bytes; 150000 bytes give 61440, 61440 and 27120.
        for (int s = 0; s < roh.Length; s += StueckGroesse)
        {
            int ende = Math.Min(s + StueckGroesse, roh.Length);
            int stueckRoh = ende - s;
            // Every packed chunk declares a state reset in its control byte, so the packer state
            // has to be reset to match before each chunk.
            packer.SetzeZustandZurueck();
            byte[] gepackt = packer.PackeAbschnitt(s, ende, false);
            // The chunk is stored raw when packing does not shrink it or when the packed size
            // minus 1 would not fit in 16 bits.
            if (gepackt.Length >= stueckRoh || gepackt.Length > GepacktHoechstens)
                SchreibeRoh(aus, roh.AsSpan(s, stueckRoh), erster);
            else
                SchreibeGepackt(aus, gepackt, stueckRoh, opt.Eigenschaftsbyte, erster);
            erster = false;
        }
        aus.WriteByte(0); // das Endzeichen
        return aus.ToArray();
    }

    /// <summary>
    /// Schreibt ein gepacktes LZMA2-Stueck. Das Steuerbyte setzt beim ersten Stueck Zustand, Eigenschaften und
    /// Woerterbuch zurueck (<c>3</c>), danach nur Zustand und Eigenschaften (<c>2</c>).
    /// </summary>
    private static void SchreibeGepackt(MemoryStream aus, byte[] gepackt, int roh, byte eigenschaften, bool erster)
    {
        int steuer = erster ? 0b11 : 0b10;
        int rohMinus1 = roh - 1;
        int gepacktMinus1 = gepackt.Length - 1;
        // Bit 7 marks an LZMA chunk, bits 5–6 hold the control value and the low five bits carry
        // bits 16–20 of the unpacked size minus 1. A first chunk of 61440 bytes starts with 0xE0,
        // later ones with 0xC0.
        aus.WriteByte((byte)(0x80 | (steuer << 5) | ((rohMinus1 >> 16) & 0x1F)));
        aus.WriteByte((byte)(rohMinus1 >> 8));
        aus.WriteByte((byte)rohMinus1);
        aus.WriteByte((byte)(gepacktMinus1 >> 8));
        aus.WriteByte((byte)gepacktMinus1);
        // The properties byte follows every packed chunk because both control values announce new
        // properties.
        aus.WriteByte(eigenschaften);
        aus.Write(gepackt);
    }

    /// <summary>Schreibt Rohdaten als ungepackte LZMA2-Stuecke.</summary>
    private static void SchreibeRoh(MemoryStream aus, ReadOnlySpan<byte> roh, bool erster)
    {
        const int RohHoechstens = 65536;
        int stelle = 0;
        bool ersterTeil = erster;
        while (stelle < roh.Length)
        {
            int stueck = Math.Min(RohHoechstens, roh.Length - stelle);
            // Control 1 is a raw piece with a dictionary reset and 2 is one without; only the very
            // first piece of the stream resets.
            aus.WriteByte((byte)(ersterTeil ? 0b01 : 0b10));
            aus.WriteByte((byte)((stueck - 1) >> 8));
            aus.WriteByte((byte)(stueck - 1));
            aus.Write(roh.Slice(stelle, stueck));
            stelle += stueck;
            ersterTeil = false;
        }
    }

    /// <summary>Das Woerterbuch, das nicht groesser ist als die Daten braucht; mehr belegte nur Speicher.</summary>
    public static int WoerterbuchFuer(int laenge)
    {
        // The size starts at 4096 and doubles until it covers the length, capped at 1 << 24;
        // 100000 bytes give 131072.
        int woerterbuch = 1 << 12;
        while (woerterbuch < laenge && woerterbuch < (1 << 24))
            woerterbuch <<= 1;
        return woerterbuch;
    }

    /// <summary>Die Nummer des kleinsten Eigenschaftsbytes, dessen Woerterbuch mindestens so gross ist.</summary>
    public static byte EigenschaftsbyteFuer(int woerterbuch)
    {
        for (byte d = 0; d < 40; d++)
        {
            // Entry d stands for 2 or 3 (chosen by the low bit) shifted left by d/2 + 11. So d = 0
            // is 4096, d = 1 is 6144 and d = 10 is 131072.
            int woerter = (0x2 | (d & 1)) << ((d >> 1) + 11);
            if (woerter >= woerterbuch) return d;
        }
        return 40;
    }
}
