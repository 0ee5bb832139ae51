/*
 * Decodes the COLR version 1 paint graph of one glyph into a flat, ordered list of ColorV1Layer
 * entries, each with a glyph id, a resolved fill, an accumulated affine transform and a composite
 * mode. Layers checks for the COLR and CPAL tables, reads the palette, binary-searches the base
 * glyph list for the glyph's root paint and, when variation coordinates are given, builds an
 * ItemVariationStore before handing off to Walk. Walk recurses through the structural paints
 * (layers, glyph, colr glyph, composite and transforms), composing transforms on the way down. At
 * each PaintGlyph it calls TryResolveFill, which reduces the fill subgraph to one solid or
 * gradient fill and folds nested transforms into the gradient geometry. A shared Context carries
 * the byte buffer, table offsets, palette, output list and a node budget, and decode errors caught
 * in Layers leave the layers emitted so far in place.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Renders OpenType COLRv1 paint graphs into ordered layers with affine transforms,
/// linear/radial/sweep gradient fills. Pure managed-heap geometry; no GPU work here.
/// </summary>
public static class ColorFontV1
{
    /// <summary>
    /// Walk and TryResolveFill both stop once depth exceeds this, so depths 0 through 32 are
    /// processed; a PaintColrGlyph that reaches its own glyph again therefore ends instead of
    /// recursing forever.
    /// </summary>
    private const int MaxDepth = 32;
    /// <summary>
    /// Upper bound on Walk calls for one Layers call, shared across every branch through
    /// Context.Budget; TryResolveFill calls are not counted against it.
    /// </summary>
    private const int MaxPaintNodes = 200000;

    /// <summary>True when the font carries a non-empty COLRv1 paint table.</summary>
    public static bool IsColorV1(ReadOnlyMemory<byte> fontBytes)
    {
        // Parses the whole font and defers to the TrueTypeFont overload.
        return IsColorV1(TrueTypeFont.Parse(fontBytes));
    }

    /// <summary>True when the parsed font carries a non-empty COLRv1 paint table.</summary>
    public static bool IsColorV1(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // At least 2 bytes are needed because the check below reads the 16-bit version field at
        // the start of COLR.
        if (!font.TryGetTable("COLR", out var colrOffset, out var colrLength)
            || colrOffset < 0
            || colrLength < 2)
        {
            return false;
        }

        // Any version of 1 or higher counts; only this field is read, and the base glyph list
        // itself is not looked at.
        return U16(font.Bytes.Span, colrOffset) >= 1;
    }

    /// <summary>
    /// Evaluates the COLRv1 paint graph of <paramref name="glyphId"/> into ordered layers.
    /// Returns an empty list for non-COLRv1 glyphs, nothing thrown.
    /// </summary>
    public static IReadOnlyList<ColorV1Layer> Layers(
        TrueTypeFont font,
        int glyphId,
        int paletteIndex = 0,
        double[]? normalizedCoords = null)
    {
        ArgumentNullException.ThrowIfNull(font);
        var result = new List<ColorV1Layer>();
        // Both tables are required, so a font with COLR but no CPAL gives an empty list.
        if (!font.TryGetTable("COLR", out var colrOffset, out var colrLength)
            || colrOffset < 0
            || colrLength < 2
            || !font.TryGetTable("CPAL", out var cpalOffset, out var cpalLength)
            || cpalOffset < 0)
        {
            return result;
        }

        var data = font.Bytes;
        if (U16(data.Span, colrOffset) < 1)
        {
            return result;
        }

        // The span is taken here for local reads, while Context gets the ReadOnlyMemory instead,
        // because a span is a ref struct and cannot be stored in a class field.
        var d = data.Span;
        try
        {
            // A null palette ends the call with the empty list.
            var palette = ColorFont.ReadPaletteV1(d, cpalOffset, paletteIndex);
            if (palette == null)
            {
                return result;
            }

            // COLR v1 header: offset 14 holds the base glyph list offset and offset 18 the layer
            // list offset, both relative to the start of COLR, so they are rebased to absolute
            // positions here.
            var baseGlyphList = colrOffset + (int)U32(d, colrOffset + 14);
            var layerList = (int)U32(d, colrOffset + 18);
            // A zero offset means there is no layer list; the -1 sentinel makes every
            // PaintColrLayers node emit nothing.
            layerList = layerList == 0 ? -1 : colrOffset + layerList;
            var basePaint = FindBaseGlyphPaint(d, baseGlyphList, glyphId);
            if (basePaint < 0)
            {
                return result;
            }

            var coords = normalizedCoords ?? Array.Empty<double>();
            ItemVariationStore? varStore = null;
            // 34 bytes covers the header up to and including the variation store offset at 30.
            // Without coordinates no store is built, so Context.Delta returns 0 and every Var
            // format evaluates at its default values.
            if (colrLength >= 34 && coords.Length > 0)
            {
                var varStoreOffset = (int)U32(d, colrOffset + 30);
                var varIndexMapOffset = (int)U32(d, colrOffset + 26);
                if (varStoreOffset != 0)
                {
                    // The variation index map offset at 26 is made absolute only when present; 0
                    // is passed through to mean it is absent.
                    varStore = ItemVariationStore.Parse(
                        d,
                        colrOffset + varStoreOffset,
                        varIndexMapOffset == 0 ? 0 : colrOffset + varIndexMapOffset);
                }
            }

            var ctx = new Context(font.Bytes, baseGlyphList, layerList, palette, result, varStore, coords);
            // The walk starts at the root with the identity transform, depth 0 and source-over
            // blending, and layers are appended to result in painting order.
            Walk(ctx, basePaint, ColorV1Affine.Identity, 0, ColorV1CompositeMode.SrcOver);
        }
        catch (Exception ex) when (
            ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            // malformed subgraph: emit what decoded so far, never throw at the caller
        }

        // After a caught exception this holds the layers decoded before the failure, so the list
        // may be partial.
        return result;
    }

    /// <summary>
    /// The base glyph list is a 32-bit count followed by 6-byte records (16-bit glyph id, 32-bit
    /// paint offset relative to the list). The binary search depends on records being sorted by
    /// glyph id. It returns an absolute paint position or -1 when the glyph is absent.
    /// </summary>
    private static int FindBaseGlyphPaint(ReadOnlySpan<byte> d, int baseGlyphList, int glyphId)
    {
        // A count at or above 2^31 becomes negative after the cast, which makes hi negative so the
        // loop never runs and -1 is returned.
        var count = (int)U32(d, baseGlyphList);
        var lo = 0;
        var hi = count - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            // For example, mid 2 reads its record at baseGlyphList + 4 + 12.
            var rec = baseGlyphList + 4 + (mid * 6);
            var id = U16(d, rec);
            if (id == glyphId)
            {
                return baseGlyphList + (int)U32(d, rec + 2);
            }

            if (id < glyphId)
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
    /// transform is the product of every transform above p, and blend is the composite mode
    /// inherited from the nearest enclosing PaintComposite source branch, or source-over.
    /// </summary>
    private static void Walk(
        Context ctx,
        int p,
        ColorV1Affine transform,
        int depth,
        ColorV1CompositeMode blend)
    {
        // Short-circuiting means the budget is only decremented when depth and offset pass. Once
        // it reaches 0, every later call returns at once, so the rest of the graph unwinds without
        // emitting layers.
        if (depth > MaxDepth || p < 0 || ctx.Budget-- <= 0)
        {
            return;
        }

        var d = ctx.D;
        // The first byte of every paint table is its format number.
        switch (d[p])
        {
            case 1: // PaintColrLayers
                {
                    // PaintColrLayers layout: 8-bit layer count at +1 and 32-bit first layer index
                    // at +2. The layer list is a 32-bit count followed by 32-bit offsets relative
                    // to the list start, so firstLayer 5 with i 0 reads its offset at LayerList +
                    // 24.
                    var layerCount = d[p + 1];
                    var firstLayer = (int)U32(d, p + 2);
                    if (ctx.LayerList < 0)
                    {
                        return;
                    }

                    for (var i = 0; i < layerCount; i++)
                    {
                        var layerIndex = firstLayer + i;
                        var record = ctx.LayerList + 4 + (layerIndex * 4);
                        var child = ctx.LayerList + (int)U32(d, record);
                        Walk(ctx, child, transform, depth + 1, blend);
                    }

                    return;
                }

            case 10: // PaintGlyph
                {
                    // PaintGlyph: 24-bit fill paint offset relative to this paint, then the 16-bit
                    // glyph id at +4.
                    var subPaint = p + U24(d, p + 1);
                    var glyphId = U16(d, p + 4);
                    // The fill is resolved with an identity local transform and depth 0, so the
                    // glyph's accumulated transform is kept separately on the layer. Transforms
                    // inside the fill subgraph end up in the gradient coordinates. When no fill
                    // resolves, the glyph adds no layer.
                    if (TryResolveFill(ctx, subPaint, ColorV1Affine.Identity, 0, out var fill))
                    {
                        ctx.Result.Add(new ColorV1Layer(glyphId, fill, transform, blend));
                    }

                    return;
                }

            case 11: // PaintColrGlyph
                {
                    var otherGlyph = U16(d, p + 1);
                    // An unknown glyph gives -1, which the next Walk call rejects at its p < 0
                    // check.
                    var otherPaint = FindBaseGlyphPaint(d, ctx.BaseGlyphList, otherGlyph);
                    Walk(ctx, otherPaint, transform, depth + 1, blend);
                    return;
                }

            case 32: // PaintComposite
                {
                    // walk the backdrop first, then the source over it.
                    var sourcePaint = p + U24(d, p + 1);
                    // PaintComposite layout: 24-bit source offset at +1, mode byte at +4, 24-bit
                    // backdrop offset at +5; both offsets are relative to this paint.
                    var compositeMode = (ColorV1CompositeMode)d[p + 4];
                    var backdropPaint = p + U24(d, p + 5);
                    // The backdrop is emitted first with the inherited mode, and then the source
                    // with compositeMode, so in list order the backdrop layers sit beneath the
                    // source layers.
                    Walk(ctx, backdropPaint, transform, depth + 1, blend);
                    Walk(ctx, sourcePaint, transform, depth + 1, compositeMode);
                    return;
                }

            default:
                {
                    // Both readers switch on the format byte and at most one matches it. Other
                    // formats that reach here, such as a bare PaintSolid, produce nothing.
                    if (TryReadTransform(d, p, out var child, out var childAffine)
                        || TryReadVarTransform(ctx, p, out child, out childAffine))
                    {
                        // The child's affine is applied first and then the parent's, which maps
                        // child coordinates into the outer space.
                        Walk(ctx, child, Compose(transform, childAffine), depth + 1, blend);
                    }

                    return;
                }
        }
    }

    // PaintVar* transform formats carry a trailing VarIndexBase; the shared
    // ItemVariationStore supplies one delta per ordinal (ordinal++ per field).
    private static bool TryReadVarTransform(
        Context ctx,
        int p,
        out int subPaint,
        out ColorV1Affine affine)
    {
        // On any format it does not handle, the method returns false with subPaint -1 and the
        // identity.
        var d = ctx.D;
        subPaint = -1;
        affine = ColorV1Affine.Identity;
        switch (d[p])
        {
            case 13: // PaintVarTransform: 6 VarFixed16Dot16 + VarIndexBase
                {
                    // Each field's delta comes from VarIndexBase plus its ordinal in field order,
                    // so deltas 0 through 5 correspond to xx, yx, xy, yy, dx and dy.
                    subPaint = p + U24(d, p + 1);
                    var trans = p + U24(d, p + 4);
                    // Six 4-byte fields precede the VarIndexBase, which puts it at +24. The deltas
                    // are in 16.16 units and are therefore divided by 65536.
                    var varBase = U32(d, trans + 24);
                    affine = new ColorV1Affine(
                        Fixed(d, trans) + (ctx.Delta(varBase, 0) / 65536.0),
                        Fixed(d, trans + 4) + (ctx.Delta(varBase, 1) / 65536.0),
                        Fixed(d, trans + 8) + (ctx.Delta(varBase, 2) / 65536.0),
                        Fixed(d, trans + 12) + (ctx.Delta(varBase, 3) / 65536.0),
                        Fixed(d, trans + 16) + (ctx.Delta(varBase, 4) / 65536.0),
                        Fixed(d, trans + 20) + (ctx.Delta(varBase, 5) / 65536.0));
                    return true;
                }

            case 15: // PaintVarTranslate
                {
                    subPaint = p + U24(d, p + 1);
                    // Translate deltas are added in font units without scaling. The VarIndexBase
                    // follows two 16-bit offsets at +8.
                    var varBase = U32(d, p + 8);
                    affine = new ColorV1Affine(
                        1.0, 0.0, 0.0, 1.0,
                        I16(d, p + 4) + ctx.Delta(varBase, 0),
                        I16(d, p + 6) + ctx.Delta(varBase, 1));
                    return true;
                }

            case 17: // PaintVarScale
                {
                    subPaint = p + U24(d, p + 1);
                    var varBase = U32(d, p + 8);
                    // Scale deltas are in F2Dot14 units, so a delta of 8192 adds 0.5 to the scale.
                    affine = new ColorV1Affine(
                        F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0), 0, 0,
                        F2Dot14(d, p + 6) + (ctx.Delta(varBase, 1) / 16384.0), 0, 0);
                    return true;
                }

            case 19: // PaintVarScaleAroundCenter
                {
                    subPaint = p + U24(d, p + 1);
                    // Two scales and two center coordinates come first, so the VarIndexBase is at
                    // +12, and the center deltas use ordinals 2 and 3.
                    var varBase = U32(d, p + 12);
                    var core = new ColorV1Affine(
                        F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0), 0, 0,
                        F2Dot14(d, p + 6) + (ctx.Delta(varBase, 1) / 16384.0), 0, 0);
                    affine = AroundCenter(
                        core,
                        I16(d, p + 8) + ctx.Delta(varBase, 2),
                        I16(d, p + 10) + ctx.Delta(varBase, 3));
                    return true;
                }

            case 21: // PaintVarScaleUniform
                {
                    subPaint = p + U24(d, p + 1);
                    var varBase = U32(d, p + 6);
                    // The single scale value is used on both axes.
                    var uniform = F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0);
                    affine = new ColorV1Affine(uniform, 0, 0, uniform, 0, 0);
                    return true;
                }

            case 23: // PaintVarScaleUniformAroundCenter
                {
                    subPaint = p + U24(d, p + 1);
                    var varBase = U32(d, p + 10);
                    // Both diagonal entries are the same expression, and the center deltas use
                    // ordinals 1 and 2 because there is only one scale field.
                    var core = new ColorV1Affine(
                        F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0), 0, 0,
                        F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0), 0, 0);
                    affine = AroundCenter(
                        core,
                        I16(d, p + 6) + ctx.Delta(varBase, 1),
                        I16(d, p + 8) + ctx.Delta(varBase, 2));
                    return true;
                }

            case 25: // PaintVarRotate
                {
                    subPaint = p + U24(d, p + 1);
                    var varBase = U32(d, p + 6);
                    // The angle, including its delta, is in half-turns, and Rotate multiplies it
                    // by π.
                    affine = Rotate(F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0));
                    return true;
                }

            case 27: // PaintVarRotateAroundCenter
                {
                    subPaint = p + U24(d, p + 1);
                    var varBase = U32(d, p + 10);
                    affine = AroundCenter(
                        Rotate(F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0)),
                        I16(d, p + 6) + ctx.Delta(varBase, 1),
                        I16(d, p + 8) + ctx.Delta(varBase, 2));
                    return true;
                }

            case 29: // PaintVarSkew
                {
                    subPaint = p + U24(d, p + 1);
                    var varBase = U32(d, p + 8);
                    affine = Skew(
                        F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0),
                        F2Dot14(d, p + 6) + (ctx.Delta(varBase, 1) / 16384.0));
                    return true;
                }

            case 31: // PaintVarSkewAroundCenter
                {
                    subPaint = p + U24(d, p + 1);
                    var varBase = U32(d, p + 12);
                    // The two skew angles take ordinals 0 and 1 and the center takes ordinals 2
                    // and 3.
                    affine = AroundCenter(
                        Skew(
                            F2Dot14(d, p + 4) + (ctx.Delta(varBase, 0) / 16384.0),
                            F2Dot14(d, p + 6) + (ctx.Delta(varBase, 1) / 16384.0)),
                        I16(d, p + 8) + ctx.Delta(varBase, 2),
                        I16(d, p + 10) + ctx.Delta(varBase, 3));
                    return true;
                }

            default:
                return false;
        }
    }

    /// <summary>
    /// Non-variable counterpart of TryReadVarTransform, covering formats 12 through 30 in even
    /// steps, with no delta lookups.
    /// </summary>
    private static bool TryReadTransform(
        ReadOnlySpan<byte> d,
        int p,
        out int subPaint,
        out ColorV1Affine affine)
    {
        subPaint = -1;
        affine = ColorV1Affine.Identity;
        switch (d[p])
        {
            case 12: // PaintTransform
                {
                    subPaint = p + U24(d, p + 1);
                    var trans = p + U24(d, p + 4);
                    // The 24-bit field at +4 points, relative to this paint, to a six-field Fixed
                    // 16.16 affine record.
                    affine = ReadAffine(d, trans);
                    return true;
                }

            case 14: // PaintTranslate
                {
                    subPaint = p + U24(d, p + 1);
                    affine = new ColorV1Affine(1, 0, 0, 1, I16(d, p + 4), I16(d, p + 6));
                    return true;
                }

            case 16: // PaintScale
                {
                    subPaint = p + U24(d, p + 1);
                    affine = new ColorV1Affine(F2Dot14(d, p + 4), 0, 0, F2Dot14(d, p + 6), 0, 0);
                    return true;
                }

            case 18: // PaintScaleAroundCenter
                {
                    subPaint = p + U24(d, p + 1);
                    var core = new ColorV1Affine(F2Dot14(d, p + 4), 0, 0, F2Dot14(d, p + 6), 0, 0);
                    // The center coordinates are 16-bit signed values at +8 and +10, after the two
                    // scale factors.
                    affine = AroundCenter(core, I16(d, p + 8), I16(d, p + 10));
                    return true;
                }

            case 20: // PaintScaleUniform
                {
                    subPaint = p + U24(d, p + 1);
                    affine = new ColorV1Affine(F2Dot14(d, p + 4), 0, 0, F2Dot14(d, p + 4), 0, 0);
                    return true;
                }

            case 22: // PaintScaleUniformAroundCenter
                {
                    subPaint = p + U24(d, p + 1);
                    // One F2Dot14 at +4 fills both axes, which moves the center fields up to +6
                    // and +8.
                    var core = new ColorV1Affine(F2Dot14(d, p + 4), 0, 0, F2Dot14(d, p + 4), 0, 0);
                    affine = AroundCenter(core, I16(d, p + 6), I16(d, p + 8));
                    return true;
                }

            case 24: // PaintRotate
                {
                    subPaint = p + U24(d, p + 1);
                    affine = Rotate(F2Dot14(d, p + 4));
                    return true;
                }

            case 26: // PaintRotateAroundCenter
                {
                    subPaint = p + U24(d, p + 1);
                    affine = AroundCenter(Rotate(F2Dot14(d, p + 4)), I16(d, p + 6), I16(d, p + 8));
                    return true;
                }

            case 28: // PaintSkew
                {
                    subPaint = p + U24(d, p + 1);
                    affine = Skew(F2Dot14(d, p + 4), F2Dot14(d, p + 6));
                    return true;
                }

            case 30: // PaintSkewAroundCenter
                {
                    subPaint = p + U24(d, p + 1);
                    affine = AroundCenter(
                        Skew(F2Dot14(d, p + 4), F2Dot14(d, p + 6)),
                        I16(d, p + 8),
                        I16(d, p + 10));
                    return true;
                }

            default:
                return false;
        }
    }

    /// <summary>
    /// angleFraction is in half-turns. For 0.5 (90°) the result is (0, 1, -1, 0), and Apply maps
    /// (1, 0) to (0, 1).
    /// </summary>
    private static ColorV1Affine Rotate(double angleFraction)
    {
        var angle = angleFraction * Math.PI;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        return new ColorV1Affine(cos, sin, -sin, cos, 0, 0);
    }

    /// <summary>
    /// Each fraction is a half-turn angle turned into a tangent; 0.25 gives 45° and tan 1. The x
    /// skew is negated and stored in XY, so xSkewFraction 0.25 gives x' = x - y.
    /// </summary>
    private static ColorV1Affine Skew(double xSkewFraction, double ySkewFraction)
    {
        var ySkew = Math.Tan(ySkewFraction * Math.PI);
        var xSkew = -Math.Tan(xSkewFraction * Math.PI);
        return new ColorV1Affine(1, ySkew, xSkew, 1, 0, 0);
    }

    /// <summary>
    /// Translates the center to the origin, applies m and translates back, so (cx, cy) stays fixed.
    /// For example, rotating 0.5 around (10, 0) leaves (10, 0) in place.
    /// </summary>
    private static ColorV1Affine AroundCenter(ColorV1Affine m, double cx, double cy)
    {
        return Compose(
            new ColorV1Affine(1, 0, 0, 1, cx, cy),
            Compose(m, new ColorV1Affine(1, 0, 0, 1, -cx, -cy)));
    }

    /// <summary>
    /// Reduces a fill subgraph to one ColorV1Fill, building up the transforms it passes through in
    /// local and applying them to gradient points as they are read. Radii are scaled by MeanScale
    /// and sweep angles are left untransformed. The depth limit applies here but the node budget
    /// does not.
    /// </summary>
    private static bool TryResolveFill(
        Context ctx,
        int p,
        ColorV1Affine local,
        int depth,
        out ColorV1Fill fill)
    {
        fill = default;
        if (depth > MaxDepth || p < 0)
        {
            return false;
        }

        var d = ctx.D;
        switch (d[p])
        {
            case 2: // PaintSolid
                {
                    // PaintSolid: 16-bit palette index at +1 and F2Dot14 alpha at +3, with alpha
                    // multiplied into the palette entry's own alpha. An index past the palette
                    // uses a fixed fallback ColorLayer instead of throwing.
                    var paletteIndex = U16(d, p + 1);
                    var alpha = F2Dot14(d, p + 3);
                    var layer = paletteIndex < ctx.Palette.Length
                        ? ctx.Palette[paletteIndex]
                        : new ColorLayer(0, 0, 0, 0, 1);
                    fill = ColorV1Fill.Solid(layer.R, layer.G, layer.B, layer.A * alpha);
                    return true;
                }

            case 3: // PaintVarSolid
                {
                    var paletteIndex = U16(d, p + 1);
                    var varBase = U32(d, p + 5);
                    // Only alpha varies, through ordinal 0, with the delta in F2Dot14 units.
                    var alpha = F2Dot14(d, p + 3) + (ctx.Delta(varBase, 0) / 16384.0);
                    var layer = paletteIndex < ctx.Palette.Length
                        ? ctx.Palette[paletteIndex]
                        : new ColorLayer(0, 0, 0, 0, 1);
                    fill = ColorV1Fill.Solid(layer.R, layer.G, layer.B, layer.A * alpha);
                    return true;
                }

            case 5: // PaintVarLinearGradient
                {
                    var colorLine = p + U24(d, p + 1);
                    // After the 24-bit color line offset come six 16-bit coordinates (+4 through
                    // +15), which puts the VarIndexBase at +16. The three points take ordinals 0
                    // through 5 in pairs.
                    var varBase = U32(d, p + 16);
                    (var x0, var y0) = local.Apply(
                        I16(d, p + 4) + ctx.Delta(varBase, 0),
                        I16(d, p + 6) + ctx.Delta(varBase, 1));
                    (var x1, var y1) = local.Apply(
                        I16(d, p + 8) + ctx.Delta(varBase, 2),
                        I16(d, p + 10) + ctx.Delta(varBase, 3));
                    (var x2, var y2) = local.Apply(
                        I16(d, p + 12) + ctx.Delta(varBase, 4),
                        I16(d, p + 14) + ctx.Delta(varBase, 5));
                    fill = ColorV1Fill.Linear(
                        x0, y0, x1, y1, x2, y2, ReadColorLine(ctx, colorLine, true, out var extend), extend);
                    return true;
                }

            case 7: // PaintVarRadialGradient
                {
                    var colorLine = p + U24(d, p + 1);
                    var varBase = U32(d, p + 16);
                    (var x0, var y0) = local.Apply(
                        I16(d, p + 4) + ctx.Delta(varBase, 0),
                        I16(d, p + 6) + ctx.Delta(varBase, 1));
                    // The radius is scaled by the square root of the absolute determinant. A
                    // uniform scale of 2 gives 2, while a (2, 0.5) scale gives 1, so a non-uniform
                    // transform keeps the circle round instead of making an ellipse.
                    var r0 = (U16(d, p + 8) + ctx.Delta(varBase, 2)) * local.MeanScale();
                    (var x1, var y1) = local.Apply(
                        I16(d, p + 10) + ctx.Delta(varBase, 3),
                        I16(d, p + 12) + ctx.Delta(varBase, 4));
                    var r1 = (U16(d, p + 14) + ctx.Delta(varBase, 5)) * local.MeanScale();
                    fill = ColorV1Fill.Radial(
                        x0,
                        y0,
                        r0,
                        x1,
                        y1,
                        r1,
                        ReadColorLine(ctx, colorLine, true, out var extend),
                        extend);
                    return true;
                }

            case 9: // PaintVarSweepGradient
                {
                    var colorLine = p + U24(d, p + 1);
                    var varBase = U32(d, p + 12);
                    (var cx, var cy) = local.Apply(
                        I16(d, p + 4) + ctx.Delta(varBase, 0),
                        I16(d, p + 6) + ctx.Delta(varBase, 1));
                    // Angles are stored biased, and (value + 1) × 180 maps a stored -1 to 0°, 0 to
                    // 180° and 1 to 360°. The delta is added before the bias is applied.
                    var startAngle = ((F2Dot14(d, p + 8) + (ctx.Delta(varBase, 2) / 16384.0)) + 1) * 180.0;
                    var endAngle = ((F2Dot14(d, p + 10) + (ctx.Delta(varBase, 3) / 16384.0)) + 1) * 180.0;
                    fill = ColorV1Fill.Sweep(
                        cx, cy, startAngle, endAngle, ReadColorLine(ctx, colorLine, true, out var extend), extend);
                    return true;
                }

            case 4: // PaintLinearGradient
                {
                    // Non-variable gradient, so its color line uses 6-byte stops.
                    var colorLine = p + U24(d, p + 1);
                    (var x0, var y0) = local.Apply(I16(d, p + 4), I16(d, p + 6));
                    (var x1, var y1) = local.Apply(I16(d, p + 8), I16(d, p + 10));
                    (var x2, var y2) = local.Apply(I16(d, p + 12), I16(d, p + 14));
                    fill = ColorV1Fill.Linear(
                        x0, y0, x1, y1, x2, y2, ReadColorLine(ctx, colorLine, false, out var extend), extend);
                    return true;
                }

            case 6: // PaintRadialGradient
                {
                    var colorLine = p + U24(d, p + 1);
                    (var x0, var y0) = local.Apply(I16(d, p + 4), I16(d, p + 6));
                    var r0 = U16(d, p + 8) * local.MeanScale();
                    (var x1, var y1) = local.Apply(I16(d, p + 10), I16(d, p + 12));
                    var r1 = U16(d, p + 14) * local.MeanScale();
                    fill = ColorV1Fill.Radial(
                        x0, y0, r0, x1, y1, r1, ReadColorLine(ctx, colorLine, false, out var extend), extend);
                    return true;
                }

            case 8: // PaintSweepGradient
                {
                    var colorLine = p + U24(d, p + 1);
                    (var cx, var cy) = local.Apply(I16(d, p + 4), I16(d, p + 6));
                    var startAngle = (F2Dot14(d, p + 8) + 1) * 180.0;
                    var endAngle = (F2Dot14(d, p + 10) + 1) * 180.0;
                    fill = ColorV1Fill.Sweep(
                        cx, cy, startAngle, endAngle, ReadColorLine(ctx, colorLine, false, out var extend), extend);
                    return true;
                }

            // The same three transforms would also be reached through the default branch. In each
            // case the inner transform is applied first and local second, the same order Walk
            // uses.
            case 12: // PaintTransform
                {
                    var fillPaint = p + U24(d, p + 1);
                    var trans = p + U24(d, p + 4);
                    return TryResolveFill(ctx, fillPaint, Compose(local, ReadAffine(d, trans)), depth + 1, out fill);
                }

            case 14: // PaintTranslate
                {
                    var fillPaint = p + U24(d, p + 1);
                    var translate = new ColorV1Affine(1, 0, 0, 1, I16(d, p + 4), I16(d, p + 6));
                    return TryResolveFill(ctx, fillPaint, Compose(local, translate), depth + 1, out fill);
                }

            case 16: // PaintScale
                {
                    var fillPaint = p + U24(d, p + 1);
                    var scale = new ColorV1Affine(F2Dot14(d, p + 4), 0, 0, F2Dot14(d, p + 6), 0, 0);
                    return TryResolveFill(ctx, fillPaint, Compose(local, scale), depth + 1, out fill);
                }

            // This branch covers the remaining transform formats and their Var forms. Anything
            // else, such as PaintGlyph or PaintColrLayers nested inside a fill, resolves to no
            // fill.
            default:
                {
                    if (TryReadTransform(d, p, out var fillPaint, out var fillAffine)
                        || TryReadVarTransform(ctx, p, out fillPaint, out fillAffine))
                    {
                        return TryResolveFill(ctx, fillPaint, Compose(local, fillAffine), depth + 1, out fill);
                    }

                    return false;
                }
        }
    }

    /// <summary>
    /// ColorLine layout: extend byte, 16-bit stop count, then stops. A plain stop is 6 bytes
    /// (F2Dot14 offset, 16-bit palette index, F2Dot14 alpha), and the variable form appends a
    /// 32-bit VarIndexBase to make 10. Extend values other than 1 and 2 fall back to Pad.
    /// </summary>
    private static IReadOnlyList<ColorV1Stop> ReadColorLine(
        Context ctx,
        int at,
        bool variable,
        out ColorV1Extend extend)
    {
        var d = ctx.D;
        extend = d[at] switch
        {
            1 => ColorV1Extend.Repeat,
            2 => ColorV1Extend.Reflect,
            _ => ColorV1Extend.Pad,
        };
        var stopCount = U16(d, at + 1);
        var stride = variable ? 10 : 6;
        var stops = new List<ColorV1Stop>(stopCount);
        for (var i = 0; i < stopCount; i++)
        {
            // For example, stop 2 of a variable line starts at at + 3 + 20.
            var rec = at + 3 + (i * stride);
            var offset = F2Dot14(d, rec);
            var paletteIndex = U16(d, rec + 2);
            var alpha = F2Dot14(d, rec + 4);
            if (variable)
            {
                var varBase = U32(d, rec + 6);
                // The stop offset takes ordinal 0 and alpha takes ordinal 1. Stops are returned in
                // file order without sorting or clamping.
                offset += ctx.Delta(varBase, 0) / 16384.0;
                alpha += ctx.Delta(varBase, 1) / 16384.0;
            }

            var layer = paletteIndex < ctx.Palette.Length
                ? ctx.Palette[paletteIndex]
                : new ColorLayer(0, 0, 0, 0, 1);
            stops.Add(new ColorV1Stop(offset, layer.R, layer.G, layer.B, layer.A * alpha));
        }

        return stops;
    }

    /// <summary>
    /// Six Fixed 16.16 values at 4-byte steps, read in the order xx, yx, xy, yy, dx, dy, which
    /// matches the ColorV1Affine constructor.
    /// </summary>
    private static ColorV1Affine ReadAffine(ReadOnlySpan<byte> d, int at)
    {
        return new ColorV1Affine(
            Fixed(d, at),
            Fixed(d, at + 4),
            Fixed(d, at + 8),
            Fixed(d, at + 12),
            Fixed(d, at + 16),
            Fixed(d, at + 20));
    }

    /// <summary>
    /// For example, a = translate(5, 0) and b = scale 2 give XX 2 and Dx 5, so (1, 0) goes to (2,
    /// 0) and then to (7, 0).
    /// </summary>
    private static ColorV1Affine Compose(ColorV1Affine a, ColorV1Affine b)
    {
        // a * b: apply b first, then a.
        return new ColorV1Affine(
            (a.XX * b.XX) + (a.XY * b.YX),
            (a.YX * b.XX) + (a.YY * b.YX),
            (a.XX * b.XY) + (a.XY * b.YY),
            (a.YX * b.XY) + (a.YY * b.YY),
            (a.XX * b.Dx) + (a.XY * b.Dy) + a.Dx,
            (a.YX * b.Dx) + (a.YY * b.Dy) + a.Dy);
    }

    /// <summary>
    /// Mutable state for a single Layers call. Walk decrements Budget on every accepted node, so
    /// the budget is shared by every branch of the graph.
    /// </summary>
    private sealed class Context
    {
        private readonly ReadOnlyMemory<byte> data;

        public int Budget;

        public Context(
            ReadOnlyMemory<byte> data,
            int baseGlyphList,
            int layerList,
            ColorLayer[] palette,
            List<ColorV1Layer> result,
            ItemVariationStore? varStore,
            double[]? coords)
        {
            this.data = data;
            BaseGlyphList = baseGlyphList;
            LayerList = layerList;
            Palette = palette;
            Result = result;
            VarStore = varStore;
            Coords = coords;
            Budget = MaxPaintNodes;
        }

        /// <summary>
        /// Re-derives the span from the stored memory on each access.
        /// </summary>
        public ReadOnlySpan<byte> D => data.Span;

        public int BaseGlyphList { get; }

        public int LayerList { get; }

        public ColorLayer[] Palette { get; }

        public List<ColorV1Layer> Result { get; }

        public ItemVariationStore? VarStore { get; }

        public double[]? Coords { get; }

        /// <summary>
        /// A VarIndexBase of 0xFFFFFFFF marks a field with no variation and gives 0, as does the
        /// absence of a store. Otherwise the delta index is the base plus the field's ordinal, and
        /// since the sum is computed as a long it does not wrap at the 32-bit boundary.
        /// </summary>
        public double Delta(long varIndexBase, int ordinal)
        {
            if (VarStore == null || varIndexBase == uint.MaxValue)
            {
                return 0;
            }

            return VarStore.Delta(varIndexBase + (uint)ordinal, Coords);
        }
    }

    /// <summary>
    /// Signed 16.16 fixed point, so 65536 reads as 1.0. A read past the end throws
    /// ArgumentOutOfRangeException, which Layers catches as an ArgumentException.
    /// </summary>
    private static double Fixed(ReadOnlySpan<byte> s, int at)
    {
        return BinaryPrimitives.ReadInt32BigEndian(s[at..]) / 65536.0;
    }

    /// <summary>
    /// Signed 2.14 fixed point in the range [-2, 2), so 16384 reads as 1.0 and -16384 as -1.0.
    /// </summary>
    private static double F2Dot14(ReadOnlySpan<byte> s, int at)
    {
        return BinaryPrimitives.ReadInt16BigEndian(s[at..]) / 16384.0;
    }

    private static short I16(ReadOnlySpan<byte> s, int at)
    {
        return BinaryPrimitives.ReadInt16BigEndian(s[at..]);
    }

    private static ushort U16(ReadOnlySpan<byte> s, int at)
    {
        return BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    }

    private static uint U32(ReadOnlySpan<byte> s, int at)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
    }

    private static int U24(ReadOnlySpan<byte> s, int at)
    {
        // Unsigned big-endian 24-bit value with a maximum of 16777215, assembled byte by byte
        // because BinaryPrimitives has no 24-bit reader. Out-of-range indexes throw
        // IndexOutOfRangeException, which Layers catches.
        return (s[at] << 16) | (s[at + 1] << 8) | s[at + 2];
    }
}
