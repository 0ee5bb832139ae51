/*
 * Builds a PDF content stream as text in one StringBuilder, one operator per line. Each public
 * method appends its operator and returns the same builder, so calls can be chained. Numbers pass
 * through Num, which uses invariant culture and at most four decimals. The gray, RGB and CMYK
 * setters also OR a flag into _deviceColors, which UsedDeviceColorSpaces exposes. ToBytes encodes
 * the text as Latin-1, so characters 0–255 turn back into the exact bytes that inline images and
 * ShowBytes appended. The builder checks no operator pairing, so callers must balance q/Q, BT/ET
 * and BMC/BDC with EMC themselves.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Pdf.Content;

/// <summary>Builds PDF content streams (text, path and colour operators).</summary>
public sealed class ContentStreamBuilder
{
    /// <summary>
    /// Holds the whole stream as characters, each standing for one output byte once ToBytes runs;
    /// nothing ever clears it.
    /// </summary>
    private readonly StringBuilder _sb = new();
    /// <summary>
    /// Accumulates flags by OR and is never reset, so it reports every device colour family used
    /// since construction.
    /// </summary>
    private DeviceColorSpaces _deviceColors;

    /// <summary>Device colour-space usage seen in this content stream.</summary>
    public DeviceColorSpaces UsedDeviceColorSpaces => _deviceColors;

    public ContentStreamBuilder SaveState() => Op("q");
    public ContentStreamBuilder RestoreState() => Op("Q");
    /// <summary>
    /// Gray and RGB values reach Num without clamping, unlike the CMYK setters below.
    /// </summary>
    public ContentStreamBuilder SetFillGray(double gray)
        => Device(DeviceColorSpaces.Gray).Op(Num(gray) + " g");
    public ContentStreamBuilder SetStrokeGray(double gray)
        => Device(DeviceColorSpaces.Gray).Op(Num(gray) + " G");
    public ContentStreamBuilder SetFillRgb(double r, double g, double b)
        => Device(DeviceColorSpaces.Rgb).Op($"{Num(r)} {Num(g)} {Num(b)} rg");
    public ContentStreamBuilder SetStrokeRgb(double r, double g, double b)
        => Device(DeviceColorSpaces.Rgb).Op($"{Num(r)} {Num(g)} {Num(b)} RG");
    /// <summary>
    /// CMYK components are clamped to [0, 1], and non-finite values become 0; for example c = 1.5
    /// becomes "1" and NaN becomes "0".
    /// </summary>
    public ContentStreamBuilder SetFillCmyk(double c, double m, double y, double k)
        => Device(DeviceColorSpaces.Cmyk).Op(
            $"{Num(ClampUnit(c))} {Num(ClampUnit(m))} {Num(ClampUnit(y))} {Num(ClampUnit(k))} k");
    public ContentStreamBuilder SetStrokeCmyk(double c, double m, double y, double k)
        => Device(DeviceColorSpaces.Cmyk).Op(
            $"{Num(ClampUnit(c))} {Num(ClampUnit(m))} {Num(ClampUnit(y))} {Num(ClampUnit(k))} K");
    public ContentStreamBuilder SetFillColorSpace(string resourceName)
        => Op("/" + resourceName + " cs");
    public ContentStreamBuilder SetStrokeColorSpace(string resourceName)
        => Op("/" + resourceName + " CS");
    public ContentStreamBuilder SetFillColorComponents(IReadOnlyList<double> components)
        => ColorComponents(components, "scn");
    public ContentStreamBuilder SetStrokeColorComponents(IReadOnlyList<double> components)
        => ColorComponents(components, "SCN");
    public ContentStreamBuilder PaintShading(string resourceName)
        => Op("/" + resourceName + " sh");
    /// <summary>
    /// Selects the /Pattern colour space before naming the pattern with scn, so two lines are
    /// emitted and no device flag is recorded.
    /// </summary>
    public ContentStreamBuilder SetFillPattern(string resourceName)
        => Op("/Pattern cs").Op("/" + resourceName + " scn");
    public ContentStreamBuilder SetStrokePattern(string resourceName)
        => Op("/Pattern CS").Op("/" + resourceName + " SCN");

    /// <summary>
    /// Joins the components with spaces, replaces non-finite values with 0 and appends the
    /// operator; for example {0.5, NaN, 1} with "scn" gives "0.5 0 1 scn".
    /// </summary>
    private ContentStreamBuilder ColorComponents(IReadOnlyList<double> components, string op)
    {
        ArgumentNullException.ThrowIfNull(components);
        var sb = new StringBuilder();
        for (var i = 0; i < components.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }

            sb.Append(Num(Finite(components[i])));
        }

        // The trailing space is added only when there are components, so an empty list yields a
        // bare "scn" rather than " scn".
        if (components.Count > 0)
        {
            sb.Append(' ');
        }

        sb.Append(op);
        return Op(sb.ToString());
    }
    public ContentStreamBuilder SetLineWidth(double width) => Op(Num(width) + " w");
    /// <summary>
    /// Negative and non-finite dash entries become 0. An empty or all-zero array gives the
    /// solid-line form "[] 0 d" and ignores the phase; for example {3, -2} with phase 1.5 gives "[3
    /// 0] 1.5 d".
    /// </summary>
    public ContentStreamBuilder SetDashPattern(IReadOnlyList<double> pattern, double phase)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        if (pattern.Count == 0)
        {
            return Op("[] 0 d");
        }

        var values = new double[pattern.Count];
        var allZero = true;
        for (var i = 0; i < pattern.Count; i++)
        {
            values[i] = ClampNonNegative(pattern[i]);
            if (values[i] != 0)
            {
                allZero = false;
            }
        }

        // A dash array made only of zeros has no visible on or off lengths, so it falls back to a
        // solid line.
        if (allZero)
        {
            return Op("[] 0 d");
        }

        var sb = new StringBuilder();
        sb.Append('[');
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }

            sb.Append(Num(values[i]));
        }

        sb.Append("] ").Append(Num(ClampNonNegative(phase))).Append(" d");
        return Op(sb.ToString());
    }
    /// <summary>
    /// Writes the enum's underlying integer value as the J operand.
    /// </summary>
    public ContentStreamBuilder SetLineCap(Grafik.LineCap cap) => Op($"{(int)cap} J");
    public ContentStreamBuilder SetLineJoin(Grafik.LineJoin join) => Op($"{(int)join} j");
    /// <summary>
    /// The limit is kept at 1 or above, and a non-finite limit becomes 1; for example 0.5 gives "1
    /// M".
    /// </summary>
    public ContentStreamBuilder SetMiterLimit(double limit)
        => Op(Num(double.IsFinite(limit) ? Math.Max(1, limit) : 1) + " M");
    public ContentStreamBuilder Rectangle(double x, double y, double w, double h)
        => Op($"{Num(x)} {Num(y)} {Num(w)} {Num(h)} re");
    public ContentStreamBuilder Fill() => Op("f");
    public ContentStreamBuilder FillEvenOdd() => Op("f*");
    public ContentStreamBuilder Stroke() => Op("S");
    public ContentStreamBuilder FillThenStroke() => Op("B");
    public ContentStreamBuilder FillThenStrokeEvenOdd() => Op("B*");
    /// <summary>
    /// The n after W ends the path without painting it, so a clip set through these methods never
    /// fills or strokes.
    /// </summary>
    public ContentStreamBuilder Clip() => Op("W n");
    public ContentStreamBuilder ClipEvenOdd() => Op("W* n");
    public ContentStreamBuilder MoveTo(double x, double y) => Op(Num(x) + " " + Num(y) + " m");
    public ContentStreamBuilder LineTo(double x, double y) => Op(Num(x) + " " + Num(y) + " l");
    public ContentStreamBuilder CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
        => Op($"{Num(x1)} {Num(y1)} {Num(x2)} {Num(y2)} {Num(x3)} {Num(y3)} c");
    public ContentStreamBuilder ClosePath() => Op("h");
    public ContentStreamBuilder Transform(double a, double b, double c, double d, double e, double f)
        => Op($"{Num(a)} {Num(b)} {Num(c)} {Num(d)} {Num(e)} {Num(f)} cm");
    public ContentStreamBuilder DrawXObject(string resourceName) => Op("/" + resourceName + " Do");

    /// <summary>Inline image (BI/ID/EI) with FlateDecode — small images only. <paramref name="samples"/>
    /// raw interleaved samples at 8 bit/component (1 Gray, 3 RGB, 4 CMYK).</summary>
    public ContentStreamBuilder DrawInlineImageFlate(int width, int height, int components,
        ReadOnlySpan<byte> samples)
        => WriteInlineImage(width, height, components, "Fl", Filters.FlateEncoder.Encode(samples));

    /// <summary>Inline image (BI/ID/EI) with a DCTDecode (full JPEG) payload.</summary>
    public ContentStreamBuilder DrawInlineImageJpeg(int width, int height, int components,
        ReadOnlySpan<byte> jpeg)
        => WriteInlineImage(width, height, components, "DCT", jpeg);

    /// <summary>
    /// Appends straight to _sb instead of going through Op, because the payload is raw bytes. Any
    /// component count other than 1 or 4 is labelled RGB; for example 2 gives /CS /RGB.
    /// </summary>
    private ContentStreamBuilder WriteInlineImage(int width, int height, int components, string filter,
        ReadOnlySpan<byte> data)
    {
        var cs = components switch { 1 => "G", 4 => "CMYK", _ => "RGB" };
        // Uses the abbreviated inline-image keys with 8 bits per component. The single space after
        // ID is the one whitespace byte a reader skips before the data starts.
        _sb.Append("BI /W ").Append(width.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(" /H ").Append(height.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(" /BPC 8 /CS /").Append(cs).Append(" /F /").Append(filter).Append(" ID ");
        foreach (var b in data)
        {
            // Each byte becomes the char with the same code, and ToBytes' Latin-1 encoding turns
            // it back into that byte.
            _sb.Append((char)b); // Latin-1 mapping preserves the bytes verbatim.
        }

        // The newline before EI gives ContentStreamParser the whitespace it requires before an EI
        // that ends the image.
        _sb.Append("\nEI\n");
        return this;
    }
    public ContentStreamBuilder SetExtGState(string resourceName) => Op("/" + resourceName + " gs");
    public ContentStreamBuilder BeginText() => Op("BT");
    public ContentStreamBuilder EndText() => Op("ET");
    public ContentStreamBuilder SetFont(string resourceName, double size)
        => Op($"/{resourceName} {Num(size)} Tf");
    public ContentStreamBuilder SetLeading(double leading) => Op(Num(leading) + " TL");
    public ContentStreamBuilder SetTextMatrix(double a, double b, double c, double d, double e, double f)
        => Op($"{Num(a)} {Num(b)} {Num(c)} {Num(d)} {Num(e)} {Num(f)} Tm");
    public ContentStreamBuilder MoveText(double x, double y) => Op(Num(x) + " " + Num(y) + " Td");
    public ContentStreamBuilder NextLine() => Op("T*");
    public ContentStreamBuilder SetCharSpacing(double spacing) => Op(Num(spacing) + " Tc");
    /// <summary>
    /// Word spacing, horizontal scaling and text rise replace non-finite input with their neutral
    /// values 0, 100 and 0.
    /// </summary>
    public ContentStreamBuilder SetWordSpacing(double spacing)
        => Op(Num(double.IsFinite(spacing) ? spacing : 0) + " Tw");
    public ContentStreamBuilder SetHorizontalScaling(double percent)
        => Op(Num(double.IsFinite(percent) ? percent : 100) + " Tz");
    public ContentStreamBuilder SetTextRise(double rise)
        => Op(Num(double.IsFinite(rise) ? rise : 0) + " Ts");
    public ContentStreamBuilder SetTextRenderMode(Grafik.TextRenderMode mode) => Op($"{(int)mode} Tr");
    public ContentStreamBuilder ShowText(string text) => Op("(" + Escape(text) + ") Tj");

    /// <summary>Shows already-encoded single-byte bytes (spot glyphs, etc).</summary>
    public ContentStreamBuilder ShowBytes(ReadOnlySpan<byte> bytes)
    {
        // The capacity covers one character per byte plus the two parentheses; escaped bytes add
        // more.
        var sb = new StringBuilder(bytes.Length + 2);
        sb.Append('(');
        foreach (var b in bytes)
        {
            // The bytes for '(' ')' and '\' are escaped so the literal string stays balanced, and a
            // carriage return is written as \r so readers keep it as code 13.
            if (b == 0x0D)
            {
                sb.Append("\\r");
                continue;
            }

            if (b is 0x28 or 0x29 or 0x5C)
            {
                sb.Append('\\');
            }

            sb.Append((char)b); // Latin-1 mapping preserves the byte values.
        }

        sb.Append(')');
        return Op(sb + " Tj");
    }

    /// <summary>Shows selected glyphs with a two-byte hex string — shaped glyph IDs
    /// (Identity-H), possibly several glyphs from a single cluster.</summary>
    public ContentStreamBuilder ShowGlyphs(IReadOnlyList<int> glyphIds)
    {
        // Each glyph takes four hex digits, and only the low 16 bits are kept; for example 65
        // gives "0041" and 0x12345 gives "2345".
        var sb = new StringBuilder(glyphIds.Count * 4 + 2);
        sb.Append('<');
        foreach (var gid in glyphIds)
        {
            sb.Append((gid & 0xFFFF).ToString("X4", CultureInfo.InvariantCulture));
        }

        sb.Append('>');
        return Op(sb + " Tj");
    }

    /// <summary>Shows glyphs as a <c>TJ</c> array, applying per-glyph horizontal
    /// adjustments in text space (kerning and mark positioning). An
    /// adjustment acts <em>after</em> its glyph, so <paramref name="adjustments"/>
    /// is parallel to <paramref name="glyphIds"/>. Zero adjustments are elided.</summary>
    public ContentStreamBuilder ShowGlyphsKerned(IReadOnlyList<int> glyphIds,
        IReadOnlyList<double> adjustments)
    {
        // Each glyph gets its own hex string, and its adjustment follows it. Glyphs beyond the end
        // of adjustments get none, and extra adjustments are ignored; for example glyphs {3, 7}
        // with {-50, 0} give "[<0003> -50 <0007>] TJ".
        var sb = new StringBuilder(glyphIds.Count * 8 + 4);
        sb.Append('[');
        for (var i = 0; i < glyphIds.Count; i++)
        {
            sb.Append('<').Append((glyphIds[i] & 0xFFFF).ToString("X4", CultureInfo.InvariantCulture))
                .Append('>');
            // Zero adjustments are skipped so the array holds only glyphs that actually shift.
            if (i < adjustments.Count && adjustments[i] != 0)
            {
                sb.Append(' ').Append(Num(adjustments[i])).Append(' ');
            }
        }

        sb.Append(']');
        return Op(sb + " TJ");
    }
    public ContentStreamBuilder BeginMarkedContent(string tag) => Op("/" + tag + " BMC");

    /// <summary>Opens a Marked-content sequence belonging to the optional content group named
    /// <paramref name="propertyName"/> — a viewer hides the enclosed content when that group is off.</summary>
    public ContentStreamBuilder BeginOptionalContent(string propertyName)
        => Op("/OC /" + propertyName + " BDC");

    public ContentStreamBuilder EndMarkedContent() => Op("EMC");

    /// <summary>
    /// Can be called repeatedly, because it copies the current text and leaves the builder intact.
    /// </summary>
    public byte[] ToBytes() => Encoding.Latin1.GetBytes(_sb.ToString());

    private ContentStreamBuilder Device(DeviceColorSpaces space)
    {
        _deviceColors |= space;
        return this;
    }

    /// <summary>
    /// The trailing newline ends every operator and also separates it from the next one's operands.
    /// </summary>
    private ContentStreamBuilder Op(string op)
    {
        _sb.Append(op).Append('\n');
        return this;
    }

    /// <summary>
    /// The "0.####" format rounds to four decimals, never uses an exponent and drops trailing
    /// zeros; for example 1.23456 gives "1.2346" and 2.0 gives "2". A tiny negative value such as
    /// -0.00001 formats as "-0", which is normalised to "0".
    /// </summary>
    private static string Num(double value)
    {
        var text = value.ToString("0.####", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    private static double Finite(double value)
        => double.IsFinite(value) ? value : 0;

    private static double ClampUnit(double value)
        => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    private static double ClampNonNegative(double value)
        => double.IsFinite(value) ? Math.Max(0, value) : 0;

    /// <summary>
    /// Puts a backslash before each parenthesis and backslash, so "a(b" becomes "a\(b" and the
    /// literal string stays balanced.
    /// </summary>
    private static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c is '(' or ')' or '\\')
            {
                sb.Append('\\');
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
