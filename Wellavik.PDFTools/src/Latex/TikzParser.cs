/*
 * Turns the body of a TikZ picture, including pgfplots axis environments, trees and matrices, into
 * a list of TikzOperation drawing steps in points, plus notes on what was skipped or approximated.
 * Parse creates one State that holds the source, a read cursor, the operation and note lists, the
 * current cm-to-pt Transform, the ambient Style, named node positions and a running bounding box.
 * ParseBody walks the source statement by statement and hands each backslash command to a
 * statement reader. The readers take coordinates in cm, map them through Transform.Apply, widen
 * the box with Track and append through Emit. Scopes swap the transform and style on the same
 * State and restore them afterwards, while \foreach, child trees and custom edges parse into a
 * fresh State whose operations, notes and bounds are merged back. At the end Parse shifts every
 * point so that the box starts 4 pt from the origin, and sizes the picture from that box.
 */
using System.Globalization;
using System.Text;

using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Latex;

// Liest den Inhalt einer Zeichenumgebung (TikZ samt pgfplots-Achsen) in Zeichenoperationen.
internal static class TikzParser
{
    /// <summary>
    /// Returns an empty 0 by 0 picture when nothing usable was drawn. The notes are returned in
    /// every case, so callers can report skipped constructs even for an empty picture.
    /// </summary>
    public static TikzPicture Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        State st = new(source);
        // Only the listed exception types are caught. Operations and notes gathered before the
        // failure are kept, so a picture can come back partly drawn together with the abort note.
        try
        {
            ParseBody(st);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or IndexOutOfRangeException)
        {
            // Zeichensalat darf das PDF nicht umkippen.
            st.Notes.Add("Interner Fehler beim Lesen der Zeichnung (abgebrochen)");
        }

        // Both checks are needed: the operation list can be non-empty while MinX is still positive
        // infinity, if no finite point was ever passed to Track.
        if (st.Ops.Count == 0 || !double.IsFinite(st.MinX))
        {
            return new TikzPicture(0, 0, Array.Empty<TikzOperation>(), st.Notes);
        }

        // Die Zeichnung wird mit einem Rand von 4 pt an den Ursprung geschoben.
        double dx = 4 - st.MinX;
        // Example: MinX = -10 and MaxX = 50 give dx = 14 and width = 60 + 8 = 68. The leftmost
        // point lands at x = 4 and the rightmost at x = 64, which leaves 4 pt on both sides.
        double dy = 4 - st.MinY;
        // Math.Max only matters for a degenerate box. A single tracked point still yields an 8 by
        // 8 picture.
        double width = Math.Max(0, st.MaxX - st.MinX) + 8;
        double height = Math.Max(0, st.MaxY - st.MinY) + 8;
        List<TikzOperation> placed = new(st.Ops.Count);
        foreach (TikzOperation op in st.Ops)
        {
            // The with-expression replaces only Points. Colours, widths, radii and angles carry
            // over unchanged, because they are sizes and need no shift.
            placed.Add(op with { Points = op.Points.Select(p => new TikzPoint(p.X + dx, p.Y + dy)).ToList() });
        }

        return new TikzPicture(width, height, placed, st.Notes);
    }

    /// <summary>
    /// Points per centimetre (72 / 2.54). Transform.Apply multiplies every cm coordinate by this
    /// value, and readers divide pt lengths by it to get back to cm.
    /// </summary>
    private const double CmToPt = 28.3465;
    /// <summary>
    /// Upper bound on the number of values run per \foreach. The value after the last allowed one
    /// adds a note and stops the loop.
    /// </summary>
    private const int MaxForeachIterations = 200;
    /// <summary>
    /// ParseBody checks this only before each statement. A single statement, such as a grid or an
    /// axis, can therefore push the list somewhat past this count.
    /// </summary>
    private const int MaxOperations = 20000;

    /// <summary>
    /// These names are registered as nodes in EmitCustomEdge's private State. An edge path text
    /// such as (\tikzparentnode) -- (\tikzchildnode) then resolves to the parent and child
    /// positions through the ordinary node lookup in TryReadCoordToken.
    /// </summary>
    private const string ParentPlaceholder = @"\tikzparentnode";
    private const string ChildPlaceholder = @"\tikzchildnode";

    // Style: der Stift mit dem, was Optionen und Umgebungen ihm aufprägen.
    private sealed class Style
    {
        /// <summary>
        /// Line width in pt. The default 1 is used until thin, thick or line width= changes it.
        /// </summary>
        public double LineWidth = 1;
        /// <summary>
        /// Colour arrays hold one value for gray or three for RGB, as produced by ResolveColor.
        /// Null means no colour was set, and the emitters then fall back to a default.
        /// </summary>
        public double[]? StrokeColor;
        public double[]? FillColor;
        /// <summary>
        /// Dash lengths, for example {4, 3} for dashed. Null means solid.
        /// </summary>
        public double[]? Dash;
        public bool ArrowStart;
        public bool ArrowEnd;
        public double Opacity = 1;
        /// <summary>
        /// A tip kind only matters when the matching Arrow flag is set. TryParseArrowSpec and
        /// ApplyOptions always set the flag and the tip together.
        /// </summary>
        public TikzArrowTip TipStart;
        public TikzArrowTip TipEnd;
        /// <summary>
        /// Set only by an explicit fill= option. ParsePathStatement uses it to make \draw and \path
        /// paint as well.
        /// </summary>
        public bool HasFillOption;

        /// <summary>
        /// Copies the fields one by one. The arrays are shared by reference; ApplyOptions only
        /// assigns fresh arrays and never writes into existing ones. Callers clone before they
        /// apply options, so the ambient style of the enclosing scope is never changed.
        /// </summary>
        public Style Clone() =>
            new()
            {
                StrokeColor = StrokeColor,
                FillColor = FillColor,
                LineWidth = LineWidth,
                Dash = Dash,
                ArrowStart = ArrowStart,
                ArrowEnd = ArrowEnd,
                Opacity = Opacity,
                TipStart = TipStart,
                TipEnd = TipEnd,
                HasFillOption = HasFillOption,
            };
    }

    // State: der gemeinsame Lesezustand einer Zeichnung.
    private sealed class State(string source)
    {
        /// <summary>
        /// Every reader helper advances the cursor Pos through this text and leaves it just after
        /// whatever it consumed.
        /// </summary>
        public readonly string S = source;
        public int Pos;
        public readonly List<TikzOperation> Ops = new();
        public readonly List<string> Notes = new();
        /// <summary>
        /// The current cm-to-pt mapping. ParseBegin replaces it for a scope and restores it
        /// afterwards.
        /// </summary>
        public Transform Xform = Transform.Identity;
        /// <summary>
        /// The style that each statement clones before it applies its own options.
        /// </summary>
        public Style Ambient = new();
        /// <summary>
        /// Bounds in pt of everything drawn so far. They keep their empty-box infinities until
        /// Track sees a finite point.
        /// </summary>
        public double MinX = double.PositiveInfinity;
        public double MinY = double.PositiveInfinity;
        public double MaxX = double.NegativeInfinity;
        public double MaxY = double.NegativeInfinity;
        /// <summary>
        /// Node positions are stored in cm before the transform. A later coordinate that names a
        /// node is mapped with whatever Xform is current at that point.
        /// </summary>
        public readonly Dictionary<string, (double X, double Y)> Nodes = new(StringComparer.Ordinal);
        /// <summary>
        /// Width holds half the text width plus margin, as returned by MeasureNode. Height is the
        /// full height.
        /// </summary>
        public readonly Dictionary<string, (double Width, double Height)> NodeExtents = new(StringComparer.Ordinal); // Ausdehnung je Knoten in cm

        /// <summary>
        /// Ignores non-finite coordinates. Callers can therefore pass another State's bounds even
        /// when that state kept its infinite start values.
        /// </summary>
        public void Track(double x, double y)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                return;
            }
            MinX = Math.Min(MinX, x);
            MaxX = Math.Max(MaxX, x);
            MinY = Math.Min(MinY, y);
            MaxY = Math.Max(MaxY, y);
        }
    }

    /// <summary>
    /// One \addplot series. On a log axis its values are log10 values once ApplyLogScale has run.
    /// Errors is kept parallel to Points: ReadPlots pads it with (0, 0), and ApplyLogScale and
    /// ClipToLimits remove entries at the same index.
    /// </summary>
    private sealed class PlotSeries
    {
        public readonly List<(double X, double Y)> Points = new();
        public readonly List<(double X, double Y)> Errors = new();
        public bool YBar, XBar, ErrorX, ErrorY;
        /// <summary>
        /// An empty string means no marker. Otherwise this holds the raw mark= value, such as *, o
        /// or square*.
        /// </summary>
        public string Mark = string.Empty;
    }

    /// <summary>
    /// Scale and the shifts map cm input to pt output. The shifts are already in pt.
    /// </summary>
    private readonly record struct Transform(double Scale, double ShiftX, double ShiftY)
    {
        public static readonly Transform Identity = new(1, 0, 0);

        /// <summary>
        /// Example: Scale 2 and ShiftX 10 map x = 1 cm to 10 + 2 × 28.3465 = 66.693 pt.
        /// </summary>
        public (double X, double Y) Apply(double xCm, double yCm) => (ShiftX + (Scale * xCm * CmToPt), ShiftY + (Scale * yCm * CmToPt));

        /// <summary>
        /// The scales multiply, and the scope shift is multiplied by the outer scale before it is
        /// added to the outer shift. Example: outer Scale 2 with xshift=1cm (28.3465 pt) adds
        /// 56.693 pt, and a nested scale=3 gives Scale 6.
        /// </summary>
        public Transform Compose(double scopeScale, double scopeShiftXPt, double scopeShiftYPt) =>
            new(Scale * scopeScale, ShiftX + (Scale * scopeShiftXPt), ShiftY + (Scale * scopeShiftYPt));
    }

    // --- Statement-Ebene ---

    private static void ParseBody(State st)
    {
        // Reads statements until the source ends, the operation cap is passed, or an \end is met.
        // The \end return is what closes a scope: ParseBegin calls this method and then restores
        // its transform and style.
        while (true)
        {
            SkipTrivia(st);
            if (st.Pos >= st.S.Length || st.Ops.Count > MaxOperations)
            {
                return;
            }

            char c = st.S[st.Pos];
            // Only backslash commands start statements. Any other text between them is skipped.
            if (c == '\\')
            {
                // ReadBackslashWord consumes the backslash and the letters after it. A backslash
                // followed by a non-letter therefore yields an empty word and reaches the default
                // branch.
                string word = ReadBackslashWord(st);
                switch (word)
                {
                    case "draw":
                    case "fill":
                    case "path":
                    case "filldraw":
                        ParsePathStatement(st, word);
                        break;
                    case "node":
                        ParseNodeStatement(st);
                        break;
                    case "matrix":
                        ParseMatrixStatement(st);
                        break;
                    case "foreach":
                        ParseForeach(st);
                        break;
                    case "begin":
                        ParseBegin(st);
                        break;
                    case "end":
                        // The {name} group after \end is consumed here before returning, so the
                        // enclosing ParseBegin continues right after it.
                        SkipBraceGroupRaw(st);
                        return; // \end beendet den inneren Gültigkeitsbereich
                    default:
                        // Unknown commands are noted and skipped up to and including the next ';'
                        // or '}'.
                        st.Notes.Add($@"TikZ-Befehl \{word} (Folgeschritt)");
                        SkipToNextTerminator(st);
                        break;
                }

                continue;
            }

            // Any other character, including a stray ';' or '}', is stepped over one at a time;
            // both branches advance by one.
            if (c == ';' || c == '}')
            {
                st.Pos++; // das nächste Statement oder die Umgebungsgrenze
            }
            else
            {
                st.Pos++;
            }
        }
    }

    // draw/fill/filldraw/path mit Optionen, einer Koordinate und einer Kette.
    private static void ParsePathStatement(State st, string command)
    {
        // The statement is read as a chain: one start coordinate, then operands until ';'.
        // Straight pieces (--, |-, -|) collect in chain and are emitted together at the end as one
        // polyline. Rectangle, circle, ellipse, arc, grid and .. controls emit their own
        // operations at once. Rectangle, arc, grid and curves also restart chain at their end
        // point.
        string optionsRaw = ReadOptionalBracket(st);
        // The options are applied to a clone of the ambient style, so the scope's style stays
        // unchanged for later statements.
        Style style = ApplyOptions(st.Ambient.Clone(), optionsRaw);
        // A fill= option makes a \draw paint as well. \path strokes only with a draw option.
        bool paints = command == "fill" || command == "filldraw" || style.HasFillOption;
        // For \path, stroking needs a bare draw or a draw= option, and \fill never strokes.
        // Example: \path[draw=red] strokes red, while \path[fill=blue] only paints.
        bool strokes = command == "draw" || command == "filldraw"
            || (command == "path" && SplitTopLevel(optionsRaw).Any(o => o.Trim() == "draw" || o.Trim().StartsWith("draw=", StringComparison.OrdinalIgnoreCase)));

        SkipTrivia(st);
        // The start coordinate is read in cm. Passing default as the reference means a leading +
        // is taken relative to (0, 0). Without a readable start, the whole statement is skipped to
        // its terminator.
        if (!TryReadCoordToken(st, out (double X, double Y) cur, default))
        {
            SkipToNextTerminator(st);
            return;
        }

        (double X, double Y) firstPt = st.Xform.Apply(cur.X, cur.Y);
        // cur stays in untransformed cm, so relative coordinates and corner points are computed
        // before mapping. chain holds the mapped pt points.
        List<TikzPoint> chain = new() { new(firstPt.X, firstPt.Y) };
        st.Track(firstPt.X, firstPt.Y);
        bool closed = false;
        bool unknownOperand = false;

        while (true)
        {
            SkipTrivia(st);
            // Reaching ';' ends the chain and consumes the semicolon. Reaching the end of the text
            // ends it as well.
            if (st.Pos >= st.S.Length || st.S[st.Pos] == ';')
            {
                if (st.Pos < st.S.Length)
                {
                    st.Pos++;
                }

                break;
            }

            if (Match(st, "--"))
            {
                SkipTrivia(st);
                // cycle only sets the closed flag that is passed to the final polyline. No extra
                // point is added to the chain.
                if (Match(st, "cycle"))
                {
                    closed = true;
                }
                else
                {
                    // A coordinate that cannot be read ends the loop without a note. The chain
                    // gathered so far is still emitted below, and ParseBody resumes from the
                    // current position.
                    if (!TryReadCoordToken(st, out (double X, double Y) next, cur))
                    {
                        break;
                    }

                    cur = next;
                    (double X, double Y) pt = st.Xform.Apply(cur.X, cur.Y);
                    chain.Add(new(pt.X, pt.Y));
                    st.Track(pt.X, pt.Y);
                }
            }
            else if (Match(st, "|-") is bool verticalFirst && (verticalFirst || Match(st, "-|")))
            {
                // The pattern binds the result of Match("|-") to verticalFirst. When that is
                // false, -| is tried instead, so the branch is entered for either operator and
                // verticalFirst records which one it was.
                if (!TryReadCoordToken(st, out (double X, double Y) second, cur))
                {
                    break;
                }

                // |- : erst in Höhe des zweiten Punktes, dann zu ihm; -| umgekehrt.
                (double X, double Y) corner = verticalFirst ? (cur.X, second.Y) : (second.X, cur.Y);
                // Example: from (0,0), |- (2,1) gives the corner (0,1) and then (2,1), while -|
                // (2,1) gives (2,0) first. Both points are mapped and tracked in that order.
                foreach ((double X, double Y) pt in new[] { corner, second })
                {
                    (double X, double Y) p = st.Xform.Apply(pt.X, pt.Y);
                    chain.Add(new(p.X, p.Y));
                    st.Track(p.X, p.Y);
                }

                cur = second;
            }
            else if (Match(st, "rectangle"))
            {
                if (!TryReadCoordToken(st, out (double X, double Y) other, cur))
                {
                    break;
                }

                (double X, double Y) q = st.Xform.Apply(other.X, other.Y);
                TikzPoint a = chain[^1];
                TikzPoint[] corners =
                {
                    a,
                    new(q.X, a.Y),
                    new(q.X, q.Y),
                    new(a.X, q.Y),
                };
                foreach (TikzPoint p in corners)
                {
                    st.Track(p.X, p.Y);
                }

                // A fill colour is passed only for painting commands and a stroke colour only for
                // stroking ones. A missing colour becomes a single zero, the same value
                // ResolveColor returns for black.
                Emit(st, new TikzOperation(TikzOperationKind.Polyline, corners, paints ? style.FillColor ?? new double[1] : null, strokes ? style.StrokeColor ?? new double[1] : null, style.LineWidth, true, style.Opacity, style.Dash, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
                // The chain restarts at the opposite corner, which also becomes cur for relative
                // coordinates.
                chain.Clear();
                chain.Add(new(q.X, q.Y));
                cur = other;
            }
            else if (Match(st, "circle"))
            {
                (double Rx, double Ry) r = ReadRadiusArg(st);
                // Circles and ellipses are centred on the current point and do not move it.
                // ReadRadiusArg already returns pt radii scaled by the transform.
                TikzPoint center = chain[^1];
                st.Track(center.X - r.Rx, center.Y - r.Ry);
                st.Track(center.X + r.Rx, center.Y + r.Ry);
                // strokes || !paints means a bare \path circle still gets an outline, while \fill
                // circle only paints.
                Emit(st, new TikzOperation(TikzOperationKind.Ellipse, new[] { center }, paints ? style.FillColor ?? new double[1] : null, strokes || !paints ? style.StrokeColor ?? new double[1] : null, style.LineWidth, false, style.Opacity, style.Dash, false, false, null, r.Rx, r.Ry, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
            }
            else if (Match(st, "ellipse"))
            {
                (double Rx, double Ry) r = ReadRadiusArg(st);
                TikzPoint center = chain[^1];
                st.Track(center.X - r.Rx, center.Y - r.Ry);
                st.Track(center.X + r.Rx, center.Y + r.Ry);
                Emit(st, new TikzOperation(TikzOperationKind.Ellipse, new[] { center }, paints ? style.FillColor ?? new double[1] : null, strokes || !paints ? style.StrokeColor ?? new double[1] : null, style.LineWidth, false, style.Opacity, style.Dash, false, false, null, r.Rx, r.Ry, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
            }
            else if (Match(st, "arc"))
            {
                if (!TryReadParenGroup(st, out string inner))
                {
                    break;
                }

                // Only the start:end:radius form is handled, for example (0:90:1cm). Other forms
                // leave the loop running without an operation or a note.
                string[] parts = inner.Split(':');
                if (parts.Length == 3 && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double startDeg) && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double endDeg) && TryParseTikzLength(parts[2].Trim(), true, out double radius))
                {
                    // The radius comes back in pt and is scaled like every other length.
                    double radiusPt = radius * st.Xform.Scale;
                    TikzPoint center = chain[^1];
                    double startAngle = startDeg * Math.PI / 180.0;
                    double endAngle = endDeg * Math.PI / 180.0;
                    // The emitted point is the centre of the circle on which the current point
                    // lies at the start angle: current − r·(cos s, sin s). Example: current point
                    // (100, 50), r = 28.3465 and s = 0° give the centre (71.65, 50).
                    double startX = center.X - (radiusPt * Math.Cos(startAngle));
                    double startY = center.Y - (radiusPt * Math.Sin(startAngle));
                    // The end point is that centre plus r·(cos e, sin e). With e = 90° the example
                    // ends at (71.65, 78.35).
                    double endX = startX + (radiusPt * Math.Cos(endAngle));
                    double endY = startY + (radiusPt * Math.Sin(endAngle));
                    // The bounds take the square around the whole circle, not just the part that
                    // is swept.
                    st.Track(startX - radiusPt, startY - radiusPt);
                    st.Track(startX + radiusPt, startY + radiusPt);
                    // Arcs carry no fill and no arrow flags. The radius goes into the first radius
                    // slot, and the angles stay in degrees.
                    Emit(st, new TikzOperation(TikzOperationKind.Arc, new[] { new TikzPoint(startX, startY) }, null, style.StrokeColor ?? new double[1], style.LineWidth, false, style.Opacity, style.Dash, false, false, null, radiusPt, 0, startDeg, endDeg, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
                    chain.Clear();
                    chain.Add(new(endX, endY));
                    // cur moves by the same offset in cm: the pt radius divided by 28.3465, times
                    // the cosine and sine differences. The scale is left out because cur is
                    // measured before the transform.
                    cur = (cur.X + (radius / CmToPt * (Math.Cos(endAngle) - Math.Cos(startAngle))), cur.Y + (radius / CmToPt * (Math.Sin(endAngle) - Math.Sin(startAngle))));
                }
            }
            else if (Match(st, "grid"))
            {
                if (!TryReadCoordToken(st, out (double X, double Y) grid, cur))
                {
                    break;
                }

                // The grid step comes from step= in the statement's own options. It is read as a
                // length with cm as the default unit and converted back to cm; otherwise the step
                // is 1 cm.
                double stepCm = 1;
                string? stepRaw = ReadOptionValue(optionsRaw, "step");
                if (stepRaw != null && TryParseTikzLength(stepRaw, true, out double stepPt))
                {
                    stepCm = stepPt / CmToPt;
                }

                // The grid spans from the current point to the given corner. Both corners are in
                // cm, and EmitGrid maps each line.
                EmitGrid(st, cur, grid, stepCm, style);
                cur = grid;
                chain.Clear();
                (double X, double Y) gp = st.Xform.Apply(grid.X, grid.Y);
                chain.Add(new(gp.X, gp.Y));
            }
            else if (Match(st, ".."))
            {
                // The word controls is optional here, so both .. (c1) .. and .. controls (c1) ..
                // continue.
                Match(st, "controls");
                if (!TryReadControlPoint(st, out (double X, double Y) c1, out bool c1Rel))
                {
                    break;
                }

                (double X, double Y) c2 = c1;
                // With a single control point, c2 is the same point and keeps its relative flag.
                bool c2Rel = c1Rel;
                if (Match(st, "and"))
                {
                    if (!TryReadControlPoint(st, out c2, out c2Rel))
                    {
                        break;
                    }
                }

                if (!Match(st, ".."))
                {
                    break;
                }

                if (!TryReadCoordToken(st, out (double X, double Y) target, cur))
                {
                    break;
                }

                // A relative first control point is taken from the start point, and a relative
                // second one from the target. So .. controls +(1,0) and +(-1,0) .. bends away from
                // both ends.
                if (c1Rel)
                {
                    c1 = (cur.X + c1.X, cur.Y + c1.Y);
                }

                if (c2Rel)
                {
                    c2 = (target.X + c2.X, target.Y + c2.Y);
                }

                // p0 is the chain end, which is already mapped. The control points and the target
                // are mapped here.
                TikzPoint p0 = chain[^1];
                (double X, double Y) p1 = st.Xform.Apply(c1.X, c1.Y);
                (double X, double Y) p2 = st.Xform.Apply(c2.X, c2.Y);
                (double X, double Y) p3 = st.Xform.Apply(target.X, target.Y);
                st.Track(p1.X, p1.Y);
                st.Track(p2.X, p2.Y);
                st.Track(p3.X, p3.Y);
                // Only the end-arrow flag is passed for a curve; the start flag is always false on
                // Bezier operations.
                Emit(st, new TikzOperation(TikzOperationKind.Bezier, new[] { p0, new TikzPoint(p1.X, p1.Y), new TikzPoint(p2.X, p2.Y), new TikzPoint(p3.X, p3.Y) }, null, style.StrokeColor ?? new double[1], style.LineWidth, false, style.Opacity, style.Dash, false, style.ArrowEnd, null, 0, 0, 0, 0, TikzTextAnchor.Center, style.TipStart, style.TipEnd));
                cur = target;
                chain.Clear();
                chain.Add(new(p3.X, p3.Y));
            }
            else
            {
                unknownOperand = true;
                break; // unbekannter Operand: die Kette endet hier, das Statement bekommt einen Vermerk
            }
        }

        // Nach einem unbekannten Operanden endet das Statement am nächsten Strichpunkt.
        if (unknownOperand)
        {
            st.Notes.Add("TikZ-Pfadoperation (Folgeschritt)");
            SkipToNextTerminator(st);
        }

        // A lone start point, or a chain that rectangle, arc, grid or a curve has just reset,
        // produces no polyline.
        if (chain.Count >= 2)
        {
            // Both arrow flags and both tips are passed for the whole chain as one operation.
            Emit(st, new TikzOperation(TikzOperationKind.Polyline, chain, paints ? style.FillColor ?? new double[1] : null, strokes ? style.StrokeColor ?? new double[1] : null, style.LineWidth, closed, style.Opacity, style.Dash, style.ArrowStart, style.ArrowEnd, null, 0, 0, 0, 0, TikzTextAnchor.Center, style.TipStart, style.TipEnd));
        }
    }

    // --- Umgebungen ---

    // axis und seine Verwandten: der Inhalt wird als pgfplots gelesen und auf einer
    // Achseneinheit von 8 cm x 5 cm gezeichnet.
    private static void ParseAxisEnvironment(State st, string environment)
    {
        // Reads the options and the body up to \end{environment} and collects series and legend
        // entries. It then applies axis-wide styles, turns values into log10 where needed, finds
        // the data range, applies explicit limits and clips, widens degenerate ranges, and picks
        // ticks. Finally it extends the range to the outer ticks and emits axis lines, ticks,
        // series, legend and labels, all laid out in cm on the 8 × 5 box.
        string optionsRaw = ReadOptionalBracket(st);
        // ReadUntilEnd also consumes the closing \end{...}, so ParseBody continues after the axis.
        string body = ReadUntilEnd(st, environment);
        List<PlotSeries> series = new();
        List<string> legend = new();
        ReadPlots(body, series, legend, st.Notes);
        // Axis-wide options only set flags and marks, so applying them before ApplyLogScale does
        // not change any data value.
        ApplyAxisWidePlotStyle(optionsRaw, series);

        // semilogxaxis, semilogyaxis und loglogaxis (oder xmode/ymode=log) rechnen mit dem
        // Zehnerlogarithmus der Werte.
        bool logX = environment == "semilogxaxis" || environment == "loglogaxis" ||
                    AxisOption(optionsRaw, "xmode").Equals("log", StringComparison.OrdinalIgnoreCase);
        bool logY = environment == "semilogyaxis" || environment == "loglogaxis" ||
                    AxisOption(optionsRaw, "ymode").Equals("log", StringComparison.OrdinalIgnoreCase);
        // From here on, values on a log axis are log10 values. Limits and ticks below are
        // converted to the same units.
        ApplyLogScale(series, logX, logY, st.Notes);

        string title = AxisOption(optionsRaw, "title");
        string xLabel = AxisOption(optionsRaw, "xlabel");
        string yLabel = AxisOption(optionsRaw, "ylabel");

        double minX = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;
        foreach (PlotSeries s in series)
        {
            foreach ((double px, double py) in s.Points)
            {
                minX = Math.Min(minX, px);
                maxX = Math.Max(maxX, px);
                minY = Math.Min(minY, py);
                maxY = Math.Max(maxY, py);
            }
        }

        // When no data point is left, the range defaults to 0..1 in both directions.
        if (!double.IsFinite(minX) || !double.IsFinite(maxX))
        {
            minX = 0;
            maxX = 1;
            minY = 0;
            maxY = 1;
        }

        // Gesetzte Achsengrenzen schlagen die Daten; Punkte ausserhalb werden beschnitten.
        bool haveXMin = ReadAxisLimit(optionsRaw, "xmin", logX, st.Notes, ref minX);
        // Each limit replaces only its own bound. For example, xmin=0 without xmax still takes the
        // maximum from the data.
        bool haveXMax = ReadAxisLimit(optionsRaw, "xmax", logX, st.Notes, ref maxX);
        bool haveYMin = ReadAxisLimit(optionsRaw, "ymin", logY, st.Notes, ref minY);
        bool haveYMax = ReadAxisLimit(optionsRaw, "ymax", logY, st.Notes, ref maxY);
        // Only limits that are set clip. An unset side is passed as an infinity, so nothing is
        // removed on that side.
        ClipToLimits(series, haveXMin ? minX : double.NegativeInfinity, haveXMax ? maxX : double.PositiveInfinity,
            haveYMin ? minY : double.NegativeInfinity, haveYMax ? maxY : double.PositiveInfinity, st.Notes);

        // A zero-width range, such as a single data value or xmin equal to xmax, becomes one unit
        // wide so that Tie never divides by zero.
        if (maxX - minX < 1e-9)
        {
            maxX = minX + 1;
        }

        if (maxY - minY < 1e-9)
        {
            maxY = minY + 1;
        }

        // An explicit xtick list wins, and an empty list suppresses ticks. Otherwise log axes get
        // powers of ten and linear axes get round steps.
        IReadOnlyList<(double Value, string Label)> xTicks = ExplicitTicks(optionsRaw, "xtick", logX, st.Notes)
            ?? (logX ? LogTicks(minX, maxX) : LinearTicks(NiceTicks(minX, maxX)));
        IReadOnlyList<(double Value, string Label)> yTicks = ExplicitTicks(optionsRaw, "ytick", logY, st.Notes)
            ?? (logY ? LogTicks(minY, maxY) : LinearTicks(NiceTicks(minY, maxY)));

        // Ohne gesetzte Grenze reicht der Bereich bis zu den äußeren Teilstrichen.
        if (xTicks.Count > 0)
        {
            if (!haveXMin)
            {
                // Example: data from 0 to 7 gives ticks 0, 2, 4, 6 and 8, so maxX grows to 8 and
                // the last tick sits at the right end of the axis.
                minX = Math.Min(minX, xTicks[0].Value);
            }

            if (!haveXMax)
            {
                maxX = Math.Max(maxX, xTicks[^1].Value);
            }
        }

        if (yTicks.Count > 0)
        {
            if (!haveYMin)
            {
                minY = Math.Min(minY, yTicks[0].Value);
            }

            if (!haveYMax)
            {
                maxY = Math.Max(maxY, yTicks[^1].Value);
            }
        }

        // Axis lines and ticks take the ambient stroke colour. Without one they get the single
        // zero that ResolveColor also uses for black.
        double[] axisColor = st.Ambient.StrokeColor ?? new double[1];
        const double axisWidth = 8, axisHeight = 5; // cm

        // Die Achsenlinien (unten und links).
        Dim(0, 0, axisWidth, 0, axisColor);
        Dim(0, 0, 0, axisHeight, axisColor);

        // Die Beschriftung unter der x-Achse sitzt auf dieser Grundlinie (cm).
        const double labelBaseline = -0.42;

        // Die Teilstriche: ein kurzer Strich je Wert, mit seiner Beschriftung.
        foreach ((double value, string label) in xTicks)
        {
            // Ticks outside the final range are dropped. This happens with explicit ticks or when
            // a limit is set.
            if (value < minX - 1e-9 || value > maxX + 1e-9)
            {
                continue; // die Achsengrenze schlägt die Teilstriche
            }

            // Example: value 3 on a range 0..10 maps to 3/10 × 8 = 2.4 cm from the left end of the
            // axis.
            double tx = Tie(value, minX, maxX, axisWidth);
            Dim(tx, 0, tx, -0.12, axisColor);
            Dis(tx, labelBaseline, label);
        }

        foreach ((double value, string label) in yTicks)
        {
            if (value < minY - 1e-9 || value > maxY + 1e-9)
            {
                continue;
            }

            double ty = Tie(value, minY, maxY, axisHeight);
            // Y ticks point 0.12 cm to the left, and their labels are centred 0.55 cm left of the
            // axis.
            Dim(0, ty, -0.12, ty, axisColor);
            Dis(-0.55, ty, label);
        }

        // Five series colours in RGB. The index wraps around, so the sixth series reuses the first
        // colour.
        double[][] colors = { new[] { 0.12, 0.35, 0.72 }, new[] { 0.80, 0.25, 0.15 }, new[] { 0.15, 0.55, 0.25 }, new[] { 0.55, 0.25, 0.65 }, new[] { 0.85, 0.60, 0.10 } };
        for (int si = 0; si < series.Count; si++)
        {
            PlotSeries s = series[si];
            List<(double X, double Y)> pts = s.Points;
            if (pts.Count == 0)
            {
                continue;
            }

            double[] color = colors[si % colors.Length];
            List<TikzPoint> chain = new(pts.Count);
            // Data values map to axis cm through Tie and then to pt through the current transform.
            foreach ((double px, double py) in pts)
            {
                (double X, double Y) p = st.Xform.Apply(Tie(px, minX, maxX, axisWidth), Tie(py, minY, maxY, axisHeight));
                st.Track(p.X, p.Y);
                chain.Add(new(p.X, p.Y));
            }

            if (s.YBar || s.XBar)
            {
                DrawBars(s, color);
            }
            else
            {
                // A line series with one point gets a second point 1 pt to the right, so that a
                // two-point polyline can be emitted.
                if (chain.Count == 1)
                {
                    chain.Add(new(chain[0].X + 1, chain[0].Y));
                }

                // Line series are stroked 1.2 pt wide, without fill or dash.
                Emit(st, new TikzOperation(TikzOperationKind.Polyline, chain, null, color, 1.2, false, 1, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
            }

            // Error bars and marks are drawn after the line or bars, so they come later in the
            // operation list.
            if (s.ErrorX || s.ErrorY)
            {
                DrawErrors(s, color);
            }

            if (s.Mark.Length > 0)
            {
                DrawMarks(s.Mark, pts, color);
            }

            // Legend entries pair with series by index: the i-th \addlegendentry labels the i-th
            // series. Example: series 0 sits at 4.6 cm and series 1 at 4.15 cm. Each gets a 0.5 cm
            // stroke in its colour and text anchored Right at x = 7 cm.
            if (si < legend.Count && legend[si].Length > 0)
            {
                double lx = 4.6 - (si * 0.45);
                Dim(6.4, lx, 6.9, lx, color);
                Dit(7.0, lx, legend[si]);
            }
        }

        if (title.Length > 0)
        {
            // The title is centred 0.5 cm above the axis box. The x label sits 0.53 cm below the
            // tick-label baseline, and the y label 1.15 cm left of the axis.
            Dis(axisWidth / 2, axisHeight + 0.5, title);
        }

        if (xLabel.Length > 0)
        {
            Dis(axisWidth / 2, labelBaseline - 0.53, xLabel);
        }

        if (yLabel.Length > 0)
        {
            Dis(-1.15, axisHeight / 2, yLabel);
        }

        // Ein Wert auf der Achse in cm, linear zwischen den Grenzen.
        static double Tie(double wert, double min, double max, double laenge) => (wert - min) / (max - min) * laenge;

        // Emits a 0.6 pt line between two axis cm points, mapped and tracked. It also draws the
        // ticks and the error bars.
        void Dim(double x0, double y0, double x1, double y1, IReadOnlyList<double> color)
        {
            (double X, double Y) p0 = st.Xform.Apply(x0, y0);
            (double X, double Y) p1 = st.Xform.Apply(x1, y1);
            st.Track(p0.X, p0.Y);
            st.Track(p1.X, p1.Y);
            Emit(st, new TikzOperation(TikzOperationKind.Polyline, new[] { new TikzPoint(p0.X, p0.Y), new TikzPoint(p1.X, p1.Y) }, null, color.ToArray(), 0.6, false, 1, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
        }

        // Emits a centred text at an axis cm position, with a single zero as fill colour and no
        // stroke colour.
        void Dis(double xCm, double yCm, string text)
        {
            (double X, double Y) p = st.Xform.Apply(xCm, yCm);
            st.Track(p.X, p.Y);
            Emit(st, new TikzOperation(TikzOperationKind.Text, new[] { new TikzPoint(p.X, p.Y) }, new double[1], null, 1, false, 1, null, false, false, text, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
        }

        // Same as Dis, but anchored Right; used for the legend text.
        void Dit(double xCm, double yCm, string text)
        {
            (double X, double Y) p = st.Xform.Apply(xCm, yCm);
            st.Track(p.X, p.Y);
            Emit(st, new TikzOperation(TikzOperationKind.Text, new[] { new TikzPoint(p.X, p.Y) }, new double[1], null, 1, false, 1, null, false, false, text, 0, 0, 0, 0, TikzTextAnchor.Right, TikzArrowTip.Simple, TikzArrowTip.Simple));
        }

        // Ein Balken je Wert, von der Null (in die Grenzen gezogen) bis zum Wert; die Breite
        // ist 0.6 des kleinsten Abstandes zweier Werte.
        void DrawBars(PlotSeries reihe, double[] farbe)
        {
            // vertikal selects ybar. An xbar series swaps the roles of x and y in every step
            // below.
            bool vertikal = reihe.YBar;
            List<(double X, double Y)> werte = reihe.Points;
            // schritt becomes the smallest distance between neighbouring values along the bar
            // axis, in data units. Distances of 1e-9 or less are ignored.
            double schritt = double.PositiveInfinity;
            for (int i = 1; i < werte.Count; i++)
            {
                double d = Math.Abs(vertikal ? werte[i].X - werte[i - 1].X : werte[i].Y - werte[i - 1].Y);
                if (d > 1e-9)
                {
                    schritt = Math.Min(schritt, d);
                }
            }

            double spanne = vertikal ? maxX - minX : maxY - minY;
            double laenge = vertikal ? axisWidth : axisHeight;
            // Example: x values 1, 2 and 4 on a range 0..4 give schritt 1 and a width of 1/4 × 8 ×
            // 0.6 = 1.2 cm. A single bar falls back to 10% of the axis length, which is 0.8 cm for
            // ybar.
            double breit = double.IsFinite(schritt) ? (schritt / spanne) * laenge * 0.6 : laenge * 0.1;
            // The bar base is zero clamped into the visible range, so on a range 2..10 the bars
            // start at 2.
            double grund = vertikal ? Math.Clamp(0, minY, maxY) : Math.Clamp(0, minX, maxX);
            foreach ((double kx, double ky) in werte)
            {
                double a = Tie(vertikal ? kx : ky, vertikal ? minX : minY, vertikal ? maxX : maxY, vertikal ? axisWidth : axisHeight);
                double u = Tie(grund, vertikal ? minY : minX, vertikal ? maxY : maxX, vertikal ? axisHeight : axisWidth);
                double o = Tie(vertikal ? ky : kx, vertikal ? minY : minX, vertikal ? maxY : maxX, vertikal ? axisHeight : axisWidth);
                (double X, double Y)[] ecken = vertikal
                    ? new[] { (a - breit / 2, u), (a + breit / 2, u), (a + breit / 2, o), (a - breit / 2, o) }
                    : new[] { (u, a - breit / 2), (u, a + breit / 2), (o, a + breit / 2), (o, a - breit / 2) };
                List<TikzPoint> band = new(4);
                foreach ((double x, double y) in ecken)
                {
                    (double X, double Y) p = st.Xform.Apply(x, y);
                    st.Track(p.X, p.Y);
                    band.Add(new(p.X, p.Y));
                }

                // Bars are filled closed quadrilaterals with no stroke colour.
                Emit(st, new TikzOperation(TikzOperationKind.Polyline, band, farbe, null, 0.6, true, 1, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
            }
        }

        // Fehlerbalken je Datenpunkt: ein Strich über den Fehlerbetrag samt zwei Querstrichen;
        // ein Fehler von 0 zeichnet nichts.
        void DrawErrors(PlotSeries reihe, double[] farbe)
        {
            const double queerstrich = 0.12; // cm
            // Stops at the shorter of the Points and Errors lists.
            for (int i = 0; i < reihe.Points.Count && i < reihe.Errors.Count; i++)
            {
                (double X, double Y) p = reihe.Points[i];
                (double Ex, double Ey) = reihe.Errors[i];
                // Example: a point at y = 5 with Ey = 1 draws a line from y = 4 to y = 6, with
                // 0.24 cm caps at both ends.
                if (reihe.ErrorY && Ey > 0)
                {
                    double x = Tie(p.X, minX, maxX, axisWidth);
                    double u = Tie(p.Y - Ey, minY, maxY, axisHeight);
                    double o = Tie(p.Y + Ey, minY, maxY, axisHeight);
                    Dim(x, u, x, o, farbe);
                    Dim(x - queerstrich, u, x + queerstrich, u, farbe);
                    Dim(x - queerstrich, o, x + queerstrich, o, farbe);
                }

                if (reihe.ErrorX && Ex > 0)
                {
                    double y = Tie(p.Y, minY, maxY, axisHeight);
                    // The horizontal bar runs from X − Ex to X + Ex, with vertical caps at both
                    // ends.
                    double r = Tie(p.X - Ex, minX, maxX, axisWidth);
                    double l = Tie(p.X + Ex, minX, maxX, axisWidth);
                    Dim(r, y, l, y, farbe);
                    Dim(r, y - queerstrich, r, y + queerstrich, farbe);
                    Dim(l, y - queerstrich, l, y + queerstrich, farbe);
                }
            }
        }

        // Datenpunktmarker: Kreis, Quadrat, Dreieck, Kreuz; mit * gefüllt.
        void DrawMarks(string art, List<(double X, double Y)> werte, double[] farbe)
        {
            // A trailing * fills the mark. A bare * becomes the empty name, which draws a filled
            // circle.
            bool gefuellt = art.EndsWith('*') || art == "*";
            string artName = art.TrimEnd('*').ToLowerInvariant();
            foreach ((double wx, double wy) in werte)
            {
                (double X, double Y) mitte = st.Xform.Apply(Tie(wx, minX, maxX, axisWidth), Tie(wy, minY, maxY, axisHeight));
                // 2.551185 pt equals 0.09 × 28.3465, and this radius is scaled like every other
                // length.
                double r = 2.551185 * st.Xform.Scale; // Halbmesser der Marke in pt
                st.Track(mitte.X - r, mitte.Y - r);
                st.Track(mitte.X + r, mitte.Y + r);
                switch (artName)
                {
                    case "circle":
                    case "o":
                    case "":
                        Emit(st, new TikzOperation(TikzOperationKind.Ellipse, new[] { new TikzPoint(mitte.X, mitte.Y) }, gefuellt ? farbe : null, gefuellt ? null : farbe, 0.8, false, 1, null, false, false, null, r, r, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
                        break;
                    case "square":
                        DrawMarkKontur(new[] { new TikzPoint(mitte.X - r, mitte.Y - r), new TikzPoint(mitte.X + r, mitte.Y - r), new TikzPoint(mitte.X + r, mitte.Y + r), new TikzPoint(mitte.X - r, mitte.Y + r) });
                        break;
                    case "triangle":
                        DrawMarkKontur(new[] { new TikzPoint(mitte.X - r, mitte.Y - r), new TikzPoint(mitte.X + r, mitte.Y - r), new TikzPoint(mitte.X, mitte.Y + r) });
                        break;
                    case "+":
                    case "x":
                        bool schraeg = artName == "x";
                        (TikzPoint, TikzPoint) einsZwei = schraeg ? (new TikzPoint(mitte.X - r, mitte.Y - r), new TikzPoint(mitte.X + r, mitte.Y + r)) : (new TikzPoint(mitte.X - r, mitte.Y), new TikzPoint(mitte.X + r, mitte.Y));
                        (TikzPoint, TikzPoint) dreiVier = schraeg ? (new TikzPoint(mitte.X - r, mitte.Y + r), new TikzPoint(mitte.X + r, mitte.Y - r)) : (new TikzPoint(mitte.X, mitte.Y - r), new TikzPoint(mitte.X, mitte.Y + r));
                        Emit(st, new TikzOperation(TikzOperationKind.Polyline, new[] { einsZwei.Item1, einsZwei.Item2 }, null, farbe, 0.8, false, 1, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
                        Emit(st, new TikzOperation(TikzOperationKind.Polyline, new[] { dreiVier.Item1, dreiVier.Item2 }, null, farbe, 0.8, false, 1, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
                        break;
                    default:
                        // Der Hinweis kommt einmal je Reihe, nicht je Wert.
                        st.Notes.Add(@"pgfplots: der Datenpunktmarker „" + art + @""" ist nicht umgesetzt — gezeichnet werden */o/square/triangle/x/+ (der Marker wird weggelassen, nicht geraten)");
                        // return leaves the whole marker loop, so no marker of this series is
                        // drawn.
                        return;
                }
            }

            // The closed outline for square and triangle marks is filled with the series colour
            // when starred, and stroked otherwise.
            void DrawMarkKontur(IReadOnlyList<TikzPoint> eckpunkte) =>
                Emit(st, new TikzOperation(TikzOperationKind.Polyline, eckpunkte, gefuellt ? farbe : null, gefuellt ? null : farbe, 0.8, true, 1, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
        }
    }

    // Eine Achsengrenze (xmin/xmax/ymin/ymax); auf einer logarithmischen Achse ihr Logarithmus.
    private static bool ReadAxisLimit(string optionsRaw, string key, bool log, List<string> notes, ref double wert)
    {
        // Returns false and leaves wert untouched when the key is absent, is not a finite number,
        // or is not positive on a log axis. Example: xmax=100 on a log axis sets wert to 2.
        string raw = AxisOption(optionsRaw, key);
        if (raw.Length == 0)
        {
            return false;
        }

        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double grenze) || !double.IsFinite(grenze))
        {
            notes.Add($"pgfplots: die Achsengrenze {key}={raw} ist keine Zahl und wird uebergangen");
            return false;
        }

        if (log)
        {
            if (!(grenze > 0))
            {
                notes.Add($"pgfplots: die Achsengrenze {key}={raw} hat auf einer logarithmischen Achse keinen " + "Logarithmus und wird uebergangen (nicht geraten)");
                return false;
            }

            grenze = Math.Log10(grenze);
        }

        wert = grenze;
        return true;
    }

    private static void ClipToLimits(List<PlotSeries> series, double minX, double maxX, double minY, double maxY, List<string> notes)
    {
        // When all four bounds are infinite, no limit was set, and the scan is skipped.
        if (double.IsNegativeInfinity(minX) && double.IsPositiveInfinity(maxX) && double.IsNegativeInfinity(minY) && double.IsPositiveInfinity(maxY))
        {
            return;
        }

        int entfernt = 0;
        foreach (PlotSeries s in series)
        {
            // Iterating backwards lets RemoveAt drop entries without shifting indices that have
            // not been visited yet. The matching error entry is removed with its point.
            for (int i = s.Points.Count - 1; i >= 0; i--)
            {
                (double x, double y) = s.Points[i];
                // The negated comparisons also remove NaN values. The 1e-9 tolerance keeps points
                // that lie exactly on a limit.
                if (!(x >= minX - 1e-9) || !(x <= maxX + 1e-9) || !(y >= minY - 1e-9) || !(y <= maxY + 1e-9))
                {
                    s.Points.RemoveAt(i);
                    if (i < s.Errors.Count)
                    {
                        s.Errors.RemoveAt(i);
                    }

                    entfernt++;
                }
            }
        }

        if (entfernt > 0)
        {
            notes.Add($"pgfplots: {entfernt} Datenpunkt(e) liegen ausserhalb der gesetzten Achsengrenzen " + "und werden beschnitten (nicht ueber den Rahmen hinaus gezeichnet)");
        }
    }

    // xtick/ytick als Liste; null heisst: die Teilstriche werden gerechnet.
    private static IReadOnlyList<(double Value, string Label)>? ExplicitTicks(string optionsRaw, string key, bool log, List<string> notes)
    {
        // AxisOption strips braces, so xtick={} and xtick= both give an empty value. HasAxisOption
        // then tells an empty list (no ticks) apart from an absent key (null, which means computed
        // ticks).
        string raw = AxisOption(optionsRaw, key);
        if (raw.Length == 0)
        {
            if (!HasAxisOption(optionsRaw, key))
            {
                return null;
            }

            return Array.Empty<(double Value, string Label)>();
        }

        string liste = raw.Trim();
        if (liste.StartsWith(@"\empty", StringComparison.OrdinalIgnoreCase) || liste == "none")
        {
            return Array.Empty<(double Value, string Label)>();
        }

        if (liste.Equals("data", StringComparison.OrdinalIgnoreCase))
        {
            notes.Add("pgfplots: " + key + "=data ist nicht umgesetzt — es werden die gerechneten Teilstriche gezeichnet (nicht die Datenstellen)");
            return null;
        }

        List<(double Value, string Label)> ticks = new();
        // Example: xtick={10,100} on a log axis yields (1, "10") and (2, "100"). The label keeps
        // the original value.
        foreach (string eintrag in liste.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!double.TryParse(eintrag, NumberStyles.Float, CultureInfo.InvariantCulture, out double wert) || !double.IsFinite(wert))
            {
                notes.Add($"pgfplots: der Teilstrich „{eintrag}\" in {key} ist keine Zahl und wird uebergangen");
            }
            else if (log)
            {
                if (!(wert > 0))
                {
                    notes.Add("pgfplots: der Teilstrich " + eintrag + " hat auf einer logarithmischen Achse keinen Logarithmus und wird uebergangen (nicht geraten)");
                }
                else
                {
                    ticks.Add((Math.Log10(wert), Formatieren(wert)));
                }
            }
            else
            {
                ticks.Add((wert, Formatieren(wert)));
            }
        }

        // Sorting makes the first and last entries the extremes that ParseAxisEnvironment uses to
        // extend the range.
        ticks.Sort((a, b) => a.Value.CompareTo(b.Value));
        return ticks;
    }

    private static bool HasAxisOption(string optionsRaw, string key)
    {
        // Matches the key either alone or before '=', ignoring case and the spaces around the key.
        foreach (string part in SplitTopLevel(optionsRaw))
        {
            string p = part.Trim();
            int eq = p.IndexOf('=');
            if ((eq > 0 ? p[..eq].Trim() : p).Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // \addplot (coordinates, table, {Ausdruck}, ({x},{y})) und \addlegendentry im Achsenrumpf.
    private static void ReadPlots(string body, List<PlotSeries> series, List<string> legend, List<string> notes)
    {
        // Looks for whichever of \addplot and \addlegendentry comes first, so legend entries and
        // series are collected in source order and paired by index later. Each \addplot is read as
        // optional [options] followed by one data form. A form that fails skips to after the next
        // ';' without adding a series.
        int pos = 0;
        while (pos < body.Length)
        {
            int plotAt = body.IndexOf(@"\addplot", pos, StringComparison.Ordinal);
            int legendAt = body.IndexOf(@"\addlegendentry", pos, StringComparison.Ordinal);
            if (plotAt < 0 && legendAt < 0)
            {
                break;
            }

            if (legendAt >= 0 && (plotAt < 0 || legendAt < plotAt))
            {
                // The legend text is the following brace group. Without one, an empty entry is
                // still added, which keeps the index pairing intact.
                int p = legendAt + @"\addlegendentry".Length;
                legend.Add(ReadGroup(body, ref p));
                pos = p;
                continue;
            }

            int i = plotAt + @"\addplot".Length;
            string optionen = string.Empty;
            SkipWs(body, ref i);
            // The options bracket is read with nesting, so inner [...] groups stay part of the
            // options.
            if (i < body.Length && body[i] == '[')
            {
                int depth = 0;
                int start = i + 1;
                for (; i < body.Length; i++)
                {
                    if (body[i] == '[')
                    {
                        depth++;
                    }
                    else if (body[i] == ']')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            optionen = body[start..i];
                            i++;
                            break;
                        }
                    }
                }
            }

            SkipWs(body, ref i);
            PlotSeries reihe = new();
            List<(double X, double Y)> punkte = reihe.Points;
            // The data form is chosen by what follows: coordinates {...}, table {...}, a
            // parenthesised parametric pair, or a brace expression.
            if (body.AsSpan(i).StartsWith("coordinates", StringComparison.Ordinal))
            {
                i += "coordinates".Length;
                ParseCoordinateList(ReadGroup(body, ref i), punkte, reihe.Errors);
            }
            else if (body.AsSpan(i).StartsWith("table", StringComparison.Ordinal))
            {
                i += "table".Length;
                ParseTableData(ReadGroup(body, ref i), punkte);
            }
            else if (i < body.Length && body[i] == '(')
            {
                if (!TrySampleParametric(body, ref i, optionen, punkte, notes))
                {
                    // i has moved past the parametric group, or to the end of the body when ')' is
                    // missing, so the search for ';' starts behind it.
                    pos = NextStatement(body, i);
                    continue;
                }
            }
            else if (i < body.Length && body[i] == '{')
            {
                if (!TrySampleFunction(ReadGroup(body, ref i), optionen, punkte, notes))
                {
                    pos = NextStatement(body, i);
                    continue;
                }
            }
            else
            {
                notes.Add(@"pgfplots: gezeichnet werden \addplot coordinates/table (Inline-Daten) und Funktionsplots \addplot{…} — externe Dateien und gnuplot sind nicht umgesetzt");
                pos = NextStatement(body, i);
                continue;
            }

            // Per-series options are applied only after the data was read successfully. Axis-wide
            // options follow later in ApplyAxisWidePlotStyle.
            ApplyPlotStyle(optionen, reihe);
            // Errors is padded so that every point has an error entry, with (0, 0) meaning none.
            while (reihe.Errors.Count < punkte.Count)
            {
                reihe.Errors.Add((0, 0));
            }

            series.Add(reihe);
            pos = NextStatement(body, i);
        }

        // Returns the position just after the next ';' from the given index, or the end of the
        // body.
        static int NextStatement(string s, int from)
        {
            int semi = s.IndexOf(';', from);
            return semi < 0 ? s.Length : semi + 1;
        }

        static void SkipWs(string s, ref int idx)
        {
            while (idx < s.Length && char.IsWhiteSpace(s[idx]))
            {
                idx++;
            }
        }

        // Reads a balanced brace group after optional whitespace and leaves idx behind its closing
        // brace. Without an opening brace it returns empty and leaves idx on the first non-space
        // character. An unclosed group returns the rest of the text.
        static string ReadGroup(string s, ref int idx)
        {
            SkipWs(s, ref idx);
            if (idx >= s.Length || s[idx] != '{')
            {
                return string.Empty;
            }

            int depth = 0;
            int start = idx + 1;
            while (idx < s.Length)
            {
                if (s[idx] == '{')
                {
                    depth++;
                }
                else if (s[idx] == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        string inner = s[start..idx];
                        idx++;
                        return inner;
                    }
                }

                idx++;
            }

            return s[start..];
        }
    }

    private static bool TrySampleFunction(string ausdruck, string optionen, List<(double X, double Y)> punkte, List<string> notes)
    {
        // The expression is parsed with a null variable list. The parametric form instead passes
        // x, t and an optional variable name.
        if (!TikzExpression.TryParse(ausdruck, out TikzExpression? funktion, null) || funktion == null)
        {
            notes.Add("pgfplots: der Ausdruck „" + ausdruck.Trim() + "\" konnte nicht gelesen werden — der Funktionsplot wird uebergangen (nicht geraten)");
            return false;
        }

        (double von, double bis) = ReadDomain(optionen);
        int samples = ReadSamples(optionen);
        int fehlend = 0;
        for (int i = 0; i < samples; i++)
        {
            // Samples are evenly spaced and include both ends. Example: the default domain -5..5
            // with 50 samples gives x = -5, -4.796, …, 5, a step of 10/49.
            double x = von + ((bis - von) * i / (samples - 1.0));
            double y = funktion.Evaluate(x);
            // Samples whose value is NaN or infinite are left out and counted for the note.
            if (double.IsFinite(y))
            {
                punkte.Add((x, y));
            }
            else
            {
                fehlend++;
            }
        }

        if (fehlend > 0)
        {
            notes.Add($"pgfplots: {fehlend} Stuetzstelle(n) von {samples} liefern keinen endlichen Wert " + "und werden uebergangen");
        }

        // A function with no finite sample makes ReadPlots skip the series.
        if (punkte.Count == 0)
        {
            notes.Add("pgfplots: der Funktionsplot liefert im gewaehlten Bereich keinen Punkt");
            return false;
        }

        return true;
    }

    // domain=a:b, sonst -5:5.
    private static (double Von, double Bis) ReadDomain(string optionen)
    {
        string? raw = ReadOptionValue(optionen, "domain");
        if (raw != null)
        {
            // Example: domain={2:-1} gives (-1, 2) after swapping. A value that is not a number,
            // such as 0:2*pi, or a range narrower than 1e-12, keeps the default.
            string[] teile = raw.Trim().Trim('{', '}').Split(':', StringSplitOptions.TrimEntries);
            if (teile.Length == 2 &&
                double.TryParse(teile[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a) &&
                double.TryParse(teile[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double b) &&
                double.IsFinite(a) && double.IsFinite(b) && Math.Abs(b - a) > 1e-12)
            {
                return a < b ? (a, b) : (b, a);
            }
        }

        return (-5, 5);
    }

    // samples=n (2 bis 2000), sonst 50.
    private static int ReadSamples(string optionen)
    {
        string? raw = ReadOptionValue(optionen, "samples");
        if (raw == null || !int.TryParse(raw.Trim().Trim('{', '}'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
        {
            return 50;
        }

        // Example: samples=1 becomes 2, so the divisor samples - 1 used in the sampling loops is
        // never zero; samples=5000 becomes 2000.
        return Math.Clamp(n, 2, 2000);
    }

    // (x,y) je Punkt, wahlweise mit +- (ex,ey) als Fehler dahinter.
    private static void ParseCoordinateList(string raw, List<(double X, double Y)> punkte, List<(double X, double Y)>? fehler = null)
    {
        // Walks the text from each '(' to the next ')'. Pairs that do not parse as two numbers are
        // skipped without a note. When an error list is given, each parsed point adds exactly one
        // entry to it: (0, 0) if no +- (ex, ey) follows.
        int pos = 0;
        while (pos < raw.Length)
        {
            int open = raw.IndexOf('(', pos);
            if (open < 0)
            {
                return;
            }

            int close = raw.IndexOf(')', open);
            if (close < 0)
            {
                return;
            }

            pos = close + 1;
            if (!TryParsePair(raw[(open + 1)..close], out double x, out double y))
            {
                continue;
            }

            punkte.Add((x, y));
            if (fehler == null)
            {
                continue;
            }

            int p = pos;
            while (p < raw.Length && char.IsWhiteSpace(raw[p]))
            {
                p++;
            }

            (double X, double Y) fehlerwert = (0, 0);
            // Example: (1,2) +- (0.1,-0.3) adds the point (1,2) and the error (0.1,0.3); Math.Abs
            // drops the signs.
            if (p + 1 < raw.Length && raw[p] == '+' && raw[p + 1] == '-')
            {
                p += 2;
                int eOpen = raw.IndexOf('(', p);
                int eClose = eOpen < 0 ? -1 : raw.IndexOf(')', eOpen);
                // The error group must follow +- with only whitespace in between. Otherwise the
                // error stays (0, 0) and the cursor stays after the point.
                if (eOpen >= 0 && eClose > eOpen && raw[p..eOpen].Trim().Length == 0 &&
                    TryParsePair(raw[(eOpen + 1)..eClose], out double ex, out double ey))
                {
                    fehlerwert = (Math.Abs(ex), Math.Abs(ey));
                    pos = eClose + 1;
                }
            }

            fehler.Add(fehlerwert);
        }

        static bool TryParsePair(string inner, out double x, out double y)
        {
            x = 0;
            y = 0;
            int comma = inner.IndexOf(',');
            // Splits at the first comma; both sides must parse as invariant-culture numbers, and
            // no units are accepted here.
            return comma > 0 &&
                   double.TryParse(inner[..comma].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                   double.TryParse(inner[(comma + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
        }
    }

    private static void ApplyPlotStyle(string optionen, PlotSeries reihe)
    {
        if (optionen.Length == 0)
        {
            return;
        }

        // ybar and xbar are recognised only as bare options. The flags are never cleared here, so
        // axis-wide and per-series options add up.
        foreach (string part in SplitTopLevel(optionen))
        {
            string option = part.Trim();
            if (option.Equals("ybar", StringComparison.OrdinalIgnoreCase))
            {
                reihe.YBar = true;
            }
            else if (option.Equals("xbar", StringComparison.OrdinalIgnoreCase))
            {
                reihe.XBar = true;
            }
        }

        string? mark = ReadOptionValue(optionen, "mark");
        if (mark != null)
        {
            // mark=none clears the marker. Other values are stored as given, for example square*
            // or o.
            string art = mark.Trim().Trim('{', '}').Trim();
            reihe.Mark = art.Equals("none", StringComparison.OrdinalIgnoreCase) ? string.Empty : art;
        }

        string? yDir = ReadOptionValue(optionen, "error bars/y dir");
        string? xDir = ReadOptionValue(optionen, "error bars/x dir");
        // Any error bars direction other than none turns on the error bars for that axis.
        reihe.ErrorY |= yDir != null && !yDir.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
        reihe.ErrorX |= xDir != null && !xDir.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
    }

    // Die Achsenoptionen gelten für jede Reihe; ein eigener Marker der Reihe bleibt.
    private static void ApplyAxisWidePlotStyle(string optionsRaw, List<PlotSeries> series)
    {
        // Axis options run through the same ApplyPlotStyle, so ybar or mark=* on the axis affects
        // every series. A series that had its own mark keeps it, and flags only ever add up.
        foreach (PlotSeries reihe in series)
        {
            string eigeneMarke = reihe.Mark;
            ApplyPlotStyle(optionsRaw, reihe);
            if (eigeneMarke.Length > 0)
            {
                reihe.Mark = eigeneMarke;
            }
        }
    }

    // \addplot ({x(t)},{y(t)}): die Klammergruppe ab pos, ausgewertet über domain und samples.
    private static bool TrySampleParametric(string body, ref int pos, string optionen, List<(double X, double Y)> punkte, List<string> notes)
    {
        // pos must point at the opening '('. The loop finds the matching ')' by depth, so nested
        // parentheses inside the expressions are allowed.
        int depth = 0;
        int start = pos + 1;
        int end = -1;
        for (int i = pos; i < body.Length; i++)
        {
            if (body[i] == '(')
            {
                depth++;
            }
            else if (body[i] == ')')
            {
                depth--;
                if (depth == 0)
                {
                    end = i;
                    break;
                }
            }
        }

        if (end < 0)
        {
            notes.Add("pgfplots: der parametrische Plot hat keine schliessende Klammer — er wird uebergangen");
            // Without a closing ')', the cursor jumps to the end of the body, which ends
            // ReadPlots.
            pos = body.Length;
            return false;
        }

        string inner = body[start..end];
        pos = end + 1;
        // The top-level comma splits ({cos(x)},{sin(x)}) into two parts. Braces and parentheses
        // inside each part stay together.
        IReadOnlyList<string> teile = SplitTopLevel(inner);
        if (teile.Count != 2)
        {
            notes.Add("pgfplots: ein parametrischer Plot braucht genau zwei Ausdruecke ({x},{y}) — die Reihe wird uebergangen (nicht geraten)");
            return false;
        }

        // x and t are always accepted as parameter names. variable=\s adds s, with braces and the
        // backslash removed.
        List<string> variablen = new() { "x", "t" };
        string? variable = ReadOptionValue(optionen, "variable");
        if (variable != null)
        {
            string name = variable.Trim().Trim('{', '}').TrimStart('\\').Trim();
            if (name.Length > 0)
            {
                variablen.Add(name);
            }
        }

        if (!TikzExpression.TryParse(teile[0].Trim().Trim('{', '}'), out TikzExpression? fx, variablen) || fx == null ||
            !TikzExpression.TryParse(teile[1].Trim().Trim('{', '}'), out TikzExpression? fy, variablen) || fy == null)
        {
            notes.Add("pgfplots: der parametrische Ausdruck „" + inner.Trim() + "\" konnte nicht gelesen werden — die Reihe wird uebergangen (nicht geraten)");
            return false;
        }

        (double von, double bis) = ReadDomain(optionen);
        int samples = ReadSamples(optionen);
        int fehlend = 0;
        for (int i = 0; i < samples; i++)
        {
            double t = von + ((bis - von) * i / (samples - 1.0));
            double x = fx.Evaluate(t);
            double y = fy.Evaluate(t);
            if (double.IsFinite(x) && double.IsFinite(y))
            {
                punkte.Add((x, y));
            }
            else
            {
                fehlend++;
            }
        }

        if (fehlend > 0)
        {
            notes.Add($"pgfplots: {fehlend} Stuetzstelle(n) von {samples} liefern im parametrischen Plot " + "keinen endlichen Wert und werden uebergangen");
        }

        if (punkte.Count == 0)
        {
            notes.Add("pgfplots: der parametrische Plot liefert im gewaehlten Bereich keinen Punkt");
            return false;
        }

        return true;
    }

    // Inline-Tabelle: je Zeile die ersten beiden Zahlen.
    private static void ParseTableData(string raw, List<(double X, double Y)> punkte)
    {
        // Each non-empty line is split on spaces and tabs. Lines whose first two fields are not
        // numbers, such as a header line x y, are skipped. Further columns are ignored.
        foreach (string zeile in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] spalten = zeile.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (spalten.Length >= 2 &&
                double.TryParse(spalten[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(spalten[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                punkte.Add((x, y));
            }
        }
    }

    private static void ApplyLogScale(List<PlotSeries> series, bool xLog, bool yLog, List<string> notes)
    {
        if (!xLog && !yLog)
        {
            return;
        }

        int entfernt = 0;
        foreach (PlotSeries s in series)
        {
            List<(double X, double Y)> pts = s.Points;
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                (double x, double y) = pts[i];
                // Values that are not positive, NaN included, are removed together with their
                // error entry. The rest are replaced in place by their log10; for example, 1000
                // becomes 3.
                if ((xLog && !(x > 0)) || (yLog && !(y > 0)))
                {
                    pts.RemoveAt(i);
                    if (i < s.Errors.Count)
                    {
                        s.Errors.RemoveAt(i);
                    }

                    entfernt++;
                }
                else
                {
                    pts[i] = (xLog ? Math.Log10(x) : x, yLog ? Math.Log10(y) : y);
                }
            }
        }

        if (entfernt > 0)
        {
            notes.Add($"pgfplots: {entfernt} Wert(e) kleiner oder gleich null werden auf der " + "logarithmischen Achse uebergangen (ihr Logarithmus ist nicht erklaert)");
        }
    }

    // Teilstriche einer logarithmischen Achse: ganze Zehnerpotenzen, höchstens etwa acht.
    private static IReadOnlyList<(double Value, string Label)> LogTicks(double min, double max)
    {
        // Exponents are rounded outward and clamped to ±300. Example: a log10 range of -0.3..2.5
        // gives exponents -1..3 and the labels 0.1, 1, 10, 100 and 1000.
        int lo = (int)Math.Clamp(Math.Floor(min - 1e-9), -300, 300);
        int hi = (int)Math.Clamp(Math.Ceiling(max + 1e-9), -300, 300);
        if (hi <= lo)
        {
            hi = lo + 1;
        }

        int step = 1;
        // The step grows until at most 8 intervals remain. Example: exponents -10..10 end with
        // step 3, giving -10, -7, …, 8.
        while ((hi - lo) / step > 8)
        {
            step++;
        }

        List<(double Value, string Label)> ticks = new();
        for (int e = lo; e <= hi; e += step)
        {
            // The tick value stays the exponent, to match the log10 data. Only the label shows the
            // power of ten.
            ticks.Add((e, Formatieren(Math.Pow(10, e))));
        }

        return ticks;
    }

    private static IReadOnlyList<(double Value, string Label)> LinearTicks(IReadOnlyList<double> werte)
    {
        List<(double Value, string Label)> ticks = new(werte.Count);
        foreach (double wert in werte)
        {
            ticks.Add((wert, Formatieren(wert)));
        }

        return ticks;
    }

    // Runde Teilstriche (1, 2, 5 mal Zehnerpotenz), etwa fünf über den Bereich.
    private static IReadOnlyList<double> NiceTicks(double min, double max)
    {
        // A zero, negative or NaN range yields the single value min.
        double range = max - min;
        if (!(range > 0))
        {
            return new[] { min };
        }

        double raw = range / 5;
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double norm = raw / magnitude;
        // Example: the range 0..7 gives raw 1.4, magnitude 1, norm 1.4 and step 2. A raw step of
        // 0.03 gives magnitude 0.01, norm 3 and step 0.05.
        double step = (norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 5 ? 5 : 10) * magnitude;
        // Start and end are rounded outward to whole steps, so 0..7 with step 2 yields 0, 2, 4, 6
        // and 8.
        double start = Math.Floor(min / step) * step;
        double end = Math.Ceiling(max / step) * step;
        List<double> ticks = new();
        // The small slack keeps the end tick despite accumulated floating-point error. Rounding to
        // 10 decimals removes drift such as 0.30000000000000004, and at most 40 ticks are
        // produced.
        for (double v = start; v <= end + (step * 1e-6) && ticks.Count < 40; v += step)
        {
            ticks.Add(Math.Round(v, 10));
        }

        if (ticks.Count <= 0)
        {
            return new List<double> { min };
        }

        return ticks;
    }

    private static string Formatieren(double wert)
    {
        // Values within 1e-9 of an integer print without decimals; others get up to three.
        // Example: 2.0000000001 gives 2, 2.5 gives 2.5, and 1.23456 gives 1.235.
        if (!(Math.Abs(wert - Math.Round(wert)) < 1e-9))
        {
            return wert.ToString("0.###", CultureInfo.InvariantCulture);
        }

        return Math.Round(wert).ToString("0", CultureInfo.InvariantCulture);
    }

    private static string AxisOption(string optionsRaw, string key)
    {
        // Unlike ReadOptionValue, this trims the key before comparing, so xmin = 0 is found. The
        // value loses its surrounding braces; for example, title={Run 1} gives Run 1. A missing
        // key yields an empty string, which callers treat as unset.
        foreach (string part in SplitTopLevel(optionsRaw))
        {
            string p = part.Trim();
            int eq = p.IndexOf('=');
            if (eq > 0 && p[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return p[(eq + 1)..].Trim().Trim('{', '}').Trim();
            }
        }

        return string.Empty;
    }

    private static string ReadUntilEnd(State st, string name)
    {
        // Searches for the first \end followed, after optional whitespace, by {name}; nested
        // environments of the same name are not counted. The text before that \end is returned and
        // Pos moves past the closing group. With no match, the rest of the source is returned and
        // Pos goes to the end.
        string endToken = "{" + name + "}";
        int scan = st.Pos;
        while (true)
        {
            int end = st.S.IndexOf(@"\end", scan, StringComparison.Ordinal);
            if (end < 0)
            {
                string rest = st.S[st.Pos..];
                st.Pos = st.S.Length;
                return rest;
            }

            int p = end + @"\end".Length;
            while (p < st.S.Length && char.IsWhiteSpace(st.S[p]))
            {
                p++;
            }

            if (string.CompareOrdinal(st.S, p, endToken, 0, endToken.Length) == 0)
            {
                string inner = st.S[st.Pos..end];
                st.Pos = p + endToken.Length;
                return inner;
            }

            scan = end + @"\end".Length;
        }
    }

    /// <summary>
    /// The single place where operations are appended; no cap is applied here.
    /// </summary>
    private static void Emit(State st, TikzOperation op) => st.Ops.Add(op);

    // Ein Gitter zwischen zwei Ecken im Abstand stepCm (höchstens 500 Linien).
    private static void EmitGrid(State st, (double X, double Y) fromCm, (double X, double Y) toCm, double stepCm, Style style)
    {
        // A zero, negative or non-finite step draws nothing.
        if (stepCm <= 0 || !double.IsFinite(stepCm))
        {
            return;
        }

        double minCmX = Math.Min(fromCm.X, toCm.X);
        double maxCmX = Math.Max(fromCm.X, toCm.X);
        double minCmY = Math.Min(fromCm.Y, toCm.Y);
        double maxCmY = Math.Max(fromCm.Y, toCm.Y);
        // One budget of 500 lines is shared by the vertical and the horizontal loop. The vertical
        // lines can use it up before any horizontal line is drawn.
        int guard = 500;
        // Example: corners (0,0) and (2,1) with step 0.5 give vertical lines at 0, 0.5, 1, 1.5 and
        // 2, and horizontal lines at 0, 0.5 and 1. The 1e-9 slack keeps the last line despite
        // floating-point error.
        for (double x = minCmX; x <= maxCmX + 1e-9 && guard-- > 0; x += stepCm)
        {
            (double X, double Y) a = st.Xform.Apply(x, minCmY);
            (double X, double Y) b = st.Xform.Apply(x, maxCmY);
            st.Track(a.X, a.Y);
            st.Track(b.X, b.Y);
            // Grid lines use the stroke colour or a single mid-gray value, and they are never
            // dashed.
            Emit(st, new TikzOperation(TikzOperationKind.Polyline, new TikzPoint[] { new(a.X, a.Y), new(b.X, b.Y) }, null, style.StrokeColor ?? new[] { 0.5 }, style.LineWidth, false, style.Opacity, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
        }

        for (double y = minCmY; y <= maxCmY + 1e-9 && guard-- > 0; y += stepCm)
        {
            (double X, double Y) a = st.Xform.Apply(minCmX, y);
            (double X, double Y) b = st.Xform.Apply(maxCmX, y);
            st.Track(a.X, a.Y);
            st.Track(b.X, b.Y);
            Emit(st, new TikzOperation(TikzOperationKind.Polyline, new TikzPoint[] { new(a.X, a.Y), new(b.X, b.Y) }, null, style.StrokeColor ?? new[] { 0.5 }, style.LineWidth, false, style.Opacity, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
        }
    }

    // --- Knoten, Bäume und Matrizen ---

    // node { … }: an der aktuellen Stelle, an einem at-Ort oder positioning-versetzt.
    private static void ParseNodeStatement(State st)
    {
        // Options may come before or after the name. A node is placed by at, else by a positioning
        // option, else at (0, 0). The text group is required. The position is stored in cm under
        // the node's name before any child tree is read, so children and later statements can
        // refer to it.
        string optionsRaw = ReadOptionalBracket(st);
        string name = ReadNodeName(st);
        if (optionsRaw.Length == 0)
        {
            optionsRaw = ReadOptionalBracket(st); // Optionen hinter dem Knotennamen: \node (a) [..]
        }

        (double X, double Y) here = (0, 0);
        bool placed = false;
        SkipTrivia(st);
        // at takes a coordinate in cm. An unreadable coordinate skips the whole statement.
        if (Match(st, "at"))
        {
            if (!TryReadCoordToken(st, out here, default))
            {
                SkipToNextTerminator(st);
                return;
            }

            placed = true;
        }

        SkipTrivia(st);
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '{')
        {
            st.Notes.Add("TikZ \\node ohne Textgruppe {…}");
            SkipToNextTerminator(st);
            return;
        }

        string text = ReadBraceGroupRaw(st).Trim();
        // Positioning is tried only without at, because placed is already true after an at
        // coordinate.
        if (!placed && TryPositioning(st, optionsRaw, text, out (double X, double Y) rel))
        {
            here = rel;
            placed = true;
        }
        else if (!placed)
        {
            here = (0, 0);
            placed = true;
        }

        // Ein Knoten endet am Strichpunkt; was dahinter steht, ist das naechste Statement.
        SkipTrivia(st);
        // When children follow the text, the ';' comes after them. It is then not consumed here,
        // and ParseBody steps over it once the children are read.
        if (st.Pos < st.S.Length && st.S[st.Pos] == ';')
        {
            st.Pos++;
        }

        (double X, double Y) pt = st.Xform.Apply(here.X, here.Y);
        if (name.Length > 0)
        {
            // A later node with the same name overwrites the stored position and extent.
            st.Nodes[name] = here;
            st.NodeExtents[name] = MeasureNode(text);
        }

        // The text colour comes from the stroke colour that color=, draw= or a bare colour name
        // set.
        Style style = ApplyOptions(st.Ambient.Clone(), optionsRaw);
        TikzTextAnchor anchor = ReadAnchor(optionsRaw);
        st.Track(pt.X, pt.Y);
        Emit(st, new TikzOperation(TikzOperationKind.Text, new[] { new TikzPoint(pt.X, pt.Y) }, style.StrokeColor ?? new double[1], null, 1, false, 1, null, false, false, text, 0, 0, 0, 0, anchor, TikzArrowTip.Simple, TikzArrowTip.Simple));

        // Ein child-Baum am Knoten.
        ParseChildren(st, here, style, 1, optionsRaw);
    }

    // Die child-Nachfolger eines Knotens: der Baum wächst je Ebene um level distance
    // (Vorgabe 1.5cm) in seiner Wachstumsrichtung, die Kinder verteilen sich quer dazu
    // über sibling distance (Vorgabe 2cm), halbiert je tieferer Ebene.
    private static void ParseChildren(State st, (double X, double Y) parentCm, Style style, int depth, string treeOptions)
    {
        // The distances are read from treeOptions on each call. ParseChildBody passes the root
        // node's options down unchanged, so they hold for the whole tree.
        double distanzCm = ReadTreeDistanceCm(treeOptions, "level distance", 1.5);
        double querCm = ReadTreeDistanceCm(treeOptions, "sibling distance", 2.0);
        // Past 12 levels a note is added, and no child of this node is read.
        if (depth > 12)
        {
            st.Notes.Add("TikZ-Baum: zu tief verschachtelt (Deckel bei 12 Ebenen)");
            return;
        }

        // Alle Kindrümpfe, und zu jedem sein Optionenblock child[…]{…}.
        List<string> bodies = new();
        List<string> optionen = new();
        while (true)
        {
            SkipTrivia(st);
            // probe lets a failed match restore the cursor, so the text after the last child
            // remains for the caller.
            int probe = st.Pos;
            if (!Match(st, "child"))
            {
                st.Pos = probe;
                break;
            }

            SkipTrivia(st);
            // The child[...] options are kept per child, in the same order as the bodies.
            string davor = ReadOptionalBracket(st);
            SkipTrivia(st);
            if (st.Pos >= st.S.Length || st.S[st.Pos] != '{')
            {
                st.Pos = probe;
                break;
            }

            bodies.Add(ReadBraceGroupRaw(st));
            optionen.Add(davor);
        }

        if (bodies.Count == 0)
        {
            return;
        }

        var (dirX, dirY) = GrowthDirection(treeOptions, st.Notes);
        // The normal (-dirY, dirX) is the growth direction turned a quarter turn
        // counter-clockwise. For grow=down it is (1, 0), so the children spread from left to
        // right.
        double normX = -dirY;
        double normY = dirX;
        // Children sit level distance along the growth direction and spread across it. Example:
        // three children at depth 1 with sibling distance 2 cm span 6 cm and sit at offsets -3, 0
        // and 3; at depth 2 the same three span 3 cm. A single child sits on the axis.
        double span = querCm * bodies.Count / Math.Pow(2, depth - 1);
        (double X, double Y) parentTib = (parentCm.X + (dirX * distanzCm), parentCm.Y + (dirY * distanzCm));
        for (int i = 0; i < bodies.Count; i++)
        {
            double pos = bodies.Count == 1 ? 0.5 : (double)i / (bodies.Count - 1);
            double offset = -(span / 2) + (span * pos);
            (double X, double Y) cCm = (parentTib.X + (normX * offset), parentTib.Y + (normY * offset));

            // Die Kante: ihr Stil aus den Baum-, Kind- und Rumpfoptionen.
            Style kantenStil = ApplyOptions(style.Clone(), EdgeOptions(treeOptions));
            // Edge options are layered over the parent node style: tree options first, then the
            // child[...] options, then a bracket after edge from parent inside the body. Each
            // layer overrides the previous one.
            kantenStil = ApplyOptions(kantenStil, EdgeOptions(optionen[i]));
            kantenStil = ApplyOptions(kantenStil, EdgeBracketInBody(bodies[i]));
            // A custom edge from parent path replaces the straight or forked edge.
            string? pfad = EdgeFromParentPath(treeOptions, optionen[i]);
            if (pfad != null)
            {
                // edge from parent path: der eigene Pfad zwischen Eltern- und Kindknoten.
                EmitCustomEdge(st, pfad, parentCm, cCm, kantenStil);
            }
            else
            {
                (double X, double Y)? fork = ForkDirection(treeOptions, optionen[i], bodies[i], st.Notes);
                List<TikzPoint> edge = new();
                foreach ((double X, double Y) p in EdgePathCm(parentCm, cCm, fork))
                {
                    (double X, double Y) pt = st.Xform.Apply(p.X, p.Y);
                    st.Track(pt.X, pt.Y);
                    edge.Add(new(pt.X, pt.Y));
                }
                // Tree edges are always emitted with opacity 1 and no dash, whatever the edge
                // style sets.
                Emit(st, new TikzOperation(TikzOperationKind.Polyline, edge, null, kantenStil.StrokeColor ?? new double[1], kantenStil.LineWidth, false, 1, null, false, false, null, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
            }

            // Der Knoten am Ort, dann sein eigenes Wachstum.
            ParseChildBody(st, bodies[i], cCm, style, depth, treeOptions);
        }
    }

    // Wachstumsrichtung des Baumes aus grow/growth: down/up/right/left oder ein Winkel in
    // Grad, im Zweifel nach unten.
    private static (double dirX, double dirY) GrowthDirection(string optionsRaw, List<string> notes)
    {
        // grow wins over growth when both are present. Without either key, the tree grows
        // downward.
        string? raw = ReadOptionValue(optionsRaw, "grow") ?? ReadOptionValue(optionsRaw, "growth");
        if (raw == null)
        {
            return (0, -1);
        }

        string v = raw.Trim().Trim('{', '}').Trim();
        switch (v.ToLowerInvariant())
        {
            case "down":
                return (0, -1);
            case "up":
                return (0, 1);
            case "right":
                return (1, 0);
            case "left":
                return (-1, 0);
        }

        // Example: grow=45 gives (0.707, 0.707), and grow=90 gives (0, 1) because the tiny cosine
        // is snapped to zero.
        if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double deg) && double.IsFinite(deg))
        {
            double rad = deg * Math.PI / 180;
            double x = Math.Cos(rad), y = Math.Sin(rad);
            return (Math.Abs(x) < 1e-12 ? 0 : x, Math.Abs(y) < 1e-12 ? 0 : y);
        }

        notes.Add($@"TikZ-Baum: die Wachstumsrichtung „{raw.Trim()}"" ist nicht umgesetzt — der Baum waechst nach unten (down/up/right/left oder ein Winkel in Grad)");
        return (0, -1);
    }

    // Ein Abstand aus den Baumoptionen in cm (ohne Einheit cm); sonst die Vorgabe.
    private static double ReadTreeDistanceCm(string optionsRaw, string key, double vorgabeCm)
    {
        string? raw = ReadOptionValue(optionsRaw, key);
        if (raw == null)
        {
            return vorgabeCm;
        }

        // Unitless values count as cm, and other units convert through pt; for example, level
        // distance=20pt gives 0.706 cm. Zero, negative or unreadable values keep the default.
        if (!TryParseTikzLength(raw.Trim().Trim('{', '}'), true, out double pt) || pt <= 0)
        {
            return vorgabeCm;
        }

        return pt / CmToPt;
    }

    // fork down/up/left/right hinter edge from parent im Rumpf, in den Kind- oder den
    // Baumoptionen; andere Gabelungen werden gerade gezogen.
    private static (double X, double Y)? ForkDirection(string treeOptions, string childOptions, string childBody, List<string> notes)
    {
        // The blocks are searched in this order: child body, child options, tree options. The
        // first block that contains edge from parent followed by fork decides, even when its
        // direction is unknown.
        foreach (string block in new[] { childBody, childOptions, treeOptions })
        {
            if (block.Length == 0)
            {
                continue;
            }

            int startsAt = block.IndexOf("edge from parent", StringComparison.OrdinalIgnoreCase);
            if (startsAt < 0)
            {
                continue;
            }

            int forkAt = block.IndexOf("fork", Math.Max(0, startsAt), StringComparison.OrdinalIgnoreCase);
            if (forkAt < 0)
            {
                continue;
            }

            // Only the start of the text after fork is checked, so any text that begins with one
            // of the four words counts.
            string nach = block[(forkAt + "fork".Length)..].TrimStart();
            if (nach.StartsWith("down", StringComparison.OrdinalIgnoreCase))
            {
                return (0, -1);
            }

            if (nach.StartsWith("up", StringComparison.OrdinalIgnoreCase))
            {
                return (0, 1);
            }

            if (nach.StartsWith("right", StringComparison.OrdinalIgnoreCase))
            {
                return (1, 0);
            }

            if (nach.StartsWith("left", StringComparison.OrdinalIgnoreCase))
            {
                return (-1, 0);
            }

            notes.Add($@"TikZ-Baum: die Gabelung „fork{(nach.Length > 0 ? " " + nach.Split(',')[0].Trim() : string.Empty)}"" ist nicht umgesetzt — die Kante wird gerade gezogen (nur fork down/up/left/right)");
            return null;
        }

        return null;
    }

    // Die Kantenpunkte in cm: bei einer Gabelung mit dem Knick auf halbem Weg, sonst die
    // gerade Strecke.
    private static IReadOnlyList<(double X, double Y)> EdgePathCm((double X, double Y) parentCm, (double X, double Y) childCm, (double X, double Y)? fork)
    {
        if (fork == null)
        {
            return new[] { parentCm, childCm };
        }

        // A vertical fork bends at half height. Example: parent (0,0) and child (2,-1.5) give
        // (0,0), (0,-0.75), (2,-0.75), (2,-1.5). Horizontal forks bend at half width instead.
        if (Math.Abs(fork.Value.Y) > Math.Abs(fork.Value.X))
        {
            // fork down/up: der Knick liegt auf halber Höhe zwischen Eltern- und Kindknoten.
            double midY = (parentCm.Y + childCm.Y) / 2;
            return new[] { parentCm, (parentCm.X, midY), (childCm.X, midY), childCm };
        }

        double midX = (parentCm.X + childCm.X) / 2;
        return new[] { parentCm, (midX, parentCm.Y), (midX, childCm.Y), childCm };
    }

    // edge from parent path={…} aus den Kind- oder den Baumoptionen.
    private static string? EdgeFromParentPath(string treeOptions, string childOptions)
    {
        // Child options are checked before tree options, so a per-child path overrides the
        // tree-wide one.
        foreach (string block in new[] { childOptions, treeOptions })
        {
            string? wert = ValueOfKey(block, "edge from parent path");
            if (wert != null)
            {
                return wert;
            }
        }

        return null;
    }

    private static string? ValueOfKey(string source, string key)
    {
        // Finds the first occurrence of the key text anywhere in source, ignoring case, then
        // requires '=' after optional spaces. A braced value is returned without its outer braces
        // and with inner nesting intact; otherwise the value runs to the next comma or the end. A
        // missing key or a missing '=' gives null.
        int idx = source.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return null;
        }

        int p = idx + key.Length;
        while (p < source.Length && char.IsWhiteSpace(source[p]))
        {
            p++;
        }

        if (p >= source.Length || source[p] != '=')
        {
            return null;
        }

        p++;
        while (p < source.Length && char.IsWhiteSpace(source[p]))
        {
            p++;
        }

        if (p < source.Length && source[p] == '{')
        {
            int depth = 0, start = p + 1;
            for (; p < source.Length; p++)
            {
                if (source[p] == '{')
                {
                    depth++;
                }
                else if (source[p] == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return source[start..p];
                    }
                }
            }

            return source[start..];
        }

        int comma = source.IndexOf(',', p);
        return comma >= 0 ? source[p..comma] : source[p..];
    }

    // Der eigene Kantenpfad wird als \draw gelesen, mit \tikzparentnode und \tikzchildnode
    // als Knoten an den Orten von Eltern- und Kindknoten.
    private static void EmitCustomEdge(State st, string pfad, (double X, double Y) parentCm, (double X, double Y) childCm, Style edgeStyle)
    {
        // The path text gets a ';' appended so that ParsePathStatement stops at its end. The
        // sub-state shares the transform, takes the edge style as its ambient style, and knows
        // only the two placeholder nodes.
        State kern = new(pfad + ";")
        {
            Xform = st.Xform,
            Ambient = edgeStyle,
        };
        kern.Nodes[ParentPlaceholder] = parentCm;
        kern.Nodes[ChildPlaceholder] = childCm;
        ParsePathStatement(kern, "draw");
        // Operations, notes and bounds are merged back. Track ignores the infinite bounds of a
        // sub-state that drew nothing.
        st.Ops.AddRange(kern.Ops);
        st.Notes.AddRange(kern.Notes);
        st.Track(kern.MinX, kern.MinY);
        st.Track(kern.MaxX, kern.MaxY);
    }

    // Die Optionen hinter edge from parent= (in Klammern oder bis zum nächsten Komma).
    private static string EdgeOptions(string optionsRaw)
    {
        // Example: edge from parent={draw=red, thick} gives draw=red, thick, and edge from
        // parent=dashed gives dashed. Without '=' right after the phrase, as in edge from parent
        // path or the bracket form in a body, the result is empty.
        int idx = optionsRaw.IndexOf("edge from parent", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return string.Empty;
        }

        int p = idx + "edge from parent".Length;
        while (p < optionsRaw.Length && char.IsWhiteSpace(optionsRaw[p]))
        {
            p++;
        }

        if (p >= optionsRaw.Length || optionsRaw[p] != '=')
        {
            return string.Empty;
        }

        p++;
        while (p < optionsRaw.Length && char.IsWhiteSpace(optionsRaw[p]))
        {
            p++;
        }

        if (p < optionsRaw.Length && optionsRaw[p] == '{')
        {
            int depth = 0;
            int start = p + 1;
            for (; p < optionsRaw.Length; p++)
            {
                if (optionsRaw[p] == '{')
                {
                    depth++;
                }
                else if (optionsRaw[p] == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return optionsRaw[start..p];
                    }
                }
            }

            return optionsRaw[start..];
        }

        // Optionen ohne Klammer bis zum nächsten Komma.
        int comma = optionsRaw.IndexOf(',', p);
        return comma < 0 ? optionsRaw[p..] : optionsRaw[p..comma];
    }

    // edge from parent [draw=gray] direkt im Rumpf des Kindes.
    private static string EdgeBracketInBody(string body)
    {
        // Picks up a bracket such as edge from parent [draw=gray] inside the child body. The
        // bracket is matched with nesting, and an unclosed bracket yields the rest of the body.
        int idx = body.IndexOf("edge from parent", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return string.Empty;
        }

        int p = idx + "edge from parent".Length;
        while (p < body.Length && char.IsWhiteSpace(body[p]))
        {
            p++;
        }

        if (p >= body.Length || body[p] != '[')
        {
            return string.Empty;
        }

        int depth = 0;
        int start = p + 1;
        for (; p < body.Length; p++)
        {
            if (body[p] == '[')
            {
                depth++;
            }
            else if (body[p] == ']')
            {
                depth--;
                if (depth == 0)
                {
                    return body[start..p];
                }
            }
        }

        return body[start..];
    }

    private static void ParseChildBody(State st, string body, (double X, double Y) atCm, Style style, int depth, string treeOptions)
    {
        // The body is read in its own State that shares the transform and the ambient style. The
        // leading node is drawn at atCm, the position that ParseChildren computed.
        State inner = new(body)
        {
            Xform = st.Xform,
            Ambient = st.Ambient,
        };
        SkipTrivia(inner);
        // Both the \node and the bare node spelling are accepted at the start of a child body.
        if (!Match(inner, @"\node") && !Match(inner, "node"))
        {
            st.Notes.Add("TikZ-Baum: ein child ohne node (uebergangen)");
            return;
        }

        string optionsRaw = ReadOptionalBracket(inner);
        string name = ReadNodeName(inner);
        if (optionsRaw.Length == 0)
        {
            optionsRaw = ReadOptionalBracket(inner);
        }

        SkipTrivia(inner);
        // A missing text group leaves the node text empty instead of failing.
        string text = inner.Pos < inner.S.Length && inner.S[inner.Pos] == '{' ? ReadBraceGroupRaw(inner).Trim() : string.Empty;

        (double X, double Y) pt = st.Xform.Apply(atCm.X, atCm.Y);
        st.Track(pt.X, pt.Y);
        if (name.Length > 0)
        {
            // Child node names are stored on the caller's state, so statements after the tree can
            // refer to them.
            st.Nodes[name] = atCm;
            st.NodeExtents[name] = MeasureNode(text);
        }

        Style nodeStyle = ApplyOptions(style.Clone(), optionsRaw);
        Emit(st, new TikzOperation(TikzOperationKind.Text, new[] { new TikzPoint(pt.X, pt.Y) }, nodeStyle.StrokeColor ?? new double[1], null, 1, false, 1, null, false, false, text, 0, 0, 0, 0, ReadAnchor(optionsRaw), TikzArrowTip.Simple, TikzArrowTip.Simple));

        // Der restliche Rumpf enthält das Kind-Geflecht samt seinem eigenen Wachstum.
        string rest = inner.S[inner.Pos..];
        // Grandchildren are parsed from the rest of the body in a fresh State at depth + 1, with
        // this node's style as the base for their edges. Their operations, notes, node names,
        // extents and bounds are then copied up one level.
        if (rest.Contains("child", StringComparison.Ordinal))
        {
            State forked = new(rest)
            {
                Xform = st.Xform,
                Ambient = st.Ambient,
            };
            ParseChildren(forked, atCm, nodeStyle, depth + 1, treeOptions);
            st.Ops.AddRange(forked.Ops);
            st.Notes.AddRange(forked.Notes);
            foreach (KeyValuePair<string, (double X, double Y)> kv in forked.Nodes)
            {
                st.Nodes[kv.Key] = kv.Value;
            }

            foreach (KeyValuePair<string, (double Width, double Height)> kv in forked.NodeExtents)
            {
                st.NodeExtents[kv.Key] = kv.Value;
            }

            st.Track(forked.MinX, forked.MinY);
            st.Track(forked.MaxX, forked.MaxY);
        }
    }

    // matrix [optionen] name at (x,y) { zeile & spalte \\ … }. Jede Zelle ist ein Knoten;
    // jede Spalte ist so breit wie ihr breitester Zellentext, die Zeilen liegen 0.8 cm
    // auseinander.
    private static void ParseMatrixStatement(State st)
    {
        // The matrix name is read only to move past it; neither the matrix nor its cells are
        // entered into Nodes. Options may come before or after the name. at is optional, with (0,
        // 0) as the default origin.
        string optionsRaw = ReadOptionalBracket(st);
        ReadNodeName(st);
        if (optionsRaw.Length == 0)
        {
            optionsRaw = ReadOptionalBracket(st);
        }

        SkipTrivia(st);
        (double X, double Y) origin = (0, 0);
        if (Match(st, "at") && TryReadCoordToken(st, out (double X, double Y) at, default))
        {
            origin = at;
        }

        SkipTrivia(st);
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '{')
        {
            SkipToNextTerminator(st);
            return;
        }

        string body = ReadBraceGroupRaw(st);
        SkipTrivia(st);
        if (st.Pos < st.S.Length && st.S[st.Pos] == ';')
        {
            st.Pos++;
        }

        // Der Rumpf in Zeilen und Zellen: Bruch an \\ außerhalb der Klammern, Teilung an &
        // außerhalb der Klammern.
        Style style = ApplyOptions(st.Ambient.Clone(), optionsRaw);
        List<List<string>> rows = new();
        List<string> row = new();
        StringBuilder cell = new();
        // Brace depth keeps & and \\ inside a cell's own braces from splitting it.
        int depth = 0;
        for (int i = 0; i < body.Length; i++)
        {
            char ch = body[i];
            if (ch == '{')
            {
                depth++;
            }
            else if (ch == '}')
            {
                depth--;
            }

            if (depth == 0 && ch == '&')
            {
                row.Add(cell.ToString());
                cell.Clear();
                continue;
            }

            // A \\ at depth 0 closes the current cell and row, and i skips the second backslash.
            if (depth == 0 && ch == '\\' && i + 1 < body.Length && body[i + 1] == '\\')
            {
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add(row);
                row = new List<string>();
                i++;
                continue;
            }

            cell.Append(ch);
        }

        // A last cell that is only whitespace is dropped, so a body ending with \\ does not add an
        // empty row.
        if (cell.ToString().Trim().Length > 0)
        {
            row.Add(cell.ToString());
        }

        if (row.Count > 0)
        {
            rows.Add(row);
        }

        if (rows.Count == 0)
        {
            return;
        }

        // Zelle = { text } (Klammern um den Zellenwert); im Zeichnen die Mitte.
        List<List<string>> cells = new();
        foreach (List<string> r in rows)
        {
            List<string> line = new();
            foreach (string raw in r)
            {
                line.Add(CellText(raw));
            }

            cells.Add(line);
        }

        // columns is the length of the longest row. Shorter rows leave their right-hand columns
        // empty.
        int columns = cells.Max(r => r.Count);
        double[] columnWidth = new double[columns];
        // Each column is as wide as its widest cell, as measured by MeasureNode.
        for (int c = 0; c < columns; c++)
        {
            foreach (List<string> r in cells)
            {
                if (c < r.Count)
                {
                    columnWidth[c] = Math.Max(columnWidth[c], MeasureNode(r[c]).Width * 2); // half-width * 2
                }
            }
        }

        double rowHeight = 0.8; // cm, der Schrittabstand der Zeilen
        double x = origin.X;
        double[] columnCenter = new double[columns];
        for (int c = 0; c < columns; c++)
        {
            // Example: column widths of 1.0 and 1.4 cm from origin x 0 put the centres at 0.5 and
            // 1.0 + 0.6 + 0.7 = 2.3 cm.
            columnCenter[c] = x + (columnWidth[c] / 2);
            x += columnWidth[c] + 0.6; // ein Abstand zwischen den Spalten
        }

        for (int r = 0; r < cells.Count; r++)
        {
            // Rows go downward from the origin; row 2 sits 1.6 cm below row 0.
            double y = origin.Y - (r * rowHeight);
            for (int c = 0; c < cells[r].Count; c++)
            {
                string text = cells[r][c].Trim();
                // Empty cells keep their column position but draw nothing.
                if (text.Length == 0)
                {
                    continue;
                }

                (double X, double Y) pt = st.Xform.Apply(columnCenter[c], y);
                st.Track(pt.X, pt.Y);
                Emit(st, new TikzOperation(TikzOperationKind.Text, new[] { new TikzPoint(pt.X, pt.Y) }, style.StrokeColor ?? new double[1], null, 1, false, 1, null, false, false, text, 0, 0, 0, 0, TikzTextAnchor.Center, TikzArrowTip.Simple, TikzArrowTip.Simple));
            }
        }

        static string CellText(string raw)
        {
            // Example: \node {a}; gives a, and a plain a; gives a. With braces, the first balanced
            // group is the value, and any text around it is dropped.
            int open = raw.IndexOf('{');
            if (open < 0)
            {
                return raw.Trim().TrimEnd(';').Trim();
            }

            // Die erste voll geklammerte Gruppe {…} ist der Zellenwert.
            int tiefe = 0;
            for (int i = open; i < raw.Length; i++)
            {
                if (raw[i] == '{')
                {
                    tiefe++;
                }
                else if (raw[i] == '}')
                {
                    tiefe--;
                    if (tiefe == 0)
                    {
                        return raw[(open + 1)..i].Trim();
                    }
                }
            }

            return raw[(open + 1)..].Trim();
        }
    }

    // Die Ausdehnung eines Knotens in cm: halbe Textbreite samt Saum, und die Höhe.
    private static (double Width, double Height) MeasureNode(string text)
    {
        string inhalt = (text ?? string.Empty).Trim();
        // Width is half of the Standard14Fonts.Measure result for Helvetica at size 10, plus 3.333
        // pt; the height is a fixed 8.333 pt, and both convert to cm. Example: a measure of 20
        // gives (13.333 pt, 8.333 pt) = (0.470 cm, 0.294 cm).
        double halb = (Standard14Fonts.Measure(StandardFont.Helvetica, inhalt, 10) / 2) + 3.333;
        const double hoehePt = 8.333;
        return (halb / CmToPt, hoehePt / CmToPt);
    }

    private static string ReadNodeName(State st)
    {
        SkipTrivia(st);
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '(')
        {
            return string.Empty;
        }

        int start = st.Pos;
        // A parenthesised group without a comma is a name. A comma means it is a coordinate, so
        // the cursor is put back and the empty name is returned.
        if (TryReadParenGroup(st, out string inner) && !inner.Contains(',', StringComparison.Ordinal))
        {
            return inner.Trim();
        }

        st.Pos = start;
        return string.Empty;
    }

    // positioning: right=1cm of a, below of=b usw. — der Ort neben dem Bezugsknoten,
    // um den Abstand und die beiden Knotenausdehnungen versetzt.
    private static bool TryPositioning(State st, string optionsRaw, string ownText, out (double X, double Y) result)
    {
        // The first option with a direction key and a known reference decides. Example: right=2 of
        // a finds "of " at index 2, so the distance is 2 cm and the reference is a. below of=b
        // takes b whole and uses the default 1 cm.
        result = default;
        foreach (string part in SplitTopLevel(optionsRaw))
        {
            string option = part.Trim();
            int eq = option.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }

            string key = option[..eq].Trim().ToLowerInvariant();
            string value = option[(eq + 1)..].Trim();
            (double X, double Y) dir = key switch
            {
                "right" or "right of" => (1d, 0d),
                "left" or "left of" => (-1d, 0d),
                "above" or "above of" => (0d, 1d),
                "below" or "below of" => (0d, -1d),
                "above right" => (1d, 1d),
                "above left" => (-1d, 1d),
                "below right" => (1d, -1d),
                "below left" => (-1d, -1d),
                _ => (0d, 0d),
            };
            if (dir.X == 0 && dir.Y == 0)
            {
                continue;
            }

            // The value must contain "of " followed by the reference node, with an optional
            // distance before it (unitless = cm, default 1 cm). A key ending in " of" takes the
            // whole value as the reference node.
            bool keyOf = key.EndsWith(" of", StringComparison.Ordinal);
            // A key like right without " of" needs "of " in its value; otherwise the option is
            // skipped.
            int of = keyOf ? -1 : value.IndexOf("of ", StringComparison.OrdinalIgnoreCase);
            if (of < 0 && !keyOf)
            {
                continue;
            }

            string distanceRaw = keyOf ? string.Empty : value[..of].Trim();
            string reference = keyOf ? value : value[(of + 3)..].Trim();
            double distanceCm = 1;
            if (distanceRaw.Length > 0 && TryParseTikzLength(distanceRaw, true, out double distancePt))
            {
                distanceCm = distancePt / CmToPt;
            }

            // An unknown reference ends the search with a note, and the node then falls back to
            // (0, 0) in ParseNodeStatement.
            if (!st.Nodes.TryGetValue(reference, out (double X, double Y) anchor))
            {
                st.Notes.Add("TikZ positioning: der Bezugsknoten '" + reference + "' ist nicht bekannt");
                return false;
            }

            (double Width, double Height) other = st.NodeExtents.TryGetValue(reference, out (double Width, double Height) extent) ? extent : (0, 0);
            (double Width, double Height) own = MeasureNode(ownText);
            // Horizontal moves add both half widths, and vertical moves add both heights; diagonal
            // keys add both. Example: reference half width 0.5 cm, own half width 0.4 cm and
            // right=1 give x + 1.9 cm.
            double gapX = Math.Abs(dir.X) < 1e-9 ? 0 : other.Width + own.Width;
            double gapY = Math.Abs(dir.Y) < 1e-9 ? 0 : other.Height + own.Height;
            result = (anchor.X + (dir.X * (distanceCm + gapX)), anchor.Y + (dir.Y * (distanceCm + gapY)));
            return true;
        }

        return false;
    }

    // --- Optionen ---

    // Pfeilangabe Anfang-Ende, etwa stealth-latex oder |-> .
    private static bool TryParseArrowSpec(string token, Style style)
    {
        // The first '-' outside braces splits the start tip from the end tip. Example:
        // stealth-latex gives Stealth at the start and Latex at the end; |-> gives Bar and Simple.
        // Both names must be known or empty; otherwise the option is left to the later checks in
        // ApplyOptions. An empty side sets no arrow.
        int depth = 0;
        int dash = -1;
        for (int i = 0; i < token.Length; i++)
        {
            if (token[i] == '{')
            {
                depth++;
            }
            else if (token[i] == '}')
            {
                depth--;
            }
            else if (token[i] == '-' && depth == 0)
            {
                dash = i;
                break;
            }
        }

        if (dash < 0)
        {
            return false;
        }

        string start = token[..dash].Trim();
        string end = token[(dash + 1)..].Trim();
        if (!TryReadTip(start, out TikzArrowTip tipStart) || !TryReadTip(end, out TikzArrowTip tipEnd))
        {
            return false;
        }

        if (start.Length > 0)
        {
            style.ArrowStart = true;
            style.TipStart = tipStart;
        }

        if (end.Length > 0)
        {
            style.ArrowEnd = true;
            style.TipEnd = tipEnd;
        }

        return true;

        static bool TryReadTip(string raw, out TikzArrowTip tip)
        {
            tip = TikzArrowTip.Simple;
            // Braces and any [...] argument after the name are dropped, so {stealth[length=3pt]}
            // reads as stealth.
            string name = raw.Trim().Trim('{', '}').Trim();
            int bracket = name.IndexOf('[');
            if (bracket >= 0)
            {
                name = name[..bracket].Trim();
            }

            if (name.Length == 0)
            {
                return true;
            }

            switch (name.ToLowerInvariant())
            {
                // Reversed tips and a bare < or > all map to the simple tip.
                case "stealth reversed":
                case "latex reversed":
                case "<":
                case ">":
                    tip = TikzArrowTip.Simple;
                    return true;
                case "stealth":
                    tip = TikzArrowTip.Stealth;
                    return true;
                case "latex":
                    tip = TikzArrowTip.Latex;
                    return true;
                case "triangle":
                case "kite":
                    tip = TikzArrowTip.Triangle;
                    return true;
                case "circle":
                case "*":
                case "o":
                    tip = TikzArrowTip.Circle;
                    return true;
                case "square":
                case "rectangle":
                    tip = TikzArrowTip.Square;
                    return true;
                case "bar":
                case "tee":
                case "|":
                    tip = TikzArrowTip.Bar;
                    return true;
                default:
                    return false;
            }
        }
    }

    // above/below/left/right oder anchor=north/south/east/west.
    private static TikzTextAnchor ReadAnchor(string optionsRaw)
    {
        // The first above, below, left, right or anchor= option wins. anchor= maps to the opposite
        // side: north to Below, south to Above, east to Left, west to Right. Unknown anchors give
        // Center.
        foreach (string part in SplitTopLevel(optionsRaw))
        {
            string option = part.Trim();
            switch (option)
            {
                case "above":
                    return TikzTextAnchor.Above;
                case "below":
                    return TikzTextAnchor.Below;
                case "left":
                    return TikzTextAnchor.Left;
                case "right":
                    return TikzTextAnchor.Right;
            }

            if (!option.StartsWith("anchor=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return option["anchor=".Length..].Trim().ToLowerInvariant() switch
            {
                "north" => TikzTextAnchor.Below,
                "south" => TikzTextAnchor.Above,
                "east" => TikzTextAnchor.Left,
                "west" => TikzTextAnchor.Right,
                _ => TikzTextAnchor.Center,
            };
        }

        return TikzTextAnchor.Center;
    }

    // \foreach \x in {a,b,c} { … }: der Rumpf je Wert mit eingesetzter Variable.
    private static void ParseForeach(State st)
    {
        // Expects \foreach \var in {list} {body}; any other shape skips to the next terminator.
        // Each value is substituted as text for \var in the body, which is then parsed as its own
        // statement list.
        SkipTrivia(st);
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '\\')
        {
            SkipToNextTerminator(st);
            return;
        }

        // The variable name is the run of letters after the backslash, so a name stops at its
        // first non-letter.
        string variable = ReadBackslashWord(st);
        SkipTrivia(st);
        if (!Match(st, "in"))
        {
            SkipToNextTerminator(st);
            return;
        }

        SkipTrivia(st);
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '{')
        {
            SkipToNextTerminator(st);
            return;
        }

        string list = ReadBraceGroupRaw(st);
        SkipTrivia(st);
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '{')
        {
            st.Notes.Add(@"\foreach ohne Rumpf (Folgeschritt)");
            return;
        }

        string body = ReadBraceGroupRaw(st);
        // The list is split at every comma. A range such as 1,...,5 adds a note, and the literal
        // ... is then also used as a value.
        string[] values = list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (values.Any(v => v.Contains("...", StringComparison.Ordinal)))
        {
            st.Notes.Add(@"\foreach-Bereich '...' (Folgeschritt, nur explizite Liste)");
        }

        int count = 0;
        foreach (string value in values)
        {
            if (count++ >= MaxForeachIterations)
            {
                st.Notes.Add(@"\foreach zu viele Wiederholungen (abgeschnitten)");
                return;
            }

            string v = value.Trim();
            // Each run gets a fresh State that shares the transform and the ambient style, so the
            // enclosing scopes apply. Its node table starts empty.
            State inner = new(body.Replace(@"\" + variable, v, StringComparison.Ordinal))
            {
                Xform = st.Xform,
                Ambient = st.Ambient,
            };
            ParseBody(inner);
            foreach (TikzOperation op in inner.Ops)
            {
                st.Ops.Add(op);
            }

            foreach (string note in inner.Notes)
            {
                st.Notes.Add(note);
            }

            if (double.IsFinite(inner.MinX))
            {
                st.Track(inner.MinX, inner.MinY);
                st.Track(inner.MaxX, inner.MaxY);
            }
        }
    }

    // \begin{…}: Achsen, scope (scale, xshift, yshift, Stil); andere Umgebungen werden übersprungen.
    private static void ParseBegin(State st)
    {
        SkipTrivia(st);
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '{')
        {
            SkipToNextTerminator(st);
            return;
        }

        // The environment name decides the handling. The four axis names go to
        // ParseAxisEnvironment, scope is parsed in place, and any other environment is noted and
        // skipped together with its \end{name}.
        string name = ReadBraceGroupRaw(st).Trim();
        if (name is "axis" or "semilogyaxis" or "semilogxaxis" or "loglogaxis")
        {
            ParseAxisEnvironment(st, name);
            return;
        }

        if (name != "scope")
        {
            st.Notes.Add("TikZ-Umgebung " + name + " (Folgeschritt)");
            // After SkipUntilEnd, Pos is on the backslash of the matching \end. Reading the word
            // and its group consumes that \end.
            SkipUntilEnd(st, name);
            if (st.Pos < st.S.Length)
            {
                ReadBackslashWord(st);
                SkipBraceGroupRaw(st);
            }

            return;
        }

        string optionsRaw = ReadOptionalBracket(st);
        double scale = 1;
        double shiftX = 0;
        double shiftY = 0;
        // scale= takes a plain number. xshift and yshift take lengths, where a unitless value
        // means cm. Example: [scale=2, xshift=1cm] doubles all lengths and moves by 28.3465 pt
        // times the outer scale.
        foreach (string part in SplitTopLevel(optionsRaw))
        {
            string option = part.Trim();
            if (option.StartsWith("scale=", StringComparison.OrdinalIgnoreCase) && double.TryParse(option["scale=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
            {
                scale = s;
            }
            else if (option.StartsWith("xshift=", StringComparison.OrdinalIgnoreCase) && TryParseTikzLength(option["xshift=".Length..], true, out double xs))
            {
                shiftX = xs;
            }
            else if (option.StartsWith("yshift=", StringComparison.OrdinalIgnoreCase) && TryParseTikzLength(option["yshift=".Length..], true, out double ys))
            {
                shiftY = ys;
            }
        }

        // The scope's statements run on the same State until its \end. Restoring afterwards keeps
        // the scope's transform and style out of the following statements, while nodes named
        // inside the scope stay visible.
        Transform savedXform = st.Xform;
        Style savedAmbient = st.Ambient;
        st.Xform = savedXform.Compose(scale, shiftX, shiftY);
        st.Ambient = ApplyOptions(savedAmbient.Clone(), optionsRaw);
        ParseBody(st);
        st.Xform = savedXform;
        st.Ambient = savedAmbient;
    }

    // Bis vor das passende \end (verschachtelte \begin/\end mitgezählt).
    private static void SkipUntilEnd(State st, string name)
    {
        // Counts nested \begin/\end pairs and stops with Pos on the backslash of the \end that
        // closes the outer environment, without consuming it. Characters that do not start a
        // command are skipped one at a time.
        int depth = 0;
        while (st.Pos < st.S.Length)
        {
            SkipTrivia(st);
            if (st.Pos >= st.S.Length)
            {
                return;
            }

            if (st.S[st.Pos] == '\\')
            {
                int start = st.Pos;
                string word = ReadBackslashWord(st);
                if (word == "begin")
                {
                    depth++;
                }
                else if (word == "end")
                {
                    if (depth > 0)
                    {
                        depth--;
                    }
                    else
                    {
                        st.Pos = start;
                        return;
                    }
                }
            }
            else
            {
                st.Pos++;
            }
        }
    }

    private static Style ApplyOptions(Style style, string raw)
    {
        // Options are applied from left to right, so a later option overrides an earlier one; for
        // example, thin, thick ends at 0.8 pt. Exact keywords are checked first, then arrow specs,
        // then key=value forms, then bare colour names.
        foreach (string part in SplitTopLevel(raw))
        {
            string option = part.Trim();
            if (option.Length == 0)
            {
                continue;
            }

            switch (option)
            {
                case "->":
                    style.ArrowEnd = true;
                    style.TipEnd = TikzArrowTip.Simple;
                    continue;
                case "<-":
                    style.ArrowStart = true;
                    style.TipStart = TikzArrowTip.Simple;
                    continue;
                case "<->":
                    style.ArrowStart = true;
                    style.ArrowEnd = true;
                    style.TipStart = TikzArrowTip.Simple;
                    style.TipEnd = TikzArrowTip.Simple;
                    continue;
                case "thin":
                    style.LineWidth = 0.4;
                    continue;
                case "thick":
                    style.LineWidth = 0.8;
                    continue;
                case "very thick":
                    style.LineWidth = 1.2;
                    continue;
                case "ultra thick":
                    style.LineWidth = 1.6;
                    continue;
                case "dashed":
                    style.Dash = new double[] { 4, 3 };
                    continue;
                case "dotted":
                    style.Dash = new double[] { 1, 2 };
                    continue;
                case "solid":
                    style.Dash = null;
                    continue;
            }

            if (TryParseArrowSpec(option, style))
            {
                continue;
            }

            // line width takes pt when no unit is given, unlike coordinates, which default to cm.
            if (option.StartsWith("line width=", StringComparison.OrdinalIgnoreCase) && TryParseTikzLength(option["line width=".Length..], false, out double width))
            {
                style.LineWidth = width;
            }
            else if (option.StartsWith("opacity=", StringComparison.OrdinalIgnoreCase) && double.TryParse(option["opacity=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out double opacity))
            {
                // Opacity is clamped into 0..1, so opacity=2 becomes 1.
                style.Opacity = Math.Clamp(opacity, 0, 1);
            }
            else if (option.StartsWith("color=", StringComparison.OrdinalIgnoreCase) || option.StartsWith("draw=", StringComparison.OrdinalIgnoreCase))
            {
                style.StrokeColor = ResolveColor(option[(option.IndexOf('=') + 1)..].Trim()).ToArray();
            }
            else if (option.StartsWith("fill=", StringComparison.OrdinalIgnoreCase))
            {
                style.FillColor = ResolveColor(option["fill=".Length..].Trim()).ToArray();
                style.HasFillOption = true;
            }
            else if (IsKnownColorName(option))
            {
                style.StrokeColor = ResolveColor(option).ToArray();
                style.FillColor ??= style.StrokeColor;
            }
        }

        return style;
    }

    private static bool IsKnownColorName(string name)
    {
        // Lists exactly the names that ResolveColor knows, so a bare option counts as a colour
        // only when it resolves to one of the listed values.
        switch (name.ToLowerInvariant())
        {
            case "black":
            case "white":
            case "green":
            case "brown":
            case "olive":
            case "red":
            case "blue":
            case "cyan":
            case "gray":
            case "grey":
            case "pink":
            case "teal":
            case "lime":
            case "navy":
            case "magenta":
            case "yellow":
            case "orange":
            case "purple":
            case "violet":
            case "lightgray":
            case "lightgrey":
            case "darkgray":
            case "darkgrey":
                return true;
            default:
                return false;
        }
    }

    // Farbname nach Grau (ein Wert) oder RGB (drei Werte); unbekannte Namen schwarz.
    private static IReadOnlyList<double> ResolveColor(string name)
    {
        // Example: gray gives the RGB triple 0.5, 0.5, 0.5, while black gives the single gray
        // value 0. A name that is not listed, such as red!50, also gives that single 0.
        switch (name.ToLowerInvariant())
        {
            case "black":
                return new double[] { 0 };
            case "white":
                return new double[] { 1, 1, 1 };
            case "red":
                return new double[] { 1, 0, 0 };
            case "green":
                return new double[] { 0, 0.5, 0 };
            case "blue":
                return new double[] { 0, 0, 1 };
            case "cyan":
                return new double[] { 0, 1, 1 };
            case "magenta":
                return new double[] { 1, 0, 1 };
            case "yellow":
                return new double[] { 1, 1, 0 };
            case "gray":
            case "grey":
                return new double[] { 0.5, 0.5, 0.5 };
            case "lightgray":
            case "lightgrey":
                return new double[] { 0.83, 0.83, 0.83 };
            case "darkgray":
            case "darkgrey":
                return new double[] { 0.33, 0.33, 0.33 };
            case "orange":
                return new double[] { 1, 0.5, 0 };
            case "purple":
                return new double[] { 0.5, 0, 0.5 };
            case "violet":
                return new double[] { 0.5, 0, 1 };
            case "brown":
                return new double[] { 0.6, 0.4, 0.2 };
            case "pink":
                return new double[] { 1, 0.75, 0.8 };
            case "teal":
                return new double[] { 0, 0.5, 0.5 };
            case "olive":
                return new double[] { 0.5, 0.5, 0 };
            case "lime":
                return new double[] { 0.75, 1, 0 };
            case "navy":
                return new double[] { 0, 0, 0.5 };
            default:
                return new double[] { 0 };
        }
    }

    private static string? ReadOptionValue(string optionsRaw, string key)
    {
        // Returns the value of the first option that starts with key=, ignoring case. A space
        // before '=' is not accepted, and the value keeps any braces. Null means the key is
        // absent.
        foreach (string part in SplitTopLevel(optionsRaw))
        {
            string option = part.Trim();
            if (option.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                return option[(key.Length + 1)..].Trim();
            }
        }

        return null;
    }

    // Teilung an Kommas außerhalb von (), [] und {}.
    private static IReadOnlyList<string> SplitTopLevel(string raw)
    {
        // Example: draw=red, fill={rgb,1:red,1}, (a,b) splits into three pieces. Depth counts all
        // three bracket kinds alike, and empty pieces are dropped.
        if (raw.Length == 0)
        {
            return Array.Empty<string>();
        }

        List<string> teile = new();
        int depth = 0;
        int start = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            switch (raw[i])
            {
                case '(':
                case '[':
                case '{':
                    depth++;
                    break;
                case ')':
                case ']':
                case '}':
                    depth--;
                    break;
                case ',':
                    if (depth <= 0)
                    {
                        Hinzu(raw[start..i]);
                        start = i + 1;
                    }

                    break;
            }
        }

        Hinzu(raw[start..]);
        return teile;

        void Hinzu(string stueck)
        {
            string t = stueck.Trim();
            if (t.Length > 0)
            {
                teile.Add(t);
            }
        }
    }

    // --- Koordinaten und Längen ---

    // [radius=…], (r) oder (rx and ry); das Ergebnis in pt.
    private static (double Rx, double Ry) ReadRadiusArg(State st)
    {
        // Example: [radius=3pt] gives 3 pt, (2) gives 2 cm = 56.693 pt, and (1cm and 0.5cm) gives
        // 28.3465 and 14.173 pt, each times the current scale. An unreadable radius gives (0, 0).
        SkipTrivia(st);
        if (st.Pos < st.S.Length && st.S[st.Pos] == '[')
        {
            string? radiusRaw = ReadOptionValue(ReadBracketGroupRaw(st), "radius");
            if (radiusRaw != null && TryParseTikzLength(radiusRaw, true, out double radiusPt))
            {
                double r = radiusPt * st.Xform.Scale;
                return (r, r);
            }

            return (0, 0);
        }

        if (!TryReadParenGroup(st, out string inner))
        {
            return (0, 0);
        }

        string[] parts = inner.Split(" and ", StringSplitOptions.TrimEntries);
        if (parts.Length == 2 && TryParseTikzLength(parts[0], true, out double rx) && TryParseTikzLength(parts[1], true, out double ry))
        {
            return (rx * st.Xform.Scale, ry * st.Xform.Scale);
        }

        if (TryParseTikzLength(inner.Trim(), true, out double single))
        {
            double r = single * st.Xform.Scale;
            return (r, r);
        }

        return (0, 0);
    }

    // (x,y), (knoten), (knoten.anker) oder mit + relativ zum Bezugspunkt; das Ergebnis in cm.
    private static bool TryReadCoordToken(State st, out (double X, double Y) result, (double X, double Y) referencePoint)
    {
        // Any number of leading '+' signs makes the coordinate relative to referencePoint. Callers
        // pass cur and set cur to the result either way, so + and ++ behave alike here.
        result = default;
        SkipTrivia(st);
        bool relative = false;
        while (st.Pos < st.S.Length && st.S[st.Pos] == '+')
        {
            relative = true;
            st.Pos++;
        }

        SkipTrivia(st);
        if (!TryReadParenGroup(st, out string inner))
        {
            return false;
        }

        // Without a comma, the group is a node name, optionally with .anchor. The stored cm
        // position is used; an anchor is ignored and noted.
        if (!inner.Contains(',', StringComparison.Ordinal))
        {
            string name = inner.Trim();
            if (st.Nodes.TryGetValue(name, out (double X, double Y) node))
            {
                result = relative ? (referencePoint.X + node.X, referencePoint.Y + node.Y) : node;
                return true;
            }

            int dot = name.LastIndexOf('.');
            if (dot > 0 && st.Nodes.TryGetValue(name[..dot].Trim(), out (double X, double Y) anchored))
            {
                st.Notes.Add($"TikZ: der Anker '{name[(dot + 1)..].Trim()}' am Knoten " + $"'{name[..dot].Trim()}' ist nicht umgesetzt — es wird die Knotenmitte genommen");
                result = relative ? (referencePoint.X + anchored.X, referencePoint.Y + anchored.Y) : anchored;
                return true;
            }

            // An unknown name is noted and then falls through to ParseCoordPair, which returns (0,
            // 0) for text without a comma.
            if (name.Length > 0)
            {
                st.Notes.Add("TikZ: der Knoten '" + name + "' ist nicht bekannt");
            }
        }

        (double x, double y) = ParseCoordPair(inner);
        result = relative ? (referencePoint.X + x, referencePoint.Y + y) : (x, y);
        return true;
    }

    private static bool TryReadControlPoint(State st, out (double X, double Y) value, out bool relativ)
    {
        // Returns the relative flag instead of adding a base point, because the caller makes the
        // second control point relative to the target, not to the current point.
        value = default;
        relativ = false;
        SkipTrivia(st);
        while (st.Pos < st.S.Length && st.S[st.Pos] == '+')
        {
            relativ = true;
            st.Pos++;
        }

        SkipTrivia(st);
        if (!TryReadParenGroup(st, out string inner))
        {
            return false;
        }

        if (!inner.Contains(',', StringComparison.Ordinal) && st.Nodes.TryGetValue(inner.Trim(), out (double X, double Y) node))
        {
            value = node;
            return true;
        }

        value = ParseCoordPair(inner);
        return true;
    }

    // "x,y" in cm (ohne Einheit cm).
    private static (double X, double Y) ParseCoordPair(string inner)
    {
        // Example: (1,2) gives (1, 2) cm, and (10pt,0) gives (0.3528, 0) cm. A part that fails to
        // parse counts as 0, and text without a comma, such as 30:1, gives (0, 0).
        int comma = inner.IndexOf(',');
        if (comma < 0)
        {
            return (0, 0);
        }

        string xRaw = inner[..comma].Trim();
        string yRaw = inner[(comma + 1)..].Trim();
        TryParseTikzLength(xRaw, true, out double xPt);
        TryParseTikzLength(yRaw, true, out double yPt);
        return (xPt / CmToPt, yPt / CmToPt);
    }

    // Eine Länge mit mm/cm/pt/in in pt; ohne Einheit cm oder pt.
    private static bool TryParseTikzLength(string raw, bool defaultCm, out double pt)
    {
        // The suffix is checked in the order mm, cm, pt, in. Example: 2.5mm gives 7.087 pt and 1in
        // gives 72 pt; a plain 3 gives 85.04 pt when defaultCm is true, or 3 pt otherwise. Empty
        // text or a non-number returns false with pt = 0.
        pt = 0;
        string s = raw.Trim();
        if (s.Length == 0)
        {
            return false;
        }

        string? unit = null;
        foreach (string u in new[] { "mm", "cm", "pt", "in" })
        {
            if (s.EndsWith(u, StringComparison.OrdinalIgnoreCase))
            {
                unit = u;
                break;
            }
        }

        string number = unit != null ? s[..^unit.Length] : s;
        if (!double.TryParse(number.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return false;
        }

        pt = (unit ?? (defaultCm ? "cm" : "pt")).ToLowerInvariant() switch
        {
            "cm" => value * CmToPt,
            "mm" => value * CmToPt / 10,
            "in" => value * 72,
            _ => value,
        };
        return true;
    }

    // --- Lesen ---

    private static void SkipTrivia(State st)
    {
        while (st.Pos < st.S.Length && char.IsWhiteSpace(st.S[st.Pos]))
        {
            st.Pos++;
        }
    }

    // Das Wort an der Stelle; ein Buchstabenwort nur, wenn kein Buchstabe folgt.
    private static bool Match(State st, string token)
    {
        // Skips whitespace, then compares ordinally. A token that ends in a letter must not be
        // followed by a letter, so at does not match atop and circle does not match circles. On
        // failure, only the whitespace is consumed.
        SkipTrivia(st);
        if (st.Pos + token.Length > st.S.Length || string.Compare(st.S, st.Pos, token, 0, token.Length, StringComparison.Ordinal) != 0)
        {
            return false;
        }

        int end = st.Pos + token.Length;
        if (char.IsLetter(token[^1]) && end < st.S.Length && char.IsLetter(st.S[end]))
        {
            return false;
        }

        st.Pos = end;
        return true;
    }

    private static string ReadBackslashWord(State st)
    {
        // Assumes Pos is on the backslash and steps over it without checking. Only letters belong
        // to the word.
        st.Pos++;
        int start = st.Pos;
        while (st.Pos < st.S.Length && char.IsLetter(st.S[st.Pos]))
        {
            st.Pos++;
        }

        return st.S[start..st.Pos];
    }

    private static string ReadOptionalBracket(State st)
    {
        SkipTrivia(st);
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '[')
        {
            return string.Empty;
        }

        return ReadBracketGroupRaw(st);
    }

    private static string ReadBracketGroupRaw(State st)
    {
        // Assumes Pos is on '['. Returns the inside of the balanced bracket and leaves Pos after
        // the closing ']', or returns the rest of the source when the bracket never closes.
        st.Pos++;
        int start = st.Pos;
        int depth = 1;
        while (st.Pos < st.S.Length && depth > 0)
        {
            if (st.S[st.Pos] == '[')
            {
                depth++;
            }
            else if (st.S[st.Pos] == ']')
            {
                depth--;
                if (depth == 0)
                {
                    break;
                }
            }

            st.Pos++;
        }

        string inner = st.S[start..st.Pos];
        if (st.Pos < st.S.Length)
        {
            st.Pos++;
        }

        return inner;
    }

    private static bool TryReadParenGroup(State st, out string raw)
    {
        // Returns true whenever a '(' is found, even if the group never closes. The raw text then
        // runs to the end of the source.
        SkipTrivia(st);
        raw = string.Empty;
        if (st.Pos >= st.S.Length || st.S[st.Pos] != '(')
        {
            return false;
        }

        st.Pos++;
        int start = st.Pos;
        int depth = 1;
        while (st.Pos < st.S.Length && depth > 0)
        {
            if (st.S[st.Pos] == '(')
            {
                depth++;
            }
            else if (st.S[st.Pos] == ')')
            {
                depth--;
                if (depth == 0)
                {
                    break;
                }
            }

            st.Pos++;
        }

        raw = st.S[start..st.Pos];
        if (st.Pos < st.S.Length)
        {
            st.Pos++;
        }

        return true;
    }

    private static string ReadBraceGroupRaw(State st)
    {
        // Assumes Pos is on '{'. Returns the balanced inside and leaves Pos after the closing '}',
        // or returns the rest of the source when the group never closes.
        st.Pos++;
        int start = st.Pos;
        int depth = 1;
        while (st.Pos < st.S.Length && depth > 0)
        {
            if (st.S[st.Pos] == '{')
            {
                depth++;
            }
            else if (st.S[st.Pos] == '}')
            {
                depth--;
                if (depth == 0)
                {
                    break;
                }
            }

            st.Pos++;
        }

        string inner = st.S[start..st.Pos];
        if (st.Pos < st.S.Length)
        {
            st.Pos++;
        }

        return inner;
    }

    private static void SkipBraceGroupRaw(State st)
    {
        // Does nothing when no brace group follows the whitespace.
        SkipTrivia(st);
        if (st.Pos < st.S.Length && st.S[st.Pos] == '{')
        {
            ReadBraceGroupRaw(st);
        }
    }

    // Bis hinter den nächsten Strichpunkt oder die nächste schließende Klammer.
    private static void SkipToNextTerminator(State st)
    {
        while (st.Pos < st.S.Length && st.S[st.Pos] != ';' && st.S[st.Pos] != '}')
        {
            st.Pos++;
        }

        // The terminator is consumed. At the end of the text, Pos stays at the end.
        if (st.Pos < st.S.Length)
        {
            st.Pos++;
        }
    }
}
