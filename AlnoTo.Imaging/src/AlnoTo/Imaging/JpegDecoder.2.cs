/*
 * Decodes a JPEG byte stream into a DecodedImage. ParseFrame walks the segments from SOI and
 * gathers quantization, Huffman, restart, Adobe and arithmetic-conditioning settings into local
 * state, which each later scan sees as it stands at that point. The SOF segment creates a
 * JpegFrame. Each SOS hands its entropy data to JpegFrame.DecodeScan, which decodes Huffman or
 * arithmetic, sequential or progressive data into per-component coefficient buffers that persist
 * from scan to scan. At EOI or end of data the frame is finished with the quantization tables then
 * in force, and ToImage upsamples each component and builds grayscale, RGB or CMYK pixels.
 */
namespace AlnoTo.Imaging;

/// <summary>Baseline-, Progressive- und arithmetisch kodierter JPEG-Dekoder.</summary>
public static partial class JpegDecoder
{
    /// <summary>Obergrenze der Bildpixel (Breite x Hoehe).</summary>
    public const int MaxPixels = 64_000_000;

    /// <summary>Liefert true, wenn das JPEG vor dem ersten Scan einen progressiven Frame-Header traegt.</summary>
    public static bool IsProgressive(ReadOnlyMemory<byte> data)
    {
        // Requires the SOI bytes FF D8 at the start. Shorter or different input is reported as not
        // progressive instead of being rejected.
        ReadOnlySpan<byte> s = data.Span;
        if (s.Length < 2 || s[0] != 0xFF || s[1] != 0xD8)
            return false;

        int p = 2;
        // The loop needs four bytes at p, the marker plus two length bytes, so the length read
        // below stays inside the span. A marker in the last three bytes ends the search with
        // false.
        while (p + 3 < s.Length)
        {
            // Non-FF bytes and FF fill bytes are stepped over one at a time, so stray bytes
            // between segments do not stop the search. In a run such as FF FF C2, the marker is
            // found at the last FF.
            if (s[p] != 0xFF || s[p + 1] == 0xFF)
            {
                p++;
                continue;
            }

            byte marker = s[p + 1];
            // Standalone markers (TEM, SOI, EOI, RST0 to RST7) have no length field and are
            // skipped by their two bytes only.
            if (marker == 0x01 || marker == 0xD8 || marker == 0xD9 || (marker >= 0xD0 && marker <= 0xD7))
            {
                p += 2;
                continue;
            }

            // Counts the differential progressive types as progressive too, although ParseFrame
            // refuses to decode them, so true does not mean Decode will succeed.
            if (marker is 0xC2 or 0xC6 or 0xCA or 0xCE)
                return true;
            // Reaching the first scan without a progressive frame header gives false; frame
            // headers after it are not looked at.
            if (marker == 0xDA)
                return false;

            // Big-endian segment length, which counts its own two bytes but not the marker. For
            // example, an APP0 segment with length 16 advances p by 18 to the next marker.
            int length = (s[p + 2] << 8) | s[p + 3];
            // A length below 2 could not move p past its own length field, so the search ends
            // there.
            if (length < 2)
                return false;

            p += 2 + length;
        }

        return false;
    }

    /// <summary>Dekodiert rohe Bytes in Pixelpuffer.</summary>
    public static DecodedImage Decode(ReadOnlyMemory<byte> data) => ParseFrame(data).ToImage();

    /// <summary>
    /// Entry k is the row-major position, inside an 8x8 block, of the k-th coefficient in zigzag
    /// order. For example, entry 2 is 8, which is row 1, column 0.
    /// </summary>
    private static readonly int[] ZigZag = new int[64]
    {
         0,  1,  8, 16,  9,  2,  3, 10,
        17, 24, 32, 25, 18, 11,  4,  5,
        12, 19, 26, 33, 40, 48, 41, 34,
        27, 20, 13,  6,  7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36,
        29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46,
        53, 60, 61, 54, 47, 55, 62, 63,
    };

    /// <summary>
    /// Reads segments strictly in sequence. Tables and settings are kept in locals and handed to
    /// each scan when its SOS arrives, so a DHT or DQT between scans affects only the scans after
    /// it.
    /// </summary>
    private static JpegFrame ParseFrame(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < 2 || span[0] != 0xFF || span[1] != 0xD8)
            throw new InvalidDataException("Kein JPEG (SOI-Marker fehlt).");

        // All tables are indexed by the 0 to 3 selectors that the segments carry. A later DQT or
        // DHT with the same selector overwrites the entry.
        int[][] quantTables = new int[4][];
        JpegHuffmanTable[] dcTables = new JpegHuffmanTable[4];
        JpegHuffmanTable[] acTables = new JpegHuffmanTable[4];
        // Arithmetic conditioning per table index: DC lower bound L starts at 0, upper bound U at
        // 1, and AC Kx at 5. A DAC segment replaces single entries.
        int[] arithDcL = new int[4];
        int[] arithDcU = new int[4];
        for (int i = 0; i < 4; i++)
            arithDcU[i] = 1;
        int[] arithAcKx = new int[4];
        for (int i = 0; i < 4; i++)
            arithAcKx[i] = 5;

        int restartInterval = 0;
        // -1 means that no Adobe APP14 segment has been seen. The value is copied into the frame
        // when SOF is read, so an APP14 placed after SOF does not affect that frame.
        int adobeTransform = -1;
        JpegFrame? frame = null;

        // Ein JPEG kann mehr als einen Scan tragen. Die Frame-Deklaration gilt fuer alle
        // Scans derselben Datei.
        int pos = 2;
        // Each pass handles the marker at pos. Table segments fall through to the length-based
        // advance at the bottom, while SOS moves pos past its entropy data itself.
        while (true)
        {
            // Running out of bytes without EOI is accepted once a frame exists, so truncated files
            // still yield whatever the decoded scans produced.
            if (pos + 1 >= span.Length)
            {
                if (frame == null)
                    throw new InvalidDataException("JPEG endet vor dem Bilddaten-Scan (SOS fehlt).");
                frame.Finish(quantTables);
                return frame;
            }

            // Between segments only marker bytes are accepted. Any stray byte aborts decoding,
            // unlike in IsProgressive, which skips such bytes.
            if (span[pos] != 0xFF)
                throw new InvalidDataException($"Erwartet wurde ein Markerbyte 0xFF, gefunden 0x{span[pos]:X2}.");

            byte marker = span[pos + 1];
            // In FF FF the first FF is fill. pos moves by one, so the next FF is read as the start
            // of the marker.
            if (marker == 0xFF)
            {
                // Markerfuellung ist erlaubt.
                pos++;
                continue;
            }

            if (marker == 0xD9)
            {
                if (frame == null)
                    throw new InvalidDataException("JPEG endet (EOI) ohne Bilddaten-Scan.");
                frame.Finish(quantTables);
                return frame;
            }

            // TEM and stray RST markers outside entropy data carry no length and are passed over.
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
            {
                // Autonome Marker ohne Laengenfeld.
                pos += 2;
                continue;
            }

            // Both length bytes at pos+2 and pos+3 must exist before they are read.
            if (pos + 3 >= span.Length)
                throw new InvalidDataException("JPEG-Segment ist abgeschnitten.");

            int length = (span[pos + 2] << 8) | span[pos + 3];
            // Rejects lengths too short to cover the length field and segments that reach past the
            // end. For example, FF DB 00 43 gives length 67, which is a 65-byte body right after
            // the length field.
            if (length < 2 || pos + 2 + length > span.Length)
                throw new InvalidDataException("Ungueltige oder abgeschnittene JPEG-Segmentlaenge.");

            ReadOnlySpan<byte> body = span.Slice(pos + 4, length - 2);

            switch (marker)
            {
                case 0xDB: // DQT
                    ReadQuantizationTables(body, quantTables);
                    break;
                case 0xC4: // DHT
                    ReadHuffmanTables(body, dcTables, acTables);
                    break;
                case 0xDD: // DRI
                    // Restart interval counted in MCUs, or in blocks in single-component scans. 0
                    // disables restart handling in the scan loops.
                    if (body.Length < 2)
                        throw new InvalidDataException("DRI-Segment ist zu kurz.");
                    restartInterval = (body[0] << 8) | body[1];
                    break;
                case 0xEE: // APP14 (Adobe)
                    // Only the transform byte at offset 11 of an APP14 body that begins with
                    // "Adobe" is kept. It selects the color conversion in ToImage.
                    if (body.Length >= 12 && body.Slice(0, 5).SequenceEqual("Adobe"u8))
                        adobeTransform = body[11];
                    break;
                case 0xC0: // SOF0 Baseline
                case 0xC1: // SOF1 erweitert
                case 0xC2: // SOF2 progressiv
                    // SOF0 and SOF1 decode alike as sequential Huffman. A second SOF replaces the
                    // frame object, and coefficients decoded into the earlier one are no longer
                    // referenced.
                    frame = ReadFrameHeader(body, adobeTransform, marker == 0xC2, false);
                    break;
                case 0xC9: // SOF9 sequential, arithmetisch kodiert
                case 0xCA: // SOF10 progressiv, arithmetisch kodiert
                    // The arithmetic flag routes every scan of this frame through
                    // JpegArithmeticDecoder; the progressive flag works as in the Huffman case.
                    frame = ReadFrameHeader(body, adobeTransform, marker == 0xCA, true);
                    break;
                case 0xC6: // SOF6 differentiell Huffman
                case 0xCE: // SOF14 differentiell progressiv
                    throw new NotSupportedException("Differentielle JPEGs (SOF6/SOF14) werden nicht dekodiert. Das Bild muss unveraendert weiterverwendet werden.");
                case 0xC3: // SOF3 verlustfrei
                case 0xC5: // SOF5 differentiell sequenziell
                case 0xC7: // SOF7 differentiell verlustfrei
                case 0xCB: // SOF11 verlustfrei arithmetisch
                case 0xCD: // SOF13 differentiell sequenziell arithmetisch
                case 0xCF: // SOF15 differentiell verlustfrei arithmetisch
                    // marker - 0xC0 gives the SOF number for the message; for example, 0xCB gives
                    // SOF11.
                    throw new NotSupportedException($"JPEG-Frametyp SOF{marker - 0xC0} (verlustfrei/differentiell) wird nicht unterstuetzt.");
                case 0xCC: // DAC
                    // Updates the arithmetic arrays in place. A model reads L, U or Kx only when a
                    // scan first uses that table index.
                    ReadArithmeticConditioning(body, arithDcL, arithDcU, arithAcKx);
                    break;
                case 0xDA: // SOS
                {
                    if (frame == null)
                        throw new InvalidDataException("Bilddaten-Scan (SOS) ohne vorangehenden Frame-Header (SOF).");
                    // The entropy-coded data begins directly after the SOS segment.
                    int entropyStart = pos + 2 + length;
                    frame.DecodeScan(data, body, entropyStart, dcTables, acTables,
                        restartInterval, arithDcL, arithDcU, arithAcKx);
                    // The scan decoder does not report where it stopped, so the next marker is
                    // found by scanning the bytes. continue skips the length-based advance below.
                    pos = FindNextMarker(span, entropyStart);
                    continue;
                }
                default:
                    // Anwendungs- und Kommentarsegmente werden ohne Wirkung auf die Bildqualitaet uebergangen.
                    break;
            }

            // Marker (2 bytes) plus a segment whose length already includes its own two length
            // bytes.
            pos += 2 + length;
        }
    }

    // Entropiedaten des laufenden Scans ueberspringen; eingebettete Restart-Marker und Markerfuellung
    // bleiben Entropiedaten des laufenden Scans.
    private static int FindNextMarker(ReadOnlySpan<byte> span, int from)
    {
        // FF 00 is a stuffed data byte, FF FF is fill and FF D0 to D7 are restart markers; all of
        // them stay inside the entropy data. For example, 12 FF 00 34 FF D3 56 FF C4 returns the
        // index of FF C4. With no other marker the result is span.Length, which ParseFrame treats
        // as end of data.
        for (int i = from; i + 1 < span.Length; i++)
        {
            if (span[i] != 0xFF)
                continue;
            byte marker = span[i + 1];
            if (marker == 0x00 || marker == 0xFF || (marker >= 0xD0 && marker <= 0xD7))
                continue;
            return i;
        }

        return span.Length;
    }

    // DAC setzt die DC-Bedingungsgrenzen L und U sowie den AC-Wert Kx.
    private static void ReadArithmeticConditioning(ReadOnlySpan<byte> body, int[] dcL, int[] dcU, int[] acKx)
    {
        // Each entry is two bytes: a class/index byte, then the conditioning value.
        int offset = 0;
        while (offset + 1 < body.Length)
        {
            // Class 0 is DC. Any other class value is stored as AC Kx.
            int table = body[offset] >> 4;
            int index = body[offset] & 0x0F;
            byte data = body[offset + 1];
            offset += 2;
            if (index > 3)
                throw new InvalidDataException($"Ungueltiger DAC-Tabellenindex {index}.");

            if (table == 0)
            {
                // Low nibble is L and high nibble is U. So 0x51 gives L=1 and U=5, while 0x15
                // gives L=5 and U=1 and is rejected.
                int l = data & 0x0F;
                int u = data >> 4;
                if (l > u)
                    throw new InvalidDataException($"Ungueltige DAC-Bedingungsgrenzen 0x{data:X2} (L > U).");
                dcL[index] = l;
                dcU[index] = u;
            }
            else
            {
                acKx[index] = data;
            }
        }

        // An odd trailing byte leaves offset one short of the body length and is rejected.
        if (offset != body.Length)
            throw new InvalidDataException("DAC-Segment ist ungueltig oder abgeschnitten.");
    }

    private static JpegFrame ReadFrameHeader(
        ReadOnlySpan<byte> body, int adobeTransform, bool progressive, bool arithmetic)
    {
        // Six fixed bytes come first: precision, big-endian height, big-endian width and component
        // count. Three bytes per component follow.
        if (body.Length < 6)
            throw new InvalidDataException("SOF-Segment ist zu kurz.");

        byte precision = body[0];
        int height = (body[1] << 8) | body[2];
        int width = (body[3] << 8) | body[4];
        byte componentCount = body[5];

        if (precision != 8 && precision != 12)
            throw new NotSupportedException($"Nur 8 und 12 Bit je Komponente werden unterstuetzt, nicht {precision}.");
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("JPEG mit Breite oder Hoehe 0.");
        if (componentCount != 1 && componentCount != 3 && componentCount != 4)
            throw new NotSupportedException($"JPEG mit {componentCount} Komponenten wird nicht unterstuetzt (1, 3 oder 4 erwartet).");
        // The long multiplication keeps 65535x65535 from overflowing int. 8000x8000 = 64,000,000
        // is still accepted; 8001x8000 is not.
        if ((long)width * height > JpegDecoder.MaxPixels)
            throw new InvalidDataException($"JPEG ist zu gross: {width}x{height} Pixel ueberschreitet die Grenze von {MaxPixels} Pixeln.");
        if (body.Length < 6 + componentCount * 3)
            throw new InvalidDataException("SOF-Segment ist zu kurz fuer die angekuendigten Komponenten.");

        var components = new JpegComponent[componentCount];
        for (int i = 0; i < componentCount; i++)
        {
            // Per component: identifier, sampling nibbles (high horizontal, low vertical) and
            // quantization selector. For example, 0x22 means 2x2.
            byte id = body[6 + i * 3];
            byte factors = body[7 + i * 3];
            int horizontal = factors >> 4;
            int vertical = factors & 0x0F;
            byte quantTable = body[8 + i * 3];

            if (horizontal < 1 || horizontal > 4 || vertical < 1 || vertical > 4)
                throw new InvalidDataException($"Ungueltige Abtastfaktoren {horizontal}x{vertical}.");
            if (quantTable > 3)
                throw new InvalidDataException($"Ungueltiger Quantisierungstabellen-Index {quantTable}.");

            components[i] = new JpegComponent(id, horizontal, vertical, quantTable);
        }

        // Nicht unterstuetzte Abtastformate (z. B. 4:1:1) muessen unveraendert bleiben.
        EnsureSupportedSampling(components);

        // The frame receives the Adobe value known at this point and keeps it for ToImage.
        return new JpegFrame(width, height, components, adobeTransform, progressive, arithmetic, precision);
    }

    // Jede Komponente muss zum maximalen horizontalen und vertikalen Faktor im Verhaeltnis
    // 1x1, 2x1 oder 2x2 stehen; andere Abtastformate werden abgelehnt.
    private static void EnsureSupportedSampling(JpegComponent[] components)
    {
        // Example: Y 2x2 with Cb and Cr 1x1 gives maxima 2x2 and ratio (2,2), accepted as 4:2:0. Y
        // 4x1 with chroma 1x1 gives (4,1) and is refused. Ratio (1,2) is also refused, and a 3x1
        // component beside a 2x1 one already fails the divisibility check.
        int maxH = components.Max(c => c.Horizontal);
        int maxV = components.Max(c => c.Vertical);

        foreach (JpegComponent component in components)
        {
            if (maxH % component.Horizontal != 0 || maxV % component.Vertical != 0)
                throw new NotSupportedException($"Die Abtastfaktoren {component.Horizontal}x{component.Vertical} passen nicht zum " +
                    $"Maximum {maxH}x{maxV} der Datei. Das Bild muss unveraendert " +
                    "weiterverwendet werden.");

            int factorH = maxH / component.Horizontal;
            int factorV = maxV / component.Vertical;
            bool supported = (factorH, factorV) switch
            {
                (1, 1) => true, // 4:4:4
                (2, 1) => true, // 4:2:2
                (2, 2) => true, // 4:2:0
                _ => false,
            };
            if (!supported)
                throw new NotSupportedException($"Die Abtastfaktoren der Komponente {component.Id} ({component.Horizontal}x{component.Vertical} bei Maximum {maxH}x{maxV}) werden nicht " +
                    "unterstuetzt - nur 4:4:4, 4:2:2 und 4:2:0. Das Bild muss unveraendert weiterverwendet werden.");
        }
    }

    private static void ReadQuantizationTables(ReadOnlySpan<byte> body, int[][] tables)
    {
        int offset = 0;
        while (offset < body.Length)
        {
            // Each table is a precision/index byte followed by 64 values of one or two bytes. An
            // 8-bit table takes 65 bytes and a 16-bit table 129.
            int precision = body[offset] >> 4;   // 0 = 8 Bit, 1 = 16 Bit
            int index = body[offset] & 0x0F;
            offset++;

            if (index > 3)
                throw new InvalidDataException($"Ungueltiger DQT-Index {index}.");

            int bytesPerValue = precision == 0 ? 1 : 2;
            // bytesPerValue is worked out before the precision check, but the exception fires
            // before any value is read with it.
            if (precision > 1 || offset + 64 * bytesPerValue > body.Length)
                throw new InvalidDataException("DQT-Segment ist ungueltig oder abgeschnitten.");

            var table = new int[64];
            for (int k = 0; k < 64; k++)
            {
                // Values are stored in the order they appear in the segment, without being mapped
                // through ZigZag.
                table[k] = precision == 0
                    ? body[offset + k]
                    : (body[offset + k * 2] << 8) | body[offset + k * 2 + 1];
            }

            tables[index] = table;
            offset += 64 * bytesPerValue;
        }
    }

    private static void ReadHuffmanTables(ReadOnlySpan<byte> body, JpegHuffmanTable[] dc, JpegHuffmanTable[] ac)
    {
        int offset = 0;
        while (offset < body.Length)
        {
            // Layout per table: class/index byte, 16 counts of codes for lengths 1 to 16, then the
            // symbols themselves.
            int tableClass = body[offset] >> 4;  // 0 = DC, 1 = AC
            int index = body[offset] & 0x0F;
            offset++;

            if (tableClass > 1 || index > 3)
                throw new InvalidDataException($"Ungueltige DHT-Kennung (Klasse {tableClass}, Index {index}).");
            if (offset + 16 > body.Length)
                throw new InvalidDataException("DHT-Segment ist abgeschnitten.");

            ReadOnlySpan<byte> counts = body.Slice(offset, 16);
            offset += 16;

            int total = 0;
            for (int i = 0; i < 16; i++)
                total += counts[i];

            // Counts summing to 12, for example, require 12 symbol bytes. A table with no symbols
            // is rejected.
            if (total == 0 || offset + total > body.Length)
                throw new InvalidDataException("DHT-Wertetabelle ist leer oder abgeschnitten.");

            // ToArray copies the symbols into an array the table owns, independent of the input
            // span.
            byte[] values = body.Slice(offset, total).ToArray();
            offset += total;

            var table = new JpegHuffmanTable(counts, values);
            if (tableClass == 0)
                dc[index] = table;
            else
                ac[index] = table;
        }
    }

    /// <summary>Eine Bilddatenkomponente eines JPEG-Frames.</summary>
    private sealed class JpegComponent
    {
        /// <summary>
        /// Plane and Coefficients start empty. PrepareComponents uses the empty Plane to tell that
        /// the component has not been sized yet.
        /// </summary>
        public JpegComponent(int id, int horizontal, int vertical, int quantizationTable)
        {
            Id = id;
            Horizontal = horizontal;
            Vertical = vertical;
            QuantizationTable = quantizationTable;
            Plane = Array.Empty<byte>();
            Coefficients = Array.Empty<int>();
        }

        internal int Id { get; }
        internal int Horizontal { get; }
        internal int Vertical { get; }
        internal int QuantizationTable { get; }

        /// <summary>
        /// Running DC value of the last decoded block. DecodeScan and the restart handlers set it
        /// back to 0.
        /// </summary>
        internal int DcPredictor { get; set; }
        internal int DcContextClass { get; set; }   // Statistikklasse des letzten DC-Wertes
        /// <summary>
        /// DcTable and AcTable are set by ReadScanHeader and stay until a later scan names this
        /// component again.
        /// </summary>
        internal int DcTable { get; set; }          // Fuer den aktuellen Scan vergebener Tabellenindex
        internal int AcTable { get; set; }

        internal int Width { get; set; }
        internal int Height { get; set; }
        internal int BlocksPerLine { get; set; }        // Bloecke, die die Komponentenbreite abdecken
        internal int BlocksPerColumn { get; set; }
        internal int Stride { get; set; }              // Breite des Plane-Puffers in Pixeln

        internal byte[] Plane { get; set; }            // Abtastwerte dieser Komponente in ihrer eigenen Aufloesung
        internal int[] Coefficients { get; set; }      // Blockkoeffizienten in Zigzag-Ordnung
        internal int BlockStride { get; set; }         // Breite des Blockkoeffizientenpuffers
        internal int BlockRows { get; set; }           // Hoehe des Blockkoeffizientenpuffers
        /// <summary>
        /// Incremented once for every scan that names this component.
        /// </summary>
        internal int ScanCount { get; set; }
    }

    private sealed partial class JpegFrame
    {
        private int Width;
        private int Height;
        private bool Progressive;
        private int Precision;
        private readonly JpegComponent[] _components;
        private readonly int _adobeTransform;
        private readonly bool _arithmetic;
        private readonly int _maxHorizontal;
        private readonly int _maxVertical;
        /// <summary>
        /// Blocks left in the current end-of-band run: skipped in first AC passes, or refined only
        /// at existing coefficients in refinement passes. It is carried across blocks within a
        /// scan.
        /// </summary>
        private int _eobRun;
        /// <summary>
        /// Refinement state: 0 reads a symbol, 1 skips a 16-zero run, 2 skips zeros before a new
        /// coefficient, 3 places that coefficient, 4 refines existing coefficients until the band
        /// ends.
        /// </summary>
        private int _acState;
        private int _acNextValue;
        private int _runLength;
        /// <summary>
        /// One arithmetic model per table index, created on first use and cleared at the start of
        /// each arithmetic scan.
        /// </summary>
        private readonly Dictionary<int, JpegArithmeticDcModel> _dcArithModels;
        private readonly Dictionary<int, JpegArithmeticAcModel> _acArithModels;

        public JpegFrame(int width, int height, JpegComponent[] components, int adobeTransform, bool progressive,
            bool arithmetic, int precision = 8)
        {
            Width = width;
            Height = height;
            Progressive = progressive;
            Precision = precision;
            _components = components;
            _adobeTransform = adobeTransform;
            _arithmetic = arithmetic;
            _maxHorizontal = components.Max(c => c.Horizontal);
            _maxVertical = components.Max(c => c.Vertical);
            _dcArithModels = new Dictionary<int, JpegArithmeticDcModel>();
            _acArithModels = new Dictionary<int, JpegArithmeticAcModel>();
        }

        // Dekodiert einen Scan im Huffman- oder im arithmetischen Pfad in die Blockkoeffizienten;
        // die Plane wird erst am Ende erzeugt.
        internal void DecodeScan(ReadOnlyMemory<byte> data, ReadOnlySpan<byte> header, int entropyStart,
            JpegHuffmanTable[] dcTables, JpegHuffmanTable[] acTables, int restartInterval,
            int[] arithDcL, int[] arithDcU, int[] arithAcKx)
        {
            // ss and se bound the spectral band in zigzag positions. ah and al are the previous
            // and current successive-approximation bit positions.
            List<JpegComponent> scanComponents = ReadScanHeader(header, dcTables, acTables,
                out int ss, out int se, out int ah, out int al);

            // Scans ueber die Wechselanteile nennen genau eine Komponente.
            if (ss > 0 && scanComponents.Count != 1)
                throw new InvalidDataException("Ein Scan ueber die Wechselanteile darf nur eine Komponente nennen.");

            // Buffers are sized only on the first scan. Later scans write into the same
            // coefficient arrays, so progressive passes build on each other.
            PrepareComponents();

            // Praediktoren und DC-Kontexte beginnen mit jedem Scan neu.
            foreach (JpegComponent c in scanComponents)
            {
                c.DcPredictor = 0;
                c.DcContextClass = 0;
                c.ScanCount++;
            }

            if (_arithmetic)
            {
                // Clearing the caches gives each scan fresh statistics, built from the DAC values
                // in force when the scan starts.
                _dcArithModels.Clear();
                _acArithModels.Clear();
                var arith = new JpegArithmeticDecoder(data, entropyStart);
                // A single-component scan walks that component's own block grid instead of MCUs,
                // even in a subsampled frame.
                if (scanComponents.Count == 1)
                    DecodeSingleComponentScanArithmetic(arith, scanComponents[0],
                        restartInterval, arithDcL, arithDcU, arithAcKx, ss, se, ah, al);
                else
                {
                    // MCU grid over the whole image. For example, 100x75 with maximum sampling 2x2
                    // gives 7 by 5 MCUs.
                    int mcusPerLine = Ceil(Width, 8 * _maxHorizontal);
                    int mcusPerColumn = Ceil(Height, 8 * _maxVertical);
                    DecodeInterleavedScanArithmetic(arith, scanComponents, restartInterval,
                        mcusPerLine, mcusPerColumn, arithDcL, arithDcU, arithAcKx, ss, se, ah, al);
                }
                return;
            }

            // EOB run and refinement state start over for every Huffman scan.
            _eobRun = 0;
            _acState = 0;
            _acNextValue = 0;
            var reader = new JpegBitReader(data, entropyStart);

            if (scanComponents.Count == 1)
            {
                DecodeSingleComponentScan(reader, scanComponents[0], dcTables, acTables,
                    restartInterval, ss, se, ah, al);
                return;
            }

            int imageMcuRow = Ceil(Width, 8 * _maxHorizontal);
            int imageMcuRows = Ceil(Height, 8 * _maxVertical);
            DecodeInterleavedScan(reader, scanComponents, dcTables, acTables, restartInterval, imageMcuRow,
                imageMcuRows, ss, se, ah, al);
        }

        private JpegArithmeticDcModel GetDcModel(int table, int[] arithDcL, int[] arithDcU)
        {
            // Components that select the same table index share one model and therefore its
            // statistics.
            if (!_dcArithModels.TryGetValue(table, out JpegArithmeticDcModel? model))
                _dcArithModels[table] = model = new JpegArithmeticDcModel { L = arithDcL[table], U = arithDcU[table] };
            return model;
        }

        private JpegArithmeticAcModel GetAcModel(int table, int[] arithAcKx)
        {
            if (!_acArithModels.TryGetValue(table, out JpegArithmeticAcModel? model))
                _acArithModels[table] = model = new JpegArithmeticAcModel { Kx = arithAcKx[table] };
            return model;
        }

        private void DecodeInterleavedScanArithmetic(JpegArithmeticDecoder arith, List<JpegComponent> scanComponents,
            int restartInterval, int mcusPerLine, int mcusPerColumn, int[] arithDcL, int[] arithDcU,
            int[] arithAcKx, int ss, int se, int ah, int al)
        {
            // restartsLeft counts the MCUs decoded since the last restart. With interval 4,
            // RestartArithmetic runs before MCUs 4, 8, 12 and so on, never before MCU 0.
            int mcuCount = mcusPerLine * mcusPerColumn;
            int restartsLeft = 0;
            for (int mcu = 0; mcu < mcuCount; mcu++)
            {
                if (restartInterval > 0 && restartsLeft == restartInterval)
                {
                    RestartArithmetic(arith, scanComponents, arithDcL, arithDcU, arithAcKx, ss, ah);
                    restartsLeft = 0;
                }

                // Example: with 7 MCUs per line, MCU 9 is row 1, column 2. A 2x2 component then
                // decodes block columns 4 to 5 and block rows 2 to 3.
                int mcuRow = mcu / mcusPerLine;
                int mcuCol = mcu % mcusPerLine;

                foreach (JpegComponent component in scanComponents)
                {
                    // Only lookups here: the models already exist after the first MCU.
                    JpegArithmeticDcModel dcModel = GetDcModel(component.DcTable, arithDcL, arithDcU);
                    JpegArithmeticAcModel acModel = GetAcModel(component.AcTable, arithAcKx);
                    for (int v = 0; v < component.Vertical; v++)
                    for (int h = 0; h < component.Horizontal; h++)
                        DecodeBlockArithmetic(arith, component, mcuCol * component.Horizontal + h,
                            mcuRow * component.Vertical + v, dcModel, acModel, ss, se, ah, al);
                }

                restartsLeft++;
            }
        }

        private void DecodeSingleComponentScanArithmetic(JpegArithmeticDecoder arith, JpegComponent component,
            int restartInterval, int[] arithDcL, int[] arithDcU, int[] arithAcKx, int ss, int se, int ah, int al)
        {
            // One-element list so that RestartArithmetic can reset this component like an
            // interleaved set.
            var anzahl = new List<JpegComponent> { component };
            int restartsLeft = 0;
            // BlocksPerLine and BlocksPerColumn cover the component's visible size, not the
            // MCU-padded buffer, and restart counting is per block.
            for (int bRow = 0; bRow < component.BlocksPerColumn; bRow++)
            for (int bCol = 0; bCol < component.BlocksPerLine; bCol++)
            {
                if (restartInterval > 0 && restartsLeft == restartInterval)
                {
                    RestartArithmetic(arith, anzahl, arithDcL, arithDcU, arithAcKx, ss, ah);
                    restartsLeft = 0;
                }

                DecodeBlockArithmetic(arith, component, bCol, bRow,
                    GetDcModel(component.DcTable, arithDcL, arithDcU),
                    GetAcModel(component.AcTable, arithAcKx), ss, se, ah, al);
                restartsLeft++;
            }
        }

        // Restart: Arithmetikdecoder neu starten und die Statistiken der betroffenen
        // Komponenten fuer den DC- bzw. AC-Anteil des Scans zuruecksetzen.
        private void RestartArithmetic(JpegArithmeticDecoder arith, List<JpegComponent> scanComponents,
            int[] arithDcL, int[] arithDcU, int[] arithAcKx, int ss, int ah)
        {
            arith.Restart();
            // DC statistics and predictor are reset for sequential scans and first DC passes. AC
            // statistics are reset for sequential scans and every AC band. A DC refinement scan
            // (Ss 0, Ah above 0) only restarts the decoder.
            bool dcFirstOrNonProgressive = !Progressive || (ss == 0 && ah == 0);
            bool acSelected = !Progressive || ss != 0;
            foreach (JpegComponent c in scanComponents)
            {
                if (dcFirstOrNonProgressive)
                {
                    GetDcModel(c.DcTable, arithDcL, arithDcU).Reset();
                    c.DcPredictor = 0;
                    c.DcContextClass = 0;
                }
                if (acSelected)
                    GetAcModel(c.AcTable, arithAcKx).Reset();
            }
        }

        private void DecodeBlockArithmetic(JpegArithmeticDecoder arith, JpegComponent component,
            int blockColumn, int blockRow, JpegArithmeticDcModel dcModel, JpegArithmeticAcModel acModel,
            int ss, int se, int ah, int al)
        {
            // Rejects positions outside the coefficient buffer before a span is taken.
            if (blockColumn >= component.BlockStride || blockRow >= component.BlockRows)
                throw new InvalidDataException("Ein Block liegt ausserhalb des Koeffizientenpuffers.");

            // Block at column 3, row 2 with BlockStride 14 starts at (2*14+3)*64 = 1984.
            int blockOffset = (blockRow * component.BlockStride + blockColumn) * 64;
            Span<int> coefficients = component.Coefficients.AsSpan(blockOffset, 64);

            if (!Progressive)
            {
                // Sequential arithmetic: DC difference at scale 0, then the AC part of the whole
                // block.
                DecodeDcArithmetic(arith, component, coefficients, dcModel, 0);
                acModel.DecodeBlock(arith, coefficients);
            }
            else if (ss == 0)
            {
                if (ah == 0)
                    DecodeDcArithmetic(arith, component, coefficients, dcModel, al);
                else
                {
                    // DC refinement: one fixed-probability bit adds bit al to the DC value.
                    if (arith.DecodeFixedBit() != 0)
                        coefficients[0] |= 1 << al;
                }
            }
            else
            {
                // First AC pass with ah 0, otherwise refinement of the band ss..se.
                if (ah == 0)
                    acModel.DecodeBand(arith, coefficients, ss, se, al);
                else
                    acModel.DecodeBandRefine(arith, coefficients, ss, se, al);
            }
        }

        private static void DecodeDcArithmetic(JpegArithmeticDecoder arith, JpegComponent component,
            Span<int> coefficients, JpegArithmeticDcModel dcModel, int al)
        {
            // The context class goes by ref so that the model can hand back the class of this
            // difference for this component's next block.
            int context = component.DcContextClass;
            int diff = dcModel.DecodeDiff(arith, ref context);
            component.DcContextClass = context;
            // The unchecked short cast wraps the predictor to 16-bit signed: 32767 + 1 becomes
            // -32768.
            component.DcPredictor = unchecked((short)(component.DcPredictor + diff));
            // Scaled by al for first DC passes; a predictor of 5 with al 1 stores 10.
            coefficients[0] = component.DcPredictor << al;
        }

        private static void WriteBlock(JpegComponent component, int blockColumn, int blockRow, ReadOnlySpan<byte> samples)
        {
            // Copies 64 samples row by row into the plane at the block position, clipped to the
            // plane's rows and stride.
            int startX = blockColumn * 8;
            int startY = blockRow * 8;

            byte[] plane = component.Plane;
            int stride = component.Stride;
            // Row count of the plane taken from its length, so rows beyond it end the copy.
            int planeRows = plane.Length / stride;

            for (int y = 0; y < 8; y++)
            {
                int targetY = startY + y;
                if (targetY >= planeRows)
                    break;

                int targetOffset = targetY * stride + startX;
                // With stride 112, blockColumn 13 gives startX 104 and 8 columns. A startX at or
                // past the stride copies nothing.
                int columns = Math.Min(8, stride - startX);
                if (columns <= 0)
                    break;

                samples.Slice(y * 8, columns).CopyTo(plane.AsSpan(targetOffset, columns));
            }
        }

        // Die Komponentenpuffer umfassen das gesamte codierte Blockraster; hier werden
        // sie auf die sichtbaren Bilddimensionen gebracht.
        internal DecodedImage ToImage()
        {
            // upsampelt jede Komponente auf die volle Auflösung
            byte[][] full = new byte[_components.Length][];
            // Each plane goes in with its own stride and size plus the frame size. The builders
            // below read every result as Width*Height bytes indexed by pixel.
            for (int i = 0; i < _components.Length; i++)
            {
                JpegComponent c = _components[i];
                full[i] = JpegUpsampler.Upsample(c.Plane, c.Stride, c.Width, c.Height, Width, Height);
            }

            // The frame header allows only 1, 3 or 4 components, so the default arm is the
            // four-component case.
            return _components.Length switch
            {
                1 => new DecodedImage(Width, Height, JpegColorSpace.Grayscale, full[0]),
                3 => BuildThreeComponent(full),
                _ => BuildFourComponent(full),
            };
        }

        // YCbCr → RGB, ausser bei Adobe-Transform 0 oder Komponentenkennungen R, G, B
        private DecodedImage BuildThreeComponent(byte[][] planes)
        {
            var rgb = new byte[Width * Height * 3];
            // Direct copy when the Adobe transform is 0, or when there is no Adobe segment and the
            // identifiers are 'R', 'G', 'B'. Every other case, including transform 1, converts
            // from YCbCr.
            bool direct = _adobeTransform == 0
                || (_adobeTransform < 0 && _components[0].Id == 'R' && _components[1].Id == 'G' && _components[2].Id == 'B');

            for (int px = 0; px < Width * Height; px++)
            {
                if (direct)
                {
                    // Interleaved output, three bytes per pixel in R, G, B order.
                    rgb[px * 3] = planes[0][px];
                    rgb[px * 3 + 1] = planes[1][px];
                    rgb[px * 3 + 2] = planes[2][px];
                }
                else
                {
                    (byte r, byte g, byte b) = YCbCrToRgb(planes[0][px], planes[1][px], planes[2][px]);
                    rgb[px * 3] = r;
                    rgb[px * 3 + 1] = g;
                    rgb[px * 3 + 2] = b;
                }
            }

            return new DecodedImage(Width, Height, JpegColorSpace.Rgb, rgb);
        }

        private DecodedImage BuildFourComponent(byte[][] planes)
        {
            var cmyk = new byte[Width * Height * 4];
            // adobe is true for any APP14 transform value; transformed is true only for transform
            // 2.
            bool adobe = _adobeTransform >= 0;
            bool transformed = _adobeTransform == 2;

            for (int px = 0; px < Width * Height; px++)
            {
                byte c, m, y;

                // With transform 2 the first three planes go through the YCbCr conversion, and the
                // results are stored as C, M, Y without inversion.
                if (transformed)
                {
                    (c, m, y) = YCbCrToRgb(planes[0][px], planes[1][px], planes[2][px]);
                }
                else
                {
                    c = planes[0][px];
                    m = planes[1][px];
                    y = planes[2][px];

                    if (adobe)
                    {
                        // Adobe CMYK data without transform 2 is stored inverted: a stored 0
                        // becomes 255.
                        c = (byte)(255 - c);
                        m = (byte)(255 - m);
                        y = (byte)(255 - y);
                    }
                }

                byte k = planes[3][px];
                // K is inverted for every Adobe file, including transform 2. Without an Adobe
                // segment all four channels pass unchanged.
                if (adobe)
                    k = (byte)(255 - k);

                cmyk[px * 4] = c;
                cmyk[px * 4 + 1] = m;
                cmyk[px * 4 + 2] = y;
                cmyk[px * 4 + 3] = k;
            }

            return new DecodedImage(Width, Height, JpegColorSpace.Cmyk, cmyk);
        }

        private static (byte r, byte g, byte b) YCbCrToRgb(byte luma, byte blueChroma, byte redChroma)
        {
            // Example: Y 128, Cb 128, Cr 255 gives cr 127, so r = 306.05, clamped to 255, g =
            // 37.3, giving 37, and b = 128.
            float y = luma;
            float cb = blueChroma - 128f;
            float cr = redChroma - 128f;

            float r = y + 1.402f * cr;
            float green = y - 0.344136f * cb - 0.714136f * cr;
            float blue = y + 1.772f * cb;

            return (Clamp(r), Clamp(green), Clamp(blue));
        }

        private static byte Clamp(float value)
        {
            // MathF.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4. The
            // result is then held in 0..255, so -3 gives 0.
            int rounded = (int)MathF.Round(value);
            if (rounded < 0)
                return 0;
            if (rounded > 255)
                return 255;
            return (byte)rounded;
        }

        private List<JpegComponent> ReadScanHeader(ReadOnlySpan<byte> header, JpegHuffmanTable[] dcTables,
            JpegHuffmanTable[] acTables, out int spectralStart, out int spectralEnd,
            out int approximationHigh, out int approximationLow)
        {
            if (header.Length < 1)
                throw new InvalidDataException("SOS-Segment ist zu kurz.");

            byte scanComponentCount = header[0];
            // The count must lie between 1 and the frame's components, and the header must hold 1
            // + 2n + 3 bytes; for example, 10 bytes for three components.
            if (scanComponentCount < 1 || scanComponentCount > _components.Length || header.Length < 1 + scanComponentCount * 2 + 3)
                throw new InvalidDataException("SOS-Segment nennt eine ungueltige Komponentenzahl.");

            int pos = 1 + scanComponentCount * 2;
            spectralStart = header[pos];
            spectralEnd = header[pos + 1];
            // Last byte: high nibble Ah, low nibble Al.
            approximationHigh = header[pos + 2] >> 4;
            approximationLow = header[pos + 2] & 0x0F;
            if (spectralStart > 63 || spectralEnd > 63 || spectralStart > spectralEnd
                || approximationHigh > 13 || approximationLow > 13)
                throw new InvalidDataException($"SOS nennt einen ungueltigen Spektralbereich ({spectralStart}..{spectralEnd}, " +
                    $"Ah {approximationHigh}, Al {approximationLow}).");
            // A scan starting at 0 needs DC tables and a scan ending above 0 needs AC tables, so a
            // full 0..63 scan needs both. Arithmetic frames skip this check.
            bool firstScan = spectralStart == 0;
            bool acScan = spectralEnd > 0;

            var scanComponents = new List<JpegComponent>(scanComponentCount);
            for (int i = 0; i < scanComponentCount; i++)
            {
                byte componentId = header[1 + i * 2];
                byte huffmanTables = header[2 + i * 2];

                // Components are matched by identifier, not position. With duplicate identifiers
                // in the frame, the first match is used.
                JpegComponent component = Array.Find(_components, c => c.Id == componentId)
                    ?? throw new InvalidDataException($"SOS nennt die unbekannte Komponente {componentId}.");

                if ((huffmanTables >> 4) > 3 || (huffmanTables & 0x0F) > 3)
                    throw new InvalidDataException("SOS nennt einen ungueltigen Huffman-Tabellenindex.");

                // Selectors are stored on the component itself, so the block decoders read them
                // from there.
                component.DcTable = huffmanTables >> 4;
                component.AcTable = huffmanTables & 0x0F;

                if (!_arithmetic && ((firstScan && dcTables[component.DcTable] == null)
                    || (acScan && acTables[component.AcTable] == null)))
                    throw new InvalidDataException($"Die vom Scan verlangte Huffman-Tabelle fehlt (DC {component.DcTable}, AC {component.AcTable}).");

                scanComponents.Add(component);
            }

            return scanComponents;
        }

        private void PrepareComponents()
        {
            foreach (JpegComponent component in _components)
            {
                // A non-empty Plane marks a component as already sized, so this runs once per
                // component.
                if (component.Plane.Length > 0)
                    continue;

                // Komponentengroesse aus den Abtastfaktoren; die Puffer umfassen
                // das volle MCU-Raster.
                component.Width = Ceil(Width * component.Horizontal, _maxHorizontal);
                component.Height = Ceil(Height * component.Vertical, _maxVertical);
                component.BlocksPerLine = Ceil(component.Width, 8);
                component.BlocksPerColumn = Ceil(component.Height, 8);

                // Buffers follow the MCU grid times the sampling factors. In the example, Y gets
                // 14 block columns and 10 block rows with stride 112, and Cb gets 7 by 5.
                component.BlockStride = Ceil(Width, 8 * _maxHorizontal) * component.Horizontal;
                component.BlockRows = Ceil(Height, 8 * _maxVertical) * component.Vertical;
                component.Stride = component.BlockStride * 8;

                // Progressive Scans verfeinern die Koeffizienten ueber mehrere Scans; daher
                // haelt jede Komponente die Koeffizienten aller Bloecke.
                component.Plane = new byte[(long)component.Stride * component.BlockRows * 8];
                component.Coefficients = new int[(long)component.BlockStride * component.BlockRows * 64];
            }
        }

        private void DecodeInterleavedScan(JpegBitReader reader, List<JpegComponent> scanComponents,
            JpegHuffmanTable[] dcTables, JpegHuffmanTable[] acTables, int restartInterval, int mcusPerLine,
            int mcusPerColumn, int ss, int se, int ah, int al)
        {
            // Same MCU walk as in the arithmetic path. Each component decodes Horizontal by
            // Vertical blocks per MCU, in component order.
            int mcuCount = mcusPerLine * mcusPerColumn;
            int restartsLeft = 0;

            for (int mcu = 0; mcu < mcuCount; mcu++)
            {
                if (restartInterval > 0 && restartsLeft == restartInterval)
                {
                    // restartsLeft counts MCUs since the last restart, so Restart runs before
                    // every restartInterval-th MCU except the first.
                    Restart(reader, scanComponents);
                    restartsLeft = 0;
                }

                int mcuRow = mcu / mcusPerLine;
                int mcuCol = mcu % mcusPerLine;

                foreach (JpegComponent component in scanComponents)
                {
                    for (int v = 0; v < component.Vertical; v++)
                    for (int h = 0; h < component.Horizontal; h++)
                        DecodeBlock(reader, component, mcuCol * component.Horizontal + h,
                            mcuRow * component.Vertical + v, dcTables, acTables, ss, se, ah, al);
                }

                restartsLeft++;
            }
        }

        private void DecodeSingleComponentScan(JpegBitReader reader, JpegComponent component,
            JpegHuffmanTable[] dcTables, JpegHuffmanTable[] acTables, int restartInterval, int ss, int se, int ah, int al)
        {
            // One-element list so that Restart resets this component's predictor.
            var anzahl = new List<JpegComponent> { component };
            int restartsLeft = 0;
            for (int bRow = 0; bRow < component.BlocksPerColumn; bRow++)
            for (int bCol = 0; bCol < component.BlocksPerLine; bCol++)
            {
                if (restartInterval > 0 && restartsLeft == restartInterval)
                {
                    Restart(reader, anzahl);
                    restartsLeft = 0;
                }

                DecodeBlock(reader, component, bCol, bRow, dcTables, acTables, ss, se, ah, al);
                restartsLeft++;
            }
        }

        private void Restart(JpegBitReader reader, List<JpegComponent> components)
        {
            // Drops the remaining bits of the current byte before the restart marker is expected.
            // Then predictors, EOB run and refinement state start over.
            reader.AlignToByte();
            reader.ExpectRestartMarker();
            foreach (JpegComponent c in components)
                c.DcPredictor = 0;
            _eobRun = 0;
            _acState = 0;
        }

        private void DecodeBlock(JpegBitReader reader, JpegComponent component, int blockColumn, int blockRow,
            JpegHuffmanTable[] dcTables, JpegHuffmanTable[] acTables, int ss, int se, int ah, int al)
        {
            if (blockColumn >= component.BlockStride || blockRow >= component.BlockRows)
                throw new InvalidDataException("Ein Block liegt ausserhalb des Koeffizientenpuffers.");

            int blockOffset = (blockRow * component.BlockStride + blockColumn) * 64;
            Span<int> coefficients = component.Coefficients.AsSpan(blockOffset, 64);

            // Sequential frames ignore ss, se, ah and al and always decode the full block.
            if (!Progressive)
            {
                DecodeBaselineBlock(reader, component, coefficients, dcTables, acTables);
            }
            else if (ss == 0)
            {
                if (ah == 0)
                    DecodeDcFirst(reader, component, coefficients, dcTables, al);
                else
                    DecodeDcRefine(reader, coefficients, al);
            }
            else
            {
                // AC passes use the table chosen by this component's AC selector.
                if (ah == 0)
                    DecodeAcFirst(reader, coefficients, acTables[component.AcTable], ss, se, al);
                else
                    DecodeAcRefine(reader, coefficients, acTables[component.AcTable], ss, se, al);
            }
        }

        private static void DecodeBaselineBlock(JpegBitReader reader, JpegComponent component, Span<int> coefficients,
            JpegHuffmanTable[] dcTables, JpegHuffmanTable[] acTables)
        {
            JpegHuffmanTable dc = dcTables[component.DcTable];
            JpegHuffmanTable ac = acTables[component.AcTable];

            // The DC symbol is the number of extra bits that follow; categories above 15 are
            // refused.
            byte dcCode = dc.Decode(reader);
            if (dcCode > 15)
                throw new InvalidDataException($"Ungueltige DC-Kategorie {dcCode}.");

            // Receive reads dcCode bits and Extend turns them into a signed difference, which is
            // added to the predictor.
            component.DcPredictor += JpegBitReader.Extend(reader.Receive(dcCode), dcCode);
            coefficients[0] = component.DcPredictor;

            int k = 1;
            while (k < 64)
            {
                byte symbol = ac.Decode(reader);
                // The AC symbol packs RRRR (zero run) in the high nibble and SSSS (value bits) in
                // the low nibble.
                int ssss = symbol & 0x0F;
                int rrrr = symbol >> 4;

                if (ssss == 0)
                {
                    if (rrrr != 15)
                        break;       // EOB
                    // ZRL 0xF0 skips 16 positions. If that passes 63, the loop condition ends the
                    // block.
                    k += 16;         // ZRL: sechzehn Nullen
                    continue;
                }

                // Example: symbol 0x32 at k=1 skips three zeros to k=4, reads 2 bits there, then
                // continues at k=5.
                k += rrrr;
                if (k > 63)
                    throw new InvalidDataException("AC-Koeffizient zeigt ueber das Blockende hinaus.");

                // Positions not written keep their earlier value, which is zero from allocation.
                coefficients[k] = JpegBitReader.Extend(reader.Receive(ssss), ssss);
                k++;
            }
        }

        private static void DecodeDcFirst(JpegBitReader reader, JpegComponent component, Span<int> coefficients,
            JpegHuffmanTable[] dcTables, int al)
        {
            byte dcCode = dcTables[component.DcTable].Decode(reader);
            if (dcCode > 15)
                throw new InvalidDataException($"Ungueltige DC-Kategorie {dcCode}.");

            component.DcPredictor += JpegBitReader.Extend(reader.Receive(dcCode), dcCode);
            coefficients[0] = component.DcPredictor << al;
        }

        private static void DecodeDcRefine(JpegBitReader reader, Span<int> coefficients, int al)
        {
            if (reader.ReadBit() != 0)
                coefficients[0] |= 1 << al;
        }

        private void DecodeAcFirst(JpegBitReader reader, Span<int> coefficients, JpegHuffmanTable ac,
            int ss, int se, int al)
        {
            // A block inside an EOB run decodes nothing and leaves its coefficients unchanged.
            if (_eobRun > 0)
            {
                _eobRun--;
                return;
            }

            int k = ss;
            while (k <= se)
            {
                byte symbol = ac.Decode(reader);
                int ssss = symbol & 0x0F;
                int rrrr = symbol >> 4;

                if (ssss == 0)
                {
                    if (rrrr < 15)
                    {
                        // For rrrr 3 with extra bits 5, the run is 7+5 = 12 further blocks after
                        // this one; rrrr 0 ends only this block.
                        _eobRun = (1 << rrrr) - 1;
                        if (rrrr > 0)
                            _eobRun += reader.Receive(rrrr);
                        break;
                    }
                    k += 16;
                    continue;
                }

                k += rrrr;
                if (k > se)
                    throw new InvalidDataException("AC-Koeffizient zeigt ueber den Spektralbereich hinaus.");

                // First-pass values are scaled to bit al.
                coefficients[k] = JpegBitReader.Extend(reader.Receive(ssss), ssss) << al;
                k++;
            }
        }

        private void DecodeAcRefine(JpegBitReader reader, Span<int> coefficients, JpegHuffmanTable ac,
            int ss, int se, int al)
        {
            // Example: al 1 gives plusOne 2 and minusOne -2.
            int plusOne = 1 << al;
            int minusOne = -1 << al;

            int k = ss;

            // A pending run consumes one block, whose band only gets correction bits at
            // coefficients that are already nonzero.
            if (_acState == 0 && _eobRun > 0)
            {
                _eobRun--;
                _acState = 4; // EOBRUN: nur noch bereits besetzte Koeffizienten verfeinern
            }

            while (k <= se)
            {
                switch (_acState)
                {
                    case 0:
                    {
                        byte symbol = ac.Decode(reader);
                        int history = symbol & 0x0F;
                        int zeros = symbol >> 4;

                        // History 0 with zeros below 15 starts an EOB run whose first block is
                        // this one, finished in state 4. Zeros 15 is the 16-zero run.
                        if (history == 0)
                        {
                            if (zeros < 15)
                            {
                                _eobRun = (1 << zeros) - 1;
                                if (zeros > 0)
                                    _eobRun += reader.Receive(zeros);
                                _acState = 4;
                            }
                            else
                            {
                                _runLength = 16;
                                _acState = 1;
                            }
                        }
                        else
                        {
                            // A new coefficient can only have magnitude 1 at this bit position;
                            // the sign bit chooses plusOne or minusOne.
                            if (history != 1)
                                throw new InvalidDataException("Bei der Verfeinerung darf ein neuer Koeffizient nur ein Bit gross sein.");
                            _acNextValue = reader.ReadBit() != 0 ? plusOne : minusOne;
                            _runLength = zeros;
                            // Example: 0x21 skips two zero coefficients in state 2, then places
                            // the value at the next zero in state 3. 0x01 goes straight to state
                            // 3.
                            _acState = zeros != 0 ? 2 : 3;
                        }

                        // Reading a symbol takes no coefficient position, so k stays unchanged.
                        continue;
                    }

                    case 1:
                    case 2:
                    {
                        // Nonzero coefficients get their correction bit and do not count toward
                        // the run.
                        if (coefficients[k] != 0)
                        {
                            RefineExisting(reader, coefficients, k, plusOne);
                            break;
                        }

                        // Only zero positions count down the run. At 0, state 2 moves on to
                        // placing the value and state 1 returns to reading symbols.
                        _runLength--;
                        if (_runLength == 0)
                            _acState = _acState == 2 ? 3 : 0;
                        break;
                    }

                    case 3:
                    {
                        if (coefficients[k] != 0)
                        {
                            RefineExisting(reader, coefficients, k, plusOne);
                            break;
                        }

                        // The new value goes into the first zero position after the run.
                        coefficients[k] = _acNextValue;
                        _acState = 0;
                        break;
                    }

                    default: // EOBRUN: nur bereits besetzte Koeffizienten
                    {
                        if (coefficients[k] != 0)
                            RefineExisting(reader, coefficients, k, plusOne);
                        break;
                    }
                }

                k++;
            }

            // The end-of-band state ends with the block. States 1 to 3 stay in the fields for the
            // next call.
            if (_acState == 4)
                _acState = 0;
        }

        private static void RefineExisting(JpegBitReader reader, Span<int> coefficients, int k, int plusOne)
        {
            // Reads one correction bit. If it is set and bit al is still clear, the magnitude
            // grows by plusOne away from zero: with al 1, 4 becomes 6, -4 becomes -6, and 6 stays
            // 6.
            if (reader.ReadBit() == 0)
                return;
            if ((coefficients[k] & plusOne) == 0)
                coefficients[k] += coefficients[k] > 0 ? plusOne : -plusOne;
        }

        /// <summary>
        /// Rounds up for positive values: Ceil(100, 16) = 7 and Ceil(8, 8) = 1.
        /// </summary>
        private static int Ceil(int value, int divisor) => (value + divisor - 1) / divisor;
    }
}
