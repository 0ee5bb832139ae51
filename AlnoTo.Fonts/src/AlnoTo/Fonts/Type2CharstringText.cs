/*
 * Converts glyph outlines to and from a whitespace-separated text form of Type 2 charstring
 * operators. Write turns the path into cubic form and emits one relative operator per line,
 * rounding every absolute point to an integer first. Parse walks the tokens left to right and
 * pushes numbers onto an operand list until the next operator consumes them. Parse's local helpers
 * share the pen position, the open contour and a flag recording whether the leading advance-width
 * operand has been checked. The static Consume helpers split the alternating hvcurveto and
 * vhcurveto operand runs for Parse, and text from Write parses back through the same operators.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Fonts;

public static class Type2CharstringText
{
    public static string Write(GlyphPath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        CultureInfo invariant = CultureInfo.InvariantCulture;
        GlyphPath cubic = path.ToCubic();
        StringBuilder builder = new StringBuilder();
        // The pen position carries over between contours, so each contour's rmoveto is relative to
        // where the previous contour ended, starting from the origin.
        double currentX = 0;
        double currentY = 0;
        foreach (GlyphContour contour in cubic.Contours)
        {
            // Contours with no segments produce no rmoveto at all, so they disappear from the
            // output.
            if (contour.Segments.Count == 0)
            {
                continue;
            }

            // Deltas are taken between rounded absolute positions rather than by rounding each
            // delta, so rounding error never accumulates along a contour; Math.Round rounds halves
            // to even here, so 2.5 becomes 2 and 3.5 becomes 4.
            builder.Append(FormatCoordinate(Math.Round(contour.Start.X) - currentX, invariant)).Append(' ');
            builder.Append(FormatCoordinate(Math.Round(contour.Start.Y) - currentY, invariant)).Append(" rmoveto\n");
            currentX = Math.Round(contour.Start.X);
            currentY = Math.Round(contour.Start.Y);
            foreach (GlyphSegment segment in contour.Segments)
            {
                if (segment.Kind == GlyphSegmentKind.Cubic)
                {
                    // Each control point is relative to the point before it, matching the chain
                    // CurveTo uses in Parse. Example: with the pen at (0,0), controls (10.4,0) and
                    // (20.6,10) and end (30,10) round to 10,0 / 21,10 / 30,10 and write 10 0 11 10
                    // 9 0 rrcurveto.
                    builder.Append(FormatCoordinate(Math.Round(segment.Control1.X) - currentX, invariant)).Append(' ');
                    builder.Append(FormatCoordinate(Math.Round(segment.Control1.Y) - currentY, invariant)).Append(' ');
                    builder.Append(FormatCoordinate(Math.Round(segment.Control2.X) - Math.Round(segment.Control1.X), invariant)).Append(' ');
                    builder.Append(FormatCoordinate(Math.Round(segment.Control2.Y) - Math.Round(segment.Control1.Y), invariant)).Append(' ');
                    builder.Append(FormatCoordinate(Math.Round(segment.End.X) - Math.Round(segment.Control2.X), invariant)).Append(' ');
                    builder.Append(FormatCoordinate(Math.Round(segment.End.Y) - Math.Round(segment.Control2.Y), invariant)).Append(" rrcurveto\n");
                }
                else
                {
                    // Any segment whose kind is not Cubic is written as a straight line to its end
                    // point, and its control points are ignored.
                    builder.Append(FormatCoordinate(Math.Round(segment.End.X) - currentX, invariant)).Append(' ');
                    builder.Append(FormatCoordinate(Math.Round(segment.End.Y) - currentY, invariant)).Append(" rlineto\n");
                }

                // The pen moves to the rounded end point so the next delta starts from exactly the
                // position a reader will have reached.
                currentX = Math.Round(segment.End.X);
                currentY = Math.Round(segment.End.Y);
            }
        }

        // No advance width is written, so Parse keeps both rmoveto operands when it reads this
        // text back.
        builder.Append("endchar");
        return builder.ToString();
    }

    /// <summary>
    /// Numbers accumulate until an operator token consumes them, and a non-numeric token that is
    /// not one of the listed operators throws NotSupportedException. Numbers left after the last
    /// operator are ignored, and endchar does not stop the scan, so any later tokens are still
    /// read.
    /// </summary>
    public static GlyphPath Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        GlyphPath Path = new GlyphPath();
        List<double> Operands = new List<double>();
        double CurrentX = 0;
        double CurrentY = 0;
        GlyphContour? CurrentContour = null;
        bool HasStart = false;
        // WidthRead becomes true at the first moveto or endchar, and after that no operator strips
        // a width.
        bool WidthRead = false;

        // A contour is kept only if it received at least one segment, so two moves in a row drop
        // the earlier, empty contour.
        void CloseContour()
        {
            if (CurrentContour?.Segments is { Count: > 0 })
            {
                Path.Contours.Add(CurrentContour);
            }

            CurrentContour = null;
        }

        // Moves are relative to the current pen position, which persists across contours.
        void MoveTo(double dx, double dy)
        {
            CloseContour();
            CurrentX += dx;
            CurrentY += dy;
            CurrentContour = new GlyphContour(new GlyphPoint(CurrentX, CurrentY));
            HasStart = true;
        }

        void LineTo(double dx, double dy)
        {
            // A line or curve that comes before any move starts a contour at the current pen
            // position, which is the origin at that point.
            if (!HasStart)
            {
                MoveTo(0, 0);
            }

            CurrentX += dx;
            CurrentY += dy;
            CurrentContour!.Segments.Add(GlyphSegment.Line(new GlyphPoint(CurrentX, CurrentY)));
        }

        void CurveTo(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
        {
            if (!HasStart)
            {
                MoveTo(0, 0);
            }

            // Each point is relative to the one before it. With the pen at (10,0) and all six
            // deltas 5, the controls land at (15,5) and (20,10) and the end at (25,15).
            double x1 = CurrentX + dx1;
            double y1 = CurrentY + dy1;
            double x2 = x1 + dx2;
            double y2 = y1 + dy2;
            double x3 = x2 + dx3;
            double y3 = y2 + dy3;
            CurrentContour!.Segments.Add(GlyphSegment.Cubic(new GlyphPoint(x1, y1), new GlyphPoint(x2, y2), new GlyphPoint(x3, y3)));
            CurrentX = x3;
            CurrentY = y3;
        }

        // Returns and clears the pending operands. On the first call only, an extra leading
        // operand is treated as the advance width and dropped. argumentOffset is the parity of the
        // operator's expected count: 0 for rmoveto and endchar, 1 for hmoveto and vmoveto.
        // Example: 50 10 20 rmoveto has three operands, which is odd against offset 0, so 50 is
        // removed. Line and curve operators never go through this check.
        List<double> TakeOperands(int argumentOffset)
        {
            List<double> consumed = new List<double>(Operands);
            Operands.Clear();
            if (!WidthRead)
            {
                WidthRead = true;
                if (((argumentOffset ^ (consumed.Count % 2)) & 1) != 0 && consumed.Count > 0)
                {
                    consumed.RemoveAt(0);
                }
            }

            return consumed;
        }

        foreach (string token in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                Operands.Add(value);
                continue;
            }

            switch (token)
            {
                case "rmoveto":
                {
                    List<double> consumed = TakeOperands(0);
                    if (consumed.Count != 2)
                    {
                        throw new InvalidDataException("rmoveto requires exactly two operands.");
                    }

                    MoveTo(consumed[0], consumed[1]);
                    break;
                }
                case "hmoveto":
                {
                    List<double> consumed = TakeOperands(1);
                    if (consumed.Count != 1)
                    {
                        throw new InvalidDataException("hmoveto requires exactly one operand.");
                    }

                    MoveTo(consumed[0], 0);
                    break;
                }
                case "vmoveto":
                {
                    List<double> consumed = TakeOperands(1);
                    if (consumed.Count != 1)
                    {
                        throw new InvalidDataException("vmoveto requires exactly one operand.");
                    }

                    MoveTo(0, consumed[0]);
                    break;
                }
                case "rlineto":
                {
                    double[] values = Operands.ToArray();
                    Operands.Clear();
                    if (values.Length == 0 || values.Length % 2 != 0)
                    {
                        throw new InvalidDataException("rlineto requires pairs of operands.");
                    }

                    for (int index = 0; index < values.Length; index += 2)
                    {
                        LineTo(values[index], values[index + 1]);
                    }

                    break;
                }
                case "hlineto":
                case "vlineto":
                {
                    // Operands alternate axes, starting horizontal for hlineto and vertical for
                    // vlineto; an empty operand list draws nothing and does not throw.
                    double[] values = Operands.ToArray();
                    Operands.Clear();
                    bool horizontal = token == "hlineto";
                    foreach (double delta in values)
                    {
                        if (horizontal)
                        {
                            LineTo(delta, 0);
                        }
                        else
                        {
                            LineTo(0, delta);
                        }

                        horizontal = !horizontal;
                    }

                    break;
                }
                case "rrcurveto":
                {
                    double[] values = Operands.ToArray();
                    Operands.Clear();
                    if (values.Length == 0 || values.Length % 6 != 0)
                    {
                        throw new InvalidDataException("rrcurveto requires groups of six operands.");
                    }

                    for (int index = 0; index < values.Length; index += 6)
                    {
                        CurveTo(values[index], values[index + 1], values[index + 2], values[index + 3], values[index + 4], values[index + 5]);
                    }

                    break;
                }
                case "hhcurveto":
                {
                    // Each group of four is dx1 dx2 dy2 dx3, so the curve starts and ends
                    // horizontal, and an odd leading operand is dy1 for the first curve only.
                    // Example: 10 20 30 40 50 gives dy1 10 and deltas (20,10), (30,40) and (50,0).
                    // Six operands leave five after the leading one and throw.
                    List<double> remaining = new List<double>(Operands);
                    Operands.Clear();
                    double startDy = 0;
                    int start = 0;
                    if (remaining.Count % 4 != 0)
                    {
                        if (remaining.Count == 0)
                        {
                            throw new InvalidDataException("hhcurveto has too few operands.");
                        }

                        startDy = remaining[0];
                        start = 1;
                    }

                    if ((remaining.Count - start) % 4 != 0 || remaining.Count == start)
                    {
                        throw new InvalidDataException("hhcurveto requires groups of four operands.");
                    }

                    for (int index = start; index < remaining.Count; index += 4)
                    {
                        CurveTo(remaining[index], startDy, remaining[index + 1], remaining[index + 2], remaining[index + 3], 0);
                        startDy = 0;
                    }

                    break;
                }
                case "vvcurveto":
                {
                    // Mirror of hhcurveto: groups are dy1 dx2 dy2 dy3, and an optional leading
                    // operand is dx1 of the first curve only.
                    List<double> remaining = new List<double>(Operands);
                    Operands.Clear();
                    double startDx = 0;
                    int start = 0;
                    if (remaining.Count % 4 != 0)
                    {
                        if (remaining.Count == 0)
                        {
                            throw new InvalidDataException("vvcurveto has too few operands.");
                        }

                        startDx = remaining[0];
                        start = 1;
                    }

                    if ((remaining.Count - start) % 4 != 0 || remaining.Count == start)
                    {
                        throw new InvalidDataException("vvcurveto requires groups of four operands.");
                    }

                    for (int index = start; index < remaining.Count; index += 4)
                    {
                        CurveTo(startDx, remaining[index], remaining[index + 1], remaining[index + 2], 0, remaining[index + 3]);
                        startDx = 0;
                    }

                    break;
                }
                case "hvcurveto":
                {
                    // Curves alternate between starting horizontal and starting vertical until the
                    // operands run out, and with no operands nothing is drawn. Each helper throws
                    // if fewer than four operands remain when it is called.
                    List<double> remaining = new List<double>(Operands);
                    Operands.Clear();
                    while (remaining.Count > 0)
                    {
                        remaining = ConsumeHvCurve(remaining, CurveTo);
                        if (remaining.Count > 0)
                        {
                            remaining = ConsumeVhCurve(remaining, CurveTo);
                        }
                    }

                    break;
                }
                case "vhcurveto":
                {
                    // Uses the same alternation as hvcurveto, but the first curve starts vertical.
                    List<double> remaining = new List<double>(Operands);
                    Operands.Clear();
                    while (remaining.Count > 0)
                    {
                        remaining = ConsumeVhCurve(remaining, CurveTo);
                        if (remaining.Count > 0)
                        {
                            remaining = ConsumeHvCurve(remaining, CurveTo);
                        }
                    }

                    break;
                }
                case "endchar":
                {
                    // A lone leading operand here counts as the width if no move came first, so
                    // 500 endchar passes; any other leftover operand throws.
                    if (TakeOperands(0).Count != 0)
                    {
                        throw new NotSupportedException("endchar does not accept operands in Type 2 charstring text.");
                    }

                    break;
                }
                default:
                    throw new NotSupportedException("Unsupported Type 2 charstring operator '" + token + "'.");
            }
        }

        CloseContour();
        return Path;
    }

    /// <summary>
    /// Rounds halves to even with Math.Round, converts to a long and prints with the invariant
    /// culture, so no group or decimal separators appear; the values Write passes are already whole
    /// numbers.
    /// </summary>
    internal static string FormatCoordinate(double value, CultureInfo invariant)
    {
        return ((long)Math.Round(value)).ToString(invariant);
    }

    /// <summary>
    /// Builds one curve that leaves horizontally and arrives vertically from the operands dx1 dx2
    /// dy2 dy3. A single trailing operand after the group becomes dx3 and is consumed. With two or
    /// more operands left, dx3 is 0 and the rest goes back to the caller. Example: 10 20 30 40 5
    /// gives deltas (10,0), (20,30) and (5,40) and an empty remainder.
    /// </summary>
    internal static List<double> ConsumeHvCurve(List<double> values, Action<double, double, double, double, double, double> cubic)
    {
        if (values.Count < 4)
        {
            throw new InvalidDataException("vhcurveto/hvcurveto groups require four operands.");
        }

        double first = values[0];
        double second = values[1];
        double third = values[2];
        double fourth = values[3];
        List<double> remaining = values.GetRange(4, values.Count - 4);
        double extra;
        if (remaining.Count == 1)
        {
            extra = remaining[0];
            remaining = new List<double>();
        }
        else
        {
            extra = 0;
        }

        cubic(first, 0, second, third, extra, fourth);
        return remaining;
    }

    /// <summary>
    /// Counterpart that leaves vertically and arrives horizontally from the operands dy1 dx2 dy2
    /// dx3, with a single trailing operand used as dy3 and consumed.
    /// </summary>
    internal static List<double> ConsumeVhCurve(List<double> values, Action<double, double, double, double, double, double> cubic)
    {
        if (values.Count < 4)
        {
            throw new InvalidDataException("vhcurveto/hvcurveto groups require four operands.");
        }

        double first = values[0];
        double second = values[1];
        double third = values[2];
        double fourth = values[3];
        List<double> remaining = values.GetRange(4, values.Count - 4);
        double extra;
        if (remaining.Count == 1)
        {
            extra = remaining[0];
            remaining = new List<double>();
        }
        else
            extra = 0;

        cubic(0, first, second, third, fourth, extra);
        return remaining;
    }
}
