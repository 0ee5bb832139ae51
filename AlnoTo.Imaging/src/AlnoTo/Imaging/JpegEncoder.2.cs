/*
 * Turns a DecodedImage into a complete JPEG byte stream. Encode checks the options and hands the
 * work to a private Encoding object. Its constructor picks the components and sampling factors for
 * the color space and builds one sample plane per component: YCbCr for RGB input, inverted samples
 * for CMYK, and averaged samples for subsampled chroma. Run then appends the markers in stream
 * order to one shared output list and writes the image data either as a single interleaved scan or
 * as a series of progressive scans. Each 8x8 block passes through edge-replicating extraction,
 * JpegFdct, quantization with quality-scaled tables and Huffman coding with the fixed
 * JpegHuffmanSpec tables, while _previousDc carries the DC prediction from block to block.
 */
using System.Numerics;

namespace AlnoTo.Imaging;

/// <summary>
/// Codiert ein <see cref="DecodedImage"/> im JPEG-Format, wahlweise sequentiell (ein Scan) oder progressiv (mehrere Scans).
/// </summary>
public static class JpegEncoder
{
    /// <summary>
    /// Ordnet die 64 Koeffizienten eines 8x8-Blocks in ZigZag-Reihenfolge an.
    /// </summary>
    private static readonly int[] ZigZag =
    [
        0,  1,  8, 16,  9,  2,  3, 10, 17, 24, 32, 25, 18, 11,  4,  5,
       12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13,  6,  7, 14, 21, 28,
       35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
       58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    ];

    // =====================================================================================================================================================

    /// <summary>
    /// Codiert <paramref name="image"/> in ein JPEG-Bytefeld. Ohne <paramref name="options"/> werden die Standardoptionen verwendet.
    /// </summary>
    public static byte[] Encode(DecodedImage image, JpegEncoderOptions? options = null)
    {
        // A null image throws before the options are looked at.
        ArgumentNullException.ThrowIfNull(image);

        // Missing options mean a default JpegEncoderOptions: Quality 80, Subsampling at its first
        // member Yuv420, and Progressive false.
        options ??= new JpegEncoderOptions();
        // The range is checked before any table is scaled, so Quality 0 or 101 raises
        // ArgumentOutOfRangeException and no Encoding is created.
        if (options.Quality is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.Quality,
                "Die Qualitaetsstufe muss zwischen 1 und 100 liegen.");
        }

        // A fresh Encoding is created for each call, so _output starts empty and _previousDc
        // starts zeroed.
        return new Encoding(image, options).Run();
    }

    /// <summary>
    /// Eine Bildkomponente: Kennung, horizontaler und vertikaler Abtastfaktor sowie zugehoerige Quantisierungs- und Huffmantabelle.
    /// </summary>
    private sealed record Component(byte Id, int HorizontalFactor, int VerticalFactor, int QuantizationTable, bool UsesChromaHuffman);

    /// <summary>
    /// Kapselt den gesamten Ablauf einer JPEG-Kodierung: Farbraumwandlung und Chroma-Unterabtastung, DCT, Quantisierung,
    /// Huffmancodierung sowie das Schreiben der Marker und Scans.
    /// </summary>
    private sealed class Encoding
    {
        /// <summary>
        /// Al of the first DC scan: the lowest bit of each DC coefficient is held back and sent
        /// later by the DC refinement scan with Ah 1 and Al 0.
        /// </summary>
        private const int DcAnnaeherung = 1;
        /// <summary>
        /// Al of the first AC scans: the two low bits are held back and sent by two refinement
        /// passes, first Ah 2/Al 1, then Ah 1/Al 0.
        /// </summary>
        private const int AcAnnaeherung = 2;

        private readonly DecodedImage _image;
        private readonly JpegEncoderOptions _options;
        /// <summary>
        /// This order is used in the frame header, in every scan header and in the MCU
        /// interleaving; index 0 is luma or the single gray or first CMYK component.
        /// </summary>
        private readonly Component[] _components;
        /// <summary>
        /// Holds one row-major sample array per component, with row width _planeWidths[i]. For
        /// components that need no reduction, it is the full-resolution array itself.
        /// </summary>
        private readonly byte[][] _planes;
        private readonly int[] _planeWidths;
        private readonly int[] _planeHeights;
        /// <summary>
        /// Index 0 is luminance and index 1 is chrominance, matching Component.QuantizationTable.
        /// Entries are in natural row-major order, which is why DQT output goes through ZigZag
        /// while Quantize indexes them directly.
        /// </summary>
        private readonly int[][] _quantization;
        /// <summary>
        /// Holds the last DC value per component, which predicts the next block's DC difference.
        /// WriteBlock and WriteDcFirst update it, and WriteDcScan clears it at the start of every
        /// DC scan.
        /// </summary>
        private readonly int[] _previousDc;
        /// <summary>
        /// These are the largest sampling factors over all components. They fix the MCU size at 8
        /// times each factor and decide how far each plane is reduced.
        /// </summary>
        private readonly int _maxHorizontal;
        private readonly int _maxVertical;
        /// <summary>
        /// Used only by Run, to choose between the Adobe APP14 and the JFIF APP0 segment.
        /// </summary>
        private readonly bool _isCmyk;
        /// <summary>
        /// Every segment and all entropy-coded data are appended here in stream order; each
        /// JpegBitWriter writes into this same list.
        /// </summary>
        private readonly List<byte> _output = [];

        internal Encoding(DecodedImage image, JpegEncoderOptions options)
        {
            _image = image;
            _options = options;
            _isCmyk = image.ColorSpace == JpegColorSpace.Cmyk;
            _components = BuildComponents();
            // For grayscale and CMYK both maxima are 1, so each MCU is a single 8x8 block per
            // component.
            _maxHorizontal = _components.Max(c => c.HorizontalFactor);
            _maxVertical = _components.Max(c => c.VerticalFactor);

            // Quantisierungstabellen: 0 = Luminanz, 1 = Chrominanz.
            _quantization =
            [
                JpegQuantizationTables.Scale(JpegQuantizationTables.Luminance, options.Quality),
                JpegQuantizationTables.Scale(JpegQuantizationTables.Chrominance, options.Quality),
            ];

            _previousDc = new int[_components.Length];
            _planes = new byte[_components.Length][];
            _planeWidths = new int[_components.Length];
            _planeHeights = new int[_components.Length];
            // This call comes last because it reads _components and both maxima and fills the
            // three per-component arrays allocated just above.
            BuildPlanes();
        }

        /// <summary>
        /// Grayscale gives one component and CMYK four, all using quantization table 0 and the luma
        /// Huffman tables. Every other color space falls through to the three-component YCbCr
        /// layout.
        /// </summary>
        private Component[] BuildComponents() => _image.ColorSpace switch
        {
            JpegColorSpace.Grayscale =>
            [
                new Component(1, 1, 1, 0, UsesChromaHuffman: false),
            ],
            JpegColorSpace.Cmyk =>
            [
                new Component(1, 1, 1, 0, false),
                new Component(2, 1, 1, 0, false),
                new Component(3, 1, 1, 0, false),
                new Component(4, 1, 1, 0, false),
            ],
            _ => BuildRgbComponents(),
        };

        /// <summary>
        /// Legt die Abtastfaktoren der Luminanzkomponente fest; die Chrominanzkomponenten erhalten immer Faktor 1.
        /// </summary>
        private Component[] BuildRgbComponents()
        {
            // Yuv420 and any unlisted value map to 2x2 luma sampling, Yuv422 to 2x1 and Yuv444 to
            // 1x1. Since chroma stays at 1, a luma factor of 2 halves the chroma plane in that
            // direction.
            var (lumaHorizontal, lumaVertical) = _options.Subsampling switch
            {
                JpegSubsampling.Yuv422 => (2, 1),
                JpegSubsampling.Yuv444 => (1, 1),
                _ => (2, 2),
            };

            // Luma uses table 0 and the luma Huffman tables, while Cb and Cr share table 1 and the
            // chroma Huffman tables.
            return
            [
                new Component(1, lumaHorizontal, lumaVertical, QuantizationTable: 0, UsesChromaHuffman: false),
                new Component(2, 1, 1, QuantizationTable: 1, UsesChromaHuffman: true),
                new Component(3, 1, 1, QuantizationTable: 1, UsesChromaHuffman: true),
            ];
        }

        /// <summary>
        /// Wandelt die Pixeldaten in je eine Ebene pro Komponente um: RGB in YCbCr, Graustufen unveraendert, CMYK invertiert.
        /// Unterabgetastete Ebenen werden anschliessend durch Mittelung der zusammengefassten Pixel verkleinert.
        /// </summary>
        private void BuildPlanes()
        {
            // Schritt 1: Farbumwandlung pixelweise in Vollaufloesungsebenen.
            int width = _image.Width;
            int height = _image.Height;
            var pixels = _image.Pixels;
            // This is the number of bytes per pixel in the interleaved Pixels array. The offset
            // steps by it, but only the first one, four or three bytes of a pixel are read,
            // depending on the color space.
            int components = _image.ComponentCount;
            var fullRes = new byte[_components.Length][];
            for (int komponente = 0; komponente < _components.Length; komponente++)
            {
                // Every component first gets a full-resolution plane; any reduction happens
                // afterwards.
                fullRes[komponente] = new byte[width * height];
            }

            for (int pixel = 0; pixel < width * height; pixel++)
            {
                int offset = pixel * components;
                switch (_image.ColorSpace)
                {
                    case JpegColorSpace.Grayscale:
                        // Grayscale copies the first byte of each pixel unchanged.
                        fullRes[0][pixel] = pixels[offset];
                        break;
                    case JpegColorSpace.Cmyk:
                        for (int kanal = 0; kanal < 4; kanal++)
                        {
                            // CMYK samples are stored inverted as 255 minus the value, so 30
                            // becomes 225; the APP14 segment Run writes for CMYK carries transform
                            // 0.
                            fullRes[kanal][pixel] = (byte)(255 - pixels[offset + kanal]);
                        }
                        break;
                    default:
                        // Any color space other than gray or CMYK is read as R, G, B from the
                        // first three bytes of each pixel.
                        var (luma, blue, red) = RgbToYCbCr(pixels[offset], pixels[offset + 1], pixels[offset + 2]);
                        fullRes[0][pixel] = luma;
                        fullRes[1][pixel] = blue;
                        fullRes[2][pixel] = red;
                        break;
                }
            }

            // Schritt 2: je Komponente auf den eigenen Rhythmus bringen.
            for (int komponente = 0; komponente < _components.Length; komponente++)
            {
                // This is how far this plane is reduced relative to full resolution: for 4:2:0
                // chroma it is 2 / 1 = 2 in both directions, and for luma or unsubsampled layouts
                // it is 1.
                int horizontalFactor = _maxHorizontal / _components[komponente].HorizontalFactor;
                int verticalFactor = _maxVertical / _components[komponente].VerticalFactor;
                // Plane sizes round up, so a 13-pixel-wide image gives a 7-sample chroma plane
                // under 4:2:0 and no edge pixel is dropped.
                int komponenteWidth = CeilDiv(width, horizontalFactor);
                int komponenteHeight = CeilDiv(height, verticalFactor);
                _planeWidths[komponente] = komponenteWidth;
                _planeHeights[komponente] = komponenteHeight;

                if (horizontalFactor == 1 && verticalFactor == 1)
                {
                    // A plane that needs no reduction reuses the full-resolution array without
                    // copying.
                    _planes[komponente] = fullRes[komponente];
                    continue;
                }

                var reduziert = new byte[komponenteWidth * komponenteHeight];
                for (int y = 0; y < komponenteHeight; y++)
                {
                    for (int x = 0; x < komponenteWidth; x++)
                    {
                        int summe = 0;
                        int probleme = 0;
                        // The Math.Min bounds clip the averaging window at the image edge. For
                        // example, the last sample of a 7-wide plane built from 13 columns
                        // averages only column 12 of each row in its window.
                        for (int zeile = y * verticalFactor; zeile < Math.Min((y + 1) * verticalFactor, height); zeile++)
                        {
                            for (int spalte = x * horizontalFactor; spalte < Math.Min((x + 1) * horizontalFactor, width); spalte++)
                            {
                                summe += fullRes[komponente][zeile * width + spalte];
                                // probleme counts the pixels actually summed. It is at least one
                                // whenever the image is non-empty, because every window starts
                                // inside the image.
                                probleme++;
                            }
                        }

                        // Adding half the count before integer division rounds halves up: a sum of
                        // 3 over 2 pixels gives (3 + 1) / 2 = 2, and 510 over 4 gives (510 + 2) /
                        // 4 = 128.
                        reduziert[y * komponenteWidth + x] = (byte)((summe + probleme / 2) / probleme);
                    }
                }

                _planes[komponente] = reduziert;
            }
        }

        // ---------------------------------------------------------------------
        // Ausgabe
        // ---------------------------------------------------------------------

        internal byte[] Run()
        {
            // The segment order is SOI, one APP segment, DQT, SOF, DHT, then the scan or scans,
            // then EOI; all tables are in place before the first SOS.
            WriteMarker(0xD8); // SOI
            // CMYK images get an Adobe APP14 segment instead of the JFIF APP0 segment.
            if (_isCmyk)
            {
                WriteAdobeApp14();
            }
            else
            {
                WriteJfifApp0();
            }

            WriteQuantizationTables();
            WriteFrameHeader();
            WriteHuffmanTables();
            if (_options.Progressive)
            {
                // The progressive path writes its own SOS header for every scan; the sequential
                // path writes one header followed by one data pass.
                WriteProgressiveScans();
            }
            else
            {
                WriteScanHeader();
                WriteScanData();
            }

            WriteMarker(0xD9); // EOI
            // The list is copied into a new array for the caller.
            return [.. _output];
        }

        private void WriteMarker(byte marker)
        {
            _output.Add(0xFF);
            _output.Add(marker);
        }

        private void WriteSegmentHeader(byte marker, int payloadLength)
        {
            WriteMarker(marker);
            int length = payloadLength + 2; // Die Laengenangabe schliesst ihr eigenes 2-Byte-Feld ein.
            // The length is written big-endian, high byte first, so a 14-byte payload becomes 0x00
            // 0x10.
            _output.Add((byte)(length >> 8));
            _output.Add((byte)(length & 0xFF));
        }

        /// <summary>
        /// JFIF-Header ohne Masseinheit mit Seitenverhaeltnis 1:1 und ohne Miniaturansicht.
        /// </summary>
        private void WriteJfifApp0()
        {
            // The 14 payload bytes are: 5 for the identifier with its terminating zero, 2 for the
            // version, 1 for the unit, 4 for the densities and 2 for the thumbnail size.
            WriteSegmentHeader(0xE0, 14);
            _output.AddRange("JFIF\0"u8);
            _output.AddRange([1, 1]); // Versionsnummer
            _output.Add(0); // Einheit: nur Seitenverhaeltnis
            _output.AddRange([0, 1, 0, 1]); // Punkte je x bzw. y
            _output.AddRange([0, 0]); // keine Miniaturansicht
        }

        /// <summary>
        /// Adobe-Segment fuer CMYK-Bilder mit Transformationskennung 0 (keine Farbtransformation).
        /// </summary>
        private void WriteAdobeApp14()
        {
            // The 12 payload bytes are: 5 for the identifier, 2 for the version, 2 plus 2 flag
            // bytes, and 1 transform byte.
            WriteSegmentHeader(0xEE, 12);
            _output.AddRange("Adobe"u8);
            _output.AddRange([0, 100]); // Version
            _output.AddRange([0, 0]); // Flags 0
            _output.AddRange([0, 0]); // Flags 1
            _output.Add(0); // Transformationskennung
        }

        /// <summary>
        /// Schreibt je verwendeter Quantisierungstabelle ein DQT-Segment mit den Werten in ZigZag-Reihenfolge.
        /// </summary>
        private void WriteQuantizationTables()
        {
            // Only tables used by some component are written, in ascending order: table 0 alone
            // for grayscale and CMYK, tables 0 and 1 for YCbCr.
            foreach (int indexrahmenprobleme in _components.Select(c => c.QuantizationTable).Distinct().Order().ToArray())
            {
                WriteSegmentHeader(0xDB, 1 + 64); // Tabellenkennung und 64 8-Bit-Elemente.
                // This byte carries precision 0 (8-bit entries) in the high nibble and the table
                // id in the low nibble, so its value equals the id.
                _output.Add((byte)indexrahmenprobleme);
                for (int index = 0; index < 64; index++)
                {
                    // Entries are read through ZigZag because the stored table is in natural order
                    // while DQT lists it in zigzag order; each entry goes out as one byte.
                    _output.Add((byte)_quantization[indexrahmenprobleme][ZigZag[index]]);
                }
            }
        }

        /// <summary>
        /// Frame-Header: SOF0 fuer sequentielle, SOF2 fuer progressive Kodierung.
        /// </summary>
        private void WriteFrameHeader()
        {
            // The payload is 6 bytes (precision, two for height, two for width, and the component
            // count) plus 3 per component. Marker 0xC2 marks progressive coding and 0xC0 baseline
            // sequential.
            WriteSegmentHeader(_options.Progressive ? (byte)0xC2 : (byte)0xC0, 6 + 3 * _components.Length);
            _output.Add(8); // 8 Bit je Probe
            // Height comes before width, each as a big-endian 16-bit value.
            _output.Add((byte)(_image.Height >> 8));
            _output.Add((byte)(_image.Height & 0xFF));
            _output.Add((byte)(_image.Width >> 8));
            _output.Add((byte)(_image.Width & 0xFF));
            _output.Add((byte)_components.Length);
            foreach (var component in _components)
            {
                _output.Add(component.Id);
                // H goes in the high nibble and V in the low nibble, giving 0x22 for 4:2:0 luma
                // and 0x11 for chroma.
                _output.Add((byte)(component.HorizontalFactor << 4 | component.VerticalFactor));
                _output.Add((byte)component.QuantizationTable);
            }
        }

        /// <summary>
        /// Schreibt die Huffmantabellen fuer Luminanz; die Chrominanztabellen nur, wenn Chroma-Komponenten existieren.
        /// </summary>
        private void WriteHuffmanTables()
        {
            // Grayscale and CMYK use only table id 0, so the chrominance tables are skipped for
            // them.
            bool hasChroma = _components.Any(c => c.UsesChromaHuffman);
            // The identifier puts the class in the high nibble (0 for DC, 1 for AC) and the table
            // id in the low nibble.
            WriteHuffmanTable(0x00, JpegHuffmanSpec.DcLuminance);
            WriteHuffmanTable(0x10, JpegHuffmanSpec.AcLuminance);
            if (hasChroma)
            {
                WriteHuffmanTable(0x01, JpegHuffmanSpec.DcChrominance);
                WriteHuffmanTable(0x11, JpegHuffmanSpec.AcChrominance);
            }
        }

        private void WriteHuffmanTable(byte identifier, JpegHuffmanSpec table)
        {
            // The payload is the identifier byte, the 16 code-length counts and then the symbol
            // values.
            WriteSegmentHeader(0xC4, 1 + 16 + table.Values.Length);
            _output.Add(identifier);
            _output.AddRange(table.Counts);
            _output.AddRange(table.Values);
        }

        /// <summary>
        /// Scan-Header des einzigen Scans: alle Komponenten, Spektralbereich 0-63, keine Annaeherung.
        /// </summary>
        private void WriteScanHeader()
        {
            // The payload is 1 count byte, 2 bytes per component, and 3 bytes for spectral start,
            // spectral end and approximation, giving 4 + 2n.
            WriteSegmentHeader(0xDA, 4 + 2 * _components.Length);
            _output.Add((byte)_components.Length);
            foreach (var component in _components)
            {
                _output.Add(component.Id);
                // The DC and AC table selectors use the same id: 0 for luma-coded components and 1
                // for chroma.
                int table = component.UsesChromaHuffman ? 1 : 0;
                _output.Add((byte)(table << 4 | table));
            }

            _output.Add(0); // Spektralanfang
            _output.Add(63); // Spektralende
            _output.Add(0); // Annaeherung
        }

        // ---------------------------------------------------------------------
        // Progressiv: mehrere Scans
        // ---------------------------------------------------------------------

        /// <summary>
        /// Berechnet fuer alle Bloecke jeder Komponente die quantisierten Koeffizienten und schreibt sie in mehreren Scans:
        ///
        /// 1. DC-Scan aller Komponenten ohne das niedrigste Bit;
        /// 2. AC-Scans je Komponente ohne die zwei niedrigsten Bits;
        /// 3. DC-Verfeinerung und danach AC-Verfeinerungen je Komponente, Bit fuer Bit.
        ///
        /// Dafuer werden alle Koeffizienten im Speicher gehalten.
        /// </summary>
        private void WriteProgressiveScans()
        {
            // These are the MCU grid dimensions; under 4:2:0 a 100x50 image gives ceil(100/16) = 7
            // by ceil(50/16) = 4 MCUs.
            int mcusHorizontal = CeilDiv(_image.Width, 8 * _maxHorizontal);
            int mcusVertical = CeilDiv(_image.Height, 8 * _maxVertical);
            var blocksPerLine = new int[_components.Length];
            var blocksPerColumn = new int[_components.Length];
            var coefficients = new int[_components.Length][][]; // Je Komponente je Block ein 64er-Koeffizientenblock.

            Span<byte> pixelBlock = stackalloc byte[64];
            Span<double> spectrum = stackalloc double[64];
            Span<int> quantized = stackalloc int[64];
            for (int componentIndex = 0; componentIndex < _components.Length; componentIndex++)
            {
                // Each component's block grid spans the whole MCU grid, padding included: 14x8
                // luma blocks and 7x4 chroma blocks in the 100x50 4:2:0 example.
                blocksPerLine[componentIndex] = mcusHorizontal * _components[componentIndex].HorizontalFactor;
                blocksPerColumn[componentIndex] = mcusVertical * _components[componentIndex].VerticalFactor;
                coefficients[componentIndex] = new int[blocksPerLine[componentIndex] * blocksPerColumn[componentIndex]][];
                for (int blockY = 0; blockY < blocksPerColumn[componentIndex]; blockY++)
                {
                    for (int blockX = 0; blockX < blocksPerLine[componentIndex]; blockX++)
                    {
                        // ExtractBlock takes sample coordinates, hence the factor 8; blocks that
                        // reach past the plane edge repeat its last row and column.
                        ExtractBlock(componentIndex, blockX * 8, blockY * 8, pixelBlock);
                        JpegFdct.Transform(pixelBlock, spectrum);
                        Quantize(spectrum, _quantization[_components[componentIndex].QuantizationTable], quantized);
                        // ToArray copies the stack buffer, which the next block overwrites. Blocks
                        // are stored row-major with stride blocksPerLine.
                        coefficients[componentIndex][blockY * blocksPerLine[componentIndex] + blockX] = quantized.ToArray();
                    }
                }
            }

            // The scans run in this order: DC first (Al 1), one AC first scan per component (Al
            // 2), DC refinement (Ah 1, Al 0), then AC refinements per component for Al 1 and Al 0.
            // That is 3n + 2 scans: 11 for YCbCr, 5 for grayscale and 14 for CMYK.
            WriteDcScan(mcusHorizontal, mcusVertical, blocksPerLine, coefficients, ah: 0, al: DcAnnaeherung);
            for (int componentIndex = 0; componentIndex < _components.Length; componentIndex++)
            {
                WriteAcScan(componentIndex, blocksPerLine, coefficients, ah: 0, al: AcAnnaeherung);
            }

            WriteDcScan(mcusHorizontal, mcusVertical, blocksPerLine, coefficients, ah: 1, al: 0);
            // Each pass sends one more bit, so Ah is always the Al of the pass before: Ah 2/Al 1,
            // then Ah 1/Al 0.
            for (int al = 1; al >= 0; al--)
            {
                for (int componentIndex = 0; componentIndex < _components.Length; componentIndex++)
                {
                    WriteAcScan(componentIndex, blocksPerLine, coefficients, ah: al + 1, al: al);
                }
            }
        }

        /// <summary>
        /// DC-Scan ueber alle Komponenten: <paramref name="ah"/>=0 schreibt die DPCM-codierten, um <paramref name="al"/> verschobenen
        /// DC-Koeffizienten, sonst je Block das Verfeinerungsbit.
        /// </summary>
        private void WriteDcScan(int mcusX, int mcusY, int[] blocksPerLine, int[][][] coefficients, int ah, int al)
        {
            // DC scans list all components and are interleaved MCU by MCU, in the same order as
            // the sequential scan, with spectral range 0 to 0.
            WriteProgressiveScanHeader(alleKomponenten: true, 0, spectralStart: 0, spectralEnd: 0, ah, al);
            // The predictors are reset so that the first block of each component in this scan is
            // predicted from 0; refinement scans do not read them.
            Array.Clear(_previousDc);
            var writer = new JpegBitWriter(_output);
            for (int mcuY = 0; mcuY < mcusY; mcuY++)
            {
                for (int mcuX = 0; mcuX < mcusX; mcuX++)
                {
                    for (int componentIndex = 0; componentIndex < _components.Length; componentIndex++)
                    {
                        var component = _components[componentIndex];
                        for (int verticalIndex = 0; verticalIndex < component.VerticalFactor; verticalIndex++)
                        {
                            for (int horizontalIndex = 0; horizontalIndex < component.HorizontalFactor; horizontalIndex++)
                            {
                                int blockX = mcuX * component.HorizontalFactor + horizontalIndex;
                                int blockY = mcuY * component.VerticalFactor + verticalIndex;
                                var quantized = coefficients[componentIndex][blockY * blocksPerLine[componentIndex] + blockX];
                                if (ah == 0)
                                {
                                    WriteDcFirst(writer, componentIndex, component, quantized, al);
                                }
                                else
                                {
                                    // The shift binds tighter than &, so this sends bit al of the
                                    // DC coefficient: DC 13 with al 0 sends 1, after the first
                                    // scan sent 13 >> 1 = 6.
                                    writer.WriteBits(quantized[0] >> al & 1, 1);
                                }
                            }
                        }
                    }
                }
            }

            // Flush is called once per scan, before the next segment header is appended to the
            // same list.
            writer.Flush();
        }

        /// <summary>
        /// AC-Scan der einzelnen Komponente <paramref name="componentIndex"/> (nicht verschachtelt).
        /// </summary>
        private void WriteAcScan(int componentIndex, int[] blocksPerLine, int[][][] coefficients, int ah, int al)
        {
            var component = _components[componentIndex];
            // Each AC scan carries one component over spectral range 1 to 63, so blocks go row by
            // row over that component alone rather than in MCU order.
            WriteProgressiveScanHeader(alleKomponenten: false, componentIndex, spectralStart: 1, spectralEnd: 63, ah, al);
            // A single-component scan covers only the blocks holding the component's samples, not
            // the MCU padding. For an 8-pixel-wide 4:2:0 image, luma has blocksPerLine 2 but
            // blocksX = ceil(ceil(8*2/2)/8) = 1; the stored blocks are still indexed with the
            // padded stride.
            int blocksX = CeilDiv(CeilDiv(_image.Width * component.HorizontalFactor, _maxHorizontal), 8);
            int blocksY = CeilDiv(CeilDiv(_image.Height * component.VerticalFactor, _maxVertical), 8);
            var writer = new JpegBitWriter(_output);
            for (int blockY = 0; blockY < blocksY; blockY++)
            {
                for (int blockX = 0; blockX < blocksX; blockX++)
                {
                    var quantized = coefficients[componentIndex][blockY * blocksPerLine[componentIndex] + blockX];
                    if (ah == 0)
                    {
                        WriteAcFirst(writer, component, quantized, al);
                    }
                    else
                    {
                        WriteAcRefine(writer, component, quantized, al);
                    }
                }
            }

            writer.Flush();
        }

        /// <summary>
        /// Schreibt den SOS-Header eines progressiven Scans mit Spektralbereich und Annaeherung.
        /// </summary>
        private void WriteProgressiveScanHeader(bool alleKomponenten, int componentIndex, int spectralStart, int spectralEnd, int ah, int al)
        {
            // One header layout serves both cases: all components for DC scans and a single
            // component for AC scans.
            var scanComponents = alleKomponenten ? _components : [_components[componentIndex]];
            WriteSegmentHeader(0xDA, 4 + 2 * scanComponents.Length);
            _output.Add((byte)scanComponents.Length);
            foreach (var component in scanComponents)
            {
                _output.Add(component.Id);
                int table = component.UsesChromaHuffman ? 1 : 0;
                _output.Add((byte)(table << 4 | table));
            }

            _output.Add((byte)spectralStart);
            _output.Add((byte)spectralEnd);
            // Ah goes in the high nibble and Al in the low nibble, so the first AC refinement pass
            // writes 0x21.
            _output.Add((byte)(ah << 4 | al));
        }

        /// <summary>
        /// Erster DC-Scan: codiert die Differenz des um al Bits verschobenen DC-Koeffizienten zum vorherigen Block der Komponente.
        /// </summary>
        private void WriteDcFirst(JpegBitWriter writer, int componentIndex, Component component,
            ReadOnlySpan<int> quantized, int al)
        {
            var table = component.UsesChromaHuffman ? JpegHuffmanSpec.DcChrominance : JpegHuffmanSpec.DcLuminance;
            // This is an arithmetic shift, which rounds toward negative infinity: DC -5 with al 1
            // gives -3, and the refinement scan later sends the dropped bit.
            int dc = quantized[0] >> al;
            // Differences are taken between shifted values, so shifted DCs of 6 and then 4 give a
            // difference of -2.
            int difference = dc - _previousDc[componentIndex];
            _previousDc[componentIndex] = dc;
            // A difference of 0 gives category 0 and no extra bits.
            int category = MagnitudeCategory(difference);
            var (code, length) = table[category];
            writer.WriteBits(code, length);
            if (category > 0)
            {
                writer.WriteBits(ToBitPattern(difference, category), category);
            }
        }

        /// <summary>
        /// Erster AC-Scan: codiert die um al Bits verkleinerten Koeffizienten mit Nullfolgen, ZRL fuer je 16 Nullen
        /// und EOB fuer abschliessende Nullen.
        /// </summary>
        private static void WriteAcFirst(JpegBitWriter writer, Component component, ReadOnlySpan<int> quantized, int al)
        {
            var table = component.UsesChromaHuffman ? JpegHuffmanSpec.AcChrominance : JpegHuffmanSpec.AcLuminance;
            int zeroRun = 0;
            for (int index = 1; index < 64; index++)
            {
                // Unlike the DC shift, this reduces values toward zero by al bits: -5 with al 2
                // gives -1, and 3 gives 0.
                int value = PunktTransformation(quantized[ZigZag[index]], al);
                if (value == 0)
                {
                    zeroRun++;
                    continue;
                }

                // A ZRL stands for 16 zeros and is emitted only when a nonzero value follows; 20
                // zeros followed by a value give one ZRL and then a run of 4.
                while (zeroRun > 15)
                {
                    var (zrlCode, zrlLength) = table[0xF0];
                    writer.WriteBits(zrlCode, zrlLength);
                    zeroRun -= 16;
                }

                int category = MagnitudeCategory(value);
                // The symbol packs the run into the high nibble and the category into the low
                // nibble: two zeros followed by -3 give 0x22 with extra bits 00.
                var (code, length) = table[(zeroRun << 4) | category];
                writer.WriteBits(code, length);
                writer.WriteBits(ToBitPattern(value, category), category);
                zeroRun = 0;
            }

            // Trailing zeros, including runs longer than 16, end with one EOB per block; EOB runs
            // spanning several blocks are not used.
            if (zeroRun > 0)
            {
                var (eobCode, eobLength) = table[0x00];
                writer.WriteBits(eobCode, eobLength);
            }
        }

        /// <summary>
        /// AC-Verfeinerungsscan: neu signifikante Koeffizienten werden mit Vorzeichenbit codiert; fuer bereits signifikante
        /// Koeffizienten wird das Verfeinerungsbit gesammelt und nach dem naechsten Code bzw. am Blockende geschrieben.
        /// </summary>
        private static void WriteAcRefine(JpegBitWriter writer, Component component, ReadOnlySpan<int> quantized, int al)
        {
            var table = component.UsesChromaHuffman ? JpegHuffmanSpec.AcChrominance : JpegHuffmanSpec.AcLuminance;
            int zeroRun = 0;
            int pendingBits = 0;
            Span<byte> bitBuffer = stackalloc byte[64];
            for (int index = 1; index < 64; index++)
            {
                // The raw coefficient is used here; magnitude and sign are split below so that the
                // shift truncates toward zero, as in the first AC scan.
                int value = quantized[ZigZag[index]];
                // A magnitude above 1 means a higher bit went out in an earlier pass; exactly 1
                // means this pass makes the coefficient significant.
                int magnitude = Math.Abs(value) >> al;
                if (magnitude == 0)
                {
                    zeroRun++;
                    continue;
                }

                // Coefficients that are already significant do not count toward zeroRun; they only
                // add a queued correction bit.
                if (magnitude > 1)
                {
                    // With al 1 and coefficient 5, the magnitude is 2; it became significant in
                    // the Al 2 pass (5 >> 2 = 1), so only bit 0 of 2, here 0, is queued.
                    bitBuffer[pendingBits] = (byte)(magnitude & 1); // Verfeinerungsbit eines bereits signifikanten Koeffizienten.
                    pendingBits++;
                    continue;
                }

                // Neu signifikanter Koeffizient.
                while (zeroRun > 15)
                {
                    var (zrlCode, zrlLength) = table[0xF0];
                    writer.WriteBits(zrlCode, zrlLength);
                    // The bits queued so far are written right after the ZRL code.
                    WriteBufferedBits(writer, bitBuffer, pendingBits);
                    pendingBits = 0;
                    zeroRun -= 16;
                }

                // A newly significant coefficient always has size 1, so the symbol is the run in
                // the high nibble with 1 in the low nibble. One sign bit follows, 1 for positive
                // and 0 for negative: coefficient -3 at al 1 with no preceding zeros gives 0x01
                // and bit 0.
                var (code, length) = table[(zeroRun << 4) | 1];
                writer.WriteBits(code, length);
                writer.WriteBits(value >= 0 ? 1 : 0, 1);
                // The queued correction bits follow the sign bit, in the order they were met in
                // zigzag order.
                WriteBufferedBits(writer, bitBuffer, pendingBits);
                pendingBits = 0;
                zeroRun = 0;
            }

            // An EOB is needed when zeros or queued corrections remain after the last new
            // coefficient; the remaining correction bits follow the EOB code.
            if (zeroRun > 0 || pendingBits > 0)
            {
                var (eobCode, eobLength) = table[0x00];
                writer.WriteBits(eobCode, eobLength);
                WriteBufferedBits(writer, bitBuffer, pendingBits);
            }
        }

        // Up to 63 correction bits can be pending, more than one WriteBits call holds.
        private static void WriteBufferedBits(JpegBitWriter writer, ReadOnlySpan<byte> bits, int count)
        {
            // The bits go out in the order they were queued.
            for (int i = 0; i < count; i++)
                writer.WriteBits(bits[i], 1);
        }

        /// <summary>
        /// This truncates toward zero for both signs: -5 with al 1 gives -2, whereas -5 &gt;&gt; 1
        /// gives -3.
        /// </summary>
        private static int PunktTransformation(int value, int al) =>
            value >= 0 ? value >> al : -((-value) >> al);

        // ---------------------------------------------------------------------
        // Sequentiell: ein einziger Scan
        // ---------------------------------------------------------------------

        private void WriteScanData()
        {
            // In the baseline path, every block is extracted, transformed, quantized and coded in
            // one pass without storing coefficients; _previousDc is still zero from its
            // allocation.
            var writer = new JpegBitWriter(_output);

            int mcuWidth = 8 * _maxHorizontal;
            int mcuHeight = 8 * _maxVertical;
            // This is the same MCU grid as the progressive path; 4:4:4 with width 17 gives
            // ceil(17/8) = 3 MCUs per row.
            int mcusHorizontal = CeilDiv(_image.Width, mcuWidth);
            int mcusVertical = CeilDiv(_image.Height, mcuHeight);

            Span<byte> pixelBlock = stackalloc byte[64];
            Span<double> spectrum = stackalloc double[64];
            Span<int> quantized = stackalloc int[64];

            for (int mcuY = 0; mcuY < mcusVertical; mcuY++)
            {
                for (int mcuX = 0; mcuX < mcusHorizontal; mcuX++)
                {
                    // Inside an MCU, each component contributes H x V blocks row by row, in
                    // component order; for 4:2:0 that is four luma blocks, then one Cb block and
                    // one Cr block.
                    for (int componentIndex = 0; componentIndex < _components.Length; componentIndex++)
                    {
                        var component = _components[componentIndex];
                        for (int verticalIndex = 0; verticalIndex < component.VerticalFactor; verticalIndex++)
                        {
                            for (int horizontalIndex = 0; horizontalIndex < component.HorizontalFactor; horizontalIndex++)
                            {
                                // Positions are in plane samples, so the block index is multiplied
                                // by 8.
                                int blockX = (mcuX * component.HorizontalFactor + horizontalIndex) * 8;
                                int blockY = (mcuY * component.VerticalFactor + verticalIndex) * 8;
                                ExtractBlock(componentIndex, blockX, blockY, pixelBlock);
                                JpegFdct.Transform(pixelBlock, spectrum);
                                Quantize(spectrum, _quantization[component.QuantizationTable], quantized);
                                WriteBlock(writer, componentIndex, component, quantized);
                            }
                        }
                    }
                }
            }

            writer.Flush();
        }

        /// <summary>
        /// Liest einen 8x8-Block aus der Ebene der Komponente; Pixel ausserhalb der Ebene werden durch den Randwert ersetzt.
        /// </summary>
        private void ExtractBlock(int componentIndex, int blockX, int blockY, Span<byte> block)
        {
            var plane = _planes[componentIndex];
            int komponenteWidth = _planeWidths[componentIndex];
            int komponenteHeight = _planeHeights[componentIndex];
            for (int row = 0; row < 8; row++)
            {
                // Rows and columns past the plane edge repeat the last sample, so a whole padding
                // block at blockX 8 on a 7-wide plane repeats column 6.
                int y = Math.Min(blockY + row, komponenteHeight - 1);
                for (int column = 0; column < 8; column++)
                {
                    int x = Math.Min(blockX + column, komponenteWidth - 1);
                    block[row * 8 + column] = plane[y * komponenteWidth + x];
                }
            }
        }

        // ---------------------------------------------------------------------
        // Quantisierung
        // ---------------------------------------------------------------------

        private static void Quantize(ReadOnlySpan<double> coefficients, int[] table, Span<int> quantized)
        {
            for (int index = 0; index < 64; index++)
            {
                // The table and the coefficients are both in natural order. Rounding goes away
                // from zero, so -12.5 / 5 = -2.5 gives -3 and 12.5 / 5 gives 3.
                quantized[index] = (int)Math.Round(coefficients[index] / table[index],
                    MidpointRounding.AwayFromZero);
            }
        }

        // ---------------------------------------------------------------------
        // Huffmancodierung (Kategorie und Zusatzbits)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Codiert einen Block: zuerst die DC-Differenz, danach die AC-Koeffizienten in ZigZag-Reihenfolge
        /// mit Nullfolgen, ZRL und EOB.
        /// </summary>
        private void WriteBlock(JpegBitWriter writer, int componentIndex, Component component, ReadOnlySpan<int> quantized)
        {
            // Grayscale and CMYK components always use the luma tables here.
            var dcTable = component.UsesChromaHuffman ? JpegHuffmanSpec.DcChrominance : JpegHuffmanSpec.DcLuminance;
            var acTable = component.UsesChromaHuffman ? JpegHuffmanSpec.AcChrominance : JpegHuffmanSpec.AcLuminance;

            int dc = quantized[0];
            // DC prediction runs per component across the whole scan, starting from 0, so DC
            // values of 50 and then 47 give differences 50 and -3.
            int difference = dc - _previousDc[componentIndex];
            _previousDc[componentIndex] = dc;
            int category = MagnitudeCategory(difference);
            var (dcCode, dcLength) = dcTable[category];
            writer.WriteBits(dcCode, dcLength);
            if (category > 0)
            {
                // The extra bits follow the code: -3 has category 2 and pattern -3 - 1 + 4 = 0,
                // written as 00.
                writer.WriteBits(ToBitPattern(difference, category), category);
            }

            // AC-Koeffizienten in ZigZag-Reihenfolge.
            int zeroRun = 0;
            for (int index = 1; index < 64; index++)
            {
                int value = quantized[ZigZag[index]];
                if (value == 0)
                {
                    zeroRun++;
                    continue;
                }

                // ZRL fuer jeweils 16 Nullen.
                while (zeroRun > 15)
                {
                    var (zrlCode, zrlLength) = acTable[0xF0];
                    writer.WriteBits(zrlCode, zrlLength);
                    zeroRun -= 16;
                }

                category = MagnitudeCategory(value);
                // For example, a value of 1 directly after 20 zeros is preceded by one ZRL and is
                // coded as symbol 0x41 plus one extra bit.
                var (code, length) = acTable[(zeroRun << 4) | category];
                writer.WriteBits(code, length);
                writer.WriteBits(ToBitPattern(value, category), category);
                zeroRun = 0;
            }

            // No EOB is written when coefficient 63 is nonzero, because the block then ends with
            // that value's code.
            if (zeroRun > 0)
            {
                var (eobCode, eobLength) = acTable[0x00]; // EOB: nur noch Nullen bis zum Blockende.
                writer.WriteBits(eobCode, eobLength);
            }
        }

        /// <summary>
        /// Anzahl der Bits, die fuer den Betrag des Werts noetig sind.
        /// </summary>
        private static int MagnitudeCategory(int value)
        {
            if (value == 0)
            {
                return 0;
            }

            // This is the bit length of the absolute value: 5 gives 32 - 29 = 3, 1 gives 1, and
            // 255 gives 8.
            return 32 - BitOperations.LeadingZeroCount((uint)Math.Abs(value));
        }

        /// <summary>
        /// Zusatzbits eines Werts; negative Werte werden im Einerkomplement dargestellt.
        /// </summary>
        private static int ToBitPattern(int value, int size)
        {
            // A negative value maps to value + 2^size - 1, the one's complement of its absolute
            // value in size bits: -5 in 3 bits gives 2 (010), while 5 stays 101.
            return value < 0 ? value - 1 + (1 << size) : value;
        }

        private static (byte Luma, byte Blue, byte Red) RgbToYCbCr(byte red, byte green, byte blue)
        {
            // Each product is one lookup at offset 256 times the factor's row: rows 0 to 2 serve
            // luma, 3 to 5 serve Cb and 5 to 7 serve Cr, with the 0.5 row shared.
            double[] produkte = Produkte;
            double luma = produkte[red] + produkte[256 + green] + produkte[512 + blue];
            double blueChroma = 128 - produkte[768 + red] - produkte[1024 + green] + produkte[1280 + blue];
            double redChroma = 128 + produkte[1280 + red] - produkte[1536 + green] - produkte[1792 + blue];
            // White (255, 255, 255) gives Y 255, Cb 128 and Cr 128. Pure red gives Y 76, Cb 85 and
            // Cr 255.5, which rounds to 256 and clamps to 255.
            return (ClampToByte(luma), ClampToByte(blueChroma), ClampToByte(redChroma));
        }

        /// <summary>
        /// Vorberechnete Produkte der BT.601-Koeffizienten mit allen Bytewerten, je 256 Eintraege pro Koeffizient.
        /// </summary>
        private static readonly double[] Produkte = BaueProdukte();

        private static double[] BaueProdukte()
        {
            // The order of this span fixes the offsets used in RgbToYCbCr: row k occupies entries
            // k*256 to k*256 + 255.
            ReadOnlySpan<double> faktoren = [0.299, 0.587, 0.114, 0.168736, 0.331264, 0.5, 0.418688, 0.081312];
            var ergebnis = new double[faktoren.Length * 256];
            for (int koeffizient = 0; koeffizient < faktoren.Length; koeffizient++)
            {
                for (int wert = 0; wert < 256; wert++)
                {
                    // Eight rows of 256 products give 2048 entries in all.
                    ergebnis[koeffizient * 256 + wert] = faktoren[koeffizient] * wert;
                }
            }

            return ergebnis;
        }

        private static byte ClampToByte(double value)
        {
            // Halves round away from zero first, then the result is clamped into 0 to 255.
            double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
            return rounded <= 0 ? (byte)0 : rounded >= 255 ? (byte)255 : (byte)rounded;
        }

        /// <summary>
        /// This rounds up for positive operands: CeilDiv(13, 2) = 7 and CeilDiv(16, 16) = 1.
        /// </summary>
        private static int CeilDiv(int value, int divisor) => (value + divisor - 1) / divisor;
    }
}
