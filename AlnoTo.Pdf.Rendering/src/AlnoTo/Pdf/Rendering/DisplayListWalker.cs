/*
 * Walks a list of parsed content-stream operations once, keeping a graphics state, a text matrix
 * pair and a path under construction, and appends a DisplayOp for each painting, clipping, text,
 * image and shading operator it meets. Each emitted op carries a z value from a shared ZCounter,
 * the index of the operation that caused it, the form path it came from and a snapshot of the
 * graphics state. Form XObjects named by Do are walked recursively into the same list and counter,
 * so nested content keeps one z order. The list stops growing at MaxOps, and the other limits cap
 * subpaths, segments and form nesting.
 */
#nullable enable annotations
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Rendering;

// Implements: SC-PDF-RENDER-WALKER-001 (ENH-0022, CON-0014) DisplayListWalker
// translates content-stream operations into a flat, z-ordered display list.
// The display list is purely geometric: it carries absolute-space,
// device-neutral paths together with the full graphics-state snapshot ready for
// any painter. It does NOT depend on any painter or drawing SDK type.
internal static class DisplayListWalker
{
    /// <summary>
    /// Hard cap on emitted ops across the whole walk, nested forms included: the main loop stops
    /// and every append is skipped once the shared list reaches this size.
    /// </summary>
    public const int MaxOps = 500000;
    /// <summary>
    /// Checked against a counter that spans every subpath of the path being built and is reset only
    /// when a painting operator runs, so it bounds segments per path object; segments past it are
    /// dropped without notice.
    /// </summary>
    public const int MaxSegmentsPerSubpath = 100_000;
    /// <summary>
    /// Once this many subpaths exist, further m and re operators are ignored.
    /// </summary>
    public const int MaxSubpaths = 50_000;
    /// <summary>
    /// Forms nested this deep are not entered; their Do falls through to an ImageDisplayOp carrying
    /// the name instead.
    /// </summary>
    public const int MaxXObjectDepth = 16;

    // Walks a pre-resolved operation list.
    public static IReadOnlyList<DisplayOp> Walk(
        IReadOnlyList<ContentOperation> operations,
        IGlyphWidthSource pageWidths,
        IDisplayResourceSource? source)
    {
        var ops = new List<DisplayOp>();
        var z = new ZCounter();
        // An outerIndex of -1 marks the top level, so each op records its own position in this
        // operation list.
        WalkCore(operations, pageWidths, source, ops, z, WorkState.Initial, depth: 0, path: null, outerIndex: -1);
        return ops;
    }

    public static IReadOnlyList<DisplayOp> Walk(
        IReadOnlyList<ContentOperation> operations,
        IGlyphWidthSource widths,
        IDisplayResourceSource? source,
        TextMatrix initialCtm)
    {
        var ops = new List<DisplayOp>();
        var z = new ZCounter();
        // Seeds the CTM so that every later cm, form matrix and text matrix composes onto it
        // rather than onto identity.
        var initial = WorkState.Initial with { Ctm = initialCtm };
        WalkCore(operations, widths, source, ops, z, initial, depth: 0, path: null, outerIndex: -1);
        return ops;
    }

    /// <summary>
    /// Shared by the top-level walk and every nested form. The ops list and z counter are shared
    /// across recursion, while state, the q/Q stack, the text matrices and the path are local, so
    /// nothing a form does leaks back to its caller. When outerIndex is non-negative every op at
    /// this level reports it instead of its own position, so content inside nested forms maps back
    /// to the top-level Do.
    /// </summary>
    private static void WalkCore(
        IReadOnlyList<ContentOperation> operations,
        IGlyphWidthSource widths,
        IDisplayResourceSource? source,
        List<DisplayOp> ops,
        ZCounter z,
        WorkState initial,
        int depth,
        string? path,
        int outerIndex)
    {
        var state = initial;
        // WorkState is a struct, so Push stores a copy and Q restores every field, including the
        // clip list and the text state fields.
        var stateStack = new Stack<WorkState>();

        // Tm and Tlm live outside WorkState, so q/Q neither save nor restore them; only BT, Tm and
        // the positioning and showing operators change them.
        var tm = TextMatrix.Identity;
        var tlm = TextMatrix.Identity;

        // Working path under construction (lazily created on first subpath move).
        var subpaths = new List<WorkSubpath>();
        WorkSubpath? current = null;
        var currentPoint = (0.0, 0.0);
        var startPoint = (0.0, 0.0);
        // Counts segments across all subpaths of the current path; AddSeg checks it against
        // MaxSegmentsPerSubpath.
        var segCount = 0;

        // W and W* only set these flags; the clip takes effect at the next painting operator,
        // which consumes and clears them.
        var pendingClip = false;
        var pendingClipEvenOdd = false;

        int operationIndex = outerIndex < 0 ? 0 : outerIndex;
        for (var oi = 0; oi < operations.Count && ops.Count < MaxOps; oi++)
        {
            var op = operations[oi];
            // Nested walks keep reporting the outer Do's index rather than the position inside the
            // form.
            operationIndex = outerIndex < 0 ? oi : outerIndex;
            var name = op.Operator;
            var operands = op.Operands;
            switch (name)
            {
                case "q":
                    stateStack.Push(state);
                    break;
                case "Q":
                    // A Q with an empty stack is ignored, leaving the current state in place.
                    if (stateStack.Count > 0)
                        state = stateStack.Pop();
                    break;
                case "cm":
                    if (TryMatrix(operands, out var cm))
                        state.Ctm = cm.Multiply(state.Ctm);
                    break;

                // --- graphics state ---
                case "w":
                    if (TryNum1(operands, out var lw)) state.LineWidth = lw;
                    break;
                case "J":
                    if (TryNum1(operands, out var cap)) state.LineCap = ToCap((int)cap);
                    break;
                case "j":
                    if (TryNum1(operands, out var join)) state.LineJoin = ToJoin((int)join);
                    break;
                case "d":
                    // The dash is left unchanged unless both the array and the phase are valid;
                    // non-numeric array entries are skipped by ReadNumbers.
                    if (operands.Count >= 2 && operands[0] is PdfArray dash && TryNumber(operands[1], out var dashPhase))
                    {
                        state.DashArray = ReadNumbers(dash);
                        state.DashPhase = dashPhase;
                    }
                    break;
                case "gs":
                    // Both lookups use the same resource name. The soft mask is resolved with the
                    // CTM in effect at this point. Without a resource source, gs is ignored.
                    if (source is not null && operands.Count >= 1 && operands[0] is PdfName gsName)
                    {
                        if (source.ResolveExtGState(gsName.Value) is { } extGState) ApplyExtGState(ref state, extGState);
                        if (source.TryResolveSoftMask(gsName.Value, state.Ctm, out var softMask))
                            state.SoftMask = softMask;
                    }
                    break;

                // --- color ---
                case "g":
                    // Device color operators replace the whole fill or stroke color, clearing any
                    // pattern name set earlier.
                    if (TryNum1(operands, out var gray)) state.Fill = new DisplayColor(DisplayColorSpaceKind.DeviceGray, new[] { gray }, null);
                    break;
                case "G":
                    if (TryNum1(operands, out var grayS)) state.Stroke = new DisplayColor(DisplayColorSpaceKind.DeviceGray, new[] { grayS }, null);
                    break;
                case "rg":
                    if (TryNum3(operands, out var rr, out var rg, out var rb)) state.Fill = new DisplayColor(DisplayColorSpaceKind.DeviceRgb, new[] { rr, rg, rb }, null);
                    break;
                case "RG":
                    if (TryNum3(operands, out var sr, out var sg, out var sb)) state.Stroke = new DisplayColor(DisplayColorSpaceKind.DeviceRgb, new[] { sr, sg, sb }, null);
                    break;
                case "k":
                    if (TryNum4(operands, out var kc, out var km, out var ky, out var kk)) state.Fill = new DisplayColor(DisplayColorSpaceKind.DeviceCmyk, new[] { kc, km, ky, kk }, null);
                    break;
                case "K":
                    if (TryNum4(operands, out var kcs, out var kms, out var kys, out var kks)) state.Stroke = new DisplayColor(DisplayColorSpaceKind.DeviceCmyk, new[] { kcs, kms, kys, kks }, null);
                    break;
                case "cs":
                    // The color is reset to the default for the named space; see SpaceFromName.
                    if (operands.Count >= 1 && operands[0] is PdfName fillSpace)
                        state.Fill = SpaceFromName(fillSpace.Value, source);
                    break;
                case "CS":
                    if (operands.Count >= 1 && operands[0] is PdfName strokeSpace)
                        state.Stroke = SpaceFromName(strokeSpace.Value, source);
                    break;
                case "sc":
                case "scn":
                    // sc and scn share one path: the numbers replace the current components, and a
                    // trailing name switches the color to that pattern.
                    state.Fill = ApplyColorComponents(state.Fill, operands);
                    break;
                case "SC":
                case "SCN":
                    state.Stroke = ApplyColorComponents(state.Stroke, operands);
                    break;

                // --- path construction ---
                case "m":
                    if (TryNum2(operands, out var mx, out var my))
                    {
                        // At the cap the move is dropped and current still points at the previous
                        // subpath.
                        if (subpaths.Count >= MaxSubpaths) break;
                        // WorkSubpath is a class, so current and the list entry are the same
                        // object; later l, c, v, y and h mutate the subpath already in the list.
                        current = new WorkSubpath(mx, my);
                        subpaths.Add(current);
                        currentPoint = (mx, my);
                        startPoint = (mx, my);
                    }
                    break;
                case "l":
                    // Segments with no preceding m or re are ignored.
                    if (current is null)
                        break;
                    if (TryNum2(operands, out var lx, out var ly))
                    {
                        // Line segments store zero control points; TransformSubpaths reads them
                        // only when IsCurve is set.
                        AddSeg(current, new WorkSeg(0, 0, 0, 0, lx, ly, false), ref segCount);
                        currentPoint = (lx, ly);
                    }
                    break;
                case "c":
                    if (current is null)
                        break;
                    if (operands.Count >= 6
                        && TryNumber(operands[0], out var c1x)
                        && TryNumber(operands[1], out var c1y)
                        && TryNumber(operands[2], out var c2x)
                        && TryNumber(operands[3], out var c2y)
                        && TryNumber(operands[4], out var cex)
                        && TryNumber(operands[5], out var cey))
                    {
                        AddSeg(current, new WorkSeg(c1x, c1y, c2x, c2y, cex, cey, true), ref segCount);
                        currentPoint = (cex, cey);
                    }
                    break;
                case "v":
                    if (current is null)
                        break;
                    if (operands.Count >= 4
                        && TryNumber(operands[0], out var v2x)
                        && TryNumber(operands[1], out var v2y)
                        && TryNumber(operands[2], out var ve2x)
                        && TryNumber(operands[3], out var ve2y))
                    {
                        // v takes the current point as the first control point, so currentPoint
                        // must be kept up to date by every construction operator.
                        AddSeg(current, new WorkSeg(currentPoint.Item1, currentPoint.Item2, v2x, v2y, ve2x, ve2y, true), ref segCount);
                        currentPoint = (ve2x, ve2y);
                    }
                    break;
                case "y":
                    if (current is null)
                        break;
                    if (operands.Count >= 4
                        && TryNumber(operands[0], out var y1x)
                        && TryNumber(operands[1], out var y1y)
                        && TryNumber(operands[2], out var ye1x)
                        && TryNumber(operands[3], out var ye1y))
                    {
                        // y repeats the end point as the second control point.
                        AddSeg(current, new WorkSeg(y1x, y1y, ye1x, ye1y, ye1x, ye1y, true), ref segCount);
                        currentPoint = (ye1x, ye1y);
                    }
                    break;
                case "re":
                    if (operands.Count >= 4
                        && TryNumber(operands[0], out var rx)
                        && TryNumber(operands[1], out var rry)
                        && TryNumber(operands[2], out var rw)
                        && TryNumber(operands[3], out var rh))
                    {
                        if (subpaths.Count >= MaxSubpaths) break;
                        var sx = rx;
                        var sy = rry;
                        // For re 10 20 30 40 this builds start (10,20), lines to (40,20), (40,60)
                        // and (10,60), closed, and leaves the current point at (10,20); negative
                        // width or height simply run the other way.
                        var rect = new WorkSubpath(sx, sy);
                        AddSeg(rect, new WorkSeg(0, 0, 0, 0, sx + rw, sy, false), ref segCount);
                        AddSeg(rect, new WorkSeg(0, 0, 0, 0, sx + rw, sy + rh, false), ref segCount);
                        AddSeg(rect, new WorkSeg(0, 0, 0, 0, sx, sy + rh, false), ref segCount);
                        rect.Closed = true;
                        subpaths.Add(rect);
                        current = rect;
                        currentPoint = (sx, sy);
                        startPoint = (sx, sy);
                    }
                    break;
                case "h":
                    if (current is not null)
                    {
                        current.Closed = true;
                        // Closing returns the current point to the subpath start, which the next v
                        // uses as its first control point.
                        currentPoint = startPoint;
                    }
                    break;

                // --- path painting ---
                case "S":
                    Paint(PathPaint.Stroke, false);
                    break;
                case "s":
                    // Only the subpath that current refers to is closed; earlier subpaths keep
                    // their own Closed flag.
                    if (current is not null) current.Closed = true;
                    Paint(PathPaint.Stroke, false);
                    break;
                case "F":
                case "f":
                    Paint(PathPaint.Fill, false);
                    break;
                case "f*":
                    Paint(PathPaint.EoFill, false);
                    break;
                case "B":
                    Paint(PathPaint.FillStroke, false);
                    break;
                case "b":
                    if (current is not null) current.Closed = true;
                    Paint(PathPaint.FillStroke, false);
                    break;
                case "B*":
                    Paint(PathPaint.EoFillStroke, false);
                    break;
                case "b*":
                    if (current is not null) current.Closed = true;
                    Paint(PathPaint.EoFillStroke, false);
                    break;
                case "n":
                    // n paints nothing and only applies a pending W or W* clip before discarding
                    // the path.
                    Paint(PathPaint.None, true);
                    break;

                // --- clipping ---
                case "W":
                    pendingClip = true;
                    pendingClipEvenOdd = false;
                    break;
                case "W*":
                    pendingClip = true;
                    pendingClipEvenOdd = true;
                    break;

                // --- text state ---
                case "BT":
                    // BT only resets the matrices; font, spacing, leading and rise persist across
                    // text objects in state.
                    tm = TextMatrix.Identity;
                    tlm = TextMatrix.Identity;
                    break;
                case "Tf":
                    if (operands.Count >= 2 && operands[0] is PdfName font && TryNumber(operands[1], out var fsz))
                    {
                        // Only the resource name is kept; widths are measured through
                        // widths.MeasureWidth when text is shown, and text is skipped until a font
                        // is set.
                        state.Font = font.Value;
                        state.FontSize = fsz;
                    }
                    break;
                case "Tc":
                    if (TryNum1(operands, out var tc)) state.Tc = tc;
                    break;
                case "Tw":
                    if (TryNum1(operands, out var tw)) state.Tw = tw;
                    break;
                case "Tz":
                    // Stored as a fraction: Tz 150 gives 1.5, which scales glyph cells, advances
                    // and TJ adjustments.
                    if (TryNum1(operands, out var tz)) state.Tz = tz / 100.0;
                    break;
                case "TL":
                    if (TryNum1(operands, out var tl)) state.TL = tl;
                    break;
                case "Ts":
                    if (TryNum1(operands, out var ts)) state.Ts = ts;
                    break;
                case "Tr":
                    if (TryNum1(operands, out var tr)) state.TextRenderMode = (int)tr;
                    break;

                // --- text positioning ---
                case "Td":
                    if (TryNum2(operands, out var tdx, out var tdy))
                    {
                        // The translation is applied in the line matrix's own space, and Tm
                        // restarts at the new line start.
                        tlm = new TextMatrix(1, 0, 0, 1, tdx, tdy).Multiply(tlm);
                        tm = tlm;
                    }
                    break;
                case "TD":
                    if (TryNum2(operands, out var tujx, out var tujy))
                    {
                        // TD also sets leading: TD 0 -14 makes TL 14, so a later T* moves down by
                        // 14.
                        state.TL = -tujy;
                        tlm = new TextMatrix(1, 0, 0, 1, tujx, tujy).Multiply(tlm);
                        tm = tlm;
                    }
                    break;
                case "Tm":
                    if (TryMatrix(operands, out var nm))
                    {
                        tm = nm;
                        tlm = nm;
                    }
                    break;
                case "T*":
                    tlm = new TextMatrix(1, 0, 0, 1, 0, -state.TL).Multiply(tlm);
                    tm = tlm;
                    break;

                // --- text showing ---
                case "Tj":
                    if (operands.Count >= 1 && operands[0] is PdfString tjs)
                        ShowText(tjs.Bytes.Span);
                    break;
                case "TJ":
                    if (operands.Count >= 1 && operands[0] is PdfArray tjarr)
                    {
                        foreach (var element in tjarr)
                        {
                            // The limit is rechecked per element because one TJ array can produce
                            // many text ops.
                            if (ops.Count >= MaxOps) break;
                            if (element is PdfString ss)
                            {
                                ShowText(ss.Bytes.Span);
                            }
                            else if (TryNumber(element, out var adj))
                            {
                                // Adjustments are in thousandths of text space and move against
                                // the number: -250 with font size 12 and Tz 1 gives a shift of +3
                                // to the right.
                                var txAdj = -(adj / 1000.0) * state.FontSize * state.Tz;
                                tm = new TextMatrix(1, 0, 0, 1, txAdj, 0).Multiply(tm);
                            }
                        }
                    }
                    break;
                case "'":
                    if (operands.Count >= 1 && operands[0] is PdfString tsq)
                    {
                        tlm = new TextMatrix(1, 0, 0, 1, 0, -state.TL).Multiply(tlm);
                        tm = tlm;
                        ShowText(tsq.Bytes.Span);
                    }
                    break;
                case "\"":
                    if (operands.Count >= 3
                        && TryNumber(operands[0], out var aw)
                        && TryNumber(operands[1], out var ac)
                        && operands[2] is PdfString tqs)
                    {
                        state.Tw = aw;
                        state.Tc = ac;
                        tlm = new TextMatrix(1, 0, 0, 1, 0, -state.TL).Multiply(tlm);
                        tm = tlm;
                        ShowText(tqs.Bytes.Span);
                    }
                    break;

                // --- XObjects and inline images ---
                case "Do":
                    if (operands.Count < 1 || operands[0] is not PdfName doName) break;
                    var handled = false;
                    // Enter returns a form for names the source can resolve as forms; anything
                    // else, or any name once MaxXObjectDepth is reached or without a source, is
                    // handled below as an image.
                    if (source is not null && depth < MaxXObjectDepth && source.Enter(doName.Value) is { } form)
                    {
                        handled = true;
                        try
                        {
                            // The form matrix is composed before the caller's CTM, and the copy
                            // keeps the caller's state untouched after the nested walk.
                            var formState = state with { Ctm = form.Matrix.Multiply(state.Ctm) };
                            if (form.BBox is { Length: 4 } box)
                                formState.Clip = AddClip(state.Clip, BBoxClip(box, formState.Ctm));
                            // The nested walk appends to the same ops and z counter and reports
                            // this Do's index; Leave runs in the finally block even if the walk
                            // throws.
                            WalkCore(form.Operations, form.Widths, source, ops, z, formState, depth + 1, form.Path, operationIndex);
                        }
                        finally { source.Leave(); }
                    }
                    if (!handled && ops.Count < MaxOps)
                        ops.Add(new ImageDisplayOp(doName.Value, false, state.Ctm, null, z.Next(), operationIndex, path, Snapshot(state)));
                    break;
                case "BI":
                    // BI expects its parameter dictionary as the first operand; the op is marked
                    // inline and carries no resource name.
                    if (operands.Count < 1 || operands[0] is not PdfDictionary params_) break;
                    if (ops.Count < MaxOps)
                        ops.Add(new ImageDisplayOp(null, true, state.Ctm, params_, z.Next(), operationIndex, path, Snapshot(state)));
                    break;
                case "sh":
                    if (operands.Count >= 1 && operands[0] is PdfName shName && ops.Count < MaxOps)
                        ops.Add(new ShadingDisplayOp(shName.Value, false, state.Ctm, null, false, z.Next(), operationIndex, path, Snapshot(state)));
                    break;
            }
        }

        // Emits one text op for the string and then advances Tm by its width, so consecutive Tj or
        // TJ strings follow each other.
        void ShowText(ReadOnlySpan<byte> bytes)
        {
            // With no font set the text is neither emitted nor advanced.
            if (state.Font is null) return;
            var unitsPerText = widths.MeasureWidth(state.Font, bytes);
            if (ops.Count < MaxOps)
            {
                // The glyph cell scales by FontSize horizontally and vertically (times Tz
                // horizontally) and shifts up by rise: size 10, Tz 1.5, Ts 2 gives [15 0 0 10 0
                // 2], then composed with Tm and the CTM.
                var cell = new TextMatrix(state.FontSize * state.Tz, 0, 0, state.FontSize, 0, state.Ts);
                cell = cell.Multiply(tm);
                var finalM = cell.Multiply(state.Ctm);
                ops.Add(new TextDisplayOp(bytes.ToArray(), finalM, state.Font, state.FontSize, state.Tz, state.Tc, state.Tw, z.Next(), operationIndex, path, Snapshot(state)));
            }

            // The advance is still applied when the op was not emitted because of MaxOps, keeping
            // Tm consistent.
            var byteCount = bytes.Length;
            var spaceCount = 0;
            foreach (var b in bytes) if (b == 0x20) spaceCount++;
            // Tc applies per byte and Tw per 0x20 byte. With width 2.5, size 10, Tc 1 over 4
            // bytes, Tw 2 with one space and Tz 1: (25 + 4 + 2) × 1 = 31.
            var txAdvance =
                (unitsPerText * state.FontSize + state.Tc * byteCount + state.Tw * spaceCount)
                * state.Tz;
            tm = new TextMatrix(1, 0, 0, 1, txAdvance, 0).Multiply(tm);
        }

        // Ends the current path object: optionally emits a painted path, a pattern shading and a
        // clip, then discards the path whatever happened.
        void Paint(PathPaint paint, bool clipOnly)
        {
            if (subpaths.Count > 0 && ops.Count < MaxOps)
            {
                // Points are mapped with the CTM in effect at painting time, not when each segment
                // was added.
                var transformed = TransformSubpaths(subpaths, state.Ctm);
                if (!clipOnly && paint != PathPaint.None)
                {
                    ops.Add(new PathDisplayOp(transformed, paint, z.Next(), operationIndex, path, Snapshot(state)));
                    // A pattern fill adds a second op after the path, using the pattern name as
                    // the shading name and the transformed path as the region, with the even-odd
                    // flag matching the paint.
                    if ((paint == PathPaint.Fill || paint == PathPaint.EoFill || paint == PathPaint.FillStroke || paint == PathPaint.EoFillStroke)
                        && state.Fill.Kind == DisplayColorSpaceKind.Pattern
                        && state.Fill.SpaceName is { } shPattern
                        && ops.Count < MaxOps)
                    {
                        var evenOdd = paint == PathPaint.EoFill || paint == PathPaint.EoFillStroke;
                        ops.Add(new ShadingDisplayOp(shPattern, true, state.Ctm, transformed, evenOdd, z.Next(), operationIndex, path, Snapshot(state)));
                    }
                }
                // The clip is added after the painted op, so that op's snapshot still has the old
                // clip while the clip op and everything later see the new one.
                if (pendingClip)
                {
                    var clipPath = new DisplayClipPath(transformed, pendingClipEvenOdd);
                    state.Clip = AddClip(state.Clip, clipPath);
                    if (ops.Count < MaxOps)
                        ops.Add(new ClipDisplayOp(clipPath, z.Next(), operationIndex, path, Snapshot(state)));
                }
            }
            // These resets run even when no subpaths existed or the op limit was hit, so a stray W
            // never carries over to a later path.
            subpaths = new List<WorkSubpath>();
            current = null;
            currentPoint = (0, 0);
            startPoint = (0, 0);
            segCount = 0;
            pendingClip = false;
            pendingClipEvenOdd = false;
        }
    }

    /// <summary>
    /// Segments beyond the limit are dropped without error; the caller's counter is advanced only
    /// for added segments.
    /// </summary>
    private static void AddSeg(WorkSubpath subpath, WorkSeg segment, ref int segCount)
    {
        if (segCount >= MaxSegmentsPerSubpath) return;
        subpath.Segments.Add(segment);
        segCount++;
    }

    // Conversion to the device-neutral display list: every point is mapped
    // through the CTM; curves stay curves.
    private static IReadOnlyList<DisplaySubpath> TransformSubpaths(List<WorkSubpath> subpaths, TextMatrix ctm)
    {
        // The Closed flag is passed through as is; no closing segment is appended here.
        var outList = new List<DisplaySubpath>(subpaths.Count);
        foreach (var wsp in subpaths)
        {
            var (sx, sy) = ctm.Apply(wsp.StartX, wsp.StartY);
            var segments = new List<DisplaySegment>(wsp.Segments.Count);
            foreach (var ws in wsp.Segments)
            {
                var (ex, ey) = ctm.Apply(ws.EndX, ws.EndY);
                if (ws.IsCurve)
                {
                    var (c1x, c1y) = ctm.Apply(ws.C1X, ws.C1Y);
                    var (c2x, c2y) = ctm.Apply(ws.C2X, ws.C2Y);
                    segments.Add(new CurveSegment(c1x, c1y, c2x, c2y, ex, ey));
                }
                else
                {
                    segments.Add(new LineSegment(ex, ey));
                }
            }
            outList.Add(new DisplaySubpath(sx, sy, segments, wsp.Closed));
        }
        return outList;
    }

    /// <summary>
    /// Each corner is mapped separately, so a rotated or skewed CTM yields the matching
    /// parallelogram; the clip uses the nonzero rule.
    /// </summary>
    private static DisplayClipPath BBoxClip(double[] box, TextMatrix ctm)
    {
        var bl = ctm.Apply(box[0], box[1]);
        var br = ctm.Apply(box[2], box[1]);
        var tr = ctm.Apply(box[2], box[3]);
        var tl = ctm.Apply(box[0], box[3]);

        var segments = new List<DisplaySegment>
        {
            new LineSegment(br.Item1, br.Item2),
            new LineSegment(tr.Item1, tr.Item2),
            new LineSegment(tl.Item1, tl.Item2)
        };
        var sub = new DisplaySubpath(bl.Item1, bl.Item2, segments, true);
        return new DisplayClipPath(new[] { sub }, false);
    }

    /// <summary>
    /// Builds a new array instead of appending in place, so clip lists held by saved states on the
    /// q stack or by earlier snapshots never change.
    /// </summary>
    private static IReadOnlyList<DisplayClipPath> AddClip(
        IReadOnlyList<DisplayClipPath> clip,
        DisplayClipPath added)
    {
        var arr = new DisplayClipPath[clip.Count + 1];
        for (var i = 0; i < clip.Count; i++) arr[i] = clip[i];
        arr[arr.Length - 1] = added;
        return arr;
    }

    /// <summary>
    /// Text state fields (font, size, spacing, leading, rise) are left out; text ops carry the ones
    /// they need directly.
    /// </summary>
    private static DisplayGraphicsState Snapshot(in WorkState state) => new(
        state.Ctm, state.Fill, state.Stroke, state.LineWidth, state.LineCap, state.LineJoin,
        state.DashArray, state.DashPhase, state.FillAlpha, state.StrokeAlpha, state.BlendMode,
        state.TextRenderMode, state.Clip, state.OverprintFill, state.OverprintStroke,
        state.OverprintMode, state.SoftMask);

    // PDF 32000-1 §8.4.5 ExtGState clause: apply only the supported entries.
    private static void ApplyExtGState(ref WorkState state, DisplayExtGState gs)
    {
        if (gs.FillAlpha is { } fa) state.FillAlpha = fa;
        if (gs.StrokeAlpha is { } sa) state.StrokeAlpha = sa;
        // Normal and Compatible map to null, which is also the initial blend mode.
        if (gs.BlendMode is { } bm) state.BlendMode = bm == "Normal" || bm == "Compatible" ? null : bm;
        if (gs.LineWidth is { } lw) state.LineWidth = lw;
        if (gs.LineCap is { } lc) state.LineCap = ToCap(lc);
        if (gs.LineJoin is { } lj) state.LineJoin = ToJoin(lj);
        if (gs.DashArray is { } da)
        {
            state.DashArray = da;
            state.DashPhase = gs.DashPhase;
        }
        // OP sets both overprint flags, and op, checked after it, overrides the fill one; the
        // order of these two lines decides which wins when both are given.
        if (gs.OverprintStroke is { } osp) { state.OverprintStroke = osp; state.OverprintFill = osp; }
        if (gs.OverprintFill is { } ofp) state.OverprintFill = ofp;
        if (gs.OverprintMode is { } om) state.OverprintMode = om;
    }

    /// <summary>
    /// Device spaces start at black: gray 0, RGB 0,0,0, CMYK 0,0,0,1. A separation starts at full
    /// tint 1.0. Pattern and unknown spaces start with no components and keep a name.
    /// </summary>
    private static DisplayColor SpaceFromName(string name, IDisplayResourceSource? resources) => name switch
    {
        "DeviceGray" or "G" => new(DisplayColorSpaceKind.DeviceGray, new double[1], null),
        "DeviceRGB" or "RGB" => new(DisplayColorSpaceKind.DeviceRgb, new double[3], null),
        "DeviceCMYK" or "CMYK" => new(DisplayColorSpaceKind.DeviceCmyk, new double[] { 0, 0, 0, 1 }, null),
        "Pattern" => new(DisplayColorSpaceKind.Pattern, Array.Empty<double>(), "Pattern"),
        _ when resources is not null && resources.IsSeparationSpace(name) => new(DisplayColorSpaceKind.SeparationTint, new double[] { 1.0 }, name),
        _ => new(DisplayColorSpaceKind.Other, Array.Empty<double>(), name)
    };

    private static DisplayColor ApplyColorComponents(DisplayColor current, IReadOnlyList<PdfObject> operands)
    {
        string? pattern = null;
        var count = operands.Count;
        // A trailing name is taken as a pattern name and left out of the numeric components.
        if (operands.Count > 0 && operands[operands.Count - 1] is PdfName pname)
        {
            pattern = pname.Value;
            count--;
        }
        var comps = new List<double>(count);
        for (var i = 0; i < count; i++)
        {
            if (TryNumber(operands[i], out var v)) comps.Add(v);
        }
        // Without a pattern the color space is kept and only components change; scn 0.2 /P1
        // instead yields a Pattern color with components [0.2] named P1.
        return pattern is null ? current with { Components = comps } : new DisplayColor(DisplayColorSpaceKind.Pattern, comps, pattern);
    }

    /// <summary>
    /// Non-numeric entries are skipped, so the result can be shorter than the array.
    /// </summary>
    private static IReadOnlyList<double> ReadNumbers(PdfArray array)
    {
        var list = new List<double>(array.Count);
        foreach (var o in array)
        {
            if (TryNumber(o, out var v)) list.Add(v);
        }
        return list;
    }

    /// <summary>
    /// Any value other than 1 or 2 falls back to Butt; callers truncate doubles, so 1.7 selects
    /// Round.
    /// </summary>
    private static DisplayLineCap ToCap(int value) => value switch
    {
        1 => DisplayLineCap.Round,
        2 => DisplayLineCap.Square,
        _ => DisplayLineCap.Butt
    };

    /// <summary>
    /// Any value other than 1 or 2 falls back to Miter.
    /// </summary>
    private static DisplayLineJoin ToJoin(int value) => value switch
    {
        1 => DisplayLineJoin.Round,
        2 => DisplayLineJoin.Bevel,
        _ => DisplayLineJoin.Miter
    };

    /// <summary>
    /// Only integer and real objects count as numbers; anything else fails with value 0.
    /// </summary>
    private static bool TryNumber(PdfObject o, out double value)
    {
        switch (o)
        {
            case PdfInteger i:
                value = i.Value;
                return true;
            case PdfReal r:
                value = r.Value;
                return true;
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Each TryNumN helper reports failure with all outputs set to 0, and callers then leave the
    /// state unchanged.
    /// </summary>
    private static bool TryNum1(IReadOnlyList<PdfObject> operands, out double v)
    {
        if (operands.Count < 1) return Fail(out v);
        return TryNumber(operands[0], out v);
    }

    private static bool TryNum2(IReadOnlyList<PdfObject> operands, out double x, out double y)
    {
        if (operands.Count >= 2 && TryNumber(operands[0], out x) && TryNumber(operands[1], out y)) return true;
        x = y = 0; return false;
    }

    private static bool TryNum3(IReadOnlyList<PdfObject> operands, out double a, out double b, out double c)
    {
        if (operands.Count >= 3 && TryNumber(operands[0], out a) && TryNumber(operands[1], out b) && TryNumber(operands[2], out c)) return true;
        a = b = c = 0; return false;
    }

    private static bool TryNum4(IReadOnlyList<PdfObject> operands, out double a, out double b, out double c, out double d)
    {
        if (operands.Count >= 4 && TryNumber(operands[0], out a) && TryNumber(operands[1], out b) && TryNumber(operands[2], out c) && TryNumber(operands[3], out d)) return true;
        a = b = c = d = 0; return false;
    }

    /// <summary>
    /// A failed parse returns identity, but callers only use the matrix on success.
    /// </summary>
    private static bool TryMatrix(IReadOnlyList<PdfObject> operands, out TextMatrix matrix)
    {
        if (operands.Count >= 6
            && TryNumber(operands[0], out var a)
            && TryNumber(operands[1], out var b)
            && TryNumber(operands[2], out var c)
            && TryNumber(operands[3], out var d)
            && TryNumber(operands[4], out var e)
            && TryNumber(operands[5], out var f))
        {
            matrix = new TextMatrix(a, b, c, d, e, f);
            return true;
        }
        matrix = TextMatrix.Identity;
        return false;
    }

    /// <summary>
    /// Sets the output to 0 and returns false.
    /// </summary>
    private static bool Fail(out double v) { v = 0; return false; }

    // Internal mutable state used while walking. DisplayGraphicsState is the
    // immutable public snapshot exposed to painters.
    private struct WorkState
    {
        public TextMatrix Ctm;
        public DisplayColor Fill;
        public DisplayColor Stroke;
        public double LineWidth;
        public DisplayLineCap LineCap;
        public DisplayLineJoin LineJoin;
        public IReadOnlyList<double> DashArray;
        public double DashPhase;
        public double FillAlpha;
        public double StrokeAlpha;
        public string? BlendMode;
        public int TextRenderMode;
        public IReadOnlyList<DisplayClipPath> Clip;
        public bool OverprintFill;
        public bool OverprintStroke;
        public int OverprintMode;
        public DisplaySoftMask? SoftMask;
        /// <summary>
        /// Text state is kept here so q/Q save it, but Snapshot does not copy it.
        /// </summary>
        public string? Font;
        public double FontSize;
        public double Tc;
        public double Tw;
        /// <summary>
        /// Horizontal scaling as a fraction, 1.0 meaning 100.
        /// </summary>
        public double Tz;
        /// <summary>
        /// Leading used by T*, ' and "; TD sets it to the negated vertical offset.
        /// </summary>
        public double TL;
        public double Ts;

        /// <summary>
        /// Defaults for a page: identity CTM, black fill and stroke, width 1, opaque, no clip, no
        /// font and Tz 1.
        /// </summary>
        public static WorkState Initial => new()
        {
            Ctm = TextMatrix.Identity,
            Fill = DisplayColor.Black,
            Stroke = DisplayColor.Black,
            LineWidth = 1,
            LineCap = DisplayLineCap.Butt,
            LineJoin = DisplayLineJoin.Miter,
            DashArray = Array.Empty<double>(),
            DashPhase = 0,
            FillAlpha = 1,
            StrokeAlpha = 1,
            BlendMode = null,
            TextRenderMode = 0,
            Clip = Array.Empty<DisplayClipPath>(),
            OverprintFill = false,
            OverprintStroke = false,
            OverprintMode = 0,
            Font = null,
            FontSize = 0,
            Tc = 0,
            Tw = 0,
            Tz = 1.0,
            TL = 0,
            Ts = 0
        };
    }

    /// <summary>
    /// Path-space subpath kept until painting; coordinates stay untransformed until
    /// TransformSubpaths runs.
    /// </summary>
    private sealed class WorkSubpath
    {
        public WorkSubpath(double startX, double startY)
        {
            StartX = startX;
            StartY = startY;
            Segments = new List<WorkSeg>();
        }

        public double StartX { get; }
        public double StartY { get; }
        public List<WorkSeg> Segments { get; }
        public bool Closed { get; set; }
    }

    /// <summary>
    /// A single segment type for lines and cubic curves; control points are meaningful only when
    /// IsCurve is true.
    /// </summary>
    private readonly record struct WorkSeg(
        double C1X, double C1Y, double C2X, double C2Y,
        double EndX, double EndY, bool IsCurve);

    /// <summary>
    /// A class rather than a counter value so nested walks advance the same sequence by reference.
    /// </summary>
    private sealed class ZCounter
    {
        private int _value;

        /// <summary>
        /// Returns the current value, then increments it, so the first op gets z 0.
        /// </summary>
        public int Next() => _value++;
    }
}
