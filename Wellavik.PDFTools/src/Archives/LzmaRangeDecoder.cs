namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Ein LZMA-Entscheider nach dem klassischen Bereichskodierer
/// (<c>LzmaDec.c</c>): elfbittige Wahrscheinlichkeiten, fuenfstellige Anpassung und eine
/// Untergrenze bei 2^24.
/// </summary>
public sealed class LzmaRangeDecoder
{
    /// <summary>Die Summe der Wahrscheinlichkeiten (2^11).</summary>
    public const int WahrscheinlichkeitGanz = 1 << 11;

    /// <summary>Der Wert jeder noch nicht gelernten Wahrscheinlichkeit.</summary>
    public const ushort WahrscheinlichkeitStart = WahrscheinlichkeitGanz >> 1;

    /// <summary>Die Schrittweite der einzelnen Anpassung (<c>kNumMoveBits</c>).</summary>
    private const int VerschiebeBits = 5;

    /// <summary>Die Bereichsuntergrenze; darunter zieht der Dekoder ein Byte nach.</summary>
    private const uint Untergrenze = 1u << 24;

    /// <summary>Der gepackte Teil des Stroms samt fuehrendem Nullbyte.</summary>
    private readonly byte[] _daten;

    /// <summary>Die Grenze des gepackten Teils.</summary>
    private readonly int _ende;

    /// <summary>Die naechste zu lesende Stelle.</summary>
    private int _pos;

    /// <summary>Die Bereichsbreite.</summary>
    private uint _bereich;

    /// <summary>Der bisherige Code.</summary>
    private uint _code;

    /// <summary>
    /// Startet den Dekoder ueber einen eigenstaendigen Block.
    /// </summary>
    /// <param name="gepackt">Die gepackten Bytes, das erste muss 0 sein.</param>
    /// <exception cref="InvalidDataException">Der Strom ist zu kurz oder beginnt nicht mit 0.</exception>
    public LzmaRangeDecoder(ReadOnlySpan<byte> gepackt)
    {
        // Die Daten werden kopiert, weil die Spanne nicht ueber den Konstruktor hinaus gehalten werden kann.
        if (gepackt.Length < 5)
        {
            // Five bytes at least: the leading zero plus four bytes that load the initial code.
            throw new InvalidDataException("Der LZMA-Strom ist zu kurz fuer den Bereichskodierer.");
        }

        _daten = gepackt.ToArray();
        _ende = _daten.Length;
        if (_daten[0] != 0)
        {
            throw new InvalidDataException("Der LZMA-Strom beginnt nicht mit dem vorgeschriebenen Nullbyte.");
        }

        _pos = 1;
        _bereich = uint.MaxValue;
        _code = 0;
        // The code is loaded big-endian from bytes 1 to 4.
        for (int i = 0; i < 4; i++)
        {
            _code = (_code << 8) | NaechstesByte();
        }
    }

    /// <summary>Stelle hinter dem zuletzt gelesenen gepackten Byte.</summary>
    public int Verbraucht => _pos;

    /// <summary>
    /// Ob der Code auf null steht, wie es ein sauber beendeter Strom verlangt.
    /// </summary>
    public bool IstSauberBeendet => _code == 0;

    /// <summary>Entscheidet ein Bit nach der mit ihm gefuehrten Wahrscheinlichkeit und passt diese an.</summary>
    /// <param name="wahrscheinlichkeiten">Das Modellfeld.</param>
    /// <param name="stelle">Der Index im Modell.</param>
    /// <returns>0 oder 1.</returns>
    public int LiesBit(ushort[] wahrscheinlichkeiten, int stelle)
    {
        ushort prob = wahrscheinlichkeiten[stelle];
        // With the full range and starting probability 1024, the bound is about half the range.
        uint bound = (_bereich >> 11) * prob;
        int bit;
        if (_code < bound)
        {
            _bereich = bound;
            // Bit 0 moves the probability 1/32 toward 2048 (1024 becomes 1056) and bit 1 moves it
            // 1/32 toward 0 (1024 becomes 992). These formulas must match the encoder exactly.
            wahrscheinlichkeiten[stelle] = (ushort)(prob + ((WahrscheinlichkeitGanz - prob) >> VerschiebeBits));
            bit = 0;
        }
        else
        {
            _bereich -= bound;
            _code -= bound;
            wahrscheinlichkeiten[stelle] = (ushort)(prob - (prob >> VerschiebeBits));
            bit = 1;
        }

        Normalisiere();
        return bit;
    }

    /// <summary>Liest <paramref name="anzahl"/> direkte Bits ohne Wahrscheinlichkeit.</summary>
    public uint LiesDirekteBits(int anzahl)
    {
        uint wert = 0;
        for (int i = 0; i < anzahl; i++)
        {
            _bereich >>= 1;
            _code -= _bereich;
            // If subtracting half the range wrapped below zero, the top bit is set and the mask
            // becomes all ones, restoring the code; the bit is then 0.
            uint maske = 0u - (_code >> 31);
            _code += _bereich & maske;
            Normalisiere();
            // mask + 1 is 1 for mask 0 and wraps to 0 for an all-ones mask.
            wert = (wert << 1) + (maske + 1);
        }

        return wert;
    }

    /// <summary>
    /// Durchlaeuft einen Kontextbaum von der Wurzel her und liest so <paramref name="anzahlBits"/>
    /// hoechstwertige Bits.
    /// </summary>
    /// <param name="basis">Beginn des Baums im Modellfeld.</param>
    public int LiesBaum(ushort[] wahrscheinlichkeiten, int basis, int anzahlBits)
    {
        int index = 1;
        for (int i = 0; i < anzahlBits; i++)
        {
            index = (index << 1) + LiesBit(wahrscheinlichkeiten, basis + index);
        }

        // Removes the leading 1; three bits end at index 8–15 and give 0–7.
        return index - (1 << anzahlBits);
    }

    /// <summary>
    /// Wie <see cref="LiesBaum"/>, nur mit den niedrigstwertigen Bits zuerst.
    /// </summary>
    public int LiesBaumRueckwaerts(ushort[] wahrscheinlichkeiten, int basis, int anzahlBits)
    {
        int index = 1;
        int wert = 0;
        for (int i = 0; i < anzahlBits; i++)
        {
            int bit = LiesBit(wahrscheinlichkeiten, basis + index);
            index = (index << 1) + bit;
            wert |= bit << i;
        }

        return wert;
    }

    /// <summary>Setzt ein Feld an den <see cref="WahrscheinlichkeitStart"/> zurueck.</summary>
    public static void SetzeZurueck(ushort[] wahrscheinlichkeiten) =>
        Array.Fill(wahrscheinlichkeiten, WahrscheinlichkeitStart);

    private void Normalisiere()
    {
        // One shift suffices: after any decision the range stays at least 2^13·31, so eight more
        // bits bring it back above 2^24.
        if (_bereich < Untergrenze)
        {
            _bereich <<= 8;
            _code = (_code << 8) | NaechstesByte();
        }
    }

    private byte NaechstesByte()
    {
        // Running out of bytes is an error, not implicit zero padding.
        if (_pos >= _ende)
        {
            throw new InvalidDataException("Der LZMA-Strom endet mitten in einem Code.");
        }

        return _daten[_pos++];
    }
}
