/*
 * Walks PDF content operations and records what they draw: image placements, inline images, and
 * vector paths whose points are already in device space. Walk sets up output lists, an ordinal
 * counter and an initial graphics state, then hands them to Run. Run tracks a q/Q stack, the path
 * being built and a pending clip flag, and emits each path when a painting operator ends it. On
 * Do, Run calls itself for a Form XObject that the source can enter, sharing the same output lists
 * and counter. Element, point, subpath and nesting caps bound the work, and an optional limit
 * rectangle drops anything outside it.
 */
namespace AlnoTo.Pdf.Content
{
    using AlnoTo.Pdf.Objects;

    /// <summary>Reads content operations into the image placements and vector paths they draw, in device space.</summary>
    public static class GraphicsContentWalker
    {
        /// <summary>The deepest Form XObject nesting that is followed.</summary>
        public const int MaxXObjectDepth = 16;

        /// <summary>The cap on the placements and paths collected from one page.</summary>
        public const int MaxElements = 500000;

        /// <summary>The cap on the points remembered for one path.</summary>
        public const int MaxPointsPerPath = 100000;

        /// <summary>The cap on the subpaths kept for one path.</summary>
        public const int MaxSubpathsPerPath = 50000;

        /// <summary>Reads the operations into the image placements and vector paths they name, with
        /// the matrix in force at each.</summary>
        /// <param name="operations">The content operations.</param>
        /// <returns>The placements and vector paths.</returns>
        public static GraphicsContent Walk(System.Collections.Generic.IReadOnlyList<ContentOperation> operations)
        {
            // Without a form source, every Do with a name operand is treated as a placement and no
            // form is entered.
            return Walk(operations, null);
        }

        /// <summary>Reads the operations into the image placements and vector paths they name, with
        /// the matrix in force at each, entering Form XObjects through the source.</summary>
        /// <param name="operations">The content operations.</param>
        /// <param name="forms">The source of Form XObjects.</param>
        /// <returns>The placements and vector paths.</returns>
        public static GraphicsContent Walk(System.Collections.Generic.IReadOnlyList<ContentOperation> operations, IGraphicsFormXObjectSource forms)
        {
            System.Collections.Generic.List<XObjectPlacement> placements = new();
            System.Collections.Generic.List<InlineImagePlacement> inline = new();
            System.Collections.Generic.List<VectorPath> paths = new();
            // The top-level call starts at depth 0 with no path and an operation index of -1, so
            // each operation reports its own index. The limit starts as Rect.Empty and is only
            // narrowed by form bounding boxes.
            Run(
                operations,
                forms,
                placements,
                inline,
                paths,
                new OrdinalCounter(),
                GraphicsState.CreateInitial(),
                0,
                null,
                -1,
                global::Encryption.Rect.Empty);
            return new GraphicsContent(placements, inline, paths);
        }

        /// <summary>
        /// Runs one operation list, recursing for entered forms. The output lists and the counter
        /// are shared with every nested call, so ordinals give the drawing order across all forms.
        /// The state stack, path buffers and clip flag are local, so a form cannot unbalance its
        /// caller's q/Q or leave it a half-built path.
        /// </summary>
        private static void Run(
            System.Collections.Generic.IReadOnlyList<ContentOperation> operations,
            IGraphicsFormXObjectSource forms,
            System.Collections.Generic.List<XObjectPlacement> placements,
            System.Collections.Generic.List<InlineImagePlacement> inline,
            System.Collections.Generic.List<VectorPath> paths,
            OrdinalCounter sequence,
            GraphicsState state,
            int depth,
            string path,
            int operationIndex,
            global::Encryption.Rect limit)
        {
            // GraphicsState is a struct, so Push stores a copy, and later changes to state do not
            // alter the saved entry.
            System.Collections.Generic.Stack<GraphicsState> states = new();
            // Subpaths of the path under construction, in user space. They are transformed only
            // when the path is painted.
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double>>> subpaths = new();
            System.Collections.Generic.List<System.ValueTuple<double, double>> current = null;
            System.ValueTuple<double, double> position = (0d, 0d);
            System.ValueTuple<double, double> start = (0d, 0d);
            // Counts the points across all subpaths of the current path, for the MaxPointsPerPath
            // cap in Add.
            int points = 0;
            bool clip = false;
            for (int index = 0; index < operations.Count; index++)
            {
                ContentOperation operation = operations[index];
                // Checked before every operation, against totals that include what nested forms
                // added, so the walk stops once the page-wide cap is reached.
                if (placements.Count + inline.Count + paths.Count >= MaxElements)
                {
                    break;
                }

                // Inside a form, every operation reports the index of the outermost Do that led
                // there, so nested content maps back to one top-level operation.
                int position0 = operationIndex < 0 ? index : operationIndex;
                System.Collections.Generic.IReadOnlyList<PdfObject> operands = operation.Operands;
                switch (operation.Operator)
                {
                    case "q":
                        states.Push(state);
                        break;
                    case "Q":
                        // An unmatched Q is ignored rather than failing.
                        if (states.Count > 0)
                        {
                            state = states.Pop();
                        }

                        break;
                    case "cm":
                        if (TryMatrix(operands, out TextMatrix change))
                        {
                            // The operand matrix is combined ahead of the current CTM through
                            // Multiply, the same order used for a form's matrix. A malformed cm
                            // leaves the CTM unchanged.
                            state.Ctm = change.Multiply(state.Ctm);
                        }

                        break;
                    case "g": case "rg": case "k":
                        // Fill can return null, for example when the last operand is a name, so
                        // the gray level becomes unknown rather than keeping its old value.
                        state.GrayLevel = Fill(operation.Operator, operands);
                        break;
                    case "w":
                        if (TryNumber(operands, out double width))
                        {
                            state.LineWidth = width;
                        }

                        break;
                    case "m":
                        // A move starts a new subpath. Once MaxSubpathsPerPath is reached, further
                        // moves are ignored.
                        if (TryPair(operands, out double mx, out double my) && subpaths.Count < MaxSubpathsPerPath)
                        {
                            current = new System.Collections.Generic.List<System.ValueTuple<double, double>>();
                            subpaths.Add(current);
                            Add(current, mx, my, ref points);
                            position = (mx, my);
                            start = (mx, my);
                        }

                        break;
                    case "l":
                        // A line before any move or rectangle has no subpath to join and is
                        // dropped.
                        if (current != null && TryPair(operands, out double lx, out double ly))
                        {
                            Add(current, lx, ly, ref points);
                            position = (lx, ly);
                        }

                        break;
                    case "c":
                        // Curves are not flattened. Both control points and the end point are
                        // stored as plain points, so the path's bounds cover the control polygon.
                        if (current != null && operands.Count >= 6 && Number(operands[0], out double c1x) && Number(operands[1], out double c1y) && Number(operands[2], out double c2x) && Number(operands[3], out double c2y) && Number(operands[4], out double cex) && Number(operands[5], out double cey))
                        {
                            Add(current, c1x, c1y, ref points);
                            Add(current, c2x, c2y, ref points);
                            Add(current, cex, cey, ref points);
                            position = (cex, cey);
                        }

                        break;
                    case "v":
                        if (current != null && operands.Count >= 4 && Number(operands[0], out double v2x) && Number(operands[1], out double v2y) && Number(operands[2], out double vex) && Number(operands[3], out double vey))
                        {
                            // The v form stores only its second control point and end point.
                            Add(current, v2x, v2y, ref points);
                            Add(current, vex, vey, ref points);
                            position = (vex, vey);
                        }

                        break;
                    case "y":
                        if (current != null && operands.Count >= 4 && Number(operands[0], out double yex) && Number(operands[1], out double yey) && Number(operands[2], out double yc2x) && Number(operands[3], out double yc2y))
                        {
                            // The y form stores its control point and end point. The fourth and
                            // fifth operands are the end point, so they become the new position.
                            Add(current, yex, yey, ref points);
                            Add(current, yc2x, yc2y, ref points);
                            position = (yc2x, yc2y);
                        }

                        break;
                    case "re":
                        if (operands.Count >= 4 && Number(operands[0], out double rx) && Number(operands[1], out double ry) && Number(operands[2], out double rw) && Number(operands[3], out double rh) && subpaths.Count < MaxSubpathsPerPath)
                        {
                            // A rectangle becomes its own closed subpath of five points, ending
                            // back at the corner. For re 10 20 30 40 the points are (10,20),
                            // (40,20), (40,60), (10,60), (10,20).
                            System.Collections.Generic.List<System.ValueTuple<double, double>> rectangle = new();
                            subpaths.Add(rectangle);
                            Add(rectangle, rx, ry, ref points);
                            Add(rectangle, rx + rw, ry, ref points);
                            Add(rectangle, rx + rw, ry + rh, ref points);
                            Add(rectangle, rx, ry + rh, ref points);
                            Add(rectangle, rx, ry, ref points);
                            // The rectangle becomes current, so a later l extends it from the
                            // corner.
                            current = rectangle;
                            position = (rx, ry);
                            start = (rx, ry);
                        }

                        break;
                    case "h":
                        if (current != null && current.Count > 0)
                        {
                            // Closing appends the subpath start again. A second h appends it once
                            // more, since nothing checks whether the subpath is already closed.
                            Add(current, start.Item1, start.Item2, ref points);
                            position = start;
                        }

                        break;
                    case "S":
                        Emit(PathPaint.Stroke, position0);
                        break;
                    case "s":
                        // s, b and b* close the subpath before painting it. The other painting
                        // operators paint it as it stands.
                        Close();
                        Emit(PathPaint.Stroke, position0);
                        break;
                    case "f": case "F":
                        Emit(PathPaint.Fill, position0);
                        break;
                    case "f*":
                        Emit(PathPaint.EoFill, position0);
                        break;
                    case "B":
                        Emit(PathPaint.FillStroke, position0);
                        break;
                    case "b":
                        Close();
                        Emit(PathPaint.FillStroke, position0);
                        break;
                    case "B*":
                        Emit(PathPaint.EoFillStroke, position0);
                        break;
                    case "b*":
                        Close();
                        Emit(PathPaint.EoFillStroke, position0);
                        break;
                    case "n":
                        // n paints nothing but still goes through Emit. If W came before it, the
                        // path is recorded as a clip.
                        Emit(PathPaint.None, position0);
                        break;
                    case "W": case "W*":
                        // Only sets a flag. The clip path is recorded by the next painting
                        // operator, which then clears the flag.
                        clip = true;
                        break;
                    case "Do":
                        if (operands.Count >= 1 && operands[0] is PdfName name)
                        {
                            bool wasForm = false;
                            // Once depth reaches MaxXObjectDepth, a Do is no longer entered and
                            // falls through to an ordinary placement.
                            if (forms != null && depth < MaxXObjectDepth)
                            {
                                GraphicsFormXObjectContent entered = forms.Enter(name.Value);
                                if (entered != null)
                                {
                                    // A form that is entered produces no placement of its own. Its
                                    // content is recorded instead.
                                    wasForm = true;
                                    try
                                    {
                                        // Copying the struct gives the form its own state. Changes
                                        // the form makes to the CTM, width or gray level do not
                                        // come back to this level.
                                        GraphicsState form = state;
                                        form.Ctm = entered.Matrix.Multiply(state.Ctm);
                                        double[] bbox = entered.BBox;
                                        // A form with a four-number BBox narrows the limit to the
                                        // box mapped through the form's CTM. Any other BBox leaves
                                        // the limit as it was.
                                        global::Encryption.Rect formLimit = bbox != null && bbox.Length == 4
                                            ? limit.Intersect(global::Encryption.Rect.TransformBounds(bbox[0], bbox[1], bbox[2], bbox[3], form.Ctm))
                                            : limit;
                                        Run(entered.Operations, forms, placements, inline, paths, sequence, form, depth + 1, entered.Path, position0, formLimit);
                                    }
                                    finally
                                    {
                                        // Enter and Leave stay paired even when the nested walk
                                        // throws.
                                        forms.Leave();
                                    }
                                }
                            }

                            // When the source returns null for the name, the Do is recorded as an
                            // XObject placement, but only if it is within the element cap and
                            // within view.
                            if (wasForm || placements.Count + inline.Count + paths.Count >= MaxElements || !InView(state.Ctm, limit))
                            {
                                break;
                            }

                            placements.Add(new XObjectPlacement(name.Value, state.Ctm, sequence.Next(), position0, path));
                        }

                        break;
                    case "BI":
                        // The inline image dictionary is expected as the first operand of BI.
                        if (operands.Count >= 1 && operands[0] is PdfDictionary dictionary && placements.Count + inline.Count + paths.Count < MaxElements)
                        {
                            if (!InView(state.Ctm, limit))
                            {
                                break;
                            }

                            inline.Add(new InlineImagePlacement(dictionary, state.Ctm, sequence.Next(), position0, path));
                        }

                        break;
                    default:
                        // Other operators named by StringTable strings also set the fill gray
                        // through Fill. The one from EL resets it to 0.
                        if (operation.Operator == global::Resources.StringTable.Ek() || operation.Operator == global::Resources.StringTable.Ds())
                        {
                            state.GrayLevel = Fill(operation.Operator, operands);
                        }
                        else if (operation.Operator == global::Resources.StringTable.EL())
                        {
                            state.GrayLevel = 0d;
                        }

                        break;
                }
            }

            // Same as h. It serves the operators that close before painting.
            void Close()
            {
                if (current != null && current.Count > 0)
                {
                    Add(current, start.Item1, start.Item2, ref points);
                    position = start;
                }
            }

            // Transforms every subpath point through the CTM in force at paint time, not the CTM
            // in force when each point was added. Then it records the path if it is under the cap
            // and within the limit. The path buffers and clip flag are reset in every case, so
            // each painting operator ends the path.
            void Emit(PathPaint paint, int operationPosition)
            {
                if (subpaths.Count > 0 && placements.Count + inline.Count + paths.Count < MaxElements)
                {
                    System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<System.ValueTuple<double, double>>> device = new(subpaths.Count);
                    foreach (System.Collections.Generic.List<System.ValueTuple<double, double>> subpath in subpaths)
                    {
                        System.Collections.Generic.List<System.ValueTuple<double, double>> transformed = new(subpath.Count);
                        foreach (System.ValueTuple<double, double> point in subpath)
                        {
                            double x = point.Item1;
                            double y = point.Item2;
                            transformed.Add(state.Ctm.Apply(x, y));
                        }

                        device.Add(transformed);
                    }

                    if (InPath(device, limit))
                    {
                        // A pending clip overrides the requested paint, so a path that is both
                        // clipped and filled is recorded once, as Clip.
                        paths.Add(new VectorPath(device, clip ? PathPaint.Clip : paint, state.LineWidth, sequence.Next(), operationPosition, path, state.GrayLevel));
                    }
                }

                subpaths = new System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double>>>();
                current = null;
                position = (0d, 0d);
                start = (0d, 0d);
                points = 0;
                clip = false;
            }
        }

        /// <summary>
        /// Once a path holds MaxPointsPerPath points, further points are dropped without notice.
        /// The count is shared by all subpaths and reset only by Emit.
        /// </summary>
        private static void Add(System.Collections.Generic.List<System.ValueTuple<double, double>> subpath, double x, double y, ref int points)
        {
            if (points >= MaxPointsPerPath)
            {
                return;
            }

            subpath.Add((x, y));
            points++;
        }

        /// <summary>
        /// Only PdfInteger and PdfReal count as numbers. Any other object makes the caller skip the
        /// operation.
        /// </summary>
        private static bool Number(PdfObject obj, out double value)
        {
            if (obj is PdfInteger integer)
            {
                value = integer.Value;
                return true;
            }

            if (obj is PdfReal real)
            {
                value = real.Value;
                return true;
            }

            value = 0d;
            return false;
        }

        private static bool TryNumber(System.Collections.Generic.IReadOnlyList<PdfObject> operands, out double value)
        {
            if (operands.Count >= 1 && Number(operands[0], out value))
            {
                return true;
            }

            value = 0d;
            return false;
        }

        private static bool TryPair(System.Collections.Generic.IReadOnlyList<PdfObject> operands, out double x, out double y)
        {
            if (operands.Count >= 2 && Number(operands[0], out x) && Number(operands[1], out y))
            {
                return true;
            }

            x = 0d;
            y = 0d;
            return false;
        }

        /// <summary>
        /// On failure the matrix is Identity, but cm applies a matrix only when this returns true.
        /// </summary>
        private static bool TryMatrix(System.Collections.Generic.IReadOnlyList<PdfObject> operands, out TextMatrix matrix)
        {
            if (operands.Count >= 6 && Number(operands[0], out double a) && Number(operands[1], out double b) && Number(operands[2], out double c) && Number(operands[3], out double d) && Number(operands[4], out double e) && Number(operands[5], out double f))
            {
                matrix = new TextMatrix(a, b, c, d, e, f);
                return true;
            }

            matrix = TextMatrix.Identity;
            return false;
        }

        /// <summary>
        /// Turns fill operands into a gray level from 0 (black) to 1 (white), with each component
        /// clamped to [0, 1] first. A trailing name operand, or any non-numeric operand, gives
        /// null.
        /// </summary>
        private static System.Nullable<double> Fill(string operation, System.Collections.Generic.IReadOnlyList<PdfObject> operands)
        {
            if (operands.Count > 0 && operands[operands.Count - 1] is PdfName)
            {
                return null;
            }

            double[] value = new double[operands.Count];
            for (int index = 0; index < value.Length; index++)
            {
                if (!Number(operands[index], out double component))
                {
                    return null;
                }

                value[index] = System.Math.Clamp(component, 0d, 1d);
            }

            int count = value.Length;
            bool anyModel = operation == global::Resources.StringTable.Ek() || operation == global::Resources.StringTable.Ds();
            // One component is taken as gray directly. This path is used by the any-model
            // operators and by the operator matching StringTable.En().
            if (count == 1 && (anyModel || operation == global::Resources.StringTable.En()))
            {
                return value[0];
            }

            if (count == 3 && (anyModel || operation == "rg"))
            {
                // Three components use the weights 0.299, 0.587 and 0.114. For rg 1 0 0 this gives
                // 0.299.
                return 0.299 * value[0] + 0.587 * value[1] + 0.114 * value[2];
            }

            if (count == 4 && (anyModel || operation == global::Resources.StringTable.EO()))
            {
                // Four components are inverted, weighted like RGB and scaled by (1 - K). The
                // operands 0 0 0 0 give 1, and 0 0 0 1 give 0.
                return (0.299 * (1d - value[0]) + 0.587 * (1d - value[1]) + 0.114 * (1d - value[2])) * (1d - value[3]);
            }

            // A component count that does not fit the operator gives null.
            return null;
        }

        /// <summary>
        /// Maps the unit square through the matrix, which is an image's footprint, and hands the
        /// resulting box's edges to limit.Deconstruct for the answer. A limit without bounds admits
        /// everything.
        /// </summary>
        private static bool InView(TextMatrix matrix, global::Encryption.Rect limit)
        {
            if (!limit.HasBounds())
            {
                return true;
            }

            global::Encryption.Rect box = global::Encryption.Rect.TransformBounds(0d, 0d, 1d, 1d, matrix);
            return limit.Deconstruct(box.GetLeft(), box.GetBottom(), box.GetRight(), box.GetTop());
        }

        /// <summary>
        /// Takes the bounding box of all device-space points and tests it like InView. A path with
        /// no points at all leaves left infinite and is accepted.
        /// </summary>
        private static bool InPath(System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<System.ValueTuple<double, double>>> subpaths, global::Encryption.Rect limit)
        {
            if (!limit.HasBounds())
            {
                return true;
            }

            double left = double.PositiveInfinity;
            double bottom = double.PositiveInfinity;
            double right = double.NegativeInfinity;
            double top = double.NegativeInfinity;
            foreach (System.Collections.Generic.IReadOnlyList<System.ValueTuple<double, double>> subpath in subpaths)
            {
                foreach (System.ValueTuple<double, double> point in subpath)
                {
                    double x = point.Item1;
                    double y = point.Item2;
                    left = System.Math.Min(left, x);
                    right = System.Math.Max(right, x);
                    bottom = System.Math.Min(bottom, y);
                    top = System.Math.Max(top, y);
                }
            }

            return double.IsInfinity(left) || limit.Deconstruct(left, bottom, right, top);
        }

        /// <summary>
        /// A class rather than a struct, so every recursive Run advances the same counter.
        /// </summary>
        private sealed class OrdinalCounter
        {
            private int value;

            public int Next()
            {
                return this.value++;
            }
        }

        /// <summary>
        /// Copied by value on q, on entering a form and on assignment. That copying is what scopes
        /// state changes to a q/Q pair or to a form.
        /// </summary>
        private struct GraphicsState
        {
            public TextMatrix Ctm;

            public double LineWidth;

            public System.Nullable<double> GrayLevel;

            [System.Runtime.CompilerServices.SpecialName]
            public static GraphicsState CreateInitial()
            {
                // Starts with an identity CTM, line width 1 and gray level 0, which is black.
                GraphicsState state = default;
                state.Ctm = TextMatrix.Identity;
                state.LineWidth = 1d;
                state.GrayLevel = 0d;
                return state;
            }
        }
    }

    /// <summary>A Form XObject, entered as a graphics content.</summary>
    public sealed record GraphicsFormXObjectContent(System.Collections.Generic.IReadOnlyList<ContentOperation> Operations, TextMatrix Matrix, string Path, double[] BBox = null);
}
