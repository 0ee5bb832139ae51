/*
 * Reads the font's gvar table once, then computes x and y variation deltas for every point of one
 * glyph at a given normalized location. The constructor copies the font bytes and decodes the
 * shared peak tuples and the per-glyph offset array. ComputeDeltas walks a glyph's tuple headers
 * and weights each tuple by Scalar. It then unpacks point numbers and packed deltas from the
 * serialized data and sums them through AccumulateTuple. Peaks walks the same headers without
 * touching the delta data, to list each distinct peak. All reads are big-endian at absolute
 * positions in the copied array.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts
{
    // Liest die Variationsinformation 'gvar' und wertet die Abweichungen an
    // gegebenen normalisierten Koordinaten je Glyph aus.
    internal sealed class GvarReader
    {
        /// <summary>
        /// A private copy of the whole font. Every position below is absolute within it, so offsets
        /// stored relative to gvar are added to the table start.
        /// </summary>
        private readonly byte[] _data;
        private readonly int _axisCount;
        private readonly int _glyphCount;
        private readonly int _sharedTupleCount;
        /// <summary>
        /// Raw signed F2Dot14 values, axisCount per shared tuple. They are divided by 16384 only
        /// when used, so 16384 stands for 1.0.
        /// </summary>
        private readonly int[] _sharedTuples;   // [shared count*axisCount]
        /// <summary>
        /// Absolute start of the serialized variation data; the glyph offsets are relative to it.
        /// </summary>
        private readonly int _dataArray;
        /// <summary>
        /// Glyph g's data spans _offsets[g] up to _offsets[g+1], so an equal or falling pair means
        /// the glyph has no variations.
        /// </summary>
        private readonly int[] _offsets;        // je Eintrag [glyphCount+1]

        public GvarReader(ReadOnlySpan<byte> font, int gvar, int axisCount, int glyphCount)
        {
            _data = font.ToArray();
            _axisCount = axisCount;
            _glyphCount = glyphCount;

            // The shared tuple count sits at table offset 6 and the offset of the shared tuples at
            // offset 8, both relative to the gvar start.
            _sharedTupleCount = U16(gvar + 6);
            int sharedOff = gvar + (int)U32(gvar + 8);
            _sharedTuples = new int[_sharedTupleCount * axisCount];
            for (int i = 0; i < _sharedTuples.Length; i++)
            {
                _sharedTuples[i] = (short)U16(sharedOff + i * 2);
            }

            ushort glyphCountRaw = U16(gvar + 12);
            ushort flags = U16(gvar + 14);
            _dataArray = gvar + (int)U32(gvar + 16);
            // Flag bit 0 selects 32-bit offsets. Otherwise offsets are 16-bit and stored halved,
            // hence the doubling: a stored 0x0010 becomes byte offset 32.
            bool long_ = (flags & 1) != 0;
            // Only glyphs counted both in the table header and by the caller get offsets. Higher
            // ids get zero deltas in ComputeDeltas and are never reached by Peaks.
            int n = Math.Min(glyphCountRaw, glyphCount);
            _offsets = new int[n + 1];
            int off = gvar + 20;
            for (int g = 0; g <= n; g++)
            {
                _offsets[g] = long_ ? (int)U32(off + g * 4) : U16(off + g * 2) * 2;
            }
        }

        // x/y-Abweichungen je Punkt des Glyphs (einschließlich der synthetischen
        // Punkte) für die gegebenen Koordinaten.
        public (double[] dx, double[] dy) ComputeDeltas(int gid, double[] coords, MutableGlyph glyph)
        {
            // The length includes the synthetic points appended by MutableGlyph, so the result
            // covers them too and ApplyDeltas can add index by index.
            int pts = glyph.X.Length;
            var dx = new double[pts];
            var dy = new double[pts];
            // Glyphs past the offset array, or without data, get all-zero deltas of the full point
            // length.
            if (gid + 1 >= _offsets.Length || _offsets[gid + 1] <= _offsets[gid])
            {
                return (dx, dy);
            }
            int pos = _dataArray + _offsets[gid];
            ushort varCountWithFlags = U16(pos);
            // The low 12 bits give the tuple count. Bit 15 says a shared point-number list opens
            // the serialized data.
            int tupleCount = varCountWithFlags & 0x0FFF;
            bool sharedPointsPresent = (varCountWithFlags & 0x8000) != 0;
            // The start of the serialized data is stored relative to this glyph's data; the tuple
            // headers follow the 4-byte count and offset.
            int dataOffset = pos + U16(pos + 2);
            int tupleHdr = pos + 4;

            int gp = dataOffset;
            // null means "all points", both here and as ReadPointNumbers' result when its count is
            // 0.
            int[] sharedPoints = null!;
            if (sharedPointsPresent)
            {
                sharedPoints = ReadPointNumbers(ref gp, pts);
            }

            for (int t = 0; t < tupleCount; t++)
            {
                // Each header holds the data size, then a tuple index whose flags sit in the top
                // bits: bit 15 embeds a peak, bit 14 adds start and end, bit 13 adds private
                // points. Without bit 15, the low 12 bits select a shared tuple.
                ushort dataSize = U16(tupleHdr);
                ushort tupleIndex = U16(tupleHdr + 2);
                tupleHdr += 4;
                var peakV = new double[_axisCount];
                if ((tupleIndex & 0x8000) != 0)
                {
                    for (int i = 0; i < _axisCount; i++)
                    { peakV[i] = (short)U16(tupleHdr) / 16384.0; tupleHdr += 2; }
                }
                else
                {
                    int idx = (tupleIndex & 0x0FFF) * _axisCount;
                    // Indices past the decoded shared tuples are rejected, instead of being read
                    // beyond the array.
                    if (idx + _axisCount > _sharedTuples.Length)
                    {
                        throw new InvalidDataException(
                            "gvar: ein Tupel verweist auf eine fehlende gemeinsame Spitze.");
                    }
                    for (int i = 0; i < _axisCount; i++)
                    { peakV[i] = _sharedTuples[idx + i] / 16384.0; }
                }
                // Without bit 14, start and end stay null, and Scalar derives the region from the
                // peak alone.
                double[] start = null!, end = null!;
                if ((tupleIndex & 0x4000) != 0)
                {
                    start = new double[_axisCount]; end = new double[_axisCount];
                    for (int i = 0; i < _axisCount; i++)
                    { start[i] = (short)U16(tupleHdr) / 16384.0; tupleHdr += 2; }
                    for (int i = 0; i < _axisCount; i++)
                    { end[i] = (short)U16(tupleHdr) / 16384.0; tupleHdr += 2; }
                }
                double sc = Scalar(coords, peakV, start, end);
                // nextData is fixed before any read, so the cursor always moves by exactly
                // dataSize, even when a zero scalar skips decoding.
                int nextData = gp + dataSize;
                if (sc != 0)
                {
                    // Private point numbers replace the shared list for this tuple only.
                    int[] points = (tupleIndex & 0x2000) != 0
                        ? ReadPointNumbers(ref gp, pts)
                        : sharedPoints;
                    bool allPoints = points is null;
                    // With all points, one x delta and one y delta follow for each glyph point,
                    // synthetic ones included. Otherwise there is one per listed point.
                    int count = allPoints ? pts : points.Length;
                    int[] xd = ReadPackedDeltas(ref gp, count);
                    int[] yd = ReadPackedDeltas(ref gp, count);
                    AccumulateTuple(glyph, allPoints, points, xd, yd, sc, dx, dy);
                }
                gp = nextData;
            }
            return (dx, dy);
        }

        // Addiert die gewichteten Abweichungen eines Tupels; fehlen Punkte,
        // werden sie zuvor interpoliert.
        private static void AccumulateTuple(MutableGlyph glyph, bool allPoints, int[] points,
            int[] xDeltas, int[] yDeltas, double scalar, double[] dx, double[] dy)
        {
            int pts = glyph.X.Length;
            if (allPoints)
            {
                // With all points, deltas map by index; the bound on xDeltas.Length stops shorter
                // data from being overrun.
                for (int i = 0; i < pts && i < xDeltas.Length; i++)
                {
                    dx[i] += scalar * xDeltas[i];
                    dy[i] += scalar * yDeltas[i];
                }
                return;
            }

            // Explicit deltas go into fresh arrays for this tuple, so interpolation sees only this
            // tuple's points.
            var ox = new double[pts];
            var oy = new double[pts];
            var touched = new bool[pts];
            for (int i = 0; i < points.Length; i++)
            {
                int p = points[i];
                // Point numbers outside the glyph are dropped silently.
                if (p >= 0 && p < pts)
                {
                    ox[p] = xDeltas[i];
                    oy[p] = yDeltas[i];
                    touched[p] = true;
                }
            }
            Iup.Interpolate(glyph, ox, oy, touched);

            // Interpolation works on unscaled deltas; the scalar is applied afterwards, point by
            // point.
            for (int i = 0; i < pts; i++)
            {
                dx[i] += scalar * ox[i];
                dy[i] += scalar * oy[i];
            }
        }

        /// <summary>
        /// Multiplies one factor per axis that has a nonzero peak, and returns 0 as soon as any
        /// coordinate lies outside its region. Example: a peak of 0.5 without an intermediate
        /// region gives lo 0 and hi 0.5; coordinate 0.25 gives (0.25-0)/(0.5-0) = 0.5, while 0.75
        /// or -0.1 gives 0.
        /// </summary>
        private static double Scalar(double[] coords, double[] peak, double[] start, double[] end)
        {
            double scalar = 1.0;
            for (int i = 0; i < peak.Length; i++)
            {
                double p = peak[i];
                // A zero peak keeps the axis out of the product, whatever the coordinate is.
                if (p == 0)
                {
                    continue;
                }
                double a = coords[i];
                double lo = start is not null ? start[i] : Math.Min(p, 0);
                double hi = end is not null ? end[i] : Math.Max(p, 0);
                // An exact hit on the peak contributes a factor of 1, even when the peak equals lo
                // or hi.
                if (a == p)
                {
                    continue;
                }
                if (a < lo || a > hi)
                {
                    return 0.0;
                }
                if (a < p)
                {
                    // p equal to lo would make the divisor zero; the ternary yields 0 there.
                    scalar *= p == lo ? 0 : (a - lo) / (p - lo);
                }
                else
                {
                    scalar *= p == hi ? 0 : (hi - a) / (hi - p);
                }
            }
            return scalar;
        }

        // Liest gepackte Punktnummern; gibt ``null`` zurück, wenn alle Punkte gemeint sind.
        private int[] ReadPointNumbers(ref int dp, int pointCount)
        {
            // The count is one byte when below 128. With the top bit set it takes 15 bits over two
            // bytes, so 0x81 0x02 gives 258.
            byte first = _data[dp++];
            int count = first < 128 ? first : ((first & 0x7f) << 8) | _data[dp++];
            if (count == 0)
            {
                return null!;
            }
            var pts = new int[count];
            int produced = 0, point = 0;
            while (produced < count)
            {
                byte control = _data[dp++];
                // A run holds its low 7 bits plus 1 entries, and bit 7 switches from byte values
                // to 16-bit values. Values add to the previous point number, so 3, 1, 2 give
                // points 3, 4, 6.
                int run = (control & 0x7f) + 1;
                bool words = (control & 0x80) != 0;
                // Stops at count even if a run declares more entries, so the cursor passes only
                // the values actually read.
                for (int i = 0; i < run && produced < count; i++)
                {
                    if (words)
                    {
                        point += U16(dp); dp += 2;
                    }
                    else
                    {
                        point += _data[dp++];
                    }
                    pts[produced++] = point;
                }
            }
            return pts;
        }

        // Liest gepackte Abweichungen (Nullen, Bytes oder Worte).
        private int[] ReadPackedDeltas(ref int dp, int n)
        {
            var res = new int[n];
            int produced = 0;
            while (produced < n)
            {
                byte control = _data[dp++];
                // The run length is the low 6 bits plus 1. Bit 7 marks a run of zeros with no
                // bytes, bit 6 marks signed 16-bit values, and neither marks signed bytes. Control
                // 0x83 yields four zeros, and 0x01 reads two signed bytes.
                int run = (control & 0x3f) + 1;
                if ((control & 0x80) != 0)
                {
                    for (int i = 0; i < run && produced < n; i++)
                    {
                        res[produced++] = 0;
                    }
                }
                else if ((control & 0x40) != 0)
                {
                    for (int i = 0; i < run && produced < n; i++)
                    {
                        res[produced++] = (short)U16(dp); dp += 2;
                    }
                }
                else
                {
                    for (int i = 0; i < run && produced < n; i++)
                    {
                        res[produced++] = (sbyte)_data[dp++];
                    }
                }
            }
            return res;
        }

        // Alle verschiedenen Spitzen der Tupel über alle Glyphs.
        public IReadOnlyList<double[]> Peaks()
        {
            // Peaks are keyed by their raw integer values joined with commas, so an embedded peak
            // equal to a shared one is listed once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var peaks = new List<double[]>();
            for (int g = 0; g + 1 < _offsets.Length; g++)
            {
                if (_offsets[g + 1] <= _offsets[g])
                {
                    continue;
                }
                int pos = _dataArray + _offsets[g];
                int tupleCount = U16(pos) & 0x0FFF;
                int tupleHdr = pos + 4;
                for (int t = 0; t < tupleCount; t++)
                {
                    ushort tupleIndex = U16(tupleHdr + 2);
                    tupleHdr += 4;
                    var peak = new int[_axisCount];
                    if ((tupleIndex & 0x8000) != 0)
                    {
                        for (int i = 0; i < _axisCount; i++)
                        { peak[i] = (short)U16(tupleHdr); tupleHdr += 2; }
                    }
                    else
                    {
                        int idx = (tupleIndex & 0x0FFF) * _axisCount;
                        if (idx + _axisCount > _sharedTuples.Length)
                        {
                            throw new InvalidDataException(
                                "gvar: ein Tupel verweist auf eine fehlende gemeinsame Spitze.");
                        }
                        Array.Copy(_sharedTuples, idx, peak, 0, _axisCount);
                    }
                    // An intermediate region is 2*axisCount F2Dot14 values, 4*axisCount bytes,
                    // skipped without reading.
                    if ((tupleIndex & 0x4000) != 0)
                    {
                        tupleHdr += 4 * _axisCount;
                    }
                    string key = string.Join(',', peak);
                    if (seen.Add(key))
                    {
                        // Peaks come back in first-seen order, converted to normalized values.
                        peaks.Add(peak.Select(v => v / 16384.0).ToArray());
                    }
                }
            }
            return peaks;
        }

        /// <summary>
        /// Big-endian reads; a position too close to the array end makes BinaryPrimitives throw.
        /// </summary>
        private ushort U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(at));
        private uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(at));
    }
}
