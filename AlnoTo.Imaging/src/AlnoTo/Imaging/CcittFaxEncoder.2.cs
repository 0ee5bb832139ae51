namespace AlnoTo.Imaging;

/// <summary>
/// Kodiert Schwarzweissbilder als CCITT-Group-4-Lauflaengenstrom, das
/// Kompressionsverfahren von <c>CCITTFaxDecode</c> (<c>K &lt; 0</c>).
/// </summary>
public static class CcittFaxEncoder
{
    /// <summary>
    /// Kodiert die Zeilen links nach rechts, von oben nach unten.
    /// <paramref name="ink"/> traegt je Bildpunkt <see langword="true"/> fuer
    /// einen schwarzen Punkt.
    /// </summary>
    public static byte[] EncodeGroup4(int width, int height, IReadOnlyList<bool> ink)
    {
        ArgumentNullException.ThrowIfNull(ink);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException($"Unbrauchbare Masse {width}x{height}.", nameof(width));
        }

        if (ink.Count != (long)width * height)
        {
            throw new ArgumentException(
                $"Es werden {(long)width * height} Bildpunkte gebraucht, uebergeben wurden {ink.Count}.",
                nameof(ink));
        }

        BitWriter schreiber = new();
        // Both buffers start all white, so the first row is coded against an imaginary white
        // reference row, as Group 4 requires.
        bool[] bezug = new bool[width];
        bool[] zeile = new bool[width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                zeile[x] = ink[y * width + x];
            }

            // After coding, the current row becomes the reference, and the old reference buffer is
            // fully overwritten on the next pass.
            KodiereZeile(schreiber, zeile, bezug, width);
            (bezug, zeile) = (zeile, bezug);
        }

        return schreiber.ToArray();
    }

    private static void KodiereZeile(BitWriter writer, bool[] zeile, bool[] bezug, int width)
    {
        // a0 starts at -1, an imaginary white pixel left of column 0, so every row starts coding
        // in white.
        int a0 = -1;
        bool farbe = false; // weiss

        while (a0 < width)
        {
            int a1 = NaechsterWechsel(zeile, width, a0, farbe);
            int b1 = B1(zeile, bezug, width, a0, farbe);
            int b2 = b1 >= width ? width : NaechsterWechsel(bezug, width, b1, !FarbeAn(bezug, b1 - 1, width));

            // In pass mode b2 lies left of a1, so a0 jumps to b2 and the colour stays unchanged.
            if (b2 < a1)
            {
                Schreibe(writer, CcittMode.Pass);
                a0 = b2;
                continue;
            }

            int abstand = a1 - b1;
            // Vertical mode covers an a1 within three pixels of b1 on either side. a1 becomes the
            // new a0 and the colour flips.
            if (abstand is >= -3 and <= 3)
            {
                Schreibe(writer, abstand switch
                {
                    0 => CcittMode.V0,
                    1 => CcittMode.VR1,
                    2 => CcittMode.VR2,
                    3 => CcittMode.VR3,
                    -1 => CcittMode.VL1,
                    -2 => CcittMode.VL2,
                    _ => CcittMode.VL3
                });
                a0 = a1;
                farbe = !farbe;
            }
            else
            {
                // Horizontal mode writes two runs of opposite colour, so the colour after a2 is
                // the starting one again and farbe is not flipped.
                int a2 = NaechsterWechsel(zeile, width, a1, !farbe);
                Schreibe(writer, CcittMode.Horizontal);
                // Max clamps the row-start a0 of -1, so the first run counts from column 0.
                SchreibeLauf(writer, a1 - Math.Max(a0, 0), farbe);
                SchreibeLauf(writer, a2 - a1, !farbe);
                a0 = a2;
            }
        }
    }

    /// <summary>
    /// Der erste Wechsel in der Referenzzeile nach a0, hinter dem die
    /// Gegenfarbe zu <paramref name="farbe"/> beginnt.
    /// </summary>
    private static int B1(bool[] zeile, bool[] bezug, int width, int a0, bool farbe)
    {
        for (int p = a0 < 0 ? 0 : a0 + 1; p < width; p++)
        {
            bool davor = FarbeAn(bezug, p - 1, width);
            if (bezug[p] != davor && davor == farbe)
            {
                return p;
            }
        }

        return width;
    }

    private static bool FarbeAn(bool[] zeile, int index, int width)
    {
        return index >= 0 && index < width && zeile[index];
    }

    /// <summary>
    /// Der erste Wechsel ab <paramref name="von"/>; das a0 am Zeilenanfang
    /// liegt vor dem Rand.
    /// </summary>
    private static int NaechsterWechsel(bool[] zeile, int width, int von, bool farbe)
    {
        int start = von < 0 ? 0 : von;
        if (von < 0)
        {
            // Vor dem Rand gilt die Zeile als weiss; beginnt sie anders,
            // liegt der erste Wechsel bei 0.
            return zeile[0] == farbe ? NaechsterWechselAb(zeile, width, 0) : 0;
        }

        return NaechsterWechselAb(zeile, width, start);
    }

    private static int NaechsterWechselAb(bool[] zeile, int width, int von)
    {
        if (von >= width)
        {
            return width;
        }

        bool gilt = zeile[von];
        int p = von + 1;
        while (p < width && zeile[p] == gilt)
        {
            p++;
        }

        return p;
    }

    private static void Schreibe(BitWriter writer, CcittMode mode)
    {
        (int bits, int width) = CcittCodes.ModeBits[mode];
        writer.Write(bits, width);
    }

    /// <summary>
    /// Die Lauflaenge als Makeup-Code(s) — nie groesser als 2 560 Bildpunkte —
    /// plus der Terminatorcode.
    /// </summary>
    private static void SchreibeLauf(BitWriter writer, int laenge, bool schwarz)
    {
        IReadOnlyDictionary<int, (int, int)> tabelle = schwarz ? CcittCodes.BlackCodes : CcittCodes.WhiteCodes;
        // Runs of 64 or more take makeup codes first, and the terminator covers 0 to 63. Example:
        // 3000 becomes 2560, then 384, then terminator 56.
        while (laenge >= 64)
        {
            int makeup = Math.Min((laenge / 64) * 64, 2560);
            // Fehlt der Makeup-Code in der Tabelle, faellt es aufs naechste
            // dort stehende Vielfache von 64 herab.
            while (!tabelle.ContainsKey(makeup) && makeup > 64)
            {
                makeup -= 64;
            }

            (int bits, int width) = tabelle[makeup];
            writer.Write(bits, width);
            laenge -= makeup;
        }

        (int restBits, int restWidth) = tabelle[laenge];
        writer.Write(restBits, restWidth);
    }

    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = new();
        private int _puffer;
        private int _bits;

        /// <summary>Schreibt die Bits eines Codes, hoeherwertiges zuerst.</summary>
        public void Write(int value, int width)
        {
            for (int bit = width - 1; bit >= 0; bit--)
            {
                _puffer = (_puffer << 1) | ((value >> bit) & 1);
                _bits++;
                if (_bits == 8)
                {
                    _bytes.Add((byte)_puffer);
                    _puffer = 0;
                    _bits = 0;
                }
            }
        }

        public byte[] ToArray()
        {
            if (_bits > 0)
            {
                // Das letzte Byte wird mit Nullbits aufgefuellt.
                _bytes.Add((byte)(_puffer << (8 - _bits)));
                _bits = 0;
                _puffer = 0;
            }

            return _bytes.ToArray();
        }
    }
}
