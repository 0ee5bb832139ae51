/*
 * Serializes a TtxFont into UTF-8 TTX XML bytes in a single pass, with an XmlWriter writing into
 * an in-memory buffer. Write emits each table in a fixed sequence, and the small helpers below it
 * produce repeated element shapes and invariant-culture integer rounding. Glyph outlines go either
 * into glyf as on- and off-curve points or into CFF as Type 2 charstring text from
 * Type2CharstringText. The post table's extra names come from GlyphOrder, leaving out names found
 * in GlyphNameTable.NameSet. The class holds no fields, so calls share no state.
 */
using System.Globalization;
using System.Xml;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// Writes a <see cref="TtxFont"/> as a minimal TrueType XML (TTX) document. Tables are written in
/// this order: GlyphOrder, head, hhea, hmtx, glyf, cmap, CFF and post.
/// <para>
/// The glyf table is written only when <see cref="TtxFont.Glyphs"/> is non-empty, and the CFF
/// table only when <see cref="TtxFont.CffGlyphs"/> is non-empty. glyf output is quadratic-only.
/// </para>
/// </summary>
public static class TtxWriter
{
    /// <summary>
    /// Returns the whole document as bytes. A null font throws ArgumentNullException. A cubic
    /// segment in a glyf glyph throws NotSupportedException, and then no bytes are returned because
    /// the buffer is discarded as the exception leaves the using blocks.
    /// </summary>
    public static byte[] Write(TtxFont font)
    {
        ArgumentNullException.ThrowIfNull(font);

        // The invariant culture keeps number text independent of the thread culture, so 0.5 is
        // written as "0.5" and never as "0,5".
        var culture = CultureInfo.InvariantCulture;
        // Passing false to UTF8Encoding keeps a byte order mark out of the output.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        };

        using var buffer = new MemoryStream();
        // The inner using block disposes the XmlWriter, which flushes it, before buffer.ToArray
        // runs; reading the buffer inside the block could miss buffered output.
        using (var writer = XmlWriter.Create(buffer, settings))
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("ttFont");
            // The C# escapes double the backslashes, so the attribute holds literal backslash-x
            // text and not control characters.
            writer.WriteAttributeString("sfntVersion", "\\x00\\x01\\x00\\x00");

            writer.WriteStartElement("GlyphOrder");
            // The id written is the list index, so a glyph's position in GlyphOrder is its glyph
            // ID; duplicate names are written as they stand.
            for (var i = 0; i < font.GlyphOrder.Count; i++)
            {
                writer.WriteStartElement("GlyphID");
                writer.WriteAttributeString("id", i.ToString(culture));
                writer.WriteAttributeString("name", font.GlyphOrder[i]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("head");
            // Values are rounded to whole units and formatted with the invariant culture, e.g.
            // 1000 gives "1000" and 999.6 gives "1000".
            WriteSimpleValue(writer, "unitsPerEm", Round(font.UnitsPerEm, culture));
            writer.WriteEndElement();

            writer.WriteStartElement("hhea");
            WriteSimpleValue(writer, "ascent", Round(font.Ascent, culture));
            WriteSimpleValue(writer, "descent", Round(font.Descent, culture));
            writer.WriteEndElement();

            writer.WriteStartElement("hmtx");
            // Entries follow the Hmtx list order, not GlyphOrder, and width and lsb are formatted
            // without rounding.
            foreach (var metric in font.Hmtx)
            {
                writer.WriteStartElement("mtx");
                writer.WriteAttributeString("name", metric.Name);
                writer.WriteAttributeString("width", metric.Width.ToString(culture));
                writer.WriteAttributeString("lsb", metric.Lsb.ToString(culture));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // A null or empty Glyphs list leaves the glyf element out entirely.
            if (font.Glyphs is { Count: > 0 })
            {
                writer.WriteStartElement("glyf");
                foreach (var glyphRecord in font.Glyphs)
                {
                    writer.WriteStartElement("TTGlyph");
                    writer.WriteAttributeString("name", glyphRecord.Name);

                    // A glyph with components writes only the component references and an empty
                    // instructions element; its Path is ignored and no bounds attributes are
                    // written.
                    if (glyphRecord.Components is { Count: > 0 })
                    {
                        // TrueType composite: only the component references are written.
                        foreach (var component in glyphRecord.Components)
                        {
                            WriteComponent(writer, component, culture);
                        }
                        writer.WriteStartElement("instructions");
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        // Both end elements above close instructions and then TTGlyph, so continue
                        // can skip the outline code without leaving an element open.
                        continue;
                    }

                    // The empty check must come before Bounds, so a contourless glyph gets no
                    // bounds attributes.
                    if (glyphRecord.Path.IsEmpty)
                    {
                        // A glyph carrying only advance width is a valid contourless TTX record.
                        writer.WriteEndElement();
                        continue;
                    }

                    // Math.Round rounds midpoints to even, so a bound of 2.5 becomes 2 and 3.5
                    // becomes 4; the same applies to every point.
                    var (xMin, yMin, xMax, yMax) = glyphRecord.Path.Bounds();
                    writer.WriteAttributeString("xMin", ((int)Math.Round(xMin)).ToString(culture));
                    writer.WriteAttributeString("yMin", ((int)Math.Round(yMin)).ToString(culture));
                    writer.WriteAttributeString("xMax", ((int)Math.Round(xMax)).ToString(culture));
                    writer.WriteAttributeString("yMax", ((int)Math.Round(yMax)).ToString(culture));

                    foreach (var contour in glyphRecord.Path.Contours)
                    {
                        writer.WriteStartElement("contour");
                        // Each contour opens with its start point marked on-curve.
                        WritePoint(writer, contour.Start.X, contour.Start.Y, onCurve: true, culture);

                        foreach (var segment in contour.Segments)
                        {
                            // A quadratic segment adds its off-curve control point before the end
                            // point; any other non-cubic kind writes only the end point.
                            switch (segment.Kind)
                            {
                                case GlyphSegmentKind.Quadratic:
                                    WritePoint(writer, segment.Control1.X, segment.Control1.Y, onCurve: false, culture);
                                    break;
                                case GlyphSegmentKind.Cubic:
                                    throw new NotSupportedException($"Glyph '{glyphRecord.Name}' contains a cubic segment; TTX glyf output is quadratic-only.");
                            }

                            // For a start (0,0), a quadratic control (50,100) and an end (100,0),
                            // the contour holds on (0,0), off (50,100), on (100,0).
                            WritePoint(writer, segment.End.X, segment.End.Y, onCurve: true, culture);
                        }

                        writer.WriteEndElement(); // contour
                    }

                    writer.WriteStartElement("instructions");
                    writer.WriteEndElement();
                    writer.WriteEndElement(); // TTGlyph
                }
                writer.WriteEndElement(); // glyf
            }

            // The format 4 subtable is always written, even when Cmap is empty or holds only code
            // points above 0xFFFF.
            writer.WriteStartElement("cmap");
            writer.WriteStartElement("cmap_format_4");
            writer.WriteAttributeString("platformID", "3");
            writer.WriteAttributeString("platEncID", "1");
            writer.WriteAttributeString("language", "0");
            // Entries are written in ascending code-point order as lowercase hex without padding,
            // e.g. 65 gives "0x41". Format 4 holds only code points up to 0xFFFF.
            foreach (var (codepoint, glyphName) in font.Cmap.Where(kvp => kvp.Key <= 0xFFFF).OrderBy(kvp => kvp.Key))
            {
                writer.WriteStartElement("map");
                writer.WriteAttributeString("code", "0x" + codepoint.ToString("x", culture));
                writer.WriteAttributeString("name", glyphName);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            // A code point above 0xFFFF adds a format 12 subtable (Windows, UCS-4) with the whole
            // map; length and nGroups are recomputed when the TTX is compiled.
            if (font.Cmap.Keys.Any(codepoint => codepoint > 0xFFFF))
            {
                writer.WriteStartElement("cmap_format_12");
                writer.WriteAttributeString("platformID", "3");
                writer.WriteAttributeString("platEncID", "10");
                writer.WriteAttributeString("format", "12");
                writer.WriteAttributeString("reserved", "0");
                writer.WriteAttributeString("length", "0");
                writer.WriteAttributeString("language", "0");
                writer.WriteAttributeString("nGroups", "0");
                // Unlike format 4, this subtable repeats every entry, including those at or below
                // 0xFFFF.
                foreach (var (codepoint, glyphName) in font.Cmap.OrderBy(kvp => kvp.Key))
                {
                    writer.WriteStartElement("map");
                    writer.WriteAttributeString("code", "0x" + codepoint.ToString("x", culture));
                    writer.WriteAttributeString("name", glyphName);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            if (font.CffGlyphs is { Count: > 0 })
            {
                // The CFF header, font name, isCFF2 flag and Private values are fixed and do not
                // depend on the font.
                writer.WriteStartElement("CFF");
                WriteSimpleValue(writer, "major", "1");
                WriteSimpleValue(writer, "minor", "0");

                writer.WriteStartElement("CFFFont");
                writer.WriteAttributeString("name", "WellavikFont");
                WriteSimpleValue(writer, "isCFF2", "0");

                writer.WriteStartElement("Private");
                WriteSimpleValue(writer, "BlueFuzz", "0");
                WriteSimpleValue(writer, "defaultWidthX", "0");
                writer.WriteEndElement();

                writer.WriteStartElement("CharStrings");
                foreach (var cffGlyph in font.CffGlyphs)
                {
                    writer.WriteStartElement("CharString");
                    writer.WriteAttributeString("name", cffGlyph.Name);
                    // WriteString escapes XML special characters in the charstring text.
                    writer.WriteString(Type2CharstringText.Write(cffGlyph.Path));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteEndElement();

                // An empty GlobalSubrs element is written, so the charstrings refer to no global
                // subroutines.
                writer.WriteStartElement("GlobalSubrs");
                writer.WriteEndElement();

                writer.WriteEndElement();
            }

            // Format 2.0 is what allows the extraNames list below; all other post fields are fixed
            // at zero.
            writer.WriteStartElement("post");
            WriteSimpleValue(writer, "formatType", "2.0");
            WriteSimpleValue(writer, "italicAngle", "0.0");
            WriteSimpleValue(writer, "underlinePosition", "0");
            WriteSimpleValue(writer, "underlineThickness", "0");
            WriteSimpleValue(writer, "isFixedPitch", "0");
            WriteSimpleValue(writer, "minMemType42", "0");
            WriteSimpleValue(writer, "maxMemType42", "0");
            WriteSimpleValue(writer, "minMemType1", "0");
            WriteSimpleValue(writer, "maxMemType1", "0");

            writer.WriteStartElement("psNames");
            writer.WriteEndElement();
            writer.WriteStartElement("extraNames");
            // The names come from GlyphOrder, so a name only in Hmtx or Cmap is not listed here.
            var uniqueNames = DistinctNonStandardNames(font.GlyphOrder);
            foreach (var name in uniqueNames)
            {
                writer.WriteStartElement("psName");
                writer.WriteAttributeString("name", name);
                writer.WriteEndElement();
            }
            writer.WriteEndElement(); // extraNames
            writer.WriteEndElement(); // post

            writer.WriteEndElement(); // ttFont
            writer.WriteEndDocument();
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Offsets are rounded to integers, and the scale attributes depend on which transform terms
    /// differ from the identity.
    /// </summary>
    private static void WriteComponent(XmlWriter writer, TtxGlyphComponent component, CultureInfo culture)
    {
        writer.WriteStartElement("component");
        writer.WriteAttributeString("glyphName", component.GlyphName);
        writer.WriteAttributeString("x", ((int)Math.Round(component.Dx)).ToString(culture));
        writer.WriteAttributeString("y", ((int)Math.Round(component.Dy)).ToString(culture));

        // A nonzero off-diagonal term writes the full 2x2 matrix; for example, Scale01 = 0.5
        // writes scalex, scale01, scale10 and scaley, even when ScaleX and ScaleY are 1. An
        // identity transform writes no scale attributes.
        if (component.Scale01 != 0 || component.Scale10 != 0)
        {
            writer.WriteAttributeString("scalex", component.ScaleX.ToString(culture));
            writer.WriteAttributeString("scale01", component.Scale01.ToString(culture));
            writer.WriteAttributeString("scale10", component.Scale10.ToString(culture));
            writer.WriteAttributeString("scaley", component.ScaleY.ToString(culture));
        }
        else if (component.ScaleX != 1 || component.ScaleY != 1)
        {
            // Uniform scale is written as a single value, otherwise both axes are written.
            if (component.ScaleX == component.ScaleY)
            {
                writer.WriteAttributeString("scale", component.ScaleX.ToString(culture));
            }
            else
            {
                writer.WriteAttributeString("scalex", component.ScaleX.ToString(culture));
                writer.WriteAttributeString("scaley", component.ScaleY.ToString(culture));
            }
        }

        // The same flags value is written for every component, whichever scale attributes appear.
        writer.WriteAttributeString("flags", "0x000E");
        writer.WriteEndElement();
    }

    // Distinct glyph names in glyph order, leaving out the Mac standard post names.
    private static List<string> DistinctNonStandardNames(IReadOnlyList<string> glyphOrder)
    {
        // seen.Add runs before the standard-name test, so repeats are dropped and standard names
        // never appear; for example, ["a","b","a"] gives ["a","b"] when neither is standard.
        var seen = new HashSet<string>();
        var unique = new List<string>();
        foreach (var name in glyphOrder)
        {
            if (seen.Add(name) && !GlyphNameTable.NameSet.Contains(name))
            {
                unique.Add(name);
            }
        }
        return unique;
    }

    /// <summary>
    /// Writes an empty element whose only attribute is value, such as a unitsPerEm element with
    /// value "1000".
    /// </summary>
    private static void WriteSimpleValue(XmlWriter writer, string tagName, string value)
    {
        writer.WriteStartElement(tagName);
        writer.WriteAttributeString("value", value);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Coordinates are rounded to integers, and on is "1" for on-curve points and "0" for off-curve
    /// control points.
    /// </summary>
    private static void WritePoint(XmlWriter writer, double x, double y, bool onCurve, CultureInfo culture)
    {
        writer.WriteStartElement("pt");
        writer.WriteAttributeString("x", ((int)Math.Round(x)).ToString(culture));
        writer.WriteAttributeString("y", ((int)Math.Round(y)).ToString(culture));
        writer.WriteAttributeString("on", onCurve ? "1" : "0");
        writer.WriteEndElement();
    }

    /// <summary>
    /// Math.Round rounds midpoints to even before the cast, so 2.5 gives "2" and 999.6 gives
    /// "1000".
    /// </summary>
    private static string Round(double value, CultureInfo culture) => ((int)Math.Round(value)).ToString(culture);
}
