/*
 * Builds a COLR version 1 table and a matching CPAL palette from per-glyph layer stacks, then
 * passes both to ColorFontEncoder to replace those tables in a template font. Encode sorts the
 * non-empty stacks by glyph id and sizes the header, BaseGlyphList and LayerList first, so the
 * start of the paint region is known before any paint is written. It then drives
 * PaintGraphBuilder, which appends paint records to one byte list and returns each record's offset
 * measured from the start of the COLR table. When the lists are serialized, those absolute offsets
 * are converted to list-relative ones. Palette entries are gathered as paints are written, so CPAL
 * is built last.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// One layer of a COLR v1 color glyph: the outline of <see cref="GlyphId"/> filled with <see cref="Fill"/>,
/// optionally wrapped in a <see cref="Transform"/> and composited with a non-default <see cref="BlendMode"/>.
/// </summary>
public readonly record struct ColorV1LayerSpec(int GlyphId, ColorV1Fill Fill, ColorV1Affine? Transform = null, ColorV1CompositeMode BlendMode = ColorV1CompositeMode.SrcOver);

/// <summary>
/// Emits a COLR v1 + CPAL color-font sfnt from paint-graph layer stacks.
/// </summary>
public static class ColorFontV1Encoder
{
    /// <summary>Size of the COLR v1 header; the BaseGlyphList starts right after it.</summary>
    private const int ColrV1HeaderOffset = 34;

    /// <summary>Encodes layer stacks into a COLR v1 + CPAL color-font sfnt.</summary>
    /// <param name="font">Template <see cref="TrueTypeFont"/> the COLR and CPAL tables are written into.</param>
    /// <param name="layersByBaseGlyph">Map of base glyph id → ordered bottom-to-top layer list.</param>
    /// <returns>The encoded color-font sfnt as bytes.</returns>
    public static byte[] Encode(TrueTypeFont font, IReadOnlyDictionary<int, IReadOnlyList<ColorV1LayerSpec>> layersByBaseGlyph)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(layersByBaseGlyph);

        // Glyphs whose stack is empty get no record at all. Sorting by key means the BaseGlyphList
        // records come out in ascending glyph id order.
        var orderedGlyphs = layersByBaseGlyph
            .Where(static kv => kv.Value.Count > 0)
            .OrderBy(static kv => kv.Key)
            .ToList();
        if (orderedGlyphs.Count == 0)
        {
            throw new ArgumentException("At least one base glyph must have a non-empty layer list.", nameof(layersByBaseGlyph));
        }
        foreach (var kv in orderedGlyphs)
        {
            // The per-glyph count is later written as a single byte in WriteColrLayers, where a
            // larger value would be silently truncated by the byte cast.
            if (kv.Value.Count > 255)
            {
                throw new ArgumentException($"Base glyph {kv.Key} declares {kv.Value.Count} layers; COLR v1 layer counts are u8 (≤255 per glyph).", nameof(layersByBaseGlyph));
            }
        }

        var baseGlyphCount = orderedGlyphs.Count;
        var totalLayerCount = orderedGlyphs.Sum(static kv => kv.Value.Count);

        // Layout of the COLR table:
        //   [0..34)   COLR v1 header (zeroed v0 fields, baseGlyphListOffset, layerListOffset, clipList/varIndexMap/varStore=0)
        //   BaseGlyphList — 4-byte count + 6-byte records (glyphID u16, paint offset u32)
        //   LayerList — 4-byte count + 4-byte paint offsets per entry
        //   paints — appended by the paint builder below
        const int baseGlyphListOffset = ColrV1HeaderOffset;
        // Worked example: two glyphs with 3 and 1 layers give baseGlyphListSize 4+12=16,
        // layerListOffset 34+16=50, layerListSize 4+16=20 and paintsStart 70.
        var baseGlyphListSize = 4 + (baseGlyphCount * 6);
        var layerListOffset = baseGlyphListOffset + baseGlyphListSize;
        var layerListSize = 4 + (totalLayerCount * 4);
        var paintsStart = layerListOffset + layerListSize;

        // Seeding the builder with paintsStart makes every offset it returns absolute within the
        // final COLR table.
        var paintBytes = new PaintGraphBuilder(paintsBaseOffset: paintsStart);
        var layerListEntries = new List<int>(capacity: totalLayerCount);
        var baseGlyphLayerListOffsets = new List<int>(capacity: baseGlyphCount);
        foreach (var (baseGlyph, layers) in orderedGlyphs)
        {
            // A glyph's layers occupy consecutive LayerList slots, so one PaintColrLayers can name
            // them by first index and count. In the example above, the first glyph uses slots 0..2
            // and the second starts at 3.
            var layerListForBaseStart = layerListEntries.Count;
            foreach (var layer in layers)
            {
                // Each layer's whole paint tree is appended here, before the glyph's
                // PaintColrLayers record.
                layerListEntries.Add(paintBytes.WriteLayer(layer));
            }
            // The PaintColrLayers record written here becomes the glyph's root paint, and its
            // absolute offset is kept for the BaseGlyphList.
            baseGlyphLayerListOffsets.Add(paintBytes.WriteColrLayers(layers.Count, layerListForBaseStart));
        }

        var colrBytes = new byte[ColrV1HeaderOffset];
        BinaryPrimitives.WriteUInt16BigEndian(colrBytes.AsSpan(0), 1); // version
        BinaryPrimitives.WriteUInt16BigEndian(colrBytes.AsSpan(2), 0); // numBaseGlyphRecords
        BinaryPrimitives.WriteUInt32BigEndian(colrBytes.AsSpan(4), 0); // baseGlyphRecordsOffset null
        BinaryPrimitives.WriteUInt32BigEndian(colrBytes.AsSpan(8), 0); // layerRecordsOffset null

        // The version 0 record counts and offsets are all zero, so every glyph is described only
        // through the version 1 lists.
        BinaryPrimitives.WriteUInt16BigEndian(colrBytes.AsSpan(12), 0); // numLayerRecords (real glyphs use layer list)
        BinaryPrimitives.WriteUInt32BigEndian(colrBytes.AsSpan(14), (uint)baseGlyphListOffset);
        BinaryPrimitives.WriteUInt32BigEndian(colrBytes.AsSpan(18), (uint)layerListOffset);
        BinaryPrimitives.WriteUInt32BigEndian(colrBytes.AsSpan(22), 0); // clipListOffset null
        BinaryPrimitives.WriteUInt32BigEndian(colrBytes.AsSpan(26), 0); // varIndexMapOffset null
        BinaryPrimitives.WriteUInt32BigEndian(colrBytes.AsSpan(30), 0); // itemVariationStoreOffset null

        var baseGlyphListBytes = new byte[baseGlyphListSize];
        BinaryPrimitives.WriteUInt32BigEndian(baseGlyphListBytes.AsSpan(0), (uint)baseGlyphCount);
        for (var i = 0; i < baseGlyphCount; i++)
        {
            var recordOffset = 4 + (i * 6);
            BinaryPrimitives.WriteUInt16BigEndian(baseGlyphListBytes.AsSpan(recordOffset), (ushort)orderedGlyphs[i].Key);
            // Paint offsets in BaseGlyphList records are relative to the start of the list itself.
            // For example, a root paint at absolute 100 is stored as 100-34=66.
            BinaryPrimitives.WriteUInt32BigEndian(baseGlyphListBytes.AsSpan(recordOffset + 2), (uint)(baseGlyphLayerListOffsets[i] - baseGlyphListOffset));
        }

        var layerListBytes = new byte[layerListSize];
        BinaryPrimitives.WriteUInt32BigEndian(layerListBytes.AsSpan(0), (uint)totalLayerCount);
        for (var i = 0; i < totalLayerCount; i++)
        {
            // LayerList entries are relative to the LayerList start. For example, a layer paint at
            // absolute 70 with layerListOffset 50 is stored as 20.
            BinaryPrimitives.WriteUInt32BigEndian(layerListBytes.AsSpan(4 + (i * 4)), (uint)(layerListEntries[i] - layerListOffset));
        }

        // The paint bytes land exactly at paintsStart, the base the builder assumed for every
        // offset it returned.
        var colrTable = new byte[paintsStart + paintBytes.bytes.Count];
        colrBytes.CopyTo(colrTable, 0);
        baseGlyphListBytes.CopyTo(colrTable, baseGlyphListOffset);
        layerListBytes.CopyTo(colrTable, layerListOffset);
        paintBytes.bytes.CopyTo(colrTable, paintsStart);

        // Built only after all paints are written, so every palette index referenced in the paint
        // bytes already exists here.
        var cpalBytes = ColorFontEncoder.BuildCpalTable(paintBytes.paletteColors);
        return ColorFontEncoder.EncodeWithReplacements(font, new[] { (Tags.Colr, colrTable), (Tags.Cpal, cpalBytes) });
    }

    /// <summary>
    /// Writes paints depth-first. A parent record is appended with zero 24-bit placeholders, its
    /// children are appended after it, and each placeholder is then patched with the child offset
    /// minus the parent offset. Because children always follow their parent, these differences are
    /// positive.
    /// </summary>
    private sealed class PaintGraphBuilder(int paintsBaseOffset)
    {
        private int PaintsBaseOffset => paintsBaseOffset;

        public readonly List<byte> bytes = new();
        /// <summary>
        /// Keys are colors quantized to 8 bits per channel, so near-identical doubles share one
        /// palette entry.
        /// </summary>
        private readonly Dictionary<(byte R, byte G, byte B), int> paletteIndexByColor = new();
        /// <summary>
        /// Each entry keeps the unquantized channels of the first color seen for its key, with
        /// alpha fixed at 1. Per-use alpha is written into the paint records instead.
        /// </summary>
        public readonly List<(double R, double G, double B, double A)> paletteColors = new();

        /// <summary>Encodes one <see cref="ColorV1LayerSpec"/> as a glyph paint over its fill, wrapped in
        /// transform / composite as the spec dictates, returning the absolute byte offset.</summary>
        public int WriteLayer(ColorV1LayerSpec layer)
        {
            // Encoding is deferred through delegates so the outermost wrapper is appended first
            // and its children after it. With both a transform and a non-SrcOver mode, the nesting
            // is Composite, then Transform, then Glyph, then the fill.
            Func<int> encodeFill = () => EncodeGlyphPaint(layer.GlyphId, () => EncodeFillPaint(layer.Fill));
            if (layer.Transform is { } transform)
            {
                // The previous delegate is copied into a local so the new lambda calls it.
                // Capturing encodeFill directly would see the reassignment and make the lambda
                // call itself forever.
                var fill = encodeFill;
                encodeFill = () => EncodeTransformWrapper(transform, fill);
            }
            if (layer.BlendMode != ColorV1CompositeMode.SrcOver)
            {
                Func<int> fill = encodeFill;
                encodeFill = () => EncodeCompositeWrapper(fill, layer.BlendMode);
            }
            return encodeFill();
        }

        public int WriteColrLayers(int layerCount, int firstLayerIndex)
        {
            var offset = AppendHere();
            // The record is 6 bytes: a format byte, a u8 layer count and a u32 first LayerList
            // index.
            bytes.Add(1); // PaintColrLayers
            bytes.Add((byte)layerCount);
            WriteUInt32(bytes, (uint)firstLayerIndex); // firstLayerListIndex
            return offset;
        }

        /// <summary>Encodes a PaintGlyph (format 10) around the fill produced by <paramref name="innerFillEncoder"/>.</summary>
        private int EncodeGlyphPaint(int glyphId, Func<int> innerFillEncoder)
        {
            var offset = AppendHere();
            bytes.Add(10); // PaintGlyph
            var innerOffsetPatch = bytes.Count;
            WriteUInt24(bytes, 0);
            WriteUInt16(bytes, glyphId);
            var innerOffset = innerFillEncoder();
            // The offset is relative to this PaintGlyph. The record is 6 bytes (format, u24, u16),
            // so a PaintGlyph at 70 whose fill starts at 76 stores 6.
            PatchUInt24(bytes, innerOffsetPatch, innerOffset - offset);
            return offset;
        }

        private int EncodeFillPaint(ColorV1Fill fill)
        {
            return fill.Kind switch
            {
                ColorV1FillKind.Solid => EncodeSolidPaint(fill),
                ColorV1FillKind.LinearGradient => EncodeLinearGradientPaint(fill),
                ColorV1FillKind.RadialGradient => EncodeRadialGradientPaint(fill),
                ColorV1FillKind.SweepGradient => EncodeSweepGradientPaint(fill),
                _ => throw new ArgumentOutOfRangeException(nameof(fill), "Unsupported fill kind."),
            };
        }

        private int EncodeSolidPaint(ColorV1Fill fill)
        {
            var offset = AppendHere();
            bytes.Add(2); // PaintSolid
            WriteUInt16(bytes, PaletteIndexFor(fill.R, fill.G, fill.B));
            // Alpha becomes F2DOT14, so 1.0 is written as 16384 and 0.5 as 8192.
            WriteUInt16(bytes, F2Dot14(fill.A));
            return offset;
        }

        private int EncodeLinearGradientPaint(ColorV1Fill fill)
        {
            var offset = AppendHere();
            bytes.Add(4); // PaintLinearGradient
            var colorLineOffsetPatch = bytes.Count;
            WriteUInt24(bytes, 0);
            // Coordinates are clamped to the int16 range and rounded before being written as
            // FWORDs.
            WriteFWord(bytes, SaturateInt16(fill.X0));
            WriteFWord(bytes, SaturateInt16(fill.Y0));
            WriteFWord(bytes, SaturateInt16(fill.X1));
            WriteFWord(bytes, SaturateInt16(fill.Y1));
            WriteFWord(bytes, SaturateInt16(fill.X2));
            WriteFWord(bytes, SaturateInt16(fill.Y2));
            var colorLineOffset = EncodeColorLine(fill.Extend, fill.Stops);
            PatchUInt24(bytes, colorLineOffsetPatch, colorLineOffset - offset);
            return offset;
        }

        private int EncodeRadialGradientPaint(ColorV1Fill fill)
        {
            var offset = AppendHere();
            bytes.Add(6); // PaintRadialGradient
            var colorLineOffsetPatch = bytes.Count;
            WriteUInt24(bytes, 0);
            WriteFWord(bytes, SaturateInt16(fill.X0));
            WriteFWord(bytes, SaturateInt16(fill.Y0));
            // Radii are unsigned, so a negative radius is written as 0 and anything above 65535 as
            // 65535.
            WriteUInt16(bytes, SaturateUInt16(fill.R0));
            WriteFWord(bytes, SaturateInt16(fill.X1));
            WriteFWord(bytes, SaturateInt16(fill.Y1));
            WriteUInt16(bytes, SaturateUInt16(fill.R1));
            var colorLineOffset = EncodeColorLine(fill.Extend, fill.Stops);
            PatchUInt24(bytes, colorLineOffsetPatch, colorLineOffset - offset);
            return offset;
        }

        private int EncodeSweepGradientPaint(ColorV1Fill fill)
        {
            // Start and end angles in the model's 0..360 degree range map to F2DOT14 as angle / 180 − 1.
            var offset = AppendHere();
            bytes.Add(8); // PaintSweepGradient
            var colorLineOffsetPatch = bytes.Count;
            WriteUInt24(bytes, 0);
            WriteFWord(bytes, SaturateInt16(fill.X0));
            WriteFWord(bytes, SaturateInt16(fill.Y0));
            // Worked example: 90 degrees gives 90/180-1 = -0.5, written as -8192 (0xE000). 0
            // degrees gives -1, and 360 gives 1.
            WriteUInt16(bytes, F2Dot14(fill.X1 / 180d - 1d));
            WriteUInt16(bytes, F2Dot14(fill.Y1 / 180d - 1d));
            var colorLineOffset = EncodeColorLine(fill.Extend, fill.Stops);
            PatchUInt24(bytes, colorLineOffsetPatch, colorLineOffset - offset);
            return offset;
        }

        private int EncodeColorLine(ColorV1Extend extend, IReadOnlyList<ColorV1Stop> stops)
        {
            var offset = AppendHere();
            // Any extend mode other than Repeat or Reflect is written as 0.
            bytes.Add(extend switch
            {
                ColorV1Extend.Repeat => (byte)1,
                ColorV1Extend.Reflect => (byte)2,
                _ => (byte)0,
            });
            // The stop count is a u16, followed by one 6-byte stop per entry, written in the given
            // order.
            WriteUInt16(bytes, stops.Count);
            foreach (var stop in stops)
            {
                WriteUInt16(bytes, F2Dot14(stop.Offset));
                WriteUInt16(bytes, PaletteIndexFor(stop.R, stop.G, stop.B));
                WriteUInt16(bytes, F2Dot14(stop.Alpha));
            }
            return offset;
        }

        private ushort PaletteIndexFor(double r, double g, double b)
        {
            // Channels are expected in 0..1. Each is scaled to 0..255, rounded and clamped, so
            // out-of-range values fold onto the nearest end.
            var key = ((byte)Math.Clamp((int)Math.Round(r * 255.0), 0, 255),
                       (byte)Math.Clamp((int)Math.Round(g * 255.0), 0, 255),
                       (byte)Math.Clamp((int)Math.Round(b * 255.0), 0, 255));
            if (paletteIndexByColor.TryGetValue(key, out var existing))
            {
                return (ushort)existing;
            }
            var newIndex = paletteColors.Count;
            paletteIndexByColor[key] = newIndex;
            paletteColors.Add((r, g, b, 1.0));
            return (ushort)newIndex;
        }

        /// <summary>Encodes the PaintComposite shape (format 32).</summary>
        private int EncodeCompositeWrapper(Func<int> sourcePaintEncoder, ColorV1CompositeMode mode)
        {
            var offset = AppendHere();
            bytes.Add(32); // PaintComposite
            var sourceOffsetPatch = bytes.Count;
            WriteUInt24(bytes, 0);
            // The enum's numeric value is written directly as the composite mode byte.
            bytes.Add((byte)mode);
            var backdropOffsetPatch = bytes.Count;
            WriteUInt24(bytes, 0);
            var sourceOffset = sourcePaintEncoder();
            PatchUInt24(bytes, sourceOffsetPatch, sourceOffset - offset);
            // The backdrop is appended only after the entire source subtree has been written, so
            // it follows the source paint in the byte stream. It is an empty PaintColrLayers.
            var backdropOffset = WriteColrLayers(0, 0);
            PatchUInt24(bytes, backdropOffsetPatch, backdropOffset - offset);
            return offset;
        }

        /// <summary>Encodes a PaintTransform wrapper (format 12) around the inner paint
        /// produced by <paramref name="innerFillEncoder"/>.</summary>
        private int EncodeTransformWrapper(ColorV1Affine matrix, Func<int> innerFillEncoder)
        {
            var offset = AppendHere();
            bytes.Add(12); // PaintTransform
            var innerOffsetPatch = bytes.Count;
            WriteUInt24(bytes, 0);
            var mat2OffsetPatch = bytes.Count;
            WriteUInt24(bytes, 0);
            // The inner subtree is written before the matrix, so the Affine2x3 block follows the
            // whole inner paint rather than the PaintTransform record.
            var innerOffset = innerFillEncoder();
            PatchUInt24(bytes, innerOffsetPatch, innerOffset - offset);
            var mat2Offset = AppendHere();
            // Matrix fields are written in the order xx, yx, xy, yy, dx, dy.
            WriteFixed1616(bytes, matrix.XX);
            WriteFixed1616(bytes, matrix.YX);
            WriteFixed1616(bytes, matrix.XY);
            WriteFixed1616(bytes, matrix.YY);
            WriteFixed1616(bytes, matrix.Dx);
            WriteFixed1616(bytes, matrix.Dy);
            PatchUInt24(bytes, mat2OffsetPatch, mat2Offset - offset);
            return offset;
        }

        private int AppendHere()
        {
            // This is the absolute COLR offset that the next appended byte will occupy.
            return PaintsBaseOffset + bytes.Count;
        }

        private static short SaturateInt16(double value)
        {
            // The value is clamped first and then rounded, so 40000 becomes 32767 and 12.6 becomes
            // 13.
            return (short)Math.Round(Math.Clamp(value, -32768d, 32767d));
        }

        private static ushort SaturateUInt16(double value)
        {
            return (ushort)Math.Round(Math.Clamp(value, 0d, 65535d));
        }

        private static ushort F2Dot14(double value)
        {
            // The clamp keeps the value within F2DOT14's range, whose top is 32767/16384. The cast
            // through short keeps negatives in two's complement, so -1 becomes -16384 (0xC000).
            return (ushort)(short)Math.Round(Math.Clamp(value, -2d, 1.99993896484375) * 16384d);
        }

        private static void PatchUInt24(List<byte> list, int offset, int value)
        {
            // Only the low 24 bits of the value are stored.
            list[offset] = (byte)(value >> 16);
            list[offset + 1] = (byte)(value >> 8);
            list[offset + 2] = (byte)value;
        }

        private static void WriteUInt16(List<byte> list, int value)
        {
            list.Add((byte)(value >> 8));
            list.Add((byte)value);
        }

        private static void WriteUInt24(List<byte> list, int value)
        {
            list.Add((byte)(value >> 16));
            list.Add((byte)(value >> 8));
            list.Add((byte)value);
        }

        private static void WriteUInt32(List<byte> list, uint value)
        {
            list.Add((byte)(value >> 24));
            list.Add((byte)(value >> 16));
            list.Add((byte)(value >> 8));
            list.Add((byte)value);
        }

        private static void WriteFixed1616(List<byte> list, double value)
        {
            // The value becomes 16.16 fixed point: 1.0 is 65536, and -0.5 is -32768, written as
            // 0xFFFF8000.
            var fixedRaw = (int)Math.Round(Math.Clamp(value, -32768d, 32767.999d) * 65536d);
            WriteUInt32(list, (uint)fixedRaw);
        }

        private static void WriteFWord(List<byte> list, int value)
        {
            // Masking keeps the two's-complement low bits, so -1 is written as 0xFFFF.
            WriteUInt16(list, value & 0xFFFF);
        }
    }
}
