/*
 * Serializes a font description into TTX-style XML and returns it as indented UTF-8 bytes. Write
 * emits the tables in a fixed order: GlyphOrder, head, hhea, hmtx, the optional glyf, cmap, the
 * optional CFF, then post. It writes them through one XmlWriter over a memory stream, using
 * WriteValue, WritePt and WriteComponent for repeated element shapes and ExtraPostNames for the
 * post table. Numbers are formatted with the invariant culture, and outline points, glyph bounds
 * and component offsets are rounded to integers. A glyf table appears only when Glyphs is
 * non-empty and a CFF table only when CffGlyphs is non-empty, and both may appear together.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace AlnoTo.Fonts;

/// <summary>
/// Input to TtxWriter.Write. GlyphOrder positions become the GlyphID ids and feed the post extra
/// names, Hmtx entries are written in list order, and Cmap maps code points to glyph names. Either
/// outline list may be null or empty to leave its table out.
/// </summary>
public sealed record TtxFont(
    IReadOnlyList<string> GlyphOrder,        // reihenfolgetreu
    double UnitsPerEm,
    double Ascent,
    double Descent,
    IReadOnlyList<TtxGlyphMetric> Hmtx,      // Name, Width, Lsb
    IReadOnlyDictionary<int, string> Cmap,   // Codepunkt -> Name
    IReadOnlyList<TtxGlyphOutline>? Glyphs = null,     // glyf
    IReadOnlyList<TtxCffGlyph>? CffGlyphs = null,      // CFF (Type2-Charstrings)
    IReadOnlyList<string>? PostExtraNames = null
);

public static class TtxWriter
{
    /// <summary>
    /// Builds the whole document in memory and returns it only after the writer is closed, so an
    /// exception thrown while writing, such as the one for a cubic segment, yields no bytes at all.
    /// </summary>
    public static byte[] Write(TtxFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var ic = CultureInfo.InvariantCulture;
        // The invariant culture keeps a value like 0.5 written with a period even under a comma
        // culture. This helper formats the head, hhea and FontMatrix values.
        string N(double z) => z.ToString(ic);

        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false),
        };
        using var ms = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes its buffered output into
        // ms; calling ToArray before that would lose the tail of the document.
        using (var w = XmlWriter.Create(ms, settings))
        {
            w.WriteStartDocument();      // <?xml version="1.0" encoding="utf-8"?>
            w.WriteStartElement("ttFont");
            w.WriteAttributeString("sfntVersion", "\\x00\\x01\\x00\\x00");

            w.WriteStartElement("GlyphOrder");
            // The index i is the glyph ID, so ids run 0, 1, 2 and so on in list order with no
            // gaps.
            for (int i = 0; i < font.GlyphOrder.Count; i++)
            {
                w.WriteStartElement("GlyphID"); w.WriteAttributeString("id", i.ToString(ic)); w.WriteAttributeString("name", font.GlyphOrder[i]); w.WriteEndElement();
            }
            w.WriteEndElement();

            // head and hhea hold whole font units, so these values are rounded.
            w.WriteStartElement("head"); WriteValue(w, "unitsPerEm", N(Math.Round(font.UnitsPerEm))); w.WriteEndElement();
            w.WriteStartElement("hhea"); WriteValue(w, "ascent", N(Math.Round(font.Ascent))); WriteValue(w, "descent", N(Math.Round(font.Descent))); w.WriteEndElement();

            w.WriteStartElement("hmtx");
            // Width and Lsb are written unrounded and follow the order of the Hmtx list, not
            // GlyphOrder.
            foreach (var h in font.Hmtx)
                { w.WriteStartElement("mtx"); w.WriteAttributeString("name", h.Name); w.WriteAttributeString("width", h.Width.ToString(ic)); w.WriteAttributeString("lsb", h.Lsb.ToString(ic)); w.WriteEndElement(); }
            w.WriteEndElement();

            if (font.Glyphs is { Count: > 0 })
            {
                w.WriteStartElement("glyf");
                foreach (var g in font.Glyphs)
                {
                    w.WriteStartElement("TTGlyph");
                    w.WriteAttributeString("name", g.Name);
                    // Components take precedence, so a composite glyph gets no bounds attributes
                    // and its Path is ignored. A glyph with neither components nor a non-empty
                    // path stays an empty TTGlyph carrying only its name.
                    if (g.Components is { Count: > 0 } comps)
                    {
                        foreach (var comp in comps)
                            WriteComponent(w, comp, ic);
                        w.WriteStartElement("instructions"); w.WriteEndElement();
                    }
                    else if (!g.Path.IsEmpty)
                    {
                        var (xMin, yMin, xMax, yMax) = g.Path.Bounds();
                        // Math.Round rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4.
                        // WritePt and WriteComponent round the same way.
                        w.WriteAttributeString("xMin", ((int)Math.Round(xMin)).ToString(ic));
                        w.WriteAttributeString("yMin", ((int)Math.Round(yMin)).ToString(ic));
                        w.WriteAttributeString("xMax", ((int)Math.Round(xMax)).ToString(ic));
                        w.WriteAttributeString("yMax", ((int)Math.Round(yMax)).ToString(ic));
                        foreach (var c in g.Path.Contours)
                        {
                            w.WriteStartElement("contour");
                            // Each contour opens with its start as an on-curve point, and every
                            // segment then closes with its end point on the curve.
                            WritePt(w, c.Start.X, c.Start.Y, true, ic);
                            foreach (var s in c.Segments)
                            {
                                // A quadratic segment adds its control point off the curve before
                                // the end point. Any other non-cubic kind falls through and writes
                                // only the end point.
                                switch (s.Kind)
                                {
                                    case GlyphSegmentKind.Quadratic: WritePt(w, s.Control1.X, s.Control1.Y, false, ic); break;
                                    case GlyphSegmentKind.Cubic:
                                        throw new NotSupportedException($"Glyph \"{g.Name}\": TTX/glyf kennt nur quadratische Kurven -- vorher GlyphPath.ToQuadratic() aufrufen.");
                                }
                                WritePt(w, s.End.X, s.End.Y, true, ic);
                            }
                            w.WriteEndElement();
                        }
                        w.WriteStartElement("instructions"); w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            w.WriteStartElement("cmap");
            w.WriteStartElement("cmap_format_4");
            w.WriteAttributeString("platformID", "3");
            w.WriteAttributeString("platEncID", "1");
            w.WriteAttributeString("language", "0");
            // Sorting by code point makes the output independent of dictionary order. Codes are
            // lowercase hex, for example 65 gives "0x41". Format 4 holds only code points up to 0xFFFF.
            foreach (var kv in font.Cmap.Where(kv => kv.Key <= 0xFFFF).OrderBy(kv => kv.Key))
            {
                w.WriteStartElement("map");
                w.WriteAttributeString("code", "0x" + kv.Key.ToString("x", ic));
                w.WriteAttributeString("name", kv.Value);
                w.WriteEndElement();
            }
            w.WriteEndElement();   // cmap_format_4
            // A code point above 0xFFFF adds a format 12 subtable (Windows, UCS-4) with the whole map.
            // length and nGroups are recomputed when the TTX is compiled.
            if (font.Cmap.Keys.Any(c => c > 0xFFFF))
            {
                w.WriteStartElement("cmap_format_12");
                w.WriteAttributeString("platformID", "3");
                w.WriteAttributeString("platEncID", "10");
                w.WriteAttributeString("format", "12");
                w.WriteAttributeString("reserved", "0");
                w.WriteAttributeString("length", "0");
                w.WriteAttributeString("language", "0");
                w.WriteAttributeString("nGroups", "0");
                foreach (var kv in font.Cmap.OrderBy(kv => kv.Key))
                    { w.WriteStartElement("map"); w.WriteAttributeString("code", "0x" + kv.Key.ToString("x", ic)); w.WriteAttributeString("name", kv.Value); w.WriteEndElement(); }
                w.WriteEndElement();   // cmap_format_12
            }
            w.WriteEndElement();   // cmap

            // The CFF table is built from CffGlyphs independently of glyf. It has empty
            // GlobalSubrs and zero default and nominal widths.
            if (font.CffGlyphs is { Count: > 0 })
            {
                w.WriteStartElement("CFF");
                WriteValue(w, "major", "1");
                WriteValue(w, "minor", "0");
                w.WriteStartElement("CFFFont");
                w.WriteAttributeString("name", "TTX");
                // The matrix scales by the reciprocal of the unrounded UnitsPerEm, so 1000 gives
                // "0.001 0 0 0.001 0 0".
                WriteValue(w, "FontMatrix", $"{N(1 / font.UnitsPerEm)} 0 0 {N(1 / font.UnitsPerEm)} 0 0");
                w.WriteStartElement("Private");
                WriteValue(w, "defaultWidthX", "0");
                WriteValue(w, "nominalWidthX", "0");
                w.WriteEndElement();
                w.WriteStartElement("CharStrings");
                foreach (var g in font.CffGlyphs)
                {
                    w.WriteStartElement("CharString");
                    w.WriteAttributeString("name", g.Name);
                    // The charstring text becomes the element's text content and is escaped by the
                    // XmlWriter.
                    w.WriteString(Type2CharstringText.Write(g.Path));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();   // CFFFont
                w.WriteStartElement("GlobalSubrs");
                w.WriteEndElement();
                w.WriteEndElement();   // CFF
            }

            // post is written as format 2.0 with fixed zero values. psNames stays empty, and
            // extraNames comes from GlyphOrder.
            w.WriteStartElement("post");
            WriteValue(w, "formatType", "2.0");
            WriteValue(w, "italicAngle", "0.0");
            WriteValue(w, "underlinePosition", "0");
            WriteValue(w, "underlineThickness", "0");
            WriteValue(w, "isFixedPitch", "0");
            WriteValue(w, "minMemType42", "0");
            WriteValue(w, "maxMemType42", "0");
            WriteValue(w, "minMemType1", "0");
            WriteValue(w, "maxMemType1", "0");
            w.WriteStartElement("psNames"); w.WriteEndElement();
            w.WriteStartElement("extraNames");
            foreach (var name in ExtraPostNames(font.GlyphOrder))
                { w.WriteStartElement("psName"); w.WriteAttributeString("name", name); w.WriteEndElement(); }
            w.WriteEndElement();
            w.WriteEndElement();

            w.WriteEndElement();   // ttFont
            w.WriteEndDocument();
        }
        return ms.ToArray();
    }

    /// <summary>extraNames fuer post: die Glyphennamen ausserhalb der Macintosh-Standardliste,
    /// ohne Doppelte, in GlyphOrder-Reihenfolge.</summary>
    private static List<string> ExtraPostNames(IReadOnlyList<string> glyphOrder)
    {
        var seen = new HashSet<string>();
        var extra = new List<string>();
        foreach (var n in glyphOrder)
        {
            // seen.Add runs first, so a repeated name is dropped even when it is absent from
            // NameSet. For example, the order x1, x2, x1, with neither name in the set, yields x1,
            // x2.
            if (seen.Add(n) && !Cff2Charstrings.GlyphNameTable.NameSet.Contains(n)) extra.Add(n);
        }
        return extra;
    }

    private static void WriteComponent(XmlWriter w, TtxGlyphComponent comp, CultureInfo ic)
    {
        w.WriteStartElement("component");
        w.WriteAttributeString("glyphName", comp.GlyphName);
        // Offsets are rounded to whole units, while scale values are written unrounded.
        w.WriteAttributeString("x", ((int)Math.Round(comp.Dx)).ToString(ic));
        w.WriteAttributeString("y", ((int)Math.Round(comp.Dy)).ToString(ic));
        // Any non-zero off-diagonal term writes the full 2x2 matrix. Otherwise a non-identity
        // scale writes one uniform scale when both axes match (0.5 and 0.5 give scale 0.5), or
        // separate scalex and scaley when they differ. An identity transform writes no scale
        // attributes.
        if (comp.Scale01 != 0 || comp.Scale10 != 0)
        {
            w.WriteAttributeString("scalex", comp.ScaleX.ToString(ic));
            w.WriteAttributeString("scale01", comp.Scale01.ToString(ic));
            w.WriteAttributeString("scale10", comp.Scale10.ToString(ic));
            w.WriteAttributeString("scaley", comp.ScaleY.ToString(ic));
        }
        else if (comp.ScaleX != 1.0 || comp.ScaleY != 1.0)
        {
            if (comp.ScaleX == comp.ScaleY)
                w.WriteAttributeString("scale", comp.ScaleX.ToString(ic));
            else
            {
                w.WriteAttributeString("scalex", comp.ScaleX.ToString(ic));
                w.WriteAttributeString("scaley", comp.ScaleY.ToString(ic));
            }
        }
        w.WriteAttributeString("flags", "0x4");
        w.WriteEndElement();
    }

    /// <summary>Ein eigenes <element value="..."/> fuer die Wertetabellen</summary>
    private static void WriteValue(XmlWriter w, string element, string value)
    {
        w.WriteStartElement(element);
        w.WriteAttributeString("value", value);
        w.WriteEndElement();
    }

    /// <summary>
    /// Writes one point with rounded coordinates; on is 1 for on-curve points and 0 for quadratic
    /// control points.
    /// </summary>
    private static void WritePt(XmlWriter w, double x, double y, bool onCurve, CultureInfo ic)
    {
        w.WriteStartElement("pt");
        w.WriteAttributeString("x", ((int)Math.Round(x)).ToString(ic));
        w.WriteAttributeString("y", ((int)Math.Round(y)).ToString(ic));
        w.WriteAttributeString("on", onCurve ? "1" : "0");
        w.WriteEndElement();
    }
}
