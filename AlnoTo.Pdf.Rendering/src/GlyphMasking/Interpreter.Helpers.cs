/*
 * Supplies the interpreter's building blocks: operand parsing, colour and line-style conversion,
 * graphics-state snapshots, clip lists, text showing and path projection. ShowString and EndPath
 * take the shared Interp by ref, read its State and add records to its Ops list. Each record is
 * stamped with the next order number, the source index and the path name. EndPath also clears
 * every per-path field, so the next path starts empty. The parsing helpers return false on a
 * missing or non-numeric operand and set their outputs to zero, or to identity for a matrix.
 */
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Rendering;
using Strings;
using System;
using System.Collections.Generic;

namespace GlyphMasking
{
    internal static partial class Interpreter
    {
        /// <summary>
        /// Maps each corner of an [x0, y0, x1, y1] box through matrix and returns a closed
        /// four-corner clip with a false even-odd flag. Under identity, [0, 0, 100, 50] starts at
        /// (0,0) with lines to (100,0), (100,50) and (0,50). A rotating or skewing matrix gives a
        /// general quadrilateral.
        /// </summary>
        private static DisplayClipPath ClipPath(double[] rectangle, TextMatrix matrix)
        {
            var bl = matrix.Apply(rectangle[0], rectangle[1]);
            var br = matrix.Apply(rectangle[2], rectangle[1]);
            var tr = matrix.Apply(rectangle[2], rectangle[3]);
            var tl = matrix.Apply(rectangle[0], rectangle[3]);

            var segments = new List<DisplaySegment>()
            {
                new LineSegment(br.Item1, br.Item2),
                new LineSegment(tr.Item1, tr.Item2),
                new LineSegment(tl.Item1, tl.Item2),
            };
            var subpath = new DisplaySubpath(bl.Item1, bl.Item2, segments, true);
            return new DisplayClipPath(new[] { subpath }, false);
        }

        /// <summary>
        /// Copies the clips into a new array one longer, with the new clip last, and never edits
        /// the input. Saved states that share the old list therefore keep seeing it unchanged. Each
        /// new path clip or nested box adds one entry.
        /// </summary>
        private static IReadOnlyList<DisplayClipPath> AppendClip(IReadOnlyList<DisplayClipPath> clips, DisplayClipPath clip)
        {
            var result = new DisplayClipPath[clips.Count + 1];
            for (var i = 0; i < clips.Count; i++)
            {
                result[i] = clips[i];
            }

            result[result.Length - 1] = clip;
            return result;
        }

        /// <summary>
        /// Takes a snapshot of the drawing fields for one record. Font, size, spacing, leading and
        /// rise are not included; ShowString passes the text fields it needs separately and folds
        /// rise into the text matrix.
        /// </summary>
        private static DisplayGraphicsState ToGraphicsState(in State state)
        {
            return new DisplayGraphicsState(
                state.Ctm,
                state.Fill,
                state.Stroke,
                state.LineWidth,
                state.LineCap,
                state.LineJoin,
                state.DashArray,
                state.DashPhase,
                state.FillAlpha,
                state.StrokeAlpha,
                state.BlendMode,
                state.RenderingMode,
                state.Clip,
                state.FillOverprint,
                state.StrokeOverprint,
                state.OverprintMode,
                state.Mask);
        }

        /// <summary>
        /// Merges a looked-up entry into state: each gs field that has a value overwrites its
        /// target, and absent fields leave the target alone. As written, the pairs are
        /// CharacterSpacing to FillAlpha, WordSpacing to StrokeAlpha, FontName to BlendMode,
        /// Leading to LineWidth, RenderMode to LineCap and Kerning to LineJoin. DashPattern
        /// together with LineWidth sets the dash, Bold sets both overprints, Italic sets fill
        /// overprint, and Charset sets OverprintMode.
        /// </summary>
        private static void ApplyGraphicsState(ref State state, TextState gs)
        {
            if (gs.CharacterSpacing is { } fillAlphaValue)
            {
                state.FillAlpha = fillAlphaValue;
            }

            if (gs.WordSpacing is { } strokeAlphaValue)
            {
                state.StrokeAlpha = strokeAlphaValue;
            }

            if (gs.FontName is { } blendValue)
            {
                // Either of two table values clears the blend mode to null; any other string is
                // stored as is.
                state.BlendMode = blendValue == StringTable.CachedString211() || blendValue == StringTable.CachedString212() ? null : blendValue;
            }

            if (gs.Leading is { } lineWidthValue)
            {
                state.LineWidth = lineWidthValue;
            }

            if (gs.RenderMode is { } lineCapValue)
            {
                state.LineCap = ToLineCap(lineCapValue);
            }

            if (gs.Kerning is { } lineJoinValue)
            {
                state.LineJoin = ToLineJoin(lineJoinValue);
            }

            if (gs.DashPattern is { } dashValue)
            {
                state.DashArray = dashValue;
                // The phase is taken from gs.LineWidth only when a dash array is present.
                state.DashPhase = gs.LineWidth;
            }

            if (gs.Bold is { } overprintFlag)
            {
                state.StrokeOverprint = overprintFlag;
                state.FillOverprint = overprintFlag;
            }

            // Applied after the combined flag, so when both are present the fill overprint takes
            // this value and the stroke keeps the combined one.
            if (gs.Italic is { } fillOverprint)
            {
                state.FillOverprint = fillOverprint;
            }

            if (gs.Charset is { } overprintModeValue)
            {
                state.OverprintMode = overprintModeValue;
            }
        }

        /// <summary>
        /// Gives the initial colour for a newly selected space. The first three groups give black:
        /// gray 0, RGB 0,0,0 and CMYK 0,0,0,1. The pattern name gets no components. Any other name
        /// the resolver knows becomes a one-component tint at 1, and unknown names are kept as
        /// Other with no components.
        /// </summary>
        private static DisplayColor ResolveInitialDisplayColor(string name, IMaskResolver source)
        {
            if (name == StringTable.CachedString065() || name == StringTable.CachedString068())
            {
                return new DisplayColor(DisplayColorSpaceKind.DeviceGray, new double[1], null);
            }

            if (name == StringTable.CachedString069() || name == StringTable.CachedString071())
            {
                return new DisplayColor(DisplayColorSpaceKind.DeviceRgb, new double[3], null);
            }

            if (name == StringTable.CachedString066() || name == StringTable.CachedString072())
            {
                return new DisplayColor(DisplayColorSpaceKind.DeviceCmyk, new[] { 0d, 0d, 0d, 1d }, null);
            }

            if (name == StringTable.CachedString213())
            {
                return new DisplayColor(DisplayColorSpaceKind.Pattern, Array.Empty<double>(), StringTable.CachedString213());
            }

            if (source is not null && source.HasResource(name))
            {
                return new DisplayColor(DisplayColorSpaceKind.SeparationTint, new[] { 1d }, name);
            }

            return new DisplayColor(DisplayColorSpaceKind.Other, Array.Empty<double>(), name);
        }

        /// <summary>
        /// Builds the colour for a set-colour operator. A trailing name makes a Pattern colour with
        /// that name, using the numbers before it as components. Without a trailing name, the prior
        /// colour keeps its space and name and gets the new components. Non-numeric operands are
        /// skipped, so 0.2 0.4 /P1 gives a Pattern colour [0.2, 0.4] named P1.
        /// </summary>
        private static DisplayColor WithColorOperands(
            DisplayColor prior,
            IReadOnlyList<PdfObject> operands)
        {
            string pattern = null;

            var limit = operands.Count;
            if (operands.Count > 0 && operands[operands.Count - 1] is PdfName name)
            {
                pattern = name.Value;
                // The trailing name is left out of the numeric scan.
                limit--;
            }

            var list = new List<double>(limit);
            for (var i = 0; i < limit; i++)
            {
                if (TryNumber(operands[i], out var v))
                {
                    list.Add(v);
                }
            }

            if (pattern is null)
            {
                // A non-destructive copy in which only Components changes. The count is not
                // checked against the space, so two numbers on an RGB colour give a two-component
                // RGB colour.
                return prior with { Components = list };
            }

            return new DisplayColor(DisplayColorSpaceKind.Pattern, list, pattern);
        }

        /// <summary>
        /// Keeps the numeric entries in order and drops the rest, so the result can be shorter than
        /// the array.
        /// </summary>
        private static IReadOnlyList<double> ToNumbers(PdfArray array)
        {
            var result = new List<double>(array.Count);
            foreach (var element in array)
            {
                if (TryNumber(element, out var value))
                {
                    result.Add(value);
                }
            }

            return result;
        }

        /// <summary>
        /// Unknown codes, including negative ones, map to Butt.
        /// </summary>
        private static DisplayLineCap ToLineCap(int value)
        {
            return value switch
            {
                1 => DisplayLineCap.Round,
                2 => DisplayLineCap.Square,
                _ => DisplayLineCap.Butt,
            };
        }

        /// <summary>
        /// Unknown codes, including negative ones, map to Miter.
        /// </summary>
        private static DisplayLineJoin ToLineJoin(int value)
        {
            return value switch
            {
                1 => DisplayLineJoin.Round,
                2 => DisplayLineJoin.Bevel,
                _ => DisplayLineJoin.Miter,
            };
        }

        /// <summary>
        /// Accepts integer and real objects and widens integers to double. Anything else, including
        /// null, returns false with 0.
        /// </summary>
        private static bool TryNumber(PdfObject operand, out double value)
        {
            if (operand is PdfInteger integer)
            {
                value = integer.Value;
                return true;
            }

            if (operand is PdfReal real)
            {
                value = real.Value;
                return true;
            }

            value = 0d;
            return false;
        }

        /// <summary>
        /// Reads only the first operand and ignores any extras. An empty list yields false and 0
        /// through tryNumber.
        /// </summary>
        private static bool TryNumber(IReadOnlyList<PdfObject> operands, out double value)
        {
            if (operands.Count < 1)
            {
                return tryNumber(out value);
            }

            return TryNumber(operands[0], out value);
        }

        /// <summary>
        /// Both operands must parse. On any failure both outputs are reset to 0, even if the first
        /// one had parsed.
        /// </summary>
        private static bool TryNumber(IReadOnlyList<PdfObject> operands, out double x, out double y)
        {
            if (operands.Count >= 2 && TryNumber(operands[0], out x) && TryNumber(operands[1], out y))
            {
                return true;
            }

            x = y = 0;
            return false;
        }

        private static bool TryNumber(IReadOnlyList<PdfObject> operands, out double x, out double y, out double z)
        {
            if (operands.Count >= 3 && TryNumber(operands[0], out x) && TryNumber(operands[1], out y) && TryNumber(operands[2], out z))
            {
                return true;
            }

            x = y = z = 0;
            return false;
        }

        private static bool TryNumber(IReadOnlyList<PdfObject> operands, out double w, out double x, out double y, out double z)
        {
            if (operands.Count >= 4
                && TryNumber(operands[0], out w)
                && TryNumber(operands[1], out x)
                && TryNumber(operands[2], out y)
                && TryNumber(operands[3], out z))
            {
                return true;
            }

            w = x = y = z = 0;
            return false;
        }

        /// <summary>
        /// Reads six numbers a to f in order. Fewer operands, or any non-number, gives Identity and
        /// false, so callers skip the operator.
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
        /// Fixed failure result, used when the operand list is empty.
        /// </summary>
        private static bool tryNumber(out double value)
        {
            value = 0d;
            return false;
        }

        #region Text showing

        /// <summary>
        /// Emits one text record for a whole byte string and then moves Tm past it; without a font
        /// nothing happens, not even the advance. The record's matrix is the font-size-and-rise
        /// matrix, then Tm, then the CTM. For example, size 12, scale 0.5 and rise 2 give [6 0 0 12
        /// 0 2] before Tm is applied.
        /// </summary>
        private static void ShowString(ReadOnlySpan<byte> encoded, ref Interp interp)
        {
            if (interp.State.FontResource is null)
            {
                return;
            }

            var width = interp.Widths.MeasureWidth(interp.State.FontResource, encoded);
            var glyphs = encoded.Length;
            var spaces = 0;
            // Every byte counts as one glyph and each byte 32 as one space, so multi-byte codes
            // are counted per byte.
            foreach (var @byte in encoded)
            {
                if (@byte == 32)
                {
                    spaces++;
                }
            }

            // The advance below still applies when the cap stops the record from being added.
            if (interp.Ops.Count < MaxOperations)
            {
                var textRise = new TextMatrix(interp.State.FontSize * interp.State.HorizontalScale, 0, 0, interp.State.FontSize, 0, interp.State.Rise);
                textRise = textRise.Multiply(interp.Tm);
                var textMatrix = textRise.Multiply(interp.State.Ctm);

                interp.Ops.Add(new TextDisplayOp(
                    encoded.ToArray(),
                    textMatrix,
                    interp.State.FontResource,
                    interp.State.FontSize,
                    interp.State.HorizontalScale,
                    interp.State.CharSpacing,
                    interp.State.WordSpacing,
                    interp.Order.Next(),
                    interp.SourceIndex,
                    interp.Path,
                    ToGraphicsState(in interp.State)));
            }

            // The advance in text space is the width times the size, plus spacing per byte and per
            // space, all scaled horizontally. With a measured width of 2.5, size 10, 4 bytes
            // including one space, character spacing 1, word spacing 2 and scale 1, the advance is
            // 25 + 4 + 2 = 31.
            var advance = width * interp.State.FontSize
                          + interp.State.CharSpacing * glyphs
                          + interp.State.WordSpacing * spaces;
            advance *= interp.State.HorizontalScale;
            var advanceMatrix = new TextMatrix(1, 0, 0, 1, advance, 0);
            interp.Tm = advanceMatrix.Multiply(interp.Tm);
        }

        #endregion

        #region Path building

        /// <summary>
        /// ElementCount is per path and reset by EndPath, so the cap covers all subpaths of one
        /// path together. Elements past the cap are dropped silently, while the caller still
        /// updates the current point.
        /// </summary>
        private static void AddElement(SubpathBuilder subpath, Segment element, ref int count)
        {
            if (count >= MaxPathElements)
            {
                return;
            }

            subpath.Segments.Add(element);
            count++;
        }

        /// <summary>
        /// Transforms each start point and end point through ctm, and for curves only, both control
        /// points; lines ignore the stored control slots. Closed flags carry over.
        /// </summary>
        private static IReadOnlyList<DisplaySubpath> ProjectSubpaths(List<SubpathBuilder> subpaths, TextMatrix ctm)
        {
            var result = new List<DisplaySubpath>(subpaths.Count);

            foreach (var subpath in subpaths)
            {
                var (startX, startY) = ctm.Apply(subpath.X, subpath.Y);

                var segments = new List<DisplaySegment>(subpath.Segments.Count);

                foreach (var element in subpath.Segments)
                {
                    var (endX, endY) = ctm.Apply(element.X, element.Y);

                    if (element.Curve)
                    {
                        var (c1x, c1y) = ctm.Apply(element.X1, element.Y1);
                        var (c2x, c2y) = ctm.Apply(element.X2, element.Y2);
                        segments.Add(new CurveSegment(c1x, c1y, c2x, c2y, endX, endY));
                    }
                    else
                    {
                        segments.Add(new LineSegment(endX, endY));
                    }
                }

                result.Add(new DisplaySubpath(startX, startY, segments, subpath.Closed));
            }

            return result;
        }

        /// <summary>
        /// Finishes the current path. If there are subpaths and room is left, it projects them once
        /// through the CTM in force now. That geometry is reused for the paint record, the pattern
        /// shading and the clip. The clip is appended after painting, so the paint record's state
        /// lacks it and the clip record's state includes it. The path fields are cleared whether or
        /// not anything was emitted.
        /// </summary>
        private static void EndPath(PathPaint paint, bool clipping, ref Interp interp)
        {
            if (interp.Current.Count > 0 && interp.Ops.Count < MaxOperations)
            {
                var projected = ProjectSubpaths(interp.Current, interp.State.Ctm);

                if (!clipping && paint != PathPaint.None)
                {
                    interp.Ops.Add(new PathDisplayOp(projected, paint, interp.Order.Next(), interp.SourceIndex, interp.Path, ToGraphicsState(in interp.State)));

                    var fills = paint == PathPaint.Fill
                                || paint == PathPaint.EvenOddFill
                                || paint == PathPaint.FillStroke
                                || paint == PathPaint.EvenOddFillStroke;
                    // A fill with a Pattern colour also emits a shading record that carries the
                    // same geometry, flagged even-odd to match the fill rule. A pattern without a
                    // name, or stroke-only paint, adds no shading.
                    if (fills && interp.State.Fill.Kind == DisplayColorSpaceKind.Pattern)
                    {
                        var patternName = interp.State.Fill.SpaceName;
                        if (patternName is not null && interp.Ops.Count < MaxOperations)
                        {
                            var evenOdd = paint == PathPaint.EvenOddFill || paint == PathPaint.EvenOddFillStroke;
                            interp.Ops.Add(new ShadingDisplayOp(patternName, true, interp.State.Ctm, projected, evenOdd,
                                interp.Order.Next(), interp.SourceIndex, interp.Path, ToGraphicsState(in interp.State)));
                        }
                    }
                }

                // The state gains the clip even when the paint record filled the list and the clip
                // record is skipped.
                if (interp.ClipPending)
                {
                    var clip = new DisplayClipPath(projected, interp.EvenOddPending);
                    interp.State.Clip = AppendClip(interp.State.Clip, clip);
                    if (interp.Ops.Count < MaxOperations)
                    {
                        interp.Ops.Add(new ClipDisplayOp(clip, interp.Order.Next(), interp.SourceIndex, interp.Path, ToGraphicsState(in interp.State)));
                    }
                }
            }

            interp.Current = new List<SubpathBuilder>();
            interp.Subpath = null;
            interp.Cur = (0, 0);
            interp.StartPoint = (0, 0);
            interp.ElementCount = 0;
            interp.ClipPending = false;
            interp.EvenOddPending = false;
        }

        #endregion
    }
}
