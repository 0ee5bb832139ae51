/*
 * Decodes a lossless, Huffman-coded JPEG byte stream (SOF3) into an interleaved raster of unsigned
 * 16-bit samples. Decode walks the markers in order and collects three things: the frame header
 * from ParseFrameHeader, DC Huffman tables from ParseHuffmanTabellen, and the restart interval. At
 * the first SOS it hands all of them to ParseScanUndDecode. That method pulls bits through
 * BitReader and turns each Huffman category into a signed difference with DecodeDifferenz. It adds
 * that difference to a prediction, taken either from the restart-start rules or from
 * ComputePrediction. SOF3 and the tables must come before SOS, because decoding starts at the
 * first SOS.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Dekodiert verlustfreie, Huffman-kodierte JPEG-Datenströme (SOF3) und erzeugt ein vorzeichenloses
/// 16-Bit-Raster. Unterstützt werden 2 bis 16 Bit pro Sample, ein bis vier Komponenten, die
/// Prädiktoren 1 bis 7, Restart-Intervalle sowie die Huffman-Tabellen 0 bis 3. Andere SOF-Typen,
/// arithmetisch kodierte Daten und Scans mit abweichender Komponentenzahl werden abgelehnt. Die
/// vollständige JPEG-Datei wird aus einem Span gelesen.
/// </summary>
public static class LosslessJpegDecoder
{
    /// <summary>
    /// Upper bound on width × height × components, checked before the sample array is allocated;
    /// for example 8000 × 8000 × 1 = 64,000,000 passes, while 8000 × 8001 × 1 is rejected.
    /// </summary>
    private const long MaximaleSampleAnzahl = 64_000_000;

    /// <summary>
    /// Decodiert ein Byte-Span mit einer verlustfreien JPEG-Datei.
    /// </summary>
    /// <param name="data">Die komplette JPEG-Datei als nur lesender Span.</param>
    /// <returns>
    /// Ein <see cref="LosslessJpegImage"/> mit einem linearen Raster von 16-Bit-Samples in
    /// Zeilen-, Spalten- und Komponentenreihenfolge.
    /// </returns>
    public static LosslessJpegImage Decode(ReadOnlySpan<byte> data)
    {
        // The stream needs at least four bytes and must open with SOI (0xFF 0xD8); the marker scan
        // then starts just after it.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
        {
            throw new InvalidDataException("DIA-TIFF-Bilddaten enthalten keine gültige JPEG-SOI-Kennung.");
        }

        // Sixteen slots so that any 4-bit table selector from SOS indexes safely; DHT only fills
        // slots 0–3, so selectors 4–15 find null and raise "not defined".
        HuffmanTable?[] tabellen = new HuffmanTable?[16];
        FrameHeader2? frame = null;
        int restartIntervall = 0;
        int position = 2;
        // A marker plus its two length bytes needs four bytes from position; bytes that are not
        // 0xFF are skipped one at a time until the next marker.
        while (position + 3 < data.Length)
        {
            if (data[position] != 0xFF)
            {
                position++;
                continue;
            }

            byte marker = data[position + 1];
            position += 2;
            // TEM (0x01) and SOI carry no length field, so only the two marker bytes are consumed.
            if (marker == 0x01 || marker == 0xD8)
            {
                continue;
            }

            // RST0–RST7 markers outside scan data have no payload either.
            if (marker >= 0xD0 && marker <= 0xD7)
            {
                continue;
            }

            // EOI, or too few bytes for a length field, ends the search and leads to the "no SOS"
            // exception below.
            if (marker == 0xD9 || position + 2 > data.Length)
            {
                break;
            }

            // The big-endian length counts its own two bytes; for example 0x000B leaves a 9-byte
            // payload starting after the length field.
            int segmentLaenge = (data[position] << 8) | data[position + 1];
            if (segmentLaenge < 2 || position + segmentLaenge > data.Length)
            {
                throw new InvalidDataException("Das JPEG-Segment im DIA-TIFF hat keine gültige Länge.");
            }

            ReadOnlySpan<byte> segment = data.Slice(position + 2, segmentLaenge - 2);
            switch (marker)
            {
                // A later SOF3 segment replaces an earlier frame header.
                case 0xC3:
                    frame = ParseFrameHeader(segment);
                    break;
                case 0xC4:
                    ParseHuffmanTabellen(segment, tabellen);
                    break;
                case 0xDD:
                    // DRI gives the restart interval in MCUs, which here is one pixel with all its
                    // components; a payload shorter than two bytes sets 0, meaning no restarts.
                    restartIntervall = segment.Length >= 2 ? (segment[0] << 8) | segment[1] : 0;
                    break;
                case 0xDA:
                    if (frame is null)
                    {
                        throw new InvalidDataException("Die JPEG-Bilddaten starten vor dem SOF3-Segment.");
                    }

                    // Entropy-coded data begins directly after the SOS segment, which is position
                    // + segmentLaenge.
                    return ParseScanUndDecode(data, position + segmentLaenge, segment, frame, tabellen, restartIntervall);
                case 0xCB:
                    throw new NotSupportedException("DIA-TIFF-Codestreams mit JPEG-Lossless-Kodierung 15 werden nicht unterstützt.");
                case 0xC0:
                case 0xC1:
                case 0xC2:
                case 0xC5:
                case 0xC6:
                case 0xC7:
                case 0xC9:
                case 0xCA:
                case 0xCD:
                case 0xCE:
                case 0xCF:
                    // Every other SOF type is rejected, and the message shows the marker minus
                    // 0xC0 (0xC2 → 2); markers not listed, such as APPn, DQT or COM, fall through
                    // and are skipped by their length.
                    throw new NotSupportedException($"Der JPEG-SOF-Start {marker - 0xC0} ist für DIA-TIFF-Daten nicht unterstütztes Format.");
            }

            position += segmentLaenge;
        }

        throw new InvalidDataException("Die DIA-TIFF-Bilddaten enthalten kein SOS-Segment.");
    }

    /// <summary>
    /// Segment layout: precision, height (2 bytes), width (2 bytes), component count, then 3 bytes
    /// per component (id, sampling factors, quantisation table).
    /// </summary>
    private static FrameHeader2 ParseFrameHeader(ReadOnlySpan<byte> segment)
    {
        if (segment.Length < 6)
        {
            throw new InvalidDataException("Der JPEG-Frame-Header im DIA-TIFF ist unvollständig.");
        }

        byte praezision = segment[0];
        int hoehe = (segment[1] << 8) | segment[2];
        int breite = (segment[3] << 8) | segment[4];
        byte anzahlKomponenten = segment[5];
        // A height of 0 is rejected, so the height must be known from the frame header.
        if (praezision is < 2 or > 16 || breite <= 0 || hoehe <= 0 || anzahlKomponenten is < 1 or > 4)
        {
            throw new InvalidDataException($"Ungültiger DIA-TIFF-Frame ({breite}x{hoehe}, {anzahlKomponenten} Komponenten, {praezision} Bit).");
        }

        // The long cast keeps the product from overflowing int: 65535 × 65535 × 4 exceeds
        // int.MaxValue.
        if ((long)breite * hoehe * anzahlKomponenten > MaximaleSampleAnzahl)
        {
            throw new InvalidDataException("Ein DIA-TIFF-Bild überschreitet die konfigurierte Sample-Grenze.");
        }

        // Each component needs 3 bytes, so for example 3 components need a 15-byte segment.
        if (segment.Length < 6 + (anzahlKomponenten * 3))
        {
            throw new InvalidDataException("Der JPEG-Frame im DIA-TIFF enthält zu wenige Komponenten-Parameter.");
        }

        int[] komponentenIds = new int[anzahlKomponenten];
        for (int i = 0; i < anzahlKomponenten; i++)
        {
            komponentenIds[i] = segment[6 + (i * 3)];
            // Sampling byte 0x11 means H = V = 1, so each MCU is exactly one pixel; the per-pixel
            // loop in ParseScanUndDecode relies on this.
            if (segment[7 + (i * 3)] != 0x11)
            {
                throw new NotSupportedException("DIA-TIFF-Codestreams mit abweichendem Samplingfaktor werden nicht untestützt.");
            }
        }

        return new FrameHeader2(breite, hoehe, anzahlKomponenten, praezision, komponentenIds);
    }

    /// <summary>
    /// A DHT segment may hold several tables one after another, so parsing repeats until the
    /// payload is used up.
    /// </summary>
    private static void ParseHuffmanTabellen(ReadOnlySpan<byte> segment, HuffmanTable?[] tables)
    {
        int position = 0;
        while (position < segment.Length)
        {
            // The Tc/Th byte holds the table id in its low nibble and the table class in its high
            // nibble.
            int tischId = segment[position] & 0x0F;
            int tischArt = segment[position] >> 4;
            position++;
            if (tischId > 3 || position + 16 > segment.Length)
            {
                throw new InvalidDataException("Die DHT-Tabelle im DIA-TIFF ist unvollständig oder verweist auf ein ungültiges Ziel.");
            }

            // Index 0 stays unused, so laengen[n] is the number of codes of length n bits.
            int[] laengen = new int[17];
            int symbolAnzahl = 0;
            for (int bits = 1; bits <= 16; bits++)
            {
                laengen[bits] = segment[position + bits - 1];
                symbolAnzahl += laengen[bits];
            }

            position += 16;
            if (position + symbolAnzahl > segment.Length)
            {
                throw new InvalidDataException("Die DHT-Tabelle im DIA-TIFF hat zu wenige Symbole.");
            }

            byte[] symbole = segment.Slice(position, symbolAnzahl).ToArray();
            position += symbolAnzahl;
            // Only class 0 (DC) tables are stored; other classes are still read so that position
            // advances past them, and a repeated id overwrites the earlier table.
            if (tischArt == 0)
            {
                tables[tischId] = HuffmanTable.Build(laengen, symbole);
            }
        }
    }

    /// <summary>
    /// SOS payload: component count Ns, then Ns pairs (component selector, table selectors), then
    /// the predictor (Ss), Se, and a byte whose low nibble is the point transform.
    /// </summary>
    private static LosslessJpegImage ParseScanUndDecode(
        ReadOnlySpan<byte> data,
        int scanDatenStart,
        ReadOnlySpan<byte> scanHeader,
        FrameHeader2 frame,
        HuffmanTable?[] tables,
        int restartIntervall)
    {
        if (scanHeader.Length < 1)
        {
            throw new InvalidDataException("Das SOS-Segment im DIA-TIFF ist unvollständig.");
        }

        byte anzahlKomponenten = scanHeader[0];
        // The scan must cover all frame components at once, and the payload must hold 1 + 2·Ns + 3
        // bytes, for example 10 bytes for Ns = 3.
        if (anzahlKomponenten != frame.ComponentCount || scanHeader.Length < 1 + (anzahlKomponenten * 2) + 3)
        {
            throw new NotSupportedException("DIA-TIFF-Codestreams mit Multi-Scan- oder partiellen Komponentenlisten werden nicht untestützt.");
        }

        HuffmanTable[] komponentenTables = new HuffmanTable[anzahlKomponenten];
        for (int i = 0; i < anzahlKomponenten; i++)
        {
            // The high nibble is the DC table selector; scan entries are assigned to components in
            // frame order, and the component selector byte is not compared.
            int tabellenSelector = scanHeader[2 + (i * 2)] >> 4;
            komponentenTables[i] = tables[tabellenSelector]
                ?? throw new InvalidDataException($"Die JPEG-Tabelle {tabellenSelector} im DIA-TIFF ist nicht definiert.");
        }

        byte praediktor = scanHeader[1 + (anzahlKomponenten * 2)];
        int punkttransformation = scanHeader[3 + (anzahlKomponenten * 2)] & 0x0F;
        if (praediktor is < 1 or > 7)
        {
            throw new InvalidDataException($"Der DIA-TIFF-JPEG-Verwendungsprädiktor {praediktor} wird nicht untestützt.");
        }

        ushort[] samples = new ushort[frame.Width * frame.Height * frame.ComponentCount];
        BitReader reader = new(data, scanDatenStart);
        // Default prediction 2^(P − Pt − 1), for example 2048 for 12-bit data with point transform
        // 0.
        int punktValue = 1 << (frame.Precision - punkttransformation - 1);
        // Samples per row, with components interleaved per pixel.
        int zeilenPuffer = frame.Width * frame.ComponentCount;
        int restartZaehler = 0;
        // Row and column of the pixel where decoding last started or restarted; they start at 0,0,
        // so the image's first pixel is handled like a restart.
        int restartZeile = 0;
        int restartSpalte = 0;
        for (int zeile = 0; zeile < frame.Height; zeile++)
        {
            for (int spalte = 0; spalte < frame.Width; spalte++)
            {
                // After restartIntervall pixels the reader drops its partial byte and moves past
                // the next RST marker, and the prediction chain starts again at the current pixel.
                if (restartIntervall > 0 && restartZaehler == restartIntervall)
                {
                    reader.SkipToRestartMarker();
                    restartZaehler = 0;
                    restartZeile = zeile;
                    restartSpalte = spalte;
                }

                for (int komponente = 0; komponente < frame.ComponentCount; komponente++)
                {
                    int index = (zeile * zeilenPuffer) + (spalte * frame.ComponentCount) + komponente;
                    int diferenz = DecodeDifferenz(ref reader, komponentenTables[komponente]);
                    // The first pixel after a (re)start gets the default value, the rest of that
                    // row uses its left neighbour, and every other pixel goes through
                    // ComputePrediction.
                    int prediction = zeile == restartZeile && spalte == restartSpalte ? punktValue
                        : zeile == restartZeile && spalte > 0 ? samples[index - frame.ComponentCount]
                        : ComputePrediction(samples, spalte, zeile, komponente, frame, zeilenPuffer, praediktor, punktValue);
                    // The sum wraps modulo 65536; for example prediction 65535 plus difference 1
                    // gives 0, and difference 32768 flips the top bit.
                    samples[index] = (ushort)((prediction + diferenz) & 0xFFFF);
                }

                // The count is per pixel because each pixel is one MCU.
                restartZaehler++;
            }
        }

        // The point transform is undone by shifting left Pt bits; for example 0x0123 with Pt = 2
        // becomes 0x048C.
        if (punkttransformation > 0)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (ushort)((samples[i] << punkttransformation) & 0xFFFF);
            }
        }

        return new LosslessJpegImage(frame.Width, frame.Height, frame.ComponentCount, frame.Precision, samples);
    }

    /// <summary>
    /// Column 0 always takes the sample above, and row 0 always takes the left sample, whatever the
    /// predictor; only inner pixels use praediktor.
    /// </summary>
    private static int ComputePrediction(
        ushort[] samples,
        int spalte,
        int zeile,
        int komponente,
        FrameHeader2 frame,
        int zeilenPuffer,
        byte praediktor,
        int defaultWert)
    {
        if (spalte == 0)
        {
            return zeile == 0 ? defaultWert : samples[((zeile - 1) * zeilenPuffer) + komponente];
        }

        int links = samples[(zeile * zeilenPuffer) + ((spalte - 1) * frame.ComponentCount) + komponente];
        if (zeile == 0)
        {
            return links;
        }

        int oben = samples[((zeile - 1) * zeilenPuffer) + (spalte * frame.ComponentCount) + komponente];
        int obenLinks = samples[((zeile - 1) * zeilenPuffer) + ((spalte - 1) * frame.ComponentCount) + komponente];
        // With links = 100, oben = 120 and obenLinks = 110, predictor 4 gives 110 and predictor 5
        // gives 105; the shifts are arithmetic, so (−3) >> 1 is −2, and 7 averages the two
        // neighbours.
        return praediktor switch
        {
            1 => links,
            2 => oben,
            3 => obenLinks,
            4 => links + oben - obenLinks,
            5 => links + ((oben - obenLinks) >> 1),
            6 => oben + ((links - obenLinks) >> 1),
            _ => (links + oben) >> 1
        };
    }

    /// <summary>
    /// The Huffman symbol is the category, the number of extra bits that follow.
    /// </summary>
    private static int DecodeDifferenz(ref BitReader reader, HuffmanTable tabelle)
    {
        int kategorie = tabelle.Decode2(ref reader);
        if (kategorie == 0)
        {
            return 0;
        }

        // Category 16 stands for 32768 and has no extra bits.
        if (kategorie == 16)
        {
            return 32_768;
        }

        int wert = reader.ReadBits(kategorie);
        // If the leading extra bit is 1 the value is positive as read, otherwise it is negative;
        // for category 3, bits 101 give 5 and bits 010 give 2 − 8 + 1 = −5.
        return wert >= (1 << (kategorie - 1)) ? wert : wert - (1 << kategorie) + 1;
    }

    private sealed record FrameHeader2(int Width, int Height, int ComponentCount, int Precision, int[] ComponentIds);

    /// <summary>
    /// Canonical Huffman decoding: for each code length, _minCode and _maxCode hold the first and
    /// last code and _index the position of the first symbol of that length (_maxCode is −1 when no
    /// code has that length).
    /// </summary>
    private sealed class HuffmanTable
    {
        private readonly byte[] _symbols;
        private readonly int[] _minCode = new int[17];
        private readonly int[] _maxCode = new int[17];
        private readonly int[] _index = new int[17];

        private HuffmanTable(byte[] symbols)
        {
            _symbols = symbols;
        }

        /// <summary>
        /// Codes are handed out in increasing order; with two codes of length 2 and one of length
        /// 3, the codes are 00, 01 and 100.
        /// </summary>
        public static HuffmanTable Build(int[] lengths, byte[] symbols)
        {
            HuffmanTable tabelle = new(symbols);
            int code = 0;
            int symbolIndex = 0;
            for (int bits = 1; bits <= 16; bits++)
            {
                tabelle._index[bits] = symbolIndex;
                tabelle._minCode[bits] = code;
                code += lengths[bits];
                symbolIndex += lengths[bits];
                tabelle._maxCode[bits] = lengths[bits] > 0 ? code - 1 : -1;
                // Shifting left moves to the first code of the next length.
                code <<= 1;
            }

            return tabelle;
        }

        public int Decode2(ref BitReader reader)
        {
            int code = 0;
            // Bits are read most significant first, one at a time, until the code falls in the
            // range of its length; a code not matched after 16 bits is invalid.
            for (int bits = 1; bits <= 16; bits++)
            {
                code = (code << 1) | reader.ReadBit();
                if (_maxCode[bits] >= 0 && code <= _maxCode[bits] && code >= _minCode[bits])
                {
                    int offset = _index[bits] + code - _minCode[bits];
                    if (offset < 0 || offset >= _symbols.Length)
                    {
                        throw new InvalidDataException("Die JPEG-Huffman-Kodierung im DIA-TIFF verweist außerhalb der Tabelle.");
                    }

                    return _symbols[offset];
                }
            }

            throw new InvalidDataException("Die JPEG-Huffman-Kodierung im DIA-TIFF enthält einen ungültigen Code.");
        }
    }

    /// <summary>
    /// Reads entropy-coded bits most significant first from the whole file span, starting at the
    /// scan data.
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> scanDaten;
        private int bytePosition;
        private int currentByte;
        private int usedBits;

        public BitReader(ReadOnlySpan<byte> data, int startPosition)
        {
            scanDaten = data;
            bytePosition = startPosition;
            currentByte = 0;
            usedBits = 0;
        }

        public int ReadBit()
        {
            if (usedBits == 0)
            {
                if (bytePosition >= scanDaten.Length)
                {
                    return 0;
                }

                byte nextByte = scanDaten[bytePosition++];
                // 0xFF followed by 0x00 is a stuffed 0xFF data byte; the 0x00 is skipped.
                if (nextByte == 0xFF)
                {
                    if (bytePosition < scanDaten.Length && scanDaten[bytePosition] == 0x00)
                    {
                        bytePosition++;
                    }
                    else
                    {
                        // Any other byte after 0xFF is a marker: the position steps back onto it
                        // and 0 is returned. usedBits stays 0, so later calls keep returning 0
                        // bits, and the same happens past the end of the data.
                        bytePosition--;
                        return 0;
                    }
                }

                currentByte = nextByte;
                usedBits = 8;
            }

            usedBits--;
            return (currentByte >> usedBits) & 1;
        }

        public int ReadBits(int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 1) | ReadBit();
            }

            return value;
        }

        /// <summary>
        /// Drops the remaining bits of the current byte, then moves past the next FF D0–D7 pair; if
        /// none is found the position stops at the last byte.
        /// </summary>
        public void SkipToRestartMarker()
        {
            usedBits = 0;
            while (bytePosition + 1 < scanDaten.Length)
            {
                if (scanDaten[bytePosition] == 0xFF && scanDaten[bytePosition + 1] is >= 0xD0 and <= 0xD7)
                {
                    bytePosition += 2;
                    return;
                }

                bytePosition++;
            }
        }
    }
}
