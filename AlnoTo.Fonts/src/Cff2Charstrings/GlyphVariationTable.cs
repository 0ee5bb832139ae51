/*
 * Reads a TrueType gvar table and turns its tuple variations into per-slot delta arrays for one
 * glyph at a given normalized design position. The constructor copies the table and loads the
 * shared peak tuples and the per-glyph data offsets. ComputeDeltas walks one glyph's tuple headers
 * and their serialized point and delta runs, weights each tuple with ComputeScalar and sums the
 * results through AccumulateDeltas. The returned arrays match Glyph.xCoords in length, phantom
 * slots included, and suit Glyph.ApplyDeltas. GetUniqueTuples repeats the header walk over all
 * glyphs to list each distinct peak.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Cff2Charstrings;

internal sealed class GlyphVariationTable
{
    /// <summary>
    /// Copy of the whole table; offset locates the gvar header inside it, and every stored position
    /// indexes into this array.
    /// </summary>
    private readonly byte[] data;
    private readonly int axisCount;
    private readonly int glyphCount;
    private readonly int dataArrayOffset;
    /// <summary>
    /// Shared peaks as raw 2.14 values, axisCount entries per tuple laid out back to back.
    /// </summary>
    private readonly int[] sharedTuples;
    private readonly int sharedTupleCount;
    /// <summary>
    /// Holds offsetCount + 1 entries so glyph i's data spans entries i to i+1, relative to
    /// dataArrayOffset.
    /// </summary>
    private readonly int[] glyphDataOffsets;
    public GlyphVariationTable(System.ReadOnlySpan<byte> table, int offset, int axes, int glyphs)
    {
        data = table.ToArray();
        axisCount = axes;
        glyphCount = glyphs;
        sharedTupleCount = ReadUInt16(offset + 6);
        int tuplesOffset = offset + (int)ReadUInt32(offset + 8);
        sharedTuples = new int[sharedTupleCount * axes];
        for (int i = 0; i < sharedTuples.Length; i++)
        {
            sharedTuples[i] = (short)ReadUInt16(tuplesOffset + i * 2);
        }

        ushort declaredGlyphCount = ReadUInt16(offset + 12);
        ushort flags = ReadUInt16(offset + 14);
        dataArrayOffset = offset + (int)ReadUInt32(offset + 16);
        bool longOffsets = (flags & 1) != 0;
        // Glyphs past the smaller of the two counts get no offsets and therefore zero deltas.
        int offsetCount = Math.Min(declaredGlyphCount, glyphs);
        glyphDataOffsets = new int[offsetCount + 1];
        int offsetsStart = offset + 20;
        for (int j = 0; j <= offsetCount; j++)
        {
            // Flag bit 0 selects 32-bit offsets; 16-bit offsets are stored halved, e.g. 0x0010
            // means 32 bytes.
            glyphDataOffsets[j] = (longOffsets ? ((int)ReadUInt32(offsetsStart + j * 4)) : (ReadUInt16(offsetsStart + j * 2) * 2));
        }
    }

    public (double[] dx, double[] dy) ComputeDeltas(int glyphId, double[] coords, Glyph glyph)
    {
        // Includes the four phantom slots, so tuples can also move the origin and advance.
        int pointCount = glyph.xCoords.Length;
        double[] dx = new double[pointCount];
        double[] dy = new double[pointCount];
        // Ids past the offset array and zero-length ranges return all-zero deltas.
        if (glyphId + 1 >= glyphDataOffsets.Length || glyphDataOffsets[glyphId + 1] <= glyphDataOffsets[glyphId])
        {
            return (dx: dx, dy: dy);
        }

        int glyphStart = dataArrayOffset + glyphDataOffsets[glyphId];
        ushort tupleCountField = ReadUInt16(glyphStart);
        // The low 12 bits count tuples; bit 15 says a shared point list opens the serialized data
        // and applies to tuples that lack their own.
        int tupleCount = tupleCountField & 4095;
        bool hasSharedPoints = (tupleCountField & 32768) != 0;
        // The second word is the offset from the glyph start to the serialized data; the tuple
        // headers begin right after these two words.
        int serializedStart = glyphStart + ReadUInt16(glyphStart + 2);
        int headerPos = glyphStart + 4;
        int pos = serializedStart;
        int[] shared = null;
        if (hasSharedPoints)
        {
            shared = ReadPackedPoints(ref pos, pointCount);
        }

        for (int i = 0; i < tupleCount; i++)
        {
            ushort dataSize = ReadUInt16(headerPos);
            ushort tupleIndex = ReadUInt16(headerPos + 2);
            headerPos += 4;
            double[] peak = new double[axisCount];
            // Bit 15 embeds the peak in the header; otherwise the low 12 bits index the shared
            // tuples, and an index past them throws instead of reading out of range.
            if ((tupleIndex & 32768) != 0)
            {
                for (int j = 0; j < axisCount; j++)
                {
                    peak[j] = (short)ReadUInt16(headerPos) / 16384.0;
                    headerPos += 2;
                }
            }
            else
            {
                int sharedStart = (tupleIndex & 4095) * axisCount;
                if (sharedStart + axisCount > sharedTuples.Length)
                {
                    throw new System.IO.InvalidDataException(Resources.Messages.InvalidSharedTupleIndex());
                }

                for (int k = 0; k < axisCount; k++)
                {
                    peak[k] = sharedTuples[sharedStart + k] / 16384.0;
                }
            }

            double[] start = null;
            double[] end = null;
            // Bit 14 adds explicit start and end tuples after the peak, start first.
            if ((tupleIndex & 16384) != 0)
            {
                start = new double[axisCount];
                end = new double[axisCount];
                for (int j = 0; j < axisCount; j++)
                {
                    start[j] = (short)ReadUInt16(headerPos) / 16384.0;
                    headerPos += 2;
                }

                for (int j = 0; j < axisCount; j++)
                {
                    end[j] = (short)ReadUInt16(headerPos) / 16384.0;
                    headerPos += 2;
                }
            }

            double scalar = ComputeScalar(coords, peak, start, end);
            // Each tuple owns dataSize serialized bytes, so jumping to next keeps later tuples
            // aligned even when a zero scalar skips reading.
            int next = pos + dataSize;
            if (scalar != 0.0)
            {
                // Bit 13 gives this tuple its own point numbers; null from either source means
                // every slot, phantoms included, has a delta.
                int[] points = (((tupleIndex & 8192) != 0) ? ReadPackedPoints(ref pos, pointCount) : shared);
                bool allPoints = points == null;
                int deltaCount = (allPoints ? pointCount : points.Length);
                int[] xDeltas = ReadPackedDeltas(ref pos, deltaCount);
                int[] yDeltas = ReadPackedDeltas(ref pos, deltaCount);
                AccumulateDeltas(glyph, allPoints, points, xDeltas, yDeltas, scalar, dx, dy);
            }

            pos = next;
        }

        return (dx: dx, dy: dy);
    }

    /// <summary>
    /// With all points the deltas map one to one onto slots. Otherwise the listed points are set,
    /// indices outside the slot range are dropped, and the touched mask lets
    /// PointInterpolation.Interpolate fill the rest before everything is scaled and added.
    /// </summary>
    private static void AccumulateDeltas(Glyph glyph, bool allPoints, int[] points, int[] xDeltas, int[] yDeltas, double scalar, double[] dx, double[] dy)
    {
        int count = glyph.xCoords.Length;
        if (allPoints)
        {
            for (int i = 0; i < count && i < xDeltas.Length; i++)
            {
                dx[i] += scalar * xDeltas[i];
                dy[i] += scalar * yDeltas[i];
            }

            return;
        }

        double[] pointDx = new double[count];
        double[] pointDy = new double[count];
        bool[] touched = new bool[count];
        for (int j = 0; j < points.Length; j++)
        {
            int point = points[j];
            if (point >= 0 && point < count)
            {
                pointDx[point] = xDeltas[j];
                pointDy[point] = yDeltas[j];
                touched[point] = true;
            }
        }

        PointInterpolation.Interpolate(glyph, pointDx, pointDy, touched);
        for (int k = 0; k < count; k++)
        {
            dx[k] += scalar * pointDx[k];
            dy[k] += scalar * pointDy[k];
        }
    }

    /// <summary>
    /// Multiplies one factor per axis and ignores axes whose peak is zero; without intermediates
    /// the region runs from 0 to the peak. E.g. peak 1.0 at coord 0.5 gives (0.5 - 0) / (1.0 - 0) =
    /// 0.5, while coord -0.2 lies below start 0 and returns 0.
    /// </summary>
    private static double ComputeScalar(double[] coords, double[] peak, double[] start, double[] end)
    {
        double scalar = 1.0;
        for (int i = 0; i < peak.Length; i++)
        {
            double peakValue = peak[i];
            if (peakValue != 0.0)
            {
                double coord = coords[i];
                double startValue = ((start != null) ? start[i] : Math.Min(peakValue, 0.0));
                double endValue = ((end != null) ? end[i] : Math.Max(peakValue, 0.0));
                if (coord != peakValue)
                {
                    if (coord < startValue || coord > endValue)
                    {
                        return 0.0;
                    }

                    if (coord < peakValue)
                    {
                        scalar *= ((peakValue == startValue) ? 0.0 : ((coord - startValue) / (peakValue - startValue)));
                    }
                    else
                    {
                        scalar *= ((peakValue == endValue) ? 0.0 : ((endValue - coord) / (endValue - peakValue)));
                    }
                }
            }
        }

        return scalar;
    }

    /// <summary>
    /// The first byte is the count, or with bit 7 set its low 7 bits and the next byte form a
    /// 15-bit count, e.g. 0x81 0x02 gives 258; a count of zero returns null, meaning all points.
    /// </summary>
    private int[] ReadPackedPoints(ref int pos, int pointCount)
    {
        byte first = data[pos++];
        int count = ((first < 128) ? first : (((first & 0x7F) << 8) | data[pos++]));
        if (count == 0)
        {
            return null;
        }

        int[] points = new int[count];
        int read = 0;
        int current = 0;
        // Each control byte starts a run of (low 7 bits + 1) values, 16-bit when bit 7 is set;
        // values are differences added to a running total, e.g. 3, 1, 4 give points 3, 4, 8.
        while (read < count)
        {
            byte control = data[pos++];
            int runLength = (control & 0x7F) + 1;
            bool wide = (control & 0x80) != 0;
            for (int i = 0; i < runLength && read < count; i++)
            {
                if (wide)
                {
                    current += ReadUInt16(pos);
                    pos += 2;
                }
                else
                {
                    current += data[pos++];
                }

                points[read++] = current;
            }
        }

        return points;
    }

    /// <summary>
    /// The low 6 bits plus one give the run length; bit 7 writes zeros without reading data, bit 6
    /// reads signed 16-bit values, otherwise signed bytes. E.g. 0x82 yields three zeros, and 0x01
    /// then 0x05 0xFE yields 5, -2.
    /// </summary>
    private int[] ReadPackedDeltas(ref int pos, int count)
    {
        int[] deltas = new int[count];
        int read = 0;
        while (read < count)
        {
            byte control = data[pos++];
            int runLength = (control & 0x3F) + 1;
            if ((control & 0x80) != 0)
            {
                for (int i = 0; i < runLength && read < count; i++)
                {
                    deltas[read++] = 0;
                }
            }
            else if ((control & 0x40) != 0)
            {
                for (int j = 0; j < runLength && read < count; j++)
                {
                    deltas[read++] = (short)ReadUInt16(pos);
                    pos += 2;
                }
            }
            else
            {
                for (int k = 0; k < runLength && read < count; k++)
                {
                    deltas[read++] = (sbyte)data[pos++];
                }
            }
        }

        return deltas;
    }

    /// <summary>
    /// Collects distinct peaks across all glyphs in first-seen order, scaled from 2.14; start and
    /// end tuples are skipped, so tuples sharing a peak appear once.
    /// </summary>
    public IReadOnlyList<double[]> GetUniqueTuples()
    {
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        List<double[]> list = new List<double[]>();
        for (int i = 0; i + 1 < glyphDataOffsets.Length; i++)
        {
            if (glyphDataOffsets[i + 1] > glyphDataOffsets[i])
            {
                int glyphStart = dataArrayOffset + glyphDataOffsets[i];
                int tupleCount = ReadUInt16(glyphStart) & 4095;
                int headerPos = glyphStart + 4;
                for (int j = 0; j < tupleCount; j++)
                {
                    ushort tupleIndex = ReadUInt16(headerPos + 2);
                    headerPos += 4;
                    int[] tuple = new int[axisCount];
                    if ((tupleIndex & 32768) != 0)
                    {
                        for (int k = 0; k < axisCount; k++)
                        {
                            tuple[k] = (short)ReadUInt16(headerPos);
                            headerPos += 2;
                        }
                    }
                    else
                    {
                        int sharedStart = (tupleIndex & 4095) * axisCount;
                        if (sharedStart + axisCount > sharedTuples.Length)
                        {
                            throw new System.IO.InvalidDataException(Resources.Messages.InvalidSharedTupleIndex());
                        }

                        Array.Copy(sharedTuples, sharedStart, tuple, 0, axisCount);
                    }

                    if ((tupleIndex & 16384) != 0)
                    {
                        // Skips the start and end tuples, axisCount 16-bit values each.
                        headerPos += 4 * axisCount;
                    }

                    // The raw integer values joined with commas serve as the key, so equality is
                    // exact, e.g. {16384, 0} becomes "16384,0".
                    if (seen.Add(string.Join(',', tuple)))
                    {
                        list.Add(tuple.Select((int value) => value / 16384.0).ToArray());
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// All table values are big-endian and read relative to the start of the copied table.
    /// </summary>
    private ushort ReadUInt16(int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));

    private uint ReadUInt32(int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
}
