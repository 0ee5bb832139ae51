/*
 * Compresses a byte array into LZMA range-coded blocks. PackeAbschnitt walks the given range and,
 * at each position, weighs the four remembered distances, a hash-chain search and a one-step
 * lookahead, then emits a literal, short rep, rep or new match through the matching Schreibe
 * method. Each Schreibe method writes its decision bits into the shared LzmaModell probabilities
 * and then moves _zustand and the distance history _w0.._w3, so the order of bits and updates must
 * follow the LZMA decoding order exactly. Suche and Fuelle keep a hash chain over three-byte
 * prefixes that only grows forward. SetzeZustandZurueck resets the model and distance history but
 * not the chains.
 */
using System.Numerics;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Der LZMA-Kompressor, dessen Gegenstueck der <see cref="LzmaRangeDecoder"/> ist.
/// </summary>
internal sealed class LzmaPacker
{
    /// <summary>Die Zahl der Kettenglieder, die eine Suche hoechstens prueft.</summary>
    private const int Streuversuche = 64;

    /// <summary>Der kleinste Treffer der sich messbar lohnt.</summary>
    private const int MindestTrefferlaenge = 3;

    /// <summary>Die Quelle.</summary>
    private readonly byte[] _daten;

    /// <summary>Die Ketten: je Streuwert der juengste Ort.</summary>
    private readonly int[] _kopf;

    /// <summary>Die mit dem Ort eingereihte naechste Stufe.</summary>
    private readonly int[] _kette;

    /// <summary>Die Bitbreite des Kettenkopfs.</summary>
    private readonly int _streuBits;

    /// <summary>Der groesste zulaessige Abstand.</summary>
    private readonly int _woerterbuch;

    /// <summary>Die Orte die bereits eingereiht sind.</summary>
    private int _eingefuegtBis;

    /// <summary>Der bisherige Zustand.</summary>
    private int _zustand;

    /// <summary>Die vier letzten Abstaende.</summary>
    private int _w0, _w1, _w2, _w3;

    /// <summary>Die Zustandsmaschine und ihre Wahrscheinlichkeiten.</summary>
    private readonly LzmaModell _modell = new();

    public LzmaPacker(byte[] daten, byte eigenschaften, int woerterbuch)
    {
        _daten = daten;
        // A dictionary size of zero or less is raised to 1.
        _woerterbuch = Math.Max(woerterbuch, 1);
        // Properties must be applied before the reset below, because SetzeEigenschaften resizes
        // the literal table to 0x300 << (lc + lp), which the reset then fills; an invalid byte
        // throws InvalidDataException here.
        _modell.SetzeEigenschaften(eigenschaften);
        int bits = 16;
        // The hash width grows with the input from 16 up to at most 22 bits: for 100000 bytes the
        // loop stops at 17, since 2^17 = 131072 is the first power not below the length.
        while (bits < 22 && (1 << bits) < daten.Length)
        {
            bits++;
        }

        _streuBits = bits;
        _kopf = new int[1 << bits];
        // -1 marks an empty chain head, and Suche stops walking when it reaches it.
        Array.Fill(_kopf, -1);
        // There is one link per input position, holding the previous position with the same hash;
        // at least one slot is allocated, so an empty input still works.
        _kette = new int[Math.Max(daten.Length, 1)];
        SetzeZustandZurueck();
    }

    /// <summary>Das Eigenschaftsbyte im LZMA-Anzeigekopf des Stroms.</summary>
    public byte Eigenschaften => (byte)(_modell.Lc + 9 * _modell.Lp + 45 * _modell.Pb);

    /// <summary>
    /// Faengt das Modell von vorn an (Blockbeginn).
    /// </summary>
    public void SetzeZustandZurueck()
    {
        _zustand = 0;
        _w0 = _w1 = _w2 = _w3 = 0;
        _modell.SetzeZurueck();
    }

    /// <summary>
    /// Packt <c>[<paramref name="von"/>, <paramref name="bis"/>)</c> zu einem einzelnen Block.
    /// </summary>
    /// <param name="endmarke">Schreibt nach dem Abschnitt die Endmarke.</param>
    public byte[] PackeAbschnitt(int von, int bis, bool endmarke)
    {
        // Each call uses a fresh encoder, so the returned bytes form one self-contained
        // range-coded block, while the model, state and distances carry over from the previous
        // call unless SetzeZustandZurueck ran. Only pos bounds a distance, so matches may reach
        // back before von.
        var schreiber = new LzmaRangeEncoder();
        int i = von;
        while (i < bis)
        {
            // The position state is the low pb bits of the absolute position: with pb = 2,
            // position 13 gives 13 & 3 = 1.
            int posState = i & _modell.PositionsMaske;

            // Zunaechst die vier letzten Abstaende: eine Uebernahme kostet keinen neuen Abstand.
            int wiederholtLaenge = 0;
            int wiederholtBei = 0;
            bool unmittelbar = false;
            for (int k = 0; k < 4; k++)
            {
                int w = k switch { 0 => _w0, 1 => _w1, 2 => _w2, _ => _w3 };
                // Stored distances are one less than the real distance.
                int abstand = w + 1;
                int len = LaengeBei(i, abstand, bis);
                // Even a one-byte agreement at the last distance allows a short rep, which LZMA
                // codes without a length.
                if (k == 0 && len >= 1)
                {
                    unmittelbar = true;
                }

                // The strict comparison keeps the lowest index on ties; lower indexes need fewer
                // selector bits.
                if (len > wiederholtLaenge)
                {
                    wiederholtLaenge = len;
                    wiederholtBei = k;
                }
            }

            var (suchLaenge, suchAbstand) = Suche(i, bis);
            // A rep wins if it is at least two bytes long and at most one byte shorter than the
            // search result: rep 4 against match 5 takes the rep, but rep 4 against match 6 does
            // not.
            if (wiederholtLaenge >= LzmaModell.TrefferMindestlaenge && wiederholtLaenge + 1 >= suchLaenge)
            {
                SchreibeWiederholung(schreiber, wiederholtBei, wiederholtLaenge, posState);
                i += wiederholtLaenge;
                continue;
            }

            // Suche already returns (0, 0) below three bytes, so this only separates no match from
            // a match.
            if (suchLaenge >= MindestTrefferlaenge)
            {
                // Beginnt an der naechsten Stelle ein laengerer Treffer, wird zuerst ein Zeichen
                // geschrieben.
                if (suchLaenge < LzmaModell.TrefferHoechstlaenge && i + 1 < bis &&
                    Suche(i + 1, bis).Item1 > suchLaenge)
                {
                    SchreibeZeichen(schreiber, i, posState);
                    i++;
                    continue;
                }

                SchreibeTreffer(schreiber, suchLaenge, suchAbstand, posState);
                i += suchLaenge;
                continue;
            }

            // This point is reached only when no match and no rep won; a one-byte hit at the last
            // distance is then coded as a short rep instead of a literal.
            if (unmittelbar)
            {
                SchreibeKurzeWiederholung(schreiber, posState);
                i++;
                continue;
            }

            SchreibeZeichen(schreiber, i, posState);
            i++;
        }

        if (endmarke)
        {
            // The end marker uses the position state of the position just after the last coded
            // byte.
            SchreibeEndmarke(schreiber, i & _modell.PositionsMaske);
        }

        // Abschliessen flushes the five pending bytes of the range coder.
        return schreiber.Abschliessen();
    }

    /// <summary>
    /// Bildet aus einem um eins verminderten Abstand den Abstandssteckplatz
    /// (<c>LzmaEnc.c: GetPosSlot</c>), ohne von <see cref="LzmaRangeEncoder"/> abhaengig zu sein.
    /// </summary>
    internal static int SteckplatzVon(uint abstand)
    {
        // Distances 0 to 3 are their own slot.
        if (abstand < LzmaModell.StartPosModell)
        {
            return (int)abstand;
        }

        // The slot is twice the index of the top bit plus the bit just below it: 5 (101b) gives
        // 2*2+0 = 4, 6 (110b) gives 2*2+1 = 5, and uint.MaxValue gives 63.
        uint hoechstbit = (uint)BitOperations.Log2(abstand);
        return (int)((hoechstbit << 1) | ((abstand >> (int)(hoechstbit - 1)) & 1));
    }

    /// <summary>Schreibt ein Zeichen ueber das Zeichenmodell.</summary>
    private void SchreibeZeichen(
        LzmaRangeEncoder schreiber,
        int pos,
        int positionsZustand)
    {
        // A 0 at IstTreffer[state * 16 + posState] marks a literal.
        schreiber.SchreibeBit(_modell.IstTreffer, (_zustand << LzmaModell.PositionsBitsMax) + positionsZustand, 0);

        int zeichen = _daten[pos];
        int cur = pos > 0 ? _daten[pos - 1] : 0;
        // The literal context combines the low lp position bits with the top lc bits of the
        // previous byte. With lc = 3, lp = 0 and previous byte 0xE5, the index is 7 and the table
        // starts at 0x300 * 7 = 5376; at position 0 the previous byte counts as 0.
        int index = ((pos & _modell.ZeichenPositionsMaske) << _modell.Lc) + (cur >> (8 - _modell.Lc));
        int basis = 0x300 * index;

        // probe walks a 256-entry bit tree from 1, gaining one bit per step.
        int probe = 1;
        // States 7 and above follow a match or rep, so the byte at the last distance serves as
        // context until the first bit that differs from it.
        if (_zustand >= 7)
        {
            // State 7 or higher only arises after a match or rep whose distance was at most its
            // position, so this index stays inside the data.
            int nichtKennung = _daten[pos - _w0 - 1];
            int bit = 7;
            for (; bit >= 0; bit--)
            {
                int m = (nichtKennung >> bit) & 1;
                int b = (zeichen >> bit) & 1;
                // The match bit m picks the sub-table at offset 0x100 or 0x200.
                schreiber.SchreibeBit(_modell.Zeichen, basis + ((1 + m) << 8) + probe, b);
                probe = (probe << 1) | b;
                if (m != b)
                {
                    // break skips the loop's own decrement, so the bit just written is stepped
                    // past by hand before the plain loop continues.
                    bit--;
                    break;
                }
            }

            for (; bit >= 0; bit--)
            {
                int b = (zeichen >> bit) & 1;
                schreiber.SchreibeBit(_modell.Zeichen, basis + probe, b);
                probe = (probe << 1) | b;
            }
        }
        else
        {
            for (int bit = 7; bit >= 0; bit--)
            {
                int b = (zeichen >> bit) & 1;
                schreiber.SchreibeBit(_modell.Zeichen, basis + probe, b);
                probe = (probe << 1) | b;
            }
        }

        // After a literal, the state falls back toward the literal states 0 to 6.
        _zustand = LzmaModell.NachZeichen(_zustand);
    }

    /// <summary>Schreibt eine unmittelbar anliegende kurze Uebernahme.</summary>
    private void SchreibeKurzeWiederholung(LzmaRangeEncoder schreiber, int positionsZustand)
    {
        int zweig = (_zustand << LzmaModell.PositionsBitsMax) + positionsZustand;
        // Selector bits 1, 1, 0, 0 mean match, rep, last distance, and only one byte long.
        schreiber.SchreibeBit(_modell.IstTreffer, zweig, 1);
        schreiber.SchreibeBit(_modell.IstWiederholung, _zustand, 1);
        schreiber.SchreibeBit(_modell.IstWiederholungG0, _zustand, 0);
        schreiber.SchreibeBit(_modell.IstWiederholung0Lang, zweig, 0);
        // A short rep moves to state 9, or to 11 if the previous element was already a match or
        // rep.
        _zustand = _zustand < 7 ? 9 : 11;
    }

    /// <summary>Schreibt eine Uebernahme mit dem durch <paramref name="index"/> gemeinten Abstand.</summary>
    private void SchreibeWiederholung(
        LzmaRangeEncoder schreiber,
        int index,
        int laenge,
        int positionsZustand)
    {
        int zweig = (_zustand << LzmaModell.PositionsBitsMax) + positionsZustand;
        schreiber.SchreibeBit(_modell.IstTreffer, zweig, 1);
        schreiber.SchreibeBit(_modell.IstWiederholung, _zustand, 1);
        if (index == 0)
        {
            schreiber.SchreibeBit(_modell.IstWiederholungG0, _zustand, 0);
            schreiber.SchreibeBit(_modell.IstWiederholung0Lang, zweig, 1);
        }
        else
        {
            schreiber.SchreibeBit(_modell.IstWiederholungG0, _zustand, 1);
            if (index == 1)
            {
                schreiber.SchreibeBit(_modell.IstWiederholungG1, _zustand, 0);
            }
            else
            {
                schreiber.SchreibeBit(_modell.IstWiederholungG1, _zustand, 1);
                schreiber.SchreibeBit(_modell.IstWiederholungG2, _zustand, index == 2 ? 0 : 1);
            }

            // Index 3 falls to the default arm and takes _w3.
            int durch = index switch { 2 => _w2, 1 => _w1, _ => _w3 };
            // The used distance moves to the front and the ones ahead of it move back one slot,
            // while those behind it stay put: with index 2, _w3 keeps its value and _w0, _w1, _w2
            // become the old _w2, _w0, _w1.
            if (index == 3)
            {
                _w3 = _w2;
            }

            if (index >= 2)
            {
                _w2 = _w1;
            }

            _w1 = _w0;
            _w0 = durch;
        }

        // Rep lengths have their own length model, where 0 stands for length 2.
        _modell.WiederholLaenge.Schreibe(schreiber, laenge - LzmaModell.TrefferMindestlaenge, positionsZustand);
        _zustand = _zustand < 7 ? 8 : 11;
    }

    /// <summary>Schreibt einen neuen Treffer aus Laenge und Abstand.</summary>
    private void SchreibeTreffer(LzmaRangeEncoder schreiber, int laenge, int abstand, int positionsZustand)
    {
        schreiber.SchreibeBit(_modell.IstTreffer, (_zustand << LzmaModell.PositionsBitsMax) + positionsZustand, 1);
        schreiber.SchreibeBit(_modell.IstWiederholung, _zustand, 0);
        // A new match shifts all four distances back and drops the oldest one, _w3.
        _w3 = _w2;
        _w2 = _w1;
        _w1 = _w0;
        _w0 = abstand - 1;
        // The length comes before the distance, because the distance slot tree is chosen by the
        // length class.
        _modell.Laenge.Schreibe(schreiber, laenge - LzmaModell.TrefferMindestlaenge, positionsZustand);
        _zustand = _zustand < 7 ? 7 : 10;
        SchreibeAbstand(schreiber, (uint)(abstand - 1), laenge);
    }

    /// <summary>Schreibt die Endmarke des Stroms.</summary>
    private void SchreibeEndmarke(LzmaRangeEncoder schreiber, int positionsZustand)
    {
        // The end marker is coded as a match of length 2 with the largest distance, which lands in
        // slot 63 with 26 direct bits and 4 alignment bits.
        schreiber.SchreibeBit(_modell.IstTreffer, (_zustand << LzmaModell.PositionsBitsMax) + positionsZustand, 1);
        schreiber.SchreibeBit(_modell.IstWiederholung, _zustand, 0);
        _modell.Laenge.Schreibe(schreiber, 0, positionsZustand);
        _zustand = _zustand < 7 ? 7 : 10;
        // Abstand 2^32 - 1.
        SchreibeAbstand(schreiber, uint.MaxValue, 2);
    }

    /// <summary>Schreibt einen Abstand.</summary>
    private void SchreibeAbstand(LzmaRangeEncoder schreiber, uint abstand, int laenge)
    {
        int steckplatz = SteckplatzVon(abstand);
        // The slot tree has 64 leaves per length class: lengths 2, 3, 4 and 5 or more select
        // classes 0 to 3.
        schreiber.SchreibeBaum(
            _modell.PosSteckplatz,
            LzmaModell.LaengeZuPosZustand(laenge) << 6,
            6,
            steckplatz);
        if (steckplatz < LzmaModell.StartPosModell)
        {
            return;
        }

        // From slot 4, a slot carries (slot / 2 - 1) extra bits above a base of 2 or 3 shifted by
        // that count: slot 5 has one extra bit and base 6, so distance-minus-one 6 leaves rest 0.
        int anzahlBits = (steckplatz >> 1) - 1;
        uint basis = (uint)((2 | (steckplatz & 1)) << anzahlBits);
        uint rest = abstand - basis;
        // Slots 4 to 13 code the extra bits reversed in SpezialPos, each slot's tree starting at
        // basis - slot. From slot 14, whose base is 128, the high bits go direct and the low four
        // go through the shared alignment tree.
        if (steckplatz < LzmaModell.EndePosModell)
        {
            schreiber.SchreibeBaumRueckwaerts(
                _modell.SpezialPos,
                (int)basis - steckplatz,
                anzahlBits,
                (int)rest);
        }
        else
        {
            schreiber.SchreibeDirekteBits(rest >> LzmaModell.AusrichtungsBits, anzahlBits - LzmaModell.AusrichtungsBits);
            schreiber.SchreibeBaumRueckwaerts(
                _modell.Ausrichtung,
                0,
                LzmaModell.AusrichtungsBits,
                (int)rest & ((1 << LzmaModell.AusrichtungsBits) - 1));
        }
    }

    /// <summary>
    /// Die Laenge der Uebereinstimmung ab <paramref name="pos"/> mit der Stelle
    /// <paramref name="abstand"/> davor, hoechstens bis <paramref name="bis"/>.
    /// </summary>
    private int LaengeBei(int pos, int abstand, int bis)
    {
        // Distances that reach before the start of the data are rejected; the compared bytes may
        // overlap the ones being matched, as LZ copying allows.
        if (abstand <= 0 || abstand > pos)
        {
            return 0;
        }

        // A match is capped at 273 bytes and at the end of the range.
        int greifbar = Math.Min(LzmaModell.TrefferHoechstlaenge, bis - pos);
        int n = 0;
        while (n < greifbar && _daten[pos - abstand + n] == _daten[pos + n])
        {
            n++;
        }

        return n;
    }

    /// <summary>Sucht ueber die Streukette den laengsten Treffer ab <paramref name="pos"/>.</summary>
    private (int Laenge, int Abstand) Suche(int pos, int bis)
    {
        // All positions before pos are inserted first, so chains hold only earlier positions and
        // distances stay positive.
        Fuelle(pos);
        // The hash needs three bytes, so the last two positions of the range or of the data are
        // never searched.
        if (pos + 2 >= bis || pos + 2 >= _daten.Length)
        {
            return (0, 0);
        }

        int maximal = Math.Min(LzmaModell.TrefferHoechstlaenge, bis - pos);
        int besteLaenge = 0;
        int besterAbstand = 0;
        int ort = _kopf[Streuwert(pos)];
        int versuche = Streuversuche;
        // At most 64 chain links are tried.
        while (ort >= 0 && versuche-- > 0)
        {
            int abstand = pos - ort;
            // Chains run from newest to oldest position, so the first distance beyond the
            // dictionary ends the walk.
            if (abstand <= 0 || abstand > _woerterbuch)
            {
                break;
            }

            int laenge = LaengeBei(pos, abstand, bis);
            if (laenge > besteLaenge)
            {
                besteLaenge = laenge;
                besterAbstand = abstand;
                // A match of the greatest allowed length cannot be beaten.
                if (laenge >= maximal)
                {
                    break;
                }
            }

            ort = _kette[ort];
        }

        if (besteLaenge < MindestTrefferlaenge)
        {
            return (0, 0);
        }

        return (besteLaenge, besterAbstand);
    }

    /// <summary>Reiht alle bis <paramref name="bis"/> noch nicht eingereihten Orte ein.</summary>
    private void Fuelle(int bis)
    {
        while (_eingefuegtBis < bis)
        {
            int pos = _eingefuegtBis++;
            // Positions fewer than three bytes from the end have no hash and are not linked, but
            // _eingefuegtBis still moves past them.
            if (pos + 2 < _daten.Length)
            {
                int streuwert = Streuwert(pos);
                // Prepending keeps each chain ordered newest first.
                _kette[pos] = _kopf[streuwert];
                _kopf[streuwert] = pos;
            }
        }
    }

    /// <summary>Der Streuwert der drei Bytes ab <paramref name="pos"/>, <see cref="_streuBits"/> bitbreit.</summary>
    private int Streuwert(int pos)
    {
        // The three bytes are read little-endian, and the top _streuBits bits of the product
        // become the bucket index.
        uint wert = (uint)_daten[pos]
            | ((uint)_daten[pos + 1] << 8)
            | ((uint)_daten[pos + 2] << 16);
        return (int)(wert * 0x9E3779B1u >> (32 - _streuBits));
    }
}
