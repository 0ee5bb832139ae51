/*
 * Reads integers from a JPEG XL entropy-coded stream. Each value comes either from a pending LZ77
 * copy out of a 2^20-entry window, or from a new token that is decoded by rANS with alias tables
 * or by prefix codes and then widened by the hybrid-uint split with extra bits. The constructor
 * reads the 32-bit initial ANS state; in prefix mode it sets the state to the signature instead,
 * so CheckFinalState holds. When LZ77 is enabled, every returned value, copied or decoded, is
 * appended to the window. The ANS state carries over between calls, so values must be read in
 * stream order.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Liest Symbole eines JPEG-XL-Entropiecodes: mit rANS und Aliastabelle oder mit den
/// Praefix-Codes, dazu die Ganzzahlaufteilung und die Lempel-Ziv-Kopien aus dem Fenster.
/// </summary>
internal sealed class JpegXlAnsReader
{
    private const int FensterGroesse = 1 << 20;
    private const int FensterMaske = FensterGroesse - 1;

    private readonly JpegXlAnsCode _code;
    private uint _zustand;
    private readonly int _logFeld;
    private readonly int _feldMaske;

    // Lempel-Ziv.
    private readonly uint[]? _fenster;
    private readonly int[] _sonderAbstaende = [];
    private int _nochKopieren;
    private long _kopierStelle;
    private long _gelesen;

    /// <param name="code">Der Entropiecode.</param>
    /// <param name="leser">Der Bitstrom; bei ANS wird der Anfangszustand gelesen.</param>
    /// <param name="abstandsFaktor">Die Zeilenbreite der Sonderabstaende; 0 schaltet sie ab.</param>
    public JpegXlAnsReader(JpegXlAnsCode code, JpegXlBitReader leser, int abstandsFaktor)
    {
        _code = code;
        if (!code.UsePrefixCode)
        {
            _zustand = leser.Read(32);
            // Each alias bucket covers 2^_logFeld table slots. For example, a 12-bit table and an
            // 8-bit alphabet give 4 bits and a mask of 15.
            _logFeld = JpegXlAnsCode.LogTabSize - code.LogAlphaSize;
            _feldMaske = (1 << _logFeld) - 1;
        }
        else
        {
            _zustand = JpegXlAnsCode.Signature << 16;
        }

        if (!code.Lz77.Enabled)
            return;
        _fenster = new uint[FensterGroesse];
        if (abstandsFaktor != 0)
        {
            // Die Sonderabstaende sind dieselben (dx, dy)-Paare wie die des WebP-Abstandsplans.
            _sonderAbstaende = new int[WebPDecoder.DistanceMap.Length];
            for (int i = 0; i < _sonderAbstaende.Length; i++)
            {
                var (dx, dy) = WebPDecoder.DistanceMap[i];
                // For example, a pair (dx -1, dy 1) with a row width of 100 gives distance 99. The
                // clamp to 1 keeps a special distance from pointing at or past the current
                // position.
                _sonderAbstaende[i] = Math.Max(1, dx + abstandsFaktor * dy);
            }
        }
    }

    /// <summary>Ob der ANS-Zustand am Ende wieder die Signatur traegt.</summary>
    public bool CheckFinalState() => _zustand == JpegXlAnsCode.Signature << 16;

    /// <summary>Liest eine Zahl im Kontext <paramref name="kontext"/> (vor der Zuordnung).</summary>
    public uint ReadHybridUint(int kontext, JpegXlBitReader leser)
        => ReadHybridUintClustered(_code.ContextMap[kontext], leser);

    /// <summary>Liest eine Zahl mit dem Histogramm <paramref name="histogramm"/>.</summary>
    public uint ReadHybridUintClustered(int histogramm, JpegXlBitReader leser)
    {
        while (true)
        {
            if (_nochKopieren > 0)
            {
                // A pending copy is served before any new symbol is read. It also goes back into
                // the window, so a copy may overlap the data it is producing.
                uint kopie = _fenster![(int)(_kopierStelle++ & FensterMaske)];
                _nochKopieren--;
                _fenster[(int)(_gelesen++ & FensterMaske)] = kopie;
                return kopie;
            }

            uint zeichen = LiesSymbol(histogramm, leser);
            if (zeichen >= _code.Lz77.MinSymbol)
            {
                long laenge = (long)LiesAufteilung(_code.Lz77.LengthConfig, zeichen - _code.Lz77.MinSymbol, leser)
                    + _code.Lz77.MinLength;
                int abstandsKontext = _code.Lz77.DistanceContext;
                uint abstandsZeichen = LiesSymbol(abstandsKontext, leser);
                long abstand = LiesAufteilung(_code.UintConfig[abstandsKontext], abstandsZeichen, leser);
                // Codes below the number of special distances pick from that table; larger codes
                // are shifted past it. With no special distances, code d gives distance d + 1.
                if (abstand < _sonderAbstaende.Length)
                    abstand = _sonderAbstaende[abstand];
                else
                    abstand = abstand + 1 - _sonderAbstaende.Length;
                // The distance is limited to the values read so far and to the window size, so the
                // copy never starts before the first value.
                if (abstand > _gelesen)
                    abstand = _gelesen;
                if (abstand > FensterGroesse)
                    abstand = FensterGroesse;
                _kopierStelle = _gelesen - abstand;
                // A zero distance happens only before anything is read. The copy then starts at
                // window slot 0, which is cleared so that it yields zeros.
                if (abstand == 0)
                {
                    // Noch nichts gelesen: die Kopie wiederholt Nullen.
                    Array.Clear(_fenster!, 0, (int)Math.Min(laenge, FensterGroesse));
                }
                if (laenge > int.MaxValue)
                    throw new InvalidDataException("JPEG XL: eine Lempel-Ziv-Kopie ist zu lang.");
                _nochKopieren = (int)laenge;
                // The loop comes back around, and the first copied value is returned at once.
                continue;
            }

            uint wert = LiesAufteilung(_code.UintConfig[histogramm], zeichen, leser);
            if (_fenster != null)
                _fenster[(int)(_gelesen++ & FensterMaske)] = wert;
            return wert;
        }
    }

    /// <summary>Ein Symbol des Histogramms, mit ANS oder dem Praefix-Code.</summary>
    private uint LiesSymbol(int histogramm, JpegXlBitReader leser)
    {
        if (_code.UsePrefixCode)
            return _code.PrefixCodes[histogramm].ReadSymbol(leser);

        uint rest = _zustand & (JpegXlAnsCode.TabSize - 1);
        JpegXlAliasEntry eintrag = _code.AliasTables[(histogramm << _code.LogAlphaSize) + (int)(rest >> _logFeld)];
        int stelle = (int)(rest & (uint)_feldMaske);
        uint symbol;
        uint versatz;
        uint haeufigkeit;
        // Slots below the cutoff belong to the bucket's own symbol with Freq0. The rest belong to
        // its alias, whose frequency is recovered from the stored XOR.
        if (stelle >= eintrag.Cutoff)
        {
            symbol = eintrag.RightValue;
            versatz = (uint)(eintrag.Offsets1 + stelle);
            haeufigkeit = (uint)(eintrag.Freq0 ^ eintrag.Freq1XorFreq0);
        }
        else
        {
            symbol = rest >> _logFeld;
            versatz = (uint)stelle;
            haeufigkeit = eintrag.Freq0;
        }
        _zustand = haeufigkeit * (_zustand >> JpegXlAnsCode.LogTabSize) + versatz;
        // Refilling 16 bits whenever the state falls below 2^16 keeps it in [2^16, 2^32) between
        // symbols.
        if (_zustand < 1u << 16)
            _zustand = (_zustand << 16) | leser.ReadLenient(16);
        return symbol;
    }

    /// <summary>Setzt eine Zahl aus dem Zeichen und seinen Zusatzbits zusammen.</summary>
    private static uint LiesAufteilung(JpegXlHybridUintConfig aufteilung, uint zeichen, JpegXlBitReader leser)
    {
        if (zeichen < aufteilung.SplitToken)
            return zeichen;
        int msb = aufteilung.MsbInToken;
        int lsb = aufteilung.LsbInToken;
        // For example, with split exponent 4, split token 16, one msb bit and no lsb bits, token
        // 18 reads 3 + (2 >> 1) = 4 extra bits and yields 32 to 47.
        int bits = (aufteilung.SplitExponent - (msb + lsb) + (int)((zeichen - aufteilung.SplitToken) >> (msb + lsb))) & 31;
        uint tief = zeichen & ((1u << lsb) - 1);
        zeichen >>= lsb;
        uint zusatz = leser.ReadLenient(bits);
        ulong wert = ((((1UL << msb) | (zeichen & ((1u << msb) - 1))) << bits) | zusatz) << lsb | tief;
        return (uint)wert;
    }
}
