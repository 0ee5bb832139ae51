/*
 * Decodes one TrueType glyf entry into point arrays that variation deltas can shift, and encodes
 * it back. Parse reads the simple outline layout and hands negative contour counts to
 * ParseComposite, which stores one slot per component. In both cases xCoords and yCoords hold
 * those slots followed by four phantom slots, the first two carrying the horizontal origin and the
 * advance. ApplyDeltas adds rounded offsets across every slot, after which ToBytes or
 * EnumerateSamples read the shifted values. CreateUniform and ParseComposite mark the object so
 * ToBytes either returns an empty array or uses the composite writer.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;


namespace Cff2Charstrings;

internal sealed class Glyph
{
    private int contourCount;
    private int[] endPoints = Array.Empty<int>();
    private byte[] instructions = Array.Empty<byte>();
    /// <summary>
    /// Set only by ParseComposite; null marks a simple or uniform glyph, for which EnumerateSamples
    /// yields nothing.
    /// </summary>
    private List<Component>? components;
    /// <summary>
    /// Instruction bytes that followed the last component record, kept so ToCompositeBytes can
    /// write them back.
    /// </summary>
    private byte[] compositeInstructions = Array.Empty<byte>();
    /// <summary>
    /// When false, ToCompositeBytes writes a zero bounding box; SetBounds turns it on.
    /// </summary>
    private bool hasBounds;
    private int boundsXMin;
    private int boundsYMin;
    private int boundsXMax;
    private int boundsYMax;
    /// <summary>
    /// Slot layout is PointCount outline points, or one offset per component, then four phantom
    /// slots; GlyphVariationTable sizes its delta arrays from this length.
    /// </summary>
    public int[] xCoords = Array.Empty<int>();
    public int[] yCoords = Array.Empty<int>();
    /// <summary>
    /// Bit 0 of each point's flag, which ToBytes writes back as the only flag bit.
    /// </summary>
    private bool[] onCurve = Array.Empty<bool>();

    public bool IsCompact { get; private set; }

    public bool IsRaw { get; private set; }

    /// <summary>
    /// Pairs each component's transform with its current offset in xCoords[i], yCoords[i], so
    /// offsets already shifted by ApplyDeltas are what callers see.
    /// </summary>
    public IEnumerable<Placement> EnumerateSamples()
    {
        if (components == null)
        {
            yield break;
        }

        for (int i = 0; i < components.Count; i++)
        {
            Component component = components[i];
            yield return new Placement(component.ParentIndex, component.ScaleX, component.SkewX, component.SkewY, component.ScaleY, xCoords[i], yCoords[i], component.HasPositionDeltas, component.HasWideArgs);
        }
    }

    /// <summary>
    /// Only the composite writer reads these values; a simple glyph's box is recomputed from its
    /// points in ToBytes.
    /// </summary>
    public void SetBounds(int xMin, int yMin, int xMax, int yMax)
    {
        hasBounds = true;
        boundsXMin = xMin;
        boundsYMin = yMin;
        boundsXMax = xMax;
        boundsYMax = yMax;
    }

    public int PointCount { get; private set; }

    /// <summary>
    /// Smallest point x for a simple glyph, or the header xMin for a composite; the phantom x is
    /// derived from the same value.
    /// </summary>
    public int BaseX { get; private set; }

    public IReadOnlyList<int> EndPointList => endPoints;

    /// <summary>
    /// Builds a glyph with no outline whose four slots are all phantom points, with the second x
    /// set to the advance, e.g. 500 gives xs = {0, 500, 0, 0}, so deltas can still move the
    /// advance.
    /// </summary>
    public static Glyph? CreateUniform(int advanceWidth)
    {
        int[] xs = new int[4];
        xs[1] = advanceWidth;
        return new Glyph
        {
            IsCompact = true,
            xCoords = xs,
            yCoords = new int[4],
            PointCount = 0
        };
    }

    /// <summary>
    /// The offset must point at numberOfContours, and the span must hold the whole entry, since
    /// every read slices the span and throws past its end.
    /// </summary>
    public static Glyph? Parse(ReadOnlySpan<byte> data, int offset, int advanceWidth, int leftSideBearing)
    {
        short contours = (short)ReadUInt16(data, offset);
        if (contours < 0)
        {
            return ParseComposite(data, offset, advanceWidth, leftSideBearing);
        }

        // Skips numberOfContours and the four bounding-box words; the box is recomputed on write
        // rather than kept.
        int pos = offset + 10;
        int[] ends = new int[contours];
        for (int i = 0; i < contours; i++)
        {
            ends[i] = ReadUInt16(data, pos);
            pos += 2;
        }
        // The last end-point index plus one, e.g. ends {3, 9} give 10 points; zero contours give
        // none.
        int pointCount = (contours == 0) ? 0 : (ends[contours - 1] + 1);
        ushort instructionLength = ReadUInt16(data, pos);
        pos += 2;
        byte[] instructionBytes = data.Slice(pos, instructionLength).ToArray();
        pos += instructionLength;
        byte[] flags = new byte[pointCount];
        int flagIndex = 0;
        // Bit 3 means the next byte repeats this flag that many more times, e.g. 0x09 followed by
        // 2 fills three slots; the inner check keeps a repeat from running past pointCount.
        while (flagIndex < pointCount)
        {
            byte flag = data[pos++];
            flags[flagIndex++] = flag;
            if ((flag & 8u) != 0)
            {
                byte repeat = data[pos++];
                for (int j = 0; j < repeat && flagIndex < pointCount; j++)
                {
                    flags[flagIndex++] = flag;
                }
            }
        }
        int total = pointCount + 4;
        int[] xs = new int[total];
        int[] ys = new int[total];
        bool[] onCurveFlags = new bool[total];
        int currentX = 0;
        for (int i = 0; i < pointCount; i++)
        {
            byte flag = flags[i];
            onCurveFlags[i] = (flag & 1u) != 0;
            // Bit 1 means a one-byte magnitude whose sign comes from bit 4 (set is positive).
            // Without bit 1, bit 4 set means x stays the same and clear means a signed 16-bit
            // delta follows. E.g. flag 0x12 with byte 7 adds 7, flag 0x02 with byte 7 subtracts 7.
            if ((flag & 2u) != 0)
            {
                byte delta = data[pos++];
                currentX += (((flag & 0x10u) != 0) ? delta : (-delta));
            }
            else if ((flag & 0x10u) == 0)
            {
                currentX += (short)ReadUInt16(data, pos);
                pos += 2;
            }
            xs[i] = currentX;
        }
        int currentY = 0;
        // Same decoding for y with bits 2 and 5; all y data follows all x data, so pos continues
        // from where the x loop stopped.
        for (int i = 0; i < pointCount; i++)
        {
            byte flag = flags[i];
            if ((flag & 4u) != 0)
            {
                byte delta = data[pos++];
                currentY += (((flag & 0x20u) != 0) ? delta : (-delta));
            }
            else if ((flag & 0x20u) == 0)
            {
                currentY += (short)ReadUInt16(data, pos);
                pos += 2;
            }
            ys[i] = currentY;
        }
        // The first phantom x is the smallest outline x minus the left side bearing, e.g. minX 50
        // and lsb 20 give 30, and the second adds advanceWidth; phantom y values and the last two
        // phantom slots stay zero.
        int minX = pointCount > 0 ? Min(xs, pointCount) : 0;
        int phantomX = minX - leftSideBearing;
        xs[pointCount] = phantomX;
        xs[pointCount + 1] = phantomX + advanceWidth;
        return new Glyph
        {
            contourCount = contours,
            endPoints = ends,
            instructions = instructionBytes,
            xCoords = xs,
            yCoords = ys,
            onCurve = onCurveFlags,
            BaseX = minX,
            PointCount = pointCount
        };
    }

    /// <summary>
    /// Reads component records until one lacks bit 0x20, keeping each record's argument pair in the
    /// point arrays so variation deltas can move it.
    /// </summary>
    private static Glyph? ParseComposite(ReadOnlySpan<byte> data, int offset, int advanceWidth, int leftSideBearing)
    {
        // The header xMin drives the phantom x here, since a composite has no points of its own to
        // measure.
        short xMin = (short)ReadUInt16(data, offset + 2);
        List<Component> parts = new List<Component>();
        int pos = offset + 10;
        byte[] trailingInstructions = Array.Empty<byte>();
        bool moreComponents;
        do
        {
            ushort flags = ReadUInt16(data, pos);
            ushort glyphIndex = ReadUInt16(data, pos + 2);
            pos += 4;
            // Bit 0 selects signed 16-bit arguments; otherwise they are two signed bytes, e.g.
            // 0xFB reads as -5.
            bool wideArgs = (flags & 1) != 0;
            int argX;
            int argY;
            if (wideArgs)
            {
                argX = (short)ReadUInt16(data, pos);
                argY = (short)ReadUInt16(data, pos + 2);
                pos += 4;
            }
            else
            {
                argX = (sbyte)data[pos];
                argY = (sbyte)data[pos + 1];
                pos += 2;
            }
            // The transform bytes are skipped first so pos lands on whatever follows, then decoded
            // from transformStart; the same raw bytes become Payload and are written back
            // unchanged.
            int transformStart = pos;
            if ((flags & 8) != 0)
            {
                pos += 2;
            }
            else if ((flags & 0x40) != 0)
            {
                pos += 4;
            }
            else if ((flags & 0x80) != 0)
            {
                pos += 8;
            }
            double scaleX = 1.0;
            double skewX = 0.0;
            double skewY = 0.0;
            double scaleY = 1.0;
            // Values are 2.14 fixed point, so dividing by 16384 turns 0x2000 into 0.5; bit 0x08
            // gives one uniform scale, 0x40 separate x and y scales, 0x80 a full 2x2 matrix.
            if ((flags & 8) != 0)
            {
                scaleX = (scaleY = (short)ReadUInt16(data, transformStart) / 16384.0);
            }
            else if ((flags & 0x40) != 0)
            {
                scaleX = (short)ReadUInt16(data, transformStart) / 16384.0;
                scaleY = (short)ReadUInt16(data, transformStart + 2) / 16384.0;
            }
            else if ((flags & 0x80) != 0)
            {
                scaleX = (short)ReadUInt16(data, transformStart) / 16384.0;
                skewX = (short)ReadUInt16(data, transformStart + 2) / 16384.0;
                skewY = (short)ReadUInt16(data, transformStart + 4) / 16384.0;
                scaleY = (short)ReadUInt16(data, transformStart + 6) / 16384.0;
            }
            parts.Add(new Component
            {
                Flags = flags,
                ParentIndex = glyphIndex,
                HasWideArgs = wideArgs,
                HasPositionDeltas = ((flags & 2) != 0),
                DeltaX = argX,
                DeltaY = argY,
                Payload = data.Slice(transformStart, pos - transformStart).ToArray(),
                ScaleX = scaleX,
                SkewX = skewX,
                SkewY = skewY,
                ScaleY = scaleY
            });
            moreComponents = (flags & 0x20) != 0;
            // Bit 0x100 on the last record means a length-prefixed instruction block follows the
            // records.
            if (!moreComponents && (flags & 0x100) != 0)
            {
                ushort instructionLength = ReadUInt16(data, pos);
                pos += 2;
                trailingInstructions = data.Slice(pos, instructionLength).ToArray();
                pos += instructionLength;
            }
        }
        while (moreComponents);
        int count = parts.Count;
        int total = count + 4;
        int[] xs = new int[total];
        int[] ys = new int[total];
        // One slot per component, so the variation data treats each component like a point.
        for (int i = 0; i < count; i++)
        {
            xs[i] = parts[i].DeltaX;
            ys[i] = parts[i].DeltaY;
        }
        int phantomX = xMin - leftSideBearing;
        xs[count] = phantomX;
        xs[count + 1] = phantomX + advanceWidth;
        return new Glyph
        {
            IsRaw = true,
            components = parts,
            compositeInstructions = trailingInstructions,
            xCoords = xs,
            yCoords = ys,
            PointCount = count,
            BaseX = xMin
        };
    }

    /// <summary>
    /// Ignores phantom slots and returns 0 when there are no points, since Min reads the first
    /// entry unconditionally.
    /// </summary>
    public int MinXCoordinate()
    {
        if (PointCount <= 0)
        {
            return 0;
        }
        return Min(xCoords, PointCount);
    }

    /// <summary>
    /// Adds one rounded delta to every slot, phantoms included; dx and dy must be at least as long
    /// as xCoords.
    /// </summary>
    public void ApplyDeltas(double[] dx, double[] dy)
    {
        for (int i = 0; i < xCoords.Length; i++)
        {
            xCoords[i] += Round(dx[i]);
            yCoords[i] += Round(dy[i]);
        }
    }

    /// <summary>
    /// Halves round upward, e.g. 2.5 gives 3 and -2.5 gives -2, whereas Math.Round's default
    /// to-even rounding would give 2 for 2.5.
    /// </summary>
    public static int Round(double value)
    {
        return (int)Math.Floor(value + 0.5);
    }

    public byte[] ToBytes()
    {
        if (IsRaw)
        {
            return ToCompositeBytes();
        }
        // Compact glyphs and glyphs without points encode to zero bytes.
        if (IsCompact || PointCount == 0)
        {
            return Array.Empty<byte>();
        }
        using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
        {
            WriteInt16(stream, (short)contourCount);
            // Bounds come from the current, possibly shifted, points and exclude the phantom
            // slots.
            int xMin = Min(xCoords, PointCount);
            int yMin = Min(yCoords, PointCount);
            int xMax = Max(xCoords, PointCount);
            int yMax = Max(yCoords, PointCount);
            WriteInt16(stream, (short)xMin);
            WriteInt16(stream, (short)yMin);
            WriteInt16(stream, (short)xMax);
            WriteInt16(stream, (short)yMax);
            foreach (int endPoint in endPoints)
            {
                WriteUInt16(stream, (ushort)endPoint);
            }
            WriteUInt16(stream, (ushort)instructions.Length);
            stream.Write(instructions);
            // Each flag byte carries only the on-curve bit, so every coordinate that follows is a
            // full 16-bit delta and no repeat runs are written.
            for (int i = 0; i < PointCount; i++)
            {
                stream.WriteByte((byte)(onCurve[i] ? 1 : 0));
            }
            // Coordinates are stored as differences from the previous point starting at zero, e.g.
            // x values 10, 30, 25 become 10, 20, -5.
            int previous = 0;
            for (int i = 0; i < PointCount; i++)
            {
                WriteInt16(stream, (short)(xCoords[i] - previous));
                previous = xCoords[i];
            }
            previous = 0;
            for (int i = 0; i < PointCount; i++)
            {
                WriteInt16(stream, (short)(yCoords[i] - previous));
                previous = yCoords[i];
            }
            return stream.ToArray();
        }
    }

    private byte[] ToCompositeBytes()
    {
        // Reached only when IsRaw is set, and ParseComposite always sets components alongside it.
        List<Component> list = components!;
        using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
        {
            // A contour count of -1 marks a composite; the box stays zero unless SetBounds was
            // called.
            WriteInt16(stream, -1);
            WriteInt16(stream, (short)(hasBounds ? boundsXMin : 0));
            WriteInt16(stream, (short)(hasBounds ? boundsYMin : 0));
            WriteInt16(stream, (short)(hasBounds ? boundsXMax : 0));
            WriteInt16(stream, (short)(hasBounds ? boundsYMax : 0));
            for (int i = 0; i < list.Count; i++)
            {
                Component component = list[i];
                int flags = component.Flags;
                int x;
                int y;
                bool wide;
                // Offset arguments take the shifted values and pick their width from them, e.g. x
                // 130 needs 16-bit words while -128..127 fits a byte; point-matching arguments are
                // copied as read, with their original width.
                if (component.HasPositionDeltas)
                {
                    x = xCoords[i];
                    y = yCoords[i];
                    wide = (x < -128 || x > 127 || y < -128 || y > 127);
                }
                else
                {
                    x = component.DeltaX;
                    y = component.DeltaY;
                    wide = component.HasWideArgs;
                }
                // Bit 0 is rewritten to match the width chosen above.
                flags = (wide ? (flags | 1) : (flags & -2));
                WriteUInt16(stream, (ushort)flags);
                WriteUInt16(stream, (ushort)component.ParentIndex);
                if (wide)
                {
                    WriteInt16(stream, (short)x);
                    WriteInt16(stream, (short)y);
                }
                else
                {
                    // The cast keeps the low byte, so -5 is written as 0xFB and reads back as -5
                    // through the sbyte cast in ParseComposite.
                    stream.WriteByte((byte)x);
                    stream.WriteByte((byte)y);
                }
                stream.Write(component.Payload, 0, component.Payload.Length);
            }
            // Instructions are written when bytes exist or when the stored 0x100 flag of the last
            // component asks for them, so a zero length is still written.
            if (compositeInstructions.Length != 0 || (list.Count > 0 && (list[list.Count - 1].Flags & 0x100) != 0))
            {
                WriteUInt16(stream, (ushort)compositeInstructions.Length);
                stream.Write(compositeInstructions);
            }
            return stream.ToArray();
        }
    }

    public int[] EndPoints => endPoints;

    /// <summary>
    /// Expects count of at least one; callers check PointCount first.
    /// </summary>
    private static int Min(int[] values, int count)
    {
        int result = values[0];
        for (int i = 1; i < count; i++)
        {
            if (values[i] < result)
            {
                result = values[i];
            }
        }
        return result;
    }

    private static int Max(int[] values, int count)
    {
        int result = values[0];
        for (int i = 1; i < count; i++)
        {
            if (values[i] > result)
            {
                result = values[i];
            }
        }
        return result;
    }

    /// <summary>
    /// Big-endian, high byte first, matching ReadUInt16.
    /// </summary>
    private static void WriteInt16(System.IO.MemoryStream stream, short value)
    {
        stream.WriteByte((byte)((uint)value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void WriteUInt16(System.IO.MemoryStream stream, ushort value)
    {
        stream.WriteByte((byte)((uint)value >> 8));
        stream.WriteByte((byte)value);
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset));

    /// <summary>
    /// One parsed component record; Flags keeps the whole original word so the writer preserves
    /// bits it does not interpret.
    /// </summary>
    private sealed class Component
    {
        public int Flags;
        public int ParentIndex;
        public bool HasWideArgs;
        public bool HasPositionDeltas;
        public int DeltaX;
        public int DeltaY;
        public byte[] Payload = Array.Empty<byte>();
        public double ScaleX = 1.0;
        public double SkewX;
        public double SkewY;
        public double ScaleY = 1.0;
    }

    /// <summary>
    /// Public view of a component for EnumerateSamples callers; X and Y are the current offsets,
    /// not necessarily the ones read.
    /// </summary>
    public readonly record struct Placement(int GlyphIndex, double ScaleX, double SkewX, double SkewY, double ScaleY, int X, int Y, bool HasPositionDeltas, bool HasWideArgs = false);
}
