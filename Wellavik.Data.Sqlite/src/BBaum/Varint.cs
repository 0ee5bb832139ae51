using System.Buffers.Binary;

namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>Das Varint von SQLite: bis zu neun Byte, big-endian, sieben Bit je Byte — außer dem neunten, das alle acht Bit beisteuert und darum auch 64-Bit-Zahlen ausdrückt.</summary>
internal static class Varint
{
    /// <summary>Die größte Länge eines Varints in Byte.</summary>
    internal const int Hoechstlaenge = 9;

    /// <summary>Liest ein Varint vorne aus <paramref name="daten"/> und gibt zurück, wie viele Byte es belegt, oder <c>0</c>, wenn <paramref name="daten"/> vorher endet.</summary>
    internal static int Lies(ReadOnlySpan<byte> daten, out long wert)
    {
        ulong ergebnis = 0;
        // At most eight bytes supply seven bits each. A ninth byte, if reached, adds all eight
        // bits: 8 × 7 + 8 = 64.
        var nutz = Math.Min(daten.Length, 8);
        for (var i = 0; i < nutz; i++)
        {
            var byte_ = daten[i];
            ergebnis = (ergebnis << 7) | (uint)(byte_ & 0x7F);
            // A clear top bit ends the varint. For example, 0x81 0x00 gives (1 << 7) | 0 = 128 in
            // two bytes.
            if (byte_ < 0x80)
            {
                wert = (long)ergebnis;
                return i + 1;
            }
        }
        if (daten.Length < 9)
        {
            wert = 0;
            return 0;
        }
        ergebnis = (ergebnis << 8) | daten[8];
        // A nine-byte value can set the top bit and come out negative.
        wert = (long)ergebnis;
        return 9;
    }
}
