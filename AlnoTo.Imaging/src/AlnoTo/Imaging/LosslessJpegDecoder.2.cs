/*
 * Decodes a Huffman-coded lossless JPEG (SOF3) into an interleaved array of 16-bit samples. Decode
 * walks the markers, collecting the frame header, the class-0 Huffman tables and the restart
 * interval, and hands off to DecodeScan at the first SOS. DecodeScan reads one difference per
 * sample through HuffmanTable and BitReader, adds it to a prediction from already decoded
 * neighbours, and resynchronises at restart markers. Only the first scan is decoded; any segments
 * after it are never read.
 */
using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Dekodierer fuer VERLUSTFREIES JPEG (ITU-T T.81 Prozess 14, SOF3).
/// </summary>
public static class LosslessJpegDecoder
{
    /// <summary>
    /// The cap counts samples, not pixels: ReadFrame compares width * height * components against
    /// it, so 8000 x 8000 x 1 fits exactly, while 8000 x 8000 x 2 is rejected.
    /// </summary>
    private const int MaxPixels = 64_000_000;

    /// <summary>
    /// Dekodiert ein verlustfreies JPEG aus seinen Rohdaten.
    /// </summary>
    /// <exception cref="NotSupportedException">anderer Rahmentyp als SOF3, Unterabtastung oder ein Scan, der
    /// nicht alle Komponenten umfasst</exception>
    /// <exception cref="InvalidDataException">Format-Verlust: fehlender Segmentkopf, ueberlaufende
    /// Segmentlaengen, ungueltige Huffman-Tabellen, Geometrie jenseits des Deckels</exception>
    public static LosslessJpegImage Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            throw new InvalidDataException("Verlustfreies JPEG: die Startkennung FFD8 fehlt.");

        // There are 16 slots so that any table selector from a scan header's upper nibble indexes
        // in range, but ReadHuffmanTables only fills slots 0 to 3, so higher selectors end in the
        // missing-table error.
        var tables = new HuffmanTable?[16];
        var position = 2;
        Frame? frame = null;
        var restartInterval = 0;
        // Four bytes must remain: the marker pair plus a two-byte length.
        while (position + 3 < data.Length)
        {
            if (data[position] != 0xFF) { position++; continue; } // Auffueller vor einem Marker (Anhang B.1.1.2)

            var marker = data[position + 1];
            if (marker == 0xFF) { position++; continue; } // weiteres Auffuellbyte
            position += 2;
            // TEM, SOI and RST0 to RST7 carry no length field, so only the marker pair is skipped.
            if (marker is 0x01 or 0xD8 || marker is >= 0xD0 and <= 0xD7)
                continue; // eigenstaendig, ohne Laenge

            if (marker is 0xD9)
                break; // EOI vor jedem Scan

            if (position + 2 > data.Length)
                break; // die Datei endet im Segmentkopf
            // The big-endian length includes its own two bytes. For example, 0x000C gives a
            // 10-byte segment starting at position + 2.
            var length = data[position] << 8 | data[position + 1];
            if (length < 2 || position + length > data.Length)
                throw new InvalidDataException("Verlustfreies JPEG: ein Segment reicht ueber das Ende hinaus.");

            var segment = data.Slice(position + 2, length - 2);
            switch (marker)
            {
                case 0xC3: // SOF3 - verlustfrei, Huffman-kodiert
                    frame = ReadFrame(segment);
                    break;
                case 0xC4:
                    ReadHuffmanTables(segment, tables);
                    break;
                case 0xDD:
                    // A DRI segment shorter than two bytes leaves restarts switched off (0).
                    restartInterval = segment.Length >= 2 ? segment[0] << 8 | segment[1] : 0;
                    break;
                case 0xDA:
                    if (frame is null)
                        throw new InvalidDataException("Verlustfreies JPEG: Scan ohne Rahmen-Kopf.");
                    // The entropy-coded data begins right after the SOS header, so the reader
                    // starts at position + length.
                    return DecodeScan(data, position + length, segment, frame, tables, restartInterval);
                case 0xCB:
                    throw new NotSupportedException(
                        "Verlustfrei ARITHMETISCH kodiertes JPEG (SOF11) wird nicht dekodiert. Die Vorhersage "
                        + "ist dieselbe wie bei SOF3, aber die Abweichungen sind arithmetisch kodiert (ITU-T "
                        + "T.81 Anhang H.2) - dafuer gibt es keinen erreichbaren Kodierer, gegen den sich der "
                        + "Leser pruefen liesse. Das Bild muss unveraendert weiterverwendet werden.");
                // Constant cases match before this range, so C3, C4 and CB never reach it. C8 and
                // CC are excluded because they are not frame types. Markers that match no case,
                // such as APPn, COM and DQT, are skipped by their length.
                case >= 0xC0 and <= 0xCF and not 0xC8 and not 0xCC:
                    throw new NotSupportedException($"JPEG-Rahmentyp SOF{marker - 0xC0}: dieser Decoder liest nur den verlustfreien SOF3.");
            }
            position += length;
        }

        throw new InvalidDataException("Verlustfreies JPEG: kein Scan gefunden.");
    }

    /// <summary>
    /// Width and height come from the frame header; Ids keeps the component identifiers in header
    /// order.
    /// </summary>
    private sealed record Frame(int Width, int Height, int Components, int Precision, int[] Ids);

    private static Frame ReadFrame(ReadOnlySpan<byte> segment)
    {
        if (segment.Length < 6)
            throw new InvalidDataException("Verlustfreies JPEG: der Rahmen-Kopf ist zu kurz.");

        var precision = segment[0];
        var height = segment[1] << 8 | segment[2];
        var width = segment[3] << 8 | segment[4];
        var components = segment[5];
        // The precision range is 2 to 16 bits and the component count is 1 to 4. These bounds keep
        // the 1 << (P - Pt - 1) start value and the sample array within range.
        if (precision is < 2 or > 16 || width <= 0 || height <= 0 || components is < 1 or > 4)
            throw new InvalidDataException($"Verlustfreies JPEG: unbrauchbarer Rahmen ({width}x{height}, {components} Komponenten, {precision} Bit).");
        if ((long)width * height * components > MaxPixels)
            throw new InvalidDataException("Verlustfreies JPEG: der Rahmen ueberschreitet den Groessendeckel.");
        // Each component entry has three bytes: identifier, sampling factors, and a quantisation
        // byte that is ignored here.
        if (segment.Length < 6 + components * 3)
            throw new InvalidDataException("Verlustfreies JPEG: die Komponentenliste ist abgeschnitten.");

        var ids = new int[components];
        for (var i = 0; i < components; i++)
        {
            ids[i] = segment[6 + i * 3];
            // Unterabtastung: jede Komponente muss hier 1:1 zum Rahmen stehen.
            if (segment[7 + i * 3] != 0x11)
                throw new NotSupportedException("Verlustfreies JPEG mit Unterabtastung wird nicht unterstuetzt (bei Rohdaten kommt sie nicht vor).");
        }
        return new Frame(width, height, components, precision, ids);
    }

    private static void ReadHuffmanTables(ReadOnlySpan<byte> segment, HuffmanTable?[] tables)
    {
        var position = 0;
        while (position < segment.Length)
        {
            var index = segment[position] & 0x0F;
            // Class 1 tables are still parsed, so that position advances past them, but they are
            // not stored.
            var table = segment[position] >> 4; // 0 = DC (die einzige Variante im verlustfreien Verfahren)
            position++;
            if (index > 3 || position + 16 > segment.Length)
                throw new InvalidDataException("Verlustfreies JPEG: unbrauchbare Huffman-Tabelle.");

            var counts = new int[17];
            var total = 0;
            // counts[i] is the number of codes of length i; counts[0] stays unused, matching the
            // 1-based lengths in HuffmanTable.Build.
            for (var i = 1; i <= 16; i++) { counts[i] = segment[position + i - 1]; total += counts[i]; }
            position += 16;
            if (position + total > segment.Length)
                throw new InvalidDataException("Verlustfreies JPEG: die Huffman-Werte sind abgeschnitten.");
            var values = segment.Slice(position, total).ToArray();
            position += total;

            if (table == 0)
                tables[index] = HuffmanTable.Build(counts, values);
        }
    }

    private static LosslessJpegImage DecodeScan(
        ReadOnlySpan<byte> data, int scanStart, ReadOnlySpan<byte> header, Frame frame, HuffmanTable?[] tables,
        int restartInterval)
    {
        if (header.Length < 1)
            throw new InvalidDataException("Verlustfreies JPEG: der Scan-Kopf ist leer.");
        var count = header[0];
        // Besides the all-components rule, the header must hold the per-component pairs plus the
        // three trailing bytes (Ss, Se, Ah/Al).
        if (count != frame.Components || header.Length < 1 + count * 2 + 3)
            throw new NotSupportedException("Verlustfreies JPEG: nur ein Scan ueber ALLE Komponenten wird unterstuetzt.");

        var scanTables = new HuffmanTable[count];
        for (var i = 0; i < count; i++)
        {
            // The selector for scan entry i is paired with frame component i, not looked up by
            // component id.
            var tableIndex = header[2 + i * 2] >> 4;
            scanTables[i] = tables[tableIndex]
                ?? throw new InvalidDataException($"Verlustfreies JPEG: Huffman-Tabelle {tableIndex} fehlt.");
        }
        // In lossless mode Ss carries the predictor number and the low nibble of Ah/Al carries the
        // point transform Pt.
        var predictor = header[1 + count * 2];
        var point = header[3 + count * 2] & 0x0F;
        if (predictor is < 1 or > 7)
            throw new InvalidDataException($"Verlustfreies JPEG: unbekannte Vorhersage {predictor}.");

        // Samples are interleaved by row. With width 4 and 3 components, stride is 12, so pixel
        // (1, 2), component 1 sits at 2 * 12 + 3 + 1 = 28.
        var samples = new ushort[frame.Width * frame.Height * frame.Components];
        var reader = new BitReader(data, scanStart);
        // Shift binds weaker than minus, so this is 1 << (P - Pt - 1). With P = 12 and Pt = 0 it
        // is 2048, the midpoint used where no neighbour exists.
        var start = 1 << frame.Precision - point - 1;
        var stride = frame.Width * frame.Components;
        var restarts = 0;
        var intervalRow = 0;
        var intervalColumn = 0;
        for (var y = 0; y < frame.Height; y++)
        {
            for (var x = 0; x < frame.Width; x++)
            {
                // One pixel with all its components counts as one restart unit. After
                // restartInterval units the reader skips to the next RST marker, and the pixel at
                // that point becomes a fresh starting point.
                if (restartInterval > 0 && restarts == restartInterval)
                {
                    reader.Restart();
                    restarts = 0;
                    intervalRow = y;
                    intervalColumn = x;
                }

                for (var c = 0; c < frame.Components; c++)
                {
                    var index = y * stride + x * frame.Components + c;
                    var difference = ReadDifference(ref reader, scanTables[c]);
                    // On the row where the current interval began, the first pixel gets the start
                    // value and later pixels take their left neighbour. Every other row uses the
                    // selected predictor.
                    var value = (y == intervalRow
                        ? (x == intervalColumn ? start : samples[index - frame.Components])
                        : Predict(samples, x, y, c, frame, stride, predictor, start)) + difference;
                    // Values wrap modulo 65536, so predictions plus differences that overflow or
                    // go negative are folded into 16 bits.
                    samples[index] = (ushort)(value & 0xFFFF);
                }
                restarts++;
            }
        }

        // Samples were reconstructed at precision P - Pt and are scaled back up by the point
        // transform.
        if (point > 0)
            for (var i = 0; i < samples.Length; i++)
                samples[i] = (ushort)(samples[i] << point);

        return new LosslessJpegImage(frame.Width, frame.Height, frame.Components, frame.Precision, samples);
    }

    // Vorhersagen nach Tabelle H.1.
    private static int Predict(ushort[] samples, int x, int y, int c, Frame frame, int stride, int predictor, int start)
    {
        // At the left edge the sample above is used whatever the predictor; the first row uses
        // only the left neighbour.
        if (x == 0)
            return y == 0 ? start : samples[(y - 1) * stride + c];

        var ra = samples[y * stride + (x - 1) * frame.Components + c];       // links
        if (y == 0)
            return ra;
        var rb = samples[(y - 1) * stride + x * frame.Components + c];       // oben
        var rc = samples[(y - 1) * stride + (x - 1) * frame.Components + c]; // oben links

        // Example for predictor 4 with ra = 100, rb = 120, rc = 90: 100 + 120 - 90 = 130.
        // Predictor 7, the default arm, gives (100 + 120) >> 1 = 110.
        return predictor switch
        {
            1 => ra,
            2 => rb,
            3 => rc,
            4 => ra + rb - rc,
            5 => ra + ((rb - rc) >> 1),
            6 => rb + ((ra - rc) >> 1),
            _ => (ra + rb) >> 1
        };
    }

    private static int ReadDifference(ref BitReader reader, HuffmanTable table)
    {
        // The decoded symbol is the size category, which is the number of extra bits that follow.
        var category = table.Decode(ref reader);
        if (category == 0)
            return 0;
        // Category 16 has no extra bits and stands for the fixed difference 32768.
        if (category == 16)
            return 32768; // T.81 H.1.2.2

        // Example with category 3: bits 101 = 5 is at least 4, so the result is 5. Bits 010 = 2 is
        // below 4, so the result is 2 - 8 + 1 = -5.
        var bits = reader.ReadBits(category);
        // Extend (T.81 F.2.2.1): ein Wert unterhalb der Mitte der Kategorie ist negativ.
        return bits >= 1 << category - 1 ? bits : bits - (1 << category) + 1;
    }

    /// <summary>Kanonische Huffman-Tabelle nach T.81 Anhang C: MINCODE/VALPTR pro Laenge.</summary>
    private sealed class HuffmanTable
    {
        private readonly byte[] _values;
        private readonly int[] _minCode = new int[17];
        private readonly int[] _maxCode = new int[17];
        private readonly int[] _valuePointer = new int[17];

        private HuffmanTable(byte[] values) => _values = values;

        /// <summary>
        /// Codes are assigned canonically. With counts[1] = 0 and counts[2] = 3, the length-2 codes
        /// are 0 to 2 (00, 01, 10), and code is 6 when length 3 begins.
        /// </summary>
        public static HuffmanTable Build(int[] counts, byte[] values)
        {
            var table = new HuffmanTable(values);
            var code = 0;
            var pointer = 0;
            for (var length = 1; length <= 16; length++)
            {
                table._valuePointer[length] = pointer;
                table._minCode[length] = code;
                code += counts[length];
                pointer += counts[length];
                // -1 marks a length with no codes, so Decode skips it.
                table._maxCode[length] = counts[length] > 0 ? code - 1 : -1;
                code <<= 1;
            }
            return table;
        }

        public int Decode(ref BitReader reader)
        {
            var code = 0;
            for (var length = 1; length <= 16; length++)
            {
                // Bits are taken one at a time, most significant first, and matched against each
                // length in turn, up to 16.
                code = code << 1 | reader.ReadBit();
                if (_maxCode[length] >= 0 && code <= _maxCode[length] && code >= _minCode[length])
                {
                    var index = _valuePointer[length] + code - _minCode[length];
                    if (index < 0 || index >= _values.Length)
                        throw new InvalidDataException("Verlustfreies JPEG: Huffman-Code ausserhalb der Tabelle.");
                    return _values[index];
                }
            }
            throw new InvalidDataException("Verlustfreies JPEG: kein gueltiger Huffman-Code.");
        }
    }

    /// <summary>
    /// MSB-zuerst liesender Bitstrom mit dem JPEG-Fuellbit-Schema: nach einem FF steht in den Entropiedaten
    /// immer ein Null-Byte (T.81 B.1.1.5); FF x mit x != 0 ist ein Marker (Neustart oder Ende).
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;
        /// <summary>
        /// _bitBuffer holds the current byte and _bitCount how many of its bits are still unread.
        /// </summary>
        private int _bitBuffer;
        private int _bitCount;

        public BitReader(ReadOnlySpan<byte> data, int start)
        {
            _data = data;
            _position = start;
        }

        public int ReadBit()
        {
            if (_bitCount == 0)
            {
                if (_position >= _data.Length)
                    return 0; // Scan-Ende vor der Zeit: mit Nullbits weiterlesen

                var b = _data[_position++];
                if (b == 0xFF)
                {
                    // FF 00 is a stuffed data byte: the zero is skipped and FF is used as data.
                    if (_position < _data.Length && _data[_position] == 0x00)
                        _position++;
                    else
                    {
                        // Stepping back keeps position on the marker and leaves _bitCount at 0, so
                        // every later call stops here again and returns 0 until Restart moves past
                        // the marker.
                        _position--;
                        return 0; // Marker: die restlichen Bits kodieren nichts
                    }
                }
                _bitBuffer = b;
                _bitCount = 8;
            }
            _bitCount--;
            // Bits are served from the highest remaining bit downwards.
            return _bitBuffer >> _bitCount & 1;
        }

        public int ReadBits(int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
                value = value << 1 | ReadBit();
            return value;
        }

        // Neustart-Marker (FFD0..FFD7): den Bitpuffer verwerfen und hinter den naechsten Marker springen.
        public void Restart()
        {
            // Unread bits of the current byte are dropped, because each restart interval starts on
            // a byte boundary.
            _bitCount = 0;
            // If no RST marker follows, position stops one byte before the end, and further reads
            // yield zero bits.
            while (_position + 1 < _data.Length)
            {
                if (_data[_position] == 0xFF && _data[_position + 1] is >= 0xD0 and <= 0xD7)
                {
                    _position += 2;
                    return;
                }
                _position++;
            }
        }
    }
}
