/*
 * Walks a list of parsed content operations once, updating graphics, text and path state, and
 * appends display records for paths, clips, text, images and shadings to one output list. Both
 * public Run overloads start from the default state, one with a caller-given starting CTM, and
 * hand off to the private Run. The private Run also calls itself for named resources that resolve
 * to nested operation lists. Nested runs share the output list and the order counter, so records
 * from every level form one increasing sequence. Classify maps each operator name to an
 * OperatorKind, and the loop ignores unknown operators and most operators whose operands don't
 * match. Output stops at MaxOperations records, counted across all nesting levels.
 */
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Rendering;
using Strings;
using System.Collections.Generic;

namespace GlyphMasking
{
    internal static partial class Interpreter
    {
        /// <summary>
        /// Interprets operations from the default state (identity CTM, black fill and stroke, line
        /// width 1) and returns the records in emission order. A null source turns off
        /// graphics-state dictionaries, named-resource expansion and resource-known colour spaces.
        /// widths is consulted only when text is shown with a font set.
        /// </summary>
        public static IReadOnlyList<DisplayOp> Run(
            IReadOnlyList<ContentOperation> operations,
            IGlyphWidthSource widths,
            IMaskResolver source)
        {
            // Each call gets a fresh list and counter, so order numbers start at 0. Depth is 0 and
            // there is no path name. A sourceIndex of -1 makes each record carry its own top-level
            // operation index.
            var ops = new List<DisplayOp>();
            Run(operations, widths, source, ops, new OrderCounter(), State.Initial, 0, null, -1);
            return ops;
        }

        /// <summary>
        /// Same as the other overload, except the initial CTM is initialTm; every other field
        /// starts from State.Initial.
        /// </summary>
        public static IReadOnlyList<DisplayOp> Run(
            IReadOnlyList<ContentOperation> operations,
            IGlyphWidthSource widths,
            IMaskResolver source,
            TextMatrix initialTm)
        {
            var ops = new List<DisplayOp>();
            // Initial builds a new value on each get, so setting Ctm here affects only this run.
            var state = State.Initial;
            state.Ctm = initialTm;
            Run(operations, widths, source, ops, new OrderCounter(), state, 0, null, -1);
            return ops;
        }

        /// <summary>
        /// Core loop, also entered recursively for nested operation lists. state arrives by value,
        /// so changes made in a nested run never flow back to the caller. ops and order are shared
        /// references, so all levels write one list with one sequence. path names the nested
        /// resource (null at top level). A non-negative sourceIndex pins every record to the
        /// invoking operation's index instead of the local one.
        /// </summary>
        private static void Run(
            IReadOnlyList<ContentOperation> operations,
            IGlyphWidthSource widths,
            IMaskResolver source,
            List<DisplayOp> ops,
            OrderCounter order,
            State state,
            int depth,
            string path,
            int sourceIndex)
        {
            // Per-run working state. ShowString and EndPath take it by ref, so their changes to
            // State, Tm and the path fields persist here.
            Interp interp = default;
            interp.Widths = widths;
            interp.Ops = ops;
            interp.Order = order;
            interp.Path = path;
            interp.State = state;

            // The save/restore stack is local to this run, so a restore inside a nested run can't
            // pop states saved by its caller. Saves left unmatched when the run ends are simply
            // dropped.
            var stack = new Stack<State>();
            // Tm moves forward as text is shown. tlm, kept here as a local, holds the start of the
            // current line, and only this loop's line operators read or set it.
            interp.Tm = TextMatrix.Identity;
            var tlm = TextMatrix.Identity;

            // Current collects the subpaths of the path being built. Subpath is the one that
            // segments append to, and it stays null until a move or rectangle.
            interp.Current = new List<SubpathBuilder>();
            interp.Subpath = null;
            interp.Cur = (0, 0);
            interp.StartPoint = (0, 0);
            interp.ElementCount = 0;
            interp.ClipPending = false;
            interp.EvenOddPending = false;

            interp.SourceIndex = sourceIndex < 0 ? 0 : sourceIndex;

            // The loop stops once the shared list reaches MaxOperations. In a nested run, that
            // also ends the caller's loop at its next check.
            for (var i = 0; i < operations.Count && interp.Ops.Count < MaxOperations; i++)
            {
                var operation = operations[i];
                // Top-level runs tag each record with the operation's own position, so the fifth
                // operation gives 4. Nested runs keep the invoking operation's index for all their
                // records.
                interp.SourceIndex = sourceIndex < 0 ? i : sourceIndex;
                var operands = operation.Operands;

                switch (Classify(operation.Operator))
                {
                    case OperatorKind.SaveGraphicsState:
                        // State is a struct, so Push stores a copy and later edits don't touch it.
                        // Clip is shared by reference, but AppendClip always builds a new array,
                        // so a saved clip list is never altered.
                        stack.Push(interp.State);
                        break;
                    case OperatorKind.RestoreGraphicsState:
                        // A restore with nothing saved is ignored instead of throwing on an empty
                        // stack.
                        if (stack.Count > 0)
                        {
                            interp.State = stack.Pop();
                        }

                        break;
                    case OperatorKind.ConcatenateMatrix:
                        if (TryMatrix(operands, out var matrix))
                        {
                            // The new matrix goes in front of the current CTM. Paths are projected
                            // only when painted, so the change reaches a path still being built
                            // when it is painted.
                            interp.State.Ctm = matrix.Multiply(interp.State.Ctm);
                        }

                        break;
                    case OperatorKind.SetLineWidth:
                        if (TryNumber(operands, out var lineWidth))
                        {
                            interp.State.LineWidth = lineWidth;
                        }

                        break;
                    case OperatorKind.SetLineCap:
                        if (TryNumber(operands, out var cap))
                        {
                            // The cast truncates, so 1.9 becomes 1 (Round). Any value other than 1
                            // or 2 becomes Butt.
                            interp.State.LineCap = ToLineCap((int)cap);
                        }

                        break;
                    case OperatorKind.SetLineJoin:
                        if (TryNumber(operands, out var join))
                        {
                            // Truncated the same way as the cap; any value other than 1 or 2
                            // becomes Miter.
                            interp.State.LineJoin = ToLineJoin((int)join);
                        }

                        break;
                    case OperatorKind.SetDashPattern:
                        // Needs an array followed by a number phase. Non-numeric array entries are
                        // dropped, so an array of 3, a name and 2 yields [3, 2].
                        if (operands.Count >= 2 && operands[0] is PdfArray dashArray && TryNumber(operands[1], out var phase))
                        {
                            interp.State.DashArray = ToNumbers(dashArray);
                            interp.State.DashPhase = phase;
                        }

                        break;
                    case OperatorKind.SetGraphicsStateDictionary:
                        // Needs a resolver and a name operand. A matching entry is merged field by
                        // field, and then the soft mask is looked up with the CTM in force at that
                        // point. When no mask is found, the existing mask stays.
                        if (source is not null && operands.Count >= 1 && operands[0] is PdfName gsName)
                        {
                            var graphicsState = source.FindPattern(gsName.Value);
                            if (graphicsState.HasValue)
                            {
                                ApplyGraphicsState(ref interp.State, graphicsState.Value);
                            }

                            if (source.TryGetSoftMask(gsName.Value, interp.State.Ctm, out var mask))
                            {
                                interp.State.Mask = mask;
                            }
                        }

                        break;
                    case OperatorKind.SetGrayFill:
                        if (TryNumber(operands, out var grayFill))
                        {
                            // The gray value becomes a one-component DeviceGray colour, so 0.5
                            // gives [0.5]. Values are not clamped.
                            interp.State.Fill = new DisplayColor(DisplayColorSpaceKind.DeviceGray, new[] { grayFill }, null);
                        }

                        break;
                    case OperatorKind.SetGrayStroke:
                        if (TryNumber(operands, out var grayStroke))
                        {
                            interp.State.Stroke = new DisplayColor(DisplayColorSpaceKind.DeviceGray, new[] { grayStroke }, null);
                        }

                        break;
                    case OperatorKind.SetRgbFill:
                        if (TryNumber(operands, out var rf, out var gf, out var bf))
                        {
                            // All three components must be numbers; with two or fewer, the fill
                            // stays as it was.
                            interp.State.Fill = new DisplayColor(DisplayColorSpaceKind.DeviceRgb, new[] { rf, gf, bf }, null);
                        }

                        break;
                    case OperatorKind.SetRgbStroke:
                        if (TryNumber(operands, out var rs, out var gs, out var bs))
                        {
                            interp.State.Stroke = new DisplayColor(DisplayColorSpaceKind.DeviceRgb, new[] { rs, gs, bs }, null);
                        }

                        break;
                    case OperatorKind.SetCmykFill:
                        if (TryNumber(operands, out var cf, out var mf, out var yf, out var kf))
                        {
                            interp.State.Fill = new DisplayColor(DisplayColorSpaceKind.DeviceCmyk, new[] { cf, mf, yf, kf }, null);
                        }

                        break;
                    case OperatorKind.SetCmykStroke:
                        if (TryNumber(operands, out var cs, out var ms, out var ys, out var ks))
                        {
                            interp.State.Stroke = new DisplayColor(DisplayColorSpaceKind.DeviceCmyk, new[] { cs, ms, ys, ks }, null);
                        }

                        break;
                    case OperatorKind.SetColorSpaceFill:
                        if (operands.Count >= 1 && operands[0] is PdfName csFill)
                        {
                            // Selecting a space resets the colour to that space's initial value
                            // and discards earlier components.
                            interp.State.Fill = ResolveInitialDisplayColor(csFill.Value, source);
                        }

                        break;
                    case OperatorKind.SetColorSpaceStroke:
                        if (operands.Count >= 1 && operands[0] is PdfName csStroke)
                        {
                            interp.State.Stroke = ResolveInitialDisplayColor(csStroke.Value, source);
                        }

                        break;
                    case OperatorKind.SetColorFill:
                        // The new components replace those of the current fill and keep its space,
                        // and a trailing name switches to a pattern colour. This runs even with no
                        // operands, which leaves an empty component list.
                        interp.State.Fill = WithColorOperands(interp.State.Fill, operands);
                        break;
                    case OperatorKind.SetColorStroke:
                        interp.State.Stroke = WithColorOperands(interp.State.Stroke, operands);
                        break;
                    case OperatorKind.MoveTo:
                        // A new subpath starts only below MaxSubpaths. Past that cap the move is
                        // ignored, and later segments keep extending the previous subpath, if
                        // there is one.
                        if (TryNumber(operands, out var mx, out var my) && interp.Current.Count < MaxSubpaths)
                        {
                            interp.Subpath = new SubpathBuilder(mx, my);
                            interp.Current.Add(interp.Subpath);
                            interp.Cur = (mx, my);
                            interp.StartPoint = (mx, my);
                        }

                        break;
                    case OperatorKind.LineTo:
                        // Segments need an open subpath, so a line before any move, or after a
                        // path-ending operator cleared Subpath, is dropped. Straight segments
                        // store zeros in the control-point slots.
                        if (interp.Subpath is not null && TryNumber(operands, out var lx, out var ly))
                        {
                            AddElement(interp.Subpath, new Segment(0, 0, 0, 0, lx, ly, false), ref interp.ElementCount);
                            interp.Cur = (lx, ly);
                        }

                        break;
                    case OperatorKind.CurveTo:
                        // All six operands must be numbers: the first four are the two control
                        // points, and the last two are the end point, which becomes the current
                        // point.
                        if (interp.Subpath is not null && operands.Count >= 6
                            && TryNumber(operands[0], out var c1x)
                            && TryNumber(operands[1], out var c1y)
                            && TryNumber(operands[2], out var c2x)
                            && TryNumber(operands[3], out var c2y)
                            && TryNumber(operands[4], out var ex)
                            && TryNumber(operands[5], out var ey))
                        {
                            AddElement(interp.Subpath, new Segment(c1x, c1y, c2x, c2y, ex, ey, true), ref interp.ElementCount);
                            interp.Cur = (ex, ey);
                        }

                        break;
                    case OperatorKind.CurveToInitialReplicated:
                        if (interp.Subpath is not null && operands.Count >= 4
                            && TryNumber(operands[0], out var v2x)
                            && TryNumber(operands[1], out var v2y)
                            && TryNumber(operands[2], out var v3x)
                            && TryNumber(operands[3], out var v3y))
                        {
                            // The first control point is the current point. From (0,0) with
                            // operands 10 10 20 0, the controls are (0,0) and (10,10) and the
                            // segment ends at (20,0).
                            AddElement(interp.Subpath, new Segment(interp.Cur.X, interp.Cur.Y, v2x, v2y, v3x, v3y, true), ref interp.ElementCount);
                            interp.Cur = (v3x, v3y);
                        }

                        break;
                    case OperatorKind.CurveToFinalReplicated:
                        if (interp.Subpath is not null && operands.Count >= 4
                            && TryNumber(operands[0], out var v1x)
                            && TryNumber(operands[1], out var v1y)
                            && TryNumber(operands[2], out var ev3x)
                            && TryNumber(operands[3], out var ev3y))
                        {
                            // The second control point repeats the end point, so operands 5 5 20 0
                            // give controls (5,5) and (20,0) and end at (20,0).
                            AddElement(interp.Subpath, new Segment(v1x, v1y, ev3x, ev3y, ev3x, ev3y, true), ref interp.ElementCount);
                            interp.Cur = (ev3x, ev3y);
                        }

                        break;
                    case OperatorKind.ClosePath:
                        // Marks the subpath closed and moves the current point back to its start,
                        // which a following v then uses as a control point. No segment is added
                        // for the closing edge.
                        if (interp.Subpath is not null)
                        {
                            interp.Subpath.Closed = true;
                            interp.Cur = interp.StartPoint;
                        }

                        break;
                    case OperatorKind.Rectangle:
                        // Builds a closed four-corner subpath in one step. For example, 10 20 30
                        // 40 starts at (10,20) and adds lines to (40,20), (40,60) and (10,60).
                        // Negative sizes are used as given, and the three segments count toward
                        // MaxPathElements.
                        if (TryNumber(operands, out var rx, out var ry, out var rw, out var rh) && interp.Current.Count < MaxSubpaths)
                        {
                            var rectangle = new SubpathBuilder(rx, ry);
                            AddElement(rectangle, new Segment(0, 0, 0, 0, rx + rw, ry, false), ref interp.ElementCount);
                            AddElement(rectangle, new Segment(0, 0, 0, 0, rx + rw, ry + rh, false), ref interp.ElementCount);
                            AddElement(rectangle, new Segment(0, 0, 0, 0, rx, ry + rh, false), ref interp.ElementCount);
                            rectangle.Closed = true;
                            interp.Current.Add(rectangle);
                            // The rectangle becomes the open subpath, so a following line extends
                            // it from its start corner.
                            interp.Subpath = rectangle;
                            interp.Cur = (rx, ry);
                            interp.StartPoint = (rx, ry);
                        }

                        break;
                    case OperatorKind.EndPath:
                        // Passing clipping true means nothing is painted. If a clip operator came
                        // first, the path still becomes a clip, and in every case the path is then
                        // discarded.
                        EndPath(PathPaint.None, clipping: true, ref interp);
                        break;
                    case OperatorKind.Stroke:
                        EndPath(PathPaint.Stroke, clipping: false, ref interp);
                        break;
                    case OperatorKind.CloseStroke:
                        // Closing before EndPath sets the projected subpath's Closed flag for the
                        // stroke. The other close-and-paint operators below do the same.
                        if (interp.Subpath is not null)
                        {
                            interp.Subpath.Closed = true;
                        }

                        EndPath(PathPaint.Stroke, clipping: false, ref interp);
                        break;
                    case OperatorKind.Fill:
                    case OperatorKind.FillCompatibility:
                        // Both fill operator spellings are handled identically.
                        EndPath(PathPaint.Fill, clipping: false, ref interp);
                        break;
                    case OperatorKind.FillEvenOdd:
                        EndPath(PathPaint.EvenOddFill, clipping: false, ref interp);
                        break;
                    case OperatorKind.FillStroke:
                        EndPath(PathPaint.FillStroke, clipping: false, ref interp);
                        break;
                    case OperatorKind.CloseFillStroke:
                        if (interp.Subpath is not null)
                        {
                            interp.Subpath.Closed = true;
                        }

                        EndPath(PathPaint.FillStroke, clipping: false, ref interp);
                        break;
                    case OperatorKind.FillStrokeEvenOdd:
                        EndPath(PathPaint.EvenOddFillStroke, clipping: false, ref interp);
                        break;
                    case OperatorKind.CloseFillStrokeEvenOdd:
                        if (interp.Subpath is not null)
                        {
                            interp.Subpath.Closed = true;
                        }

                        EndPath(PathPaint.EvenOddFillStroke, clipping: false, ref interp);
                        break;
                    case OperatorKind.ClipNonZero:
                        // A clip operator only arms flags; the clip is built at the next
                        // path-ending operator, after any painting there. A second clip operator
                        // before that point just overwrites the chosen rule.
                        interp.ClipPending = true;
                        interp.EvenOddPending = false;
                        break;
                    case OperatorKind.ClipEvenOdd:
                        interp.ClipPending = true;
                        interp.EvenOddPending = true;
                        break;
                    case OperatorKind.BeginText:
                        // Resets both text matrices; font, spacing and other text fields in State
                        // carry over.
                        interp.Tm = TextMatrix.Identity;
                        tlm = TextMatrix.Identity;
                        break;
                    case OperatorKind.SetTextFont:
                        if (operands.Count >= 2 && operands[0] is PdfName fontName && TryNumber(operands[1], out var size))
                        {
                            // Font and size change together; if the size is not a number, neither
                            // changes.
                            interp.State.FontResource = fontName.Value;
                            interp.State.FontSize = size;
                        }

                        break;
                    case OperatorKind.SetCharacterSpacing:
                        if (TryNumber(operands, out var charSpacing))
                        {
                            interp.State.CharSpacing = charSpacing;
                        }

                        break;
                    case OperatorKind.SetWordSpacing:
                        if (TryNumber(operands, out var wordSpacing))
                        {
                            interp.State.WordSpacing = wordSpacing;
                        }

                        break;
                    case OperatorKind.SetHorizontalScaling:
                        if (TryNumber(operands, out var scale))
                        {
                            // The operand is a percentage: 100 gives 1.0 and 50 gives 0.5.
                            interp.State.HorizontalScale = scale / 100d;
                        }

                        break;
                    case OperatorKind.SetTextLeading:
                        if (TryNumber(operands, out var leading))
                        {
                            interp.State.Leading = leading;
                        }

                        break;
                    case OperatorKind.SetTextRise:
                        if (TryNumber(operands, out var rise))
                        {
                            interp.State.Rise = rise;
                        }

                        break;
                    case OperatorKind.SetTextRenderingMode:
                        if (TryNumber(operands, out var mode))
                        {
                            // The mode is truncated to int and reaches output only through the
                            // graphics-state snapshot; ShowString does not branch on it.
                            interp.State.RenderingMode = (int)mode;
                        }

                        break;
                    case OperatorKind.TextMove:
                        if (TryNumber(operands, out var tx, out var ty))
                        {
                            // Moves the line start and resets Tm to it, which drops any advance
                            // from earlier text. Starting from identity, moves of 10 20 and then 5
                            // 0 put the line start at (15, 20).
                            tlm = new TextMatrix(1, 0, 0, 1, tx, ty).Multiply(tlm);
                            interp.Tm = tlm;
                        }

                        break;
                    case OperatorKind.TextMoveSetLeading:
                        if (TryNumber(operands, out var mtx, out var mty))
                        {
                            // Leading becomes the negated y offset, so 0 -14 gives a leading of 14
                            // and later next-line steps go down 14.
                            interp.State.Leading = -mty;
                            tlm = new TextMatrix(1, 0, 0, 1, mtx, mty).Multiply(tlm);
                            interp.Tm = tlm;
                        }

                        break;
                    case OperatorKind.SetTextMatrix:
                        if (TryMatrix(operands, out var absolute))
                        {
                            // Replaces both matrices outright; nothing is concatenated.
                            interp.Tm = absolute;
                            tlm = absolute;
                        }

                        break;
                    case OperatorKind.NextLine:
                        // Steps down by the leading from the line start, not from where the last
                        // text ended. With a leading of 0, this only resets Tm to the line start.
                        tlm = new TextMatrix(1, 0, 0, 1, 0, -interp.State.Leading).Multiply(tlm);
                        interp.Tm = tlm;
                        break;
                    case OperatorKind.ShowText:
                        // The bytes are passed on undecoded, and ShowString counts each byte as
                        // one glyph.
                        if (operands.Count >= 1 && operands[0] is PdfString shownText)
                        {
                            ShowString(shownText.Bytes.Span, ref interp);
                        }

                        break;
                    case OperatorKind.ShowTextArray:
                        if (operands.Count >= 1 && operands[0] is PdfArray textArray)
                        {
                            foreach (var item in textArray)
                            {
                                // Checked for every element, because each string can add a record.
                                if (interp.Ops.Count >= MaxOperations)
                                {
                                    break;
                                }

                                if (item is PdfString arrayString)
                                {
                                    ShowString(arrayString.Bytes.Span, ref interp);
                                }
                                else if (TryNumber(item, out var adjustment))
                                {
                                    // A number shifts Tm by thousandths of the font size, scaled
                                    // horizontally and with its sign flipped. At size 12 and scale
                                    // 1, an adjustment of 250 gives dx = -3.
                                    var dx = -adjustment / 1000.0 * interp.State.FontSize * interp.State.HorizontalScale;
                                    var shift = new TextMatrix(1, 0, 0, 1, dx, 0);
                                    interp.Tm = shift.Multiply(interp.Tm);
                                }
                            }
                        }

                        break;
                    case OperatorKind.MoveShowText:
                        if (operands.Count >= 1 && operands[0] is PdfString nextText)
                        {
                            // Takes the same next-line step as the operator with no operands, then
                            // shows the string from the new line start.
                            tlm = new TextMatrix(1, 0, 0, 1, 0, -interp.State.Leading).Multiply(tlm);
                            interp.Tm = tlm;
                            ShowString(nextText.Bytes.Span, ref interp);
                        }

                        break;
                    case OperatorKind.SetSpacingMoveShowText:
                        if (operands.Count >= 3
                            && TryNumber(operands[0], out var spacing)
                            && TryNumber(operands[1], out var newLeading)
                            && operands[2] is PdfString spacedText)
                        {
                            // Operand 0 is stored as word spacing and operand 1 as character
                            // spacing before the line step. Both values persist after the string
                            // is shown.
                            interp.State.WordSpacing = spacing;
                            interp.State.CharSpacing = newLeading;
                            tlm = new TextMatrix(1, 0, 0, 1, 0, -interp.State.Leading).Multiply(tlm);
                            interp.Tm = tlm;
                            ShowString(spacedText.Bytes.Span, ref interp);
                        }

                        break;
                    case OperatorKind.InvokeNamedObject:
                        if (operands.Count >= 1 && operands[0] is PdfName objectName)
                        {
                            var invoked = false;
                            // Expansion needs a resolver and stops at MaxFormDepth. The top level
                            // is depth 0, so nesting reaches at most 16 levels, and deeper
                            // references fall through to an image record.
                            if (source is not null && depth < MaxFormDepth)
                            {
                                var child = source.FindNamedResource(objectName.Value);
                                if (child.HasValue)
                                {
                                    var resources = child.Value;
                                    invoked = true;
                                    try
                                    {
                                        // The child gets a copy of the current state, with the
                                        // resource's matrix placed in front of the CTM. The
                                        // parent's state is unchanged after the child returns.
                                        var childState = interp.State;
                                        childState.Ctm = resources.TextMatrix.Multiply(interp.State.Ctm);
                                        var bbox = resources.BoundingBox;
                                        // A four-number box is mapped through the child's CTM and
                                        // added as one more clip after the existing ones. Boxes of
                                        // any other length add no clip.
                                        if (bbox is not null && bbox.Length == 4)
                                        {
                                            childState.Clip = AppendClip(interp.State.Clip, ClipPath(bbox, childState.Ctm));
                                        }

                                        // The child shares ops and order and uses the resource's
                                        // own width source. It tags every record with this
                                        // operation's index and the resource name.
                                        Run(resources.Operations, resources.WidthSource, source, interp.Ops, interp.Order, childState, depth + 1, resources.Name, interp.SourceIndex);
                                    }
                                    finally
                                    {
                                        // Runs whether the nested run completes or throws, so
                                        // Reset follows every resource that was found.
                                        source.Reset();
                                    }
                                }
                            }

                            // A name that doesn't resolve, or any name when expansion isn't
                            // possible, becomes an image record carrying the name, the CTM and a
                            // false flag.
                            if (!invoked && interp.Ops.Count < MaxOperations)
                            {
                                interp.Ops.Add(new ImageDisplayOp(objectName.Value, false, interp.State.Ctm, null,
                                    interp.Order.Next(), interp.SourceIndex, interp.Path, ToGraphicsState(in interp.State)));
                            }
                        }
                        break;
                    case OperatorKind.EndInlineImage:
                        // An inline image carries its dictionary instead of a name, and its flag
                        // is true.
                        if (operands.Count >= 1 && operands[0] is PdfDictionary inlineDictionary && interp.Ops.Count < MaxOperations)
                        {
                            interp.Ops.Add(new ImageDisplayOp(null, true, interp.State.Ctm,
                                inlineDictionary, interp.Order.Next(), interp.SourceIndex, interp.Path, ToGraphicsState(in interp.State)));
                        }
                        break;
                    case OperatorKind.PaintShading:
                        if (operands.Count >= 1 && operands[0] is PdfName shadingName && interp.Ops.Count < MaxOperations)
                        {
                            // A direct shading paint has no path geometry and a false even-odd
                            // flag, unlike the pattern-fill shading that EndPath emits.
                            interp.Ops.Add(new ShadingDisplayOp(shadingName.Value, false, interp.State.Ctm, null, false,
                                interp.Order.Next(), interp.SourceIndex, interp.Path, ToGraphicsState(in interp.State)));
                        }

                        break;
                }
            }

        }

        /// <summary>
        /// One member per operator the loop handles. None has no case in the switch, so unknown
        /// names have no effect.
        /// </summary>
        private enum OperatorKind
        {
            None,
            SaveGraphicsState,
            RestoreGraphicsState,
            ConcatenateMatrix,
            SetLineWidth,
            SetLineCap,
            SetLineJoin,
            SetDashPattern,
            SetGraphicsStateDictionary,
            SetGrayFill,
            SetGrayStroke,
            SetRgbFill,
            SetRgbStroke,
            SetCmykFill,
            SetCmykStroke,
            SetColorSpaceFill,
            SetColorSpaceStroke,
            SetColorFill,
            SetColorStroke,
            MoveTo,
            LineTo,
            CurveTo,
            CurveToInitialReplicated,
            CurveToFinalReplicated,
            ClosePath,
            Rectangle,
            EndPath,
            Stroke,
            CloseStroke,
            Fill,
            FillCompatibility,
            FillEvenOdd,
            FillStroke,
            CloseFillStroke,
            FillStrokeEvenOdd,
            CloseFillStrokeEvenOdd,
            ClipNonZero,
            ClipEvenOdd,
            BeginText,
            SetTextFont,
            SetCharacterSpacing,
            SetWordSpacing,
            SetHorizontalScaling,
            SetTextLeading,
            SetTextRise,
            SetTextRenderingMode,
            TextMove,
            TextMoveSetLeading,
            SetTextMatrix,
            NextLine,
            ShowText,
            ShowTextArray,
            MoveShowText,
            SetSpacingMoveShowText,
            InvokeNamedObject,
            EndInlineImage,
            PaintShading,
        }

        /// <summary>
        /// Maps an operator name to its kind, and a null name gives None. One-character names go
        /// through a character switch. Longer names are compared in order against string-table
        /// entries, using ordinal, case-sensitive equality, and the first match wins. Two separate
        /// entries lead to SetColorFill and two to SetColorStroke, and anything unmatched gives
        /// None.
        /// </summary>
        private static OperatorKind Classify(string name)
        {
            if (name is null)
            {
                return OperatorKind.None;
            }

            // Case matters here: 'B' fills and strokes, while 'b' closes the path first.
            if (name.Length == 1)
            {
                return name[0] switch
                {
                    '"' => OperatorKind.SetSpacingMoveShowText,
                    '\'' => OperatorKind.MoveShowText,
                    'B' => OperatorKind.FillStroke,
                    'F' => OperatorKind.FillCompatibility,
                    'G' => OperatorKind.SetGrayStroke,
                    'J' => OperatorKind.SetLineCap,
                    'K' => OperatorKind.SetCmykStroke,
                    'Q' => OperatorKind.RestoreGraphicsState,
                    'S' => OperatorKind.Stroke,
                    'W' => OperatorKind.ClipNonZero,
                    'b' => OperatorKind.CloseFillStroke,
                    'c' => OperatorKind.CurveTo,
                    'd' => OperatorKind.SetDashPattern,
                    'f' => OperatorKind.Fill,
                    'g' => OperatorKind.SetGrayFill,
                    'h' => OperatorKind.ClosePath,
                    'j' => OperatorKind.SetLineJoin,
                    'k' => OperatorKind.SetCmykFill,
                    'l' => OperatorKind.LineTo,
                    'm' => OperatorKind.MoveTo,
                    'n' => OperatorKind.EndPath,
                    'q' => OperatorKind.SaveGraphicsState,
                    's' => OperatorKind.CloseStroke,
                    'v' => OperatorKind.CurveToInitialReplicated,
                    'w' => OperatorKind.SetLineWidth,
                    'y' => OperatorKind.CurveToFinalReplicated,
                    _ => OperatorKind.None,
                };
            }

            if (name == StringTable.CachedString179())
            {
                return OperatorKind.ConcatenateMatrix;
            }

            if (name == StringTable.CachedString180())
            {
                return OperatorKind.SetTextMatrix;
            }

            if (name == StringTable.CachedString181())
            {
                return OperatorKind.SetGraphicsStateDictionary;
            }

            if (name == StringTable.CachedString182())
            {
                return OperatorKind.SetColorSpaceFill;
            }

            if (name == StringTable.CachedString183())
            {
                return OperatorKind.SetTextRise;
            }

            if (name == StringTable.CachedString184())
            {
                return OperatorKind.SetRgbFill;
            }

            if (name == StringTable.CachedString185())
            {
                return OperatorKind.SetRgbStroke;
            }

            if (name == StringTable.CachedString186())
            {
                return OperatorKind.SetColorSpaceStroke;
            }

            if (name == StringTable.CachedString187())
            {
                return OperatorKind.SetColorFill;
            }

            if (name == StringTable.CachedString188())
            {
                return OperatorKind.SetCharacterSpacing;
            }

            if (name == StringTable.CachedString189())
            {
                return OperatorKind.SetColorStroke;
            }

            if (name == StringTable.CachedString190())
            {
                return OperatorKind.Rectangle;
            }

            if (name == StringTable.CachedString191())
            {
                return OperatorKind.FillEvenOdd;
            }

            if (name == StringTable.CachedString192())
            {
                return OperatorKind.FillStrokeEvenOdd;
            }

            if (name == StringTable.CachedString193())
            {
                return OperatorKind.CloseFillStrokeEvenOdd;
            }

            if (name == StringTable.CachedString194())
            {
                return OperatorKind.ClipEvenOdd;
            }

            if (name == StringTable.CachedString195())
            {
                return OperatorKind.NextLine;
            }

            if (name == StringTable.CachedString196())
            {
                return OperatorKind.BeginText;
            }

            if (name == StringTable.CachedString197())
            {
                return OperatorKind.SetTextFont;
            }

            if (name == StringTable.CachedString198())
            {
                return OperatorKind.SetWordSpacing;
            }

            if (name == StringTable.CachedString199())
            {
                return OperatorKind.SetHorizontalScaling;
            }

            if (name == StringTable.CachedString200())
            {
                return OperatorKind.SetTextLeading;
            }

            if (name == StringTable.CachedString201())
            {
                return OperatorKind.SetTextRenderingMode;
            }

            if (name == StringTable.CachedString202())
            {
                return OperatorKind.TextMove;
            }

            if (name == StringTable.CachedString203())
            {
                return OperatorKind.TextMoveSetLeading;
            }

            if (name == StringTable.CachedString204())
            {
                return OperatorKind.ShowText;
            }

            if (name == StringTable.CachedString205())
            {
                return OperatorKind.ShowTextArray;
            }

            if (name == StringTable.CachedString206())
            {
                return OperatorKind.InvokeNamedObject;
            }

            if (name == StringTable.CachedString207())
            {
                return OperatorKind.EndInlineImage;
            }

            if (name == StringTable.CachedString208())
            {
                return OperatorKind.PaintShading;
            }

            // These last two entries map to kinds that earlier checks already return.
            if (name == StringTable.CachedString209())
            {
                return OperatorKind.SetColorFill;
            }

            if (name == StringTable.CachedString210())
            {
                return OperatorKind.SetColorStroke;
            }

            return OperatorKind.None;
        }
    }
}
