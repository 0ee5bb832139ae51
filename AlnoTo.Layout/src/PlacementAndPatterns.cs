#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace AlnoTo.Layout
{
    /// <summary>An immutable axis-aligned rectangle, with origin and size.</summary>
    public readonly record struct PlacedRect(double X, double Y, double Width, double Height) : global::System.IEquatable<global::AlnoTo.Layout.PlacedRect>
    {
        /// <summary>Gets the x-coordinate of the lower-left corner.</summary>
        public double X { get; init; } = X;
        /// <summary>Gets the y-coordinate of the lower-left corner.</summary>
        public double Y { get; init; } = Y;
        /// <summary>Gets the width.</summary>
        public double Width { get; init; } = Width;
        /// <summary>Gets the height.</summary>
        public double Height { get; init; } = Height;
    } // PlacedRect

    /// <summary>A named object placed on a page, with its page index.</summary>
    public readonly record struct PlacedObject(string? Name, global::AlnoTo.Layout.PlacedObjectKind Kind, double X, double Y, double Width, double Height, int PageIndex, global::AlnoTo.Layout.LengthUnit Unit = LengthUnit.Points) : global::System.IEquatable<global::AlnoTo.Layout.PlacedObject>
    {
        /// <summary>Gets the logical name, or null for unnamed objects.</summary>
        public string? Name { get; init; } = Name;
        /// <summary>Gets the placed-object kind.</summary>
        public global::AlnoTo.Layout.PlacedObjectKind Kind { get; init; } = Kind;
        /// <summary>Gets the x-coordinate of the lower-left corner, in points.</summary>
        public double X { get; init; } = X;
        /// <summary>Gets the y-coordinate of the lower-left corner, in points.</summary>
        public double Y { get; init; } = Y;
        /// <summary>Gets the width, in points.</summary>
        public double Width { get; init; } = Width;
        /// <summary>Gets the height, in points.</summary>
        public double Height { get; init; } = Height;
        /// <summary>Gets the zero-based page index the placement belongs to.</summary>
        public int PageIndex { get; init; } = PageIndex;
        /// <summary>Gets the unit <see cref="P:AlnoTo.Layout.PlacedObject.InUnit" /> converts to; it defaults to <see cref="F:AlnoTo.Layout.LengthUnit.Points" />, which keeps the conversion an identity (no rounding).</summary>
        public global::AlnoTo.Layout.LengthUnit Unit { get; init; } = Unit;
        /// <summary>Gets the x-coordinate of the right edge, in points.</summary>
        public double Right => X + Width;
        /// <summary>Gets the y-coordinate of the top edge, in points.</summary>
        public double Top => Y + Height;
        /// <summary>Gets the placement in <see cref="P:AlnoTo.Layout.PlacedObject.Unit" />, converted with <see cref="M:AlnoTo.Layout.UnitConverter.Convert(System.Double,AlnoTo.Layout.LengthUnit,AlnoTo.Layout.LengthUnit)" /> unless the unit is points.</summary>
        public global::AlnoTo.Layout.PlacedRect InUnit
        {
            get
            {
                // Each of the four values is converted on its own. Only a non-point unit goes
                // through the converter, so the default keeps the stored numbers exactly.
                if (Unit != LengthUnit.Points)
                {
                    return new PlacedRect(
                        UnitConverter.Convert(X, LengthUnit.Points, Unit),
                        UnitConverter.Convert(Y, LengthUnit.Points, Unit),
                        UnitConverter.Convert(Width, LengthUnit.Points, Unit),
                        UnitConverter.Convert(Height, LengthUnit.Points, Unit));
                }

                // Points need no conversion, so the stored values are copied unchanged.
                return new PlacedRect(X, Y, Width, Height);
            }
        }

        public override string ToString()
        {
            // The invariant culture fixes the decimal separator, so output does not change with
            // the thread's culture.
            IFormatProvider culture = CultureInfo.InvariantCulture;
            // 19 and 7 are only capacity hints, with 7 matching the seven AppendFormatted calls
            // below. A different literal length just makes the buffer grow.
            var handler = new DefaultInterpolatedStringHandler(19, 7, culture);
            handler.AppendFormatted(Kind);
            // An unnamed object contributes nothing here. A name is wrapped in the two delimiters
            // on either side.
            handler.AppendFormatted(Name == null ? string.Empty : LayoutStringTable.MA() + Name + LayoutStringTable.GD());
            handler.AppendLiteral(LayoutStringTable.Ma());
            // PageIndex is zero-based but printed one-based, so index 0 shows as 1.
            handler.AppendFormatted(PageIndex + 1);
            handler.AppendLiteral(LayoutStringTable.gY());
            // All four geometry values share one format string, so they print alike.
            handler.AppendFormatted(X, LayoutStringTable.MB());
            handler.AppendLiteral(LayoutStringTable.Cy());
            handler.AppendFormatted(Y, LayoutStringTable.MB());
            handler.AppendLiteral(LayoutStringTable.CX());
            handler.AppendFormatted(Width, LayoutStringTable.MB());
            handler.AppendLiteral(LayoutStringTable.Mb());
            handler.AppendFormatted(Height, LayoutStringTable.MB());
            handler.AppendLiteral(LayoutStringTable.MC());
            // Passing the same provider keeps the final string built under the invariant culture.
            return string.Create(culture, ref handler);
        }
    } // PlacedObject

    /// <summary>A soft mask of a given interpretation whose content is recorded once from a draw callback.</summary>
    public sealed class SoftMask
    {
        /// <summary>
        /// Private, so every mask goes through Create and is always validated and recorded.
        /// </summary>
        private SoftMask(global::AlnoTo.Layout.SoftMaskType Type, double Width, double Height, global::AlnoTo.Layout.PatternCell Cell)
        {
            this.Type = Type;
            this.Width = Width;
            this.Height = Height;
            this.Cell = Cell;
        }
        /// <summary>Gets the mask interpretation.</summary>
        public global::AlnoTo.Layout.SoftMaskType Type { get; }
        /// <summary>Gets the mask form width, in points.</summary>
        public double Width { get; }
        /// <summary>Gets the mask form height, in points.</summary>
        public double Height { get; }
        /// <summary>Gets the retained commands of the mask-drawing callback.</summary>
        public global::AlnoTo.Layout.PatternCell Cell { get; }

        /// <summary>Creates a luminosity mask and runs the draw callback once to retain its commands.</summary>
        public static global::AlnoTo.Layout.SoftMask Luminosity(double width, double height, global::System.Action<global::AlnoTo.Layout.PatternCell> draw)
        {
            // Luminosity and Alpha differ only in the type passed on.
            return Create(SoftMaskType.Luminosity, width, height, draw);
        }

        /// <summary>Creates an alpha mask and runs the draw callback once to retain its commands.</summary>
        public static global::AlnoTo.Layout.SoftMask Alpha(double width, double height, global::System.Action<global::AlnoTo.Layout.PatternCell> draw)
        {
            return Create(SoftMaskType.Alpha, width, height, draw);
        }

        private static SoftMask Create(SoftMaskType type, double width, double height, Action<PatternCell> draw)
        {
            // The null check comes first, so a missing callback is reported before any bad size.
            ArgumentNullException.ThrowIfNull(draw, LayoutStringTable.ER());
            RequirePositive(width, LayoutStringTable.Ik());
            RequirePositive(height, LayoutStringTable.kh());
            // The draw callback runs exactly once, here and synchronously, only after every
            // argument has passed its check. Its commands stay in this cell and are never replayed
            // from the delegate. If the callback throws, no mask is built.
            var cell = new PatternCell();
            draw(cell);
            return new SoftMask(type, width, height, cell);
        }

        /// <summary>
        /// Accepts only finite values above zero. NaN, both infinities, zero and negatives throw,
        /// while double.Epsilon passes.
        /// </summary>
        private static void RequirePositive(double value, string paramName)
        {
            if (!double.IsFinite(value) || value <= 0d)
            {
                throw new ArgumentException(LayoutStringTable.MD(), paramName);
            }
        }
    } // SoftMask

    /// <summary>An immutable source-coordinate advance glyph.</summary>
    public readonly record struct SourceGlyph(int Block, int Part, char Char, double X, double Baseline, double Width, double FontSize) : global::System.IEquatable<global::AlnoTo.Layout.SourceGlyph>
    {
        /// <summary>Gets the source block or segment index.</summary>
        public int Block { get; init; } = Block;
        /// <summary>Gets the part within the block or a source glyph advance index.</summary>
        public int Part { get; init; } = Part;
        /// <summary>Gets the character.</summary>
        public char Char { get; init; } = Char;
        /// <summary>Gets the source-coordinate start or glyph x position.</summary>
        public double X { get; init; } = X;
        /// <summary>Gets the source baseline.</summary>
        public double Baseline { get; init; } = Baseline;
        /// <summary>Gets the source width or advance width.</summary>
        public double Width { get; init; } = Width;
        /// <summary>Gets the source font size.</summary>
        public double FontSize { get; init; } = FontSize;
    } // SourceGlyph

    /// <summary>A 2-D tiling pattern. Its draw callback runs once up front and the recorded commands are retained;
    /// alternatively it wraps already-encoded foreign content.</summary>
    public sealed class TilingPattern
    {
        /// <summary>
        /// Both factories set exactly one of cell and foreignContent, never both and never neither.
        /// </summary>
        private TilingPattern(double width, double height, double xStep, double yStep, global::AlnoTo.Layout.PatternCell? cell, byte[]? foreignContent)
        {
            Width = width;
            Height = height;
            XStep = xStep;
            YStep = yStep;
            Cell = cell;
            ForeignContent = foreignContent;
        }
        /// <summary>Gets the cell width, in points.</summary>
        public double Width { get; }
        /// <summary>Gets the cell height, in points.</summary>
        public double Height { get; }
        /// <summary>Gets the horizontal step between tiles, in points (the PDF <c>XStep</c>).</summary>
        public double XStep { get; }
        /// <summary>Gets the vertical step between tiles, in points (the PDF <c>YStep</c>).</summary>
        public double YStep { get; }
        /// <summary>Gets the recorded cell commands, or null for a pattern built from foreign content.</summary>
        public global::AlnoTo.Layout.PatternCell? Cell { get; }
        /// <summary>Gets the retained foreign content stream — caller-owned, already-encoded pattern content — or null for an own-semantics pattern.</summary>
        public byte[]? ForeignContent { get; }
        /// <summary>Creates a tiling pattern and runs the draw callback once to retain its commands; a <c>null XStep</c>/<c>YStep</c> means the cell size.</summary>
        public static global::AlnoTo.Layout.TilingPattern Create(double width, double height, global::System.Action<global::AlnoTo.Layout.PatternCell>? draw, double? xStep = default(double?), double? yStep = default(double?))
        {
            // The parameter is declared nullable, yet null still throws here before any size
            // check.
            ArgumentNullException.ThrowIfNull(draw, LayoutStringTable.ER());
            RequirePositive(width, LayoutStringTable.Ik());
            RequirePositive(height, LayoutStringTable.kh());
            // A null step falls back to the cell size, so tiles abut. For example, width 10 with
            // no xStep gives XStep 10. An explicit step may be smaller, giving overlapping tiles,
            // or larger, leaving gaps.
            double stepX = xStep.GetValueOrDefault(width);
            double stepY = yStep.GetValueOrDefault(height);
            // Steps are checked after defaulting, so an explicit zero, negative or non-finite step
            // throws under the step's own parameter name.
            RequirePositive(stepX, LayoutStringTable.ME());
            RequirePositive(stepY, LayoutStringTable.Me());
            var cell = new PatternCell();
            // The callback runs once, after all four dimensions are validated, so it never sees an
            // invalid cell. The list stays live, so commands added later through a kept reference
            // to the cell still appear in Cell.
            draw(cell);
            return new TilingPattern(width, height, stepX, stepY, cell, null);
        }
        /// <summary>Creates a tiling pattern around a caller-owned foreign content stream of already-encoded bytes; no draw callback executes and the bytes are retained as given.</summary>
        public static global::AlnoTo.Layout.TilingPattern FromContent(double width, double height, double xStep, double yStep, byte[] content)
        {
            // The content is checked for null before any size, so a missing array is reported
            // first.
            ArgumentNullException.ThrowIfNull(content, LayoutStringTable.eO());
            RequirePositive(width, LayoutStringTable.Ik());
            RequirePositive(height, LayoutStringTable.kh());
            RequirePositive(xStep, LayoutStringTable.ME());
            RequirePositive(yStep, LayoutStringTable.Me());
            // The array reference is stored as given, not copied, so later caller writes to it
            // show through ForeignContent. An empty array passes, since only null is rejected.
            return new TilingPattern(width, height, xStep, yStep, null, content);
        }

        /// <summary>
        /// Same rule as the SoftMask check, with its own message.
        /// </summary>
        private static void RequirePositive(double value, string paramName)
        {
            if (!double.IsFinite(value) || value <= 0d)
            {
                throw new ArgumentException(LayoutStringTable.MF(), paramName);
            }
        }
    } // TilingPattern

    /// <summary>A fluent builder recording pattern-cell commands in order; no graphics state or interpretation happens
    /// here. Coordinates are in the pattern's own space, origin at the cell's lower-left.</summary>
    public sealed class PatternCell
    {
        /// <summary>
        /// Commands hands out this list itself, not a snapshot, so readers see commands appended
        /// later.
        /// </summary>
        private readonly List<PatternCommand> commands = new List<PatternCommand>();

        public PatternCell() { }
        /// <summary>Gets the recorded commands, in order.</summary>
        public global::System.Collections.Generic.IReadOnlyList<global::AlnoTo.Layout.PatternCommand> Commands => commands;

        /// <summary>
        /// Each call gets a fresh operand array from params, so no two commands share operands.
        /// Values are recorded with no range or count checks, and interpretation happens elsewhere.
        /// </summary>
        private PatternCell Add(PatternOperation operation, params double[] values)
        {
            commands.Add(new PatternCommand(operation, values));
            // Returning the same instance lets calls chain in recording order.
            return this;
        }

        /// <summary>Sets the nonstroking color in RGB components.</summary>
        public global::AlnoTo.Layout.PatternCell SetFillRgb(double r, double g, double b) => Add(PatternOperation.SetFillRgb, r, g, b);
        /// <summary>Sets the nonstroking color in a single gray component.</summary>
        public global::AlnoTo.Layout.PatternCell SetFillGray(double gray) => Add(PatternOperation.SetFillGray, gray);
        /// <summary>Sets the nonstroking color in CMYK components.</summary>
        public global::AlnoTo.Layout.PatternCell SetFillCmyk(double c, double m, double y, double k) => Add(PatternOperation.SetFillCmyk, c, m, y, k);
        /// <summary>Sets the stroking color in RGB components.</summary>
        public global::AlnoTo.Layout.PatternCell SetStrokeRgb(double r, double g, double b) => Add(PatternOperation.SetStrokeRgb, r, g, b);
        /// <summary>Sets the stroking color in a single gray component.</summary>
        public global::AlnoTo.Layout.PatternCell SetStrokeGray(double gray) => Add(PatternOperation.SetStrokeGray, gray);
        /// <summary>Sets the line width, in pattern space.</summary>
        public global::AlnoTo.Layout.PatternCell SetLineWidth(double width) => Add(PatternOperation.SetLineWidth, width);
        /// <summary>Appends a rectangle subpath.</summary>
        public global::AlnoTo.Layout.PatternCell Rectangle(double x, double y, double width, double height) => Add(PatternOperation.Rectangle, x, y, width, height);
        /// <summary>Begins a new subpath.</summary>
        public global::AlnoTo.Layout.PatternCell MoveTo(double x, double y) => Add(PatternOperation.MoveTo, x, y);
        /// <summary>Appends a straight-line segment.</summary>
        public global::AlnoTo.Layout.PatternCell LineTo(double x, double y) => Add(PatternOperation.LineTo, x, y);
        /// <summary>Appends a Bezier curve segment.</summary>
        public global::AlnoTo.Layout.PatternCell CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) => Add(PatternOperation.CurveTo, x1, y1, x2, y2, x3, y3);
        /// <summary>Closes the current subpath.</summary>
        public global::AlnoTo.Layout.PatternCell ClosePath() => Add(PatternOperation.ClosePath, Array.Empty<double>());
        /// <summary>Fills the current path with the nonzero winding rule.</summary>
        public global::AlnoTo.Layout.PatternCell Fill() => Add(PatternOperation.Fill, Array.Empty<double>());
        /// <summary>Fills the current path with the even-odd rule.</summary>
        public global::AlnoTo.Layout.PatternCell FillEvenOdd() => Add(PatternOperation.FillEvenOdd, Array.Empty<double>());
        /// <summary>Strokes the current path.</summary>
        public global::AlnoTo.Layout.PatternCell Stroke() => Add(PatternOperation.Stroke, Array.Empty<double>());
        /// <summary>Fills and then strokes the current path.</summary>
        public global::AlnoTo.Layout.PatternCell FillThenStroke() => Add(PatternOperation.FillThenStroke, Array.Empty<double>());
        /// <summary>Pushes a copy of the graphics state.</summary>
        public global::AlnoTo.Layout.PatternCell Save() => Add(PatternOperation.Save, Array.Empty<double>());
        /// <summary>Restores the previously saved graphics state.</summary>
        public global::AlnoTo.Layout.PatternCell Restore() => Add(PatternOperation.Restore, Array.Empty<double>());
        /// <summary>Concatenates a matrix onto the current coordinate system.</summary>
        public global::AlnoTo.Layout.PatternCell Transform(double a, double b, double c, double d, double e, double f) => Add(PatternOperation.Transform, a, b, c, d, e, f);
        /// <summary>Intersects the clipping region with the current path (PDF 32000-1 §8.5.4).</summary>
        public global::AlnoTo.Layout.PatternCell Clip() => Add(PatternOperation.Clip, Array.Empty<double>());
        /// <summary>Intersects the clipping region with the current path using the even-odd fill rule (PDF 32000-1 §8.5.4).</summary>
        public global::AlnoTo.Layout.PatternCell ClipEvenOdd() => Add(PatternOperation.ClipEvenOdd, Array.Empty<double>());
    } // PatternCell

    /// <summary>An immutable recorded pattern-cell command: an opcode and its numeric operands. Geometry only, no interpretation at this layer.</summary>
    public readonly record struct PatternCommand(global::AlnoTo.Layout.PatternOperation Operation, global::System.Collections.Generic.IReadOnlyList<double> Values) : global::System.IEquatable<global::AlnoTo.Layout.PatternCommand>
    {
        /// <summary>Gets the operation.</summary>
        public global::AlnoTo.Layout.PatternOperation Operation { get; init; } = Operation;
        /// <summary>Gets the numeric operands, in order.</summary>
        public global::System.Collections.Generic.IReadOnlyList<double> Values { get; init; } = Values;
    } // PatternCommand
}
