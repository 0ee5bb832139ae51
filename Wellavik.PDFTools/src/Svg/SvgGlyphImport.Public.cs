using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout.Svg;
using Math = System.Math;

namespace Wellavik.PDFTools.Svg;

/// <summary>Einstellungen des Imports: Einheiten je Em, Zielhöhe, Grundlinie und Seitenrand der Glyphe.</summary>
public readonly record struct SvgGlyphImportOptions(
    int UnitsPerEm = 1000,
    double Hoehe = 700d,
    double Grundlinie = 0d,
    double Seitenrand = 40d);

/// <summary>Import von SVG-Pfaden und SVG-Dateien als Glyphenumriss (<see cref="GlyphPath"/>).</summary>
public static class SvgGlyphImport
{
    /// <summary>Obergrenze der Segmente je Import.</summary>
    public const int MaxSegmente = 20_000;

    /// <summary>Liest eine Pfadangabe (<c>d</c>) ein und skaliert sie in Schrifteinheiten; ein Unterpfad je <c>M</c>.</summary>
    public static GlyphPath FromPathData(string pfadAngabe, SvgGlyphImportOptions optionen = default)
    {
        return Aus(SvgPathParser.Parse(pfadAngabe, MaxSegmente), Normiert(optionen));
    }

    /// <summary>Liest eine SVG-Datei ein und skaliert alle gezeichneten Formen in Schrifteinheiten.</summary>
    public static GlyphPath FromSvg(ReadOnlyMemory<byte> svgBytes, SvgGlyphImportOptions optionen = default)
    {
        SvgElement wurzel;
        try
        {
            // Only these two exception types turn into an empty shape. Any other exception
            // propagates to the caller.
            wurzel = SvgXmlLoader.Load(svgBytes, new SvgOptions().ToLimits());
        }
        catch (Exception e) when (e is System.IO.InvalidDataException || e is NotSupportedException)
        {
            // Ein nicht lesbares SVG ergibt eine leere Form.
            return new GlyphPath();
        }
        return Setze(SvgGlyphFormen.Sammle(wurzel, MaxSegmente), Normiert(optionen));
    }

    /// <summary>Ersetzt ungültige Angaben der Einstellungen durch Standardwerte.</summary>
    private static SvgGlyphImportOptions Normiert(SvgGlyphImportOptions o)
    {
        // With the default argument every field is zero. Normalising then gives 1000 units, a
        // height of 700, baseline 0 and a side margin of 0, not the declared 40.
        var upem = o.UnitsPerEm > 0 ? o.UnitsPerEm : 1000;
        // The fallback height is 70% of the em. For example, 2048 units gives 1433.6.
        var hoehe = double.IsFinite(o.Hoehe) && o.Hoehe > 0 ? o.Hoehe : upem * 0.7;
        var grundlinie = double.IsFinite(o.Grundlinie) ? o.Grundlinie : 0d;
        var rand = double.IsFinite(o.Seitenrand) && o.Seitenrand >= 0 ? o.Seitenrand : 0d;
        return new(upem, hoehe, grundlinie, rand);
    }

    /// <summary>Baut die skalierte Form aus den Segmenten.</summary>
    private static GlyphPath Aus(IReadOnlyList<SvgPathSegment> segmente, SvgGlyphImportOptions o)
    {
        var form = Bauen(segmente);
        return Setze(form, o);
    }

    /// <summary>Skaliert die rohe Form auf die Zielhöhe, spiegelt sie vertikal, setzt sie auf die Grundlinie und hinter den Seitenrand; eine leere Form bleibt unverändert.</summary>
    private static GlyphPath Setze(GlyphPath roh, SvgGlyphImportOptions o)
    {
        if (roh.IsEmpty)
        {
            return roh;
        }
        var (minX, minY, maxX, maxY) = roh.Bounds();
        var höhe = maxY - minY;
        // Einheiten je Anwender-Einheit x; Abbildung (x,0,0,−x,Seitenrand−minX·x,Grundlinie+maxY·x).
        var x = höhe > 1e-9 ? o.Hoehe / höhe : 1d;
        var abbildungseinheiten = roh.Transform(x, 0d, 0d, -x, o.Seitenrand - minX * x, o.Grundlinie + maxY * x);
        // Vorschub: skalierte Breite zuzüglich Seitenrand auf beiden Seiten.
        var breite = (maxX - minX) * x + 2 * o.Seitenrand;
        abbildungseinheiten.AdvanceWidth = (int)Math.Round(Math.Max(0d, breite));
        return abbildungseinheiten;
    }

    /// <summary>Bildet aus rohen Pfadsegmenten eine Form aus Konturen.</summary>
    internal static GlyphPath Bauen(IReadOnlyList<SvgPathSegment> segmente)
    {
        var pfad = new GlyphPath();
        GlyphContour? kontur = null;
        var start = new GlyphPoint(0, 0);
        var jetzt = start;
        // Drawing segments before the first Move, or after a Close without a new Move, are dropped
        // because there is no open contour. Kinds not listed here are ignored.
        foreach (var s in segmente)
        {
            switch (s.Kind)
            {
                case SvgSegmentKind.MoveTo:
                    Abschliessen(pfad, kontur, start, jetzt);
                    start = new(s.X, s.Y);
                    jetzt = start;
                    kontur = new(start);
                    break;
                case SvgSegmentKind.LineTo:
                    if (kontur is not null)
                    {
                        jetzt = new(s.X, s.Y);
                        kontur.Segments.Add(GlyphSegment.Line(jetzt));
                    }
                    break;
                case SvgSegmentKind.CurveTo:
                    if (kontur is not null)
                    {
                        jetzt = new(s.X, s.Y);
                        kontur.Segments.Add(GlyphSegment.Cubic(new(s.X1, s.Y1), new(s.X2, s.Y2), jetzt));
                    }
                    break;
                case SvgSegmentKind.Close:
                    if (kontur is not null)
                    {
                        Abschliessen(pfad, kontur, start, jetzt);
                        jetzt = start;
                        kontur = null;
                    }
                    break;
            }
        }
        Abschliessen(pfad, kontur, start, jetzt);
        return pfad;
    }

    /// <summary>Schließt die laufende Kontur mit einer Geradenstrecke zum Unterpfadanfang und übernimmt sie in den Pfad.</summary>
    private static void Abschliessen(GlyphPath pfad, GlyphContour? kontur, GlyphPoint start, GlyphPoint jetzt)
    {
        // A contour made only of a Move has no segments and is dropped.
        if (kontur is null || kontur.Segments.Count == 0)
        {
            return;
        }
        // A closing line is added only if the end is more than 1e-9 from the start in x or y.
        if (Math.Abs(jetzt.X - start.X) > 1e-9 || Math.Abs(jetzt.Y - start.Y) > 1e-9)
        {
            kontur.Segments.Add(GlyphSegment.Line(start));
        }
        pfad.Contours.Add(kontur);
    }
}
