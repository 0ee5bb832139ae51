namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Der dem Dekoder gegenlaeufige Bereichskodierer nach <c>LzmaEnc.c</c>.
/// </summary>
/// <remarks>
/// Jede Entscheidung nimmt den Anteil des Bereichs, den ihre Wahrscheinlichkeit vorgibt; faellt
/// der Bereich unter 2^24, schiebt sich das oberste ausgereifte Byte aus oder laeuft in den
/// Uebertrag ueber zwischengehaltene Bytes. Der Abschluss legt fuenf letzte Bytes aufs Ergebnis.
/// </remarks>
public sealed class LzmaRangeEncoder
{
    /// <summary>Die Schrittweite der einzelnen Anpassung.</summary>
    private const int VerschiebeBits = 5;

    /// <summary>Die Bereichsuntergrenze.</summary>
    private const uint Untergrenze = 1u << 24;

    /// <summary>Die untere Bereichsgrenze samt moeglichem Uebertrag.</summary>
    private ulong _low;

    /// <summary>Das juengste bereits ausgereifte, noch von einem Uebertrag veraenderbare Byte.</summary>
    private byte _zwischenhalt;

    /// <summary>Die Bereichsbreite, anfangs <c>0xFFFFFFFF</c>.</summary>
    private uint _bereich = uint.MaxValue;

    /// <summary>Die schon nicht mehr veraenderbaren Stellen.</summary>
    private readonly List<byte> _ziel = [];

    /// <summary>
    /// Die Zahl der zwischengehaltenen Bytes samt <see cref="_zwischenhalt"/>.
    /// </summary>
    private long _zwischenhaltAnzahl = 1;

    /// <summary>Die bisher geschriebene Laenge.</summary>
    public int Laenge => _ziel.Count;

    /// <summary>Codiert ein Bit nach der anpassenden Wahrscheinlichkeit.</summary>
    public void SchreibeBit(ushort[] wahrscheinlichkeiten, int stelle, int bit)
    {
        ushort prob = wahrscheinlichkeiten[stelle];
        // The bound and the adaptation must match LzmaRangeDecoder.LiesBit exactly.
        uint grenze = (_bereich >> 11) * prob;
        if (bit == 0)
        {
            _bereich = grenze;
            wahrscheinlichkeiten[stelle] = (ushort)(prob + ((2048 - prob) >> VerschiebeBits));
        }
        else
        {
            // Bit 1 takes the upper part of the range, so the low end moves up by the bound.
            _low += grenze;
            _bereich -= grenze;
            wahrscheinlichkeiten[stelle] = (ushort)(prob - (prob >> VerschiebeBits));
        }

        while (_bereich < Untergrenze)
        {
            _bereich <<= 8;
            SchiebeAus();
        }
    }

    /// <summary>Codiert <paramref name="anzahl"/> Bits ohne Wahrscheinlichkeit von oben nach unten.</summary>
    public void SchreibeDirekteBits(uint wert, int anzahl)
    {
        for (int i = anzahl - 1; i >= 0; i--)
        {
            _bereich >>= 1;
            if (((wert >> i) & 1u) != 0)
            {
                // Bit 1 takes the upper half of the range.
                _low += _bereich;
            }

            while (_bereich < Untergrenze)
            {
                _bereich <<= 8;
                SchiebeAus();
            }
        }
    }

    /// <summary>Codiert einen Wert <paramref name="anzahlBits"/> Bits breit von der Wurzel des Baums her.</summary>
    public void SchreibeBaum(ushort[] wahrscheinlichkeiten, int basis, int anzahlBits, int wert)
    {
        int index = 1;
        for (int i = anzahlBits - 1; i >= 0; i--)
        {
            int bit = (wert >> i) & 1;
            SchreibeBit(wahrscheinlichkeiten, basis + index, bit);
            index = (index << 1) + bit;
        }
    }

    /// <summary>Wie <see cref="SchreibeBaum"/>, nur mit den niedrigstwertigen Bits zuerst.</summary>
    public void SchreibeBaumRueckwaerts(ushort[] wahrscheinlichkeiten, int basis, int anzahlBits, int wert)
    {
        int index = 1;
        for (int i = 0; i < anzahlBits; i++)
        {
            int bit = (wert >> i) & 1;
            SchreibeBit(wahrscheinlichkeiten, basis + index, bit);
            index = (index << 1) + bit;
        }
    }

    /// <summary>Legt die fuenf letzten Bytes aufs Ergebnis (<c>RangeEnc_FlushData</c>).</summary>
    public byte[] Abschliessen()
    {
        // Five shifts push out the four bytes of low and the held byte.
        for (int i = 0; i < 5; i++)
        {
            SchiebeAus();
        }

        return [.. _ziel];
    }

    private void SchiebeAus()
    {
        // A carry, or a top byte below 0xFF, means no later carry can reach the held bytes, so
        // they become final.
        if ((uint)(_low >> 32) != 0 || (uint)_low < 0xFF00_0000u)
        {
            // A carry adds 1 to the held byte, and each pending 0xFF turns into 0x00.
            byte uebertrag = (byte)(_low >> 32);
            byte wert = _zwischenhalt;
            do
            {
                // The first byte ever written is the initial held value 0; it is the leading zero
                // byte the decoder requires.
                _ziel.Add((byte)(wert + uebertrag));
                wert = 0xFF;
            }
            while (--_zwischenhaltAnzahl != 0);
            _zwischenhalt = (byte)(_low >> 24);
        }

        // Otherwise the top byte is 0xFF and stays pending, since a later carry may still change
        // it.
        _zwischenhaltAnzahl++;
        // Keeps the low 24 bits and shifts them up, dropping the top byte and the carry.
        _low = (_low & 0x00FF_FFFFul) << 8;
    }
}
