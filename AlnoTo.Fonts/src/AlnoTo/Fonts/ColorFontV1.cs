/*
 * Flattens the COLR version 1 paint graph of one glyph into an ordered list of ColorV1Layer
 * records, each pairing a fill with the transform and composite mode above it. Layers checks COLR
 * and CPAL, reads the palette, finds the root paint with FindBasePaint and starts Expand. Expand
 * recurses through layer lists, glyph references, composites and transforms down to glyph paints,
 * where TryReadFill and ReadColorStops read the fill. Variable formats take deltas through
 * PaintContext, which also holds the shared palette, output list and budget. Malformed data ends
 * the walk early and keeps the layers found so far.
 */
using System.Buffers.Binary;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// Parses OpenType COLRv1 layer graph data.
/// </summary>
public static class ColorFontV1
{
    /// <summary>
    /// Expand stops descending past depth 32, so at most 33 nested levels (depths 0 through 32) are
    /// visited. TryReadFill applies the same limit to chains of transforms above a fill.
    /// </summary>
    private const int MaxTraversalDepth = 32;
    /// <summary>
    /// Caps the total number of Expand calls in one Layers call, which bounds the work when layer
    /// lists or composites fan out or reach the same nodes repeatedly.
    /// </summary>
    private const int MaxOperationBudget = 200_000;

    /// <summary>Returns true when the font has a COLR version 1 table.</summary>
    public static bool IsColorV1(ReadOnlyMemory<byte> fontBytes)
    {
        return IsColorV1(TrueTypeFont.Parse(fontBytes));
    }

    /// <summary>Returns true when the font has a COLR version 1 table.</summary>
    public static bool IsColorV1(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // The length test guarantees the two-byte version field can be read; any version of 1 or
        // higher is reported as true.
        if (!font.TryGetTable("COLR", out var offset, out var length) || offset < 0 || length < 2)
        {
            return false;
        }

        return ReadUInt16(font.Bytes.Span, offset) >= 1;
    }

    /// <summary>
    /// Parses the flattened layer list of one glyph.
    /// </summary>
    public static IReadOnlyList<ColorV1Layer> Layers(
        TrueTypeFont font,
        int glyphId,
        int paletteIndex = 0,
        double[]? normalizedCoords = null)
    {
        ArgumentNullException.ThrowIfNull(font);
        var result = new List<ColorV1Layer>();
        // Both COLR and CPAL must be present and the COLR version must be at least 1; otherwise
        // the empty list is returned.
        if (!font.TryGetTable("COLR", out var colrOffset, out var colrLength)
            || colrOffset < 0 || colrLength < 2
            || !font.TryGetTable("CPAL", out var cpalOffset, out var cpalLength)
            || cpalOffset < 0
            || ReadUInt16(font.Bytes.Span, colrOffset) < 1)
        {
            return result;
        }

        ReadOnlySpan<byte> span = font.Bytes.Span;
        try
        {
            // When ReadPalette returns null, no layers are produced.
            var colorLayers = ColorFont.ReadPalette(span, cpalOffset, paletteIndex);
            if (colorLayers is null)
            {
                return result;
            }

            // Both header values are offsets from the COLR table start. v1 is the absolute
            // position searched by FindBasePaint. The value at colrOffset + 18 becomes the base
            // handed to the context as clipListOffset, with zero mapped to -1 so that format 1 in
            // Expand can detect its absence.
            var v1 = colrOffset + (int)ReadUInt32(span, colrOffset + 14);
            var varIndex = (int)ReadUInt32(span, colrOffset + 18);
            varIndex = varIndex == 0 ? -1 : colrOffset + varIndex;
            // A glyph without a base record yields an empty list.
            var baseOffset = FindBasePaint(span, v1, glyphId);
            if (baseOffset < 0)
            {
                return result;
            }

            // Variations apply only when coordinates are supplied and the table is long enough to
            // hold the store offset at colrOffset + 30. Without a store, ReadVariationDelta
            // returns 0 and variable formats use their default values.
            var coords = normalizedCoords ?? [];
            ItemVariationStore? varStore = null;
            if (colrLength >= 34 && coords.Length > 0)
            {
                var storeOffset = (int)ReadUInt32(span, colrOffset + 30);
                var regionOffset = (int)ReadUInt32(span, colrOffset + 26);
                if (storeOffset != 0)
                {
                    // A zero region offset is passed on as 0 rather than being turned into an
                    // absolute offset.
                    varStore = ItemVariationStore.Parse(span, colrOffset + storeOffset, regionOffset == 0 ? 0 : colrOffset + regionOffset);
                }
            }

            var context = new PaintContext(
                font.Bytes,
                v1,
                varIndex,
                colorLayers,
                result,
                varStore,
                coords);
            // The walk starts at the glyph's root paint with the identity transform, depth 0, and
            // SrcOver as the inherited composite mode.
            Expand(context, baseOffset, ColorV1Affine.Identity, depth: 0, ColorV1CompositeMode.SrcOver);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or IndexOutOfRangeException
            or InvalidOperationException)
        {
            // Corrupt COLR either had no drawable v1 glyph graph or is unsupported.
        }

        return result;
    }

    /// <summary>
    /// Binary search over a 32-bit count at v1 followed by 6-byte records, each a 16-bit glyph ID
    /// and a 32-bit paint offset relative to v1. It finds a glyph only if the records are sorted by
    /// glyph ID. With three records, the first probe is mid 1 at v1 + 10. Returns -1 when not
    /// found.
    /// </summary>
    private static int FindBasePaint(ReadOnlySpan<byte> span, int v1, int glyphId)
    {
        var glyphCount = ReadUInt32(span, v1);
        var lo = 0;
        var hi = (int)glyphCount - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            var record = v1 + 4 + mid * 6;
            var gid = ReadUInt16(span, record);
            if (gid == glyphId)
            {
                return v1 + (int)ReadUInt32(span, record + 2);
            }

            if (gid < glyphId)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Walks one paint node, carrying the accumulated transform and composite mode down to the
    /// glyph paints it reaches, and appends their layers to the context's list in traversal order.
    /// Structural formats are handled in the switch. Any other format is tried as a fixed, then a
    /// variable transform, and an unrecognised format adds nothing.
    /// </summary>
    private static void Expand(
        PaintContext context,
        int offset,
        ColorV1Affine transform,
        int depth,
        ColorV1CompositeMode compositeMode)
    {
        // The budget is decremented on every call, including calls stopped by depth or offset. A
        // negative offset arrives when FindBasePaint finds no record for a glyph referenced by
        // format 11.
        if (depth > MaxTraversalDepth || offset < 0 || context.RemainingBudget-- <= 0)
        {
            return;
        }

        ReadOnlySpan<byte> span = context.FontBytes;
        var format = span[offset];
        switch (format)
        {
            case 1:
                {
                    // The layer count is a single byte, so one node yields at most 255 children.
                    var count = span[offset + 1];
                    var firstLayer = (int)ReadUInt32(span, offset + 2);
                    if (context.GetClipListOffset() < 0)
                    {
                        return;
                    }

                    for (var i = 0; i < count; i++)
                    {
                        var layerIndex = firstLayer + i;
                        // Each child comes from a 32-bit offset array 4 bytes past the context
                        // base, indexed by firstLayer + i, and the stored offset is relative to
                        // that base. For firstLayer 5 and i 1, the entry read is base + 4 + 24.
                        var layerOffset = context.GetClipListOffset() + (int)ReadUInt32(span, context.GetClipListOffset() + 4 + layerIndex * 4);
                        Expand(context, layerOffset, transform, depth + 1, compositeMode);
                    }
                    return;
                }
            case 10:
                {
                    var paintOffset = offset + ReadUInt24(span, offset + 1);
                    var layerIndex = ReadUInt16(span, offset + 4);
                    // The fill starts from the identity transform at depth 0. Transforms between
                    // this node and its fill shape the fill geometry, while the transform
                    // accumulated above this node is stored in the layer instead.
                    if (TryReadFill(context, paintOffset, ColorV1Affine.Identity, 0, out var fill))
                    {
                        // The 16-bit value read at offset + 4 is recorded as the layer's index
                        // next to the fill.
                        context.GetLayers().Add(new ColorV1Layer(layerIndex, fill, transform, compositeMode));
                    }

                    return;
                }
            case 11:
                {
                    var glyphId = ReadUInt16(span, offset + 1);
                    // The referenced glyph is looked up in the same records as the root paint, so
                    // a glyph without a record returns -1 and this branch adds nothing.
                    var glyphOffset = FindBasePaint(span, context.GetLayerRecordsOffset(), glyphId);
                    Expand(context, glyphOffset, transform, depth + 1, compositeMode);
                    return;
                }
            case 32:
                {
                    var sourceOffset = offset + ReadUInt24(span, offset + 1);
                    var sourceMode = (ColorV1CompositeMode)span[offset + 4];
                    var backdropOffset = offset + ReadUInt24(span, offset + 5);
                    // The backdrop is expanded before the source, so its layers come first in the
                    // list. It inherits the current mode, while the source's layers take the mode
                    // byte read above.
                    Expand(context, backdropOffset, transform, depth + 1, compositeMode);
                    Expand(context, sourceOffset, transform, depth + 1, sourceMode);
                    return;
                }
        }

        // The variable reader runs only when the fixed reader rejects the format; both readers
        // reset childOffset and childTransform first.
        if (TryReadTransform(span, offset, out var childOffset, out var childTransform)
            || TryReadVariableTransform(context, offset, out childOffset, out childTransform))
        {
            // Multiply applies the child's transform first and the inherited one after, so nested
            // transforms compose from the innermost node outward.
            Expand(context, childOffset, Multiply(transform, childTransform), depth + 1, compositeMode);
        }
    }

    /// <summary>
    /// Reads the variable transform formats. Each field gets a delta from a 32-bit variation index
    /// base that follows the fields, with field k using base + k. Deltas are added as raw font
    /// units for coordinates, divided by 65536 for 16.16 fields and by 16384 for 2.14 fields, so a
    /// delta of 8192 raises a scale of 1.0 to 1.5.
    /// </summary>
    private static bool TryReadVariableTransform(
        PaintContext context,
        int offset,
        out int childOffset,
        out ColorV1Affine transform)
    {
        ReadOnlySpan<byte> span = context.FontBytes;
        childOffset = -1;
        transform = ColorV1Affine.Identity;
        switch (span[offset])
        {
            case 13: // PaintVarTransform
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var transformOffset = offset + ReadUInt24(span, offset + 4);
                    // The six 16.16 values fill 24 bytes, so the index base sits directly after
                    // them.
                    var delta = ReadUInt32(span, transformOffset + 24);
                    transform = new ColorV1Affine(
                        ReadF16Dot16(span, transformOffset) + context.ReadVariationDelta(delta, 0) / 65536.0,
                        ReadF16Dot16(span, transformOffset + 4) + context.ReadVariationDelta(delta, 1) / 65536.0,
                        ReadF16Dot16(span, transformOffset + 8) + context.ReadVariationDelta(delta, 2) / 65536.0,
                        ReadF16Dot16(span, transformOffset + 12) + context.ReadVariationDelta(delta, 3) / 65536.0,
                        ReadF16Dot16(span, transformOffset + 16) + context.ReadVariationDelta(delta, 4) / 65536.0,
                        ReadF16Dot16(span, transformOffset + 20) + context.ReadVariationDelta(delta, 5) / 65536.0);
                    return true;
                }
            case 15: // PaintVarTranslate
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 8);
                    transform = new ColorV1Affine(1, 0, 0, 1,
                        ReadInt16(span, offset + 4) + context.ReadVariationDelta(delta, 0),
                        ReadInt16(span, offset + 6) + context.ReadVariationDelta(delta, 1));
                    return true;
                }
            case 17: // PaintVarScale
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 8);
                    transform = new ColorV1Affine(
                        ReadF2Dot14(span, offset + 4) + context.ReadVariationDelta(delta, 0) / 16384.0, 0,
                        0, ReadF2Dot14(span, offset + 6) + context.ReadVariationDelta(delta, 1) / 16384.0,
                        0, 0);
                    return true;
                }
            case 19: // PaintVarScaleAroundCenter
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 12);
                    var scale = new ColorV1Affine(
                        ReadF2Dot14(span, offset + 4) + context.ReadVariationDelta(delta, 0) / 16384.0, 0,
                        0, ReadF2Dot14(span, offset + 6) + context.ReadVariationDelta(delta, 1) / 16384.0,
                        0, 0);
                    // Only the scale factors take deltas divided by 16384; the center, read as
                    // signed 16-bit font units, takes its deltas unscaled.
                    transform = Center(scale, ReadInt16(span, offset + 8) + context.ReadVariationDelta(delta, 2),
                        ReadInt16(span, offset + 10) + context.ReadVariationDelta(delta, 3));
                    return true;
                }
            case 21: // PaintVarScaleUniform
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 6);
                    var scale = ReadF2Dot14(span, offset + 4) + context.ReadVariationDelta(delta, 0) / 16384.0;
                    transform = new ColorV1Affine(scale, 0, 0, scale, 0, 0);
                    return true;
                }
            case 23: // PaintVarScaleUniformAroundCenter
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 10);
                    var scale = ReadF2Dot14(span, offset + 4) + context.ReadVariationDelta(delta, 0) / 16384.0;
                    transform = Center(new ColorV1Affine(scale, 0, 0, scale, 0, 0),
                        ReadInt16(span, offset + 6) + context.ReadVariationDelta(delta, 1),
                        ReadInt16(span, offset + 8) + context.ReadVariationDelta(delta, 2));
                    return true;
                }
            case 25: // PaintVarRotate
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 6);
                    transform = Rotate(ReadF2Dot14(span, offset + 4) + context.ReadVariationDelta(delta, 0) / 16384.0);
                    return true;
                }
            case 27: // PaintVarRotateAroundCenter
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 10);
                    transform = Center(Rotate(
                        ReadF2Dot14(span, offset + 4) + context.ReadVariationDelta(delta, 0) / 16384.0),
                        ReadInt16(span, offset + 6) + context.ReadVariationDelta(delta, 1),
                        ReadInt16(span, offset + 8) + context.ReadVariationDelta(delta, 2));
                    return true;
                }
            case 29: // PaintVarSkew
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 8);
                    transform = Skew(
                        ReadF2Dot14(span, offset + 4) + context.ReadVariationDelta(delta, 0) / 16384.0,
                        ReadF2Dot14(span, offset + 6) + context.ReadVariationDelta(delta, 1) / 16384.0);
                    return true;
                }
            case 31: // PaintVarSkewAroundCenter
                {
                    childOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 12);
                    transform = Center(Skew(
                        ReadF2Dot14(span, offset + 4) + context.ReadVariationDelta(delta, 0) / 16384.0,
                        ReadF2Dot14(span, offset + 6) + context.ReadVariationDelta(delta, 1) / 16384.0),
                        ReadInt16(span, offset + 8) + context.ReadVariationDelta(delta, 2),
                        ReadInt16(span, offset + 10) + context.ReadVariationDelta(delta, 3));
                    return true;
                }
            default:
                return false;
        }
    }

    /// <summary>
    /// Reads the fixed transform formats, the even numbers 12 to 30. Each starts with a 24-bit
    /// child offset relative to this node, and the odd variable counterparts in
    /// TryReadVariableTransform share the same field positions plus a trailing index base.
    /// </summary>
    private static bool TryReadTransform(
        ReadOnlySpan<byte> span,
        int offset,
        out int childOffset,
        out ColorV1Affine transform)
    {
        childOffset = -1;
        transform = ColorV1Affine.Identity;
        switch (span[offset])
        {
            case 12:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = ReadAffine(span, offset + ReadUInt24(span, offset + 4));
                return true;
            case 14:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = new ColorV1Affine(
                    1, 0, 0, 1,
                    ReadInt16(span, offset + 4), ReadInt16(span, offset + 6));
                return true;
            case 16:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = new ColorV1Affine(
                    ReadF2Dot14(span, offset + 4), 0,
                    0, ReadF2Dot14(span, offset + 6), 0, 0);
                return true;
            case 18:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = Center(
                    new ColorV1Affine(
                        ReadF2Dot14(span, offset + 4), 0,
                        0, ReadF2Dot14(span, offset + 6), 0, 0),
                    ReadInt16(span, offset + 8), ReadInt16(span, offset + 10));
                return true;
            // A uniform scale reads one 2.14 factor and uses it for both axes.
            case 20:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = new ColorV1Affine(
                    ReadF2Dot14(span, offset + 4), 0,
                    0, ReadF2Dot14(span, offset + 4), 0, 0);
                return true;
            case 22:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = Center(
                    new ColorV1Affine(
                        ReadF2Dot14(span, offset + 4), 0,
                        0, ReadF2Dot14(span, offset + 4), 0, 0),
                    ReadInt16(span, offset + 6), ReadInt16(span, offset + 8));
                return true;
            case 24:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = Rotate(ReadF2Dot14(span, offset + 4));
                return true;
            case 26:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = Center(Rotate(ReadF2Dot14(span, offset + 4)),
                    ReadInt16(span, offset + 6), ReadInt16(span, offset + 8));
                return true;
            case 28:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = Skew(
                    ReadF2Dot14(span, offset + 4), ReadF2Dot14(span, offset + 6));
                return true;
            case 30:
                childOffset = offset + ReadUInt24(span, offset + 1);
                transform = Center(Skew(
                    ReadF2Dot14(span, offset + 4), ReadF2Dot14(span, offset + 6)),
                    ReadInt16(span, offset + 8), ReadInt16(span, offset + 10));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Angles are in half turns, so 1.0 maps to π radians (180°). An input of 0.5 gives cos 0 and
    /// sin 1, a 90° rotation.
    /// </summary>
    private static ColorV1Affine Rotate(double turns)
    {
        var angle = turns * Math.PI;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        return new ColorV1Affine(c, s, -s, c, 0, 0);
    }

    /// <summary>
    /// As in Rotate, each angle is in half turns. A yTurns of 0.25 puts tan(π/4) = 1 in the second
    /// coefficient, and the x angle enters negated.
    /// </summary>
    private static ColorV1Affine Skew(double xTurns, double yTurns)
    {
        return new ColorV1Affine(
            1, Math.Tan(yTurns * Math.PI),
            -Math.Tan(xTurns * Math.PI), 1,
            0, 0);
    }

    /// <summary>
    /// Builds translate(cx, cy) · transform · translate(−cx, −cy), so the operation acts around
    /// (cx, cy) instead of the origin. For a 180° rotation about (10, 0), the origin moves to (20,
    /// 0).
    /// </summary>
    private static ColorV1Affine Center(ColorV1Affine transform, double cx, double cy)
    {
        var t1 = new ColorV1Affine(1, 0, 0, 1, cx, cy);
        var t2 = new ColorV1Affine(1, 0, 0, 1, -cx, -cy);
        return Multiply(t1, Multiply(transform, t2));
    }

    /// <summary>
    /// Follows transform nodes from a glyph's paint down to a fill, returning the fill with its
    /// geometry already mapped through the transforms met on the way. Returns false for an
    /// unrecognised format, a negative offset, or past the depth limit. Unlike Expand, it does not
    /// consume the operation budget.
    /// </summary>
    private static bool TryReadFill(
        PaintContext context,
        int offset,
        ColorV1Affine transform,
        int depth,
        out ColorV1Fill fill)
    {
        fill = default;
        if (depth > MaxTraversalDepth || offset < 0)
        {
            return false;
        }

        ReadOnlySpan<byte> span = context.FontBytes;
        switch (span[offset])
        {
            case 2: // PaintSolid
                {
                    var paletteIndex = ReadUInt16(span, offset + 1);
                    var alpha = ReadF2Dot14(span, offset + 3);
                    // A palette index beyond the palette falls back to a ColorLayer built from (0,
                    // 0, 0, 0, 1). The palette alpha is multiplied by the paint's 2.14 alpha, so
                    // 0x2000 (0.5) halves it.
                    var rgba = paletteIndex < context.GetPalette().Length
                        ? context.GetPalette()[paletteIndex]
                        : new ColorLayer(0, 0, 0, 0, 1);
                    fill = ColorV1Fill.Solid(rgba.Red, rgba.Green, rgba.Blue, rgba.Alpha * alpha);
                    return true;
                }
            case 3: // PaintVarSolid
                {
                    var paletteIndex = ReadUInt16(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 5);
                    // The alpha delta is divided by 16384 like the alpha itself, so a delta of
                    // −16384 takes an alpha of 1.0 to 0.
                    var alpha = ReadF2Dot14(span, offset + 3) + context.ReadVariationDelta(delta, 0) / 16384.0;
                    var rgba = paletteIndex < context.GetPalette().Length
                        ? context.GetPalette()[paletteIndex]
                        : new ColorLayer(0, 0, 0, 0, 1);
                    fill = ColorV1Fill.Solid(rgba.Red, rgba.Green, rgba.Blue, rgba.Alpha * alpha);
                    return true;
                }
            case 5: // PaintVarLinearGradient
                {
                    var colorLineOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 16);
                    // The three points are transformed before being stored. Their coordinates take
                    // deltas at base + 0 through + 5 in the order x0, y0, x1, y1, x2, y2.
                    var (x0, y0) = transform.Apply(
                        ReadInt16(span, offset + 4) + context.ReadVariationDelta(delta, 0),
                        ReadInt16(span, offset + 6) + context.ReadVariationDelta(delta, 1));
                    var (x1, y1) = transform.Apply(
                        ReadInt16(span, offset + 8) + context.ReadVariationDelta(delta, 2),
                        ReadInt16(span, offset + 10) + context.ReadVariationDelta(delta, 3));
                    var (x2, y2) = transform.Apply(
                        ReadInt16(span, offset + 12) + context.ReadVariationDelta(delta, 4),
                        ReadInt16(span, offset + 14) + context.ReadVariationDelta(delta, 5));
                    fill = ColorV1Fill.Linear(
                        x0, y0, x1, y1, x2, y2,
                        ReadColorStops(context, colorLineOffset, variable: true, out var extend),
                        extend);
                    return true;
                }
            case 7: // PaintVarRadialGradient
                {
                    var colorLineOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 16);
                    var (x0, y0) = transform.Apply(
                        ReadInt16(span, offset + 4) + context.ReadVariationDelta(delta, 0),
                        ReadInt16(span, offset + 6) + context.ReadVariationDelta(delta, 1));
                    // A radius cannot be mapped as a point, so it is multiplied by the transform's
                    // MeanScale; its delta is added in font units before that scaling.
                    var r0 = (ReadUInt16(span, offset + 8) + context.ReadVariationDelta(delta, 2)) * transform.MeanScale();
                    var (x1, y1) = transform.Apply(
                        ReadInt16(span, offset + 10) + context.ReadVariationDelta(delta, 3),
                        ReadInt16(span, offset + 12) + context.ReadVariationDelta(delta, 4));
                    var r1 = (ReadUInt16(span, offset + 14) + context.ReadVariationDelta(delta, 5)) * transform.MeanScale();
                    fill = ColorV1Fill.Radial(
                        x0, y0, r0, x1, y1, r1,
                        ReadColorStops(context, colorLineOffset, variable: true, out var extend),
                        extend);
                    return true;
                }
            case 9: // PaintVarSweepGradient
                {
                    var colorLineOffset = offset + ReadUInt24(span, offset + 1);
                    var delta = ReadUInt32(span, offset + 12);
                    var (cx, cy) = transform.Apply(
                        ReadInt16(span, offset + 4) + context.ReadVariationDelta(delta, 0),
                        ReadInt16(span, offset + 6) + context.ReadVariationDelta(delta, 1));
                    // Angles are 2.14 half turns shifted by one and converted to degrees: 0 gives
                    // 180°, −1 gives 0° and 1 gives 360°.
                    var start = (ReadF2Dot14(span, offset + 8) + context.ReadVariationDelta(delta, 2) / 16384.0 + 1) * 180.0;
                    var end = (ReadF2Dot14(span, offset + 10) + context.ReadVariationDelta(delta, 3) / 16384.0 + 1) * 180.0;
                    fill = ColorV1Fill.Sweep(
                        cx, cy, start, end,
                        ReadColorStops(context, colorLineOffset, variable: true, out var extend),
                        extend);
                    return true;
                }
            case 4: // PaintLinearGradient
                {
                    var colorLineOffset = offset + ReadUInt24(span, offset + 1);
                    var (x0, y0) = transform.Apply(
                        ReadInt16(span, offset + 4), ReadInt16(span, offset + 6));
                    var (x1, y1) = transform.Apply(
                        ReadInt16(span, offset + 8), ReadInt16(span, offset + 10));
                    var (x2, y2) = transform.Apply(
                        ReadInt16(span, offset + 12), ReadInt16(span, offset + 14));
                    fill = ColorV1Fill.Linear(
                        x0, y0, x1, y1, x2, y2,
                        ReadColorStops(context, colorLineOffset, variable: false, out var extend),
                        extend);
                    return true;
                }
            case 6: // PaintRadialGradient
                {
                    var colorLineOffset = offset + ReadUInt24(span, offset + 1);
                    var (x0, y0) = transform.Apply(
                        ReadInt16(span, offset + 4), ReadInt16(span, offset + 6));
                    var r0 = ReadUInt16(span, offset + 8) * transform.MeanScale();
                    var (x1, y1) = transform.Apply(
                        ReadInt16(span, offset + 10), ReadInt16(span, offset + 12));
                    var r1 = ReadUInt16(span, offset + 14) * transform.MeanScale();
                    fill = ColorV1Fill.Radial(
                        x0, y0, r0, x1, y1, r1,
                        ReadColorStops(context, colorLineOffset, variable: false, out var extend),
                        extend);
                    return true;
                }
            case 8: // PaintSweepGradient
                {
                    var colorLineOffset = offset + ReadUInt24(span, offset + 1);
                    var (cx, cy) = transform.Apply(
                        ReadInt16(span, offset + 4), ReadInt16(span, offset + 6));
                    var start = (ReadF2Dot14(span, offset + 8) + 1) * 180.0;
                    var end = (ReadF2Dot14(span, offset + 10) + 1) * 180.0;
                    fill = ColorV1Fill.Sweep(
                        cx, cy, start, end,
                        ReadColorStops(context, colorLineOffset, variable: false, out var extend),
                        extend);
                    return true;
                }
            // Formats 12, 14 and 16 fold their transform into the geometry. All other formats go
            // to the fixed, then the variable transform reader, and a format neither recognises
            // yields no fill.
            case 12:
                {
                    var paintOffset = offset + ReadUInt24(span, offset + 1);
                    var transformOffset = offset + ReadUInt24(span, offset + 4);
                    return TryReadFill(
                        context, paintOffset, Multiply(transform, ReadAffine(span, transformOffset)),
                        depth + 1, out fill);
                }
            case 14:
                {
                    var paintOffset = offset + ReadUInt24(span, offset + 1);
                    return TryReadFill(
                        context, paintOffset,
                        Multiply(transform, new ColorV1Affine(
                            1, 0, 0, 1,
                            ReadInt16(span, offset + 4), ReadInt16(span, offset + 6))),
                        depth + 1, out fill);
                }
            case 16:
                {
                    var paintOffset = offset + ReadUInt24(span, offset + 1);
                    return TryReadFill(
                        context, paintOffset,
                        Multiply(transform, new ColorV1Affine(
                            ReadF2Dot14(span, offset + 4), 0,
                            0, ReadF2Dot14(span, offset + 6), 0, 0)),
                        depth + 1, out fill);
                }
            default:
                return (TryReadTransform(span, offset, out var childOffset, out var childTransform)
                    || TryReadVariableTransform(
                    context, offset, out childOffset, out childTransform))
                    && TryReadFill(
                        context, childOffset, Multiply(transform, childTransform), depth + 1, out fill);
        }
    }

    /// <summary>
    /// Reads a color line: an extend byte (1 Repeat, 2 Reflect, anything else Pad), a 16-bit stop
    /// count at offset + 1, then stop records from offset + 3. Fixed stops are 6 bytes (2.14
    /// position, palette index, 2.14 alpha); variable stops add a 32-bit index base, making 10, so
    /// the third variable stop starts at offset + 23.
    /// </summary>
    private static IReadOnlyList<ColorV1Stop> ReadColorStops(
        PaintContext context, int offset, bool variable, out ColorV1Extend extend)
    {
        ReadOnlySpan<byte> span = context.FontBytes;
        extend = span[offset] switch
        {
            1 => ColorV1Extend.Repeat,
            2 => ColorV1Extend.Reflect,
            _ => ColorV1Extend.Pad,
        };

        var count = ReadUInt16(span, offset + 1);
        var recordSize = variable ? 10 : 6;
        var stops = new List<ColorV1Stop>(count);
        for (var i = 0; i < count; i++)
        {
            var recordOffset = offset + 3 + i * recordSize;
            var stopOffset = ReadF2Dot14(span, recordOffset);
            var paletteIndex = ReadUInt16(span, recordOffset + 2);
            var alpha = ReadF2Dot14(span, recordOffset + 4);
            if (variable)
            {
                var delta = ReadUInt32(span, recordOffset + 6);
                // Position and alpha deltas use base + 0 and + 1 and are scaled like the 2.14
                // values they adjust.
                stopOffset += context.ReadVariationDelta(delta, 0) / 16384.0;
                alpha += context.ReadVariationDelta(delta, 1) / 16384.0;
            }

            var rgba = paletteIndex < context.GetPalette().Length
                ? context.GetPalette()[paletteIndex]
                : new ColorLayer(0, 0, 0, 0, 1);
            // Stops are kept in file order and are neither sorted nor clamped here.
            stops.Add(new ColorV1Stop(
                stopOffset, rgba.Red, rgba.Green, rgba.Blue, rgba.Alpha * alpha));
        }

        return stops;
    }

    /// <summary>
    /// Six consecutive 16.16 values, so 0x00010000 reads as 1.0.
    /// </summary>
    private static ColorV1Affine ReadAffine(ReadOnlySpan<byte> span, int offset)
    {
        return new ColorV1Affine(
            ReadF16Dot16(span, offset),
            ReadF16Dot16(span, offset + 4),
            ReadF16Dot16(span, offset + 8),
            ReadF16Dot16(span, offset + 12),
            ReadF16Dot16(span, offset + 16),
            ReadF16Dot16(span, offset + 20));
    }

    /// <summary>
    /// Composes two affine transforms so that the result applies b first and then a. The
    /// translation of b passes through a's linear part before a's own translation is added.
    /// </summary>
    private static ColorV1Affine Multiply(ColorV1Affine a, ColorV1Affine b)
    {
        return new ColorV1Affine(
            a.XX * b.XX + a.XY * b.YX,
            a.YX * b.XX + a.YY * b.YX,
            a.XX * b.XY + a.XY * b.YY,
            a.YX * b.XY + a.YY * b.YY,
            a.XX * b.Dx + a.XY * b.Dy + a.Dx,
            a.YX * b.Dx + a.YY * b.Dy + a.Dy);
    }

    private static double ReadF16Dot16(ReadOnlySpan<byte> span, int offset)
    {
        // A signed 32-bit value divided by 2^16, so negative values keep their sign.
        return BinaryPrimitives.ReadInt32BigEndian(span.Slice(offset)) / 65536.0;
    }

    private static double ReadF2Dot14(ReadOnlySpan<byte> span, int offset)
    {
        // A signed 16-bit value divided by 2^14, so 0x4000 is 1.0 and 0xC000 is −1.0; results run
        // from −2 up to just below 2.
        return BinaryPrimitives.ReadInt16BigEndian(span.Slice(offset)) / 16384.0;
    }

    private static short ReadInt16(ReadOnlySpan<byte> span, int offset)
    {
        return BinaryPrimitives.ReadInt16BigEndian(span.Slice(offset));
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> span, int offset)
    {
        return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset));
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> span, int offset)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset));
    }

    private static int ReadUInt24(ReadOnlySpan<byte> span, int offset)
    {
        // Assembles a big-endian unsigned 24-bit value byte by byte; bytes 01 02 03 give 66051.
        return (span[offset] << 16) | (span[offset + 1] << 8) | span[offset + 2];
    }

    /// <summary>
    /// Holds the state of one Layers call, shared by Expand, TryReadFill and ReadColorStops. This
    /// covers the font bytes, two absolute offsets from the COLR header, the chosen palette and the
    /// output layer list. It also carries the optional variation store with its coordinates, and
    /// the call budget that Expand decrements.
    /// </summary>
    private sealed class PaintContext
    {
        /// <summary>
        /// Stored as ReadOnlyMemory because a class cannot hold a ReadOnlySpan field; FontBytes
        /// produces a fresh span on each access.
        /// </summary>
        private ReadOnlyMemory<byte> fontData;
        private readonly int layerRecordsOffset;
        private readonly int clipListOffset;
        private readonly ColorLayer[] palette;
        private readonly List<ColorV1Layer> layers;
        private readonly ItemVariationStore? variationStore;
        private readonly double[] normalizedCoords;
        /// <summary>
        /// A public mutable field so that Expand can decrement it in place; it starts at
        /// MaxOperationBudget.
        /// </summary>
        public int RemainingBudget;

        public PaintContext(
            ReadOnlyMemory<byte> data,
            int layerRecordsOffset,
            int clipListOffset,
            ColorLayer[] palette,
            List<ColorV1Layer> layers,
            ItemVariationStore? varStore,
            double[] normalizedCoords)
        {
            fontData = data;
            this.layerRecordsOffset = layerRecordsOffset;
            this.clipListOffset = clipListOffset;
            this.palette = palette;
            this.layers = layers;
            variationStore = varStore;
            this.normalizedCoords = normalizedCoords;
            RemainingBudget = MaxOperationBudget;
        }

        public ReadOnlySpan<byte> FontBytes => fontData.Span;

        public ItemVariationStore? VariationStore => variationStore;

        public int GetLayerRecordsOffset()
        {
            return layerRecordsOffset;
        }

        public int GetClipListOffset()
        {
            return clipListOffset;
        }

        public ColorLayer[] GetPalette()
        {
            return palette;
        }

        public List<ColorV1Layer> GetLayers()
        {
            return layers;
        }

        public double[] GetNormalizedCoords()
        {
            return normalizedCoords;
        }

        public double ReadVariationDelta(long innerIndex, int value)
        {
            // A base of 0xFFFFFFFF, like a missing store, yields a delta of 0. Otherwise the
            // field's position is added to the base, so with base 40 the second field reads index
            // 41.
            return VariationStore is not null && innerIndex != 0xFFFFFFFFu
                ? VariationStore.Evaluate(innerIndex + (uint)value, GetNormalizedCoords())
                : 0;
        }
    }
}
