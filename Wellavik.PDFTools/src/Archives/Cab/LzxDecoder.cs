/*
 * Decodes MS-LZX frames of one cabinet folder, at most 0x8000 bytes each, and keeps the window,
 * the three repeated offsets, the code lengths and the E8 translation state from one call to the
 * next, so the frames of a folder must go, in order, through a single instance. EntpackeBlock
 * reads the one-time header once, then alternates between LiesBlockkopf and a block decoder that
 * writes into the circular window. Huffman blocks decode literals and matches through the nested
 * canonical Huffman class, which pulls its bits through LiesBit. Uncompressed blocks copy input
 * bytes directly. Each finished frame is copied out of the window and undoes the E8 call
 * translation before it is returned.
 */
namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>
/// Der Entpacker von MS-LZX in der Form, in der CAB-Archive es verwenden.
/// </summary>
internal sealed class LzxDecoder
{
    /// <summary>
    /// Values of the 3-bit block type field that starts every block header; any other value is
    /// rejected.
    /// </summary>
    private const int BlockVerbatim = 1;
    private const int BlockAligned = 2;
    private const int BlockUncompressed = 3;

    /// <summary>Die Mindestgroesse einer Uebereinstimmung, die das Bitmuster ausdruecken kann.</summary>
    private const int MindestUebereinstimmung = 2;

    /// <summary>Die Groesse des entpackten Datenkastens im CAB-Archiv.</summary>
    private const int RahmenGroesse = 0x8000;

    /// <summary>
    /// Symbol counts of the pretree, the length tree and the aligned offset tree; the main tree's
    /// size depends on the window and is set in the constructor.
    /// </summary>
    private const int VorbaumElemente = 20;
    private const int LaengenbaumElemente = 249;
    private const int AusrichtbaumElemente = 8;

    /// <summary>
    /// Circular history buffer whose size is a power of two, so a free-running position masked with
    /// _fensterMaske is the index.
    /// </summary>
    private readonly byte[] _fenster;
    private readonly int _fensterMaske;
    private readonly byte[] _ausrichtLaengen = new byte[AusrichtbaumElemente];
    private readonly int _hauptbaumElemente;
    /// <summary>
    /// Code lengths persist across blocks and frames because the pretree codes each new length as a
    /// difference to the old one at the same position.
    /// </summary>
    private readonly byte[] _hauptLaengen;
    private readonly byte[] _laengenLaengen;

    private Huffman? _hauptbaum;
    private Huffman? _laengenbaum;
    private Huffman? _ausrichtbaum;

    /// <summary>Die letzten drei Abstaende, der Start ist die Vorgabe der LZX-Beschreibung.</summary>
    private uint _r0 = 1, _r1 = 1, _r2 = 1;

    /// <summary>Die Schreibposition im Fenster, laeuft frei weiter.</summary>
    private long _fensterPos;

    // Der Zustand ueber die Rahmen eines CAB-Archivs.
    private bool _kopfGelesen;
    /// <summary>
    /// The translation file size comes from the one-time header; _intelPosition is the absolute
    /// output offset of the current frame's first byte for that translation.
    /// </summary>
    private int _intelDateigroesse;
    private bool _intelBegonnen;
    private long _intelPosition;
    /// <summary>
    /// Output bytes returned before the current frame; the E8 translation stops once this reaches 1
    /// GiB.
    /// </summary>
    private long _ausgabePosition;

    // Der Zustand innerhalb eines Rahmens.
    private int _blockArt;
    /// <summary>
    /// Bytes still owed by the current block; a block may span frames, so this survives between
    /// calls.
    /// </summary>
    private long _blockRest;
    /// <summary>Ein unkomprimierter Block mit ungerader Laenge wird mit einem Fuellbyte ausgerichtet.</summary>
    private bool _ungeraderRohblock;
    /// <summary>
    /// The current frame's input and the bit reader over it; they are reset for every frame, so no
    /// bits carry over between frames.
    /// </summary>
    private ReadOnlyMemory<byte> _eingabe;
    private int _eingabePos;
    private uint _bitPuffer;
    private int _bitAnzahl;

    public LzxDecoder(int fensterBits)
    {
        // Window sizes from 2^15 to 2^21 are accepted; for example, 15 gives a 32768-byte window
        // and mask 0x7FFF.
        if (fensterBits is < 15 or > 21)
            throw new NotSupportedException($"LZX-Fenstergroesse 2^{fensterBits} wird nicht gelesen.");
        _fenster = new byte[1 << fensterBits];
        _fensterMaske = _fenster.Length - 1;
        // Die Zahl der Hauptsymbole haengt nur von der Fenstergroesse ab.
        var position_slots = fensterBits switch
        {
            15 => 30,
            16 => 32,
            17 => 34,
            18 => 36,
            19 => 38,
            20 => 42,
            _ => 50,
        };
        // Each position slot pairs with eight length headers; with 15 window bits this is 256 + 30
        // * 8 = 496 main symbols.
        _hauptbaumElemente = 256 + (position_slots << 3);
        _hauptLaengen = new byte[_hauptbaumElemente];
        _laengenLaengen = new byte[LaengenbaumElemente];
    }

    /// <summary>Entpackt einen Rahmen. Fenster und Abstaende bleiben fuer den naechsten Rahmen erhalten, eine Uebereinstimmung ueber die Rahmengrenze hinaus gilt als Fehler.</summary>
    public byte[] EntpackeBlock(ReadOnlySpan<byte> gepackt, int ausgepackteLaenge)
    {
        if (ausgepackteLaenge is < 0 or > RahmenGroesse)
            throw new InvalidDataException($"Ein LZX-Rahmen mit {ausgepackteLaenge} Bytes ist unmoeglich.");
        // The input is copied so that the bit reader can keep it in a field across the helper
        // calls of this frame.
        _eingabe = gepackt.ToArray();
        _eingabePos = 0;
        _bitPuffer = 0;
        _bitAnzahl = 0;
        // Marks where this frame starts in the window, so the frame's bytes can be read back after
        // matches have written them there.
        var startVon = _fensterPos;
        var ausgabe = new byte[ausgepackteLaenge];
        var verbleibend = ausgepackteLaenge;

        // Only the very first frame of the stream carries the header bit and the optional 32-bit
        // file size.
        if (!_kopfGelesen)
        {
            // Ein Bit sagt, ob danach 32 Bit Dateigroesse fuer die Sprungumrechnung folgen.
            _intelDateigroesse = LiesBits(1) != 0 ? (int)((LiesBits(16) << 16) | LiesBits(16)) : 0;
            _kopfGelesen = true;
        }

        while (verbleibend > 0)
        {
            if (_blockRest == 0) LiesBlockkopf();
            // Decoding is clipped to what both the block and the frame still need; the counters
            // are reduced before decoding, and any match overshoot is charged afterwards.
            var anteil = (int)Math.Min(_blockRest, verbleibend);
            _blockRest -= anteil;
            verbleibend -= anteil;
            var passiert = _blockArt switch
            {
                BlockVerbatim => EntpackeHuffman(anteil, ausgerichtet: false),
                BlockAligned => EntpackeHuffman(anteil, ausgerichtet: true),
                BlockUncompressed => EntpackeRoh(anteil),
                _ => throw new InvalidDataException($"Unbekannte LZX-Blockart {_blockArt}."),
            };
            // A match that crosses the requested count has already written extra bytes into the
            // window, so they must still fit into both the block and the frame.
            if (passiert > 0)
            {
                if (passiert > _blockRest)
                    throw new InvalidDataException("Eine LZX-Uebereinstimmung reicht ueber das Blockende hinaus.");
                _blockRest -= passiert;
                if (passiert > verbleibend)
                    throw new InvalidDataException("Eine LZX-Uebereinstimmung reicht ueber die Rahmengrenze hinaus.");
                verbleibend -= passiert;
            }
        }

        // Die Ausgabe ist der soeben ins Fenster geschriebene Bereich.
        for (var i = 0; i < ausgepackteLaenge; i++)
            ausgabe[i] = _fenster[(int)((startVon + i) & _fensterMaske)];
        // Translation runs on the finished frame after it has been copied out of the window, so
        // the window keeps the untranslated bytes that later matches copy.
        RechneSpruengeZurueck(ausgabe);
        _ausgabePosition += ausgepackteLaenge;
        return ausgabe;
    }

    /* -------------------------------------------------------- Blockkopf */

    private void LiesBlockkopf()
    {
        // After an uncompressed block of odd length, one pad byte is skipped before the next
        // header.
        if (_ungeraderRohblock)
        {
            _ungeraderRohblock = false;
            if (_eingabePos < _eingabe.Length) _eingabePos++;
        }
        _blockArt = (int)LiesBits(3);
        // The block size is 24 bits: the high 16 bits are read first, then the low 8.
        _blockRest = (LiesBits(16) << 8) | LiesBits(8);
        switch (_blockArt)
        {
            case BlockVerbatim:
                break;
            case BlockAligned:
                for (var i = 0; i < AusrichtbaumElemente; i++)
                    _ausrichtLaengen[i] = (byte)LiesBits(3);
                _ausrichtbaum = Huffman.Baue(_ausrichtLaengen, "LZX-Ausrichtbaum");
                break;
            case BlockUncompressed:
                // Ein unkomprimierter Block richtet den Bitstrom auf 16 Bit aus und bringt die drei Abstaende mit.
                _intelBegonnen = true;
                // After any read at most 15 bits stay buffered, all from the last 16-bit word
                // fetched. Dropping them aligns the reader to the next word; with nothing
                // buffered, one whole word of padding is consumed first.
                if (_bitAnzahl == 0) FuellePuffer(16);
                _bitAnzahl = 0;
                _bitPuffer = 0;
                _r0 = LiesRohWort32();
                _r1 = LiesRohWort32();
                _r2 = LiesRohWort32();
                // Remembers odd sizes so that LiesBlockkopf skips the pad byte after the raw data.
                _ungeraderRohblock = (_blockRest & 1) != 0;
                if (_blockRest <= 0) throw new InvalidDataException("Ein LZX-Block nennt die Laenge null.");
                return;
            default:
                throw new InvalidDataException($"Unbekannte LZX-Blockart {_blockArt}.");
        }
        // The literal part and the match part of the main tree each have their own pretree, read
        // by separate calls.
        LiesLaengen(_hauptLaengen, 0, 256);
        LiesLaengen(_hauptLaengen, 256, _hauptbaumElemente);
        _hauptbaum = Huffman.Baue(_hauptLaengen, "LZX-Hauptbaum");
        // Hat das Byte 0xE8 einen Code, beginnt die Sprungumrechnung.
        if (_hauptLaengen[0xE8] != 0) _intelBegonnen = true;
        LiesLaengen(_laengenLaengen, 0, LaengenbaumElemente);
        // A block without long matches may leave the length tree empty. It stays unset and is
        // only missed if a long match asks for it.
        _laengenbaum = Array.Exists(_laengenLaengen, l => l != 0)
            ? Huffman.Baue(_laengenLaengen, "LZX-Laengenbaum")
            : null;
        if (_blockRest <= 0) throw new InvalidDataException("Ein LZX-Block nennt die Laenge null.");
    }

    /// <summary>Liest einen Abschnitt der Codelaengen ueber den Vorbaum.</summary>
    private void LiesLaengen(byte[] laengen, int ab, int bis)
    {
        // Reads 20 four-bit pretree lengths, then expands pretree symbols into code lengths from
        // ab up to bis.
        Span<byte> vorbaum = stackalloc byte[VorbaumElemente];
        for (var i = 0; i < VorbaumElemente; i++)
            vorbaum[i] = (byte)LiesBits(4);
        var pre = Huffman.Baue(vorbaum, "LZX-Vorbaum");
        var pos = ab;
        while (pos < bis)
        {
            var z = pre.Lies(this);
            switch (z)
            {
                // Symbol 17 writes 4 to 19 zeros, symbol 18 writes 20 to 51 zeros, and symbol 19
                // writes 4 or 5 copies of one delta-coded length.
                case 17:
                    var nullen = (int)LiesBits(4) + 4;
                    Fuelle(laengen, ref pos, bis, nullen, 0);
                    break;
                case 18:
                    var nullen2 = (int)LiesBits(5) + VorbaumElemente;
                    Fuelle(laengen, ref pos, bis, nullen2, 0);
                    break;
                case 19:
                    var gleich = (int)LiesBits(1) + 4;
                    var vorbaumZ = pre.Lies(this);
                    if (vorbaumZ > 16) throw new InvalidDataException("Ungueltige LZX-Laengendifferenz nach Symbol 19.");
                    // Das Ergebnis ist immer kleiner als 17.
                    var neu = (byte)((laengen[pos] - vorbaumZ + 17) % 17);
                    Fuelle(laengen, ref pos, bis, gleich, neu);
                    break;
                default:
                    if (z > 16) throw new InvalidDataException($"Ungueltiges LZX-Vorbaum-Symbol {z}.");
                    // Die Differenz wird modulo 17 gerechnet.
                    laengen[pos] = (byte)((laengen[pos] - z + 17) % 17);
                    pos++;
                    break;
            }
        }
    }

    private static void Fuelle(byte[] laengen, ref int pos, int bis, int lauf, byte wert)
    {
        // A run longer than the space left in the current section is rejected instead of spilling
        // into the next one.
        if (lauf > bis - pos) throw new InvalidDataException("Ein LZX-Laengenlauf reicht ueber die Baumgroesse hinaus.");
        for (var i = 0; i < lauf; i++)
            laengen[pos++] = wert;
    }

    /* ------------------------------------------------- Verbatim und Aligned */

    private int EntpackeHuffman(int anzahl, bool ausgerichtet)
    {
        var hauptbaum = _hauptbaum ?? throw new InvalidDataException("LZX-Hauptbaum fehlt.");
        // Decodes until at least anzahl bytes are in the window; the last match may run past that,
        // and the overshoot is returned.
        var zielEnde = _fensterPos + anzahl;
        while (_fensterPos < zielEnde)
        {
            var sym = hauptbaum.Lies(this);
            if (sym < 256)
            {
                _fenster[(int)(_fensterPos++ & _fensterMaske)] = (byte)sym;
                continue;
            }
            // The low 3 bits give the length header and the rest the position slot. For example,
            // symbol 299 gives relativ 43, header 3 and so length 5, slot 5.
            var relativ = sym - 256;
            var anpassung = relativ & 7;
            var schlitz = relativ >> 3;
            // Nur der Laengenkopf 7 holt einen zweiten Teil der Laenge aus dem Laengenbaum.
            var uebereinstimmung = anpassung == 7
                ? (_laengenbaum ?? throw new InvalidDataException("LZX-Laengenbaum fehlt.")).Lies(this) + 7 + MindestUebereinstimmung
                : anpassung + MindestUebereinstimmung;
            uint abstand;
            if (schlitz > 2)
            {
                if (schlitz >= SchlitzBasis.Length)
                    throw new InvalidDataException($"LZX nennt den Abstandsschlitz {schlitz}, den es nicht gibt.");
                var zusatzbits = SchlitzZusatzbits[schlitz];
                uint verbat;
                // In aligned blocks, when there are at least 3 extra bits, the top bits come
                // verbatim and the lowest 3 bits come from the aligned tree; for example, 4 extra
                // bits become 1 raw bit plus one aligned symbol.
                if (ausgerichtet && zusatzbits >= 3)
                {
                    var hoch = LiesBits(zusatzbits - 3);
                    var niedrig = (uint)(_ausrichtbaum ?? throw new InvalidDataException("LZX-Ausrichtbaum fehlt.")).Lies(this);
                    verbat = (hoch << 3) + niedrig;
                }
                else
                {
                    verbat = LiesBits(zusatzbits);
                }
                // Slot 5 has base 6 and 1 extra bit, so the distance is 4 or 5; the subtraction of
                // 2 makes room for the three repeat slots.
                abstand = SchlitzBasis[schlitz] - 2 + verbat;
                // Nur echte Abstaende ruecken im Ring um.
                _r2 = _r1;
                _r1 = _r0;
                _r0 = abstand;
            }
            else if (schlitz == 0)
            {
                abstand = _r0;
            }
            else if (schlitz == 1)
            {
                abstand = _r1;
                _r1 = _r0;
                _r0 = abstand;
            }
            else
            {
                abstand = _r2;
                _r2 = _r0;
                _r0 = abstand;
            }
            // Ein Abstand von null oder ueber die Fenstergroesse hinaus ist ein kaputter Datenstrom.
            if (abstand == 0 || abstand > _fenster.Length)
                throw new InvalidDataException($"LZX nennt den Abstand {abstand}, den das Fenster nicht hergibt.");
            if (uebereinstimmung > RahmenGroesse) throw new InvalidDataException($"LZX nennt die Uebereinstimmungslaenge {uebereinstimmung}, die es nicht gibt.");
            // Copying byte by byte lets a match overlap its own output; distance 1 with length 5
            // repeats the last byte five times.
            var quelle = _fensterPos - abstand;
            for (var i = 0; i < uebereinstimmung; i++)
                _fenster[(int)((_fensterPos + i) & _fensterMaske)] = _fenster[(int)((quelle + i) & _fensterMaske)];
            _fensterPos += uebereinstimmung;
        }
        // The overshoot past zielEnde, zero when the target was hit exactly.
        return (int)(_fensterPos - zielEnde);
    }

    /* -------------------------------------------------------- Unkomprimiert */

    private int EntpackeRoh(int anzahl)
    {
        // Raw bytes are taken from the input at the byte position the bit reader left behind.
        if (anzahl > _eingabe.Length - _eingabePos)
            throw new InvalidDataException("Ein unkomprimierter LZX-Block reicht ueber das Ende der Eingabe hinaus.");
        var roh = _eingabe.Span.Slice(_eingabePos, anzahl);
        for (var i = 0; i < anzahl; i++)
            _fenster[(int)((_fensterPos + i) & _fensterMaske)] = roh[i];
        _eingabePos += anzahl;
        _fensterPos += anzahl;
        // Raw data never overshoots, so nothing is charged back.
        return 0;
    }

    /* ------------------------------------------------- Aufruf-Sprung-Umrechnung */

    /// <summary>
    /// Macht die Umrechnung der x86-Aufrufe hinter dem Byte 0xE8 rueckgaengig, die der Packer von relativen
    /// in absolute Ziele vorgenommen hat.
    /// </summary>
    private void RechneSpruengeZurueck(byte[] rahmen)
    {
        // Translation applies only while a nonzero file size is set and after a block has switched
        // it on; frames of 10 bytes or fewer, and output past 1 GiB, pass unchanged but still
        // advance the position.
        if (_intelDateigroesse == 0) _intelBegonnen = false;
        if (!_intelBegonnen || rahmen.Length <= 10 || _ausgabePosition >= 1024L * 1024 * 1024)
        {
            _intelPosition += rahmen.Length;
            return;
        }
        var position = (int)_intelPosition;
        var dateigroesse = _intelDateigroesse;
        var i = 0;
        // The last 10 bytes of the frame are not scanned, so a 4-byte operand never reaches past
        // the frame.
        var bis = rahmen.Length - 10;
        while (i < bis)
        {
            if (rahmen[i++] != 0xE8)
            {
                position++;
                continue;
            }
            int relativ = rahmen[i] | (rahmen[i + 1] << 8) | (rahmen[i + 2] << 16) | (rahmen[i + 3] << 24);
            // Values in [-position, dateigroesse) are converted back. For example, at position 100
            // with size 1000, stored 150 becomes 50 and stored -50 becomes 950; other values stay
            // as they are.
            if (relativ >= -position && relativ < dateigroesse)
            {
                var abs = relativ >= 0 ? relativ - position : relativ + dateigroesse;
                rahmen[i] = (byte)abs;
                rahmen[i + 1] = (byte)(abs >> 8);
                rahmen[i + 2] = (byte)(abs >> 16);
                rahmen[i + 3] = (byte)(abs >> 24);
            }
            i += 4;
            // The opcode and its 4-byte operand advance the offset by 5, and the operand bytes are
            // not scanned again.
            position += 5;
        }
        _intelPosition += rahmen.Length;
    }

    /* ------------------------------------------------------- Bitstrom */

    private void FuellePuffer(int bits)
    {
        // Little-endian 16-bit words are appended below the bits still held at the top of the
        // 32-bit buffer. Past the end of the input, zero words are supplied, and a single trailing
        // byte counts as the low byte of a word.
        while (_bitAnzahl < bits)
        {
            var eingabe = _eingabe.Span;
            uint wort = 0;
            if (_eingabePos + 1 < eingabe.Length)
            {
                wort = (uint)(eingabe[_eingabePos] | (eingabe[_eingabePos + 1] << 8));
                _eingabePos += 2;
            }
            else if (_eingabePos < eingabe.Length)
            {
                wort = eingabe[_eingabePos];
                _eingabePos = eingabe.Length;
            }
            _bitPuffer |= wort << (16 - _bitAnzahl);
            _bitAnzahl += 16;
        }
    }

    private uint LiesBits(int anzahl)
    {
        if (anzahl == 0) return 0;
        FuellePuffer(anzahl);
        // Bits come from the top of the buffer; for example, with 0xABCD0000 buffered, LiesBits(4)
        // returns 0xA.
        var erg = _bitPuffer >> (32 - anzahl);
        _bitPuffer <<= anzahl;
        _bitAnzahl -= anzahl;
        return erg;
    }

    internal int LiesBit()
    {
        FuellePuffer(1);
        var bit = _bitPuffer >> 31;
        _bitPuffer <<= 1;
        _bitAnzahl--;
        return (int)bit;
    }

    /// <summary>Ein 32-Bit-Wort, anders als im Bitstrom am Stueck statt Wort fuer Wort.</summary>
    private uint LiesRohWort32()
    {
        var eingabe = _eingabe.Span;
        // Four little-endian bytes are read straight from the input, bypassing the bit buffer that
        // LiesBlockkopf has just cleared.
        if (_eingabePos + 4 > eingabe.Length)
            throw new InvalidDataException("Ein unkomprimierter LZX-Block ist abgeschnitten.");
        int wert = eingabe[_eingabePos] | (eingabe[_eingabePos + 1] << 8) | (eingabe[_eingabePos + 2] << 16)
                   | (eingabe[_eingabePos + 3] << 24);
        _eingabePos += 4;
        return (uint)wert;
    }

    /* ------------------------------------------------------- Die Huffman-Baeume */

    /// <summary>
    /// Ein kanonischer Huffman-Dekoder: nach jedem Bit wird geprueft, ob der bisher gelesene Code schon zu einem
    /// Symbol gehoert.
    /// </summary>
    private sealed class Huffman
    {
        /// <summary>
        /// The number of codes for each length from 1 to 16, plus the symbols sorted by code length
        /// and then by symbol value, are all that canonical decoding needs.
        /// </summary>
        private readonly int[] _anzahlJeLaenge;
        private readonly int[] _symbole;
        private readonly int _maximalLaenge;

        private Huffman(int[] anzahlJeLaenge, int[] symbole, int maximalLaenge)
        {
            _anzahlJeLaenge = anzahlJeLaenge;
            _symbole = symbole;
            _maximalLaenge = maximalLaenge;
        }

        public static Huffman Baue(ReadOnlySpan<byte> laengen, string name)
        {
            // Codes of length 0 are left out; codes longer than 16 bits and trees with no used
            // symbol are rejected.
            var anzahlJeLaenge = new int[17];
            var maximalLaenge = 0;
            var belegt = 0;
            foreach (var laenge in laengen)
            {
                if (laenge > 16) throw new InvalidDataException($"{name}: Codelaenge {laenge} ist zu gross.");
                if (laenge == 0) continue;
                anzahlJeLaenge[laenge]++;
                belegt++;
                if (laenge > maximalLaenge) maximalLaenge = laenge;
            }
            if (belegt == 0) throw new InvalidDataException(name + ": kein einziges Symbol belegt.");
            // Die Codes duerfen den Codierraum nicht ueberbelegen, sonst ist der Datenstrom kaputt.
            var uebrig = 1;
            for (var bits = 1; bits <= maximalLaenge; bits++)
            {
                uebrig <<= 1;
                uebrig -= anzahlJeLaenge[bits];
                if (uebrig < 0) throw new InvalidDataException(name + ": die Codelaengen sind ueberbelegt.");
            }
            // Prefix sums give each length its first slot in the sorted symbol array.
            var naechster = new int[18];
            for (var bits = 1; bits <= maximalLaenge; bits++)
                naechster[bits + 1] = naechster[bits] + anzahlJeLaenge[bits];
            var symbole = new int[belegt];
            for (var symbol = 0; symbol < laengen.Length; symbol++)
            {
                var laenge = laengen[symbol];
                if (laenge != 0) symbole[naechster[laenge]++] = symbol;
            }
            return new Huffman(anzahlJeLaenge, symbole, maximalLaenge);
        }

        public int Lies(LzxDecoder leser)
        {
            var erstes_symbol = 0;
            var code = 0;
            var index = 0;
            // At each length, code minus the first code of that length picks a symbol if it falls
            // below that length's count. With lengths A=1, B=2, C=2, bit 0 gives A, and bits 1,1
            // give code 3 minus first code 2 = 1, which is C.
            for (var bits = 1; bits <= _maximalLaenge; bits++)
            {
                code |= leser.LiesBit();
                var anzahl = _anzahlJeLaenge[bits];
                if (code - erstes_symbol < anzahl) return _symbole[index + (code - erstes_symbol)];
                index += anzahl;
                erstes_symbol = (erstes_symbol + anzahl) << 1;
                code <<= 1;
            }
            // Reached when no symbol matches within the longest length, which can happen with an
            // incomplete tree.
            throw new InvalidDataException("Eine LZX-Bitfolge gehoert zu keinem Symbol.");
        }
    }

    /* ------------------------------------------- Die gemeinsamen Tabellen */

    /// <summary>Die Abstandsschlitze aus der LZX-Beschreibung.</summary>
    private static readonly uint[] SchlitzBasis =
    {
        0, 1, 2, 3, 4, 6, 8, 12, 16, 24, 32, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024, 1536, 2048, 3072,
        4096, 6144, 8192, 12288, 16384, 24576, 32768, 49152, 65536, 98304, 131072, 196608, 262144, 393216,
        524288, 655360, 786432, 917504, 1048576, 1179648, 1310720, 1441792, 1572864, 1703936, 1835008, 1966080, 2097152,
    };

    /// <summary>
    /// Extra verbatim bits for each position slot, used together with SchlitzBasis; a slot index
    /// past the 51 entries is rejected before lookup.
    /// </summary>
    private static readonly byte[] SchlitzZusatzbits =
    {
        0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13, 14, 14, 15,
        15, 16, 16, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17,
    };
}
