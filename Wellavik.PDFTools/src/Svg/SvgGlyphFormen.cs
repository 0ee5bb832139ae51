/*
 * Collects every filled shape of an SVG element tree as contours of one GlyphPath in user
 * coordinates, walking the tree depth-first in document order. Sammle starts the walk with the
 * identity matrix, nonzero fill rule and fill switched on. Besuche passes the combined transform,
 * fill and fill-rule down to the children, asks Form for each element's geometry, maps it through
 * the matrix, reorients contours under evenodd and appends them. Form picks a builder by element
 * name, and the builders read values through Eigenschaft, Zahl and ZahlOder. A one-element counter
 * array shared by every recursive call totals the appended segments and ends the walk once it
 * exceeds the limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout.Svg;

namespace Wellavik.PDFTools.Svg;

/// <summary>Sammelt die gezeichneten Formen eines SVG-Dokuments als <see cref="GlyphPath"/>.</summary>
internal static class SvgGlyphFormen
{
    /// <summary>Kappa: Konstante zur Annäherung eines Viertelkreisbogens durch eine kubische Bézierkurve.</summary>
    private const double Kappa = 0.5522847498307936;

    /// <summary>Nicht gezeichnete Dokumentabschnitte (Container ohne Pfade).</summary>
    private static readonly HashSet<string> NichtGezeichnet = new(StringComparer.OrdinalIgnoreCase)
    {
        "defs", "clipPath", "mask", "symbol", "pattern", "marker", "linearGradient", "radialGradient", "title", "desc", "metadata", "style", "script", "filter",
    };

    /// <summary>Sammelt alle Formen eines SVG-Dokuments in Dokumentreihenfolge in Anwenderkoordinaten.</summary>
    public static GlyphPath Sammle(SvgElement wurzel, int maxSegmente)
    {
        var ziel = new GlyphPath();
        // A one-element array so that every recursive call adds to the same running total.
        var zaehler = new[] { 0 };
        Besuche(wurzel, SvgMatrix.Identity, evenOdd: false, gefuellt: true, ziel, zaehler, maxSegmente);
        return ziel;
    }

    /// <summary>Durchläuft den Baum und übernimmt jede Fläche in der kumulierten <c>transform</c>-Matrix; <c>display</c>, <c>fill</c> und <c>fill-rule</c> werden an die Nachfahren vererbt.</summary>
    private static void Besuche(SvgElement element, SvgMatrix eltern, bool evenOdd, bool gefuellt, GlyphPath ziel, int[] zaehler, int max)
    {
        // The limit is checked before an element is drawn, so one element can push the total past
        // max. For example, with max 20000 and 19990 segments so far, a 50-segment path is still
        // added, giving 20040, and later elements are skipped. A display of none, whether from
        // style or attribute, skips the element together with its whole subtree.
        if (zaehler[0] > max || NichtGezeichnet.Contains(element.Name) || string.Equals(Eigenschaft(element, "display"), "none", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var produkt = eltern;
        var angabe = element.Attribute("transform");
        if (!string.IsNullOrEmpty(angabe))
        {
            // A transform with non-finite components drops this element and all of its
            // descendants.
            var eigen = SvgTransformParser.Parse(angabe!);
            if (!eigen.IsFinite)
            {
                return;
            }
            // The combined matrix maps this element's shape and is handed to the children as their
            // parent matrix.
            produkt = eltern.Concat(ref eigen);
        }
        {
            var füllregel = Eigenschaft(element, "fill-rule");
            if (füllregel is not null)
            {
                // Any value other than evenodd, such as nonzero or an unknown word, resets
                // descendants to the nonzero rule.
                evenOdd = string.Equals(füllregel.Trim(), "evenodd", StringComparison.OrdinalIgnoreCase);
            }
        }
        {
            var f = Eigenschaft(element, "fill");
            if (f is not null)
            {
                // Only the value none turns filling off. Colours, url references and any other
                // value turn it back on for this subtree.
                gefuellt = !string.Equals(f.Trim(), "none", StringComparison.OrdinalIgnoreCase);
            }
        }
        // An unfilled element contributes no shape, but its children are still visited, so a
        // filled child inside an unfilled group is drawn.
        var form = gefuellt ? Form(element) : null;
        if (form is not null && !form.IsEmpty)
        {
            var abbildung = form.Transform(produkt.A, produkt.B, produkt.C, produkt.D, produkt.E, produkt.F);
            // Bei evenodd wird der Umlaufsinn jeder Kontur nach ihrer Verschachtelungstiefe ausgerichtet.
            if (evenOdd)
            {
                NachVerschachtelungAusrichten(abbildung);
            }
            for (var i = 0; i < abbildung.Contours.Count; i++)
            {
                // Counts the segments of the already transformed contours toward the shared limit.
                zaehler[0] += abbildung.Contours[i].Segments.Count;
                ziel.Contours.Add(abbildung.Contours[i]);
            }
        }
        // The tspan children are already part of the text content gathered by Text through
        // TextVon, so the walk does not descend into them.
        if (string.Equals(element.Name, "text", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var kinder = element.Children;
        for (var i = 0; i < kinder.Count; i++)
        {
            Besuche(kinder[i], produkt, evenOdd, gefuellt, ziel, zaehler, max);
        }
    }

    /// <summary>Geometrische Form eines SVG-Elements in Anwenderkoordinaten; <see langword="null"/> bei nicht gezeichneter oder nicht darstellbarer Form.</summary>
    private static GlyphPath? Form(SvgElement e)
    {
        // Lower-casing makes the element-name match case-insensitive.
        switch (e.Name.ToLowerInvariant())
        {
            case "path":
                {
                    var d = e.Attribute("d");
                    // Bauen closes every subpath with a line back to its start. Paths are parsed
                    // with the import's segment limit.
                    return string.IsNullOrEmpty(d) ? null : SvgGlyphImport.Bauen(SvgPathParser.Parse(d!, SvgGlyphImport.MaxSegmente));
                }
            case "rect":
                // A missing x or y counts as 0, and a missing width or height gives 0, which makes
                // Rechteck return null.
                return Rechteck(Zahl(e, "x"), Zahl(e, "y"), Zahl(e, "width"), Zahl(e, "height"), e.Attribute("rx"), e.Attribute("ry"));
            case "circle":
                {
                    var r = Zahl(e, "r");
                    return Ellipse(Zahl(e, "cx"), Zahl(e, "cy"), r, r);
                }
            case "ellipse":
                return Ellipse(Zahl(e, "cx"), Zahl(e, "cy"), Zahl(e, "rx"), Zahl(e, "ry"));
            case "polygon":
            case "polyline":
                return Vieleck(e.Attribute("points"));
            case "text":
                return Text(e);
            default:
                return null;
        }
    }

    /// <summary>Rechteck x,y,w,h mit Eckenrundung rx,ry.</summary>
    private static GlyphPath? Rechteck(double x, double y, double w, double h, string? rxAngabe, string? ryAngabe)
    {
        if (!(w > 0) || !(h > 0) || !double.IsFinite(x) || !double.IsFinite(y))
        {
            return null;
        }
        // NaN marks an absent or unreadable radius, so that each radius can fall back to the
        // other. With only rx="4", ry also becomes 4; with neither, both are 0.
        var rx = ZahlOder(rxAngabe, double.NaN);
        var ry = ZahlOder(ryAngabe, double.NaN);
        if (double.IsNaN(rx))
        {
            rx = double.IsNaN(ry) ? 0d : ry;
        }
        if (double.IsNaN(ry))
        {
            ry = rx;
        }
        // The radii are limited to half the side. For example, w=10 with rx=8 gives rx=5, so the
        // corners meet in the middle of that side.
        rx = Math.Clamp(rx, 0d, w / 2d);
        ry = Math.Clamp(ry, 0d, h / 2d);
        // The contour starts on the top edge just after the left corner. It then runs to x+w, down
        // the right side, back along the bottom and up the left side.
        var k = new GlyphContour(new(x + rx, y));
        void Linie(double px, double py) => k.Segments.Add(GlyphSegment.Line(new(px, py)));
        void Ecke(double c1x, double c1y, double c2x, double c2y, double ex, double ey) => k.Segments.Add(GlyphSegment.Cubic(new(c1x, c1y), new(c2x, c2y), new(ex, ey)));
        // Control-point offsets along each edge for the quarter-ellipse corners. For example,
        // rx=10 gives dx of about 5.52.
        var dx = rx * Kappa;
        var dy = ry * Kappa;
        Linie(x + w - rx, y);
        if (rx > 0 && ry > 0)
        {
            Ecke(x + w - rx + dx, y, x + w, y + ry - dy, x + w, y + ry);
        }
        Linie(x + w, y + h - ry);
        if (rx > 0 && ry > 0)
        {
            Ecke(x + w, y + h - ry + dy, x + w - rx + dx, y + h, x + w - rx, y + h);
        }
        Linie(x + rx, y + h);
        if (rx > 0 && ry > 0)
        {
            Ecke(x + rx - dx, y + h, x, y + h - ry + dy, x, y + h - ry);
        }
        Linie(x, y + ry);
        if (rx > 0 && ry > 0)
        {
            Ecke(x, y + ry - dy, x + rx - dx, y, x + rx, y);
        }
        var last = k.Segments[k.Segments.Count - 1];
        // Without rounding, the last line ends at (x, y), which is the start point, so it is
        // dropped. For w=10 and h=5 this leaves lines to (x+10,y), (x+10,y+5) and (x,y+5), and the
        // contour closes back to its start. With rounding, the last segment is a curve and nothing
        // is removed.
        if (last.Kind == GlyphSegmentKind.Line && last.End == k.Start)
        {
            k.Segments.RemoveAt(k.Segments.Count - 1);
        }
        return new() { Contours = { k } };
    }

    /// <summary>Ellipse/Kreis mit Mittelpunkt cx/cy und Radien rx/ry.</summary>
    private static GlyphPath? Ellipse(double cx, double cy, double rx, double ry)
    {
        if (!(rx > 0) || !(ry > 0) || !double.IsFinite(cx) || !double.IsFinite(cy))
        {
            return null;
        }
        var dx = rx * Kappa;
        var dy = ry * Kappa;
        // Four cubic quarter arcs start at the rightmost point and pass through (cx, cy+ry), the
        // leftmost point and (cx, cy−ry) back to the start.
        var k = new GlyphContour(new(cx + rx, cy));
        k.Segments.Add(GlyphSegment.Cubic(new(cx + rx, cy + dy), new(cx + dx, cy + ry), new(cx, cy + ry)));
        k.Segments.Add(GlyphSegment.Cubic(new(cx - dx, cy + ry), new(cx - rx, cy + dy), new(cx - rx, cy)));
        k.Segments.Add(GlyphSegment.Cubic(new(cx - rx, cy - dy), new(cx - dx, cy - ry), new(cx, cy - ry)));
        k.Segments.Add(GlyphSegment.Cubic(new(cx + dx, cy - ry), new(cx + rx, cy - dy), new(cx + rx, cy)));
        return new() { Contours = { k } };
    }

    /// <summary>Vieleck aus Zahlenpaaren (Koordinatenpaare durch Leerraum/Komma getrennt).</summary>
    private static GlyphPath? Vieleck(string? punkte)
    {
        if (string.IsNullOrWhiteSpace(punkte))
        {
            return null;
        }
        var zahlen = new List<double>();
        foreach (var teil in punkte!.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!double.TryParse(teil, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) || !double.IsFinite(w))
            {
                // Reading stops at the first token that is not a finite number, and the points
                // read before it are kept.
                break;
            }
            zahlen.Add(w);
            // The check runs after adding, so at most 40001 numbers are kept.
            if (zahlen.Count > 40_000)
            {
                break;
            }
        }
        // At least three points, that is six numbers, are needed. An odd trailing number is
        // ignored by the loop condition below.
        if (zahlen.Count < 6)
        {
            return null;
        }
        var k = new GlyphContour(new(zahlen[0], zahlen[1]));
        for (var i = 2; i + 1 < zahlen.Count; i += 2)
        {
            k.Segments.Add(GlyphSegment.Line(new(zahlen[i], zahlen[i + 1])));
        }
        var last = k.Segments[k.Segments.Count - 1];
        // Polygons and polylines are both closed with a line to the first point when the last
        // point differs. For example, "0,0 10,0 10,10" gets a closing line back to (0,0).
        if (last.End != k.Start)
        {
            k.Segments.Add(GlyphSegment.Line(k.Start));
        }
        return new() { Contours = { k } };
    }

    /// <summary>Text in einer eingebauten Standardschrift; <see langword="null"/> ohne Inhalt, ohne verfügbare Schrift oder bei ungültiger Schriftgröße.</summary>
    private static GlyphPath? Text(SvgElement e)
    {
        var inhalt = TextVon(e);
        if (inhalt.Length == 0)
        {
            return null;
        }
        var schrift = Eigenschaft(e, "font-family") ?? string.Empty;
        // A family name containing mono or courier selects Courier. Every other name, and a
        // missing one, selects Helvetica.
        var gesucht = schrift.Contains("mono", StringComparison.OrdinalIgnoreCase) || schrift.Contains("courier", StringComparison.OrdinalIgnoreCase) ? StandardFont.Courier : StandardFont.Helvetica;
        var font = StandardFontOutlineSource.TryGet(gesucht);
        if (font is null || font.UnitsPerEm <= 0)
        {
            return null;
        }
        // A missing or unreadable size falls back to 16.
        var groesse = ZahlOder(Eigenschaft(e, "font-size")?.Replace("px", string.Empty, StringComparison.Ordinal), 16d);
        if (!(groesse > 0))
        {
            return null;
        }
        // Converts font units to user units. For example, size 16 with 1000 units per em gives
        // 0.016.
        var skala = groesse / font.UnitsPerEm;
        var x = Zahl(e, "x");
        var y = Zahl(e, "y");
        var ziel = new GlyphPath();
        var vorlauf = 0d;
        foreach (var zeichen in inhalt.EnumerateRunes())
        {
            var gid = font.GidForCodepoint(zeichen.Value);
            if (gid > 0)
            {
                var umriss = GlyphOutlineEditor.ReadOutline(font, gid);
                // The negative y scale mirrors the font units vertically and places each glyph
                // with its origin at (x plus the advance so far, y).
                ziel.Contours.AddRange(umriss.Transform(skala, 0d, 0d, -skala, x + vorlauf, y).Contours);
            }
            // A character without a glyph (gid 0) draws nothing but still advances by the width of
            // glyph 0.
            vorlauf += font.AdvanceWidth(gid) * skala;
        }
        return ziel;
    }

    /// <summary>Der zusammenhängende Text des Elements (<c>text</c> direkt sowie der <c>tspan</c>-Kinder).</summary>
    private static string TextVon(SvgElement e)
    {
        var teile = new List<string>();
        // The element's own text always comes first, followed by the tspan texts in child order.
        // Other child elements are ignored.
        if (e.Text.Length > 0)
        {
            teile.Add(e.Text);
        }
        foreach (var kind in e.Children)
        {
            if (string.Equals(kind.Name, "tspan", StringComparison.OrdinalIgnoreCase))
            {
                var inhalt = TextVon(kind);
                if (inhalt.Length > 0)
                {
                    teile.Add(inhalt);
                }
            }
        }
        // Non-empty parts are joined with single spaces.
        return string.Join(' ', teile);
    }

    /// <summary>Richtet den Umlaufsinn der Konturen für die Füllregel <c>evenodd</c> aus: Konturen mit gerader Verschachtelungstiefe erhalten positive, solche mit ungerader negative Fläche.</summary>
    internal static void NachVerschachtelungAusrichten(GlyphPath form)
    {
        // Each contour gets its own single-contour path so that winding numbers can be tested
        // against one contour at a time.
        var formen = form.Contours.Select(k => new GlyphPath { Contours = { k } }).ToList();
        for (var i = 0; i < form.Contours.Count; i++)
        {
            var punkt = Innenpunkt(form.Contours[i]);
            var tiefe = 0;
            for (var j = 0; j < formen.Count; j++)
            {
                // The depth is the number of other contours whose winding number at the test point
                // is non-zero. For example, for a ring with a hole, the outer contour gets depth 0
                // and the hole gets depth 1.
                if (j != i && GlyphOverlapRemover.WindingNumber(formen[j], punkt.X, punkt.Y) != 0)
                {
                    tiefe++;
                }
            }
            var flaeche = formen[i].SignedArea();
            var soll = tiefe % 2 == 0 ? 1 : -1;
            // Contours with zero area are left unchanged. The test paths in formen keep their
            // original contours, and reversing a contour only changes the sign of its winding
            // number.
            if (flaeche != 0 && Math.Sign(flaeche) != soll)
            {
                form.Contours[i] = Umgekehrt(form.Contours[i]);
            }
        }
    }

    /// <summary>Ein Prüfpunkt der Kontur: die Mitte zwischen Startpunkt und Endpunkt ihres ersten Segments.</summary>
    private static GlyphPoint Innenpunkt(GlyphContour k)
    {
        var ende = k.Segments.Count > 0 ? k.Segments[0].End : k.Start;
        // For a straight first segment, this point lies on the contour's own edge.
        return new((k.Start.X + ende.X) / 2, (k.Start.Y + ende.Y) / 2);
    }

    /// <summary>Die Kontur im gleichen Umriss mit entgegengesetztem Umlaufsinn.</summary>
    internal static GlyphContour Umgekehrt(GlyphContour k)
    {
        if (k.Segments.Count == 0)
        {
            return k;
        }
        var punkte = new List<GlyphPoint> { k.Start };
        punkte.AddRange(k.Segments.Select(s => s.End));
        // The reversed contour starts at the last end point and walks the segments backwards. Each
        // segment ends at its original start, and cubic control points swap places. For example,
        // A→B→C becomes C→B→A.
        var ziel = new GlyphContour(punkte[punkte.Count - 1]);
        for (var i = k.Segments.Count - 1; i >= 0; i--)
        {
            var s = k.Segments[i];
            var anfang = punkte[i];
            ziel.Segments.Add(s.Kind switch
            {
                GlyphSegmentKind.Quadratic => GlyphSegment.Quadratic(s.Control1, anfang),
                GlyphSegmentKind.Cubic => GlyphSegment.Cubic(s.Control2, s.Control1, anfang),
                _ => GlyphSegment.Line(anfang),
            });
        }
        return ziel;
    }

    /// <summary>Der Wert einer Eigenschaft aus dem <c>style</c>-Attribut (<c>name: wert</c>), sonst das gleichnamige Attribut des Elements.</summary>
    private static string? Eigenschaft(SvgElement e, string name)
    {
        var style = e.Attribute("style");
        if (!string.IsNullOrEmpty(style))
        {
            // The first declaration with a matching name wins, and a style value takes precedence
            // over the attribute of the same name. Entries with no colon, or with the colon first,
            // are skipped.
            foreach (var paar in style!.Split(';'))
            {
                var zeiger = paar.IndexOf(':', StringComparison.Ordinal);
                if (zeiger > 0 && string.Equals(paar.Substring(0, zeiger).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return paar.Substring(zeiger + 1).Trim();
                }
            }
        }
        return e.Attribute(name);
    }

    /// <summary>Zahlenwert eines Attributs in Anwenderkoordinaten; fehlt er oder ist er ungültig, 0.</summary>
    private static double Zahl(SvgElement e, string name)
    {
        return ZahlOder(e.Attribute(name), 0d);
    }

    /// <summary>Wie <see cref="Zahl"/>, jedoch mit einem Ersatzwert für fehlende oder ungültige Angaben.</summary>
    private static double ZahlOder(string? angabe, double sonst)
    {
        if (string.IsNullOrWhiteSpace(angabe))
        {
            return sonst;
        }
        var text = angabe!.Trim();
        // Only a trailing px is removed. Other units, such as 2em or 10%, fail to parse and give
        // the fallback. For example, "12px" gives 12.
        if (text.EndsWith("px", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring(0, text.Length - 2);
        }
        // Uses the invariant culture, so the decimal separator is always a dot. Infinite and NaN
        // results also fall back.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var wert) && double.IsFinite(wert) ? wert : sonst;
    }
}
