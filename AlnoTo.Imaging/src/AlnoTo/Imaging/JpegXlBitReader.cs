namespace AlnoTo.Imaging;

/// <summary>
/// Eine der vier Formen eines U32-Felds: ein fester Wert oder eine Zahl von Bits mit Versatz.
/// </summary>
internal readonly record struct JpegXlU32Distribution(int BitCount, uint Offset)
{
    /// <summary>Der feste Wert <paramref name="wert"/>, ohne Bits.</summary>
    public static JpegXlU32Distribution Value(uint wert) => new(0, wert);

    /// <summary><paramref name="n"/> Bits ohne Versatz.</summary>
    public static JpegXlU32Distribution Bits(int n) => new(n, 0);

    /// <summary><paramref name="n"/> Bits, zu denen <paramref name="versatz"/> addiert wird.</summary>
    public static JpegXlU32Distribution BitsWithOffset(int n, uint versatz) => new(n, versatz);
}

/// <summary>
/// Liest einen JPEG-XL-Bitstrom: die Bits jedes Bytes vom niedrigsten an, dazu die
/// Feldkodierungen U32, U64, F16 und Enum.
/// </summary>
internal sealed class JpegXlBitReader
{
    private readonly byte[] _daten;
    private long _stelle;

    public JpegXlBitReader(ReadOnlySpan<byte> daten)
    {
        _daten = daten.ToArray();
    }

    /// <summary>Die Zahl der gelesenen Bits.</summary>
    public long BitPosition => _stelle;

    /// <summary>Die Zahl der Bits im Strom.</summary>
    public long BitLength => (long)_daten.Length * 8;

    /// <summary>Ob kein Lesen ueber das Ende des Stroms hinaus ging.</summary>
    public bool AllReadsWithinBounds => _stelle <= BitLength;

    /// <summary>Die naechsten <paramref name="n"/> Bits (bis 32), ohne sie zu verbrauchen; hinter dem Ende Nullen.</summary>
    public uint PeekBits(int n)
    {
        if (n == 0)
            return 0;
        ulong wert = 0;
        long bytePos = _stelle >> 3;
        int bitVersatz = (int)(_stelle & 7);
        // Five bytes cover 32 bits at any bit offset.
        for (int i = 0; i < 5; i++)
        {
            long p = bytePos + i;
            if (p >= _daten.Length)
                break;
            wert |= (ulong)_daten[p] << (8 * i);
        }
        return (uint)((wert >> bitVersatz) & ((1UL << n) - 1));
    }

    /// <summary>Verbraucht <paramref name="n"/> Bits.</summary>
    public void Consume(int n) => _stelle += n;

    /// <summary>Liest <paramref name="n"/> Bits (bis 32); endet der Strom vorher, ist er verdorben.</summary>
    public uint Read(int n)
    {
        if (_stelle + n > BitLength)
            throw new InvalidDataException("JPEG XL: der Bitstrom endet vorzeitig.");
        uint wert = PeekBits(n);
        _stelle += n;
        return wert;
    }

    /// <summary>Liest <paramref name="n"/> Bits wie <see cref="Read"/>, doch hinter dem Ende als Nullen;
    /// <see cref="AllReadsWithinBounds"/> meldet das.</summary>
    public uint ReadLenient(int n)
    {
        uint wert = PeekBits(n);
        _stelle += n;
        return wert;
    }

    public bool ReadBool() => Read(1) != 0;

    /// <summary>Ein U32-Feld: zwei Bits waehlen eine der vier Formen.</summary>
    public uint ReadU32(JpegXlU32Distribution d0, JpegXlU32Distribution d1,
        JpegXlU32Distribution d2, JpegXlU32Distribution d3)
    {
        JpegXlU32Distribution d = Read(2) switch { 0 => d0, 1 => d1, 2 => d2, _ => d3 };
        return unchecked(d.Offset + Read(d.BitCount));
    }

    /// <summary>Ein U64-Feld.</summary>
    public ulong ReadU64()
    {
        switch (Read(2))
        {
            case 0:
                return 0;
            case 1:
                return 1 + Read(4);
            case 2:
                return 17 + Read(8);
        }
        ulong wert = Read(12);
        int schieben = 12;
        while (ReadBool())
        {
            if (schieben == 60)
            {
                wert |= (ulong)Read(4) << 60;
                break;
            }
            wert |= (ulong)Read(8) << schieben;
            schieben += 8;
        }
        return wert;
    }

    /// <summary>Eine Halbgenauigkeitszahl; der Exponent 31 (unendlich, NaN) ist unzulaessig.</summary>
    public float ReadF16()
    {
        uint bits = Read(16);
        if (((bits >> 10) & 31) == 31)
            throw new InvalidDataException("JPEG XL: eine F16-Zahl ist unendlich oder keine Zahl.");
        return (float)BitConverter.UInt16BitsToHalf((ushort)bits);
    }

    /// <summary>Ein Enum-Feld: ein U32 mit den Formen 0, 1, 2..17 und 18..81, hoechstens 63.</summary>
    public uint ReadEnum()
    {
        uint wert = ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
            JpegXlU32Distribution.BitsWithOffset(4, 2), JpegXlU32Distribution.BitsWithOffset(6, 18));
        if (wert > 63)
            throw new InvalidDataException("JPEG XL: ein Enum-Wert ueber 63.");
        return wert;
    }

    /// <summary>Springt an die naechste Bytegrenze.</summary>
    public void AlignToByte() => _stelle = (_stelle + 7) & ~7L;

    /// <summary>Ueberspringt <paramref name="bits"/> Bits.</summary>
    public void Skip(long bits)
    {
        if (bits < 0 || _stelle + bits > BitLength)
            throw new InvalidDataException("JPEG XL: der Bitstrom endet vorzeitig.");
        _stelle += bits;
    }
}
