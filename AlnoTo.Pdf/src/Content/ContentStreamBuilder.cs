using System.Text;
using Resources;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Each call appends its operator in call order, so the order of calls is the order of the stream.
/// The builder does not check that save/restore, text begin/end or marked-content pairs balance;
/// the caller must keep them paired.
/// </summary>
public sealed class ContentStreamBuilder
{
    private readonly StringBuilder _sb = new();
    private DeviceColorSpaces _usedDeviceColorSpaces;

    /// <summary>
    /// Device color spaces whose operators were emitted into this stream.
    /// </summary>
    public DeviceColorSpaces UsedDeviceColorSpaces => _usedDeviceColorSpaces;

    // --- Graphics state ---------------------------------------------------

    public ContentStreamBuilder SaveState() => Append(StringTable.ContentOperatorSaveState());
    /// <summary>
    /// Must match an earlier SaveState. An unmatched restore is written as is.
    /// </summary>
    public ContentStreamBuilder RestoreState() => Append(StringTable.ContentOperatorRestoreState());

    // --- Color ------------------------------------------------------------

    public ContentStreamBuilder SetFillGray(double gray) =>
        Track(DeviceColorSpaces.Gray).Append(Number(gray) + StringTable.ContentOperatorSetFillGray());
    public ContentStreamBuilder SetStrokeGray(double gray) =>
        Track(DeviceColorSpaces.Gray).Append(Number(gray) + StringTable.ContentOperatorSetStrokeGray());
    public ContentStreamBuilder SetFillRgb(double r, double g, double b) =>
        Track(DeviceColorSpaces.Rgb).Append($"{Number(r)}{StringTable.ContentOperandSeparator()}{Number(g)}{StringTable.ContentOperandSeparator()}{Number(b)}{StringTable.ContentOperatorSetFillRgb()}");
    public ContentStreamBuilder SetStrokeRgb(double r, double g, double b) =>
        Track(DeviceColorSpaces.Rgb).Append($"{Number(r)}{StringTable.ContentOperandSeparator()}{Number(g)}{StringTable.ContentOperandSeparator()}{Number(b)}{StringTable.ContentOperatorSetStrokeRgb()}");
    /// <summary>
    /// CMYK components are clamped to 0–1 and non-finite ones become 0, so 1.2 is written as 1.
    /// Gray and RGB values are written as given.
    /// </summary>
    public ContentStreamBuilder SetFillCmyk(double c, double m, double y, double k) =>
        Track(DeviceColorSpaces.Cmyk).Append($"{Number(Unit(c))}{StringTable.ContentOperandSeparator()}{Number(Unit(m))}{StringTable.ContentOperandSeparator()}{Number(Unit(y))}{StringTable.ContentOperandSeparator()}{Number(Unit(k))}{StringTable.ContentOperatorSetFillCmyk()}");
    public ContentStreamBuilder SetStrokeCmyk(double c, double m, double y, double k) =>
        Track(DeviceColorSpaces.Cmyk).Append($"{Number(Unit(c))}{StringTable.ContentOperandSeparator()}{Number(Unit(m))}{StringTable.ContentOperandSeparator()}{Number(Unit(y))}{StringTable.ContentOperandSeparator()}{Number(Unit(k))}{StringTable.ContentOperatorSetStrokeCmyk()}");

    // Colored/uncolored tiling patterns + ICC/Indexed/Separation color spaces (ISO 32000-2 §8.7.3, §8.6.6):
    public ContentStreamBuilder SetFillColorSpace(string resourceName) => Append(StringTable.ContentNamePrefix() + resourceName + StringTable.ContentOperatorSetFillColorSpaceEnd());
    public ContentStreamBuilder SetStrokeColorSpace(string resourceName) => Append(StringTable.ContentNamePrefix() + resourceName + StringTable.ContentOperatorSetStrokeColorSpaceEnd());
    public ContentStreamBuilder SetFillColorComponents(IReadOnlyList<double> components) => WriteColorComponents(components, StringTable.ContentOperatorSetFillColorSpaceN());
    public ContentStreamBuilder SetStrokeColorComponents(IReadOnlyList<double> components) => WriteColorComponents(components, StringTable.ContentOperatorSetStrokeColorSpaceN());
    public ContentStreamBuilder PaintShading(string resourceName) => Append(StringTable.ContentNamePrefix() + resourceName + StringTable.ContentOperatorPaintShading());
    /// <summary>
    /// Writes two operator lines, the fixed base first and then the named pattern, in that order.
    /// </summary>
    public ContentStreamBuilder SetFillPattern(string resourceName) => Append(StringTable.ContentOperatorSetFillPatternBase()).Append(StringTable.ContentNamePrefix() + resourceName + StringTable.ContentOperatorSetFillPatternEnd());
    public ContentStreamBuilder SetStrokePattern(string resourceName) => Append(StringTable.ContentOperatorSetStrokePatternBase()).Append(StringTable.ContentNamePrefix() + resourceName + StringTable.ContentOperatorSetStrokePatternEnd());

    private ContentStreamBuilder WriteColorComponents(IReadOnlyList<double> components, string operatorName)
    {
        ArgumentNullException.ThrowIfNull(components);
        var sb = new StringBuilder();
        for (int i = 0; i < components.Count; i++)
        {
            if (i > 0) sb.Append(' ');
            // Non-finite components are written as 0. The caller must pass as many components as
            // the current colour space expects.
            sb.Append(Number(FiniteOrZero(components[i])));
        }
        // A space before the operator is added only when there are operands. An empty list writes
        // the operator on its own.
        if (components.Count > 0) sb.Append(' ');
        sb.Append(operatorName);
        return Append(sb.ToString());
    }

    // --- Line styling -----------------------------------------------------

    /// <summary>Stroke line width (<c>w</c>), document units.</summary>
    public ContentStreamBuilder SetLineWidth(double width) => Append(Number(width) + StringTable.ContentOperatorSetLineWidth());

    /// <summary>
    /// Stroke dash pattern (<c>d</c>) — ISO 32000-2 §8.4.3.6. <paramref name="pattern"/> is the on/off
    /// dash array (document units; non-finite entries clamp to <c>0</c>) and <paramref name="phase"/>
    /// the offset into it. An empty or all-zero pattern resets to a solid line (<c>[] 0 d</c>),
    /// since the operator forbids an all-zero array.
    /// </summary>
    public ContentStreamBuilder SetDashPattern(IReadOnlyList<double> pattern, double phase)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        if (pattern.Count == 0) return Append(StringTable.ContentOperatorSetDashPatternSolid());

        var values = new double[pattern.Count];
        bool allZero = true;
        for (int i = 0; i < pattern.Count; i++)
        {
            // Negative and non-finite dash lengths become 0.
            values[i] = NonNegative(pattern[i]);
            if (values[i] != 0d) allZero = false;
        }
        // The all-zero check runs after clamping, so a pattern like [-3, NaN] becomes [0, 0] and
        // is written as a solid line.
        if (allZero) return Append(StringTable.ContentOperatorSetDashPatternSolid());

        var sb = new StringBuilder();
        sb.Append('[');
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(Number(values[i]));
        }
        // The phase is clamped the same way, so -2 and NaN are both written as 0.
        sb.Append(StringTable.ContentOperatorSetDashPatternEnd()).Append(Number(NonNegative(phase))).Append(StringTable.ContentOperatorSetDashPattern());
        return Append(sb.ToString());
    }

    /// <summary>Line cap style (<c>J</c>) — ISO 32000-2 Table 54.</summary>
    public ContentStreamBuilder SetLineCap(AlnoTo.Grafik.LineCap cap) => Append($"{(int)cap}{StringTable.ContentOperatorSetLineCap()}");

    /// <summary>Line join style (<c>j</c>) — ISO 32000-2 Table 55.</summary>
    public ContentStreamBuilder SetLineJoin(AlnoTo.Grafik.LineJoin join) => Append($"{(int)join}{StringTable.ContentOperatorSetLineJoin()}");

    /// <summary>
    /// Miter limit (<c>M</c>) — ISO 32000-2 Table 56; must be <c>≥ 1.0</c> or PDF treats it as
    /// <c>1.0</c>. A non-finite value clamps to <c>1</c>; finite values clamp the floor to <c>1</c>.
    /// </summary>
    public ContentStreamBuilder SetMiterLimit(double limit)
    {
        // For example, 0.5 and NaN are both written as 1, and 4 stays 4.
        var safe = double.IsFinite(limit) ? Math.Max(1, limit) : 1;
        return Append(Number(safe) + StringTable.ContentOperatorSetMiterLimit());
    }

    // --- Paths & painting -------------------------------------------------

    public ContentStreamBuilder Rectangle(double x, double y, double w, double h) =>
        Append($"{Number(x)}{StringTable.ContentOperandSeparator()}{Number(y)}{StringTable.ContentOperandSeparator()}{Number(w)}{StringTable.ContentOperandSeparator()}{Number(h)}{StringTable.ContentOperatorRectangle()}");
    public ContentStreamBuilder Fill() => Append(StringTable.ContentOperatorFill());
    public ContentStreamBuilder FillEvenOdd() => Append(StringTable.ContentOperatorFillEvenOdd());
    public ContentStreamBuilder Stroke() => Append(StringTable.ContentOperatorStroke());
    public ContentStreamBuilder FillThenStroke() => Append(StringTable.ContentOperatorFillThenStroke());
    public ContentStreamBuilder FillThenStrokeEvenOdd() => Append(StringTable.ContentOperatorFillThenStrokeEvenOdd());
    public ContentStreamBuilder Clip() => Append(StringTable.ContentOperatorClip());
    public ContentStreamBuilder ClipEvenOdd() => Append(StringTable.ContentOperatorClipEvenOdd());

    /// <summary>Begins a new subpath at (<paramref name="x"/>, <paramref name="y"/>) — ISO 32000-2 §8.5.2.1, operator <c>m</c>.</summary>
    public ContentStreamBuilder MoveTo(double x, double y) =>
        Append(Number(x) + StringTable.ContentOperandSeparator() + Number(y) + StringTable.ContentOperatorMoveTo());

    /// <summary>Draws a straight line from the current point to (<paramref name="x"/>, <paramref name="y"/>) — ISO 32000-2 §8.5.2.1, operator <c>l</c>.</summary>
    public ContentStreamBuilder LineTo(double x, double y) =>
        Append(Number(x) + StringTable.ContentOperandSeparator() + Number(y) + StringTable.ContentOperatorLineTo());

    /// <summary>Draws a cubic Bézier curve ending at (<paramref name="x3"/>, <paramref name="y3"/>) with control points (<paramref name="x1"/>, <paramref name="y1"/>) and (<paramref name="x2"/>, <paramref name="y2"/>) — ISO 32000-2 §8.5.2.2, operator <c>c</c>.</summary>
    public ContentStreamBuilder CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) =>
        Append($"{Number(x1)}{StringTable.ContentOperandSeparator()}{Number(y1)}{StringTable.ContentOperandSeparator()}{Number(x2)}{StringTable.ContentOperandSeparator()}{Number(y2)}{StringTable.ContentOperandSeparator()}{Number(x3)}{StringTable.ContentOperandSeparator()}{Number(y3)}{StringTable.ContentOperatorCurveTo()}");

    /// <summary>Closes the current subpath with a straight line back to its start point — ISO 32000-2 §8.5.2.3, operator <c>h</c>.</summary>
    public ContentStreamBuilder ClosePath() => Append(StringTable.ContentOperatorClosePath());

    /// <summary>Concatenates the given matrix onto the current transformation matrix — ISO 32000-2 §8.3.1, operator <c>cm</c>.</summary>
    public ContentStreamBuilder Transform(double a, double b, double c, double d, double e, double f) =>
        Append($"{Number(a)}{StringTable.ContentOperandSeparator()}{Number(b)}{StringTable.ContentOperandSeparator()}{Number(c)}{StringTable.ContentOperandSeparator()}{Number(d)}{StringTable.ContentOperandSeparator()}{Number(e)}{StringTable.ContentOperandSeparator()}{Number(f)}{StringTable.ContentOperatorTransform()}");
    public ContentStreamBuilder DrawXObject(string resourceName) => Append(StringTable.ContentNamePrefix() + resourceName + StringTable.ContentOperatorDrawXObject());

    /// <summary>
    /// Inline image with Flate-encoded (samples are Flate-compressed via <see cref="Filters.FlateEncoder"/>),
    /// <c>/DeviceRGB</c> (3 comps), <c>/DeviceGray</c> (1 comp) or <c>/DeviceCMYK</c> (4 comps) device-encoded samples. ISO 32000-2 §8.9.7.
    /// </summary>
    public ContentStreamBuilder DrawInlineImageFlate(int width, int height, int components, ReadOnlySpan<byte> samples)
        => AppendInlineImage(width, height, components, StringTable.ContentInlineImageValueFlateDecode(), Filters.FlateEncoder.Encode(samples));

    /// <summary><c>/DCTDecode</c> (baseline JPEG bytes) inline image. ISO 32000-2 §8.9.7.</summary>
    public ContentStreamBuilder DrawInlineImageJpeg(int width, int height, int components, ReadOnlySpan<byte> jpeg)
        => AppendInlineImage(width, height, components, StringTable.ContentInlineImageValueDctDecode(), jpeg);

    /// <summary>
    /// Emits <c>BI /W n /H n /CS /Dev[Gray|RGB|CMYK] /BPC 8 /F /XX ID &lt;bytes&gt; EI</c> (ISO 32000-2
    /// §8.9.7, Table 88). The binary samples are written verbatim between <c>ID</c> and <c>EI</c>.
    /// </summary>
    private ContentStreamBuilder AppendInlineImage(int width, int height, int components, string filter, ReadOnlySpan<byte> data)
    {
        // Any component count other than 1 or 4 is written as RGB. The samples still have to match
        // the count, so with 8 bits per component a 2×2 RGB image needs 12 bytes before
        // compression.
        var space = components switch
        {
            1 => StringTable.ContentInlineImageValueDeviceGray(),
            4 => StringTable.ContentInlineImageValueDeviceCmyk(),
            _ => StringTable.ContentInlineImageValueDeviceRgb(), // 3
        };
        // Writes straight to the buffer instead of going through Append, so the binary payload and
        // the operator text around it are not split by the usual newline after each piece.
        _ = _sb.Append(StringTable.ContentOperatorInlineImageBegin())
            .Append(width.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(StringTable.ContentOperatorInlineImageHeight())
            .Append(height.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(StringTable.ContentOperatorInlineImageColorSpace())
            .Append(space)
            .Append(StringTable.ContentOperatorInlineImageBitsPerComponent8())
            .Append(filter)
            .Append(StringTable.ContentOperatorInlineImageData());
        // Each byte becomes the char with the same code (0–255). ToBytes encodes with Latin1,
        // which maps those chars straight back to the same bytes, so compressed or JPEG data
        // leaves the stream unchanged.
        foreach (var b in data)
            _ = _sb.Append((char)b);
        _ = _sb.Append(StringTable.ContentOperatorInlineImageEnd());
        return this;
    }

    // --- Transparency -----------------------------------------------------

    public ContentStreamBuilder SetExtGState(string resourceName) => Append(StringTable.ContentNamePrefix() + resourceName + StringTable.ContentOperatorSetExtGState());

    // --- Text -------------------------------------------------------------

    public ContentStreamBuilder BeginText() => Append(StringTable.ContentOperatorBeginText());
    public ContentStreamBuilder EndText() => Append(StringTable.ContentOperatorEndText());
    public ContentStreamBuilder SetFont(string resourceName, double size) => Append($"{StringTable.ContentNamePrefix()}{resourceName}{StringTable.ContentOperandSeparator()}{Number(size)}{StringTable.ContentOperatorSetFont()}");
    public ContentStreamBuilder SetLeading(double leading) => Append(Number(leading) + StringTable.ContentOperatorSetLeading());

    /// <summary>Sets the text matrix and line matrix — ISO 32000-2 §9.4.2, operator <c>Tm</c>.</summary>
    public ContentStreamBuilder SetTextMatrix(double a, double b, double c, double d, double e, double f) =>
        Append($"{Number(a)}{StringTable.ContentOperandSeparator()}{Number(b)}{StringTable.ContentOperandSeparator()}{Number(c)}{StringTable.ContentOperandSeparator()}{Number(d)}{StringTable.ContentOperandSeparator()}{Number(e)}{StringTable.ContentOperandSeparator()}{Number(f)}{StringTable.ContentOperatorSetTextMatrix()}");

    /// <summary>Moves the text matrix to the start of the next line, offset by (<paramref name="x"/>, <paramref name="y"/>) — ISO 32000-2 §9.4.2, operator <c>Td</c>.</summary>
    public ContentStreamBuilder MoveText(double x, double y) =>
        Append(Number(x) + StringTable.ContentOperandSeparator() + Number(y) + StringTable.ContentOperatorMoveText());

    /// <summary>Moves to the start of the next line, offset from the start of the current line by the text leading — ISO 32000-2 §9.4.2, operator <c>T*</c>.</summary>
    public ContentStreamBuilder NextLine() => Append(StringTable.ContentOperatorNextLine());

    /// <summary>Sets the unscaled text-space <c>Tc</c> character spacing.</summary>
    public ContentStreamBuilder SetCharSpacing(double spacing) => Append(Number(spacing) + StringTable.ContentOperatorSetCharSpacing());

    /// <summary>Sets the unscaled text-space <c>Tw</c> word spacing (applied after each single-byte code 32 on simple fonts only); non-finite values clamp to <c>0</c>.</summary>
    public ContentStreamBuilder SetWordSpacing(double spacing) => Append(Number(double.IsFinite(spacing) ? spacing : 0) + StringTable.ContentOperatorSetWordSpacing());

    /// <summary>Sets the <c>Tz</c> horizontal scaling (%); default <c>100</c>; non-finite values clamp to <c>100</c>.</summary>
    public ContentStreamBuilder SetHorizontalScaling(double percent) => Append(Number(double.IsFinite(percent) ? percent : 100) + StringTable.ContentOperatorSetHorizontalScaling());

    /// <summary>Sets the <c>Ts</c> text rise (unscaled text units); default <c>0</c>; non-finite values clamp to <c>0</c>.</summary>
    public ContentStreamBuilder SetTextRise(double rise) => Append(Number(double.IsFinite(rise) ? rise : 0) + StringTable.ContentOperatorSetTextRise());

    /// <summary>Sets the <c>Tr</c> text rendering mode (ISO 32000-2 Table 106); default <see cref="AlnoTo.Grafik.TextRenderMode.Fill"/>.</summary>
    public ContentStreamBuilder SetTextRenderMode(AlnoTo.Grafik.TextRenderMode mode) => Append($"{(int)mode}{StringTable.ContentOperatorSetTextRenderMode()}");

    /// <summary>
    /// Parentheses and backslash are escaped as in ShowBytes, and each char is written with its own code.
    /// </summary>
    public ContentStreamBuilder ShowText(string text) => Append(StringTable.ContentOperatorShowText() + EscapeString(text) + StringTable.ContentOperatorShowTextEnd());

    /// <summary>Shows pre-computed single-byte codes (a <c>/Differences</c> custom encoding on a simple font) as a literal PDF string.</summary>
    public ContentStreamBuilder ShowBytes(ReadOnlySpan<byte> bytes)
    {
        var sb = new StringBuilder(bytes.Length + 2);
        sb.Append('(');
        foreach (var c in bytes)
        {
            // Parentheses and backslash need escaping inside a literal string, and a carriage
            // return is written as \r so readers keep it as code 13. All other byte
            // values are written raw.
            if (c == '\r') { sb.Append("\\r"); continue; }
            if (c == '(' || c == ')' || c == '\\') sb.Append('\\');
            sb.Append((char)c);
        }
        sb.Append(')');
        return Append($"{sb}{StringTable.ContentOperatorShowStringEnd()}");
    }

    /// <summary>Shows a pre-shaped run as a hex string of 2-byte GIDs (Type0/Identity-H).</summary>
    public ContentStreamBuilder ShowGlyphs(IReadOnlyList<int> glyphIds)
    {
        var sb = new StringBuilder(glyphIds.Count * 4 + 2);
        sb.Append('<');
        // Only the low 16 bits of each id are written, because Identity-H codes are two bytes. For
        // example, 70000 (0x11170) becomes 0x1170 (4464).
        foreach (var gid in glyphIds) sb.Append((gid & 0xFFFF).ToString(StringTable.ContentGlyphHexFormat(), System.Globalization.CultureInfo.InvariantCulture));
        sb.Append('>');
        return Append($"{sb}{StringTable.ContentOperatorShowStringEnd()}");
    }

    public ContentStreamBuilder ShowGlyphsKerned(IReadOnlyList<int> glyphIds, IReadOnlyList<double> adjustments)
    {
        var sb = new StringBuilder(glyphIds.Count * 8 + 4);
        sb.Append('[');
        for (int i = 0; i < glyphIds.Count; i++)
        {
            // Each glyph goes in its own hex string, so an adjustment can sit between any two
            // glyphs.
            _ = sb.Append('<').Append((glyphIds[i] & 0xFFFF).ToString(StringTable.ContentGlyphHexFormat(), System.Globalization.CultureInfo.InvariantCulture)).Append('>');
            // Adjustment i is written after glyph i, in thousandths of text space, and a positive
            // value moves the next glyph left in horizontal writing. Zero adjustments are skipped.
            // Glyphs past the end of the adjustments list get none, and extra adjustments are
            // ignored.
            if (i < adjustments.Count && adjustments[i] != 0d) _ = sb.Append(' ').Append(Number(adjustments[i])).Append(' ');
        }
        sb.Append(']');
        return Append($"{sb}{StringTable.ContentOperatorShowArrayEnd()}");
    }

    // --- Marked content ---------------------------------------------------

    public ContentStreamBuilder BeginMarkedContent(string tag) => Append(StringTable.ContentNamePrefix() + tag + StringTable.ContentOperatorBeginMarkedContent());
    /// <summary>
    /// The property name is inserted without ContentNamePrefix, unlike the tag in
    /// BeginMarkedContent.
    /// </summary>
    public ContentStreamBuilder BeginOptionalContent(string propertyName) => Append(StringTable.ContentOperatorBeginOptionalContentBase() + propertyName + StringTable.ContentOperatorBeginOptionalContentEnd());
    /// <summary>
    /// Closes the most recent BeginMarkedContent or BeginOptionalContent. Nothing here checks that
    /// begins and ends pair up.
    /// </summary>
    public ContentStreamBuilder EndMarkedContent() => Append(StringTable.ContentOperatorEndMarkedContent());

    /// <summary>
    /// Latin1 holds one byte per char. Text passed to ShowText, and any names, must stay within
    /// U+0000–U+00FF or they cannot be written out as the same character.
    /// </summary>
    public byte[] ToBytes() => Encoding.Latin1.GetBytes(_sb.ToString());

    /// <summary>
    /// Only the gray, RGB and CMYK setters call this. Flags are OR-ed together and never cleared,
    /// so the result covers every such operator written so far.
    /// </summary>
    private ContentStreamBuilder Track(DeviceColorSpaces space)
    {
        _usedDeviceColorSpaces |= space;
        return this;
    }

    /// <summary>
    /// The newline ends every operator, which keeps the last operand of one line apart from the
    /// first of the next.
    /// </summary>
    private ContentStreamBuilder Append(string op)
    {
        _ = _sb.Append(op).Append('\n');
        return this;
    }

    private static string Number(double v)
    {
        var s = v.ToString(StringTable.ContentNumberFormat(), System.Globalization.CultureInfo.InvariantCulture);
        // Maps the negative-zero form to plain zero. This way -0.0, and small negative values that
        // round to zero under the number format, print the same as 0.
        return s == StringTable.ContentNegativeZero() ? StringTable.ContentZero() : s;
    }

    /// <summary>
    /// For example, NaN and +∞ become 0, and -3 stays -3.
    /// </summary>
    private static double FiniteOrZero(double v) => double.IsFinite(v) ? v : 0;

    /// <summary>
    /// For example, -3, NaN and -∞ become 0, and 2.5 stays 2.5.
    /// </summary>
    private static double NonNegative(double v) => double.IsFinite(v) ? Math.Max(0, v) : 0;

    /// <summary>
    /// For example, 1.2 becomes 1, -0.1 and NaN become 0, and 0.4 stays 0.4.
    /// </summary>
    private static double Unit(double v) => double.IsFinite(v) ? Math.Clamp(v, 0, 1) : 0;

    private static string EscapeString(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch == '(' || ch == ')' || ch == '\\') sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
