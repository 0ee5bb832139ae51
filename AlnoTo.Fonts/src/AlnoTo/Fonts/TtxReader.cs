/*
 * Reads an XML TTX dump of a font, held in memory, into a TtxFont. The bytes are size-checked and
 * parsed with DTDs prohibited. The root must be ttFont, and only its direct child tables are
 * searched: GlyphOrder, head, hhea, hmtx, cmap, glyf, CFF and post. hmtx is read before glyf and
 * CFF because every outline's advance width is looked up by glyph name in those metrics. Convert
 * turns each glyf contour into line and quadratic segments. Num maps missing or unparsable numbers
 * to 0.
 */
using System.Globalization;

using System.IO;

using System.Linq;

using System.Text;

using System.Xml;

namespace AlnoTo.Fonts;

public static class TtxReader
{
    /// <summary>
    /// The 32 MiB (33,554,432 bytes) cap is checked before any XML parsing.
    /// </summary>
    private const int MaxTtxBytes = 32 * 1024 * 1024;

    public static TtxFont Read(byte[] bytes)
    {
        // Null input throws ArgumentNullException. Empty or oversize input throws the same
        // InvalidDataException as malformed XML, so callers can catch a single type.
        ArgumentNullException.ThrowIfNull(bytes);

        if (bytes.Length == 0 || bytes.Length > MaxTtxBytes)
        {
            throw new InvalidDataException("Wrong or inapplicable FontForge TTX export.");
        }

        // With DTDs prohibited, any DOCTYPE raises an XmlException, which is rethrown below as
        // InvalidDataException. With no resolver, no external resource is fetched.
        var set = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
        };
        var doc = new XmlDocument { XmlResolver = null };

        try
        {
            using (var ms = new MemoryStream(bytes))
            using (var r = XmlReader.Create(ms, set))
            {
                // Only XmlException is translated. Any other exception from Load propagates
                // unchanged.
                doc.Load(r);
            }
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("Wrong or inapplicable FontForge TTX export.", ex);
        }

        var root = doc.DocumentElement;
        // LocalName is compared, so a namespace prefix on the root does not matter.
        if (root == null || root.LocalName != "ttFont")
        {
            throw new InvalidDataException("Wrong or inapplicable FontForge TTX export.");
        }

        var tags = new List<string>();
        // os2 holds the first GlyphOrder element. Glyph names are kept in document order, and
        // duplicates are not removed.
        var os2 = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "GlyphOrder");
        if (os2 != null)
        {
            foreach (var gid in os2.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "GlyphID"))
            {
                tags.Add(gid.GetAttribute("name"));
            }
        }

        // These defaults apply only when the element is absent. A unitsPerEm that is present but
        // unparsable gives 0 through Num, not 1000.
        var upem = 1000d;
        var ascent = 0d;
        var descent = 0d;
        var head = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "head");
        if (head != null)
        {
            var unitsPerEm = head.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "unitsPerEm");
            if (unitsPerEm != null)
            {
                upem = Num(unitsPerEm.GetAttribute("value"));
            }
        }

        var hhea = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "hhea");
        if (hhea != null)
        {
            var at = hhea.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "ascent");
            var de = hhea.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "descent");
            if (at != null)
            {
                ascent = Num(at.GetAttribute("value"));
            }

            if (de != null)
            {
                descent = Num(de.GetAttribute("value"));
            }
        }

        // Width and lsb must be integers. A value such as "12.5" or a missing attribute gives 0.
        // Duplicate names are kept, and later lookups use the first match.
        var metrics = new List<TtxGlyphMetric>();
        var hmtx = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "hmtx");
        if (hmtx != null)
        {
            foreach (var m in hmtx.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "mtx"))
            {
                var w = int.TryParse(m.GetAttribute("width"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ww) ? ww : 0;
                var lsb = int.TryParse(m.GetAttribute("lsb"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ll) ? ll : 0;
                metrics.Add(new TtxGlyphMetric(m.GetAttribute("name"), w, lsb));
            }
        }

        // Keys are code points. A later map entry with the same code overwrites an earlier one.
        var cmap = new Dictionary<int, string>();
        var cmapRoot = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "cmap");
        if (cmapRoot != null)
        {
            // The first cmap_format_12 subtable is read, as only it holds code points above 0xFFFF;
            // without one, the first cmap_format_4. Other formats are ignored.
            var tbl = cmapRoot.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "cmap_format_12")
                ?? cmapRoot.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "cmap_format_4");
            if (tbl != null)
            {
                foreach (var m in tbl.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "map"))
                {
                    var hex = m.GetAttribute("code");
                    // The prefix is stripped case-insensitively because HexNumber rejects it;
                    // "0x1F600" becomes "1F600" and parses as 128512. Codes that fail to parse are
                    // skipped.
                    var h = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex;
                    if (int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                    {
                        cmap[code] = m.GetAttribute("name");
                    }
                }
            }
        }

        var outlines = new List<TtxGlyphOutline>();
        var glyf = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "glyf");
        if (glyf != null)
        {
            foreach (var tt in glyf.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "TTGlyph"))
            {
                var glyphName = tt.GetAttribute("name");
                // If a glyph has any component element, it is treated as composite and its
                // contours are ignored.
                var contras = tt.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "component").ToList();

                if (contras.Count > 0)
                {
                    var comps = new List<TtxGlyphComponent>();
                    foreach (var c in contras)
                    {
                        var baseGlyph = c.GetAttribute("glyphName");
                        // Missing offsets read as 0 through Num.
                        var dx = Num(c.GetAttribute("x"));
                        var dy = Num(c.GetAttribute("y"));
                        var xx = 1d;
                        var yx = 0d;
                        var xy = 0d;
                        var yy = 1d;
                        // Precedence is a full 2x2 matrix if scale01 is present, then separate x
                        // and y scales if scalex is present, then a uniform scale, else identity.
                        // Within the chosen branch, a missing attribute reads as 0.
                        var h = c.GetAttribute("scale01");
                        var x = c.GetAttribute("scalex");
                        var i = c.GetAttribute("scale");
                        // For example, scale="0.5" alone gives xx = yy = 0.5 and yx = xy = 0. The
                        // constructor takes the values in the order xx, yx, xy, yy.
                        if (!string.IsNullOrEmpty(h))
                        {
                            xx = Num(x);
                            yx = Num(h);
                            xy = Num(c.GetAttribute("scale10"));
                            yy = Num(c.GetAttribute("scaley"));
                        }
                        else if (!string.IsNullOrEmpty(x))
                        {
                            xx = Num(x);
                            yy = Num(c.GetAttribute("scaley"));
                        }
                        else if (!string.IsNullOrEmpty(i))
                        {
                            xx = yy = Num(i);
                        }

                        comps.Add(new TtxGlyphComponent(baseGlyph, dx, dy, xx, yx, xy, yy));
                    }

                    // A composite gets a GlyphPath with no contours, carrying only the advance
                    // width, plus its component list.
                    var bl = new GlyphPath { AdvanceWidth = metrics.FirstOrDefault(x => x.Name == glyphName)?.Width ?? 0 };
                    outlines.Add(new TtxGlyphOutline(glyphName, bl, comps));
                }
                else
                {
                    var glyph = new GlyphPath();
                    // Each contour becomes its own GlyphContour. Contours with no pt elements are
                    // skipped because Convert reads pts[0].
                    foreach (var c in tt.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "contour"))
                    {
                        var points = new List<(double, double, bool)>();
                        foreach (var p in c.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "pt"))
                        {
                            // A point is off-curve only when on is exactly "0"; a missing on
                            // attribute counts as on-curve.
                            points.Add((Num(p.GetAttribute("x")), Num(p.GetAttribute("y")), p.GetAttribute("on") != "0"));
                        }

                        if (points.Count > 0)
                        {
                            TtxReader.Convert(glyph, points);
                        }
                    }

                    // The width comes from the first hmtx entry with the same name, or 0 if there
                    // is none.
                    glyph.AdvanceWidth = metrics.FirstOrDefault(x => x.Name == glyphName)?.Width ?? 0;
                    outlines.Add(new TtxGlyphOutline(glyphName, glyph, null));
                }
            }
        }

        IReadOnlyList<TtxCffGlyph>? cffG = null;
        // The table tag is four characters with a trailing space, but XML element names cannot
        // hold a space, so the element is named without it.
        var cffT = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "CFF");
        // The lookup chain yields null if any level is missing. cffG then stays null, unlike the
        // empty list produced when CharStrings exists but has no usable glyphs.
        var topD = cffT == null ? null : cffT.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "CFFFont");
        var cs = topD == null ? null : topD.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "CharStrings");
        if (cs != null)
        {
            var cl = new List<TtxCffGlyph>();
            foreach (var m in cs.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "CharString"))
            {
                var nam = m.GetAttribute("name");
                GlyphPath gp;
                try
                {
                    // A charstring that fails with either exception below is skipped without a
                    // record, so cffG can hold fewer glyphs than CharStrings. Other exceptions
                    // propagate.
                    gp = Type2CharstringText.Parse(m.InnerText);
                }
                catch (Exception e) when (e is InvalidDataException or NotSupportedException)
                {
                    continue;
                }

                gp.AdvanceWidth = metrics.FirstOrDefault(x => x.Name == nam)?.Width ?? 0;
                cl.Add(new TtxCffGlyph(nam, gp));
            }

            cffG = cl;
        }

        List<string>? extraS = null;
        var post = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "post");
        var extra = post == null ? null : post.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == "extraNames");

        // extraS, the post table's extra names, stays null when there is no extraNames element,
        // which is different from an empty list.
        if (extra != null)
        {
            extraS = new List<string>();
            foreach (var m in extra.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "psName"))
            {
                extraS.Add(m.GetAttribute("name"));
            }
        }

        return new TtxFont(tags, upem, ascent, descent, metrics, cmap, outlines, cffG, extraS);
    }

    /// <summary>
    /// Appends one closed contour to c, built from a non-empty list of (x, y, onCurve) points. Two
    /// off-curve points in a row imply an on-curve point at their midpoint.
    /// </summary>
    private static void Convert(GlyphPath c, List<(double, double, bool)> pts)
    {
        var n = pts.Count;
        // The list is rotated so the first on-curve point comes first; [offA, offB, onC, onD] with
        // i = 2 becomes [onC, onD, offA, offB]. If i is 0 or -1 (no on-curve point), the order is
        // kept.
        var i = pts.FindIndex(p => p.Item3);
        if (i > 0)
        {
            var r = new List<(double, double, bool)>(n);
            for (var e = 0; e < n; e++)
            {
                r.Add(pts[(i + e) % n]);
            }

            pts = r;
        }

        GlyphPoint sx; int st;
        // An on-curve first point is the start, and the loop covers the other n - 1 points. If
        // every point is off-curve, the start is the midpoint of the first and last points, and
        // the loop covers all n.
        if (pts[0].Item3)
        {
            sx = new GlyphPoint(pts[0].Item1, pts[0].Item2); st = 1;
        }
        else
        {
            sx = new GlyphPoint((pts[0].Item1 + pts[n - 1].Item1) / 2, (pts[0].Item2 + pts[n - 1].Item2) / 2); st = 0;
        }

        var contour = new GlyphContour(sx);
        // cx and cy hold the pending off-curve control point, or null when there is none.
        double? cx = null, cy = null;
        // Tracing [onC, offD, offE]: the start is C and D becomes pending. At E, a quadratic from
        // D to the D–E midpoint is added and E becomes pending. After the loop, a quadratic from E
        // back to C closes the contour.
        for (var e = 0; e < n - st; e++)
        {
            var p = pts[(st + e) % n];
            if (p.Item3)
            {
                contour.Segments.Add(cx is null
                    ? GlyphSegment.Line(new GlyphPoint(p.Item1, p.Item2))
                    : GlyphSegment.Quadratic(new GlyphPoint(cx.Value, cy!.Value), new GlyphPoint(p.Item1, p.Item2)));
                cx = cy = null;
            }
            else if (cx is null)
            {
                cx = p.Item1; cy = p.Item2;
            }
            else
            {
                var mx = (cx.Value + p.Item1) / 2; var my = (cy!.Value + p.Item2) / 2;
                contour.Segments.Add(GlyphSegment.Quadratic(new GlyphPoint(cx.Value, cy.Value), new GlyphPoint(mx, my)));
                cx = p.Item1; cy = p.Item2;
            }
        }

        // A control point still pending after the loop is joined back to the start point. If the
        // last point was on-curve, no segment back to the start is added here.
        if (cx is not null)
        {
            contour.Segments.Add(GlyphSegment.Quadratic(new GlyphPoint(cx.Value, cy!.Value), sx));
        }

        c.Contours.Add(contour);
    }

    /// <summary>
    /// InvariantCulture makes "0.5" parse the same in every locale. Null, empty or unparsable text
    /// gives 0.
    /// </summary>
    private static double Num(string s)
    {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0d;
    }

    /// <summary>
    /// Only element children are returned; text and comment nodes are skipped.
    /// </summary>
    private static IEnumerable<XmlElement> Kids(XmlElement r) => r.ChildNodes.OfType<XmlElement>();
}
