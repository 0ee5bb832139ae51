/*
 * Holds one glyph from glyf in editable form, so variation deltas can be applied and the glyph
 * written back. Parse decodes either a simple outline into absolute X/Y arrays or a composite into
 * component records, one point per component (its offset arguments). Either way it appends four
 * synthetic points, the first two set from the left side bearing and the advance. Callers then
 * shift every point with ApplyDeltas, read offsets back through Components, and call Encode, which
 * rebuilds glyf bytes from the current points. X and Y are public, and GvarReader sizes its delta
 * arrays by X.Length.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts
{
    // Roher Glyph aus 'glyf': Konturdaten bzw. Bestandteile zusammengesetzter Glyphs.
    // Nicht Teil der öffentlichen Schnittstelle.
    internal sealed class MutableGlyph
    {
        private byte[] _raw = Array.Empty<byte>();
        private int _numberOfContours;
        private int[] _endPts = Array.Empty<int>();
        private byte[] _instr = Array.Empty<byte>();
        private byte[] _compositeInstr = Array.Empty<byte>();
        /// <summary>
        /// Absolute coordinates of the PointCount real points, followed by four synthetic entries.
        /// For composites, the real entries are component offsets.
        /// </summary>
        public int[] X = Array.Empty<int>();
        public int[] Y = Array.Empty<int>();
        private bool[] _onCurve = Array.Empty<bool>();

        public bool IsEmpty { get; private init; }
        public bool IsComposite { get; private init; }

        /// <summary>
        /// Ex and Ey come from X and Y, so after ApplyDeltas they reflect the moved offsets; simple
        /// glyphs yield nothing.
        /// </summary>
        public IEnumerable<Component> Components()
        {
            if (_components is null)
            {
                yield break;
            }
            for (int i = 0; i < _components.Count; i++)
            {
                CompositeComponent cc = _components[i];
                yield return new Component(
                    cc.GlyphIndex, cc.A, cc.B, cc.C, cc.D,
                    X[i], Y[i], cc.ArgsAreXy, cc.ArgsAreWords);
            }
        }

        // Vorgegebene Begrenzung, die beim Kodieren eines zusammengesetzten Glyphs
        // in den Kopf geschrieben wird.
        public void SetComposedBounds(int xMin, int yMin, int xMax, int yMax)
        {
            // Without this call, EncodeComposite writes a bounding box of zeros.
            _hasComposedBounds = true;
            (_cxMin, _cyMin, _cxMax, _cyMax) = (xMin, yMin, xMax, yMax);
        }
        private bool _hasComposedBounds;
        private int _cxMin;
        private int _cyMin;
        private int _cxMax;
        private int _cyMax;

        private sealed class CompositeComponent
        {
            public int Flags;
            public int GlyphIndex;
            public bool ArgsAreWords;
            public bool ArgsAreXy;
            public int Arg1;
            public int Arg2;
            /// <summary>
            /// Identity matrix unless a scale is present.
            /// </summary>
            public double A = 1, B, C, D = 1;
            /// <summary>
            /// The raw scale bytes, kept so encoding can copy them unchanged.
            /// </summary>
            public byte[] Transform = Array.Empty<byte>();
        }
        public readonly record struct Component(
            int GlyphIndex, double A, double B, double C, double D,
            int Ex, int Ey, bool IsXy, bool ArgsAreWords = false);
        // Geparste Elementdaten:
        private List<CompositeComponent>? _components;

        /// <summary>
        /// Counts real points only, never the synthetic ones.
        /// </summary>
        public int PointCount { get; private set; }
        public int[] EndPoints => _endPts;
        public int XMin { get; private set; }

        public IReadOnlyList<int> ContourEnds => _endPts;

        /// <summary>
        /// An empty glyph has no real points, only synthetic ones, the second holding the advance,
        /// so a four-entry delta array fits.
        /// </summary>
        public static MutableGlyph Empty(int advance) => new()
        {
            IsEmpty = true,
            X = new[] { 0, advance, 0, 0 },
            Y = new[] { 0, 0, 0, 0 },
            PointCount = 0,
        };

        // Liest einen Glyph aus 'glyf' und legt die synthetischen Punkte
        // für linken Rand und Vorschub hinter den Konturpunkten an.
        public static MutableGlyph Parse(ReadOnlySpan<byte> d, int at, int advance, int lsb)
        {
            // A negative contour count marks a composite.
            short nc = (short)U16(d, at);
            if (nc < 0)
            {
                return ParseComposite(d, at, advance, lsb);
            }
            // Skips the 2-byte contour count and the 8-byte bounding box.
            int off = at + 10;
            var endPts = new int[nc];
            for (int i = 0; i < nc; i++)
            { endPts[i] = U16(d, off); off += 2; }
            // The point count is the last contour end plus 1, so ends 3 and 9 give 10 points; zero
            // contours give none.
            int numPts = nc == 0 ? 0 : endPts[nc - 1] + 1;

            int instrLen = U16(d, off); off += 2;
            var instr = d.Slice(off, instrLen).ToArray(); off += instrLen;

            var flags = new byte[numPts];
            for (int i = 0; i < numPts;)
            {
                byte f = d[off++]; flags[i++] = f;
                // Bit 3 repeats the flag: the next byte says how many more points take it, capped
                // at numPts.
                if ((f & 0x08) != 0)
                {
                    byte rep = d[off++];
                    for (int k = 0; k < rep && i < numPts; k++) { flags[i++] = f; }
                }
            }
            int cap = numPts + 4;
            var x = new int[cap]; var y = new int[cap]; var on = new bool[cap];

            int cx = 0;
            for (int i = 0; i < numPts; i++)
            {
                byte f = flags[i];
                on[i] = (f & 0x01) != 0;
                // For x, bit 1 means a one-byte magnitude with bit 4 as its sign (set means
                // positive). Bit 1 clear with bit 4 set repeats the previous value. Both clear
                // reads a signed 16-bit delta. Deltas accumulate into absolute coordinates.
                if ((f & 0x02) != 0)
                {
                    byte v = d[off++]; cx += (f & 0x10) != 0 ? v : -v;
                }
                else if ((f & 0x10) == 0)
                {
                    cx += (short)U16(d, off); off += 2;
                }
                x[i] = cx;
            }
            int cy = 0;
            for (int i = 0; i < numPts; i++)
            {
                byte f = flags[i];
                // Same scheme for y, using bits 2 and 5.
                if ((f & 0x04) != 0)
                {
                    byte v = d[off++]; cy += (f & 0x20) != 0 ? v : -v;
                }
                else if ((f & 0x20) == 0)
                {
                    cy += (short)U16(d, off); off += 2;
                }
                y[i] = cy;
            }

            int xMin = numPts > 0 ? Min(x, numPts) : 0;
            // The first synthetic point is xMin - lsb and the second adds the advance: xMin 50,
            // lsb 40, advance 500 give 10 and 510. The other two synthetic entries and all
            // synthetic y values stay 0.
            int lsbWarp = xMin - lsb;
            x[numPts] = lsbWarp;
            x[numPts + 1] = lsbWarp + advance;

            return new MutableGlyph
            {
                _numberOfContours = nc,
                _endPts = endPts, _instr = instr, X = x, Y = y, _onCurve = on,
                PointCount = numPts, XMin = xMin,
            };
        }

        // Zusammengesetzter Glyph: je Bestandteil ein Punkt (dessen Versatz),
        // dahinter die synthetischen Punkte.
        private static MutableGlyph ParseComposite(ReadOnlySpan<byte> d, int at, int advance, int lsb)
        {
            // The composite's header xMin, used for its synthetic points and for XMin.
            var overall = (short)U16(d, at + 2);

            var components = new List<CompositeComponent>();
            int off = at + 10;
            var instr = Array.Empty<byte>();
            while (true)
            {
                ushort flags = U16(d, off);
                ushort glyphIndex = U16(d, off + 2);
                off += 4;
                // Bit 0 selects 16-bit arguments; bit 1 is read here as signedness.
                bool argsAreWords = (flags & 0x0001) != 0;
                int raw1, raw2;
                bool signedArgs = (flags & 0x0002) != 0;
                if (argsAreWords) { raw1 = signedArgs ? (short)U16(d, off) : U16(d, off); raw2 = signedArgs ? (short)U16(d, off + 2) : U16(d, off + 2); off += 4; }
                else { raw1 = signedArgs ? (sbyte)d[off] : d[off]; raw2 = signedArgs ? (sbyte)d[off + 1] : d[off + 1]; off += 2; }

                // Transformation des Bestandteils als 2x2-Abbildung.

                int mEnd = off;
                // Bit 3 means one F2Dot14 (2 bytes), bit 6 two (4 bytes) and bit 7 four (8 bytes),
                // checked in that order so the first set bit wins.
                if ((flags & 0x0008) != 0)
                {
                    off += 2;
                }
                else if ((flags & 0x0040) != 0)
                {
                    off += 4;
                }
                else if ((flags & 0x0080) != 0)
                {
                    off += 8;
                }
                double a = 1, b = 0, c = 0, dd = 1;
                if ((flags & 0x0008) != 0)
                {
                    // A single scale fills both diagonal entries.
                    a = dd = (short)U16(d, mEnd) / 16384.0;
                }
                else if ((flags & 0x0040) != 0)
                {
                    a = (short)U16(d, mEnd) / 16384.0;
                    dd = (short)U16(d, mEnd + 2) / 16384.0;
                }
                else if ((flags & 0x0080) != 0)
                {
                    a = (short)U16(d, mEnd) / 16384.0;
                    b = (short)U16(d, mEnd + 2) / 16384.0;
                    c = (short)U16(d, mEnd + 4) / 16384.0;
                    dd = (short)U16(d, mEnd + 6) / 16384.0;
                }

                // The same bit 1 also marks the arguments as x/y offsets.
                bool argsAreXy = (flags & 0x0002) != 0;
                components.Add(new CompositeComponent
                {
                    Flags = flags,
                    GlyphIndex = glyphIndex,
                    ArgsAreWords = argsAreWords,
                    ArgsAreXy = argsAreXy,
                    Arg1 = raw1,
                    Arg2 = raw2,
                    Transform = d.Slice(mEnd, off - mEnd).ToArray(),
                    A = a,
                    B = b,
                    C = c,
                    D = dd,
                });

                // Bit 5 means more components follow; bit 8 on the last record adds an instruction
                // block.
                bool more = (flags & 0x0020) != 0;
                if (!more && (flags & 0x0100) != 0)
                {
                    ushort codeLen = U16(d, off); off += 2;
                    instr = d.Slice(off, codeLen).ToArray(); off += codeLen;
                }

                if (!more)
                {
                    break;
                }

            }
            int nc = components.Count;
            int cap = nc + 4;
            var px = new int[cap];
            var py = new int[cap];
            for (int i = 0; i < nc; i++) { px[i] = components[i].Arg1; py[i] = components[i].Arg2; }
            // Example: header xMin 20, lsb 15, advance 600 put the synthetic points at 5 and 605.
            int xMin = overall - lsb;
            px[nc] = xMin; py[nc] = 0;
            px[nc + 1] = xMin + advance; py[nc + 1] = 0;
            return new MutableGlyph
            {
                IsComposite = true,
                _components = components,
                _compositeInstr = instr,
                X = px,
                Y = py,
                PointCount = nc,
                XMin = overall,
            };
        }

        // Niedrigste horizontale Koordinate aller Eckpunkte des Glyphs.
        public int MinContourX() => PointCount > 0 ? Min(X, PointCount) : 0;

        public void ApplyDeltas(double[] dx, double[] dy)
        {
            // Covers X.Length, synthetic points included, so dx and dy must be at least that long.
            for (int i = 0; i < X.Length; i++)
            {
                X[i] += OtRound(dx[i]);
                Y[i] += OtRound(dy[i]);
            }
        }

        /// <summary>
        /// Rounds halves upward: 1.5 gives 2, -1.5 gives -1, -2.5 gives -2.
        /// </summary>
        public static int OtRound(double value) => (int)Math.Floor(value + 0.5);

        // Kodiert den Glyph wieder im Format von 'glyf'.
        public byte[] Encode()
        {
            if (IsComposite)
            {
                return EncodeComposite();
            }
            if (IsEmpty || PointCount == 0)
            {
                return Array.Empty<byte>();
            }

            using var s = new MemoryStream();
            WriteI16(s, (short)_numberOfContours);
            // The bounding box comes from the current real points, so it follows the moved outline
            // and ignores synthetic points.
            int xMin = Min(X, PointCount), yMin = Min(Y, PointCount);
            int xMax = Max(X, PointCount), yMax = Max(Y, PointCount);
            WriteI16(s, (short)xMin); WriteI16(s, (short)yMin);
            WriteI16(s, (short)xMax); WriteI16(s, (short)yMax);
            foreach (int e in _endPts)
            {
                WriteU16(s, (ushort)e);
            }

            WriteU16(s, (ushort)_instr.Length); s.Write(_instr);
            // Only the on-curve bit is written, with no short or repeat flags, so each coordinate
            // is a 2-byte signed delta from the previous point, starting at 0.
            for (int i = 0; i < PointCount; i++)
            {
                s.WriteByte((byte)(_onCurve[i] ? 0x01 : 0x00));
            }

            int prev = 0;
            for (int i = 0; i < PointCount; i++)
            {
                WriteI16(s, (short)(X[i] - prev)); prev = X[i];
            }

            prev = 0;
            for (int i = 0; i < PointCount; i++)
            {
                WriteI16(s, (short)(Y[i] - prev)); prev = Y[i];
            }

            return s.ToArray();
        }

        // Kodiert einen zusammengesetzten Glyph; Versätze kommen aus den
        // (verschobenen) Punkten, die Begrenzung aus SetComposedBounds.
        private byte[] EncodeComposite()
        {
            var comps = _components!;
            using var s = new MemoryStream();
            WriteI16(s, -1);
            // All four bounds are zero unless SetComposedBounds ran.
            WriteI16(s, _hasComposedBounds ? (short)_cxMin : (short)0);
            WriteI16(s, _hasComposedBounds ? (short)_cyMin : (short)0);
            WriteI16(s, _hasComposedBounds ? (short)_cxMax : (short)0);
            WriteI16(s, _hasComposedBounds ? (short)_cyMax : (short)0);
            for (int i = 0; i < comps.Count; i++)
            {
                var c = comps[i];
                int flags = c.Flags;
                int a1, a2;
                bool words;
                // Offset arguments take the current, possibly moved, X and Y. Words are chosen
                // when either falls outside -128..127, so 130 forces words. Other arguments keep
                // their parsed values and width.
                if (c.ArgsAreXy)
                {
                    a1 = X[i];
                    a2 = Y[i];
                    words = a1 < -128 || a1 > 127 || a2 < -128 || a2 > 127;
                }
                else
                {
                    a1 = c.Arg1;
                    a2 = c.Arg2;
                    words = c.ArgsAreWords;
                }

                // Bit 0 is rewritten to match the chosen argument width.
                flags = words ? (flags | 0x0001) : (flags & ~0x0001);
                WriteU16(s, (ushort)flags);
                WriteU16(s, (ushort)c.GlyphIndex);
                if (words)
                {
                    WriteI16(s, (short)a1); WriteI16(s, (short)a2);
                }
                else
                {
                    // The byte form keeps the low 8 bits, so -5 is written as 0xFB.
                    s.WriteByte((byte)a1); s.WriteByte((byte)a2);
                }
                s.Write(c.Transform);
            }
            // The instruction block is written when instructions were kept or when the last
            // component's flag announces them, so flags and data agree.
            if (_compositeInstr.Length > 0 || (comps.Count > 0 && (comps[^1].Flags & 0x0100) != 0))
            {
                WriteU16(s, (ushort)_compositeInstr.Length);
                s.Write(_compositeInstr);
            }
            return s.ToArray();
        }

        /// <summary>
        /// Starts from a[0], so count must be at least 1; Encode and MinContourX check PointCount
        /// first.
        /// </summary>
        private static int Min(int[] a, int count)
        {
            int m = a[0];
            for (int i = 1; i < count; i++)
            {
                if (a[i] < m)
                {
                    m = a[i];
                }
            }

            return m;
        }
        private static int Max(int[] a, int count)
        {
            int m = a[0];
            for (int i = 1; i < count; i++)
            {
                if (a[i] > m)
                {
                    m = a[i];
                }
            }

            return m;
        }
        /// <summary>
        /// Writes the high byte first (big-endian).
        /// </summary>
        private static void WriteI16(MemoryStream s, short v)
        {
            s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }
        private static void WriteU16(MemoryStream s, ushort v)
        {
            s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }
        private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    }
}
