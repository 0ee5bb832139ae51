/*
 * Encodes a row-major bool matrix, where true is black ink, as a Group 4 bitstream with no EOL
 * codes and no byte alignment. Each row is coded against the previous row, and the first row is
 * coded against an all-white row. Two row buffers are swapped between rows. Each step emits a
 * pass, vertical or horizontal code looked up in FaxCodeTables. BitWriter packs the bits MSB first
 * and pads the last byte with zeros.
 */
using System;
using System.Collections.Generic;
using Transforms;

namespace AlnoTo.Imaging;

/// <summary>
/// Baut Group-4-Fax-Bitströme aus Bitmaps.
/// </summary>
public static class CcittFaxEncoder
{
    /// <summary>
    /// Largest single makeup code; longer runs are written as several makeup codes.
    /// </summary>
    private const int MaximumMakeupRun = 2560;

    /// <summary>
    /// Codiert eine binäre Bitmap als Group 4 (2D ohne EOL, keine Byte-Ausrichtung).
    /// Einfache Referenz-Implementierung (keine Mode-Optimierung) - verlustfrei.
    /// </summary>
    public static byte[] EncodeGroup4(int width, int height, IReadOnlyList<bool> ink)
    {
        ArgumentNullException.ThrowIfNull(ink);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException($"Breite/Höhe müssen positiv sein ({width}x{height}).", nameof(width));
        }

        // The long cast keeps width * height from overflowing int in the size check.
        if (ink.Count != (long)width * height)
        {
            throw new ArgumentException($"Tintenmatrix passt nicht zu {(long)width * height} Pixeln ({ink.Count}).", nameof(ink));
        }

        var writer = new BitWriter();
        // An all-false array is the white reference row for the first row.
        var prev = new bool[width];
        var cur = new bool[width];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                cur[x] = ink[(y * width) + x];
            }

            EncodeTwoDLine(writer, cur, prev, width);
            (prev, cur) = (cur, prev);
        }

        return writer.Finish();
    }

    /// <summary>
    /// Each step finds a1 (the next change in cur) and b1, b2 (the next matching change and the end
    /// of its run in prev). It emits pass when b2 &lt; a1, vertical when |a1 - b1| &lt;= 3, and
    /// horizontal otherwise.
    /// </summary>
    private static void EncodeTwoDLine(BitWriter writer, bool[] cur, bool[] prev, int width)
    {
        var a0 = -1;
        var color = false; // Farbe der zu kodierenden Lauflänge ab a0: false = weiß, true = schwarz
        while (a0 < width)
        {
            // With a0 = -1, a1 is the end of the leading white run, or 0 when the row starts
            // black; otherwise a1 is the end of the run containing a0.
            var a1 = ChangeAfter(cur, width, a0, color);
            var b1 = FindChanging(cur, prev, width, a0, color);
            // b2 is the end of the reference run that starts at b1, or width when b1 is already at
            // the edge.
            var b2 = b1 >= width ? width : ChangeAfter(prev, width, b1, !Pixel(prev, b1 - 1, width));

            // In a pass, the reference run ends before a1, so a0 jumps to b2 with the colour
            // unchanged.
            if (b2 < a1)
            {
                WriteMode(writer, CcittMode.Pass);
                a0 = b2;
                continue;
            }

            // Example: a1 = 12 and b1 = 10 give delta 2, which is coded as VerticalRight2.
            var delta = a1 - b1;
            if (delta is >= -3 and <= 3)
            {
                var mode = delta switch
                {
                    0 => CcittMode.Vertical0,
                    1 => CcittMode.VerticalRight1,
                    2 => CcittMode.VerticalRight2,
                    3 => CcittMode.VerticalRight3,
                    -1 => CcittMode.VerticalLeft1,
                    -2 => CcittMode.VerticalLeft2,
                    _ => CcittMode.VerticalLeft3
                };
                WriteMode(writer, mode);
                a0 = a1;
                color = !color;
                continue;
            }

            // Example: a0 = -1, a1 = 20 and a2 = 25 write white 20 and black 5; a0 becomes 25 and
            // the colour stays the same.
            var a2 = ChangeAfter(cur, width, a1, !color);
            WriteMode(writer, CcittMode.Horizontal);
            WriteRun(writer, a1 - Math.Max(a0, 0), color);
            WriteRun(writer, a2 - a1, !color);
            a0 = a2;
        }
    }

    /// <summary>
    /// Returns the first x after a0 where the reference changes away from wantedColor, or width if
    /// there is none; x - 1 before the row reads as white.
    /// </summary>
    private static int FindChanging(bool[] target, bool[] reference, int width, int a0, bool wantedColor)
    {
        // Position des nächsten Farbwechsels der Referenzzeile strikt rechts von a0.
        for (var x = a0 < 0 ? 0 : a0 + 1; x < width; x++)
        {
            var current = Pixel(reference, x - 1, width);
            if (reference[x] != current && current == wantedColor)
            {
                return x;
            }
        }

        return width;
    }
    /// <summary>
    /// Positions outside the row read as false, so the pixel before column 0 counts as white.
    /// </summary>
    private static bool Pixel(bool[] line, int x, int width) => x >= 0 && x < width && line[x];

    private static int ChangeAfter(bool[] line, int width, int a0, bool inkColor)
    {
        var start = a0 < 0 ? 0 : a0;
        if (a0 < 0)
        {
            return line[0] == inkColor ? RunEnd(line, width, 0) : 0;
        }

        return RunEnd(line, width, start);
    }

    /// <summary>
    /// Returns the exclusive end of the same-valued run starting at start, or width if start is at
    /// or past the edge.
    /// </summary>
    private static int RunEnd(bool[] line, int width, int start)
    {
        if (start >= width)
        {
            return width;
        }

        var pixels = line[start];
        var end = start + 1;
        while (end < width && line[end] == pixels)
        {
            end++;
        }

        return end;
    }

    private static void WriteMode(BitWriter writer, CcittMode mode)
    {
        var (value, bitLength) = FaxCodeTables.ModeCodeWords[mode];
        writer.WriteBits(value, bitLength);
    }

    private static void WriteRun(BitWriter writer, int length, bool black)
    {
        var codes = black ? FaxCodeTables.BlackCodeWords : FaxCodeTables.WhiteCodeWords;
        // Example: black 3000 writes makeup 2560, then 384, then terminating code 56. If the table
        // lacks a size, the chunk steps down by 64.
        while (length >= 64)
        {
            var chunk = Math.Min(length / 64 * 64, MaximumMakeupRun);
            while (!codes.ContainsKey(chunk) && chunk > 64)
            {
                chunk -= 64;
            }

            var (makeupValue, makeupLength) = codes[chunk];
            writer.WriteBits(makeupValue, makeupLength);
            length -= chunk;
        }

        var (value, bitLength) = codes[length];
        writer.WriteBits(value, bitLength);
    }

    private sealed class BitWriter
    {
        private readonly List<byte> bytes = [];
        private int accumulator;
        private int bitCount;

        public void WriteBits(int value, int width)
        {
            for (var i = width - 1; i >= 0; i--)
            {
                // The accumulator holds fewer than 8 pending bits; each full byte is flushed.
                accumulator = (accumulator << 1) | ((value >> i) & 1);
                bitCount++;
                if (bitCount == 8)
                {
                    bytes.Add((byte)accumulator);
                    accumulator = 0;
                    bitCount = 0;
                }
            }
        }

        public byte[] Finish()
        {
            if (bitCount > 0)
            {
                // Left-aligns the final partial byte with zero padding: pending bits 101 become
                // 0xA0.
                bytes.Add((byte)(accumulator << (8 - bitCount)));
                bitCount = 0;
                accumulator = 0;
            }

            return [.. bytes];
        }
    }
}
